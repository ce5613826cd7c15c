namespace IdleOnDuty;

/// <summary>The keys the keyboard action may press, by the names the configuration saves.</summary>
internal static class KeyboardKeys
{
    private static readonly Dictionary<string, Keys> ByName = new()
    {
        ["ArrowUp"] = Keys.Up, ["ArrowDown"] = Keys.Down, ["ArrowLeft"] = Keys.Left, ["ArrowRight"] = Keys.Right,
        ["Shift"] = Keys.ShiftKey, ["Control"] = Keys.ControlKey, ["ScrollLock"] = Keys.Scroll, ["F15"] = Keys.F15,
    };

    internal static IEnumerable<string> Names => ByName.Keys;

    internal static bool TryGet(string name, out Keys key)
    {
        key = Keys.None;
        return name is not null && ByName.TryGetValue(name, out key);
    }
}
