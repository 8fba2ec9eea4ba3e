// Hand-written stand-ins for the Windows.Win32 names the extension files and the video note
// recorder use, in the shape CsWin32 gives them (the generator itself is not at hand).
using System.Runtime.InteropServices;

#pragma warning disable CS0649 // interop structs are filled on the native side

namespace Windows.Win32.Foundation;

internal readonly struct HRESULT(int value)
{
    public readonly int Value = value;

    public bool Succeeded => Value >= 0;
    public bool Failed => Value < 0;

    public static implicit operator int(HRESULT hr) => hr.Value;
    public static explicit operator HRESULT(int value) => new(value);

    public HRESULT ThrowOnFailure()
    {
        Marshal.ThrowExceptionForHR(Value);
        return this;
    }

    public override string ToString() => $"0x{Value:X8}";
}

internal readonly struct BOOL(int value)
{
    public readonly int Value = value;

    public static implicit operator bool(BOOL value) => value.Value != 0;
    public static implicit operator BOOL(bool value) => new(value ? 1 : 0);
}

internal struct HWND
{
    public nint Value;
}

internal struct HANDLE
{
    public nint Value;
}

internal struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

internal struct POINT
{
    public int x;
    public int y;
}
