/*
 * Runs an end-to-end check of the resizing program on images it renders itself, inside a fresh
 * subfolder of the given folder, and throws on the first failed condition with that condition's
 * message. The steps depend on each other: later exports reuse the photos read earlier, collision
 * checks rely on files left by the previous export, and the crop set on a photo is cleared before
 * later steps. After the engine, filter and crop checks, it opens the crop editor, main window and
 * viewer, drives them directly and saves screenshots beside the fixtures. Because WPF windows are
 * shown, it has to run on a thread that can host them. It writes a results.txt with the pass count
 * only if every check passed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MassResize;

internal static class SelfTest
{
    /// <summary>
    /// Nothing here deletes the fixtures, so each run's folder is kept for inspection and its path
    /// is written into the results file.
    /// </summary>
    public static async Task Run(string folder)
    {
        // Counts passed checks only; the try/catch checks below increment it themselves because
        // they cannot go through Require.
        int assertions = 0;
        void Require(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
            assertions++;
        }

        Directory.CreateDirectory(folder);
        // The "N" format is 32 hex digits with no hyphens, so every run gets an empty folder and
        // files from earlier runs cannot trigger collision suffixes.
        var run = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        // Two folders hold a file with the same Cyrillic name, which exercises non-ASCII paths,
        // saving beside each original, and name clashes in a shared folder.
        var a = Path.Combine(run, "Папка А");
        var b = Path.Combine(run, "Папка Б");
        Directory.CreateDirectory(a);
        Directory.CreateDirectory(b);

        var landscape = Fixture(1200, 800);
        var portrait = Fixture(600, 900);
        var first = Path.Combine(a, "Пейзаж.png");
        var second = Path.Combine(b, "Пейзаж.png");
        File.WriteAllBytes(first, ImageEngine.Encode(landscape, "png", 90));
        File.WriteAllBytes(second, ImageEngine.Encode(portrait, "png", 90));

        var settings = new ResizeSettings(true, 600, true, "png", 90, true, "", true, 0);
        // Worked cases: 1200x800 at width 600 gives height 800*600/1200 = 400; 600x900 at height
        // 450 gives width 300; 100x80 stays put while upscaling is off; 3000x1 at width 1 would
        // round its height to 0 and must clamp to 1.
        Require(ImageEngine.Dimensions(1200, 800, settings) == (600, 400), "Width aspect ratio");
        Require(ImageEngine.Dimensions(600, 900, settings with { ByWidth = false, Size = 450 }) == (300, 450), "Height aspect ratio");
        Require(ImageEngine.Dimensions(100, 80, settings) == (100, 80), "No upscale");
        Require(ImageEngine.Dimensions(100, 80, settings with { NoUpscale = false }) == (600, 480), "Upscale permitted");
        Require(ImageEngine.Dimensions(3000, 1, settings with { Size = 1 }) == (1, 1), "Minimum one pixel");
        // Reaching the inner throw means size 0 was accepted; any exception type other than
        // ArgumentOutOfRangeException escapes and fails the run.
        try { ImageEngine.Dimensions(10, 10, settings with { Size = 0 }); throw new Exception("Invalid size accepted"); }
        catch (ArgumentOutOfRangeException) { assertions++; }

        var photos = new[] { ImageEngine.ReadPhoto(first), ImageEngine.ReadPhoto(second) };
        // The hash is taken before any export so the later comparisons prove that exporting and
        // cropping never rewrite the source file.
        var hash = SHA256.HashData(File.ReadAllBytes(first));
        var result = await StaTask.Run(() => ImageEngine.Export(photos, settings, CancellationToken.None, (_, _) => { }));
        Require(result.Saved == 2 && result.Failed == 0, "Batch export");

        // Both sources share a name but live in different folders, so each output gets the plain
        // _resized name with no suffix.
        var outputA = Path.Combine(a, "Пейзаж_resized.png");
        var outputB = Path.Combine(b, "Пейзаж_resized.png");
        Require(File.Exists(outputA) && File.Exists(outputB), "Save beside each original");
        var exported = ImageEngine.Load(outputA);
        Require(exported.PixelWidth == 600 && exported.PixelHeight == 400, "Export dimensions");
        Require(SHA256.HashData(File.ReadAllBytes(first)).SequenceEqual(hash), "Original unchanged");

        // Repeating the same export while the _resized files exist must make the next output take
        // the _1 suffix instead of overwriting.
        await StaTask.Run(() => ImageEngine.Export(photos, settings, CancellationToken.None, (_, _) => { }));
        Require(File.Exists(Path.Combine(a, "Пейзаж_resized_1.png")), "Collision suffix");

        var common = Path.Combine(run, "Общая");
        // Both photos are named Пейзаж.png, so two .jpg files appear only if the second gets a
        // distinct name; the format "jpeg" must produce the .jpg extension.
        result = await StaTask.Run(() => ImageEngine.Export(photos, settings with { BesideOriginal = false, OutputFolder = common, Format = "jpeg" }, CancellationToken.None, (_, _) => { }));
        Require(result.Saved == 2 && Directory.GetFiles(common, "*.jpg").Length == 2, "Shared folder name collisions");
        // The unsuffixed name must hold the 600x400 landscape, which shows that the first photo in
        // the list claims the plain name.
        var jpeg = ImageEngine.Load(Path.Combine(common, "Пейзаж_resized.jpg"));
        Require(jpeg.PixelWidth == 600 && jpeg.PixelHeight == 400, "JPEG output");

        var bad = Path.Combine(a, "Повреждено.png");
        File.WriteAllText(bad, "not an image");
        // The fake photo claims 10x10 but holds text, so decoding fails; the export must record
        // exactly one error and still save the photo after it.
        result = await StaTask.Run(() => ImageEngine.Export(new[] { new Photo { Path = bad, Width = 10, Height = 10 }, photos[0] }, settings, CancellationToken.None, (_, _) => { }));
        Require(result.Failed == 1 && result.Saved == 1 && result.Errors.Count == 1, "Per-file errors and continuation");

        // The token is cancelled before the call, so nothing may be saved. The .tmp scan covers
        // every fixture folder, so leftovers from any earlier export would also fail it.
        result = await StaTask.Run(() => ImageEngine.Export(photos, settings, new CancellationToken(true), (_, _) => { }));
        Require(result.Cancelled && result.Saved == 0, "Cancellation");
        Require(!Directory.EnumerateFiles(run, "*.tmp", SearchOption.AllDirectories).Any(), "Temporary files cleaned");

        var metadata = new BitmapMetadata("jpg");
        // Tag 274 is the EXIF Orientation tag; value 6 means a 90-degree rotation, so loading must
        // swap 1200x800 to 800x1200.
        metadata.SetQuery("/app1/ifd/{ushort=274}", (ushort)6);
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(landscape, null, metadata, null));
        var rotatedSource = Path.Combine(a, "Ориентация.jpg");
        using (var stream = File.Create(rotatedSource)) encoder.Save(stream);
        var rotated = ImageEngine.Load(rotatedSource);
        Require(rotated.PixelWidth == 800 && rotated.PixelHeight == 1200, "EXIF orientation");

        var preview = await StaTask.Run(() => ImageEngine.Preview(first, settings));
        // Equal byte counts with the file saved by the first export show that the preview is
        // encoded the same way as the export.
        Require(preview.Width == 600 && preview.Height == 400 && preview.EncodedBytes == new FileInfo(outputA).Length, "Preview matches saved image");

        var thumbnail = photos[0].Thumbnail;
        Require(thumbnail.IsFrozen && thumbnail.PixelWidth <= 120 && thumbnail.PixelHeight <= 120, "Independent small thumbnails");

        // A one-pixel black/white checkerboard, opaque, so the premultiplied Pbgra32 values equal
        // the plain colour values.
        var checker = new byte[192 * 192 * 4];
        for (int y = 0; y < 192; y++)
            for (int x = 0; x < 192; x++)
            {
                int i = (y * 192 + x) * 4;
                checker[i] = checker[i + 1] = checker[i + 2] = (byte)(((x + y) % 2) == 0 ? 0 : 255);
                checker[i + 3] = 255;
            }
        var fine = BitmapSource.Create(192, 192, 96d, 96d, PixelFormats.Pbgra32, null, checker, 192 * 4);
        fine.Freeze();
        // 192/48 = 4, so each output pixel covers 16 source pixels, 8 black and 8 white: 255*8/16
        // = 127.5, which must come out as 128. Only byte 0 (blue) of each pixel is checked.
        var averaged = ImageFilters.AreaDownsample(fine, 48, 48);
        var averagePixels = new byte[48 * 48 * 4];
        averaged.CopyPixels(averagePixels, 48 * 4, 0);
        Require(Enumerable.Range(0, 48 * 48).All(i => averagePixels[i * 4] == 128),
            "Area integration eliminates checkerboard aliasing");

        var suppressed = ImageFilters.SuppressMoire(fine, 60);
        var suppressedPixels = new byte[checker.Length];
        suppressed.CopyPixels(suppressedPixels, 192 * 4, 0);
        // At (100,100) x+y is even, so the pixel starts black and must rise above 0; at (101,100)
        // it starts white and must fall below 255.
        Require(suppressedPixels[(100 * 192 + 100) * 4] > 0 && suppressedPixels[(100 * 192 + 101) * 4] < 255,
            "Moire filter attenuates fine alternating detail");
        Require(suppressed.PixelWidth == fine.PixelWidth && suppressed.PixelHeight == fine.PixelHeight,
            "Filter preserves geometry");
        // Every pixel is B=60, G=100, R=180, A=255; the stride is 16*4 = 64 bytes, and even full
        // strength must return these bytes exactly.
        var solid = Enumerable.Range(0, 16 * 16).SelectMany(_ => new byte[] { 60, 100, 180, 255 }).ToArray();
        var solidSource = BitmapSource.Create(16, 16, 96d, 96d, PixelFormats.Pbgra32, null, solid, 64);
        solidSource.Freeze();
        var solidFiltered = ImageFilters.SuppressMoire(solidSource, 100);
        var solidResult = new byte[solid.Length];
        solidFiltered.CopyPixels(solidResult, 64, 0);
        Require(solidResult.SequenceEqual(solid), "Filter leaves flat colour unchanged");
        // Strength 0 must return the very same instance, not a copy.
        Require(ReferenceEquals(fine, ImageFilters.SuppressMoire(fine, 0)), "Filter off is unchanged");

        var filterSettings = settings with { MoireStrength = 35 };
        var filteredPreview = await StaTask.Run(() => ImageEngine.Preview(first, filterSettings));
        var filterRun = await StaTask.Run(() => ImageEngine.Export([photos[0]], filterSettings with
        {
            BesideOriginal = false,
            OutputFolder = Path.Combine(run, "Фильтр")
        }, CancellationToken.None, (_, _) => { }));
        // The separate Фильтр folder is empty, so the export keeps the plain name and its length
        // can be compared with the filtered preview.
        var savedFiltered = new FileInfo(Path.Combine(run, "Фильтр", "Пейзаж_resized.png")).Length;
        Require(filterRun.Saved == 1 && filteredPreview.EncodedBytes == savedFiltered,
            "Filtered preview matches export");

        // The odd offset (123,81) means any half-pixel shift or resampling would change the bytes.
        var crop = new Int32Rect(123, 81, 600, 300);
        var cropped = ImageEngine.ApplyCrop(ImageEngine.Load(first), crop);
        Require(cropped.PixelWidth == 600 && cropped.PixelHeight == 300, "Crop uses original pixels");
        var expected = new byte[600 * 300 * 4];
        var actualPixels = new byte[expected.Length];
        // Both sides are converted to Bgra32 so only pixel values are compared, not pixel formats.
        new FormatConvertedBitmap(ImageEngine.Load(first), PixelFormats.Bgra32, null, 0).CopyPixels(crop, expected, 600 * 4, 0);
        new FormatConvertedBitmap(cropped, PixelFormats.Bgra32, null, 0).CopyPixels(actualPixels, 600 * 4, 0);
        Require(actualPixels.SequenceEqual(expected), "Exact original crop with no resampling");

        var croppedSettings = settings with { Size = 300 };
        var croppedPreview = await StaTask.Run(() => ImageEngine.Preview(first, croppedSettings, crop));
        // Cropping first leaves 600x300, and width 300 gives 300x150; resizing the full 1200x800
        // first would give 300x200.
        Require(croppedPreview.Width == 300 && croppedPreview.Height == 150, "Crop before resizing");
        // Export reads the crop from the Photo itself, so it is set here and cleared after the
        // checks to keep later uses of photos[0] uncropped.
        photos[0].Crop = crop;
        var cropFolder = Path.Combine(run, "Обрезка");
        var cropRun = await StaTask.Run(() => ImageEngine.Export([photos[0]], croppedSettings with
        {
            BesideOriginal = false,
            OutputFolder = cropFolder
        }, CancellationToken.None, (_, _) => { }));
        var savedCrop = new FileInfo(Path.Combine(cropFolder, "Пейзаж_resized.png")).Length;
        Require(cropRun.Saved == 1 && savedCrop == croppedPreview.EncodedBytes, "Crop preview matches export");
        Require(SHA256.HashData(File.ReadAllBytes(first)).SequenceEqual(hash), "Crop keeps original intact");
        photos[0].Crop = null;
        Require(ImageEngine.Preview(first, settings).Width == 600, "Reset crop");
        var constrained = CropWindow.Constrain(new Rect(10, 20, 500, 400), 1.5);
        // 1.5 is the fixture's 1200/800 ratio.
        Require(Math.Abs((constrained.Width / constrained.Height) - 1.5) < .0001, "Original aspect crop constraint");
        // The chosen crop is rounded to whole pixels inside the photo, a dot at the far corner still
        // keeps 1 x 1, and a selection of the whole photo means no crop: ApplyCrop rejects anything
        // else.
        Require(CropWindow.ToCrop(new Rect(1100.4, -0.3, 150, 60.6), 1200, 800) == new Int32Rect(1100, 0, 100, 60)
            && CropWindow.ToCrop(new Rect(1200, 800, 0, 0), 1200, 800) == new Int32Rect(1199, 799, 1, 1)
            && CropWindow.ToCrop(new Rect(0, 0, 1200, 800), 1200, 800) == null, "Crop rounded inside the photo");
        // 1100 + 200 passes the 1200-pixel width; the catch also accepts exceptions derived from
        // ArgumentException.
        try { ImageEngine.ApplyCrop(landscape, new Int32Rect(1100, 0, 200, 100)); throw new Exception("Invalid crop accepted"); }
        catch (ArgumentException) { assertions++; }

        var cropEditor = new CropWindow(landscape, crop);
        cropEditor.Show();
        cropEditor.UpdateLayout();
        // An empty call queued at Render priority runs only after pending layout and rendering, so
        // the capture sees a drawn window.
        await cropEditor.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        Capture(cropEditor, Path.Combine(folder, "crop-editor.png"), 0);
        cropEditor.Close();

        var window = new MainWindow { Width = 1220, Height = 780 };
        window.Show();
        await window.Import([first]);
        await window.Import([second, first]);
        // Importing first again alongside second must not add a duplicate entry for the same path.
        Require(window.Photos.Count == 2, "Repeated import and duplicate detection");
        for (int i = 0; i < 12; i++)
        {
            // The {i + 1:00} format gives Фото 01 to Фото 12. These are byte-identical copies
            // under new names, and their count is not checked.
            var extra = Path.Combine(a, $"Фото {i + 1:00}.png");
            File.Copy(first, extra);
            await window.Import([extra]);
        }
        var sizeInput = (TextBox)window.FindName("SizeInput");
        sizeInput.Text = "600";
        await window.RefreshPreview();
        window.UpdateLayout();
        Capture(window, Path.Combine(folder, "interface.png"));

        var settingsScroll = (ScrollViewer)window.FindName("SettingsScroll");
        settingsScroll.ScrollToBottom();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        // An offset above 0 requires the settings panel to be taller than the space the 780-pixel
        // window gives it.
        Require(settingsScroll.VerticalOffset > 0, "Settings scroll works");
        Capture(window, Path.Combine(folder, "settings-scrolled.png"));

        var viewer = new PhotoViewer("Пейзаж.png", landscape, preview.Image, true) { Owner = window };
        viewer.Show();
        viewer.UpdateLayout();
        viewer.Fit();
        // Fit must give a positive scale while the viewer is borderless and maximized.
        Require(viewer.Scale > 0 && viewer.WindowStyle == WindowStyle.None && viewer.WindowState == WindowState.Maximized, "Fullscreen viewer fit");
        var center = new Point(150, 150);
        var previousScale = viewer.Scale;
        // Zooming by 1.2 around (150,150) and then back must land on each requested scale within
        // 1e-5.
        viewer.SetZoom(previousScale * 1.2, center);
        Require(Math.Abs(viewer.Scale - previousScale * 1.2) < .00001, "Zoom in");
        viewer.SetZoom(previousScale, center);
        Require(Math.Abs(viewer.Scale - previousScale) < .00001, "Zoom out");
        // A double click on the fitted view goes to actual size; its first press must not count as
        // a pan that leaves the fitted view. ClickCount has no public setter.
        viewer.Fit();
        var viewport = (UIElement)viewer.FindName("Viewport")!;
        foreach (var clicks in new[] { 1, 2 })
        {
            var press = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent };
            typeof(MouseButtonEventArgs).GetProperty(nameof(MouseButtonEventArgs.ClickCount))!.SetValue(press, clicks);
            viewport.RaiseEvent(press);
            viewport.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        }
        // Actual size means one image pixel per device pixel, so Scale times the DPI factor is 1;
        // at 150% scaling Scale must be about 0.667.
        Require(Math.Abs(viewer.Scale * VisualTreeHelper.GetDpi(viewer).DpiScaleX - 1) < .00001, "Double click shows actual size");
        (viewer.FindName("OriginalChoice") as RadioButton)!.IsChecked = true;
        // BitmapSource has no == overload, so this checks that the original instance itself is
        // shown.
        Require(((Image)viewer.FindName("Picture")!).Source == landscape, "Fullscreen original/result switch");
        viewer.UpdateLayout();
        viewer.Fit();
        await viewer.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        Capture(viewer, Path.Combine(folder, "viewer.png"), 0);
        viewer.Close();

        // A smaller window size gives a second screenshot of the compact layout.
        window.Width = 1040;
        window.Height = 620;
        window.UpdateLayout();
        Capture(window, Path.Combine(folder, "compact.png"));
        window.Close();

        // Reached only when nothing above threw, so the file's presence means every check passed.
        File.WriteAllText(Path.Combine(folder, "results.txt"),
            $"PASS: {assertions} checks\nFixtures: {run}\n" +
            "Dimensions, EXIF, originals, errors, cancellation, thumbnails, area anti-alias, moire filter, filtered preview/export, scrolling, fullscreen and zoom.");
    }

    /// <summary>
    /// Renders only the window's content, not its frame, onto the window background with margin
    /// pixels on each side. At 96 DPI one unit is one pixel, so 1200x740 content with margin 14
    /// gives a 1228x768 PNG. The casts drop fractional sizes.
    /// </summary>
    private static void Capture(Window window, string path, int margin = 14)
    {
        var target = (FrameworkElement)window.Content;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(window.Background, null,
                new Rect(0, 0, target.ActualWidth + margin * 2, target.ActualHeight + margin * 2));
            context.DrawRectangle(new VisualBrush(target), null,
                new Rect(margin, margin, target.ActualWidth, target.ActualHeight));
        }
        var bitmap = new RenderTargetBitmap((int)target.ActualWidth + margin * 2,
            (int)target.ActualHeight + margin * 2, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        File.WriteAllBytes(path, ImageEngine.Encode(bitmap, "png", 90));
    }

    /// <summary>
    /// Draws a synthetic landscape: a vertical gradient sky, a sun, a mountain outline and two
    /// hills. Their ellipse centres lie below the bottom edge (1.19 and 1.24 of the height), so
    /// only their tops show. The result is frozen, so it can be used from other threads.
    /// </summary>
    private static BitmapSource Fixture(int width, int height)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new LinearGradientBrush(Color.FromRgb(136, 187, 217), Color.FromRgb(224, 221, 198), 90), null, new Rect(0, 0, width, height));
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(250, 238, 197)), null, new Point(width * .72, height * .28), width * .085, width * .085);
            var path = new StreamGeometry();
            using (var geometry = path.Open())
            {
                // The figure is filled and closed: it starts at 80% height on the left edge,
                // passes three peaks, and returns along the bottom corners.
                geometry.BeginFigure(new Point(0, height * .80), true, true);
                geometry.LineTo(new Point(width * .34, height * .30), true, false);
                geometry.LineTo(new Point(width * .62, height * .72), true, false);
                geometry.LineTo(new Point(width * .81, height * .43), true, false);
                geometry.LineTo(new Point(width, height * .75), true, false);
                geometry.LineTo(new Point(width, height), true, false);
                geometry.LineTo(new Point(0, height), true, false);
            }
            context.DrawGeometry(new SolidColorBrush(Color.FromRgb(99, 135, 139)), null, path);
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(53, 95, 99)), null, new Point(width * .22, height * 1.19), width * .72, height * .53);
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(40, 76, 85)), null, new Point(width * .99, height * 1.24), width * .80, height * .54);
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
