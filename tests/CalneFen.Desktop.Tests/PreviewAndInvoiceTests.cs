using System.Buffers.Binary;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using UglyToad.PdfPig;

namespace CalneFen.Desktop.Tests;

public sealed class PreviewAndInvoiceTests
{
    [Fact]
    public async Task PdfPageIsRenderedToPngKeepingThePageSize()
    {
        using var folder = new TempFolder();
        var pdf = folder.Pdf("zwei.pdf", "Eins", "Zwei");
        var png = Path.Combine(folder.Path, "seite.png");
        var preview = new PreviewService();

        Assert.Equal(2, await preview.GetPdfPageCountAsync(pdf, CancellationToken.None));
        await preview.RenderPdfPageToPngAsync(pdf, 1, png, 1000);

        var bytes = File.ReadAllBytes(png);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(bytes, 12, 4));
        var (width, height) = (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
        Assert.Equal((707, 1000), (width, height));
        using var image = PdfSharp.Drawing.XImage.FromFile(png);
        Assert.InRange(image.PointWidth, 594, 596);
        Assert.InRange(image.PointHeight, 841, 843);
        await Assert.ThrowsAsync<IOException>(() => preview.GetPdfPageCountAsync(folder.File("kaputt.pdf", "kein PDF"), CancellationToken.None));
    }

    [Fact]
    public async Task TextSearchFindsTheWordOnItsPageAndTextExportHasAllPages()
    {
        using var folder = new TempFolder();
        var pdf = folder.Pdf("vertrag.pdf", "Kaufvertrag Haus", "Anlage Grundriss Haus Haus", "Unterschriften");
        var search = new PdfTextSearchService();
        var pages = Enumerable.Range(0, 3).Select(index => new PdfPageSelection(pdf, index, 0)).ToArray();

        var results = await search.SearchAsync(pages, "haus", CancellationToken.None);
        Assert.Equal([(0, 1), (1, 2)], results.Select(result => (result.ZeroBasedPageIndex, result.MatchCount)));
        Assert.Contains("Grundriss", results[1].Snippet);
        Assert.Empty(await search.SearchAsync(pages, "Garten", CancellationToken.None));
        var text = await search.ExtractTextAsync(pdf, CancellationToken.None);
        Assert.Contains("--- Seite 3 ---", text);
        Assert.Contains("Unterschriften", text);
    }

    [Fact]
    public async Task SecureExportBurnsRedactionsIntoThePageImage()
    {
        using var folder = new TempFolder();
        var pdf = folder.Pdf("geheim.pdf", "Geheime Kontonummer");
        var output = Path.Combine(folder.Path, "sicher.pdf");
        var redaction = new PdfPageEdit(PdfPageEditKind.Redaction, 0.1, 0.14, 0.5, 0.06);

        await new PdfSecureExportService(new PreviewService()).ExportFlattenedAsync(
            [new PdfPageSelection(pdf, 0, 0, [redaction])], output, new PdfDocumentOptions(), null, CancellationToken.None);

        using var document = PdfDocument.Open(output);
        var page = document.GetPage(1);
        Assert.Empty(page.Letters);
        var image = Assert.Single(page.GetImages());
        Assert.True(image.TryGetBytesAsMemory(out var memory));
        var samples = memory.ToArray();
        var (width, height) = (image.WidthInSamples, image.HeightInSamples);
        byte Sample(double x, double y) => samples[(((int)(y * height) * width) + (int)(x * width)) * 3];
        for (var x = 0.11; x < 0.59; x += 0.02)
        {
            for (var y = 0.15; y < 0.19; y += 0.01) Assert.Equal(0, Sample(x, y));
        }

        Assert.Equal(255, Sample(0.9, 0.9));
    }

