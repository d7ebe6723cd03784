/*
 * Summarizes a full library indexing run: indexed documents, directory counts and duration.
 */
namespace CalneFen.Desktop.Models;

public sealed record FullLibraryIndexResult(
    long IndexedDocuments,
    int ScannedDirectories,
    int SkippedDirectories,
    TimeSpan Duration);
