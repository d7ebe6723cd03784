/*
 * Drives the main window's layout from the layout settings and view-model state. It shows or
 * collapses each pane's toolbar, search, quick bar and capture controls, arranges the two file
 * panes side by side or stacked, and gives matching header sections of both panes the same height.
 * Size-change and property-change handlers feed into ApplyResponsiveCommanderLayout and
 * UpdateResponsiveAddressDisplay, which fit commander buttons and address text to the current
 * widths. Pane chrome synchronization is queued on the dispatcher and guarded by
 * _paneChromeSyncQueued and _synchronizingPaneChrome. Splitter, expander and window-layout changes
 * are written back into _settings and saved through _settingsService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// Applies the layout settings to both panes at once, so each primary/secondary pair of
    /// controls always gets the same visibility. Capture buttons are handed to
    /// ApplyScannerAvailabilityVisibility because they also depend on which devices the view model
    /// reports.
    /// </summary>
    private void ApplyCommanderVisibility()
    {
        PrimaryPaneTitle.Visibility = _settings.Layout.ShowPaneTitles ? Visibility.Visible : Visibility.Collapsed;
        SecondaryPaneTitle.Visibility = _settings.Layout.ShowPaneTitles ? Visibility.Visible : Visibility.Collapsed;
        PrimarySearchRow.Visibility = Visibility.Visible;
        SecondarySearchRow.Visibility = Visibility.Visible;
        // When search is switched off, the panels are collapsed and set to zero width so they take
        // no space in the search row. The rows themselves stay visible either way.
        if (!_settings.Layout.ShowPaneSearch)
        {
            PrimarySearchPanel.Visibility = Visibility.Collapsed;
            PrimarySearchPanel.Width = 0;
            SecondarySearchPanel.Visibility = Visibility.Collapsed;
            SecondarySearchPanel.Width = 0;
        }
        // A null QuickScanFolders list counts as empty. A folder counts only when it is enabled
        // and its path is not blank, so the quick bars appear only if the setting is on and at
        // least one such folder exists.
        var hasQuickFolders = (_settings.Scanner.QuickScanFolders ?? new List<ScanQuickFolderSettings>()).Any(item =>
            item.IsEnabled && !string.IsNullOrWhiteSpace(item.FolderPath));
        PrimaryQuickBar.Visibility = _settings.Layout.ShowPaneQuickBar && hasQuickFolders ? Visibility.Visible : Visibility.Collapsed;
        SecondaryQuickBar.Visibility = _settings.Layout.ShowPaneQuickBar && hasQuickFolders ? Visibility.Visible : Visibility.Collapsed;
        PrimaryCommanderBar.Visibility = _settings.Layout.ShowCommanderToolbar ? Visibility.Visible : Visibility.Collapsed;
        SecondaryCommanderBar.Visibility = _settings.Layout.ShowCommanderToolbar ? Visibility.Visible : Visibility.Collapsed;
        TopFunctionKeyBar.Visibility = _settings.Layout.ShowFunctionKeyBar ? Visibility.Visible : Visibility.Collapsed;
        var headerScannerControls = _settings.Layout.ShowPaneHeaderScannerControls ? Visibility.Visible : Visibility.Collapsed;
        PrimaryScannerHeaderControls.Visibility = headerScannerControls;
        SecondaryScannerHeaderControls.Visibility = headerScannerControls;
        SetVisible(PrimaryPreviewButton, _settings.Layout.ShowCommanderPreviewButton);
        SetVisible(SecondaryPreviewButton, _settings.Layout.ShowCommanderPreviewButton);
        SetVisible(PrimaryEditButton, _settings.Layout.ShowCommanderEditButton);
        SetVisible(SecondaryEditButton, _settings.Layout.ShowCommanderEditButton);
        SetVisible(PrimaryCopyButton, _settings.Layout.ShowCommanderCopyButton);
        SetVisible(SecondaryCopyButton, _settings.Layout.ShowCommanderCopyButton);
        SetVisible(PrimaryMoveButton, _settings.Layout.ShowCommanderMoveButton);
        SetVisible(SecondaryMoveButton, _settings.Layout.ShowCommanderMoveButton);
        SetVisible(PrimaryNewFolderButton, _settings.Layout.ShowCommanderNewFolderButton);
        SetVisible(SecondaryNewFolderButton, _settings.Layout.ShowCommanderNewFolderButton);
        SetVisible(PrimaryRenameButton, _settings.Layout.ShowCommanderRenameButton);
        SetVisible(SecondaryRenameButton, _settings.Layout.ShowCommanderRenameButton);
        SetVisible(PrimaryDeleteButton, _settings.Layout.ShowCommanderDeleteButton);
        SetVisible(SecondaryDeleteButton, _settings.Layout.ShowCommanderDeleteButton);
        ApplyScannerAvailabilityVisibility();
        SetVisible(PrimaryImportButton, _settings.Layout.ShowCommanderImportButton);
        SetVisible(SecondaryImportButton, _settings.Layout.ShowCommanderImportButton);
        SetVisible(PrimaryRefreshButton, _settings.Layout.ShowCommanderRefreshButton);
        SetVisible(SecondaryRefreshButton, _settings.Layout.ShowCommanderRefreshButton);
    }

    /// <summary>
    /// Uses Collapsed rather than Hidden, so a hidden button gives up its space in the toolbar.
    /// </summary>
    private static void SetVisible(FrameworkElement element, bool visible)
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Availability flags re-run the capture-control visibility. Folder path changes queue the
    /// address redraw at Background priority, so pending layout work runs first and ActualWidth is
    /// current when the abbreviation length is computed.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsScannerAvailable) or nameof(MainViewModel.IsScannerUnavailable) or nameof(MainViewModel.IsWiaScannerAvailable) or nameof(MainViewModel.IsCameraAvailable) or nameof(MainViewModel.IsCameraUnavailable))
        {
            ApplyScannerAvailabilityVisibility();
        }

        if (e.PropertyName is nameof(MainViewModel.CurrentFolderPath) or nameof(MainViewModel.CurrentFolderDisplayPath))
        {
            Dispatcher.BeginInvoke(new Action(UpdateResponsiveAddressDisplay), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Applies the same deferred address refresh as the main view model handler, for folder changes
    /// in the secondary pane.
    /// </summary>
    private void SecondaryPane_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FilePaneViewModel.CurrentFolderPath) or nameof(FilePaneViewModel.FolderDisplayPath))
        {
            Dispatcher.BeginInvoke(new Action(UpdateResponsiveAddressDisplay), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The mode combo and the vendor and launch menu items follow the scanner flag alone. The
    /// format combo appears when either a scanner or a camera is available. The WIA menu item
    /// follows its own separate flag.
    /// </summary>
    private void ApplyScannerAvailabilityVisibility()
    {
        var hasScanner = _viewModel.IsScannerAvailable;
        var hasFileScanner = _viewModel.IsWiaScannerAvailable;
        var hasCamera = _viewModel.IsCameraAvailable;
        var hasAnyCaptureMethod = hasScanner || hasCamera;

        PrimaryScannerModeCombo.Visibility = hasScanner ? Visibility.Visible : Visibility.Collapsed;
        SecondaryScannerModeCombo.Visibility = hasScanner ? Visibility.Visible : Visibility.Collapsed;
        PrimaryScanFormatCombo.Visibility = hasAnyCaptureMethod ? Visibility.Visible : Visibility.Collapsed;
        SecondaryScanFormatCombo.Visibility = hasAnyCaptureMethod ? Visibility.Visible : Visibility.Collapsed;

        ConfigureCaptureButton(PrimaryScanButton, hasScanner, hasCamera, _settings.Layout.ShowCommanderScanButton);
        ConfigureCaptureButton(SecondaryScanButton, hasScanner, hasCamera, _settings.Layout.ShowCommanderScanButton);
        // Header buttons need the header-controls setting and at least one capture method.
        // ConfigureCaptureButton also collapses the button when neither method is available.
        ConfigureCaptureButton(PrimaryHeaderScanButton, hasScanner, hasCamera, _settings.Layout.ShowPaneHeaderScannerControls && hasAnyCaptureMethod);
        ConfigureCaptureButton(SecondaryHeaderScanButton, hasScanner, hasCamera, _settings.Layout.ShowPaneHeaderScannerControls && hasAnyCaptureMethod);

        // Each menu item is null-checked, so an absent item is skipped instead of throwing.
        if (VendorScanMenuItem != null)
        {
            VendorScanMenuItem.Visibility = hasScanner ? Visibility.Visible : Visibility.Collapsed;
        }

        if (WiaScanMenuItem != null)
        {
            WiaScanMenuItem.Visibility = hasFileScanner ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LaunchScannerMenuItem != null)
        {
            LaunchScannerMenuItem.Visibility = hasScanner ? Visibility.Visible : Visibility.Collapsed;
        }

        if (CameraMenuItem != null)
        {
            CameraMenuItem.Visibility = hasCamera ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Rewrites content, command and tooltip on every call, so one button serves both capture
    /// methods, with the scanner taking precedence. With scanner and camera both available, it
    /// shows "Scannen" bound to ScanCommand. With only a camera, it shows "Kamera" bound to
    /// CameraCommand. If the button is not requested or neither device exists, it is collapsed and
    /// left unchanged otherwise.
    /// </summary>
    private void ConfigureCaptureButton(Button button, bool hasScanner, bool hasCamera, bool requestedVisible)
    {
        if (!requestedVisible || (!hasScanner && !hasCamera))
        {
            button.Visibility = Visibility.Collapsed;
            return;
        }

        button.Visibility = Visibility.Visible;
        if (hasScanner)
        {
            button.Content = "Scannen";
            button.Command = _viewModel.ScanCommand;
            button.ToolTip = "Dokument mit dem eingerichteten Scanner erfassen";
            return;
        }

        button.Content = "Kamera";
        button.Command = _viewModel.CameraCommand;
        button.ToolTip = "Kein Scanner erkannt – Windows-Kamera verwenden";
    }

    /// <summary>
    /// The secondary address box is null-checked before use. The primary box is assumed present.
    /// </summary>
    private void UpdateResponsiveAddressDisplay()
    {
        UpdateAddressDisplay(FolderAddressBox, _viewModel.CurrentFolderPath);
        if (SecondaryAddressBox != null) UpdateAddressDisplay(SecondaryAddressBox, _viewModel.SecondaryPane.CurrentFolderPath);
    }

    /// <summary>
    /// Does nothing while the box has keyboard focus, so text the user is typing is not replaced,
    /// and leaves the box alone for a blank path. The full path stays available in ToolTip and Tag.
    /// </summary>
    private static void UpdateAddressDisplay(TextBox box, string fullPath)
    {
        if (box.IsKeyboardFocusWithin || string.IsNullOrWhiteSpace(fullPath)) return;
        // Estimates how many characters fit at about 7.1 px each after 38 px of padding, clamped
        // to 16..92. A width of 500 gives floor(462 / 7.1) = 65. A width under 138 falls back to
        // 100 / 7.1 = 14, which is raised to 16. A width of 800 gives 107, which is capped at 92.
        var maximumLength = Math.Clamp((int)Math.Floor(Math.Max(100, box.ActualWidth - 38) / 7.1), 16, 92);
        box.ToolTip = fullPath;
        box.Tag = fullPath;
        // SetCurrentValue changes the displayed text without replacing any binding set on
        // TextProperty.
        box.SetCurrentValue(TextBox.TextProperty, CalneFen.Desktop.Services.PathDisplayService.Abbreviate(fullPath, maximumLength));
    }

    /// <summary>
    /// The UpdateLayout calls inside SynchronizePaneChrome raise SizeChanged again, so no new sync
    /// is queued while one is running. Button sizing and address text are still refreshed.
    /// </summary>
    private void FileManagerGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_synchronizingPaneChrome) QueuePaneChromeSynchronization();
        ApplyResponsiveCommanderLayout();
        UpdateResponsiveAddressDisplay();
    }

    /// <summary>
    /// A single pane's resize only refits buttons and addresses. It does not request pane chrome
    /// synchronization.
    /// </summary>
    private void FilePane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveCommanderLayout();
        UpdateResponsiveAddressDisplay();
    }

    /// <summary>
    /// Skipped until the window is loaded, since ActualWidth is not yet meaningful. The secondary
    /// bar is fitted only when it is enabled in settings and actually visible.
    /// </summary>
    private void ApplyResponsiveCommanderLayout()
    {
        if (!IsLoaded) return;
        ApplyResponsiveCommanderPanel(true);
        if (_settings.Layout.ShowSecondaryPane && SecondaryPane.Visibility == Visibility.Visible) ApplyResponsiveCommanderPanel(false);
    }

    /// <summary>
    /// Fits the visible commander buttons of one pane to its bar width. columnCount only feeds the
    /// width calculation; buttons are not placed into columns here. For example, 702 px of bar
    /// gives 700 available, a preferred width of 80 and floor(704 / 84) = 8 columns; with ten
    /// buttons each becomes floor((700 − 28) / 8) = 84 px wide. Bars under 80 px and panes with no
    /// visible buttons are left unchanged.
    /// </summary>
    private void ApplyResponsiveCommanderPanel(bool primary)
    {
        var bar = primary ? PrimaryCommanderBar : SecondaryCommanderBar;
        var buttons = primary ? PrimaryCommanderButtons : SecondaryCommanderButtons;
        var availableWidth = Math.Max(0, bar.ActualWidth - 2);
        if (availableWidth < 80) return;
        var visibleButtons = GetCommanderButtons(primary)
            .Where(pair => pair.Value.Visibility == Visibility.Visible).ToList();
        if (visibleButtons.Count == 0) return;

        // Preferred width steps down with space: 92 from 820 px, 80 from 620, 68 from 430,
        // otherwise 52. The + 4 terms count one 4 px gap per button, and the subtraction below
        // removes the gaps between columns.
        var preferredButtonWidth = availableWidth >= 820 ? 92 : availableWidth >= 620 ? 80 : availableWidth >= 430 ? 68 : 52;
        var columnCount = visibleButtons.Count == 1
            ? 1
            : Math.Clamp((int)Math.Floor((availableWidth + 4) / (preferredButtonWidth + 4)), 2, visibleButtons.Count);
        var buttonWidth = Math.Max(48, Math.Floor((availableWidth - ((columnCount - 1) * 4)) / columnCount));
        var displayMode = _settings.Layout.CommanderButtonDisplayMode;
        // Narrow bars override the configured mode. Under 430 px it is always IconOnly. Under 650
        // px, IconAndText and IconAboveText drop to ShortText, while other modes are kept.
        if (availableWidth < 430) displayMode = CommanderButtonDisplayMode.IconOnly;
        else if (availableWidth < 650 && displayMode is CommanderButtonDisplayMode.IconAndText or CommanderButtonDisplayMode.IconAboveText)
            displayMode = CommanderButtonDisplayMode.ShortText;

        foreach (var (key, button) in visibleButtons)
        {
            button.Width = buttonWidth;
            button.Margin = new Thickness(0, 0, 4, 4);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            ApplyCommanderButtonPresentation(button, key, primary, displayMode);
        }
    }

    /// <summary>
    /// Allows at most one pending request and none while the secondary pane is off. The flag is
    /// cleared before the sync runs, so later size changes can queue again. Loaded priority lets
    /// higher-priority pending layout and render work run first.
    /// </summary>
    private void QueuePaneChromeSynchronization()
    {
        if (_paneChromeSyncQueued || !_settings.Layout.ShowSecondaryPane) return;
        _paneChromeSyncQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            _paneChromeSyncQueued = false;
            SynchronizePaneChrome();
        }));
    }

    /// <summary>
    /// Clears the minimum heights and returns the bar widths to Auto (NaN). Without this, the next
    /// measurement would report the previously equalized heights, and the sections could only grow.
    /// </summary>
    private void ResetPaneChromeSynchronization()
    {
        PrimaryHeaderRow.MinHeight = SecondaryHeaderRow.MinHeight = 0;
        PrimaryNavigationBlock.MinHeight = SecondaryNavigationBlock.MinHeight = 0;
        PrimarySearchRow.MinHeight = SecondarySearchRow.MinHeight = 0;
        PrimaryCommanderBar.MinHeight = SecondaryCommanderBar.MinHeight = 0;
        PrimaryQuickBar.Width = SecondaryQuickBar.Width = double.NaN;
        PrimaryCommanderButtons.Width = SecondaryCommanderButtons.Width = double.NaN;
    }

    /// <summary>
    /// The order matters. It resets the forced sizes, lays out, refits the buttons to the new bar
    /// widths, and lays out again so their heights are final. Only then does it equalize each of
    /// the four section pairs. The flag is set inside try/finally, so nested SizeChanged handling
    /// skips queuing and the flag is cleared even if layout throws.
    /// </summary>
    private void SynchronizePaneChrome()
    {
        if (_synchronizingPaneChrome) return;
        if (!_settings.Layout.ShowSecondaryPane || SecondaryPane.Visibility != Visibility.Visible)
        {
            ResetPaneChromeSynchronization();
            return;
        }

        _synchronizingPaneChrome = true;
        try
        {
            ResetPaneChromeSynchronization();
            FileManagerGrid.UpdateLayout();
            ApplyResponsiveCommanderLayout();
            FileManagerGrid.UpdateLayout();
            SynchronizeSectionHeight(PrimaryHeaderRow, SecondaryHeaderRow);
            SynchronizeSectionHeight(PrimaryNavigationBlock, SecondaryNavigationBlock);
            SynchronizeSectionHeight(PrimarySearchRow, SecondarySearchRow);
            SynchronizeSectionHeight(PrimaryCommanderBar, SecondaryCommanderBar);
        }
        finally
        {
            _synchronizingPaneChrome = false;
        }
    }

    /// <summary>
    /// Pairs where either side is collapsed are left alone. Otherwise both get the taller height
    /// rounded up, for example 31.2 and 28 both become MinHeight 32. Zero heights change nothing.
    /// </summary>
    private static void SynchronizeSectionHeight(FrameworkElement primary, FrameworkElement secondary)
    {
        if (primary.Visibility != Visibility.Visible || secondary.Visibility != Visibility.Visible) return;
        var height = Math.Ceiling(Math.Max(primary.ActualHeight, secondary.ActualHeight));
        if (height <= 0) return;
        primary.MinHeight = height;
        secondary.MinHeight = height;
    }

    /// <summary>
    /// Rebuilds the grid rows, columns and splitter for the current arrangement setting. When the
    /// secondary pane is off, the primary pane takes the whole grid, the splitter and secondary
    /// tracks are sized to zero, and the primary pane becomes the active one.
    /// </summary>
    private void ApplyDualPaneArrangement()
    {
        var secondaryVisible = _settings.Layout.ShowSecondaryPane;
        SecondaryPane.Visibility = secondaryVisible ? Visibility.Visible : Visibility.Collapsed;
        DualPaneSplitter.Visibility = secondaryVisible ? Visibility.Visible : Visibility.Collapsed;
        if (!secondaryVisible)
        {
            _secondaryPaneActive = false;
            _viewModel.SetActiveFilePane(false);
            Grid.SetRow(PrimaryFilePane, 0);
            Grid.SetColumn(PrimaryFilePane, 0);
            PrimaryPaneColumn.MinWidth = 0;
            PrimaryPaneColumn.Width = new GridLength(1, GridUnitType.Star);
            DualPaneSplitterColumn.Width = new GridLength(0);
            SecondaryPaneColumn.MinWidth = 0;
            SecondaryPaneColumn.Width = new GridLength(0);
            PrimaryPaneRow.MinHeight = 0;
            SecondaryPaneRow.MinHeight = 0;
            PrimaryPaneRow.Height = new GridLength(1, GridUnitType.Star);
            DualPaneSplitterRow.Height = new GridLength(0);
            SecondaryPaneRow.Height = new GridLength(0);
            return;
        }

        // The stored ratio is kept within 0.15..0.85. A saved 0.9 becomes 0.85, giving the primary
        // pane 0.85* and the secondary pane 0.15*.
        var ratio = Math.Clamp(_settings.Layout.DualPaneRatio, 0.15, 0.85);
        // In the stacked layout, the panes sit in rows 0 and 2 with a 5 px splitter row between
        // them, each row at least 180 px high. The columns collapse to a single star column.
        if (_settings.Layout.DualPaneArrangement == DualPaneArrangement.Stacked)
        {
            Grid.SetRow(PrimaryFilePane, 0); Grid.SetColumn(PrimaryFilePane, 0);
            Grid.SetRow(DualPaneSplitter, 1); Grid.SetColumn(DualPaneSplitter, 0);
            Grid.SetRow(SecondaryPane, 2); Grid.SetColumn(SecondaryPane, 0);
            PrimaryPaneColumn.MinWidth = 0;
            PrimaryPaneColumn.Width = new GridLength(1, GridUnitType.Star);
            DualPaneSplitterColumn.Width = new GridLength(0);
            SecondaryPaneColumn.MinWidth = 0;
            SecondaryPaneColumn.Width = new GridLength(0);
            PrimaryPaneRow.MinHeight = 180;
            SecondaryPaneRow.MinHeight = 180;
            PrimaryPaneRow.Height = new GridLength(ratio, GridUnitType.Star);
            DualPaneSplitterRow.Height = new GridLength(5);
            SecondaryPaneRow.Height = new GridLength(1 - ratio, GridUnitType.Star);
            // PreviousAndNext makes the splitter resize the tracks directly before and after its
            // own row, which are the two pane rows.
            DualPaneSplitter.ResizeDirection = GridResizeDirection.Rows;
            DualPaneSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            DualPaneSplitter.Cursor = Cursors.SizeNS;
            DualPaneSplitter.Width = double.NaN;
            DualPaneSplitter.Height = 5;
            DualPaneSplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            DualPaneSplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
        else
        {
            // In the side-by-side layout, the panes sit in columns 0 and 2 with a 5 px splitter
            // column between them, each at least 220 px wide. The rows collapse to a single star
            // row.
            Grid.SetRow(PrimaryFilePane, 0); Grid.SetColumn(PrimaryFilePane, 0);
            Grid.SetRow(DualPaneSplitter, 0); Grid.SetColumn(DualPaneSplitter, 1);
            Grid.SetRow(SecondaryPane, 0); Grid.SetColumn(SecondaryPane, 2);
            PrimaryPaneRow.MinHeight = 0;
            SecondaryPaneRow.MinHeight = 0;
            PrimaryPaneRow.Height = new GridLength(1, GridUnitType.Star);
            DualPaneSplitterRow.Height = new GridLength(0);
            SecondaryPaneRow.Height = new GridLength(0);
            PrimaryPaneColumn.MinWidth = 220;
            SecondaryPaneColumn.MinWidth = 220;
            PrimaryPaneColumn.Width = new GridLength(ratio, GridUnitType.Star);
            DualPaneSplitterColumn.Width = new GridLength(5);
            SecondaryPaneColumn.Width = new GridLength(1 - ratio, GridUnitType.Star);
            DualPaneSplitter.ResizeDirection = GridResizeDirection.Columns;
            DualPaneSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            DualPaneSplitter.Cursor = Cursors.SizeWE;
            DualPaneSplitter.Width = 5;
            DualPaneSplitter.Height = double.NaN;
            DualPaneSplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            DualPaneSplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
        // Header section heights can differ after rearranging, so pane chrome is synchronized
        // again.
        QueuePaneChromeSynchronization();
    }

    /// <summary>
    /// A double click resets the split to an even 0.5, reapplies the grid and saves. It is marked
    /// handled so the event goes no further.
    /// </summary>
    private void DualPaneSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!_settings.Layout.ShowSecondaryPane) return;
        _settings.Layout.DualPaneRatio = 0.5;
        ApplyDualPaneArrangement();
        _settingsService.Save(_settings);
        e.Handled = true;
    }

    /// <summary>
    /// The splitter has already changed the track sizes itself, so the ratio is read back from the
    /// rendered pane sizes before saving.
    /// </summary>
    private void DualPaneSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (!_settings.Layout.ShowSecondaryPane) return;
        UpdateDualPaneRatioFromActualSize();
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Measures heights when stacked and widths otherwise; the splitter's 5 px is not counted.
    /// Panes 600 and 400 wide give 0.6. A total of 1 or less, as before layout, leaves the stored
    /// ratio unchanged.
    /// </summary>
    private void UpdateDualPaneRatioFromActualSize()
    {
        double primary;
        double secondary;
        if (_settings.Layout.DualPaneArrangement == DualPaneArrangement.Stacked)
        {
            primary = PrimaryFilePane.ActualHeight;
            secondary = SecondaryPane.ActualHeight;
        }
        else
        {
            primary = PrimaryFilePane.ActualWidth;
            secondary = SecondaryPane.ActualWidth;
        }
        var total = primary + secondary;
        if (total > 1) _settings.Layout.DualPaneRatio = Math.Clamp(primary / total, 0.15, 0.85);
    }

    private void SaveLayoutSettings()
    {
        // Collapsed regions intentionally preserve their previous widths; only visible regions
        // may update those widths. The independent splitter has its own persisted ratio.
        if (_settings.Layout.ShowSidebar && SidebarColumn.ActualWidth >= 165) _settings.Layout.SidebarWidth = SidebarColumn.ActualWidth;
        // Widths under 165 px for the sidebar and 220 px for the preview are not stored, so a
        // squeezed column does not become the saved width. The pane ratio is refreshed only while
        // the secondary pane is shown.
        if (_settings.Layout.ShowPreviewPane && PreviewColumn.ActualWidth >= 220) _settings.Layout.PreviewWidth = PreviewColumn.ActualWidth;
        if (_settings.Layout.ShowSecondaryPane) UpdateDualPaneRatioFromActualSize();
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Ignored until _initialized is set, so expander changes before then are not saved. The menu
    /// item's check mark is kept in step with the expander.
    /// </summary>
    private void FileInfoExpander_ExpandedChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        _settings.Layout.ShowFileInformation = FileInfoExpander.IsExpanded;
        FileInfoMenuItem.IsChecked = FileInfoExpander.IsExpanded;
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Both sidebar expander states are saved together, whichever one fired.
    /// </summary>
    private void SidebarSection_ExpandedChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        _settings.Layout.FolderTreeExpanded = ExplorerExpander.IsExpanded;
        _settings.Layout.QuickAccessExpanded = QuickAccessExpander.IsExpanded;
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Returns true only for a left double click on a ListBoxItem whose DataContext is a
    /// DocumentItem. Otherwise it returns false and leaves the event for the caller. On success it
    /// opens that single document through the owning pane's open command, if the command can
    /// execute, and marks the event handled.
    /// </summary>
    private bool TryHandleFileListDoubleClick(ListBox list, MouseButtonEventArgs e, bool secondary)
    {
        if (e.ChangedButton != MouseButton.Left || e.ClickCount < 2)
            return false;
        if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem item
            || item.DataContext is not DocumentItem document)
        {
            return false;
        }

        // Clears any pending drag and ends a marquee selection before the selection is replaced.
        // The same cleanup is done by CancelPendingFileDrag.
        _pendingDragList = null;
        _pendingDragItem = null;
        if (_isMarqueeSelecting) FinishMarqueeSelection();
        CloseHoverPreview();
        list.UnselectAll();
        item.IsSelected = true;
        item.Focus();
        // The clicked pane is made active first, and the selection is passed to its view model
        // before opening, so the open command acts on exactly the clicked document.
        if (secondary)
        {
            _viewModel.SetActiveFilePane(true);
            _viewModel.SecondaryPane.SetSelectedDocuments(new[] { document });
            if (_viewModel.SecondaryPane.OpenCommand.CanExecute(null))
                _viewModel.SecondaryPane.OpenCommand.Execute(null);
        }
        else
        {
            _viewModel.SetActiveFilePane(false);
            _viewModel.SetSelectedDocuments(new[] { document });
            if (_viewModel.OpenSelectedCommand.CanExecute(null))
                _viewModel.OpenSelectedCommand.Execute(null);
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Mouse events promoted from touch or pen input carry a StylusDevice; events from a real mouse
    /// have none.
    /// </summary>
    private static bool IsTouchOrPenPromotedMouse(MouseEventArgs e)
        => e.StylusDevice is not null;

    /// <summary>
    /// Drops the pending drag source and ends any marquee selection in progress, without changing
    /// the current selection.
    /// </summary>
    private void CancelPendingFileDrag()
    {
        _pendingDragList = null;
        _pendingDragItem = null;
        if (_isMarqueeSelecting) FinishMarqueeSelection();
    }
}
