namespace IdleOnDuty;

internal static class HotkeyManager
{
    private static readonly string[] Modifiers = ["Control", "Alt", "Shift", "Win"];
    private static readonly HashSet<string> KeyNames =
    [
        .. Enumerable.Range('A', 26).Select(letter => ((char)letter).ToString()),
        .. Enumerable.Range(0, 10).Select(digit => digit.ToString()),
        .. Enumerable.Range(1, 12).Select(number => "F" + number),
    ];

    /// <summary>One or more distinct modifiers, then one key A-Z, 0-9 or F1-F12, joined by '+'.</summary>
    internal static bool IsValid(string hotkey)
    {
        string[] parts = hotkey?.Split('+') ?? [];
        string[] modifiers = parts.Take(parts.Length - 1).ToArray();
        return modifiers.Length > 0 && KeyNames.Contains(parts[parts.Length - 1])
            && modifiers.All(Modifiers.Contains) && modifiers.Distinct().Count() == modifiers.Length;
    }
}
