/*
 * Immutable preview state for a document page, with factories for the empty and loading cases.
 */
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Models;

public sealed record PreviewResult(
    BitmapSource? Image,
    int PageIndex,
    int PageCount,
    string Status,
    bool IsLoading = false)
{
    public static PreviewResult Empty(string status = "Dokument auswählen") =>
        new(null, 0, 0, status);

    /// <summary>
    /// Only this factory here sets IsLoading; Empty keeps its false default.
    /// </summary>
    public static PreviewResult Loading() =>
        new(null, 0, 0, "Vorschau wird geladen …", true);
}
