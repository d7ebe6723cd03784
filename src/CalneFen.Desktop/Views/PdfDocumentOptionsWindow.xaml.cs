/*
 * Shows a PDF's title, author, subject, keywords, passwords and permission flags in a dialog
 * prefilled from a PdfDocumentOptions. Apply builds new options from the controls and closes with
 * a true dialog result, while Cancel closes with false.
 */
using System.Windows;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;

public partial class PdfDocumentOptionsWindow : Window
{
    public PdfDocumentOptionsWindow(PdfDocumentOptions options)
    {
        InitializeComponent();
        TitleBox.Text = options.Title;
        AuthorBox.Text = options.Author;
        SubjectBox.Text = options.Subject;
        KeywordsBox.Text = options.Keywords;
        UserPasswordBox.Password = options.UserPassword;
        OwnerPasswordBox.Password = options.OwnerPassword;
        PermitPrintCheckBox.IsChecked = options.PermitPrint;
        PermitCopyCheckBox.IsChecked = options.PermitCopy;
        PermitModifyCheckBox.IsChecked = options.PermitModify;
        PermitAnnotationsCheckBox.IsChecked = options.PermitAnnotations;
        // Seeding Result with the incoming options means a caller reading it after Cancel gets the
        // unchanged values back.
        Result = options;
    }

    public PdfDocumentOptions Result { get; private set; }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Text fields are trimmed but passwords are kept verbatim, and an unset checkbox counts as
        // not permitted. The last argument is always false.
        Result = new PdfDocumentOptions(
            TitleBox.Text.Trim(),
            AuthorBox.Text.Trim(),
            SubjectBox.Text.Trim(),
            KeywordsBox.Text.Trim(),
            UserPasswordBox.Password,
            OwnerPasswordBox.Password,
            PermitPrintCheckBox.IsChecked == true,
            PermitCopyCheckBox.IsChecked == true,
            PermitModifyCheckBox.IsChecked == true,
            PermitAnnotationsCheckBox.IsChecked == true,
            false);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
