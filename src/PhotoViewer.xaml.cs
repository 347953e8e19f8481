/*
 * Shows one of two bitmaps, the original or the result, inside a viewport, with a single
 * MatrixTransform holding a uniform zoom and an offset. Switching between the two images keeps the
 * same relative image point under the viewport centre, unless the view is fitted, in which case it
 * refits. While fitted, the picture refits on every viewport resize, and any zoom or real drag
 * ends fitted mode. Zoom comes from the wheel, buttons, keys and double clicks, all routed through
 * SetZoom or Fit. The zoom percentage is shown in device pixels by multiplying the layout scale by
 * the DPI factor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MassResize;

public partial class PhotoViewer
{
    readonly BitmapSource original, result;
    readonly MatrixTransform transform = new();
    /// <summary>
    /// ready makes ChoiceChanged and Fit do nothing until the constructor has stored both bitmaps
    /// and attached the transform.
    /// </summary>
    bool ready, fitted = true, panning;
    Point last;

    /// <summary>
    /// Every matrix built here has equal M11 and M22 and no skew, so M11 alone is the zoom in
    /// layout units.
    /// </summary>
    internal double Scale => transform.Matrix.M11;
    double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;
    BitmapSource Current => ResultChoice.IsChecked == true ? result : original;

    public PhotoViewer(string name, BitmapSource original, BitmapSource result, bool showResult)
    {
        this.original = original; this.result = result;
        InitializeComponent();
        NameLabel.Text = name;
        Picture.RenderTransform = transform;
        ready = true;

        // ready is already true, so this check runs ChoiceChanged to load the source; the viewport
        // usually has no size yet, so the Loaded handler performs the first real Fit.
        if (showResult) ResultChoice.IsChecked = true; else OriginalChoice.IsChecked = true;
        Loaded += (_, _) => Fit();
    }

    void ChoiceChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        var previous = Picture.Source as BitmapSource;
        var oldTransform = transform.Matrix;
        Picture.Source = Current;
        Picture.Width = Current.PixelWidth;
        Picture.Height = Current.PixelHeight;
        DimensionsLabel.Text = $"{Current.PixelWidth:N0} × {Current.PixelHeight:N0} px";

        if (fitted || previous is null) Fit();
        else
        {
            var centre = Centre;
            // The fraction locates the image point under the centre. For example, with centre X
            // 400, offset 100, scale 0.5 and a previous width of 1200, the fraction is 0.5; for a
            // new width of 2400 the offset becomes 400 - 0.5*2400*0.5 = -200, keeping that same
            // relative point centred at an unchanged scale.
            var fractionX = (centre.X - oldTransform.OffsetX) / oldTransform.M11 / previous.PixelWidth;
            var fractionY = (centre.Y - oldTransform.OffsetY) / oldTransform.M22 / previous.PixelHeight;
            transform.Matrix = new Matrix(oldTransform.M11, 0, 0, oldTransform.M11,
                centre.X - fractionX * Current.PixelWidth * oldTransform.M11, centre.Y - fractionY * Current.PixelHeight * oldTransform.M11);
            UpdateZoom();
        }
    }

    internal void Fit()
    {
        if (!ready || Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0) return;
        fitted = true;
        // The 0.96 leaves a 2% margin on each side along the tighter axis. For a 1000×800 viewport
        // and a 4000×2000 image, the scale is min(0.25, 0.4)*0.96 = 0.24, and the offsets are 20
        // and 160.
        var scale = Math.Min(Viewport.ActualWidth / Current.PixelWidth, Viewport.ActualHeight / Current.PixelHeight) * 0.96;
        transform.Matrix = new Matrix(scale, 0, 0, scale, (Viewport.ActualWidth - Current.PixelWidth * scale) / 2,
            (Viewport.ActualHeight - Current.PixelHeight * scale) / 2);
        UpdateZoom();
    }

    internal void SetZoom(double scale, Point anchor)
    {
        fitted = false;
        // The limits are divided by DpiScale so the shown device scale stays between 1% and 1600%.
        scale = Math.Clamp(scale, 0.01 / DpiScale, 16 / DpiScale);
        var current = transform.Matrix;
        var factor = scale / current.M11;
        // The image point under the anchor stays under it, because its distance from the offset
        // grows by the same factor as the scale.
        transform.Matrix = new Matrix(scale, 0, 0, scale, anchor.X - (anchor.X - current.OffsetX) * factor,
            anchor.Y - (anchor.Y - current.OffsetY) * factor);
        UpdateZoom();
    }

    void UpdateZoom()
    {
        ZoomLabel.Text = $"{Scale * DpiScale * 100:0}%";
        RenderOptions.SetBitmapScalingMode(Picture,
            Math.Abs(Scale * DpiScale - 1) < 0.001 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    Point Centre => new(Viewport.ActualWidth / 2, Viewport.ActualHeight / 2);
    void ZoomWheel(object sender, MouseWheelEventArgs e) { SetZoom(Scale * (e.Delta > 0 ? 1.2 : 1 / 1.2), e.GetPosition(Viewport)); e.Handled = true; }
    void ZoomIn(object sender, RoutedEventArgs e) => SetZoom(Scale * 1.2, Centre);
    void ZoomOut(object sender, RoutedEventArgs e) => SetZoom(Scale / 1.2, Centre);
    /// <summary>
    /// A layout scale of 1/DpiScale gives one image pixel per device pixel; for example, at 150%
    /// DPI it is about 0.667.
    /// </summary>
    void ActualSize(object sender, RoutedEventArgs e) => SetZoom(1 / DpiScale, Centre);
    void FitClick(object sender, RoutedEventArgs e) => Fit();
    void ViewportChanged(object sender, SizeChangedEventArgs e) { if (fitted) Fit(); }

    void PanStart(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles between fitted and actual size around the pointer, and does not
        // start a pan.
        if (e.ClickCount == 2) { if (fitted) SetZoom(1 / DpiScale, e.GetPosition(Viewport)); else Fit(); return; }
        panning = true;
        last = e.GetPosition(Viewport);
        Viewport.CaptureMouse();
        Viewport.Cursor = Cursors.SizeAll;
    }

    void PanMove(object sender, MouseEventArgs e)
    {
        if (!panning) return;
        var position = e.GetPosition(Viewport);
        // Only a real drag leaves the fitted view: the first press of a double click must keep it,
        // and capturing the mouse raises a move without motion.
        if (position != last) fitted = false;
        var matrix = transform.Matrix;
        matrix.OffsetX += position.X - last.X;
        matrix.OffsetY += position.Y - last.Y;
        transform.Matrix = matrix;
        last = position;
    }

    void PanEnd(object sender, MouseButtonEventArgs e)
    {
        panning = false;
        Viewport.ReleaseMouseCapture();
        Viewport.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Runs when capture is taken away without a button release, so only the pan state and cursor
    /// need resetting.
    /// </summary>
    void PanLost(object sender, MouseEventArgs e) { panning = false; Viewport.Cursor = Cursors.Hand; }
    void CloseViewer(object sender, RoutedEventArgs e) => Close();

    void ViewerKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.OemPlus or Key.Add: SetZoom(Scale * 1.2, Centre); break;
            case Key.OemMinus or Key.Subtract: SetZoom(Scale / 1.2, Centre); break;
            case Key.D0 or Key.NumPad0: SetZoom(1 / DpiScale, Centre); break;
            case Key.F: Fit(); break;
            case Key.Tab:
                if (ResultChoice.IsChecked == true) OriginalChoice.IsChecked = true;
                else ResultChoice.IsChecked = true;
                break;
            // Other keys are left unhandled so they keep their normal handling.
            default: return;
        }
        e.Handled = true;
    }
}
