/*
 * Immutable navigation entry: title, glyph and an optional badge.
 */
namespace CalneFen.Desktop.ViewModels;

public sealed record NavigationItem(string Title, string Glyph, string? Badge = null);
