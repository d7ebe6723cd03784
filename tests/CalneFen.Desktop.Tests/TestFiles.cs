/*
 * Test helpers: TempFolder gives each test a unique folder under the system temp path and writes
 * plain files or PDFs into it, TestPdf builds small PDFs by hand, and TestAppPaths points AppPaths
 * at a TempFolder. TestFontResolver is installed when the test assembly loads so PDFsharp can draw
 * text off Windows.
 */
using System.Text;

namespace CalneFen.Desktop.Tests;

/// <summary>A temporary folder per test and small hand-written PDFs with real text objects.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // A GUID without dashes keeps folders unique across tests and runs.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dp-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string relativePath, string content = "Inhalt")
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        // Parent folders are created so relative paths with subfolders work in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Pdf(string relativePath, params string[] pageTexts)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllBytes(full, TestPdf.Create(pageTexts));
        return full;
    }

    public void Dispose()
    {
        // An IOException is swallowed so a file still held open does not fail an otherwise passing
        // test.
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}

internal static class TestPdf
{
    /// <summary>One A4 page per text, each text one Helvetica text object at (72, 700).</summary>
    public static byte[] Create(params string[] pageTexts)
    {
        // Objects are numbered from 1 in list order: 1 is the catalog, 2 the page tree, 3 the
        // font; page i then gets 4 + 2i and its content stream 5 + 2i, so two pages have pages 4
        // and 6 with contents 5 and 7.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pageTexts.Select((_, i) => $"{4 + (i * 2)} 0 R")) + $"] /Count {pageTexts.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        foreach (var text in pageTexts)
        {
            // Before the page is added, Count is one less than the page's own number, so Count + 2
            // is the number the content stream gets next.
            var contentNumber = objects.Count + 2;
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentNumber} 0 R >>");
            var stream = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
            // The stream is ASCII, so its character count equals the byte length PDF requires in
            // /Length.
            objects.Add($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset of each object's start is recorded for the cross-reference table.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        // The xref counts object 0 as well, the free entry, so it lists one more than the objects.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, a 5-digit generation and n, padded to the fixed 20-byte
        // form readers expect.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

/// <summary>Tests that touch the program's data folder run one after another.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection;

internal static class TestAppPaths
{
    // AppPaths takes its folders from the user's profile: point the profile at the test's folder.
    public static CalneFen.Desktop.Services.AppPaths Create(TempFolder folder)
    {
        // The variable is process-wide, which is why tests that call this run in the AppData
        // collection with parallel runs off.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.Path);
        return new CalneFen.Desktop.Services.AppPaths();
    }
}

/// <summary>PDFsharp finds no fonts on Linux: every family is drawn with DejaVu Sans here.</summary>
internal sealed class TestFontResolver : PdfSharp.Fonts.IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";

    /// <summary>
    /// The module initializer runs when the test assembly loads, before any test draws a font.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        // On Windows the resolver is left alone.
        if (!OperatingSystem.IsWindows()) PdfSharp.Fonts.GlobalFontSettings.FontResolver = new TestFontResolver();
    }

    /// <summary>
    /// Family and italic are ignored; only bold picks a different face.
    /// </summary>
    public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "DejaVuSans-Bold" : "DejaVuSans");

    /// <summary>
    /// The face name from ResolveTypeface becomes the file name in the DejaVu folder.
    /// </summary>
    public byte[] GetFont(string faceName) => System.IO.File.ReadAllBytes(Folder + faceName + ".ttf");
}
