/*
 * Drives folder navigation in the main view. It loads tree-node subfolders and the current
 * folder's contents through the library service, under both a service-side time limit and a longer
 * UI-side wait. It also keeps back/forward history stacks, pins folders to the quick-access
 * workspaces, works out where scans are saved, and runs searches and imports. Each folder
 * navigation takes a new value of `_folderNavigationGeneration` and cancels the previous
 * `_folderNavigationCancellation`. Results from an older navigation are then dropped rather than
 * shown. Paths are compared through `PathsEqual`, which compares full paths and ignores case.
 */
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Loads a tree node's subfolders on demand. It returns at once for null, placeholder,
    /// already-loaded or currently-loading nodes. It asks only for directories, capped at 400
    /// entries and 3 seconds on the service side.
    /// </summary>
    public async Task LoadFolderTreeNodeAsync(FolderTreeNode node)
    {
        if (node == null || node.IsPlaceholder || node.ChildrenLoaded || node.IsLoading)
        {
            return;
        }

        // Set before the first await, so a second expand that arrives during the load hits the
        // guard above and returns.
        node.IsLoading = true;
        CancellationTokenSource? cancellation = null;
        Task<FolderContentsResult>? task = null;

        try
        {
            cancellation = new CancellationTokenSource();
            var filesystemRoot = Path.GetPathRoot(node.FullPath) ?? node.FullPath;
            task = _libraryService.GetFolderContentsAsync(
                filesystemRoot,
                node.FullPath,
                includeFiles: false,
                showAllFileTypes: _settings.ShowAllFileTypes,
                maximumItems: 400,
                maximumDuration: TimeSpan.FromSeconds(3),
                cancellationToken: cancellation.Token);

            // Waits at most 4 seconds, one more than the service's own 3-second budget. A service
            // that honours its limit therefore normally wins, and the delay only catches a call
            // that overruns.
            var completed = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(4)));
            if (!ReferenceEquals(completed, task))
            {
                // The source cannot be disposed here because the task is still running. The
                // continuation reads the task's exception so it is observed, then disposes the
                // source once the task ends.
                cancellation.Cancel();
                _ = task.ContinueWith(completedTask =>
                {
                    _ = completedTask.Exception;
                    cancellation.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // Children are left unchanged and only the loading flag is cleared, so the guard
                // no longer blocks a later expand from retrying.
                node.IsLoading = false;
                StatusText = "Explorer: langsamer oder getrennter Ordner wurde nach 4 Sekunden gestoppt";
                return;
            }

            // The task has already finished, so this await only unwraps the result or rethrows the
            // task's exception into the catch blocks below.
            var result = await task;
            var subdirectories = result.Items
                .Where(item => item.IsDirectory)
                .Select(item => new FolderTreeNode(item.Name, item.FullPath))
                .ToArray();
            node.ReplaceChildren(subdirectories);
            if (result.ItemLimitReached)
            {
                StatusText = "Explorer zeigt die ersten 400 Unterordner";
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the node's children stay untouched and only the loading flag is
            // cleared.
            node.IsLoading = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // For I/O, access or argument errors, the node gets an empty child list and the
            // message goes to the status bar. Any other exception type propagates to the caller.
            node.ReplaceChildren([]);
            StatusText = "Explorer konnte diesen Pfad nicht öffnen: " + exception.Message;
        }
        finally
        {
            // Disposes the source only when no task was started or the task has ended. In the
            // timeout branch the task is still running, so this is skipped and the continuation
            // disposes the source instead.
            if (task is null || task.IsCompleted)
            {
                cancellation?.Dispose();
            }
        }
    }

    /// <summary>
    /// Navigates the main pane to a folder. All visible state (path, title, tree selection, sort,
    /// button states) is updated synchronously before the load begins, so the UI shows the target
    /// at once. The listing then arrives later, or not at all if a newer navigation overtakes it.
    /// </summary>
    private async Task LoadCurrentFolderContentsAsync(string folderPath, bool updateHistory = false, bool showStatus = false, bool startupFast = false)
    {
        string fullPath;
        try
        {
            // An invalid path is reported and the method returns before any navigation state has
            // changed.
            fullPath = Path.GetFullPath(folderPath.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            StatusText = "Der eingegebene Ordnerpfad ist ungültig.";
            return;
        }

        var previousFolder = CurrentFolderPath;
        // History grows only when requested and when the folder really changes, and a new
        // navigation empties the forward stack. Example: at C:\A, navigating to C:\B gives
        // back=[C:\A] and an empty forward stack; navigating from C:\A to c:\a pushes nothing.
        if (updateHistory && !string.IsNullOrWhiteSpace(previousFolder) && !PathsEqual(previousFolder, fullPath))
        {
            _backFolders.Push(previousFolder);
            _forwardFolders.Clear();
        }

        CurrentFolderPath = fullPath;
        _viewMode = DocumentViewMode.Folder;
        var folderName = new DirectoryInfo(fullPath).Name;
        // Falls back to the full path when `DirectoryInfo` yields an empty name.
        CurrentViewTitle = string.IsNullOrEmpty(folderName) ? fullPath : folderName;
        // Only navigations that record history clear the search box; back and forward keep it.
        if (updateHistory && !string.IsNullOrWhiteSpace(SearchText))
        {
            SearchText = string.Empty;
        }
        OnPropertyChanged(nameof(IsFolderView));
        SetTreeSelection(fullPath);
        ApplyDocumentSort();
        RaiseFolderNavigationStates();

        // Each call gets a new generation number, checked after every await to detect a newer
        // navigation. Cancelling the previous source also completes that navigation's
        // `cancelTask`, so its wait ends immediately.
        var generation = Interlocked.Increment(ref _folderNavigationGeneration);
        _folderNavigationCancellation?.Cancel();
        var navigationCancellation = new CancellationTokenSource();
        _folderNavigationCancellation = navigationCancellation;
        Task<FolderContentsResult>? folderTask = null;

        try
        {
            if (showStatus)
            {
                StatusText = "Ordnerinhalt wird geladen …";
            }

            var filesystemRoot = Path.GetPathRoot(fullPath) ?? fullPath;
            // Fast startup caps at 1500 items. Otherwise the workspace limit is clamped to
            // 250..100000, defaulting to 100000 with no workspace. Example: MaximumItems 50
            // becomes 250, and 200000 becomes 100000.
            var maximumItems = startupFast
                ? 1500
                : Math.Clamp(ActiveWorkspace?.MaximumItems ?? 100000, 250, 100000);
            // Deep Explorer folders can be extremely slow on local disks. Treat
            // this as a cancellable navigation, not as a background service.
            var navigationTimeout = startupFast ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5);
            folderTask = _libraryService.GetFolderContentsAsync(
                filesystemRoot,
                fullPath,
                includeFiles: true,
                showAllFileTypes: _settings.ShowAllFileTypes,
                maximumItems: maximumItems,
                maximumDuration: navigationTimeout,
                cancellationToken: navigationCancellation.Token);

            // With an infinite timeout this delay only ends when the navigation's token is
            // cancelled, by a newer navigation or below. `WhenAny` returns the cancelled task
            // without throwing.
            var cancelTask = Task.Delay(Timeout.InfiniteTimeSpan, navigationCancellation.Token);
            // Each UI wait is slightly longer than the matching service budget: 1.3 s against 1 s,
            // and 6 s against 5 s.
            var uiTimeout = startupFast ? TimeSpan.FromMilliseconds(1300) : TimeSpan.FromSeconds(6);
            var completed = await Task.WhenAny(folderTask, Task.Delay(uiTimeout), cancelTask);
            if (!ReferenceEquals(completed, folderTask))
            {
                // Same deferred disposal as in tree loading: the still-running task disposes the
                // source when it ends.
                navigationCancellation.Cancel();
                _ = folderTask.ContinueWith(completedTask =>
                {
                    _ = completedTask.Exception;
                    navigationCancellation.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                // The timeout message is shown only if this is still the newest navigation and the
                // timer, not a newer navigation's cancel, ended the wait.
                if (generation == _folderNavigationGeneration && !ReferenceEquals(completed, cancelTask))
                {
                    StatusText = "Ordneransicht nach 6 Sekunden gestoppt · Programm bleibt bedienbar";
                }
                return;
            }

            var result = await folderTask;
            // The folder task can finish after a newer navigation has started, so stale results
            // are discarded here.
            if (generation != _folderNavigationGeneration)
            {
                return;
            }

            // Keeps the items and a case-insensitive set of their paths, then refreshes the
            // visible list and starts background indexing on the same items.
            _currentFolderItems = result.Items;
            _currentFolderVisiblePaths = result.Items
                .Select(item => item.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            ReplaceVisibleDocuments(result.Items);
            StartBackgroundIndex(result.Items);

            // A fast-startup result that hit a limit is only partial. A full reload is started
            // without awaiting, under the same generation, so it is dropped if the user navigates
            // away first.
            if (startupFast && (result.ItemLimitReached || result.TimeLimitReached))
            {
                _ = CompleteStartupPrimaryFolderRefreshAsync(fullPath, filesystemRoot, generation);
            }

            if (showStatus)
            {
                // Message priority: item limit, then time limit, then skipped entries, then plain
                // count and duration. Example: if both limits were hit, the item-limit message is
                // shown.
                StatusText = result.ItemLimitReached
                    ? $"Ordneransicht begrenzt auf {result.Items.Count:N0} Elemente"
                    : result.TimeLimitReached
                        ? $"Ordneransicht nach {result.Duration.TotalSeconds:0} Sekunden als Teilansicht verfügbar"
                        : result.SkippedItems > 0
                            ? $"{result.Items.Count:N0} Elemente · {result.SkippedItems:N0} nicht erreichbare Einträge übersprungen"
                            : $"{result.Items.Count:N0} Elemente in {CurrentViewTitle} · {result.Duration.TotalMilliseconds:N0} ms";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Errors are reported only for the navigation that is still current.
            if (generation == _folderNavigationGeneration)
            {
                StatusText = "Ordner konnte nicht geöffnet werden: " + exception.Message;
            }
        }
        finally
        {
            // Clears the shared field only if it still holds this navigation's source. A newer
            // navigation has already stored its own source there and must keep it.
            if (ReferenceEquals(_folderNavigationCancellation, navigationCancellation))
            {
                _folderNavigationCancellation = null;
            }

            // As in tree loading, a still-running folder task owns disposal through its
            // continuation.
            if (folderTask is null || folderTask.IsCompleted)
            {
                navigationCancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// After a 2-second pause, reloads the startup folder with the full item limit, a 30-second
    /// budget and no cancellation. The result is applied only if no navigation happened meanwhile
    /// and the same folder is still shown.
    /// </summary>
    private async Task CompleteStartupPrimaryFolderRefreshAsync(string fullPath, string filesystemRoot, int generation)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            var result = await _libraryService.GetFolderContentsAsync(
                filesystemRoot,
                fullPath,
                includeFiles: true,
                showAllFileTypes: _settings.ShowAllFileTypes,
                maximumItems: Math.Clamp(ActiveWorkspace?.MaximumItems ?? 100000, 250, 100000),
                maximumDuration: TimeSpan.FromSeconds(30),
                cancellationToken: CancellationToken.None);

            if (generation != _folderNavigationGeneration || !PathsEqual(CurrentFolderPath, fullPath))
            {
                return;
            }

            _currentFolderItems = result.Items;
            _currentFolderVisiblePaths = result.Items
                .Select(item => item.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            ReplaceVisibleDocuments(result.Items);
            StartBackgroundIndex(result.Items);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The initial visible result remains usable. Explorer shows errors only for an active navigation.
        }
    }

    /// <summary>
    /// `DeferRefresh` makes the view recompute once, after both the replacement and the sort. The
    /// count is taken after the using block so it reflects the refreshed view.
    /// </summary>
    private void ReplaceVisibleDocuments(IEnumerable<DocumentItem> documents)
    {
        using (Documents.DeferRefresh())
        {
            _allDocuments.ReplaceAll(documents);
            ApplyDocumentSortCore();
        }

        UpdateVisibleDocumentCount();
    }

    /// <summary>
    /// Clearing the sort descriptions makes the view show the documents in the order they are
    /// supplied.
    /// </summary>
    private void ReplaceVisibleDocumentsPreserveOrder(IEnumerable<DocumentItem> documents)
    {
        using (Documents.DeferRefresh())
        {
            Documents.SortDescriptions.Clear();
            _allDocuments.ReplaceAll(documents);
        }

        UpdateVisibleDocumentCount();
    }

    private void RefreshDocumentView()
    {
        Documents.Refresh();
        UpdateVisibleDocumentCount();
    }

    /// <summary>
    /// Counts the items the view currently exposes, after any filtering, by enumerating it.
    /// `Cast&lt;object&gt;` is needed because the view enumerates as a non-generic sequence.
    /// </summary>
    private void UpdateVisibleDocumentCount()
    {
        _visibleDocumentCount = Documents.Cast<object>().Count();
        OnPropertyChanged(nameof(DocumentCountText));
    }

    /// <summary>
    /// Pops the target, pushes the current folder onto the forward stack, then loads without
    /// recording history so the stacks are not changed twice. Example: back=[A], current B gives
    /// back=[], forward=[B], and A is loaded.
    /// </summary>
    private Task NavigateBackAsync()
    {
        if (_backFolders.Count == 0)
        {
            return Task.CompletedTask;
        }

        var target = _backFolders.Pop();
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            _forwardFolders.Push(CurrentFolderPath);
        }
        RaiseFolderNavigationStates();
        return LoadCurrentFolderContentsAsync(target, updateHistory: false, showStatus: true);
    }

    /// <summary>
    /// Mirror of going back: the current folder moves to the back stack and the popped forward
    /// entry is loaded.
    /// </summary>
    private Task NavigateForwardAsync()
    {
        if (_forwardFolders.Count == 0)
        {
            return Task.CompletedTask;
        }

        var target = _forwardFolders.Pop();
        if (!string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            _backFolders.Push(CurrentFolderPath);
        }
        RaiseFolderNavigationStates();
        return LoadCurrentFolderContentsAsync(target, updateHistory: false, showStatus: true);
    }

    private Task NavigateUpAsync()
    {
        if (!CanGoUp)
        {
            return Task.CompletedTask;
        }

        // At a filesystem root `GetParent` returns null, so nothing happens.
        var parent = Directory.GetParent(CurrentFolderPath)?.FullName;
        if (string.IsNullOrWhiteSpace(parent))
        {
            return Task.CompletedTask;
        }

        return LoadCurrentFolderContentsAsync(parent, updateHistory: true, showStatus: true);
    }

    private Task NavigateHomeAsync()
    {
        if (!string.IsNullOrWhiteSpace(CurrentLibraryPath))
        {
            return LoadCurrentFolderContentsAsync(CurrentLibraryPath, updateHistory: true, showStatus: true);
        }

        return Task.CompletedTask;
    }

    private void PinCurrentFolder()
    {
        PinFolder(CurrentFolderPath);
    }

    private void PinActivePaneFolder()
    {
        PinFolder(ResolveActiveFileTargetDirectory());
    }

    /// <summary>
    /// Ignores paths that do not exist. It suggests the workspace name for the library folder and
    /// the folder name otherwise, and a blank prompt answer cancels. A workspace with the same path
    /// is renamed, otherwise a new one is appended. Workspaces and settings are saved in both
    /// cases.
    /// </summary>
    private void PinFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        folderPath = Path.GetFullPath(folderPath);
        var suggestedName = PathsEqual(folderPath, CurrentLibraryPath)
            ? ActiveWorkspace?.Name ?? new DirectoryInfo(folderPath).Name
            : new DirectoryInfo(folderPath).Name;

        var name = _dialogService.Prompt(
            "Ordner im Schnellzugriff anheften",
            "Dieser Anzeigename darf vom echten Ordnernamen abweichen.",
            suggestedName);

        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var existing = Workspaces.FirstOrDefault(item => PathsEqual(item.Path, folderPath));
        if (existing is not null)
        {
            existing.Name = name.Trim();
            // When the renamed workspace is the open library, the view title and the matching root
            // tree node follow the new name.
            if (ReferenceEquals(existing, ActiveWorkspace) && PathsEqual(folderPath, CurrentLibraryPath))
            {
                CurrentViewTitle = existing.Name;
                var rootNode = FolderRoots.FirstOrDefault(item => PathsEqual(item.FullPath, existing.Path));
                if (rootNode is not null)
                {
                    rootNode.Name = existing.Name;
                }
            }

            StatusText = "Schnellzugriff umbenannt: " + existing.Name;
        }
        else
        {
            // `SortOrder` reads the count before `Add`, so with 3 existing workspaces the new one
            // gets 3 and sorts last.
            Workspaces.Add(new WorkspaceLocation
            {
                Name = name.Trim(),
                Path = folderPath,
                SectionName = "Meine Ordner",
                SortOrder = Workspaces.Count,
                IncludeSubdirectories = true,
                WatchForChanges = true,
                EnableThumbnails = true
            });
            StatusText = "Ordner im Schnellzugriff angeheftet: " + name.Trim();
        }

        PersistWorkspaces();
        _settingsService.Save(_settings);
    }

    private void SetTreeSelection(string fullPath)
    {
        foreach (var root in FolderRoots)
        {
            SetTreeSelectionRecursive(root, fullPath);
        }
    }

    /// <summary>
    /// Walks only real, non-placeholder nodes. Every visited node is set or cleared, so only nodes
    /// whose path matches end up selected.
    /// </summary>
    private static void SetTreeSelectionRecursive(FolderTreeNode node, string fullPath)
    {
        node.IsSelected = !node.IsPlaceholder && PathsEqual(node.FullPath, fullPath);
        foreach (var child in node.Children.Where(child => !child.IsPlaceholder))
        {
            SetTreeSelectionRecursive(child, fullPath);
        }
    }

    /// <summary>
    /// Null-conditional calls skip any command that is null.
    /// </summary>
    private void RaiseFolderNavigationStates()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        OnPropertyChanged(nameof(CanGoUp));
        BackFolderCommand?.RaiseCanExecuteChanged();
        ForwardFolderCommand?.RaiseCanExecuteChanged();
        UpFolderCommand?.RaiseCanExecuteChanged();
        HomeFolderCommand?.RaiseCanExecuteChanged();
        PinCurrentFolderCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Builds the path relative to the root and treats the path as outside if the result is rooted,
    /// is "..", or starts with ".." plus a separator. Example: root C:\Lib gives "A" (inside) for
    /// C:\Lib\A, "..\X" (outside) for C:\X, and "D:\X" (outside, rooted) for D:\X.
    /// </summary>
    private static bool IsInsideRoot(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !Path.IsPathRooted(relative) &&
               relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Blank input is never equal, even when both values are blank. Malformed paths compare as
    /// unequal instead of throwing.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        try
        {
            return Path.GetFullPath(first)
                .Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to the library path outside folder view or when no folder is set.
    /// </summary>
    private string CurrentTargetDirectory =>
        _viewMode == DocumentViewMode.Folder && !string.IsNullOrWhiteSpace(CurrentFolderPath)
            ? CurrentFolderPath
            : CurrentLibraryPath;

    /// <summary>
    /// The secondary pane wins only if it was last active, is shown, has a path, and that path
    /// exists; otherwise the main pane's target is used.
    /// </summary>
    private string ResolveActiveFileTargetDirectory()
    {
        if (_secondaryPaneWasLastActive &&
            _settings.Layout.ShowSecondaryPane &&
            !string.IsNullOrWhiteSpace(SecondaryPane.CurrentFolderPath) &&
            Directory.Exists(SecondaryPane.CurrentFolderPath))
        {
            return SecondaryPane.CurrentFolderPath;
        }

        return CurrentTargetDirectory;
    }

    /// <summary>
    /// Fills an empty fixed scan folder with Posteingang\Scans under the library if that folder
    /// exists, otherwise Scans. The folder is created only in fixed-folder mode. Errors are
    /// ignored, leaving the setting possibly unnormalized.
    /// </summary>
    private void EnsureStandardScanFolderConfigured()
    {
        if (string.IsNullOrWhiteSpace(CurrentLibraryPath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.Scanner.FixedSaveFolder))
        {
            var administrativeScanFolder = Path.Combine(CurrentLibraryPath, "Posteingang", "Scans");
            _settings.Scanner.FixedSaveFolder = Directory.Exists(administrativeScanFolder)
                ? administrativeScanFolder
                : Path.Combine(CurrentLibraryPath, "Scans");
        }

        try
        {
            _settings.Scanner.FixedSaveFolder = Path.GetFullPath(_settings.Scanner.FixedSaveFolder);
            if (_settings.Scanner.SaveLocationMode == ScanSaveLocationMode.FixedFolder)
            {
                Directory.CreateDirectory(_settings.Scanner.FixedSaveFolder);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Does not create anything. It throws when neither a fixed folder nor a library is set.
    /// </summary>
    private string ResolveStandardScanFolder()
    {
        if (!string.IsNullOrWhiteSpace(_settings.Scanner.FixedSaveFolder))
        {
            return Path.GetFullPath(_settings.Scanner.FixedSaveFolder);
        }

        if (string.IsNullOrWhiteSpace(CurrentLibraryPath))
        {
            throw new DirectoryNotFoundException("Es ist noch keine Dokumentenbibliothek geöffnet.");
        }

        var administrativeScanFolder = Path.Combine(CurrentLibraryPath, "Posteingang", "Scans");
        return Directory.Exists(administrativeScanFolder)
            ? administrativeScanFolder
            : Path.Combine(CurrentLibraryPath, "Scans");
    }

    /// <summary>
    /// Returns the first enabled quick-scan folder that equals the active directory. A null list is
    /// treated as empty.
    /// </summary>
    private bool TryResolveEnabledQuickScanTarget(out string targetDirectory)
    {
        targetDirectory = string.Empty;
        var active = ResolveActiveFileTargetDirectory();
        if (string.IsNullOrWhiteSpace(active))
        {
            return false;
        }

        foreach (var quickFolder in _settings.Scanner.QuickScanFolders ?? [])
        {
            if (!quickFolder.IsEnabled || string.IsNullOrWhiteSpace(quickFolder.FolderPath))
            {
                continue;
            }

            if (PathsEqual(active, quickFolder.FolderPath))
            {
                targetDirectory = Path.GetFullPath(quickFolder.FolderPath);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks no folder's existence and creates nothing. Order: active pane (in active-pane mode),
    /// matching quick-scan folder, fixed folder, library\Scans, then the Documents fallback. A
    /// path-format exception also leads to that fallback.
    /// </summary>
    private string ResolveScanTargetDirectoryFast()
    {
        try
        {
            var active = _secondaryPaneWasLastActive &&
                         _settings.Layout.ShowSecondaryPane &&
                         !string.IsNullOrWhiteSpace(SecondaryPane.CurrentFolderPath)
                ? SecondaryPane.CurrentFolderPath
                : CurrentTargetDirectory;

            if (_settings.Scanner.SaveLocationMode == ScanSaveLocationMode.ActivePane && !string.IsNullOrWhiteSpace(active))
            {
                return Path.GetFullPath(active);
            }

            if (!string.IsNullOrWhiteSpace(active))
            {
                foreach (var quickFolder in _settings.Scanner.QuickScanFolders ?? [])
                {
                    if (quickFolder.IsEnabled &&
                        !string.IsNullOrWhiteSpace(quickFolder.FolderPath) &&
                        PathsEqual(active, quickFolder.FolderPath))
                    {
                        return Path.GetFullPath(quickFolder.FolderPath);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(_settings.Scanner.FixedSaveFolder))
            {
                return Path.GetFullPath(_settings.Scanner.FixedSaveFolder);
            }

            if (!string.IsNullOrWhiteSpace(CurrentLibraryPath))
            {
                return Path.Combine(Path.GetFullPath(CurrentLibraryPath), "Scans");
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DokumentenPilot", "Scans");
    }

    /// <summary>
    /// Every branch goes through `EnsureScanTargetDirectory`, so the returned folder exists. With
    /// no fixed folder and no library, `ResolveStandardScanFolder` throws.
    /// </summary>
    private string ResolveScanTargetDirectory()
    {
        // Folder / Import follows the active explorer pane. Quick-scan folders
        // are only a fallback when no visible folder is active.
        if (_settings.Scanner.SaveLocationMode == ScanSaveLocationMode.ActivePane)
        {
            var active = ResolveActiveFileTargetDirectory();
            if (!string.IsNullOrWhiteSpace(active))
            {
                return EnsureScanTargetDirectory(active);
            }
        }

        if (TryResolveEnabledQuickScanTarget(out var quickFolder))
        {
            return EnsureScanTargetDirectory(quickFolder);
        }

        // Fixed folder or configured fallback.
        return EnsureScanTargetDirectory(ResolveStandardScanFolder());
    }

    private string ResolveVendorOutputFolder()
    {
        if (!string.IsNullOrWhiteSpace(_settings.Scanner.OutputFolder))
        {
            // A configured output folder is normalized but not created.
            return Path.GetFullPath(_settings.Scanner.OutputFolder);
        }

        return EnsureScanTargetDirectory(ResolveStandardScanFolder());
    }

    /// <summary>
    /// Creation failures on the requested folder fall back to the standard folder. The fallback's
    /// own creation is unguarded, so its errors reach the caller.
    /// </summary>
    private string EnsureScanTargetDirectory(string directory)
    {
        // If the requested folder is unavailable, fall back to the standard
        // scan folder and keep importing.
        var target = string.IsNullOrWhiteSpace(directory) ? ResolveStandardScanFolder() : Path.GetFullPath(directory);
        try
        {
            Directory.CreateDirectory(target);
            return target;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            var fallback = ResolveStandardScanFolder();
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Returns true only when an output folder is configured, the source file sits directly in it,
    /// that folder is the standard scan folder, and the target is elsewhere. Example: output =
    /// standard = C:\Lib\Scans, source C:\Lib\Scans\a.pdf, target C:\Lib\Inbox gives true; target
    /// C:\Lib\Scans gives false.
    /// </summary>
    private bool ShouldRemoveManagedScannerInboxSource(string sourcePath, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(_settings.Scanner.OutputFolder))
        {
            return false;
        }

        string sourceDirectory;
        string vendorInbox;
        try
        {
            sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? string.Empty;
            vendorInbox = Path.GetFullPath(_settings.Scanner.OutputFolder);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The vendor inbox is only an implementation detail when it is also
        // the resolved standard scan folder. User-configured quick-scan or
        // active folders are permanent import targets and must never cause
        // scanner-handoff files to disappear.
        var defaultManagedInbox = ResolveStandardScanFolder();
        if (PathsEqual(sourceDirectory, vendorInbox) && PathsEqual(vendorInbox, defaultManagedInbox))
        {
            return !PathsEqual(sourceDirectory, targetDirectory);
        }

        return false;
    }

    /// <summary>
    /// Replaces the previous search's token source, cancelling it. The view is refreshed at once.
    /// Folder view or empty text clears the index matches; otherwise the index is queried and the
    /// view refreshed again.
    /// </summary>
    private async Task RefreshSearchAsync()
    {
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        var token = _searchCancellation.Token;
        var requestedText = SearchText.Trim();

        try
        {
            RefreshDocumentView();
            if (_viewMode == DocumentViewMode.Folder ||
                string.IsNullOrWhiteSpace(requestedText))
            {
                _searchMatches = null;
                return;
            }

            _searchMatches = string.IsNullOrWhiteSpace(requestedText)
                ? null
                : await _indexService.SearchAsync(requestedText, token);
            // If the search box changed during the query, this result is stale and the newer call
            // refreshes instead.
            if (!requestedText.Equals(SearchText.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            RefreshDocumentView();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PickLibraryAsync()
    {
        // An empty or cancelled pick leaves the library unchanged.
        var folder = _dialogService.PickFolder(CurrentLibraryPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            await ChangeLibraryAsync(folder);
        }
    }

    private async Task ImportPickedDocumentsAsync()
    {
        var files = _dialogService.PickDocuments();
        // Nothing happens when no files were picked.
        if (files.Count > 0)
        {
            await ImportFilesAsync(files);
        }
    }

    /// <summary>
    /// `IsBusy` covers the whole import and is cleared in finally. Files go to the active pane's
    /// folder, with no cancellation, and the document list reloads afterwards. I/O and access
    /// errors show a warning dialog; other exceptions propagate.
    /// </summary>
    private async Task ImportFilesAsync(IEnumerable<string> files)
    {
        IsBusy = true;
        StatusText = "Dokumente werden sicher kopiert …";
        try
        {
            var importTarget = ResolveActiveFileTargetDirectory();
            var imported = await _libraryService.ImportAsync(files, importTarget, CancellationToken.None);
            StatusText = imported.Count == 1 ? "1 Dokument importiert" : $"{imported.Count} Dokumente importiert";
            await LoadDocumentsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Mindestens eine Datei konnte nicht importiert werden.\n\n" + exception.Message,
                "Import nicht vollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
