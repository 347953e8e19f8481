/*
 * Pixel filters used by ImageEngine.Resize: an exact area-averaging downsampler and a blur-based
 * moiré suppressor. Both convert their input to premultiplied Pbgra32 bytes with Pixels, work on
 * plain byte and double arrays, and wrap the result back into a frozen 96 DPI bitmap with Bitmap,
 * so their output has that pixel format whatever the source was.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MassResize;

static class ImageFilters
{
    /// <summary>
    /// Converting to Pbgra32 lets each filter assume 4 bytes per pixel in B, G, R, A order; checked
    /// throws OverflowException instead of allocating a wrongly sized buffer for huge images.
    /// </summary>
    static byte[] Pixels(BitmapSource source)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        var bytes = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        converted.CopyPixels(bytes, source.PixelWidth * 4, 0);
        return bytes;
    }

    /// <summary>
    /// pixels must hold w*h*4 bytes; the stride is w*4 with no row padding, matching what Pixels
    /// produces.
    /// </summary>
    static BitmapSource Bitmap(byte[] pixels, int w, int h)
    {
        BitmapSource image = BitmapSource.Create(
            w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, w * 4);
        image.Freeze();
        return image;
    }

    // Integrates over the actual rectangle each destination pixel represents.
    // Channels are premultiplied first, so transparent pixels do not contribute.
    internal static BitmapSource AreaDownsample(BitmapSource source, int w, int h)
    {
        int iw = source.PixelWidth, ih = source.PixelHeight;
        // Only downscaling is accepted, so each output pixel covers at least one source pixel in
        // each direction.
        if (w > iw || h > ih || w < 1 || h < 1) throw new ArgumentOutOfRangeException(nameof(w));
        byte[] src = Pixels(source), dst = new byte[checked(w * h * 4)];
        // With 5 source columns and w = 2, xScale is 2.5: output column 0 covers [0, 2.5) and
        // takes columns 0, 1 and half of 2 with weights 0.4, 0.4 and 0.2, while column 1 takes the
        // other half of 2 plus columns 3 and 4.
        var xScale = (double)iw / w;
        var yScale = (double)ih / h;
        // reducedRow holds one source row already reduced horizontally to w pixels. rowY records
        // which row that is, so when neighbouring output rows share a boundary source row, it is
        // not reduced twice.
        var reducedRow = new double[w * 4];
        var accumulator = new double[w * 4];
        int rowY = -1;
        for (int y = 0; y < h; y++)
        {
            Array.Clear(accumulator);
            double top = y * yScale, bottom = (y + 1) * yScale;
            // Math.Min stops the loop at the last row if floating-point rounding puts bottom just
            // past ih.
            for (int sourceY = (int)top; sourceY < Math.Min(ih, (int)Math.Ceiling(bottom)); sourceY++)
            {
                if (rowY != sourceY)
                {
                    Array.Clear(reducedRow);
                    for (int x = 0; x < w; x++)
                    {
                        double left = x * xScale, right = (x + 1) * xScale;
                        for (int sourceX = (int)left; sourceX < Math.Min(iw, (int)Math.Ceiling(right)); sourceX++)
                        {
                            // area is the overlap of the source pixel with [left, right); dividing
                            // by xScale makes one output pixel's weights sum to 1.
                            double area = Math.Min(right, sourceX + 1) - Math.Max(left, sourceX);
                            int i = (sourceY * iw + sourceX) * 4;
                            for (int channel = 0; channel < 4; channel++)
                            {
                                reducedRow[x * 4 + channel] += src[i + channel] * area / xScale;
                            }
                        }
                    }
                    rowY = sourceY;
                }

                // Vertical weights are normalised the same way, so each result is an average over
                // the whole rectangle and stays within 0–255 apart from rounding.
                double verticalArea = (Math.Min(bottom, sourceY + 1) - Math.Max(top, sourceY)) / yScale;
                for (int i = 0; i < accumulator.Length; i++)
                {
                    accumulator[i] += reducedRow[i] * verticalArea;
                }
            }
            for (int i = 0; i < accumulator.Length; i++)
            {
                dst[y * w * 4 + i] = (byte)Math.Clamp(Math.Round(accumulator[i]), 0, 255);
            }
        }
        return Bitmap(dst, w, h);
    }

    // Separable Gaussian low-pass, then luma correction so the whole-image
    // brightness does not drift.
    internal static BitmapSource SuppressMoire(BitmapSource source, int strength)
    {
        // A non-positive strength returns the input unchanged, and values above 100 act as 100.
        if (strength <= 0) return source;
        double amount = Math.Clamp(strength / 100.0, 0, 1);
        int width = source.PixelWidth, height = source.PixelHeight;
        // Strength 30 gives amount 0.3, radius 1 and sigma 1.0 (3 taps); strength 80 gives amount
        // 0.8, radius 2 and sigma 1.5 (5 taps).
        int radius = amount < 0.5 ? 1 : 2;
        byte[] original = Pixels(source);
        var horizontal = new byte[original.Length];
        var filtered = new byte[original.Length];
        double sigma = 0.7 + amount;
        double[] kernel = Enumerable.Range(-radius, radius * 2 + 1)
            .Select(i => Math.Exp(-(i * i) / (2 * sigma * sigma))).ToArray();
        double sum = kernel.Sum();
        // A kernel that sums to 1 keeps flat areas at their original value.
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;

        // The blur is separable: rows go into horizontal, then columns of horizontal go into
        // filtered, rounding to bytes after each pass.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                for (int k = 0; k < 4; k++)
                {
                    double value = 0;
                    for (int offset = -radius; offset <= radius; offset++)
                    {
                        // Pixels outside the image are replaced by the nearest edge pixel, so
                        // borders are not darkened by missing neighbours.
                        int neighbour = Math.Clamp(x + offset, 0, width - 1);
                        value += original[(y * width + neighbour) * 4 + k] * kernel[offset + radius];
                    }
                    horizontal[(y * width + x) * 4 + k] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
            }
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                for (int k = 0; k < 4; k++)
                {
                    double value = 0;
                    for (int offset = -radius; offset <= radius; offset++)
                    {
                        int neighbour = Math.Clamp(y + offset, 0, height - 1);
                        value += horizontal[(neighbour * width + x) * 4 + k] * kernel[offset + radius];
                    }
                    filtered[(y * width + x) * 4 + k] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
            }
        }
        // Results overwrite original in place, and each pixel reads only its own entries; pixels
        // skipped by the alpha test keep their unblurred bytes, since the returned bitmap is built
        // from original.
        for (int i = 0; i < original.Length; i += 4)
        {
            // Premultiplied data: interpolating color and alpha independently
            // darkens coverage edges. Only opaque pixels are luminance-corrected;
            // transparent pixels remain exactly transparent.
            if (original[i + 3] != 255 || filtered[i + 3] != 255) continue;
            // The luma weights are listed blue, green, red to match the Pbgra32 byte order, and
            // they sum to 1.
            double before = 0.0722 * original[i] + 0.7152 * original[i + 1] + 0.2126 * original[i + 2];
            double after = 0.0722 * filtered[i] + 0.7152 * filtered[i + 1] + 0.2126 * filtered[i + 2];
            // The blend alone shifts luma by amount × (after − before); adding difference cancels
            // all but a fraction saturation of it, so the result has luma ≈ before − saturation ×
            // (before − after). At amount 0.5, saturation is 0.175 for no change and 0.0875 for a
            // change of 32.
            double saturation = 0.35 * amount / (1 + Math.Abs(before - after) / 32);
            double difference = (before - after) * (amount - saturation);
            for (int k = 0; k < 3; k++)
            {
                original[i + k] = (byte)Math.Clamp(
                    Math.Round(original[i + k] * (1 - amount) + filtered[i + k] * amount + difference),
                    0, 255);
            }
        }
        return Bitmap(original, width, height);
    }
}
