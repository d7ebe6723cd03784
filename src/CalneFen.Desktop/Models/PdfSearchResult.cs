/*
 * One search hit per page, with display text derived from its fields.
 */
using System.IO;

namespace CalneFen.Desktop.Models;

public sealed record PdfSearchResult(
    string SourcePath,
    int ZeroBasedPageIndex,
    string Snippet,
    int MatchCount)
{
    /// <summary>
    /// Shows the index one-based: index 0 gives "Seite 1".
    /// </summary>
    public string PageText => $"Seite {ZeroBasedPageIndex + 1}";
    public string SourceName => Path.GetFileName(SourcePath);
}
