/*
 * Modal prompt for one text value, optionally prefilled, that closes as accepted only when the box
 * holds non-whitespace text.
 */
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class TextPromptWindow : Window
{
    public TextPromptWindow(string title, string message, string initialValue = "")
    {
        InitializeComponent();
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
        ValueBox.Text = initialValue;
        // Focus and select-all run once the window is shown, so typing replaces the initial value.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    /// <summary>
    /// Trimmed on every read, e.g. "  Akte  " gives "Akte".
    /// </summary>
    public string ResultText => ValueBox.Text.Trim();

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ValueBox.Text))
        {
            MessageBox.Show(this, "Bitte einen Wert eingeben.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }
}
