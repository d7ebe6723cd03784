/*
 * Immutable outcome of a scan, with one output path or several.
 */
namespace CalneFen.Desktop.Models;

public sealed record ScanResult(bool Success, bool Cancelled, string? OutputPath, string Detail, IReadOnlyList<string>? OutputPaths = null);
