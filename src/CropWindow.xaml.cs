using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MassResize;

public partial class CropWindow
{
    readonly BitmapSource source;
    // The selection in original pixels; null means the whole photo.
    Rect? selection;
    Point anchor;
    bool dragging;

    public Int32Rect? Crop { get; private set; }

    public CropWindow(BitmapSource source, Int32Rect? crop)
    {
        this.source = source;
        InitializeComponent();
        Picture.Source = source;
        Crop = crop;
        if (crop is { } rect) selection = new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        ShowSelection();
    }

    /// <summary>
    /// The largest rectangle inside rect, at its top-left corner, whose Width / Height is aspect.
    /// </summary>
    internal static Rect Constrain(Rect rect, double aspect)
    {
        var width = Math.Min(rect.Width, rect.Height * aspect);
        return new Rect(rect.X, rect.Y, width, width / aspect);
    }

    // Mouse positions arrive in the fitted picture's units; they become original pixels, clamped
    // so a drag past the edge stops at the photo's border.
    Point ToPixels(Point position) => new(
        Math.Clamp(position.X * source.PixelWidth / Picture.ActualWidth, 0, source.PixelWidth),
        Math.Clamp(position.Y * source.PixelHeight / Picture.ActualHeight, 0, source.PixelHeight));

    void Select(Rect? rect)
    {
        selection = rect is { } value && KeepAspect.IsChecked == true
            ? Constrain(value, source.PixelWidth / (double)source.PixelHeight) : rect;
        ShowSelection();
    }

    /// <summary>
    /// The selection rounded to whole pixels, at least 1 × 1 and inside a width × height photo, as
    /// ApplyCrop requires; null when nothing is selected or the selection covers the whole photo.
    /// </summary>
    internal static Int32Rect? ToCrop(Rect? selection, int width, int height)
    {
        if (selection is not { } rect) return null;
        int x = Math.Clamp((int)Math.Round(rect.X), 0, width - 1);
        int y = Math.Clamp((int)Math.Round(rect.Y), 0, height - 1);
        var crop = new Int32Rect(x, y, Math.Clamp((int)Math.Round(rect.Right) - x, 1, width - x),
            Math.Clamp((int)Math.Round(rect.Bottom) - y, 1, height - y));
        return crop.Width == width && crop.Height == height ? null : crop;
    }

    void ShowSelection()
    {
        var crop = ToCrop(selection, source.PixelWidth, source.PixelHeight);
        SizeLabel.Text = $"{crop?.Width ?? source.PixelWidth:N0} × {crop?.Height ?? source.PixelHeight:N0} px";
        var visible = selection is not null && Picture.ActualWidth > 0;
        Selection.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        // The outline is placed in screen units over the fitted picture rather than scaled with
        // it, so its thickness stays the same for a photo of any size.
        var rect = selection!.Value;
        var scale = Picture.ActualWidth / source.PixelWidth;
        Canvas.SetLeft(Selection, rect.X * scale);
        Canvas.SetTop(Selection, rect.Y * scale);
        Selection.Width = rect.Width * scale;
        Selection.Height = rect.Height * scale;
    }

    void SelectStart(object sender, MouseButtonEventArgs e)
    {
        anchor = ToPixels(e.GetPosition(Picture));
        dragging = true;
        PictureArea.CaptureMouse();
        Select(new Rect(anchor, anchor));
    }

    void SelectMove(object sender, MouseEventArgs e)
    {
        if (dragging) Select(new Rect(anchor, ToPixels(e.GetPosition(Picture))));
    }

    void SelectEnd(object sender, MouseButtonEventArgs e) => PictureArea.ReleaseMouseCapture();

    /// <summary>
    /// Capture can be lost without a button-up, so the drag must stop here too.
    /// </summary>
    void SelectLost(object sender, MouseEventArgs e) => dragging = false;
    void PictureResized(object sender, SizeChangedEventArgs e) => ShowSelection();
    void AspectChanged(object sender, RoutedEventArgs e) => Select(selection);
    void ResetClick(object sender, RoutedEventArgs e) => Select(null);

    void ApplyClick(object sender, RoutedEventArgs e)
    {
        Crop = ToCrop(selection, source.PixelWidth, source.PixelHeight);
        DialogResult = true;
    }
}
