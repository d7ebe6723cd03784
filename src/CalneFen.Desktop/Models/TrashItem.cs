/*
 * Trashed file or folder entry, keeping the trash location, original location, size and deletion
 * time.
 */
namespace CalneFen.Desktop.Models;

public sealed record TrashItem(
    Guid Id,
    string Name,
    string TrashedPath,
    string OriginalPath,
    DateTime DeletedUtc,
    long SizeBytes,
    bool IsDirectory = false)
{
    /// <summary>
    /// Converts the UTC time to local time before formatting it as day.month.year, hour:minute.
    /// </summary>
    public string DeletedText => DeletedUtc.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");
    public string KindText => IsDirectory ? "Ordner" : "Datei";
}
