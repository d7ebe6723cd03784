/*
 * Manages shortcut items on the active virtual workspace surface. Each item has an Id and an
 * optional ParentId, so virtual folders form a tree inside one flat Items list, and
 * _activeVirtualFolderId is the folder being shown (null at the top level). Adding from the
 * selection, a file dialog, a folder picker or drag and drop all goes through AddVirtualLinks.
 * Every change to Items is followed by RefreshVirtualItems and then SaveVirtualWorkspace, while
 * navigation only refreshes. Opening an item descends into a virtual folder, sends the main pane
 * to a real folder, or opens a real file through the view model.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

/// <summary>
/// The virtual workspace's shortcuts: only links are added, renamed or removed, the real files stay where they are.
/// </summary>
public partial class MainWindow
{
    private string? PromptForVirtualName(string title, string message, string initialValue)
    {
        var dialog = new TextPromptWindow(title, message, initialValue) { Owner = this };
        // Returns null when the dialog is cancelled; callers treat null and blank text alike.
        return dialog.ShowDialog() == true ? dialog.ResultText : null;
    }

    /// <summary>
    /// Searches only the active surface; a null id (top level) or no surface gives null.
    /// </summary>
    private VirtualWorkspaceItem? FindVirtualItem(Guid? id)
        => id.HasValue ? _activeVirtualSurface?.Items.FirstOrDefault(item => item.Id == id.Value) : null;

    private string BuildVirtualBreadcrumb()
    {
        if (_activeVirtualSurface == null) return string.Empty;
        var names = new List<string>();
        // Follows parent links from the current folder upward, inserting each name at the front,
        // then adds the surface name. Example: surface "Steuer" and folder "Belege" inside "2024"
        // gives "Steuer › 2024 › Belege".
        for (var folder = FindVirtualItem(_activeVirtualFolderId); folder != null; folder = FindVirtualItem(folder.ParentId))
            names.Insert(0, folder.DisplayName);
        names.Insert(0, _activeVirtualSurface.Name);
        return string.Join(" › ", names);
    }

    private void AddVirtualLinks(IEnumerable<string> paths)
    {
        if (_activeVirtualSurface == null) return;
        foreach (var path in paths)
        {
            var isFolder = Directory.Exists(path);
            // Paths that are neither an existing folder nor an existing file are skipped without a
            // message.
            if (!isFolder && !File.Exists(path)) continue;
            // Trailing separators are trimmed so a folder path such as "C:\Daten\" yields "Daten".
            // A drive root such as "C:\" gives an empty name, and the full path is then used as
            // the display name.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _activeVirtualSurface.Items.Add(new VirtualWorkspaceItem
            {
                ParentId = _activeVirtualFolderId,
                Kind = isFolder ? VirtualWorkspaceItemKind.Folder : VirtualWorkspaceItemKind.File,
                DisplayName = string.IsNullOrEmpty(name) ? path : name,
                TargetPath = path
            });
        }

        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualAddSelection_Click(object sender, RoutedEventArgs e)
    {
        // The selection comes from whichever pane is currently active.
        var list = _secondaryPaneActive ? SecondaryDocumentList : DocumentList;
        AddVirtualLinks(list.SelectedItems.OfType<DocumentItem>().Select(document => document.FullPath).ToArray());
    }

    private void VirtualAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Dateien auf die Arbeitsfläche legen", Filter = "Alle Dateien|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            AddVirtualLinks(dialog.FileNames);
    }

    private void VirtualAddRealFolder_Click(object sender, RoutedEventArgs e)
    {
        // The picker starts at the main view's current folder; null means it was cancelled.
        var folder = new DialogService().PickFolder(_viewModel.CurrentFolderPath);
        if (folder != null)
            AddVirtualLinks([folder]);
    }

    private void VirtualAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVirtualSurface == null) return;
        var name = PromptForVirtualName("Virtueller Ordner", "Name des virtuellen Ordners:", "Neuer Ordner");
        // Blank names are ignored, and the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        _activeVirtualSurface.Items.Add(new VirtualWorkspaceItem
        {
            ParentId = _activeVirtualFolderId,
            Kind = VirtualWorkspaceItemKind.VirtualFolder,
            DisplayName = name.Trim()
        });
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualBack_Click(object sender, RoutedEventArgs e)
    {
        // Moves up one level to the current folder's parent; at the top level
        // FindVirtualItem(null) gives null, so the view stays at the top.
        _activeVirtualFolderId = FindVirtualItem(_activeVirtualFolderId)?.ParentId;
        RefreshVirtualItems();
    }

    private async void VirtualItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its ListViewItem, so double-clicks
        // outside an item do nothing.
        if (ItemsControl.ContainerFromElement(VirtualItemsList, e.OriginalSource as DependencyObject) is ListViewItem { DataContext: VirtualWorkspaceItem item })
            await OpenVirtualItemAsync(item);
    }

    private async void VirtualItemOpen_Click(object sender, RoutedEventArgs e)
    {
        if (VirtualItemsList.SelectedItem is VirtualWorkspaceItem item)
            await OpenVirtualItemAsync(item);
    }

    private async Task OpenVirtualItemAsync(VirtualWorkspaceItem item)
    {
        switch (item.Kind)
        {
            case VirtualWorkspaceItemKind.VirtualFolder:
                _activeVirtualFolderId = item.Id;
                RefreshVirtualItems();
                return;
            // The when-guards check that the target still exists; a missing folder or file falls
            // through to default, which only shows a status message.
            case VirtualWorkspaceItemKind.Folder when Directory.Exists(item.TargetPath):
                // The workspace panel is hidden and the primary pane activated before navigating,
                // so the folder opens there.
                VirtualWorkspacePanel.Visibility = Visibility.Collapsed;
                SetActivePane(secondary: false);
                await _viewModel.NavigateToFolderAsync(item.TargetPath);
                return;
            case VirtualWorkspaceItemKind.File when File.Exists(item.TargetPath):
                // The file's own directory is passed as the root of the DocumentItem.
                await _viewModel.OpenDocumentAsync(DocumentItem.FromFileInfo(new FileInfo(item.TargetPath), Path.GetDirectoryName(item.TargetPath)!));
                return;
            default:
                VirtualWorkspaceStatusText.Text = "Das Ziel ist nicht mehr vorhanden: " + item.TargetPath;
                return;
        }
    }

    private void VirtualItemExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Virtual folders have no target on disk, so they are excluded here.
        if (VirtualItemsList.SelectedItem is not VirtualWorkspaceItem { Kind: not VirtualWorkspaceItemKind.VirtualFolder } item) return;
        if (!File.Exists(item.TargetPath) && !Directory.Exists(item.TargetPath))
        {
            VirtualWorkspaceStatusText.Text = "Das Ziel ist nicht mehr vorhanden: " + item.TargetPath;
            return;
        }

        // Explorer's /select switch opens the containing folder with the target highlighted; the
        // path is quoted so spaces survive.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.TargetPath}\"") { UseShellExecute = true });
    }

    private void VirtualItemRename_Click(object sender, RoutedEventArgs e)
    {
        if (VirtualItemsList.SelectedItem is not VirtualWorkspaceItem item) return;
        var name = PromptForVirtualName("Verknüpfung umbenennen", "Neuer Name:", item.DisplayName);
        if (string.IsNullOrWhiteSpace(name)) return;
        item.DisplayName = name.Trim();
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualItemRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVirtualSurface == null || VirtualItemsList.SelectedItem is not VirtualWorkspaceItem item) return;
        // Collects the item and all its descendants: each loop pass adds one item whose parent is
        // already in the set, until none is left, and one RemoveAll then drops them. Example:
        // folder A holding folder B holding file C gives {A, B, C}; files on disk are not touched.
        var removed = new HashSet<Guid> { item.Id };
        while (_activeVirtualSurface.Items.FirstOrDefault(child => child.ParentId is { } parent && removed.Contains(parent) && !removed.Contains(child.Id)) is { } child)
            removed.Add(child.Id);
        _activeVirtualSurface.Items.RemoveAll(link => removed.Contains(link.Id));
        RefreshVirtualItems();
        SaveVirtualWorkspace();
    }

    private void VirtualWorkspace_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only with an active surface and at least one path from the drag data;
        // Handled stops further handling of the event.
        e.Effects = _activeVirtualSurface != null && GetDropPaths(e.Data).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void VirtualWorkspace_Drop(object sender, DragEventArgs e)
    {
        var paths = GetDropPaths(e.Data);
        if (paths.Length > 0)
            AddVirtualLinks(paths);
        e.Handled = true;
    }
}
