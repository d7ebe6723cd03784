using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using PdfSharp.Pdf.IO;

namespace CalneFen.Desktop.Tests;

public sealed class PdfToolTests
{
    private readonly PdfService _pdf = new();

    private static int PageCount(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    [Fact]
    public async Task MergeSplitRotateAndExtractProduceTheExpectedPages()
    {
        using var folder = new TempFolder();
        var first = folder.Pdf("a.pdf", "Eins", "Zwei");
        var second = folder.Pdf("b.pdf", "Drei");
        var merged = Path.Combine(folder.Path, "zusammen.pdf");

        await _pdf.MergeAsync([first, second], merged, CancellationToken.None);
        Assert.Equal(3, PageCount(merged));

        var parts = await _pdf.SplitAsync(merged, Path.Combine(folder.Path, "teile"), CancellationToken.None);
        Assert.Equal(3, parts.Count);
        Assert.All(parts, part => Assert.Equal(1, PageCount(part)));
        Assert.EndsWith("zusammen - Seite 003.pdf", parts[2]);

        var rotated = Path.Combine(folder.Path, "gedreht.pdf");
        await _pdf.RotateAsync(first, rotated, -90, CancellationToken.None);
        using (var document = PdfReader.Open(rotated, PdfDocumentOpenMode.Import))
        {
            Assert.All(document.Pages.Cast<PdfSharp.Pdf.PdfPage>(), page => Assert.Equal(270, page.Rotate));
        }

        var extracted = Path.Combine(folder.Path, "auszug.pdf");
        await _pdf.ExtractPagesAsync(merged, extracted, PdfService.ParsePageSelection("3, 1-1"), CancellationToken.None);
        Assert.Equal(2, PageCount(extracted));
        var texts = await new PdfDirectEditService().GetTextObjectsAsync(extracted, 0, CancellationToken.None);
        Assert.Equal("Drei", Assert.Single(texts).Text);
    }

    [Fact]
    public async Task PdfOperationsRefuseBadInputAndNeverReplaceTheOriginal()
    {
        using var folder = new TempFolder();
        var source = folder.Pdf("a.pdf", "Eins");
        var output = Path.Combine(folder.Path, "neu.pdf");

        await Assert.ThrowsAsync<ArgumentException>(() => _pdf.MergeAsync([source, folder.File("notiz.txt")], output, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => _pdf.RotateAsync(source, source, 90, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _pdf.RotateAsync(source, output, 45, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _pdf.ExtractPagesAsync(source, output, [2], CancellationToken.None));
        Assert.Throws<FormatException>(() => PdfService.ParsePageSelection("1, 4-2"));
        Assert.False(File.Exists(output));
        Assert.Empty(Directory.GetFiles(folder.Path, "*.tmp"));
    }

    [Fact]
    public async Task SavedPdfWithOnlyAUserPasswordKeepsItsRestrictionsForThatPassword()
    {
        using var folder = new TempFolder();
        var source = folder.Pdf("a.pdf", "Eins");
        var output = Path.Combine(folder.Path, "geschützt.pdf");

        await _pdf.ComposePagesAsync([new PdfPageSelection(source, 0, 0)], output, string.Empty, false,
            new PdfDocumentOptions(UserPassword: "lesen", PermitPrint: false, PermitCopy: false), CancellationToken.None);

        using (PdfReader.Open(output, "lesen", PdfDocumentOpenMode.Import)) { }
        Assert.Throws<PdfReaderException>(() => PdfReader.Open(output, "lesen", PdfDocumentOpenMode.Modify));
    }

    [Fact]
    public async Task DirectEditListsAndReplacesThePdfsOwnText()
    {
        using var folder = new TempFolder();
        var path = folder.Pdf("brief.pdf", "Rechnung 2024", "Seite zwei");
        var service = new PdfDirectEditService();

        var objects = await service.GetTextObjectsAsync(path, 0, CancellationToken.None);
        var original = Assert.Single(objects);
        Assert.Equal("Rechnung 2024", original.Text);
        Assert.InRange(original.X, 0.1, 0.14);

        await service.ReplaceTextAsync(path, 0, original.MemberPaths, "Angebot 2025", null, CancellationToken.None);

        var changed = Assert.Single(await service.GetTextObjectsAsync(path, 0, CancellationToken.None));
        Assert.Equal("Angebot 2025", changed.Text);
        Assert.Equal("Seite zwei", Assert.Single(await service.GetTextObjectsAsync(path, 1, CancellationToken.None)).Text);

        await service.RemoveTextAsync(path, 0, changed.MemberPaths, CancellationToken.None);
        Assert.Empty(await service.GetTextObjectsAsync(path, 0, CancellationToken.None));
    }

    [Fact]
    public async Task DirectEditRefusesEmptyTextUnknownObjectsAndMissingPages()
    {
        using var folder = new TempFolder();
        var path = folder.Pdf("brief.pdf", "Text");
        var before = File.ReadAllBytes(path);
        var service = new PdfDirectEditService();

        await Assert.ThrowsAsync<ArgumentException>(() => service.ReplaceTextAsync(path, 0, ["0"], " ", null, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ReplaceTextAsync(path, 0, ["x.1"], "Neu", null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveTextAsync(path, 0, ["7"], CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GetTextObjectsAsync(path, 3, CancellationToken.None));
        Assert.Equal(before, File.ReadAllBytes(path));
    }
}
