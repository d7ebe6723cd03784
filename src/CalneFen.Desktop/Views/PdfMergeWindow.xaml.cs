/*
 * Lets the user gather and reorder PDF files before they are merged. Paths from the constructor
 * and from the Add dialog go through one filter that keeps only existing files with a .pdf
 * extension and drops duplicates. Because the list box is bound to the observable collection,
 * moves and removals show at once. Continue accepts only with at least two entries, and the caller
 * then reads OrderedPaths in the displayed order.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class PdfMergeWindow : Window
{
    private readonly ObservableCollection<PdfEntry> _entries = [];

    public PdfMergeWindow(IEnumerable<string> paths)
    {
        InitializeComponent();
        AddPaths(paths);
        PdfList.ItemsSource = _entries;
        PdfList.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds a new array on each read, so later edits to the list do not change a result already
    /// taken.
    /// </summary>
    public IReadOnlyList<string> OrderedPaths => _entries.Select(entry => entry.Path).ToArray();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Weitere PDF-Dateien hinzufügen",
            Filter = "PDF-Dokumente|*.pdf",
            Multiselect = true,
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(this) == true)
            AddPaths(dialog.FileNames);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var index = PdfList.SelectedIndex;
        if (index < 0)
            return;

        _entries.RemoveAt(index);
        // Removing the last item leaves index equal to Count, so Min clamps the selection to the
        // new last item. Removing the only item gives -1, which clears the selection.
        PdfList.SelectedIndex = Math.Min(index, _entries.Count - 1);
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_entries.Count < 2)
        {
            MessageBox.Show(this, "Bitte mindestens zwei PDF-Dateien hinzufügen.", "PDFs verbinden", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    private void MoveSelected(int change)
    {
        var index = PdfList.SelectedIndex;
        // Example: with three entries and index 2, Down gives target 3, which is out of range, so
        // nothing moves.
        var target = index + change;
        if (index < 0 || target < 0 || target >= _entries.Count)
            return;

        _entries.Move(index, target);
        PdfList.SelectedIndex = target;
        PdfList.ScrollIntoView(_entries[target]);
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // Comparison ignores case on full paths. It catches files already listed as well as
        // repeats within the same batch.
        var existing = _entries.Select(entry => entry.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (!File.Exists(path) || !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                continue;

            string fullPath = Path.GetFullPath(path);
            if (!existing.Add(fullPath))
                continue;

            _entries.Add(new PdfEntry(Path.GetFileName(fullPath), fullPath));
        }
    }

    private sealed record PdfEntry(string Name, string Path);
}
