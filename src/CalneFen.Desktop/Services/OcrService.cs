/*
 * Runs Windows OCR on PDFs and images and builds searchable PDFs. Images are recognised directly.
 * PDFs go page by page through ForEachPageImageAsync, which has PreviewService render each page to
 * a PNG in a temporary folder, awaits a callback for it, and deletes the folder at the end.
 * RecognizeAsync joins the per-page text. CreateSearchablePdfAsync draws each PNG as a new page,
 * lays the recognised words over it in fully transparent text, and saves through a temporary file.
 */
using CalneFen.Desktop.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Windows.Media.Ocr;
using OcrResult = CalneFen.Desktop.Models.OcrResult;
using WinRtBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using WinRtPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using WinRtAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Text recognition with Windows' own OCR (German where installed, else the user's languages) on page
/// images rendered by PreviewService, and searchable PDFs: each page's image with its recognised words
/// as invisible text at their places.
/// </summary>
public sealed class OcrService
{
    /// <summary>
    /// The longest side of each rendered page in pixels; an A4 page of 595 × 842 points becomes
    /// about 1696 × 2400 pixels.
    /// </summary>
    private const int RenderPixels = 2400;
    private readonly PreviewService _previewService;

    public OcrService(PreviewService previewService)
    {
        _previewService = previewService;
    }

    public async Task<OcrResult> RecognizeAsync(DocumentItem document, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (!document.IsPdf && !document.IsImage) return OcrResult.Failure("Texterkennung ist nur für PDFs und Bilder möglich.");
        var engine = CreateEngine();
        if (engine is null) return OcrResult.Failure("Auf diesem PC ist keine Windows-Texterkennung für Deutsch oder die Benutzersprachen installiert.");

        if (document.IsImage)
        {
            progress?.Report("Bild wird erkannt …");
            var text = (await RecognizeImageAsync(engine, document.FullPath).ConfigureAwait(false)).Text;
            return new OcrResult(true, text, "Text im Bild erkannt", 1);
        }

        var pages = await _previewService.GetPdfPageCountAsync(document.FullPath, cancellationToken).ConfigureAwait(false);
        var parts = new List<string>();
        await ForEachPageImageAsync(document.FullPath, pages, progress, cancellationToken, async (_, png) =>
        {
            parts.Add((await RecognizeImageAsync(engine, png).ConfigureAwait(false)).Text);
        }).ConfigureAwait(false);
        // Page texts appear in page order, separated by one blank line, because each callback is
        // awaited before the next page is rendered.
        return new OcrResult(true, string.Join(Environment.NewLine + Environment.NewLine, parts), $"Text auf {pages} Seite(n) erkannt", pages);
    }

    public async Task CreateSearchablePdfAsync(string inputPdf, string outputPdf, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var engine = CreateEngine() ?? throw new InvalidOperationException("Auf diesem PC ist keine Windows-Texterkennung installiert.");
        // Checked before any OCR work. The final move also refuses to overwrite, so a file created
        // in the meantime makes it throw.
        if (File.Exists(outputPdf)) throw new IOException("Die Zieldatei existiert bereits.");
        var pages = await _previewService.GetPdfPageCountAsync(inputPdf, cancellationToken).ConfigureAwait(false);
        using var output = new PdfDocument();
        output.Info.Creator = "DokumentenPilot";
        var invisible = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
        await ForEachPageImageAsync(inputPdf, pages, progress, cancellationToken, async (_, png) =>
        {
            var result = await RecognizeImageAsync(engine, png).ConfigureAwait(false);
            using var image = XImage.FromFile(png);
            var page = output.AddPage();
            // PreviewService writes the page's resolution into the PNG, so PointWidth and
            // PointHeight give back the PDF page's size in points.
            page.Width = XUnit.FromPoint(image.PointWidth);
            page.Height = XUnit.FromPoint(image.PointHeight);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
            // Points per pixel, used to turn the OCR boxes from image pixels into page
            // coordinates; about 595 / 1696 ≈ 0.351 for A4.
            var scale = image.PointWidth / image.PixelWidth;
            foreach (var word in result.Lines.SelectMany(line => line.Words))
            {
                var box = word.BoundingRect;
                if (box.Width <= 0 || box.Height <= 0) continue;
                // The font height is 90 % of the box height: a 30-pixel box is about 10.5 points
                // and gives a font of about 9.5.
                var font = new XFont("Arial", Math.Max(1, box.Height * scale * 0.9));
                var measured = graphics.MeasureString(word.Text, font).Width;
                var state = graphics.Save();
                graphics.TranslateTransform(box.X * scale, box.Y * scale);
                // Stretches the word horizontally so its measured width matches the box width,
                // which keeps text selection aligned with the image.
                if (measured > 0) graphics.ScaleTransform(box.Width * scale / measured, 1);
                // The baseline sits 85 % of the box height below its top. Restore undoes this
                // word's transforms before the next word.
                graphics.DrawString(word.Text, font, invisible, new XPoint(0, box.Height * scale * 0.85));
                graphics.Restore(state);
            }
        }).ConfigureAwait(false);

        // Saved next to the target and then moved, so a failed save leaves no partial output PDF;
        // the finally block removes any leftover.
        var temporary = outputPdf + ".dptmp-" + Guid.NewGuid().ToString("N");
        try
        {
            output.Save(temporary);
            File.Move(temporary, outputPdf, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private async Task ForEachPageImageAsync(string pdf, int pages, IProgress<string>? progress, CancellationToken cancellationToken, Func<int, string, Task> work)
    {
        var folder = Directory.CreateTempSubdirectory("DokumentenPilot-OCR-");
        try
        {
            for (var index = 0; index < pages; index++)
            {
                // Checked before each page, so cancelling stops after the page in progress.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Texterkennung: Seite {index + 1} von {pages} …");
                var png = Path.Combine(folder.FullName, $"seite-{index + 1:0000}.png");
                await _previewService.RenderPdfPageToPngAsync(pdf, index, png, RenderPixels, cancellationToken).ConfigureAwait(false);
                await work(index, png).ConfigureAwait(false);
            }
        }
        finally
        {
            // Errors while deleting the temporary folder are swallowed so they cannot replace an
            // exception from the page loop.
            try { folder.Delete(recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static OcrEngine? CreateEngine()
    {
        var german = new Windows.Globalization.Language("de-DE");
        // Yields null when no engine can be created; RecognizeAsync turns that into a failure
        // result and CreateSearchablePdfAsync into an exception.
        return OcrEngine.IsLanguageSupported(german) ? OcrEngine.TryCreateFromLanguage(german) : OcrEngine.TryCreateFromUserProfileLanguages();
    }

    private static async Task<Windows.Media.Ocr.OcrResult> RecognizeImageAsync(OcrEngine engine, string path)
    {
        await using var file = File.OpenRead(path);
        using var stream = file.AsRandomAccessStream();
        var decoder = await WinRtBitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(WinRtPixelFormat.Bgra8, WinRtAlphaMode.Premultiplied);
        return await engine.RecognizeAsync(bitmap);
    }
}
