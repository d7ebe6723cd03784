/*
 * Describes a storage provider; detection status follows from whether a folder path is present.
 */
namespace CalneFen.Desktop.Models;

public sealed record StorageProviderOption(
    string Name,
    string Category,
    string Description,
    string Glyph,
    string? DetectedPath,
    string DirectConnectorStatus)
{
    /// <summary>
    /// Null, empty or whitespace-only paths count as not detected.
    /// </summary>
    public bool IsDetected => !string.IsNullOrWhiteSpace(DetectedPath);

    public string FolderStatus => IsDetected ? "Ordner erkannt" : "Ordner frei auswählen";
}
