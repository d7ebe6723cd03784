/*
 * Immutable OCR outcome holding the extracted text, a detail message and the processed page count.
 */
namespace CalneFen.Desktop.Models;

public sealed record OcrResult(bool Success, string Text, string Detail, int ProcessedPages)
{
    /// <summary>
    /// Failures carry empty, non-null text and zero processed pages.
    /// </summary>
    public static OcrResult Failure(string detail) => new(false, string.Empty, detail, 0);
}
