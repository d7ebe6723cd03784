/*
 * Reads PDF text with PdfPig's ContentOrderTextExtractor. It can return the whole document with a
 * header line per page, or, for search, count case-insensitive hits of the trimmed query on
 * selected pages. Both run on the thread pool and check the cancellation token once per page.
 */
using System.Text;
using CalneFen.Desktop.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Text of a PDF's own text layer (PdfPig, in reading order) and the full-text search over pages.
/// </summary>
public sealed class PdfTextSearchService
{
    public Task<string> ExtractTextAsync(string path, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            using var document = PdfDocument.Open(path);
            var text = new StringBuilder();
            foreach (var page in document.GetPages())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Page numbers here count from 1.
                text.AppendLine($"--- Seite {page.Number} ---");
                text.AppendLine(ContentOrderTextExtractor.GetText(page));
            }

            return text.ToString();
        }, cancellationToken);

    public Task<IReadOnlyList<PdfSearchResult>> SearchAsync(IReadOnlyList<PdfPageSelection> pages, string text, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<PdfSearchResult>>(() =>
        {
            var query = text.Trim();
            var results = new List<PdfSearchResult>();
            if (query.Length == 0) return results;
            // Selections are grouped by file, ignoring case, so each PDF is opened once. Results
            // follow that grouped order rather than the input order.
            foreach (var group in pages.GroupBy(page => page.SourcePath, StringComparer.OrdinalIgnoreCase))
            {
                using var document = PdfDocument.Open(group.Key);
                foreach (var selection in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Indices outside the document are skipped. GetPage counts from 1, hence the +
                    // 1.
                    if (selection.ZeroBasedPageIndex < 0 || selection.ZeroBasedPageIndex >= document.NumberOfPages) continue;
                    var pageText = ContentOrderTextExtractor.GetText(document.GetPage(selection.ZeroBasedPageIndex + 1));
                    var first = pageText.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
                    if (first < 0) continue;
                    var count = 0;
                    // Counts non-overlapping hits, because each search resumes after the previous
                    // match: "aa" in "aaaa" counts 2.
                    for (var at = first; at >= 0; at = pageText.IndexOf(query, at + query.Length, StringComparison.CurrentCultureIgnoreCase)) count++;
                    // The snippet starts up to 40 characters before the first hit and runs for the
                    // query length plus 80 characters, with "…" in front when the start was cut.
                    var start = Math.Max(0, first - 40);
                    var snippet = pageText.Substring(start, Math.Min(pageText.Length - start, query.Length + 80)).ReplaceLineEndings(" ").Trim();
                    results.Add(new PdfSearchResult(selection.SourcePath, selection.ZeroBasedPageIndex, (start > 0 ? "…" : string.Empty) + snippet, count));
                }
            }

            return results;
        }, cancellationToken);
}
