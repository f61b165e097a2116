/*
 * Tests the access gate: the trial's path through the available, active and used states, a trial
 * marker file whose bytes were altered, and the licence service's handling of blank and refused
 * keys without storing anything. Each test runs in its own TestHome, which is disposed at the end.
 */
using Bratafen.HireRemote.Services;
using Xunit;

namespace Bratafen.HireRemote.Tests;

public class AccessTests
{
    [Fact]
    public void Trial_StartsOnce_RunsTenMinutes_AndEndsWhenUsed()
    {
        using var home = new TestHome(passTrialGate: false);
        var trial = new TrialService();
        Assert.Equal("available", trial.GetState().Status);

        var started = trial.Start();
        Assert.True(started.IsActive);
        // A freshly started trial reports the full 600 seconds. A later GetState may already have
        // counted down a few seconds, hence the 590 to 600 range.
        Assert.Equal(600, started.RemainingSeconds);
        var active = trial.GetState();
        Assert.Equal("active", active.Status);
        Assert.InRange(active.RemainingSeconds, 590, 600);

        trial.Consume();
        // After Consume, Start does not begin a new trial. It reports the trial as used and keeps
        // the original StartedAt.
        var used = trial.Start();
        Assert.Equal((false, true, "used"), (used.IsActive, used.IsConsumed, used.Status));
        Assert.Equal(active.StartedAt, used.StartedAt);
    }

    [Fact]
    public void Trial_TamperedMarker_EndsTheTrial()
    {
        using var home = new TestHome();
        var marker = Path.Combine(home.Folder, "Bratafen", "HireRemote", ".trial-state");
        var bytes = Convert.FromBase64String(File.ReadAllText(marker));
        // Flipping the lowest bit of the last decoded byte keeps the file valid base64 while
        // changing the stored bytes.
        bytes[^1] ^= 1;
        File.WriteAllText(marker, Convert.ToBase64String(bytes));

        var state = new TrialService().GetState();

        // An altered marker counts as a used trial, not a fresh one, so editing the file cannot
        // reset the trial.
        Assert.Equal((false, true, "used"), (state.IsActive, state.IsConsumed, state.Status));
        Assert.True(new TrialService().Start().IsConsumed);
    }

    /// <summary>
    /// Reaches the licence-server stand-in, which refuses every key.
    /// </summary>
    [Fact]
    public async Task Licence_RefusedKey_IsInvalid_AndNothingIsStored()
    {
        using var home = new TestHome();
        var licence = new LicenseService(home.Db);

        Assert.Equal("invalid", (await licence.ActivateAsync("  ")).Status);
        var refused = await licence.ActivateAsync("ABCD-1234-EFGH-5678");
        // The key hint keeps the first four and last four characters joined by an ellipsis:
        // ABCD-1234-EFGH-5678 gives ABCD…5678.
        Assert.Equal((false, "invalid", "ABCD…5678"), (refused.IsActivated, refused.Status, refused.KeyHint));
        Assert.Equal("not_activated", licence.GetState().Status);
        Assert.Equal("not_activated", (await licence.RefreshAsync(force: true)).Status);
        licence.DeactivateLocal();
        Assert.False(licence.GetState().IsActivated);
    }
}
