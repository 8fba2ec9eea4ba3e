namespace Quatezo.Core.Calls;

/// <summary>Fits a video size inside a pixel budget without letting the aspect ratio drift — see <see cref="Fit"/>.</summary>
public static class VideoFit
{
    /// <summary>Returns width and height, each a multiple of <paramref name="align"/>, whose product fits within <paramref name="budget"/> and whose aspect
    /// ratio is as close to the original as the candidates allow. A size already within the budget comes back unchanged.</summary>
    public static (int, int) Fit(int width, int height, long budget, int align = 2)
    {
        long area = (long)width * height;
        if (width <= 0 || height <= 0 || budget >= area)
        {
            return (width, height);
        }

        double ratio = (double)width / height;
        // The width is scaled by the square root of the area ratio, then rounded down to the
        // alignment. E.g. 1920x1080 into 921600 pixels: the factor is sqrt(921600/2073600) =
        // 0.667, so the width is 1280.
        int widthFit = (int)(width * Math.Sqrt((double)budget / area)) / align * align;
        (int w, int h) candidate = (align, align);
        double best = double.MaxValue;
        // Tries the scaled width and up to three aligned steps below it, pairing each with its
        // rounded-down height and one step above, and keeps the pair nearest the original ratio
        // that fits the budget.
        for (int w = widthFit; w >= widthFit - 3 * align; w -= align)
        {
            if (w < align)
            {
                break;
            }
            int natural = (int)(w / ratio) / align * align;
            foreach (int h in new[] { natural, natural + align })
            {
                if (h < align || (long)w * h > budget)
                {
                    continue;
                }
                double error = Math.Abs((double)w / h - ratio);
                // The small tolerance keeps the first, widest candidate when two errors tie.
                if (error + 1e-9 < best)
                {
                    best = error;
                    candidate = (w, h);
                }
            }
        }
        // When no candidate fits, the smallest aligned size, align by align, comes back.
        return candidate;
    }
}
