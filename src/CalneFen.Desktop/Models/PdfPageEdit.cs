/*
 * Immutable records for one overlay edit on a PDF page and for a selected page of a source
 * document.
 */
namespace CalneFen.Desktop.Models;

/// <summary>
/// Every field except the kind and its box has a default, so one record shape covers all edit
/// kinds.
/// </summary>
public sealed record PdfPageEdit(
    PdfPageEditKind Kind,
    double X,
    double Y,
    double Width,
    double Height,
    string Text = "",
    string Color = "#111111",
    double FontSize = 12,
    string? ImagePath = null,
    IReadOnlyList<PdfEditPoint>? Points = null,
    double Opacity = 1,
    double StrokeWidth = 1.5,
    bool Bold = false,
    bool Italic = false);

/// <summary>
/// Edits defaults to null, so readers must handle a missing list as well as an empty one.
/// </summary>
public sealed record PdfPageSelection(
    string SourcePath,
    int ZeroBasedPageIndex,
    int Rotation,
    IReadOnlyList<PdfPageEdit>? Edits = null);
