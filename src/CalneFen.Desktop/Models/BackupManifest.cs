/*
 * Describes one backup: its format version, its UTC creation time, a product label, and one
 * metadata record per document, each identified by a relative path.
 */
namespace CalneFen.Desktop.Models;

public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string Product { get; set; } = "DokumentenPilot";
    public List<BackupDocumentMetadata> Documents { get; set; } = [];
}

public sealed record BackupDocumentMetadata(
    string RelativePath,
    bool IsFavorite,
    string Tags,
    string Notes,
    DateTime? LastOpenedLocal,
    bool IsEInvoice = false,
    string InvoiceNumber = "");
