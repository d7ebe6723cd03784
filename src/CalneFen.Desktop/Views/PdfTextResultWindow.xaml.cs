/*
 * Displays a heading and a block of text, with buttons to copy it to the clipboard, save it as a
 * .txt file, or close the window.
 */
using System.IO;
using System.Text;
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class PdfTextResultWindow : Window
{
    public PdfTextResultWindow(string heading, string text)
    {
        InitializeComponent();
        HeadingText.Text = heading;
        TextContent.Text = text;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // When the text is empty nothing is copied, and the clipboard keeps its old content.
        if (!string.IsNullOrEmpty(TextContent.Text))
            Clipboard.SetText(TextContent.Text);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Textdatei|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
        };

        if (dialog.ShowDialog(this) == true)
            File.WriteAllText(dialog.FileName, TextContent.Text, new UTF8Encoding(true));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
