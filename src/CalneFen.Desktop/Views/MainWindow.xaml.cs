/*
 * Code-behind for the main window: the constructor takes the view model and services, wires
 * window, view-model, timer and update events, and applies layout settings. The rest manages the
 * virtual workspace, a set of named surfaces whose items are links shown in VirtualItemsList.
 * Saved state is loaded once through VirtualWorkspaceService. The active surface and the open
 * virtual folder are kept in fields, and each change refreshes the surface combo, the view mode
 * and the visible items before saving. _virtualWorkspaceInitializing makes the combo's selection
 * handler ignore the events that code raises while it resets the combo.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly ThemeService _themeService;
    private readonly SignedLicenseService _licenseService;
    private readonly ScannerSoftwareDiscoveryService _scannerSoftwareDiscoveryService;
    private readonly ScanService _scanService;
    private readonly ScanPipelineService _scanPipelineService;
    private readonly UpdateService _updateService;
    private readonly UsageTelemetryService _usageTelemetryService;
    /// <summary>
    /// When they tick, 1.2 seconds after being started, the two type-search timers clear the typed
    /// search text of their pane through ClearTypeSearch and ClearSecondaryTypeSearch.
    /// </summary>
    private readonly DispatcherTimer _typeSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly DispatcherTimer _secondaryTypeSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly DispatcherTimer _licenseRefreshTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Each tick, every 30 minutes, runs CheckForUpdatesIfDueAsync from an async lambda handler.
    /// </summary>
    private readonly DispatcherTimer _updateCheckTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private string _typeSearchText = string.Empty;
    private string _secondaryTypeSearchText = string.Empty;
    private CancellationTokenSource? _hoverPreviewCancellation;
    private FrameworkElement? _hoverPreviewElement;
    private HashSet<DocumentItem> _marqueeBaseSelection = new();
    private readonly VirtualWorkspaceService _virtualWorkspaceService = new();
    /// <summary>
    /// Backing collection bound as VirtualItemsList.ItemsSource; RefreshVirtualItems clears and
    /// refills this same instance rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<VirtualWorkspaceItem> _virtualVisibleItems = new();
    private VirtualWorkspaceState _virtualWorkspaceState = new();
    private VirtualWorkspaceSurface? _activeVirtualSurface;
    /// <summary>
    /// Id of the virtual folder open on the active surface; null means the surface root, where
    /// items whose ParentId is null are shown.
    /// </summary>
    private Guid? _activeVirtualFolderId;
    /// <summary>
    /// True while code sets the surface combo, so VirtualSurfaceCombo_SelectionChanged ignores the
    /// selection events this raises.
    /// </summary>
    private bool _virtualWorkspaceInitializing;
    /// <summary>
    /// Makes InitializeVirtualWorkspace load only once; later calls return at once.
    /// </summary>
    private bool _virtualWorkspaceLoaded;
    private readonly List<Button> _primaryScanQuickButtons = new();
    private readonly List<Button> _secondaryScanQuickButtons = new();
    private bool _initialized;
    private bool _manualUpdateCheckRunning;
    private string? _dismissedUpdateVersion;
    private string? _treeContextPath;
    private bool _secondaryPaneActive;
    private bool _paneChromeSyncQueued;
    private bool _synchronizingPaneChrome;
    private ScrollViewer? _mousePanScrollViewer;
    private Point _mousePanOrigin;
    private double _mousePanHorizontalOffset;
    private double _mousePanVerticalOffset;
    private ListBox? _marqueeList;
    private Border? _marqueeBorder;
    private Point _marqueeStart;
    private bool _isMarqueeSelecting;
    private ListBox? _pendingDragList;
    private Point _pendingDragStart;
    private DocumentItem? _pendingDragItem;
    private Point _sidebarDragStart;
    private string? _sidebarDragPath;
    private DependencyObject? _sidebarDragSource;
    private Button? _detailsHeaderDragButton;
    private Point _detailsHeaderDragStart;

    public MainWindow(
        MainViewModel viewModel,
        AppSettings settings,
        SettingsService settingsService,
        ThemeService themeService,
        SignedLicenseService licenseService,
        ScannerSoftwareDiscoveryService scannerSoftwareDiscoveryService,
        ScanService scanService,
        ScanPipelineService scanPipelineService,
        UpdateService updateService,
        UsageTelemetryService usageTelemetryService)
    {
        // InitializeComponent runs first so named elements exist before ApplyLayoutSettings and
        // the handlers use them.
        InitializeComponent();
        _viewModel = viewModel;
        _settings = settings;
        _settingsService = settingsService;
        _themeService = themeService;
        _licenseService = licenseService;
        _scannerSoftwareDiscoveryService = scannerSoftwareDiscoveryService;
        _scanService = scanService;
        _scanPipelineService = scanPipelineService;
        _updateService = updateService;
        _usageTelemetryService = usageTelemetryService;
        DataContext = viewModel;
        Loaded += OnLoaded;
        Closed += OnClosed;
        _viewModel.TrashRequested += OnTrashRequested;
        _viewModel.InvoiceAnalyzed += OnInvoiceAnalyzed;
        _viewModel.InternalViewerRequested += OnInternalViewerRequested;
        _viewModel.PdfEditorRequested += OnPdfEditorRequested;
        _viewModel.ImageEditorRequested += OnImageEditorRequested;
        _viewModel.MobileShareRequested += OnMobileShareRequested;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _viewModel.SecondaryPane.PropertyChanged += SecondaryPane_PropertyChanged;
        // Each pane has its own timer, so the primary and secondary typed searches expire
        // separately.
        _typeSearchTimer.Tick += (_, _) => ClearTypeSearch();
        _secondaryTypeSearchTimer.Tick += (_, _) => ClearSecondaryTypeSearch();
        _updateCheckTimer.Tick += async (_, _) => await CheckForUpdatesIfDueAsync();
        _updateService.StateChanged += UpdateService_StateChanged;
        ApplyLayoutSettings();
    }

    private void InitializeVirtualWorkspace()
    {
        if (_virtualWorkspaceLoaded)
        {
            return;
        }

        _virtualWorkspaceInitializing = true;
        try
        {
            // Surface choice: the surface whose Id matches LastSurfaceId, otherwise the first
            // surface in the list.
            _virtualWorkspaceState = _virtualWorkspaceService.Load();
            VirtualItemsList.ItemsSource = _virtualVisibleItems;
            _activeVirtualSurface = _virtualWorkspaceState.Surfaces.FirstOrDefault(surface => surface.Id == _virtualWorkspaceState.LastSurfaceId)
                ?? _virtualWorkspaceState.Surfaces.First();
            // The combo is filled while the initializing flag is set, so selecting the active
            // surface here does not reset the folder or write the file.
            RefreshVirtualSurfaceCombo();
            VirtualSurfaceCombo.SelectedItem = _activeVirtualSurface;
            ApplyVirtualView(_activeVirtualSurface.ViewMode);
            RefreshVirtualItems();
        }
        finally
        {
            _virtualWorkspaceInitializing = false;
            _virtualWorkspaceLoaded = true;
        }
    }

    private void RefreshVirtualSurfaceCombo()
    {
        // The selection is captured first because clearing ItemsSource empties SelectedItem; the
        // handler ignores that event because the item is not a surface.
        var selectedSurface = _activeVirtualSurface;
        // Setting the source to null and back makes the combo re-read the surface list, so added,
        // removed or renamed surfaces appear.
        VirtualSurfaceCombo.ItemsSource = null;
        VirtualSurfaceCombo.ItemsSource = _virtualWorkspaceState.Surfaces;
        // Outside the initializing flag, this assignment reaches
        // VirtualSurfaceCombo_SelectionChanged, which clears the open virtual folder and saves.
        VirtualSurfaceCombo.SelectedItem = selectedSurface;
    }

    private void SaveVirtualWorkspace()
    {
        try
        {
            // LastSurfaceId is updated here as well, so the next load reopens the surface in use.
            if (_activeVirtualSurface != null)
            {
                _virtualWorkspaceState.LastSurfaceId = _activeVirtualSurface.Id;
            }

            _virtualWorkspaceService.Save(_virtualWorkspaceState);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Callers save after RefreshVirtualItems, so this message stays visible until the next
            // refresh overwrites the status text.
            VirtualWorkspaceStatusText.Text = "Arbeitsfläche konnte nicht gespeichert werden: " + ex.Message;
        }
    }

    private void OpenVirtualWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // The first call loads saved state; RefreshVirtualItems then rebuilds the visible list
        // from the active surface on every open.
        InitializeVirtualWorkspace();
        RefreshVirtualItems();
        VirtualWorkspacePanel.Visibility = Visibility.Visible;
        VirtualWorkspacePanel.Focus();
    }

    private void CloseVirtualWorkspace_Click(object sender, RoutedEventArgs e)
    {
        VirtualWorkspacePanel.Visibility = Visibility.Collapsed;
    }

    private void VirtualSurfaceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while code fills the combo, so those changes neither reset the open folder nor
        // write the file.
        if (_virtualWorkspaceInitializing)
        {
            return;
        }

        if (VirtualSurfaceCombo.SelectedItem is not VirtualWorkspaceSurface surface)
        {
            return;
        }

        _activeVirtualSurface = surface;
        // A newly selected surface always opens at its root.
        _activeVirtualFolderId = null;
        _virtualWorkspaceState.LastSurfaceId = surface.Id;
        ApplyVirtualView(surface.ViewMode);
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualSurfaceAdd_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptForVirtualName("Neue Arbeitsfläche", "Name der Arbeitsfläche:", "Neue Arbeitsfläche");
        // A null or blank name adds nothing; the name is trimmed before use.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // New surfaces start in Icons view.
        var surface = new VirtualWorkspaceSurface { Name = name.Trim(), ViewMode = VirtualWorkspaceViewMode.Icons };
        _virtualWorkspaceState.Surfaces.Add(surface);
        _activeVirtualSurface = surface;
        _activeVirtualFolderId = null;
        _virtualWorkspaceState.LastSurfaceId = surface.Id;
        RefreshVirtualSurfaceCombo();
        ApplyVirtualView(surface.ViewMode);
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualSurfaceRename_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVirtualSurface == null)
        {
            return;
        }

        var name = PromptForVirtualName("Arbeitsfläche umbenennen", "Neuer Name:", _activeVirtualSurface.Name);
        // A blank answer keeps the old name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _activeVirtualSurface.Name = name.Trim();
        _virtualWorkspaceInitializing = true; // the combo's reset must not leave the open virtual folder
        RefreshVirtualSurfaceCombo();
        _virtualWorkspaceInitializing = false;
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualSurfaceDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVirtualSurface == null)
        {
            return;
        }

        // This guard protects the Surfaces[0] fallback below: with two or more surfaces, at least
        // one remains after removal.
        if (_virtualWorkspaceState.Surfaces.Count <= 1)
        {
            MessageBox.Show(this, "Mindestens eine Arbeitsfläche muss erhalten bleiben.", "Arbeitsfläche", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Removal needs an explicit Yes; any other answer keeps the surface.
        if (MessageBox.Show(
                this,
                "Arbeitsfläche „" + _activeVirtualSurface.Name + "“ wirklich entfernen?\n\nEs werden nur die Verknüpfungen in DokumentenPilot gelöscht. Die echten Dateien und Ordner bleiben vollständig unverändert.",
                "Arbeitsfläche entfernen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _virtualWorkspaceState.Surfaces.Remove(_activeVirtualSurface);
        // Example: with surfaces A, B and C and B active, removing B makes A active.
        _activeVirtualSurface = _virtualWorkspaceState.Surfaces[0];
        _activeVirtualFolderId = null;
        _virtualWorkspaceState.LastSurfaceId = _activeVirtualSurface.Id;
        RefreshVirtualSurfaceCombo();
        ApplyVirtualView(_activeVirtualSurface.ViewMode);
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualViewMode_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVirtualSurface == null || sender is not FrameworkElement element)
        {
            return;
        }

        // The button's Tag names the mode and is matched case-insensitively, so Tag "details"
        // selects Details; a null Tag fails to parse and nothing changes.
        if (!Enum.TryParse(element.Tag?.ToString(), true, out VirtualWorkspaceViewMode mode))
        {
            return;
        }

        // Only the view mode changes, so the item list is not rebuilt.
        _activeVirtualSurface.ViewMode = mode;
        ApplyVirtualView(mode);
        SaveVirtualWorkspace();
    }

    private void ApplyVirtualView(VirtualWorkspaceViewMode mode)
    {
        // View is cleared first so the List and Icons branches render through ItemsPanel and
        // ItemTemplate instead of a leftover GridView.
        VirtualItemsList.View = null;
        switch (mode)
        {
            case VirtualWorkspaceViewMode.List:
                VirtualItemsList.ItemsPanel = (ItemsPanelTemplate)VirtualItemsList.Resources["VirtualListPanel"];
                VirtualItemsList.ItemTemplate = (DataTemplate)VirtualItemsList.Resources["VirtualListTemplate"];
                break;
            case VirtualWorkspaceViewMode.Details:
                // ItemTemplate is cleared because the GridView columns render each cell through
                // DisplayMemberBinding on DisplayName, KindLabel and TargetSummary.
                VirtualItemsList.ItemTemplate = null;
                VirtualItemsList.ItemsPanel = (ItemsPanelTemplate)VirtualItemsList.Resources["VirtualListPanel"];
                var gridView = new GridView
                {
                    AllowsColumnReorder = true,
                    ColumnHeaderContainerStyle = TryFindResource(typeof(GridViewColumnHeader)) as Style
                };
                gridView.Columns.Add(new GridViewColumn { Header = "Name", Width = 250, DisplayMemberBinding = new Binding("DisplayName") });
                gridView.Columns.Add(new GridViewColumn { Header = "Typ", Width = 125, DisplayMemberBinding = new Binding("KindLabel") });
                gridView.Columns.Add(new GridViewColumn { Header = "Original-Speicherort", Width = 460, DisplayMemberBinding = new Binding("TargetSummary") });
                VirtualItemsList.View = gridView;
                break;
            // Icons, and any value not matched above, use the icon panel and template.
            default:
                VirtualItemsList.ItemsPanel = (ItemsPanelTemplate)VirtualItemsList.Resources["VirtualIconPanel"];
                VirtualItemsList.ItemTemplate = (DataTemplate)VirtualItemsList.Resources["VirtualIconTemplate"];
                break;
        }

        // The button for the current mode is disabled, and the buttons for the other modes stay
        // clickable.
        VirtualIconsButton.IsEnabled = mode != VirtualWorkspaceViewMode.Icons;
        VirtualListButton.IsEnabled = mode != VirtualWorkspaceViewMode.List;
        VirtualDetailsButton.IsEnabled = mode != VirtualWorkspaceViewMode.Details;
    }

    private void RefreshVirtualItems()
    {
        // The list is cleared before the null check, so the early return leaves it empty.
        _virtualVisibleItems.Clear();
        if (_activeVirtualSurface == null)
        {
            VirtualEmptyPanel.Visibility = Visibility.Visible;
            VirtualWorkspaceStatusText.Text = "";
            return;
        }

        // A stale folder id, where no item on the surface has that Id with kind VirtualFolder,
        // falls back to the root.
        if (_activeVirtualFolderId.HasValue
            && _activeVirtualSurface.Items.All(item => item.Id != _activeVirtualFolderId.Value || item.Kind != VirtualWorkspaceItemKind.VirtualFolder))
        {
            _activeVirtualFolderId = null;
        }

        // Only direct children of the open folder are shown: virtual folders first, then folders,
        // then other items, each group sorted by name ignoring case in the current culture.
        // Example: file "b.pdf", folder "A" and virtual folder "Z" are listed as Z, A, b.pdf.
        var visibleItems = _activeVirtualSurface.Items
            .Where(item => item.ParentId == _activeVirtualFolderId)
            .OrderBy(item => item.Kind == VirtualWorkspaceItemKind.VirtualFolder ? 0 : item.Kind == VirtualWorkspaceItemKind.Folder ? 1 : 2)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in visibleItems)
        {
            _virtualVisibleItems.Add(item);
        }

        VirtualEmptyPanel.Visibility = _virtualVisibleItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Back is enabled only inside a virtual folder.
        VirtualBackButton.IsEnabled = _activeVirtualFolderId.HasValue;
        VirtualBreadcrumbText.Text = BuildVirtualBreadcrumb();
        // Exactly one item uses the singular form; otherwise N0 applies the current culture's
        // group separators, for example 0 gives "0 Verknüpfungen" and 1250 gives "1.250
        // Verknüpfungen" under a German culture.
        VirtualWorkspaceStatusText.Text = _virtualVisibleItems.Count == 1 ? "1 Verknüpfung" : $"{_virtualVisibleItems.Count:N0} Verknüpfungen";
    }
}
