/*
 * Extension methods for the base IDXGISwapChain COM interface that pin in, out and span arguments
 * and forward them to the pointer-based method of the same name. The generic getters request the
 * interface ID of T, convert the returned raw COM pointer to a managed object, and release that
 * raw reference in a finally block, even when conversion throws. Each wrapper is independent, with
 * no shared state or required call order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Graphics.Dxgi;
namespace Windows.Win32
{
    /// <content>Provides definitions for the <see cref="IDXGISwapChain"/> interface.</content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static unsafe class Graphics_Dxgi_IDXGISwapChain_Extensions
    {
        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateData" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData)
        {
            // An empty span pins to a null reference, giving a null pointer with length 0.
            // Otherwise the pointer addresses the first byte, and the length is cast to uint
            // without change.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* _Name = &Name)
                {
                    @this.SetPrivateData(_Name, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.SetPrivateDataInterface" path="/summary"/>
        internal static void SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] object? pUnknown)
        {
            // The Guid is pinned because it is passed by reference and may sit inside a movable
            // heap object.
            fixed (global::System.Guid* _Name = &Name)
            {
                @this.SetPrivateDataInterface(_Name, pUnknown);
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetPrivateData" path="/summary"/>
        internal static void GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
        {
            // pDataSize is the only size the callee sees, so the caller must keep it within
            // pData.Length. Any value written back through the ref reaches the caller.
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
        internal static void GetParent<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, out T ppParent)
            where T : class
        {
            // Stays null unless the call produces a pointer, so the finally block knows whether a
            // release is owed.
            void* ppParent2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                @this.GetParent(&guid, out ppParent2);
                // A failing cast to T still reaches the finally block, so the raw reference is not
                // kept.
                ppParent = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppParent2)!;
            }
            finally
            {
                // Skipped for null because Marshal.Release throws on a zero pointer.
                if (ppParent2 != default)
                {
                    Marshal.Release((nint)ppParent2);
                }
            }
        }

        /// <inheritdoc cref="IDXGIDeviceSubObject.GetDevice" path="/summary"/>
        [OverloadResolutionPriority(1)]
        internal static void GetDevice<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, out T ppDevice)
            where T : class
        {
            void* ppDevice2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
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
        internal static void GetBuffer<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, uint Buffer, out T ppSurface)
            where T : class
        {
            void* ppSurface2 = default;

            try
            {
                global::System.Guid guid = ComOrWinRTObjectMarshaller.GetIID<T>();
                // The buffer index goes through unchanged, and the requested interface is chosen
                // by T.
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
        /// Calls the native method with null for both the fullscreen flag and the target, so no
        /// state is read back to the caller.
        /// </summary>
        internal static void GetFullscreenState(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this)
        {
            @this.GetFullscreenState(null, null);
        }

        internal static void ResizeTarget(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pNewTargetParameters)
        {
            // Pins the caller's mode description for the length of the call.
            fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pNewTargetParameters = &pNewTargetParameters)
            {
                @this.ResizeTarget(_pNewTargetParameters);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain.GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS*)" path="/summary"/>
        internal static void GetFrameStatistics(this global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats)
        {
            fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* _pStats = &pStats)
            {
                // The callee fills pStats through the pinned pointer.
                @this.GetFrameStatistics(_pStats);
            }
        }
    }
}
