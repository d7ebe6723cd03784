namespace CalneFen.Desktop.Models;

/// <summary>
/// A scanner program of a device maker found on this PC, with how well it matched.
/// </summary>
public sealed record InstalledScannerSoftware(
    string DisplayName,
    string? Publisher,
    string? Version,
    string ExecutablePath,
    string Source,
    string Reason,
    int Relevance);
