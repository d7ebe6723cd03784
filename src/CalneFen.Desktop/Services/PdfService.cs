/*
 * Builds new PDF files from existing PDFs, images or blank pages, and never changes a source file.
 * Each public operation checks its inputs and runs on a thread-pool task. It then imports pages
 * from sources opened in import mode, or draws pages, into a fresh in-memory document, and hands
 * that document to SaveAtomically. EnsureOutputDoesNotReplaceInput runs before any work, so an
 * existing target or a path equal to a source is rejected early. SaveAtomically repeats the
 * no-overwrite rule when the file is moved into place. Page edits, footers and metadata or
 * encryption are drawn or set on the output document before it is saved.
 */
using CalneFen.Desktop.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfDocumentOptions = CalneFen.Desktop.Models.PdfDocumentOptions;
using System.IO;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Non-destructive PDF operations. Output is written through a temporary sibling file and atomically moved
/// only after the document has been saved.
/// </summary>
public sealed class PdfService
{
    /// <summary>
    /// Shortest overload: no footer text, no page numbers, and the default options below.
    /// </summary>
    public Task ComposePagesAsync(IReadOnlyList<PdfPageSelection> pages, string outputPath, CancellationToken cancellationToken)
    {
        return ComposePagesAsync(pages, outputPath, string.Empty, false, cancellationToken);
    }

    public Task ComposePagesAsync(
        IReadOnlyList<PdfPageSelection> pages,
        string outputPath,
        string footerText,
        bool addPageNumbers,
        CancellationToken cancellationToken)
    {
        // Default options have every text field blank, so ApplyDocumentOptions sets only the
        // creator field and returns before encryption; the boolean flags are not read in that
        // case.
        return ComposePagesAsync(
            pages,
            outputPath,
            footerText,
            addPageNumbers,
            new PdfDocumentOptions(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, true, true, true, false),
            cancellationToken);
    }

