/*
 * Tests the job pipeline. It covers the aggregator's sync from every listed board into the
 * database, the per-board filtering rules, filtering by title and keywords, and the sync interval.
 * It also covers the database's browse queries under each location mode, link trust scoring and
 * the application tracker. Sync tests read the result through TestHome.Json and the stored rows
 * through Db.GetJobs. Browse tests insert rows directly with Store, each paired with the trust
 * assessment of its own URL, so they need no sync.
 */
using Bratafen.HireRemote.Models;
using Bratafen.HireRemote.Services;
using Xunit;

namespace Bratafen.HireRemote.Tests;

/// <summary>
/// The sync tests reach the job-board stand-in through stubs/standins.py.
/// </summary>
public class JobTests
{
    /// <summary>
    /// These are the board names the sync must fill. The first test compares them, ordered, with
    /// the distinct Source values stored, so a board that imports nothing or an unexpected source
    /// fails it.
    /// </summary>
    private static readonly string[] Boards = ["Himalayas", "Jobicy", "Arbeitnow Europe", "Arbeitnow UK", "We Work Remotely", "Remotive", "Remote OK", "RemoteJobs.org"];

    [Fact]
    public async Task Sync_ImportsFromEveryBoard_ThenReportsThemCached()
    {
        using var home = new TestHome();
        var aggregator = new JobAggregatorService(home.Db, new SecurityService());
        // With no previous sync recorded in this fresh home, a sync is due.
        Assert.True(aggregator.IsSyncDue());

        var first = TestHome.Json(await aggregator.SyncAsync());

        foreach (var source in first.GetProperty("sources").EnumerateArray())
        {
            Assert.Equal("ok", source.GetProperty("state").GetString());
            Assert.True(source.GetProperty("imported").GetInt32() > 0);
        }
        var jobs = home.Db.GetJobs("All", null, 500);
        // Both sides are ordered before the comparison, so the import order does not matter.
        Assert.Equal(Boards.Order(), jobs.Select(j => j.Source).Distinct().Order());
        var backend = jobs.Single(j => j.Source == "Himalayas" && j.Title == "Senior Backend Engineer");
        Assert.Equal(("Software & IT", "Worldwide / Remote", "Bratafen Checked"), (backend.Category, backend.Location, backend.SecurityLabel));
        // A completed sync records its time, so straight after it no sync is due under the default
        // 24-hour interval.
        Assert.False(aggregator.IsSyncDue());

        // A second sync inside the interval imports nothing and reports every source as cached.
        var second = TestHome.Json(await aggregator.SyncAsync());
        Assert.All(second.GetProperty("sources").EnumerateArray(), s => Assert.Equal("cached", s.GetProperty("state").GetString()));
        Assert.Equal(0, second.GetProperty("imported").GetInt32());
    }

    [Fact]
    public async Task Sync_AppliesTheBoardsRules()
    {
        using var home = new TestHome();
        await new JobAggregatorService(home.Db, new SecurityService()).SyncAsync();
        var jobs = home.Db.GetJobs("All", null, 500);

        // Postings older than 90 days are skipped by the boards that check freshness.
        var old = jobs.Where(j => j.Title == "Content Marketing Manager").Select(j => j.Source).ToList();
        // Himalayas keeps the old posting, while the three boards asserted next drop it.
        Assert.Contains("Himalayas", old);
        Assert.DoesNotContain("Remotive", old);
        Assert.DoesNotContain("Remote OK", old);
        Assert.DoesNotContain("RemoteJobs.org", old);
        // The non-remote Arbeitnow entry and the junk Remote OK entry are never stored.
        Assert.DoesNotContain(jobs, j => j.Title is "Office Accountant" or "Job Title");
        // A posting without a category is classified by its title.
        Assert.Equal("Marketing", jobs.Single(j => j.Title == "Social Media Associate").Category);
        // Links on an employer's own domain and over plain http get lower trust levels.
        Assert.Equal("Review", jobs.First(j => j.Url.StartsWith("https://careers.brightdesk.example/")).SecurityLabel);
        Assert.Equal("High Risk", jobs.First(j => j.Url.StartsWith("http://jobs.quarry-analytics.example/")).SecurityLabel);
    }

