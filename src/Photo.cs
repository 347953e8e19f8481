using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MassResize;

/// <summary>
/// One imported photo. Included is bound two-way to the list's check box and watched by
/// MainWindow, so setting it raises PropertyChanged.
/// </summary>
public class Photo : INotifyPropertyChanged
{
    private bool included = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    // A photo built without a thumbnail (the self-test's unreadable file) is never shown, so
    // nothing reads it.
    public BitmapSource Thumbnail { get; init; } = null!;
    /// <summary>The area to keep, in original pixels, cut before resizing; null keeps the whole photo.</summary>
    public Int32Rect? Crop { get; set; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

    public bool Included
    {
        get => included;
        set
        {
            if (included == value) return;
            included = value;
            PropertyChanged?.Invoke(this, new(nameof(Included)));
        }
    }
}