    /// <summary>
    /// Builds one PDF from a list of page selections that may mix several source files and repeat
    /// pages. Pages keep the list order, and each one gets its rotation and edits. Footers are
    /// drawn after every page is added, so the "n/total" numbering knows the final count.
    /// </summary>
    public Task ComposePagesAsync(
        IReadOnlyList<PdfPageSelection> pages,
        string outputPath,
        string footerText,
        bool addPageNumbers,
        PdfDocumentOptions options,
        CancellationToken cancellationToken)
    {
        // The token passed to Task.Run cancels the work before it starts; the loops below check it
        // again while pages are processed.
        return Task.Run(() =>
        {
            if (pages.Count == 0)
            {
                throw new ArgumentException("Das neue PDF muss mindestens eine Seite enthalten.");
            }

            // Each source file is opened once even if many selections point to it; the comparison
            // ignores case, to match the dictionary lookup below.
            var inputs = pages.Select(item => item.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (inputs.Any(path => !File.Exists(path)))
            {
                throw new FileNotFoundException("Mindestens ein Quelldokument wurde nicht gefunden.");
            }

            // Checked before any source is opened, so a bad target fails fast without reading the
            // inputs.
            EnsureOutputDoesNotReplaceInput(inputs, outputPath);

            // This dictionary owns the opened sources; the finally block disposes them whether or
            // not saving succeeds. They must stay open until the output is saved, because imported
            // pages are read from them.
            var documents = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var input in inputs)
                {
                    // Import mode is the mode PdfSharp needs for copying pages into another
                    // document with AddPage.
                    documents[input] = PdfSharp.Pdf.IO.PdfReader.Open(input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                }

                using var output = new PdfDocument();
                foreach (var selection in pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = documents[selection.SourcePath];
                    // The selection may refer to a page index that no longer exists in the source
                    // on disk, for example after the source was replaced with a shorter file.
                    if (selection.ZeroBasedPageIndex < 0 || selection.ZeroBasedPageIndex >= source.PageCount)
                    {
                        throw new ArgumentOutOfRangeException(nameof(pages), "Eine ausgewählte PDF-Seite existiert nicht mehr.");
                    }

                    var page = output.AddPage(source.Pages[selection.ZeroBasedPageIndex]);
                    // Brings any integer into 0..359. Example: -90 gives (-90 % 360) = -90, plus
                    // 360 = 270, and 270 % 360 = 270; 450 gives 90.
                    var rotation = ((selection.Rotation % 360) + 360) % 360;
                    if (rotation is not (0 or 90 or 180 or 270))
                    {
                        throw new ArgumentOutOfRangeException(nameof(pages), "Seiten dürfen nur in 90-Grad-Schritten gedreht werden.");
                    }

                    // Added to the page's existing /Rotate value, so a source page already at 90
                    // with a selection of 270 ends at 0.
                    page.Rotate = (page.Rotate + rotation) % 360;

                    // Edits are drawn after the rotation is set; their normalized coordinates use
                    // the page's Width and Height as reported after the import.
                    AddPageEdits(page, selection.Edits, cancellationToken);
                }

                // Footer is drawn after metadata-free page work but before encryption options, so
                // it is part of the content that gets encrypted on save.
                AddFooterEdits(output, footerText, addPageNumbers, cancellationToken);
                ApplyDocumentOptions(output, options);

                SaveAtomically(output, outputPath);
            }
            finally
            {
                foreach (var document in documents.Values)
                {
                    document.Dispose();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Creates a document of blank pages; pageCount must be 1 to 500. Unknown or null formats fall
    /// back to A4 (210 × 297 mm). Recognized formats are A5, LETTER and A3, in any case and with
    /// surrounding spaces.
    /// </summary>
    public Task CreateBlankPdfAsync(string outputPath, int pageCount, string pageFormat, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (pageCount is < 1 or > 500)
            {
                throw new ArgumentOutOfRangeException(nameof(pageCount));
            }

            // Early, clearer error for an existing target; SaveAtomically would also refuse to
            // overwrite it when moving.
            if (File.Exists(outputPath))
            {
                throw new IOException("Die Zieldatei existiert bereits.");
            }

            using var document = new PdfDocument();
            for (var index = 0; index < pageCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = document.AddPage();
                switch ((pageFormat ?? string.Empty).Trim().ToUpperInvariant())
                {
                    case "A5":
                        page.Width = XUnit.FromMillimeter(148);
                        page.Height = XUnit.FromMillimeter(210);
                        break;
                    case "LETTER":
                        page.Width = XUnit.FromInch(8.5);
                        page.Height = XUnit.FromInch(11);
                        break;
                    case "A3":
                        page.Width = XUnit.FromMillimeter(297);
                        page.Height = XUnit.FromMillimeter(420);
                        break;
                    default:
                        page.Width = XUnit.FromMillimeter(210);
                        page.Height = XUnit.FromMillimeter(297);
                        break;
                }
            }

            // Also set again by ApplyDocumentOptions in the other operations; here no options are
            // applied, so it is set directly.
            document.Info.Creator = "DokumentenPilot";
            SaveAtomically(document, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Copies every page of the source into a new document and applies metadata and optional
    /// encryption. With no passwords in options the result is an unencrypted copy that carries the
    /// new metadata.
    /// </summary>
    public Task ProtectPdfAsync(
        string sourcePath,
        string outputPath,
        PdfDocumentOptions options,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Das PDF wurde nicht gefunden.", sourcePath);
            }

            EnsureOutputDoesNotReplaceInput([sourcePath], outputPath);
            using var input = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            using var output = new PdfDocument();
            foreach (var page in input.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.AddPage(page);
            }

            ApplyDocumentOptions(output, options);
            SaveAtomically(output, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// One page per image, sized to the image's size in points, with the image drawn edge to edge.
    /// Paths that do not exist are silently skipped, and duplicates (ignoring case) are used once.
    /// The call fails only if none are left.
    /// </summary>
    public Task CreatePdfFromImagesAsync(
        IReadOnlyList<string> imagePaths,
        string outputPath,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var inputs = imagePaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (inputs.Length == 0)
            {
                throw new FileNotFoundException("Es wurde kein lesbares Scanbild gefunden.");
            }

            EnsureOutputDoesNotReplaceInput(inputs, outputPath);
            using var output = new PdfDocument();
            foreach (var imagePath in inputs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var image = XImage.FromFile(imagePath);
                // A zero size would produce an invalid page, so it is rejected with the file name
                // in the message.
                if (image.PointWidth <= 0 || image.PointHeight <= 0)
                {
                    throw new InvalidDataException(
                        $"Das Scanbild '{Path.GetFileName(imagePath)}' hat keine gültige Größe.");
                }

                var page = output.AddPage();
                page.Width = XUnit.FromPoint(image.PointWidth);
                page.Height = XUnit.FromPoint(image.PointHeight);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
            }

            SaveAtomically(output, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Appends all pages of each source in list order. Only existing files with a .pdf extension
    /// (any case) count, and at least two distinct ones must remain after filtering; other entries
    /// are dropped silently.
    /// </summary>
    public Task MergeAsync(IReadOnlyList<string> sourcePaths, string outputPath, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var inputs = sourcePaths
                .Where(path => File.Exists(path) && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (inputs.Length < 2)
            {
                throw new ArgumentException("Bitte mindestens zwei PDF-Dateien auswählen.");
            }

            EnsureOutputDoesNotReplaceInput(inputs, outputPath);
            using var output = new PdfDocument();
            foreach (var input in inputs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each source is disposed right after its pages are imported, so only one source
                // is open at a time, unlike ComposePagesAsync.
                using var source = PdfSharp.Pdf.IO.PdfReader.Open(input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                foreach (var page in source.Pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.AddPage(page);
                }
            }

            // Two valid files can still both have zero pages; an empty output is not saved.
            if (output.PageCount == 0)
            {
                throw new IOException("Die ausgewählten PDFs enthalten keine importierbare Seite.");
            }

            SaveAtomically(output, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes each page of the source to its own file and returns the paths in page order. Names
    /// use a three-digit page number, e.g. page 7 of "Report.pdf" becomes "Report - Seite 007.pdf".
    /// GetUniquePath adds " (2)" and higher if that name is taken. A source with no pages yields an
    /// empty list, but the directory is still created.
    /// </summary>
    public Task<IReadOnlyList<string>> SplitAsync(string sourcePath, string outputDirectory, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Das PDF wurde nicht gefunden.", sourcePath);
            }

            Directory.CreateDirectory(outputDirectory);
            using var input = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var outputs = new List<string>();
            var baseName = Path.GetFileNameWithoutExtension(sourcePath);
            try
            {
                for (var pageIndex = 0; pageIndex < input.PageCount; pageIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var output = new PdfDocument();
                    output.AddPage(input.Pages[pageIndex]);
                    var outputPath = GetUniquePath(outputDirectory, $"{baseName} - Seite {pageIndex + 1:000}.pdf");
                    SaveAtomically(output, outputPath);
                    outputs.Add(outputPath);
                }
            }
            catch
            {
                foreach (var created in outputs)
                {
                    try
                    {
                        if (File.Exists(created)) File.Delete(created);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }

                throw;
            }

            return outputs;
        }, cancellationToken);
    }

    /// <summary>
    /// Rotates every page by the same amount, added to each page's existing rotation. A value that
    /// normalizes to 0 is rejected, e.g. 360 or -720, because it would change nothing.
    /// </summary>
    public Task RotateAsync(string sourcePath, string outputPath, int degrees, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Das PDF wurde nicht gefunden.", sourcePath);
            }

            EnsureOutputDoesNotReplaceInput([sourcePath], outputPath);
            var normalized = ((degrees % 360) + 360) % 360;
            if (normalized is not (90 or 180 or 270))
            {
                throw new ArgumentOutOfRangeException(nameof(degrees));
            }

            using var input = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            using var output = new PdfDocument();
            foreach (var page in input.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var imported = output.AddPage(page);
                imported.Rotate = (imported.Rotate + normalized) % 360;
            }

            SaveAtomically(output, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Copies the listed pages, in the order given, into a new file. Duplicates keep their first
    /// position: [3, 1, 3] gives pages 3 then 1. Every number must be within 1..PageCount of the
    /// source, which is opened first so that the range check can use its page count.
    /// </summary>
    public Task ExtractPagesAsync(
        string sourcePath,
        string outputPath,
        IReadOnlyList<int> oneBasedPages,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Das PDF wurde nicht gefunden.", sourcePath);
            }

            EnsureOutputDoesNotReplaceInput([sourcePath], outputPath);
            using var input = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var pages = oneBasedPages.Distinct().ToArray();
            if (pages.Length == 0)
            {
                throw new ArgumentException("Es wurde keine Seite ausgewählt.");
            }

            if (pages.Any(page => page < 1 || page > input.PageCount))
            {
                throw new ArgumentOutOfRangeException(nameof(oneBasedPages), $"Erlaubt sind Seiten 1 bis {input.PageCount}.");
            }

            using var output = new PdfDocument();
            foreach (var page in pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.AddPage(input.Pages[page - 1]);
            }

            SaveAtomically(output, outputPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Parses input such as "1, 3-5, 3" into [1, 3, 4, 5]: entries are split on commas, blank
    /// entries are skipped, and each page is kept once at its first position. A range may cover at
    /// most 10,001 pages, e.g. "1-10001"; reversed ranges, zero, non-numbers and forms like "-5"
    /// (which splits into an empty part) throw FormatException. Null or blank input gives an empty
    /// list. Page numbers are not checked against a document here.
    /// </summary>
    public static IReadOnlyList<int> ParsePageSelection(string input)
    {
        var result = new List<int>();
        var seen = new HashSet<int>();
        foreach (var rawPart in (input ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = rawPart.Split('-', StringSplitOptions.TrimEntries);
            if (parts.Length == 1 && int.TryParse(parts[0], out var single) && single > 0)
            {
                if (seen.Add(single))
                {
                    result.Add(single);
                }
            }
            else if (parts.Length == 2
                && int.TryParse(parts[0], out var start)
                && int.TryParse(parts[1], out var end)
                && start > 0
                && end >= start
                && end - start <= 10_000)
            {
                for (var page = start; page <= end; page++)
                {
                    if (seen.Add(page))
                    {
                        result.Add(page);
                    }
                }
            }
            else
            {
                throw new FormatException($"'{rawPart}' ist keine gültige Seite oder Seitenspanne.");
            }
        }

        return result.ToArray();
    }

    private static void AddFooterEdits(
        PdfDocument document,
        string footerText,
        bool addPageNumbers,
        CancellationToken cancellationToken)
    {
        // Nothing is drawn when there is neither text nor page numbering; otherwise text is cut to
        // 180 characters to stay on one line.
        var trimmedFooter = (footerText ?? string.Empty).Trim();
        if (trimmedFooter.Length == 0 && !addPageNumbers)
        {
            return;
        }

        if (trimmedFooter.Length > 180)
        {
            trimmedFooter = trimmedFooter[..180];
        }

        var font = new XFont("Arial", 9, XFontStyleEx.Regular);
        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = document.Pages[pageIndex];
            // Append mode draws on top of the imported page content instead of replacing it.
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            var width = page.Width.Point;
            var height = page.Height.Point;
            // Places the 15 pt boxes near the bottom edge: an A4 page 841.89 pt high gives 818.89.
            // Math.Max keeps the text on tiny pages.
            var baseline = Math.Max(8, height - 23);
            if (trimmedFooter.Length > 0)
            {
                // The text box starts 18 pt from the left and stops 110 pt before the right edge,
                // leaving room for the page number box.
                graphics.DrawString(
                    trimmedFooter,
                    font,
                    XBrushes.Black,
                    new XRect(18, baseline, Math.Max(20, width - 110), 15),
                    XStringFormats.TopLeft);
            }

            if (addPageNumbers)
            {
                // Right-aligned in an 82 pt box that starts 100 pt from the right edge, so the
                // number ends 18 pt from the edge, matching the left margin.
                graphics.DrawString(
                    $"Seite {pageIndex + 1}/{document.PageCount}",
                    font,
                    XBrushes.Black,
                    new XRect(Math.Max(18, width - 100), baseline, 82, 15),
                    XStringFormats.TopRight);
            }
        }
    }

    /// <summary>
    /// Draws user edits on top of a page. Edit positions and sizes are fractions (0..1) of the page
    /// width and height, converted to points here. Example on a 595 pt wide page: X 0.9 and Width
    /// 0.2 give x 535.5 and width 119, which is then cut to the 59.5 pt left before the edge. Width
    /// and height are at least 0.002 of the page, and the cut keeps at least 1 pt.
    /// </summary>
    internal static void AddPageEdits(PdfPage page, IReadOnlyList<PdfPageEdit> edits, CancellationToken cancellationToken)
    {
        if (edits is null || edits.Count == 0)
        {
            return;
        }

        using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        var pageWidth = page.Width.Point;
        var pageHeight = page.Height.Point;
        foreach (var edit in edits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var x = Math.Clamp(edit.X, 0, 1) * pageWidth;
            var y = Math.Clamp(edit.Y, 0, 1) * pageHeight;
            var width = Math.Clamp(edit.Width, 0.002, 1) * pageWidth;
            var height = Math.Clamp(edit.Height, 0.002, 1) * pageHeight;
            width = Math.Min(width, Math.Max(1, pageWidth - x));
            height = Math.Min(height, Math.Max(1, pageHeight - y));

            switch (edit.Kind)
            {
                // Text is word-wrapped inside the edit's box; font size is held to 6..72 pt.
                case PdfPageEditKind.Text:
                    DrawWrappedText(
                        graphics,
                        edit.Text,
                        new XRect(x, y, width, height),
                        Math.Clamp(edit.FontSize, 6, 72),
                        ParseColor(edit.Color, XColors.Black),
                        edit.Bold,
                        edit.Italic);
                    break;

                case PdfPageEditKind.Highlight:
                    // A plain six-digit color parses as fully opaque, and is then redrawn at alpha
                    // 92/255 so the text underneath stays visible. An eight-digit color with alpha
                    // below full keeps its own transparency.
                    var highlightColor = ParseColor(edit.Color, XColor.FromArgb(92, 255, 214, 0));
                    if (highlightColor.A >= 1)
                    {
                        highlightColor = XColor.FromArgb(92, highlightColor.R, highlightColor.G, highlightColor.B);
                    }
                    graphics.DrawRectangle(new XSolidBrush(highlightColor), x, y, width, height);
                    break;

                // Cover and Redaction only paint over the existing content; the content stays in
                // the page underneath the rectangle.
                case PdfPageEditKind.Cover:
                    graphics.DrawRectangle(XBrushes.White, x, y, width, height);
                    break;

                case PdfPageEditKind.Redaction:
                    graphics.DrawRectangle(XBrushes.Black, x, y, width, height);
                    break;

                case PdfPageEditKind.Drawing:
                    // A stroke needs at least two points. Points are normalized like the box but
                    // are not cut to it, and FontSize is reused as the pen width (0.5..12 pt).
                    if (edit.Points is { Count: > 1 })
                    {
                        var points = edit.Points.Select(point => new XPoint(
                            Math.Clamp(point.X, 0, 1) * pageWidth,
                            Math.Clamp(point.Y, 0, 1) * pageHeight)).ToArray();
                        var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.FontSize, 0.5, 12));
                        graphics.DrawLines(pen, points);
                    }
                    break;

                case PdfPageEditKind.Image:
                    // A missing image stops the whole operation instead of saving a page without
                    // it.
                    if (string.IsNullOrWhiteSpace(edit.ImagePath) || !File.Exists(edit.ImagePath))
                    {
                        throw new FileNotFoundException("Ein eingefügtes Bild wurde nicht mehr gefunden.", edit.ImagePath);
                    }

                    using (var image = XImage.FromFile(edit.ImagePath))
                    {
                        graphics.DrawImage(image, x, y, width, height);
                    }
                    break;

                case PdfPageEditKind.Underline:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 8));
                    graphics.DrawLine(pen, x, y + height, x + width, y + height);
                    break;
                }

                case PdfPageEditKind.Strikeout:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 8));
                    graphics.DrawLine(pen, x, y + height / 2, x + width, y + height / 2);
                    break;
                }

                case PdfPageEditKind.Rectangle:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 12));
                    graphics.DrawRectangle(pen, x, y, width, height);
                    break;
                }

                case PdfPageEditKind.Ellipse:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 12));
                    graphics.DrawEllipse(pen, x, y, width, height);
                    break;
                }

                case PdfPageEditKind.Line:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 12));
                    graphics.DrawLine(pen, x, y, x + width, y + height);
                    break;
                }

