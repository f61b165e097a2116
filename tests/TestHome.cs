using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Bratafen.HireRemote.Services;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test points the services' data folder at a folder of its own through the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bratafen.HireRemote.Tests;

/// <summary>
/// A temporary data folder ($XDG_DATA_HOME, the services' LocalApplicationData on Linux) with the
/// services created and initialized as the application does, behind its free-trial gate.
/// </summary>
public sealed class TestHome : IDisposable
{
    public const string SampleResume = """
        Jane Doe
        jane.doe@example.com | 555-123-4567 | Portland, OR

        EXPERIENCE
        Northwind Labs - Senior Software Engineer | 2020 - 2026
        - Led the migration of 12 services to Kubernetes, reducing deploy time by 40%.
        - Built a billing API handling 3 million requests per day.

        EDUCATION
        B.S. Computer Science, Oregon State University, 2018
        """;

    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Folder { get; } = Directory.CreateTempSubdirectory("hireremote-test-").FullName;
    public DatabaseService Db { get; }
    public ResumeService Resumes { get; }
    public ApplicationProfileService Profiles { get; }
    public ResumeStudioService Studio { get; }

    public TestHome(bool passTrialGate = true)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Db = new DatabaseService();
        Db.Initialize();
        Resumes = new ResumeService(Db);
        Profiles = new ApplicationProfileService(Db);
        Studio = new ResumeStudioService(Db, Resumes, Profiles);
        Studio.Initialize();
        if (passTrialGate) Assert.True(new TrialService().Start().IsActive);
    }

    /// <summary>
    /// Points the AI setting at a loopback port where nothing listens.
    /// </summary>
    public void UseOfflineAi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Db.SetSetting("ollamaUrl", $"http://127.0.0.1:{port}");
    }

    public string WriteFile(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