    [Fact]
    public async Task Sync_WithTitleAndKeywords_ImportsOnlyMatchingPostings()
    {
        using var home = new TestHome();
        // These settings, saved before the sync, narrow the import to postings that match both the
        // title and the keyword.
        home.Db.SetSetting("jobTitle", "DevOps");
        home.Db.SetSetting("keywords", "Kubernetes");

        var result = TestHome.Json(await new JobAggregatorService(home.Db, new SecurityService()).SyncAsync());

        // The count and the title check together require every imported posting to be a DevOps
        // Engineer one.
        Assert.Equal(8, result.GetProperty("imported").GetInt32());
        Assert.All(home.Db.GetJobs("All", null, 500), j => Assert.Equal("DevOps Engineer", j.Title));
    }

    [Fact]
    public void IsSyncDue_FollowsTheIntervalAndCorrectsIt()
    {
        using var home = new TestHome();
        var aggregator = new JobAggregatorService(home.Db, new SecurityService());
        // ToString("O") writes the round-trip ISO 8601 form. Two hours ago against a 1-hour
        // interval makes a sync due.
        home.Db.SetSetting("lastJobSync", DateTimeOffset.UtcNow.AddHours(-2).ToString("O"));
        home.Db.SetSetting("searchIntervalHours", "1");
        Assert.True(aggregator.IsSyncDue());

        home.Db.SetSetting("searchIntervalHours", "3");
        // An interval of 3 is not kept: IsSyncDue writes 24 back. Two hours since the last sync is
        // not due under either value.
        Assert.False(aggregator.IsSyncDue());
        Assert.Equal("24", home.Db.GetSetting("searchIntervalHours"));
    }

    /// <summary>
    /// Stores one job straight into the database, bypassing the sync, with the trust assessment of
    /// its own URL.
    /// </summary>
    private static void Store(TestHome home, string title, string category, string location, string url, string description = "A remote role.")
        => home.Db.UpsertJob(new IncomingJob(url, "Test", title, "Acme", category, location, description, url, DateTimeOffset.UtcNow, ""), new SecurityService().Assess(url, "Test"));

    /// <summary>
    /// These four jobs mix categories and locations: two Software &amp; IT, one in the United
    /// States, one in Berlin and one Canada-only. Their links mix job boards and an employer
    /// domain.
    /// </summary>
    private static void StoreFour(TestHome home)
    {
        Store(home, "Backend Engineer", "Software & IT", "Worldwide", "https://himalayas.app/jobs/1");
        Store(home, "Product Designer", "Design & Creative", "United States", "https://remotive.com/jobs/2", "Work in Figma daily.");
        Store(home, "Support Agent", "Customer Support", "Berlin, Germany", "https://careers.acme.example/3");
        Store(home, "Frontend Engineer", "Software & IT", "Canada only", "https://jobicy.com/jobs/4");
    }

    [Fact]
    public void Browse_FiltersByCategoryAndText_AndCounts()
    {
        using var home = new TestHome();
        StoreFour(home);
        // The Support Agent application is recorded without a job id.
        home.Db.RecordApplication(null, "Support Agent", "Acme", "https://careers.acme.example/3");

        Assert.Equal(4, home.Db.GetJobs("All", null).Count);
        Assert.Equal(["Backend Engineer", "Frontend Engineer"], home.Db.GetJobs("Software & IT", null).Select(j => j.Title).Order());
        // A null category with text "figma" matches "Figma" in the Product Designer description
        // only, so the search ignores case and reads descriptions.
        Assert.Equal("Product Designer", Assert.Single(home.Db.GetJobs(null, "figma")).Title);
        var categories = home.Db.GetCategories().Select(TestHome.Json).ToList();
        // Software & IT, the only category holding two jobs, must come first.
        Assert.Equal("Software & IT", categories[0].GetProperty("Name").GetString());
        Assert.Equal(2, categories[0].GetProperty("Count").GetInt64());
        Assert.Equal((4L, 3L, 4L, 1L), home.Db.GetDashboardCounts());
    }

