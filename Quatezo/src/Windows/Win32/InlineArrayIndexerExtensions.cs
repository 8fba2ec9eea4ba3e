/*
 * Provides SliceAtNull, which trims a character span at its first null character so fixed-size
 * text buffers can be read as strings.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using global::System.Runtime.Versioning;
using Windows.Graphics.Capture;
using Windows.Win32.System.Com;
namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class InlineArrayIndexerExtensions
    {
        /// <summary>
        /// Slices the span up to a <c>null</c> char if there is one.
        /// </summary>
        [Pure]
        internal static ReadOnlySpan<char> SliceAtNull(this ReadOnlySpan<char> value)
        {
            int nullIndex = value.IndexOf('\0');
            // Cuts at the first '\0' only. "ab\0cd" gives "ab", a leading '\0' gives an empty
            // span, and a span with no '\0' is returned whole.
            return nullIndex >= 0 ? value[..nullIndex] : value;
        }
    }
}
