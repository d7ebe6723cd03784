/*
 * Handles the main window's menu commands, dialog launches and layout toggles, and routes mouse,
 * keyboard, drag-and-drop and hover-preview input for the two file list panes. Most layout
 * handlers change the shared _settings object, persist it with _settingsService.Save and reapply
 * it through ApplyLayoutSettings. Dialog handlers open a modal window owned by this window, then
 * ask _viewModel to apply or reload only when the dialog reports a change. The active pane is kept
 * in _secondaryPaneActive and mirrored to the view model. Hover previews share one cancellation
 * source and one element field across the enter and leave handlers, so only the latest hover can
 * open the popup.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Forms = System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CalneFen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works in two stages by status: when an update is Available it only starts the download and
    /// returns, so the user clicks again once the status is ReadyToInstall; any other status does
    /// nothing.
    /// </summary>
    private async void UpdatePrimary_Click(object sender, RoutedEventArgs e)
    {
        var snapshot = _updateService.Current;
        if (snapshot.Status == AppUpdateStatus.Available)
        {
            await _updateService.DownloadCurrentUpdateAsync();
            return;
        }
        if (snapshot.Status != AppUpdateStatus.ReadyToInstall) return;
        var result = MessageBox.Show(
            this,
            $"DokumentenPilot {snapshot.Version} ist bereit.\n\nDokumentenPilot wird geschlossen und das Update-Setup gestartet. Jetzt installieren?",
            "Update installieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        // The application shuts down only after the installer was started; when starting fails,
        // the returned error is shown and the app keeps running.
        if (!_updateService.TryStartInstallation(out var error))
        {
            MessageBox.Show(this, error, "Update konnte nicht gestartet werden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Application.Current.Shutdown();
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // A required update cannot be dismissed, so its banner stays visible.
        if (_updateService.Current.Required) return;
        // Remembers which version was dismissed, not just that a dismissal happened.
        _dismissedUpdateVersion = _updateService.Current.Version;
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void UpdateNotes_Click(object sender, RoutedEventArgs e)
    {
        var snapshot = _updateService.Current;
        if (string.IsNullOrWhiteSpace(snapshot.ReleaseNotes)) return;
        MessageBox.Show(this, snapshot.ReleaseNotes, $"Neu in DokumentenPilot {snapshot.Version}",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The dialog edits a clone, so live settings change only when the dialog is confirmed, while
    /// the theme callback lets it preview themes on the live UI.
    /// </summary>
    private async void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is needed because previews already changed the applied theme; on cancel the
        // earlier theme is applied again.
        var previousTheme = _settings.Clone();
        var dialog = new SettingsWindow(
            _settings.Clone(),
            theme => _themeService.Apply(theme),
            _scannerSoftwareDiscoveryService,
            _scanService,
            _scanPipelineService,
            _updateService) { Owner = this };
        var result = dialog.ShowDialog();
        if (result == true)
        {
            // Settings are copied back first, then the theme, save and layout steps run, and the
            // telemetry and view model updates are awaited last so they see the saved values.
            _settings.ApplyFrom(dialog.ResultSettings);
            _themeService.Apply(_settings.Theme);
            _settingsService.Save(_settings);
            ApplyLayoutSettings();
            await _usageTelemetryService.ApplySettingsAsync();
            await _viewModel.ApplySettingsAsync();
        }
        else
        {
            _themeService.Apply(previousTheme.Theme);
        }
    }

    private void OpenLicense_Click(object sender, RoutedEventArgs e) => OpenLicenseWindow();

    private void OpenPrices_Click(object sender, RoutedEventArgs e)
        => OpenProductInfo(ProductInfoSection.Prices);

    private void OpenProductInfo_Click(object sender, RoutedEventArgs e)
        => OpenProductInfo(ProductInfoSection.Product);

    private void OpenProductInfoSection_Click(object sender, RoutedEventArgs e)
    {
        // The section comes from the menu item's Tag, parsed case-insensitively; for example, a
        // Tag of "prices" opens ProductInfoSection.Prices, and a tag that does not parse is
        // ignored.
        if (sender is MenuItem { Tag: string rawSection } && Enum.TryParse<ProductInfoSection>(rawSection, true, out var section))
            OpenProductInfo(section);
    }

    private void TogglePreviewPane_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's checked state is taken as the new value, then applied and saved.
        _settings.Layout.ShowPreviewPane = PreviewPaneMenuItem.IsChecked;
        ApplyLayoutSettings();
        _settingsService.Save(_settings);
    }

    private void ToggleSidebarPane_Click(object sender, RoutedEventArgs e)
    {
        _settings.Layout.ShowSidebar = SidebarPaneMenuItem.IsChecked;
        ApplyLayoutSettings();
        _settingsService.Save(_settings);
    }

    private async void ToggleDualPane_Click(object sender, RoutedEventArgs e)
    {
        _settings.Layout.ShowSecondaryPane = DualPaneMenuItem.IsChecked;
        // Hiding the secondary pane moves activity back to the primary pane, so commands do not
        // target a hidden list.
        if (!_settings.Layout.ShowSecondaryPane)
            _viewModel.SetActiveFilePane(secondary: false);
        // Dual pane and preview pane are kept exclusive: turning on the secondary pane turns the
        // preview pane off.
        if (_settings.Layout.ShowSecondaryPane && _settings.Layout.ShowPreviewPane)
            _settings.Layout.ShowPreviewPane = false;
        ApplyLayoutSettings();
        _settingsService.Save(_settings);
        // The secondary pane's content is loaded only after its layout is applied and saved.
        if (_settings.Layout.ShowSecondaryPane)
            await _viewModel.EnsureSecondaryPaneAsync();
    }

    private void ToggleFileInfo_Click(object sender, RoutedEventArgs e)
    {
        _settings.Layout.ShowFileInformation = FileInfoMenuItem.IsChecked;
        FileInfoExpander.IsExpanded = _settings.Layout.ShowFileInformation;
        _settingsService.Save(_settings);
    }

    private void SetWindowsCompactDensity_Click(object sender, RoutedEventArgs e)
        => SetUiDensity(UiDensityMode.WindowsCompact);

    private void SetComfortableDensity_Click(object sender, RoutedEventArgs e)
        => SetUiDensity(UiDensityMode.Comfortable);

    private void SetUiDensity(UiDensityMode mode)
    {
        // Picking the current density reapplies the layout without saving.
        if (_settings.Layout.UiDensity == mode)
        {
            ApplyLayoutSettings();
            return;
        }

        _settings.Layout.UiDensity = mode;
        // Raises the schema version to at least 11 and never lowers it; for example, 9 becomes 11
        // and 12 stays 12.
        _settings.SchemaVersion = Math.Max(11, _settings.SchemaVersion);
        _settingsService.Save(_settings);
        ApplyLayoutSettings();
    }

    private void DecreaseFont_Click(object sender, RoutedEventArgs e)
        => SetFontScale(_settings.Theme.FontScale - 0.05);

    private void ResetFont_Click(object sender, RoutedEventArgs e) => SetFontScale(1.0);
    private void IncreaseFont_Click(object sender, RoutedEventArgs e)
        => SetFontScale(_settings.Theme.FontScale + 0.05);

    private void SetFontScale(double scale)
    {
        // Rounds to the nearest 0.05 step, then clamps to 0.85–1.30. For example, 1.30 + 0.05 =
        // 1.35 is clamped to 1.30, and a floating result such as 0.8999 rounds to 18/20 = 0.90.
        _settings.Theme.FontScale = Math.Clamp(Math.Round(scale * 20) / 20, 0.85, 1.30);
        _themeService.Apply(_settings.Theme);
        _settingsService.Save(_settings);
    }

    private void PaneFontDecrease_Click(object sender, RoutedEventArgs e)
        => SetPaneFontSize(_settings.Layout.PaneFontSize - 0.5);
    private void PaneFontReset_Click(object sender, RoutedEventArgs e) => SetPaneFontSize(11.0);
    private void PaneFontIncrease_Click(object sender, RoutedEventArgs e)
        => SetPaneFontSize(_settings.Layout.PaneFontSize + 0.5);

    private void SetPaneFontSize(double size)
    {
        // Rounds to half points and clamps to 8–16; for example, 15.5 + 0.5 = 16, and a further
        // step gives 16.5, which is clamped back to 16.
        _settings.Layout.PaneFontSize = Math.Clamp(Math.Round(size * 2) / 2, 8, 16);
        _settingsService.Save(_settings);
        _viewModel.RefreshPresentationMetrics();
        _viewModel.SecondaryPane.RefreshPresentationMetrics();
        ApplyLayoutSettings();
        // Both lists refresh their items and are remeasured, so rows already shown take on the new
        // size.
        DocumentList.Items.Refresh();
        SecondaryDocumentList.Items.Refresh();
        RefreshListLayout(DocumentList);
        RefreshListLayout(SecondaryDocumentList);
    }

    private static void RefreshListLayout(ListBox listBox)
    {
        listBox.InvalidateMeasure();
        listBox.InvalidateArrange();
        // The ItemsPresenter is looked up in the visual tree; if none is found, only the list
        // itself is invalidated.
        FindVisualDescendant<ItemsPresenter>(listBox)?.InvalidateMeasure();
    }

    private void EqualizePanes_Click(object sender, RoutedEventArgs e)
    {
        // Only acts while the secondary pane is shown; a ratio of 0.5 splits the space equally.
        if (!_settings.Layout.ShowSecondaryPane) return;
        _settings.Layout.DualPaneRatio = 0.5;
        ApplyDualPaneArrangement();
        _settingsService.Save(_settings);
        QueuePaneChromeSynchronization();
    }

    private void OpenProductInfo(ProductInfoSection section)
    {
        var dialog = new ProductInfoWindow(section, _licenseService) { Owner = this };
        dialog.ShowDialog();
        // The license window opens after the product info dialog has closed, and only when the
        // dialog asked for it.
        if (dialog.LicenseRequested)
            OpenLicenseWindow();
    }

    private void OpenLicenseWindow()
    {
        var dialog = new LicenseWindow(_licenseService) { Owner = this };
        dialog.ShowDialog();
        if (dialog.LicenseChanged)
            _viewModel.RefreshLicense();
    }

    private void OpenErrorLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var paths = new AppPaths();
            // The log directory is created before the shell opens it. IO and access errors are
            // shown as a message; any other exception type is not caught here.
            paths.EnsureCreated();
            System.Diagnostics.Process.Start(new ProcessStartInfo(paths.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Fehlerprotokoll", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void OnTrashRequested()
    {
        var dialog = new TrashWindow(_viewModel.TrashService, _viewModel.CurrentLibraryPath) { Owner = this };
        dialog.ShowDialog();
        // The library is reloaded only when the trash dialog reports changes.
        if (dialog.HasChanges)
            await _viewModel.ReloadAfterExternalChangeAsync();
    }

    private void OnInvoiceAnalyzed(EInvoiceInfo info)
    {
        var dialog = new EInvoiceWindow(info) { Owner = this };
        dialog.ShowDialog();
    }

    private async void OpenStorageLocations_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new StorageLocationsWindow { Owner = this };
        // Changes the library only on confirmation with a non-blank path.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            await _viewModel.ChangeLibraryAsync(dialog.SelectedPath);
    }

    private async void OpenWorkspaceManager_Click(object sender, RoutedEventArgs e)
    {
        await OpenWorkspaceManagerAsync();
    }

    private async void EditWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: WorkspaceLocation workspace })
            await OpenWorkspaceManagerAsync(workspace.Id);
    }

    private void OpenWorkspaceContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: WorkspaceLocation workspace }) return;
        if (_viewModel.SelectWorkspaceCommand.CanExecute(workspace))
            _viewModel.SelectWorkspaceCommand.Execute(workspace);
    }

    private async void RemoveWorkspaceContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: WorkspaceLocation workspace }) return;
        // The confirmation defaults to No.
        var result = MessageBox.Show(
            this,
            $"'{workspace.Name}' aus dem Schnellzugriff entfernen?\n\nDie Dateien bleiben unverändert.",
            "Schnellzugriff entfernen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        // The remaining workspaces are cloned before being handed to the view model.
        var remaining = _viewModel.Workspaces.Where(item => item != workspace).Select(item => item.Clone()).ToArray();
        // If the removed workspace was the active one, the first remaining one becomes active, or
        // none if the list is now empty. For example, removing active A from [A, B, C] makes B
        // active.
        var activeId = ReferenceEquals(workspace, _viewModel.ActiveWorkspace)
            ? remaining.FirstOrDefault()?.Id
            : _viewModel.ActiveWorkspace?.Id;
        await _viewModel.ApplyWorkspacesAsync(remaining, activeId);
    }

    private async Task OpenWorkspaceManagerAsync(string? selectedWorkspaceId = null)
    {
        // Passes a copy of the workspace list plus an optional preselected id; results are applied
        // only when the dialog is confirmed.
        var dialog = new WorkspaceManagerWindow(
            _viewModel.Workspaces.ToArray(),
            _viewModel.ActiveWorkspace?.Id,
            selectedWorkspaceId) { Owner = this };
        if (dialog.ShowDialog() == true)
            await _viewModel.ApplyWorkspacesAsync(dialog.ResultWorkspaces, dialog.ActiveWorkspaceId);
    }

    private async void OpenBusinessOffice_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new BusinessOfficeWindow(_viewModel.CurrentLibraryPath) { Owner = this };
        dialog.ShowDialog();
        if (dialog.HasSavedFile)
            await _viewModel.ReloadAfterExternalChangeAsync();
    }

    private async void OpenMobileInbox_Click(object sender, RoutedEventArgs e)
    {
        // The license check comes first; without an active license nothing else happens.
        if (!_viewModel.EnsureActiveLicense()) return;
        // The inbox folder lives under the current library and is created if it is missing; if
        // creation fails, the error is shown and the dialog is not opened.
        var inboxPath = System.IO.Path.Combine(_viewModel.CurrentLibraryPath, "Posteingang", "Handy");
        try { System.IO.Directory.CreateDirectory(inboxPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Handy-Posteingang", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        var dialog = new MobileInboxWindow(inboxPath) { Owner = this };
        dialog.ShowDialog();
        if (dialog.HasReceivedFiles)
            await _viewModel.ReloadAfterExternalChangeAsync();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Drags that carry the details-column format are left untouched and unhandled here.
        if (e.Data.GetDataPresent("CalneFen.DetailsColumn")) return;
        // Only file drops get the Copy effect; any other data gets None.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Missing drop data becomes an empty array, and only paths that exist as a file or
        // directory are imported.
        var paths = ((string[]?)e.Data.GetData(DataFormats.FileDrop) ?? [])
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .ToArray();
        if (paths.Length > 0)
            await _viewModel.ImportDroppedFilesAsync(paths);
    }
    private void DocumentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.OpenSelectedCommand.CanExecute(null))
            _viewModel.OpenSelectedCommand.Execute(null);
    }

    /// <summary>
    /// On right-click, an item that is not selected replaces the current selection, while
    /// right-clicking an item that is already selected keeps the multi-selection. Clicks outside
    /// any item change nothing beyond closing the preview and activating the pane.
    /// </summary>
    private void DocumentList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseHoverPreview();
        _viewModel.SetActiveFilePane(secondary: false);
        var item = ItemsControl.ContainerFromElement(DocumentList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item is null) return;
        if (!item.IsSelected) DocumentList.UnselectAll();
        item.IsSelected = true;
        item.Focus();
    }

    private void PrimaryPane_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        => SetActivePane(secondary: false);

    private void SecondaryPane_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        => SetActivePane(secondary: true);

    private void PrimaryPane_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => SetActivePane(secondary: false);

    private void SecondaryPane_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => SetActivePane(secondary: true);

    private void SetActivePane(bool secondary)
    {
        // The secondary pane can only become active while it is shown.
        _secondaryPaneActive = secondary && _settings.Layout.ShowSecondaryPane;
        _viewModel.SetActiveFilePane(_secondaryPaneActive);
        UpdateActivePaneVisual();
    }

    private void UpdateActivePaneVisual()
    {
        var active = _secondaryPaneActive && _settings.Layout.ShowSecondaryPane;
        // SetResourceReference keeps the brushes linked to resources, so a theme change updates
        // them; the active pane gets the accent brush and a 1.5 border, the other pane a 1 border.
        PrimaryFilePane.SetResourceReference(Border.BorderBrushProperty, active ? "BorderBrush" : "AccentBrush");
        SecondaryPane.SetResourceReference(Border.BorderBrushProperty, active ? "AccentBrush" : "BorderBrush");
        PrimaryFilePane.BorderThickness = active ? new Thickness(1) : new Thickness(1.5);
        SecondaryPane.BorderThickness = active ? new Thickness(1.5) : new Thickness(1);
    }


    private async void PrimaryQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds a quick folder key, not a path; the folder is created before navigating,
        // and path or access errors are shown as a message.
        if (sender is not FrameworkElement { Tag: string key }) return;
        try
        {
            var destination = ResolveQuickFolder(key);
            if (destination is null) return;
            System.IO.Directory.CreateDirectory(destination);
            _viewModel.SetActiveFilePane(secondary: false);
            await _viewModel.NavigateToFolderAsync(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Schnellwahl", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SecondaryQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string key }) return;
        try
        {
            var destination = ResolveQuickFolder(key);
            if (destination is null) return;
            System.IO.Directory.CreateDirectory(destination);
            _viewModel.SetActiveFilePane(secondary: true);
            await _viewModel.SecondaryPane.NavigateToAddressAsync(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Schnellwahl", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Maps "root" to the library path and "scans" to the standard scan folder; unknown keys or a
    /// blank library path give null, and the caller then does nothing.
    /// </summary>
    private string? ResolveQuickFolder(string? key)
    {
        var root = _viewModel.CurrentLibraryPath;
        if (string.IsNullOrWhiteSpace(root)) return null;
        return key switch
        {
            "root" => root,
            "scans" => _viewModel.StandardScanFolderPath,
            _ => null,
        };
    }

    private async void PrimaryScanQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        // Here the Tag holds the folder path itself; blank tags are ignored.
        if (sender is not FrameworkElement { Tag: string folder } || string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            _viewModel.SetActiveFilePane(secondary: false);
            await _viewModel.NavigateToFolderAsync(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Scan-Direktordner", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SecondaryScanQuickFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string folder } || string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            _viewModel.SetActiveFilePane(secondary: true);
            await _viewModel.SecondaryPane.NavigateToAddressAsync(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Scan-Direktordner", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private CustomPopupPlacement[] HoverPreviewPopup_CustomPopupPlacement(Size popupSize, Size targetSize, Point offset)
    {
        // Placements are listed in order of preference: right of the target with an 8 gap, then
        // left, then below with a 6 gap, then above. For example, a target 200 wide puts the popup
        // at x = 208.
        return
        [
            new CustomPopupPlacement(new Point(targetSize.Width + 8, 0), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(-popupSize.Width - 8, 0), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(0, targetSize.Height + 6), PopupPrimaryAxis.Vertical),
            new CustomPopupPlacement(new Point(0, -popupSize.Height - 6), PopupPrimaryAxis.Vertical)
        ];
    }

    private async void DocumentItem_MouseEnter(object sender, MouseEventArgs e)
    {
        // Directories get no hover preview.
        if (sender is not FrameworkElement element || element.DataContext is not DocumentItem document || document.IsDirectory)
            return;
        // Any pending preview from an earlier hover is cancelled and disposed before a new one
        // starts.
        _hoverPreviewCancellation?.Cancel();
        _hoverPreviewCancellation?.Dispose();
        _hoverPreviewElement = element;
        var cts = new CancellationTokenSource();
        _hoverPreviewCancellation = cts;
        try
        {
            // The 230 ms delay keeps quick pointer passes over the list from loading previews.
            await Task.Delay(TimeSpan.FromMilliseconds(230), cts.Token);
            var preview = await _viewModel.LoadHoverPreviewAsync(document, cts.Token);
            // After loading, the popup opens only if this hover was not superseded, the pointer is
            // still over the element and a preview exists.
            if (cts.IsCancellationRequested || !element.IsMouseOver || preview is null)
                return;
            HoverPreviewName.Text = document.Name;
            HoverPreviewImage.Source = preview;
            HoverPreviewPopup.PlacementTarget = element;
            HoverPreviewPopup.IsOpen = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    private async void DocumentItem_MouseLeave(object sender, MouseEventArgs e)
    {
        // The element is cleared only if it is the one being left, so a newer hover stays
        // recorded.
        if (ReferenceEquals(_hoverPreviewElement, sender)) _hoverPreviewElement = null;
        _hoverPreviewCancellation?.Cancel();
        // The 110 ms wait lets the pointer reach a neighbouring item, whose enter handler sets a
        // new element, without the popup closing in between.
        await Task.Delay(110);
        if (_hoverPreviewElement is null) CloseHoverPreview();
    }

    private void CloseHoverPreview()
    {
        // Cancels the pending load but does not dispose the source; the next hover disposes it.
        _hoverPreviewCancellation?.Cancel();
        HoverPreviewPopup.IsOpen = false;
        HoverPreviewImage.Source = null;
    }

    private void DocumentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.SetActiveFilePane(secondary: false);
        // The primary list's whole selection is passed to the view model on every change.
        _viewModel.SetSelectedDocuments(DocumentList.SelectedItems.Cast<DocumentItem>());
    }

    private void DocumentList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.SetActiveFilePane(secondary: false);
        // Mouse events promoted from touch or pen cancel any pending file drag and skip mouse
        // handling.
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        // A handled double-click stops further handling; otherwise panning and then marquee or
        // drag handling each get the event, in that order.
        if (TryHandleFileListDoubleClick(DocumentList, e, false)) return;
        TryBeginMousePan(DocumentList, e);
        HandleFileListMouseDown(DocumentList, PrimarySelectionMarquee, e);
    }
    private void DocumentList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        ContinueMousePan(e);
        HandleFileListMouseMove(DocumentList, e);
    }
    private void DocumentList_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        EndMousePan(e);
        HandleFileListMouseUp(DocumentList, e);
    }

    private void DocumentList_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Shortcut chords with Ctrl, Alt or Windows are not treated as type-ahead.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
            return;
        if (string.IsNullOrEmpty(e.Text) || e.Text.All(char.IsControl)) return;
        _typeSearchText += e.Text;
        // The buffer is capped at 64 characters; going past the cap restarts it with just the new
        // text.
        if (_typeSearchText.Length > 64) _typeSearchText = e.Text;
        RestartTypeSearchTimer();
        e.Handled = SelectDocumentByTypedPrefix(_typeSearchText);
        if (!e.Handled && _typeSearchText.Length > 1)
        {
            // A second stroke may be a new prefix rather than an extension of the failed one.
            _typeSearchText = e.Text;
            e.Handled = SelectDocumentByTypedPrefix(_typeSearchText);
        }
        _viewModel.ReportTypeSelection(_typeSearchText);
    }

    /// <summary>
    /// Space toggles the focused item's selection. Escape and Backspace are handled only while a
    /// type-ahead search is pending, so otherwise they reach other handlers.
    /// </summary>
    private void DocumentList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            ToggleFocusedSelection(DocumentList);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _typeSearchText.Length > 0)
        {
            ClearTypeSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Back && _typeSearchText.Length > 0)
        {
            // Drops the last typed character, for example "rec" becomes "re"; selection is retried
            // only if text remains.
            _typeSearchText = _typeSearchText[..^1];
            RestartTypeSearchTimer();
            if (_typeSearchText.Length > 0) SelectDocumentByTypedPrefix(_typeSearchText);
            _viewModel.ReportTypeSelection(_typeSearchText);
            e.Handled = true;
        }
    }
}
