/*
 * Runs a command-line smoke test with a subscription in a fresh temporary directory and no lease.
 * It checks that start and timer advancement are refused, test-only operations are rejected, stop
 * still works, and repeated disposal of the main form succeeds. Each passing check is added to a
 * list. The report file gets ok=true with the checks and build details, or ok=false with the
 * checks so far and the exception text; failure also sets exit code 1.
 */
namespace IdleOnDuty;

internal static class SelfTests
{
    internal static void Run(string report)
    {
        var checks = new List<string>();
        try
        {
            using var ownWindow = new Form();
            using var subscription = new SubscriptionService(Path.Combine(Path.GetTempPath(), "IdleOnDuty-native-check", Guid.NewGuid().ToString("N")));
            subscription.InitializeAsync().GetAwaiter().GetResult();
            var session = new NativeSessionClient(subscription, () => ownWindow.Handle);
            session.Configure(new(), new());
            // A new cache directory holds no stored lease, so access must be denied.
            if (subscription.Status().Allowed) throw new Exception("Empty cache allowed access.");
            // Toggle is expected to throw InvalidOperationException. The exception thrown after a
            // successful Toggle is a plain Exception, so it escapes the catch and fails the run.
            try { session.Toggle(); throw new Exception("Native session started without a lease."); } catch (InvalidOperationException) { }
            session.Tick();
            if (session.Snapshot().State != "ready") throw new Exception("Native timer bypassed authorization.");
            checks.Add("Native session refuses start and timer advancement without a lease");
            try { NativeLicense.Call(90, subscription.NativeHandle, ""); throw new Exception("Test-only recording command is present in production."); } catch (InvalidOperationException) { }
            try { NativeLicense.Call(91, subscription.NativeHandle, ""); throw new Exception("Test-only keep-awake command is present in production."); } catch (InvalidOperationException) { }
            checks.Add("Production native component excludes test-only commands");
            session.Stop();
            checks.Add("Native stop is available without a lease");
            // Compares the reply of operation 19 with a fixed string and reports the result as
            // productionBuild.
            bool production = NativeLicense.Call(19, subscription.NativeHandle) == "themida";
            using (var form = new MainForm(Path.Combine(Path.GetTempPath(), "IdleOnDuty-native-check", Guid.NewGuid().ToString("N")), null))
            {
                form.Dispose();
                // Two explicit disposals plus the using block's own disposal exercise repeated
                // disposal.
                form.Dispose();
                if (!form.IsDisposed) throw new Exception("Desktop form was not disposed.");
            }
            checks.Add("Repeated desktop disposal does not call a closed native service");
            using var runtimePackage = typeof(SelfTests).Assembly.GetManifestResourceStream("runtime.cab");
            File.WriteAllText(report, Json.Write(new { ok = true, checks, subscriptionConfigured = subscription.Status().Configured, nativeSession = true, nativeDesktop = true, productionBuild = production, runtimePackage = runtimePackage?.Length ?? 0 }));
        }
        catch (Exception exception)
        {
            File.WriteAllText(report, Json.Write(new { ok = false, checks, error = exception.ToString() }));
            Environment.ExitCode = 1;
        }
    }
}
