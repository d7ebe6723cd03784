using System.Windows.Media.Imaging;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Small page images for the document lists: the first page of a PDF or the image itself.
/// </summary>
public sealed class ThumbnailService
{
    private readonly PreviewService _previewService;

    public ThumbnailService(PreviewService previewService)
    {
        _previewService = previewService;
    }

    public async Task<BitmapSource?> LoadAsync(DocumentItem document, CancellationToken cancellationToken, int maxPixels = 256)
    {
        if (document.IsDirectory || !(document.IsPdf || document.IsImage)) return null;
        var preview = await _previewService.LoadAsync(document, 0, maxPixels, cancellationToken).ConfigureAwait(false);
        return preview.Image;
    }
}
