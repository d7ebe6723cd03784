/*
 * Handles the pointer gestures of the window's two file panes, the folder tree, the quick-access
 * entries and the details header. A left press in a file list either arms an item drag or starts a
 * rubber-band marquee. An armed drag becomes a shell FileDrop drag only once the pointer passes
 * the system drag thresholds. Every drop handler resolves a target folder and a copy or move
 * effect through ResolveDropEffect, then hands the existing paths to the view model's
 * TransferPathsToFolderAsync. Each gesture keeps its state in private fields that are set on press
 * and cleared when the gesture starts or ends. The rest covers clipboard copy or cut of sidebar
 * folders, saved reordering of details columns, and middle-button panning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Size = System.Windows.Size;

namespace CalneFen.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Left single presses only reach the logic below, so double clicks keep their default
        /// handling. A press on an item arms a pending drag, and a press on empty space starts a
        /// marquee if the layout setting allows it.
        /// </summary>
        private void HandleFileListMouseDown(ListBox list, Border marquee, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1)
            {
                return;
            }

            // ContainerFromElement walks up from the element under the pointer to its ListBoxItem
            // and yields null when the press lands outside any item.
            var clickedItem = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
            // Cleared first so a pending drag left over from an earlier press can't survive into a
            // marquee press.
            _pendingDragList = null;
            _pendingDragItem = null;
            if (clickedItem is not null)
            {
                // Keep an existing multi-selection available for drag-and-drop. A
                // normal click collapses the selection after mouse-up, like Win11.
                _pendingDragList = list;
                _pendingDragStart = e.GetPosition(list);
                _pendingDragItem = clickedItem.DataContext as DocumentItem;
                // Marking the press handled keeps the ListBox from reselecting only this item on
                // press, so a multi-selection survives long enough to be dragged. Focus is set by
                // hand because the default handling is skipped.
                if (clickedItem.IsSelected && Keyboard.Modifiers == ModifierKeys.None)
                {
                    clickedItem.Focus();
                    e.Handled = true;
                }
                return;
            }

            if (!_settings.Layout.EnableMarqueeSelection)
            {
                return;
            }

            _marqueeList = list;
            _marqueeBorder = marquee;
            _marqueeStart = e.GetPosition(list);
            // With Ctrl or Shift held, the current selection becomes a base that the marquee adds
            // to: with two items selected, sweeping over a third leaves three selected. Without
            // them the base is empty and the list is cleared.
            _marqueeBaseSelection = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0
                ? list.SelectedItems.Cast<DocumentItem>().ToHashSet()
                : [];
            if (_marqueeBaseSelection.Count == 0)
            {
                list.UnselectAll();
            }

            _isMarqueeSelecting = true;
            marquee.Visibility = Visibility.Visible;
            Canvas.SetLeft(marquee, _marqueeStart.X);
            Canvas.SetTop(marquee, _marqueeStart.Y);
            marquee.Width = marquee.Height = 0;

            // SubTree capture keeps move and up events coming to the list even after the pointer
            // leaves it, so the rectangle can grow past the edges and trigger auto-scroll.
            Mouse.Capture(list, CaptureMode.SubTree);
            e.Handled = true;
        }

        private void HandleFileListMouseMove(ListBox list, MouseEventArgs e)
        {
            // Mouse events promoted from touch or pen never begin a file drag; the armed item is
            // dropped instead.
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelPendingFileDrag();
                return;
            }

            // An active marquee on this same list takes priority over the drag check.
            if (_isMarqueeSelecting && ReferenceEquals(_marqueeList, list) && e.LeftButton == MouseButtonState.Pressed)
            {
                UpdateMarqueeSelection(list, e.GetPosition(list));
                e.Handled = true;
                return;
            }

            if (!_settings.Layout.EnableFileDragDrop || !ReferenceEquals(_pendingDragList, list) ||
                _pendingDragItem is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var current = e.GetPosition(list);
            // The drag starts once either axis reaches its system minimum. If both minimums were
            // 4, a move of (3, 5) starts it and (3, 3) does not.
            if (Math.Abs(current.X - _pendingDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _pendingDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Dragging an item inside the selection carries the whole selection; dragging an
            // unselected item carries only that item.
            var selected = list.SelectedItems.Cast<DocumentItem>().ToList();
            if (!selected.Contains(_pendingDragItem))
            {
                selected = [_pendingDragItem];
            }

            // Only paths that still exist are offered, with case-insensitive duplicates removed.
            // If none remain, nothing starts and the pending item stays armed for the next move.
            var paths = selected.Select(item => item.FullPath)
                .Where(path => File.Exists(path) || Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (paths.Length == 0)
            {
                return;
            }

            // DoDragDrop runs a modal loop until the drop ends, so the pending state is cleared
            // first and moves arriving after it returns find nothing armed.
            _pendingDragList = null;
            _pendingDragItem = null;
            var data = new DataObject();
            data.SetData(DataFormats.FileDrop, paths);
            // A custom boolean format travels with FileDrop to mark the data as a drag from these
            // lists.
            data.SetData("CalneFen.FileDrag", true);
            // Both Copy and Move are allowed so the drop target can pick the effect.
            DragDrop.DoDragDrop(list, data, DragDropEffects.Copy | DragDropEffects.Move);
            e.Handled = true;
        }

        /// <summary>
        /// Ends a marquee on left release. A plain click on one item of a multi-selection that
        /// never became a drag collapses the selection to that item, which completes the step
        /// deferred at press time. The pending drag is cleared in every case.
        /// </summary>
        private void HandleFileListMouseUp(ListBox list, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && _isMarqueeSelecting && ReferenceEquals(_marqueeList, list))
            {
                FinishMarqueeSelection();
            }

            if (e.ChangedButton == MouseButton.Left && Keyboard.Modifiers == ModifierKeys.None &&
                ReferenceEquals(_pendingDragList, list) && _pendingDragItem is not null && list.SelectedItems.Count > 1)
            {
                list.UnselectAll();
                list.SelectedItem = _pendingDragItem;
            }

            _pendingDragList = null;
            _pendingDragItem = null;
        }

        /// <summary>
        /// The rectangle is rebuilt from the anchor and the current point, so it works in any drag
        /// direction. A start of (100, 80) and a current point of (40, 120) give left 40, top 80,
        /// width 60 and height 40.
        /// </summary>
        private void UpdateMarqueeSelection(ListBox list, Point current)
        {
            if (_marqueeBorder is null)
            {
                return;
            }

            var left = Math.Min(_marqueeStart.X, current.X);
            var top = Math.Min(_marqueeStart.Y, current.Y);
            var width = Math.Abs(current.X - _marqueeStart.X);
            var height = Math.Abs(current.Y - _marqueeStart.Y);
            Canvas.SetLeft(_marqueeBorder, left);
            Canvas.SetTop(_marqueeBorder, top);
            _marqueeBorder.Width = width;
            _marqueeBorder.Height = height;

            var rect = new Rect(left, top, width, height);
            // The selection is rebuilt on every move: the list is cleared, the base is reapplied,
            // then every hit container is added. Items that a shrinking rectangle no longer covers
            // therefore drop out.
            list.UnselectAll();
            foreach (var item in _marqueeBaseSelection)
            {
                // Only base items still in the list and with a generated container can be
                // reselected.
                if (list.Items.Contains(item) &&
                    list.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem container)
                {
                    container.IsSelected = true;
                }
            }

            for (var index = 0; index < list.Items.Count; index++)
            {
                // ContainerFromIndex returns null for items that aren't realized, so only
                // generated rows can be hit by the marquee.
                if (list.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem container)
                {
                    continue;
                }

                try
                {
                    // The bounds are mapped into list coordinates, the same space as the marquee
                    // points from GetPosition(list).
                    var bounds = container.TransformToAncestor(list)
                        .TransformBounds(new Rect(new Point(0, 0), container.RenderSize));
                    if (rect.IntersectsWith(bounds))
                    {
                        container.IsSelected = true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The item may be virtualized or not fully connected to the
                    // visual tree while a very fast drag is changing.
                }
            }

            var scrollViewer = FindVisualDescendant<ScrollViewer>(list);
            if (scrollViewer is not null)
            {
                // Within 24 units of the top or bottom edge, each move scrolls one line. Under
                // capture the pointer can report a negative Y or a Y beyond ActualHeight, and
                // either one also scrolls.
                if (current.Y < 24)
                {
                    scrollViewer.LineUp();
                }
                else if (current.Y > list.ActualHeight - 24)
                {
                    scrollViewer.LineDown();
                }
            }
        }

        /// <summary>
        /// Hides the rectangle, empties the marquee state and the base set, and releases whatever
        /// element holds mouse capture.
        /// </summary>
        private void FinishMarqueeSelection()
        {
            _isMarqueeSelecting = false;
            if (_marqueeBorder is not null)
            {
                _marqueeBorder.Visibility = Visibility.Collapsed;
            }

            _marqueeList = null;
            _marqueeBorder = null;
            _marqueeBaseSelection.Clear();
            if (Mouse.Captured is not null)
            {
                Mouse.Capture(null);
            }
        }

        private void DocumentList_DragOver(object sender, DragEventArgs e)
        {
            // The folder shown in the pane is the fallback target when the pointer isn't over a
            // folder item.
            UpdateDropEffect(DocumentList, e, _viewModel.CurrentFolderPath);
        }

        private async void DocumentList_Drop(object sender, DragEventArgs e)
        {
            await DropIntoFilePaneAsync(DocumentList, e, _viewModel.CurrentFolderPath, secondary: false);
        }

        private void SecondaryDocumentList_DragOver(object sender, DragEventArgs e)
        {
            UpdateDropEffect(SecondaryDocumentList, e, _viewModel.SecondaryPane.CurrentFolderPath);
        }

        private async void SecondaryDocumentList_Drop(object sender, DragEventArgs e)
        {
            await DropIntoFilePaneAsync(SecondaryDocumentList, e, _viewModel.SecondaryPane.CurrentFolderPath, secondary: true);
        }

        /// <summary>
        /// Sets the drag feedback effect; data with no existing paths shows None.
        /// </summary>
        private void UpdateDropEffect(ListBox list, DragEventArgs e, string? fallbackFolder)
        {
            var paths = GetDropPaths(e.Data);
            if (paths.Length == 0)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var target = ResolveDropFolder(list, e.OriginalSource as DependencyObject, fallbackFolder);
            e.Effects = ResolveDropEffect(paths, target, e.KeyStates);
            e.Handled = true;
        }

        private async Task DropIntoFilePaneAsync(ListBox list, DragEventArgs e, string? fallbackFolder, bool secondary)
        {
            // The drop is marked handled up front, so it counts as handled even when nothing
            // transfers.
            e.Handled = true;
            var paths = GetDropPaths(e.Data);
            if (paths.Length == 0)
            {
                return;
            }

            var target = ResolveDropFolder(list, e.OriginalSource as DependencyObject, fallbackFolder);
            var effect = ResolveDropEffect(paths, target, e.KeyStates);
            if (effect == DragDropEffects.None)
            {
                return;
            }

            // The receiving pane becomes active before the transfer. target is non-null here
            // because ResolveDropEffect returns None for a blank or missing folder.
            _viewModel.SetActiveFilePane(secondary);
            await _viewModel.TransferPathsToFolderAsync(paths, target!, effect == DragDropEffects.Move);
        }

        /// <summary>
        /// A drop on a folder item targets that folder; a drop on a file item or on empty space
        /// targets the fallback.
        /// </summary>
        private static string? ResolveDropFolder(ListBox list, DependencyObject? source, string? fallback)
        {
            if (ItemsControl.ContainerFromElement(list, source) is ListBoxItem item &&
                item.DataContext is DocumentItem document &&
                document.IsDirectory)
            {
                return document.FullPath;
            }

            return fallback;
        }

        /// <summary>
        /// Only the FileDrop format is read. Missing data or null content yields an empty array,
        /// and paths that no longer exist are filtered out.
        /// </summary>
        private static string[] GetDropPaths(IDataObject data)
        {
            return data.GetDataPresent(DataFormats.FileDrop)
                ? ((string[]?)data.GetData(DataFormats.FileDrop) ?? [])
                    .Where(path => File.Exists(path) || Directory.Exists(path))
                    .ToArray()
                : [];
        }

        /// <summary>
        /// Rules are checked in order: a missing target gives None; a dragged folder that is the
        /// target or one of its ancestors gives None; Ctrl gives Copy; Shift gives Move; otherwise
        /// Move when every source shares the target's path root, else Copy.
        /// </summary>
        private static DragDropEffects ResolveDropEffect(
            IReadOnlyList<string> paths,
            string? targetFolder,
            DragDropKeyStates keys)
        {
            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
            {
                return DragDropEffects.None;
            }

            // Trailing separators are trimmed on both sides so "C:\A\" equals "C:\A". Appending
            // one separator in the ancestor test stops sibling prefixes from matching: source
            // C:\Data doesn't contain target C:\Database, because "C:\Database" doesn't start with
            // "C:\Data\".
            var targetFull = Path.GetFullPath(targetFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var path in paths)
            {
                if (!Directory.Exists(path))
                {
                    continue;
                }

                var sourceFull = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(sourceFull, targetFull, StringComparison.OrdinalIgnoreCase) ||
                    targetFull.StartsWith(sourceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return DragDropEffects.None;
                }
            }

            // Ctrl is tested before Shift, so Ctrl+Shift gives Copy.
            if (keys.HasFlag(DragDropKeyStates.ControlKey))
            {
                return DragDropEffects.Copy;
            }

            if (keys.HasFlag(DragDropKeyStates.ShiftKey))
            {
                return DragDropEffects.Move;
            }

            // Dragging D:\x.txt onto C:\Docs gives Copy; dragging C:\x.txt gives Move. Roots are
            // compared case-insensitively.
            var targetRoot = Path.GetPathRoot(targetFolder);
            return paths.All(path =>
                string.Equals(Path.GetPathRoot(path), targetRoot, StringComparison.OrdinalIgnoreCase))
                ? DragDropEffects.Move
                : DragDropEffects.Copy;
        }

        private void SidebarFolder_DragOver(object sender, DragEventArgs e)
        {
            // The tree node under the pointer wins; otherwise the sender's quick-access location
            // is the target.
            var target = ResolveSidebarTarget(sender, e.OriginalSource as DependencyObject);
            var paths = GetDropPaths(e.Data);
            e.Effects = paths.Length == 0 || string.IsNullOrWhiteSpace(target)
                ? DragDropEffects.None
                : ResolveDropEffect(paths, target, e.KeyStates);
            e.Handled = true;
        }

        private async void FolderTree_Drop(object sender, DragEventArgs e)
        {
            // The tree itself is passed as sender, so the target comes from the node under the
            // pointer, falling back to the tree's own DataContext.
            var target = ResolveSidebarTarget(FolderTree, e.OriginalSource as DependencyObject);
            await DropIntoSidebarTargetAsync(target, e);
        }

        private async void QuickAccess_Drop(object sender, DragEventArgs e)
        {
            // A quick-access drop targets the entry's location with no hit testing.
            await DropIntoSidebarTargetAsync((sender as FrameworkElement)?.DataContext is WorkspaceLocation location ? location.Path : null, e);
        }

        /// <summary>
        /// Unlike a pane drop, this leaves the active pane unchanged and checks that the target
        /// exists before reading the drag data.
        /// </summary>
        private async Task DropIntoSidebarTargetAsync(string? target, DragEventArgs e)
        {
            e.Handled = true;
            if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
            {
                return;
            }

            var paths = GetDropPaths(e.Data);
            if (paths.Length == 0)
            {
                return;
            }

            var effect = ResolveDropEffect(paths, target, e.KeyStates);
            if (effect == DragDropEffects.None)
            {
                return;
            }

            await _viewModel.TransferPathsToFolderAsync(paths, target, effect == DragDropEffects.Move);
        }

        private static string? ResolveSidebarTarget(object sender, DependencyObject? source)
        {
            if (source is not null)
            {
                // FindVisualAncestor climbs from the hit element to the enclosing tree item.
                var item = FindVisualAncestor<TreeViewItem>(source);
                if (item?.DataContext is FolderTreeNode node)
                {
                    return node.FullPath;
                }
            }

            return sender is FrameworkElement element && element.DataContext is WorkspaceLocation location
                ? location.Path
                : null;
        }

        /// <summary>
        /// Records the right-clicked node for the context menu's copy, cut and paste commands, then
        /// selects and focuses it. A press outside any node clears the record so those commands
        /// find no folder.
        /// </summary>
        private void FolderTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindVisualAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not FolderTreeNode node)
            {
                _treeContextPath = null;
                return;
            }

            _treeContextPath = node.FullPath;
            item.IsSelected = true;
            item.Focus();
        }

        private void FolderTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelSidebarDrag();
                return;
            }

            var item = FindVisualAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            var node = item?.DataContext as FolderTreeNode;
            // Start points are window-relative, because the tree and quick-access elements share
            // this sidebar drag state.
            PrepareSidebarDrag(node?.FullPath, e.GetPosition(this), FolderTree);
        }

        private void FolderTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelSidebarDrag();
                return;
            }

            ContinueSidebarDrag(e);
        }

        private void QuickAccess_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelSidebarDrag();
                return;
            }

            var location = (sender as FrameworkElement)?.DataContext as WorkspaceLocation;
            PrepareSidebarDrag(location?.Path, e.GetPosition(this), sender as DependencyObject);
        }

        private void QuickAccess_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelSidebarDrag();
                return;
            }

            ContinueSidebarDrag(e);
        }

        /// <summary>
        /// Arms a drag only when file drag is enabled and the folder exists; otherwise the path is
        /// null and later moves do nothing. The start and source are always recorded.
        /// </summary>
        private void PrepareSidebarDrag(string? path, Point start, DependencyObject? source)
        {
            _sidebarDragPath = _settings.Layout.EnableFileDragDrop && !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                ? path
                : null;
            _sidebarDragStart = start;
            _sidebarDragSource = source;
        }

        private void CancelSidebarDrag()
        {
            _sidebarDragPath = null;
            _sidebarDragSource = null;
        }

        /// <summary>
        /// Uses the same threshold test as the file lists, in window coordinates. The fields are
        /// cleared before the modal DoDragDrop. The data carries only FileDrop, without the custom
        /// list marker.
        /// </summary>
        private void ContinueSidebarDrag(MouseEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                CancelSidebarDrag();
                return;
            }

            if (_sidebarDragPath is null || e.LeftButton != MouseButtonState.Pressed || _sidebarDragSource is null)
            {
                return;
            }

            var current = e.GetPosition(this);
            if (Math.Abs(current.X - _sidebarDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _sidebarDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var path = _sidebarDragPath;
            var source = _sidebarDragSource;
            _sidebarDragPath = null;
            _sidebarDragSource = null;
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);
            e.Handled = true;
        }

        private void TreeCopy_Click(object sender, RoutedEventArgs e)
        {
            CopySidebarFolderToClipboard(sender, move: false);
        }

        private void TreeCut_Click(object sender, RoutedEventArgs e)
        {
            CopySidebarFolderToClipboard(sender, move: true);
        }

        private void QuickAccessCopy_Click(object sender, RoutedEventArgs e)
        {
            CopySidebarFolderToClipboard(sender, move: false);
        }

        private void QuickAccessCut_Click(object sender, RoutedEventArgs e)
        {
            CopySidebarFolderToClipboard(sender, move: true);
        }

        /// <summary>
        /// The folder comes from the context menu's placement target. The tree itself uses the
        /// recorded right-click path, while tree items and quick-access elements use their bound
        /// node or location.
        /// </summary>
        private void CopySidebarFolderToClipboard(object sender, bool move)
        {
            string? path = null;
            if (sender is MenuItem item && item.Parent is ContextMenu menu)
            {
                path = menu.PlacementTarget switch
                {
                    TreeView => _treeContextPath,
                    System.Windows.Controls.TreeViewItem { DataContext: FolderTreeNode node } => node.FullPath,
                    System.Windows.Controls.TreeViewItem { DataContext: WorkspaceLocation location } => location.Path,
                    FrameworkElement { DataContext: WorkspaceLocation location } => location.Path,
                    _ => null
                };
            }

            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                var data = new DataObject();
                data.SetData(DataFormats.FileDrop, new[] { path });
                // "Preferred DropEffect" is the shell clipboard format that tells a paste target
                // to move (2) or copy (1). It is stored here as a 4-byte integer. Passing true to
                // SetDataObject keeps the data on the clipboard after the app exits.
                using var effect = new MemoryStream(BitConverter.GetBytes(move ? 2 : 1));
                data.SetData("Preferred DropEffect", effect);
                Clipboard.SetDataObject(data, true);
            }
            catch (ExternalException)
            {
                // Clipboard can be temporarily busy; do not hide the context menu action.
            }
        }

        private async void TreePasteHere_Click(object sender, RoutedEventArgs e)
        {
            // Pastes into the folder from the last right-click on the tree, if it still exists.
            if (!string.IsNullOrWhiteSpace(_treeContextPath) && Directory.Exists(_treeContextPath))
            {
                await _viewModel.PasteClipboardToFolderAsync(_treeContextPath);
            }
        }

        /// <summary>
        /// Arms a header drag with the pressed button and a window-relative start; touch or pen
        /// clears it.
        /// </summary>
        private void DetailsHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                _detailsHeaderDragButton = null;
                return;
            }

            _detailsHeaderDragButton = sender as Button;
            _detailsHeaderDragStart = e.GetPosition(this);
        }

        private void DetailsHeader_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (IsTouchOrPenPromotedMouse(e))
            {
                _detailsHeaderDragButton = null;
                return;
            }

            if (_detailsHeaderDragButton is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var current = e.GetPosition(this);
            if (Math.Abs(current.X - _detailsHeaderDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _detailsHeaderDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // The button's Tag carries the column key; a button without a string tag never starts
            // a drag.
            if (_detailsHeaderDragButton.Tag is not string key)
            {
                return;
            }

            _detailsHeaderDragButton = null;
            // The data carries only the custom column format, so the file panes, which read only
            // FileDrop, show None over it.
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("CalneFen.DetailsColumn", key), DragDropEffects.Move);
            e.Handled = true;
        }

        private void DetailsHeader_Drop(object sender, DragEventArgs e)
        {
            if (sender is not Button { Tag: string target } ||
                e.Data.GetData("CalneFen.DetailsColumn") is not string source)
            {
                return;
            }

            // With order [Name, Size, Type, Date], dropping Date onto Size removes index 3 and
            // inserts at 1, giving [Name, Date, Size, Type]. Dropping Name onto Type removes index
            // 0 and inserts at 2, giving [Size, Type, Name, Date].
            var order = _settings.Layout.DetailsColumnOrder.ToList();
            var sourceIndex = order.FindIndex(key => key.Equals(source, StringComparison.OrdinalIgnoreCase));
            var targetIndex = order.FindIndex(key => key.Equals(target, StringComparison.OrdinalIgnoreCase));
            // Unknown keys or a drop on the same column leave the order untouched and skip the
            // save.
            if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
            {
                return;
            }

            // The dragged column takes the place of the column it is dropped on.
            order.RemoveAt(sourceIndex);
            order.Insert(targetIndex, source);
            // The new order is saved, then the columns are laid out again from it.
            _settings.Layout.DetailsColumnOrder = order;
            _settingsService.Save(_settings);
            ApplyDetailsColumnLayout();
            e.Handled = true;
        }

        /// <summary>
        /// A middle press records the window-relative origin and both scroll offsets, captures the
        /// list's subtree and shows the pan cursor.
        /// </summary>
        private void TryBeginMousePan(ListBox listBox, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
            {
                return;
            }

            var scrollViewer = FindVisualDescendant<ScrollViewer>(listBox);
            if (scrollViewer is null)
            {
                return;
            }

            _mousePanScrollViewer = scrollViewer;
            _mousePanOrigin = e.GetPosition(this);
            _mousePanHorizontalOffset = scrollViewer.HorizontalOffset;
            _mousePanVerticalOffset = scrollViewer.VerticalOffset;
            Mouse.Capture(listBox, CaptureMode.SubTree);
            Cursor = Cursors.ScrollAll;
            e.Handled = true;
        }

        private void ContinueMousePan(MouseEventArgs e)
        {
            if (_mousePanScrollViewer is null || e.MiddleButton != MouseButtonState.Pressed)
            {
                return;
            }

            var current = e.GetPosition(this);
            var delta = current - _mousePanOrigin;
            // Offsets move opposite to the pointer so the content follows it. Dragging down 50
            // from a vertical offset of 200 gives 150, and results below 0 are clamped to 0.
            _mousePanScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _mousePanHorizontalOffset - delta.X));
            _mousePanScrollViewer.ScrollToVerticalOffset(Math.Max(0, _mousePanVerticalOffset - delta.Y));
            e.Handled = true;
        }

        /// <summary>
        /// Only a middle release ends the pan. Setting Cursor to null drops the window's cursor
        /// override.
        /// </summary>
        private void EndMousePan(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle || _mousePanScrollViewer is null)
            {
                return;
            }

            _mousePanScrollViewer = null;
            if (Mouse.Captured is not null)
            {
                Mouse.Capture(null);
            }

            Cursor = null;
            e.Handled = true;
        }
    }
}
