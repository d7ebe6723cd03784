/*
 * Tests importing files into the library, the trash, and backup and restore. Each test works in
 * TempFolder directories, whose File helper creates a file at a relative path, optionally with
 * content, and returns its full path. The assertions check both the returned paths and what is
 * left on disk.
 */
using System.IO.Compression;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Tests;

public sealed class LibraryFileTests
{
    /// <summary>
    /// Builds a folder or file DocumentItem depending on what exists at the path, relative to the
    /// given root.
    /// </summary>
    private static DocumentItem Item(string path, string root) =>
        Directory.Exists(path)
            ? DocumentItem.FromDirectoryInfo(new DirectoryInfo(path), root)
            : DocumentItem.FromFileInfo(new FileInfo(path), root);

    [Fact]
    public async Task ImportCopiesIntoTheActiveFolderAndNumbersNameClashes()
    {
        using var source = new TempFolder();
        using var library = new TempFolder();
        var target = Path.Combine(library.Path, "Eingang");
        library.File("Eingang/Rechnung.pdf", "alt");
        var pdf = source.File("Rechnung.pdf", "neu");
        var note = source.File("Notiz.txt");
        var hidden = source.File(".versteckt");

        // Input: the same PDF twice, a normal file, a dot-file and a missing path. Only one PDF
        // copy and the note are imported; the duplicate, the hidden file and the missing path are
        // left out.
        var imported = await new DocumentLibraryService().ImportAsync([pdf, pdf, note, hidden, pdf + ".fehlt"], target, CancellationToken.None);

        // The existing Rechnung.pdf in the target forces the numbered name "Rechnung (2).pdf".
        Assert.Equal([Path.Combine(target, "Rechnung (2).pdf"), Path.Combine(target, "Notiz.txt")], imported);
        Assert.Equal("neu", File.ReadAllText(imported[0]));
        // The old file keeps its content and the source still exists, so import copies rather than
        // moves, and no ".dptmp-" temporary file remains.
        Assert.Equal("alt", File.ReadAllText(Path.Combine(target, "Rechnung.pdf")));
        Assert.True(File.Exists(pdf));
        Assert.DoesNotContain(Directory.GetFiles(target), path => path.Contains(".dptmp-"));
    }

