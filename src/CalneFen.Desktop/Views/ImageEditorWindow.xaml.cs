/*
 * A WPF window loads one image file, lets the user apply undoable edits (rotate, flip, crop,
 * grayscale, brightness/contrast, resize) and writes the result back to the original path or to a
 * new one. Every edit replaces the single current bitmap `_bitmap` with a new frozen bitmap.
 * PushUndo runs first, which saves the prior state and empties redo, and UpdateImage runs after to
 * resync canvas size, size boxes and status. Crop dragging and panning are mouse state machines:
 * fields are set on button down and cleared on button up. Saving encodes to a temporary file
 * beside the target, moves it into place, and exposes HasSavedFile and SavedPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CalneFen.Desktop.Views;

public partial class ImageEditorWindow : Window
{
    /// <summary>
    /// Source path of the loaded image; Save overwrites it and Save As builds its suggested file
    /// name from it.
    /// </summary>
    private readonly string _originalPath;
    /// <summary>
    /// Undo history of earlier bitmaps, capped at 25 by PushUndo; `_redo` receives states popped by
    /// Undo and is emptied whenever a new edit is pushed.
    /// </summary>
    private readonly Stack<BitmapSource> _undo = new();
    private readonly Stack<BitmapSource> _redo = new();
    /// <summary>
    /// Snapshot taken right after loading and never reassigned, so Reset always returns to the
    /// state as first opened.
    /// </summary>
    private readonly BitmapSource _originalBitmap;
    /// <summary>
    /// Current image that every edit reads and replaces and that saving encodes.
    /// </summary>
    private BitmapSource _bitmap;
    private bool _cropMode;
    /// <summary>
    /// Canvas point where a crop drag began; non-null only between button down and button up.
    /// </summary>
    private Point? _cropStart;
    private bool _isPanning;
    /// <summary>
    /// Pointer position and scroll offsets captured at pan start; moves compute offsets from these,
    /// so drift does not accumulate.
    /// </summary>
    private Point _panStart;
    private double _panH;
    private double _panV;

    public ImageEditorWindow(string path)
    {
        InitializeComponent();
        _originalPath = path;
        // Load or decode errors are not caught here, so they reach the code constructing the
        // window.
        _bitmap = LoadBitmap(path);
        _originalBitmap = CloneBitmap(_bitmap);
        FileNameText.Text = Path.GetFileName(path);
        UpdateImage();
        // Replaces the size text that UpdateImage just wrote with usage hints.
        StatusText.Text = "Bild geladen · Zuschneiden mit Maus · Leertaste+ziehen oder Mitteltaste zum Verschieben";
    }

    /// <summary>
    /// Both stay false/null until SaveBitmapAtomic completes, then hold the most recent successful
    /// save.
    /// </summary>
    public bool HasSavedFile { get; private set; }
    public string? SavedPath { get; private set; }

    private static BitmapSource LoadBitmap(string path)
    {
        // Sharing allows other processes to keep the file open, and OnLoad decodes everything
        // before the stream is disposed, so the file is not held open afterwards and can later be
        // overwritten by Save.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Only the first frame is kept; further frames of multi-frame files are dropped.
        var frame = BitmapFrame.Create(decoder.Frames[0]);
        frame.Freeze();
        return frame;
    }

    private static BitmapSource CloneBitmap(BitmapSource source)
    {
        // Wrapping in a frame and freezing, where allowed, yields an immutable bitmap that can sit
        // in the undo stacks without later edits affecting it.
        var frame = BitmapFrame.Create(source);
        if (frame.CanFreeze)
            frame.Freeze();
        return frame;
    }

    private void PushUndo()
    {
        _undo.Push(CloneBitmap(_bitmap));
        // Stack.Reverse yields oldest first; skipping one and re-pushing drops the oldest entry
        // and restores top-to-bottom order, e.g. 26 entries become the newest 25.
        while (_undo.Count > 25)
        {
            var items = _undo.Reverse().Skip(1).ToArray();
            _undo.Clear();
            foreach (var item in items) _undo.Push(item);
        }
        // A new edit starts a fresh branch of history, so redo states no longer apply.
        _redo.Clear();
    }

    private void UpdateImage()
    {
        EditorImage.Source = _bitmap;
        // DPI metadata of 0 or less falls back to 96. Canvas size is in device-independent units,
        // pixels×96/dpi: a 3000 px image at 300 dpi gives 960 units, and at 96 dpi the width
        // equals the pixel count.
        var dpiX = _bitmap.DpiX <= 0 ? 96 : _bitmap.DpiX;
        var dpiY = _bitmap.DpiY <= 0 ? 96 : _bitmap.DpiY;
        ImageCanvas.Width = Math.Max(1, _bitmap.PixelWidth * 96 / dpiX);
        ImageCanvas.Height = Math.Max(1, _bitmap.PixelHeight * 96 / dpiY);
        // The overlay matches the canvas so crop rectangle coordinates share the canvas coordinate
        // space.
        CropOverlay.Width = ImageCanvas.Width;
        CropOverlay.Height = ImageCanvas.Height;
        // Prefills the resize boxes with the current size.
        WidthBox.Text = _bitmap.PixelWidth.ToString();
        HeightBox.Text = _bitmap.PixelHeight.ToString();
        StatusText.Text = $"{_bitmap.PixelWidth:N0} × {_bitmap.PixelHeight:N0} Pixel";
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void Undo()
    {
        // No-op on an empty history. The current state goes onto redo before popping, so Redo can
        // return to it; redo is not cleared here.
        if (_undo.Count == 0) return;
        _redo.Push(CloneBitmap(_bitmap));
        _bitmap = _undo.Pop();
        UpdateImage();
        StatusText.Text = "Letzte Bildänderung rückgängig gemacht";
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        // Mirror of Undo: the current state is saved to undo so the redo step can itself be
        // undone.
        _undo.Push(CloneBitmap(_bitmap));
        _bitmap = _redo.Pop();
        UpdateImage();
        StatusText.Text = "Bildänderung wiederholt";
    }

    private void ResetOriginal_Click(object sender, RoutedEventArgs e)
    {
        // Reset is recorded like any edit, so it can be undone.
        PushUndo();
        _bitmap = CloneBitmap(_originalBitmap);
        UpdateImage();
        StatusText.Text = "Geladener Originalzustand wiederhergestellt";
    }

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => ApplyTransform(new RotateTransform(-90), "90° nach links gedreht");
    private void RotateRight_Click(object sender, RoutedEventArgs e) => ApplyTransform(new RotateTransform(90), "90° nach rechts gedreht");

    /// <summary>
    /// A ±90° rotation swaps pixel width and height, and UpdateImage resizes the canvas to match.
    /// </summary>
    private void ApplyTransform(Transform transform, string status)
    {
        PushUndo();
        var transformed = new TransformedBitmap(_bitmap, transform);
        _bitmap = CloneBitmap(transformed);
        UpdateImage();
        StatusText.Text = status;
    }

    private void FlipHorizontal_Click(object sender, RoutedEventArgs e)
    {
        PushUndo();
        _bitmap = FlipPixels(_bitmap, horizontal: true);
        UpdateImage();
        StatusText.Text = "Horizontal gespiegelt";
    }

    private void FlipVertical_Click(object sender, RoutedEventArgs e)
    {
        PushUndo();
        _bitmap = FlipPixels(_bitmap, horizontal: false);
        UpdateImage();
        StatusText.Text = "Vertikal gespiegelt";
    }

    private static BitmapSource FlipPixels(BitmapSource source, bool horizontal)
    {
        // Converting to Bgra32 makes every pixel exactly 4 bytes, so stride is width×4 and offsets
        // are simple. The result is always Bgra32, whatever the input format.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        var flipped = new byte[pixels.Length];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // Horizontal mirrors x only, vertical mirrors y only; with width 4, target x=0 reads
            // source x=3.
            var sourceX = horizontal ? width - 1 - x : x;
            var sourceY = horizontal ? y : height - 1 - y;
            Buffer.BlockCopy(pixels, sourceY * stride + sourceX * 4, flipped, y * stride + x * 4, 4);
        }
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, flipped, stride);
        result.Freeze();
        return result;
    }

    private void Crop_Click(object sender, RoutedEventArgs e)
    {
        // Toggles crop mode; the bold button and cross cursor show its state.
        _cropMode = !_cropMode;
        CropButton.FontWeight = _cropMode ? FontWeights.Bold : FontWeights.Normal;
        Cursor = _cropMode ? Cursors.Cross : Cursors.Arrow;
        StatusText.Text = _cropMode ? "Zuschneiden: Bereich mit gedrückter linker Maustaste aufziehen" : "Zuschneiden beendet";
    }

    private void ImageCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_cropMode) return;
        // Start point is clamped into the canvas and the mouse captured, so a release outside the
        // canvas still reaches the button-up handler.
        _cropStart = ClampToImage(e.GetPosition(ImageCanvas));
        CropRectangle.Visibility = Visibility.Visible;
        Canvas.SetLeft(CropRectangle, _cropStart.Value.X);
        Canvas.SetTop(CropRectangle, _cropStart.Value.Y);
        CropRectangle.Width = 0;
        CropRectangle.Height = 0;
        ImageCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void ImageCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Updates the preview only while a drag is active and the left button is still down.
        if (!_cropMode || _cropStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var current = ClampToImage(e.GetPosition(ImageCanvas));
        var rect = NormalizeRect(start, current);
        Canvas.SetLeft(CropRectangle, rect.X);
        Canvas.SetTop(CropRectangle, rect.Y);
        CropRectangle.Width = rect.Width;
        CropRectangle.Height = rect.Height;
    }

    private void ImageCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_cropMode || _cropStart is not { } start) return;
        var end = ClampToImage(e.GetPosition(ImageCanvas));
        // Drag state is cleared before the size check, so a tiny drag still ends cleanly, but crop
        // mode stays on for another attempt.
        _cropStart = null;
        ImageCanvas.ReleaseMouseCapture();
        CropRectangle.Visibility = Visibility.Collapsed;
        var rect = NormalizeRect(start, end);
        // Drags under 8 units in either direction are treated as clicks and ignored.
        if (rect.Width < 8 || rect.Height < 8) return;

        // Canvas units map to pixels by ratio: on a 960-unit canvas showing 3000 px, rect.X 96
        // gives 96/960×3000 = 300.
        var x = (int)Math.Round(rect.X / ImageCanvas.ActualWidth * _bitmap.PixelWidth);
        var y = (int)Math.Round(rect.Y / ImageCanvas.ActualHeight * _bitmap.PixelHeight);
        var w = (int)Math.Round(rect.Width / ImageCanvas.ActualWidth * _bitmap.PixelWidth);
        var h = (int)Math.Round(rect.Height / ImageCanvas.ActualHeight * _bitmap.PixelHeight);
        // Clamping keeps the origin inside the bitmap and the size at least 1 px without
        // overrunning the right or bottom edge.
        x = Math.Clamp(x, 0, _bitmap.PixelWidth - 1);
        y = Math.Clamp(y, 0, _bitmap.PixelHeight - 1);
        w = Math.Clamp(w, 1, _bitmap.PixelWidth - x);
        h = Math.Clamp(h, 1, _bitmap.PixelHeight - y);

        PushUndo();
        var cropped = new CroppedBitmap(_bitmap, new Int32Rect(x, y, w, h));
        _bitmap = CloneBitmap(cropped);
        // A successful crop leaves crop mode and restores the normal button and cursor.
        _cropMode = false;
        CropButton.FontWeight = FontWeights.Normal;
        Cursor = Cursors.Arrow;
        UpdateImage();
        StatusText.Text = "Bild zugeschnitten";
        e.Handled = true;
    }

    private void Grayscale_Click(object sender, RoutedEventArgs e)
    {
        PushUndo();
        // With brightness 0 and contrast 0 the factor is 1, so Adjust returns each gray value
        // unchanged.
        _bitmap = ProcessTone(_bitmap, brightness: 0, contrast: 0, grayscale: true);
        UpdateImage();
        StatusText.Text = "Graustufen angewendet";
    }

    private void ApplyTone_Click(object sender, RoutedEventArgs e)
    {
        var brightness = BrightnessSlider.Value;
        var contrast = ContrastSlider.Value;
        // Sliders near zero produce no change and no undo entry.
        if (Math.Abs(brightness) < 0.1 && Math.Abs(contrast) < 0.1) return;
        PushUndo();
        _bitmap = ProcessTone(_bitmap, brightness, contrast, grayscale: false);
        // Sliders return to 0 because the adjustment is now part of the bitmap.
        BrightnessSlider.Value = 0;
        ContrastSlider.Value = 0;
        UpdateImage();
        StatusText.Text = "Helligkeit / Kontrast angewendet";
    }

    private static BitmapSource ProcessTone(BitmapSource source, double brightness, double contrast, bool grayscale)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        // Brightness is an offset on the 0–255 scale, e.g. 100 → 255. Contrast becomes a squared
        // factor: 50 → 1.5² = 2.25, 0 → 1, −100 → 0 (every channel mid gray).
        var b = brightness * 2.55;
        var c = (100.0 + contrast) / 100.0;
        c *= c;
        // Steps by whole pixels and rewrites only B, G and R; alpha at i+3 is left as is.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var blue = pixels[i];
            var green = pixels[i + 1];
            var red = pixels[i + 2];
            if (grayscale)
            {
                // Weighted luma: green counts most and blue least, and the result is rounded and
                // clamped to a byte.
                var gray = (byte)Math.Clamp((int)Math.Round(red * .299 + green * .587 + blue * .114), 0, 255);
                blue = green = red = gray;
            }
            pixels[i] = Adjust(blue, b, c);
            pixels[i + 1] = Adjust(green, b, c);
            pixels[i + 2] = Adjust(red, b, c);
        }
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Scales the distance from mid-gray by the contrast factor, then adds brightness. Value 200
    /// with factor 2.25: (0.784−0.5)×2.25+0.5 = 1.14, ×255 ≈ 291, clamped to 255.
    /// </summary>
    private static byte Adjust(byte value, double brightness, double contrastFactor)
    {
        var v = value / 255.0;
        v = ((v - .5) * contrastFactor + .5) * 255.0 + brightness;
        return (byte)Math.Clamp((int)Math.Round(v), 0, 255);
    }

    private void Resize_Click(object sender, RoutedEventArgs e)
    {
        // Rejects non-integer text and sizes below 1 before any undo entry is made.
        if (!int.TryParse(WidthBox.Text, out var width) || !int.TryParse(HeightBox.Text, out var height) || width < 1 || height < 1)
        {
            MessageBox.Show(this, "Bitte gültige Pixelmaße eingeben.", "Bildgröße", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Caps each side at 30000 px.
        width = Math.Clamp(width, 1, 30000);
        height = Math.Clamp(height, 1, 30000);
        PushUndo();
        // Axes scale independently, so the aspect ratio can change; 3000→1500 wide gives ScaleX
        // 0.5.
        var scale = new ScaleTransform((double)width / _bitmap.PixelWidth, (double)height / _bitmap.PixelHeight);
        var resized = new TransformedBitmap(_bitmap, scale);
        _bitmap = CloneBitmap(resized);
        UpdateImage();
        StatusText.Text = $"Bild auf {width} × {height} Pixel skaliert";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The dialog defaults to No, and any answer other than Yes cancels the overwrite.
        if (MessageBox.Show(this, "Originalbild überschreiben?\n\nVorherige Versionen bleiben nur innerhalb dieser Editor-Sitzung über Rückgängig verfügbar.",
            "Bild speichern", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        SaveBitmapAtomic(_originalPath);
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        // Suggests the original name with "-bearbeitet" before the extension, in the same format.
        var dialog = new SaveFileDialog
        {
            Title = "Bild speichern als",
            FileName = Path.GetFileNameWithoutExtension(_originalPath) + "-bearbeitet" + Path.GetExtension(_originalPath),
            Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|PNG (*.png)|*.png|TIFF (*.tif;*.tiff)|*.tif;*.tiff|Bitmap (*.bmp)|*.bmp|Alle Dateien (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        SaveBitmapAtomic(dialog.FileName);
    }

    private void SaveBitmapAtomic(string path)
    {
        try
        {
            // A path without a directory part falls back to the current directory.
            var directory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory;
            Directory.CreateDirectory(directory);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // The temp file is in the target directory so the final move stays on one volume; the
            // GUID keeps concurrent temp names distinct.
            var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.dptmp-{Guid.NewGuid():N}");
            // Encoder follows the lowercased extension; anything unlisted, including no extension,
            // is written as PNG. JPEG uses quality 92.
            BitmapEncoder encoder = ext switch
            {
                ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 92 },
                ".tif" or ".tiff" => new TiffBitmapEncoder(),
                ".bmp" => new BmpBitmapEncoder(),
                ".gif" => new GifBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };
            encoder.Frames.Add(BitmapFrame.Create(_bitmap));
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    encoder.Save(stream);
                // Replaces the destination only after encoding finished, so a failed encode leaves
                // an existing file untouched.
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Removes the temp file when the move did not happen, whether through an exception
                // or otherwise.
                if (File.Exists(temp)) File.Delete(temp);
            }
            HasSavedFile = true;
            SavedPath = path;
            StatusText.Text = "Gespeichert: " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            MessageBox.Show(this, ex.Message, "Bild konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent before named elements are assigned,
        // hence the null checks.
        if (ImageZoomTransform is null) return;
        // Slider value is a percentage: 150 → scale 1.5.
        var factor = e.NewValue / 100.0;
        ImageZoomTransform.ScaleX = factor;
        ImageZoomTransform.ScaleY = factor;
        if (ZoomText is not null) ZoomText.Text = $"{e.NewValue:0}%";
    }

    private void ImageScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Ctrl+wheel zooms by 10 percent per notch, or 5 with Shift held too, clamped to the
            // slider range.
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 5 : 10;
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + (e.Delta > 0 ? step : -step), ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            // Shift+wheel scrolls horizontally 80 units per notch; a plain wheel is left unhandled
            // for normal vertical scrolling.
            ImageScroll.ScrollToHorizontalOffset(Math.Clamp(ImageScroll.HorizontalOffset - Math.Sign(e.Delta) * 80, 0, ImageScroll.ScrollableWidth));
            e.Handled = true;
        }
    }

    private void ImageScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Panning starts with the middle button, or with the left button while Space is held.
        if (e.ChangedButton != MouseButton.Middle && !(e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space))) return;
        _isPanning = true;
        _panStart = e.GetPosition(ImageScroll);
        _panH = ImageScroll.HorizontalOffset;
        _panV = ImageScroll.VerticalOffset;
        ImageScroll.CaptureMouse();
        Cursor = Cursors.Hand;
        e.Handled = true;
    }

    private void ImageScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning) return;
        var pos = e.GetPosition(ImageScroll);
        // Dragging the pointer 50 units right lowers the offset by 50, so the content follows the
        // pointer; offsets stay within the scrollable range.
        ImageScroll.ScrollToHorizontalOffset(Math.Clamp(_panH + (_panStart.X - pos.X), 0, ImageScroll.ScrollableWidth));
        ImageScroll.ScrollToVerticalOffset(Math.Clamp(_panV + (_panStart.Y - pos.Y), 0, ImageScroll.ScrollableHeight));
        e.Handled = true;
    }

    private void ImageScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        ImageScroll.ReleaseMouseCapture();
        // Restores the crop cross when crop mode is still on.
        Cursor = _cropMode ? Cursors.Cross : Cursors.Arrow;
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are compared exactly, so Ctrl+Z with extra keys does nothing unless it is the
        // Ctrl+Shift+Z redo combination. Ctrl+S goes through Save_Click and so still asks for
        // confirmation.
        if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) { Undo(); e.Handled = true; }
        else if (e.Key == Key.Z && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { Redo(); e.Handled = true; }
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) { Redo(); e.Handled = true; }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; }
        else if ((e.Key == Key.Add || e.Key == Key.OemPlus) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + 10, ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
        }
        else if ((e.Key == Key.Subtract || e.Key == Key.OemMinus) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value - 10, ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
        }
        else if (e.Key == Key.D0 && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Ctrl+0 resets the zoom to 100 percent.
            ZoomSlider.Value = 100;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clamps a point into the canvas; Max(0) guards against negative sizes before layout.
    /// </summary>
    private Point ClampToImage(Point point)
        => new(Math.Clamp(point.X, 0, Math.Max(0, ImageCanvas.ActualWidth)), Math.Clamp(point.Y, 0, Math.Max(0, ImageCanvas.ActualHeight)));

    /// <summary>
    /// Builds a rectangle with positive size for any drag direction: (50,40) and (10,10) give x 10,
    /// y 10, width 40, height 30.
    /// </summary>
    private static Rect NormalizeRect(Point a, Point b)
        => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
