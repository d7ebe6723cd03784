/*
 * Pairs a display title with the scan source kind it stands for.
 */
namespace CalneFen.Desktop.Models;

public sealed record ScanSourceKindOption(string Title, ScanSourceKind Source);
