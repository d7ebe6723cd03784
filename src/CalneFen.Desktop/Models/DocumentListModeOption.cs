/*
 * Immutable record that pairs a DocumentListMode with its title, shortcut and glyph.
 */
namespace CalneFen.Desktop.Models;

public sealed record DocumentListModeOption(
    string Title,
    DocumentListMode Mode,
    string Shortcut,
    string Glyph);
