/*
 * Imports a logo or signature into the office-assets folder under a new unique name and returns
 * only that file name, which callers combine with OfficeAssetsDirectory. Image files are copied
 * byte for byte. For a PDF, PreviewService renders the first page to a PNG of at most 1200 pixels
 * on its longer side.
 */
namespace CalneFen.Desktop.Services;

/// <summary>
/// Copies a logo or a signature into the office-assets folder; a PDF becomes an image of its first page.
/// </summary>
public sealed class OfficeAssetService
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];
    private readonly AppPaths _paths;
    private readonly PreviewService _previewService;

    public OfficeAssetService(AppPaths paths, PreviewService previewService)
    {
        _paths = paths;
        _previewService = previewService;
    }

    public async Task<string> ImportAsync(string sourcePath, string kind, CancellationToken cancellationToken)
    {
        if (kind is not ("logo" or "signature")) throw new ArgumentException("Unbekannte Bildart: " + kind, nameof(kind));
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Die Datei wurde nicht gefunden.", sourcePath);
        // The extension is compared lower-case, so "Logo.PDF" counts as a PDF and is stored as
        // "logo-" plus 32 hex digits plus ".png".
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var isPdf = extension == ".pdf";
        if (!isPdf && !ImageExtensions.Contains(extension)) throw new NotSupportedException("Bitte ein Bild (JPG, PNG, BMP, GIF, TIFF) oder ein PDF wählen.");

        Directory.CreateDirectory(_paths.OfficeAssetsDirectory);
        // The GUID makes every import a new file, so the CreateNew below finds no existing file
        // and older assets are never overwritten.
        var fileName = $"{kind}-{Guid.NewGuid():N}{(isPdf ? ".png" : extension)}";
        var target = Path.Combine(_paths.OfficeAssetsDirectory, fileName);
        if (isPdf)
        {
            await _previewService.RenderPdfPageToPngAsync(sourcePath, 0, target, 1200, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await using var input = File.OpenRead(sourcePath);
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        return fileName;
    }
}
