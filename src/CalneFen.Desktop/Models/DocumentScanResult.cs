/*
 * Carries a scan's found documents, directory counts, limit flags and elapsed time.
 */
namespace CalneFen.Desktop.Models;

public sealed record DocumentScanResult(
    IReadOnlyList<DocumentItem> Documents,
    int ScannedDirectories,
    int SkippedDirectories,
    bool ItemLimitReached,
    bool TimeLimitReached,
    TimeSpan Duration);
