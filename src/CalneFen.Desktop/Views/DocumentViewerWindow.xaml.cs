/*
 * Shows one document in its own window by asking PreviewService for one rendered page and copying
 * the result into the image, status text, page label and page buttons. The first page loads once
 * the window has loaded, and the previous and next clicks request the neighbouring page index. The
 * service reports back the index it actually used and the page count, and the buttons are set from
 * those. One cancellation source lives as long as the window and is cancelled on close, so a load
 * still running then ends quietly. Opening in the system viewer and editing are callbacks handed
 * in by the caller.
 */
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

/// <summary>
/// The internal viewer: a PDF page by page, an image or a text file.
/// </summary>
public partial class DocumentViewerWindow : Window
{
    private readonly DocumentItem _document;
    private readonly PreviewService _previewService;
    private readonly Action _openSystem;
    private readonly Action _edit;
    /// <summary>
    /// Every load passes this token, so a load still running at close throws
    /// OperationCanceledException, which ShowPageAsync catches and ignores.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private int _pageIndex;
    private int _pageCount;

    public DocumentViewerWindow(DocumentItem document, PreviewService previewService, Action openSystem, Action edit)
    {
        InitializeComponent();
        _document = document;
        _previewService = previewService;
        _openSystem = openSystem;
        _edit = edit;
        Title = document.Name;
        Loaded += async (_, _) => await ShowPageAsync(0);
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async Task ShowPageAsync(int pageIndex)
    {
        // Both buttons are off while a page loads, so a second click cannot start an overlapping
        // load; they come back from the returned index and count.
        PreviousButton.IsEnabled = NextButton.IsEnabled = false;
        StatusText.Text = "Wird geladen …";
        try
        {
            var preview = await _previewService.LoadAsync(_document, pageIndex, 2000, _lifetime.Token);
            // The stored index is the one in the preview, not the requested pageIndex, so the
            // label and buttons follow the page the service actually rendered.
            _pageIndex = preview.PageIndex;
            _pageCount = preview.PageCount;
            PageImage.Source = preview.Image;
            StatusText.Text = preview.Image is null ? preview.Status : string.Empty;
            // With index 0 and 3 pages this reads "Seite 1 von 3"; a count of 0 clears the label.
            PageText.Text = _pageCount > 0 ? $"Seite {_pageIndex + 1} von {_pageCount}" : string.Empty;
            PreviousButton.IsEnabled = _pageIndex > 0;
            // Example: index 2 of 3 gives 2 + 1 < 3, which is false, so Next stays disabled on the
            // last page.
            NextButton.IsEnabled = _pageIndex + 1 < _pageCount;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(_pageIndex - 1);

    private async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(_pageIndex + 1);

    private void OpenSystem_Click(object sender, RoutedEventArgs e) => _openSystem();

    private void Edit_Click(object sender, RoutedEventArgs e) => _edit();
}
