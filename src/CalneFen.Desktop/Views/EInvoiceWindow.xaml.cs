/*
 * Binds the window to an EInvoiceInfo and sets a summary line: not an e-invoice, all required
 * fields present, or a heading for the missing ones.
 */
using System.Windows;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;

public partial class EInvoiceWindow : Window
{
    public EInvoiceWindow(EInvoiceInfo info)
    {
        InitializeComponent();
        DataContext = info;
        ResultText.Text = !info.IsEInvoice
            ? "Keine E-Rechnung"
            : info.ValidationMessages.Count == 0 ? "Alle Pflichtangaben vorhanden." : "Es fehlen Pflichtangaben:";
    }
}
