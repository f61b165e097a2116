/*
 * Pulls remote job listings from eight public job boards and stores each one through the database
 * service, together with a security assessment of its link. SyncAsync walks a fixed table of
 * sources, skips any fetched within its own freshness window, and calls that source's fetcher with
 * a search query built from the saved job title and keywords. Each fetcher downloads JSON or RSS,
 * maps every usable item onto an IncomingJob through shared parsing helpers, and returns how many
 * it stored. Categories are mapped onto a shared set of labels by NormalizeCategory, with Classify
 * guessing one from the title when a feed gives none. Per-source fetch times and the overall sync
 * time are kept as settings, so IsSyncDue and ShouldFetch depend on values that SyncAsync and
 * MarkFetched write.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Bratafen.HireRemote.Models;

namespace Bratafen.HireRemote.Services;

/// <summary>
/// Every fetcher shares the one HttpClient built in the constructor, and writes through _db with a
/// verdict from _security.
/// </summary>
public sealed class JobAggregatorService
{
    private readonly DatabaseService _db;
    private readonly SecurityService _security;
    private readonly HttpClient _http;

    public JobAggregatorService(DatabaseService db, SecurityService security)
    {
        _db = db;
        _security = security;
        // The client asks for compressed responses and decompresses any scheme, and gives up on a
        // request after 40 seconds.
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(40) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("HireRemote-by-Bratafen/0.2.2 (+https://www.bratafen.com)");
    }

    /// <summary>
    /// Returns an anonymous object with the imported total, the count of deleted expired jobs, one
    /// entry per source and the finish time. progress receives a message, a done count and a total;
    /// a total of 0 means the total is unknown.
    /// </summary>
    public async Task<object> SyncAsync(Action<string, int, int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Expired jobs are removed before anything is fetched, so the deleted count covers only
        // rows that existed before this sync.
        var deleted = _db.DeleteExpiredJobs();
        var jobTitle = _db.GetSetting("jobTitle", "").Trim();
        var keywords = _db.GetSetting("keywords", "").Trim();
        // Blank parts are dropped before joining. For example, a title of "QA Engineer" with no
        // keywords gives "QA Engineer", and both blank gives an empty query, which every fetcher
        // treats as "fetch everything".
        var query = string.Join(' ', new[] { jobTitle, keywords }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        var results = new List<object>();
        var totalImported = 0;

        // The second value is the minimum number of hours between two fetches of that source; the
        // table order is the order the sources are searched in.
        var sources = new (string Name, int FreshnessHours, Func<string, Action<string,int,int>?, CancellationToken, Task<int>> Fetch)[]
        {
            ("Himalayas", 24, FetchHimalayasAsync),
            ("Jobicy", 1, FetchJobicyAsync),
            ("Arbeitnow Europe", 6, FetchArbeitnowAsync),
            ("Arbeitnow UK", 6, FetchArbeitnowUkAsync),
            ("We Work Remotely", 1, FetchWwrAsync),
            ("Remotive", 6, FetchRemotiveAsync),
            ("Remote OK", 1, FetchRemoteOkAsync),
            ("RemoteJobs.org", 24, FetchRemoteJobsOrgAsync),
        };

        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ShouldFetch(source.Name, source.FreshnessHours))
            {
                // A source still inside its freshness window reports "cached" and imports nothing;
                // its earlier rows stay in the database.
                results.Add(new { source = source.Name, state = "cached", imported = 0 });
                continue;
            }
            try
            {
                progress?.Invoke($"Searching {source.Name}…", 0, 0);
                // A source's count is added to the total and its fetch time stored only after
                // Fetch completes, so a failed source is tried again on the next sync.
                var imported = await source.Fetch(query, progress, cancellationToken);
                totalImported += imported;
                MarkFetched(source.Name);
                results.Add(new { source = source.Name, state = "ok", imported });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { results.Add(new { source = source.Name, state = "error", imported = 0, message = ex.Message }); }
        }

        // The sync time is written even if every source failed or was cached; IsSyncDue reads this
        // value.
        _db.SetSetting("lastJobSync", DateTimeOffset.UtcNow.ToString("O"));
        progress?.Invoke("Job search complete", totalImported, totalImported);
        return new { imported = totalImported, deleted, sources = results, syncedAt = DateTimeOffset.UtcNow };
    }

    public bool IsSyncDue()
    {
        // A missing or unparseable interval falls back to 24 hours.
        if (!double.TryParse(_db.GetSetting("searchIntervalHours", "24"), out var hours)) hours = 24;
        // Only 1, 6, 12 and 24 are accepted. Any other value, such as 3, is replaced by 24 and
        // written back, so the stored setting is corrected as well.
        if (hours is not (1 or 6 or 12 or 24)) { hours = 24; _db.SetSetting("searchIntervalHours", "24"); }
        // With no readable last sync time, a sync is always due.
        if (!DateTimeOffset.TryParse(_db.GetSetting("lastJobSync", ""), out var last)) return true;
        return DateTimeOffset.UtcNow - last >= TimeSpan.FromHours(hours);
    }

    /// <summary>
    /// The fetch time is stored per source under a "sourceLast." key. For example, with a 6-hour
    /// window and a last fetch 5 hours ago this returns false, so the source is reported as cached.
    /// </summary>
    private bool ShouldFetch(string source, int minHours)
    {
        if (!DateTimeOffset.TryParse(_db.GetSetting($"sourceLast.{source}", ""), out var last)) return true;
        return DateTimeOffset.UtcNow - last >= TimeSpan.FromHours(minHours);
    }

    private void MarkFetched(string source) => _db.SetSetting($"sourceLast.{source}", DateTimeOffset.UtcNow.ToString("O"));

    /// <summary>
    /// The method works in two modes. A non-empty query uses the search endpoint, page by page. An
    /// empty query browses the whole list by offset.
    /// </summary>
    private async Task<int> FetchHimalayasAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        var imported = 0;
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Search mode reads at most 25 pages and pauses 150 ms between pages.
            for (var page = 1; page <= 25; page++)
            {
                var url = $"https://himalayas.app/jobs/api/search?q={Uri.EscapeDataString(query)}&sort=recent&page={page}";
                using var json = await GetJsonAsync(url, ct);
                // When the property is missing or is not an array, the default JsonElement is
                // used. Its kind is Undefined, so the next check ends the loop.
                var jobs = json.RootElement.TryGetProperty("jobs", out var jobsElement) && jobsElement.ValueKind == JsonValueKind.Array
                    ? jobsElement : default;
                if (jobs.ValueKind != JsonValueKind.Array || jobs.GetArrayLength() == 0) break;
                foreach (var item in jobs.EnumerateArray()) imported += ImportHimalayas(item);
                progress?.Invoke("Searching Himalayas…", imported, 0);
                // A page with fewer than 20 jobs is taken to be the last one.
                if (jobs.GetArrayLength() < 20) break;
                await Task.Delay(150, ct);
            }
            return imported;
        }

        const int pageSize = 20;
        var offset = 0;
        // total is unknown until the first response supplies totalCount, and until then it stays
        // at int.MaxValue.
        var total = int.MaxValue;
        // Browsing stops when the offset reaches the reported total or 5000 jobs have been stored.
        // The limit is only checked between pages.
        while (offset < total && imported < 5000)
        {
            using var json = await GetJsonAsync($"https://himalayas.app/jobs/api?offset={offset}&limit={pageSize}", ct);
            total = GetInt(json.RootElement, "totalCount", total);
            if (!json.RootElement.TryGetProperty("jobs", out var jobs) || jobs.ValueKind != JsonValueKind.Array || jobs.GetArrayLength() == 0) break;
            foreach (var item in jobs.EnumerateArray()) imported += ImportHimalayas(item);
            // The offset grows by the number of items actually returned. For example, a totalCount
            // of 45 gives offsets 20, 40 and 45, and the loop ends after the third page.
            offset += jobs.GetArrayLength();
            progress?.Invoke("Searching Himalayas…", Math.Min(offset, total), total);
            await Task.Delay(150, ct);
        }
        return imported;
    }

    /// <summary>
    /// Returns 1 when a job was upserted and 0 when the item had no application link, so the
    /// caller's sum counts only stored jobs.
    /// </summary>
    private int ImportHimalayas(JsonElement item)
    {
        var url = GetString(item, "applicationLink");
        if (string.IsNullOrWhiteSpace(url)) return 0;
        var title = GetString(item, "title", "Remote role");
        var categories = GetStringArray(item, "categories");
        var parents = GetStringArray(item, "parentCategories");
        // The category comes from the first listed category, then the first parent category, and
        // finally a guess from the title.
        var category = NormalizeCategory(categories.FirstOrDefault() ?? parents.FirstOrDefault() ?? Classify(title));
        var restrictions = GetObjectStringArray(item, "locationRestrictions", "name");
        // At most five location restrictions are joined, and an empty list means the job is open
        // worldwide.
        var location = restrictions.Count == 0 ? "Worldwide / Remote" : string.Join(", ", restrictions.Take(5));
        var description = StripHtml(GetString(item, "description", GetString(item, "excerpt")));
        // The feed's guid is the external id, with the application link used when there is no
        // guid.
        var external = GetString(item, "guid", url);
        var published = GetDate(item, "pubDate");
        // The metadata lists the categories and parent categories together, without duplicates
        // that differ only by case.
        var metadata = string.Join(", ", categories.Concat(parents).Distinct(StringComparer.OrdinalIgnoreCase));
        _db.UpsertJob(new IncomingJob(external, "Himalayas", title, GetString(item, "companyName", "Unknown company"), category, location, description, url, published, metadata), _security.Assess(url, "Himalayas"));
        return 1;
    }

    /// <summary>
    /// One request is made for up to 100 jobs, and any query is passed to the feed as a tag filter
    /// rather than matched here.
    /// </summary>
    private async Task<int> FetchJobicyAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        var url = "https://jobicy.com/api/v2/remote-jobs?count=100";
        if (!string.IsNullOrWhiteSpace(query)) url += $"&tag={Uri.EscapeDataString(query)}";
        using var json = await GetJsonAsync(url, ct);
        if (!json.RootElement.TryGetProperty("jobs", out var jobs) || jobs.ValueKind != JsonValueKind.Array) return 0;
        var imported = 0;
        foreach (var item in jobs.EnumerateArray())
        {
            var link = GetString(item, "url");
            if (string.IsNullOrWhiteSpace(link)) continue;
            var title = GetString(item, "jobTitle", "Remote role");
            var industries = GetStringArray(item, "jobIndustry");
            var types = GetStringArray(item, "jobType");
            var category = NormalizeCategory(industries.FirstOrDefault() ?? Classify(title));
            var location = GetString(item, "jobGeo", "Remote");
            var description = StripHtml(GetString(item, "jobDescription", GetString(item, "jobExcerpt")));
            // ToString keeps the id whether the feed sends it as a number or as a string.
            var external = item.TryGetProperty("id", out var idElement) ? idElement.ToString() : link;
            var published = GetDate(item, "pubDate");
            var metadata = string.Join(", ", industries.Concat(types).Distinct(StringComparer.OrdinalIgnoreCase));
            _db.UpsertJob(new IncomingJob(external, "Jobicy", title, GetString(item, "companyName", "Unknown company"), category, location, description, link, published, metadata), _security.Assess(link, "Jobicy"));
            imported++;
        }
        // The total reported is every item in the response, including items skipped for lacking a
        // URL.
        progress?.Invoke("Searching Jobicy…", imported, jobs.GetArrayLength());
        return imported;
    }

    private Task<int> FetchArbeitnowAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
        => FetchArbeitnowFeedAsync("https://www.arbeitnow.com/api/job-board-api", "Arbeitnow Europe", query, progress, ct);

    private Task<int> FetchArbeitnowUkAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
        => FetchArbeitnowFeedAsync("https://www.arbeitnow.co.uk/api/job-board-api", "Arbeitnow UK", query, progress, ct);

    /// <summary>
    /// The method follows the feed's next-page links until none is given. Neither request carries
    /// the query, so matching happens here against each item's title, company and description.
    /// </summary>
    private async Task<int> FetchArbeitnowFeedAsync(string firstUrl, string sourceName, string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        var imported = 0;
        var next = firstUrl;
        while (!string.IsNullOrWhiteSpace(next))
        {
            using var json = await GetJsonAsync(next, ct);
            if (!json.RootElement.TryGetProperty("data", out var jobs) || jobs.ValueKind != JsonValueKind.Array) break;
            foreach (var item in jobs.EnumerateArray())
            {
                // Only an explicit false in "remote" excludes a job; items without the flag are
                // kept.
                if (item.TryGetProperty("remote", out var remote) && remote.ValueKind == JsonValueKind.False) continue;
                var title = GetString(item, "title");
                var company = GetString(item, "company_name", "Unknown company");
                var description = StripHtml(GetString(item, "description"));
                if (!string.IsNullOrWhiteSpace(query) && !ContainsQuery($"{title} {company} {description}", query)) continue;
                var url = GetString(item, "url");
                if (string.IsNullOrWhiteSpace(url)) continue;
                var tags = GetStringArray(item, "tags");
                var types = GetStringArray(item, "job_types");
                var category = NormalizeCategory(tags.FirstOrDefault() ?? Classify(title));
                // When a location is missing, the default depends on whether the source name
                // contains "UK".
                var location = GetString(item, "location", sourceName.Contains("UK", StringComparison.OrdinalIgnoreCase) ? "United Kingdom / Remote" : "Europe / Remote");
                // The slug is the external id, and the URL is used when there is no slug.
                var slug = GetString(item, "slug", url);
                var published = GetDate(item, "created_at");
                _db.UpsertJob(new IncomingJob(slug, sourceName, title, company, category, location, description, url, published, string.Join(", ", tags.Concat(types).Distinct(StringComparer.OrdinalIgnoreCase))), _security.Assess(url, sourceName));
                imported++;
            }
            // next is cleared before each lookup, so the loop ends unless this page names another
            // one.
            next = "";
            // The next-page URL is read from links.next first, and next_page_url at the root is
            // only a fallback.
            if (json.RootElement.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Object && links.TryGetProperty("next", out var nextElement) && nextElement.ValueKind == JsonValueKind.String)
                next = nextElement.GetString() ?? "";
            if (string.IsNullOrWhiteSpace(next) && json.RootElement.TryGetProperty("next_page_url", out var nextUrlElement) && nextUrlElement.ValueKind == JsonValueKind.String)
                next = nextUrlElement.GetString() ?? "";
            // The method pauses 120 ms only when another page will be requested.
            if (!string.IsNullOrWhiteSpace(next)) await Task.Delay(120, ct);
        }
        progress?.Invoke($"Searching {sourceName}…", imported, 0);
        return imported;
    }

    /// <summary>
    /// The RSS feed is read in a single request. Items are found by local element name, so XML
    /// namespaces and prefixes do not matter.
    /// </summary>
    private async Task<int> FetchWwrAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync("https://weworkremotely.com/remote-jobs.rss", ct);
        response.EnsureSuccessStatusCode();
        // A non-success status throws here, and SyncAsync records that as an error for this
        // source.
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(ct), LoadOptions.PreserveWhitespace);
        var items = xml.Descendants().Where(x => x.Name.LocalName == "item").ToList();
        var imported = 0;
        foreach (var item in items)
        {
            // This returns the trimmed text of the item's first child element with that local
            // name, compared case-insensitively, or "" when there is none.
            string Field(string name) => item.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
            var title = Field("title");
            var link = Field("link");
            if (string.IsNullOrWhiteSpace(link)) continue;
            var description = StripHtml(Field("description"));
            var company = Field("company");
            var region = Field("region");
            var feedCategory = Field("category");
            // With no company element, a title such as "Foo: Backend Engineer" is split at its
            // first colon into company "Foo" and title "Backend Engineer". Any later colons stay
            // in the title.
            if (string.IsNullOrWhiteSpace(company) && title.Contains(':'))
            {
                var parts = title.Split(':', 2);
                company = parts[0].Trim(); title = parts[1].Trim();
            }
            company = string.IsNullOrWhiteSpace(company) ? "Remote employer" : company;
            if (!string.IsNullOrWhiteSpace(query) && !ContainsQuery($"{title} {company} {description}", query)) continue;
            // The RSS pubDate is parsed directly, and a date that cannot be parsed is stored as
            // null.
            var published = DateTimeOffset.TryParse(Field("pubDate"), out var parsed) ? parsed : (DateTimeOffset?)null;
            var category = NormalizeCategory(string.IsNullOrWhiteSpace(feedCategory) ? Classify(title) : feedCategory);
            // The link doubles as the external id, and the raw feed category is kept as metadata.
            _db.UpsertJob(new IncomingJob(link, "We Work Remotely", title, company, category, string.IsNullOrWhiteSpace(region) ? "Remote" : region, description, link, published, feedCategory), _security.Assess(link, "We Work Remotely"));
            imported++;
        }
        progress?.Invoke("Searching We Work Remotely…", imported, items.Count);
        return imported;
    }

    /// <summary>
    /// The query is sent to the feed as a search parameter and is also checked again here.
    /// </summary>
    private async Task<int> FetchRemotiveAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        var url = "https://remotive.com/api/remote-jobs";
        if (!string.IsNullOrWhiteSpace(query)) url += $"?search={Uri.EscapeDataString(query)}";
        using var json = await GetJsonAsync(url, ct);
        if (!json.RootElement.TryGetProperty("jobs", out var jobs) || jobs.ValueKind != JsonValueKind.Array) return 0;
        var imported = 0;
        foreach (var item in jobs.EnumerateArray())
        {
            var link = GetString(item, "url");
            if (string.IsNullOrWhiteSpace(link)) continue;
            var title = GetString(item, "title", "Remote role");
            var company = GetString(item, "company_name", "Remote employer");
            var description = StripHtml(GetString(item, "description"));
            var category = NormalizeCategory(GetString(item, "category", Classify(title)));
            var location = GetString(item, "candidate_required_location", "Remote");
            var jobType = GetString(item, "job_type");
            var salary = GetString(item, "salary");
            // The local check also searches the category and job type. Under ContainsQuery one
            // matching token is enough.
            if (!string.IsNullOrWhiteSpace(query) && !ContainsQuery($"{title} {company} {description} {category} {jobType}", query)) continue;
            var published = GetDate(item, "publication_date");
            // Jobs older than 90 days are skipped. A job without a date is kept.
            if (!IsFresh(published)) continue;
            var id = item.TryGetProperty("id", out var idElement) ? idElement.ToString() : link;
            // Only the non-empty values among category, job type and salary are joined into the
            // metadata.
            var metadata = string.Join(", ", new[] { category, jobType, salary }.Where(x => !string.IsNullOrWhiteSpace(x)));
            _db.UpsertJob(new IncomingJob(id, "Remotive", title, company, category, location, description, link, published, metadata), _security.Assess(link, "Remotive"));
            imported++;
        }
        progress?.Invoke("Searching Remotive…", imported, jobs.GetArrayLength());
        return imported;
    }

    // The feed is a plain array; the first element is metadata.
    private async Task<int> FetchRemoteOkAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        using var json = await GetJsonAsync("https://remoteok.com/api", ct);
        if (json.RootElement.ValueKind != JsonValueKind.Array) return 0;
        var imported = 0;
        var total = json.RootElement.GetArrayLength();
        foreach (var item in json.RootElement.EnumerateArray())
        {
            // Requiring an "id" property is the check that skips the leading metadata element,
            // together with anything else that is not a job object.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out _)) continue;
            // The apply URL is preferred, and the listing URL is the fallback.
            var link = GetString(item, "apply_url", GetString(item, "url"));
            if (string.IsNullOrWhiteSpace(link)) continue;
            var title = GetString(item, "position", "Remote role");
            var company = GetString(item, "company", "Remote employer");
            var description = StripHtml(GetString(item, "description"));
            // Items whose title or description look like placeholders rather than real postings
            // are dropped; see LooksLikeJobPosting.
            if (!LooksLikeJobPosting(title, description)) continue;
            var tags = GetStringArray(item, "tags");
            // Tags are part of the text that the query is matched against.
            if (!string.IsNullOrWhiteSpace(query) && !ContainsQuery($"{title} {company} {description} {string.Join(" ", tags)}", query)) continue;
            var location = GetString(item, "location", "Remote");
            var published = GetDate(item, "date");
            if (!IsFresh(published)) continue;
            var category = NormalizeCategory(tags.FirstOrDefault() ?? Classify(title));
            // GetString converts a numeric id to text. The slug, and then the link, are used when
            // there is no id.
            var id = GetString(item, "id", GetString(item, "slug", link));
            _db.UpsertJob(new IncomingJob(id, "Remote OK", title, company, category, location, description, link, published, string.Join(", ", tags)), _security.Assess(link, "Remote OK"));
            imported++;
        }
        // One is subtracted for the metadata element, and Math.Max keeps an empty array from
        // reporting -1.
        progress?.Invoke("Searching Remote OK…", imported, Math.Max(0, total - 1));
        return imported;
    }

    /// <summary>
    /// Pages of 50 jobs are read by offset until the reported total is reached, a page comes back
    /// short or empty, or the cap is passed.
    /// </summary>
    private async Task<int> FetchRemoteJobsOrgAsync(string query, Action<string,int,int>? progress, CancellationToken ct)
    {
        const int pageSize = 50;
        // The cap is checked only before each page, so up to 49 jobs beyond it can still be
        // stored.
        const int practicalCap = 2500;
        var imported = 0;
        var offset = 0;
        var total = int.MaxValue;

        while (offset < total && imported < practicalCap)
        {
            var url = $"https://remotejobs.org/api/v1/jobs?limit={pageSize}&offset={offset}";
            if (!string.IsNullOrWhiteSpace(query)) url += $"&q={Uri.EscapeDataString(query)}";
            using var json = await GetJsonAsync(url, ct);
            if (!json.RootElement.TryGetProperty("data", out var jobs) || jobs.ValueKind != JsonValueKind.Array || jobs.GetArrayLength() == 0) break;
            // The total from pagination replaces int.MaxValue when it can be read; otherwise
            // paging relies on short or empty pages to stop.
            if (json.RootElement.TryGetProperty("pagination", out var pagination) && pagination.ValueKind == JsonValueKind.Object) total = GetInt(pagination, "total", total);
            foreach (var item in jobs.EnumerateArray())
            {
                var link = GetString(item, "apply_url", GetString(item, "url"));
                if (string.IsNullOrWhiteSpace(link)) continue;
                var title = GetString(item, "title", "Remote role");
                var description = StripHtml(GetString(item, "description"));
                var company = "Remote employer";
                // Company and category arrive as nested objects. Only their "name" is used, or the
                // category's "slug" when it has no name.
                if (item.TryGetProperty("company", out var companyElement) && companyElement.ValueKind == JsonValueKind.Object)
                    company = GetString(companyElement, "name", company);
                var category = "";
                if (item.TryGetProperty("category", out var categoryElement) && categoryElement.ValueKind == JsonValueKind.Object)
                    category = GetString(categoryElement, "name", GetString(categoryElement, "slug"));
                var location = GetString(item, "location", "Remote");
                var jobType = GetString(item, "type");
                var salary = GetString(item, "salary_text");
                var published = GetDate(item, "posted_at");
                // Stale jobs are skipped after parsing but still count toward the offset, because
                // the offset advances by page length.
                if (!IsFresh(published)) continue;
                var id = GetString(item, "id", link);
                var normalizedCategory = NormalizeCategory(string.IsNullOrWhiteSpace(category) ? Classify(title) : category);
                var metadata = string.Join(", ", new[] { category, jobType, salary }.Where(x => !string.IsNullOrWhiteSpace(x)));
                _db.UpsertJob(new IncomingJob(id, "RemoteJobs.org", title, company, normalizedCategory, location, description, link, published, metadata), _security.Assess(link, "RemoteJobs.org"));
                imported++;
            }
            offset += jobs.GetArrayLength();
            // The reported total is 0 while the real total is still unknown.
            progress?.Invoke("Searching RemoteJobs.org…", Math.Min(offset, total), total == int.MaxValue ? 0 : total);
            if (jobs.GetArrayLength() < pageSize) break; // a short page is the final page.
            await Task.Delay(200, ct);
        }
        return imported;
    }

    /// <summary>
    /// This is a heuristic filter used only for the Remote OK feed, and it accepts a posting only
    /// if every check passes.
    /// </summary>
    private static bool LooksLikeJobPosting(string title, string description)
    {
        // Case is lowered and runs of whitespace collapsed first, so "  Job   Title " is compared
        // as "job title" and rejected.
        var normalizedTitle = Regex.Replace((title ?? "").Trim().ToLowerInvariant(), "\\s+", " ");
        if (normalizedTitle.Length < 3 || normalizedTitle is "jobs" or "job" or "job title" or "how apply" ||
            normalizedTitle.Contains("your job description", StringComparison.Ordinal)) return false;

        var text = (description ?? "").Trim();
        // Descriptions shorter than 80 characters after trimming are rejected.
        if (text.Length < 80) return false;
        var lower = text.ToLowerInvariant();
        if (lower.Contains("lorem ipsum", StringComparison.Ordinal) ||
            lower.Contains("i am text block", StringComparison.Ordinal) ||
            lower.Contains("sorry, no results were found", StringComparison.Ordinal)) return false;

        // Some signals are word stems. For example, "responsibil" matches both "responsibility"
        // and "responsibilities".
        var roleSignals = new[] { "responsibil", "requirement", "qualification", "experience", "candidate", "apply", "role", "position", "employment", "full-time", "part-time", "salary", "benefit", "skills", "job description", "join our team", "we are looking" };
        return roleSignals.Any(x => lower.Contains(x, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null date counts as fresh. Otherwise the job must be at most 90 days old, so one posted
    /// 100 days ago fails.
    /// </summary>
    private static bool IsFresh(DateTimeOffset? published) => published is null || published.Value >= DateTimeOffset.UtcNow.AddDays(-90);

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it; every fetcher here does so
    /// with a using declaration.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct);
        // A non-success status throws before any parsing, so callers only ever see bodies from
        // successful responses.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // Deliberately parse the body before the HttpResponseMessage is disposed.
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    /// <summary>
    /// Numbers and booleans come back in their JSON text form, such as "123" or "True". Objects,
    /// arrays, null and missing properties all give the fallback.
    /// </summary>
    private static string GetString(JsonElement obj, string name, string fallback = "")
    {
        if (!obj.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToString(),
            _ => fallback
        };
    }

    /// <summary>
    /// A number that fits Int32 is read directly. Anything else is parsed from its text, so the
    /// string "120" gives 120, while "12.5" or an object gives the fallback.
    /// </summary>
    private static int GetInt(JsonElement obj, string name, int fallback)
    {
        if (!obj.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)) return n;
        return int.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// The property may be an array or a single string; both give a list with blank entries left
    /// out.
    /// </summary>
    private static List<string> GetStringArray(JsonElement obj, string name)
    {
        var result = new List<string>();
        if (!obj.TryGetProperty(name, out var value)) return result;
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
            {
                // Elements that are not strings are added in their JSON text form.
                var s = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                if (!string.IsNullOrWhiteSpace(s)) result.Add(s!);
            }
        else if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            result.Add(value.GetString()!);
        return result;
    }

    /// <summary>
    /// Each element may be a plain string or an object whose named field holds the string. Elements
    /// of any other shape are skipped.
    /// </summary>
    private static List<string> GetObjectStringArray(JsonElement obj, string name, string field)
    {
        var result = new List<string>();
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())) result.Add(item.GetString()!);
            else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(field, out var nested) && nested.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nested.GetString()))
                result.Add(nested.GetString()!);
        }
        return result;
    }

    /// <summary>
    /// A date may arrive as a parseable string or as a Unix number. Anything else, including a
    /// missing property, gives null.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), out var iso)) return iso;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var unix))
        {
            try
            {
                // A value above 10000000000 is read as milliseconds and anything lower as seconds,
                // so a 13-digit stamp is milliseconds and a 10-digit stamp is seconds.
                return unix > 10000000000 ? DateTimeOffset.FromUnixTimeMilliseconds(unix) : DateTimeOffset.FromUnixTimeSeconds(unix);
            }
            catch
            {
                // An out-of-range value makes the conversion throw, and it is treated as having no
                // date.
                return null;
            }
        }
        return null;
    }

    private static string StripHtml(string? html)
    {
        // Null, empty or whitespace-only input gives an empty string rather than null, so callers
        // can concatenate the result directly.
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Tags are replaced with a space so that words either side do not merge. Entities are
        // decoded after stripping, so an encoded "&lt;b&gt;" survives as text instead of being
        // removed as a tag.
        var decoded = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ", RegexOptions.Singleline));
        // Whitespace is collapsed last, so the spaces added for removed tags and decoded line
        // breaks become single spaces.
        return Regex.Replace(decoded, "\\s+", " ").Trim();
    }

    /// <summary>
    /// The query is split on spaces, commas, semicolons and pipes, and any single token found
    /// case-insensitively counts as a match. For example, "react, python" matches a text that only
    /// mentions Python. A query with no tokens matches everything.
    /// </summary>
    private static bool ContainsQuery(string haystack, string query)
    {
        var tokens = query.Split([' ', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Length == 0 || tokens.Any(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This guesses a category from a job title when the feed supplies none, and the result is then
    /// passed through NormalizeCategory.
    /// </summary>
    private static string Classify(string title)
    {
        var value = title.ToLowerInvariant();
        // The first matching rule wins, so the order of these lines decides ties. For example,
        // "security engineer" lands in Cybersecurity, not in Software & IT.
        // The short tokens "soc" and "iam" must stand as whole words, so "associate", "social" or
        // "Miami" do not match.
        if (Has(value, "security", "cyber", "penetration", "infosec") || Regex.IsMatch(value, @"\b(soc|iam)\b")) return "Cybersecurity";
        // "Senior Data Engineer" stops here at "engineer" and never reaches the Data & AI rule.
        if (Has(value, "software", "developer", "engineer", "devops", "sre", "cloud", "programmer", "frontend", "backend", "full stack")) return "Software & IT";
        if (Has(value, "data", "analyst", "analytics", "machine learning", "ai ", "scientist", "bi ")) return "Data & AI";
        if (Has(value, "product manager", "product owner", "product lead")) return "Product";
        if (Has(value, "project manager", "program manager", "scrum", "agile")) return "Project Management";
        if (Has(value, "customer", "support", "success", "help desk", "service")) return "Customer Support";
        // "Account executive" is placed in Sales before the Finance rule, which also matches
        // "account", gets a chance.
        if (Has(value, "sales", "account executive", "business development", "revenue")) return "Sales";
        if (Has(value, "marketing", "seo", "content", "growth", "social media")) return "Marketing";
        if (Has(value, "design", "ux", "ui ", "graphic", "creative")) return "Design & Creative";
        if (Has(value, "finance", "account", "bookkeep", "controller", "payroll")) return "Finance & Accounting";
        if (Has(value, "hr ", "human resources", "recruit", "talent", "people operations")) return "Human Resources";
        if (Has(value, "nurse", "medical", "clinical", "health", "pharmacy")) return "Healthcare";
        if (Has(value, "writer", "editor", "copywriter", "journal")) return "Writing & Editorial";
        if (Has(value, "legal", "attorney", "counsel", "paralegal")) return "Legal";
        if (Has(value, "teacher", "tutor", "instructor", "education", "trainer")) return "Education";
        return "Other Remote Jobs";
    }

    /// <summary>
    /// Tokens are plain substrings, compared case-insensitively.
    /// </summary>
    private static bool Has(string value, params string[] tokens) => tokens.Any(t => value.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This maps a feed's category label onto the shared category names. The first matching rule
    /// wins, so "Product Marketing" returns Marketing before the Product rule is reached.
    /// </summary>
    private static string NormalizeCategory(string? raw)
    {
        // Entities are decoded and whitespace collapsed first, so "Sales &amp;  Marketing" is
        // tested as "Sales & Marketing" and returns Sales.
        var value = Regex.Replace(WebUtility.HtmlDecode(raw ?? ""), "\\s+", " ").Trim();
        // A missing or blank label becomes "Other Remote Jobs".
        if (string.IsNullOrWhiteSpace(value)) return "Other Remote Jobs";
        var lower = value.ToLowerInvariant();
        if (Has(lower, "software", "programming", "development", "engineering", "devops")) return "Software & IT";
        if (Has(lower, "cyber", "security")) return "Cybersecurity";
        if (Has(lower, "data", "analytics", "machine learning", "artificial intelligence")) return "Data & AI";
        if (Has(lower, "customer", "support")) return "Customer Support";
        if (Has(lower, "sales")) return "Sales";
        if (Has(lower, "marketing")) return "Marketing";
        if (Has(lower, "design", "creative")) return "Design & Creative";
        if (Has(lower, "finance", "account")) return "Finance & Accounting";
        if (Has(lower, "human", "recruit", "hr")) return "Human Resources";
        if (Has(lower, "health", "medical")) return "Healthcare";
        if (Has(lower, "product")) return "Product";
        if (Has(lower, "project", "management")) return "Project Management";
        // Preserve source-specific but non-malformed labels, while keeping filters bounded.
        return value.Length <= 50 ? value : value[..50];
    }
}
