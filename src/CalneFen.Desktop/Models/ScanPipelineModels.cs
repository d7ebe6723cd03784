/*
 * Holds a scan session's working directory, page file paths, acquisition detail and camera flag,
 * plus the result of committing those pages to output files.
 */
namespace CalneFen.Desktop.Models;

public sealed class ScanPipelineSession
{
    public required string SessionDirectory { get; init; }
    public required List<string> PagePaths { get; init; }
    public required string AcquisitionDetail { get; set; }
    public required bool Camera { get; init; }
    /// <summary>
    /// Computed from PagePaths on each read, so adding or removing paths changes it at once.
    /// </summary>
    public int PageCount => PagePaths.Count;
}

public sealed record ScanPipelineCommitResult(
    bool Success,
    string Detail,
    IReadOnlyList<string> OutputPaths,
    string? PrimaryOutputPath = null);
