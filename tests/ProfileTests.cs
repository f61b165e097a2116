/*
 * Tests the application profile. It covers saving form data with an optional résumé file, reading
 * it back in full and in its public view, making and deleting temporary résumé copies, and
 * confirming that a rejected résumé leaves the stored profile untouched. Saving without a file
 * keeps the résumé already stored.
 */
using Bratafen.HireRemote.Services;
using Xunit;

namespace Bratafen.HireRemote.Tests;

public class ProfileTests
{
    [Fact]
    public void Save_WithResume_ReadsBack_AndGivesATemporaryCopy()
    {
        using var home = new TestHome();
        var resume = home.WriteFile("jane.txt", TestHome.SampleResume);

        // The name is stored trimmed. A false nullable answer stays false and an unanswered one
        // stays null, as the asserts below check.
        var view = home.Profiles.Save(new ApplicationProfileData { FullName = "  Jane Doe ", Email = "jane.doe@example.com", RequireSponsorship = false }, resume);

        Assert.Equal((true, "jane.txt", "Jane Doe"), (view.HasResume, view.ResumeName, view.FullName));
        var stored = home.Profiles.Get();
        Assert.Equal(("Jane Doe", "jane.doe@example.com", (bool?)false, (bool?)null), (stored.FullName, stored.Email, stored.RequireSponsorship, stored.WillingToRelocate));
        // Get and GetPublic must report the same update time that Save returned.
        Assert.Equal(view.UpdatedAt, home.Profiles.GetPublic().UpdatedAt);

        // The copy keeps the .txt extension and the exact content, and the caller removes it with
        // DeleteTemporaryFile.
        var copy = home.Profiles.CreateTemporaryResumeFile();
        Assert.EndsWith(".txt", copy);
        Assert.Equal(TestHome.SampleResume, File.ReadAllText(copy!));
        home.Profiles.DeleteTemporaryFile(copy);
        Assert.False(File.Exists(copy));

        // Saving only the form keeps the stored résumé.
        Assert.Equal("jane.txt", home.Profiles.Save(new ApplicationProfileData { FullName = "Jane Q. Doe" }).ResumeName);
    }

    [Fact]
    public void Save_RejectedResume_LeavesTheProfileAsItWas()
    {
        using var home = new TestHome();
        home.Profiles.Save(new ApplicationProfileData { FullName = "Jane Doe" }, home.WriteFile("jane.md", TestHome.SampleResume));
        var tooLarge = Path.Combine(home.Folder, "big.pdf");
        // The file is one byte over 10 MiB, the size the save must refuse.
        File.WriteAllBytes(tooLarge, new byte[10 * 1024 * 1024 + 1]);

        // A disallowed extension and an oversized file raise InvalidDataException, and a missing
        // path raises FileNotFoundException. None of them may change the stored name or résumé.
        Assert.Throws<InvalidDataException>(() => home.Profiles.Save(new ApplicationProfileData { FullName = "Mallory" }, home.WriteFile("cv.exe", "x")));
        Assert.Throws<InvalidDataException>(() => home.Profiles.Save(new ApplicationProfileData { FullName = "Mallory" }, tooLarge));
        Assert.Throws<FileNotFoundException>(() => home.Profiles.Save(new ApplicationProfileData { FullName = "Mallory" }, Path.Combine(home.Folder, "missing.pdf")));

        Assert.Equal(("Jane Doe", "jane.md"), (home.Profiles.Get().FullName, home.Profiles.Get().ResumeName));
        // The stored résumé content, not just its name, must survive the refused saves.
        Assert.Equal(TestHome.SampleResume, File.ReadAllText(home.Profiles.CreateTemporaryResumeFile()!));
    }

    [Fact]
    public void DeleteTemporaryFile_OnlyDeletesInsideTheTemporaryFolder()
    {
        using var home = new TestHome();
        var outside = home.WriteFile("keep.txt", "keep");
        // Temp2 sits beside the application's other folders rather than inside the temporary one,
        // and the test requires its file to be left alone.
        Directory.CreateDirectory(Path.Combine(home.Folder, "Bratafen", "HireRemote", "Temp2"));
        var sibling = Path.Combine(home.Folder, "Bratafen", "HireRemote", "Temp2", "keep.txt");
        File.WriteAllText(sibling, "keep");

        home.Profiles.DeleteTemporaryFile(outside);
        home.Profiles.DeleteTemporaryFile(sibling);

        Assert.True(File.Exists(outside) && File.Exists(sibling));
    }
}