    [Fact]
    public void Browse_LocationModes_ScopeEveryView()
    {
        using var home = new TestHome();
        StoreFour(home);

        home.Db.SetSetting("locationMode", "us");
        // In us mode, the Worldwide and United States jobs show, while the Berlin and Canada-only
        // jobs are hidden.
        Assert.Equal(["Backend Engineer", "Product Designer"], home.Db.GetJobs("All", null).Select(j => j.Title).Order());

        home.Db.SetSetting("locationMode", "home");
        home.Db.SetSetting("homeCountryCode", "DE");
        home.Db.SetSetting("homeCountryName", "Germany");
        // Home mode for Germany shows the Worldwide job and the Berlin one, and hides the United
        // States job.
        Assert.Equal(["Backend Engineer", "Support Agent"], home.Db.GetJobs("All", null).Select(j => j.Title).Order());

        // Jobs for EU residents are not shown to a user from a European country outside the EU.
        Store(home, "Data Analyst", "Data & AI", "EU only", "https://jobicy.com/jobs/5");
        home.Db.SetSetting("homeCountryCode", "GB");
        home.Db.SetSetting("homeCountryName", "United Kingdom");
        // With the United Kingdom as home, both the Berlin job and the EU-only job are hidden,
        // leaving only the worldwide posting.
        Assert.Equal("Backend Engineer", Assert.Single(home.Db.GetJobs("All", null)).Title);

        // Home mode with no country saved shows nothing rather than everything.
        home.Db.SetSetting("homeCountryCode", "");
        home.Db.SetSetting("homeCountryName", "");
        Assert.Empty(home.Db.GetJobs("All", null));
        // The empty country also empties the category list and the dashboard total, so every view
        // follows the same scope.
        Assert.Empty(home.Db.GetCategories());
        Assert.Equal(0, home.Db.GetDashboardCounts().Total);
    }

    /// <summary>
    /// Each case pairs a link with its exact score and trust level. A known board over https scores
    /// 85, the same board on a non-default port 77, and an employer domain 65. A plain-http
    /// shortener scores 0 as High Risk, and an ftp link scores 0 as Blocked. The source argument is
    /// the same in every case, so only the URL varies.
    /// </summary>
    [Theory]
    [InlineData("https://himalayas.app/jobs/1", 85, "Bratafen Checked")]
    [InlineData("https://remotive.com:8443/jobs/1", 77, "Checked")]
    [InlineData("https://careers.acme.example/jobs/1", 65, "Review")]
    [InlineData("http://bit.ly/abc", 0, "High Risk")]
    [InlineData("ftp://files.example/job", 0, "Blocked")]
    public void Assess_ScoresTheLinkAndMapsItToATrustLevel(string url, int score, string label)
    {
        var assessment = new SecurityService().Assess(url, "Remotive");
        Assert.Equal((score, label), (assessment.Score, assessment.Label));
        Assert.NotEmpty(assessment.Checks);
    }

    [Fact]
    public void Applications_AreRecordedUpdatedListedAndDeleted()
    {
        using var home = new TestHome();
        Store(home, "Backend Engineer", "Software & IT", "Worldwide", "https://himalayas.app/jobs/1");
        var jobId = home.Db.GetJobs("All", null).Single().Id;

        home.Db.RecordApplication(jobId, "Backend Engineer", "Acme", "https://himalayas.app/jobs/1");
        var first = Assert.Single(home.Db.GetApplications());
        home.Db.UpdateApplication(first.Id, "Interview", "Call on Monday");
        // Opening the link again keeps one row, its job, status and notes.
        home.Db.RecordApplication(null, "Backend Engineer II", "Acme", "https://himalayas.app/jobs/1");

        var again = Assert.Single(home.Db.GetApplications());
        // The repeat call updates the title but keeps the job id from the first call, the status,
        // the notes and the first-opened time.
        Assert.Equal((jobId, "Backend Engineer II", "Interview", "Call on Monday", first.FirstOpenedAt), (again.JobId, again.Title, again.Status, again.Notes, again.FirstOpenedAt));
        // Deleting by id removes the only row.
        home.Db.DeleteApplication(again.Id);
        Assert.Empty(home.Db.GetApplications());
    }
}
