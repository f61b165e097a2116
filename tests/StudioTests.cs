/*
 * Tests the résumé studio. It covers building a résumé from the saved profile and an uploaded
 * file, with and without the model, and refusing builds that lack a role or facts. It also covers
 * the AI editing helpers and their offline fallbacks, the saved library, and DOCX and PDF export.
 * Request saves a profile first, so each build draws on both the profile and the source file.
 * Sample gives a complete document with source facts and a job description for the editing and
 * export tests.
 */
using Bratafen.HireRemote.Services;
using Xunit;

namespace Bratafen.HireRemote.Tests;

/// <summary>
/// The AI paths reach the AI stand-in of stubs/standins.py on the default ollamaUrl.
/// </summary>
public class StudioTests
{
    private static ResumeStudioRequest Request(TestHome home)
    {
        // The profile is saved before the request is built, so the build can combine its title,
        // years and skills with the résumé file.
        home.Profiles.Save(new ApplicationProfileData { FullName = "Jane Doe", CurrentTitle = "Senior Software Engineer", YearsOfExperience = "7", Skills = "Python, PostgreSQL, Kubernetes" });
        return new ResumeStudioRequest { TargetRole = "Platform Engineer", JobDescription = "Kubernetes Terraform Python", SourceResumePath = home.WriteFile("jane.txt", TestHome.SampleResume) };
    }

    [Fact]
    public async Task Build_WithoutAi_UsesTheProfileAndTheUploadedResume()
    {
        using var home = new TestHome();
        home.UseOfflineAi();

        var doc = await home.Studio.BuildAsync(Request(home));

        Assert.Equal("Platform Engineer Resume", doc.Name);
        // The contact line holds an email and phone that the saved profile lacks, so they come
        // from the résumé file.
        Assert.Equal("Jane Doe\njane.doe@example.com | 555-123-4567", doc.Contact);
        Assert.Equal("Senior Software Engineer with 7 years of experience, targeting Platform Engineer opportunities. Verified skills include Kubernetes, Python, PostgreSQL.", doc.Summary);
        Assert.Equal("Python, Kubernetes, PostgreSQL", doc.Skills);
        Assert.StartsWith("Northwind Labs - Senior Software Engineer | 2020 - 2026\n- Led the migration", doc.Experience);
        Assert.Equal("B.S. Computer Science, Oregon State University, 2018", doc.Education);
        Assert.Equal(("", ""), (doc.Certifications, doc.Projects));
        // Two of three keywords and all four core sections: 67 * 0.75 + 25.
        Assert.Equal((75, "terraform"), (doc.AtsScore, Assert.Single(doc.MissingKeywords)));
        // The build also saves the document, so the library lists it under the same id.
        Assert.Equal(doc.Id, TestHome.Json(Assert.Single(home.Studio.List())).GetProperty("id").GetInt64());

        doc.Skills += ", Terraform";
        // After Terraform is added to the skills, all three keywords match: 100 * 0.75 + 25 = 100.
        home.Studio.RecalculateAts(doc);
        Assert.Equal((100, 0), (doc.AtsScore, doc.MissingKeywords.Count));

        // Two-word headings, prose that ends in a heading word, "Heading: text" lines and a bullet that is not one.
        var parsed = await home.Studio.BuildAsync(new ResumeStudioRequest { TargetRole = "Platform Engineer", SourceResumePath = home.WriteFile("cv.txt", "Jane Doe\nSUMMARY\nBackend engineer who loves education\nWORK EXPERIENCE\nNorthwind Labs - Engineer\n- Technologies: Python\n- Built billing\nProjects: Billing API") });
        // The "Projects: Billing API" line becomes the projects section, and the "- Technologies:
        // Python" bullet stays in the experience. The summary line ending in "education" does not
        // open an education section, which stays empty.
        Assert.Equal(("Backend engineer who loves education", "Northwind Labs - Engineer\n- Technologies: Python\n- Built billing", "", "Billing API"), (parsed.Summary, parsed.Experience, parsed.Education, parsed.Projects));
    }

    [Fact]
    public async Task Build_RefusesNoRoleOrNoFacts()
    {
        using var home = new TestHome();
        home.UseOfflineAi();
        // A blank role is refused, and so is a role with no source résumé. The empty list
        // afterwards shows that a refused build saves nothing.
        await Assert.ThrowsAsync<ArgumentException>(() => home.Studio.BuildAsync(new ResumeStudioRequest { TargetRole = " ", SourceResumePath = home.WriteFile("jane.txt", TestHome.SampleResume) }));
        await Assert.ThrowsAsync<ArgumentException>(() => home.Studio.BuildAsync(new ResumeStudioRequest { TargetRole = "Platform Engineer" }));
        Assert.Empty(home.Studio.List());
    }

    [Fact]
    public async Task Build_WithAi_TakesTheFactCheckedSections()
    {
        using var home = new TestHome();
        var doc = await home.Studio.BuildAsync(Request(home));

        // With the model, the summary and experience come back from the fact-check prompt and the
        // projects from the build prompt.
        Assert.StartsWith("Fact-check this resume professional summary against VERIFIED SOURCE FACTS.", doc.Summary);
        Assert.StartsWith("Fact-check this resume professional experience against VERIFIED SOURCE FACTS.", doc.Experience);
        Assert.Contains("Build the projects section of an ATS-friendly resume.", doc.Projects);
    }

    private static ResumeDocument Sample() => new()
    {
        Name = "Platform", TargetRole = "Platform Engineer", Contact = "Jane Doe\njane.doe@example.com", Summary = "Backend engineer.",
        Skills = "Python, Kubernetes", Experience = "Northwind Labs - Senior Software Engineer\n• Led the migration to Kubernetes", Education = "B.S. Computer Science",
        SourceFacts = TestHome.SampleResume, JobDescription = "Kubernetes Python",
    };

