namespace CalneFen.Desktop.Models;

/// <summary>
/// Gespeicherte Zusatzdaten eines Dokuments.
/// </summary>
public sealed record DocumentMetadata(
    string FullPath,
    bool IsFavorite,
    string Tags,
    string Notes,
    DateTime? LastOpenedUtc,
    string OcrText,
    long OcrModifiedTicks,
    bool IsEInvoice,
    string? InvoiceNumber)
{
    /// <summary>Neutrale Metadaten für Dokumente ohne gespeicherte Zusatzdaten.</summary>
    public static DocumentMetadata Empty(string path) =>
        new(path, false, string.Empty, string.Empty, null, string.Empty, 0, false, null);
}
