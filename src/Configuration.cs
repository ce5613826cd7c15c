/*
 * Two init-only records hold session and application settings with defaults. Each Validate throws
 * InvalidOperationException on the first broken rule rather than correcting values. Session
 * actions and intervals are dictionaries keyed by the ids in ActionIds, so Validate and
 * HasSameValues both walk that list.
 */
using System.Text.Json;

namespace IdleOnDuty;

/// <summary>Per-session preferences.</summary>
public sealed record Configuration
{
    /// <summary>
    /// Required key set for Actions and Intervals; Validate rejects any dictionary with a missing
    /// or extra id.
    /// </summary>
    public static readonly string[] ActionIds = ["pointer", "scroll", "keyboard", "switching", "tabs"];

    public string Routine { get; init; } = "balanced";
    public int? Minutes { get; init; }
    public string KeyboardKey { get; init; } = "ArrowRight";
    public Dictionary<string, bool> Actions { get; init; } = new()
    {
        ["pointer"] = true, ["scroll"] = true, ["keyboard"] = false, ["switching"] = false, ["tabs"] = false,
    };
    public Dictionary<string, int> Intervals { get; init; } = new()
    {
        ["pointer"] = 10, ["scroll"] = 15, ["keyboard"] = 60, ["switching"] = 120, ["tabs"] = 45,
    };

    /// <summary>
    /// Compares dictionary contents id by id because record equality would compare the dictionary
    /// references. It indexes both sides directly, so both must hold every id or a
    /// KeyNotFoundException follows.
    /// </summary>
    internal bool HasSameValues(Configuration other) =>
        Routine == other.Routine && Minutes == other.Minutes && KeyboardKey == other.KeyboardKey
        && ActionIds.All(id => Actions[id] == other.Actions[id] && Intervals[id] == other.Intervals[id]);

    public void Validate()
    {
        // A null Minutes passes, while 0 or 6000 fails; intervals must lie from 5 to 300 seconds,
        // so 4 fails. Short-circuiting runs the null checks before Count is read.
        if (Routine is not ("gentle" or "balanced" or "custom")
            || Minutes is > 5999 or < 1
            || !KeyboardKeys.TryGet(KeyboardKey, out _)
            || Actions == null || Intervals == null
            || Actions.Count != ActionIds.Length || Intervals.Count != ActionIds.Length
            || ActionIds.Any(id => !Actions.ContainsKey(id)
                || !Intervals.TryGetValue(id, out var seconds)
                || seconds < 5 || seconds > 300))
        {
            throw new InvalidOperationException("Invalid session configuration.");
        }
    }
}

/// <summary>Application preferences.</summary>
public sealed record Preferences
{
    public Dictionary<string, string> Hotkeys { get; init; } = new()
    {
        ["session"] = "Control+Alt+S",
        ["stop"] = "Control+Alt+X",
        ["visibility"] = "Control+Alt+H",
    };
    /// <summary>Register the configured global system hotkeys while the app is running.</summary>
    public bool Shortcuts { get; init; } = true;
    public bool BreakReminders { get; init; }
    public int BreakMinutes { get; init; } = 30;
    public bool ShowTray { get; init; } = true;
    public bool CloseToTray { get; init; }
    /// <summary>Exclude the app's own screens and toasts from screenshots and recordings.</summary>
    public bool HideFromCapture { get; init; } = true;

    public void Validate()
    {
        // Checked even when BreakReminders is off.
        if (BreakMinutes is not (30 or 60 or 90))
        {
            throw new InvalidOperationException("Invalid shortcut or reminder settings.");
        }

        var assigned = new[] { "session", "stop", "visibility" };
        // Presence is tested before Hotkeys[id] is read. Distinct uses ordinal string comparison,
        // so hotkeys that differ only in letter case count as distinct.
        if (Hotkeys == null || Hotkeys.Count != assigned.Length || assigned.Any(id => !Hotkeys.TryGetValue(id, out var hotkey) || !HotkeyManager.IsValid(hotkey))
            || assigned.Select(id => Hotkeys[id]).Distinct().Count() != assigned.Length)
        {
            throw new InvalidOperationException("Invalid shortcut or reminder settings.");
        }
        if (CloseToTray && !ShowTray)
        {
            throw new InvalidOperationException("Enable the tray icon before closing to tray.");
        }
    }
}
