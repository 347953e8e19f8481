/*
 * Drives a batch photo-resize window: the user imports files or folders into an observable list,
 * sets size, format, quality, denoise and destination, previews the selected photo, and exports
 * the included photos. Importing, previewing, loading for crop or the viewer, and exporting are
 * all awaited through StaTask.Run, and their results are applied to the controls after the await.
 * Two flags, busy for export and importing for import, block each other and disable controls
 * through UpdateState, which is called after changes to the list, selection, flags or settings.
 * Preview requests are debounced by a one-shot timer and stamped with a version counter so only
 * the newest result reaches the screen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MassResize;

public partial class MainWindow : Window
{
    public ObservableCollection<Photo> Photos { get; } = [];
    private string outputFolder = "";
    /// <summary>
    /// Debounce interval: each QueuePreview restarts this timer, so a burst of setting changes
    /// within 280 ms produces a single preview render.
    /// </summary>
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(280) };
    private bool ready, busy, importing;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Generation counter bumped by every preview request and by closing; a render whose captured
    /// value no longer matches is discarded.
    /// </summary>
    private int previewVersion;
    /// <summary>
    /// Guards against a second double-click starting another viewer load while the first is still
    /// being prepared.
    /// </summary>
    private bool viewerOpening;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        ready = true;
        // The tick stops the timer first, making it one-shot until QueuePreview starts it again.
        previewTimer.Tick += async (_, _) => { previewTimer.Stop(); await RefreshPreview(); };
        UpdateState();
    }

    /// <summary>
    /// Builds the export settings from the controls, returning null when the size field is invalid,
    /// which disables export and preview.
    /// </summary>
    internal ResizeSettings? Settings()
    {
        // Only whole numbers 1 to 30000 pass; "abc", "0" or "30001" all yield null.
        if (!int.TryParse(SizeInput.Text, out var requested) || requested is < 1 or > 30000) return null;
        return new ResizeSettings(
            WidthMode.IsChecked == true, requested, NoUpscale.IsChecked == true,
            JpegFormat.IsChecked == true ? "jpeg" : PngFormat.IsChecked == true ? "png" : "original",
            (int)QualityInput.Value, BesideOriginal.IsChecked == true, outputFolder, AntiAlias.IsChecked == true,
            Denoise.IsChecked == true ? (int)DenoiseAmount.Value : 0);
    }

    private void SettingsChanged(object sender, RoutedEventArgs e)
    {
        // Handlers can run before the constructor sets ready, when the named controls may not all
        // exist yet; this skips them until then.
        if (!ready) return;
        SizeLabel.Text = WidthMode.IsChecked == true ? "Ширина, пиксели" : "Высота, пиксели";
        QualityLabel.Text = $"{QualityInput.Value:0}%";
        DenoiseControls.Visibility = Denoise.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DenoiseLabel.Text = $"{DenoiseAmount.Value:0}%";
        // Quality has no effect on PNG output, so the slider is disabled for it.
        QualityInput.IsEnabled = PngFormat.IsChecked != true;
        // Settings() is evaluated for the text and again for the visibility; both reflect the same
        // validity check.
        SizeError.Text = Settings() == null ? "Введите целое число от 1 до 30 000" : "";
        SizeError.Visibility = Settings() == null ? Visibility.Visible : Visibility.Collapsed;
        UpdateState();
        QueuePreview();
    }

    private void DestinationChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        DestinationButton.Visibility = BesideOriginal.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        // Three cases: saving beside originals, no shared folder chosen yet, or the chosen folder
        // path itself.
        DestinationLabel.Text = BesideOriginal.IsChecked == true ? "Каждый снимок — в своей папке" :
            outputFolder.Length == 0 ? "Выберите общую папку для результатов" : outputFolder;
        UpdateState();
    }

    private void ChooseDestination(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Папка для результатов" };
        if (dialog.ShowDialog(this) == true)
        {
            outputFolder = dialog.FolderName;
            // Reuses the destination handler to refresh the label and the export button after a
            // folder is picked.
            DestinationChanged(sender, e);
        }
    }

    private async void AddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Добавить фотографии",
            Multiselect = true,
            Filter = "Изображения|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"
        };
        if (dialog.ShowDialog(this) == true) await Import(dialog.FileNames);
    }

    private async void AddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Добавить папку с фотографиями", Multiselect = true };
        if (dialog.ShowDialog(this) == true) await Import(dialog.FolderNames);
    }

    private async void WindowDrop(object sender, DragEventArgs e)
    {
        // Drops are ignored while exporting or importing; anything that is not a file list is
        // ignored as well.
        if (!busy && !importing && e.Data.GetData(DataFormats.FileDrop) is string[] paths) await Import(paths);
    }

    /// <summary>
    /// Loads the given files and folders into the list, skipping unsupported and already-listed
    /// paths, then reports counts and any failures.
    /// </summary>
    internal async Task Import(IEnumerable<string> paths)
    {
        // Import and export exclude each other; a second import request during one in progress is
        // silently dropped.
        if (busy || importing) return;
        importing = true;
        UpdateState();
        StatusLabel.Text = "Читаем фотографии…";
        // Control values are read here, on the UI thread, before the background work starts.
        var recursive = Recursive.IsChecked == true;
        // Case-insensitive set of paths already listed; it is also filled during this import, so
        // duplicates within one batch are skipped too.
        var known = Photos.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The sequence is materialised once so the background lambda does not enumerate a
        // caller-owned collection later.
        var incoming = paths.ToArray();
        var (added, errors) = await StaTask.Run(() =>
        {
            var result = new List<Photo>();
            var failed = new List<string>();
            foreach (var item in incoming)
            {
                // A failure on one item, such as an unreadable folder, is recorded and the loop
                // moves on to the rest.
                try
                {
                    if (Directory.Exists(item))
                    {
                        // Subfolders are followed only when the recursive option is checked;
                        // inaccessible entries and reparse points such as links are skipped.
                        var options = new EnumerationOptions
                        {
                            RecurseSubdirectories = recursive,
                            IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.ReparsePoint
                        };
                        foreach (var file in Directory.EnumerateFiles(item, "*", options)) Add(file, result, failed);
                    }
                    else Add(item, result, failed);
                }
                catch (Exception ex) { failed.Add(item + "\n" + ex.Message); }
            }
            return (result, failed);

            void Add(string file, List<Photo> added, List<string> failedFiles)
            {
                // Unsupported files are skipped without an error; known.Add returns false for a
                // path seen before, which also skips it.
                if (!ImageEngine.Supported(file) || !known.Add(Path.GetFullPath(file))) return;
                try { added.Add(ImageEngine.ReadPhoto(file)); }
                catch (Exception ex) { failedFiles.Add(file + "\n" + ex.Message); }
            }
        });
        foreach (var photo in added)
        {
            // Subscribing lets toggling a photo's properties refresh the counters and export
            // button.
            photo.PropertyChanged += PhotoChanged;
            Photos.Add(photo);
        }
        // The flag is cleared before UpdateState so the controls re-enable in the same pass.
        importing = false;
        // Auto-selects the first photo when nothing is selected, which triggers a preview through
        // PhotoSelected.
        if (FileList.SelectedItem == null && Photos.Count > 0) FileList.SelectedIndex = 0;
        UpdateState();
        StatusLabel.Text = $"Добавлено: {added.Count}. Пропущено с ошибкой: {errors.Count}. Всего: {Photos.Count}.";
        if (errors.Count > 0) ShowErrors("Некоторые фотографии не удалось открыть", errors);
    }

    private void PhotoChanged(object? sender, PropertyChangedEventArgs e) => UpdateState();

    private void UpdateState()
    {
        if (!ready) return;
        var included = Photos.Count(p => p.Included);
        CountLabel.Text = $"{Photos.Count} в списке · {included} выбрано";
        EmptyList.Visibility = Photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tri-state select-all: 5 of 5 included gives checked, 0 gives unchecked, 2 of 5 gives
        // null (indeterminate); an empty list counts as all and shows checked.
        SelectAll.IsChecked = included == Photos.Count ? true : included == 0 ? false : null;
        // Export requires no running operation, at least one included photo, a valid size, and a
        // destination (beside originals or a chosen folder).
        ExportButton.IsEnabled = !busy && !importing && included > 0 && Settings() != null &&
            (BesideOriginal.IsChecked == true || outputFolder.Length > 0);
        ExportButton.Content = busy ? "Сохраняем…" : "Сохранить фотографии" + (included > 0 ? $" ({included})" : "") + "  ↗";
        ImportPanel.IsEnabled = !busy && !importing;
        SettingsPanel.IsEnabled = !busy;
        CropButton.IsEnabled = !busy && !importing && FileList.SelectedItem != null;
        FileList.IsEnabled = !busy && !importing;
        SelectAll.IsEnabled = !busy && !importing;
        ClearButton.IsEnabled = !busy && !importing && Photos.Count > 0;
        RemoveButton.IsEnabled = !busy && !importing && FileList.SelectedItem != null;
    }

    private void SelectAllClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectAll.IsChecked == true;
        foreach (var photo in Photos) photo.Included = selected;
        UpdateState();
    }

    private void ClearFiles(object sender, RoutedEventArgs e)
    {
        // Handlers are detached before clearing so removed photos no longer drive UpdateState.
        foreach (var photo in Photos) photo.PropertyChanged -= PhotoChanged;
        Photos.Clear();
        QueuePreview();
        UpdateState();
        StatusLabel.Text = "Добавьте фотографии, чтобы начать";
    }

    private void RemovePhoto(object? sender, RoutedEventArgs e)
    {
        if (busy || importing || FileList.SelectedItem is not Photo photo) return;
        var index = FileList.SelectedIndex;
        photo.PropertyChanged -= PhotoChanged;
        Photos.Remove(photo);
        // Keeps a nearby item selected: removing index 4 of 5 leaves 4 items and selects min(4, 3)
        // = 3.
        if (Photos.Count > 0) FileList.SelectedIndex = Math.Min(index, Photos.Count - 1);
        QueuePreview();
        UpdateState();
    }

    private void ListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) RemovePhoto(sender, e);
    }

    private void PhotoSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        UpdateState();
        QueuePreview();
    }

    private void PreviewTabChanged(object sender, RoutedEventArgs e)
    {
        if (ready) QueuePreview();
    }

    private void QueuePreview()
    {
        // Bumping the version here invalidates any render already in flight, even before the timer
        // fires.
        previewVersion++;
        previewTimer.Stop();
        previewTimer.Start();
    }

    private async void EditCrop(object sender, RoutedEventArgs e)
    {
        // Loads the selected photo's image and opens the crop dialog; a confirmed crop is stored
        // on the photo only, and the preview is re-queued.
        if (busy || importing || FileList.SelectedItem is not Photo photo) return;
        try
        {
            var source = await StaTask.Run(() => ImageEngine.Load(photo.Path));
            // State may have changed while the image loaded, so the check is repeated before
            // opening the dialog.
            if (busy || importing) return;
            var cropWindow = new CropWindow(source, photo.Crop) { Owner = this };
            if (cropWindow.ShowDialog() == true)
            {
                photo.Crop = cropWindow.Crop;
                StatusLabel.Text = "Область обрезки сохранена для этого снимка. Оригинал не изменён.";
                QueuePreview();
            }
        }
        catch (Exception ex) { StatusLabel.Text = "Не удалось открыть обрезку: " + ex.Message; }
    }

    private async void OpenViewer(object sender, MouseButtonEventArgs e)
    {
        // Needs a selected photo and valid settings, since the viewer shows the processed result
        // alongside the original.
        if (viewerOpening || FileList.SelectedItem is not Photo photo || Settings() is not { } settings) return;
        viewerOpening = true;
        StatusLabel.Text = "Открываем полноэкранный просмотр…";
        // Captures the tab choice now so the viewer opens on the tab that was visible when the
        // user clicked.
        var showResult = ResultTab.IsChecked == true;
        try
        {
            var bitmaps = await StaTask.Run(() =>
                (original: ImageEngine.Load(photo.Path),
                 result: ImageEngine.Preview(photo.Path, settings, photo.Crop).Image));
            new PhotoViewer(photo.Name, bitmaps.original, bitmaps.result, showResult) { Owner = this }.ShowDialog();
            StatusLabel.Text = "Колесо — масштаб · 100% — проверка деталей и муара";
        }
        catch (Exception ex) { StatusLabel.Text = "Не удалось открыть: " + ex.Message; }
        finally { viewerOpening = false; }
    }

    /// <summary>
    /// Renders the selected photo, either the original or the processed result, and fills the size
    /// and hint texts.
    /// </summary>
    internal async Task RefreshPreview()
    {
        var version = ++previewVersion;
        if (FileList.SelectedItem is not Photo photo)
        {
            PreviewImage.Source = null;
            EmptyPreview.Visibility = Visibility.Visible;
            PreviewName.Text = "Размер подстроится автоматически";
            PreviewInfo.Text = "Пропорции каждого оригинала сохраняются";
            return;
        }
        var settings = Settings();
        if (settings == null)
        {
            PreviewImage.Source = null;
            PreviewInfo.Text = "Введите корректный размер для предпросмотра";
            return;
        }
        var original = OriginalTab.IsChecked == true;
        PreviewInfo.Text = "Готовим предпросмотр…";
        try
        {
            var data = await StaTask.Run(() =>
            {
                // The original branch builds a tuple with the same element names as Preview's
                // result so both returns share one type.
                if (!original) return ImageEngine.Preview(photo.Path, settings, photo.Crop);
                var bitmap = ImageEngine.Load(photo.Path);
                return (Image: bitmap, EncodedBytes: new FileInfo(photo.Path).Length, Width: bitmap.PixelWidth, Height: bitmap.PixelHeight);
            });
            // A newer request or a window close bumped the counter while this ran, so this result
            // is stale and dropped.
            if (version != previewVersion) return;
            PreviewImage.Source = data.Image;
            EmptyPreview.Visibility = Visibility.Collapsed;
            PreviewName.Text = photo.Name;
            PreviewInfo.Text = $"{data.Width:N0} × {data.Height:N0} px · {FormatBytes(data.EncodedBytes)}";
            // Output size is computed from the crop when one is set, so the hint matches what
            // export will produce.
            var sourceWidth = photo.Crop?.Width ?? photo.Width;
            var sourceHeight = photo.Crop?.Height ?? photo.Height;
            var (outputWidth, outputHeight) = ImageEngine.Dimensions(sourceWidth, sourceHeight, settings);
            // The second line chooses a note: size changes with a crop, size changes without one,
            // or size unchanged with only format and quality applied.
            PreviewHint.Text = $"{photo.Width:N0} × {photo.Height:N0}  →  {outputWidth:N0} × {outputHeight:N0} px\n" +
                (outputWidth != photo.Width || outputHeight != photo.Height ? photo.Crop != null ? "Обрезка оригинала применена перед уменьшением." : "Пропорции оригинала сохранены." : "Размер сохранится. Настройки формата и качества применятся.") +
                (Path.GetExtension(photo.Path).ToLowerInvariant() is ".gif" or ".tif" or ".tiff" ? "\nОбрабатывается только первый кадр / страница." : "");
        }
        catch (Exception ex)
        {
            // Errors from stale renders are swallowed so they cannot overwrite a newer preview.
            if (version == previewVersion)
            {
                PreviewImage.Source = null;
                PreviewInfo.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Above 1 MiB shows megabytes with one decimal, e.g. 1,572,864 gives 1.5; otherwise whole
    /// kilobytes, e.g. 500,000 gives 488, and exactly 1,048,576 gives 1024.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes > 1024 * 1024
        ? $"{bytes / 1048576.0:0.0} МБ" : $"{bytes / 1024.0:0} КБ";

    private async void ExportPhotos(object sender, RoutedEventArgs e)
    {
        if (Settings() is not { } settings) return;
        // The included photos are snapshotted so toggles made during export do not change the
        // batch.
        var photos = Photos.Where(p => p.Included).ToArray();
        if (photos.Length == 0 || busy || importing) return;
        busy = true;
        cancellation = new CancellationTokenSource();
        CancelButton.Visibility = Progress.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        Progress.Maximum = photos.Length;
        Progress.Value = 0;
        UpdateState();
        StatusLabel.Text = "Начинаем обработку…";
        try
        {
            var report = await StaTask.Run(() => ImageEngine.Export(photos, settings, cancellation.Token, (index, name) =>
                Dispatcher.InvokeAsync(() => { Progress.Value = index; StatusLabel.Text = $"{index} / {photos.Length} · {name}"; })));
            StatusLabel.Text = $"{(report.Cancelled ? "Остановлено" : "Готово")} · Сохранено: {report.Saved} · Ошибок: {report.Failed}";
            if (report.Errors.Count > 0) ShowErrors("Не все фотографии удалось сохранить", report.Errors);
        }
        catch (Exception ex) { StatusLabel.Text = "Обработка остановлена: " + ex.Message; }
        finally
        {
            // Runs on success, failure and cancellation alike, restoring the controls and
            // releasing the token source.
            busy = false;
            cancellation.Dispose();
            cancellation = null;
            CancelButton.Visibility = Progress.Visibility = Visibility.Collapsed;
            UpdateState();
        }
    }

    private void CancelProcessing(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation of the token passed to Export; the button is disabled so
        // repeated clicks do nothing further.
        cancellation?.Cancel();
        CancelButton.IsEnabled = false;
        StatusLabel.Text = "Останавливаем обработку…";
    }

    private void WindowClosing(object sender, CancelEventArgs e)
    {
        // Closing is refused while an operation runs; an export is asked to cancel, and the user
        // must close again once it ends.
        if (busy || importing)
        {
            e.Cancel = true;
            cancellation?.Cancel();
            StatusLabel.Text = "Дождитесь завершения текущей операции перед закрытием";
            return;
        }
        // Invalidates any in-flight preview and stops a pending tick so nothing updates the
        // closing window.
        previewVersion++;
        previewTimer.Stop();
    }

    private void ShowErrors(string title, IReadOnlyList<string> errors)
    {
        // Writes every error to a timestamped file under local application data and shows only the
        // first three in the message box.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MassResize", "Logs");
        string? report;
        try
        {
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, $"errors-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllLines(report, errors);
        }
        catch
        {
            // If the log cannot be written, this message takes the place of the file path in the
            // dialog.
            report = "Не удалось записать отчёт на диск.";
        }
        MessageBox.Show(this, string.Join("\n\n", errors.Take(3)) + $"\n\nВсего ошибок: {errors.Count}\nОтчёт: {report}",
            title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
