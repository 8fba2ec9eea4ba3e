/*
 * Extension methods for the ICodecAPI COM interface that take the API identifier as an in Guid,
 * pin it, and forward its address to the pointer-based method of the same name. Output values come
 * back through out parameters; the notify variants also pin the slot that receives a pointer to
 * the array of changed Guids. IsModifiable returns its HRESULT, while the other wrappers return
 * nothing. There is no shared state, so the wrappers may be called in any order.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
namespace Windows.Win32
{
    /// <content>Provides definitions for the <see cref="ICodecAPI"/> interface.</content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static unsafe class Media_MediaFoundation_ICodecAPI_Extensions
    {
        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.IsSupported(global::System.Guid*)" path="/summary"/>
        internal static void IsSupported(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // The Guid is pinned because an in parameter may refer to a field inside a movable
                // heap object.
                @this.IsSupported(_Api);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.IsModifiable(global::System.Guid*)" path="/summary"/>
        internal static HRESULT IsModifiable(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // This is the only wrapper here that returns the HRESULT to the caller, so the
                // result of the check must be read from the return value.
                return @this.IsModifiable(_Api);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.GetParameterRange(global::System.Guid*, object*, object*, object*)" path="/summary"/>
        internal static void GetParameterRange(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, out object ValueMin, out object ValueMax, out object SteppingDelta)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // The minimum, maximum and step values are written by the callee into the three
                // out parameters.
                @this.GetParameterRange(_Api, out ValueMin, out ValueMax, out SteppingDelta);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.GetParameterValues(global::System.Guid*, global::Windows.Win32.System.Variant.VARIANT**, uint*)" path="/summary"/>
        internal static void GetParameterValues(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, out global::Windows.Win32.System.Variant.VARIANT_unmanaged* Values, out uint ValuesCount)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // Values receives a pointer to native VARIANT data, and ValuesCount gives the
                // number of elements it holds. Neither is copied into managed memory here.
                @this.GetParameterValues(_Api, out Values, out ValuesCount);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.GetDefaultValue(global::System.Guid*, object*)" path="/summary"/>
        internal static void GetDefaultValue(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, out object Value)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                @this.GetDefaultValue(_Api, out Value);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.GetValue(global::System.Guid*, object*)" path="/summary"/>
        internal static void GetValue(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, out object Value)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                @this.GetValue(_Api, out Value);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.SetValue(global::System.Guid*, in object)" path="/summary"/>
        internal static void SetValue(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, in object Value)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // Value is passed by in reference together with the pinned Guid.
                @this.SetValue(_Api, in Value);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.RegisterForEvent(global::System.Guid*, IntPtr)" path="/summary"/>
        internal static void RegisterForEvent(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, nint userData)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                // userData is forwarded as a raw pointer-sized value and is not interpreted here.
                @this.RegisterForEvent(_Api, userData);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.UnregisterForEvent(global::System.Guid*)" path="/summary"/>
        internal static void UnregisterForEvent(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api)
        {
            fixed (global::System.Guid* _Api = &Api)
            {
                @this.UnregisterForEvent(_Api);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.SetValueWithNotify(global::System.Guid*, in object, global::System.Guid**, uint*)" path="/summary"/>
        internal static unsafe void SetValueWithNotify(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, in global::System.Guid Api, in object Value, out global::System.Guid* ChangedParam, out uint ChangedParamCount)
        {
            // Pins the caller's ChangedParam variable so the callee can store a pointer there.
            // Pinning covers only that variable, not the Guid array it comes to point at.
            fixed (global::System.Guid** _ChangedParam = &ChangedParam)
            {
                fixed (global::System.Guid* _Api = &Api)
                {
                    // ChangedParamCount returns the number of Guids in the array that ChangedParam
                    // points to.
                    @this.SetValueWithNotify(_Api, in Value, _ChangedParam, out ChangedParamCount);
                }
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.SetAllDefaultsWithNotify(global::System.Guid**, uint*)" path="/summary"/>
        internal static unsafe void SetAllDefaultsWithNotify(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, out global::System.Guid* ChangedParam, out uint ChangedParamCount)
        {
            fixed (global::System.Guid** _ChangedParam = &ChangedParam)
            {
                // Same output convention as SetValueWithNotify, without an API Guid to pin.
                @this.SetAllDefaultsWithNotify(_ChangedParam, out ChangedParamCount);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.ICodecAPI.SetAllSettingsWithNotify(IStream, global::System.Guid**, uint*)" path="/summary"/>
        internal static unsafe void SetAllSettingsWithNotify(this global::Windows.Win32.Media.MediaFoundation.ICodecAPI @this, IStream __MIDL__ICodecAPI0002, out global::System.Guid* ChangedParam, out uint ChangedParamCount)
        {
            fixed (global::System.Guid** _ChangedParam = &ChangedParam)
            {
                // The stream argument __MIDL__ICodecAPI0002 is passed through unchanged; only the
                // ChangedParam slot is pinned.
                @this.SetAllSettingsWithNotify(__MIDL__ICodecAPI0002, _ChangedParam, out ChangedParamCount);
            }
        }
    }
}
