namespace CalneFen.Desktop.Models;

/// <summary>
/// Ergebnis einer ordnerweisen Listung.
/// </summary>
public sealed record FolderContentsResult(
    IReadOnlyList<DocumentItem> Items,
    int SkippedItems,
    bool ItemLimitReached,
    bool TimeLimitReached,
    TimeSpan Duration);
