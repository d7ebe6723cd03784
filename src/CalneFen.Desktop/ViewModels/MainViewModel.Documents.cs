/*
 * Drives the document list of the main window: it switches between the library, recently opened
 * and recently scanned views, sorts the list, opens or edits documents through the configured
 * programs, and runs rename, copy, move, clipboard, share and metadata actions. Most commands have
 * a small wrapper that reads SelectedDocument or the operation selection and passes the items to a
 * worker method. Every successful open or edit ends in MarkOpenedAsync, which updates both the
 * recent list and the index. File operations go through the operations service. File moves are
 * also written to the index, directory changes refresh the folder tree, and afterwards the list is
 * reloaded and the first target is selected again. The methods share the fields for the current
 * view mode, the sort key and direction, and the paths this app last placed on the clipboard.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Parameters that are not a NavigationItem are ignored. The view is chosen from the displayed
    /// title, the tree selection is cleared, and the sort resets to newest first: last-opened time
    /// for the Recent view, modification time for the others.
    /// </summary>
    private void Navigate(object? parameter)
    {
        if (parameter is not NavigationItem item) return;
        // The trash entry only raises TrashRequested and returns, so the current title, view mode
        // and list stay unchanged.
        if (item.Title is "Papierkorb")
        {
            TrashRequested?.Invoke();
            return;
        }
        CurrentViewTitle = item.Title;
        // Any title other than the two recent-view titles falls through to the full library view.
        _viewMode = item.Title switch
        {
            "Zuletzt geöffnet" => DocumentViewMode.Recent,
            "Zuletzt gescannt" => DocumentViewMode.RecentScans,
            _ => DocumentViewMode.All
        };
        SetTreeSelection(string.Empty);
        OnPropertyChanged(nameof(IsFolderView));
        // LastOpenedLocal is not one of the keys SortDocuments accepts, so clicking a column
        // header in the Recent view always switches to a different sort key.
        _sortProperty = _viewMode == DocumentViewMode.Recent
            ? nameof(DocumentItem.LastOpenedLocal)
            : nameof(DocumentItem.ModifiedLocal);
        _sortDirection = ListSortDirection.Descending;
        if (_viewMode == DocumentViewMode.Recent)
        {
            // Paths that no longer exist are dropped before Take(100), so missing files do not use
            // up the 100 slots. Each item's root is its own parent folder, and CurrentLibraryPath
            // is used only when DirectoryName is null.
            var recentItems = _settings.RecentOpenPaths
                .Where(File.Exists)
                .Take(100)
                .Select<string, DocumentItem>(path =>
                {
                    var file = new FileInfo(path);
                    return DocumentItem.FromFileInfo(file, file.DirectoryName ?? CurrentLibraryPath);
                })
                .ToArray();
            ReplaceVisibleDocumentsPreserveOrder(recentItems);
            // Uses singular text for exactly one item. N0 adds group separators, so 1200 items are
            // shown with a thousands separator.
            StatusText = recentItems.Length == 1
                ? "1 zuletzt geöffnete Datei"
                : $"{recentItems.Length:N0} zuletzt geöffnete Dateien";
        }
        else if (_viewMode == DocumentViewMode.RecentScans)
        {
            // Built the same way as the recent-open list, but from the scan history.
            var scanItems = _settings.RecentScanPaths
                .Where(File.Exists)
                .Take(100)
                .Select<string, DocumentItem>(path =>
                {
                    var file = new FileInfo(path);
                    return DocumentItem.FromFileInfo(file, file.DirectoryName ?? CurrentLibraryPath);
                })
                .ToArray();
            ReplaceVisibleDocumentsPreserveOrder(scanItems);
            StatusText = scanItems.Length == 1
                ? "1 zuletzt gescannte Datei"
                : $"{scanItems.Length:N0} zuletzt gescannte Dateien";
        }
        else
        {
            ReplaceVisibleDocuments(_globalDocuments);
            // The loading hint appears only while the global index is still empty and loading. An
            // empty library that has finished loading shows the plain view title.
            StatusText = _globalDocuments.Count == 0 && IsLoadingDocuments
                ? $"{item.Title}: lokaler Index wird geladen …"
                : $"Ansicht: {item.Title}";
        }
    }


    /// <summary>
    /// Accepts only the five listed column keys and ignores anything else. Clicking the active
    /// column flips its direction. A new column starts ascending for Name, Kind and RelativeFolder,
    /// and descending for ModifiedLocal and SizeBytes. For example, the first click on size sorts
    /// largest first and the second click sorts smallest first.
    /// </summary>
    private void SortDocuments(object? parameter)
    {
        if (parameter is not string property ||
            property is not (nameof(DocumentItem.Name) or nameof(DocumentItem.ModifiedLocal) or nameof(DocumentItem.Kind) or nameof(DocumentItem.SizeBytes) or nameof(DocumentItem.RelativeFolder)))
        {
            return;
        }

        if (_sortProperty.Equals(property, StringComparison.Ordinal))
        {
            _sortDirection = _sortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }
        else
        {
            _sortProperty = property;
            _sortDirection = property is nameof(DocumentItem.Name) or nameof(DocumentItem.Kind) or nameof(DocumentItem.RelativeFolder)
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }

        ApplyDocumentSort();
        // The whitelist above means the fallback label only ever applies to RelativeFolder.
        var columnName = property switch
        {
            nameof(DocumentItem.Name) => "Name",
            nameof(DocumentItem.ModifiedLocal) => "Änderungsdatum",
            nameof(DocumentItem.Kind) => "Dateityp",
            nameof(DocumentItem.SizeBytes) => "Größe",
            _ => "Ordner"
        };
        StatusText = $"Sortiert nach {columnName} · {(_sortDirection == ListSortDirection.Ascending ? "aufsteigend" : "absteigend")}";
    }

    /// <summary>
    /// DeferRefresh makes the clear-and-add in the core method trigger a single re-sort. The
    /// visible count is updated after the deferral is disposed, so it reads the refreshed view.
    /// </summary>
    private void ApplyDocumentSort()
    {
        using (Documents.DeferRefresh())
        {
            ApplyDocumentSortCore();
        }
        UpdateVisibleDocumentCount();
    }

    private void ApplyDocumentSortCore()
    {
        Documents.SortDescriptions.Clear();
        if (_viewMode == DocumentViewMode.All)
        {
            // Only the full library view puts folders first: IsDirectory descending sorts true
            // before false, and the chosen key applies within each group. The recent views have no
            // such primary key.
            Documents.SortDescriptions.Add(new SortDescription(nameof(DocumentItem.IsDirectory), ListSortDirection.Descending));
        }
        Documents.SortDescriptions.Add(new SortDescription(_sortProperty, _sortDirection));
    }
    /// <summary>
    /// Does nothing when there is no selection, like the other Selected wrappers below.
    /// </summary>
    private async Task OpenSelectedAsync()
    {
        var selected = SelectedDocument;
        if (selected is null) return;
        await OpenDocumentAsync(selected);
    }

    /// <summary>
    /// Tries the routes in a fixed order: folders navigate, missing files are ignored, PDFs follow
    /// PdfViewerMode, then a per-extension viewer association, then the internal viewer for images
    /// or text if enabled, and finally the shell default.
    /// </summary>
    public async Task OpenDocumentAsync(DocumentItem document)
    {
        if (document.IsDirectory)
        {
            // A folder is navigated only if it is the current selection or is present in the
            // visible list. Any other folder item returns without effect.
            if (ReferenceEquals(document, SelectedDocument) || Documents.Cast<object>().Contains(document))
                await NavigateToFolderAsync(document.FullPath);
            return;
        }
        if (!File.Exists(document.FullPath)) return;

        if (document.IsPdf)
        {
            switch (_settings.Viewer.PdfViewerMode)
            {
                case ViewerMode.PdfStudio:
                    PdfEditorRequested?.Invoke(document);
                    await MarkOpenedAsync(document);
                    return;
                case ViewerMode.Internal:
                    InternalViewerRequested?.Invoke(document);
                    await MarkOpenedAsync(document);
                    return;
                // This case matches only when the configured program exists. Otherwise, and for
                // any mode value not listed, the switch matches nothing and the PDF falls through
                // to the association, internal and shell routes below.
                case ViewerMode.CustomProgram when File.Exists(_settings.Viewer.CustomPdfViewerPath):
                    // The executable warning is shown on the custom-program and association
                    // routes. The system route asks inside OpenDocumentWithSystemAsync, while
                    // PdfStudio and the internal viewer open without asking.
                    if (!ConfirmPotentiallyExecutable(document))
                        return;
                    StartWithProgram(_settings.Viewer.CustomPdfViewerPath, document.FullPath);
                    await MarkOpenedAsync(document);
                    return;
                case ViewerMode.SystemDefault:
                    await OpenDocumentWithSystemAsync(document);
                    return;
            }
        }

        // Matching is case-insensitive, and FindAssociation takes the first match. If the
        // associated viewer is missing on disk, the file continues to the next route.
        if (FindAssociation(document.Extension) is { } association && File.Exists(association.ViewerPath))
        {
            if (!ConfirmPotentiallyExecutable(document))
                return;
            StartWithProgram(association.ViewerPath, document.FullPath);
            await MarkOpenedAsync(document);
            return;
        }

        if ((document.IsImage && _settings.Viewer.OpenImagesInternally) ||
            (document.IsText && _settings.Viewer.OpenTextInternally))
        {
            InternalViewerRequested?.Invoke(document);
            await MarkOpenedAsync(document);
            return;
        }

        await OpenDocumentWithSystemAsync(document);
    }


    private async Task OpenSelectedWithSystemAsync()
    {
        var selected = SelectedDocument;
        if (selected is null) return;
        await OpenDocumentWithSystemAsync(selected);
    }

    /// <summary>
    /// Folders are handed to the shell but are not recorded as opened. Missing files and a declined
    /// warning return without recording anything.
    /// </summary>
    private async Task OpenDocumentWithSystemAsync(DocumentItem document)
    {
        if (document.IsDirectory)
        {
            if (Directory.Exists(document.FullPath))
                Process.Start(new ProcessStartInfo(document.FullPath) { UseShellExecute = true });
            return;
        }
        if (!File.Exists(document.FullPath) || !ConfirmPotentiallyExecutable(document)) return;
        Process.Start(new ProcessStartInfo(document.FullPath) { UseShellExecute = true });
        await MarkOpenedAsync(document);
    }

    private async Task OpenSelectedInternallyAsync()
    {
        var selected = SelectedDocument;
        // Items that the internal viewer cannot show, or whose file is missing, are silently
        // ignored.
        if (selected is null || !selected.SupportsInternalViewer || !File.Exists(selected.FullPath))
            return;

        InternalViewerRequested?.Invoke(selected);
        await MarkOpenedAsync(selected);
    }
    private async Task EditSelectedAsync()
    {
        var selected = SelectedDocument;
        if (selected is null) return;
        await EditDocumentAsync(selected);
    }

    /// <summary>
    /// Unlike opening, the executable warning is asked once up front for every edit route,
    /// including PdfStudio and the image editor. Folders and missing files are rejected first.
    /// </summary>
    public async Task EditDocumentAsync(DocumentItem document)
    {
        if (document.IsDirectory || !File.Exists(document.FullPath) || !ConfirmPotentiallyExecutable(document))
            return;

        if (document.IsPdf)
        {
            switch (_settings.Viewer.PdfEditorMode)
            {
                case PdfEditorMode.PdfStudio:
                    PdfEditorRequested?.Invoke(document);
                    break;
                // If the configured editor path does not exist, the when-guard fails and the
                // default branch sends the PDF to PdfStudio instead.
                case PdfEditorMode.CustomProgram when File.Exists(_settings.Viewer.PdfEditorPath):
                    StartWithProgram(_settings.Viewer.PdfEditorPath, document.FullPath);
                    break;
                case PdfEditorMode.SystemDefault:
                    Process.Start(new ProcessStartInfo(document.FullPath) { UseShellExecute = true });
                    break;
                default:
                    PdfEditorRequested?.Invoke(document);
                    break;
            }
            // Every PDF branch, including the default, records the open.
            await MarkOpenedAsync(document);
            return;
        }

        // For non-PDF files the order is: association editor if it exists, then the built-in image
        // editor for supported images, then the shell default.
        if (FindAssociation(document.Extension) is { } association && File.Exists(association.EditorPath))
        {
            StartWithProgram(association.EditorPath, document.FullPath);
            await MarkOpenedAsync(document);
            return;
        }

        if (document.SupportsImageEditing)
        {
            ImageEditorRequested?.Invoke(document);
            await MarkOpenedAsync(document);
            return;
        }

        Process.Start(new ProcessStartInfo(document.FullPath) { UseShellExecute = true });
        await MarkOpenedAsync(document);
    }

    /// <summary>
    /// Writes the path to the recent list and the index. The list is refreshed only while the
    /// Recent view is showing, because that view is the one ordered by last-opened time.
    /// </summary>
    private async Task MarkOpenedAsync(DocumentItem document)
    {
        RegisterRecentOpen(document.FullPath);
        await _indexService.MarkOpenedAsync(document);
        if (_viewMode == DocumentViewMode.Recent)
        {
            RefreshDocumentView();
        }
    }

    /// <summary>
    /// Compares NormalizedExtension with the document's extension, ignoring case. When several
    /// associations share an extension, the first one in settings wins.
    /// </summary>
    private FileProgramAssociation? FindAssociation(string extension) =>
        _settings.Viewer.FileAssociations.FirstOrDefault(item =>
            item.NormalizedExtension.Equals(extension, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns true without a dialog when the warning is turned off or the file is not flagged as
    /// potentially executable. The dialog's default button is No, so pressing Enter declines.
    /// </summary>
    private bool ConfirmPotentiallyExecutable(DocumentItem document)
    {
        if (!_settings.WarnBeforeExecutableFiles || !document.IsPotentiallyExecutable)
            return true;

        return MessageBox.Show(
            $"'{document.Name}' kann Programme oder Befehle ausführen. Nur öffnen, wenn du der Datei vertraust.\n\nTrotzdem starten?",
            "Sicherheitsprüfung",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The working directory is the program's own folder, or empty when the path has no directory
    /// part.
    /// </summary>
    private static void StartWithProgram(string programPath, string documentPath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = programPath,
            // Verwende ArgumentList statt eines manuell zusammengesetzten Strings.
            // Dadurch treten Probleme mit Leerzeichen, Anführungszeichen oder
            // Backslashes in Windows-Pfaden nicht mehr auf.
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(programPath) ?? string.Empty,
            ArgumentList = { documentPath }
        });
    }

    /// <summary>
    /// A folder is opened through the shell. A file is shown by starting Explorer with /select,
    /// which highlights it in its parent folder. The path is quoted so that spaces survive.
    /// </summary>
    private void OpenSelectedFolder()
    {
        if (SelectedDocument is null) return;

        if (SelectedDocument.IsDirectory)
        {
            Process.Start(new ProcessStartInfo(SelectedDocument.FullPath)
            {
                UseShellExecute = true
            });
            return;
        }

        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{SelectedDocument.FullPath}\"")
        {
            UseShellExecute = true
        });
    }

    private async Task ToggleFavoriteAsync()
    {
        if (SelectedDocument is null) return;
        // Sets the inverse of the current flag. The status text then reads IsFavorite again, so it
        // reports whatever state the item holds after the call.
        await _indexService.SetFavoriteAsync(SelectedDocument, !SelectedDocument.IsFavorite);
        RefreshDocumentView();
        StatusText = SelectedDocument.IsFavorite ? "Zu Favoriten hinzugefügt" : "Aus Favoriten entfernt";
    }

    private async Task RenameSelectedAsync()
    {
        var document = SelectedDocument;
        if (document is null) return;

        // Folders are prompted with their full name. Files are prompted without their extension,
        // and the service receives the typed text. A null result means the dialog was cancelled.
        var requested = document.IsDirectory
            ? _dialogService.Prompt("Ordner umbenennen", "Der Ordnerinhalt bleibt unverändert.", document.Name)
            : _dialogService.Prompt("Dokument umbenennen", "Die Dateiendung bleibt geschützt. Du kannst einen Namen mit oder ohne Endung eingeben.", Path.GetFileNameWithoutExtension(document.Name));
        if (requested is null) return;

        try
        {
            var newPath = await _operationsService.RenameAsync(document, requested, CancellationToken.None);
            // Only files are tracked by path in the index, so folders refresh the folder tree
            // instead of updating the index.
            if (!document.IsDirectory)
                await _indexService.MovePathAsync(document.FullPath, newPath);
            else RefreshFolderTreeRoot();
            StatusText = document.IsDirectory ? "Ordner umbenannt" : "Dokument umbenannt";
            await LoadDocumentsAsync(false);
            // After the reload the renamed item is found again by its new path, ignoring case. If
            // it is not in the list, the selection becomes null.
            SelectedDocument = _allDocuments.FirstOrDefault(item => item.FullPath.Equals(newPath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(ex.Message, "Nicht umbenannt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task CopySelectedToFolderAsync()
    {
        var documents = GetOperationSelection();
        if (documents.Count == 0) return;

        var targetDirectory = _dialogService.PickFolder(CurrentTargetDirectory);
        if (targetDirectory is null) return;

        // Busy is set only after both dialogs, so cancelling never toggles it. The outer finally
        // clears it even if the inner handler or a non-caught exception leaves.
        IsBusy = true;
        try
        {
            try
            {
                var targets = new List<string>(documents.Count);
                // Items are copied one at a time. The first failure jumps to the warning and skips
                // the rest, and items already copied stay in the target.
                foreach (var document in documents)
                {
                    targets.Add(document.IsDirectory
                        ? await _operationsService.CopyDirectoryToFolderAsync(document.FullPath, targetDirectory, CancellationToken.None)
                        : await _operationsService.CopyToFolderAsync(document, targetDirectory, CancellationToken.None));
                }
                if (documents.Any(document => document.IsDirectory))
                    RefreshFolderTreeRoot();

                await LoadDocumentsAsync(false);
                // targets[0] is always present here, because the selection is non-empty and every
                // loop pass adds one target or throws.
                SelectedDocument = _allDocuments.FirstOrDefault(item =>
                    item.FullPath.Equals(targets[0], StringComparison.OrdinalIgnoreCase));
                StatusText = documents.Count == 1 ? $"1 Element kopiert: {targets[0]}" : $"{documents.Count:N0} Elemente kopiert";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                MessageBox.Show(ex.Message, "Dateien nicht vollständig kopiert", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task MoveSelectedToFolderAsync()
    {
        var documents = GetOperationSelection();
        if (documents.Count == 0) return;

        var targetDirectory = _dialogService.PickFolder(CurrentTargetDirectory);
        if (targetDirectory is null) return;

        IsBusy = true;
        try
        {
            try
            {
                // The selection is cleared before anything moves, so no item keeps pointing at a
                // path that is about to disappear.
                SetSelectedDocuments([]);
                var targets = new List<string>(documents.Count);
                foreach (var document in documents)
                {
                    var oldPath = document.FullPath;
                    var target = document.IsDirectory
                        ? await _operationsService.MoveDirectoryToFolderAsync(document.FullPath, targetDirectory, CancellationToken.None)
                        : await _operationsService.MoveToFolderAsync(document, targetDirectory, CancellationToken.None);

                    // Each file's index entry is moved right after that file moves. If a later
                    // item fails, the earlier moves are already recorded.
                    if (!document.IsDirectory)
                        await _indexService.MovePathAsync(oldPath, target);

                    targets.Add(target);
                }
                if (documents.Any(document => document.IsDirectory))
                    RefreshFolderTreeRoot();

                await LoadDocumentsAsync(false);
                SelectedDocument = _allDocuments.FirstOrDefault(item =>
                    item.FullPath.Equals(targets[0], StringComparison.OrdinalIgnoreCase));
                StatusText = documents.Count == 1 ? $"1 Element verschoben: {targets[0]}" : $"{documents.Count:N0} Elemente verschoben";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                MessageBox.Show(ex.Message, "Dateien nicht vollständig verschoben", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The list is reloaded on failure as well, because some items may already have
                // moved.
                await LoadDocumentsAsync(false);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }


    private void CopySelectionToClipboard(bool cut)
    {
        // Only paths that still exist as a file or folder are placed on the clipboard. With none
        // left, the method does nothing.
        var paths = GetOperationSelection()
            .Select(document => document.FullPath)
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .ToArray();
        if (paths.Length == 0) return;

        try
        {
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.FileDrop, paths);
            // Preferred DropEffect is the Windows shell's drop-effect value, written as a
            // four-byte integer: 2 marks a cut (move) and 1 a copy, which is what Explorer reads
            // when pasting.
            dataObject.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 1), writable: false));
            // The true argument keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(dataObject, true);
            // The app keeps its own record of the paths and cut flag so PasteClipboardAsync can
            // recognise its own cut even if the drop effect is lost.
            _clipboardPaths = paths;
            _clipboardIsCut = cut;
            StatusText = paths.Length == 1
                ? cut ? "1 Element zum Ausschneiden vorgemerkt" : "1 Element kopiert"
                : cut ? $"{paths.Length:N0} Elemente zum Ausschneiden vorgemerkt" : $"{paths.Length:N0} Elemente kopiert";
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            MessageBox.Show(ex.Message, "Windows-Zwischenablage ist gerade belegt", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task PasteClipboardAsync()
    {
        string[] paths;
        var clipboardRequestsMove = false;
        try
        {
            // Wie im Windows-Explorer: Nur vorhandene Dateien/Ordner einfügen und
            // mehrfach gelieferte Pfade nicht doppelt verarbeiten.
            paths = Clipboard.ContainsFileDropList()
                ? [.. Clipboard.GetFileDropList().Cast<string>()
                    .Where(path => File.Exists(path) || Directory.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)]
                : [];
            clipboardRequestsMove = ClipboardIndicatesMove();
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            MessageBox.Show(ex.Message, "Windows-Zwischenablage ist gerade belegt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (paths.Length == 0)
        {
            MessageBox.Show("In der Zwischenablage befinden sich keine einfügbaren Dateien.", "Einfügen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Counts this as the app's own cut only if the pasted set matches the remembered set:
        // equal length and every path contained, ignoring case. For example, cutting three files
        // and pasting those same three moves them.
        var cutByThisApp = _clipboardIsCut &&
            paths.Length == _clipboardPaths.Length &&
            paths.All(path => _clipboardPaths.Contains(path, StringComparer.OrdinalIgnoreCase));
        // The non-short-circuit OR moves the files if either this app's cut record or the
        // clipboard's drop effect says so.
        var moveFiles = cutByThisApp | clipboardRequestsMove;

        IsBusy = true;
        StatusText = moveFiles
            ? "Dateien werden verschoben …"
            : "Dateien werden eingefügt …";
        var targets = new List<string>(paths.Length);
        try
        {
            foreach (var path in paths)
            {
                // The item is built on a worker thread because creating FileInfo or DirectoryInfo
                // reads the disk. Its root is the source's own parent folder.
                var document = await Task.Run(() =>
                {
                    var root = Path.GetDirectoryName(path) ?? CurrentLibraryPath;
                    return File.Exists(path)
                        ? DocumentItem.FromFileInfo(new FileInfo(path), root)
                        : DocumentItem.FromDirectoryInfo(new DirectoryInfo(path), root);
                });

                if (document.IsDirectory)
                {
                    var target = moveFiles
                        ? await _operationsService.MoveDirectoryToFolderAsync(document.FullPath, CurrentTargetDirectory, CancellationToken.None)
                        : await _operationsService.CopyDirectoryToFolderAsync(document.FullPath, CurrentTargetDirectory, CancellationToken.None);
                    targets.Add(target);
                }
                else if (moveFiles)
                {
                    // Moving a file into the folder it already lives in is skipped. The original
                    // path still counts as a target, so the file is selected again afterwards.
                    var sourceDirectory = Path.GetDirectoryName(path);
                    if (sourceDirectory is not null &&
                        Path.GetFullPath(sourceDirectory).Equals(Path.GetFullPath(CurrentTargetDirectory), StringComparison.OrdinalIgnoreCase))
                    {
                        targets.Add(path);
                    }
                    else
                    {
                        var target = await _operationsService.MoveToFolderAsync(document, CurrentTargetDirectory, CancellationToken.None);
                        await _indexService.MovePathAsync(path, target);
                        targets.Add(target);
                    }
                }
                else
                {
                    targets.Add(await _operationsService.CopyToFolderAsync(document, CurrentTargetDirectory, CancellationToken.None));
                }
            }

            // The folder tree is refreshed if any target is now a directory, whether it was copied
            // or moved.
            if (targets.Any(Directory.Exists))
                RefreshFolderTreeRoot();
            // After a move the sources are gone, so the app's cut record and the clipboard are
            // cleared to prevent a second paste from trying to move them again. A busy clipboard
            // is ignored here.
            if (moveFiles)
            {
                _clipboardPaths = [];
                _clipboardIsCut = false;
                try { Clipboard.Clear(); } catch (System.Runtime.InteropServices.ExternalException) { }
            }

            await LoadDocumentsAsync(false);
            SelectedDocument = targets.Count == 0
                ? null
                : _allDocuments.FirstOrDefault(item => item.FullPath.Equals(targets[0], StringComparison.OrdinalIgnoreCase));
            StatusText = moveFiles
                ? $"{targets.Count:N0} Element(e) hierher verschoben"
                : $"{targets.Count:N0} Element(e) hier eingefügt";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(ex.Message, "Einfügen nicht vollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On a partial failure the list is reloaded so it shows whatever was already pasted.
            await LoadDocumentsAsync(false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Anwendungs-Zwischenablagen-Signatur "Preferred DropEffect"=MOVE (Wert 2).
    internal static bool ClipboardIndicatesMove()
    {
        // A missing data object or a missing drop-effect entry means copy. A stream is converted
        // to its bytes, and any other type counts as empty. Only the move bit of the first byte is
        // tested: the bytes written for 2 give true and those for 1 give false.
        var dataObject = Clipboard.GetDataObject();
        if (dataObject is null || !dataObject.GetDataPresent("Preferred DropEffect")) return false;
        var value = dataObject.GetData("Preferred DropEffect");
        if (value is MemoryStream stream)
        {
            value = stream.ToArray();
        }
        if (value is not byte[] bytes) bytes = [];
        return bytes.Length > 0 && (bytes[0] & 2) == 2;
    }

    private void RequestMobileShare()
    {
        // File.Exists is false for folders, so only existing files are shared. If none remain, no
        // event is raised.
        var selected = GetOperationSelection().Where(document => File.Exists(document.FullPath)).ToArray();
        if (selected.Length > 0) MobileShareRequested?.Invoke(selected);
    }

    private async Task EditMetadataAsync()
    {
        if (SelectedDocument is null) return;
        // A null result means the dialog was cancelled, and nothing is saved.
        var edit = _dialogService.EditMetadata(SelectedDocument);
        if (edit is null) return;
        await _indexService.SetNotesAndTagsAsync(SelectedDocument, edit.Tags, edit.Notes);
        // The search is refreshed after saving, so results that depend on tags or notes reflect
        // the new values.
        await RefreshSearchAsync();
        StatusText = "Schlagwörter und Notizen gespeichert";
    }
}
