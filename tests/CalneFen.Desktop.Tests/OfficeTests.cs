using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using UglyToad.PdfPig;

namespace CalneFen.Desktop.Tests;

[Collection("AppData")]
public sealed class OfficeTests
{
    [Fact]
    public void InvoiceLinesAreCalculatedFromNetAndFromGrossPrices()
    {
        var line = new InvoiceLine { Quantity = 3, UnitPrice = 19.99m, VatRate = 19m };
        Assert.Equal((59.97m, 11.39m, 71.36m), line.Calculate(pricesIncludeVat: false));
        Assert.Equal((50.39m, 9.58m, 59.97m), line.Calculate(pricesIncludeVat: true));
        line.VatRate = 7m;
        Assert.Equal((56.05m, 3.92m, 59.97m), line.Calculate(pricesIncludeVat: true));
        Assert.Equal((0m, 0m, 0m), new InvoiceLine { Quantity = 2 }.Calculate(false));
    }

    [Fact]
    public void DocumentNumbersAreReservedInSequenceAndKeptAfterReload()
    {
        using var data = new TempFolder();
        var repository = new OfficeRepository(TestAppPaths.Create(data));
        var office = repository.Load();
        Assert.Single(office.Profiles);
        var year = DateTime.Today.Year;

        Assert.Equal($"RE-{year}-0001", repository.ReserveDocumentNumber(office, OfficeDocumentType.Invoice));
        Assert.Equal($"RE-{year}-0002", repository.ReserveDocumentNumber(office, OfficeDocumentType.Invoice));
        Assert.Equal($"MA-{year}-0001", repository.ReserveDocumentNumber(office, OfficeDocumentType.Reminder));

        var reloaded = repository.Load();
        Assert.Equal($"RE-{year}-0003", repository.ReserveDocumentNumber(reloaded, OfficeDocumentType.Invoice));
        Assert.Equal($"RE-{year}-0004", repository.ReserveDocumentNumber(repository.Load(), OfficeDocumentType.Invoice));
    }

    [Fact]
    public async Task InvoicePdfHoldsNumberCustomerPositionsAndGrossTotalWithLogoAndSignature()
    {
        using var data = new TempFolder();
        using var output = new TempFolder();
        var paths = TestAppPaths.Create(data);
        var assets = new OfficeAssetService(paths, new PreviewService());
        var logo = await assets.ImportAsync(data.Pdf("briefkopf.pdf", "Logo"), "logo", CancellationToken.None);
        var signature = await assets.ImportAsync(await PngOf(data), "signature", CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(paths.OfficeAssetsDirectory, logo)));
        Assert.EndsWith(".png", logo);
        Assert.StartsWith("signature-", signature);
        await Assert.ThrowsAsync<NotSupportedException>(() => assets.ImportAsync(data.File("notiz.txt"), "logo", CancellationToken.None));

        var profile = new BusinessProfile { SenderName = "Fahrdienst Weber", LogoPath = logo, SignaturePath = signature };
        var customer = new CustomerRecord { Name = "Erika Mustermann", Street = "Hauptstraße 5", CityLine = "12345 Musterstadt", CustomerNumber = "K-0007" };
        var draft = new BusinessDocumentDraft
        {
            DocumentType = OfficeDocumentType.Invoice,
            DocumentNumber = "RE-2026-0042",
            DueDate = new DateTime(2026, 12, 24),
            Subject = "Rechnung Krankenfahrt",
            PricesIncludeVat = false,
            Lines =
            [
                new InvoiceLine { Description = "Krankenfahrt", Quantity = 2, Unit = "Fahrt", UnitPrice = 45m, VatRate = 7m },
                new InvoiceLine { Description = "Wartezeit", Quantity = 1, Unit = "Std.", UnitPrice = 30m, VatRate = 19m }
            ]
        };
        var path = Path.Combine(output.Path, "rechnung.pdf");

        await new BusinessDocumentPdfService().GenerateAsync(draft, profile, customer, path, CancellationToken.None);

        using var pdf = PdfDocument.Open(path);
        var text = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("RE-2026-0042", text);
        Assert.Contains("Erika Mustermann", text);
        Assert.Contains("Krankenfahrt", text);
        Assert.Contains("Gesamtbetrag (brutto)132,00 €", text);
        Assert.Contains("24.12.2026", text);
        Assert.Equal(2, pdf.GetPage(1).GetImages().Count());
        await Assert.ThrowsAsync<IOException>(() => new BusinessDocumentPdfService().GenerateAsync(draft, profile, customer, path, CancellationToken.None));
    }

    private static async Task<string> PngOf(TempFolder folder)
    {
        var png = Path.Combine(folder.Path, "unterschrift.png");
        await new PreviewService().RenderPdfPageToPngAsync(folder.Pdf("u.pdf", "Unterschrift"), 0, png, 200);
        return png;
    }
}
