/*
 * Shows the trash entries of one library root and lets the user restore or permanently delete the
 * selected entry through the trash service. The list is filled when the window loads and refilled
 * after each successful restore or delete. HasChanges tells the caller afterwards whether anything
 * was changed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

public partial class TrashWindow : Window
{
    private readonly TrashService _trashService;
    private readonly string _libraryRoot;
    /// <summary>
    /// Bound once as ItemsSource, then cleared and refilled in place, so the list stays on the same
    /// collection.
    /// </summary>
    private readonly ObservableCollection<TrashItem> _items = [];

    public TrashWindow(TrashService trashService, string libraryRoot)
    {
        InitializeComponent();
        _trashService = trashService;
        _libraryRoot = libraryRoot;
        TrashList.ItemsSource = _items;
        // ReloadAsync catches its own I/O and access errors, so those do not escape this async
        // handler.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Set right after a successful restore or delete and before the reload, so it stays true even
    /// if the reload then fails.
    /// </summary>
    public bool HasChanges { get; private set; }

    private async Task ReloadAsync()
    {
        try
        {
            var items = await _trashService.GetItemsAsync(_libraryRoot, CancellationToken.None);
            _items.Clear();
            foreach (var item in items)
            {
                _items.Add(item);
            }

            // Exactly one entry reads as singular; zero and more use the plural, e.g. "0 Elemente
            // im Papierkorb".
            StatusText.Text = items.Count == 1
                ? "1 Element im Papierkorb"
                : $"{items.Count} Elemente im Papierkorb";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failure happens before the list is cleared, so the previous list and status text
            // stay as they were.
            MessageBox.Show(this, ex.Message, "Papierkorb nicht gelesen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (TrashList.SelectedItem is not TrashItem item)
        {
            return;
        }

        try
        {
            var result = await _trashService.RestoreAsync(item, _libraryRoot, CancellationToken.None);
            HasChanges = true;
            await ReloadAsync();
            // Written after the reload so the restore message replaces the count text.
            StatusText.Text = "Wiederhergestellt: " + result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, "Nicht wiederhergestellt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (TrashList.SelectedItem is not TrashItem item)
        {
            return;
        }

        // Permanent deletion needs an explicit Yes; any other answer returns without touching the
        // item.
        var confirmation = MessageBox.Show(
            this,
            $"'{item.Name}' endgültig löschen? Diese Aktion kann nicht rückgängig gemacht werden.",
            "Endgültig löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _trashService.DeletePermanentlyAsync(item, _libraryRoot, CancellationToken.None);
            HasChanges = true;
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, "Nicht gelöscht", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
