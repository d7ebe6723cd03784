using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Views;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CalneFen.Desktop.Services;

/// <summary>
/// The questions the program asks the user: folders, files, names, metadata and the merge order.
/// </summary>
public sealed class DialogService
{
    public string? PickFolder(string? initial = null)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Ordner auswählen",
            UseDescriptionForTitle = true,
            InitialDirectory = !string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial) ? initial : string.Empty,
            ShowNewFolderButton = true
        };

        // Any result other than OK, including Cancel, yields null.
        return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    public string? Prompt(string title, string message, string initial)
    {
        var window = new TextPromptWindow(title, message, initial) { Owner = Owner() };
        return window.ShowDialog() == true ? window.ResultText : null;
    }

    public MetadataEditResult? EditMetadata(DocumentItem document)
    {
        var window = new MetadataWindow(document) { Owner = Owner() };
        return window.ShowDialog() == true ? window.Result : null;
    }

    public IReadOnlyList<string> PickPdfDocuments(bool multiple)
        => PickFiles("PDF-Dateien auswählen", "PDF-Dokumente|*.pdf", multiple);

    public IReadOnlyList<string>? OrderPdfs(IReadOnlyList<string> paths)
    {
        var window = new PdfMergeWindow(paths) { Owner = Owner() };
        return window.ShowDialog() == true ? window.OrderedPaths : null;
    }

    public string? PickSaveFile(string title, string filter, string fileName, string defaultExt)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = fileName,
            DefaultExt = defaultExt,
            AddExtension = true
        };

        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// FirstOrDefault turns a cancelled pick into null.
    /// </summary>
    public string? PickOpenBackup()
        => PickFiles("Sicherung auswählen", "DokumentenPilot-Sicherung|*.dpbackup", multiple: false).FirstOrDefault();

    public IReadOnlyList<string> PickDocuments()
        => PickFiles("Dokumente importieren", "Alle Dateien|*.*", multiple: true);

    private static IReadOnlyList<string> PickFiles(string title, string filter, bool multiple)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            Multiselect = multiple,
            CheckFileExists = true
        };

        // Cancel gives an empty list, never null; without Multiselect, FileNames holds at most one
        // path.
        return dialog.ShowDialog(Owner()) == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// Prefers the active window so a dialog opened from a child window stays over that window;
    /// falls back to the main window, and is null outside a running WPF application.
    /// </summary>
    private static Window? Owner()
        => Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
           ?? Application.Current?.MainWindow;
}
