/*
 * Reads native UTF-8 string pointers as managed strings; Take also frees the native buffer, while
 * Peek only reads it.
 */
using System.Runtime.InteropServices;

namespace Quatezo.Native;

public static class NativeText
{
    public static string? Take(nint text)
    {
        if (text == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(text);
        }
        finally
        {
            // Runs even when conversion throws, so callers must not reuse the pointer afterward.
            NativeMethods.Quatezo_FreeString(text);
        }
    }

    public static string Peek(nint text)
    {
        return text == 0 ? "" : Marshal.PtrToStringUTF8(text) ?? "";
    }
}
