using Microsoft.Win32;

namespace IdleOnDuty;

/// <summary>The main window: the startup view while the subscription service starts, then the interface.</summary>
internal sealed class MainForm : Form
{
    const string AppName = "IdleOnDuty";
    readonly ISessionAccessPolicy? accessPolicy;
    readonly WorkspaceStore workspaceStore;
    readonly AppIconStore iconStore;
    readonly SubscriptionService subscription;
    readonly NativeSessionClient session;
    readonly StartupView startup = new();
    readonly TableLayoutPanel ui = new() { Dock = DockStyle.Fill, ColumnCount = 2, Visible = false };
    readonly Label message = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), ForeColor = Color.DarkRed };
    readonly Label subscriptionStatus = Caption(""), sessionStatus = Caption("");
    readonly TextBox key = new() { Width = 300 };
    readonly FlowLayoutPanel breakPrompt;
    readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };
    readonly NotifyIcon tray = new() { Text = AppName };
    readonly ComboBox routine = Choice("gentle", "balanced", "custom"), keyboardKey = Choice([.. KeyboardKeys.Names]),
        breakMinutes = Choice(30, 60, 90), appIcons = Choice();
    readonly NumericUpDown minutes = Number();
    readonly Dictionary<string, CheckBox> actions = Configuration.ActionIds.ToDictionary(id => id, id => Check(id));
    readonly Dictionary<string, NumericUpDown> intervals = Configuration.ActionIds.ToDictionary(id => id, _ => Number());
    readonly Dictionary<string, TextBox> hotkeys = new[] { "session", "stop", "visibility" }.ToDictionary(id => id, _ => new TextBox { Width = 160 });
    readonly CheckBox shortcuts = Check("Global shortcuts"), breakReminders = Check("Break reminders every"),
        showTray = Check("Show tray icon"), closeToTray = Check("Close to tray"), hideFromCapture = Check("Hide from screen capture");
    Workspace workspace;
    bool exiting, released;

    internal MainForm(string dataDirectory, ISessionAccessPolicy? accessPolicy)
    {
        this.accessPolicy = accessPolicy;
        workspaceStore = new WorkspaceStore(dataDirectory);
        workspace = workspaceStore.Load();
        iconStore = new AppIconStore(dataDirectory, () => (Icon)SystemIcons.Application.Clone());
        subscription = new SubscriptionService(dataDirectory);
        session = new NativeSessionClient(subscription, () => Handle);

        Text = AppName;
        ClientSize = new Size(920, 640);
        ApplyIcon();
        tray.DoubleClick += (_, _) => ShowWindow();
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("Show", null, (_, _) => ShowWindow());
        tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { exiting = true; Close(); });
        clock.Tick += (_, _) => Attempt(() => { session.Tick(); ShowSession(); });
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        breakPrompt = Row(Caption("Time for a break."), Command("Dismiss", () => Run(session.DismissBreak)));
        breakPrompt.Visible = false;
        appIcons.DisplayMember = nameof(AppIconChoice.Name);
        appIcons.Width = 220;
        appIcons.SelectionChangeCommitted += (_, _) => Run(() => { iconStore.Select(((AppIconChoice)appIcons.SelectedItem).Id); ApplyIcon(); });
        ui.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ui.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ui.Controls.Add(Column(
            Heading("Subscription"), subscriptionStatus,
            Row(key, Command("Activate", ActivateKey)),
            Row(Command("Forget key", () => Run(subscription.Forget)), Command("Check again", () => RunAsync(() => subscription.MaintainAsync(force: true)))),
            Heading("Session"),
            Row(Command("Start / Pause", () => Run(() => { (accessPolicy ?? subscription).DemandStart(); session.Toggle(); })), Command("Stop", () => Run(session.Stop))),
            sessionStatus, breakPrompt));
        ui.Controls.Add(Column([
            Heading("Session settings"),
            Row(Caption("Routine"), routine, Caption("Minutes (0 = until stopped)"), minutes),
            Row(Caption("Keyboard key"), keyboardKey),
            .. Configuration.ActionIds.Select(id => Row(actions[id], intervals[id], Caption("seconds"))),
            Heading("Preferences"),
            .. hotkeys.Select(hotkey => Row(Caption(hotkey.Key + " hotkey"), hotkey.Value)),
            shortcuts, Row(breakReminders, breakMinutes, Caption("minutes")), showTray, closeToTray, hideFromCapture,
            Command("Save", () => Run(Save)),
            Heading("App icon"),
            Row(appIcons, Command("Add icon…", AddIcon))]));
        ShowSettings();
        ShowIcons();
        Controls.AddRange([ui, startup, message]);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        startup.UpdateProgress(new(1, "Checking your subscription", "The licensing component is starting."));
        try
        {
            await subscription.InitializeAsync();
            session.Configure(workspace.Config, workspace.Preferences);
        }
        catch (InvalidOperationException exception) { HandleFailure(exception.Message); }
        if (IsDisposed) return;
        startup.UpdateProgress(new(2, "Opening your workspace", "Your settings are loaded."));
        Controls.Remove(startup);
        startup.Dispose();
        ui.Visible = true;
        tray.Visible = workspace.Preferences.ShowTray;
        clock.Start();
        RunAsync(() => subscription.MaintainAsync());
    }

    internal void HandleFailure(string message)
    {
        this.message.Text = message;
        try { session.Fail(message); }
        catch (InvalidOperationException) { }
    }

    void ActivateKey()
    {
        string credential = key.Text;
        if (!SubscriptionService.ValidCredential(credential)) { message.Text = "Enter a valid subscription key: 32 to 512 letters, digits, - or _."; return; }
        RunAsync(() => subscription.ActivateAsync(credential));
    }

    void Save()
    {
        var config = new Configuration
        {
            Routine = (string)routine.SelectedItem,
            Minutes = minutes.Value == 0 ? null : (int)minutes.Value,
            KeyboardKey = (string)keyboardKey.SelectedItem,
            Actions = actions.ToDictionary(action => action.Key, action => action.Value.Checked),
            Intervals = intervals.ToDictionary(interval => interval.Key, interval => (int)interval.Value.Value),
        };
        var preferences = new Preferences
        {
            Hotkeys = hotkeys.ToDictionary(hotkey => hotkey.Key, hotkey => hotkey.Value.Text),
            Shortcuts = shortcuts.Checked,
            BreakReminders = breakReminders.Checked,
            BreakMinutes = (int)breakMinutes.SelectedItem,
            ShowTray = showTray.Checked,
            CloseToTray = closeToTray.Checked,
            HideFromCapture = hideFromCapture.Checked,
        };
        var next = workspace with { Config = config, Preferences = preferences };
        workspaceStore.Save(next);
        workspace = next;
        session.Configure(config, preferences);
        tray.Visible = preferences.ShowTray;
        message.Text = "Settings saved.";
    }

    void AddIcon()
    {
        using var dialog = new OpenFileDialog { Filter = "PNG or ICO images|*.png;*.ico" };
        if (dialog.ShowDialog(this) == DialogResult.OK) Run(() => { iconStore.Add(dialog.FileName); ShowIcons(); ApplyIcon(); });
    }

    void ShowSettings()
    {
        routine.SelectedItem = workspace.Config.Routine;
        minutes.Value = workspace.Config.Minutes ?? 0;
        keyboardKey.SelectedItem = workspace.Config.KeyboardKey;
        foreach (var id in Configuration.ActionIds)
        {
            actions[id].Checked = workspace.Config.Actions[id];
            intervals[id].Value = workspace.Config.Intervals[id];
        }
        var preferences = workspace.Preferences;
        foreach (var hotkey in hotkeys) hotkey.Value.Text = preferences.Hotkeys[hotkey.Key];
        shortcuts.Checked = preferences.Shortcuts;
        breakReminders.Checked = preferences.BreakReminders;
        breakMinutes.SelectedItem = preferences.BreakMinutes;
        showTray.Checked = preferences.ShowTray;
        closeToTray.Checked = preferences.CloseToTray;
        hideFromCapture.Checked = preferences.HideFromCapture;
    }

    void ShowIcons()
    {
        var settings = iconStore.GetSettings();
        appIcons.Items.Clear();
        appIcons.Items.AddRange(settings.Choices);
        appIcons.SelectedIndex = Array.FindIndex(settings.Choices, choice => choice.Id == settings.Selected);
    }

    void ApplyIcon() => Icon = tray.Icon = iconStore.LoadSelected();

    void ShowStatus()
    {
        var status = subscription.Status();
        subscriptionStatus.Text = status.Message + (status.OfflineUntil is { } until ? $"\nOffline access until {until.LocalDateTime:g}." : "");
        Attempt(ShowSession);
    }

    void ShowSession()
    {
        var snapshot = session.Snapshot();
        var lines = new List<string>
        {
            $"State: {snapshot.State}   {Time(snapshot.Elapsed)} " + (snapshot.Total == 0 ? "(until stopped)" : "of " + Time(snapshot.Total)),
        };
        if (snapshot.Locked) lines.Add("Activate a subscription to start a session.");
        if (!string.IsNullOrEmpty(snapshot.Error)) lines.Add("Error: " + snapshot.Error);
        lines.AddRange(snapshot.Activities.Select(activity => $"{activity.Id}: next in {activity.NextIn} s   {activity.Outcome} {activity.Message}".TrimEnd()));
        sessionStatus.Text = string.Join("\n", lines);
        breakPrompt.Visible = snapshot.BreakDue;
    }

    static string Time(int seconds) => TimeSpan.FromSeconds(seconds).ToString(@"h\:mm\:ss");

    /// <summary>Runs a user's action; a refusal or error shows its message in the window.</summary>
    void Run(Action action)
    {
        message.Text = "";
        Attempt(action);
        ShowStatus();
    }

    async void RunAsync(Func<Task> action)
    {
        message.Text = "";
        try { await action(); }
        catch (InvalidOperationException exception) { message.Text = exception.Message; }
        ShowStatus();
    }

    void Attempt(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException)
        {
            message.Text = exception.Message;
        }
    }

    void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock) Attempt(() => session.PauseForSystem("locked"));
    }

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) Attempt(() => session.PauseForSystem("suspend"));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!exiting && e.CloseReason == CloseReason.UserClosing && workspace.Preferences.CloseToTray && tray.Visible)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !released)
        {
            released = true;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            clock.Dispose();
            tray.ContextMenuStrip.Dispose();
            tray.Dispose();
            try { session.Stop(); }
            finally { subscription.Dispose(); }
        }
        base.Dispose(disposing);
    }

    static Label Caption(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 7, 3, 3) };

    static readonly Font HeadingFont = new(DefaultFont, FontStyle.Bold);

    static Label Heading(string text)
    {
        var label = Caption(text);
        label.Font = HeadingFont;
        label.Margin = new Padding(3, 14, 3, 3);
        return label;
    }

    static Button Command(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    static CheckBox Check(string text) => new() { Text = text, AutoSize = true };

    static NumericUpDown Number() => new() { Minimum = int.MinValue, Maximum = int.MaxValue, Width = 80 };

    static ComboBox Choice(params object[] items)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items);
        return box;
    }

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        return row;
    }

    static FlowLayoutPanel Column(params Control[] controls)
    {
        var column = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        column.Controls.AddRange(controls);
        return column;
    }
}
