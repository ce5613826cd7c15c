using System.Runtime.InteropServices;
using System.Text;

namespace IdleOnDuty;

/// <summary>The newer runtime's native library loader, which net48 lacks, over dlopen as Mono runs it.</summary>
internal static class NativeLibrary
{
    [DllImport("libdl.so.2")] private static extern nint dlopen(string path, int flags);
    [DllImport("libdl.so.2")] private static extern nint dlsym(nint handle, string name);

    internal static nint Load(string path)
    {
        nint handle = dlopen(path, 2);
        return handle != IntPtr.Zero ? handle : throw new DllNotFoundException("Could not load " + path + ".");
    }

    internal static nint GetExport(nint handle, string name)
    {
        nint export = dlsym(handle, name);
        return export != IntPtr.Zero ? export : throw new EntryPointNotFoundException(name);
    }
}

/// <summary>The UTF-8 marshalling and <c>nint.Zero</c> of the newer runtime, which net48 lacks.</summary>
internal static class NetFrameworkInterop
{
    extension(Marshal)
    {
        internal static nint StringToCoTaskMemUTF8(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            nint memory = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            Marshal.WriteByte(memory, bytes.Length, 0);
            return memory;
        }

        internal static string? PtrToStringUTF8(nint pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    extension(nint)
    {
        internal static nint Zero => IntPtr.Zero;
    }
}
