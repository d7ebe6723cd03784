/*
 * Holds fields read from an electronic invoice, plus its validation messages.
 */
namespace CalneFen.Desktop.Models;

public sealed record EInvoiceInfo(
    bool IsEInvoice,
    string Format,
    string InvoiceNumber,
    DateTime? IssueDate,
    DateTime? DueDate,
    string Supplier,
    string Customer,
    decimal? TotalAmount,
    decimal? TaxAmount,
    string Currency,
    string Iban,
    string PaymentReference,
    IReadOnlyList<string> ValidationMessages)
{
    /// <summary>
    /// Shows the total with two decimals and the currency; Trim drops the trailing space left by an
    /// empty Currency, and a dash appears without a total.
    /// </summary>
    public string TotalText => TotalAmount.HasValue ? $"{TotalAmount:N2} {Currency}".Trim() : "–";
}
