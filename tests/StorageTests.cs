/*
 * Tests the database's settings store. It covers the defaults Initialize seeds, reading and
 * overwriting values, and the fallback for unknown keys. It also covers a second Initialize, which
 * resets invalid values, drops autoSearchEnabled and keeps a valid country code.
 */
using Xunit;

namespace Bratafen.HireRemote.Tests;

public class StorageTests
{
    [Fact]
    public void Initialize_SeedsDefaults_AndSettingsAreReadAndWritten()
    {
        using var home = new TestHome();
        Assert.True(File.Exists(home.Db.DatabasePath));
        Assert.Equal("24", home.Db.GetSetting("searchIntervalHours"));
        Assert.Equal("http://localhost:11434", home.Db.GetSettings()["ollamaUrl"]);

        home.Db.SetSetting("jobTitle", "Designer");
        home.Db.SetSetting("jobTitle", "Engineer");
        Assert.Equal("Engineer", home.Db.GetSetting("jobTitle"));
        // A seeded key returns its stored empty value, not the fallback. Only a key that does not
        // exist yields the fallback.
        Assert.Equal("", home.Db.GetSetting("keywords", "fallback"));
        Assert.Equal("fallback", home.Db.GetSetting("no.such.key", "fallback"));
        Assert.Empty(home.Studio.List());
    }

    [Fact]
    public void Initialize_PullsBadValuesBack_AndKeepsGoodOnes()
    {
        using var home = new TestHome();
        home.Db.SetSetting("searchIntervalHours", "48");
        home.Db.SetSetting("locationMode", "mars");
        home.Db.SetSetting("language", "xx");
        home.Db.SetSetting("autoSearchEnabled", "true");
        home.Db.SetSetting("homeCountryCode", "DE");

        // Initialize runs again on the existing database, and this second run is the step that
        // checks the stored values.
        home.Db.Initialize();

        var settings = home.Db.GetSettings();
        // An interval of 48 goes back to 24, the location mode "mars" to worldwide and the
        // language "xx" to en.
        Assert.Equal("24", settings["searchIntervalHours"]);
        Assert.Equal("worldwide", settings["locationMode"]);
        Assert.Equal("en", settings["language"]);
        Assert.False(settings.ContainsKey("autoSearchEnabled"));
        Assert.Equal("DE", settings["homeCountryCode"]);
    }
}
