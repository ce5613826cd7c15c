/*
 * Extracts a native library embedded as a resource, caches it on disk in a folder named by its
 * SHA-256 hash, then verifies and loads it. Every licensing request passes through the library's
 * two exports. Load runs lazily on the first Call. The resulting Module keeps the file open for
 * reading, which blocks other writers while the library is loaded. Call copies a UTF-8 string into
 * native memory and passes it with an operation number and handle. It turns a null reply, or one
 * starting with "error:", into an InvalidOperationException.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace IdleOnDuty;

internal static class NativeLicense
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CallExport(int operation, long id, nint value, int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeExport(nint value);

    private sealed record Module(CallExport Call, FreeExport Free, FileStream LockedFile);

    /// <summary>
    /// Lazy in its default mode runs Load at most once, even with concurrent callers. If Load
    /// throws, that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Module> Library = new(Load);

    private static Module Load()
    {
        using var stream = typeof(NativeLicense).Assembly.GetManifestResourceStream("licensing.native.dll") ?? throw new InvalidOperationException("Native licensing is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        // The hash in the path keeps different embedded builds apart, so a changed resource never
        // reuses a file extracted from another build.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IdleOnDuty", "native", hash);
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "IdleOnDuty.Licensing.Native.dll");
        if (!File.Exists(path))
        {
            // Writing under a unique temporary name and then moving lets concurrent processes
            // race. The loser's Move fails with IOException because the target exists; that case
            // is ignored, and finally removes any leftover temporary file.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                try { File.Move(temporary, path); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream is disposed only if hashing, loading or export lookup fails; on success it is
        // stored in Module and stays open.
        try
        {
            // Hashes the file on disk and compares it with the resource hash, so a file altered
            // after extraction is rejected before it is loaded.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(locked), SHA256.HashData(bytes))) throw new InvalidOperationException("Native licensing integrity check failed.");
            nint module = NativeLibrary.Load(path);
            return new(Marshal.GetDelegateForFunctionPointer<CallExport>(NativeLibrary.GetExport(module, "iod_license_call")),
                       Marshal.GetDelegateForFunctionPointer<FreeExport>(NativeLibrary.GetExport(module, "iod_license_free")), locked);
        }
        catch { locked.Dispose(); throw; }
    }

    internal static string Call(int operation, long handle, string value = "")
    {
        // Operation 0 is the only one allowed without a positive handle. SubscriptionService uses
        // it to obtain a handle, and its Dispose sets the handle to zero, so later calls stop
        // here.
        if (operation != 0 && handle <= 0) throw new InvalidOperationException("Subscription service is closed.");
        var module = Library.Value;
        // The buffer is allocated even for an empty string and freed in finally; the length passed
        // is the UTF-8 byte count without the terminator.
        nint request = Marshal.StringToCoTaskMemUTF8(value);
        nint response = nint.Zero;
        try
        {
            response = module.Call(operation, handle, request, Encoding.UTF8.GetByteCount(value));
            string? output = response == nint.Zero ? null : Marshal.PtrToStringUTF8(response);
            // Example: a reply of "error:expired" throws with the message "expired"; a null
            // pointer throws the generic message.
            if (output is null || output.StartsWith("error:", StringComparison.Ordinal)) throw new InvalidOperationException((output is null ? null : output[6..]) ?? "Subscription verification failed.");
            return output;
        }
        finally
        {
            Marshal.FreeCoTaskMem(request);
            // Reply memory is released through the library's own free export rather than a managed
            // allocator.
            if (response != nint.Zero) module.Free(response);
        }
    }
}
