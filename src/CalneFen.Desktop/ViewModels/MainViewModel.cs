/*
 * Holds the state of the main document window and exposes it to WPF bindings. The constructor
 * takes every service it uses and wires a second, independent file pane into this model by
 * forwarding that pane's events. It builds a filtered and sorted view over one shared document
 * collection and starts two dispatcher timers: one batches search refreshes, the other batches
 * imports of files reported by a scan inbox watcher. It then creates the commands, whose
 * can-execute checks mostly depend on the busy flag, the licence and the current selection. The
 * cancellation sources, counters and back/forward stacks declared here are shared by the methods
 * that load folders, previews, searches, OCR, indexing and thumbnails.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The same settings instance is passed to the secondary pane in the constructor, so both panes
    /// read one settings object.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly SignedLicenseService _licenseService;
    private readonly DocumentLibraryService _libraryService;
    private readonly FolderWatchService _watcherService;
    private readonly DialogService _dialogService;
    private readonly DocumentIndexService _indexService;
    private readonly DocumentOperationsService _operationsService;
    private readonly TrashService _trashService;
    private readonly EInvoiceService _invoiceService;
    private readonly PreviewService _previewService;
    private readonly ThumbnailService _thumbnailService;
    private readonly OcrService _ocrService;
    private readonly PdfService _pdfService;
    private readonly ScanService _scanService;
    private readonly ScanPipelineService _scanPipelineService;
    private readonly VendorScanInboxService _vendorScanInboxService;
    private readonly ScannerSoftwareDiscoveryService _scannerSoftwareDiscoveryService;
    private readonly BackupService _backupService;
    /// <summary>
    /// Debounce timers set up in the constructor: search waits 250 ms and vendor scan import waits
    /// 900 ms.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    private readonly DispatcherTimer _vendorScanDebounce;
    /// <summary>
    /// Source collection behind the Documents view. Filtering and sorting happen in the view, so a
    /// hidden document stays in this collection.
    /// </summary>
    private readonly BulkObservableCollection<DocumentItem> _allDocuments = [];
    /// <summary>
    /// Queue of scan files waiting for import, keyed by path. The ordinal, case-insensitive
    /// comparer lets a path reported twice with different casing occupy one entry, and a later
    /// report replaces its value. The vendor scan timer tick empties the queue.
    /// </summary>
    private readonly Dictionary<string, string> _pendingVendorScans = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One cancellation source per kind of background work, each null until that work needs one.
    /// The thumbnail source is different: it is created up front and is never null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _previewCancellation;
    private CancellationTokenSource? _searchCancellation;
    private CancellationTokenSource? _ocrCancellation;
    private CancellationTokenSource? _indexCancellation;
    private CancellationTokenSource _thumbnailCancellation = new();
    private CancellationTokenSource? _folderNavigationCancellation;
    /// <summary>
    /// Lets at most two callers hold the thumbnail gate at once, because the initial and maximum
    /// counts are both 2.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailGate = new(2, 2);
    private HashSet<string>? _searchMatches;
    private IReadOnlyList<DocumentItem> _globalDocuments = [];
    private string _globalDocumentsRoot = string.Empty;
    private string _searchText = string.Empty;
    private DocumentViewMode _viewMode = DocumentViewMode.All;
    private string _statusText = "Bereit";
    private bool _isBusy;
    private bool _isLoadingDocuments;
    private int _loadGeneration;
    private string _currentLibraryPath = string.Empty;
    private string _currentFolderPath = string.Empty;
    private string _currentViewTitle = "Alle Dokumente";
    /// <summary>
    /// Defaults match the initial sort description added to Documents in the constructor:
    /// ModifiedLocal, newest first.
    /// </summary>
    private string _sortProperty = nameof(DocumentItem.ModifiedLocal);
    private ListSortDirection _sortDirection = ListSortDirection.Descending;
    private int _folderNavigationGeneration;
    private string _activeVendorScanTargetDirectory = string.Empty;
    private bool _isScannerDetectionRunning;
    private string _scannerSoftwareStatus = "Scanner und Kamera werden beim Start geprüft";
    private bool _wiaScannerAvailable;
    private bool _twainScannerAvailable;
    private bool _esclScannerAvailable;
    private bool _cameraAvailable;
    private bool _imagingDeviceDetectionCompleted;
    private IReadOnlyList<DocumentItem> _selectedDocuments = [];
    private DocumentItem? _selectedDocument;
    private string[] _clipboardPaths = [];
    private bool _clipboardIsCut;
    private bool _secondaryPaneWasLastActive;
    private WorkspaceLocation? _activeWorkspace;
    private int _visibleDocumentCount;
    private long _indexedDocumentCount;
    private PreviewResult _preview = PreviewResult.Empty("Dokument auswählen");
    /// <summary>
    /// This placeholder exists only until the constructor body runs, because the body replaces it
    /// with the licence service's current status.
    /// </summary>
    private LicenseStatus _license = LicenseStatus.Error("Lokale Lizenz wird geladen …");
    private IReadOnlyList<DocumentItem> _currentFolderItems = [];
    /// <summary>
    /// Case-insensitive, so two paths that differ only in letter case count as the same entry.
    /// </summary>
    private HashSet<string> _currentFolderVisiblePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Back and forward stacks hold folder paths for history navigation.
    /// </summary>
    private readonly Stack<string> _backFolders = new();
    private readonly Stack<string> _forwardFolders = new();

    /// <summary>
    /// Order of work: store the services and load the licence, build the secondary pane, set up the
    /// views and timers, fill the navigation list and create the commands. The watcher and inbox
    /// events are subscribed only at the end, after all of that state exists.
    /// </summary>
    public MainViewModel(AppSettings settings, SettingsService settingsService, SignedLicenseService licenseService,
        DocumentLibraryService libraryService, FolderWatchService watcherService, DialogService dialogService,
        DocumentIndexService indexService, DocumentOperationsService operationsService, TrashService trashService,
        EInvoiceService invoiceService, PreviewService previewService, ThumbnailService thumbnailService,
        OcrService ocrService, PdfService pdfService, ScanService scanService, ScanPipelineService scanPipelineService,
        VendorScanInboxService vendorScanInboxService, ScannerSoftwareDiscoveryService scannerSoftwareDiscoveryService,
        BackupService backupService)
    {
        _settings = settings; _settingsService = settingsService; _licenseService = licenseService;
        // Read right after the licence service is stored. The pane built below gets a lambda that
        // checks License.IsActive and !IsBusy each time it is called, not once here.
        _license = _licenseService.GetCurrentStatus();
        _libraryService = libraryService; _watcherService = watcherService; _dialogService = dialogService; _indexService = indexService;
        _operationsService = operationsService; _trashService = trashService; _invoiceService = invoiceService;
        _previewService = previewService; _thumbnailService = thumbnailService;
        _ocrService = ocrService; _pdfService = pdfService; _scanService = scanService;
        _scanPipelineService = scanPipelineService;
        _vendorScanInboxService = vendorScanInboxService;
        _scannerSoftwareDiscoveryService = scannerSoftwareDiscoveryService;
        _backupService = backupService;
        // Die rechte Seite bleibt in allen Punkten eigenständig; die linke Dateiliste liefert die gemeinsame Basis.
        SecondaryPane = new FilePaneViewModel(settings, settingsService, libraryService, operationsService,
            trashService, dialogService, () => License.IsActive && !IsBusy);
        // Sharing requested in the secondary pane is re-raised through this model's own
        // MobileShareRequested event.
        SecondaryPane.MobileShareRequested += documents => MobileShareRequested?.Invoke(documents);
        // The edit task is started with a discard because event handlers return void. The handler
        // returns as soon as the task begins and does not wait for it.
        SecondaryPane.PdfEditRequested += document => _ = EditDocumentAsync(document);
        SecondaryPane.OpenRequested += OpenDocumentAsync;
        // Started the same way, so the refresh after a change in the secondary pane runs without
        // blocking that pane's event.
        SecondaryPane.ContentChanged += () => _ = RefreshAfterSecondaryPaneChangeAsync();
        SecondaryPane.SelectionChanged += RaiseCommandStates;
        SecondaryPane.PropertyChanged += SecondaryPane_PropertyChanged;
        SynchronizeSecondaryPanePresentationFromPrimary();
        // The default view is shared with any other control bound to the same collection, so its
        // filter and sort apply everywhere that view is used.
        Documents = CollectionViewSource.GetDefaultView(_allDocuments);
        Documents.Filter = FilterDocument;
        Documents.SortDescriptions.Add(new SortDescription(nameof(DocumentItem.ModifiedLocal), ListSortDirection.Descending));
        WorkspacesView = CollectionViewSource.GetDefaultView(Workspaces);
        // Workspaces are grouped by SectionName and sorted by SectionName, then SortOrder. For
        // example, sections A and B appear in that order, and inside A an entry with SortOrder 1
        // comes before one with SortOrder 5.
        WorkspacesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(WorkspaceLocation.SectionName)));
        WorkspacesView.SortDescriptions.Add(new SortDescription(nameof(WorkspaceLocation.SectionName), ListSortDirection.Ascending));
        WorkspacesView.SortDescriptions.Add(new SortDescription(nameof(WorkspaceLocation.SortOrder), ListSortDirection.Ascending));
        // Background priority lets the tick wait behind input and rendering work.
        _searchDebounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        // A DispatcherTimer repeats until stopped, so stopping it first makes each arming produce
        // one refresh.
        _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); await RefreshSearchAsync(); };

        _vendorScanDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        _vendorScanDebounce.Tick += async (_, _) =>
        {
            // Stopping first means files that arrive during the import re-arm a fresh 900 ms wait
            // instead of triggering another tick straight away.
            _vendorScanDebounce.Stop();
            // ToArray takes the snapshot before Clear runs. LINQ is lazy, so without it the query
            // would enumerate an already emptied dictionary. Entries whose file no longer exists
            // are left out.
            var items = _pendingVendorScans
                .Where(item => File.Exists(item.Key))
                .Select(item => new PendingVendorScan(item.Key, item.Value))
                .ToArray();
            // The whole queue is cleared even for skipped entries. For example, with three queued
            // paths where one file was deleted, two are imported and all three leave the queue.
            _pendingVendorScans.Clear();
            // When every queued file has vanished, nothing is imported.
            if (items.Length > 0)
                await ImportVendorScansAsync(items);
        };
        // Three fixed navigation entries, each created with null as its third argument.
        Navigation = new ObservableCollection<NavigationItem>
        {
            new("Zuletzt geöffnet", "\uE81C", null),
            new("Zuletzt gescannt", "\uE8FE", null),
            new("Papierkorb", "\uE74D", null)
        };

        // Most commands are disabled while IsBusy is set, either directly or through helpers such
        // as CanMutate and the licensed-selection checks.
        RefreshCommand = new AsyncRelayCommand(() => LoadDocumentsAsync(false), () => !IsBusy);
        // Cancelling a folder load is only offered while documents are being loaded.
        CancelDirectoryLoadCommand = new RelayCommand(CancelDirectoryLoad, () => IsLoadingDocuments);
        PickLibraryCommand = new AsyncRelayCommand(PickLibraryAsync, () => !IsBusy);
        ImportCommand = new AsyncRelayCommand(ImportPickedDocumentsAsync, CanMutate);
        OpenSelectedCommand = new AsyncRelayCommand(OpenSelectedAsync, HasSelection);
        OpenSystemCommand = new AsyncRelayCommand(OpenSelectedWithSystemAsync, HasSelection);
        OpenInternalCommand = new AsyncRelayCommand(OpenSelectedInternallyAsync, HasInternalViewerSelection);
        EditSelectedCommand = new AsyncRelayCommand(EditSelectedAsync, HasSelection);
        OpenFolderCommand = new RelayCommand(OpenSelectedFolder, HasSelection);
        NavigateCommand = new RelayCommand(Navigate);
        BackFolderCommand = new AsyncRelayCommand(NavigateBackAsync, () => CanGoBack);
        ForwardFolderCommand = new AsyncRelayCommand(NavigateForwardAsync, () => CanGoForward);
        UpFolderCommand = new AsyncRelayCommand(NavigateUpAsync, () => CanGoUp);
        HomeFolderCommand = new AsyncRelayCommand(NavigateHomeAsync, () => !string.IsNullOrWhiteSpace(CurrentLibraryPath));
        PinCurrentFolderCommand = new RelayCommand(PinCurrentFolder, () => !string.IsNullOrWhiteSpace(CurrentFolderPath));
        PinActivePaneFolderCommand = new RelayCommand(PinActivePaneFolder);
        ToggleFavoriteCommand = new AsyncRelayCommand(ToggleFavoriteAsync, HasLicensedSelection);
        RenameCommand = new AsyncRelayCommand(RenameSelectedAsync, HasLicensedFileOrFolderSelection);
        CopyToFolderCommand = new AsyncRelayCommand(CopySelectedToFolderAsync, HasLicensedFileOrFolderSelection);
        MoveToFolderCommand = new AsyncRelayCommand(MoveSelectedToFolderAsync, HasLicensedFileOrFolderSelection);
        CopyClipboardCommand = new RelayCommand(() => CopySelectionToClipboard(cut: false), HasSelection);
        CutClipboardCommand = new RelayCommand(() => CopySelectionToClipboard(cut: true), HasLicensedFileOrFolderSelection);
        PasteClipboardCommand = new AsyncRelayCommand(PasteClipboardAsync, CanMutate);
        SendToPhoneCommand = new RelayCommand(RequestMobileShare, HasLicensedSelection);
        EditMetadataCommand = new AsyncRelayCommand(EditMetadataAsync, HasLicensedSelection);
        MoveToTrashCommand = new AsyncRelayCommand(MoveSelectedToTrashAsync, HasLicensedFileOrFolderSelection);
        NewFolderCommand = new AsyncRelayCommand(CreateFolderAsync, CanMutate);
        OcrCommand = new AsyncRelayCommand(RunOcrAsync, HasLicensedOcrSelection);
        AnalyzeInvoiceCommand = new AsyncRelayCommand(AnalyzeInvoiceAsync, HasInvoiceSelection);
        // Scan and camera share AcquireAsync. The boolean picks the camera path: false for the
        // scanner and true for the camera.
        ScanCommand = new AsyncRelayCommand(() => AcquireAsync(false), CanUseScanner);
        WiaScanCommand = new AsyncRelayCommand(() => AcquireViaWindowsAsync(false), CanUseWiaScanner);
        CameraCommand = new AsyncRelayCommand(() => AcquireAsync(true), CanUseCamera);
        LaunchScannerSoftwareCommand = new AsyncRelayCommand(LaunchScannerSoftwareAsync, CanLaunchScannerSoftware);
        // Passes true to the detection method. The command is also blocked while a detection run
        // is already in progress.
        DetectScannerSoftwareCommand = new AsyncRelayCommand(async () => await DetectScannerSoftwareAsync(true),
            () => !IsBusy && !_isScannerDetectionRunning);
        MergePdfCommand = new AsyncRelayCommand(MergePdfsAsync, CanMutate);
        SplitPdfCommand = new AsyncRelayCommand(SplitPdfAsync, HasLicensedPdfSelection);
        RotatePdfCommand = new AsyncRelayCommand(RotatePdfAsync, HasLicensedPdfSelection);
        ExtractPdfCommand = new AsyncRelayCommand(ExtractPdfPagesAsync, HasLicensedPdfSelection);
        // Backup needs a non-empty global document list as well as an idle model.
        BackupCommand = new AsyncRelayCommand(CreateBackupAsync, () => !IsBusy && _globalDocuments.Count > 0);
        RestoreCommand = new AsyncRelayCommand(RestoreBackupAsync, CanMutate);
        // Previous page needs PageIndex above 0. Both page commands are disabled while a preview
        // is loading.
        PreviousPreviewPageCommand = new AsyncRelayCommand(() => ChangePreviewPageAsync(-1), () => Preview.PageIndex > 0 && !Preview.IsLoading);
        // With PageCount 3 and PageIndex 2, PageIndex + 1 equals 3, which is not below 3, so Next
        // is disabled on the last page. PageCount 0 disables it outright.
        NextPreviewPageCommand = new AsyncRelayCommand(() => ChangePreviewPageAsync(1), () => Preview.PageCount > 0 && Preview.PageIndex + 1 < Preview.PageCount && !Preview.IsLoading);
        // Enabled only while an OCR cancellation source exists, so it applies to OCR work and not
        // to folder loads.
        CancelWorkCommand = new RelayCommand(CancelCurrentWork, () => _ocrCancellation is not null);
        SetListModeCommand = new RelayCommand(parameter =>
        {
            // Parameters that are not a DocumentListMode, including null, are ignored.
            if (parameter is DocumentListMode mode) ListMode = mode;
        });
        SortDocumentsCommand = new RelayCommand(SortDocuments);
        // A null workspace parameter disables the command.
        SelectWorkspaceCommand = new AsyncRelayCommand<WorkspaceLocation>(SelectWorkspaceAsync, workspace => workspace is not null);
        // The four transfer commands share one method. copyToSecondary sets the direction and move
        // chooses moving over copying, so each direction has its own can-execute check.
        CopyPrimaryToSecondaryCommand = new AsyncRelayCommand(() => TransferBetweenPanesAsync(copyToSecondary: true, move: false), CanCopyPrimaryToSecondary);
        MovePrimaryToSecondaryCommand = new AsyncRelayCommand(() => TransferBetweenPanesAsync(copyToSecondary: true, move: true), CanCopyPrimaryToSecondary);
        CopySecondaryToPrimaryCommand = new AsyncRelayCommand(() => TransferBetweenPanesAsync(copyToSecondary: false, move: false), CanCopySecondaryToPrimary);
        MoveSecondaryToPrimaryCommand = new AsyncRelayCommand(() => TransferBetweenPanesAsync(copyToSecondary: false, move: true), CanCopySecondaryToPrimary);
        // The watcher and scan inbox subscriptions are attached last, after the views, timers and
        // commands exist.
        _watcherService.LibraryChanged += OnLibraryChanged;
        _vendorScanInboxService.FileReady += OnVendorScanFileReady;
        _vendorScanInboxService.WatchFailed += OnVendorScanWatchFailed;
    }

    /// <summary>
    /// Requests for the hosting view. This class builds no windows itself and only raises these
    /// events.
    /// </summary>
    public event Action? TrashRequested;
    public event Action<EInvoiceInfo>? InvoiceAnalyzed;
    public event Action<DocumentItem>? InternalViewerRequested;
    public event Action<DocumentItem>? PdfEditorRequested;
    public event Action<DocumentItem>? ImageEditorRequested;
    public event Action<IReadOnlyList<DocumentItem>>? MobileShareRequested;

    public ObservableCollection<NavigationItem> Navigation { get; }
    public ICollectionView Documents { get; }
    public ObservableCollection<WorkspaceLocation> Workspaces { get; } = [];
    /// <summary>
    /// Eight display modes, listed in shortcut order 1 to 8. Some modes share the same glyph
    /// string.
    /// </summary>
    public IReadOnlyList<DocumentListModeOption> ListModes { get; } =
    [
        new("Extra große Symbole", DocumentListMode.ExtraLargeIcons, "Strg+Umschalt+1", "\uE80A"),
        new("Große Symbole", DocumentListMode.LargeIcons, "Strg+Umschalt+2", "\uE80A"),
        new("Mittelgroße Symbole", DocumentListMode.MediumIcons, "Strg+Umschalt+3", "\uE8B9"),
        new("Kleine Symbole", DocumentListMode.SmallIcons, "Strg+Umschalt+4", "\uE8FD"),
        new("Liste", DocumentListMode.List, "Strg+Umschalt+5", "\uE8FD"),
        new("Details", DocumentListMode.Details, "Strg+Umschalt+6", "\uE14C"),
        new("Kacheln", DocumentListMode.Tiles, "Strg+Umschalt+7", "\uECA5"),
        new("Inhalt", DocumentListMode.Content, "Strg+Umschalt+8", "\uE8A5")
    ];
    /// <summary>
    /// Five output formats, each paired with the file extension written for it.
    /// </summary>
    public IReadOnlyList<ScanOutputFormatOption> ScanOutputFormats { get; } =
    [
        new("PDF", ScanOutputFormat.Pdf, ".pdf"),
        new("JPEG", ScanOutputFormat.Jpeg, ".jpg"),
        new("PNG", ScanOutputFormat.Png, ".png"),
        new("TIFF", ScanOutputFormat.Tiff, ".tif"),
        new("BMP", ScanOutputFormat.Bmp, ".bmp")
    ];
    /// <summary>
    /// A single launch mode is offered, InternalWia.
    /// </summary>
    public IReadOnlyList<ScannerLaunchModeOption> ScannerLaunchModes { get; } =
    [
        new("FL Scan", ScannerLaunchMode.InternalWia,
            "Eigene TORDAREX-LABS-Scanoberfläche mit direktem WIA/TWAIN/eSCL-Bildtransfer.")
    ];
    /// <summary>
    /// Three content filters: files and folders together, files only, or folders only.
    /// </summary>
    public IReadOnlyList<ExplorerContentFilterOption> ExplorerContentFilters { get; } =
    [
        new("Dateien und Ordner", ExplorerContentFilter.FilesAndFolders),
        new("Nur Dateien", ExplorerContentFilter.FilesOnly),
        new("Nur Ordner", ExplorerContentFilter.FoldersOnly)
    ];
    public ObservableCollection<FolderTreeNode> FolderRoots { get; } = [];

    /// <summary>
    /// Get-only command properties, assigned once in the constructor, so bindings always see the
    /// same instances for the life of the model.
    /// </summary>
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand CancelDirectoryLoadCommand { get; }
    public AsyncRelayCommand PickLibraryCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public AsyncRelayCommand OpenSelectedCommand { get; }
    public AsyncRelayCommand OpenSystemCommand { get; }
    public AsyncRelayCommand OpenInternalCommand { get; }
    public AsyncRelayCommand EditSelectedCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand NavigateCommand { get; }
    public AsyncRelayCommand BackFolderCommand { get; }
    public AsyncRelayCommand ForwardFolderCommand { get; }
    public AsyncRelayCommand UpFolderCommand { get; }
    public AsyncRelayCommand HomeFolderCommand { get; }
    public RelayCommand PinCurrentFolderCommand { get; }
    public RelayCommand PinActivePaneFolderCommand { get; }
    public AsyncRelayCommand ToggleFavoriteCommand { get; }
    public AsyncRelayCommand RenameCommand { get; }
    public AsyncRelayCommand CopyToFolderCommand { get; }
    public AsyncRelayCommand MoveToFolderCommand { get; }
    public RelayCommand CopyClipboardCommand { get; }
    public RelayCommand CutClipboardCommand { get; }
    public AsyncRelayCommand PasteClipboardCommand { get; }
    public RelayCommand SendToPhoneCommand { get; }
    public AsyncRelayCommand EditMetadataCommand { get; }
    public AsyncRelayCommand MoveToTrashCommand { get; }
    public AsyncRelayCommand NewFolderCommand { get; }
    public AsyncRelayCommand OcrCommand { get; }
    public AsyncRelayCommand AnalyzeInvoiceCommand { get; }
    public AsyncRelayCommand ScanCommand { get; }
    public AsyncRelayCommand WiaScanCommand { get; }
    public AsyncRelayCommand CameraCommand { get; }
    public AsyncRelayCommand LaunchScannerSoftwareCommand { get; }
    public AsyncRelayCommand DetectScannerSoftwareCommand { get; }
    public AsyncRelayCommand MergePdfCommand { get; }
    public AsyncRelayCommand SplitPdfCommand { get; }
    public AsyncRelayCommand RotatePdfCommand { get; }
    public AsyncRelayCommand ExtractPdfCommand { get; }
    public AsyncRelayCommand BackupCommand { get; }
    public AsyncRelayCommand RestoreCommand { get; }
    public AsyncRelayCommand PreviousPreviewPageCommand { get; }
}
