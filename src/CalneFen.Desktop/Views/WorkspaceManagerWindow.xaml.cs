/*
 * Runs a modal editor for the quick-access folder list. The constructor builds a
 * WorkspaceManagerViewModel from clones of the given workspaces, and the click handlers add,
 * re-path, remove, reorder and activate entries by editing its collection and SelectedWorkspace.
 * Save validates and normalizes the entries into new copies, publishes them through
 * ResultWorkspaces and ActiveWorkspaceId, and closes with DialogResult true. Cancel closes with
 * false and leaves both results at their defaults.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Views;

public partial class WorkspaceManagerWindow : Window
{
    private readonly WorkspaceManagerViewModel _viewModel;
    private readonly DialogService _dialogService = new();

    /// <summary>
    /// Stays empty unless Save succeeds, and then holds the normalized copies in list order.
    /// </summary>
    public IReadOnlyList<WorkspaceLocation> ResultWorkspaces { get; private set; } = Array.Empty<WorkspaceLocation>();

    public WorkspaceManagerWindow(
        IReadOnlyList<WorkspaceLocation> workspaces,
        string activeWorkspaceId,
        string? selectedWorkspaceId = null)
    {
        InitializeComponent();
        MaximumItemsCombo.ItemsSource = new[] { 10_000, 25_000, 50_000, 100_000, 250_000, 500_000 };
        ScanTimeoutCombo.ItemsSource = new[] { 5, 10, 15, 30, 60, 120 };
        _viewModel = new WorkspaceManagerViewModel(workspaces, activeWorkspaceId, selectedWorkspaceId);
        DataContext = _viewModel;
    }

    /// <summary>
    /// Null until Save runs, and still null when Save stores an empty list.
    /// </summary>
    public string? ActiveWorkspaceId { get; private set; }

    private void AddWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // The picker starts at the selected entry's path, or at no path when nothing is selected.
        var folder = _dialogService.PickFolder(_viewModel.SelectedWorkspace?.Path);
        if (string.IsNullOrWhiteSpace(folder))
            return;

        AddPath(folder);
    }

    private void AddCloudWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var storageWindow = new StorageLocationsWindow { Owner = this };
        if (storageWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(storageWindow.SelectedPath))
            return;

        AddPath(storageWindow.SelectedPath);
    }

    /// <summary>
    /// A folder that is already listed is only selected, because paths are compared fully qualified
    /// and case-insensitively. For example, adding D:\Photos while d:\photos is listed selects that
    /// entry.
    /// </summary>
    private void AddPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var existing = _viewModel.Workspaces.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Path) &&
            Path.GetFullPath(item.Path).Equals(fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            _viewModel.SelectedWorkspace = existing;
            return;
        }

        // The folder's own name is used, or the full path if that name is empty. The section comes
        // from the selected entry or the default, the entry goes last in sort order, and it is
        // active only when it is the first entry.
        var workspace = new WorkspaceLocation
        {
            Name = new DirectoryInfo(fullPath).Name is { Length: > 0 } name ? name : fullPath,
            Path = fullPath,
            SectionName = _viewModel.SelectedWorkspace?.SectionName ?? "Meine Ordner",
            SortOrder = _viewModel.Workspaces.Count,
            IncludeSubdirectories = true,
            IsActive = _viewModel.Workspaces.Count == 0
        };
        _viewModel.Workspaces.Add(workspace);
        _viewModel.SelectedWorkspace = workspace;
    }

    private void BrowseWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedWorkspace is null)
            return;

        var folder = _dialogService.PickFolder(_viewModel.SelectedWorkspace.Path);
        if (!string.IsNullOrWhiteSpace(folder))
            _viewModel.SelectedWorkspace.Path = Path.GetFullPath(folder);
    }

    private void RemoveWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedWorkspace;
        if (selected is null)
            return;

        var confirm = MessageBox.Show(
            this,
            $"Schnellzugriff '{selected.Name}' aus der Seitenleiste entfernen?\n\nDie Dateien werden nicht gelöscht.",
            "Schnellzugriff entfernen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        // The index is read before removal so the selection can move to whichever entry slides
        // into that slot. Removing index 2 of three leaves two entries, and Math.Clamp(2, 0, 1)
        // selects index 1.
        var selectedIndex = _viewModel.Workspaces.IndexOf(selected);
        var wasActive = selected.IsActive;
        _viewModel.Workspaces.Remove(selected);
        _viewModel.SelectedWorkspace = _viewModel.Workspaces.Count == 0
            ? null
            : _viewModel.Workspaces[Math.Clamp(selectedIndex, 0, _viewModel.Workspaces.Count - 1)];

        // When the active entry is removed, the newly selected entry takes over the active flag.
        if (wasActive && _viewModel.SelectedWorkspace is not null)
            SetActive(_viewModel.SelectedWorkspace);
    }

    private void MoveWorkspaceUp_Click(object sender, RoutedEventArgs e) => MoveSelectedWorkspace(-1);

    private void MoveWorkspaceDown_Click(object sender, RoutedEventArgs e) => MoveSelectedWorkspace(1);

    /// <summary>
    /// Moves the selected entry by change (-1 up, +1 down) and ignores moves past either end, such
    /// as up from index 0. After a move, every SortOrder is rewritten to match its list position.
    /// </summary>
    private void MoveSelectedWorkspace(int change)
    {
        var workspace = _viewModel.SelectedWorkspace;
        if (workspace is null)
            return;

        var fromIndex = _viewModel.Workspaces.IndexOf(workspace);
        var toIndex = fromIndex + change;
        if (toIndex < 0 || toIndex >= _viewModel.Workspaces.Count)
            return;

        _viewModel.Workspaces.Move(fromIndex, toIndex);
        for (var index = 0; index < _viewModel.Workspaces.Count; index++)
            _viewModel.Workspaces[index].SortOrder = index;

        WorkspaceList.ScrollIntoView(workspace);
    }

    private void SetActive_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedWorkspace is not null)
            SetActive(_viewModel.SelectedWorkspace);
    }

    /// <summary>
    /// Compares by reference, so only this exact instance ends up active.
    /// </summary>
    private void SetActive(WorkspaceLocation workspace)
    {
        foreach (var item in _viewModel.Workspaces)
            item.IsActive = ReferenceEquals(item, workspace);
    }

    /// <summary>
    /// Checks entries in list order and stops at the first problem with a message, leaving the
    /// window open and the results unchanged. The problems are a blank name, a blank path, a path
    /// GetFullPath rejects, or a folder seen earlier.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var stored = new List<WorkspaceLocation>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < _viewModel.Workspaces.Count; index++)
        {
            var item = _viewModel.Workspaces[index];
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                MessageBox.Show(this, "Bitte gib jedem Schnellzugriff einen Namen.", "Schnellzugriffe", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(item.Path))
            {
                MessageBox.Show(this, $"Bitte gib für '{item.Name}' einen Ordnerpfad ein.", "Schnellzugriffe", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(item.Path.Trim());
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                MessageBox.Show(this, $"Der Ordnerpfad von '{item.Name}' ist ungültig.", "Schnellzugriffe", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Paths are trimmed, normalized and compared ignoring case, so C:\Data and " c:\DATA "
            // count as the same folder.
            if (!seenPaths.Add(fullPath))
            {
                MessageBox.Show(this, "Derselbe Ordner wurde mehr als einmal eingetragen.", "Schnellzugriffe", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The copy gets the trimmed name, the normalized path, the default section when blank,
            // and its list index as SortOrder.
            var clone = item.Clone();
            clone.Name = item.Name.Trim();
            clone.Path = fullPath;
            clone.SectionName = string.IsNullOrWhiteSpace(item.SectionName) ? "Meine Ordner" : item.SectionName.Trim();
            clone.SortOrder = index;
            stored.Add(clone);
        }

        // An empty list is a valid result: the dialog closes with no workspaces and no active id.
        if (stored.Count == 0)
        {
            ResultWorkspaces = Array.Empty<WorkspaceLocation>();
            ActiveWorkspaceId = null;
            DialogResult = true;
            return;
        }

        // The first entry flagged active wins; if none is flagged, the first stored entry is made
        // active, so a non-empty result always reports an active Id.
        var active = stored.FirstOrDefault(item => item.IsActive) ?? stored[0];
        active.IsActive = true;
        ResultWorkspaces = stored;
        ActiveWorkspaceId = active.Id;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a button are left to that button instead of starting a window
        // drag.
        if (IsFromButton(e.OriginalSource as DependencyObject))
            return;

        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, itself included, and reports whether any
    /// of them is a Button.
    /// </summary>
    private static bool IsFromButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is System.Windows.Controls.Button)
                return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        return false;
    }
}

public sealed class WorkspaceManagerViewModel : ObservableObject
{
    private WorkspaceLocation? _selectedWorkspace;

    public WorkspaceManagerViewModel(
        IReadOnlyList<WorkspaceLocation> workspaces,
        string? activeWorkspaceId,
        string? selectedWorkspaceId)
    {
        // The collection holds Clone() results of the supplied entries, not the entries
        // themselves.
        Workspaces = new(workspaces.Select(item => item.Clone()));
        // The entry matching activeWorkspaceId becomes the only active one. With no match the
        // first entry does, and an empty list leaves none active.
        var active = Workspaces.FirstOrDefault(item => item.Id == activeWorkspaceId) ?? Workspaces.FirstOrDefault();
        foreach (var item in Workspaces)
            item.IsActive = ReferenceEquals(item, active);

        // Selection prefers selectedWorkspaceId, then the active entry, and is null for an empty
        // list.
        SelectedWorkspace = Workspaces.FirstOrDefault(item => item.Id == selectedWorkspaceId) ?? active;
    }

    public ObservableCollection<WorkspaceLocation> Workspaces { get; }

    public WorkspaceLocation? SelectedWorkspace
    {
        get => _selectedWorkspace;
        set => SetProperty(ref _selectedWorkspace, value);
    }
}
