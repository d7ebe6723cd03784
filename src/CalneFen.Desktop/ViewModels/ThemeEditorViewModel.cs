/*
 * Backs an editor for theme settings. It turns a ThemeSettings into editable color rows plus a
 * name, corner radius, font scale and density, and turns them back into a ThemeSettings. LoadTheme
 * fills the rows from the initial theme or a chosen preset. BuildTheme reads them back by key,
 * replaces unusable colors with defaults and clamps the numbers. Every edit to a row or scalar
 * raises PreviewChanged so a listener can redraw a preview, except while LoadTheme runs, which
 * sends a single event at its end. ColorGroups is a grouped view over the same Colors collection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed class ThemeEditorViewModel : ObservableObject
{
    /// <summary>
    /// True only while LoadTheme runs; while it is set, RaisePreviewChanged stays silent.
    /// </summary>
    private bool _isLoading;
    private string _themeName;
    private double _cornerRadius;
    private double _fontScale;
    private double _density;
    private ThemePreset? _selectedPreset;

    public ThemeEditorViewModel(ThemeSettings initialTheme)
    {
        _themeName = initialTheme.Name;
        _cornerRadius = initialTheme.CornerRadius;
        _fontScale = initialTheme.FontScale;
        _density = initialTheme.Density;
        Presets = new ObservableCollection<ThemePreset>(ThemeService.GetPresets());
        Colors = new ObservableCollection<ColorSettingItem>();
        // The view wraps Colors itself, so rows added or cleared later appear in it, grouped by
        // their Category text.
        ColorGroups = new ListCollectionView(Colors);
        ColorGroups.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ColorSettingItem.Category)));
        LoadTheme(initialTheme);
    }

    public ObservableCollection<ThemePreset> Presets { get; }
    public ObservableCollection<ColorSettingItem> Colors { get; }
    public ICollectionView ColorGroups { get; }

    public string ThemeName
    {
        get => _themeName;
        // PreviewChanged fires only when SetProperty reports an actual change, so assigning the
        // same value again is silent.
        set { if (SetProperty(ref _themeName, value)) RaisePreviewChanged(); }
    }

    public double CornerRadius
    {
        get => _cornerRadius;
        set { if (SetProperty(ref _cornerRadius, value)) RaisePreviewChanged(); }
    }

    public double FontScale
    {
        get => _fontScale;
        set { if (SetProperty(ref _fontScale, value)) RaisePreviewChanged(); }
    }

    public double Density
    {
        get => _density;
        set { if (SetProperty(ref _density, value)) RaisePreviewChanged(); }
    }

    public ThemePreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // A null value, or selecting the current preset again, loads nothing and keeps the
            // current edits. Otherwise every row and scalar is replaced from a clone of the
            // preset's theme.
            if (!SetProperty(ref _selectedPreset, value) || value is null)
            {
                return;
            }

            LoadTheme(value.Theme.Clone());
        }
    }

    public event EventHandler? PreviewChanged;

    public ThemeSettings BuildTheme()
    {
        // LoadTheme adds each key once, so ToDictionary meets no duplicate key. Lookups below are
        // exact and case-sensitive.
        var values = Colors.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        // A missing key, or a value that TryNormalizeHex rejects, yields the fallback. BuildTheme
        // therefore never fails on bad colors but silently replaces them; GetInvalidColors lets a
        // caller report those rows first.
        string Color(string key, string fallback)
        {
            return values.TryGetValue(key, out var value) && ThemeService.TryNormalizeHex(value, out var normalized)
                ? normalized
                : fallback;
        }

        // A blank name becomes the default name. Other names are trimmed and cut to their first 80
        // characters.
        var name = string.IsNullOrWhiteSpace(ThemeName) ? "Eigenes Design" : ThemeName.Trim();
        if (name.Length > 80) name = name[..80];

        // The scalars are clamped rather than rejected. For example, a FontScale of 1.5 is stored
        // as 1.30 and a CornerRadius of -4 as 0.
        return new ThemeSettings
        {
            Name = name,
            Accent = Color("Accent", "#E4B94F"),
            AccentHover = Color("AccentHover", "#F3CD6A"),
            AccentMuted = Color("AccentMuted", "#3B3220"),
            OnAccentText = Color("OnAccentText", "#17130B"),
            WindowBackground = Color("WindowBackground", "#07100F"),
            Surface = Color("Surface", "#0E1B19"),
            SurfaceElevated = Color("SurfaceElevated", "#162623"),
            Sidebar = Color("Sidebar", "#0A1513"),
            TopBar = Color("TopBar", "#0C1917"),
            Input = Color("Input", "#081512"),
            Hover = Color("Hover", "#1E322E"),
            Selection = Color("Selection", "#29473F"),
            Preview = Color("Preview", "#050C0B"),
            TextPrimary = Color("TextPrimary", "#F7FAF9"),
            TextSecondary = Color("TextSecondary", "#CCD8D5"),
            TextMuted = Color("TextMuted", "#91A9A3"),
            Border = Color("Border", "#35504A"),
            Success = Color("Success", "#57D6A0"),
            Warning = Color("Warning", "#F2C35E"),
            Danger = Color("Danger", "#FF727C"),
            OnWarningText = Color("OnWarningText", "#17130B"),
            CloseHover = Color("CloseHover", "#C42B1C"),
            CloseHoverText = Color("CloseHoverText", "#FFFFFF"),
            CornerRadius = Math.Clamp(CornerRadius, 0, 28),
            FontScale = Math.Clamp(FontScale, .85, 1.30),
            Density = Math.Clamp(Density, .80, 1.30)
        };
    }

    /// <summary>
    /// Returns an array snapshot, so it does not follow later edits.
    /// </summary>
    public IReadOnlyList<ColorSettingItem> GetInvalidColors() =>
        Colors.Where(item => !ThemeService.TryNormalizeHex(item.Value, out _)).ToArray();

    public void LoadTheme(ThemeSettings theme)
    {
        _isLoading = true;
        // Handlers are removed before Clear so that discarded rows, if still edited elsewhere, no
        // longer raise previews.
        foreach (var color in Colors)
        {
            color.ValueChanged -= OnColorValueChanged;
        }
        Colors.Clear();

        // Each key here must match a name read in BuildTheme. A key read there without a row here
        // falls back to its default. Within each category group, rows keep this order.
        Add("Accent", "Akzente", "Hauptakzent", "Schaltflächen, Markierungen und Fokus", theme.Accent);
        Add("AccentHover", "Akzente", "Akzent bei Berührung", "Aktiver Zustand des Hauptakzents", theme.AccentHover);
        Add("AccentMuted", "Akzente", "Dezenter Akzent", "Hintergrund für Akzentflächen", theme.AccentMuted);
        Add("OnAccentText", "Akzente", "Text auf Hauptakzent", "Schrift und Symbole auf Akzentflächen", theme.OnAccentText);
        Add("WindowBackground", "Flächen", "Fensterhintergrund", "Äußerste Grundfläche", theme.WindowBackground);
        Add("Surface", "Flächen", "Inhaltsfläche", "Karten und Dokumentlisten", theme.Surface);
        Add("SurfaceElevated", "Flächen", "Erhöhte Fläche", "Dialoge und hervorgehobene Karten", theme.SurfaceElevated);
        Add("Sidebar", "Flächen", "Seitennavigation", "Linke Navigation", theme.Sidebar);
        Add("TopBar", "Flächen", "Kopfbereich", "Titelleiste und Werkzeugleiste", theme.TopBar);
        Add("Input", "Flächen", "Eingabefelder", "Suche und Texteingaben", theme.Input);
        Add("Preview", "Flächen", "Dokumentvorschau", "Hintergrund der rechten Vorschau", theme.Preview);
        Add("Hover", "Interaktion", "Mauskontakt", "Fläche unter dem Mauszeiger", theme.Hover);
        Add("Selection", "Interaktion", "Auswahl", "Aktuell ausgewähltes Dokument", theme.Selection);
        Add("Border", "Interaktion", "Linien und Rahmen", "Trennlinien, Karten und Eingaben", theme.Border);
        Add("TextPrimary", "Schrift", "Haupttext", "Überschriften und Dateinamen", theme.TextPrimary);
        Add("TextSecondary", "Schrift", "Sekundärtext", "Beschreibungen und Metadaten", theme.TextSecondary);
        Add("TextMuted", "Schrift", "Dezenter Text", "Hinweise und Zusatzinformationen", theme.TextMuted);
        Add("Success", "Status", "Erfolg", "Erfolgreiche Aktionen und Synchronisation", theme.Success);
        Add("Warning", "Status", "Warnung", "Testlizenz und Hinweise", theme.Warning);
        Add("Danger", "Status", "Fehler", "Fehler und kritische Aktionen", theme.Danger);
        Add("OnWarningText", "Status", "Text auf Warnung", "Schrift und Symbole auf Warnflächen", theme.OnWarningText);
        Add("CloseHover", "Fenster", "Schließen-Schaltfläche", "Fläche beim Berühren der Schließen-Schaltfläche", theme.CloseHover);
        Add("CloseHoverText", "Fenster", "Text auf Schließen", "Symbolfarbe der aktiven Schließen-Schaltfläche", theme.CloseHoverText);

        // These setters run while _isLoading is set, so they raise PropertyChanged for bindings
        // but not PreviewChanged.
        ThemeName = theme.Name;
        CornerRadius = theme.CornerRadius;
        FontScale = theme.FontScale;
        Density = theme.Density;
        _isLoading = false;
        // Refresh regroups the view after the bulk rebuild, and the single PreviewChanged covers
        // every change made while loading.
        ColorGroups.Refresh();
        RaisePreviewChanged();
    }

    private void Add(string key, string category, string title, string description, string value)
    {
        var item = new ColorSettingItem(key, category, title, description, value);
        item.ValueChanged += OnColorValueChanged;
        Colors.Add(item);
    }

    /// <summary>
    /// Any row edit counts as a preview change; the sending row is not inspected.
    /// </summary>
    private void OnColorValueChanged(object? sender, EventArgs e) => RaisePreviewChanged();

    private void RaisePreviewChanged()
    {
        if (!_isLoading) PreviewChanged?.Invoke(this, EventArgs.Empty);
    }
}
