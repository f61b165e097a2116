/*
 * Keeps the app's local SQLite store. It creates a database file under the user's local
 * application data folder, builds the schema and default settings, and offers small methods that
 * each open their own connection, run one statement or query, and dispose of it. Jobs are upserted
 * by URL with a rolling 90-day expiry, then read back filtered by expiry, category, a text search
 * and a location scope built from the saved settings. Applications are recorded per URL and keep
 * their status and notes across repeat opens. Initialize must run before the other calls so the
 * tables exist, and every timestamp is written as a UTC round-trip string so that text comparison
 * follows time order.
 */
using Microsoft.Data.Sqlite;
using Bratafen.HireRemote.Models;

namespace Bratafen.HireRemote.Services;

public sealed class DatabaseService
{
    private readonly string _dbPath;
    /// <summary>
    /// Built once in the constructor and reused by Open for every connection.
    /// </summary>
    private readonly string _connectionString;

    public string DatabasePath => _dbPath;

    /// <summary>
    /// The path depends on the current user's local application data folder, so each user gets a
    /// separate database file.
    /// </summary>
    public DatabaseService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "Bratafen", "HireRemote");
        // CreateDirectory does nothing if the folder already exists, so constructing the service
        // again leaves existing data in place.
        Directory.CreateDirectory(folder);
        _dbPath = Path.Combine(folder, "hireremote.db");
        // Shared cache lets connections opened by this process share one page cache.
        // ReadWriteCreate creates the file on first open, so Initialize can run against an empty
        // folder.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
    }

    public void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL mode is stored in the database file, but foreign_keys applies only to this
        // connection, which is why Open sets it again on every connection. The IF NOT EXISTS
        // clauses let this script run on every start without touching existing tables or rows. The
        // UNIQUE url columns are the conflict targets used by UpsertJob and RecordApplication.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA foreign_keys=ON;
            PRAGMA synchronous=NORMAL;

            CREATE TABLE IF NOT EXISTS jobs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                external_id TEXT NOT NULL,
                source TEXT NOT NULL,
                title TEXT NOT NULL,
                company TEXT NOT NULL,
                category TEXT NOT NULL,
                location TEXT NOT NULL,
                description TEXT NOT NULL,
                url TEXT NOT NULL UNIQUE,
                published_at TEXT NULL,
                added_at TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                expires_at TEXT NOT NULL,
                security_score INTEGER NOT NULL DEFAULT 0,
                security_label TEXT NOT NULL DEFAULT 'Unchecked',
                tags TEXT NOT NULL DEFAULT ''
            );
            CREATE INDEX IF NOT EXISTS idx_jobs_category ON jobs(category);
            CREATE INDEX IF NOT EXISTS idx_jobs_added ON jobs(added_at DESC);
            CREATE INDEX IF NOT EXISTS idx_jobs_expires ON jobs(expires_at);
            CREATE INDEX IF NOT EXISTS idx_jobs_title ON jobs(title);
            CREATE INDEX IF NOT EXISTS idx_jobs_company ON jobs(company);

            CREATE TABLE IF NOT EXISTS applications (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                job_id INTEGER NULL,
                title TEXT NOT NULL,
                company TEXT NOT NULL,
                url TEXT NOT NULL UNIQUE,
                first_opened_at TEXT NOT NULL,
                last_opened_at TEXT NOT NULL,
                status TEXT NOT NULL DEFAULT 'Opened',
                notes TEXT NOT NULL DEFAULT '',
                FOREIGN KEY(job_id) REFERENCES jobs(id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS idx_apps_status ON applications(status);
            CREATE INDEX IF NOT EXISTS idx_apps_last_opened ON applications(last_opened_at DESC);

            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS gumroad_activation (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                license_cipher TEXT NOT NULL,
                key_hint TEXT NOT NULL,
                product_id TEXT NOT NULL,
                status TEXT NOT NULL,
                activated_at TEXT NOT NULL,
                last_verified_at TEXT NOT NULL,
                valid_until TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS resumes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                original_path TEXT NOT NULL,
                extracted_text TEXT NOT NULL,
                analysis_json TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS application_profile (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                profile_cipher TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
        // Seeding follows table creation on the same connection because the settings table must
        // exist first.
        SeedDefaults(connection);
    }

    /// <summary>
    /// Writes any missing default settings, then normalizes stored values and removes keys and
    /// tables the schema above no longer defines.
    /// </summary>
    private void SeedDefaults(SqliteConnection connection)
    {
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["searchIntervalHours"] = "24",
            ["jobTitle"] = "",
            ["keywords"] = "",
            ["location"] = "Remote",
            ["locationMode"] = "worldwide",
            ["homeCountryCode"] = "",
            ["homeCountryName"] = "",
            ["language"] = "en",
            ["ollamaUrl"] = "http://localhost:11434",
            ["ollamaModel"] = "llama3.2:3b",
            ["lastJobSync"] = "",
        };

        foreach (var item in defaults)
        {
            using var command = connection.CreateCommand();
            // INSERT OR IGNORE writes a default only when the key is missing, so a value the user
            // already saved is kept. For example, an existing language of de survives, while a
            // missing lastJobSync is created empty.
            command.CommandText = "INSERT OR IGNORE INTO settings(key,value) VALUES($k,$v);";
            command.Parameters.AddWithValue("$k", item.Key);
            command.Parameters.AddWithValue("$v", item.Value);
            command.ExecuteNonQuery();
        }

        using var cleanup = connection.CreateCommand();
        // Clamps saved values to the sets the app accepts: a searchIntervalHours of 3 becomes 24,
        // an unknown locationMode becomes worldwide and an unknown language becomes en. It also
        // deletes the autoSearchEnabled key and drops three tables if they are present. It runs
        // after seeding, so every key it checks already exists.
        cleanup.CommandText = """
        UPDATE settings
        SET value = '24'
        WHERE key = 'searchIntervalHours' AND value NOT IN ('1','6','12','24');
        DELETE FROM settings WHERE key = 'autoSearchEnabled';
        UPDATE settings SET value='worldwide' WHERE key='locationMode' AND value NOT IN ('worldwide','us','home');
        UPDATE settings SET value='en' WHERE key='language' AND value NOT IN ('en','es','fr','de','it','pt');
        DROP TABLE IF EXISTS passwords;
        DROP TABLE IF EXISTS activation;
        DROP TABLE IF EXISTS licenses;
        """;
        cleanup.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose; every method here wraps it
    /// in using. busy_timeout makes a statement wait up to 5000 ms for a lock held by another
    /// connection before failing with a busy error. foreign_keys must be set per connection for the
    /// ON DELETE SET NULL on applications to take effect.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    public string GetSetting(string key, string fallback = "")
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key=$k LIMIT 1;";
        command.Parameters.AddWithValue("$k", key);
        // ExecuteScalar yields null only when no row has the key, so the fallback applies to
        // missing keys. A stored empty string, such as the seeded homeCountryCode, is returned as
        // an empty string rather than the fallback.
        return command.ExecuteScalar()?.ToString() ?? fallback;
    }

    public Dictionary<string, string> GetSettings()
    {
        // The result dictionary ignores case, while the table key compares case-sensitively. Two
        // keys differing only in case would therefore land in one entry, with the later one in key
        // order winning.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key,value FROM settings ORDER BY key;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    public void SetSetting(string key, string value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Upserts on the primary key: it inserts a new key or overwrites the value of an existing
        // one, so callers need not know whether the key was seeded.
        command.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
        command.Parameters.AddWithValue("$k", key);
        command.Parameters.AddWithValue("$v", value);
        command.ExecuteNonQuery();
    }

    public int DeleteExpiredJobs()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Compares UTC round-trip strings as text, which matches time order because UpsertJob
        // writes every expires_at in the same format. Returns the number of rows deleted.
        // Applications linked to a deleted job keep their row, with job_id set to null by the
        // foreign key.
        command.CommandText = "DELETE FROM jobs WHERE expires_at < $now;";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts a job or, when its URL already exists, refreshes it; RETURNING gives the row id in
    /// both cases. On conflict, added_at is left unchanged so it keeps the first-seen time, while
    /// last_seen_at and expires_at move forward. A job seen again 30 days after it was added
    /// therefore expires 90 days from that sighting, 120 days after being added. published_at keeps
    /// its old value when the new one is null.
    /// </summary>
    public long UpsertJob(IncomingJob job, SecurityAssessment security)
    {
        var now = DateTimeOffset.UtcNow;
        var expires = now.AddDays(90);
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO jobs(external_id,source,title,company,category,location,description,url,published_at,added_at,last_seen_at,expires_at,security_score,security_label,tags)
        VALUES($external,$source,$title,$company,$category,$location,$description,$url,$published,$added,$seen,$expires,$score,$label,$tags)
        ON CONFLICT(url) DO UPDATE SET
            external_id=excluded.external_id,
            source=excluded.source,
            title=excluded.title,
            company=excluded.company,
            category=excluded.category,
            location=excluded.location,
            description=excluded.description,
            published_at=COALESCE(excluded.published_at,jobs.published_at),
            last_seen_at=excluded.last_seen_at,
            expires_at=excluded.expires_at,
            security_score=excluded.security_score,
            security_label=excluded.security_label,
            tags=excluded.tags
        RETURNING id;
        """;
        command.Parameters.AddWithValue("$external", job.ExternalId);
        command.Parameters.AddWithValue("$source", job.Source);
        command.Parameters.AddWithValue("$title", job.Title);
        command.Parameters.AddWithValue("$company", job.Company);
        command.Parameters.AddWithValue("$category", job.Category);
        command.Parameters.AddWithValue("$location", job.Location);
        command.Parameters.AddWithValue("$description", job.Description);
        command.Parameters.AddWithValue("$url", job.Url);
        // Stored in UTC like added_at, so the text ordering by date in GetJobs follows time order.
        command.Parameters.AddWithValue("$published", (object?)job.PublishedAt?.ToUniversalTime().ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue("$added", now.ToString("O"));
        command.Parameters.AddWithValue("$seen", now.ToString("O"));
        command.Parameters.AddWithValue("$expires", expires.ToString("O"));
        command.Parameters.AddWithValue("$score", security.Score);
        command.Parameters.AddWithValue("$label", security.Label);
        // Tags may be null on the incoming job, but the column is NOT NULL, so null is stored as
        // an empty string.
        command.Parameters.AddWithValue("$tags", job.Tags ?? "");
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Builds a SQL condition for the current locationMode setting, adds its parameters to cmd, and
    /// returns a fragment the caller joins into its WHERE clause. Worldwide returns 1=1, which
    /// matches every row. The us mode uses fixed country values, and any other normalized mode
    /// reads the saved home country. The prefix keeps these parameter names apart from the caller's
    /// own, such as $now.
    /// </summary>
    private string AddLocationScope(SqliteCommand cmd, string parameterPrefix)
    {
        // Settings are read through GetSetting, which opens its own connection each time, so in
        // home mode one call opens three extra connections.
        var mode = CountryLocationService.NormalizeMode(GetSetting("locationMode", "worldwide"));
        if (mode == "worldwide") return "1=1";

        var code = mode == "us" ? "US" : GetSetting("homeCountryCode", "");
        var name = mode == "us" ? "United States" : GetSetting("homeCountryName", "");
        var terms = CountryLocationService.BuildLocationTerms(code, name);
        // In home mode with no country saved, nothing is shown, rather than falling back to
        // worldwide (the terms always hold the worldwide phrases).
        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)) return "1=0";
        // Also returns 1=0 when the term builder yields nothing, so the OR group below is never
        // empty.
        if (terms.Count == 0) return "1=0";

        var clauses = new List<string>();
        // Each term becomes a lowercased substring match. With prefix loc and two terms, the
        // result is (LOWER(location) LIKE $loc0 OR LOWER(location) LIKE $loc1), with each term
        // wrapped in % on both sides.
        for (var i = 0; i < terms.Count; i++)
        {
            var p = $"${parameterPrefix}{i}";
            clauses.Add($"LOWER(location) LIKE {p}");
            cmd.Parameters.AddWithValue(p, "%" + terms[i].ToLowerInvariant() + "%");
        }
        return "(" + string.Join(" OR ", clauses) + ")";
    }

    /// <summary>
    /// Returns unexpired jobs in the current location scope, newest first by publish date or, when
    /// there is none, by the date added. Filters are collected as SQL fragments joined with AND,
    /// and each fragment's parameters are added to the same command. The SQL text is assigned only
    /// after all fragments are known.
    /// </summary>
    public IReadOnlyList<JobItem> GetJobs(string? category, string? query, int limit = 200, int offset = 0)
    {
        var list = new List<JobItem>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        var where = new List<string> { "expires_at >= $now", AddLocationScope(command, "loc") };
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // A blank category, or All in any case, turns the category filter off.
        if (!string.IsNullOrWhiteSpace(category) && !string.Equals(category, "All", StringComparison.OrdinalIgnoreCase))
        {
            where.Add("category = $category");
            command.Parameters.AddWithValue("$category", category);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            where.Add("(title LIKE $q OR company LIKE $q OR description LIKE $q OR tags LIKE $q OR location LIKE $q)");
            // The same $q is matched against five columns. The search text is trimmed and wrapped
            // in %, so " dev " becomes %dev% and matches anywhere in a column.
            command.Parameters.AddWithValue("$q", "%" + query.Trim() + "%");
        }

        command.CommandText = "SELECT id,external_id,source,title,company,category,location,description,url,published_at,added_at,expires_at,security_score,security_label,tags\n"
            + "FROM jobs WHERE " + string.Join(" AND ", where) + " ORDER BY COALESCE(published_at,added_at) DESC LIMIT $limit OFFSET $offset;";
        // The page size is kept between 1 and 500, and a negative offset is treated as 0. A limit
        // of 0 fetches one row, and a limit of 1000 fetches 500.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column positions follow the SELECT list. Dates that fail to parse fall back to now
            // for added_at and to now plus 90 days for expires_at; a null published_at stays null.
            list.Add(new JobItem(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8),
                ParseDate(reader.IsDBNull(9) ? null : reader.GetString(9)), ParseDate(reader.GetString(10)) ?? DateTimeOffset.UtcNow,
                ParseDate(reader.GetString(11)) ?? DateTimeOffset.UtcNow.AddDays(90), reader.GetInt32(12), reader.GetString(13), reader.GetString(14)));
        }
        return list;
    }

    /// <summary>
    /// Counts unexpired jobs per category within the location scope, largest first, with ties
    /// ordered by name. Items are anonymous objects with Name and Count properties, so the list is
    /// typed as object.
    /// </summary>
    public IReadOnlyList<object> GetCategories()
    {
        var list = new List<object>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        var where = AddLocationScope(command, "catloc");
        command.CommandText = "SELECT category, COUNT(*) FROM jobs WHERE expires_at >= $now AND " + where + " GROUP BY category ORDER BY COUNT(*) DESC, category ASC;";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        using var reader = command.ExecuteReader();
        while (reader.Read()) list.Add(new { Name = reader.GetString(0), Count = reader.GetInt64(1) });
        return list;
    }

    /// <summary>
    /// All four counts share one connection. The local function creates a fresh command per count,
    /// so each location scope gets its own parameters. Checked counts jobs with a security_score of
    /// 70 or more, and AddedThisWeek uses added_at from the last seven days. The three job counts
    /// skip expired rows and apply the location scope, while the application count covers every
    /// row.
    /// </summary>
    public (long Total, long Checked, long AddedThisWeek, long Applications) GetDashboardCounts()
    {
        using var connection = Open();
        var now = DateTimeOffset.UtcNow.ToString("O");
        var weekAgo = DateTimeOffset.UtcNow.AddDays(-7).ToString("O");

        long Count(string extraWhere, string prefix, params (string Name, object Value)[] args)
        {
            using var command = connection.CreateCommand();
            var where = AddLocationScope(command, prefix);
            command.CommandText = "SELECT COUNT(*) FROM jobs WHERE " + extraWhere + " AND " + where;
            foreach (var argument in args) command.Parameters.AddWithValue(argument.Name, argument.Value);
            // COUNT(*) returns one row even when nothing matches; the ?? 0L only covers a null
            // scalar.
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }

        var total = Count("expires_at >= $now", "dashTotal", ("$now", now));
        var checkedJobs = Count("expires_at >= $now AND security_score >= 70", "dashChecked", ("$now", now));
        var week = Count("added_at >= $week AND expires_at >= $now", "dashAdded", ("$week", weekAgo), ("$now", now));
        using var applicationsCommand = connection.CreateCommand();
        applicationsCommand.CommandText = "SELECT COUNT(*) FROM applications";
        var apps = Convert.ToInt64(applicationsCommand.ExecuteScalar() ?? 0L);
        return (total, checkedJobs, week, apps);
    }

    /// <summary>
    /// Records that a job link was opened, keyed by URL. The first open inserts status Opened with
    /// empty notes. Later opens of the same URL only move last_opened_at and refresh title and
    /// company, keeping first_opened_at, status and notes. A null jobId keeps any job link already
    /// stored.
    /// </summary>
    public void RecordApplication(long? jobId, string title, string company, string url)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        var now = DateTimeOffset.UtcNow.ToString("O");
        command.CommandText = """
        INSERT INTO applications(job_id,title,company,url,first_opened_at,last_opened_at,status,notes)
        VALUES($job,$title,$company,$url,$now,$now,'Opened','')
        ON CONFLICT(url) DO UPDATE SET last_opened_at=excluded.last_opened_at, title=excluded.title, company=excluded.company, job_id=COALESCE(excluded.job_id,applications.job_id);
        """;
        command.Parameters.AddWithValue("$job", (object?)jobId ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$company", company);
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$now", now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists applications with the most recently opened first; an unparseable date falls back to
    /// the current time.
    /// </summary>
    public IReadOnlyList<ApplicationItem> GetApplications()
    {
        var list = new List<ApplicationItem>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,job_id,title,company,url,first_opened_at,last_opened_at,status,notes FROM applications ORDER BY last_opened_at DESC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ApplicationItem(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), ParseDate(reader.GetString(5)) ?? DateTimeOffset.UtcNow, ParseDate(reader.GetString(6)) ?? DateTimeOffset.UtcNow, reader.GetString(7), reader.GetString(8)));
        }
        return list;
    }

    /// <summary>
    /// Changes only status and notes. An id with no matching row updates nothing and raises no
    /// error. A null notes value is stored as empty because the column is NOT NULL.
    /// </summary>
    public void UpdateApplication(long id, string status, string notes)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE applications SET status=$s,notes=$n WHERE id=$id;";
        command.Parameters.AddWithValue("$s", status);
        command.Parameters.AddWithValue("$n", notes ?? "");
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes only the application row; the job it pointed to stays in the jobs table.
    /// </summary>
    public void DeleteApplication(long id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM applications WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public long SaveResume(string name, string path, string text, string analysisJson)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The insert and SELECT last_insert_rowid() run on the same connection. The insert yields
        // no rows, so ExecuteScalar takes the new row's id from the second statement.
        command.CommandText = "INSERT INTO resumes(name,original_path,extracted_text,analysis_json,created_at) VALUES($n,$p,$t,$a,$c); SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$p", path);
        command.Parameters.AddWithValue("$t", text);
        command.Parameters.AddWithValue("$a", analysisJson ?? "");
        command.Parameters.AddWithValue("$c", DateTimeOffset.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns null for null input or for text that cannot be parsed. The round-trip strings
    /// written by this class parse back to the same instant.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
}
