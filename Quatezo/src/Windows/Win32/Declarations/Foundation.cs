// Hand-written stand-ins for the Windows.Win32 names the extension files and the video note
// recorder use, in the shape CsWin32 gives them (the generator itself is not at hand).
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

#pragma warning disable CS0649 // interop structs are filled on the native side

namespace Windows.Win32.Foundation;

// Source-generated COM calls as member functions, which return a struct through a hidden buffer;
// these return a plain int or pointer natively, so each crosses as its value.
[NativeMarshalling(typeof(Marshaller))]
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

    [CustomMarshaller(typeof(HRESULT), MarshalMode.Default, typeof(Marshaller))]
    internal static class Marshaller
    {
        public static int ConvertToUnmanaged(HRESULT managed) => managed.Value;
        public static HRESULT ConvertToManaged(int unmanaged) => new(unmanaged);
    }
}

[NativeMarshalling(typeof(Marshaller))]
internal readonly struct BOOL(int value)
{
    public readonly int Value = value;

    public static implicit operator bool(BOOL value) => value.Value != 0;
    public static implicit operator BOOL(bool value) => new(value ? 1 : 0);

    [CustomMarshaller(typeof(BOOL), MarshalMode.Default, typeof(Marshaller))]
    internal static class Marshaller
    {
        public static int ConvertToUnmanaged(BOOL managed) => managed.Value;
        public static BOOL ConvertToManaged(int unmanaged) => new(unmanaged);
    }
}

internal struct HWND
{
    public nint Value;
}

[NativeMarshalling(typeof(Marshaller))]
internal struct HANDLE
{
    public nint Value;

    [CustomMarshaller(typeof(HANDLE), MarshalMode.Default, typeof(Marshaller))]
    internal static class Marshaller
    {
        public static nint ConvertToUnmanaged(HANDLE managed) => managed.Value;
        public static HANDLE ConvertToManaged(nint unmanaged) => new() { Value = unmanaged };
    }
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
