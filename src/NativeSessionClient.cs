/*
 * Maps each session action to a numbered native operation on the subscription's current handle.
 * Configuration goes out as JSON and snapshots come back as JSON; State and Locked each make a
 * fresh snapshot call.
 */
namespace IdleOnDuty;

internal sealed class NativeSessionClient(SubscriptionService subscription, Func<nint> ownWindow)
{
    private string Call(int op, string value = "") => NativeLicense.Call(op, subscription.NativeHandle, value);
    public string State => Snapshot().State;
    public bool Locked => Snapshot().Locked;
    public void Configure(Configuration config, Preferences preferences) => Call(10, Json.Write(new { config, preferences }));
    public void Tick() => Call(11);
    /// <summary>
    /// Sends the window handle as invariant decimal text before toggling.
    /// </summary>
    public void Toggle() { Call(17, ((long)ownWindow()).ToString(System.Globalization.CultureInfo.InvariantCulture)); Call(12); }
    public void Stop() => Call(13);
    public SessionSnapshot Snapshot() => Json.Read<SessionSnapshot>(Call(14));
    public void PauseForSystem(string reason) => Call(15, reason);
    public void DismissBreak() => Call(16);
    public void Fail(string reason) => Call(18, reason);
}
