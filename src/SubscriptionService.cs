/*
 * Owns a native licensing handle created for a data directory. Initialize, activate and maintain
 * run on the thread pool; access demands, status and forget run synchronously. Dispose zeroes the
 * handle atomically, so the native close runs once and later calls are refused.
 */
using System.Globalization;
using System.Text.Json;

namespace IdleOnDuty;

internal sealed class SubscriptionService : ISessionAccessPolicy, IDisposable
{
    private long handle;
    internal long NativeHandle => handle;
    internal SubscriptionService(string root) { handle = long.Parse(NativeLicense.Call(0, 0, Path.GetFullPath(root)), CultureInfo.InvariantCulture); }
    internal Task InitializeAsync() => RunAsync(1);
    internal Task ActivateAsync(string credential) => RunAsync(2, credential);
    internal Task MaintainAsync(bool force = false) => RunAsync(3, force ? "force" : "");
    /// <summary>
    /// Captures the handle before queuing, so a later Dispose does not change the handle the
    /// background call uses.
    /// </summary>
    private Task RunAsync(int operation, string value = "") { long current = handle; return Task.Run(() => NativeLicense.Call(operation, current, value)); }
    internal void Forget() { NativeLicense.Call(4, handle); }
    public void DemandStart() => DemandContinue();
    public void DemandContinue() { NativeLicense.Call(5, handle); }
    internal SubscriptionStatus Status()
    {
        // An InvalidOperationException or JsonException becomes a denied, unconfigured status
        // instead of propagating.
        try { return Json.Read<SubscriptionStatus>(NativeLicense.Call(6, handle)) ?? throw new InvalidOperationException(); }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException) { return new(false, false, "Subscription access is unavailable. Restart the app and verify your key.", null); }
    }

    /// <summary>
    /// Example: 40 letters, digits, '-' or '_' pass; 31 characters, or any space, fail.
    /// </summary>
    internal static bool ValidCredential(string credential) =>
        credential.Length is >= 32 and <= 512 && credential.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    public void Dispose() { long current = Interlocked.Exchange(ref handle, 0); if (current != 0) NativeLicense.Call(7, current); }
}
