/*
 * Tracks a single ten-minute trial for the current Windows user, keeping its state in two places:
 * plain values under a per-user registry key, and a DPAPI-encrypted JSON record in a hidden file
 * under local application data. Every read merges both copies, taking the earliest start, the
 * latest last-seen time, and consumed if either copy says so, so clearing one copy does not
 * restart the trial. GetState applies the rules: unreadable data, a clock moved back by more than
 * a minute, or a passed deadline each mark the trial consumed. Start records a new start only when
 * the trial is neither active nor consumed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Bratafen.HireRemote.Services;

public sealed class TrialService
{
    public static readonly TimeSpan TrialDuration = TimeSpan.FromMinutes(10);
    private const string RegistryPath = @"Software\Bratafen\HireRemote";
    private const string RegistryStarted = "TrialStartedAtUtc";
    private const string RegistryConsumed = "TrialConsumed";
    private const string RegistryLastSeen = "TrialLastSeenAtUtc";
    /// <summary>
    /// Both Protect and Unprotect use this value, so changing it makes existing files
    /// undecryptable; GetState then reports them as corrupt and consumes the trial.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Bratafen.HireRemote.Trial.v1");
    private readonly string _markerPath;

    public TrialService()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratafen", "HireRemote");
        // Creating the folder up front keeps the later File.WriteAllText from failing on a missing
        // directory.
        Directory.CreateDirectory(root);
        _markerPath = Path.Combine(root, ".trial-state");
    }

    public TrialState GetState()
    {
        var marker = ReadCombinedMarker();
        if (marker.Corrupt)
        {
            // Unreadable state ends the trial instead of granting a fresh one.
            Consume("corrupt_marker");
            return Used("used");
        }
        if (marker.Consumed)
            return Used("used", marker.StartedAt);
        if (marker.StartedAt is null)
            return new TrialState(true, false, false, "available", null, null, 0);

        var now = DateTimeOffset.UtcNow;
        var started = marker.StartedAt.Value;
        var ends = started.Add(TrialDuration);
        // The one-minute tolerance absorbs small clock corrections. For example, with a start at
        // 12:00 and a last-seen time of 12:05, a current time of 12:03 is before 12:04 and counts
        // as a rollback.
        if (now < started.AddMinutes(-1) || (marker.LastSeenAt is { } lastSeenAt && now < lastSeenAt.AddMinutes(-1)))
        {
            Consume("clock_rollback");
            return Used("used", started);
        }
        if (now >= ends)
        {
            Consume("expired");
            return Used("expired", started);
        }
        TouchLastSeen(now, started);
        // Remaining time is rounded up and kept at 1 or more, so an active trial never reports
        // zero; 0.2 seconds left gives 1.
        return new TrialState(false, true, false, "active", started, ends, Math.Max(1, (int)Math.Ceiling((ends - now).TotalSeconds)));
    }

    public TrialState Start()
    {
        // Going through GetState first applies every check and any consumption; a second call to
        // Start returns the running trial unchanged.
        var current = GetState();
        if (current.IsActive || current.IsConsumed)
            return current;
        var now = DateTimeOffset.UtcNow;
        WriteMarker(new Marker(now, false, now, "started"));
        return new TrialState(false, true, false, "active", now, now.Add(TrialDuration), (int)TrialDuration.TotalSeconds);
    }

    public void Consume(string reason = "used")
    {
        // Keeps the earliest known start; with no marker at all, the current time is recorded as
        // the start.
        var startedAt = ReadCombinedMarker().StartedAt ?? DateTimeOffset.UtcNow;
        WriteMarker(new Marker(startedAt, true, DateTimeOffset.UtcNow, reason));
    }

    private TrialState Used(string status, DateTimeOffset? started = null) =>
        new(false, false, true, status, started, started?.Add(TrialDuration), 0);

    private void TouchLastSeen(DateTimeOffset now, DateTimeOffset started)
    {
        var marker = ReadCombinedMarker();
        // The last-seen time is written at most about once per 45 seconds, so rollback detection
        // works only at that granularity.
        if (marker.LastSeenAt is { } lastSeen && now - lastSeen < TimeSpan.FromSeconds(45))
            return;
        WriteMarker(new Marker(started, false, now, marker.Reason ?? "active"));
    }

    private CombinedMarker ReadCombinedMarker()
    {
        Marker? registry = null, file = null;
        var corrupt = false;
        try
        {
            // Registry failures are swallowed so the file copy alone can still decide the state.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false);
            if (key is not null)
            {
                var started = key.GetValue(RegistryStarted)?.ToString();
                var consumed = key.GetValue(RegistryConsumed)?.ToString();
                var lastSeenText = key.GetValue(RegistryLastSeen)?.ToString();
                if (!string.IsNullOrWhiteSpace(started))
                {
                    if (!DateTimeOffset.TryParse(started, out var parsed))
                        corrupt = true;
                    else
                    {
                        DateTimeOffset? lastSeen = null;
                        if (!string.IsNullOrWhiteSpace(lastSeenText) && DateTimeOffset.TryParse(lastSeenText, out var parsedSeen))
                            lastSeen = parsedSeen;
                        // Accepts "1", which is how the stored DWord reads back through ToString,
                        // or "True" in any case.
                        registry = new Marker(parsed, consumed == "1" || consumed?.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) == true, lastSeen, "registry");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(consumed) && consumed != "0")
                    registry = new Marker(DateTimeOffset.UtcNow, true, null, "registry");
            }
        }
        catch (Exception) { }

        if (File.Exists(_markerPath))
        {
            try
            {
                // Any failure in Base64 decoding, decryption under this user, or deserialization
                // marks the state corrupt.
                var protectedBytes = Convert.FromBase64String(File.ReadAllText(_markerPath));
                var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                file = JsonSerializer.Deserialize<Marker>(json);
                if (file is null) corrupt = true;
            }
            catch { corrupt = true; }
        }

        if (registry is null && file is null)
            return new CombinedMarker(null, false, null, null, corrupt);

        var consumedEither = registry?.Consumed == true || file?.Consumed == true;
        // A registry start of 12:00 and a file start of 12:05 merge to 12:00.
        var starts = new[] { registry?.StartedAt, file?.StartedAt }.Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        DateTimeOffset? realStart = starts.Length == 0 ? null : starts.Min();
        var seen = new[] { registry?.LastSeenAt, file?.LastSeenAt }.Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        DateTimeOffset? seenMax = seen.Length == 0 ? null : seen.Max();
        return new CombinedMarker(realStart, consumedEither, seenMax, registry?.Reason ?? file?.Reason, corrupt);
    }

    private void WriteMarker(Marker marker)
    {
        var registryOk = false;
        Exception? lastError = null;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
            // The round-trip "O" format keeps the offset, so TryParse reads back the same instant.
            key.SetValue(RegistryStarted, marker.StartedAt.ToString("O"), RegistryValueKind.String);
            key.SetValue(RegistryConsumed, marker.Consumed ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(RegistryLastSeen, (marker.LastSeenAt ?? DateTimeOffset.UtcNow).ToString("O"), RegistryValueKind.String);
            registryOk = true;
        }
        catch (Exception ex) { lastError = ex; }

        // The file is written even if the registry write failed, and the flag is set by whichever
        // store succeeds. The exception is thrown only when both writes fail, and it carries the
        // last error.
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(marker);
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllText(_markerPath, Convert.ToBase64String(encrypted));
            // A failure to set the hidden attribute is ignored.
            try { File.SetAttributes(_markerPath, File.GetAttributes(_markerPath) | FileAttributes.Hidden); } catch { }
            registryOk = true;
        }
        catch (Exception ex)
        {
            lastError = ex;
        }
        if (!registryOk)
            throw new InvalidOperationException("HireRemote could not securely persist the free-trial state on this Windows profile.", lastError);
    }

    /// <summary>
    /// The file copy is serialized from this shape, so its property names are the JSON keys in
    /// existing files.
    /// </summary>
    private sealed record Marker(DateTimeOffset StartedAt, bool Consumed, DateTimeOffset? LastSeenAt, string Reason);
    /// <summary>
    /// A null StartedAt means no trial start was found in either store.
    /// </summary>
    private sealed record CombinedMarker(DateTimeOffset? StartedAt, bool Consumed, DateTimeOffset? LastSeenAt, string? Reason, bool Corrupt);
}
