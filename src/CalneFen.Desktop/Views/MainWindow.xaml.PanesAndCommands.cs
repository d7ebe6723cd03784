/*
 * Handles keyboard, mouse and command input for the main window's two file panes, and opens the
 * editor, viewer and share windows. Type-ahead search picks a document by the start of its name,
 * Space toggles the focused row, and mouse events go to the pan, marquee and drag helpers unless
 * they come from touch or pen. The search panels slide open and shut with width animations.
 * Commander function keys map to view model commands for whichever pane `_secondaryPaneActive`
 * marks as active. Child windows that save a file trigger a reload, and thumbnails are requested
 * as list rows appear.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DragDropEffects = System.Windows.DragDropEffects;
using FlowDocument = System.Windows.Documents.FlowDocument;
using FontFamily = System.Windows.Media.FontFamily;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Matrix = System.Windows.Media.Matrix;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Thickness = System.Windows.Thickness;
using ToolTip = System.Windows.Controls.ToolTip;
using TextBox = System.Windows.Controls.TextBox;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using WpfApplication = System.Windows.Application;

namespace CalneFen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the row container holding keyboard focus, or else the container of the selected item,
    /// and flips its selection. It then moves focus one row down so repeated Space presses mark
    /// consecutive rows. On the last row `index + 1` equals the item count, so `nextIndex` stays on
    /// the same row. With 5 items and focus on index 4, focus stays on 4.
    /// </summary>
    private static void ToggleFocusedSelection(ListBox list)
    {
        var container = FindVisualAncestor<ListBoxItem>(Keyboard.FocusedElement as DependencyObject)
            ?? (list.SelectedItem is null ? null : list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem);
        if (container is null)
        {
            return;
        }

        // Returns -1 for a container the generator does not own; `nextIndex` is then -1 and focus
        // simply returns to the toggled container.
        var index = list.ItemContainerGenerator.IndexFromContainer(container);
        container.IsSelected = !container.IsSelected;
        var nextIndex = index >= 0 && index + 1 < list.Items.Count ? index + 1 : index;
        if (nextIndex >= 0)
        {
            var nextItem = list.Items[nextIndex];
            list.ScrollIntoView(nextItem);
            // Forces layout so that a container exists for the row just scrolled into view. If
            // `ContainerFromIndex` still yields nothing, focus falls back to the toggled row.
            list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromIndex(nextIndex) is ListBoxItem nextContainer)
            {
                Keyboard.Focus(nextContainer);
            }
            else
            {
                container.Focus();
            }
        }
        else
        {
            container.Focus();
        }
    }

    /// <summary>
    /// Searches `DocumentList` for the first `DocumentItem` whose name starts with the prefix,
    /// ignoring case under the current culture, and wraps around the end. A single character starts
    /// just after the current selection so repeated presses cycle through matches. A longer prefix
    /// starts at 0. With 10 items and index 9 selected, "a" starts at (9+1) % 10 = 0.
    /// </summary>
    private bool SelectDocumentByTypedPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix) || DocumentList.Items.Count == 0)
        {
            return false;
        }

        var searchStart = prefix.Length == 1 && DocumentList.SelectedItem is not null
            ? (DocumentList.Items.IndexOf(DocumentList.SelectedItem) + 1) % DocumentList.Items.Count
            : 0;

        // Each index is visited exactly once, and items that are not `DocumentItem` are skipped.
        for (var attempt = 0; attempt < DocumentList.Items.Count; attempt++)
        {
            var index = (searchStart + attempt) % DocumentList.Items.Count;
            if (DocumentList.Items[index] is not DocumentItem document ||
                !document.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            DocumentList.SelectedItem = document;
            DocumentList.ScrollIntoView(document);
            // Focusing is deferred to Input priority so the container generated by
            // `ScrollIntoView` exists when `Focus` runs.
            Dispatcher.BeginInvoke(() => (DocumentList.ItemContainerGenerator.ContainerFromItem(document) as ListBoxItem)?.Focus(), DispatcherPriority.Input);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Stopping before starting resets the interval, so the timeout counts from the latest
    /// keystroke rather than the first.
    /// </summary>
    private void RestartTypeSearchTimer()
    {
        _typeSearchTimer.Stop();
        _typeSearchTimer.Start();
    }

    /// <summary>
    /// Clears the primary pane's typed prefix and reports an empty string to the view model so it
    /// can drop any displayed search text.
    /// </summary>
    private void ClearTypeSearch()
    {
        _typeSearchTimer.Stop();
        _typeSearchText = string.Empty;
        _viewModel.ReportTypeSelection(string.Empty);
    }

    /// <summary>
    /// Any selection change makes the secondary pane the active one, then passes its current
    /// selection on to the pane's view model.
    /// </summary>
    private void SecondaryDocumentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.SetActiveFilePane(true);
        _viewModel.SecondaryPane.SetSelectedDocuments(SecondaryDocumentList.SelectedItems
            .Cast<DocumentItem>());
    }

    /// <summary>
    /// The pane is marked active before anything else. Mouse events promoted from touch or pen only
    /// cancel a pending file drag. A handled double click stops here; otherwise panning starts and
    /// the marquee and drag logic sees the press.
    /// </summary>
    private void SecondaryDocumentList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.SetActiveFilePane(true);
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        if (TryHandleFileListDoubleClick(SecondaryDocumentList, e, true))
        {
            return;
        }

        TryBeginMousePan(SecondaryDocumentList, e);
        HandleFileListMouseDown(SecondaryDocumentList, SecondarySelectionMarquee, e);
    }

    /// <summary>
    /// Moves follow the same touch and pen guard, then feed both the pan and the marquee or drag
    /// tracking.
    /// </summary>
    private void SecondaryDocumentList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        ContinueMousePan(e);
        HandleFileListMouseMove(SecondaryDocumentList, e);
    }

    /// <summary>
    /// Release ends panning before the list's own mouse-up handling runs.
    /// </summary>
    private void SecondaryDocumentList_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (IsTouchOrPenPromotedMouse(e))
        {
            CancelPendingFileDrag();
            return;
        }
        EndMousePan(e);
        HandleFileListMouseUp(SecondaryDocumentList, e);
    }

    /// <summary>
    /// Runs the secondary pane's open command only when it is currently allowed.
    /// </summary>
    private void SecondaryDocumentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.SecondaryPane.OpenCommand.CanExecute(null))
        {
            _viewModel.SecondaryPane.OpenCommand.Execute(null);
        }
    }

    /// <summary>
    /// Selects the row under the pointer before a context menu shows. A row that is already part of
    /// a multi-selection keeps the whole selection; any other row replaces it. A click on empty
    /// space leaves the selection as it is.
    /// </summary>
    private void SecondaryDocumentList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseHoverPreview();
        _viewModel.SetActiveFilePane(true);
        var container = ItemsControl.ContainerFromElement(SecondaryDocumentList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (container is null)
        {
            return;
        }

        if (!container.IsSelected)
        {
            SecondaryDocumentList.UnselectAll();
        }
        container.IsSelected = true;
        container.Focus();
    }

    /// <summary>
    /// Type-ahead for the secondary list ignores chords with Ctrl, Alt or Windows and input made
    /// only of control characters. Typed text is appended, and past 64 characters it restarts from
    /// the latest input. If the longer prefix finds nothing, the search retries with only the
    /// latest input, so "ab" with no match becomes a fresh search for "b".
    /// </summary>
    private void SecondaryDocumentList_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0 ||
            string.IsNullOrEmpty(e.Text) ||
            e.Text.All(char.IsControl))
        {
            return;
        }

        _secondaryTypeSearchText += e.Text;
        if (_secondaryTypeSearchText.Length > 64)
        {
            _secondaryTypeSearchText = e.Text;
        }

        // Restarts the timeout from this keystroke; the timer's own handler is what clears the
        // accumulated text.
        _secondaryTypeSearchTimer.Stop();
        _secondaryTypeSearchTimer.Start();
        e.Handled = SelectByTypedPrefix(SecondaryDocumentList, _secondaryTypeSearchText);

        if (!e.Handled && _secondaryTypeSearchText.Length > 1)
        {
            _secondaryTypeSearchText = e.Text;
            e.Handled = SelectByTypedPrefix(SecondaryDocumentList, _secondaryTypeSearchText);
        }
    }

    /// <summary>
    /// Space toggles the focused row. Escape discards a pending prefix. Backspace drops the last
    /// character and searches again with the shorter prefix. When the prefix becomes empty the
    /// selection is left as it is, but the key is still consumed.
    /// </summary>
    private void SecondaryDocumentList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            ToggleFocusedSelection(SecondaryDocumentList);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _secondaryTypeSearchText.Length > 0)
        {
            ClearSecondaryTypeSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Back && _secondaryTypeSearchText.Length > 0)
        {
            _secondaryTypeSearchText = _secondaryTypeSearchText[..^1];
            _secondaryTypeSearchTimer.Stop();
            _secondaryTypeSearchTimer.Start();

            if (_secondaryTypeSearchText.Length > 0)
            {
                SelectByTypedPrefix(SecondaryDocumentList, _secondaryTypeSearchText);
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Applies the same wrap-around, case-insensitive prefix search as
    /// `SelectDocumentByTypedPrefix`, but to any given list. A one-character prefix starts after
    /// the current selection.
    /// </summary>
    private bool SelectByTypedPrefix(ListBox list, string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix) || list.Items.Count == 0)
        {
            return false;
        }

        var searchStart = prefix.Length == 1 && list.SelectedItem is not null
            ? (list.Items.IndexOf(list.SelectedItem) + 1) % list.Items.Count
            : 0;

        for (var attempt = 0; attempt < list.Items.Count; attempt++)
        {
            var index = (searchStart + attempt) % list.Items.Count;
            if (list.Items[index] is not DocumentItem document ||
                !document.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            list.SelectedItem = document;
            list.ScrollIntoView(document);
            Dispatcher.BeginInvoke(() => (list.ItemContainerGenerator.ContainerFromItem(document) as ListBoxItem)?.Focus(), DispatcherPriority.Input);
            return true;
        }

        return false;
    }

    private void ClearSecondaryTypeSearch()
    {
        _secondaryTypeSearchTimer.Stop();
        _secondaryTypeSearchText = string.Empty;
    }

    /// <summary>
    /// On focus the display text is swapped for the full name stored in `Tag` and selected
    /// entirely, so typing overwrites it. Boxes with no usable `Tag` keep their text.
    /// </summary>
    private void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.Tag is not string foldername || string.IsNullOrWhiteSpace(foldername))
        {
            return;
        }

        box.SetCurrentValue(TextBox.TextProperty, foldername);
        box.SelectAll();
    }

    /// <summary>
    /// On leaving the box the display is recomputed, which may shorten it again.
    /// </summary>
    private void AddressBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        UpdateResponsiveAddressDisplay();
    }

    /// <summary>
    /// A text containing an ellipsis is treated as the shortened display form, so the full name
    /// kept in `Tag` is used instead. Otherwise the typed text is taken as it is.
    /// </summary>
    private static string ResolveAddressText(TextBox box)
    {
        return box.Text.Contains('…') && box.Tag is string registeredName
            ? registeredName
            : box.Text;
    }

    private void PrimarySearchToggle_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SetActiveFilePane(false);
        ToggleSearchPanel(false);
    }

    private void SecondarySearchToggle_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SetActiveFilePane(true);
        ToggleSearchPanel(true);
    }

    /// <summary>
    /// A panel counts as open only when it is visible and wider than 1 pixel, so a panel shrunk to
    /// zero but still visible is reopened. Closing also clears that pane's search text.
    /// </summary>
    private void ToggleSearchPanel(bool secondary)
    {
        var panel = secondary ? SecondarySearchPanel : PrimarySearchPanel;
        var isOpen = panel.Visibility == Visibility.Visible && panel.Width > 1;
        if (isOpen)
        {
            AnimateSearchPanel(panel, false, secondary);
            ClearSearchForPane(secondary);
        }
        else
        {
            OpenSearchPanel(secondary, true);
        }
    }

    /// <summary>
    /// Visibility must be set before animating, because a collapsed panel would not show its width
    /// change. Focus and select-all wait for Input priority until the panel is laid out.
    /// </summary>
    private void OpenSearchPanel(bool secondary, bool focus)
    {
        var panel = secondary ? SecondarySearchPanel : PrimarySearchPanel;
        var box = secondary ? SecondarySearchBox : SearchBox;
        panel.Visibility = Visibility.Visible;
        AnimateSearchPanel(panel, true, secondary);
        if (focus)
        {
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.SelectAll();
            }, DispatcherPriority.Input);
        }
    }

    private void ClearSearchForPane(bool secondary)
    {
        if (secondary)
        {
            _viewModel.SecondaryPane.SearchText = string.Empty;
        }
        else
        {
            _viewModel.SearchText = string.Empty;
        }
    }

    /// <summary>
    /// Closes every visible panel. `clearSearch` clears the search text of both panes, not only the
    /// one that was open.
    /// </summary>
    private void CloseSearchPanels(bool clearSearch)
    {
        if (PrimarySearchPanel.Visibility == Visibility.Visible)
        {
            AnimateSearchPanel(PrimarySearchPanel, false, false);
        }

        if (SecondarySearchPanel.Visibility == Visibility.Visible)
        {
            AnimateSearchPanel(SecondarySearchPanel, false, true);
        }

        if (clearSearch)
        {
            _viewModel.SearchText = string.Empty;
            _viewModel.SecondaryPane.SearchText = string.Empty;
        }
    }

    /// <summary>
    /// The open width is 48% of the pane's header, clamped to 220..480. A 600-wide header gives
    /// 288, a 300-wide one gives 220, and a 1200-wide one gives 480.
    /// </summary>
    private void AnimateSearchPanel(FrameworkElement panel, bool open, bool secondary)
    {
        var header = secondary ? SecondaryHeaderRow : PrimaryHeaderRow;
        var target = Math.Min(480, Math.Max(220, header.ActualWidth * 0.48));
        // An unset (NaN) width is treated as 0. Closing from 0 starts at the target width so the
        // panel still visibly shrinks.
        var from = double.IsNaN(panel.Width) ? 0 : panel.Width;
        if (!open && from <= 0)
        {
            from = target;
        }

        var animation = new DoubleAnimation
        {
            From = open ? Math.Max(0, from) : from,
            To = open ? target : 0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // Only closing gets a completion handler, which pins the width to 0 and collapses the
        // panel. An opened panel keeps the width that the animation holds.
        if (!open)
        {
            animation.Completed += (_, _) =>
            {
                panel.Width = 0;
                panel.Visibility = Visibility.Collapsed;
            };
        }

        panel.BeginAnimation(FrameworkElement.WidthProperty, animation);
    }

    /// <summary>
    /// Starts the system's fsquirt.exe with "-receive", preferring the copy in the system folder
    /// and otherwise leaving the bare name for the shell to resolve. After the tool exits, the
    /// active pane is refreshed so received files show up. Any failure, including `Process.Start`
    /// returning null, ends in an information message that includes the exception text.
    /// </summary>
    private async void OpenBluetoothReceive_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var fsquirt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "fsquirt.exe");
            if (!File.Exists(fsquirt))
            {
                fsquirt = "fsquirt.exe";
            }

            var process = Process.Start(new ProcessStartInfo
            {
                FileName = fsquirt,
                Arguments = "-receive",
                UseShellExecute = true
            }) ?? throw new InvalidOperationException("Die Windows-Bluetooth-Dateiübertragung konnte nicht gestartet werden.");
            // Awaiting keeps the window responsive while the transfer tool runs, and the refresh
            // then continues on the UI thread.
            await process.WaitForExitAsync();

            if (_secondaryPaneActive)
            {
                var refreshSecondary = _viewModel.SecondaryPane.RefreshCommand;
                if (refreshSecondary.CanExecute(null))
                {
                    refreshSecondary.Execute(null);
                }
            }
            else
            {
                var refresh = _viewModel.RefreshCommand;
                if (refresh.CanExecute(null))
                {
                    refresh.Execute(null);
                }
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this,
                "Bluetooth-Empfang konnte nicht geöffnet werden.\n\n" +
                "Prüfe bitte, ob Bluetooth in Windows vorhanden und eingeschaltet ist.\n\n" +
                exception.Message,
                "Bluetooth empfangen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Only Enter navigates; marking it handled keeps the key from being processed further. The
    /// address is resolved through `ResolveAddressText`.
    /// </summary>
    private async void SecondaryAddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await _viewModel.SecondaryPane.NavigateToAddressAsync(ResolveAddressText(SecondaryAddressBox));
    }

    private async void SecondaryOpenFolderAddress_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SetActiveFilePane(true);
        await _viewModel.SecondaryPane.NavigateToAddressAsync(ResolveAddressText(SecondaryAddressBox));
    }

    private void SecondaryIconsView_Click(object sender, RoutedEventArgs e) => _viewModel.SecondaryPane.ListMode = DocumentListMode.MediumIcons;

    private void SecondaryDetailsView_Click(object sender, RoutedEventArgs e) => _viewModel.SecondaryPane.ListMode = DocumentListMode.Details;

    private void SecondaryPdfEdit_Click(object sender, RoutedEventArgs e) => _viewModel.SecondaryPane.RequestPdfEdit();

    /// <summary>
    /// A selected folder opens inside the pane through its open command, while a file goes to the
    /// view model's document opening. Nothing happens with no selection.
    /// </summary>
    private async void SecondaryPreview_Click(object sender, RoutedEventArgs e)
    {
        var document = _viewModel.SecondaryPane.SelectedDocument;
        if (document is null)
        {
            return;
        }

        if (document.IsDirectory)
        {
            if (_viewModel.SecondaryPane.OpenCommand.CanExecute(null))
            {
                _viewModel.SecondaryPane.OpenCommand.Execute(null);
            }
            return;
        }

        await _viewModel.OpenDocumentAsync(document);
    }

    private async void SecondaryEdit_Click(object sender, RoutedEventArgs e)
    {
        var document = _viewModel.SecondaryPane.SelectedDocument;
        if (document is not null)
        {
            await _viewModel.EditDocumentAsync(document);
        }
    }

    private void SecondaryMobileShare_Click(object sender, RoutedEventArgs e) => _viewModel.SecondaryPane.RequestMobileShare();

    /// <summary>
    /// Ctrl+F opens the search panel of the active pane. Escape closes the panels only while one is
    /// visible. Function keys work only when the setting is enabled, with no modifier held, and
    /// with focus outside a text box or combo box. Tab is claimed only when the secondary pane is
    /// shown; otherwise normal focus navigation keeps it.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenSearchPanel(_secondaryPaneActive, true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && (PrimarySearchPanel.Visibility == Visibility.Visible ||
                                    SecondarySearchPanel.Visibility == Visibility.Visible))
        {
            CloseSearchPanels(true);
            e.Handled = true;
            return;
        }

        if (!_settings.Layout.EnableCommanderFunctionKeys || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (Keyboard.FocusedElement is TextBox or ComboBox)
        {
            return;
        }

        // Keys outside this table return null and are left to their normal handling.
        var action = e.Key switch
        {
            Key.F2 => "F2",
            Key.F5 => "F5",
            Key.F6 => "F6",
            Key.F7 => "F7",
            Key.F8 => "F8",
            Key.Tab when _settings.Layout.ShowSecondaryPane => "TAB",
            _ => null
        };

        if (action is null)
        {
            return;
        }

        ExecuteCommanderAction(action);
        e.Handled = true;
    }

    /// <summary>
    /// Toolbar buttons carry the same action names in `Tag`, so clicks and keys share one
    /// dispatcher.
    /// </summary>
    private void FunctionKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string action })
        {
            ExecuteCommanderAction(action);
        }
    }

    /// <summary>
    /// `secondary` holds only when the secondary pane is both active and shown, so a hidden pane is
    /// never the target. Actions are upper-cased first, so a `Tag` of "f5" also matches, and
    /// unknown names do nothing.
    /// </summary>
    private void ExecuteCommanderAction(string action)
    {
        var secondary = _secondaryPaneActive && _settings.Layout.ShowSecondaryPane;
        switch (action.ToUpperInvariant())
        {
            case "TAB":
                if (!_settings.Layout.ShowSecondaryPane)
                {
                    return;
                }
                // Flips the active pane and moves keyboard focus to that pane's list.
                SetActivePane(!_secondaryPaneActive);
                if (_secondaryPaneActive)
                {
                    SecondaryDocumentList.Focus();
                }
                else
                {
                    DocumentList.Focus();
                }
                break;
            case "F2":
                ExecuteCommand(secondary ? _viewModel.SecondaryPane.RenameCommand : _viewModel.RenameCommand);
                break;
            // With two panes F5 copies toward the other pane; with one pane it refreshes instead.
            case "F5":
                if (_settings.Layout.ShowSecondaryPane)
                {
                    ExecuteCommand(secondary ? _viewModel.CopySecondaryToPrimaryCommand : _viewModel.CopyPrimaryToSecondaryCommand);
                }
                else
                {
                    ExecuteCommand(_viewModel.RefreshCommand);
                }
                break;
            // F6 moves files only when two panes are shown and does nothing otherwise.
            case "F6":
                if (_settings.Layout.ShowSecondaryPane)
                {
                    ExecuteCommand(secondary ? _viewModel.MoveSecondaryToPrimaryCommand : _viewModel.MovePrimaryToSecondaryCommand);
                }
                break;
            case "F7":
                ExecuteCommand(secondary ? _viewModel.SecondaryPane.NewFolderCommand : _viewModel.NewFolderCommand);
                break;
            case "F8":
                ExecuteCommand(secondary ? _viewModel.SecondaryPane.TrashCommand : _viewModel.MoveToTrashCommand);
                break;
        }
    }

    /// <summary>
    /// Runs a command only when it reports it can run, with a null parameter.
    /// </summary>
    private static void ExecuteCommand(System.Windows.Input.ICommand command)
    {
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Expanded events bubble up from nested items, so `OriginalSource` picks the item actually
    /// expanded and loads that node's children.
    /// </summary>
    private async void FolderTreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem container && container.DataContext is FolderTreeNode node)
        {
            await _viewModel.LoadFolderTreeNodeAsync(node);
        }
    }

    private void RefreshExplorerTree_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshExplorerRoots();

    /// <summary>
    /// Nodes flagged `IsPlaceholder` are never navigated to; any other selected node navigates to
    /// its full path.
    /// </summary>
    private async void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderTreeNode { IsPlaceholder: false } node)
        {
            await _viewModel.NavigateToFolderAsync(node.FullPath);
        }
    }

    /// <summary>
    /// Uses the full stored path when the address box shows a shortened text.
    /// </summary>
    private async void OpenFolderAddress_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.NavigateToFolderAsync(ResolveAddressText(FolderAddressBox));
    }

    private async void FolderAddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await _viewModel.NavigateToFolderAsync(ResolveAddressText(FolderAddressBox));
    }

    private void OnMobileShareRequested(IReadOnlyList<DocumentItem> documents)
    {
        var window = new MobileShareWindow(documents) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// The viewer is modeless. Its two callbacks first select this document and then run the
    /// command, so they act on it even if the selection moved in the meantime.
    /// </summary>
    private void OnInternalViewerRequested(DocumentItem document)
    {
        new DocumentViewerWindow(
            document,
            new PreviewService(),
            () => ExecuteForDocument(document, _viewModel.OpenSystemCommand),
            () => ExecuteForDocument(document, _viewModel.EditSelectedCommand))
        { Owner = this }.Show();
    }

    /// <summary>
    /// Each new PDF gets a unique temporary file name built from a GUID. The view reloads only if
    /// the workbench reports a saved file.
    /// </summary>
    private async void OpenNewPdfStudio_Click(object sender, RoutedEventArgs e)
    {
        var outputPath = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-Neues-PDF-{Guid.NewGuid():N}.pdf");
        var window = new PdfWorkbenchWindow(outputPath, new PreviewService(), new PdfService()) { Owner = this };
        window.ShowDialog();
        if (window.HasSavedFile)
        {
            await _viewModel.ReloadAfterExternalChangeAsync();
        }
    }

    /// <summary>
    /// Files that no longer exist are skipped. The editor is modal, and the view reloads only after
    /// a save.
    /// </summary>
    private async void OnImageEditorRequested(DocumentItem document)
    {
        if (!File.Exists(document.FullPath))
        {
            return;
        }

        var window = new ImageEditorWindow(document.FullPath)
        {
            Owner = this
        };
        window.ShowDialog();
        if (window.HasSavedFile)
        {
            await _viewModel.ReloadAfterExternalChangeAsync();
        }
    }

    private async void OnPdfEditorRequested(DocumentItem document)
    {
        var window = new PdfWorkbenchWindow(document.FullPath, new PreviewService(), new PdfService())
        {
            Owner = this
        };
        window.ShowDialog();
        if (window.HasSavedFile)
        {
            await _viewModel.ReloadAfterExternalChangeAsync();
        }
    }

    /// <summary>
    /// Selection is set first because the view model's commands act on the selected document, and
    /// their `CanExecute` can depend on it.
    /// </summary>
    private void ExecuteForDocument(DocumentItem document, System.Windows.Input.ICommand command)
    {
        _viewModel.SelectedDocument = document;
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private async void DocumentPreview_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadRowThumbnailAsync(sender);
    }

    private async void DocumentPreview_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            await LoadRowThumbnailAsync(sender);
        }
    }

    private async void DocumentPreview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        await LoadRowThumbnailAsync(sender);
    }

    /// <summary>
    /// Called on load, when a row becomes visible, and when its data changes. A thumbnail is
    /// requested only when the view uses thumbnails, the element is visible, and its data is a
    /// `DocumentItem`, so hidden or recycled rows cost nothing.
    /// </summary>
    private async Task LoadRowThumbnailAsync(object sender)
    {
        if (!_viewModel.UsesThumbnails ||
            sender is not FrameworkElement { IsVisible: true } element ||
            element.DataContext is not DocumentItem document)
        {
            return;
        }

        await _viewModel.EnsureThumbnailAsync(document);
    }

    /// <summary>
    /// The secondary pane's rows use the same three triggers but request thumbnails through
    /// `LoadSecondaryRowThumbnailAsync`.
    /// </summary>
    private async void SecondaryDocumentPreview_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadSecondaryRowThumbnailAsync(sender);
    }

    private async void SecondaryDocumentPreview_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            await LoadSecondaryRowThumbnailAsync(sender);
        }
    }

    private async void SecondaryDocumentPreview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        await LoadSecondaryRowThumbnailAsync(sender);
    }
}