                case PdfPageEditKind.Arrow:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Red), Math.Clamp(edit.StrokeWidth, 0.5, 12));
                    graphics.DrawLine(pen, x, y, x + width, y + height);
                    // Arrowheads are two strokes at ±0.55 rad from the shaft direction. Head
                    // length is 12% of the shaft, held to 7..18 pt: a 100 pt shaft gives 12 pt, a
                    // 300 pt shaft gives 18.
                    var angle = Math.Atan2(height, width);
                    var head = Math.Max(7, Math.Min(18, Math.Sqrt(width * width + height * height) * 0.12));
                    var endX = x + width;
                    var endY = y + height;
                    graphics.DrawLine(pen, endX, endY, endX - head * Math.Cos(angle - 0.55), endY - head * Math.Sin(angle - 0.55));
                    graphics.DrawLine(pen, endX, endY, endX - head * Math.Cos(angle + 0.55), endY - head * Math.Sin(angle + 0.55));
                    break;
                }

                case PdfPageEditKind.Stamp:
                {
                    var stampColor = ParseColor(edit.Color, XColors.Red);
                    var border = new XPen(stampColor, Math.Clamp(edit.StrokeWidth, 1, 5));
                    graphics.DrawRectangle(border, x, y, width, height);
                    var font = new XFont("Arial", Math.Clamp(edit.FontSize, 8, 28), XFontStyleEx.Bold);
                    // Blank stamp text falls back to the built-in label, centered in the box with
                    // 4 pt side padding.
                    graphics.DrawString(string.IsNullOrWhiteSpace(edit.Text) ? "GEPRÜFT" : edit.Text, font, new XSolidBrush(stampColor),
                        new XRect(x + 4, y + 2, Math.Max(4, width - 8), Math.Max(4, height - 4)), XStringFormats.Center);
                    break;
                }

                case PdfPageEditKind.Checkmark:
                {
                    var pen = new XPen(ParseColor(edit.Color, XColors.Green), Math.Clamp(edit.StrokeWidth, 1.5, 8));
                    // Two strokes in box fractions: from 55% down the left edge to the bottom at
                    // 38% across, then up to the top-right corner.
                    graphics.DrawLine(pen, x, y + height * 0.55, x + width * 0.38, y + height);
                    graphics.DrawLine(pen, x + width * 0.38, y + height, x + width, y);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Greedy word wrap inside bounds. CR/LF and lone CR become line breaks, each paragraph starts
    /// a new line, and words are split on single spaces. A word wider than the box is still placed
    /// on its own line. Drawing stops at the first line that would cross the bottom, and all text
    /// after it is dropped.
    /// </summary>
    private static void DrawWrappedText(
        XGraphics graphics,
        string? text,
        XRect bounds,
        double fontSize,
        XColor color,
        bool bold,
        bool italic)
    {
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        if (normalized.Length == 0)
        {
            return;
        }

        var style = XFontStyleEx.Regular;
        if (bold) style |= XFontStyleEx.Bold;
        if (italic) style |= XFontStyleEx.Italic;
        var font = new XFont("Arial", fontSize, style);
        var brush = new XSolidBrush(color);
        // Line spacing is 1.28 times the font size, e.g. 10 pt text gives 12.8 pt lines.
        var lineHeight = fontSize * 1.28;
        var y = bounds.Y;
        foreach (var paragraph in normalized.Split('\n'))
        {
            var line = string.Empty;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // An empty line always takes the word, so a very long word cannot loop forever
                // without being drawn.
                if (graphics.MeasureString(candidate, font).Width <= bounds.Width || line.Length == 0)
                {
                    line = candidate;
                    continue;
                }

                if (y + lineHeight > bounds.Bottom)
                {
                    return;
                }

                graphics.DrawString(line, font, brush, new XRect(bounds.X, y, bounds.Width, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
                line = word;
            }

            if (line.Length > 0)
            {
                if (y + lineHeight > bounds.Bottom)
                {
                    return;
                }

                graphics.DrawString(line, font, brush, new XRect(bounds.X, y, bounds.Width, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
            }
            else
            {
                // An empty paragraph, from two breaks in a row, still uses one line of vertical
                // space.
                y += lineHeight;
            }

            if (y > bounds.Bottom)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Reads "RRGGBB" or "AARRGGBB", with or without a leading '#' and surrounding spaces. Any
    /// other length or a non-hex digit returns the fallback, e.g. "#FF0000" gives opaque red and
    /// "#12345" gives the fallback.
    /// </summary>
    private static XColor ParseColor(string value, XColor fallback)
    {
        var trimmed = (value ?? string.Empty).Trim().TrimStart('#');
        try
        {
            return trimmed.Length switch
            {
                6 => XColor.FromArgb(
                    Convert.ToByte(trimmed[..2], 16),
                    Convert.ToByte(trimmed[2..4], 16),
                    Convert.ToByte(trimmed[4..6], 16)),
                8 => XColor.FromArgb(
                    Convert.ToByte(trimmed[..2], 16),
                    Convert.ToByte(trimmed[2..4], 16),
                    Convert.ToByte(trimmed[4..6], 16),
                    Convert.ToByte(trimmed[6..8], 16)),
                _ => fallback
            };
        }
        catch (FormatException)
        {
            return fallback;
        }
        catch (OverflowException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Null options become the blank defaults. Only non-blank metadata fields replace the
    /// document's values, trimmed. Encryption is applied only when at least one password is
    /// non-blank, and the permission flags are read only in that case.
    /// </summary>
    internal static void ApplyDocumentOptions(PdfDocument document, PdfDocumentOptions options)
    {
        options ??= new PdfDocumentOptions(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, true, true, true, false);

        if (!string.IsNullOrWhiteSpace(options.Title))
        {
            document.Info.Title = options.Title.Trim();
        }

        if (!string.IsNullOrWhiteSpace(options.Author))
        {
            document.Info.Author = options.Author.Trim();
        }

        if (!string.IsNullOrWhiteSpace(options.Subject))
        {
            document.Info.Subject = options.Subject.Trim();
        }

        if (!string.IsNullOrWhiteSpace(options.Keywords))
        {
            document.Info.Keywords = options.Keywords.Trim();
        }

        document.Info.Creator = "DokumentenPilot";

        if (string.IsNullOrWhiteSpace(options.UserPassword) && string.IsNullOrWhiteSpace(options.OwnerPassword))
        {
            return;
        }

        // A null user password becomes empty, so a file with only an owner password opens without
        // a password but with the permission limits.
        document.SecuritySettings.UserPassword = options.UserPassword ?? string.Empty;
        // Without an owner password of its own, a random one: the user password then opens the file with its restrictions only.
        document.SecuritySettings.OwnerPassword = string.IsNullOrWhiteSpace(options.OwnerPassword)
            ? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            : options.OwnerPassword!;
        // AES encryption is requested explicitly instead of the library default.
        document.SecurityHandler.SetEncryptionToV4UsingAES(true);
        // Each option drives a pair of related permissions, e.g. PermitModify also allows
        // reassembling pages.
        document.SecuritySettings.PermitPrint = options.PermitPrint;
        document.SecuritySettings.PermitFullQualityPrint = options.PermitPrint;
        document.SecuritySettings.PermitExtractContent = options.PermitCopy;
        document.SecuritySettings.PermitModifyDocument = options.PermitModify;
        document.SecuritySettings.PermitAssembleDocument = options.PermitModify;
        document.SecuritySettings.PermitAnnotations = options.PermitAnnotations;
        document.SecuritySettings.PermitFormsFill = options.PermitAnnotations;
    }

    /// <summary>
    /// Saves to a uniquely named temporary file in the target's own directory and then moves it
    /// into place. A reader never sees a half-written target, and a failed save leaves no partial
    /// output. The temporary file is removed in the finally block if the move did not happen.
    /// </summary>
    private static void SaveAtomically(PdfDocument document, string outputPath)
    {
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        // GetDirectoryName returns null for a root path, which has no parent to write into.
        if (outputDirectory is null)
        {
            throw new IOException("Der Ausgabeordner ist ungültig.");
        }

        Directory.CreateDirectory(outputDirectory);
        // The leading dot and a GUID keep the temporary name apart from real outputs and from
        // other saves running at the same time.
        var temporaryPath = Path.Combine(outputDirectory, $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails instead of reusing an existing file with the same temporary name.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                document.Save(stream, closeStream: false);
            }

            // overwrite: false makes the move fail if the target appeared after the earlier
            // checks; the finally block then removes the temporary file.
            File.Move(temporaryPath, outputPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Rejects a target that already exists, or one whose full path matches any input, ignoring
    /// case. Relative paths are resolved against the current directory before comparing.
    /// </summary>
    private static void EnsureOutputDoesNotReplaceInput(IEnumerable<string> inputs, string outputPath)
    {
        var output = Path.GetFullPath(outputPath);
        if (File.Exists(output))
        {
            throw new IOException("Die Zieldatei existiert bereits. Bitte einen neuen Namen wählen.");
        }

        if (inputs.Any(input => Path.GetFullPath(input).Equals(output, StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException("Die Originaldatei wird nicht überschrieben. Bitte einen anderen Zielnamen wählen.");
        }
    }

    /// <summary>
    /// Returns the name itself if free, otherwise tries "name (2).ext" up to "name (9999).ext". If
    /// all are taken, a GUID suffix is used.
    /// </summary>
    private static string GetUniquePath(string directory, string fileName)
    {
        var candidate = Path.Combine(directory, fileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; index < 10_000; index++)
        {
            candidate = Path.Combine(directory, $"{baseName} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(directory, $"{baseName} {Guid.NewGuid():N}{extension}");
    }
}
