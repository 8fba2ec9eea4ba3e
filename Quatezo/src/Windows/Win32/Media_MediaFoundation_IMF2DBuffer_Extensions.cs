/*
 * Extension methods for the IMF2DBuffer COM interface that pin out variables and forward their
 * addresses to the pointer-based methods of the same name. Lock2D and GetScanline0AndPitch return
 * a pointer to the first scanline and a signed pitch.
 */
using global::Windows.Win32.Foundation;
using global::Windows.Win32.Media.MediaFoundation;

namespace Windows.Win32
{
    /// <content>Provides definitions for the <see cref="IMF2DBuffer"></see> interface.</content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static unsafe class Media_MediaFoundation_IMF2DBuffer_Extensions
    {
        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer.Lock2D(byte**, int*)" path="/summary"/>
        internal static void Lock2D(this global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer @this, out byte* ppbScanline0, out int plPitch)
        {
            // Only the caller's pointer variable is pinned, not the buffer memory it comes to
            // address. Leaving the block therefore does not affect the returned pointer.
            fixed (byte** _ppbScanline0 = &ppbScanline0)
            {
                @this.Lock2D(_ppbScanline0, out plPitch);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer.GetScanline0AndPitch(byte**, int*)" path="/summary"/>
        internal static void GetScanline0AndPitch(this global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer @this, out byte* pbScanline0, out int plPitch)
        {
            fixed (byte** _pbScanline0 = &pbScanline0)
            {
                @this.GetScanline0AndPitch(_pbScanline0, out plPitch);
            }
        }

        /// <inheritdoc cref="global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer.IsContiguousFormat(BOOL*)" path="/summary"/>
        internal static void IsContiguousFormat(this global::Windows.Win32.Media.MediaFoundation.IMF2DBuffer @this, out BOOL pfIsContiguous)
        {
            fixed (BOOL* _pfIsContiguous = &pfIsContiguous)
            {
                // The callee writes the contiguity flag into pfIsContiguous through the pinned
                // address.
                @this.IsContiguousFormat(_pfIsContiguous);
            }
        }
    }
}
