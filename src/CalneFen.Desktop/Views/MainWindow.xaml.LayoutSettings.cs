/*
 * Applies the saved layout settings to the main window. ApplyLayoutSettings is the entry point: it
 * sets menu checks, expanders and the sidebar and preview columns itself, then calls the other
 * Apply methods in turn. Those methods rebuild the quick-folder scan buttons, write density, font
 * and column values into application-wide resources, and reorder the commander buttons and details
 * headers in both panes. They all read _settings.Layout. ApplyDetailsColumnLayout also writes a
 * normalized column order back into it, and ApplyDetailsColumnLayoutToGrid depends on that order.
 * A separate async helper loads row thumbnails for the secondary pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Forms = System.Windows.Forms;

namespace CalneFen.Desktop.Views;

public partial class MainWindow : Window
{
    private async Task LoadSecondaryRowThumbnailAsync(object sender)
    {
        // Returns early when the secondary pane shows no thumbnails, when the sender is not a
        // visible FrameworkElement, or when its DataContext is not a DocumentItem.
        if (!_viewModel.SecondaryPane.UsesThumbnails ||
            sender is not FrameworkElement element ||
            !element.IsVisible ||
            element.DataContext is not DocumentItem item)
            return;

        // IO, access and not-supported failures are swallowed, so an unreadable file leaves its
        // row without a thumbnail. Any other exception type propagates to the awaiting caller.
        try
        {
            await _viewModel.EnsureSecondaryThumbnailAsync(item);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    private void ApplyLayoutSettings()
    {
        SidebarPaneMenuItem.IsChecked = _settings.Layout.ShowSidebar;
        PreviewPaneMenuItem.IsChecked = _settings.Layout.ShowPreviewPane;
        DualPaneMenuItem.IsChecked = _settings.Layout.ShowSecondaryPane;
        FileInfoMenuItem.IsChecked = _settings.Layout.ShowFileInformation;
        WindowsCompactDensityMenuItem.IsChecked = _settings.Layout.UiDensity == UiDensityMode.WindowsCompact;
        ComfortableDensityMenuItem.IsChecked = _settings.Layout.UiDensity == UiDensityMode.Comfortable;
        ExplorerExpander.IsExpanded = _settings.Layout.FolderTreeExpanded;
        QuickAccessExpander.IsExpanded = _settings.Layout.QuickAccessExpanded;
        // The file-information expander follows ShowFileInformation, the same flag as its menu
        // check, not a separate expanded setting.
        FileInfoExpander.IsExpanded = _settings.Layout.ShowFileInformation;
        if (_settings.Layout.ShowSidebar)
        {
            SidebarPane.Visibility = Visibility.Visible;
            SidebarSplitter.Visibility = Visibility.Visible;
            // The stored width is clamped to 165–430 to match this MinWidth. For example, 100
            // becomes 165 and 500 becomes 430.
            SidebarColumn.MinWidth = 165;
            SidebarColumn.Width = new GridLength(Math.Clamp(_settings.Layout.SidebarWidth, 165, 430));
            SidebarSplitterColumn.Width = new GridLength(5);
        }
        else
        {
            SidebarPane.Visibility = Visibility.Collapsed;
            SidebarSplitter.Visibility = Visibility.Collapsed;
            // MinWidth must drop to 0 as well. Otherwise the 165 minimum would override the zero
            // width and leave an empty column visible.
            SidebarColumn.MinWidth = 0;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitterColumn.Width = new GridLength(0);
        }
        if (_settings.Layout.ShowPreviewPane)
        {
            PreviewPane.Visibility = Visibility.Visible;
            PreviewSplitter.Visibility = Visibility.Visible;
            // Same scheme as the sidebar: the width is clamped to 220–700, and the splitter column
            // is 5 wide when shown and 0 when hidden.
            PreviewColumn.MinWidth = 220;
            PreviewColumn.Width = new GridLength(Math.Clamp(_settings.Layout.PreviewWidth, 220, 700));
            PreviewSplitterColumn.Width = new GridLength(5);
        }
        else
        {
            PreviewPane.Visibility = Visibility.Collapsed;
            PreviewSplitter.Visibility = Visibility.Collapsed;
            // MinWidth is cleared for the same reason as in the sidebar branch, so the zero width
            // can take effect.
            PreviewColumn.MinWidth = 0;
            PreviewColumn.Width = new GridLength(0);
            PreviewSplitterColumn.Width = new GridLength(0);
        }
        // The sub-steps follow the column setup. Density resources are written before the
        // commander buttons get their local font size, and the pane visual and chrome sync come
        // last.
        ApplyScanQuickFolderButtons();
        ApplyCommanderVisibility();
        ApplyDualPaneArrangement();
        ApplyUiDensity();
        ApplyCommanderCustomization();
        ApplyDetailsColumnLayout();
        _viewModel.ApplyPaneSynchronizationPreference();
        UpdateActivePaneVisual();
        QueuePaneChromeSynchronization();
    }

    private void ApplyScanQuickFolderButtons()
    {
        // Only the buttons this method added earlier are removed, and any other quick-bar children
        // stay. This lets repeated calls rebuild the bars without duplicating buttons.
        foreach (var button in _primaryScanQuickButtons)
            PrimaryQuickBar.Children.Remove(button);
        foreach (var button in _secondaryScanQuickButtons)
            SecondaryQuickBar.Children.Remove(button);

        _primaryScanQuickButtons.Clear();
        _secondaryScanQuickButtons.Clear();

        // A null list counts as empty. Disabled entries and entries with a blank path are skipped,
        // and at most 12 folders are used.
        var quickFolders = (_settings.Scanner.QuickScanFolders ?? new List<ScanQuickFolderSettings>())
            .Where(item => item.IsEnabled && !string.IsNullOrWhiteSpace(item.FolderPath))
            .Take(12)
            .ToArray();

        foreach (var quickFolder in quickFolders)
        {
            // Each folder gets two separate buttons, one per pane, because an element can only
            // have one parent and each pane uses its own click handler.
            var primaryButton = CreateScanQuickFolderButton(quickFolder, true);
            PrimaryQuickBar.Children.Add(primaryButton);
            _primaryScanQuickButtons.Add(primaryButton);

            var secondaryButton = CreateScanQuickFolderButton(quickFolder, false);
            SecondaryQuickBar.Children.Add(secondaryButton);
            _secondaryScanQuickButtons.Add(secondaryButton);
        }

        // Both bars collapse when the quick bar is switched off or when no usable folder remains.
        var visible = _settings.Layout.ShowPaneQuickBar && quickFolders.Length > 0;
        PrimaryQuickBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SecondaryQuickBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private Button CreateScanQuickFolderButton(ScanQuickFolderSettings quickFolder, bool primary)
    {
        // The trimmed path is stored in Tag for the click handlers. The title is the trimmed
        // custom name, or the folder name taken from the path when no name is set.
        var path = quickFolder.FolderPath.Trim();
        var title = string.IsNullOrWhiteSpace(quickFolder.Name)
            ? GetFolderButtonTitle(path)
            : quickFolder.Name.Trim();

        var button = new Button
        {
            Content = title,
            Tag = path,
            ToolTip = $"Scan-Direktordner: {path}",
            Margin = new Thickness(0, 0, 4, 0),
            MaxWidth = 180
        };

        // Resource references, unlike one-time value lookups, let these buttons follow later
        // density changes that ApplyUiDensity writes into the resources.
        button.SetResourceReference(FrameworkElement.StyleProperty, "CommanderButton");
        button.SetResourceReference(FrameworkElement.MinHeightProperty, "UiInputMinHeight");
        button.SetResourceReference(Control.PaddingProperty, "UiCommanderButtonPadding");
        button.Click += primary ? PrimaryScanQuickFolder_Click : SecondaryScanQuickFolder_Click;
        return button;
    }

    private static string GetFolderButtonTitle(string path)
    {
        try
        {
            // Trailing separators are trimmed first, so that D:\Scans\Inbox\ yields Inbox rather
            // than an empty name. If no name part remains, the path itself becomes the title.
            var fileName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(fileName) ? path : fileName;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths fall back to a fixed label instead of failing the button creation.
            return "Scan-Ziel";
        }
    }

    private void ApplyUiDensity()
    {
        // Chrome synchronization is reset before the resources change and queued again at the end,
        // which brackets all size changes in one pass.
        ResetPaneChromeSynchronization();

        var windowsCompact = _settings.Layout.UiDensity == UiDensityMode.WindowsCompact;
        // These are application-level resources, so every element that references them dynamically
        // picks up the new sizes.
        var resources = Application.Current.Resources;
        resources["UiCommanderButtonMinHeight"] = windowsCompact ? 24.0 : 29.0;
        resources["UiCommanderButtonFontSize"] = windowsCompact ? 10.5 : 11.5;
        resources["UiCommanderButtonPadding"] = windowsCompact ? new Thickness(6, 2, 6, 2) : new Thickness(8, 4, 8, 4);
        resources["UiCompactIconMinSize"] = windowsCompact ? 25.0 : 31.0;
        resources["UiFunctionButtonMinHeight"] = windowsCompact ? 23.0 : 27.0;
        resources["UiFunctionButtonFontSize"] = windowsCompact ? 10.0 : 10.8;
        resources["UiFunctionButtonPadding"] = windowsCompact ? new Thickness(6, 2, 6, 2) : new Thickness(8, 3, 8, 3);
        resources["UiPaneInnerMargin"] = windowsCompact ? new Thickness(6) : new Thickness(10);
        resources["UiPaneOuterMargin"] = windowsCompact ? new Thickness(6, 5, 6, 5) : new Thickness(9, 8, 9, 8);
        resources["UiInputPadding"] = windowsCompact ? new Thickness(6, 3, 6, 3) : new Thickness(7, 5, 7, 5);
        resources["UiInputMinHeight"] = windowsCompact ? 25.0 : 29.0;
        resources["UiToolbarPadding"] = windowsCompact ? new Thickness(0, 3, 0, 3) : new Thickness(0, 5, 0, 5);
        resources["UiToolbarMargin"] = windowsCompact ? new Thickness(0, 3, 0, 3) : new Thickness(0, 5, 0, 5);
        resources["UiDetailsHeaderHeight"] = windowsCompact ? 26.0 : 32.0;
        resources["UiPaneHeadingFontSize"] = windowsCompact ? 13.0 : 15.0;
        resources["UiPaneMetaFontSize"] = windowsCompact ? 10.0 : 11.0;
        resources["UiStatusFontSize"] = windowsCompact ? 10.0 : 11.0;
        resources["UiDetailsRowHeight"] = windowsCompact ? 28.0 : 42.0;
        resources["UiContentRowHeight"] = windowsCompact ? 64.0 : 84.0;
        resources["UiSmallIconRowHeight"] = windowsCompact ? 34.0 : 44.0;
        resources["UiListRowHeight"] = windowsCompact ? 36.0 : 54.0;
        // An empty or whitespace font name falls back to Segoe UI Variable Text.
        resources["DpPaneFontFamily"] = new FontFamily(string.IsNullOrWhiteSpace(_settings.Layout.PaneFontFamily) ? "Segoe UI Variable Text" : _settings.Layout.PaneFontFamily);
        resources["DpPaneFontSize"] = Math.Clamp(_settings.Layout.PaneFontSize, 8, 20);
        resources["DpDetailsHeaderFontSize"] = Math.Clamp(_settings.Layout.DetailsHeaderFontSize, 8, 18);
        resources["DpUseWindowsShellIcons"] = _settings.Layout.UseWindowsShellIcons;
        // This replaces the density-based commander font size set above with the user's
        // CommanderFontSize, clamped to 8–18.
        resources["UiCommanderButtonFontSize"] = Math.Clamp(_settings.Layout.CommanderFontSize, 8, 18);

        // Reads back the FontFamily instance just stored, so the panes and the resource share the
        // same object.
        var paneFont = (FontFamily)resources["DpPaneFontFamily"];
        var paneFontSize = Math.Clamp(_settings.Layout.PaneFontSize, 8, 20);
        // The font is set locally on the three pane roots, so their child controls inherit it.
        PrimaryFilePane.SetValue(Control.FontFamilyProperty, paneFont);
        SecondaryPane.SetValue(Control.FontFamilyProperty, paneFont);
        SidebarPane.SetValue(Control.FontFamilyProperty, paneFont);
        PrimaryFilePane.SetValue(Control.FontSizeProperty, paneFontSize);
        SecondaryPane.SetValue(Control.FontSizeProperty, paneFontSize);
        SidebarPane.SetValue(Control.FontSizeProperty, paneFontSize);

        // The status bar row is 23 high in compact mode and 30 otherwise.
        StatusBarRow.Height = new GridLength(windowsCompact ? 23 : 30);
        QueuePaneChromeSynchronization();
    }

    private void ApplyCommanderCustomization()
    {
        var defaultOrder = new[]
        {
            "Preview", "Edit", "Copy", "Move", "NewFolder", "Rename", "Delete", "Scan", "Import", "Refresh"
        };
        // Saved keys keep their saved order, and any default key that is missing, compared without
        // case, is appended. For example, Delete, Copy becomes Delete, Copy, Preview, Edit, Move,
        // NewFolder, Rename, Scan, Import, Refresh.
        var order = _settings.Layout.CommanderButtonOrder?.ToList() ?? new List<string>();
        foreach (var key in defaultOrder)
        {
            if (!order.Contains(key, StringComparer.OrdinalIgnoreCase))
                order.Add(key);
        }

        ReorderCommanderPanel(PrimaryCommanderButtons, order, primary: true);
        ReorderCommanderPanel(SecondaryCommanderButtons, order, primary: false);
        // The responsive pass is queued at Loaded priority instead of being called directly. It
        // therefore runs after the dispatcher's higher-priority layout work for the reordered
        // panels.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(ApplyResponsiveCommanderLayout));
    }

    private void ReorderCommanderPanel(WrapPanel panel, IReadOnlyList<string> order, bool primary)
    {
        // All known buttons are detached first and then re-added in order, so they end up behind
        // any other panel children. Keys without a matching button are skipped.
        var lookup = GetCommanderButtons(primary);
        foreach (var button in lookup.Values)
            panel.Children.Remove(button);

        foreach (var key in order)
        {
            if (!lookup.TryGetValue(key, out var button))
                continue;
            ApplyCommanderButtonPresentation(button, key, primary);
            panel.Children.Add(button);
        }
    }

    private Dictionary<string, Button> GetCommanderButtons(bool primary)
    {
        // Both maps compare keys without case, so saved keys match whatever their casing. A new
        // map is built on each call.
        if (!primary)
        {
            return new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase)
            {
                ["Preview"] = SecondaryPreviewButton,
                ["Edit"] = SecondaryEditButton,
                ["Copy"] = SecondaryCopyButton,
                ["Move"] = SecondaryMoveButton,
                ["NewFolder"] = SecondaryNewFolderButton,
                ["Rename"] = SecondaryRenameButton,
                ["Delete"] = SecondaryDeleteButton,
                ["Scan"] = SecondaryScanButton,
                ["Import"] = SecondaryImportButton,
                ["Refresh"] = SecondaryRefreshButton
            };
        }

        return new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase)
        {
            ["Preview"] = PrimaryPreviewButton,
            ["Edit"] = PrimaryEditButton,
            ["Copy"] = PrimaryCopyButton,
            ["Move"] = PrimaryMoveButton,
            ["NewFolder"] = PrimaryNewFolderButton,
            ["Rename"] = PrimaryRenameButton,
            ["Delete"] = PrimaryDeleteButton,
            ["Scan"] = PrimaryScanButton,
            ["Import"] = PrimaryImportButton,
            ["Refresh"] = PrimaryRefreshButton
        };
    }

    private void ApplyCommanderButtonPresentation(Button button, string key, bool primary, CommanderButtonDisplayMode? overrideMode = null)
    {
        // The Copy and Move labels carry an arrow pointing toward the other pane. The default arm
        // covers Refresh and any key not listed.
        var fullText = key switch
        {
            "Preview" => "Vorschau",
            "Edit" => "Bearbeiten",
            "Copy" => primary ? "Kopieren →" : "← Kopieren",
            "Move" => primary ? "Verschieben →" : "← Verschieben",
            "NewFolder" => "Neuer Ordner",
            "Rename" => "Umbenennen",
            "Delete" => "Löschen",
            "Scan" => "Scannen",
            "Import" => "Importieren",
            _ => "Aktualisieren"
        };
        var shortText = key switch
        {
            "Preview" => "Vorsch.",
            "Edit" => "Bearb.",
            "Copy" => primary ? "Kop. →" : "← Kop.",
            "Move" => primary ? "Versch. →" : "← Versch.",
            "NewFolder" => "Neu",
            "Rename" => "Umben.",
            "Delete" => "Löschen",
            "Scan" => "Scan",
            "Import" => "Import",
            _ => "Neu laden"
        };
        var icon = key switch
        {
            "Preview" => "\uE890",
            "Edit" => "\uE70F",
            "Copy" => "\uE8C8",
            "Move" => "\uE7C2",
            "NewFolder" => "\uE8F4",
            "Rename" => "\uE8AC",
            "Delete" => "\uE74D",
            "Scan" => "\uE8FE",
            "Import" => "\uE8E5",
            _ => "\uE72C"
        };

        button.ToolTip = fullText;
        // The font size is set locally and clamped to 8–18, the same range used for the shared
        // commander font resource.
        button.FontSize = Math.Clamp(_settings.Layout.CommanderFontSize, 8, 18);
        // A non-null overrideMode takes precedence over the saved display mode and does not change
        // the setting.
        switch (overrideMode ?? _settings.Layout.CommanderButtonDisplayMode)
        {
            // In icon-only mode the glyph is drawn two points larger than the button font.
            case CommanderButtonDisplayMode.IconOnly:
                button.Content = new TextBlock
                {
                    Text = icon,
                    FontFamily = (FontFamily)FindResource("IconFont"),
                    FontSize = button.FontSize + 2
                };
                break;
            case CommanderButtonDisplayMode.ShortText:
                button.Content = shortText;
                break;
            case CommanderButtonDisplayMode.TextOnly:
                button.Content = fullText;
                break;
            // The default branch shows the icon followed by the full text. It also handles any
            // display mode not matched above.
            default:
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(new TextBlock
                {
                    Text = icon,
                    FontFamily = (FontFamily)FindResource("IconFont"),
                    Margin = new Thickness(0, 0, 5, 0)
                });
                panel.Children.Add(new TextBlock { Text = fullText });
                button.Content = panel;
                break;
        }
    }

    private void ApplyDetailsColumnLayout()
    {
        var defaultOrder = new[] { "Name", "Modified", "Kind", "Size" };
        // Merges the saved order with the defaults, as for the commander buttons, then keeps only
        // the first four keys. For example, Size, Name becomes Size, Name, Modified, Kind.
        var order = _settings.Layout.DetailsColumnOrder?.ToList() ?? new List<string>();
        foreach (var key in defaultOrder)
        {
            if (!order.Contains(key, StringComparer.OrdinalIgnoreCase))
                order.Add(key);
        }

        // The normalized order is written back into the settings. ApplyDetailsColumnLayoutToGrid
        // relies on it having exactly four entries.
        _settings.Layout.DetailsColumnOrder = order.Take(4).ToList();
        var resources = Application.Current.Resources;
        // The order is published as a pipe-joined string, for example Size|Name|Modified|Kind.
        resources["DpDetailsColumnOrder"] = string.Join('|', _settings.Layout.DetailsColumnOrder);
        // A Name width of zero or less is stored as 0.0, which the header grid treats as star
        // sizing. Other Name widths are clamped to 120–900.
        resources["DpDetailsNameWidth"] = _settings.Layout.DetailsNameWidth <= 0 ? 0.0 : Math.Clamp(_settings.Layout.DetailsNameWidth, 120, 900);
        resources["DpDetailsModifiedWidth"] = Math.Clamp(_settings.Layout.DetailsModifiedWidth, 70, 420);
        resources["DpDetailsKindWidth"] = Math.Clamp(_settings.Layout.DetailsKindWidth, 60, 320);
        resources["DpDetailsSizeWidth"] = Math.Clamp(_settings.Layout.DetailsSizeWidth, 56, 220);
        resources["DpDetailsHeaderFontSize"] = Math.Clamp(_settings.Layout.DetailsHeaderFontSize, 8, 18);

        ApplyDetailsColumnLayoutToGrid(PrimaryDetailsHeaderGrid, primary: true);
        ApplyDetailsColumnLayoutToGrid(SecondaryDetailsHeaderGrid, primary: false);
        // Both lists are refreshed so that the existing rows are regenerated with the new column
        // resources.
        DocumentList.Items.Refresh();
        SecondaryDocumentList.Items.Refresh();
    }

    private void ApplyDetailsColumnLayoutToGrid(Grid grid, bool primary)
    {
        // Ensures five columns: column 0 is a fixed 29-wide leading column, and columns 1–4 follow
        // the column order.
        while (grid.ColumnDefinitions.Count < 5)
            grid.ColumnDefinitions.Add(new ColumnDefinition());

        grid.ColumnDefinitions[0].Width = new GridLength(29);
        var buttons = primary
            ? new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = PrimaryNameHeader,
                ["Modified"] = PrimaryModifiedHeader,
                ["Kind"] = PrimaryKindHeader,
                ["Size"] = PrimarySizeHeader
            }
            : new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = SecondaryNameHeader,
                ["Modified"] = SecondaryModifiedHeader,
                ["Kind"] = SecondaryKindHeader,
                ["Size"] = SecondarySizeHeader
            };

        for (var index = 0; index < 4; index++)
        {
            // The null-forgiving access relies on ApplyDetailsColumnLayout having stored four keys
            // before this runs.
            var key = _settings.Layout.DetailsColumnOrder![index];
            var column = grid.ColumnDefinitions[index + 1];
            // Each column takes the clamped width of its key. Name uses star sizing when its width
            // is zero or less, and the default arm applies the Size width.
            column.Width = key switch
            {
                "Name" => _settings.Layout.DetailsNameWidth <= 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(Math.Clamp(_settings.Layout.DetailsNameWidth, 120, 900)),
                "Modified" => new GridLength(Math.Clamp(_settings.Layout.DetailsModifiedWidth, 70, 420)),
                "Kind" => new GridLength(Math.Clamp(_settings.Layout.DetailsKindWidth, 60, 320)),
                _ => new GridLength(Math.Clamp(_settings.Layout.DetailsSizeWidth, 56, 220))
            };

            // The header button matching each key is moved into that key's column, so the headers
            // line up with the reordered column widths.
            if (buttons.TryGetValue(key, out var button))
            {
                Grid.SetColumn(button, index + 1);
                button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                button.VerticalContentAlignment = VerticalAlignment.Center;
                button.Padding = new Thickness(2, 0, 2, 0);
            }
        }
    }
}
