/*
 * Pairs a title string with a scan color mode value.
 */
namespace CalneFen.Desktop.Models;

public sealed record ScanColorModeOption(string Title, ScanColorMode Mode);
