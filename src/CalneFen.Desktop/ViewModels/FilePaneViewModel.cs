/*
 * Backs a second file-browser pane. It loads a folder's entries through DocumentLibraryService
 * into a private collection and exposes them as a filtered, sorted ICollectionView. It also runs
 * navigation, clipboard, rename, new-folder and trash commands against the file system. Navigation
 * loads go through NavigateAsync, which cancels the previous load through a shared
 * CancellationTokenSource, toggles IsBusy and, on success, saves the folder to the Secondary*
 * layout settings. Command availability is recomputed from IsBusy, the selection, the back/forward
 * stacks and the injected _canMutate delegate whenever one of them changes. Callers start the pane
 * with SetRootAsync and pass the UI's multi-selection to SetSelectedDocuments; sharing, PDF
 * editing and optionally opening are handed outward through events.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed class FilePaneViewModel : ObservableObject, IDisposable
{
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly DocumentLibraryService _libraryService;
    private readonly DocumentOperationsService _operationsService;
    private readonly TrashService _trashService;
    private readonly DialogService _dialogService;
    /// <summary>
    /// Asked both in the CanExecute checks and again at the start of each mutating handler, so an
    /// operation is refused even if a command is invoked while its enabled state is stale.
    /// </summary>
    private readonly Func<bool> _canMutate;
    /// <summary>
    /// Restarted on every SearchText change so the view is re-filtered only after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Backing store for Documents; NavigateAsync and CompleteStartupRefreshAsync replace its whole
    /// contents with one ReplaceAll call.
    /// </summary>
    private readonly BulkObservableCollection<DocumentItem> _items = new();
    /// <summary>
    /// History stacks: a navigation with updateHistory pushes the old folder onto _backFolders and
    /// clears _forwardFolders, while Back and Forward move the current folder between the two.
    /// </summary>
    private readonly Stack<string> _backFolders = new();
    private readonly Stack<string> _forwardFolders = new();
    /// <summary>
    /// Owned by the latest NavigateAsync call; replacing it cancels the previous load, and a
    /// background startup reload shares its token.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private bool _isBusy;
    private string _rootPath = string.Empty;
    private string _currentFolderPath = string.Empty;
    private string _searchText = string.Empty;
    private string _statusText = "Zweites Dateifenster bereit";
    private DocumentItem? _selectedDocument;
    /// <summary>
    /// Multi-selection reported by the view; when it is empty, SelectedDocuments falls back to
    /// SelectedDocument.
    /// </summary>
    private IReadOnlyList<DocumentItem> _selectedDocuments = Array.Empty<DocumentItem>();
    /// <summary>
    /// Records what this pane last placed on the clipboard, so PasteAsync can recognise its own cut
    /// even when the clipboard carries no move flag.
    /// </summary>
    private string[] _clipboardPaths = Array.Empty<string>();
    private bool _clipboardIsCut;
    private int _visibleCount;
    /// <summary>
    /// Secondary sort key after IsDirectory; it starts as Name ascending to match the descriptions
    /// added in the constructor.
    /// </summary>
    private string _sortProperty = nameof(DocumentItem.Name);
    private ListSortDirection _sortDirection = ListSortDirection.Ascending;

    public FilePaneViewModel(AppSettings settings,
        SettingsService settingsService,
        DocumentLibraryService libraryService,
        DocumentOperationsService operationsService,
        TrashService trashService,
        DialogService dialogService,
        Func<bool> canMutate)
    {
        _settings = settings;
        _settingsService = settingsService;
        _libraryService = libraryService;
        _operationsService = operationsService;
        _trashService = trashService;
        _dialogService = dialogService;
        _canMutate = canMutate;

        // The default view wraps _items, so filtering and sorting happen in the view while _items
        // keeps the load order.
        Documents = CollectionViewSource.GetDefaultView(_items);
        Documents.Filter = FilterDocument;
        // IsDirectory descending sorts true before false, which places folders above files;
        // ApplySort later rebuilds the same two-level order.
        Documents.SortDescriptions.Add(new SortDescription(nameof(DocumentItem.IsDirectory), ListSortDirection.Descending));
        Documents.SortDescriptions.Add(new SortDescription(nameof(DocumentItem.Name), ListSortDirection.Ascending));

        _searchDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // Each Tick stops the timer, so one pause in typing triggers exactly one refresh and one
        // count update.
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            Documents.Refresh();
            UpdateVisibleCount();
        };

        // Copy needs only a selection and Open only a SelectedDocument, while Rename, Cut, Trash,
        // NewFolder and Paste also need an idle pane and a true _canMutate.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(CurrentFolderPath));
        BackCommand = new AsyncRelayCommand(NavigateBackAsync, () => CanGoBack && !IsBusy);
        ForwardCommand = new AsyncRelayCommand(NavigateForwardAsync, () => CanGoForward && !IsBusy);
        UpCommand = new AsyncRelayCommand(NavigateUpAsync, () => CanGoUp && !IsBusy);
        HomeCommand = new AsyncRelayCommand(NavigateHomeAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(RootPath));
        OpenCommand = new AsyncRelayCommand(OpenSelectedAsync, () => SelectedDocument is not null);
        RenameCommand = new AsyncRelayCommand(RenameSelectedAsync, CanChangeSelection);
        NewFolderCommand = new AsyncRelayCommand(CreateFolderAsync, CanChangeFolder);
        CopyCommand = new RelayCommand(() => CopySelectionToClipboard(false), () => SelectedDocuments.Count > 0);
        CutCommand = new RelayCommand(() => CopySelectionToClipboard(true), CanChangeSelection);
        PasteCommand = new AsyncRelayCommand(PasteAsync, CanChangeFolder);
        TrashCommand = new AsyncRelayCommand(MoveToTrashAsync, CanChangeSelection);
        // Parameters that are not a DocumentListMode are ignored.
        SetListModeCommand = new RelayCommand(
            parameter =>
            {
                if (parameter is DocumentListMode mode)
                    ListMode = mode;
            });
        SortDocumentsCommand = new RelayCommand(SortDocuments);
    }

    public IReadOnlyList<ExplorerContentFilterOption> ContentFilters { get; } =
    [
        new("Dateien und Ordner", ExplorerContentFilter.FilesAndFolders),
        new("Nur Dateien", ExplorerContentFilter.FilesOnly),
        new("Nur Ordner", ExplorerContentFilter.FoldersOnly)
    ];

    /// <summary>
    /// Pairs each DocumentListMode with a display label and a glyph string for the mode picker.
    /// </summary>
    public IReadOnlyList<DocumentListModeOption> ListModes { get; } =
    [
        new("Extra große Symbole", DocumentListMode.ExtraLargeIcons, string.Empty, "\uE80A"),
        new("Große Symbole", DocumentListMode.LargeIcons, string.Empty, "\uE80A"),
        new("Mittelgroße Symbole", DocumentListMode.MediumIcons, string.Empty, "\uE8B9"),
        new("Kleine Symbole", DocumentListMode.SmallIcons, string.Empty, "\uE8FD"),
        new("Liste", DocumentListMode.List, string.Empty, "\uE8FD"),
        new("Details", DocumentListMode.Details, string.Empty, "\uE14C"),
        new("Kacheln", DocumentListMode.Tiles, string.Empty, "\uECA5"),
        new("Inhalt", DocumentListMode.Content, string.Empty, "\uE8A5")
    ];

    /// <summary>
    /// ContentChanged fires after a successful rename, new folder, paste or trash; SelectionChanged
    /// fires after every SetSelectedDocuments call.
    /// </summary>
    public event Action<IReadOnlyList<DocumentItem>>? MobileShareRequested;
    public event Action<DocumentItem>? PdfEditRequested;
    public event Func<DocumentItem, Task>? OpenRequested;
    public event Action? ContentChanged;
    public event Action? SelectionChanged;

    public ICollectionView Documents { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand BackCommand { get; }
    public AsyncRelayCommand ForwardCommand { get; }
    public AsyncRelayCommand UpCommand { get; }
    public AsyncRelayCommand HomeCommand { get; }
    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand RenameCommand { get; }
    public AsyncRelayCommand NewFolderCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand CutCommand { get; }
    public AsyncRelayCommand PasteCommand { get; }
    public AsyncRelayCommand TrashCommand { get; }
    public RelayCommand SetListModeCommand { get; }
    public RelayCommand SortDocumentsCommand { get; }

    public string RootPath
    {
        get => _rootPath;
        private set => SetProperty(ref _rootPath, value);
    }

    /// <summary>
    /// Derived header properties and the Back/Forward/Up states depend on this value, so they are
    /// re-raised only when it actually changes.
    /// </summary>
    public string CurrentFolderPath
    {
        get => _currentFolderPath;
        private set
        {
            if (!SetProperty(ref _currentFolderPath, value))
                return;

            OnPropertyChanged(nameof(FolderName));
            OnPropertyChanged(nameof(FolderDisplayPath));
            RaiseNavigationStates();
        }
    }

    /// <summary>
    /// Uses the last path segment; when DirectoryInfo gives an empty name the full path is shown,
    /// and an unset path shows the placeholder title.
    /// </summary>
    public string FolderName =>
        string.IsNullOrWhiteSpace(CurrentFolderPath)
            ? "Zweites Dateifenster"
            : new DirectoryInfo(CurrentFolderPath).Name is { Length: > 0 } name
                ? name
                : CurrentFolderPath;

    /// <summary>
    /// Passes 48 as the length limit to PathDisplayService for the header text.
    /// </summary>
    public string FolderDisplayPath => PathDisplayService.Abbreviate(CurrentFolderPath, 48);

    /// <summary>
    /// Null is stored as an empty string so FilterDocument can trim it safely; restarting the timer
    /// delays the view refresh until 250 ms after the last change.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value ?? string.Empty))
                return;

            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Shows the last UpdateVisibleCount result, which counts items that pass the filter, not the
    /// loaded total.
    /// </summary>
    public string CountText => _visibleCount == 1 ? "1 Element" : $"{_visibleCount:N0} Elemente";

    /// <summary>
    /// Most commands' CanExecute checks read IsBusy, so a change re-queries all of them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
                return;

            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Command states are raised only on an actual change; SetSelectedDocuments raises them itself
    /// for selection changes that keep the same first item.
    /// </summary>
    public DocumentItem? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            if (!SetProperty(ref _selectedDocument, value))
                return;

            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Returns the multi-selection when there is one, otherwise a one-element list from
    /// SelectedDocument, otherwise an empty array, so it is never null.
    /// </summary>
    public IReadOnlyList<DocumentItem> SelectedDocuments =>
        _selectedDocuments.Count > 0
            ? _selectedDocuments
            : SelectedDocument is { } document
                ? [document]
                : Array.Empty<DocumentItem>();

    /// <summary>
    /// Stored in the layout settings and saved on every change; unlike SearchText, it refreshes the
    /// view immediately without the debounce.
    /// </summary>
    public ExplorerContentFilter ContentFilter
    {
        get => _settings.Layout.SecondaryContentFilter;
        set
        {
            if (_settings.Layout.SecondaryContentFilter == value)
                return;

            _settings.Layout.SecondaryContentFilter = value;
            _settingsService.Save(_settings);
            OnPropertyChanged();
            Documents.Refresh();
            UpdateVisibleCount();
        }
    }

    /// <summary>
    /// Persisted like ContentFilter; setting the current value again still re-raises the derived
    /// view flags and metrics so that bindings read them anew.
    /// </summary>
    public DocumentListMode ListMode
    {
        get => _settings.Layout.SecondaryListMode;
        set
        {
            if (_settings.Layout.SecondaryListMode == value)
            {
                RaiseListModeProperties();
                return;
            }

            _settings.Layout.SecondaryListMode = value;
            _settingsService.Save(_settings);
            OnPropertyChanged();
            RaiseListModeProperties();
        }
    }

    public bool IsDetailsView => ListMode == DocumentListMode.Details;
    public bool IsContentView => ListMode == DocumentListMode.Content;
    public bool IsExtraLargeIconsView => ListMode == DocumentListMode.ExtraLargeIcons;
    public bool IsLargeIconsView => ListMode == DocumentListMode.LargeIcons;
    public bool IsMediumIconsView => ListMode == DocumentListMode.MediumIcons;
    public bool IsSmallIconsView => ListMode == DocumentListMode.SmallIcons;
    public bool IsListView => ListMode == DocumentListMode.List;
    public bool IsTilesView => ListMode == DocumentListMode.Tiles;
    /// <summary>
    /// Icon, List and Tiles modes use the wrapping layout; Details and Content fall outside it.
    /// </summary>
    public bool IsIconView => ListMode is DocumentListMode.ExtraLargeIcons or DocumentListMode.LargeIcons
        or DocumentListMode.MediumIcons or DocumentListMode.SmallIcons;
    public bool IsWrapView => IsIconView || IsListView || IsTilesView;

    /// <summary>
    /// Thumbnails need the global setting plus an icon or tile mode; List, Details and Content
    /// don't use them.
    /// </summary>
    public bool UsesThumbnails =>
        _settings.EnableThumbnails &&
        ListMode is DocumentListMode.SmallIcons or DocumentListMode.MediumIcons
            or DocumentListMode.LargeIcons or DocumentListMode.ExtraLargeIcons or DocumentListMode.Tiles;

    /// <summary>
    /// Icon edge length per mode; every other mode falls back to 30.
    /// </summary>
    public double CurrentIconSize => ListMode switch
    {
        DocumentListMode.ExtraLargeIcons => 144,
        DocumentListMode.LargeIcons => 104,
        DocumentListMode.MediumIcons => 72,
        _ => 30
    };

    public double WrapItemWidth => ListMode switch
    {
        DocumentListMode.ExtraLargeIcons => 208,
        DocumentListMode.LargeIcons => 172,
        DocumentListMode.MediumIcons => 142,
        DocumentListMode.SmallIcons => 251,
        DocumentListMode.List => 230,
        DocumentListMode.Tiles => 380,
        _ => 306
    };

    /// <summary>
    /// List rows grow with the pane font as 28 + (size − 8) × 1.25, clamped to the range 28–40. A
    /// size of 12 gives 33, 20 gives 43 clamped to 40, and 6 gives 25.5 raised to 28.
    /// </summary>
    public double WrapItemHeight => ListMode switch
    {
        DocumentListMode.ExtraLargeIcons => 222,
        DocumentListMode.LargeIcons => 190,
        DocumentListMode.MediumIcons => 155,
        DocumentListMode.SmallIcons => 50,
        DocumentListMode.List => Math.Clamp(28 + (_settings.Layout.PaneFontSize - 8.0) * 1.25, 28, 40),
        DocumentListMode.Tiles => 104,
        _ => 60
    };

    /// <summary>
    /// Re-raises the size properties without changing ListMode, for example so that WrapItemHeight
    /// in List mode reflects a changed PaneFontSize.
    /// </summary>
    public void RefreshPresentationMetrics()
    {
        OnPropertyChanged(nameof(WrapItemWidth));
        OnPropertyChanged(nameof(WrapItemHeight));
        OnPropertyChanged(nameof(CurrentIconSize));
    }

    public bool CanGoBack => _backFolders.Count > 0;
    public bool CanGoForward => _forwardFolders.Count > 0;

    /// <summary>
    /// False for an unset folder or a filesystem root, since Up would have no parent folder to go
    /// to.
    /// </summary>
    public bool CanGoUp
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CurrentFolderPath))
                return false;

            var filesystemRoot = Path.GetPathRoot(CurrentFolderPath);
            return !string.IsNullOrWhiteSpace(filesystemRoot) && !PathsEqual(CurrentFolderPath, filesystemRoot);
        }
    }

    /// <summary>
    /// Clears the history and then picks the start folder. In startupFast mode the preferred folder
    /// only has to lie inside the root; otherwise it must also exist. Anything else falls back to
    /// the root, and navigation here never records history.
    /// </summary>
    public async Task SetRootAsync(string rootPath, string? preferredFolder = null, bool startupFast = false)
    {
        RootPath = Path.GetFullPath(rootPath);
        _backFolders.Clear();
        _forwardFolders.Clear();

        var target = startupFast &&
                     !string.IsNullOrWhiteSpace(preferredFolder) &&
                     IsInsideRoot(preferredFolder, RootPath)
            ? Path.GetFullPath(preferredFolder)
            : !string.IsNullOrWhiteSpace(preferredFolder) &&
              Directory.Exists(preferredFolder) &&
              IsInsideRoot(preferredFolder, RootPath)
                ? Path.GetFullPath(preferredFolder)
                : RootPath;

        await NavigateAsync(target, updateHistory: false, startupFast);
        if (!PathsEqual(CurrentFolderPath, target)) // the saved folder (not checked in fast mode) is gone
            await NavigateAsync(RootPath, updateHistory: false, startupFast);
    }

    /// <summary>
    /// Entry point for the address bar: the target is recorded in history and loaded with full
    /// limits, while invalid or missing paths only set StatusText.
    /// </summary>
    public Task NavigateToAddressAsync(string path) => NavigateAsync(path, updateHistory: true, startupFast: false);

    /// <summary>
    /// Removes duplicates by path, ignoring case, so C:\A\x.txt and c:\a\X.TXT collapse to the
    /// first entry; the first remaining item becomes SelectedDocument.
    /// </summary>
    public void SetSelectedDocuments(IEnumerable<DocumentItem> documents)
    {
        _selectedDocuments = documents.DistinctBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase).ToArray();
        SelectedDocument = _selectedDocuments.FirstOrDefault();
        // Still needed when SelectedDocument is unchanged, because Copy, Cut and Trash depend on
        // the whole selection count.
        RaiseCommandStates();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Drops folders and files that no longer exist; no event is raised if nothing remains.
    /// </summary>
    public void RequestMobileShare()
    {
        var items = SelectedDocuments.Where(item => !item.IsDirectory && File.Exists(item.FullPath)).ToArray();
        if (items.Length > 0)
            MobileShareRequested?.Invoke(items);
    }

    /// <summary>
    /// Fires only for a PDF; with several items selected it uses the first one.
    /// </summary>
    public void RequestPdfEdit()
    {
        if (SelectedDocument is { IsPdf: true })
            PdfEditRequested?.Invoke(SelectedDocument);
    }

    /// <summary>
    /// Reloads the current folder with full limits and leaves history untouched; rename, new
    /// folder, paste and trash all call it after their change.
    /// </summary>
    public async Task RefreshAsync() =>
        await NavigateAsync(CurrentFolderPath, updateHistory: false, startupFast: false);

    /// <summary>
    /// Order matters: the path is validated and checked before any state changes, so a bad path
    /// leaves the folder, history and items untouched. Only after that is history updated, the
    /// previous load cancelled and the new one started.
    /// </summary>
    private async Task NavigateAsync(string folderPath, bool updateHistory, bool startupFast = false)
    {
        string target;
        try
        {
            target = Path.GetFullPath(folderPath.Trim());
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
        {
            StatusText = "Ungültiger Ordnerpfad";
            return;
        }

        if (!Directory.Exists(target))
        {
            StatusText = "Der Ordner ist nicht erreichbar";
            return;
        }

        // RootPath is reset to the drive or share root of each target, and that same root is
        // passed to the library service.
        var filesystemRoot = Path.GetPathRoot(target) ?? target;
        if (!PathsEqual(RootPath, filesystemRoot))
            RootPath = filesystemRoot;

        var previous = CurrentFolderPath;
        // History is recorded only for a real change of folder, so refreshing or reopening the
        // same folder adds nothing, and the first navigation pushes no empty entry.
        if (updateHistory && !string.IsNullOrWhiteSpace(previous) && !PathsEqual(previous, target))
        {
            _backFolders.Push(previous);
            _forwardFolders.Clear();
        }

        // Cancelling before disposing makes any still-running load see its token as cancelled, so
        // it neither replaces the items nor clears IsBusy for this newer load.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellationToken = _loadCancellation.Token;

        IsBusy = true;
        // Set before loading so the header and navigation states switch at once; if loading then
        // fails, the new path stays shown while the items remain as they were.
        CurrentFolderPath = target;
        StatusText = "Ordner wird geladen …";

        try
        {
            // Fast startup caps the load at 1500 items or 1 second; normal navigation allows
            // 100,000 items or 60 seconds.
            var result = await _libraryService.GetFolderContentsAsync(
                filesystemRoot,
                target,
                includeFiles: true,
                showAllFileTypes: _settings.ShowAllFileTypes,
                maximumItems: startupFast ? 1500 : 100_000,
                maximumDuration: startupFast ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(60),
                cancellationToken);

            // DeferRefresh makes the view re-filter and re-sort once for the whole replacement
            // instead of once per item.
            using (Documents.DeferRefresh())
                _items.ReplaceAll(result.Items);

            UpdateVisibleCount();

            // Only a successful load is saved as the pane's folder.
            _settings.Layout.SecondaryFolderPath = target;
            _settingsService.Save(_settings);
            // ItemLimitReached takes precedence over TimeLimitReached; the duration shows at most
            // one decimal, so 1.04 seconds displays as 1.
            StatusText = result.ItemLimitReached
                ? $"Erste {result.Items.Count:N0} Elemente"
                : result.TimeLimitReached
                    ? $"Teilansicht nach {result.Duration.TotalSeconds:0.#} Sekunden"
                    : $"{result.Items.Count:N0} Elemente";

            // A truncated fast load schedules a full reload in the background without awaiting it;
            // the reload shares this load's token, so a later navigation cancels it.
            if (startupFast && (result.ItemLimitReached || result.TimeLimitReached))
                _ = CompleteStartupRefreshAsync(filesystemRoot, target, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText = "Ordner konnte nicht geöffnet werden: " + exc.Message;
        }
        finally
        {
            if (!cancellationToken.IsCancellationRequested) // a newer load that replaced this one is still running
                IsBusy = false;
        }
    }

    /// <summary>
    /// Waits 2 seconds, reloads with up to 100,000 items or 30 seconds, and swaps the items in only
    /// if the token is still live and the pane still shows the same folder. Errors and cancellation
    /// are swallowed, which leaves the partial view and its status in place; IsBusy and the saved
    /// settings are not touched.
    /// </summary>
    private async Task CompleteStartupRefreshAsync(
        string filesystemRoot,
        string target,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            var result = await _libraryService.GetFolderContentsAsync(
                filesystemRoot,
                target,
                includeFiles: true,
                showAllFileTypes: _settings.ShowAllFileTypes,
                maximumItems: 100_000,
                maximumDuration: TimeSpan.FromSeconds(30),
                cancellationToken);

            if (cancellationToken.IsCancellationRequested ||
                !PathsEqual(CurrentFolderPath, target))
            {
                return;
            }

            using (Documents.DeferRefresh())
                _items.ReplaceAll(result.Items);

            UpdateVisibleCount();
            StatusText = $"{result.Items.Count:N0} Elemente";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Pops before checking. If the popped folder no longer exists, it is dropped from history, the
    /// current folder is not pushed forward, and NavigateAsync reports it unreachable without
    /// moving.
    /// </summary>
    private async Task NavigateBackAsync()
    {
        if (_backFolders.Count == 0)
            return;

        var previous = _backFolders.Pop();
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath) && Directory.Exists(previous))
            _forwardFolders.Push(CurrentFolderPath);

        await NavigateAsync(previous, updateHistory: false);
    }

    /// <summary>
    /// Mirrors NavigateBackAsync with the two stacks swapped.
    /// </summary>
    private async Task NavigateForwardAsync()
    {
        if (_forwardFolders.Count == 0)
            return;

        var next = _forwardFolders.Pop();
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath) && Directory.Exists(next))
            _backFolders.Push(CurrentFolderPath);

        await NavigateAsync(next, updateHistory: false);
    }

    /// <summary>
    /// Records history like any user navigation; at a root, GetParent returns null and nothing
    /// happens.
    /// </summary>
    private Task NavigateUpAsync()
    {
        var parent = Directory.GetParent(CurrentFolderPath)?.FullName;
        return string.IsNullOrWhiteSpace(parent)
            ? Task.CompletedTask
            : NavigateAsync(parent, updateHistory: true);
    }

    /// <summary>
    /// Goes to RootPath, which after any successful navigation is the current target's filesystem
    /// root.
    /// </summary>
    private Task NavigateHomeAsync() => NavigateAsync(RootPath, updateHistory: true);

    private async Task OpenSelectedAsync()
    {
        if (SelectedDocument is not { } document)
            return;

        // Folders open inside the pane as a navigation that is recorded in history.
        if (document.IsDirectory)
        {
            await NavigateAsync(document.FullPath, updateHistory: true);
            return;
        }

        if (!File.Exists(document.FullPath))
            return;

        // A subscriber takes over opening files; without one, the file is handed to the shell's
        // default application.
        if (OpenRequested is not null)
        {
            await OpenRequested(document);
        }
        else
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(document.FullPath)
            {
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Folders are prompted with their full name and files with the name minus its extension; a
    /// null prompt result means the dialog was cancelled. IO, access or argument failures appear in
    /// a warning box and the listing is not refreshed.
    /// </summary>
    private async Task RenameSelectedAsync()
    {
        if (SelectedDocument is not { } document || !_canMutate())
            return;

        var current = document.IsDirectory
            ? _dialogService.Prompt("Ordner umbenennen", "Der Ordnerinhalt bleibt unverändert.", document.Name)
            : _dialogService.Prompt(
                "Datei umbenennen",
                "Die Dateiendung bleibt geschützt.",
                Path.GetFileNameWithoutExtension(document.Name));
        if (current is null)
            return;

        try
        {
            await _operationsService.RenameAsync(document, current);
            await RefreshAsync();
            ContentChanged?.Invoke();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(exc.Message, "Nicht umbenannt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A cancelled prompt or a blank, whitespace-only name does nothing.
    /// </summary>
    private async Task CreateFolderAsync()
    {
        if (!_canMutate())
            return;

        var name = _dialogService.Prompt("Neuer Ordner", "Name des neuen Ordners", "Neuer Ordner");
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            await _operationsService.CreateFolderAsync(CurrentFolderPath, name);
            await RefreshAsync();
            ContentChanged?.Invoke();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(exc.Message, "Ordner nicht erstellt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only paths that still exist are placed on the clipboard, and a cut additionally requires
    /// _canMutate.
    /// </summary>
    private void CopySelectionToClipboard(bool cut)
    {
        var paths = SelectedDocuments
            .Select(item => item.FullPath)
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .ToArray();

        if (paths.Length == 0 || (cut && !_canMutate()))
            return;

        try
        {
            // FileDrop carries the paths, and the Preferred DropEffect stream holds the 4-byte
            // DragDropEffects value that Windows shell paste targets read to tell a cut from a
            // copy.
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.FileDrop, paths);
            dataObject.SetData(
                "Preferred DropEffect",
                new MemoryStream(BitConverter.GetBytes(cut ? (int)DragDropEffects.Move : (int)DragDropEffects.Copy), false));
            // Passing true keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(dataObject, true);

            // Recorded only after the clipboard write succeeds, so a busy clipboard leaves the
            // previous record intact.
            _clipboardPaths = paths;
            _clipboardIsCut = cut;
            StatusText = cut
                ? $"{paths.Length:N0} Element(e) zum Verschieben"
                : $"{paths.Length:N0} Element(e) kopiert";
        }
        catch (System.Runtime.InteropServices.ExternalException exc)
        {
            MessageBox.Show(exc.Message, "Windows-Zwischenablage ist belegt", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task PasteAsync()
    {
        if (!_canMutate())
            return;

        string[] paths;
        var clipboardMove = false;
        try
        {
            // Keeps only dropped paths that still exist and removes case-insensitive duplicates.
            paths = Clipboard.ContainsFileDropList()
                ? Clipboard.GetFileDropList()
                    .Cast<string>()
                    .Where(path => File.Exists(path) || Directory.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            clipboardMove = MainViewModel.ClipboardIndicatesMove();
        }
        catch (System.Runtime.InteropServices.ExternalException exc)
        {
            MessageBox.Show(exc.Message, "Windows-Zwischenablage ist belegt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (paths.Length == 0)
            return;

        // Moves when the clipboard's own flag says so, or when it holds exactly the set this pane
        // cut. Cutting a.txt and b.txt and then pasting both moves them; a clipboard holding a
        // third path fails the length check and copies unless its flag says move.
        var move = clipboardMove || (_clipboardIsCut &&
                   paths.Length == _clipboardPaths.Length &&
                   paths.All(path => _clipboardPaths.Contains(path, StringComparer.OrdinalIgnoreCase)));

        // Keeps the busy-gated commands disabled during the loop; the closing refresh's own load
        // also clears IsBusy before the finally block does.
        IsBusy = true;
        try
        {
            // Items are processed one at a time; the first failure ends the loop, leaving earlier
            // items already copied or moved.
            foreach (var path in paths)
            {
                // Path.GetDirectoryName returns null for a root path, in which case RootPath is
                // used as the parent.
                var parent = Path.GetDirectoryName(path) ?? RootPath;
                var item = File.Exists(path)
                    ? DocumentItem.FromFileInfo(new FileInfo(path), parent)
                    : DocumentItem.FromDirectoryInfo(new DirectoryInfo(path), parent);

                // Folders go to the directory copy or move methods by path; files are wrapped in a
                // DocumentItem first.
                if (item.IsDirectory)
                {
                    if (move)
                        await _operationsService.MoveDirectoryToFolderAsync(path, CurrentFolderPath);
                    else
                        await _operationsService.CopyDirectoryToFolderAsync(path, CurrentFolderPath);
                }
                else if (move)
                {
                    await _operationsService.MoveToFolderAsync(item, CurrentFolderPath);
                }
                else
                {
                    await _operationsService.CopyToFolderAsync(item, CurrentFolderPath);
                }
            }

            // After a move the sources are gone, so both the remembered cut and the system
            // clipboard are cleared; a busy clipboard is ignored at this point.
            if (move)
            {
                _clipboardPaths = Array.Empty<string>();
                _clipboardIsCut = false;
                try { Clipboard.Clear(); } catch (System.Runtime.InteropServices.ExternalException) { }
            }

            await RefreshAsync();
            ContentChanged?.Invoke();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(exc.Message, "Einfügen nicht vollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Refreshing after a failure shows whatever part of the paste did complete.
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task MoveToTrashAsync()
    {
        var selected = SelectedDocuments;
        if (selected.Count == 0 || !_canMutate())
            return;

        // The confirmation defaults to No, so only an explicit Yes continues.
        if (_settings.ConfirmBeforeTrash)
        {
            var result = MessageBox.Show(
                $"{selected.Count:N0} Element(e) in den Papierkorb verschieben?",
                "Papierkorb",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;
        }

        try
        {
            // Items are trashed one by one without cancellation, passing LibraryPath when it is
            // set and RootPath otherwise. A failure stops at that item and skips the selection
            // reset and the refresh.
            foreach (var item in selected)
                await _trashService.MoveToTrashAsync(item, _settings.LibraryPath ?? RootPath, CancellationToken.None);

            // The selection is cleared before refreshing because the trashed items no longer
            // exist.
            SetSelectedDocuments(Array.Empty<DocumentItem>());
            await RefreshAsync();
            ContentChanged?.Invoke();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(exc.Message, "Papierkorb", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rejects items by ContentFilter first, then matches the trimmed search text against name,
    /// kind or extension; an empty query passes everything the content filter allows. Name and kind
    /// are compared culture-aware ignoring case, the extension ordinally ignoring case.
    /// </summary>
    private bool FilterDocument(object item)
    {
        if (item is not DocumentItem document)
            return false;

        if (ContentFilter == ExplorerContentFilter.FilesOnly && document.IsDirectory)
            return false;

        if (ContentFilter == ExplorerContentFilter.FoldersOnly && !document.IsDirectory)
            return false;

        var query = SearchText.Trim();
        return query.Length == 0
               || document.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || document.Kind.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || document.Extension.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void SortDocuments(object? parameter)
    {
        // Only these four property names are accepted; any other parameter leaves the sort
        // unchanged.
        if (parameter is not string property ||
            property is not (
                nameof(DocumentItem.Name) or
                nameof(DocumentItem.ModifiedLocal) or
                nameof(DocumentItem.Kind) or
                nameof(DocumentItem.SizeBytes)))
            return;

        // Choosing the active key again flips the direction. A new key starts ascending for Name
        // and Kind and descending for date and size, so the first Size click lists the largest
        // first and the second click the smallest first.
        if (_sortProperty.Equals(property, StringComparison.Ordinal))
        {
            _sortDirection = _sortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }
        else
        {
            _sortProperty = property;
            _sortDirection = property is nameof(DocumentItem.Name) or nameof(DocumentItem.Kind)
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }

        ApplySort();
        var label = property switch
        {
            nameof(DocumentItem.Name) => "Name",
            nameof(DocumentItem.ModifiedLocal) => "Änderungsdatum",
            nameof(DocumentItem.Kind) => "Dateityp",
            _ => "Größe"
        };
        StatusText = $"Sortiert nach {label} · {(_sortDirection == ListSortDirection.Ascending ? "aufsteigend" : "absteigend")}";
    }

    /// <summary>
    /// Rebuilt inside DeferRefresh so the view sorts only once; IsDirectory stays the primary key,
    /// so folders remain grouped above files in either direction.
    /// </summary>
    private void ApplySort()
    {
        using (Documents.DeferRefresh())
        {
            Documents.SortDescriptions.Clear();
            Documents.SortDescriptions.Add(
                new SortDescription(nameof(DocumentItem.IsDirectory), ListSortDirection.Descending));
            Documents.SortDescriptions.Add(
                new SortDescription(_sortProperty, _sortDirection));
        }

        UpdateVisibleCount();
    }

    /// <summary>
    /// Enumerates the view, so the count reflects the filter and search rather than _items.Count;
    /// callers run it after each view refresh.
    /// </summary>
    private void UpdateVisibleCount()
    {
        _visibleCount = Documents.Cast<object>().Count();
        OnPropertyChanged(nameof(CountText));
    }

    /// <summary>
    /// Both checks call _canMutate on every query, so its answer is not cached.
    /// </summary>
    private bool CanChangeSelection() => !IsBusy && _canMutate() && SelectedDocuments.Count > 0;
    private bool CanChangeFolder() => !IsBusy && _canMutate() && !string.IsNullOrWhiteSpace(CurrentFolderPath);

    private void RaiseListModeProperties()
    {
        OnPropertyChanged(nameof(IsDetailsView));
        OnPropertyChanged(nameof(IsContentView));
        OnPropertyChanged(nameof(IsExtraLargeIconsView));
        OnPropertyChanged(nameof(IsLargeIconsView));
        OnPropertyChanged(nameof(IsMediumIconsView));
        OnPropertyChanged(nameof(IsSmallIconsView));
        OnPropertyChanged(nameof(IsListView));
        OnPropertyChanged(nameof(IsTilesView));
        OnPropertyChanged(nameof(IsIconView));
        OnPropertyChanged(nameof(IsWrapView));
        OnPropertyChanged(nameof(UsesThumbnails));
        OnPropertyChanged(nameof(CurrentIconSize));
        OnPropertyChanged(nameof(WrapItemWidth));
        OnPropertyChanged(nameof(WrapItemHeight));
    }

    /// <summary>
    /// The null-conditional calls make this harmless if it runs before the constructor has assigned
    /// the commands.
    /// </summary>
    private void RaiseNavigationStates()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        OnPropertyChanged(nameof(CanGoUp));
        BackCommand?.RaiseCanExecuteChanged();
        ForwardCommand?.RaiseCanExecuteChanged();
        UpCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-evaluates every command, including those that have no CanExecute predicate.
    /// </summary>
    private void RaiseCommandStates()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        RaiseNavigationStates();
        HomeCommand.RaiseCanExecuteChanged();
        OpenCommand.RaiseCanExecuteChanged();
        RenameCommand.RaiseCanExecuteChanged();
        NewFolderCommand.RaiseCanExecuteChanged();
        CopyCommand.RaiseCanExecuteChanged();
        CutCommand.RaiseCanExecuteChanged();
        PasteCommand.RaiseCanExecuteChanged();
        TrashCommand.RaiseCanExecuteChanged();
        SetListModeCommand.RaiseCanExecuteChanged();
        SortDocumentsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Root C:\Docs with path C:\Docs\A gives "A" and is inside; C:\Other gives "..\Other" and is
    /// outside. D:\x on another drive comes back rooted and is outside, and the root itself gives
    /// "." and counts as inside.
    /// </summary>
    private static bool IsInsideRoot(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
            return false;

        try
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
            return !Path.IsPathRooted(relative) &&
                   relative != ".." &&
                   !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares full paths ignoring case, so C:\Data\..\Docs equals c:\docs; blank or unparsable
    /// input is never equal, not even to itself.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        try
        {
            return Path.GetFullPath(first).Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops pending search refreshes and cancels any running load, including a background startup
    /// reload that shares its token.
    /// </summary>
    public void Dispose()
    {
        _searchDebounce.Stop();
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
    }

    /// <summary>
    /// Re-queries every command's CanExecute, which picks up a changed _canMutate answer.
    /// </summary>
    public void RefreshLicenseState() => RaiseCommandStates();
}
