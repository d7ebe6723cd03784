/*
 * Pastes the clipboard into the folder bound to whatever element the quick-access context menu was
 * opened on, and does nothing when that element is not a folder.
 */
using System.Windows;
using System.Windows.Controls;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;

public partial class MainWindow : Window
{
    private async void QuickAccessPasteHere_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Parent is ContextMenu { PlacementTarget: FrameworkElement { DataContext: WorkspaceLocation folder } })
        {
            await _viewModel.PasteClipboardToFolderAsync(folder.Path);
        }
    }
}