    [Fact]
    public async Task CiiAndUblInvoicesAreReadIntoTheirFields()
    {
        using var folder = new TempFolder();
        var cii = folder.File("rechnung.xml", """
            <rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100" xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100">
              <rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext>
              <rsm:ExchangedDocument><ram:ID>R-2024-17</ram:ID><ram:IssueDateTime><udt:DateTimeString format="102">20240315</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>
              <rsm:SupplyChainTradeTransaction>
                <ram:ApplicableHeaderTradeAgreement><ram:SellerTradeParty><ram:Name>Stadtwerke Muster</ram:Name></ram:SellerTradeParty><ram:BuyerTradeParty><ram:Name>Erika Mustermann</ram:Name></ram:BuyerTradeParty></ram:ApplicableHeaderTradeAgreement>
                <ram:ApplicableHeaderTradeSettlement>
                  <ram:PaymentReference>KD 4711</ram:PaymentReference><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>
                  <ram:SpecifiedTradeSettlementPaymentMeans><ram:PayeePartyCreditorFinancialAccount><ram:IBANID>DE02 1203 0000 0000 2020 51</ram:IBANID></ram:PayeePartyCreditorFinancialAccount></ram:SpecifiedTradeSettlementPaymentMeans>
                  <ram:SpecifiedTradePaymentTerms><ram:DueDateDateTime><udt:DateTimeString format="102">20240415</udt:DateTimeString></ram:DueDateDateTime></ram:SpecifiedTradePaymentTerms>
                  <ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:TaxTotalAmount currencyID="EUR">19.00</ram:TaxTotalAmount><ram:GrandTotalAmount>119.00</ram:GrandTotalAmount><ram:DuePayableAmount>119.00</ram:DuePayableAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation>
                </ram:ApplicableHeaderTradeSettlement>
              </rsm:SupplyChainTradeTransaction>
            </rsm:CrossIndustryInvoice>
            """);
        var ubl = folder.File("ubl.xml", """
            <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
              <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>
              <cbc:ID>UBL-9</cbc:ID><cbc:IssueDate>2024-06-01</cbc:IssueDate><cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>
              <cac:AccountingSupplierParty><cac:Party><cac:PartyLegalEntity><cbc:RegistrationName>Malerbetrieb Pinsel</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party></cac:AccountingSupplierParty>
              <cac:PaymentMeans><cbc:PaymentID>RE UBL-9</cbc:PaymentID></cac:PaymentMeans>
              <cac:TaxTotal><cbc:TaxAmount currencyID="EUR">38.00</cbc:TaxAmount></cac:TaxTotal>
              <cac:LegalMonetaryTotal><cbc:PayableAmount currencyID="EUR">238.00</cbc:PayableAmount></cac:LegalMonetaryTotal>
            </Invoice>
            """);
        var service = new EInvoiceService();

        var first = await service.AnalyzeAsync(cii, CancellationToken.None);
        Assert.True(first.IsEInvoice);
        Assert.Equal(("XRechnung (CII)", "R-2024-17", "Stadtwerke Muster", "Erika Mustermann"), (first.Format, first.InvoiceNumber, first.Supplier, first.Customer));
        Assert.Equal((new DateTime(2024, 3, 15), new DateTime(2024, 4, 15)), (first.IssueDate!.Value, first.DueDate!.Value));
        Assert.Equal((119.00m, 19.00m, "EUR", "DE02120300000000202051", "KD 4711"), (first.TotalAmount!.Value, first.TaxAmount!.Value, first.Currency, first.Iban, first.PaymentReference));
        Assert.Empty(first.ValidationMessages);

        var second = await service.AnalyzeAsync(ubl, CancellationToken.None);
        Assert.Equal(("XRechnung (UBL)", "UBL-9", "Malerbetrieb Pinsel", 238.00m, "RE UBL-9"), (second.Format, second.InvoiceNumber, second.Supplier, second.TotalAmount!.Value, second.PaymentReference));
        Assert.Equal(["Der Name des Käufers fehlt."], second.ValidationMessages);
    }

    [Fact]
    public async Task FilesWithoutInvoiceXmlAreRefused()
    {
        using var folder = new TempFolder();
        var service = new EInvoiceService();
        var pdf = await service.AnalyzeAsync(folder.Pdf("brief.pdf", "Nur ein Brief"), CancellationToken.None);
        Assert.False(pdf.IsEInvoice);
        Assert.Contains("keine eingebettete E-Rechnung", Assert.Single(pdf.ValidationMessages));
        Assert.False((await service.AnalyzeAsync(folder.File("liste.xml", "<Einkaufsliste />"), CancellationToken.None)).IsEInvoice);
        Assert.False((await service.AnalyzeAsync(folder.File("kaputt.xml", "<Invoice"), CancellationToken.None)).IsEInvoice);
        Assert.False((await service.AnalyzeAsync(folder.File("dtd.xml", "<!DOCTYPE x [<!ENTITY e \"x\">]><Invoice/>"), CancellationToken.None)).IsEInvoice);
    }
}
