/*
 * Dialog that lets the user pick a folder, opening the folder picker at the path detected for the
 * chosen storage provider, and closes either with that folder or as cancelled.
 */
using System.Windows;
using System.Windows.Input;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Views;

public partial class StorageLocationsWindow : Window
{
    private readonly DialogService _dialogService = new();

    public StorageLocationsWindow()
    {
        InitializeComponent();
        var providerService = new StorageProviderService();
        var providers = providerService.GetOptions();
        ViewModel = new StorageLocationsViewModel(providers);
        DataContext = ViewModel;
    }

    public StorageLocationsViewModel ViewModel { get; }

    /// <summary>
    /// Set only when the dialog closes with a non-blank folder; it stays null after cancel.
    /// </summary>
    public string? SelectedPath { get; private set; }

    private void SelectFolder_Click(object sender, RoutedEventArgs e)
    {
        // Null when no provider is selected or the provider has no detected path, and that null is
        // passed to the picker as it is.
        var initialPath = ViewModel.SelectedProvider?.DetectedPath;
        var selectedPath = _dialogService.PickFolder(initialPath);
        // A blank result leaves the window open so the user can pick again or cancel.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        SelectedPath = selectedPath;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still held down.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
