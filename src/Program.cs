/*
 * Runs the self-test when given exactly "--self-test" and a report path, and exits with code 2 for
 * any other arguments. Otherwise a named mutex allows one instance per user session before the
 * main form runs. A startup exception shows a message and sets exit code 1.
 */
using System.Threading;

namespace IdleOnDuty;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--self-test") { SelfTests.Run(args[1]); return; }
        if (args.Length != 0) { Environment.ExitCode = 2; return; }
        using var single = new Mutex(true, @"Local\IdleOnDuty.Desktop", out bool first);
        if (!first) { MessageBox.Show("IdleOnDuty is already running. Use its tray icon or show/hide shortcut to open it.", "IdleOnDuty"); return; }
        string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IdleOnDuty");
        try
        {
            using var form = new MainForm(dataDirectory, null);
            // Unhandled UI-thread exceptions are passed to the form's failure handler.
            Application.ThreadException += (_, e) => form.HandleFailure(e.Exception.Message);
            Application.Run(form);
        }
        catch (Exception exception)
        {
            MessageBox.Show("IdleOnDuty could not start.\n\n" + exception.Message, "IdleOnDuty", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
}
