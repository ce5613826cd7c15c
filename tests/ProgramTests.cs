using System.Diagnostics;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IdleOnDuty.Tests;

internal static class TestFolder
{
    internal static string Create() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IdleOnDuty-tests", Guid.NewGuid().ToString("N"))).FullName;
}

public class ProgramTests
{
    // xunit runs a shadow copy of the assemblies; the program and its libraries stay in the output folder.
    static readonly string ProgramPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IdleOnDuty.exe");

    static int RunProgram(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{ProgramPath}\" {arguments}") { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void SelfTestWritesAnOkReportAndOtherArgumentsExitWithTwo()
    {
        string report = Path.Combine(TestFolder.Create(), "report.json");
        Assert.Equal(0, RunProgram($"--self-test \"{report}\""));
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(json.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(4, json.RootElement.GetProperty("checks").GetArrayLength());
        Assert.Equal(2, RunProgram("--unknown"));
    }
}
