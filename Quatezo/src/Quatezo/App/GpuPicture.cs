namespace Quatezo.App;

/// <summary>
/// A plain stand-in for the GPU renderer of the call's remote video (a swap chain on the call window's SwapChainPanel):
/// it keeps the pixel size the panel asks for and draws nothing; the remote picture is drawn on the WriteableBitmap path
/// (WatchVideo onto remoteImage).
/// </summary>
internal sealed class GpuPicture
{
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The panel's layout size times its composition scale, in whole pixels.</summary>
    public void Want(double width, double height, float scaleX, float scaleY) =>
        (Width, Height) = ((int)Math.Round(width * scaleX), (int)Math.Round(height * scaleY));
}
