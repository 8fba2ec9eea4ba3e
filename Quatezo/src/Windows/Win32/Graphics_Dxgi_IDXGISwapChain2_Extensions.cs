/*
 * Extension methods for the IDXGISwapChain2 COM interface that turn in, out, ref and span
 * arguments into the raw pointers the interface methods expect. Most wrappers pin their arguments
 * with fixed for exactly one forwarded call. The generic getters instead request the interface ID
 * of T, convert the returned COM pointer to a managed object, and release the raw reference in
 * finally. GetFrameLatencyWaitableObject_SafeHandle places the returned native handle inside a
 * SafeFileHandle, so disposing it closes the handle. No state is shared, and calls can come in any
 * order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Graphics.Dxgi;
namespace Windows.Win32
{
    /// <content>Provides definitions for the <see cref="IDXGISwapChain2"/> interface.</content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static unsafe class Graphics_Dxgi_IDXGISwapChain2_Extensions
    {
        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateData" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData)
        {
            // An empty span pins to a null reference, so the callee receives a null pointer with
            // length 0. A 32-byte span, for example, is passed as pointer plus 32u.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                // The in Guid may live inside a heap object, so it is pinned before its address is
                // passed. The address must not be kept past this block.
                fixed (global::System.Guid* _Name = &Name)
                {
                    @this.SetPrivateData(_Name, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateDataInterface" path="/summary"/>
        internal static void SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] object? pUnknown)
        {
            fixed (global::System.Guid* _Name = &Name)
            {
                // Only the Guid is pinned; pUnknown, which may be null, is handed over as a
                // managed object.
                @this.SetPrivateDataInterface(_Name, pUnknown);
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetPrivateData" path="/summary"/>
        internal static void GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
        {
            // The callee never learns pData.Length, only pDataSize, so pDataSize must not exceed
            // the span's length. Since pDataSize is passed by ref, the value the callee stores
            // there is seen by the caller afterwards.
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
        internal static void GetParent<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out T ppParent)
            where T : class
        {
            // Null until the native call writes a pointer, which lets the finally block decide
            // whether there is anything to release.
            void* ppParent2 = default;

            try
            {
                // The requested interface ID comes from the type argument T.
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                @this.GetParent(&guid, out ppParent2);
                // If conversion or the cast to T throws, the finally block still runs and releases
                // the raw reference. The null-forgiving operator adds no check.
                ppParent = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppParent2)!;
            }
            finally
            {
                // Marshal.Release throws on a zero pointer, so it is called only when a pointer
                // was actually received.
                if (ppParent2 != default)
                {
                    Marshal.Release((nint)ppParent2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetDevice" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetDevice<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out T ppDevice)
            where T : class
        {
            void* ppDevice2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                // Same flow as GetParent, with the device interface chosen by T.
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
        internal static void GetBuffer<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, uint Buffer, out T ppSurface)
            where T : class
        {
            void* ppSurface2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                // The buffer index is passed through unchanged, and the surface interface is
                // chosen by T.
                @this.GetBuffer(Buffer, &guid, out ppSurface2);
                ppSurface = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppSurface2)!;
            }
            finally
            {
                // The raw surface reference is dropped here whether or not conversion to T
                // succeeded.
                if (ppSurface2 != default)
                {
                    Marshal.Release((nint)ppSurface2);
                }
            }
        }

        /// <summary>
        /// Both output pointers are null, so neither the fullscreen flag nor the target output is
        /// written back, and this overload returns nothing.
        /// </summary>
        internal static void GetFullscreenState(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this)
        {
            @this.GetFullscreenState(null, null);
        }

        internal static void ResizeTarget(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pNewTargetParameters)
        {
            // Pins the caller's mode description so the callee can read it in place during the
            // call.
            fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pNewTargetParameters = &pNewTargetParameters)
            {
                @this.ResizeTarget(_pNewTargetParameters);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain.GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS*)" path="/summary"/>
        internal static void GetFrameStatistics(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats)
        {
            // The statistics struct is filled by the callee through the pinned pointer; managed
            // code never assigns it.
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* _pStats = &pStats)
            {
                @this.GetFrameStatistics(_pStats);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetHwnd(global::Windows.Win32.Foundation.HWND*)" path="/summary"/>
        internal static void GetHwnd(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out global::Windows.Win32.Foundation.HWND pHwnd)
        {
            fixed (global::Windows.Win32.Foundation.HWND* _pHwnd = &pHwnd)
            {
                // The callee writes the window handle into pHwnd through its pinned address.
                @this.GetHwnd(_pHwnd);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetCoreWindow(in global::System.Guid, void**)" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetCoreWindow<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out T ppUnk)
            where T : class
        {
            void* ppUnk2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                @this.GetCoreWindow(&guid, out ppUnk2);
                // The returned core window pointer is converted to T, and its raw reference is
                // released in the finally block.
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
        internal static global::Windows.Win32.Foundation.HRESULT Present1(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, uint SyncInterval, global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT PresentFlags, in global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT_PARAMETERS pPresentParameters)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_PRESENT_PARAMETERS* _pPresentParameters = &pPresentParameters)
            {
                // The HRESULT is returned instead of being dropped, so the caller decides how to
                // handle a failed present. The return also ends the fixed block.
                return @this.Present1(SyncInterval, PresentFlags, _pPresentParameters);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.SetBackgroundColor(global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA*)" path="/summary"/>
        internal static void SetBackgroundColor(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA pColor)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA* _pColor = &pColor)
            {
                @this.SetBackgroundColor(_pColor);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetBackgroundColor(global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA*)" path="/summary"/>
        internal static void GetBackgroundColor(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA pColor)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_RGBA* _pColor = &pColor)
            {
                // The callee fills pColor through the pinned pointer.
                @this.GetBackgroundColor(_pColor);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain1.GetRotation(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION*)" path="/summary"/>
        internal static void GetRotation(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION pRotation)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_ROTATION* _pRotation = &pRotation)
            {
                // pRotation receives the value written by the callee through its pinned address.
                @this.GetRotation(_pRotation);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2.GetFrameLatencyWaitableObject" path="/summary"/>
        internal static SafeFileHandle GetFrameLatencyWaitableObject_SafeHandle(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this)
        {
            // The SafeFileHandle is created with ownsHandle true before the native handle is
            // obtained. An allocation failure here therefore happens before any handle exists and
            // cannot leave it unowned.
            var result = new SafeFileHandle(default, true);
            // Stores the raw handle in the SafeHandle, which closes it on disposal. SafeFileHandle
            // treats 0 and -1 as invalid, so a zero result yields an invalid handle that is never
            // closed.
            Marshal.InitHandle(result, (nint)@this.GetFrameLatencyWaitableObject().Value);
            return result;
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2.SetMatrixTransform(global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F*)" path="/summary"/>
        internal static void SetMatrixTransform(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, in global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F pMatrix)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F* _pMatrix = &pMatrix)
            {
                // The 3x2 matrix is read by the callee from the pinned caller struct.
                @this.SetMatrixTransform(_pMatrix);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2.GetMatrixTransform(global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F*)" path="/summary"/>
        internal static void GetMatrixTransform(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain2 @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F pMatrix)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_MATRIX_3X2_F* _pMatrix = &pMatrix)
            {
                // The callee writes the current matrix into pMatrix through the pinned pointer.
                @this.GetMatrixTransform(_pMatrix);
            }
        }
    }
}
