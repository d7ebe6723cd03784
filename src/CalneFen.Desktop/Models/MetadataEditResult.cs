/*
 * Immutable pair of optional tags and notes text; either may be null.
 */
namespace CalneFen.Desktop.Models;

public sealed record MetadataEditResult(string? Tags, string? Notes);
