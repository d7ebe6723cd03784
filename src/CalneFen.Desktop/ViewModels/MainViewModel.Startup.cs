/*
 * Backs the main window's bindable state and its startup sequence. Most settings-backed properties
 * write straight into `_settings`, save through `_settingsService` on every real change, and raise
 * the notifications for the values derived from them. `InitializeAsync` resolves the library and
 * active workspace, saves the settings, and opens the index while tolerating I/O and SQLite
 * failures. It then loads the primary pane and, if enabled, the secondary pane at the same time.
 * After that it starts two fire-and-forget loops: delayed imaging-device detection and a periodic
 * online license check. `ApplySettingsAsync` re-runs the settings-dependent parts after the
 * settings change, and `ImportDroppedFilesAsync` copies dropped files and folders into the active
 * target directory.
 */
using System.IO;
using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public AsyncRelayCommand NextPreviewPageCommand { get; }
    public RelayCommand CancelWorkCommand { get; }
    public RelayCommand SetListModeCommand { get; }
    public RelayCommand SortDocumentsCommand { get; }
    public AsyncRelayCommand<WorkspaceLocation?> SelectWorkspaceCommand { get; }
    public AsyncRelayCommand CopyPrimaryToSecondaryCommand { get; }
    public AsyncRelayCommand MovePrimaryToSecondaryCommand { get; }
    public AsyncRelayCommand CopySecondaryToPrimaryCommand { get; }
    public AsyncRelayCommand MoveSecondaryToPrimaryCommand { get; }
    public TrashService TrashService => _trashService;
    public FilePaneViewModel SecondaryPane { get; }
    /// <summary>
    /// Only stores which pane had focus last in `_secondaryPaneWasLastActive`; the setter does
    /// nothing else.
    /// </summary>
    public void SetActiveFilePane(bool secondary) => _secondaryPaneWasLastActive = secondary;

    /// <summary>
    /// Returns null for folders and for paths no longer on disk. Otherwise it asks the thumbnail
    /// service, passing 720 as the third argument. Because of `ConfigureAwait(false)`, the
    /// continuation does not return to the UI thread.
    /// </summary>
    public async Task<System.Windows.Media.Imaging.BitmapSource?> LoadHoverPreviewAsync(DocumentItem document, CancellationToken cancellationToken)
    {
        if (document.IsDirectory || !File.Exists(document.FullPath)) return null;
        return await _thumbnailService.LoadAsync(document, cancellationToken, 720).ConfigureAwait(false);
    }

    public string ActivePaneDirectory => ResolveActiveFileTargetDirectory();
    public ICollectionView WorkspacesView { get; }

    public ExplorerContentFilter ExplorerContentFilter
    {
        get => _settings.ExplorerContentFilter;
        // Equal values return early, so re-assigning the same filter causes no settings write and
        // no view refresh. A real change is saved first, then announced, then the document view is
        // re-filtered.
        set
        {
            if (_settings.ExplorerContentFilter == value) return;
            _settings.ExplorerContentFilter = value;
            _settingsService.Save(_settings);
            OnPropertyChanged(nameof(ExplorerContentFilter));
            RefreshDocumentView();
        }
    }

    public ScanOutputFormat SelectedScanFormat
    {
        get => _settings.Scanner.DefaultFormat;
        set
        {
            if (_settings.Scanner.DefaultFormat == value) return;
            _settings.Scanner.DefaultFormat = value;
            _settingsService.Save(_settings);
            OnPropertyChanged(nameof(SelectedScanFormat));
        }
    }

    public ScannerLaunchMode SelectedScannerLaunchMode
    {
        get => _settings.Scanner.DefaultLaunchMode;
        set
        {
            if (_settings.Scanner.DefaultLaunchMode == value) return;
            _settings.Scanner.DefaultLaunchMode = value;
            _settingsService.Save(_settings);
            OnPropertyChanged(nameof(SelectedScannerLaunchMode));
            // Any launch mode other than the two named ones falls through to the last status text.
            StatusText = value switch
            {
                ScannerLaunchMode.InternalWia => "Scanweg: FL Scan",
                ScannerLaunchMode.AskEveryTime => "Scanweg: vor jedem Scan fragen",
                _ => "Scanweg: Originalsoftware"
            };
        }
    }

    public WorkspaceLocation? ActiveWorkspace
    {
        get => _activeWorkspace;
        // The previous workspace's `IsActive` flag is cleared before the field changes. List-mode
        // properties are re-raised because `UsesThumbnails` reads
        // `ActiveWorkspace.EnableThumbnails`.
        private set
        {
            if (ReferenceEquals(_activeWorkspace, value)) return;
            if (_activeWorkspace is not null) _activeWorkspace.IsActive = false;
            if (!SetProperty(ref _activeWorkspace, value)) return;
            if (value is not null) value.IsActive = true;
            RaiseListModeProperties();
        }
    }

    public DocumentListMode ListMode
    {
        get => _settings.DocumentListMode;
        set
        {
            // Even an unchanged value re-raises the derived view flags. A changed value cancels
            // pending thumbnail work for the old mode, then replaces the disposed token source so
            // later loads don't start out cancelled.
            if (_settings.DocumentListMode == value) { RaiseListModeProperties(); return; }
            _thumbnailCancellation.Cancel();
            _thumbnailCancellation.Dispose();
            _thumbnailCancellation = new CancellationTokenSource();
            _settings.DocumentListMode = value;
            _settingsService.Save(_settings);
            OnPropertyChanged(nameof(ListMode));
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
    /// `IsIconView` includes SmallIcons but `IsThumbnailIconView` does not, so small icons get icon
    /// layout without thumbnails.
    /// </summary>
    public bool IsIconView => ListMode is DocumentListMode.ExtraLargeIcons or DocumentListMode.LargeIcons or DocumentListMode.MediumIcons or DocumentListMode.SmallIcons;
    public bool IsThumbnailIconView => ListMode is DocumentListMode.ExtraLargeIcons or DocumentListMode.LargeIcons or DocumentListMode.MediumIcons;
    public bool IsWrapView => IsIconView || IsListView || IsTilesView;
    /// <summary>
    /// Thumbnails need the global switch and the workspace switch; a null workspace counts as
    /// enabled. Details, List and SmallIcons never use them, whatever the settings say.
    /// </summary>
    public bool UsesThumbnails => _settings.EnableThumbnails && (ActiveWorkspace?.EnableThumbnails ?? true)
        && ListMode is DocumentListMode.Content or DocumentListMode.ExtraLargeIcons or DocumentListMode.LargeIcons or DocumentListMode.MediumIcons or DocumentListMode.Tiles;

    /// <summary>
    /// Details, SmallIcons, List, Content and Tiles all fall to the default size of 30.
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

    public double WrapItemHeight => ListMode switch
    {
        DocumentListMode.ExtraLargeIcons => 222,
        DocumentListMode.LargeIcons => 190,
        DocumentListMode.MediumIcons => 155,
        DocumentListMode.SmallIcons => 50,
        DocumentListMode.List => Math.Clamp(28 + (_settings.Layout.PaneFontSize - 8) * 1.25, 28, 40),
        DocumentListMode.Tiles => 104,
        _ => 60
    };

    /// <summary>
    /// These computed sizes never raise their own notifications, so callers must invoke this after
    /// changing inputs such as the pane font size.
    /// </summary>
    public void RefreshPresentationMetrics()
    {
        OnPropertyChanged(nameof(WrapItemWidth));
        OnPropertyChanged(nameof(WrapItemHeight));
        OnPropertyChanged(nameof(CurrentIconSize));
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Each real change drops the cached matches and stops then starts the debounce timer,
            // restarting its interval. The search therefore runs only after typing pauses.
            if (!SetProperty(ref _searchText, value)) return;
            _searchMatches = null;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string ScannerSoftwareStatus { get => _scannerSoftwareStatus; private set => SetProperty(ref _scannerSoftwareStatus, value); }
    public bool IsScannerAvailable => _wiaScannerAvailable || _twainScannerAvailable || _esclScannerAvailable;
    /// <summary>
    /// The unavailable flags stay false until detection has completed, so "no scanner" or "no
    /// camera" is not shown before detection finishes. That is why they are not simply the negation
    /// of the available flags.
    /// </summary>
    public bool IsScannerUnavailable => _imagingDeviceDetectionCompleted && !IsScannerAvailable;
    public bool IsWiaScannerAvailable => _wiaScannerAvailable;
    public bool IsTwainScannerAvailable => _twainScannerAvailable;
    public bool IsCameraAvailable => _cameraAvailable;
    public bool IsCameraUnavailable => _imagingDeviceDetectionCompleted && !_cameraAvailable;
    public string CurrentLibraryPath { get => _currentLibraryPath; private set => SetProperty(ref _currentLibraryPath, value); }
    public string StandardScanFolderPath => ResolveStandardScanFolder();
    public string CurrentFolderDisplayPath => PathDisplayService.Abbreviate(CurrentFolderPath, 48);

    public string CurrentFolderPath
    {
        get => _currentFolderPath;
        private set
        {
            // `CanGoUp` and the display path derive from this value and are raised only on a real
            // change.
            if (!SetProperty(ref _currentFolderPath, value)) return;
            OnPropertyChanged(nameof(CurrentFolderDisplayPath));
            OnPropertyChanged(nameof(CanGoUp));
            RaiseFolderNavigationStates();
        }
    }

    public bool CanGoBack => _backFolders.Count > 0;
    public bool CanGoForward => _forwardFolders.Count > 0;

    public bool CanGoUp
    {
        get
        {
            // Example: `C:\Docs` has root `C:\` and can go up; `C:\` itself cannot. A relative
            // path with an empty root also returns false.
            if (string.IsNullOrWhiteSpace(CurrentFolderPath)) return false;
            var root = Path.GetPathRoot(CurrentFolderPath);
            return !string.IsNullOrWhiteSpace(root) && !PathsEqual(CurrentFolderPath, root);
        }
    }

    public bool IsFolderView => _viewMode == DocumentViewMode.Folder;
    public string CurrentViewTitle { get => _currentViewTitle; private set => SetProperty(ref _currentViewTitle, value); }
    /// <summary>
    /// Busy changes re-evaluate command enablement.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (!SetProperty(ref _isBusy, value)) return; RaiseCommandStates(); } }

    public bool IsLoadingDocuments
    {
        get => _isLoadingDocuments;
        private set { if (!SetProperty(ref _isLoadingDocuments, value)) return; CancelDirectoryLoadCommand.RaiseCanExecuteChanged(); }
    }

    public DocumentItem? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            // Each selection change starts a fire-and-forget preview load of page 0, including for
            // null.
            if (!SetProperty(ref _selectedDocument, value)) return;
            RaiseCommandStates();
            _ = LoadPreviewAsync(value, 0);
        }
    }

    public int SelectedDocumentCount => GetOperationSelection().Count;

    public void SetSelectedDocuments(IEnumerable<DocumentItem?> documents)
    {
        // Nulls are dropped and entries with the same `FullPath` (case-insensitive) collapse to
        // the first occurrence. The current `SelectedDocument` is kept only if that exact instance
        // is in the set; an equal-path copy does not count, so the first entry is selected
        // instead.
        _selectedDocuments = documents.Where(document => document is not null).DistinctBy(document => document!.FullPath, StringComparer.OrdinalIgnoreCase).Cast<DocumentItem>().ToArray();
        if (_selectedDocuments.Count == 0)
        {
            // An empty selection clears the single selection, which also triggers a preview load
            // for null.
            if (SelectedDocument is not null) SelectedDocument = null;
        }
        else if (SelectedDocument is null || !_selectedDocuments.Any(document => ReferenceEquals(document, SelectedDocument)))
        {
            SelectedDocument = _selectedDocuments[0];
        }
        OnPropertyChanged(nameof(SelectedDocumentCount));
        RaiseCommandStates();
    }

    public PreviewResult Preview
    {
        get => _preview;
        private set
        {
            if (!SetProperty(ref _preview, value)) return;
            OnPropertyChanged(nameof(PreviewImage));
            OnPropertyChanged(nameof(PreviewStatus));
            // The page commands are re-queried because their enablement depends on the current
            // preview.
            PreviousPreviewPageCommand.RaiseCanExecuteChanged();
            NextPreviewPageCommand.RaiseCanExecuteChanged();
        }
    }

    public System.Windows.Media.Imaging.BitmapSource? PreviewImage => Preview.Image;
    public string PreviewStatus => Preview.Status;

    public LicenseStatus License
    {
        get => _license;
        private set
        {
            if (!SetProperty(ref _license, value)) return;
            OnPropertyChanged(nameof(LicenseBadgeText));
            OnPropertyChanged(nameof(ShowLicenseEntryButton));
            OnPropertyChanged(nameof(ShowLicenseBanner));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// `DaysRemaining == int.MaxValue` is shown as unlimited. An inactive non-trial license shows
    /// the check-license badge.
    /// </summary>
    public string LicenseBadgeText =>
        License.IsTrial
            ? License.IsActive
                ? $"TEST · {License.DaysRemaining} T"
                : "TEST BEENDET"
            : License.IsActive
                ? License.DaysRemaining == int.MaxValue ? "LIZENZ · ∞" : $"LIZENZ · {License.DaysRemaining} T"
                : "LIZENZ PRÜFEN";

    public bool ShowLicenseEntryButton => !License.IsActive;
    public bool ShowLicenseBanner => License.IsTrial || !License.IsActive;

    public string DocumentCountText
    {
        get
        {
            var visible = _visibleDocumentCount;
            // Folder view counts visible elements. Elsewhere, when the index holds more than is
            // shown, both numbers appear. For example, 1,200 indexed and 50 visible gives the
            // two-part text, with separators from the current culture.
            if (_viewMode == DocumentViewMode.Folder)
                return visible == 1 ? "1 Element" : $"{visible:N0} Elemente";

            if (_indexedDocumentCount > visible)
                return $"{_indexedDocumentCount:N0} indexiert · {visible:N0} angezeigt";

            // Otherwise the larger of the two counts is shown.
            var total = Math.Max(_indexedDocumentCount, visible);
            return total == 1 ? "1 Dokument" : $"{total:N0} Dokumente";
        }
    }

    public async Task InitializeAsync()
    {
        // Scanner availability is seeded from the saved device so the UI has a value before the
        // deferred detection. Vendor-software status is set now only when auto-detection is off;
        // otherwise the deferred step does it.
        SeedScannerAvailabilityFromSavedDevice();
        if (!_settings.Scanner.AutoDetectVendorSoftware)
            UpdateScannerSoftwareStatusForCurrentSettings();

        var library = _libraryService.EnsureLibrary(_settings.LibraryPath);
        NormalizeWorkspaces(library);
        // `ActiveWorkspace` is dereferenced without a null check, so `NormalizeWorkspaces` must
        // leave one set.
        CurrentLibraryPath = Path.GetFullPath(ActiveWorkspace.Path);
        _settings.LibraryPath = CurrentLibraryPath;
        // The active id is persisted only if that workspace is in `Workspaces`; otherwise it is
        // stored as null.
        _settings.ActiveWorkspaceId = Workspaces.Any(workspace => workspace.Id == ActiveWorkspace.Id)
            ? ActiveWorkspace.Id : null;
        ResetFolderNavigation(ActiveWorkspace);
        ApplyConfiguredPrimaryStartupFolderFast();
        RefreshExplorerRoots();
        // Settings are saved before the index starts, so the resolved library path persists even
        // if later steps fail.
        _settingsService.Save(_settings);

        try
        {
            // Only I/O, access and SQLite errors are absorbed here; other exceptions propagate out
            // of `InitializeAsync`.
            await _indexService.InitializeAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText = "Lokaler Index ist nicht verfügbar · Ordneransicht bleibt nutzbar";
        }

        // Both panes load concurrently and startup waits for both.
        var primaryLoad = LoadDocumentsAsync(true);
        var secondaryLoad = _settings.Layout.ShowSecondaryPane ? EnsureSecondaryPaneAsync(startupFast: true) : Task.CompletedTask;
        await Task.WhenAll(primaryLoad, secondaryLoad);

        ConfigureVendorScanMonitoring();
        // Neither background task is awaited, so `InitializeAsync` completes without waiting for
        // them.
        _ = RunDeferredStartupServicesAsync();
        _ = RunDeferredLicenseChecksAsync();
    }

    private async Task RunDeferredStartupServicesAsync()
    {
        try
        {
            // Keep startup work untouched long enough for the explorer and thumbnails
            // to materialize before file-system watchers/indexing do any enumeration.
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            // `InvokeAsync` with an async lambda yields an operation whose result is the inner
            // task. `Unwrap` makes the outer await wait for that inner work to finish, not merely
            // to start. Failures inside the lambda are swallowed.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    EnsureStandardScanFolderConfigured();
                    await DetectImagingDevicesAsync();
                    if (_settings.Scanner.AutoDetectVendorSoftware)
                        await DetectScannerSoftwareAsync(false);
                    RefreshScannerAvailabilityState();
                }
                catch { }
            }).Task.Unwrap();
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunDeferredLicenseChecksAsync()
    {
        try
        {
            // Never compete with startup. The daily policy still guarantees an
            // automatic server check, but it happens several minutes after launch.
            await Task.Delay(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
            // The loop runs for the life of the process, polling every 30 minutes and contacting
            // the server only when the 24-hour check is due.
            while (true)
            {
                try
                {
                    if (_licenseService.IsAutomaticOnlineCheckDue(TimeSpan.FromHours(24)))
                    {
                        // Marking happens before the request, so a request that throws or times
                        // out has already been marked. Each attempt gets 5 seconds.
                        _licenseService.MarkAutomaticOnlineCheckAttempt();
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        var refreshed = await _licenseService.RefreshOnlineStatusAsync(timeout.Token).ConfigureAwait(false);
                        // Continuations run off the UI thread, so `License` is assigned through
                        // the dispatcher.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            License = refreshed;
                            SecondaryPane.RefreshLicenseState();
                        });
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
                await Task.Delay(TimeSpan.FromMinutes(30)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task RefreshOnlineLicenseAsync()
    {
        // This manual refresh allows 8 seconds and, unlike the background loop, lets failures
        // reach the caller. It sets `License` on the caller's context.
        _licenseService.MarkAutomaticOnlineCheckAttempt();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        License = await _licenseService.RefreshOnlineStatusAsync(timeout.Token);
        SecondaryPane.RefreshLicenseState();
    }

    public void RefreshLicense()
    {
        // Reads the locally known status without a network call.
        License = _licenseService.GetCurrentStatus();
        SecondaryPane.RefreshLicenseState();
    }


    public async Task EnsureSecondaryPaneAsync(bool startupFast = false, bool preserveLocation = true)
    {
        // Nothing happens without a library path. A normal (non-fast) call with `preserveLocation`
        // keeps the pane where it is if that folder still exists.
        if (string.IsNullOrWhiteSpace(CurrentLibraryPath)) return;
        if (!startupFast && preserveLocation && !string.IsNullOrWhiteSpace(SecondaryPane.CurrentFolderPath) && Directory.Exists(SecondaryPane.CurrentFolderPath))
            return;

        // The bottom pane is deliberately not placed at the drive root; it starts in
        // the same workspace folder as the primary pane and then follows its own tabs.
        var startupPath = startupFast
            ? (new[] { _settings.Layout.SecondaryStartupFolderPath, _settings.Layout.SecondaryFolderPath, CurrentLibraryPath }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
                ?? CurrentLibraryPath)
            : FirstExistingFolder(_settings.Layout.SecondaryStartupFolderPath,
                _settings.Layout.SecondaryFolderPath,
                CurrentLibraryPath);
        if (startupFast) startupPath = Path.GetFullPath(startupPath);
        // A null path root falls back to the start path itself as the root.
        var root = Path.GetPathRoot(startupPath) ?? startupPath;
        await SecondaryPane.SetRootAsync(root, startupPath, startupFast);
        RaiseCommandStates();
    }

    // Kept as a small compatibility hook for older settings files. The GUI no
    // longer silently forces the lower pane to imitate the upper pane.
    public void ApplyPaneSynchronizationPreference()
    {
        // Always writes false, whatever the stored preference was.
        _settings.Layout.SynchronizePaneLayout = false;
    }

    private void SynchronizeSecondaryPanePresentationFromPrimary()
    {
        // Intentionally disabled. Layout commands configure each pane explicitly.
    }

    private void SecondaryPane_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The secondary pane is independent. Do not copy its folder selection,
        // search, toggle, tab count or active tab into the primary pane.
    }

    public async Task ApplySettingsAsync()
    {
        EnsureStandardScanFolderConfigured();
        ApplyPaneSynchronizationPreference();
        OnPropertyChanged(nameof(ListMode));
        OnPropertyChanged(nameof(ExplorerContentFilter));
        OnPropertyChanged(nameof(SelectedScanFormat));
        RaiseListModeProperties();
        // Workspaces are cloned so applying them works on copies rather than the settings' own
        // objects.
        var workspaces = _settings.Workspaces.Select(item => item.Clone()).ToArray();
        await ApplyWorkspacesAsync(workspaces, _settings.ActiveWorkspaceId);
        // Device detection starts first and runs alongside vendor-software detection. It is
        // awaited before availability is recomputed.
        var imagingDeviceDetection = DetectImagingDevicesAsync();
        if (_settings.Scanner.AutoDetectVendorSoftware)
            await DetectScannerSoftwareAsync(false);
        else
            UpdateScannerSoftwareStatusForCurrentSettings();
        await imagingDeviceDetection;
        RefreshScannerAvailabilityState();
        ConfigureVendorScanMonitoring();
        // Startup folders are applied only after workspaces and scanner state are settled.
        await ApplyConfiguredStartupFoldersAsync();
        RaiseCommandStates();
    }

    public async Task ImportDroppedFilesAsync(IReadOnlyList<string> paths)
    {
        // The import stops when `EnsureActiveLicense` returns false.
        if (!EnsureActiveLicense()) return;

        // Paths that are neither an existing file nor an existing directory are ignored. With no
        // directories, the files go through `ImportFilesAsync` and this method returns.
        var files = paths.Where(File.Exists).ToArray();
        var directories = paths.Where(Directory.Exists).ToArray();
        if (directories.Length == 0)
        {
            await ImportFilesAsync(files);
            return;
        }

        IsBusy = true;
        StatusText = "Dateien und Ordner werden sicher kopiert …";
        try
        {
            var importedFiles = await _libraryService.ImportAsync(files, ResolveActiveFileTargetDirectory(), CancellationToken.None);
            var copiedDirectories = new List<string>();
            foreach (var directory in directories)
                copiedDirectories.Add((await _operationsService.CopyDirectoryToFolderAsync(directory, ResolveActiveFileTargetDirectory(), CancellationToken.None)));
            RefreshFolderTreeRoot();
            await LoadDocumentsAsync(false);
            StatusText = $"{importedFiles.Count:N0} Datei(en) und {copiedDirectories.Count:N0} Ordner importiert";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show("Mindestens ein Element konnte nicht importiert werden.\n\n" + ex.Message, "Import nicht vollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            await LoadDocumentsAsync(false);
        }
        finally { IsBusy = false; }
    }
}
