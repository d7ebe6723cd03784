/*
 * Checks MainViewModel's private FilterDocument against view mode, the content filter, name and
 * content search, and the set of paths visible in the current folder. The view model is created
 * without running its constructor, so only the fields the filter reads are set by reflection, and
 * the method is then invoked by reflection as well.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Tests;

// The view models are built around WPF collection views and timers; the filter rule itself runs
// without them, so it is checked on a view model whose fields are set as the program sets them.
public sealed class ViewModelRuleTests
{
    /// <summary>
    /// FilterDocument is private, so it is looked up once by reflection and shared by all calls.
    /// </summary>
    private static readonly MethodInfo Filter = typeof(MainViewModel).GetMethod("FilterDocument", BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static MainViewModel ViewModel(DocumentViewMode mode, string search = "", ExplorerContentFilter content = ExplorerContentFilter.FilesAndFolders,
        HashSet<string>? searchMatches = null, HashSet<string>? folderPaths = null)
    {
        // GetUninitializedObject skips the constructor, so no collection views or timers are
        // created and every field not set below stays at its default.
        var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        void Set(string field, object? value) => typeof(MainViewModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(viewModel, value);
        Set("_settings", new AppSettings { ExplorerContentFilter = content });
        Set("_viewMode", mode);
        Set("_searchText", search);
        Set("_searchMatches", searchMatches);
        // The folder set defaults to empty with case-insensitive comparison, like the search-match
        // sets passed in the test.
        Set("_currentFolderVisiblePaths", folderPaths ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return viewModel;
    }

    private static bool Shows(MainViewModel viewModel, DocumentItem document) => (bool)Filter.Invoke(viewModel, [document])!;

    [Fact]
    public void DocumentFilterAppliesViewModeContentFilterSearchAndFolder()
    {
        using var folder = new TempFolder();
        // Each document is built from a real file in the temp folder, so its path and extension
        // come from the file system.
        DocumentItem File(string path) => DocumentItem.FromFileInfo(new FileInfo(folder.File(path)), folder.Path);
        var inbox = File("posteingang/Brief.pdf");
        var invoice = File("Rechnungen/Strom.xml");
        invoice.IsEInvoice = true;
        var favorite = File("Vertrag.pdf");
        favorite.IsFavorite = true;
        var directory = DocumentItem.FromDirectoryInfo(new DirectoryInfo(Path.Combine(folder.Path, "Rechnungen")), folder.Path);

        // A file under the posteingang folder counts as inbox; the favourite in the root does not.
        Assert.True(Shows(ViewModel(DocumentViewMode.Inbox), inbox));
        Assert.False(Shows(ViewModel(DocumentViewMode.Inbox), favorite));
        Assert.True(Shows(ViewModel(DocumentViewMode.Favorites), favorite));
        Assert.False(Shows(ViewModel(DocumentViewMode.Favorites), invoice));
        Assert.True(Shows(ViewModel(DocumentViewMode.EInvoices), invoice));
        // FilesOnly hides folders and FoldersOnly hides files.
        Assert.False(Shows(ViewModel(DocumentViewMode.All, content: ExplorerContentFilter.FilesOnly), directory));
        Assert.False(Shows(ViewModel(DocumentViewMode.All, content: ExplorerContentFilter.FoldersOnly), favorite));

        // Name search ignores case: "strom" finds Strom.xml.
        Assert.True(Shows(ViewModel(DocumentViewMode.All, "strom"), invoice));
        Assert.False(Shows(ViewModel(DocumentViewMode.All, "Steuer"), invoice));
        // A file whose name lacks the text still shows when its path is in the search-match set.
        Assert.True(Shows(ViewModel(DocumentViewMode.All, "Steuer", searchMatches: new HashSet<string>([invoice.FullPath], StringComparer.OrdinalIgnoreCase)), invoice));

        var visible = new HashSet<string>([favorite.FullPath], StringComparer.OrdinalIgnoreCase);
        // In folder mode only paths in the visible set pass.
        Assert.True(Shows(ViewModel(DocumentViewMode.Folder, folderPaths: visible), favorite));
        Assert.False(Shows(ViewModel(DocumentViewMode.Folder, folderPaths: visible), inbox));
    }
}
