/*
 * Builds a new PDF whose pages are images: each selected source page is rendered to a PNG and
 * drawn as the full content of a fresh page. Redaction edits go to the renderer, while rotation
 * and the complete edit list are applied afterwards through PdfService. The result is saved to a
 * hidden temporary file beside the target and then moved into place, and the scratch image folder
 * is deleted at the end.
 */
using CalneFen.Desktop.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfDocumentOptions = CalneFen.Desktop.Models.PdfDocumentOptions;

namespace CalneFen.Desktop.Services;

public sealed class PdfSecureExportService
{
    private readonly PreviewService _previewService;

    public PdfSecureExportService(PreviewService previewService)
    {
        _previewService = previewService;
    }

    public async Task ExportFlattenedAsync(IReadOnlyList<PdfPageSelection> pages, string outputPath, PdfDocumentOptions options, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (pages.Count == 0) throw new ArgumentException("Das PDF muss mindestens eine Seite enthalten.");
        if (File.Exists(outputPath)) throw new IOException("Die Zieldatei existiert bereits. Bitte einen neuen Namen wählen.");
        var outputFullPath = Path.GetFullPath(outputPath);
        // Full paths are compared case-insensitively, so a relative path or different casing that
        // points at a source file is still refused.
        if (pages.Any(p => Path.GetFullPath(p.SourcePath).Equals(outputFullPath, StringComparison.OrdinalIgnoreCase))) throw new IOException("Das Original wird nicht überschrieben. Bitte einen neuen Namen wählen.");
        var tempDirectory = Path.Combine(Path.GetTempPath(), "DokumentenPilot-SecurePdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDirectory);
        try
        {
            using var output = new PdfDocument();
            for (var index = 0; index < pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var selection = pages[index];
                progress?.Report($"Sicherer Export: Seite {index + 1} von {pages.Count} …");
                var imagePath = Path.Combine(tempDirectory, $"page-{index + 1:0000}.png");
                // Only redaction edits are handed to the renderer, so they become part of the
                // pixels.
                await _previewService.RenderPdfPageToPngAsync(selection.SourcePath, selection.ZeroBasedPageIndex, imagePath, 2600, cancellationToken, selection.Edits?.Where(edit => edit.Kind == PdfPageEditKind.Redaction).ToArray());
                using var image = XImage.FromFile(imagePath);
                var page = output.AddPage();
                // The page takes the image's size in points, so the drawn image covers it exactly.
                page.Width = XUnit.FromPoint(image.PointWidth);
                page.Height = XUnit.FromPoint(image.PointHeight);
                using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
                // Normalizes into 0–359: -90 gives ((-90 % 360) + 360) % 360 = 270, and 450 gives
                // 90; values such as 45 leave the page unrotated.
                var normalizedRotation = ((selection.Rotation % 360) + 360) % 360;
                if (normalizedRotation is 90 or 180 or 270) page.Rotate = normalizedRotation;
                PdfService.AddPageEdits(page, selection.Edits, cancellationToken);
                File.Delete(imagePath);
            }
            // The with expression yields a copy, so the caller's options keep their own
            // FlattenAllPages value.
            PdfService.ApplyDocumentOptions(output, options with { FlattenAllPages = true });
            var outputDirectory = Path.GetDirectoryName(outputFullPath) ?? throw new IOException("Ungültiger Ausgabeordner.");
            Directory.CreateDirectory(outputDirectory);
            var temporaryOutput = Path.Combine(outputDirectory, "." + Path.GetFileName(outputFullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew and a move without overwrite both throw if a file already exists, and
                // the finally block then removes any leftover temporary file.
                using (var stream = new FileStream(temporaryOutput, FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Save(stream, false);
                File.Move(temporaryOutput, outputFullPath, false);
            }
            finally { if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput); }
        }
        finally { try { if (Directory.Exists(tempDirectory)) Directory.Delete(tempDirectory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
