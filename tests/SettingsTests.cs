using System.Drawing.Imaging;

namespace IdleOnDuty.Tests;

public class WorkspaceTests
{
    static readonly string Defaults = Json.Write(new Workspace());

    [Fact]
    public void SavedWorkspaceLoadsBackEqual()
    {
        var store = new WorkspaceStore(TestFolder.Create());
        var workspace = new Workspace
        {
            Config = new Configuration { Routine = "custom", Minutes = 90, KeyboardKey = "F15", Intervals = new() { ["pointer"] = 5, ["scroll"] = 300, ["keyboard"] = 60, ["switching"] = 120, ["tabs"] = 45 } },
            Preferences = new Preferences { BreakReminders = true, BreakMinutes = 60, CloseToTray = true, Hotkeys = new() { ["session"] = "Win+F1", ["stop"] = "Control+Shift+9", ["visibility"] = "Alt+H" } },
        };
        store.Save(workspace);
        Assert.Equal(Json.Write(workspace), Json.Write(store.Load()));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"version":2,"config":{"routine":"fast"}}""")]
    [InlineData("""{"version":2,"config":{"keyboardKey":null}}""")]
    [InlineData(null)]
    public void LoadFallsBackToDefaultsForACorruptInvalidOrOversizedFile(string? content)
    {
        var store = new WorkspaceStore(TestFolder.Create());
        File.WriteAllText(Path.Combine(store.DirectoryPath, "workspace.json"), content ?? Defaults + new string(' ', WorkspaceStore.MaximumBytes));
        Assert.Equal(Defaults, Json.Write(store.Load()));
    }

    [Fact]
    public void LoadDropsTheLegacyClicksAction()
    {
        var store = new WorkspaceStore(TestFolder.Create());
        string saved = Json.Write(new Workspace { Config = new Configuration { Minutes = 45 } })
            .Replace("\"actions\":{", "\"actions\":{\"clicks\":true,").Replace("\"intervals\":{", "\"intervals\":{\"clicks\":30,");
        File.WriteAllText(Path.Combine(store.DirectoryPath, "workspace.json"), saved);
        var loaded = store.Load();
        Assert.Equal(45, loaded.Config.Minutes);
        Assert.Equal(Configuration.ActionIds, loaded.Config.Actions.Keys);
        Assert.Equal(Configuration.ActionIds, loaded.Config.Intervals.Keys);
    }
}

public class ValidationTests
{
    [Fact]
    public void ConfigurationValidateRefusesValuesOutOfItsRules()
    {
        new Configuration().Validate();
        var defaults = new Configuration();
        Configuration[] refused =
        [
            new() { Routine = "fast" },
            new() { Minutes = 0 },
            new() { Minutes = 6000 },
            new() { Intervals = new(defaults.Intervals) { ["pointer"] = 4 } },
            new() { Intervals = new(defaults.Intervals) { ["tabs"] = 301 } },
            new() { KeyboardKey = "Enter" },
        ];
        Assert.All(refused, config => Assert.Throws<InvalidOperationException>(config.Validate));
    }

    [Theory]
    [InlineData("Control+Alt+S", "Control+Alt+X", 30, false, true)]
    [InlineData("Control+Control+S", "Control+Alt+X", 30, false, false)]
    [InlineData("S", "Control+Alt+X", 30, false, false)]
    [InlineData("Control+Alt+F13", "Control+Alt+X", 30, false, false)]
    [InlineData("Hyper+S", "Control+Alt+X", 30, false, false)]
    [InlineData("Control+Alt+X", "Control+Alt+X", 30, false, false)]
    [InlineData("Control+Alt+S", "Control+Alt+X", 45, false, false)]
    [InlineData("Control+Alt+S", "Control+Alt+X", 30, true, false)]
    public void PreferencesValidateRefusesBadHotkeysBreaksAndTraySettings(string session, string stop, int breakMinutes, bool closeToTrayWithoutTray, bool valid)
    {
        var preferences = new Preferences
        {
            Hotkeys = new() { ["session"] = session, ["stop"] = stop, ["visibility"] = "Control+Alt+H" },
            BreakMinutes = breakMinutes,
            ShowTray = !closeToTrayWithoutTray,
            CloseToTray = closeToTrayWithoutTray,
        };
        var error = Record.Exception(preferences.Validate);
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidOperationException>(error);
    }
}

public class AppIconStoreTests
{
    static AppIconStore Open(string directory) => new(directory, () => (Icon)SystemIcons.Application.Clone());

    [Fact]
    public void AddedPngIsListedSelectableAndLoadsInANewStore()
    {
        string directory = TestFolder.Create(), png = Path.Combine(TestFolder.Create(), "Team logo.png");
        using (var bitmap = new Bitmap(40, 30)) bitmap.Save(png, ImageFormat.Png);
        var store = Open(directory);
        store.Add(png);
        string id = store.GetSettings().Choices.Single(choice => choice.Name == "Team logo").Id;
        store.Select("firefox");
        store.Select(id);
        var reopened = Open(directory);
        Assert.Equal(id, reopened.GetSettings().Selected);
        using var icon = reopened.LoadSelected();
        Assert.Equal(64, icon.Width);
    }

    [Fact]
    public void AddRefusesWrongTypesOversizedPngsAndBrokenIcos()
    {
        string folder = TestFolder.Create();
        var store = Open(TestFolder.Create());
        string Write(string name, byte[] bytes) { string path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }
        byte[] wide = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 8, 0, 0, 0, 0, 16, 8, 6, 0, 0, 0];
        byte[] brokenIco = [0, 0, 1, 0, 1, 0, 32, 32, 0, 0, 1, 0, 32, 0, 40, 0, 0, 0, 200, 0, 0, 0];
        Assert.Equal("Choose a PNG or ICO image.", Assert.Throws<InvalidOperationException>(() => store.Add(Write("icon.gif", [71, 73, 70]))).Message);
        Assert.Equal("Choose an image no larger than 1024 × 1024 pixels.", Assert.Throws<InvalidOperationException>(() => store.Add(Write("wide.png", wide))).Message);
        Assert.Equal("Choose a valid ICO image.", Assert.Throws<InvalidOperationException>(() => store.Add(Write("broken.ico", brokenIco))).Message);
        Assert.Equal(3, store.GetSettings().Choices.Length);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"selected":"0123456789abcdef0123456789abcdef","customIcons":[]}""")]
    public void CorruptAppearanceFileFallsBackToTheDefault(string content)
    {
        string directory = TestFolder.Create();
        File.WriteAllText(Path.Combine(directory, "appearance.json"), content);
        Assert.Equal("default", Open(directory).GetSettings().Selected);
    }
}
