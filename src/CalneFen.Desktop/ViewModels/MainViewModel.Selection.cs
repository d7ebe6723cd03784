/*
 * Handles preview loading, the choice of which documents an operation acts on, copying or moving
 * items between the main and secondary file panes, and the CanExecute checks for commands.
 * GetOperationSelection decides which documents a command touches. Most predicates combine it, or
 * SelectedDocument, with CanMutate, which requires an idle view model and an active license.
 * Preview loads share one token source, so each new request cancels the previous one before
 * starting. A pane transfer processes items one by one, then clears both selections and reloads
 * both panes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    private async Task LoadPreviewAsync(DocumentItem? document, int pageIndex)
    {
        // The earlier load is cancelled before any early return, so even selecting nothing stops a
        // pending preview.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = new CancellationTokenSource();
        var cancellation = _previewCancellation.Token;

        if (document is null)
        {
            Preview = PreviewResult.Empty("Dokument auswählen");
            return;
        }
        if (document.IsDirectory)
        {
            Preview = PreviewResult.Empty("Ordner · Doppelklick zum Öffnen");
            return;
        }

        // The loading state shows until the service returns the result.
        Preview = PreviewResult.Loading();
        try
        {
            // A cancelled load is swallowed without touching Preview, because the newer call that
            // cancelled it sets Preview itself.
            Preview = await _previewService.LoadAsync(document, pageIndex, cancellation);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Task ChangePreviewPageAsync(int change)
    {
        if (SelectedDocument is null) return Task.CompletedTask;
        // The offset is relative to the page shown now. Example: PageIndex 2 with change -1
        // requests page index 1.
        return LoadPreviewAsync(SelectedDocument, Preview.PageIndex + change);
    }
    private IReadOnlyList<DocumentItem> GetOperationSelection()
    {
        if (SelectedDocument is null)
            return [];
        // The multi-selection is used only if it contains the focused document; otherwise the
        // operation acts on the focused document alone.
        if (_selectedDocuments.Count <= 0 || !_selectedDocuments.Any(document => document == SelectedDocument))
            return new[] { SelectedDocument };
        return _selectedDocuments;
    }
    /// <summary>
    /// Copying to the secondary pane also requires that pane to have a current folder.
    /// </summary>
    private bool CanCopyPrimaryToSecondary() =>
        CanMutate() && GetOperationSelection().Count > 0 && !string.IsNullOrWhiteSpace(SecondaryPane.CurrentFolderPath);

    private bool CanCopySecondaryToPrimary() =>
        CanMutate() && SecondaryPane.SelectedDocuments.Count > 0 && !string.IsNullOrWhiteSpace(CurrentTargetDirectory);

    private async Task TransferBetweenPanesAsync(bool copyToSecondary, bool move)
    {
        // Without an active license, the user sees the license detail in a message box and nothing
        // is transferred.
        if (!EnsureActiveLicense())
            return;

        // The direction chooses both the source selection and the target folder.
        var documents = copyToSecondary ? GetOperationSelection() : SecondaryPane.SelectedDocuments;
        var targetDirectory = copyToSecondary ? SecondaryPane.CurrentFolderPath : CurrentTargetDirectory;
        if (documents.Count == 0 || string.IsNullOrWhiteSpace(targetDirectory))
            return;

        IsBusy = true;
        StatusText = move
            ? "Elemente werden ins andere Dateifenster verschoben …"
            : "Elemente werden ins andere Dateifenster kopiert …";
        try
        {
            // Items are processed in order. A failure stops the loop at that item, and items
            // already handled stay copied or moved.
            foreach (var document in documents)
            {
                var oldPath = document.FullPath;
                if (document.IsDirectory)
                {
                    if (move) await _operationsService.MoveDirectoryToFolderAsync(oldPath, targetDirectory);
                    else await _operationsService.CopyDirectoryToFolderAsync(oldPath, targetDirectory);
                }
                else if (move)
                {
                    var newPath = await _operationsService.MoveToFolderAsync(document, targetDirectory);
                    // The index path is updated only for moved files; copies and directories do
                    // not touch the index here.
                    await _indexService.MovePathAsync(oldPath, newPath);
                }
                else
                {
                    await _operationsService.CopyToFolderAsync(document, targetDirectory);
                }
            }

            // Both selections are cleared before the panes are reloaded.
            SetSelectedDocuments(Array.Empty<DocumentItem>());
            SecondaryPane.SetSelectedDocuments(Array.Empty<DocumentItem>());
            // Folder view reloads the current folder; other views reload the library list.
            if (ViewMode == DocumentViewMode.Folder)
                await LoadCurrentFolderContentsAsync(CurrentFolderPath);
            else
                await LoadDocumentsAsync();
            await SecondaryPane.RefreshAsync();
            // The folder tree is rebuilt only when the transfer included directories.
            if (documents.Any(static document => document.IsDirectory))
                RefreshFolderTreeRoot();
            StatusText = move
                ? $"{documents.Count:N0} Element(e) ins andere Dateifenster verschoben"
                : $"{documents.Count:N0} Element(e) ins andere Dateifenster kopiert";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            System.Windows.MessageBox.Show(ex.Message, "Übertragung nicht vollständig", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // After a failure, only folder view and the secondary pane are reloaded, to show the
            // partly finished state.
            if (ViewMode == DocumentViewMode.Folder)
                await LoadCurrentFolderContentsAsync(CurrentFolderPath);
            await SecondaryPane.RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshAfterSecondaryPaneChangeAsync()
    {
        if (ViewMode == DocumentViewMode.Folder && !string.IsNullOrWhiteSpace(CurrentFolderPath))
            await LoadCurrentFolderContentsAsync(CurrentFolderPath);
    }
    /// <summary>
    /// Every mutating check requires both an idle view model and an active license.
    /// </summary>
    private bool CanMutate() => !IsBusy && License.IsActive;

    private bool HasSelection() => GetOperationSelection().Count > 0;

    private bool HasInternalViewerSelection() =>
        SelectedDocument?.SupportsInternalViewer == true;

    private bool HasLicensedFileOrFolderSelection() =>
        CanMutate() && SelectedDocument is not null;

    /// <summary>
    /// Accepts files only; the next predicates build on it, so they also reject directories.
    /// </summary>
    private bool HasLicensedSelection() =>
        CanMutate() && SelectedDocument is { IsDirectory: false };

    private bool HasLicensedPdfSelection() => HasLicensedSelection() && SelectedDocument?.IsPdf == true;
    /// <summary>
    /// The or pattern applies to SelectedDocument, so a licensed PDF or image qualifies.
    /// </summary>
    private bool HasLicensedOcrSelection() => HasLicensedSelection() && SelectedDocument is { IsPdf: true } or { IsImage: true };
    private bool HasInvoiceSelection() => HasLicensedSelection() && SelectedDocument is { IsPdf: true } or { IsXml: true };
    private bool CanLaunchScannerSoftware() => !IsBusy;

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
        OnPropertyChanged(nameof(IsThumbnailIconView));
        OnPropertyChanged(nameof(IsWrapView));
        OnPropertyChanged(nameof(UsesThumbnails));
        OnPropertyChanged(nameof(CurrentIconSize));
        OnPropertyChanged(nameof(WrapItemWidth));
        OnPropertyChanged(nameof(WrapItemHeight));
    }

    public void ReportTypeSelection(string prefix)
    {
        StatusText = string.IsNullOrWhiteSpace(prefix)
            ? "Tastatursuche beendet"
            : "Tastatursuche: " + prefix;
    }

    public bool EnsureActiveLicense()
    {
        if (License.IsActive)
            return true;

        System.Windows.MessageBox.Show(License.Detail, "Lizenz erforderlich", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return false;
    }

    private void CancelCurrentWork()
    {
        // Only the OCR token is cancelled; IsBusy is left for the running operation to reset.
        _ocrCancellation?.Cancel();
        StatusText = "Vorgang wird abgebrochen …";
    }

    private void CancelDirectoryLoad()
    {
        _loadCancellation?.Cancel();
        StatusText = "Ordnerladen wird beendet …";
    }

    /// <summary>
    /// Compares only the first segment of the relative folder. Example: Posteingang/Briefe matches,
    /// while Archiv/Posteingang does not.
    /// </summary>
    private static bool IsInboxDocument(DocumentItem document) =>
        document.RelativeFolder.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Equals("Posteingang", StringComparison.CurrentCultureIgnoreCase) == true;
}
