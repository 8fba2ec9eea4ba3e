using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;

namespace Quatezo.App;

// The few Media Foundation helpers the recorder and the camera use.
internal static class Mf
{
    public static void Check(HRESULT hr) => hr.ThrowOnFailure();

    public static void SetUInt32(IMFAttributes attributes, Guid key, uint value) => attributes.SetUINT32(key, value);

    public static void SetGuid(IMFAttributes attributes, Guid key, Guid value) => attributes.SetGUID(key, value);

    // Two 32-bit values packed into one 64-bit attribute, high first, as MFSetAttributeSize and
    // MFSetAttributeRatio do (width:height, numerator:denominator).
    public static void SetPair(IMFAttributes attributes, Guid key, uint high, uint low)
        => attributes.SetUINT64(key, ((ulong)high << 32) | low);

    public static (uint High, uint Low) GetPair(IMFAttributes attributes, Guid key)
    {
        attributes.GetUINT64(key, out ulong value);
        return ((uint)(value >> 32), (uint)value);
    }

    // Drops the native reference now rather than at the next collection.
    public static void Release(object value)
    {
        if (value is ComObject generated)
            generated.FinalRelease();
        else if (Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
