using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Quatezo.Core;

/// <summary>
/// QR rendering for a link, as a module matrix the user interface draws. Error correction level Q and a
/// one-module quiet zone.
/// </summary>
public static class LinkQr
{
    /// <summary>The matrix for <paramref name="text"/>, or null when it is empty or cannot be encoded.
    /// Bit [row][column]; the quiet zone is included.</summary>
    public static bool[,]? Modules(string text)
    {
        if (text.Length == 0) return null;
        var writer = new QRCodeWriter();
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.Q,
            [EncodeHintType.MARGIN] = 1,
        };
        try
        {
            // Width and height 0 let ZXing size the matrix to one pixel per module, so the result
            // is the bare module grid with its margin.
            var matrix = writer.encode(text, BarcodeFormat.QR_CODE, 0, 0, hints);
            // BitMatrix is x (column) first; [row][column] is what the callers read, so transpose once here.
            var bits = new bool[matrix.Height, matrix.Width];
            for (var y = 0; y < matrix.Height; y++)
                for (var x = 0; x < matrix.Width; x++)
                    bits[y, x] = matrix[x, y];
            return bits;
        }
        catch (WriterException) { return null; }
    }
}
