using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using CalneFen.Desktop.Models;
using UglyToad.PdfPig;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Reads an e-invoice: XRechnung or other UBL (Invoice, CreditNote) and UN/CEFACT CII XML, or a PDF with
/// embedded ZUGFeRD / Factur-X XML, and reports the fields a valid invoice must carry but lacks.
/// </summary>
public sealed class EInvoiceService
{
    /// <summary>
    /// 20 MiB (20,971,520 bytes). A larger standalone XML file is reported as not an invoice
    /// without being parsed.
    /// </summary>
    private const long MaximumXmlBytes = 20 * 1024 * 1024;

    /// <summary>
    /// The token only keeps the work from starting. Once the file is being read, it runs to the
    /// end.
    /// </summary>
    public Task<EInvoiceInfo> AnalyzeAsync(string path, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using var pdf = PdfDocument.Open(path);
                // Only the first attachment whose name ends in ".xml" is read, and the others are
                // ignored. A PDF without attachments is reported like one without XML.
                var embedded = pdf.Advanced.TryGetEmbeddedFiles(out var files)
                    ? files.FirstOrDefault(file => file.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    : null;
                if (embedded is null)
                {
                    return NotAnInvoice("Das PDF enthält keine eingebettete E-Rechnung (ZUGFeRD / Factur-X).");
                }

                using var stream = new MemoryStream(embedded.Bytes.ToArray());
                return Read(stream, embeddedInPdf: true);
            }

            if (new FileInfo(path).Length > MaximumXmlBytes) return NotAnInvoice("Die XML-Datei ist für eine Rechnung zu groß.");
            using var file = File.OpenRead(path);
            return Read(file, embeddedInPdf: false);
        }, cancellationToken);

    private static EInvoiceInfo Read(Stream xml, bool embeddedInPdf)
    {
        XElement root;
        try
        {
            // A document with a DTD throws XmlException and is reported as invalid XML, so entity
            // declarations are never expanded. With no resolver, nothing external is fetched.
            using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XDocument.Load(reader).Root ?? throw new XmlException("Leeres Dokument.");
        }
        catch (XmlException ex)
        {
            return NotAnInvoice("Die Datei ist kein gültiges XML: " + ex.Message);
        }

        // UBL is recognised only under the OASIS UBL namespace. CII is matched by local name
        // alone, whatever its namespace.
        return root.Name.LocalName switch
        {
            "Invoice" or "CreditNote" when root.Name.NamespaceName.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:", StringComparison.Ordinal) => ReadUbl(root),
            "CrossIndustryInvoice" => ReadCii(root, embeddedInPdf),
            _ => NotAnInvoice("Keine XRechnung, ZUGFeRD- oder Factur-X-Rechnung erkannt.")
        };
    }

    private static EInvoiceInfo ReadUbl(XElement root)
    {
        var customization = Value(root, "CustomizationID");
        var isCredit = root.Name.LocalName == "CreditNote";
        var payment = Child(root, "PaymentMeans");
        // The due date falls back from the header to the payment means. The payable amount falls
        // back to the tax-inclusive total when it is absent or blank.
        return Complete(
            customization.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ? "XRechnung (UBL)" : isCredit ? "UBL-Gutschrift" : "UBL-Rechnung",
            Value(root, "ID"),
            Date(Value(root, "IssueDate")),
            Date(FirstNonEmpty(Value(root, "DueDate"), Value(payment, "PaymentDueDate"))),
            PartyName(Child(root, "AccountingSupplierParty", "Party")),
            PartyName(Child(root, "AccountingCustomerParty", "Party")),
            Amount(FirstNonEmpty(Value(root, "LegalMonetaryTotal", "PayableAmount"), Value(root, "LegalMonetaryTotal", "TaxInclusiveAmount"))),
            Amount(Value(root, "TaxTotal", "TaxAmount")),
            Value(root, "DocumentCurrencyCode"),
            Value(payment, "PayeeFinancialAccount", "ID"),
            Value(payment, "PaymentID"));
    }

    private static EInvoiceInfo ReadCii(XElement root, bool embeddedInPdf)
    {
        var guideline = Value(root, "ExchangedDocumentContext", "GuidelineSpecifiedDocumentContextParameter", "ID");
        var transaction = Child(root, "SupplyChainTradeTransaction");
        var agreement = Child(transaction, "ApplicableHeaderTradeAgreement");
        var settlement = Child(transaction, "ApplicableHeaderTradeSettlement");
        var totals = Child(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation");
        // An XRechnung guideline wins even inside a PDF. Any other CII taken from a PDF is
        // labelled ZUGFeRD / Factur-X, whatever its guideline says.
        var format = guideline.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ? "XRechnung (CII)"
            : embeddedInPdf || guideline.Contains("factur-x", StringComparison.OrdinalIgnoreCase) || guideline.Contains("zugferd", StringComparison.OrdinalIgnoreCase) ? "ZUGFeRD / Factur-X"
            : "UN/CEFACT CII";
        return Complete(
            format,
            Value(root, "ExchangedDocument", "ID"),
            Date(Value(root, "ExchangedDocument", "IssueDateTime", "DateTimeString")),
            Date(Value(settlement, "SpecifiedTradePaymentTerms", "DueDateDateTime", "DateTimeString")),
            Value(agreement, "SellerTradeParty", "Name"),
            Value(agreement, "BuyerTradeParty", "Name"),
            Amount(FirstNonEmpty(Value(totals, "DuePayableAmount"), Value(totals, "GrandTotalAmount"))),
            Amount(Value(totals, "TaxTotalAmount")),
            Value(settlement, "InvoiceCurrencyCode"),
            Value(settlement, "SpecifiedTradeSettlementPaymentMeans", "PayeePartyCreditorFinancialAccount", "IBANID"),
            Value(settlement, "PaymentReference"));
    }

    /// <summary>
    /// Only number, issue date, seller, buyer, total and currency are required. Due date, tax, IBAN
    /// and reference may be empty. The result counts as an invoice even when messages are present.
    /// </summary>
    private static EInvoiceInfo Complete(string format, string number, DateTime? issued, DateTime? due, string seller, string buyer,
        decimal? total, decimal? tax, string currency, string iban, string reference)
    {
        var messages = new List<string>();
        if (number.Length == 0) messages.Add("Die Rechnungsnummer fehlt.");
        if (issued is null) messages.Add("Das Rechnungsdatum fehlt oder ist ungültig.");
        if (seller.Length == 0) messages.Add("Der Name des Verkäufers fehlt.");
        if (buyer.Length == 0) messages.Add("Der Name des Käufers fehlt.");
        if (total is null) messages.Add("Der Gesamtbetrag fehlt.");
        if (currency.Length == 0) messages.Add("Der Währungscode fehlt.");
        // Spaces inside the IBAN are removed, so "DE00 1234" becomes "DE001234".
        return new EInvoiceInfo(true, format, number, issued, due, seller, buyer, total, tax, currency, iban.Replace(" ", string.Empty), reference, messages);
    }

    private static EInvoiceInfo NotAnInvoice(string reason)
        => new(false, "Keine E-Rechnung", string.Empty, null, null, string.Empty, string.Empty, null, null, string.Empty, string.Empty, string.Empty, [reason]);

    /// <summary>
    /// Steps match by local name, ignoring namespaces, and take the first matching child at each
    /// level. A missing step yields null for the rest of the path.
    /// </summary>
    private static XElement? Child(XElement? element, params string[] path)
    {
        foreach (var name in path)
        {
            element = element?.Elements().FirstOrDefault(child => child.Name.LocalName == name);
        }

        return element;
    }

    /// <summary>
    /// A missing element reads as an empty string, which Complete treats as absent.
    /// </summary>
    private static string Value(XElement? element, params string[] path) => Child(element, path)?.Value.Trim() ?? string.Empty;

    private static string PartyName(XElement? party)
        => FirstNonEmpty(Value(party, "PartyLegalEntity", "RegistrationName"), Value(party, "PartyName", "Name"));

    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => value.Length > 0) ?? string.Empty;

    /// <summary>
    /// Accepts the ISO form and the eight-digit compact form that CII uses. Anything else,
    /// including a time part or an empty string, gives null.
    /// </summary>
    private static DateTime? Date(string value)
        => DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Invariant culture makes "." the decimal point, so "119.50" gives 119.50. An empty string
    /// gives null.
    /// </summary>
    private static decimal? Amount(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
}
