using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Windows.Win32;

/// <summary>Turns COM and WinRT objects into native identities and back, for ComOutPtr and the
/// generic out-pointer extensions.</summary>
internal static class ComOrWinRTObjectMarshaller
{
    internal static global::System.Guid GetIID<T>() where T : class => typeof(T).GUID;

    internal static object? ConvertToManaged(nint value)
    {
        if (value == 0)
            return null;
        if (ComWrappers.TryGetObject(value, out object? managed))
            return managed;
        // A WinRT object gets its projected type; any other a generated COM wrapper.
        if (Marshal.QueryInterface(value, in Inspectable, out nint inspectable) >= 0)
        {
            Marshal.Release(inspectable);
            return global::WinRT.MarshalInspectable<object>.FromAbi(value);
        }
        return Wrappers.GetOrCreateObjectForComInstance(value, CreateObjectFlags.Unwrap);
    }

    /// <summary>The IUnknown of value, with a reference the caller gives back through Free.</summary>
    internal static nint ConvertToUnmanaged(object value)
    {
        if (ComWrappers.TryGetComInstance(value, out nint unknown))
            return unknown;
        if (value is global::WinRT.IWinRTObject)
            return global::WinRT.MarshalInspectable<object>.FromManaged(value);
        return Wrappers.GetOrCreateComInterfaceForObject(value, CreateComInterfaceFlags.None);
    }

    internal static void Free(nint value)
    {
        if (value != 0)
            Marshal.Release(value);
    }

    private static readonly StrategyBasedComWrappers Wrappers = new();
    private static readonly global::System.Guid Inspectable = new("af86e2e0-b12d-4c6a-9c5a-d7aa65101e90");
}
