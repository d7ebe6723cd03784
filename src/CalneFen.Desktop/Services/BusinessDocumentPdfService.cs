using System.Globalization;
using CalneFen.Desktop.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Writes a letter, invoice or reminder of the business office as an A4 PDF: letterhead with logo,
/// recipient, number and dates, the positions with net, VAT and gross totals, text and signature.
/// </summary>
public sealed class BusinessDocumentPdfService
{
    private const double Left = 70;
    private const double Right = 525;
    private const double Bottom = 780;
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public Task GenerateAsync(
        BusinessDocumentDraft draft,
        BusinessProfile profile,
        CustomerRecord customer,
        string outputPath,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            if (File.Exists(outputPath)) throw new IOException("Die Zieldatei existiert bereits.");
            using var document = new PdfDocument();
            document.Info.Title = $"{BusinessDocumentDraft.GetTypeName(draft.DocumentType)} {draft.DocumentNumber}".Trim();
            document.Info.Author = profile.SenderName;
            document.Info.Creator = "DokumentenPilot";
            var writer = new PageWriter(document);
            var assets = new AppPaths().OfficeAssetsDirectory;

            var logo = ResolveAsset(assets, profile.LogoPath);
            if (logo is not null)
            {
                using var image = XImage.FromFile(logo);
                var scale = Math.Min(150 / image.PointWidth, 60 / image.PointHeight);
                writer.Graphics.DrawImage(image, Right - (image.PointWidth * scale), 40, image.PointWidth * scale, image.PointHeight * scale);
            }

            writer.Text(profile.SenderName, 15, bold: true, y: 50);
            writer.Text(profile.SenderName, 7, y: 140);
            writer.Y = 155;
            foreach (var line in new[] { customer.DisplayName, customer.Street, customer.CityLine })
            {
                writer.Text(line, 11);
            }

            var facts = new List<(string Label, string Value)>();
            if (!string.IsNullOrWhiteSpace(draft.DocumentNumber)) facts.Add(("Nummer", draft.DocumentNumber));
            facts.Add(("Datum", draft.DocumentDate.ToString("dd.MM.yyyy", German)));
            if (!string.IsNullOrWhiteSpace(customer.CustomerNumber)) facts.Add(("Kundennummer", customer.CustomerNumber));
            if (draft.DocumentType != OfficeDocumentType.Letter && draft.DueDate is { } due) facts.Add(("Fällig am", due.ToString("dd.MM.yyyy", German)));
            var factY = 155.0;
            foreach (var (label, value) in facts)
            {
                writer.Graphics.DrawString(label, writer.Font(9), XBrushes.Gray, new XRect(360, factY, 80, 12), XStringFormats.TopLeft);
                writer.Graphics.DrawString(value, writer.Font(9), XBrushes.Black, new XRect(440, factY, 85, 12), XStringFormats.TopRight);
                factY += 13;
            }

            writer.Y = 260;
            writer.Text(string.IsNullOrWhiteSpace(draft.Subject) ? BusinessDocumentDraft.GetTypeName(draft.DocumentType) : draft.Subject, 12, bold: true);
            writer.Y += 10;
            writer.Paragraph(draft.SalutationText);
            writer.Paragraph(draft.BodyText);

            if (draft.DocumentType != OfficeDocumentType.Letter && draft.Lines.Count > 0)
            {
                WritePositions(writer, draft, cancellationToken);
                writer.Paragraph(draft.PaymentText);
            }

            writer.Paragraph(draft.ClosingText);
            var signature = draft.IncludeSignature ? ResolveAsset(assets, profile.SignaturePath) : null;
            if (signature is not null)
            {
                using var image = XImage.FromFile(signature);
                var scale = Math.Min(160 / image.PointWidth, 50 / image.PointHeight);
                writer.Reserve(image.PointHeight * scale);
                writer.Graphics.DrawImage(image, Left, writer.Y, image.PointWidth * scale, image.PointHeight * scale);
                writer.Y += (image.PointHeight * scale) + 4;
            }

            writer.Text(profile.SenderName, 10);
            writer.Dispose();

            var temporary = outputPath + ".dptmp-" + Guid.NewGuid().ToString("N");
            try
            {
                document.Save(temporary);
                File.Move(temporary, outputPath, overwrite: false);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }, cancellationToken);

