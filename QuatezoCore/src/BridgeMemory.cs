using System.Runtime.InteropServices;
using System.Text;

namespace Quatezo.Core;

// Hands NUL-terminated UTF-8 strings to native callers, allocated with the CRT's malloc
// so the native side can release them with free.
internal static class BridgeMemory
{
    [DllImport("ucrtbase", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint malloc(nuint size);

    public static nint Give(string? text)
    {
        if (text is null) return 0;
        var bytes = Encoding.UTF8.GetBytes(text);
        // One extra byte holds the NUL terminator written below.
        var p = malloc((nuint)bytes.Length + 1);
        // Allocation failure returns 0, the same as null input.
        if (p == 0) return 0;
        Marshal.Copy(bytes, 0, p, bytes.Length);
        Marshal.WriteByte(p, bytes.Length, 0);
        return p;
    }
}
