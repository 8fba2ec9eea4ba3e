/*
 * Extension methods for the IDXGISwapChain1 COM interface that take in, out, ref and span
 * arguments and forward them to the pointer-based method of the same name on @this. Most wrappers
 * pin their managed arguments with fixed, so the addresses they pass are valid only while the call
 * runs. The generic getters (GetParent, GetDevice, GetBuffer, GetCoreWindow) work differently.
 * Each one asks for the interface ID of T, receives a raw COM pointer, converts it to a managed
 * object, and releases the raw reference in a finally block. No state is shared between the
 * wrappers, so they can be called in any order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Graphics.Dxgi;
namespace Windows.Win32
{
    /// <content>Provides definitions for the <see cref="IDXGISwapChain1"/> interface.</content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static unsafe class Graphics_Dxgi_IDXGISwapChain1_Extensions
    {
        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateData" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData)
        {
            // Pins the span's first element for the native call. For an empty span,
            // GetPinnableReference returns a null reference, so pData2 is null and the length
            // passed is 0. The cast to uint keeps the value because span lengths are never
            // negative; for example, a 16-byte span passes 16u.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                // Name is an in parameter and may refer to storage inside a heap object, so it is
                // pinned before its address is taken. The pointer is valid only inside this block.
                fixed (global::System.Guid* _Name = &Name)
                {
                    @this.SetPrivateData(_Name, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateDataInterface" path="/summary"/>
        internal static void SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] object? pUnknown)
        {
            fixed (global::System.Guid* _Name = &Name)
            {
                // pUnknown is forwarded as a managed object, possibly null, so only the Guid needs
                // pinning here.
                @this.SetPrivateDataInterface(_Name, pUnknown);
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetPrivateData" path="/summary"/>
        internal static void GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
        {
            // The span's length is never passed to the callee, which only sees pDataSize. The
            // caller must therefore keep pDataSize no larger than pData.Length. Because pDataSize
            // is passed by ref, any size the callee writes back is visible to the caller after the
            // call.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* _Name = &Name)
                {
                    @this.GetPrivateData(_Name, ref pDataSize, pData2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetParent" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetParent<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out T ppParent)
            where T : class
        {
            // Starts as null so the finally block can tell whether a raw pointer was ever
            // received.
            void* ppParent2 = default;

            try
            {
                // The interface ID requested comes from T, so the caller chooses the interface to
                // receive by choosing the type argument.
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                @this.GetParent(&guid, out ppParent2);
                // The cast to T runs after conversion. If it throws, the finally block still
                // releases the raw pointer. The null-forgiving operator only silences the compiler
                // and adds no runtime check.
                ppParent = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppParent2)!;
            }
            finally
            {
                // Release is skipped for a null pointer, because Marshal.Release throws on a zero
                // pointer. Otherwise the reference returned by the native call is dropped whether
                // conversion succeeded or threw.
                if (ppParent2 != default)
                {
                    Marshal.Release((nint)ppParent2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetDevice" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetDevice<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out T ppDevice)
            where T : class
        {
            void* ppDevice2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                // Follows the GetParent pattern: the ID comes from T, a raw pointer comes back, it
                // is converted to a managed object, and the raw reference is released in finally.
                @this.GetDevice(&guid, out ppDevice2);
                ppDevice = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppDevice2)!;
            }
            finally
            {
                if (ppDevice2 != default)
                {
                    Marshal.Release((nint)ppDevice2);
                }
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain.GetBuffer(uint, in global::System.Guid, void**)" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetBuffer<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, uint Buffer, out T ppSurface)
            where T : class
        {
            void* ppSurface2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                // Buffer is forwarded unchanged. Only the interface ID and the output pointer are
                // handled in managed code here.
                @this.GetBuffer(Buffer, &guid, out ppSurface2);
                ppSurface = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppSurface2)!;
            }
            finally
            {
                if (ppSurface2 != default)
                {
                    Marshal.Release((nint)ppSurface2);
                }
            }
        }

        /// <summary>
        /// Passes null for both the fullscreen flag and the target output pointers. As a result,
        /// nothing is copied back and the method returns no value to its caller.
        /// </summary>
        internal static void GetFullscreenState(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this)
        {
            @this.GetFullscreenState(null, null);
        }

        internal static void ResizeTarget(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pNewTargetParameters)
        {
            // The mode description is pinned so the callee reads the caller's struct in place for
            // the length of the call.
            fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pNewTargetParameters = &pNewTargetParameters)
            {
                @this.ResizeTarget(_pNewTargetParameters);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain.GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS*)" path="/summary"/>
        internal static void GetFrameStatistics(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats)
        {
            // pStats is an out parameter that the managed code never assigns; the callee fills it
            // through the pinned pointer.
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* _pStats = &pStats)
            {
                @this.GetFrameStatistics(_pStats);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetHwnd(global::Windows.Win32.Foundation.HWND*)" path="/summary"/>
        internal static void GetHwnd(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out global::Windows.Win32.Foundation.HWND pHwnd)
        {
            fixed (global::Windows.Win32.Foundation.HWND* _pHwnd = &pHwnd)
            {
                // The window handle is written straight into the caller's pHwnd variable through
                // the pinned address.
                @this.GetHwnd(_pHwnd);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetCoreWindow(in global::System.Guid, void**)" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetCoreWindow<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out T ppUnk)
            where T : class
        {
            void* ppUnk2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                @this.GetCoreWindow(&guid, out ppUnk2);
                // Converts the returned pointer to T like the other generic getters, and the
                // finally block below releases the raw reference.
                ppUnk = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppUnk2)!;
            }
            finally
            {
                if (ppUnk2 != default)
                {
                    Marshal.Release((nint)ppUnk2);
                }
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.Present1(uint, global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT, global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT_PARAMETERS*)" path="/summary"/>
        internal static global::Windows.Win32.Foundation.HRESULT Present1(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, uint SyncInterval, global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT PresentFlags, in global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT_PARAMETERS pPresentParameters)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT_PARAMETERS* _pPresentParameters = &pPresentParameters)
            {
                // Unlike the other wrappers, this one returns the HRESULT from the call, so the
                // caller must check it. Returning from inside fixed still unpins the struct on
                // exit.
                return @this.Present1(SyncInterval, PresentFlags, _pPresentParameters);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.SetBackgroundColor(global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA*)" path="/summary"/>
        internal static void SetBackgroundColor(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, in global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA pColor)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA* _pColor = &pColor)
            {
                // The color struct is read by the callee through the pinned pointer; nothing is
                // written back.
                @this.SetBackgroundColor(_pColor);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetBackgroundColor(global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA*)" path="/summary"/>
        internal static void GetBackgroundColor(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA pColor)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA* _pColor = &pColor)
            {
                // The callee writes the color into the caller's out variable through the pinned
                // pointer.
                @this.GetBackgroundColor(_pColor);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetRotation(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION*)" path="/summary"/>
        internal static void GetRotation(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1 @this, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION pRotation)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION* _pRotation = &pRotation)
            {
                // The rotation value is written directly into pRotation through the pinned
                // address.
                @this.GetRotation(_pRotation);
            }
        }
    }
}
