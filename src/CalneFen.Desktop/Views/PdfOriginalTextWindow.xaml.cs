/*
 * Lets the user edit existing PDF text and its font size. The constructor shows the text, the font
 * name and the detected size, plus a note that depends on whether several fragments were joined.
 * Accept closes only when the text is not blank and the size parses between 1 and 300. The caller
 * then reads ResultText and ResultFontSize.
 */
using System.Globalization;
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class PdfOriginalTextWindow : Window
{
    public PdfOriginalTextWindow(string text, string fontName, double fontSize, int memberCount = 1)
    {
        InitializeComponent();
        ValueBox.Text = text;
        FontInfoText.Text = $"PDF-Schrift: {fontName} · erkannte Größe {fontSize:0.#} pt";
        FragmentInfoText.Text = memberCount > 1
            ? $"DokumentenPilot hat {memberCount} einzelne PDF-Textfragmente zu einem logisch editierbaren Textlauf zusammengefasst. Beim Übernehmen werden sie zu einem stabilen Textobjekt konsolidiert."
            : "Die Änderung erfolgt direkt im vorhandenen PDF-Textobjekt einer internen Arbeitskopie. Das ursprünglich geöffnete Dokument bleibt unverändert.";
        // A detected size of zero or less falls back to 12, so the box starts with a value that
        // Accept will take.
        FontSizeBox.Text = (fontSize > 0 ? fontSize : 12).ToString("0.##", CultureInfo.CurrentCulture);
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    public string ResultText => ValueBox.Text;
    public double ResultFontSize { get; private set; }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ValueBox.Text))
        {
            MessageBox.Show(this, "Der Text ist leer. Zum vollständigen Entfernen nutze bitte 'Originaltext löschen'.", "Originaltext", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uses the current culture, the same one that filled the box, so "12,5" reads as 12.5
        // under a German locale.
        if (!double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double fontSize) ||
            fontSize is < 1 or > 300)
        {
            MessageBox.Show(this, "Bitte eine Schriftgröße zwischen 1 und 300 pt eingeben.", "Originaltext", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ResultFontSize = fontSize;
        DialogResult = true;
    }
}
