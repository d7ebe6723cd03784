/*
 * Handles library and workspace management for the main view model: copying, moving and pasting
 * files into folders, switching the library root or workspace, loading documents, and fetching
 * thumbnails on demand. A load first shows the current folder, then starts a background task that
 * reads the cached index and then either fully indexes the root or runs a limited direct scan.
 * Loads are tracked by a generation number and a cancellation source that each new load replaces.
 * Results from a background task that a newer load has replaced are discarded instead of shown.
 * Switching the library or workspace saves settings, resets folder navigation and the secondary
 * pane, and then starts a fresh load.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Copies or moves a validated file set into the supplied real target folder.
    /// </summary>
    public async Task TransferPathsToFolderAsync(
        IReadOnlyList<string> paths,
        string targetDirectory,
        bool move)
    {
        // Returns without doing anything when EnsureActiveLicense reports false or the target is
        // blank or does not exist, so no status text or busy state is touched.
        if (!EnsureActiveLicense() || string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
        {
            return;
        }

        // Drops paths that no longer exist and removes duplicates ignoring case, so "C:\A.txt" and
        // "c:\a.TXT" are transferred once.
        var valid = paths.Where(path => File.Exists(path) || Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (valid.Length == 0)
        {
            return;
        }

        IsBusy = true;
        StatusText = move ? "Elemente werden verschoben …" : "Elemente werden kopiert …";
        // Counts the items handed to the operations service, not the items that finished; it is
        // only shown on the success path, where the two are equal.
        var transferred = 0;
        try
        {
            foreach (string path in valid)
            {
                // Items whose parent folder already equals the target are skipped and not counted,
                // so pasting into the same folder does nothing for them. For a drive root such as
                // "C:\" both lookups return null, and the item is not skipped by this check.
                string? sourceFolder = Directory.GetParent(path)?.FullName
                    ?? Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(sourceFolder) && PathsEqual(sourceFolder, targetDirectory))
                {
                    continue;
                }

                transferred++;

                // Folders go through the directory operations and skip the index update below;
                // only single files are wrapped in a DocumentItem.
                if (Directory.Exists(path))
                {
                    if (move)
                    {
                        await _operationsService.MoveDirectoryToFolderAsync(path, targetDirectory);
                    }
                    else
                    {
                        await _operationsService.CopyDirectoryToFolderAsync(path, targetDirectory);
                    }

                    continue;
                }

                // The drive root serves as the document's root, for example "C:\" for
                // "C:\Docs\a.pdf", with the parent folder and then the target as fallbacks.
                string root = Path.GetPathRoot(path) ?? Path.GetDirectoryName(path) ?? targetDirectory;
                var document = DocumentItem.FromFileInfo(new FileInfo(path), root);
                if (move)
                {
                    string destination = await _operationsService.MoveToFolderAsync(document, targetDirectory);
                    // After a move the index entry is moved from the old path to the destination
                    // the service returned, so cached metadata follows the file; copies leave the
                    // index unchanged.
                    await _indexService.MovePathAsync(path, destination);
                }
                else
                {
                    await _operationsService.CopyToFolderAsync(document, targetDirectory);
                }
            }

            // The refresh runs once after the loop rather than per item, so the views reload a
            // single time per transfer.
            await RefreshAfterTransferAsync();
            StatusText = $"{transferred:N0} Element(e) {(move ? "verschoben" : "kopiert")}";
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only file, access, argument and invalid-operation errors are reported here; the loop
            // stops at the first one. Any other exception propagates, but the finally block still
            // clears the busy flag.
            System.Windows.MessageBox.Show(
                exception.Message,
                move ? "Verschieben nicht vollständig" : "Kopieren nicht vollständig",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            // What was moved or copied before the error is shown as well.
            await RefreshAfterTransferAsync();
        }
        finally
        {
            IsBusy = false;
        }

        // Rebuilds the tree only if it is empty, then reloads either the current folder listing or
        // the full document list, and refreshes the secondary pane when it is visible and its
        // folder still exists.
        async Task RefreshAfterTransferAsync()
        {
            RefreshFolderTreeRoot();
            if (_viewMode == DocumentViewMode.Folder && Directory.Exists(CurrentFolderPath))
            {
                await LoadCurrentFolderContentsAsync(CurrentFolderPath, updateHistory: false);
            }
            else
            {
                await LoadDocumentsAsync();
            }

            if (_settings.Layout.ShowSecondaryPane && Directory.Exists(SecondaryPane.CurrentFolderPath))
            {
                await SecondaryPane.RefreshAsync();
            }
        }
    }

    public async Task PasteClipboardToFolderAsync(string targetDirectory)
    {
        string[] paths;
        // Reading the clipboard can throw ExternalException when it cannot be opened; the paste is
        // then abandoned silently.
        try
        {
            paths = System.Windows.Clipboard.ContainsFileDropList()
                ? System.Windows.Clipboard.GetFileDropList()
                    .Cast<string>()
                    .Where(path => File.Exists(path) || Directory.Exists(path))
                    .ToArray()
                : [];
        }
        catch (ExternalException)
        {
            return;
        }

        // Nothing is pasted when the clipboard holds no file list or none of its entries exists
        // any longer.
        if (paths.Length == 0)
        {
            return;
        }

        // Respect Explorer's cut/copy intent instead of forcing every paste to copy.
        bool move = false;
        // Failing to read the drop effect leaves move false, so the paste falls back to copying.
        try
        {
            if (System.Windows.Clipboard.GetDataObject()?
                .GetData("Preferred DropEffect") is MemoryStream dropEffect)
            {
                // The format holds a 32-bit effect value. For example, bytes 02 00 00 00 read as
                // 2, which equals DragDropEffects.Move and means cut. A value of 1 or 5 does not
                // equal Move and is treated as a copy.
                byte[] bytes = dropEffect.ToArray();
                move = bytes.Length >= 4 &&
                       BitConverter.ToInt32(bytes, 0) == (int)System.Windows.DragDropEffects.Move;
            }
        }
        catch (ExternalException)
        {
        }

        await TransferPathsToFolderAsync(paths, targetDirectory, move);
    }

    /// <summary>
    /// Blank paths are ignored; any other path is made absolute and created if missing before it
    /// becomes the library.
    /// </summary>
    public async Task ChangeLibraryAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(fullPath);
        // The library runs under an ad-hoc session workspace that is not in the Workspaces list,
        // so the stored active workspace id is cleared.
        ActiveWorkspace = CreateRuntimeWorkspace(fullPath);
        CurrentLibraryPath = fullPath;
        _settings.LibraryPath = fullPath;
        _settings.ActiveWorkspaceId = null;
        // Settings are saved before the reload, so the new library path persists even if loading
        // later fails.
        _settingsService.Save(_settings);
        SelectedDocument = null;
        ResetFolderNavigation(ActiveWorkspace);
        if (_settings.Layout.ShowSecondaryPane)
        {
            // The secondary pane is reset to its default location instead of keeping a folder from
            // the old library.
            await EnsureSecondaryPaneAsync(preserveLocation: false);
        }
        await LoadDocumentsAsync();
    }

    public async Task ApplyWorkspacesAsync(
        IReadOnlyList<WorkspaceLocation> workspaces,
        string? activeWorkspaceId)
    {
        // The list is rebuilt from clones of the input, so later edits to the supplied objects do
        // not reach the view model.
        Workspaces.Clear();
        // Blank paths are dropped and entries that resolve to the same full path ignoring case are
        // merged, keeping the first.
        foreach (WorkspaceLocation workspace in workspaces
                     .Where(workspace => !string.IsNullOrWhiteSpace(workspace.Path))
                     .DistinctBy(workspace => Path.GetFullPath(workspace.Path), StringComparer.OrdinalIgnoreCase)
                     .Select(workspace => workspace.Clone()))
        {
            Workspaces.Add(workspace);
        }

        // With no workspaces left, a session workspace for the current library takes over and only
        // the current folder is reloaded, without a full document load.
        if (Workspaces.Count == 0)
        {
            ActiveWorkspace = CreateRuntimeWorkspace(CurrentLibraryPath);
            // Because the session workspace is not in the list, PersistWorkspaces stores a null
            // active id.
            PersistWorkspaces();
            _settingsService.Save(_settings);
            WorkspacesView.Refresh();
            RefreshExplorerRoots();
            await LoadCurrentFolderContentsAsync(CurrentFolderPath, updateHistory: false);
            return;
        }

        PersistWorkspaces();
        // The workspace to activate is chosen in order: the requested id, then the currently
        // active workspace, then the first entry.
        WorkspaceLocation target = Workspaces.FirstOrDefault(workspace => workspace.Id == activeWorkspaceId)
            ?? Workspaces.FirstOrDefault(workspace => workspace.Id == ActiveWorkspace?.Id)
            ?? Workspaces.First();
        await SelectWorkspaceAsync(target);
    }

    public Task ReloadAfterExternalChangeAsync()
    {
        // Triggers a full reload, which supersedes any load or scan still running.
        return LoadDocumentsAsync();
    }

    /// <summary>
    /// Loads a thumbnail for the secondary pane; unlike the primary variant, it is gated by the
    /// pane's own UsesThumbnails flag rather than the global setting.
    /// </summary>
    public async Task EnsureSecondaryThumbnailAsync(DocumentItem document)
    {
        if (document.IsDirectory ||
            !SecondaryPane.UsesThumbnails || document.Thumbnail is not null || document.IsThumbnailLoading)
        {
            return;
        }
        // The token is captured before waiting, so a later LoadDocumentsAsync, which cancels and
        // replaces this source, also cancels thumbnail requests that are still queued.
        CancellationToken cancellationToken = _thumbnailCancellation.Token;
        // The loading flag is set before waiting on the gate, so repeated calls for an item
        // already queued return at the guard above.
        document.IsThumbnailLoading = true;
        try
        {
            await _thumbnailGate.WaitAsync(cancellationToken);
            try
            {
                // The thumbnail is checked again after entering the gate, because another request
                // may have filled it while this one waited.
                if (document.Thumbnail is null)
                {
                    document.Thumbnail = await _thumbnailService.LoadAsync(document, cancellationToken);
                }
            }
            finally
            {
                // Release sits inside the inner try, so it only runs when WaitAsync actually
                // acquired the gate and not when waiting was cancelled.
                _thumbnailGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The flag is cleared even after cancellation, so the item can be requested again
            // after a reload.
            document.IsThumbnailLoading = false;
        }
    }

    /// <summary>
    /// Loads a primary-view thumbnail through the shared gate and cancellation source; it skips
    /// folders, items already loaded or loading, and does nothing when thumbnails are disabled in
    /// settings.
    /// </summary>
    public async Task EnsureThumbnailAsync(DocumentItem document)
    {
        if (document.IsDirectory || !_settings.EnableThumbnails ||
            document.Thumbnail is not null || document.IsThumbnailLoading)
        {
            return;
        }

        CancellationToken cancellationToken = _thumbnailCancellation.Token;
        document.IsThumbnailLoading = true;
        try
        {
            await _thumbnailGate.WaitAsync(cancellationToken);
            try
            {
                if (document.Thumbnail is null)
                {
                    document.Thumbnail = await _thumbnailService.LoadAsync(document, cancellationToken);
                }
            }
            finally
            {
                _thumbnailGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            document.IsThumbnailLoading = false;
        }
    }

    private async Task LoadDocumentsAsync(bool startupFast = false)
    {
        if (string.IsNullOrWhiteSpace(CurrentLibraryPath))
        {
            return;
        }

        // Each call takes a new generation number; work from earlier calls checks this number and
        // stops updating the UI once it is outdated.
        int generation = Interlocked.Increment(ref _loadGeneration);
        _watcherService.Stop();
        // The previous load's scan and all pending thumbnail requests are cancelled before new
        // sources are created for this load.
        _loadCancellation?.Cancel();
        var loadCancellation = new CancellationTokenSource();
        _loadCancellation = loadCancellation;
        _thumbnailCancellation.Cancel();
        _thumbnailCancellation.Dispose();
        _thumbnailCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = loadCancellation.Token;

        IsBusy = true;
        IsLoadingDocuments = true;
        SetSelectedDocuments([]);
        // The global list is cleared only when the root changed, so a reload of the same root
        // keeps showing the previous results until the scan replaces them.
        if (!PathsEqual(_globalDocumentsRoot, CurrentLibraryPath))
        {
            _globalDocuments = [];
            _globalDocumentsRoot = CurrentLibraryPath;
        }
        _currentFolderItems = [];
        _currentFolderVisiblePaths.Clear();
        _searchMatches = null;
        StatusText = "Aktueller Ordner wird geladen …";
        bool globalScanStarted = false;
        try
        {
            WorkspaceLocation? workspace = ActiveWorkspace;
            if (string.IsNullOrWhiteSpace(CurrentFolderPath))
            {
                CurrentFolderPath = CurrentLibraryPath;
            }

            // In folder view the current folder is loaded and awaited here; in the other views the
            // list is emptied until the background scan fills it.
            if (_viewMode == DocumentViewMode.Folder)
            {
                await LoadCurrentFolderContentsAsync(CurrentFolderPath, updateHistory: false);
            }
            else
            {
                ReplaceVisibleDocuments([]);
            }

            // The current folder must be usable immediately; the complete-library
            // scan runs afterwards without being awaited.
            bool includeSubdirectories = workspace?.IncludeSubdirectories ?? true;
            // Without an active workspace, the defaults are subdirectories included, up to 100,000
            // items, a 15 second scan timeout and change watching on.
            int displayLimit = workspace?.MaximumItems ?? 100_000;
            var scanTimeout = TimeSpan.FromSeconds(
                workspace?.ScanTimeoutSeconds ?? 15);
            string scanRoot = CurrentLibraryPath;
            // The busy flag is cleared before the background scan starts, so the UI is usable
            // while the whole library is read.
            IsBusy = false;
            StatusText = _viewMode == DocumentViewMode.Folder
                ? $"{_visibleDocumentCount:N0} Elemente · Gesamtindex läuft im Hintergrund"
                : "Lokaler Index wird geladen …";

            // The scan is not awaited. From here it owns loadCancellation and disposes it when it
            // ends, which is why globalScanStarted is recorded.
            _ = CompleteGlobalScanAsync(
                generation,
                scanRoot,
                includeSubdirectories,
                displayLimit,
                scanTimeout,
                workspace?.WatchForChanges ?? true,
                loadCancellation);
            globalScanStarted = true;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Aktualisierung ersetzt";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusText = "Bibliothek konnte nicht vollständig gelesen werden";
            System.Windows.MessageBox.Show(
                "Die Bibliothek konnte nicht vollständig aktualisiert werden.\n\n" + exception.Message,
                "DokumentenPilot",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load finishing late cannot
            // hide a newer load's busy state.
            if (generation == _loadGeneration)
            {
                IsBusy = false;
            }

            // If the scan never started, this method still owns the source and disposes it here,
            // but it only clears the shared field if no newer load has replaced it.
            if (!globalScanStarted && ReferenceEquals(_loadCancellation, loadCancellation))
            {
                _loadCancellation = null;
                IsLoadingDocuments = false;
                loadCancellation.Dispose();
            }
        }
    }

    private async Task CompleteGlobalScanAsync(
        int generation,
        string root,
        bool includeSubdirectories,
        int maximumItems,
        TimeSpan scanTimeout,
        bool watchForChanges,
        CancellationTokenSource loadCancellation)
    {
        CancellationToken cancellationToken = loadCancellation.Token;
        try
        {
            // The display limit is clamped to 1,000 to 100,000; a workspace limit of 500 becomes
            // 1,000 and 250,000 becomes 100,000.
            int displayLimit = Math.Clamp(maximumItems, 1000, 100_000);
            // The count query starts before the cached list is awaited, so both index reads run at
            // the same time.
            var cachedCountTask = _indexService.CountDocumentsAsync(root, cancellationToken);
            IReadOnlyList<DocumentItem> cached = await _indexService
                .LoadCachedDocumentsAsync(root, displayLimit, cancellationToken);
            long cachedCount = await cachedCountTask;
            // Results are dropped if a newer load has started or this one was cancelled while the
            // index was being read.
            if (generation != _loadGeneration || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _indexedDocumentCount = cachedCount;
            OnPropertyChanged(nameof(DocumentCountText));

            // Any object already shown in this root can be reused immediately.
            _globalDocuments = cached;
            if (_viewMode != DocumentViewMode.Folder)
            {
                ReplaceVisibleDocuments(_globalDocuments);
            }

            RaiseCommandStates();
            if (watchForChanges)
            {
                // Change watching starts only after the cached results are in place.
                _watcherService.WatchInBackground(root, includeSubdirectories);
            }

            if (_settings.EnableBackgroundIndexing)
            {
                // Progress reports go through Progress<T>, which posts to the synchronization
                // context captured when it is created. Stale reports are ignored, and Math.Max
                // keeps the shown count from dropping while the scan runs.
                var progress = new Progress<DocumentScanProgress>(update =>
                {
                    if (generation != _loadGeneration || cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    _indexedDocumentCount = Math.Max(_indexedDocumentCount, update.TotalDocuments);
                    OnPropertyChanged(nameof(DocumentCountText));
                    StatusText = $"Vollindex: {update.TotalDocuments:N0} Dateien · {update.ScannedDirectories:N0} Ordner · keine 10.000er-Grenze";
                });
                FullLibraryIndexResult full = await _indexService.IndexLibraryFullyAsync(
                    root, includeSubdirectories, _settings.ShowAllFileTypes, progress, cancellationToken);
                if (generation != _loadGeneration || cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // After the full index the count is set to the exact indexed total, which may be
                // lower than a count shown earlier.
                _indexedDocumentCount = full.IndexedDocuments;
                OnPropertyChanged(nameof(DocumentCountText));
                // The shown list is read back from the index rather than from the scan, so it
                // obeys the same display limit as the cached list.
                _globalDocuments = await _indexService.LoadCachedDocumentsAsync(root, displayLimit, cancellationToken);
                if (_viewMode != DocumentViewMode.Folder)
                {
                    ReplaceVisibleDocuments(_globalDocuments);
                }

                StatusText = full.SkippedDirectories > 0
                    ? $"{full.IndexedDocuments:N0} Dateien vollständig indexiert · {full.SkippedDirectories:N0} Ordner nicht erreichbar"
                    : $"{full.IndexedDocuments:N0} Dateien vollständig indexiert · Anzeige lädt max. {displayLimit:N0} gleichzeitig";
            }
            else
            {
                // Without background indexing the folder is scanned directly, stopping at the
                // display limit or the timeout, and nothing is written to the index here.
                DocumentScanResult result = await _libraryService
                    .GetDocumentsAsync(root, includeSubdirectories, _settings.ShowAllFileTypes,
                        displayLimit, scanTimeout, progress: null, cancellationToken);
                _globalDocuments = result.Documents;
                _indexedDocumentCount = Math.Max(_indexedDocumentCount, result.Documents.Count);
                OnPropertyChanged(nameof(DocumentCountText));
                if (_viewMode != DocumentViewMode.Folder)
                {
                    ReplaceVisibleDocuments(_globalDocuments);
                }

                // A scan cut off by the item or time limit is labelled as an instant view, so
                // users know the list is incomplete.
                StatusText = result.ItemLimitReached || result.TimeLimitReached
                    ? $"{result.Documents.Count:N0} Dateien in der Sofortansicht · Hintergrundindex ist deaktiviert"
                    : $"{result.Documents.Count:N0} Dateien gelesen";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Errors are only reported for the current generation, so an outdated scan never
            // overwrites a newer status.
            if (generation == _loadGeneration)
            {
                StatusText = "Gesamtindex wird später erneut geprüft · aktueller Ordner bleibt nutzbar";
            }
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                IsLoadingDocuments = false;
                RaiseCommandStates();
            }

            // The shared field is cleared only if it still points to this source. The source is
            // then always disposed, because this method owns it.
            if (ReferenceEquals(_loadCancellation, loadCancellation))
            {
                _loadCancellation = null;
            }

            loadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Cancels and replaces the previous indexing run, then starts a new one in the background
    /// without awaiting it. Folders are excluded and duplicate paths are merged ignoring case.
    /// </summary>
    private void StartBackgroundIndex(IReadOnlyList<DocumentItem> documents)
    {
        _indexCancellation?.Cancel();
        _indexCancellation?.Dispose();
        _indexCancellation = new CancellationTokenSource();
        DocumentItem[] localDocuments = documents
            .Where(document => !document.IsDirectory)
            .DistinctBy(document => document.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With background indexing disabled, documents are only filled in from the existing index
        // and no new index entries are written.
        if (!_settings.EnableBackgroundIndexing)
        {
            _ = EnrichFromExistingIndexAsync(localDocuments, _indexCancellation.Token);
            return;
        }

        _ = SynchronizeIndexAsync(localDocuments, _indexCancellation.Token);
    }

    private async Task EnrichFromExistingIndexAsync(
        IReadOnlyList<DocumentItem> documents,
        CancellationToken cancellationToken)
    {
        try
        {
            // The index work runs on the thread pool. The following cancellation check stops a
            // superseded run before it refreshes the view or status.
            await Task.Run(() => _indexService.EnrichFromExistingIndexAsync(documents, cancellationToken),
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (_viewMode != DocumentViewMode.Folder)
            {
                RefreshDocumentView();
            }

            // The status names the number of documents passed in, not how many the index actually
            // enriched.
            StatusText = $"{documents.Count:N0} Dokumente · Hintergrundindex pausiert";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText = "Dokumente verfügbar · Hintergrundindex pausiert";
        }
    }

    private async Task SynchronizeIndexAsync(
        IReadOnlyList<DocumentItem> documents,
        CancellationToken cancellationToken)
    {
        try
        {
            // Documents are enriched and the index is updated on the thread pool; a cancelled run
            // stops before touching the view.
            await Task.Run(() => _indexService.EnrichAndSynchronizeAsync(documents, cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // An active search is run again so its matches reflect the updated index; otherwise
            // only non-folder views are refreshed.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                await RefreshSearchAsync();
            }
            else if (_viewMode != DocumentViewMode.Folder)
            {
                RefreshDocumentView();
            }

            StatusText = $"{documents.Count:N0} Dokumente · Index aktuell";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText = "Dokumente verfügbar · Hintergrundindex wird später erneut aufgebaut";
        }
    }

    /// <summary>
    /// Ignores null or pathless workspaces. It cancels the running load first, so its background
    /// scan stops before the library path changes.
    /// </summary>
    private async Task SelectWorkspaceAsync(WorkspaceLocation workspace)
    {
        if (workspace is null || string.IsNullOrWhiteSpace(workspace.Path))
        {
            return;
        }

        _loadCancellation?.Cancel();
        ActiveWorkspace = workspace;
        // The stored library path is made absolute, so later comparisons and the saved settings
        // use one form.
        CurrentLibraryPath = Path.GetFullPath(workspace.Path);
        _settings.LibraryPath = CurrentLibraryPath;
        _settings.ActiveWorkspaceId = workspace.Id;
        PersistWorkspaces();
        _settingsService.Save(_settings);
        SelectedDocument = null;
        // Navigation history, sort order and folder listing are reset to the workspace root before
        // the new load begins.
        ResetFolderNavigation(workspace);
        if (_settings.Layout.ShowSecondaryPane)
        {
            await EnsureSecondaryPaneAsync(preserveLocation: false);
        }
        await LoadDocumentsAsync();
    }

    /// <summary>
    /// Cleans the configured workspaces in place, then fills the list with clones. The objects in
    /// the settings are themselves updated, and PersistWorkspaces then replaces the settings list
    /// with copies.
    /// </summary>
    private void NormalizeWorkspaces(string fallbackPath)
    {
        Workspaces.Clear();
        int order = 0;
        // Entries with blank paths are skipped, and entries that resolve to the same full path
        // ignoring case are merged, keeping the first; "C:\Docs" and "c:\docs\." count as one.
        foreach (WorkspaceLocation workspace in _settings.Workspaces
                     .Where(workspace => !string.IsNullOrWhiteSpace(workspace.Path))
                     .DistinctBy(workspace => Path.GetFullPath(workspace.Path), StringComparer.OrdinalIgnoreCase))
        {
            workspace.Path = Path.GetFullPath(workspace.Path);
            if (string.IsNullOrWhiteSpace(workspace.Id))
            {
                // Missing ids get a new 32-character hex GUID, so later lookups by id have a key.
                workspace.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(workspace.Name))
            {
                workspace.Name = new DirectoryInfo(workspace.Path).Name;
            }

            if (string.IsNullOrWhiteSpace(workspace.SectionName))
            {
                workspace.SectionName = "Meine Ordner";
            }

            // Sort order is renumbered 0, 1, 2, … over the kept entries only, closing gaps left by
            // dropped ones.
            workspace.SortOrder = order++;
            Workspaces.Add(workspace.Clone());
        }

        // The active workspace is chosen by saved id, then by a path matching the fallback, then
        // as a session workspace for the fallback path.
        ActiveWorkspace = Workspaces.FirstOrDefault(workspace => workspace.Id == _settings.ActiveWorkspaceId)
            ?? Workspaces.FirstOrDefault(workspace => PathsEqual(workspace.Path, fallbackPath))
            ?? CreateRuntimeWorkspace(fallbackPath);
        PersistWorkspaces();
    }

    /// <summary>
    /// Builds a session-only workspace that is not added to the list. It scans only the top folder
    /// without watching for changes, and it uses the full path as its name when the folder name is
    /// empty.
    /// </summary>
    private static WorkspaceLocation CreateRuntimeWorkspace(string path)
    {
        string fullPath = Path.GetFullPath(path);
        return new WorkspaceLocation
        {
            Name = new DirectoryInfo(fullPath).Name is { Length: > 0 } name ? name : fullPath,
            Path = fullPath,
            SectionName = "Sitzung",
            IncludeSubdirectories = false,
            WatchForChanges = false,
            EnableThumbnails = true
        };
    }
    /// <summary>
    /// Stores clones, so later edits in the bound collection do not change the settings until they
    /// are persisted again. The active id is saved only when that workspace is in the list, so a
    /// session workspace stores null.
    /// </summary>
    private void PersistWorkspaces()
    {
        _settings.Workspaces = Workspaces.Select(workspace => workspace.Clone()).ToList();
        _settings.ActiveWorkspaceId = ActiveWorkspace is not null
                                      && Workspaces.Any(workspace => workspace.Id == ActiveWorkspace.Id)
            ? ActiveWorkspace.Id
            : null;
    }
    /// <summary>
    /// Sets the primary pane to the configured startup folder in folder view without loading it. A
    /// blank or missing folder leaves the current state unchanged.
    /// </summary>
    private void ApplyConfiguredPrimaryStartupFolder()
    {
        string? configured = _settings.Layout.PrimaryStartupFolderPath;
        if (string.IsNullOrWhiteSpace(configured) || !Directory.Exists(configured))
        {
            return;
        }

        string fullPath = Path.GetFullPath(configured);
        CurrentFolderPath = fullPath;
        CurrentViewTitle = new DirectoryInfo(fullPath).Name is { Length: > 0 } name ? name : fullPath;
        _viewMode = DocumentViewMode.Folder;
        SetTreeSelection(fullPath);
        RaiseFolderNavigationStates();
    }

    /// <summary>
    /// Variant that sets only the pane state and skips the blocking
    /// <c>Directory.Exists</c> check on the configured folder.
    /// </summary>
    private void ApplyConfiguredPrimaryStartupFolderFast()
    {
        string? configured = _settings.Layout.PrimaryStartupFolderPath;
        if (string.IsNullOrWhiteSpace(configured))
        {
            return;
        }

        // Path or DirectoryInfo errors from a malformed configured value are swallowed, and any
        // steps after the failing call are skipped.
        try
        {
            string fullPath = Path.GetFullPath(configured);
            CurrentFolderPath = fullPath;
            CurrentViewTitle = new DirectoryInfo(fullPath).Name is { Length: > 0 } name ? name : fullPath;
            _viewMode = DocumentViewMode.Folder;
            SetTreeSelection(fullPath);
            RaiseFolderNavigationStates();
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
    }

    /// <summary>
    /// Loads the configured primary folder only if it exists and differs from the current folder,
    /// so an earlier fast start is not loaded twice.
    /// </summary>
    private async Task ApplyConfiguredStartupFoldersAsync()
    {
        string? primary = _settings.Layout.PrimaryStartupFolderPath;
        if (!string.IsNullOrWhiteSpace(primary) && Directory.Exists(primary))
        {
            primary = Path.GetFullPath(primary);
            if (!PathsEqual(CurrentFolderPath, primary))
            {
                await LoadCurrentFolderContentsAsync(primary, updateHistory: false, showStatus: true);
            }
        }

        if (!_settings.Layout.ShowSecondaryPane)
        {
            return;
        }

        string? secondary = _settings.Layout.SecondaryStartupFolderPath;
        if (!string.IsNullOrWhiteSpace(secondary) && Directory.Exists(secondary))
        {
            secondary = Path.GetFullPath(secondary);
            // The secondary pane is rooted at the drive, for example "E:\" for "E:\Scans\Inbox",
            // and opens at the configured folder.
            string root = Path.GetPathRoot(secondary) ?? secondary;
            await SecondaryPane.SetRootAsync(root, secondary);
        }
        else
        {
            // Without a usable configured folder, the secondary pane falls back to its default
            // location.
            await EnsureSecondaryPaneAsync(preserveLocation: false);
        }
    }

    /// <summary>
    /// Candidates are checked in the order given, and the first existing, non-blank one is returned
    /// as a full path; null entries are allowed.
    /// </summary>
    private static string FirstExistingFolder(params string?[] candidates)
    {
        foreach (string? candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        // Always return a valid fallback so the UI never starts on an empty explorer pane.
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void ResetFolderNavigation(WorkspaceLocation workspace)
    {
        // A pending folder navigation is cancelled and back and forward history are emptied, so no
        // entries from the previous root remain.
        _folderNavigationCancellation?.Cancel();
        _backFolders.Clear();
        _forwardFolders.Clear();
        CurrentFolderPath = Path.GetFullPath(workspace.Path);
        CurrentViewTitle = workspace.Name;
        _viewMode = DocumentViewMode.Folder;
        // Sorting returns to name ascending and the visible count to zero until the next folder
        // load fills the listing.
        _sortProperty = nameof(DocumentItem.Name);
        _sortDirection = ListSortDirection.Ascending;
        _currentFolderItems = [];
        _currentFolderVisiblePaths.Clear();
        RefreshExplorerRoots();
        OnPropertyChanged(nameof(IsFolderView));
        _visibleDocumentCount = 0;
        OnPropertyChanged(nameof(DocumentCountText));
        RaiseFolderNavigationStates();
    }

    /// <summary>
    /// The tree is rebuilt only when it has no roots, so refreshes after transfers keep existing
    /// tree nodes.
    /// </summary>
    private void RefreshFolderTreeRoot()
    {
        if (FolderRoots.Count == 0)
        {
            RefreshExplorerRoots();
        }
    }

    public void RefreshExplorerRoots()
    {
        // The current path is read before the roots are cleared, so the matching drive can be
        // marked selected after the rebuild.
        string currentPath = CurrentFolderPath;
        FolderRoots.Clear();

        // One root node is added per drive, sorted by drive name ignoring case.
        foreach (DriveInfo drive in DriveInfo.GetDrives()
                     .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                string path = drive.Name;
                // The trailing separator is trimmed for display only, so "C:\" is shown as "C:"
                // while the node keeps the full root path.
                string displayPath = path.TrimEnd(Path.DirectorySeparatorChar);
                FolderRoots.Add(new FolderTreeNode(displayPath, path, false, true)
                {
                    IsSelected = PathsEqual(currentPath, path)
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// Unlike internal reloads, user navigation records history and shows status, so Back can
    /// return here.
    /// </summary>
    public Task NavigateToFolderAsync(string folderPath)
    {
        return LoadCurrentFolderContentsAsync(folderPath, updateHistory: true, showStatus: true);
    }
}
