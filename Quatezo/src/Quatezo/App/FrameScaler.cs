using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace Quatezo.App;

// Resizes NV12 frames of the input type's size to a fixed size, on the CPU.
internal sealed unsafe class FrameScaler : IDisposable
{
    private readonly int inWidth, inHeight, width, height;

    public FrameScaler(IMFMediaType input, int width, int height)
    {
        (uint w, uint h) = Mf.GetPair(input, PInvoke.MF_MT_FRAME_SIZE);
        (inWidth, inHeight) = ((int)w, (int)h);
        (this.width, this.height) = (width, height);
    }

    // A new sample the caller releases; null when the frame is smaller than its type says.
    public IMFSample? Scale(IMFSample input)
    {
        input.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            buffer.GetCurrentLength(out uint length);
            if (length < inWidth * inHeight * 3 / 2)
                return null;
            byte* source = Nv12.Lock(buffer, inWidth, out int stride);
            try
            {
                byte* target = Nv12.NewBuffer(width, height, out IMFMediaBuffer output);
                Nv12.Resize(source, stride, inWidth, inHeight, target, width, height);
                return Nv12.Seal(output, width, height);
            }
            finally
            {
                Nv12.Unlock(buffer);
            }
        }
        finally
        {
            Mf.Release(buffer);
        }
    }

    public void Dispose()
    {
    }
}
