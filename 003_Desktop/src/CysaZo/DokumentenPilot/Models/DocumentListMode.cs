namespace CalneFen.Desktop.Models;

/// <summary>
/// Dateiansicht des Dokumentbereichs.
/// </summary>
public enum DocumentListMode
{
    Icons,
    Rows,
    Details
}

public sealed record DocumentListModeOption(
    string Title,
    DocumentListMode Mode,
    string Shortcut,
    string Glyph);
