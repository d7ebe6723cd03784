/*
 * Edits a theme through a view model and passes every preview change to the caller's callback. The
 * edited theme reaches ResultTheme only after Save passes colour validation. Import reads a JSON
 * theme file of at most 1 MB into the view model. Export writes the current edits as indented
 * JSON. Reset and import replace the edited values but leave ResultTheme alone, and a native
 * colour dialog changes single colour entries in place.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Microsoft.Win32;

namespace CalneFen.Desktop.Views;

public partial class ThemeEditorWindow : Window
{
    /// <summary>
    /// Shared by import and export; WriteIndented only matters when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly ThemeEditorViewModel _viewModel;
    private readonly Action<ThemeSettings> _previewAction;

    public ThemeEditorWindow(
        ThemeSettings initialTheme,
        Action<ThemeSettings> previewAction)
    {
        InitializeComponent();
        // ResultTheme holds the starting theme until Save replaces it, so a cancelled dialog still
        // gives the caller a theme.
        ResultTheme = initialTheme.Clone();
        _previewAction = previewAction;
        _viewModel = new ThemeEditorViewModel(initialTheme);
        _viewModel.PreviewChanged += OnPreviewChanged;
        DataContext = _viewModel;
    }

    public ThemeSettings ResultTheme { get; private set; }

    /// <summary>
    /// Each PreviewChanged builds a fresh theme from the current edits and hands it to the caller,
    /// so changes can be shown before they are saved.
    /// </summary>
    private void OnPreviewChanged(object? sender, EventArgs e)
    {
        _previewAction(_viewModel.BuildTheme());
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        // Only handled for buttons whose data context is a colour entry; any other sender is
        // ignored.
        if (sender is not FrameworkElement element ||
            element.DataContext is not ColorSettingItem item)
        {
            return;
        }

        var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            SolidColorOnly = true
        };

        try
        {
            // The current value seeds the dialog only if it normalises; otherwise the dialog opens
            // with its own default colour. A nine-character value loses the two characters after
            // '#', e.g. "#FFD8AD48" becomes "#D8AD48", so FromHtml gets a six-digit colour.
            if (ThemeService.TryNormalizeHex(item.Value, out var current))
            {
                dialog.Color = System.Drawing.ColorTranslator.FromHtml(
                    current.Length == 9 ? "#" + current[3..] : current);
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Written back as uppercase "#RRGGBB", e.g. R=216, G=173, B=72 gives "#D8AD48";
                // any extra leading pair the old value had is dropped.
                item.Value = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
        finally
        {
            // Disposed even when FromHtml throws on the current value.
            dialog.Dispose();
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the edited values with defaults; ResultTheme only changes on Save.
        _viewModel.LoadTheme(ThemeSettings.CreateDefault());
    }

    private void ImportTheme_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "DokumentenPilot-Design importieren",
            Filter = "DokumentenPilot-Design|*.dptheme|JSON|*.json",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The catch below covers only I/O, access, JSON and InvalidDataException errors, including
        // the two thrown here; any other exception leaves the handler.
        try
        {
            var info = new FileInfo(dialog.FileName);
            // The size is checked before reading, so files over 1,048,576 bytes are rejected
            // without loading them.
            if (info.Length > 1024 * 1024)
            {
                throw new InvalidDataException("Die Designdatei ist größer als 1 MB.");
            }

            var json = File.ReadAllText(dialog.FileName);
            var imported = JsonSerializer.Deserialize<ThemeSettings>(json, JsonOptions);
            // Deserialize returns null for a file that holds only the JSON literal null.
            if (imported is null)
            {
                throw new InvalidDataException("Die Datei enthält kein Design.");
            }

            _viewModel.LoadTheme(imported);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            MessageBox.Show(
                this,
                "Das Design konnte nicht geladen werden.\n\n" + ex.Message,
                "Design importieren",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ExportTheme_Click(object sender, RoutedEventArgs e)
    {
        // Validation runs before the save dialog, so no file is written with invalid colours.
        if (!ValidateColors())
        {
            return;
        }

        // The suggested file name comes from the theme name via SanitizeFileName.
        var dialog = new SaveFileDialog
        {
            Title = "DokumentenPilot-Design exportieren",
            Filter = "DokumentenPilot-Design|*.dptheme",
            AddExtension = true,
            DefaultExt = ".dptheme",
            FileName = SanitizeFileName(_viewModel.ThemeName) + ".dptheme"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Serialises a theme freshly built from the view model rather than ResultTheme, so
            // unsaved edits are exported.
            var json = JsonSerializer.Serialize(_viewModel.BuildTheme(), JsonOptions);
            File.WriteAllText(dialog.FileName, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                "Das Design konnte nicht gespeichert werden.\n\n" + ex.Message,
                "Design exportieren",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateColors())
        {
            return;
        }

        ResultTheme = _viewModel.BuildTheme();
        DialogResult = true;
    }

    /// <summary>
    /// Returns true when no colour is invalid; otherwise it shows every invalid entry as "• title:
    /// value" in one message box and returns false.
    /// </summary>
    private bool ValidateColors()
    {
        var invalid = _viewModel.GetInvalidColors();
        if (invalid.Count == 0)
        {
            return true;
        }

        MessageBox.Show(
            this,
            "Bitte korrigiere diese Farben. Erlaubt ist zum Beispiel #D8AD48:\n\n" +
            string.Join("\n", invalid.Select(item => "• " + item.Title + ": " + item.Value)),
            "Ungültige Farbangabe",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        return false;
    }

    /// <summary>
    /// Builds a file name stem in which each invalid character becomes '_', e.g. "Nacht/Tag" gives
    /// "Nacht_Tag". Null or whitespace-only results fall back to "Eigenes Design", other results
    /// are trimmed, and anything longer than 80 characters is cut to its first 80.
    /// </summary>
    private static string SanitizeFileName(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var text = string.Join("_", (value ?? "Eigenes Design").Split(invalid));
        text = string.IsNullOrWhiteSpace(text) ? "Eigenes Design" : text.Trim();
        return text.Length <= 80 ? text : text[..80];
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Same outcome as Cancel: the dialog closes as cancelled and ResultTheme keeps its starting
    /// value.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still held down.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
