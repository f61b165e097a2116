/*
 * Manages a Gumroad license for the app, keeping one activation row (id 1) in the local SQLite
 * database. ActivateAsync checks a key online and stores it encrypted with Windows DPAPI for the
 * current user. RefreshAsync re-checks the key once every 24 hours, falling back to a 72-hour
 * offline grace period when the network fails. GetState reads only the stored row and never calls
 * the network. Every database method opens its own connection through DatabaseService and disposes
 * it before returning.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Bratafen.HireRemote.Models;

namespace Bratafen.HireRemote.Services;

public sealed class LicenseService
{
    public const string GumroadProductId = "YOUR_GUMROAD_PRODUCT_ID";
    public const string GumroadProductUrl = "https://vendor.example/l/product";
    public const decimal MonthlyPriceUsd = 9.99m;
    /// <summary>
    /// Shared by every verification call; each call sends a form POST to this endpoint.
    /// </summary>
    private static readonly Uri VerifyEndpoint = new("https://api.gumroad.com/v2/licenses/verify");
    private static readonly TimeSpan VerificationInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromHours(72);
    /// <summary>
    /// The 15-second timeout surfaces as a TaskCanceledException even though the caller's token was
    /// not cancelled, so the catch filters below treat it as a network error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Extra entropy passed to DPAPI; a key protected with one value cannot be unprotected with
    /// another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Bratafen.HireRemote.GumroadLicense.v1");
    private readonly DatabaseService _db;

    public LicenseService(DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Validity needs three things: status "active" or "offline_grace", a last check no more than
    /// 72 hours ago, and no past ValidUntil. For example, an "active" row last checked 80 hours ago
    /// is invalid and reported as "verification_required". A row checked 2 hours ago whose
    /// ValidUntil has passed reports "membership_ended".
    /// </summary>
    public LicenseState GetState()
    {
        var record = ReadActivation();
        if (record is null) return new LicenseState(false, "not_activated", null, "");
        var now = DateTimeOffset.UtcNow;
        var offline = now - record.LastVerifiedAt;
        var isActive = record.Status is "active" or "offline_grace";
        var valid = isActive && offline <= OfflineGracePeriod && (record.ValidUntil is null || record.ValidUntil > now);
        var status = valid ? record.Status : isActive && offline > OfflineGracePeriod
            ? "verification_required"
            : record.ValidUntil is not null && record.ValidUntil <= now ? "membership_ended" : record.Status;
        return new LicenseState(valid, status, record.ValidUntil, record.KeyHint);
    }

    /// <summary>
    /// Only a key that verifies as active is saved. A rejected key returns Gumroad's status and
    /// leaves any existing activation untouched.
    /// </summary>
    public async Task<LicenseState> ActivateAsync(string rawKey, CancellationToken cancellationToken = default)
    {
        // Surrounding whitespace is removed so pasted keys match, and a null key becomes empty.
        var key = Normalize(rawKey);
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseState(false, "invalid", null, "");

        GumroadVerification verification;
        try
        {
            verification = await VerifyOnlineAsync(key, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return new LicenseState(false, "network_error", null, KeyHint(key));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseState(false, "network_error", null, KeyHint(key));
        }

        if (!verification.IsActive)
            return new LicenseState(false, verification.Status, verification.ValidUntil, KeyHint(key));

        // The stored last-verified time is now, which starts both the 24-hour refresh interval and
        // the 72-hour grace window.
        SaveActivation(key, "active", verification.ValidUntil, DateTimeOffset.UtcNow);
        return new LicenseState(true, "active", verification.ValidUntil, KeyHint(key));
    }

    /// <summary>
    /// Without force, a row checked less than 24 hours ago is answered from storage through
    /// GetState without contacting Gumroad.
    /// </summary>
    public async Task<LicenseState> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var record = ReadActivation();
        if (record is null)
            return new LicenseState(false, "not_activated", null, "");
        var now = DateTimeOffset.UtcNow;
        if (!force && now - record.LastVerifiedAt < VerificationInterval)
            return GetState();
        string key;
        // Unprotect fails when the stored cipher cannot be decrypted, for example under a
        // different Windows user. The row is then marked "verification_required" without touching
        // the network.
        try { key = Unprotect(record.LicenseCipher); }
        catch
        {
            UpdateActivationStatus("verification_required", record.ValidUntil, record.LastVerifiedAt);
            return new LicenseState(false, "verification_required", record.ValidUntil, record.KeyHint);
        }
        try
        {
            var verification = await VerifyOnlineAsync(key, cancellationToken);
            // A definite online answer, active or not, replaces the stored status and ValidUntil
            // and sets last-verified to now.
            var status = verification.IsActive ? "active" : verification.Status;
            UpdateActivationStatus(status, verification.ValidUntil, now);
            return new LicenseState(verification.IsActive, status, verification.ValidUntil, record.KeyHint);
        }
        catch (HttpRequestException)
        {
            return ApplyOfflineGrace(record, now);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ApplyOfflineGrace(record, now);
        }
    }

    /// <summary>
    /// Deletes only the local row; nothing is sent to Gumroad. Later calls report "not_activated".
    /// </summary>
    public void DeactivateLocal()
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM gumroad_activation WHERE id=1;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The original last-verified time is written back unchanged, so repeated offline refreshes
    /// never extend the 72-hour window. It runs out 72 hours after the last successful check.
    /// </summary>
    private LicenseState ApplyOfflineGrace(ActivationRecord record, DateTimeOffset now)
    {
        if (now - record.LastVerifiedAt <= OfflineGracePeriod && (record.ValidUntil is null || record.ValidUntil > now))
        {
            UpdateActivationStatus("offline_grace", record.ValidUntil, record.LastVerifiedAt);
            return new LicenseState(true, "offline_grace", record.ValidUntil, record.KeyHint);
        }
        UpdateActivationStatus("verification_required", record.ValidUntil, record.LastVerifiedAt);
        return new LicenseState(false, "verification_required", record.ValidUntil, record.KeyHint);
    }

    private async Task<GumroadVerification> VerifyOnlineAsync(string key, CancellationToken cancellationToken)
    {
        // The increment_uses_count field is sent as "false", so a verification is not counted as a
        // use of the key.
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["product_id"] = GumroadProductId,
            ["license_key"] = key,
            ["increment_uses_count"] = "false"
        });
        using var response = await Http.PostAsync(VerifyEndpoint, body, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is read before the status is checked. Any non-success response, a false
        // "success" flag or a missing purchase object is reported as "invalid".
        if (!response.IsSuccessStatusCode)
            return new GumroadVerification(false, "invalid", null);
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        if (!GetBool(root, "success"))
            return new GumroadVerification(false, "invalid", null);
        if (!root.TryGetProperty("purchase", out var p) || p.ValueKind != JsonValueKind.Object)
            return new GumroadVerification(false, "invalid", null);
        // Refund, dispute and chargeback are checked in that order, and the first true flag
        // decides the status.
        if (GetBool(p, "refunded")) return new GumroadVerification(false, "refunded", null);
        if (GetBool(p, "disputed")) return new GumroadVerification(false, "disputed", null);
        if (GetBool(p, "chargebacked")) return new GumroadVerification(false, "chargebacked", null);

        var now = DateTimeOffset.UtcNow;
        var cancelled = GetDate(p, "subscription_cancelled_at");
        var failed = GetDate(p, "subscription_failed_at");
        var ended = GetDate(p, "subscription_ended_at");
        // A cancel, failure or end date that has already passed makes the license inactive. The
        // date is returned as ValidUntil.
        if (cancelled is not null && cancelled <= now) return new GumroadVerification(false, "membership_cancelled", cancelled);
        if (failed is not null && failed <= now) return new GumroadVerification(false, "membership_failed", failed);
        if (ended is not null && ended <= now) return new GumroadVerification(false, "membership_ended", ended);

        // Dates still in the future mean the membership stops later, and the earliest one becomes
        // ValidUntil. For example, cancelled in 5 days and ended in 10 days gives ValidUntil = now
        // + 5 days. With no dates, ValidUntil is null, meaning no end.
        var validities = new[] { cancelled, failed, ended }.Where(x => x is not null && x > now).Select(x => x!.Value).ToArray();
        return new GumroadVerification(true, "active", validities.Length == 0 ? null : validities.Min());
    }

    private ActivationRecord? ReadActivation()
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
SELECT license_cipher,key_hint,status,last_verified_at,valid_until
FROM gumroad_activation WHERE id=1 LIMIT 1;
""";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // An unparseable last-verified time becomes MinValue. GetState then sees it as past the
        // grace period, which forces verification.
        var last = DateTimeOffset.TryParse(r.GetString(3), out var parsedLast) ? parsedLast : DateTimeOffset.MinValue;
        DateTimeOffset? valid = null;
        if (!r.IsDBNull(4) && DateTimeOffset.TryParse(r.GetString(4), out var parsedValid)) valid = parsedValid;
        return new ActivationRecord(r.GetString(0), r.GetString(1), r.GetString(2), last, valid);
    }

    /// <summary>
    /// Upserts the single row with id 1, so a new activation fully replaces the previous key. That
    /// includes activated_at.
    /// </summary>
    private void SaveActivation(string key, string status, DateTimeOffset? validUntil, DateTimeOffset verifiedAt)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
INSERT INTO gumroad_activation(id,license_cipher,key_hint,product_id,status,activated_at,last_verified_at,valid_until)
VALUES(1,$cipher,$hint,$product,$status,$now,$verified,$valid)
ON CONFLICT(id) DO UPDATE SET
    license_cipher=excluded.license_cipher,
    key_hint=excluded.key_hint,
    product_id=excluded.product_id,
    status=excluded.status,
    activated_at=excluded.activated_at,
    last_verified_at=excluded.last_verified_at,
    valid_until=excluded.valid_until;
""";
        cmd.Parameters.AddWithValue("$cipher", Protect(key));
        cmd.Parameters.AddWithValue("$hint", KeyHint(key));
        cmd.Parameters.AddWithValue("$product", GumroadProductId);
        cmd.Parameters.AddWithValue("$status", status);
        // Timestamps are stored in round-trip "O" format so ReadActivation can parse them back
        // with their offset.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$verified", verifiedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$valid", (object?)validUntil?.ToString("O") ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only changes an existing row. If none exists, for example after DeactivateLocal, the update
    /// affects nothing.
    /// </summary>
    private void UpdateActivationStatus(string status, DateTimeOffset? validUntil, DateTimeOffset verifiedAt)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
UPDATE gumroad_activation
SET status=$status,last_verified_at=$verified,valid_until=$valid
WHERE id=1;
""";
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$verified", verifiedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$valid", (object?)validUntil?.ToString("O") ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static string Protect(string key) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));
    private static string Unprotect(string cipherText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipherText), Entropy, DataProtectionScope.CurrentUser));
    /// <summary>
    /// Keys shorter than 10 characters are returned whole. Longer ones keep the first and last
    /// four, for example "ABCD1234EFGH5678" becomes "ABCD…5678".
    /// </summary>
    private static string KeyHint(string key)
    {
        var trimmed = Normalize(key);
        return trimmed.Length < 10 ? trimmed : trimmed[..4] + "…" + trimmed[^4..];
    }
    /// <summary>
    /// A property that is missing or not a JSON boolean counts as false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False && v.GetBoolean();
    /// <summary>
    /// Date strings are parsed directly, and other value kinds are parsed from their raw text.
    /// Anything that doesn't parse gives null, the same as a missing date.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        return DateTimeOffset.TryParse(text, out var parsed) ? parsed : null;
    }

    public static string Normalize(string key) => (key ?? "").Trim();
    /// <summary>
    /// LicenseCipher holds the base64 DPAPI output of the key, and KeyHint is the display form from
    /// KeyHint.
    /// </summary>
    private sealed record ActivationRecord(string LicenseCipher, string KeyHint, string Status, DateTimeOffset LastVerifiedAt, DateTimeOffset? ValidUntil);
    private sealed record GumroadVerification(bool IsActive, string Status, DateTimeOffset? ValidUntil);
}