    [Fact]
    public async Task TrashMovesRestoresUnderANewNameAndDeletesPermanently()
    {
        using var library = new TempFolder();
        var trash = new TrashService();
        var file = library.File("Akten/Vertrag.pdf", "Vertrag");
        var folder = Path.Combine(library.Path, "Alt");
        library.File("Alt/innen.txt");

        // Both a file and a folder go to the trash; the listing then shows two entries, with the
        // folder flagged as a directory.
        var fileItem = await trash.MoveToTrashAsync(Item(file, library.Path), library.Path, CancellationToken.None);
        await trash.MoveToTrashAsync(Item(folder, library.Path), library.Path, CancellationToken.None);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));

        var listed = await trash.GetItemsAsync(library.Path, CancellationToken.None);
        Assert.Equal(2, listed.Count);
        Assert.True(listed.Single(item => item.Name == "Alt").IsDirectory);

        // A new file at the original path forces the restore to "Vertrag (wiederhergestellt
        // 2).pdf", which holds the trashed content.
        library.File("Akten/Vertrag.pdf", "neuer Vertrag");
        var restored = await trash.RestoreAsync(listed.Single(item => item.Id == fileItem.Id), library.Path, CancellationToken.None);
        Assert.Equal(Path.Combine(library.Path, "Akten", "Vertrag (wiederhergestellt 2).pdf"), restored);
        Assert.Equal("Vertrag", File.ReadAllText(restored));

        var remaining = Assert.Single(await trash.GetItemsAsync(library.Path, CancellationToken.None));
        await trash.DeletePermanentlyAsync(remaining, library.Path, CancellationToken.None);
        Assert.Empty(await trash.GetItemsAsync(library.Path, CancellationToken.None));
        // After permanent deletion, the trash folder under the internal directory is empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(library.Path, TrashService.InternalDirectoryName, "Papierkorb")));
    }

    [Fact]
    public async Task TrashRefusesFilesOutsideTheLibraryAndForgedEntries()
    {
        using var library = new TempFolder();
        using var outside = new TempFolder();
        var trash = new TrashService();
        var foreign = outside.File("fremd.txt");

        // Moving a file from outside the library to the trash throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => trash.MoveToTrashAsync(Item(foreign, outside.Path), library.Path, CancellationToken.None));
        var item = await trash.MoveToTrashAsync(Item(library.File("a.txt"), library.Path), library.Path, CancellationToken.None);

        // Records changed with `with` (a foreign original path, a foreign trashed path, a name
        // containing "..") are refused with InvalidDataException, and both files remain.
        await Assert.ThrowsAsync<InvalidDataException>(() => trash.RestoreAsync(item with { OriginalPath = foreign }, library.Path, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => trash.DeletePermanentlyAsync(item with { TrashedPath = foreign }, library.Path, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => trash.DeletePermanentlyAsync(item with { Name = "../a.txt" }, library.Path, CancellationToken.None));
        Assert.True(File.Exists(foreign));
        Assert.True(File.Exists(item.TrashedPath));

        // A broken trash.json next to the trashed file gives an empty listing instead of an
        // exception.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(item.TrashedPath)!, "trash.json"), "{ kaputt");
        Assert.Empty(await trash.GetItemsAsync(library.Path, CancellationToken.None));
    }

    [Fact]
    public async Task BackupRestoresFilesAndMetadataIntoAnotherFolder()
    {
        using var library = new TempFolder();
        using var restoreTarget = new TempFolder();
        var invoice = Item(library.File("Rechnungen/2024/R-17.pdf", "PDF"), library.Path);
        invoice.IsFavorite = true;
        invoice.Tags = "Steuer";
        invoice.Notes = "bezahlt";
        var letter = Item(library.File("Brief.txt", "Hallo"), library.Path);
        var archive = Path.Combine(library.Path, "sicherung.dpbackup");

        // The backup holds a nested file with favourite, tags and notes; restoring it into another
        // folder recreates the path and returns the metadata keyed by relative path.
        await new BackupService().CreateAsync(library.Path, [invoice, letter], archive, null, CancellationToken.None);
        var manifest = await new BackupService().RestoreAsync(archive, restoreTarget.Path, null, CancellationToken.None);

        Assert.Equal("PDF", File.ReadAllText(Path.Combine(restoreTarget.Path, "Rechnungen", "2024", "R-17.pdf")));
        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(restoreTarget.Path, "Brief.txt")));
        var metadata = manifest.Documents.Single(entry => entry.RelativePath.EndsWith("R-17.pdf"));
        Assert.True(metadata.IsFavorite);
        Assert.Equal(("Steuer", "bezahlt"), (metadata.Tags, metadata.Notes));
        // Writing a backup to an existing archive path throws IOException.
        await Assert.ThrowsAsync<IOException>(() => new BackupService().CreateAsync(library.Path, [letter], archive, null, CancellationToken.None));
    }

    [Fact]
    public async Task RestoreRefusesForeignArchivesUnsafePathsAndExistingFiles()
    {
        using var folder = new TempFolder();
        var target = Path.Combine(folder.Path, "ziel");
        var backup = new BackupService();

        // Builds a zip with a manifest at "_DokumentenPilot/backup.json" plus the given entries,
        // each containing "x".
        string Archive(string name, string manifest, params string[] entries)
        {
            var path = Path.Combine(folder.Path, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(zip.CreateEntry("_DokumentenPilot/backup.json").Open())) writer.Write(manifest);
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write("x");
            }
            return path;
        }

        const string valid = """{ "FormatVersion": 1, "Product": "DokumentenPilot", "Documents": [] }""";
        // Refused: a different product name, a newer FormatVersion, and an entry that climbs out
        // with "..". The checks after it show that nothing is written, not even the valid
        // "gut.txt".
        await Assert.ThrowsAsync<InvalidDataException>(() => backup.RestoreAsync(Archive("fremd.zip", """{ "FormatVersion": 1, "Product": "Anderes", "Documents": [] }"""), target, null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => backup.RestoreAsync(Archive("neu.zip", """{ "FormatVersion": 2, "Product": "DokumentenPilot", "Documents": [] }"""), target, null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => backup.RestoreAsync(Archive("flucht.zip", valid, "Dokumente/gut.txt", "Dokumente/../../boese.txt"), target, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(target, "gut.txt")));
        Assert.False(File.Exists(Path.Combine(folder.Path, "boese.txt")));

        // An existing "b.txt" makes the restore fail with IOException, and "a.txt" is not written
        // either, so conflicts are found before any file is extracted.
        File.WriteAllText(Path.Combine(target, "b.txt"), "eigen");
        await Assert.ThrowsAsync<IOException>(() => backup.RestoreAsync(Archive("konflikt.zip", valid, "Dokumente/a.txt", "Dokumente/b.txt"), target, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(target, "a.txt")));
        Assert.Equal("eigen", File.ReadAllText(Path.Combine(target, "b.txt")));
    }
}
