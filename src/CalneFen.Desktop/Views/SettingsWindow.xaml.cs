/*
 * Shows a settings dialog that works on a clone of the caller's AppSettings, exposed as
 * ResultSettings, so the caller's own object stays untouched when the dialog is cancelled. The
 * constructor fills every combo box and three observable working lists from the clone, then binds
 * the window to it. Event handlers write single choices into the clone as the user acts, and theme
 * edits go live through the preview callback. On Loaded the window probes scanner devices and then
 * searches for installed scanner programs; Closed cancels the shared token. Save_Click copies the
 * remaining control values, clamps and validates them, and rebuilds the association and
 * quick-folder lists before setting DialogResult to true, which the caller uses to decide whether
 * to take ResultSettings.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using Forms = System.Windows.Forms;

namespace CalneFen.Desktop.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Maps stored commander-button keys to their German labels, ignoring case on lookup. Keys not
    /// in this table are skipped when the constructor builds the order list, so Save_Click never
    /// writes them back into CommanderButtonOrder.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CommanderButtonTitles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Preview"] = "Vorschau",
            ["Edit"] = "Bearbeiten",
            ["Copy"] = "Kopieren",
            ["Move"] = "Verschieben",
            ["NewFolder"] = "Neuer Ordner",
            ["Rename"] = "Umbenennen",
            ["Delete"] = "Löschen",
            ["Scan"] = "Scannen",
            ["Import"] = "Importieren",
            ["Refresh"] = "Aktualisieren"
        };

    /// <summary>
    /// Maps stored details-column keys to their labels. As with the button table, a stored key
    /// missing here is dropped from the editable order and therefore from the saved
    /// DetailsColumnOrder.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DetailsColumnTitles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = "Name",
            ["Modified"] = "Änderungsdatum",
            ["Kind"] = "Typ",
            ["Size"] = "Größe"
        };

    /// <summary>
    /// Applies a theme to the running UI without saving it. It is called on every theme change
    /// here, and with the pre-edit snapshot when the theme editor is cancelled, so the visible
    /// theme always matches the clone.
    /// </summary>
    private readonly Action<ThemeSettings> _previewTheme;
    private readonly ScannerSoftwareDiscoveryService _scannerSoftwareDiscoveryService;
    /// <summary>
    /// Shared by the Loaded sequence and the scanner-program search. Closed cancels and then
    /// disposes it, so a search still running ends through OperationCanceledException, and the
    /// Loaded handler does not start the program search after the device probe.
    /// </summary>
    private readonly CancellationTokenSource _scannerDiscoveryCancellation = new();
    /// <summary>
    /// Editable order of commander buttons. Save_Click turns it back into a key list, so the order
    /// shown here becomes the saved order.
    /// </summary>
    private readonly ObservableCollection<OrderItem> _commanderButtonOrder = [];
    private readonly ObservableCollection<OrderItem> _detailsColumnOrder = [];
    /// <summary>
    /// Holds clones of the saved quick folders, so adds, edits and removals only reach the settings
    /// when Save_Click replaces QuickScanFolders.
    /// </summary>
    private readonly ObservableCollection<ScanQuickFolderSettings> _scanQuickFolders = [];
    private readonly ScanService _scanService;
    private readonly ScanPipelineService _scanPipelineService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Counter value at the time the dialog opened. Save_Click compares the final counter against
    /// it to tell whether the user changed it.
    /// </summary>
    private readonly int _initialFileNameCounter;

    public SettingsWindow(AppSettings initialSettings, Action<ThemeSettings> previewTheme, ScannerSoftwareDiscoveryService scannerSoftwareDiscoveryService, ScanService scanService, ScanPipelineService scanPipelineService, UpdateService updateService)
    {
        // Must run first so that the named controls used below exist before their item sources and
        // selections are set.
        InitializeComponent();
        // All editing happens on this clone. Cancel therefore discards changes just by not handing
        // the clone back.
        ResultSettings = initialSettings.Clone();
        _initialFileNameCounter = ResultSettings.Scanner.NextFileNameCounter;
        _previewTheme = previewTheme;
        _scannerSoftwareDiscoveryService = scannerSoftwareDiscoveryService;
        _scanService = scanService;
        _scanPipelineService = scanPipelineService;
        _updateService = updateService;
        // Each association is cloned, so rows edited or removed in the list leave the settings'
        // own list intact until Save_Click builds a new one.
        Associations = new ObservableCollection<FileProgramAssociation>(ResultSettings.Viewer.FileAssociations.Select(item => item.Clone()));
        DetectedScannerPrograms = [];
        // XAML bindings resolve against the clone, so bound fields write straight into
        // ResultSettings without code here.
        DataContext = ResultSettings;

        // Each Choice pairs a German label with an enum value. DisplayMemberPath shows Title and
        // SelectedValuePath maps the selection to Value, so SelectedValue can be set and read as
        // the enum. If the stored value is not listed, nothing is selected and Save_Click falls
        // back to Details.
        ListModeCombo.ItemsSource = new[]
        {
            new Choice<DocumentListMode>("Extra große Symbole", DocumentListMode.ExtraLargeIcons),
            new Choice<DocumentListMode>("Große Symbole", DocumentListMode.LargeIcons),
            new Choice<DocumentListMode>("Mittelgroße Symbole", DocumentListMode.MediumIcons),
            new Choice<DocumentListMode>("Kleine Symbole", DocumentListMode.SmallIcons),
            new Choice<DocumentListMode>("Liste", DocumentListMode.List),
            new Choice<DocumentListMode>("Details", DocumentListMode.Details),
            new Choice<DocumentListMode>("Kacheln", DocumentListMode.Tiles),
            new Choice<DocumentListMode>("Inhalt", DocumentListMode.Content)
        };
        ListModeCombo.DisplayMemberPath = "Title";
        ListModeCombo.SelectedValuePath = "Value";
        ListModeCombo.SelectedValue = ResultSettings.DocumentListMode;

        PaneArrangementCombo.ItemsSource = new[]
        {
            new Choice<DualPaneArrangement>("Nebeneinander", DualPaneArrangement.SideBySide),
            new Choice<DualPaneArrangement>("Untereinander", DualPaneArrangement.Stacked)
        };
        PaneArrangementCombo.DisplayMemberPath = "Title";
        PaneArrangementCombo.SelectedValuePath = "Value";
        PaneArrangementCombo.SelectedValue = ResultSettings.Layout.DualPaneArrangement;

        UiDensityCombo.ItemsSource = new[]
        {
            new Choice<UiDensityMode>("Windows-kompakt", UiDensityMode.WindowsCompact),
            new Choice<UiDensityMode>("Komfortabel / große Bedienelemente", UiDensityMode.Comfortable)
        };
        UiDensityCombo.DisplayMemberPath = "Title";
        UiDensityCombo.SelectedValuePath = "Value";
        UiDensityCombo.SelectedValue = ResultSettings.Layout.UiDensity;

        // Lists installed font family names once each, with duplicates removed and the names
        // sorted, both ignoring case, so the stored name can be matched by SelectedItem.
        PaneFontFamilyCombo.ItemsSource = Fonts.SystemFontFamilies
            .Select(family => family.Source)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // A stored family that is not installed leaves SelectedItem null, so the first listed font
        // is chosen instead. Save_Click then stores a name that really appears in the list.
        PaneFontFamilyCombo.SelectedItem = ResultSettings.Layout.PaneFontFamily;
        if (PaneFontFamilyCombo.SelectedItem is null && PaneFontFamilyCombo.Items.Count > 0)
            PaneFontFamilyCombo.SelectedIndex = 0;

        CommanderButtonDisplayCombo.ItemsSource = new[]
        {
            new Choice<CommanderButtonDisplayMode>("Icon + Text", CommanderButtonDisplayMode.IconAndText),
            new Choice<CommanderButtonDisplayMode>("Nur Text", CommanderButtonDisplayMode.TextOnly),
            new Choice<CommanderButtonDisplayMode>("Kurztext", CommanderButtonDisplayMode.ShortText),
            new Choice<CommanderButtonDisplayMode>("Nur Icon", CommanderButtonDisplayMode.IconOnly)
        };
        CommanderButtonDisplayCombo.DisplayMemberPath = "Title";
        CommanderButtonDisplayCombo.SelectedValuePath = "Value";
        CommanderButtonDisplayCombo.SelectedValue = ResultSettings.Layout.CommanderButtonDisplayMode;
        // Builds the editable order from the stored keys, keeping their sequence. Example: stored
        // Copy, Foo, Edit shows Kopieren then Bearbeiten, and Save_Click writes back only Copy and
        // Edit.
        foreach (var key in ResultSettings.Layout.CommanderButtonOrder)
        {
            if (CommanderButtonTitles.TryGetValue(key, out var title))
                _commanderButtonOrder.Add(new OrderItem(key, title));
        }
        CommanderButtonOrderList.ItemsSource = _commanderButtonOrder;
        foreach (var key in ResultSettings.Layout.DetailsColumnOrder)
        {
            if (DetailsColumnTitles.TryGetValue(key, out var title))
                _detailsColumnOrder.Add(new OrderItem(key, title));
        }
        DetailsColumnOrderList.ItemsSource = _detailsColumnOrder;

        // Fills a default fixed scan folder before the quick folders are copied and before any
        // control shows the folder.
        EnsureDefaultScanFolderForSettings();
        // A missing quick-folder list counts as empty, and every entry is cloned so edits stay
        // local until saving.
        foreach (var folder in ResultSettings.Scanner.QuickScanFolders ?? new List<ScanQuickFolderSettings>())
            _scanQuickFolders.Add(folder.Clone());
        ScanQuickFoldersList.ItemsSource = _scanQuickFolders;

        // Only one launch mode is offered, so any stored mode other than InternalWia leaves this
        // combo without a selection.
        ScannerModeCombo.ItemsSource = new[]
        {
            new ScannerLaunchModeOption("FL Scan by TORDAREX LABS", ScannerLaunchMode.InternalWia, "Direkter WIA/TWAIN/eSCL-Bildtransfer")
        };
        ScannerModeCombo.DisplayMemberPath = "Title";
        ScannerModeCombo.SelectedValuePath = "Mode";
        ScannerModeCombo.SelectedValue = ResultSettings.Scanner.DefaultLaunchMode;

        ScanFormatCombo.ItemsSource = new[]
        {
            new ScanOutputFormatOption("PDF – universell", ScanOutputFormat.Pdf, ".pdf"),
            new ScanOutputFormatOption("JPEG – klein für Fotos", ScanOutputFormat.Jpeg, ".jpg"),
            new ScanOutputFormatOption("PNG – verlustfrei", ScanOutputFormat.Png, ".png"),
            new ScanOutputFormatOption("TIFF – Archiv/Scan", ScanOutputFormat.Tiff, ".tif"),
            new ScanOutputFormatOption("BMP – unkomprimiert", ScanOutputFormat.Bmp, ".bmp")
        };
        ScanFormatCombo.DisplayMemberPath = "Title";
        ScanFormatCombo.SelectedValue = ResultSettings.Scanner.DefaultFormat;

        ScanDefaultInterfaceCombo.ItemsSource = new[]
        {
            new ScanInterfacePreferenceOption("Automatisch – WIA, TWAIN, Netzwerk", ScanInterfacePreference.Auto),
            new ScanInterfacePreferenceOption("WIA", ScanInterfacePreference.Wia),
            new ScanInterfacePreferenceOption("TWAIN", ScanInterfacePreference.Twain),
            new ScanInterfacePreferenceOption("eSCL / Netzwerk", ScanInterfacePreference.Escl)
        };
        ScanDefaultInterfaceCombo.DisplayMemberPath = "Title";
        ScanDefaultInterfaceCombo.SelectedValuePath = "Preference";
        ScanDefaultInterfaceCombo.SelectedValue = ResultSettings.Scanner.DefaultInterfacePreference;
        ScanDefaultPageSizeCombo.ItemsSource = new[]
        {
            new ScanPageSizeOption("Automatisch / voller Scanbereich", ScanPageSizeKind.Auto),
            new ScanPageSizeOption("A4", ScanPageSizeKind.A4),
            new ScanPageSizeOption("A5", ScanPageSizeKind.A5),
            new ScanPageSizeOption("Letter", ScanPageSizeKind.Letter),
            new ScanPageSizeOption("Legal", ScanPageSizeKind.Legal)
        };
        ScanDefaultPageSizeCombo.DisplayMemberPath = "Title";
        ScanDefaultPageSizeCombo.SelectedValuePath = "Size";
        ScanDefaultPageSizeCombo.SelectedValue = ResultSettings.Scanner.DefaultPageSize;
        ScanDefaultSourceCombo.ItemsSource = new[]
        {
            new ScanSourceKindOption("Automatisch", ScanSourceKind.Auto),
            new ScanSourceKindOption("Flachbett", ScanSourceKind.Flatbed),
            new ScanSourceKindOption("Dokumenteneinzug / ADF", ScanSourceKind.Feeder)
        };
        ScanDefaultSourceCombo.DisplayMemberPath = "Title";
        ScanDefaultSourceCombo.SelectedValuePath = "Source";
        ScanDefaultSourceCombo.SelectedValue = ResultSettings.Scanner.DefaultSourceKind;
        ScanDefaultColorCombo.ItemsSource = new[]
        {
            new ScanColorModeOption("Farbe", ScanColorMode.Color),
            new ScanColorModeOption("Graustufen", ScanColorMode.Grayscale),
            new ScanColorModeOption("Schwarzweiß", ScanColorMode.BlackWhite)
        };
        ScanDefaultColorCombo.DisplayMemberPath = "Title";
        ScanDefaultColorCombo.SelectedValuePath = "Mode";
        ScanDefaultColorCombo.SelectedValue = ResultSettings.Scanner.DefaultColorMode;
        // The DPI combo offers five fixed steps. A stored value outside them is shown as 300, for
        // example 250 shows 300, and SaveScannerDefaultsFromControls then stores 300.
        ScanDefaultDpiCombo.ItemsSource = new[] { 150, 200, 300, 400, 600 };
        ScanDefaultDpiCombo.SelectedItem = new[] { 150, 200, 300, 400, 600 }.Contains(ResultSettings.Scanner.DefaultDpi)
            ? ResultSettings.Scanner.DefaultDpi
            : 300;

        ScanSaveLocationModeCombo.ItemsSource = new[]
        {
            new Choice<ScanSaveLocationMode>("Aktuelles aktives Dateifenster", ScanSaveLocationMode.ActivePane),
            new Choice<ScanSaveLocationMode>("Festes Scan-Verzeichnis", ScanSaveLocationMode.FixedFolder)
        };
        ScanSaveLocationModeCombo.DisplayMemberPath = "Title";
        ScanSaveLocationModeCombo.SelectedValuePath = "Value";
        ScanSaveLocationModeCombo.SelectedValue = ResultSettings.Scanner.SaveLocationMode;
        // Each change of the save-location mode writes the mode into the settings and enables or
        // dims the fixed-folder panel.
        ScanSaveLocationModeCombo.SelectionChanged += (_, _) => UpdateScanSaveLocationUi();

        ScanCounterResetCombo.ItemsSource = new[]
        {
            new Choice<ScanCounterResetMode>("Nie – dauerhaft fortlaufend", ScanCounterResetMode.Never),
            new Choice<ScanCounterResetMode>("Täglich", ScanCounterResetMode.Daily),
            new Choice<ScanCounterResetMode>("Monatlich", ScanCounterResetMode.Monthly),
            new Choice<ScanCounterResetMode>("Jährlich", ScanCounterResetMode.Yearly)
        };
        ScanCounterResetCombo.DisplayMemberPath = "Title";
        ScanCounterResetCombo.SelectedValuePath = "Value";
        ScanCounterResetCombo.SelectedValue = ResultSettings.Scanner.CounterResetMode;
        // These handlers are attached only after the selections above are set, so setting the
        // initial values does not run them. The two calls that follow bring the panel state, the
        // file-name preview and the save-location hint in line with the loaded values.
        AdvancedScanSavingCheckBox.Click += (_, _) => UpdateAdvancedScanSavingUi();
        ScanCounterResetCombo.SelectionChanged += (_, _) => UpdateScanFileNamePreview();
        ScanFileNamePatternBox.TextChanged += (_, _) => UpdateScanFileNamePreview();
        UpdateAdvancedScanSavingUi();
        UpdateScanSaveLocationUi();

        PdfViewerModeCombo.ItemsSource = new[]
        {
            new Choice<ViewerMode>("DokumentenPilot PDF Studio", ViewerMode.PdfStudio),
            new Choice<ViewerMode>("Interner schneller PDF-Viewer", ViewerMode.Internal),
            new Choice<ViewerMode>("Windows-Standardprogramm", ViewerMode.SystemDefault),
            new Choice<ViewerMode>("Eigenes Programm", ViewerMode.CustomProgram)
        };
        PdfViewerModeCombo.DisplayMemberPath = "Title";
        PdfViewerModeCombo.SelectedValuePath = "Value";
        PdfViewerModeCombo.SelectedValue = ResultSettings.Viewer.PdfViewerMode;

        PdfEditorModeCombo.ItemsSource = new[]
        {
            new Choice<PdfEditorMode>("DokumentenPilot PDF Studio", PdfEditorMode.PdfStudio),
            new Choice<PdfEditorMode>("Windows-Standardprogramm", PdfEditorMode.SystemDefault),
            new Choice<PdfEditorMode>("Eigenes Programm", PdfEditorMode.CustomProgram)
        };
        PdfEditorModeCombo.DisplayMemberPath = "Title";
        PdfEditorModeCombo.SelectedValuePath = "Value";
        PdfEditorModeCombo.SelectedValue = ResultSettings.Viewer.PdfEditorMode;

        UpdateCurrentVersionText.Text = "Installierte Version: " + _updateService.CurrentVersion;
        // The last successful check is stored in UTC and shown in local time in day.month.year
        // format, or a notice when no check has run yet.
        UpdateLastCheckText.Text = ResultSettings.Updates.LastCheckUtc is null
            ? "Noch keine Updateprüfung durchgeführt."
            : "Letzte Prüfung: " + ResultSettings.Updates.LastCheckUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

        // Probes devices first and only then searches for scanner programs. The cancellation check
        // in between skips the second search when the window closed during the probe, because the
        // token is already disposed by then.
        Loaded += async (_, _) =>
        {
            await DetectInternalScannerDevicesAsync();
            if (_scannerDiscoveryCancellation.IsCancellationRequested) return; // closed during the device probe
            await DetectScannerProgramsAsync(selectBestWhenMissing: true);
        };
        Closed += (_, _) =>
        {
            // Cancels before disposing so that a running program search sees the cancellation and
            // ends through its OperationCanceledException branch.
            _scannerDiscoveryCancellation.Cancel();
            _scannerDiscoveryCancellation.Dispose();
        };
    }

    /// <summary>
    /// The edited clone of the settings. The caller reads it after the dialog returns true.
    /// </summary>
    public AppSettings ResultSettings { get; }
    public ObservableCollection<FileProgramAssociation> Associations { get; }
    public ObservableCollection<InstalledScannerSoftware> DetectedScannerPrograms { get; }
    /// <summary>
    /// Set by AddAssociation_Click to the newly added row. Nothing else in this class reads it.
    /// </summary>
    public FileProgramAssociation? SelectedAssociation { get; set; }

    /// <summary>
    /// Filled by the device probe. It also holds a saved TWAIN source that was not found, inserted
    /// at the top.
    /// </summary>
    public ObservableCollection<string> DetectedTwainSources { get; } = [];

    public ObservableCollection<ScanDeviceDescriptor> DetectedInternalScannerDevices { get; } = [];

    private void ApplyCompactFileManagerPreset_Click(object sender, RoutedEventArgs e)
        => ApplyFileManagerPreset(showTitles: false, showSearch: true, showQuickBar: true, showFunctionKeys: true);

    private void ApplyCommanderFileManagerPreset_Click(object sender, RoutedEventArgs e)
        => ApplyFileManagerPreset(showTitles: true, showSearch: true, showQuickBar: true, showFunctionKeys: true);

    private void ApplyMinimalFileManagerPreset_Click(object sender, RoutedEventArgs e)
        => ApplyFileManagerPreset(showTitles: false, showSearch: false, showQuickBar: false, showFunctionKeys: false);

    /// <summary>
    /// Every preset shows the secondary pane, turns off pane-layout sync and the header scanner
    /// controls, and enables the commander toolbar, function keys and all ten commander buttons.
    /// Only titles, search, quick bar and the function-key bar vary: Compact hides the titles,
    /// Commander shows everything, and Minimal hides all four.
    /// </summary>
    private void ApplyFileManagerPreset(bool showTitles, bool showSearch, bool showQuickBar, bool showFunctionKeys)
    {
        var layout = ResultSettings.Layout;
        layout.ShowSecondaryPane = true;
        layout.SynchronizePaneLayout = false;
        layout.ShowPaneTitles = showTitles;
        layout.ShowPaneSearch = showSearch;
        layout.ShowPaneQuickBar = showQuickBar;
        layout.ShowPaneHeaderScannerControls = false;
        layout.ShowCommanderToolbar = true;
        layout.ShowFunctionKeyBar = showFunctionKeys;
        layout.EnableCommanderFunctionKeys = true;
        layout.ShowCommanderPreviewButton = true;
        layout.ShowCommanderEditButton = true;
        layout.ShowCommanderCopyButton = true;
        layout.ShowCommanderMoveButton = true;
        layout.ShowCommanderNewFolderButton = true;
        layout.ShowCommanderRenameButton = true;
        layout.ShowCommanderDeleteButton = true;
        layout.ShowCommanderScanButton = true;
        layout.ShowCommanderImportButton = true;
        layout.ShowCommanderRefreshButton = true;

        // Explizit neu binden, damit alle eingefrorenen anfänglichen Binding-Kopien
        // im aktuell geöffneten Einstellungsfenster verworfen werden.
        DataContext = null;
        DataContext = ResultSettings;
    }

    /// <summary>
    /// The editor gets its own clone plus the preview callback, so it can preview intermediate
    /// themes. On OK its result is copied in and applied. On cancel the snapshot taken before
    /// opening is previewed again to undo those intermediate looks.
    /// </summary>
    private void OpenThemeEditor_Click(object sender, RoutedEventArgs e)
    {
        var before = ResultSettings.Theme.Clone();
        var editor = new ThemeEditorWindow(ResultSettings.Theme.Clone(), _previewTheme) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            ResultSettings.Theme = editor.ResultTheme.Clone();
            _previewTheme(ResultSettings.Theme);
        }
        else
        {
            _previewTheme(before);
        }
    }

    private void ApplyWindowsDark_Click(object sender, RoutedEventArgs e)
        => ApplyThemePresetPreservingSizing(ThemeSettings.CreateWindowsDark());

    private void ApplyWindowsLight_Click(object sender, RoutedEventArgs e)
        => ApplyThemePresetPreservingSizing(ThemeSettings.CreateWindowsLight());

    /// <summary>
    /// Keeps the user's font scale and density across a preset switch. Setting the slider raises
    /// its ValueChanged handler, which clamps the value and previews once more before the explicit
    /// preview below.
    /// </summary>
    private void ApplyThemePresetPreservingSizing(ThemeSettings preset)
    {
        var fontScale = ResultSettings.Theme.FontScale;
        var density = ResultSettings.Theme.Density;
        ResultSettings.Theme.ApplyFrom(preset);
        ResultSettings.Theme.FontScale = fontScale;
        ResultSettings.Theme.Density = density;
        FontScaleSlider.Value = fontScale;
        _previewTheme(ResultSettings.Theme);
    }

    private void MoveCommanderButtonUp_Click(object sender, RoutedEventArgs e)
        => MoveOrderItem(_commanderButtonOrder, CommanderButtonOrderList, -1);

    private void MoveCommanderButtonDown_Click(object sender, RoutedEventArgs e)
        => MoveOrderItem(_commanderButtonOrder, CommanderButtonOrderList, 1);

    private void MoveDetailsColumnUp_Click(object sender, RoutedEventArgs e)
        => MoveOrderItem(_detailsColumnOrder, DetailsColumnOrderList, -1);

    private void MoveDetailsColumnDown_Click(object sender, RoutedEventArgs e)
        => MoveOrderItem(_detailsColumnOrder, DetailsColumnOrderList, 1);

    /// <summary>
    /// Moves the selected item one place up (-1) or down (+1) and does nothing at the ends.
    /// Example: with three items, index 0 up gives target -1 and returns, while index 1 down moves
    /// the item to 2. The item is then reselected and scrolled into view so repeated clicks keep
    /// moving the same item.
    /// </summary>
    private static void MoveOrderItem(ObservableCollection<OrderItem> collection, ListBox listBox, int direction)
    {
        if (listBox.SelectedItem is not OrderItem item)
            return;

        var index = collection.IndexOf(item);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= collection.Count)
            return;

        collection.Move(index, target);
        listBox.SelectedItem = item;
        listBox.ScrollIntoView(item);
    }

    /// <summary>
    /// Applies the default theme but keeps the current font scale, density and corner radius, then
    /// syncs the slider and previews.
    /// </summary>
    private void ApplyRecommendedDarkMode_Click(object sender, RoutedEventArgs e)
    {
        var fontScale = ResultSettings.Theme.FontScale;
        var density = ResultSettings.Theme.Density;
        var corner = ResultSettings.Theme.CornerRadius;
        var recommended = ThemeSettings.CreateDefault();
        recommended.FontScale = fontScale;
        recommended.Density = density;
        recommended.CornerRadius = corner;
        ResultSettings.Theme.ApplyFrom(recommended);
        FontScaleSlider.Value = fontScale;
        _previewTheme(ResultSettings.Theme);
    }

    private void FontScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while the DataContext is not the settings object, for example during the brief
        // null in ApplyFileManagerPreset, so slider events at that moment change nothing.
        if (DataContext is not AppSettings settings)
            return;
        // The scale is kept between 0.85 and 1.30. A slider value of 1.5, for example, stores
        // 1.30.
        settings.Theme.FontScale = Math.Clamp(e.NewValue, 0.85, 1.30);
        _previewTheme(settings.Theme);
    }

    private void PickPdfViewer_Click(object sender, RoutedEventArgs e)
    {
        // PickProgram returns null on cancel, which leaves the stored path and the text box
        // unchanged.
        var path = PickProgram(ResultSettings.Viewer.CustomPdfViewerPath);
        if (path is null)
            return;

        ResultSettings.Viewer.CustomPdfViewerPath = path;
        PdfViewerPathBox.Text = path;
    }

    private void PickPdfEditor_Click(object sender, RoutedEventArgs e)
    {
        var path = PickProgram(ResultSettings.Viewer.PdfEditorPath);
        if (path is null)
            return;

        ResultSettings.Viewer.PdfEditorPath = path;
        PdfEditorPathBox.Text = path;
    }

    /// <summary>
    /// The null checks make the method return quietly if it runs before the panel or ResultSettings
    /// exists. Otherwise the checkbox state goes into the settings, the options panel follows it,
    /// and the preview is refreshed because advanced saving may change the name.
    /// </summary>
    private void UpdateAdvancedScanSavingUi()
    {
        if (AdvancedScanSavingOptionsPanel is null || ResultSettings is null)
            return;

        ResultSettings.Scanner.EnableAdvancedScanSaving = AdvancedScanSavingCheckBox.IsChecked == true;
        AdvancedScanSavingOptionsPanel.IsEnabled = ResultSettings.Scanner.EnableAdvancedScanSaving;
        UpdateScanFileNamePreview();
    }

    /// <summary>
    /// Reads the mode from the combo only when the selection is a ScanSaveLocationMode; otherwise
    /// it keeps the stored mode. In active-pane mode the fixed-folder panel is disabled and dimmed
    /// to 0.58 opacity.
    /// </summary>
    private void UpdateScanSaveLocationUi()
    {
        if (ResultSettings is null || ScanSaveLocationModeCombo is null)
            return;

        if (ScanSaveLocationModeCombo.SelectedValue is ScanSaveLocationMode mode)
            ResultSettings.Scanner.SaveLocationMode = mode;

        var useFixedFolder = ResultSettings.Scanner.SaveLocationMode == ScanSaveLocationMode.FixedFolder;
        if (FixedScanSaveFolderPanel is not null)
        {
            FixedScanSaveFolderPanel.IsEnabled = useFixedFolder;
            FixedScanSaveFolderPanel.Opacity = useFixedFolder ? 1 : 0.58;
        }

        if (ScanSaveLocationHintText is not null)
        {
            ScanSaveLocationHintText.Text = useFixedFolder
                ? "Jeder fertige Scan wird in das unten ausgewählte Verzeichnis geschrieben. Dateiname und Zähler folgen deinen Regeln."
                : "Der Scan wird in dem Dateifenster gespeichert, das beim Start des Scans aktiv ist – links oder rechts. Ist „nach Dateinamen fragen“ aktiv, gibst du den Namen vor dem Speichern ein; sonst gelten die Variablenregeln.";
        }
    }

    /// <summary>
    /// Fills in a fixed scan folder only when none is set and a library path exists. It prefers
    /// Posteingang\Scans under the library root if that folder exists, and otherwise uses Scans
    /// under the root without creating it. An unusable library path leaves the folder empty.
    /// </summary>
    private void EnsureDefaultScanFolderForSettings()
    {
        if (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.FixedSaveFolder))
            return;
        if (string.IsNullOrWhiteSpace(ResultSettings.LibraryPath))
            return;

        try
        {
            var libraryRoot = Path.GetFullPath(ResultSettings.LibraryPath);
            var preferred = Path.Combine(libraryRoot, "Posteingang", "Scans");
            ResultSettings.Scanner.FixedSaveFolder = Directory.Exists(preferred)
                ? preferred
                : Path.Combine(libraryRoot, "Scans");
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
    }

    /// <summary>
    /// Copies the pattern text and reset mode into the settings first, because the preview is
    /// computed from the settings, not from the controls.
    /// </summary>
    private void UpdateScanFileNamePreview()
    {
        if (ScanFileNamePreviewText is null || ResultSettings is null)
            return;

        if (ScanFileNamePatternBox is not null)
            ResultSettings.Scanner.FileNamePattern = ScanFileNamePatternBox.Text;
        if (ScanCounterResetCombo?.SelectedValue is ScanCounterResetMode resetMode)
            ResultSettings.Scanner.CounterResetMode = resetMode;

        // Any failure while building the preview shows a fixed fallback name, so a half-typed
        // pattern never breaks typing in the box.
        try
        {
            ScanFileNamePreviewText.Text = ScanFileNamingService.CreatePreview(ResultSettings.Scanner, DateTime.Now);
        }
        catch
        {
            ScanFileNamePreviewText.Text = "Scan.pdf";
        }
    }

        /// <summary>
        /// The dialog starts in the current fixed folder only if that folder exists, and the using
        /// statement disposes it when the method ends.
        /// </summary>
        private void PickFixedScanSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Standardordner für neue Scans auswählen",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(ResultSettings.Scanner.FixedSaveFolder)
                ? ResultSettings.Scanner.FixedSaveFolder
                : string.Empty,
            ShowNewFolderButton = true,
        };

        if (dialog.ShowDialog() != Forms.DialogResult.OK)
            return;

        ResultSettings.Scanner.FixedSaveFolder = dialog.SelectedPath;
        FixedScanSaveFolderBox.Text = dialog.SelectedPath;
    }

    private void AddScanQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        // The limit of 12 is checked before the dialog opens. Save_Click also keeps only the first
        // 12 entries.
        if (_scanQuickFolders.Count >= 12)
        {
            System.Windows.MessageBox.Show(
                this,
                "Es können maximal 12 Scan-Direktordner angelegt werden.",
                "Scan-Direktordner",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Ordner für einen neuen Scan-Direktbutton auswählen",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(ResultSettings.Scanner.FixedSaveFolder)
                ? ResultSettings.Scanner.FixedSaveFolder
                : string.Empty,
            ShowNewFolderButton = true,
        };

        if (dialog.ShowDialog() != Forms.DialogResult.OK)
            return;

        var path = dialog.SelectedPath;
        // Duplicates are compared through PathsEqual, so the same folder written with different
        // case or relative parts is rejected.
        if (_scanQuickFolders.Any(item => PathsEqual(item.FolderPath, path)))
        {
            System.Windows.MessageBox.Show(
                this,
                "Dieser Ordner ist bereits als Scan-Direktordner eingetragen.",
                "Scan-Direktordner",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // New entries start enabled and are named after the folder's last path segment.
        _scanQuickFolders.Add(new ScanQuickFolderSettings
        {
            IsEnabled = true,
            Name = GetDefaultQuickFolderName(path),
            FolderPath = path
        });
    }

    private void PickScanQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row's quick-folder object, so the edit applies
        // to that entry only.
        if (sender is not FrameworkElement element || element.DataContext is not ScanQuickFolderSettings quickFolder)
            return;

        using var picker = new Forms.FolderBrowserDialog
        {
            Description = "Zielordner für diesen Scan-Direktbutton auswählen",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(quickFolder.FolderPath) ? quickFolder.FolderPath : string.Empty,
            ShowNewFolderButton = true,
        };

        if (picker.ShowDialog() != Forms.DialogResult.OK)
            return;

        // The duplicate check skips the entry being edited, so choosing its current folder again
        // is allowed.
        if (_scanQuickFolders.Any(item => item != quickFolder && PathsEqual(item.FolderPath, picker.SelectedPath)))
        {
            System.Windows.MessageBox.Show(
                this,
                "Dieser Ordner ist bereits als Scan-Direktordner eingetragen.",
                "Scan-Direktordner",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        quickFolder.FolderPath = picker.SelectedPath;
        if (string.IsNullOrWhiteSpace(quickFolder.Name))
            quickFolder.Name = GetDefaultQuickFolderName(picker.SelectedPath);
        // Refreshes the list so the rows show the changed path and, where it was filled in, the
        // new name.
        ScanQuickFoldersList.Items.Refresh();
    }

    private void RemoveScanQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ScanQuickFolderSettings quickFolder })
            _scanQuickFolders.Remove(quickFolder);
    }

    /// <summary>
    /// Trailing separators are trimmed so a path ending in a separator still yields its last folder
    /// name, for example Scans. A drive root or an empty path yields no name, and the fixed label
    /// Scan-Ziel is used instead, as it is for invalid paths.
    /// </summary>
    private static string GetDefaultQuickFolderName(string path)
    {
        try
        {
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(name) ? "Scan-Ziel" : name;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "Scan-Ziel";
        }
    }

    /// <summary>
    /// Blank input never counts as equal, so two empty entries are not reported as duplicates.
    /// Otherwise both paths are expanded to full paths and compared ignoring case, so c:\scans and
    /// C:\Temp\..\Scans match.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        try
        {
            return Path.GetFullPath(first).Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the current combo values into the clone and makes sure a fixed folder exists and is
    /// set before opening a test scan window into that folder. The window receives the clone with
    /// persistSettings false. On success it lists the output files and probes devices again. File
    /// and argument errors become a warning box.
    /// </summary>
    private async void TestFLScan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveScannerDefaultsFromControls();
            EnsureDefaultScanFolderForSettings();
            var outputFolder = ResultSettings.Scanner.FixedSaveFolder;
            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new DirectoryNotFoundException("Bitte zuerst einen Standard-Scanordner auswählen.");

            Directory.CreateDirectory(outputFolder);
            var window = new FLScanWindow(
                ResultSettings,
                new SettingsService(new AppPaths()),
                _scanService,
                _scanPipelineService,
                outputFolder,
                camera: false,
                persistSettings: false)
            { Owner = this, Title = "FL Scan – Testscan" };

            if (window.ShowDialog() == true && window.OutputPaths.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    "Testscan erfolgreich gespeichert:\n\n" + string.Join("\n", window.OutputPaths),
                    "FL Scan – Test erfolgreich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                await DetectInternalScannerDevicesAsync();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.MessageBox.Show(exception.Message, "FL Scan – Testscan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each combo is copied only when its selection has the expected type, so an empty selection
    /// keeps the stored value. The two checkboxes are always copied, and an unchecked or
    /// indeterminate box counts as false.
    /// </summary>
    private void SaveScannerDefaultsFromControls()
    {
        if (ScanDefaultInterfaceCombo.SelectedValue is ScanInterfacePreference preference)
            ResultSettings.Scanner.DefaultInterfacePreference = preference;
        if (ScanDefaultSourceCombo.SelectedValue is ScanSourceKind source)
            ResultSettings.Scanner.DefaultSourceKind = source;
        if (ScanDefaultColorCombo.SelectedValue is ScanColorMode color)
            ResultSettings.Scanner.DefaultColorMode = color;
        if (ScanDefaultDpiCombo.SelectedItem is int dpi)
            ResultSettings.Scanner.DefaultDpi = dpi;
        if (ScanDefaultPageSizeCombo.SelectedValue is ScanPageSizeKind pageSize)
            ResultSettings.Scanner.DefaultPageSize = pageSize;
        ResultSettings.Scanner.DefaultDuplex = ScanDefaultDuplexCheckBox.IsChecked == true;
        ResultSettings.Scanner.ShowTwainDriverUi = ScanDefaultDriverUiCheckBox.IsChecked == true;
        SavePreferredInternalScannerFromControls();
    }

    /// <summary>
    /// Stores id, name and driver of the chosen direct device. For a TWAIN device its name also
    /// becomes the preferred TWAIN source, so both pickers agree.
    /// </summary>
    private void SavePreferredInternalScannerFromControls()
    {
        if (InternalScannerDeviceCombo?.SelectedItem is not ScanDeviceDescriptor device)
            return;
        ResultSettings.Scanner.PreferredDirectDeviceId = device.Id;
        ResultSettings.Scanner.PreferredDirectDeviceName = device.Name;
        ResultSettings.Scanner.PreferredDirectDeviceDriver = device.Driver;
        if (device.Driver == ScanDriverKind.Twain)
            ResultSettings.Scanner.PreferredTwainSource = device.Name;
    }

    private void InternalScannerDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SavePreferredInternalScannerFromControls();
    }

    private async void DetectInternalScannerDevices_Click(object sender, RoutedEventArgs e)
    {
        await DetectInternalScannerDevicesAsync();
    }

    /// <summary>
    /// The null checks skip the probe when the status text or button does not exist yet. The probe
    /// has its own 12-second timeout, separate from the window's token. The button stays disabled
    /// until the finally block re-enables it.
    /// </summary>
    private async Task DetectInternalScannerDevicesAsync()
    {
        if (InternalScannerDetectionStatusText is null || DetectInternalScannerDevicesButton is null)
            return;

        InternalScannerDetectionStatusText.Text = "WIA-, TWAIN- und eSCL-Geräte werden gesucht …";
        DetectInternalScannerDevicesButton.IsEnabled = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var availability = await _scanService.ProbeDevicesAsync(timeout.Token);
            DetectedInternalScannerDevices.Clear();
            // A null device list counts as empty. Devices are sorted WIA first, then TWAIN, then
            // all other drivers, and by name within each group.
            foreach (var device in (availability.Devices ?? Array.Empty<ScanDeviceDescriptor>())
                         .OrderBy(device => device.Driver == ScanDriverKind.Wia ? 0 : device.Driver == ScanDriverKind.Twain ? 1 : 2)
                         .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                DetectedInternalScannerDevices.Add(device);
            }

            InternalScannerDeviceCombo.ItemsSource = DetectedInternalScannerDevices;
            // A saved device matches only when its driver is equal and either its id (ignoring
            // case) or its name matches. Without a match the first device is selected, or none
            // when the list is empty.
            var preferred = DetectedInternalScannerDevices.FirstOrDefault(device =>
                ResultSettings.Scanner.PreferredDirectDeviceDriver == device.Driver
                && ((!string.IsNullOrWhiteSpace(ResultSettings.Scanner.PreferredDirectDeviceId)
                     && device.Id.Equals(ResultSettings.Scanner.PreferredDirectDeviceId, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.PreferredDirectDeviceName)
                        && device.Name.Equals(ResultSettings.Scanner.PreferredDirectDeviceName, StringComparison.CurrentCultureIgnoreCase))));
            InternalScannerDeviceCombo.SelectedItem = preferred ?? DetectedInternalScannerDevices.FirstOrDefault();
            // Writes the selection back even when setting SelectedItem raised no SelectionChanged,
            // so the stored preferred device always follows what the combo shows.
            SavePreferredInternalScannerFromControls();

            DetectedTwainSources.Clear();
            foreach (var source in availability.TwainSources ?? Array.Empty<string>())
                DetectedTwainSources.Add(source);
            // A saved TWAIN source that the probe did not find is still put at the top of the
            // list, so the user's choice stays visible and selected.
            if (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.PreferredTwainSource)
                && !DetectedTwainSources.Contains(ResultSettings.Scanner.PreferredTwainSource, StringComparer.CurrentCultureIgnoreCase))
            {
                DetectedTwainSources.Insert(0, ResultSettings.Scanner.PreferredTwainSource);
            }

            TwainSourceCombo.ItemsSource = DetectedTwainSources;
            TwainSourceCombo.SelectedItem = ResultSettings.Scanner.PreferredTwainSource;
            if (TwainSourceCombo.SelectedItem is null && DetectedTwainSources.Count > 0)
                TwainSourceCombo.SelectedIndex = 0;

            InternalScannerDetectionStatusText.Text = availability.Detail;
            if (!availability.ScannerAvailable)
            {
                // When no scanner is available, a hint about drivers and network scanners is
                // appended to the probe's detail text.
                InternalScannerDetectionStatusText.Text += " · Für USB-Scanner wird ein WIA/TWAIN-Treiber benötigt; "
                                                          + "kompatible Netzwerkscanner können zusätzlich über eSCL gefunden werden.";
            }
        }
        catch (OperationCanceledException)
        {
            InternalScannerDetectionStatusText.Text = "Scanner-Suche hat zu lange gedauert. Bitte erneut suchen oder Treiber prüfen.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            InternalScannerDetectionStatusText.Text = "Interne Scanner-Suche fehlgeschlagen: " + exception.Message;
        }
        finally
        {
            DetectInternalScannerDevicesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only a string selection is stored; a cleared selection keeps the old source.
    /// </summary>
    private void TwainSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TwainSourceCombo.SelectedItem is string selectedSource)
            ResultSettings.Scanner.PreferredTwainSource = selectedSource;
    }

    /// <summary>
    /// The program name is derived from the file name, for example C:\Tools\scan.exe gives scan.
    /// </summary>
    private void PickScannerProgram_Click(object sender, RoutedEventArgs e)
    {
        var path = PickProgram(ResultSettings.Scanner.VendorProgramPath);
        if (path is null)
            return;

        ResultSettings.Scanner.VendorProgramPath = path;
        ResultSettings.Scanner.VendorProgramName = Path.GetFileNameWithoutExtension(path);
        ScannerProgramPathBox.Text = path;
    }

    private async void DetectScannerPrograms_Click(object sender, RoutedEventArgs e)
        => await DetectScannerProgramsAsync(selectBestWhenMissing: true);

    /// <summary>
    /// The search uses the window token, so closing the window ends it. ChooseBest picks among the
    /// results using the current path, and that candidate is selected and scrolled into view. It is
    /// applied automatically only when the caller asks for it, auto-detection is enabled and the
    /// current path cannot be launched.
    /// </summary>
    private async Task DetectScannerProgramsAsync(bool selectBestWhenMissing)
    {
        ScannerDetectionStatusText.Text = "Installierte Scannerprogramme werden gesucht …";
        DetectScannerProgramsButton.IsEnabled = false;
        try
        {
            var detected = await _scannerSoftwareDiscoveryService.DetectAsync(_scannerDiscoveryCancellation.Token);
            DetectedScannerPrograms.Clear();
            foreach (var candidate in detected)
                DetectedScannerPrograms.Add(candidate);

            var best = _scannerSoftwareDiscoveryService.ChooseBest(detected, ResultSettings.Scanner.VendorProgramPath);
            if (best is not null)
            {
                ScannerSoftwareList.SelectedItem = best;
                ScannerSoftwareList.ScrollIntoView(best);

                if (selectBestWhenMissing
                    && ResultSettings.Scanner.AutoDetectVendorSoftware
                    && !ScannerSoftwareDiscoveryService.IsLaunchableTarget(ResultSettings.Scanner.VendorProgramPath))
                {
                    ApplyDetectedScannerSoftware(best);
                }
            }

            // The status text depends on the count: a no-results hint for 0, a singular message
            // for 1, and the count with a note about the preselection otherwise.
            ScannerDetectionStatusText.Text = detected.Count switch
            {
                0 => "Keine eindeutig startbare Scanner-App gefunden. Der interne WIA/TWAIN-Weg bleibt verfügbar; eine EXE kann unten manuell gewählt werden.",
                1 => "1 startbares Scannerprogramm erkannt.",
                _ => $"{detected.Count} startbare Scannerprogramme erkannt. Das passendste ist vorausgewählt."
            };
        }
        catch (OperationCanceledException)
        {
            // Reached when the window token is cancelled, which happens when the window closes.
            ScannerDetectionStatusText.Text = "Suche beendet.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ScannerDetectionStatusText.Text = "Die Suche war nicht vollständig: " + exception.Message;
        }
        finally
        {
            DetectScannerProgramsButton.IsEnabled = true;
        }
    }

    private void UseDetectedScannerSoftware_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InstalledScannerSoftware candidate })
            ApplyDetectedScannerSoftware(candidate);
    }

    private void ScannerSoftwareList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ScannerSoftwareList.SelectedItem is InstalledScannerSoftware candidate)
            ApplyDetectedScannerSoftware(candidate);
    }

    /// <summary>
    /// Stores the candidate's executable and display name, and updates the path box and status
    /// text, which are not bound to these settings.
    /// </summary>
    private void ApplyDetectedScannerSoftware(InstalledScannerSoftware candidate)
    {
        ResultSettings.Scanner.VendorProgramPath = candidate.ExecutablePath;
        ResultSettings.Scanner.VendorProgramName = candidate.DisplayName;
        ScannerProgramPathBox.Text = candidate.ExecutablePath;
        ScannerDetectionStatusText.Text = "Verwendet wird: " + candidate.DisplayName;
    }

    private void PickPrimaryStartupFolder_Click(object sender, RoutedEventArgs e)
    {
        // Picks the left pane's start folder. A cancelled dialog returns null and changes nothing.
        var path = PickStartupFolder(ResultSettings.Layout.PrimaryStartupFolderPath, "Startordner für das linke Dateifenster auswählen");
        if (path is null)
            return;

        ResultSettings.Layout.PrimaryStartupFolderPath = path;
        PrimaryStartupFolderBox.Text = path;
    }

    private void PickSecondaryStartupFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = PickStartupFolder(ResultSettings.Layout.SecondaryStartupFolderPath, "Startordner für das rechte Dateifenster auswählen");
        if (path is null)
            return;

        ResultSettings.Layout.SecondaryStartupFolderPath = path;
        SecondaryStartupFolderBox.Text = path;
    }

    /// <summary>
    /// Opens in the current folder only if it is set and exists, and returns null on cancel so
    /// callers can keep the old value.
    /// </summary>
    private static string? PickStartupFolder(string? current, string title)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            InitialDirectory = !string.IsNullOrWhiteSpace(current) && Directory.Exists(current) ? current : string.Empty,
            ShowNewFolderButton = true
        };

        return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Same pattern as the other folder pickers: a cancelled dialog keeps the stored output folder,
    /// and OK updates both the setting and its text box.
    /// </summary>
    private void PickScannerOutput_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Ausgabeordner der Scanner-Software auswählen",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(ResultSettings.Scanner.OutputFolder) ? ResultSettings.Scanner.OutputFolder : string.Empty,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() != Forms.DialogResult.OK)
            return;

        ResultSettings.Scanner.OutputFolder = dialog.SelectedPath;
        ScannerOutputPathBox.Text = dialog.SelectedPath;
    }

    private void AddAssociation_Click(object sender, RoutedEventArgs e)
    {
        // New rows start with .docx as a placeholder extension. They are selected and scrolled
        // into view so the user can edit them at once.
        var item = new FileProgramAssociation { Extension = ".docx" };
        Associations.Add(item);
        SelectedAssociation = item;
        AssociationList.SelectedItem = item;
        AssociationList.ScrollIntoView(item);
    }

    private void PickAssociationViewer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FileProgramAssociation item })
            return;
        // A cancelled file dialog returns null, and the ?? keeps the existing viewer path.
        item.ViewerPath = PickProgram(item.ViewerPath) ?? item.ViewerPath;
        // Redraws the rows so the changed path shows in the list.
        AssociationList.Items.Refresh();
    }

    private void PickAssociationEditor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FileProgramAssociation item })
            return;
        item.EditorPath = PickProgram(item.EditorPath) ?? item.EditorPath;
        AssociationList.Items.Refresh();
    }

    private void RemoveAssociation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: FileProgramAssociation item })
            Associations.Remove(item);
    }

    /// <summary>
    /// Forces a check and maps the service's resulting status to a status line. The button stays
    /// disabled until the finally block runs.
    /// </summary>
    private async void CheckUpdatesNow_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesNowButton.IsEnabled = false;
        UpdateCheckStatusText.Text = "TORDAREX LABS prüft auf eine neue Version …";
        try
        {
            await _updateService.CheckForUpdatesAsync(force: true);
            var snapshot = _updateService.Current;
            UpdateCheckStatusText.Text = snapshot.Status switch
            {
                AppUpdateStatus.Current => "Aktuell – Version " + _updateService.CurrentVersion + " ist installiert.",
                AppUpdateStatus.Available => snapshot.Title,
                AppUpdateStatus.Downloading => snapshot.Title + " – " + snapshot.Detail,
                AppUpdateStatus.ReadyToInstall => snapshot.Title + ". Die Installation kann im Hauptfenster gestartet werden.",
                AppUpdateStatus.Error => "Prüfung fehlgeschlagen: " + snapshot.Detail,
                _ => snapshot.Detail
            };
            // The timestamp advances only when the check did not end in an error; see the helper
            // below.
            ResultSettings.Updates.LastCheckUtc = _settingsLastCheckFromService();
            UpdateLastCheckText.Text = ResultSettings.Updates.LastCheckUtc is null
                ? "Noch keine erfolgreiche Updateprüfung."
                : "Letzte Prüfung: " + ResultSettings.Updates.LastCheckUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
        finally
        {
            CheckUpdatesNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// On Error it returns the previous timestamp, so a failed check never counts as the last
    /// check. Any other status gives the current UTC time.
    /// </summary>
    private DateTimeOffset? _settingsLastCheckFromService()
    {
        return _updateService.Current.Status == AppUpdateStatus.Error
            ? ResultSettings.Updates.LastCheckUtc
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Steps run in order and each failed check shows a message and returns, leaving the dialog
    /// open. Values copied before the failing check are already in the clone at that point. Each
    /// combo falls back to a fixed default when it has no typed selection.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ResultSettings.Telemetry.ConsentAsked = true;
        SaveScannerDefaultsFromControls();
        ResultSettings.Layout.DualPaneArrangement = PaneArrangementCombo.SelectedValue is DualPaneArrangement arrangement
            ? arrangement
            : DualPaneArrangement.SideBySide;
        ResultSettings.Layout.UiDensity = UiDensityCombo.SelectedValue is UiDensityMode density
            ? density
            : UiDensityMode.Comfortable;
        // The pane split ratio is kept between 0.15 and 0.85, for example 0.9 becomes 0.85.
        ResultSettings.Layout.DualPaneRatio = Math.Clamp(PaneRatioSlider.Value, 0.15, 0.85);
        ResultSettings.Layout.PaneFontFamily = PaneFontFamilyCombo.SelectedItem as string ?? "Segoe UI Variable Text";
        ResultSettings.Layout.CommanderButtonDisplayMode = CommanderButtonDisplayCombo.SelectedValue is CommanderButtonDisplayMode commanderButtonDisplayMode
            ? commanderButtonDisplayMode
            : CommanderButtonDisplayMode.IconAndText;
        ResultSettings.Layout.CommanderButtonOrder = _commanderButtonOrder.Select(item => item.Key).ToList();
        ResultSettings.Layout.DetailsColumnOrder = _detailsColumnOrder.Select(item => item.Key).ToList();
        // Font sizes are clamped to 8–20 for panes and 8–18 for the commander and details headers.
        ResultSettings.Layout.PaneFontSize = Math.Clamp(ResultSettings.Layout.PaneFontSize, 8, 20);
        ResultSettings.Layout.CommanderFontSize = Math.Clamp(ResultSettings.Layout.CommanderFontSize, 8, 18);
        ResultSettings.Layout.DetailsHeaderFontSize = Math.Clamp(ResultSettings.Layout.DetailsHeaderFontSize, 8, 18);
        // A name width of zero or less is stored as 0. Any other value is clamped to 120–900, so
        // 50 becomes 120.
        ResultSettings.Layout.DetailsNameWidth = ResultSettings.Layout.DetailsNameWidth <= 0
            ? 0
            : Math.Clamp(ResultSettings.Layout.DetailsNameWidth, 120, 900);
        ResultSettings.Layout.DetailsModifiedWidth = Math.Clamp(ResultSettings.Layout.DetailsModifiedWidth, 70, 420);
        ResultSettings.Layout.DetailsKindWidth = Math.Clamp(ResultSettings.Layout.DetailsKindWidth, 60, 320);
        ResultSettings.Layout.DetailsSizeWidth = Math.Clamp(ResultSettings.Layout.DetailsSizeWidth, 56, 220);
        ResultSettings.DocumentListMode = ListModeCombo.SelectedValue is DocumentListMode mode ? mode : DocumentListMode.Details;
        ResultSettings.Viewer.PdfViewerMode = PdfViewerModeCombo.SelectedValue is ViewerMode viewerMode ? viewerMode : ViewerMode.PdfStudio;
        ResultSettings.Viewer.PdfEditorMode = PdfEditorModeCombo.SelectedValue is PdfEditorMode editorMode ? editorMode : PdfEditorMode.PdfStudio;

        // A custom viewer or editor must point to an existing file. The scanner program must pass
        // the discovery service's launch check, but only when a path is entered.
        if (ResultSettings.Viewer.PdfViewerMode == ViewerMode.CustomProgram
            && !IsExistingProgram(ResultSettings.Viewer.CustomPdfViewerPath))
        {
            System.Windows.MessageBox.Show(this, "Bitte wähle ein vorhandenes Programm für die PDF-Anzeige aus.", "PDF-Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ResultSettings.Viewer.PdfEditorMode == PdfEditorMode.CustomProgram
            && !IsExistingProgram(ResultSettings.Viewer.PdfEditorPath))
        {
            System.Windows.MessageBox.Show(this, "Das eingetragene PDF-Bearbeitungsprogramm wurde nicht gefunden.", "PDF-Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.VendorProgramPath)
            && !ScannerSoftwareDiscoveryService.IsLaunchableTarget(ResultSettings.Scanner.VendorProgramPath))
        {
            System.Windows.MessageBox.Show(this, "Das eingetragene Scanner-Programm wurde nicht gefunden.", "Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rebuilds the association list. Blank extensions are dropped, invalid file-name
        // characters are rejected, duplicates are detected ignoring case, and any viewer or editor
        // path that is set must exist. Each kept row is cloned with its normalized extension.
        var associations = new List<FileProgramAssociation>();
        var knownExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Associations)
        {
            var extension = item.NormalizedExtension;
            if (string.IsNullOrWhiteSpace(extension))
                continue;

            if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || extension.Contains(Path.DirectorySeparatorChar))
            {
                System.Windows.MessageBox.Show(this, $"'{item.Extension}' ist keine gültige Dateiendung.", "Programmzuordnung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!knownExtensions.Add(extension))
            {
                System.Windows.MessageBox.Show(this, $"Für {extension} wurde mehr als eine Zuordnung eingetragen.", "Programmzuordnung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if ((!string.IsNullOrWhiteSpace(item.ViewerPath) && !IsExistingProgram(item.ViewerPath))
                || (!string.IsNullOrWhiteSpace(item.EditorPath) && !IsExistingProgram(item.EditorPath)))
            {
                System.Windows.MessageBox.Show(this, $"Mindestens ein Programm für {extension} wurde nicht gefunden.", "Programmzuordnung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var clone = item.Clone();
            clone.Extension = extension;
            associations.Add(clone);
        }

        ResultSettings.Viewer.FileAssociations = associations;
        // Set to false on every save.
        ResultSettings.Scanner.AddOutputFolderAsWorkspace = false;
        // A blank pattern falls back to the default date-and-counter pattern; any other pattern is
        // trimmed.
        ResultSettings.Scanner.FileNamePattern = string.IsNullOrWhiteSpace(ResultSettings.Scanner.FileNamePattern)
            ? "Scan_{Datum}_{Zaehler:0000}"
            : ResultSettings.Scanner.FileNamePattern.Trim();
        // Keeps the counter between 1 and 999999999, so 0 becomes 1. The comparison below uses
        // this clamped value.
        ResultSettings.Scanner.NextFileNameCounter = Math.Clamp(ResultSettings.Scanner.NextFileNameCounter, 1, 999999999);
        // A counter typed here counts as set for the current period (see ScanFileNamingService.CurrentCounter).
        if (ResultSettings.Scanner.NextFileNameCounter != _initialFileNameCounter) ResultSettings.Scanner.FileNameCounterPeriodKey = string.Empty;
        // Without a typed selection the stored mode is kept.
        ResultSettings.Scanner.SaveLocationMode = ScanSaveLocationModeCombo.SelectedValue is ScanSaveLocationMode saveLocationMode
            ? saveLocationMode
            : ResultSettings.Scanner.SaveLocationMode;
        // In fixed-folder mode the folder must be set, is expanded to a full path and is created.
        // In the other mode it is only expanded, and an unusable path is cleared without any
        // message.
        if (ResultSettings.Scanner.SaveLocationMode == ScanSaveLocationMode.FixedFolder)
        {
            if (string.IsNullOrWhiteSpace(ResultSettings.Scanner.FixedSaveFolder))
            {
                System.Windows.MessageBox.Show(this, "Bitte das feste Scan-Verzeichnis auswählen.", "Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                ResultSettings.Scanner.FixedSaveFolder = Path.GetFullPath(ResultSettings.Scanner.FixedSaveFolder);
                Directory.CreateDirectory(ResultSettings.Scanner.FixedSaveFolder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                System.Windows.MessageBox.Show(this, "Das feste Scan-Verzeichnis konnte nicht angelegt oder geöffnet werden.\n\n" + exception.Message,
                    "Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.FixedSaveFolder))
        {
            try
            {
                ResultSettings.Scanner.FixedSaveFolder = Path.GetFullPath(ResultSettings.Scanner.FixedSaveFolder);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                ResultSettings.Scanner.FixedSaveFolder = string.Empty;
            }
        }
        // Only the first 12 entries are kept. An enabled entry needs a path. Paths are expanded to
        // full paths, and enabled ones are created. A duplicate full path is rejected, ignoring
        // case.
        var quickFolders = new List<ScanQuickFolderSettings>();
        var knownQuickFolderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _scanQuickFolders.Take(12))
        {
            var quickPath = (item.FolderPath ?? string.Empty).Trim();
            // A disabled entry with a blank path is kept with an empty path and, since there is no
            // folder name, the label Scan-Ziel.
            if (item.IsEnabled && string.IsNullOrWhiteSpace(quickPath))
            {
                System.Windows.MessageBox.Show(this,
                    "Ein aktivierter Scan-Direktordner hat noch kein Verzeichnis.",
                    "Scan-Direktordner",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!string.IsNullOrWhiteSpace(quickPath))
            {
                try
                {
                    quickPath = Path.GetFullPath(quickPath);
                    if (item.IsEnabled)
                        Directory.CreateDirectory(quickPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    System.Windows.MessageBox.Show(this,
                        "Ein Scan-Direktordner ist nicht erreichbar oder ungültig.\n\n" + exception.Message,
                        "Scan-Direktordner",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Runs on the expanded path, so C:\Scans entered twice in different case or
                // relative forms is caught.
                if (!knownQuickFolderPaths.Add(quickPath))
                {
                    System.Windows.MessageBox.Show(this,
                        "Derselbe Ordner wurde mehrfach als Scan-Direktordner eingetragen.",
                        "Scan-Direktordner",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            quickFolders.Add(new ScanQuickFolderSettings
            {
                IsEnabled = item.IsEnabled,
                Name = string.IsNullOrWhiteSpace(item.Name) ? GetDefaultQuickFolderName(quickPath) : item.Name.Trim(),
                FolderPath = quickPath
            });
        }
        ResultSettings.Scanner.QuickScanFolders = quickFolders;

        // The output folder is created only when one is set. Only IO and access errors are turned
        // into a message here.
        if (!string.IsNullOrWhiteSpace(ResultSettings.Scanner.OutputFolder))
        {
            try { Directory.CreateDirectory(ResultSettings.Scanner.OutputFolder); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                System.Windows.MessageBox.Show(this, "Der Scan-Ausgabeordner konnte nicht angelegt oder geöffnet werden.\n\n" + exception.Message,
                    "Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Reached only after every check passes. Setting DialogResult closes the modal window and
        // returns true to the caller.
        DialogResult = true;
    }

    private static bool IsExistingProgram(string? path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>
    /// Offers executables and scripts plus all files. The dialog starts on the current program only
    /// if that file exists, and null on cancel lets callers keep the old path.
    /// </summary>
    private static string? PickProgram(string currentPath)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Programm auswählen",
            Filter = "Programme|*.exe;*.com;*.bat;*.cmd|Alle Dateien|*.*",
            CheckFileExists = true,
            FileName = File.Exists(currentPath) ? currentPath : string.Empty,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Drags the borderless window from its title bar, but not when the press started on a button
    /// or anything inside one, so title-bar buttons still receive their clicks.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (IsFromButton(e.OriginalSource as System.Windows.DependencyObject))
            return;
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and reports whether any ancestor, or the
    /// element itself, is a Button.
    /// </summary>
    private static bool IsFromButton(System.Windows.DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is System.Windows.Controls.Button)
                return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Pairs a display label with the value a combo box returns through SelectedValuePath.
    /// </summary>
    private sealed record Choice<T>(string Title, T Value);

    /// <summary>
    /// One entry in an editable order list: the stored key plus the label shown for it.
    /// </summary>
    private sealed record OrderItem(string Key, string Title);
}