    [Fact]
    public async Task Edits_WithAi_ReturnTheModelsText_AndSkipEmptyInput()
    {
        using var home = new TestHome();
        var doc = Sample();

        // Section names match without case, so "Skills" and "projects" both resolve. An empty
        // section returns a message instead of new text.
        var section = TestHome.Json(await home.Studio.RewriteSectionAsync(doc, "Skills", "shorten"));
        Assert.StartsWith("You are editing one resume section. Make it more concise", section.GetProperty("text").GetString());
        Assert.Equal("This section is empty.", TestHome.Json(await home.Studio.RewriteSectionAsync(doc, "projects", "rewrite")).GetProperty("message").GetString());

        var line = TestHome.Json(await home.Studio.RewriteFragmentAsync("Led the migration", "strengthen", doc.SourceFacts, doc.TargetRole, doc.JobDescription));
        Assert.Equal("private_ai", line.GetProperty("provider").GetString());
        Assert.StartsWith("Strengthen this resume line", line.GetProperty("text").GetString());
        // A blank fragment comes back as empty text.
        Assert.Equal("", TestHome.Json(await home.Studio.RewriteFragmentAsync(" ", "shorten", "", "", "")).GetProperty("text").GetString());

        var bullet = TestHome.Json(await home.Studio.ImproveBulletAsync("Led the migration", doc.SourceFacts, doc.TargetRole, doc.JobDescription, "pt"));
        // The code "pt" becomes an "Output language: Portuguese" line in the prompt.
        Assert.Contains("Output language: Portuguese\n", bullet.GetProperty("text").GetString());
        // A blank bullet is refused outright, unlike a blank fragment.
        await Assert.ThrowsAsync<ArgumentException>(() => home.Studio.ImproveBulletAsync(" ", "", "", ""));

        var letter = TestHome.Json(await home.Studio.GenerateCoverLetterAsync(doc, "Acme"));
        Assert.Equal("private_ai", letter.GetProperty("provider").GetString());
        Assert.Contains("\nCompany: Acme\n", letter.GetProperty("text").GetString());
    }

    [Fact]
    public async Task Edits_WithoutAi_KeepTheTextOrFallBack()
    {
        using var home = new TestHome();
        home.UseOfflineAi();
        var doc = Sample();

        var section = TestHome.Json(await home.Studio.RewriteSectionAsync(doc, "skills", "strengthen"));
        // Offline, a section rewrite returns the section unchanged with an explanatory message,
        // and a fragment comes back as given.
        Assert.Equal(("Python, Kubernetes", "AI assistance was unavailable; the section was left unchanged."), (section.GetProperty("text").GetString(), section.GetProperty("message").GetString()));
        Assert.Equal("Led it", TestHome.Json(await home.Studio.RewriteFragmentAsync("Led it", "shorten", "", "", "")).GetProperty("text").GetString());
        // The offline bullet path strips the leading • marker.
        Assert.Equal("Led the migration", TestHome.Json(await home.Studio.ImproveBulletAsync("• Led the migration", "", "", "")).GetProperty("text").GetString());
        var letter = TestHome.Json(await home.Studio.GenerateCoverLetterAsync(doc, "Acme"));
        Assert.Equal("offline", letter.GetProperty("provider").GetString());
        // The offline cover letter names the document's target role and the company, and reports
        // its provider as "offline".
        Assert.Contains("the Platform Engineer opportunity with Acme.", letter.GetProperty("text").GetString());
    }

    [Fact]
    public void Library_SavesListsGetsDuplicatesAndDeletes()
    {
        using var home = new TestHome();
        // The first save assigns an id and scores the document. Both Sample keywords appear in it,
        // so the score reaches 100.
        var doc = home.Studio.UpdateAndSave(Sample());
        Assert.True(doc.Id > 0);
        Assert.Equal(100, doc.AtsScore);

        doc.Summary = "Platform engineer.";
        home.Studio.UpdateAndSave(doc);
        Assert.Equal("Platform engineer.", home.Studio.Get(doc.Id)!.Summary);
        // The copy gets " Copy" appended to its name, the saved content and a new id.
        var copy = home.Studio.Duplicate(doc.Id);
        Assert.Equal(("Platform Copy", "Platform engineer."), (copy.Name, copy.Summary));
        Assert.NotEqual(doc.Id, copy.Id);
        Assert.Equal(2, home.Studio.List().Count);

        home.Studio.Delete(doc.Id);
        Assert.Null(home.Studio.Get(doc.Id));
        Assert.Equal(copy.Id, TestHome.Json(Assert.Single(home.Studio.List())).GetProperty("id").GetInt64());
        // Duplicating a deleted id throws ArgumentException.
        Assert.Throws<ArgumentException>(() => home.Studio.Duplicate(doc.Id));
    }

    [Fact]
    public void Export_WritesDocxAndPdf_ThatReadBack()
    {
        using var home = new TestHome();
        var doc = Sample();
        var docx = home.Studio.ExportDocx(doc, Path.Combine(home.Folder, "resume.docx"));
        var pdf = home.Studio.ExportPdf(doc, Path.Combine(home.Folder, "resume.pdf"));

        // Each exported file is read back through ExtractText, so export and extraction must agree
        // on the headings and the • bullets.
        foreach (var text in new[] { home.Resumes.ExtractText(docx), home.Resumes.ExtractText(pdf) })
        {
            Assert.Contains("Jane Doe", text);
            Assert.Contains("PROFESSIONAL SUMMARY", text);
            Assert.Contains("• Led the migration to Kubernetes", text);
            Assert.Contains("• B.S. Computer Science", text);
        }
    }
}