    private static void WritePositions(PageWriter writer, BusinessDocumentDraft draft, CancellationToken cancellationToken)
    {
        var columns = new[] { (Left, "Pos."), (100.0, "Beschreibung"), (300.0, "Menge"), (360.0, "Einzelpreis"), (430.0, "MwSt."), (470.0, draft.PricesIncludeVat ? "Brutto" : "Netto") };
        writer.Y += 6;
        writer.Reserve(16);
        foreach (var (x, title) in columns) writer.Graphics.DrawString(title, writer.Font(9, bold: true), XBrushes.Black, new XPoint(x, writer.Y + 9));
        writer.Y += 14;
        writer.Graphics.DrawLine(XPens.Gray, Left, writer.Y, Right, writer.Y);
        writer.Y += 4;

        decimal net = 0, tax = 0, gross = 0;
        var taxByRate = new SortedDictionary<decimal, decimal>();
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = draft.Lines[index];
            var totals = line.Calculate(draft.PricesIncludeVat);
            net += totals.Net;
            tax += totals.Tax;
            gross += totals.Gross;
            taxByRate[line.VatRate] = taxByRate.GetValueOrDefault(line.VatRate) + totals.Tax;
            writer.Reserve(14);
            var font = writer.Font(9);
            writer.Graphics.DrawString((index + 1).ToString(German), font, XBrushes.Black, new XPoint(Left, writer.Y + 9));
            writer.Graphics.DrawString(Shorten(line.Description, 40), font, XBrushes.Black, new XPoint(100, writer.Y + 9));
            writer.Graphics.DrawString($"{line.Quantity.ToString("0.##", German)} {line.Unit}", font, XBrushes.Black, new XPoint(300, writer.Y + 9));
            writer.Graphics.DrawString(Euro(line.UnitPrice), font, XBrushes.Black, new XPoint(360, writer.Y + 9));
            writer.Graphics.DrawString(line.VatRate.ToString("0.##", German) + " %", font, XBrushes.Black, new XPoint(430, writer.Y + 9));
            writer.Graphics.DrawString(Euro(draft.PricesIncludeVat ? totals.Gross : totals.Net), font, XBrushes.Black, new XRect(470, writer.Y, Right - 470, 12), XStringFormats.TopRight);
            writer.Y += 14;
        }

        writer.Graphics.DrawLine(XPens.Gray, 300, writer.Y, Right, writer.Y);
        writer.Y += 4;
        var sums = new List<(string, decimal, bool)> { ("Nettobetrag", net, false) };
        sums.AddRange(taxByRate.Select(pair => ($"MwSt. {pair.Key.ToString("0.##", German)} %", pair.Value, false)));
        sums.Add(("Gesamtbetrag (brutto)", gross, true));
        foreach (var (label, amount, bold) in sums)
        {
            writer.Reserve(14);
            writer.Graphics.DrawString(label, writer.Font(10, bold), XBrushes.Black, new XPoint(300, writer.Y + 10));
            writer.Graphics.DrawString(Euro(amount), writer.Font(10, bold), XBrushes.Black, new XRect(430, writer.Y, Right - 430, 13), XStringFormats.TopRight);
            writer.Y += 14;
        }

        writer.Y += 10;
    }

    private static string? ResolveAsset(string assets, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var full = Path.IsPathRooted(path) ? path : Path.Combine(assets, path);
        return File.Exists(full) ? full : null;
    }

    private static string Euro(decimal amount) => amount.ToString("N2", German) + " €";

    private static string Shorten(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

    /// <summary>Writes top to bottom and starts a new page when the bottom margin is reached.</summary>
    private sealed class PageWriter : IDisposable
    {
        private readonly PdfDocument _document;

        public PageWriter(PdfDocument document)
        {
            _document = document;
            Graphics = NewPage();
        }

        public XGraphics Graphics { get; private set; }
        public double Y { get; set; }

        public XFont Font(double size, bool bold = false) => new("Arial", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

        public void Text(string? text, double size, bool bold = false, double? y = null)
        {
            if (y is not null) Y = y.Value;
            Reserve(size * 1.35);
            Graphics.DrawString(text ?? string.Empty, Font(size, bold), XBrushes.Black, new XPoint(Left, Y + size));
            Y += size * 1.35;
        }

        public void Paragraph(string? text)
        {
            var font = Font(10);
            foreach (var paragraph in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Graphics.MeasureString(candidate, font).Width > Right - Left)
                    {
                        Text(line, 10);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }

                Text(line, 10);
            }

            Y += 6;
        }

        public void Reserve(double height)
        {
            if (Y + height <= Bottom) return;
            Graphics.Dispose();
            Graphics = NewPage();
        }

        public void Dispose() => Graphics.Dispose();

        private XGraphics NewPage()
        {
            var page = _document.AddPage();
            page.Width = XUnit.FromMillimeter(210);
            page.Height = XUnit.FromMillimeter(297);
            Y = 60;
            return XGraphics.FromPdfPage(page);
        }
    }
}
