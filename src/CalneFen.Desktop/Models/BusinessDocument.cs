/*
 * Models an editable draft of an invoice, reminder or letter, with German default texts, a list of
 * line items and a deep-copy Clone.
 */
namespace CalneFen.Desktop.Models;

public sealed class BusinessDocumentDraft
{
    /// <summary>
    /// Each new instance gets a GUID in "N" format, which is 32 hex digits with no hyphens, and
    /// Clone copies it so the copy keeps the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public OfficeDocumentType DocumentType { get; set; }
    public string ProfileId { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Today and DateTime.Now are read at construction time in local time.
    /// </summary>
    public DateTime DocumentDate { get; set; } = DateTime.Today;
    public DateTime? DueDate { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string SalutationText { get; set; } = "Sehr geehrte Damen und Herren,";
    public string BodyText { get; set; } = string.Empty;
    public string ClosingText { get; set; } = "Mit freundlichen Grüßen";
    public string PaymentText { get; set; } = "Bitte überweisen Sie den Gesamtbetrag bis zum angegebenen Fälligkeitsdatum.";
    public bool IncludeSignature { get; set; } = true;
    public bool PricesIncludeVat { get; set; } = true;
    public List<InvoiceLine> Lines { get; set; } = [];
    public DateTime ModifiedLocal { get; set; } = DateTime.Now;

    /// <summary>
    /// The number is used when present, and Subject is shown when the number is blank or
    /// whitespace; for example, an invoice numbered "R-1" displays "Rechnung · R-1".
    /// </summary>
    public string DisplayName => $"{GetTypeName(DocumentType)} · {(string.IsNullOrWhiteSpace(DocumentNumber) ? Subject : DocumentNumber)}";

    /// <summary>
    /// Any type other than Invoice or Reminder falls through to "Brief".
    /// </summary>
    public static string GetTypeName(OfficeDocumentType type)
        => type switch
        {
            OfficeDocumentType.Invoice => "Rechnung",
            OfficeDocumentType.Reminder => "Mahnung",
            _ => "Brief"
        };

    /// <summary>
    /// Each line is cloned so that edits to the copy's lines do not change the original; the
    /// strings are immutable, so sharing them is harmless.
    /// </summary>
    public BusinessDocumentDraft Clone()
        => new()
        {
            Id = Id,
            DocumentType = DocumentType,
            ProfileId = ProfileId,
            CustomerId = CustomerId,
            DocumentNumber = DocumentNumber,
            DocumentDate = DocumentDate,
            DueDate = DueDate,
            Subject = Subject,
            SalutationText = SalutationText,
            BodyText = BodyText,
            ClosingText = ClosingText,
            PaymentText = PaymentText,
            IncludeSignature = IncludeSignature,
            PricesIncludeVat = PricesIncludeVat,
            Lines = Lines.Select(item => item.Clone()).ToList(),
            ModifiedLocal = ModifiedLocal
        };
}
