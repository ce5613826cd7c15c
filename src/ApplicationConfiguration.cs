namespace IdleOnDuty;

/// <summary>What the newer SDK generates for a Windows Forms app, which net48 does not.</summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
