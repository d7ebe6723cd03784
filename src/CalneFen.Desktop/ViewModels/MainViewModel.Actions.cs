/*
 * Supplies the document list filter, the recent-path lists and the commands for the recycle bin,
 * new folders, text recognition and e-invoice checks. Each command sets IsBusy, calls a service,
 * reports through StatusText or a message box, and where items change it reloads the documents.
 * RememberRecent saves the settings on every call.
 */
using System.IO;
using System.Windows;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    public DocumentViewMode ViewMode => _viewMode;

    /// <summary>
    /// An item has to pass every stage in turn: folder membership, the files or folders filter, the
    /// current view and the search text. For example, in Favorites with the search "rechnung", a
    /// favorite "Rechnung_03.pdf" passes, while a non-favorite with the same name does not.
    /// </summary>
    private bool FilterDocument(object item)
    {
        if (item is not DocumentItem document) return false;
        // An empty visible-path set means there is no folder restriction.
        if (_viewMode == DocumentViewMode.Folder && _currentFolderVisiblePaths.Count > 0 && !_currentFolderVisiblePaths.Contains(document.FullPath))
        {
            return false;
        }

        if ((ExplorerContentFilter == ExplorerContentFilter.FilesOnly && document.IsDirectory)
            || (ExplorerContentFilter == ExplorerContentFilter.FoldersOnly && !document.IsDirectory))
        {
            return false;
        }

        var inView = _viewMode switch
        {
            DocumentViewMode.Inbox => IsInboxDocument(document),
            DocumentViewMode.Favorites => document.IsFavorite,
            DocumentViewMode.EInvoices => document.IsEInvoice,
            _ => true
        };
        // A match comes either from the name, ignoring case by the current culture, or from
        // _searchMatches; when that is null, only names count.
        var query = SearchText.Trim();
        return inView && (query.Length == 0
                          || document.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                          || _searchMatches?.Contains(document.FullPath) == true);
    }

    private void RegisterRecentOpen(string path) => RememberRecent(_settings.RecentOpenPaths, [path]);

    /// <summary>
    /// Moves each path to the front, drops earlier entries equal to it and keeps at most 100. For
    /// example, [a, b, c] with [b, d] becomes [b, a, c] and then [d, b, a, c].
    /// </summary>
    private void RememberRecent(List<string> recent, IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            recent.RemoveAll(item => PathsEqual(item, path));
            recent.Insert(0, path);
        }

        if (recent.Count > 100) recent.RemoveRange(100, recent.Count - 100);
        _settingsService.Save(_settings);
    }

    private async Task MoveSelectedToTrashAsync()
    {
        var documents = GetOperationSelection().ToArray();
        // Nothing is selected, or there is no active license: the method returns before any
        // question is asked.
        if (documents.Length == 0 || !EnsureActiveLicense()) return;
        // No is the default button, so pressing Enter keeps the files.
        if (_settings.ConfirmBeforeTrash && MessageBox.Show(
                documents.Length == 1 ? $"'{documents[0].Name}' in den Papierkorb verschieben?" : $"{documents.Length:N0} Elemente in den Papierkorb verschieben?",
                "Papierkorb", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The selection is cleared before its items disappear from the list.
            SetSelectedDocuments([]);
            foreach (var document in documents)
            {
                // Items move one at a time; an error stops the rest, but the items already moved
                // stay in the recycle bin.
                await _trashService.MoveToTrashAsync(document, CurrentLibraryPath, CancellationToken.None);
            }

            // The folder tree needs rebuilding only when a folder was moved.
            if (documents.Any(document => document.IsDirectory)) RefreshFolderTreeRoot();
            StatusText = documents.Length == 1 ? "1 Element im Papierkorb" : $"{documents.Length:N0} Elemente im Papierkorb";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, "Papierkorb", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs even after an error, so the list shows what really moved.
        await LoadDocumentsAsync();
    }

    private async Task CreateFolderAsync()
    {
        var name = _dialogService.Prompt("Neuer Ordner", "Name des neuen Ordners", "Neuer Ordner");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var path = await _operationsService.CreateFolderAsync(CurrentTargetDirectory, name);
            RefreshFolderTreeRoot();
            await LoadDocumentsAsync();
            // The new folder is selected only after the reload, when the list contains it.
            SelectedDocument = _allDocuments.FirstOrDefault(item => PathsEqual(item.FullPath, path));
            StatusText = "Ordner erstellt: " + Path.GetFileName(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(ex.Message, "Ordner nicht erstellt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task RunOcrAsync()
    {
        var document = SelectedDocument;
        if (document is null) return;
        using var cancellation = new CancellationTokenSource();
        // The field lets the cancel command reach this source; the finally block clears it before
        // the using statement disposes the source.
        _ocrCancellation = cancellation;
        CancelWorkCommand.RaiseCanExecuteChanged();
        IsBusy = true;
        document.OcrStatus = "Texterkennung läuft …";
        try
        {
            // Progress messages from the recognition go straight to the status bar.
            var result = await _ocrService.RecognizeAsync(document, new Progress<string>(message => StatusText = message), cancellation.Token);
            if (!result.Success)
            {
                document.OcrStatus = "Nicht analysiert";
                MessageBox.Show(result.Detail, "Texterkennung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The recognized text is stored in the index only after a successful run.
            await _indexService.SetOcrTextAsync(document, result.Text);
            StatusText = result.Detail;
        }
        catch (OperationCanceledException)
        {
            document.OcrStatus = "Nicht analysiert";
            StatusText = "Texterkennung abgebrochen";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            document.OcrStatus = "Nicht analysiert";
            MessageBox.Show(ex.Message, "Texterkennung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _ocrCancellation = null;
            IsBusy = false;
            CancelWorkCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task AnalyzeInvoiceAsync()
    {
        var document = SelectedDocument;
        if (document is null) return;
        IsBusy = true;
        StatusText = "E-Rechnung wird geprüft …";
        try
        {
            var info = await _invoiceService.AnalyzeAsync(document.FullPath, CancellationToken.None);
            // An invoice number is stored only for a detected e-invoice, so other documents get
            // null.
            await _indexService.SetEInvoiceAsync(document, info.IsEInvoice, info.IsEInvoice ? info.InvoiceNumber : null);
            StatusText = info.IsEInvoice ? $"{info.Format} · {info.InvoiceNumber}" : "Keine E-Rechnung erkannt";
            InvoiceAnalyzed?.Invoke(info);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(ex.Message, "E-Rechnung nicht geprüft", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
