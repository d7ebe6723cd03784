namespace CalneFen.Desktop.Models;

/// <summary>
/// Fortschritt beim Durchsuchen der Dokumentordner.
/// </summary>
public sealed record DocumentScanProgress(
    int TotalDocuments,
    int ScannedDirectories);
