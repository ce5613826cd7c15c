/*
 * Positional records carrying session state, timing counts, lock, error and break flags, and
 * per-activity status.
 */
namespace IdleOnDuty;

public sealed record ActivityStatus(string Id, int NextIn, string Outcome, string Message);

public sealed record SessionSnapshot(
    string State,
    int Seconds,
    int Total,
    int Elapsed,
    bool Locked,
    string Error,
    bool BreakDue,
    ActivityStatus[] Activities);
