/*
 * Decodes image files with WPF imaging, applies their EXIF orientation, and turns them into
 * cropped, resized and re-encoded output. Load is the shared entry point: ReadPhoto builds a list
 * entry with a thumbnail, while Preview and Export both run the same chain Load → ApplyCrop →
 * Resize → Encode, so a preview shows the exact bytes an export would write. FormatFor picks the
 * output format, and that choice decides both the encoder and whether Resize paints a white
 * background. Export handles photos one at a time and stops before the next photo or at an
 * internal checkpoint once cancellation is requested.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MassResize;

public static class ImageEngine
{
    /// <summary>
    /// Only the lowercased extension is compared, so "PHOTO.JPG" matches, and a path with no
    /// extension yields an empty string and returns false.
    /// </summary>
    public static bool Supported(string path)
    {
        string[] formats = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];
        return formats.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    public static BitmapSource Load(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes all pixels before the using block disposes the stream; only the first
        // frame is kept, so later frames of a multi-frame GIF or TIFF are ignored.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                                           BitmapCacheOption.OnLoad);
        BitmapSource image = decoder.Frames[0];
        ushort orientation = 1;
        if (image.Metadata is BitmapMetadata metadata)
        {
            // The orientation tag is looked up under the JPEG-style /app1 root and then the
            // TIFF-style root; the first query that returns a value wins, and 1 stays when neither
            // does.
            foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            {
                try
                {
                    if (metadata.GetQuery(query) is { } raw)
                    {
                        orientation = Convert.ToUInt16(raw);
                        break;
                    }
                }
                catch (NotSupportedException)
                {
                    // Format does not expose this EXIF path. The bitmap's natural
                    // orientation is valid, so missing metadata is not an error.
                }
            }
        }

        // Values 2 to 8 each map to a flip, a quarter turn or both; 1 and any other value fall
        // through to identity, which leaves the pixels untouched.
        Matrix transform = orientation switch
        {
            2 => new Matrix(-1, 0, 0, 1, 0, 0),
            3 => new Matrix(-1, 0, 0, -1, 0, 0),
            4 => new Matrix(1, 0, 0, -1, 0, 0),
            5 => new Matrix(0, 1, 1, 0, 0, 0),
            6 => new Matrix(0, 1, -1, 0, 0, 0),
            7 => new Matrix(0, -1, -1, 0, 0, 0),
            8 => new Matrix(0, -1, 1, 0, 0, 0),
            _ => Matrix.Identity
        };
        if (!transform.IsIdentity)
        {
            image = new TransformedBitmap(image, new MatrixTransform(transform));
        }
        // Freezing makes the bitmap read-only so it can be passed to other threads.
        image.Freeze();
        return image;
    }

    public static Photo ReadPhoto(string path)
    {
        BitmapSource image = Load(path);
        const double Limit = 120;
        // Fits the longer side into 120 px without enlarging: a 4000×3000 image gets scale 0.03
        // and a 120×90 thumbnail, while a 100×80 image keeps scale 1.
        double scale = Math.Min(1, Limit / Math.Max(image.PixelWidth, image.PixelHeight));
        // Copying into a WriteableBitmap gives the thumbnail its own pixels rather than a
        // transform over the full-size image.
        var thumbnail = new WriteableBitmap(new TransformedBitmap(image, new ScaleTransform(scale, scale)));
        thumbnail.Freeze();
        // Width and Height record the oriented size of the full image, not of the thumbnail.
        return new Photo
        {
            Path = Path.GetFullPath(path),
            Width = image.PixelWidth,
            Height = image.PixelHeight,
            Thumbnail = thumbnail
        };
    }

    public static (int width, int height) Dimensions(int width, int height, ResizeSettings settings)
    {
        // Empty sources and target sizes outside 1–30000 are rejected before the division below,
        // so the scale never divides by zero.
        if (width < 1 || height < 1 || settings.Size is < 1 or > 30000)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "Размер должен быть от 1 до 30000 пикселей.");
        }

        // Size targets one side and the other follows the aspect ratio: 4000×3000 with Size 800 by
        // width gives scale 0.2 and 800×600; with NoUpscale, Size 8000 on that image is clamped to
        // scale 1.
        double scale = (double)settings.Size / (settings.ByWidth ? width : height);
        if (settings.NoUpscale)
        {
            scale = Math.Min(1, scale);
        }

        // Math.Max keeps a thin side from rounding to zero, e.g. 10000×3 at width 1000 gives
        // height 0.3, which becomes 1.
        int resultWidth = Math.Max(1, (int)Math.Round(width * scale));
        int resultHeight = Math.Max(1, (int)Math.Round(height * scale));
        // The side not set by Size is only known after scaling, so both caps are checked here; the
        // product is taken in long so two sides near 30000 cannot overflow int.
        if (resultWidth > 30000 || resultHeight > 30000
            || (long)resultWidth * resultHeight > 100_000_000)
        {
            throw new InvalidOperationException(
                "Результат слишком большой. Уменьшите размер: максимум 30 000 px на сторону и 100 Мп.");
        }
        return (resultWidth, resultHeight);
    }

    /// <summary>
    /// With "original", the source extension picks the format and .jpg, .jpeg or any other
    /// extension falls back to jpeg; any other setting is passed through and only checked later by
    /// Encoder.
    /// </summary>
    public static string FormatFor(string path, ResizeSettings settings) => settings.Format == "original"
        ? Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "png",
            ".bmp" => "bmp",
            ".gif" => "gif",
            ".tif" or ".tiff" => "tiff",
            _ => "jpeg"
        }
        : settings.Format;

    public static string Extension(string format) => format switch
    {
        "jpeg" => ".jpg",
        "tiff" => ".tiff",
        _ => "." + format
    };

    public static BitmapSource Resize(BitmapSource source, ResizeSettings settings,
                                       bool whiteBackground)
    {
        (int width, int height) = Dimensions(source.PixelWidth, source.PixelHeight, settings);

        // Area downsampling runs only when both sides shrink, and it already yields the exact
        // target size, so the drawing step below copies it 1:1.
        if (settings.AntiAlias && width < source.PixelWidth && height < source.PixelHeight)
        {
            // Multi-step halving is common, but each step has its own gain and
            // ringing. Area sampling is an exact scaling filter at every ratio.
            source = ImageFilters.AreaDownsample(source, width, height);
        }

        // AntiAlias has already been applied to source, so the recursive call turns it off along
        // with MoireStrength; this ends the recursion after one level, and the blur runs on the
        // rendered result.
        if (settings.MoireStrength > 0)
        {
            BitmapSource resized = Resize(
                source, settings with { AntiAlias = false, MoireStrength = 0 }, whiteBackground);
            return ImageFilters.SuppressMoire(resized, settings.MoireStrength);
        }

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
        {
            if (whiteBackground) // transparent PNG becomes white before JPEG
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(source, new Rect(0, 0, width, height));
        }
        // Output is always 96 DPI Pbgra32, so a rectangle of width×height device-independent units
        // maps to exactly that many pixels.
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        rendered.Freeze();
        return rendered;
    }

    /// <summary>
    /// Quality is used only by the JPEG encoder; an unknown format name throws
    /// NotSupportedException.
    /// </summary>
    public static BitmapEncoder Encoder(string format, int quality) => format switch
    {
        "jpeg" => new JpegBitmapEncoder { QualityLevel = quality },
        "png" => new PngBitmapEncoder(),
        "bmp" => new BmpBitmapEncoder(),
        "gif" => new GifBitmapEncoder(),
        "tiff" => new TiffBitmapEncoder(),
        _ => throw new NotSupportedException(format)
    };

    public static byte[] Encode(BitmapSource image, string format, int quality)
    {
        BitmapEncoder encoder = Encoder(format, quality);
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static BitmapSource ApplyCrop(BitmapSource original, Int32Rect? crop)
    {
        if (crop is null)
        {
            return original;
        }

        Int32Rect rect = crop.Value;
        // Bounds are checked in long so X + Width cannot overflow int; a crop must be at least 1×1
        // and lie wholly inside the oriented original, because Load applies orientation first.
        if (rect.X < 0 || rect.Y < 0 || rect.Width < 1 || rect.Height < 1
            || (long)rect.X + rect.Width > original.PixelWidth
            || (long)rect.Y + rect.Height > original.PixelHeight)
        {
            throw new ArgumentException("Область обрезки выходит за границы оригинала.");
        }
        var cropped = new CroppedBitmap(original, rect);
        cropped.Freeze();
        return cropped;
    }

    // What-you-see-is-what-you-ship: encode first, then decode the exact
    // bytes. The displayed size/bytes include metadata and encoder choices.
    public static (BitmapSource Image, long EncodedBytes, int Width, int Height) Preview(
        string path, ResizeSettings settings, Int32Rect? crop = null)
    {
        string format = FormatFor(path, settings);
        // JPEG has no alpha channel, so only that format gets the white background.
        BitmapSource resized = Resize(ApplyCrop(Load(path), crop), settings, format == "jpeg");
        byte[] encoded = Encode(resized, format, settings.Quality);
        using var stream = new MemoryStream(encoded);
        BitmapFrame image = BitmapDecoder.Create(stream, BitmapCreateOptions.None,
                                                 BitmapCacheOption.OnLoad).Frames[0];
        image.Freeze();
        // Width and Height come from the resized bitmap, while the image is the decoded copy of
        // the encoded bytes, so compression artifacts show in the preview.
        return (image, encoded.Length, resized.PixelWidth, resized.PixelHeight);
    }

    public static ExportResult Export(
        IReadOnlyList<Photo> photos,
        ResizeSettings settings,
        CancellationToken token,
        Action<int, string> progress)
    {
        // done counts files written, failed counts photos whose processing threw, and errors keeps
        // one message per failure, path first.
        int done = 0, failed = 0;
        var errors = new List<string>();
        for (int index = 0; index < photos.Count; index++)
        {
            // Cancellation is checked before each photo; the result keeps the counts so far and
            // passes true as its third argument.
            if (token.IsCancellationRequested)
            {
                return new ExportResult(done, failed, true, errors);
            }

            Photo photo = photos[index];
            string? temporary = null;
            try
            {
                string format = FormatFor(photo.Path, settings);
                byte[] encoded = Encode(
                    Resize(ApplyCrop(Load(photo.Path), photo.Crop), settings, format == "jpeg"),
                    format, settings.Quality);
                // This checkpoint and the one after writing let cancellation stop a photo midway;
                // the finally block then removes any temporary file left behind.
                token.ThrowIfCancellationRequested();
                string folder = settings.BesideOriginal ? photo.Folder : settings.OutputFolder;
                Directory.CreateDirectory(folder);
                // The bytes go to a uniquely named temporary file first, so a final file name only
                // appears once its content is complete.
                temporary = Path.Combine(folder, $".massresize-{Guid.NewGuid()}.tmp");
                File.WriteAllBytes(temporary, encoded);
                token.ThrowIfCancellationRequested();

                string stem = Path.GetFileNameWithoutExtension(photo.Path) + "_resized";
                string output;
                // Tries name_resized, then name_resized_1, _2 and so on; only an IOException
                // raised while the target name exists moves on to the next suffix, and any other
                // error reaches the outer catch and counts as a failure.
                for (int candidate = 0; ; candidate++)
                {
                    output = Path.Combine(folder, stem
                        + (candidate == 0 ? "" : $"_{candidate}") + Extension(format));
                    try
                    {
                        File.Move(temporary, output, overwrite: false);
                        break;
                    }
                    catch (IOException) when (File.Exists(output)) { }
                }
                // Clearing temporary tells the finally block the file was moved and must not be
                // deleted.
                temporary = null;
                done++;
            }
            catch (OperationCanceledException)
            {
                return new ExportResult(done, failed, true, errors);
            }
            catch (Exception exception)
            {
                failed++;
                errors.Add($"{photo.Path}\n{exception.Message}");
            }
            finally
            {
                if (temporary is not null)
                {
                    // A failed cleanup is ignored so it cannot replace the original exception or
                    // stop the batch.
                    try { File.Delete(temporary); } catch (IOException) { }
                }
            }
            // Progress reports a 1-based count after each success or failure; a cancelled photo
            // returns before reaching it.
            progress(index + 1, photo.Name);
        }
        return new ExportResult(done, failed, false, errors);
    }
}
