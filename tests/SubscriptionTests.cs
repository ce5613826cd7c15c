namespace IdleOnDuty.Tests;

public class SubscriptionTests
{
    [Fact]
    public async Task RefusedActivationLeavesAccessClosedWithTheRefusal()
    {
        using var subscription = new SubscriptionService(TestFolder.Create());
        await subscription.InitializeAsync();
        // Thirty-two letters pass the format check, so this refusal comes from activation itself,
        // not from a malformed key.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => subscription.ActivateAsync(new string('k', 32)));
        var status = subscription.Status();
        Assert.False(status.Allowed);
        Assert.NotEmpty(refusal.Message);
        // The status must carry this refusal rather than the generic unavailable text.
        Assert.NotEqual("Subscription access is unavailable. Restart the app and verify your key.", status.Message);
        Assert.Throws<InvalidOperationException>(subscription.DemandStart);
    }

    /// <summary>
    /// Each key is built to exactly the given length ending in "9" plus the tested character, so
    /// only length and that last character vary.
    /// </summary>
    [Theory]
    [InlineData(32, 'a', true)]
    [InlineData(512, '_', true)]
    [InlineData(31, 'a', false)]
    [InlineData(513, 'a', false)]
    [InlineData(40, '!', false)]
    [InlineData(40, 'é', false)]
    public void ValidCredentialTakesOnlyAsciiLettersDigitsDashAndUnderscoreOfAllowedLength(int length, char last, bool valid) =>
        Assert.Equal(valid, SubscriptionService.ValidCredential(new string('A', length - 2) + "9" + last));
}

public class SessionTests
{
    static NativeSessionClient Open(out SubscriptionService subscription)
    {
        subscription = new SubscriptionService(TestFolder.Create());
        return new NativeSessionClient(subscription, () => 0);
    }

    [Fact]
    public void ConfiguredSnapshotListsTheEnabledActionsAndTheTotal()
    {
        var session = Open(out var subscription);
        using (subscription)
        {
            var config = new Configuration
            {
                Minutes = 25,
                Actions = new() { ["pointer"] = false, ["scroll"] = true, ["keyboard"] = true, ["switching"] = false, ["tabs"] = true },
                Intervals = new() { ["pointer"] = 10, ["scroll"] = 20, ["keyboard"] = 30, ["switching"] = 40, ["tabs"] = 50 },
            };
            session.Configure(config, new Preferences());
            var snapshot = session.Snapshot();
            // Disabled actions are left out, and a fresh configuration shows each interval as its
            // next run.
            Assert.Equal(["scroll:20", "keyboard:30", "tabs:50"], snapshot.Activities.Select(activity => $"{activity.Id}:{activity.NextIn}"));
            // 25 minutes gives 1500 seconds.
            Assert.Equal(1500, snapshot.Total);
            session.Configure(new Configuration(), new Preferences());
            Assert.Equal(0, session.Snapshot().Total);
        }
    }

    [Fact]
    public void ToggleIsRefusedAndFailureShowsUntilStop()
    {
        var session = Open(out var subscription);
        using (subscription)
        {
            Assert.Throws<InvalidOperationException>(session.Toggle);
            session.Tick();
            Assert.Equal("ready", session.State);
            Assert.True(session.Locked);
            session.Fail("Pointer output failed.");
            Assert.Equal("Pointer output failed.", session.Snapshot().Error);
            session.Stop();
            Assert.Equal("ready", session.State);
            // Stop clears the failure text.
            Assert.Empty(session.Snapshot().Error);
        }
    }
}

public class MainFormTests
{
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void ShownWindowReachesItsInterfaceAndShowsTheStartRefusal()
    {
        string directory = TestFolder.Create();
        string refusal;
        using (var subscription = new SubscriptionService(directory))
            refusal = Assert.Throws<InvalidOperationException>(subscription.DemandStart).Message;
        using var form = new MainForm(directory, null);
        form.Show();
        var start = All(form).OfType<Button>().Single(button => button.Text == "Start / Pause");
        // Messages are pumped for up to ten seconds because the button need not be visible
        // straight after Show.
        for (var waited = 0; !start.Visible && waited < 10_000; waited += 10)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(start.Visible);
        start.PerformClick();
        Assert.Contains(All(form), control => control.Text == refusal);
    }
}
