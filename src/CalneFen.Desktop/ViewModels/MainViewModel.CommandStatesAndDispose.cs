/*
 * Keeps command availability in step with view-model state, reloads documents when the watched
 * library reports a change, and tears down the view model. RaiseCommandStates raises
 * CanExecuteChanged on each listed command and then on the folder-navigation commands. The
 * library-change handler runs the reload on the application dispatcher and awaits the inner load
 * task, not just its scheduling. Dispose first detaches handlers and clears the request events,
 * then disposes owned services, stops both debounce objects, and cancels and disposes each pending
 * cancellation source.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Bound controls re-check CanExecute only when these events fire, so call this after any
    /// change to state that a command's CanExecute reads.
    /// </summary>
    private void RaiseCommandStates()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        CancelDirectoryLoadCommand.RaiseCanExecuteChanged();
        PickLibraryCommand.RaiseCanExecuteChanged();
        ImportCommand.RaiseCanExecuteChanged();
        OpenSelectedCommand.RaiseCanExecuteChanged();
        OpenSystemCommand.RaiseCanExecuteChanged();
        OpenInternalCommand.RaiseCanExecuteChanged();
        EditSelectedCommand.RaiseCanExecuteChanged();
        OpenFolderCommand.RaiseCanExecuteChanged();
        ToggleFavoriteCommand.RaiseCanExecuteChanged();
        RenameCommand.RaiseCanExecuteChanged();
        CopyToFolderCommand.RaiseCanExecuteChanged();
        MoveToFolderCommand.RaiseCanExecuteChanged();
        CopyClipboardCommand.RaiseCanExecuteChanged();
        CutClipboardCommand.RaiseCanExecuteChanged();
        PasteClipboardCommand.RaiseCanExecuteChanged();
        SendToPhoneCommand.RaiseCanExecuteChanged();
        EditMetadataCommand.RaiseCanExecuteChanged();
        MoveToTrashCommand.RaiseCanExecuteChanged();
        NewFolderCommand.RaiseCanExecuteChanged();
        OcrCommand.RaiseCanExecuteChanged();
        AnalyzeInvoiceCommand.RaiseCanExecuteChanged();
        ScanCommand.RaiseCanExecuteChanged();
        WiaScanCommand.RaiseCanExecuteChanged();
        CameraCommand.RaiseCanExecuteChanged();
        LaunchScannerSoftwareCommand.RaiseCanExecuteChanged();
        DetectScannerSoftwareCommand.RaiseCanExecuteChanged();
        MergePdfCommand.RaiseCanExecuteChanged();
        SplitPdfCommand.RaiseCanExecuteChanged();
        RotatePdfCommand.RaiseCanExecuteChanged();
        ExtractPdfCommand.RaiseCanExecuteChanged();
        BackupCommand.RaiseCanExecuteChanged();
        RestoreCommand.RaiseCanExecuteChanged();
        SelectWorkspaceCommand.RaiseCanExecuteChanged();
        CopyPrimaryToSecondaryCommand.RaiseCanExecuteChanged();
        MovePrimaryToSecondaryCommand.RaiseCanExecuteChanged();
        CopySecondaryToPrimaryCommand.RaiseCanExecuteChanged();
        MoveSecondaryToPrimaryCommand.RaiseCanExecuteChanged();
        // Folder-navigation commands are refreshed by their own helper, so this one call covers
        // them too.
        RaiseFolderNavigationStates();
    }

    /// <summary>
    /// This is async void because it is an event handler: a cancelled reload is swallowed here, but
    /// any other exception escapes the handler.
    /// </summary>
    private async void OnLibraryChanged(object? sender, EventArgs e)
    {
        try
        {
            // While a load is already running, the full reload is skipped. In folder view only the
            // current folder's listing is refreshed, with the three flags false.
            if (IsLoadingDocuments)
            {
                if (_viewMode == DocumentViewMode.Folder && Directory.Exists(CurrentFolderPath))
                {
                    // InvokeAsync yields an operation wrapping the load Task, and Unwrap returns
                    // that inner task. The await therefore lasts until the load finishes, and its
                    // exceptions surface here.
                    await Application.Current.Dispatcher
                        .InvokeAsync(() => LoadCurrentFolderContentsAsync(CurrentFolderPath, false, false, false))
                        .Task.Unwrap();
                }

                return;
            }

            // With no load in progress, all documents are reloaded on the dispatcher.
            await Application.Current.Dispatcher
                .InvokeAsync(() => LoadDocumentsAsync(false))
                .Task.Unwrap();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Subscriptions are removed and the request events nulled before anything is disposed. This
    /// stops teardown from calling back into this object and drops references to outside
    /// subscribers.
    /// </summary>
    public void Dispose()
    {
        _watcherService.LibraryChanged -= OnLibraryChanged;
        _vendorScanInboxService.FileReady -= OnVendorScanFileReady;
        _vendorScanInboxService.WatchFailed -= OnVendorScanWatchFailed;
        InternalViewerRequested = null;
        PdfEditorRequested = null;
        ImageEditorRequested = null;
        MobileShareRequested = null;
        _watcherService.Dispose();
        _vendorScanInboxService.Dispose();
        _indexService.Dispose();
        _searchDebounce.Stop();
        _vendorScanDebounce.Stop();
        // Each source is cancelled before disposal so running work observes cancellation. The null
        // checks cover sources that were never created.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _ocrCancellation?.Cancel();
        _ocrCancellation?.Dispose();
        _indexCancellation?.Cancel();
        _indexCancellation?.Dispose();
        _folderNavigationCancellation?.Cancel();
        _folderNavigationCancellation?.Dispose();
        _thumbnailCancellation.Cancel();
        _thumbnailCancellation.Dispose();
        // The pane's handler is detached before the pane itself is disposed.
        SecondaryPane.PropertyChanged -= SecondaryPane_PropertyChanged;
        SecondaryPane.Dispose();
    }

    /// <summary>
    /// Pairs a vendor-scan file path with its target directory.
    /// </summary>
    private sealed record PendingVendorScan(string Path, string TargetDirectory);
}
