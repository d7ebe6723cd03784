/*
 * Pairs a display title with an explorer content filter value.
 */
namespace CalneFen.Desktop.Models;

public sealed record ExplorerContentFilterOption(
    string Title,
    ExplorerContentFilter Filter);
