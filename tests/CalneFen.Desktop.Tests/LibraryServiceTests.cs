/*
 * Tests the document index, search, import of backup metadata, file operations, folder watching,
 * saving the virtual workspace, and the folder-tree and path-abbreviation helpers. The index tests
 * give DocumentIndexService app paths inside a temporary folder and reopen a fresh instance to
 * show that metadata was persisted. The file-operation tests follow one folder through several
 * name clashes.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Tests;

/// <summary>
/// xUnit runs tests in the same collection one after another, not in parallel.
/// </summary>
[Collection("AppData")]
public sealed class LibraryServiceTests
{
    /// <summary>
    /// Builds a file DocumentItem relative to the library root.
    /// </summary>
    private static DocumentItem Item(string path, string root) => DocumentItem.FromFileInfo(new FileInfo(path), root);

    [Fact]
    public async Task FullIndexCountsAndListsTheTreeAndMetadataSurvivesMoveAndReload()
    {
        using var data = new TempFolder();
        using var library = new TempFolder();
        var paths = TestAppPaths.Create(data);
        var invoice = library.File("Rechnungen/R-1.pdf");
        library.File("Rechnungen/2024/R-2.pdf");
        library.File("Brief.txt");
        // The file under ".calnefen" is not counted: indexing reports 3 documents (R-1, R-2,
        // Brief), not 4.
        library.File(".calnefen/Papierkorb/x/alt.pdf");

        using (var index = new DocumentIndexService(paths))
        {
            await index.InitializeAsync(CancellationToken.None);
            var progress = new List<DocumentScanProgress>();
            // SynchronousProgress records reports on the calling thread, so the last one can be
            // checked right after the call; Progress<T> would post them later.
            var full = await index.IndexLibraryFullyAsync(library.Path, true, true, new SynchronousProgress<DocumentScanProgress>(progress.Add), CancellationToken.None);
            Assert.Equal(3, full.IndexedDocuments);
            Assert.Equal(3, await index.CountDocumentsAsync(library.Path, CancellationToken.None));
            // Counting under "Rechnungen" includes its subfolder 2024, so R-1 and R-2 give 2.
            Assert.Equal(2, await index.CountDocumentsAsync(Path.Combine(library.Path, "Rechnungen"), CancellationToken.None));
            Assert.Equal(3, progress[^1].TotalDocuments);

            var document = Item(invoice, library.Path);
            await index.SetFavoriteAsync(document, true);
            await index.SetNotesAndTagsAsync(document, "Steuer Strom", "Überweisung offen");
            Assert.True(document.IsFavorite);
            var moved = Path.Combine(library.Path, "Archiv", "R-1.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
            // The file is moved on disk first, then MovePathAsync carries its index entry to the
            // new path.
            File.Move(invoice, moved);
            await index.MovePathAsync(invoice, moved);
        }

        // A new instance with the same paths shows that favourite, tags, notes, the moved path and
        // the relative folder "Archiv" were stored.
        using var reopened = new DocumentIndexService(paths);
        var cached = await reopened.LoadCachedDocumentsAsync(library.Path, 10, CancellationToken.None);
        var restored = Assert.Single(cached, item => item.Name == "R-1.pdf");
        Assert.Equal(Path.Combine(library.Path, "Archiv", "R-1.pdf"), restored.FullPath);
        Assert.Equal("Archiv", restored.RelativeFolder);
        Assert.True(restored.IsFavorite);
        Assert.Equal(("Steuer Strom", "Überweisung offen"), (restored.Tags, restored.Notes));

        var fresh = Item(restored.FullPath, library.Path);
        // A freshly built item picks up its tags from the index.
        await reopened.EnrichFromExistingIndexAsync([fresh], CancellationToken.None);
        Assert.Equal("Steuer Strom", fresh.Tags);

        File.Delete(Path.Combine(library.Path, "Brief.txt"));
        // After Brief.txt is deleted, a full re-index reports 2 documents and still keeps R-1's
        // favourite flag.
        var again = await reopened.IndexLibraryFullyAsync(library.Path, true, true, null, CancellationToken.None);
        Assert.Equal(2, again.IndexedDocuments);
        Assert.True((await reopened.LoadCachedDocumentsAsync(library.Path, 10, CancellationToken.None)).Single(item => item.Name == "R-1.pdf").IsFavorite);
    }

    [Fact]
    public async Task SearchFindsByNameTagNoteAndOcrTextWithAllTerms()
    {
        using var data = new TempFolder();
        using var library = new TempFolder();
        using var index = new DocumentIndexService(TestAppPaths.Create(data));
        var gas = Item(library.File("Gas.pdf"), library.Path);
        var power = Item(library.File("Strom.pdf"), library.Path);
        // Both files are indexed first; Gas gets tags and notes, Strom gets OCR text.
        await index.EnrichAndSynchronizeAsync([gas, power], CancellationToken.None);
        await index.SetNotesAndTagsAsync(gas, "Nebenkosten", "Zählerstand März");
        await index.SetOcrTextAsync(power, "Abschlag NEBENKOSTEN 2024");

        // Search ignores case and looks at file name, tags, notes and OCR text, and every term
        // must match. Example: "strom 2024" finds Strom.pdf (name and OCR), but "gas 2024" finds
        // nothing because Gas.pdf has no "2024". Order() is needed because the result order is not
        // fixed.
        Assert.Equal([gas.FullPath, power.FullPath], (await index.SearchAsync("nebenkosten", CancellationToken.None)).Order());
        Assert.Equal([gas.FullPath], await index.SearchAsync("zählerSTAND", CancellationToken.None));
        Assert.Equal([power.FullPath], await index.SearchAsync("strom 2024", CancellationToken.None));
        Assert.Empty(await index.SearchAsync("gas 2024", CancellationToken.None));
    }

    [Fact]
    public async Task BackupMetadataIsImportedByRelativePathAndLocalTime()
    {
        using var data = new TempFolder();
        using var library = new TempFolder();
        using var index = new DocumentIndexService(TestAppPaths.Create(data));
        var opened = new DateTime(2024, 5, 1, 9, 30, 0, DateTimeKind.Local);
        // The metadata is keyed by the relative path "Akten/V.pdf", and the file is created only
        // after the import. Enriching then supplies favourite, tags, notes, invoice number, the
        // local last-opened time and the e-invoice flag.
        var manifest = new BackupManifest { Documents = [new BackupDocumentMetadata(Path.Combine("Akten", "V.pdf"), true, "Vertrag", "läuft", opened, true, "RE-7")] };

        await index.ImportBackupMetadataAsync(library.Path, manifest, CancellationToken.None);

        var document = Item(library.File("Akten/V.pdf"), library.Path);
        await index.EnrichFromExistingIndexAsync([document], CancellationToken.None);
        Assert.True(document.IsFavorite);
        Assert.Equal(("Vertrag", "läuft", "RE-7"), (document.Tags, document.Notes, document.InvoiceNumber));
        Assert.Equal(opened, document.LastOpenedLocal);
        Assert.True(document.IsEInvoice);
    }

    [Fact]
    public async Task FileOperationsResolveClashesKeepExtensionsAndRefuseFolderIntoItself()
    {
        using var folder = new TempFolder();
        var operations = new DocumentOperationsService();
        var source = folder.File("Eingang/Rechnung.pdf", "neu");
        folder.File("Ablage/Rechnung.pdf", "alt");
        var target = Path.Combine(folder.Path, "Ablage");

        // Name clashes are numbered: the copy into a folder that already has Rechnung.pdf gets
        // "(2)", and the later move gets "(3)".
        var copy = await operations.CopyToFolderAsync(Item(source, folder.Path), target);
        Assert.Equal(Path.Combine(target, "Rechnung (2).pdf"), copy);
        var moved = await operations.MoveToFolderAsync(Item(source, folder.Path), target);
        Assert.Equal(Path.Combine(target, "Rechnung (3).pdf"), moved);
        Assert.False(File.Exists(source));

        // Rename keeps the file's own extension: "Strom Mai.PDF" becomes "Strom Mai.pdf". A name
        // without an extension gets ".pdf" and, on a clash, "(2)". A name containing "/" throws
        // ArgumentException.
        var renamed = await operations.RenameAsync(Item(moved, folder.Path), "Strom Mai.PDF");
        Assert.Equal(Path.Combine(target, "Strom Mai.pdf"), renamed);
        var clash = await operations.RenameAsync(Item(copy, folder.Path), "Strom Mai");
        Assert.Equal(Path.Combine(target, "Strom Mai (2).pdf"), clash);
        await Assert.ThrowsAsync<ArgumentException>(() => operations.RenameAsync(Item(clash, folder.Path), "a/b"));

        // Creating an existing folder name gives "Ablage (2)"; moving a folder into its own
        // subfolder, or copying it into itself, throws IOException.
        var created = await operations.CreateFolderAsync(folder.Path, "Ablage");
        Assert.Equal(Path.Combine(folder.Path, "Ablage (2)"), created);
        await Assert.ThrowsAsync<IOException>(() => operations.MoveDirectoryToFolderAsync(target, Path.Combine(target, "Unter")));
        await Assert.ThrowsAsync<IOException>(() => operations.CopyDirectoryToFolderAsync(target, target));

        // Ablage now holds Rechnung.pdf, Strom Mai.pdf and Strom Mai (2).pdf, so both the copy and
        // the moved folder have 3 files. The move clashes with Ablage and Ablage (2) and becomes
        // "Ablage (3)".
        var copiedFolder = await operations.CopyDirectoryToFolderAsync(target, created);
        Assert.Equal(3, Directory.GetFiles(copiedFolder).Length);
        var movedFolder = await operations.MoveDirectoryToFolderAsync(copiedFolder, folder.Path);
        Assert.Equal(Path.Combine(folder.Path, "Ablage (3)"), movedFolder);
        Assert.Equal(3, Directory.GetFiles(movedFolder).Length);
    }

    [Fact]
    public async Task FolderWatchingReportsAnOutsideChangeOnce()
    {
        using var library = new TempFolder();
        using var watcher = new FolderWatchService();
        // Interlocked is used because the event may fire on another thread; the semaphore lets the
        // test wait for the first raise.
        var raised = 0;
        var signal = new SemaphoreSlim(0);
        watcher.LibraryChanged += (_, _) => { Interlocked.Increment(ref raised); signal.Release(); };

        watcher.WatchInBackground(library.Path, includeSubdirectories: true);
        // The delay gives the background watcher time to start before files are created.
        await Task.Delay(500);
        library.File("Neu/eins.pdf");
        library.File("Neu/zwei.pdf");

        // Two files created close together must be reported as one change: 2 s after the first
        // signal the count is still 1.
        Assert.True(await signal.WaitAsync(TimeSpan.FromSeconds(10)));
        await Task.Delay(2000);
        Assert.Equal(1, raised);

        // After Stop, a new file raises nothing.
        watcher.Stop();
        library.File("danach.pdf");
        await Task.Delay(2000);
        Assert.Equal(1, raised);
    }

    [Fact]
    public void VirtualWorkspaceIsSavedAndLoadedBack()
    {
        using var data = new TempFolder();
        // Only the call's effect matters here; its return value is not used.
        TestAppPaths.Create(data);
        var service = new VirtualWorkspaceService();
        var state = service.Load();
        // The first Load yields exactly one surface.
        var board = Assert.Single(state.Surfaces);
        board.Name = "Steuer 2024";
        board.ViewMode = VirtualWorkspaceViewMode.Details;
        var folder = new VirtualWorkspaceItem { Kind = VirtualWorkspaceItemKind.VirtualFolder, DisplayName = "Belege" };
        board.Items.Add(folder);
        // The file item points to its virtual folder through ParentId; the round trip must keep
        // the surface id, name and view mode, this parent link and LastSurfaceId.
        board.Items.Add(new VirtualWorkspaceItem { Kind = VirtualWorkspaceItemKind.File, ParentId = folder.Id, TargetPath = "/x/beleg.pdf" });
        state.LastSurfaceId = board.Id;

        service.Save(state);
        var loaded = new VirtualWorkspaceService().Load();

        var surface = Assert.Single(loaded.Surfaces);
        Assert.Equal((board.Id, "Steuer 2024", VirtualWorkspaceViewMode.Details), (surface.Id, surface.Name, surface.ViewMode));
        Assert.Equal(folder.Id, surface.Items.Single(item => item.Kind == VirtualWorkspaceItemKind.File).ParentId);
        Assert.Equal(board.Id, loaded.LastSurfaceId);
    }

    [Fact]
    public void FolderTreeAndAddressHelpers()
    {
        // A node built as here starts with one placeholder child. ReplaceChildren swaps it for
        // real children, marks the children as loaded and clears IsLoading.
        var node = new FolderTreeNode("C:", "C:\\", false, true);
        Assert.True(Assert.Single(node.Children).IsPlaceholder);
        node.IsLoading = true;
        node.ReplaceChildren([new FolderTreeNode("Daten", "C:\\Daten")]);
        Assert.True(node.ChildrenLoaded);
        Assert.False(node.IsLoading);
        Assert.False(Assert.Single(node.Children).IsPlaceholder);

        // Abbreviate returns "" for empty input and returns the path unchanged when the limit
        // equals its length. Here a limit of 27 plus the root length keeps the root, "…" and the
        // last three segments; adding "Dokumente" would need 10 more characters.
        Assert.Equal(string.Empty, PathDisplayService.Abbreviate("", 20));
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        var separator = Path.DirectorySeparatorChar;
        var longPath = Path.Combine(root, "Users", "Max", "Dokumente", "Kunden", "2024", "Rechnungen");
        Assert.Equal($"{root.TrimEnd(separator)}{separator}…{separator}Kunden{separator}2024{separator}Rechnungen", PathDisplayService.Abbreviate(longPath, 27 + root.Length));
        Assert.Equal(longPath, PathDisplayService.Abbreviate(longPath, longPath.Length));
    }
}

/// <summary>
/// An IProgress that calls the delegate at once on the reporting thread.
/// </summary>
internal sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
