/*
 * Dialog that shows a document's name and pre-fills its tags and notes for editing. Saving closes
 * it with a true dialog result, and the caller then reads the trimmed values from Result.
 */
using System.Windows;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;

public partial class MetadataWindow : Window
{
    public MetadataEditResult Result => new(TagsBox.Text.Trim(), NotesBox.Text.Trim());

    public MetadataWindow(DocumentItem document)
    {
        InitializeComponent();
        DocumentNameText.Text = document.Name;
        TagsBox.Text = document.Tags;
        NotesBox.Text = document.Notes;
        Loaded += (_, _) => TagsBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
