/*
 * Immutable snapshot of a trial's flags, status text, time window and remaining seconds.
 */
namespace Bratafen.HireRemote.Services;

public sealed record TrialState(bool IsAvailable, bool IsActive, bool IsConsumed, string Status, DateTimeOffset? StartedAt, DateTimeOffset? EndsAt, int RemainingSeconds);
