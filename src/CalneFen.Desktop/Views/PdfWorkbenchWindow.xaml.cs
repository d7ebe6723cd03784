/*
 * Builds a WPF window that assembles a PDF from pages of one or more files. In it the user
 * reorders, rotates and annotates pages, can rewrite the text stored in the PDF, and writes the
 * result to a new file. Each page entry in the view model's Pages collection points at a source
 * file and page index and carries overlay edits stored as fractions (0–1) of the preview canvas.
 * RefreshOverlayVisuals rebuilds the canvas from these edits whenever the selection, tool, page or
 * size changes. Direct text edits rewrite a temporary working copy, and every change pushes one of
 * three history entry kinds onto a shared undo stack. Long operations disable the window through
 * SetBusy and are cancelled by _lifetimeCancellation when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using Microsoft.Win32;
using Path = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace CalneFen.Desktop.Views;

public partial class PdfWorkbenchWindow : Window
{
    /// <summary>
    /// The start path decides at load time whether an existing file is opened or a blank page is
    /// created. It also supplies the file name and folder shown by every save dialog.
    /// </summary>
    private readonly string _initialPath;
    private readonly PreviewService _previewService;
    private readonly PdfService _pdfService;
    private readonly OcrService _ocrService;
    private readonly PdfTextSearchService _textSearchService = new();
    private readonly PdfSecureExportService _secureExportService;
    private readonly PdfDirectEditService _directEditService = new();
    /// <summary>
    /// Lists every temp PDF this window creates: blank pages, image conversions, staging files,
    /// working copies and undo snapshots. The Closed handler deletes them all; history snapshots
    /// that are deleted earlier are removed from the list at that point.
    /// </summary>
    private readonly List<string> _temporaryFiles = [];
    /// <summary>
    /// Maps a page's original source path to its temporary working copy, compared
    /// case-insensitively. Once an entry exists, direct text edits and newly added pages from that
    /// original use the copy instead of the file on disk.
    /// </summary>
    private readonly Dictionary<string, string> _editableCopies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both stacks hold overlay, page-structure and native entries in one shared order, so Undo
    /// always reverses the most recent change of any kind. Pushing a new change clears the redo
    /// stack.
    /// </summary>
    private readonly Stack<PdfHistoryEntry> _undoHistory = [];
    private readonly Stack<PdfHistoryEntry> _redoHistory = [];
    /// <summary>
    /// Holds the text blocks detected on the selected page. The list is filled only while the
    /// OriginalText tool is active and is reset to empty otherwise, so hit targets are drawn only
    /// in that mode.
    /// </summary>
    private IReadOnlyList<PdfNativeTextObject> _nativeTextObjects = Array.Empty<PdfNativeTextObject>();
    private PdfNativeTextObject? _selectedNativeText;
    /// <summary>
    /// Replaced on every large-preview load. Cancelling the previous source stops a slower render
    /// of an earlier page from overwriting the preview of a page selected later.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private PdfEditTool _activeTool;
    private PdfPageEdit? _selectedEdit;
    /// <summary>
    /// Canvas point where a shape or freehand drag began. It is non-null only between mouse down
    /// and mouse up for drag tools, and MouseMove and MouseLeftButtonUp both check it.
    /// </summary>
    private WpfPoint? _dragStart;
    private WpfRectangle? _draftRectangle;
    private System.Windows.Shapes.Polyline? _draftPolyline;
    private List<PdfEditPoint>? _drawingPoints;
    private string? _pendingImagePath;
    private WpfPoint? _selectionDragStart;
    /// <summary>
    /// The edit as it was when a Select-mode drag began. Each move computes the new position from
    /// this original plus the total mouse delta, not from the previous step, so small steps do not
    /// add up errors.
    /// </summary>
    private PdfPageEdit? _selectionDragOriginal;
    /// <summary>
    /// Panning state: whether a middle-button or Space+left pan is running, the pointer position
    /// and scroll offsets at its start, and the cursor to restore afterwards.
    /// </summary>
    private bool _isViewportPanning;
    private WpfPoint _viewportPanStart;
    private double _viewportPanHorizontalStart;
    private double _viewportPanVerticalStart;
    private Cursor? _viewportCursorBeforePan;
    /// <summary>
    /// Metadata and protection settings edited in the options dialog. Save As, secure export and
    /// the searchable-PDF output apply them. Staging files for search, text export and OCR are
    /// composed with a fresh default set instead.
    /// </summary>
    private PdfDocumentOptions _documentOptions = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        true,
        true,
        true,
        true,
        false);
    private readonly PdfWorkbenchViewModel _viewModel = new();
    /// <summary>
    /// Allows at most three thumbnail renders at a time, so a long page list that loads many
    /// thumbnails together queues them instead of starting them all at once.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailGate = new(3, 3);
    /// <summary>
    /// Token passed to every service call. The Closed handler cancels and disposes it, and each
    /// large-preview token is linked to it so closing also stops preview renders.
    /// </summary>
    private CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Text for the next stamp drag. The stamp tool prompt sets it, and this default is used when
    /// the prompt is left blank.
    /// </summary>
    private string _pendingStampText = "GEPRÜFT";

    public PdfWorkbenchWindow(string initialPath, PreviewService previewService, PdfService pdfService)
    {
        InitializeComponent();
        _initialPath = initialPath;
        _previewService = previewService;
        _pdfService = pdfService;
        _ocrService = new OcrService(previewService);
        _secureExportService = new PdfSecureExportService(previewService);
        DataContext = _viewModel;
        // The items are boxed doubles, so the selected item must also be a double (12d), because
        // GetFontSize reads it back with an `is double` pattern and otherwise falls back to 12.
        FontSizeCombo.ItemsSource = new[] { 8d, 10d, 12d, 14d, 18d, 24d, 36d, 48d };
        FontSizeCombo.SelectedItem = 12d;
        EditColorCombo.ItemsSource = new[]
        {
            new PdfColorOption("Schwarz", "#111111"),
            new PdfColorOption("Rot", "#D13438"),
            new PdfColorOption("Blau", "#1676D2"),
            new PdfColorOption("Grün", "#178B4E"),
            new PdfColorOption("Orange", "#E67E22"),
            new PdfColorOption("Violett", "#7D3C98")
        };
        EditColorCombo.DisplayMemberPath = nameof(PdfColorOption.Title);
        EditColorCombo.SelectedIndex = 0;
        // Stroke widths work the same way; GetStrokeWidth falls back to 1.5 when nothing is
        // selected.
        StrokeWidthCombo.ItemsSource = new[] { 1d, 1.5, 2d, 3d, 4d, 6d };
        StrokeWidthCombo.SelectedItem = 1.5;
        SetActiveTool(PdfEditTool.Select, "Änderung anklicken; mit Entf löschen");
        FileNameText.Text = Path.GetFileName(initialPath);
        // If the start path exists, its pages are added and the first one is selected. Otherwise a
        // one-page A4 temp PDF is used, so the editor starts with a page in both cases.
        Loaded += async (_, _) =>
        {
            if (File.Exists(initialPath))
            {
                await AddPdfAsync(initialPath, selectFirstNew: true);
            }
            else
            {
                await CreateInitialBlankPageAsync();
            }
        };
        // Closing cancels the lifetime token first, so running service calls and previews stop,
        // and then deletes all tracked temp files. Files that are locked or inaccessible are
        // skipped silently, so cleanup never blocks closing.
        Closed += (_, _) =>
        {
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
            _previewCancellation?.Cancel();
            _previewCancellation?.Dispose();
            foreach (var file in _temporaryFiles)
            {
                try
                {
                    if (File.Exists(file)) File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        };
    }

    /// <summary>
    /// Read by the caller after the window closes. HasSavedFile becomes true, and SavedPath holds
    /// the path of the most recently written file, after any successful Save As, secure export or
    /// searchable-PDF export.
    /// </summary>
    public bool HasSavedFile { get; private set; }
    public string? SavedPath { get; private set; }

    /// <summary>
    /// Writes a blank A4 page to a registered temp file and loads it. The file name label is then
    /// set to a generic title instead of the temp file's name.
    /// </summary>
    private async Task CreateInitialBlankPageAsync()
    {
        var placeholderPath = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-Leer-{Guid.NewGuid():N}.pdf");
        _temporaryFiles.Add(placeholderPath);
        await _pdfService.CreateBlankPdfAsync(
            placeholderPath,
            1,
            "A4",
            _lifetimeCancellation.Token);
        await AddPdfAsync(placeholderPath, selectFirstNew: true);
        FileNameText.Text = "Neues PDF";
    }

    /// <summary>
    /// Snapshot of the current page order as selections for compose, search and secure export.
    /// ToArray fixes the list, so UI changes made during a running operation do not affect it.
    /// </summary>
    private IReadOnlyList<PdfPageSelection> CurrentSelections() => _viewModel.Pages.Select(static item => item.ToSelection()).ToArray();

    /// <summary>
    /// Appends one entry per page of the file at the end of the list. If a working copy already
    /// exists for this path, the entries point at the copy, while OriginalSourcePath keeps the
    /// requested path so later direct edits reuse the same copy. Example: adding a 3-page file to 5
    /// pages creates entries 6–8, and with selectFirstNew the sixth is selected.
    /// </summary>
    private async Task AddPdfAsync(string path, bool selectFirstNew)
    {
        try
        {
            SetBusy(true, "PDF-Seiten werden gelesen …");
            var count = await _previewService.GetPdfPageCountAsync(path, _lifetimeCancellation.Token);
            var firstIndex = _viewModel.Pages.Count;
            for (var pageIndex = 0; pageIndex < count; pageIndex++)
            {
                _viewModel.Pages.Add(new PdfPageEntry { SourcePath = _editableCopies.GetValueOrDefault(path, path), OriginalSourcePath = path, SourcePageIndex = pageIndex });
            }

            RenumberPages();
            if (selectFirstNew && firstIndex < _viewModel.Pages.Count)
            {
                _viewModel.SelectedPage = _viewModel.Pages[firstIndex];
            }

            StatusText.Text = $"{count} Seite(n) aus {Path.GetFileName(path)} hinzugefügt";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "PDF konnte nicht hinzugefügt werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enables the window and keeps the status that the try or catch block left, such as
            // the page-count message.
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// One page-structure entry is pushed before any of the chosen files is added, so a single Undo
    /// removes all of them. An empty list pushes no entry. A file that fails is reported on its
    /// own, and the remaining files are still added.
    /// </summary>
    private async void AddPdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "PDF hinzufügen",
            Filter = "PDF-Dokumente|*.pdf",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        if (_viewModel.Pages.Count > 0) PushPageStructureHistory();
        foreach (var path in dialog.FileNames)
        {
            await AddPdfAsync(path, selectFirstNew: false);
        }

        // Selects the first page only when nothing was selected before, for example after adding
        // to an empty list.
        _viewModel.SelectedPage ??= _viewModel.Pages.FirstOrDefault();
    }

    /// <summary>
    /// The temp file is registered for cleanup only after it has been created. Its page is appended
    /// and selected as the last page, and history is pushed only when pages already existed.
    /// </summary>
    private async void BlankPage_Click(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-Leer-{Guid.NewGuid():N}.pdf");
        try
        {
            SetBusy(true, "Leere A4-Seite wird erzeugt …");
            await _pdfService.CreateBlankPdfAsync(path, 1, "A4", _lifetimeCancellation.Token);
            _temporaryFiles.Add(path);
            if (_viewModel.Pages.Count > 0) PushPageStructureHistory();
            await AddPdfAsync(path, selectFirstNew: false);
            _viewModel.SelectedPage = _viewModel.Pages.LastOrDefault();
            StatusText.Text = "Leere A4-Seite hinzugefügt";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Leere Seite", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// The PDF service turns the chosen images into one temp PDF, whose pages are appended and
    /// whose last page is selected. As with the other add actions, a history entry is pushed only
    /// when pages already existed.
    /// </summary>
    private async void ImagesToPdf_Click(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog
        {
            Title = "Bilder für PDF auswählen",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
            Multiselect = true,
            CheckFileExists = true
        };
        if (open.ShowDialog(this) != true)
        {
            return;
        }

        var target = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-Bilder-{Guid.NewGuid():N}.pdf");
        try
        {
            SetBusy(true, "Bilder werden in PDF-Seiten umgewandelt …");
            await _pdfService.CreatePdfFromImagesAsync(open.FileNames, target, _lifetimeCancellation.Token);
            _temporaryFiles.Add(target);
            if (_viewModel.Pages.Count > 0) PushPageStructureHistory();
            await AddPdfAsync(target, selectFirstNew: false);
            _viewModel.SelectedPage = _viewModel.Pages.LastOrDefault();
            StatusText.Text = $"{open.FileNames.Length} Bild(er) als PDF-Seiten hinzugefügt";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Bilder → PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// An accepted dialog replaces the whole options record; cancelling leaves the previous options
    /// unchanged.
    /// </summary>
    private void DocumentOptions_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PdfDocumentOptionsWindow(_documentOptions) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _documentOptions = dialog.Result;
        UpdateDocumentOptionsSummary();
    }

    /// <summary>
    /// A password counts as set when either the user or the owner password is non-blank. Example: a
    /// title plus an owner password gives "Titel gesetzt · Passwortschutz aktiv", and nothing set
    /// gives the fallback sentence.
    /// </summary>
    private void UpdateDocumentOptionsSummary()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_documentOptions.Title)) parts.Add("Titel gesetzt");
        if (!string.IsNullOrWhiteSpace(_documentOptions.Author)) parts.Add("Autor gesetzt");
        if (!string.IsNullOrWhiteSpace(_documentOptions.UserPassword) || !string.IsNullOrWhiteSpace(_documentOptions.OwnerPassword))
            parts.Add("Passwortschutz aktiv");
        DocumentOptionsSummary.Text = parts.Count == 0 ? "Keine zusätzlichen Schutzoptionen" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Composes the current page list, with the footer text and page-number setting shown in the
    /// window, into a registered temp PDF using default document options. It throws when the list
    /// is empty, and each caller's catch block shows that message.
    /// </summary>
    private async Task<string> CreateStagingPdfAsync(CancellationToken cancellationToken)
    {
        if (_viewModel.Pages.Count == 0) throw new InvalidOperationException("Es ist keine PDF-Seite geladen.");
        var path = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-Studio-{Guid.NewGuid():N}.pdf");
        await _pdfService.ComposePagesAsync(
            CurrentSelections(),
            path,
            FooterTextBox.Text,
            AddPageNumbersCheckBox.IsChecked == true,
            new PdfDocumentOptions(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, true, true, true, false),
            cancellationToken);
        _temporaryFiles.Add(path);
        return path;
    }

    /// <summary>
    /// Secure export passes the page selections straight to the export service.
    /// Progress&lt;string&gt; posts each message back to the UI thread it was created on, which
    /// keeps the status bar current during the render.
    /// </summary>
    private async void SecureExport_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Pages.Count == 0) return;
        var dialog = CreatePdfSaveDialog("PDF sicher exportieren", " - sicher.pdf");
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var progress = new Progress<string>(message => StatusText.Text = message);
            SetBusy(true, "Seiten werden für sicheren Export neu gerendert …");
            await _secureExportService.ExportFlattenedAsync(
                CurrentSelections(),
                dialog.FileName,
                _documentOptions,
                progress,
                _lifetimeCancellation.Token);
            HasSavedFile = true;
            SavedPath = dialog.FileName;
            StatusText.Text = "Sicher exportiert: " + dialog.FileName;
            MessageBox.Show(
                this,
                "Die PDF wurde neu gerendert. Alte PDF-Text-/Bildobjekte liegen damit nicht unsichtbar unter Schwärzungen. Für eine durchsuchbare Ausgabe kann anschließend OCR verwendet werden.",
                "Sicherer PDF-Export",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Sicherer Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// Text is extracted from a staging file built from the current page list and shown in a
    /// separate window that does not block this one.
    /// </summary>
    private async void ExportText_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true, "PDF-Text wird extrahiert …");
            var path = await CreateStagingPdfAsync(_lifetimeCancellation.Token);
            var text = await _textSearchService.ExtractTextAsync(path, _lifetimeCancellation.Token);
            var window = new PdfTextResultWindow("Extrahierter PDF-Text", text) { Owner = this };
            window.Show();
            StatusText.Text = $"{text.Length:N0} Zeichen extrahiert";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Text-Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// OCR writes into a second registered temp file, and ProtectPdfAsync then writes the chosen
    /// file from it with the document options, so protection is applied after OCR has run.
    /// </summary>
    private async void CreateSearchablePdf_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Pages.Count == 0) return;
        var dialog = CreatePdfSaveDialog("Durchsuchbare PDF speichern", " - OCR.pdf");
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            SetBusy(true, "Arbeitsstand für OCR wird vorbereitet …");
            var stagingPath = await CreateStagingPdfAsync(_lifetimeCancellation.Token);
            var progress = new Progress<string>(message => StatusText.Text = message);
            var ocrTemporary = Path.Combine(Path.GetTempPath(), $"DokumentenPilot-OCR-Output-{Guid.NewGuid():N}.pdf");
            _temporaryFiles.Add(ocrTemporary);
            await _ocrService.CreateSearchablePdfAsync(stagingPath, ocrTemporary, progress, _lifetimeCancellation.Token);
            await _pdfService.ProtectPdfAsync(ocrTemporary, dialog.FileName, _documentOptions, _lifetimeCancellation.Token);
            HasSavedFile = true;
            SavedPath = dialog.FileName;
            StatusText.Text = "Durchsuchbare PDF erstellt: " + dialog.FileName;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "OCR-PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// The staging file is wrapped as a DocumentItem for the OCR service. An unsuccessful result is
    /// raised as an IOException so its detail text reaches the shared warning dialog.
    /// </summary>
    private async void ShowOcrText_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true, "OCR wird vorbereitet …");
            var stagingPath = await CreateStagingPdfAsync(_lifetimeCancellation.Token);
            var staging = DocumentItem.FromFileInfo(new FileInfo(stagingPath), Path.GetDirectoryName(stagingPath) ?? string.Empty);
            var progress = new Progress<string>(message => StatusText.Text = message);
            var result = await _ocrService.RecognizeAsync(staging, progress, _lifetimeCancellation.Token);
            if (!result.Success) throw new IOException(result.Detail);
            var window = new PdfTextResultWindow("OCR-Text", result.Text) { Owner = this };
            window.Show();
            StatusText.Text = result.Detail;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "OCR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await RunSearchAsync();

    private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await RunSearchAsync();
    }

    /// <summary>
    /// Queries need at least two characters after trimming; shorter ones only update the status.
    /// The status adds up matches over all result pages: results with 2 and 3 matches give "5
    /// Treffer auf 2 Seite(n)".
    /// </summary>
    private async Task RunSearchAsync()
    {
        var query = SearchTextBox.Text.Trim();
        if (query.Length < 2)
        {
            StatusText.Text = "Bitte mindestens zwei Zeichen für die Volltextsuche eingeben.";
            return;
        }

        try
        {
            SetBusy(true, "Suche nach „" + query + "“ …");
            var results = await _textSearchService.SearchAsync(CurrentSelections(), query, _lifetimeCancellation.Token);
            SearchResultsList.ItemsSource = results;
            StatusText.Text = results.Count > 0
                ? $"{results.Sum(static r => r.MatchCount)} Treffer auf {results.Count} Seite(n)"
                : "Kein Treffer";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "PDF-Suche", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// Maps a search result back to a page entry by source path and zero-based page index. When
    /// duplicated pages share both values, the first one in list order is selected and scrolled
    /// into view.
    /// </summary>
    private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResultsList.SelectedItem is not PdfSearchResult result) return;
        var page = _viewModel.Pages.FirstOrDefault(item => item.SourcePath.Equals(result.SourcePath, StringComparison.OrdinalIgnoreCase)
            && item.SourcePageIndex == result.ZeroBasedPageIndex);
        if (page is null) return;
        _viewModel.SelectedPage = page;
        PageList.ScrollIntoView(page);
    }

    /// <summary>
    /// The default file name is the start file's name plus the suffix: "report.pdf" with " -
    /// OCR.pdf" becomes "report - OCR.pdf". Without an existing start file a generic name is used
    /// and no initial folder is set.
    /// </summary>
    private SaveFileDialog CreatePdfSaveDialog(string title, string suffix)
    {
        var fromFile = File.Exists(_initialPath);
        return new SaveFileDialog
        {
            Title = title,
            Filter = "PDF-Dokument|*.pdf",
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = false,
            FileName = (fromFile ? Path.GetFileNameWithoutExtension(_initialPath) : "Neues Dokument") + suffix,
            InitialDirectory = fromFile ? Path.GetDirectoryName(_initialPath) : null
        };
    }

    /// <summary>
    /// The duplicate is inserted directly after its original and selected. History is pushed before
    /// the insert, so Undo removes it.
    /// </summary>
    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedPage is not { } selected) return;
        PushPageStructureHistory();
        var source = _viewModel.Pages.IndexOf(selected);
        var duplicate = selected.Duplicate();
        _viewModel.Pages.Insert(source + 1, duplicate);
        RenumberPages();
        _viewModel.SelectedPage = duplicate;
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    /// <summary>
    /// change is -1 or +1. A move past either end returns before history is pushed, so no empty
    /// undo step is recorded. Example: moving the first page up gives target -1 and does nothing.
    /// </summary>
    private void MoveSelected(int change)
    {
        if (_viewModel.SelectedPage is not { } selected) return;
        var current = _viewModel.Pages.IndexOf(selected);
        var target = current + change;
        if (target < 0 || target >= _viewModel.Pages.Count) return;
        PushPageStructureHistory();
        _viewModel.Pages.Move(current, target);
        RenumberPages();
        PageList.ScrollIntoView(selected);
    }

    private async void Rotate_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedPage is not { } selected) return;
        PushPageStructureHistory();
        // Rotation cycles in 90-degree steps: 270 + 90 = 360, and % 360 brings it back to 0.
        selected.Rotation = (selected.Rotation + 90) % 360;
        LargePreviewRotation.Angle = selected.Rotation;
        await LoadLargePreviewAsync(selected);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedPage is not { } selected) return;
        // The last remaining page cannot be removed, so the list never becomes empty through this
        // command.
        if (_viewModel.Pages.Count == 1)
        {
            MessageBox.Show(this, "Mindestens eine Seite muss im PDF erhalten bleiben.", "PDF-Seite", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        PushPageStructureHistory();
        var removedIndex = _viewModel.Pages.IndexOf(selected);
        _viewModel.Pages.Remove(selected);
        RenumberPages();
        // Selects the page now at the removed index, or the new last page if the last one was
        // removed. Removing index 4 of 5 leaves 4 pages, and Clamp(4, 0, 3) selects index 3.
        _viewModel.SelectedPage = _viewModel.Pages[Math.Clamp(removedIndex, 0, _viewModel.Pages.Count - 1)];
    }

    /// <summary>
    /// Save As composes the current pages directly into the chosen file with the footer, page
    /// numbers and document options; the source files are only read.
    /// </summary>
    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Pages.Count == 0) return;
        var dialog = CreatePdfSaveDialog("Bearbeitetes PDF als neue Datei speichern", " - bearbeitet.pdf");

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            SetBusy(true, "Neue PDF wird sicher erstellt …");
            var selections = _viewModel.Pages.Select(static item => item.ToSelection()).ToArray();
            await _pdfService.ComposePagesAsync(selections, dialog.FileName, FooterTextBox.Text, AddPageNumbersCheckBox.IsChecked == true, _documentOptions, _lifetimeCancellation.Token);
            HasSavedFile = true;
            SavedPath = dialog.FileName;
            StatusText.Text = "Gespeichert: " + dialog.FileName;
            MessageBox.Show(this, "Die neue PDF wurde gespeichert. Das Original blieb unverändert.", "PDF gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "PDF konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// The large preview follows the selection, and in OriginalText mode the text blocks are
    /// detected again for the newly selected page.
    /// </summary>
    private async void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.SelectedPage is not null) await LoadLargePreviewAsync(_viewModel.SelectedPage);
        if (_activeTool == PdfEditTool.OriginalText) await ReloadNativeTextObjectsAsync(false);
    }

    /// <summary>
    /// Each thumbnail element requests its own image when it is loaded in the page list.
    /// </summary>
    private async void PageThumbnail_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PdfPageEntry page }) return;
        await LoadPageThumbnailAsync(page);
    }

    /// <summary>
    /// Pages that already have a thumbnail or are loading one are skipped, so repeated Loaded
    /// events do not render the same page twice. Cancellation at close is swallowed, and the
    /// loading flag is reset in finally whatever the outcome.
    /// </summary>
    private async Task LoadPageThumbnailAsync(PdfPageEntry page)
    {
        if (page.Thumbnail is not null || page.IsThumbnailLoading) return;
        page.IsThumbnailLoading = true;
        try
        {
            // WaitAsync runs inside the outer try, so a cancellation while waiting never reaches
            // the inner finally. Release is therefore called only after the gate was actually
            // entered.
            await _thumbnailGate.WaitAsync(_lifetimeCancellation.Token);
            try
            {
                var document = DocumentItem.FromFileInfo(new FileInfo(page.SourcePath), Path.GetDirectoryName(page.SourcePath) ?? string.Empty);
                var preview = await _previewService.LoadAsync(document, page.SourcePageIndex, 260, _lifetimeCancellation.Token);
                page.Thumbnail = preview.Image;
            }
            finally
            {
                _thumbnailGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            page.IsThumbnailLoading = false;
        }
    }

    /// <summary>
    /// Each call cancels the previous preview source and creates a new one linked to the lifetime
    /// token. Once the image is set, the overlay redraw is queued at Loaded priority so it runs
    /// after layout has applied the new image size and SizeChanged has resized the canvas.
    /// </summary>
    private async Task LoadLargePreviewAsync(PdfPageEntry page)
    {
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        PreviewLoading.Visibility = Visibility.Visible;
        try
        {
            var document = DocumentItem.FromFileInfo(new FileInfo(page.SourcePath), Path.GetDirectoryName(page.SourcePath) ?? string.Empty);
            var preview = await _previewService.LoadAsync(document, page.SourcePageIndex, 1600, _previewCancellation.Token);
            LargePreview.Source = preview.Image;
            LargePreviewRotation.Angle = page.Rotation;
            StatusText.Text = $"Seite {page.Position} · {page.SourceName} · Quellseite {page.SourcePageIndex + 1}";
            await Dispatcher.InvokeAsync(RefreshOverlayVisuals, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            PreviewLoading.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Positions are 1-based and follow list order. Call this after every insert, remove or move,
    /// because Position appears in the status line and in the stored page state.
    /// </summary>
    private void RenumberPages()
    {
        for (var index = 0; index < _viewModel.Pages.Count; index++)
        {
            _viewModel.Pages[index].Position = index + 1;
        }
        PageCountText.Text = _viewModel.Pages.Count == 1 ? "1 Seite" : $"{_viewModel.Pages.Count} Seiten";
    }

    private void SelectTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Select, "Änderung anklicken; mit Entf löschen");
    /// <summary>
    /// Switching to this tool immediately detects the page's text blocks and shows a message if
    /// none are found.
    /// </summary>
    private async void OriginalTextTool_Click(object sender, RoutedEventArgs e)
    {
        SetActiveTool(PdfEditTool.OriginalText, "Originaltext: Text im PDF anklicken, Doppelklick zum Bearbeiten");
        await ReloadNativeTextObjectsAsync(showEmptyMessage: true);
    }

    /// <summary>
    /// The selection and the object list are cleared first, so the finally block redraws with an
    /// empty set if detection fails. Outside OriginalText mode the method only refreshes, which
    /// removes any leftover hit targets from the canvas.
    /// </summary>
    private async Task ReloadNativeTextObjectsAsync(bool showEmptyMessage)
    {
        _selectedNativeText = null;
        _nativeTextObjects = Array.Empty<PdfNativeTextObject>();
        var page = _viewModel.SelectedPage;
        if (_activeTool != PdfEditTool.OriginalText || page is null)
        {
            UpdateSelectedObjectSummary();
            RefreshOverlayVisuals();
            return;
        }

        try
        {
            StatusText.Text = "Originale PDF-Textobjekte werden erkannt …";
            _nativeTextObjects = await _directEditService.GetTextObjectsAsync(page.SourcePath, page.SourcePageIndex, _lifetimeCancellation.Token);
            StatusText.Text = _nativeTextObjects.Count == 0
                ? "Keine direkt editierbaren Textobjekte auf dieser Seite gefunden"
                : $"{_nativeTextObjects.Count} editierbare Textblöcke erkannt · Doppelklick zum Bearbeiten";

            if (showEmptyMessage && _nativeTextObjects.Count == 0)
            {
                MessageBox.Show(
                    this,
                    "Auf dieser Seite wurden keine direkt editierbaren PDF-Textobjekte gefunden. Bei eingescannten Seiten besteht der sichtbare Inhalt nur aus einem Bild. Nutze dann OCR bzw. 'Bereich ersetzen', um den sichtbaren Scantext zu ändern.",
                    "Originaltext bearbeiten",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            StatusText.Text = "Originaltext konnte nicht analysiert werden";
            MessageBox.Show(this, ex.Message, "Originaltext bearbeiten", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            UpdateSelectedObjectSummary();
            RefreshOverlayVisuals();
        }
    }

    /// <summary>
    /// Returns the working copy for the page's original file and creates it on first use. The copy
    /// is made from the page's current source, registered for cleanup and recorded under the
    /// original path. Every page from that original is then redirected to it with its thumbnail
    /// cleared. A recorded copy whose file no longer exists is replaced by a new copy.
    /// </summary>
    private async Task<string> EnsureEditableWorkingCopyAsync(PdfPageEntry page)
    {
        var original = page.OriginalSourcePath ?? page.SourcePath;
        if (_editableCopies.TryGetValue(original, out var existing) && File.Exists(existing))
        {
            return existing;
        }

        var source = page.SourcePath;
        var target = Path.Combine(
            Path.GetTempPath(),
            $"DokumentenPilot-Direktbearbeitung-{Guid.NewGuid():N}.pdf");
        await Task.Run(() => File.Copy(source, target, overwrite: true), _lifetimeCancellation.Token);
        _temporaryFiles.Add(target);
        _editableCopies[original] = target;

        // Andere Seiten derselben Quelle verweisen danach auf die bearbeitbare
        // Kopie.
        foreach (var item in _viewModel.Pages)
        {
            if (string.Equals(item.OriginalSourcePath ?? item.SourcePath, original, StringComparison.OrdinalIgnoreCase))
            {
                item.SourcePath = target;
                item.Thumbnail = null;
            }
        }

        return target;
    }

    /// <summary>
    /// Copies the whole working file, not just the page, to a new registered temp file that history
    /// can later copy back over it.
    /// </summary>
    private async Task<string> CreateNativeUndoSnapshotAsync(string workingPath, int pageIndex)
    {
        var snapshot = Path.Combine(
            Path.GetTempPath(),
            $"DokumentenPilot-PDF-Undo-{Guid.NewGuid():N}.pdf");
        await Task.Run(() => File.Copy(workingPath, snapshot, overwrite: true), _lifetimeCancellation.Token);
        _temporaryFiles.Add(snapshot);
        return snapshot;
    }

    /// <summary>
    /// The dialog shows the block's current text, font and fragment count. After confirmation a
    /// snapshot of the working copy is taken before the service rewrites it, so Undo restores
    /// exactly the file as it was before the edit.
    /// </summary>
    private async Task EditNativeTextAsync(PdfNativeTextObject nativeText)
    {
        var page = _viewModel.SelectedPage;
        if (page is null) return;

        var prompt = new PdfOriginalTextWindow(
            nativeText.Text,
            nativeText.FontName,
            nativeText.FontSize,
            nativeText.MemberCount)
        {
            Owner = this
        };

        if (prompt.ShowDialog() != true) return;

        string? snapshot = null;
        try
        {
            SetBusy(true, "Originaler PDF-Text wird geändert …");
            var workingPath = await EnsureEditableWorkingCopyAsync(page);
            snapshot = await CreateNativeUndoSnapshotAsync(workingPath, page.SourcePageIndex);
            await _directEditService.ReplaceTextAsync(
                workingPath,
                page.SourcePageIndex,
                nativeText.MemberPaths,
                prompt.ResultText,
                prompt.ResultFontSize,
                _lifetimeCancellation.Token);

            PushNativeHistory(workingPath, snapshot, page.SourcePageIndex);
            // The history entry now owns the snapshot, so the local variable is cleared to keep
            // the finally block from deleting the file.
            snapshot = null;
            await RefreshSourceAfterNativeEditAsync(workingPath);
            await ReloadNativeTextObjectsAsync(showEmptyMessage: false);
            StatusText.Text = "Originaler PDF-Text wurde direkt geändert · Strg+Z macht die Änderung rückgängig";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // If the direct edit fails, the user can fall back to an overlay: a cover box over the
            // block's bounds plus a new text edit, recorded together as one undo step. The text
            // starts 0.002 to the right and is 0.004 narrower, so a block 0.30 wide gives a text
            // box 0.296 wide.
            var choice = MessageBox.Show(
                this,
                ex.Message + "\n\nDiese PDF nutzt wahrscheinlich eine ungewöhnliche oder stark reduzierte eingebettete Schrift. Soll DokumentenPilot den markierten Textblock automatisch sichtbar ersetzen? Das Original bleibt dabei technisch unter der Abdeckung erhalten; für eine bereinigte Endfassung kann anschließend 'Sicher exportieren' verwendet werden.",
                "Direkte Textbearbeitung nicht möglich",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (choice == MessageBoxResult.Yes && _viewModel.SelectedPage is { } viewPage)
            {
                PushOverlayHistory(viewPage);
                var bounds = new Rect(nativeText.X, nativeText.Y, nativeText.Width, nativeText.Height);
                viewPage.Edits.Add(new PdfPageEdit(PdfPageEditKind.Cover, bounds.X, bounds.Y, bounds.Width, bounds.Height, string.Empty, "#111111", 12d));
                var replacement = new PdfPageEdit(
                    PdfPageEditKind.Text,
                    bounds.X + 0.002,
                    nativeText.Y,
                    Math.Max(0.01, bounds.Width - 0.004),
                    Math.Max(0.01, bounds.Height),
                    prompt.ResultText,
                    GetEditColor(),
                    prompt.ResultFontSize,
                    Bold: BoldCheck.IsChecked == true,
                    Italic: ItalicCheck.IsChecked == true);
                viewPage.Edits.Add(replacement);
                _selectedNativeText = null;
                _selectedEdit = replacement;
                SetActiveTool(PdfEditTool.Select, "Text als sichtbarer Ersatz übernommen · für bereinigte Ausgabe 'Sicher exportieren'");
                RefreshOverlayVisuals();
            }
        }
        finally
        {
            // A snapshot is still held here only when the edit failed. The unused file is deleted
            // and removed from the cleanup list.
            if (snapshot is not null)
            {
                try
                {
                    if (File.Exists(snapshot)) File.Delete(snapshot);
                }
                catch (IOException)
                {
                }
                _temporaryFiles.Remove(snapshot);
            }
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// Removes the selected block after confirmation, using the same working-copy, snapshot and
    /// history steps as editing. The selection is cleared before the refresh because the block no
    /// longer exists.
    /// </summary>
    private async Task DeleteNativeTextAsync()
    {
        var page = _viewModel.SelectedPage;
        var nativeText = _selectedNativeText;
        if (page is null || nativeText is null) return;

        var message = "Diesen originalen PDF-Text wirklich entfernen?\n\n" + nativeText.Text;
        var result = MessageBox.Show(this, message, "Originaltext löschen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        string? snapshot = null;
        try
        {
            SetBusy(true, "Originaler PDF-Text wird entfernt …");
            var workingPath = await EnsureEditableWorkingCopyAsync(page);
            snapshot = await CreateNativeUndoSnapshotAsync(workingPath, page.SourcePageIndex);
            await _directEditService.RemoveTextAsync(
                workingPath,
                page.SourcePageIndex,
                nativeText.MemberPaths,
                _lifetimeCancellation.Token);

            PushNativeHistory(workingPath, snapshot, page.SourcePageIndex);
            snapshot = null;
            _selectedNativeText = null;
            await RefreshSourceAfterNativeEditAsync(workingPath);
            await ReloadNativeTextObjectsAsync(showEmptyMessage: false);
            StatusText.Text = "Originaler PDF-Text entfernt · Strg+Z macht die Änderung rückgängig";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Originaltext konnte nicht entfernt werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (snapshot is not null)
            {
                try
                {
                    if (File.Exists(snapshot)) File.Delete(snapshot);
                }
                catch (IOException)
                {
                }
                _temporaryFiles.Remove(snapshot);
            }
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// All thumbnails of pages pointing at the changed file are cleared before any reload starts,
    /// because LoadPageThumbnailAsync skips pages that still have one. Thumbnail reloads run
    /// without being awaited; only the large preview is awaited, and only when the selected page is
    /// affected.
    /// </summary>
    private async Task RefreshSourceAfterNativeEditAsync(string workingPath)
    {
        var affectedPages = _viewModel.Pages
            .Where(item => string.Equals(item.SourcePath, workingPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        foreach (var item in affectedPages)
        {
            item.Thumbnail = null;
        }

        foreach (var item in affectedPages)
        {
            _ = LoadPageThumbnailAsync(item);
        }

        if (_viewModel.SelectedPage is { } selected &&
            string.Equals(selected.SourcePath, workingPath, StringComparison.OrdinalIgnoreCase))
        {
            await LoadLargePreviewAsync(selected);
        }
    }
    private void TextTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Text, "Auf die Seite klicken und Text eingeben");
    private void ReplaceTextTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.ReplaceText, "Bereich über altem Text aufziehen und Ersatztext eingeben");
    private void HighlightTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Highlight, "Markierungsbereich auf der Seite aufziehen");
    private void UnderlineTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Underline, "Bereich unterstreichen");
    private void StrikeoutTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Strikeout, "Bereich durchstreichen");
    private void RectangleTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Rectangle, "Rechteck aufziehen");
    private void EllipseTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Ellipse, "Ellipse aufziehen");
    private void LineTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Line, "Linie aufziehen");
    private void ArrowTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Arrow, "Pfeil aufziehen");
    private void CheckTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Checkmark, "Bereich für Haken aufziehen");
    /// <summary>
    /// The stamp text is asked for before the tool becomes active. Cancelling the prompt keeps the
    /// previous tool, and a blank answer uses the default text.
    /// </summary>
    private void StampTool_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new TextPromptWindow("Stempeltext", "Text für den Stempel, z. B. GEPRÜFT, ERLEDIGT oder ENTWURF.", string.Empty) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        _pendingStampText = string.IsNullOrWhiteSpace(prompt.ResultText) ? "GEPRÜFT" : prompt.ResultText.Trim();
        SetActiveTool(PdfEditTool.Stamp, "Stempelbereich aufziehen");
    }
    private void CoverTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Cover, "Weißen Abdeckbereich aufziehen – Originalinhalt bleibt technisch enthalten");
    private void RedactTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Redaction, "Schwarzen Bereich aufziehen – für vertrauliche Daten anschließend 'Sicher exportieren'");
    private void DrawTool_Click(object sender, RoutedEventArgs e) => SetActiveTool(PdfEditTool.Drawing, "Mit gedrückter Maustaste direkt auf der Seite zeichnen");

    /// <summary>
    /// The image is chosen first and placed by the next canvas click; cancelling the dialog keeps
    /// the current tool.
    /// </summary>
    private void ImageTool_Click(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog
        {
            Title = "Bild oder Unterschrift einfügen",
            Filter = "Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
            CheckFileExists = true
        };
        if (open.ShowDialog(this) != true) return;
        _pendingImagePath = open.FileName;
        SetActiveTool(PdfEditTool.Image, "Auf die Seite klicken, um das Bild dort einzufügen");
    }

    /// <summary>
    /// Switching tools always clears both selections, and detected text blocks are kept only when
    /// switching to OriginalText. Every toolbar button is reset before the active one is
    /// highlighted; any tool not listed highlights the Select button. The final redraw makes hit
    /// targets and outlines match the new mode.
    /// </summary>
    private void SetActiveTool(PdfEditTool tool, string instruction)
    {
        _activeTool = tool;
        _selectedEdit = null;
        _selectedNativeText = null;
        if (tool != PdfEditTool.OriginalText)
        {
            _nativeTextObjects = Array.Empty<PdfNativeTextObject>();
        }
        EditCanvas.Cursor = tool switch
        {
            PdfEditTool.Select or PdfEditTool.OriginalText => Cursors.Arrow,
            PdfEditTool.Drawing => Cursors.Pen,
            _ => Cursors.Cross
        };

        foreach (var button in new[] { SelectToolButton, OriginalTextToolButton, TextToolButton, ReplaceTextToolButton, HighlightToolButton, UnderlineToolButton, StrikeoutToolButton, RectangleToolButton, EllipseToolButton, LineToolButton, ArrowToolButton, CheckToolButton, StampToolButton, CoverToolButton, RedactToolButton, DrawToolButton, ImageToolButton })
        {
            button.ClearValue(BackgroundProperty);
            button.FontWeight = FontWeights.Normal;
        }

        var active = tool switch
        {
            PdfEditTool.OriginalText => OriginalTextToolButton,
            PdfEditTool.Text => TextToolButton,
            PdfEditTool.ReplaceText => ReplaceTextToolButton,
            PdfEditTool.Highlight => HighlightToolButton,
            PdfEditTool.Underline => UnderlineToolButton,
            PdfEditTool.Strikeout => StrikeoutToolButton,
            PdfEditTool.Rectangle => RectangleToolButton,
            PdfEditTool.Ellipse => EllipseToolButton,
            PdfEditTool.Line => LineToolButton,
            PdfEditTool.Arrow => ArrowToolButton,
            PdfEditTool.Checkmark => CheckToolButton,
            PdfEditTool.Stamp => StampToolButton,
            PdfEditTool.Cover => CoverToolButton,
            PdfEditTool.Redaction => RedactToolButton,
            PdfEditTool.Drawing => DrawToolButton,
            PdfEditTool.Image => ImageToolButton,
            _ => SelectToolButton
        };
        active.Background = FindResource("SelectionBrush") as Brush;
        active.FontWeight = FontWeights.SemiBold;
        StatusText.Text = instruction;
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// Dispatches by tool. OriginalText and Select handle the click directly, Text and Image place
    /// content at once, and every other tool starts a captured drag with a dashed draft rectangle,
    /// or a live polyline for freehand drawing. Clicks are ignored without a selected page or while
    /// the canvas is under 2 px, because positions are stored relative to the canvas size.
    /// </summary>
    private void EditCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.SelectedPage is null || EditCanvas.ActualWidth < 2 || EditCanvas.ActualHeight < 2) return;
        var start = ClampToCanvas(e.GetPosition(EditCanvas));

        if (_activeTool == PdfEditTool.OriginalText)
        {
            _selectedNativeText = null;
            StatusText.Text = _nativeTextObjects.Count == 0
                ? "Keine originalen Textobjekte auf dieser Seite"
                : "Originaltext anklicken; Doppelklick öffnet die Bearbeitung";
            UpdateSelectedObjectSummary();
            RefreshOverlayVisuals();
            e.Handled = true;
            return;
        }

        if (_activeTool == PdfEditTool.Select)
        {
            _selectedEdit = FindEditFromSource(e.OriginalSource as DependencyObject);
            StatusText.Text = _selectedEdit is null
                ? "Keine Änderung getroffen"
                : "Änderung ausgewählt · ziehen zum Verschieben · Doppelklick zum Bearbeiten";
            if (_selectedEdit is not null)
            {
                // A double click on an edit opens its content editor; a single click arms a move
                // drag from the clamped click point.
                if (e.ClickCount >= 2)
                {
                    EditSelectedContent();
                }
                else
                {
                    _selectionDragStart = start;
                    _selectionDragOriginal = _selectedEdit;
                    EditCanvas.CaptureMouse();
                }
            }
            UpdateSelectedObjectSummary();
            RefreshOverlayVisuals();
            e.Handled = true;
            return;
        }

        if (_activeTool == PdfEditTool.Text)
        {
            AddTextAt(start);
            e.Handled = true;
            return;
        }

        if (_activeTool == PdfEditTool.Image)
        {
            AddImageAt(start);
            e.Handled = true;
            return;
        }

        // Mouse capture keeps moves and the release going to the canvas even if the pointer leaves
        // it during the drag.
        _dragStart = start;
        EditCanvas.CaptureMouse();
        if (_activeTool == PdfEditTool.Drawing)
        {
            // Freehand points are stored as fractions of the canvas, while the polyline shown
            // during drawing uses canvas pixels.
            _drawingPoints = [Normalize(start)];
            _draftPolyline = new System.Windows.Shapes.Polyline
            {
                Stroke = GetEditBrush(),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            _draftPolyline.Points.Add(start);
            EditCanvas.Children.Add(_draftPolyline);
        }
        else
        {
            _draftRectangle = new WpfRectangle
            {
                Stroke = FindResource("AccentBrush") as Brush,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(36, 255, 196, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_draftRectangle, start.X);
            Canvas.SetTop(_draftRectangle, start.Y);
            EditCanvas.Children.Add(_draftRectangle);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Two drags share this handler: moving the selected edit in Select mode, and growing a draft
    /// shape or stroke. Move deltas are fractions of the canvas: a 50 px move on a 500 px wide
    /// canvas gives deltaX 0.1. X and Y are clamped so the box stays on the page.
    /// </summary>
    private void EditCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_activeTool == PdfEditTool.Select && _selectionDragStart is { } selectionStart &&
            _selectionDragOriginal is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            var current = ClampToCanvas(e.GetPosition(EditCanvas));
            var deltaX = EditCanvas.ActualWidth <= 0 ? 0 : (current.X - selectionStart.X) / EditCanvas.ActualWidth;
            var deltaY = EditCanvas.ActualHeight <= 0 ? 0 : (current.Y - selectionStart.Y) / EditCanvas.ActualHeight;
            var moved = _selectionDragOriginal with
            {
                X = Math.Clamp(_selectionDragOriginal.X + deltaX, 0, Math.Max(0, 1 - _selectionDragOriginal.Width)),
                Y = Math.Clamp(_selectionDragOriginal.Y + deltaY, 0, Math.Max(0, 1 - _selectionDragOriginal.Height)),
                Points = _selectionDragOriginal.Points?.Select(point => new PdfEditPoint(point.X + deltaX, point.Y + deltaY)).ToArray()
            };
            // The first real move records the undo step; a plain click only selects.
            var firstMove = ReferenceEquals(_selectedEdit, _selectionDragOriginal);
            // A first event without any movement leaves the original edit in place and records no
            // history.
            if (firstMove && deltaX == 0 && deltaY == 0) return;
            ReplaceSelectedEdit(moved, captureHistory: firstMove);
            return;
        }

        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var point = ClampToCanvas(e.GetPosition(EditCanvas));
        if (_activeTool == PdfEditTool.Drawing && _draftPolyline is not null && _drawingPoints is not null)
        {
            var points = _draftPolyline.Points;
            // Points closer than 1.5 px to the previous one are skipped, which keeps freehand
            // strokes from collecting near-duplicate points.
            if ((points[^1] - point).Length < 1.5)
                return;
            _draftPolyline.Points.Add(point);
            _drawingPoints.Add(Normalize(point));
            return;
        }
        if (_draftRectangle is null) return;
        // The draft follows the box spanned by the start point and the current point, so dragging
        // up or to the left also works.
        var rect = NormalizeRect(start, point);
        Canvas.SetLeft(_draftRectangle, rect.X);
        Canvas.SetTop(_draftRectangle, rect.Y);
        _draftRectangle.Width = rect.Width;
        _draftRectangle.Height = rect.Height;
    }

    /// <summary>
    /// Ending a move drag only releases capture, because history was recorded at the first
    /// movement. For shape tools the release point completes the box. The draft shape disappears in
    /// the final RefreshOverlayVisuals, which clears all canvas children.
    /// </summary>
    private void EditCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_activeTool == PdfEditTool.Select && _selectionDragStart is not null)
        {
            _selectionDragStart = null;
            _selectionDragOriginal = null;
            if (EditCanvas.IsMouseCaptured) EditCanvas.ReleaseMouseCapture();
            StatusText.Text = "Objekt verschoben";
            return;
        }

        if (_dragStart is not { } start || _viewModel.SelectedPage is null) return;
        var end = ClampToCanvas(e.GetPosition(EditCanvas));
        EditCanvas.ReleaseMouseCapture();
        _dragStart = null;

        if (_activeTool == PdfEditTool.Drawing)
        {
            // A stroke needs at least two points, so a click without movement leaves no drawing.
            // The drawing's box spans the whole page (0, 0, 1, 1) because its points, not X and Y,
            // decide where it is drawn.
            if (_drawingPoints is not null && _drawingPoints.Count > 1)
            {
                PushOverlayHistory(_viewModel.SelectedPage);
                var edit = new PdfPageEdit(PdfPageEditKind.Drawing, 0, 0, 1, 1, string.Empty, GetEditColor(), GetStrokeWidth(), Points: _drawingPoints.ToArray(), StrokeWidth: GetStrokeWidth());
                _viewModel.SelectedPage.Edits.Add(edit);
                _selectedEdit = edit;
            }
            _drawingPoints = null;
            _draftPolyline = null;
            RefreshOverlayVisuals();
            return;
        }

        var rectangle = NormalizeRect(start, end);
        _draftRectangle = null;
        // Boxes under 4 px in either direction count as stray clicks: nothing is added, and only
        // the draft is cleared.
        if (rectangle.Width < 4 || rectangle.Height < 4)
        {
            RefreshOverlayVisuals();
            return;
        }

        var normalized = Normalize(rectangle);
        switch (_activeTool)
        {
            case PdfEditTool.Highlight:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Highlight, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, "#5CFFD600", 12d));
                break;
            case PdfEditTool.Cover:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Cover, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, "#111111", 12d));
                break;
            case PdfEditTool.Redaction:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Redaction, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, "#111111", 12d));
                break;
            case PdfEditTool.ReplaceText:
                AddReplacementText(normalized);
                break;
            case PdfEditTool.Underline:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Underline, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Strikeout:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Strikeout, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Rectangle:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Rectangle, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Ellipse:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Ellipse, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Line:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Line, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Arrow:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Arrow, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: GetStrokeWidth()));
                break;
            case PdfEditTool.Checkmark:
                // Checkmarks use a stroke of at least 2, even when a thinner width is selected.
                AddEdit(new PdfPageEdit(PdfPageEditKind.Checkmark, normalized.X, normalized.Y, normalized.Width, normalized.Height, string.Empty, GetEditColor(), 12d, StrokeWidth: Math.Max(2d, GetStrokeWidth())));
                break;
            case PdfEditTool.Stamp:
                AddEdit(new PdfPageEdit(PdfPageEditKind.Stamp, normalized.X, normalized.Y, normalized.Width, normalized.Height, _pendingStampText, GetEditColor(), GetFontSize(), StrokeWidth: GetStrokeWidth()));
                break;
        }
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// Text gets a fixed box of 0.27 × 0.085 of the page. Clamping X to 0.72 and Y to 0.9 keeps
    /// that box inside the page: a click at X 0.95 starts it at 0.72, so it ends at 0.99.
    /// </summary>
    private void AddTextAt(WpfPoint position)
    {
        var prompt = new TextPromptWindow("Text einfügen", "Der Text wird direkt an der angeklickten Stelle platziert.", string.Empty) { Owner = this };
        if (prompt.ShowDialog() != true || _viewModel.SelectedPage is null) return;
        var point = Normalize(position);
        var text = new PdfPageEdit(
            PdfPageEditKind.Text,
            Math.Clamp(point.X, 0, 0.72),
            Math.Clamp(point.Y, 0, 0.9),
            0.27,
            0.085,
            prompt.ResultText,
            GetEditColor(),
            GetFontSize(),
            Bold: BoldCheck.IsChecked == true,
            Italic: ItalicCheck.IsChecked == true);
        AddEdit(text);
    }

    /// <summary>
    /// One history entry is pushed before both the cover and the text are added, so a single Undo
    /// removes the pair. The text is inset by 0.003 and 0.002, shrunk by twice those amounts, and
    /// kept at least 0.01 in each dimension.
    /// </summary>
    private void AddReplacementText(Rect rect)
    {
        var prompt = new TextPromptWindow(
            "Text ersetzen",
            "Der gewählte Bereich wird weiß abgedeckt und der neue Text darüber geschrieben. Der ursprüngliche PDF-Text bleibt technisch enthalten.",
            string.Empty)
        { Owner = this };
        if (prompt.ShowDialog() != true || _viewModel.SelectedPage is null) return;
        PushOverlayHistory(_viewModel.SelectedPage);
        _viewModel.SelectedPage.Edits.Add(new PdfPageEdit(PdfPageEditKind.Cover, rect.X, rect.Y, rect.Width, rect.Height, string.Empty, "#111111", 12d));
        var text = new PdfPageEdit(
            PdfPageEditKind.Text,
            rect.X + 0.003,
            rect.Y + 0.002,
            Math.Max(0.01, rect.Width - 0.006),
            Math.Max(0.01, rect.Height - 0.004),
            prompt.ResultText,
            GetEditColor(),
            GetFontSize(),
            Bold: BoldCheck.IsChecked == true,
            Italic: ItalicCheck.IsChecked == true);
        _viewModel.SelectedPage.Edits.Add(text);
        _selectedEdit = text;
        StatusText.Text = "Text visuell ersetzt · Originalinhalt bleibt im PDF technisch enthalten";
    }

    /// <summary>
    /// Images get a fixed width of 0.24 of the page. The height follows the bitmap's aspect ratio
    /// on the displayed canvas, clamped to 0.04–0.35, and stays 0.16 if the file cannot be read.
    /// Example: a 400 × 200 bitmap on an 800 × 1000 canvas gives 192 px width, 96 px height, so a
    /// height of 0.096.
    /// </summary>
    private void AddImageAt(WpfPoint position)
    {
        if (_viewModel.SelectedPage is null || string.IsNullOrWhiteSpace(_pendingImagePath) || !File.Exists(_pendingImagePath)) return;
        var point = Normalize(position);
        var width = 0.24;
        var height = 0.16;
        try
        {
            var bitmap = LoadBitmap(_pendingImagePath);
            if (bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0 && EditCanvas.ActualHeight > 0)
            {
                var aspect = bitmap.PixelWidth / (double)bitmap.PixelHeight;
                // Höhe so wählen, dass das Bild auf der angezeigten Seite sein
                // Seitenverhältnis behält.
                var widthPixels = width * EditCanvas.ActualWidth;
                height = Math.Clamp(widthPixels / aspect / EditCanvas.ActualHeight, 0.04, 0.35);
            }
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
        }
        var edit = new PdfPageEdit(
            PdfPageEditKind.Image,
            Math.Clamp(point.X, 0, 1 - width),
            Math.Clamp(point.Y, 0, 1 - height),
            width,
            height,
            string.Empty,
            "#111111",
            12d,
            _pendingImagePath);
        AddEdit(edit);
        // The selection is set after SetActiveTool, because switching tools clears it.
        _pendingImagePath = null;
        SetActiveTool(PdfEditTool.Select, "Bild eingefügt und ausgewählt");
        _selectedEdit = edit;
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// History is pushed before adding, so Undo restores the edit list without this edit.
    /// </summary>
    private void AddEdit(PdfPageEdit edit)
    {
        if (_viewModel.SelectedPage is null) return;
        PushOverlayHistory(_viewModel.SelectedPage);
        _viewModel.SelectedPage.Edits.Add(edit);
        _selectedEdit = edit;
        StatusText.Text = "Seitenänderung hinzugefügt";
        UpdateSelectedObjectSummary();
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// Ersetzt die ausgewählte Änderung an derselben Position in der
    /// Seitenliste.
    /// </summary>
    private void ReplaceSelectedEdit(PdfPageEdit replacement, bool captureHistory = true)
    {
        // Looks up the selected edit's current position in the list; if it is no longer there, for
        // example after an undo, nothing happens. With captureHistory false a drag updates the
        // edit without recording every step.
        var page = _viewModel.SelectedPage;
        if (page is null || _selectedEdit is null) return;
        var current = page.Edits.IndexOf(_selectedEdit);
        if (current < 0) return;
        if (captureHistory) PushOverlayHistory(page);
        page.Edits[current] = replacement;
        _selectedEdit = replacement;
        UpdateSelectedObjectSummary();
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// Only text and stamp edits have editable content. The changed copy replaces the old edit
    /// through ReplaceSelectedEdit, which records history.
    /// </summary>
    private void EditSelectedContent()
    {
        if (_selectedEdit is null || _selectedEdit.Kind is not (PdfPageEditKind.Text or PdfPageEditKind.Stamp)) return;
        var prompt = new TextPromptWindow(_selectedEdit.Kind == PdfPageEditKind.Stamp ? "Stempel bearbeiten" : "Text bearbeiten", "Inhalt ändern und mit OK übernehmen.", _selectedEdit.Text) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        ReplaceSelectedEdit(_selectedEdit with { Text = prompt.ResultText });
    }

    /// <summary>
    /// Shifts the box and any freehand points by the same amount while keeping the box inside the
    /// page. A drawing spans 1 × 1, so its X and Y clamp to 0 and only its points move.
    /// </summary>
    private void NudgeSelected(double dx, double dy)
    {
        if (_selectedEdit is null) return;
        ReplaceSelectedEdit(_selectedEdit with
        {
            X = Math.Clamp(_selectedEdit.X + dx, 0, Math.Max(0, 1 - _selectedEdit.Width)),
            Y = Math.Clamp(_selectedEdit.Y + dy, 0, Math.Max(0, 1 - _selectedEdit.Height)),
            Points = _selectedEdit.Points?.Select(point => new PdfEditPoint(point.X + dx, point.Y + dy)).ToArray()
        });
    }

    /// <summary>
    /// Undo and redo share one routine; only the order of the two stacks is swapped.
    /// </summary>
    private async void UndoEdit_Click(object sender, RoutedEventArgs e) => await RestoreHistoryAsync(_undoHistory, _redoHistory, "Rückgängig");
    private async void RedoEdit_Click(object sender, RoutedEventArgs e) => await RestoreHistoryAsync(_redoHistory, _undoHistory, "Wiederholen");

    /// <summary>
    /// Pops one entry and first pushes the current state of the same kind onto the other stack, so
    /// the step can be reversed again. Overlay entries restore one page's edit list. Page-structure
    /// entries rebuild the whole page list. Native entries copy a file snapshot back over the
    /// working copy.
    /// </summary>
    private async Task RestoreHistoryAsync(Stack<PdfHistoryEntry> source, Stack<PdfHistoryEntry> destination, string actionTitle)
    {
        if (source.Count == 0) return;
        var historyEntry = source.Pop();
        try
        {
            if (historyEntry is OverlayPdfHistoryEntry overlayHistory)
            {
                var page = _viewModel.Pages.FirstOrDefault(item => item.HistoryId == overlayHistory.PageId);
                // Overlay entries find their page by HistoryId, which stays the same through
                // reordering and cloning; if no page has that id, the entry is dropped.
                if (page is null) return;
                destination.Push(new OverlayPdfHistoryEntry(page.HistoryId, CloneEdits(page.Edits)));
                page.Edits.Clear();
                foreach (var edit in overlayHistory.Edits)
                {
                    page.Edits.Add(CloneEdit(edit));
                }

                _selectedEdit = null;
                _selectedNativeText = null;
                if (!ReferenceEquals(_viewModel.SelectedPage, page))
                {
                    _viewModel.SelectedPage = page;
                }

                RefreshOverlayVisuals();
                UpdateSelectedObjectSummary();
                StatusText.Text = actionTitle == "Rückgängig" ? "Bearbeitung rückgängig gemacht" : "Bearbeitung wiederholt";
            }
            else if (historyEntry is PageStructurePdfHistoryEntry pageStructureHistory)
            {
                destination.Push(CapturePageStructureHistory());
                _viewModel.Pages.Clear();
                foreach (var page in pageStructureHistory.Pages)
                {
                    _viewModel.Pages.Add(ClonePageEntry(page));
                }

                RenumberPages();
                _selectedEdit = null;
                _selectedNativeText = null;
                // The stored selected index is clamped to the rebuilt list, and null is used only
                // when the list is empty.
                var nextIndex = Math.Clamp(pageStructureHistory.SelectedIndex, 0, Math.Max(0, _viewModel.Pages.Count - 1));
                _viewModel.SelectedPage = _viewModel.Pages.Count == 0 ? null : _viewModel.Pages[nextIndex];
                if (_viewModel.SelectedPage is not null)
                {
                    PageList.ScrollIntoView(_viewModel.SelectedPage);
                    await LoadLargePreviewAsync(_viewModel.SelectedPage);
                }
                UpdateSelectedObjectSummary();
                StatusText.Text = actionTitle == "Rückgängig"
                    ? "Seitenänderung rückgängig gemacht"
                    : "Seitenänderung wiederholt";
            }
            else if (historyEntry is NativePdfHistoryEntry nativeHistory)
            {
                SetBusy(true, actionTitle == "Rückgängig"
                    ? "Direkte PDF-Änderung wird rückgängig gemacht …"
                    : "Direkte PDF-Änderung wird wiederholt …");
                // The current file is snapshotted before it is overwritten, so the other stack can
                // bring this state back. The snapshot just restored is then deleted, because its
                // content now lives in the working file.
                var current = await CreateNativeUndoSnapshotAsync(nativeHistory.WorkingPath, nativeHistory.PageIndex);
                destination.Push(new NativePdfHistoryEntry(nativeHistory.WorkingPath, current, nativeHistory.PageIndex));
                await Task.Run(() => File.Copy(nativeHistory.SnapshotPath, nativeHistory.WorkingPath, overwrite: true), _lifetimeCancellation.Token);
                DeleteHistorySnapshot(nativeHistory.SnapshotPath);
                _selectedNativeText = null;
                _selectedEdit = null;
                await RefreshSourceAfterNativeEditAsync(nativeHistory.WorkingPath);
                if (_activeTool == PdfEditTool.OriginalText)
                {
                    await ReloadNativeTextObjectsAsync(showEmptyMessage: false);
                }
                StatusText.Text = actionTitle == "Rückgängig"
                    ? "Direkte PDF-Änderung rückgängig gemacht"
                    : "Direkte PDF-Änderung wiederholt";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, actionTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// Any new change makes redo invalid, so the redo stack is cleared before the new entry is
    /// pushed.
    /// </summary>
    private void PushPageStructureHistory()
    {
        ClearRedoHistory();
        _undoHistory.Push(CapturePageStructureHistory());
    }

    /// <summary>
    /// Stores cloned page entries plus the selected index. With no selection, or a selection
    /// missing from the list (IndexOf returns -1), index 0 is stored.
    /// </summary>
    private PageStructurePdfHistoryEntry CapturePageStructureHistory()
    {
        var selectedIndex = _viewModel.SelectedPage is null
            ? 0
            : Math.Max(0, _viewModel.Pages.IndexOf(_viewModel.SelectedPage));
        var pages = _viewModel.Pages.Select(ClonePageEntry).ToArray();
        return new PageStructurePdfHistoryEntry(pages, selectedIndex);
    }

    /// <summary>
    /// HistoryId is copied so overlay entries still match this page after a page-structure undo or
    /// redo. Edits are cloned so later changes to the live page do not alter the stored state.
    /// </summary>
    private static PdfPageEntry ClonePageEntry(PdfPageEntry source)
    {
        var clone = new PdfPageEntry
        {
            SourcePath = source.SourcePath,
            OriginalSourcePath = source.OriginalSourcePath,
            HistoryId = source.HistoryId,
            SourcePageIndex = source.SourcePageIndex,
            Position = source.Position,
            Rotation = source.Rotation,
            // BitmapSource ist nach dem Einfrieren unveränderlich; eine geteilte,
            // bereits geladene Thumbnail-Referenz ist daher für Undo ausreichend.
            Thumbnail = source.Thumbnail
        };
        foreach (var edit in source.Edits)
        {
            clone.Edits.Add(CloneEdit(edit));
        }
        return clone;
    }

    private void PushOverlayHistory(PdfPageEntry page)
    {
        ClearRedoHistory();
        _undoHistory.Push(new OverlayPdfHistoryEntry(page.HistoryId, CloneEdits(page.Edits)));
    }

    /// <summary>
    /// The entry takes ownership of the snapshot file, which is deleted when the entry is restored
    /// or discarded from the redo stack.
    /// </summary>
    private void PushNativeHistory(string workingPath, string snapshotPath, int pageIndex)
    {
        ClearRedoHistory();
        _undoHistory.Push(new NativePdfHistoryEntry(workingPath, snapshotPath, pageIndex));
    }

    /// <summary>
    /// Native redo entries own snapshot files, which are deleted before the stack is cleared;
    /// overlay and structure entries only hold data in memory.
    /// </summary>
    private void ClearRedoHistory()
    {
        foreach (var entry in _redoHistory)
        {
            if (entry is NativePdfHistoryEntry native)
            {
                DeleteHistorySnapshot(native.SnapshotPath);
            }
        }

        _redoHistory.Clear();
    }

    /// <summary>
    /// Deletion failures are ignored, but the path is removed from the cleanup list in every case.
    /// </summary>
    private void DeleteHistorySnapshot(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        _temporaryFiles.Remove(path);
    }

    private static IReadOnlyList<PdfPageEdit> CloneEdits(IEnumerable<PdfPageEdit> edits) => edits.Select(CloneEdit).ToArray();

    /// <summary>
    /// The copied record shares everything except Points, which gets a new array of copied points,
    /// so history and the live page never share a points array.
    /// </summary>
    private static PdfPageEdit CloneEdit(PdfPageEdit edit) => edit with
    {
        Points = edit.Points?.Select(point => point with { }).ToArray()
    };

    /// <summary>
    /// A selected native text block takes precedence over a selected overlay edit.
    /// </summary>
    private async void DeleteSelectedEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNativeText is not null)
        {
            await DeleteNativeTextAsync();
        }
        else
        {
            DeleteSelectedEdit();
        }
    }

    private void DeleteSelectedEdit()
    {
        if (_viewModel.SelectedPage is not { } page || _selectedEdit is null) return;
        PushOverlayHistory(page);
        page.Edits.Remove(_selectedEdit);
        _selectedEdit = null;
        StatusText.Text = "Ausgewählte Seitenänderung gelöscht";
        UpdateSelectedObjectSummary();
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// A native block is described first: line breaks become spaces, and text over 140 characters
    /// is cut to 137 plus an ellipsis. The native-text action panel is shown only in that case;
    /// otherwise the overlay edit's kind and its text or color are shown.
    /// </summary>
    private void UpdateSelectedObjectSummary()
    {
        if (_selectedNativeText is not null)
        {
            var summary = _selectedNativeText.Text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (summary.Length > 140) summary = summary[..137] + "…";
            var group = _selectedNativeText.IsGrouped
                ? $" · {_selectedNativeText.MemberCount} PDF-Fragmente intelligent zusammengefasst"
                : string.Empty;
            SelectedObjectText.Text = $"Originaler PDF-Text: {summary}\n{_selectedNativeText.FontName} · {_selectedNativeText.FontSize:0.#} pt{group}";
            if (NativeTextActions is not null)
            {
                NativeTextActions.Visibility = Visibility.Visible;
            }
            return;
        }

        if (NativeTextActions is not null)
        {
            NativeTextActions.Visibility = Visibility.Collapsed;
        }

        if (_selectedEdit is null)
        {
            SelectedObjectText.Text = "Kein Objekt ausgewählt";
            return;
        }
        var type = _selectedEdit.Kind switch
        {
            PdfPageEditKind.Text => "Text",
            PdfPageEditKind.Image => "Bild / Signatur",
            PdfPageEditKind.Highlight => "Markierung",
            PdfPageEditKind.Redaction => "Schwärzung",
            PdfPageEditKind.Cover => "Abdeckung",
            PdfPageEditKind.Drawing => "Freihandzeichnung",
            PdfPageEditKind.Stamp => "Stempel",
            PdfPageEditKind.Checkmark => "Haken",
            PdfPageEditKind.Rectangle => "Rechteck",
            PdfPageEditKind.Ellipse => "Ellipse",
            PdfPageEditKind.Line => "Linie",
            PdfPageEditKind.Arrow => "Pfeil",
            PdfPageEditKind.Underline => "Unterstreichung",
            PdfPageEditKind.Strikeout => "Durchstreichung",
            _ => _selectedEdit.Kind.ToString()
        };
        SelectedObjectText.Text = string.IsNullOrWhiteSpace(_selectedEdit.Text)
            ? $"{type} · Farbe {_selectedEdit.Color}"
            : $"{type}: {_selectedEdit.Text}";
    }

    /// <summary>
    /// Rebuilds the canvas from scratch. Every child is removed, including drafts and old hit
    /// targets, and each edit of the selected page becomes an element tagged with its edit so hit
    /// testing can find it. Freehand drawings carry absolute points and are not positioned; every
    /// other element is placed at its X and Y times the canvas size.
    /// </summary>
    private void RefreshOverlayVisuals()
    {
        EditCanvas.Children.Clear();
        if (_viewModel.SelectedPage is not { } page || EditCanvas.ActualWidth < 2 || EditCanvas.ActualHeight < 2) return;

        foreach (var edit in page.Edits)
        {
            var element = CreateEditElement(edit);
            if (element is null) continue;
            element.Tag = edit;
            element.ContextMenu = CreateEditContextMenu(edit);
            EditCanvas.Children.Add(element);
            if (edit.Kind != PdfPageEditKind.Drawing)
            {
                Canvas.SetLeft(element, edit.X * EditCanvas.ActualWidth);
                Canvas.SetTop(element, edit.Y * EditCanvas.ActualHeight);
            }
            if (ReferenceEquals(edit, _selectedEdit))
            {
                AddSelectionOutline(edit);
            }
        }

        if (_activeTool == PdfEditTool.OriginalText)
        {
            // Größere Blöcke zuerst zeichnen: kleinere liegen danach darüber und
            // werden beim Hit-Testing innerhalb großer Blöcke zuerst getroffen.
            foreach (var nativeText in _nativeTextObjects.OrderByDescending(item => item.Width * item.Height))
            {
                var hit = CreateNativeTextHitTarget(nativeText);
                EditCanvas.Children.Add(hit);
                Canvas.SetLeft(hit, nativeText.X * EditCanvas.ActualWidth);
                Canvas.SetTop(hit, nativeText.Y * EditCanvas.ActualHeight);
            }
        }
    }

    /// <summary>
    /// Creates the hit target for one text block, at least 5 × 7 px so tiny fragments stay
    /// clickable. A block counts as selected by reference or by StableKey, because a reload creates
    /// new objects for the same text. Hovering shows a thin border unless the block is already
    /// selected.
    /// </summary>
    private Border CreateNativeTextHitTarget(PdfNativeTextObject nativeText)
    {
        var selected = ReferenceEquals(nativeText, _selectedNativeText)
            || (_selectedNativeText is not null && _selectedNativeText.StableKey == nativeText.StableKey);
        var accent = FindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        var border = new Border
        {
            Tag = nativeText,
            Width = Math.Max(5, nativeText.Width * EditCanvas.ActualWidth),
            Height = Math.Max(7, nativeText.Height * EditCanvas.ActualHeight),
            BorderBrush = accent,
            BorderThickness = selected ? new Thickness(1.4) : new Thickness(0),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(2),
            Opacity = 1.0,
            Cursor = Cursors.IBeam
        };

        border.MouseLeftButtonDown += NativeTextElement_MouseLeftButtonDown;

        border.PreviewMouseRightButtonDown += (_, e) =>
        {
            // WPF returns the visual topmost hit when the mouse is over multiple
            // native-text overlays. Make the right-click target unmistakable and
            // then allow WPF to open this element's own ContextMenu.
            _selectedEdit = null;
            _selectedNativeText = nativeText;
            border.BorderThickness = new Thickness(1.4);
            UpdateSelectedObjectSummary();
            StatusText.Text = "Originaltext ausgewählt · Rechtsklick-Menü oder Doppelklick zum Bearbeiten";
            e.Handled = false;
        };

        border.MouseEnter += (_, _) =>
        {
            if (_selectedNativeText is null || _selectedNativeText.StableKey != nativeText.StableKey)
            {
                border.BorderThickness = new Thickness(1);
            }
            StatusText.Text = nativeText.IsGrouped
                ? $"Textlauf · {nativeText.MemberCount} PDF-Fragmente · Rechtsklick für Aktionen"
                : "Originaltext · Rechtsklick für Aktionen · Doppelklick zum Bearbeiten";
        };
        border.MouseLeave += (_, _) =>
        {
            if (_selectedNativeText is null || _selectedNativeText.StableKey != nativeText.StableKey)
            {
                border.BorderThickness = new Thickness(0);
            }
        };

        var menu = new ContextMenu();
        var edit = new MenuItem { Header = "Originaltext bearbeiten" };
        edit.Click += async (_, _) => await EditNativeTextAsync(nativeText);
        var copy = new MenuItem { Header = "Text kopieren" };
        copy.Click += (_, _) => Clipboard.SetText(nativeText.Text ?? string.Empty);
        var delete = new MenuItem { Header = "Originaltext löschen" };
        // Delete selects this block first, because DeleteNativeTextAsync acts on the current
        // selection.
        delete.Click += async (_, _) =>
        {
            _selectedNativeText = nativeText;
            await DeleteNativeTextAsync();
        };
        var undo = new MenuItem { Header = "Rückgängig", InputGestureText = "Strg+Z" };
        undo.Click += UndoEdit_Click;
        var redo = new MenuItem { Header = "Wiederholen", InputGestureText = "Strg+Y" };
        redo.Click += RedoEdit_Click;
        menu.Items.Add(edit);
        menu.Items.Add(copy);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        menu.Items.Add(new Separator());
        menu.Items.Add(undo);
        menu.Items.Add(redo);
        border.ContextMenu = menu;

        return border;
    }

    /// <summary>
    /// Selecting a block redraws the overlay and updates the summary. Handled stops the click from
    /// bubbling further, and a double click opens the edit dialog for the same block.
    /// </summary>
    private async void NativeTextElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border || border.Tag is not PdfNativeTextObject nativeText) return;
        _selectedEdit = null;
        _selectedNativeText = nativeText;
        UpdateSelectedObjectSummary();
        RefreshOverlayVisuals();
        StatusText.Text = nativeText.IsGrouped
            ? $"Textlauf ausgewählt · {nativeText.MemberCount} PDF-Fragmente zusammengefasst · Doppelklick zum Bearbeiten"
            : "Originaltext ausgewählt · Doppelklick zum Bearbeiten · Entf zum echten Löschen";
        e.Handled = true;

        if (e.ClickCount >= 2)
        {
            await EditNativeTextAsync(nativeText);
        }
    }

    private async void EditSelectedNativeText_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNativeText is not null)
        {
            await EditNativeTextAsync(_selectedNativeText);
        }
    }

    private async void DeleteSelectedNativeText_Click(object sender, RoutedEventArgs e)
    {
        await DeleteNativeTextAsync();
    }

    /// <summary>
    /// Each menu action first selects its own edit, so the shared edit and delete routines act on
    /// the element that was right-clicked.
    /// </summary>
    private ContextMenu CreateEditContextMenu(PdfPageEdit edit)
    {
        var menu = new ContextMenu();
        var select = new MenuItem { Header = "Objekt auswählen" };
        select.Click += (_, _) =>
        {
            _selectedNativeText = null;
            _selectedEdit = edit;
            UpdateSelectedObjectSummary();
            RefreshOverlayVisuals();
        };

        var editContent = new MenuItem
        {
            Header = "Inhalt bearbeiten",
            IsEnabled = edit.Kind is PdfPageEditKind.Text or PdfPageEditKind.Stamp
        };
        editContent.Click += (_, _) =>
        {
            _selectedNativeText = null;
            _selectedEdit = edit;
            EditSelectedContent();
        };

        var delete = new MenuItem { Header = "Objekt löschen", InputGestureText = "Entf" };
        delete.Click += (_, _) =>
        {
            _selectedNativeText = null;
            _selectedEdit = edit;
            DeleteSelectedEdit();
        };

        var undo = new MenuItem { Header = "Rückgängig", InputGestureText = "Strg+Z" };
        undo.Click += UndoEdit_Click;
        var redo = new MenuItem { Header = "Wiederholen", InputGestureText = "Strg+Y" };
        redo.Click += RedoEdit_Click;

        menu.Items.Add(select);
        menu.Items.Add(editContent);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        menu.Items.Add(new Separator());
        menu.Items.Add(undo);
        menu.Items.Add(redo);
        return menu;
    }

    /// <summary>
    /// A right-click selects the overlay edit or text block under the pointer without handling the
    /// event, so the element's own context menu still opens.
    /// </summary>
    private void EditCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var pageEdit = FindEditFromSource(e.OriginalSource as DependencyObject);
        if (pageEdit is not null)
        {
            _selectedNativeText = null;
            _selectedEdit = pageEdit;
            UpdateSelectedObjectSummary();
            // Kein Handled setzen, damit das Kontextmenü des treffenden Canvas-Elements geöffnet wird.
            return;
        }

        var nativeText = FindNativeTextFromSource(e.OriginalSource as DependencyObject);
        if (nativeText is not null)
        {
            _selectedEdit = null;
            _selectedNativeText = nativeText;
            UpdateSelectedObjectSummary();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the hit element to the first element tagged with a text block,
    /// because the hit may land on a child of the tagged element.
    /// </summary>
    private static PdfNativeTextObject? FindNativeTextFromSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement { Tag: PdfNativeTextObject nativeText })
            {
                return nativeText;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Builds the element for one edit at the current canvas size, at least 2 px in each dimension.
    /// Text font size scales with canvas width: 12 on a 1190 px canvas gives 12 × 1190 / 595 = 24,
    /// never below 6. Images that are missing or unreadable return null and are skipped by the
    /// caller.
    /// </summary>
    private FrameworkElement? CreateEditElement(PdfPageEdit edit)
    {
        var width = Math.Max(2, edit.Width * EditCanvas.ActualWidth);
        var height = Math.Max(2, edit.Height * EditCanvas.ActualHeight);
        switch (edit.Kind)
        {
            case PdfPageEditKind.Text:
                return new TextBlock
                {
                    Text = edit.Text,
                    Foreground = BrushFromHex(edit.Color, Brushes.Black),
                    FontFamily = new FontFamily("Arial"),
                    FontSize = Math.Max(6, edit.FontSize * EditCanvas.ActualWidth / 595d),
                    FontWeight = edit.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = edit.Italic ? FontStyles.Italic : FontStyles.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Width = width,
                    Height = height,
                    ClipToBounds = true
                };
            case PdfPageEditKind.Highlight:
                return new WpfRectangle
                {
                    Width = width,
                    Height = height,
                    Fill = BrushFromHex(edit.Color, new SolidColorBrush(Color.FromArgb(92, 255, 214, 0)))
                };
            // Cover boxes are always drawn white and redaction boxes always black, whatever color
            // the edit stores.
            case PdfPageEditKind.Cover:
                return new WpfRectangle
                {
                    Width = width,
                    Height = height,
                    Fill = Brushes.White
                };
            case PdfPageEditKind.Redaction:
                return new WpfRectangle
                {
                    Width = width,
                    Height = height,
                    Fill = Brushes.Black
                };
            case PdfPageEditKind.Image:
                if (string.IsNullOrWhiteSpace(edit.ImagePath) || !File.Exists(edit.ImagePath)) return null;
                try
                {
                    return new System.Windows.Controls.Image
                    {
                        Width = width,
                        Height = height,
                        Source = LoadBitmap(edit.ImagePath),
                        Stretch = Stretch.UniformToFill
                    };
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException)
                {
                    return null;
                }
            // The stroke width comes from StrokeWidth, or from FontSize when StrokeWidth is not
            // positive, clamped to 0.5–12. Points are converted from fractions to canvas pixels.
            case PdfPageEditKind.Drawing:
                if (edit.Points is null || edit.Points.Count <= 1) return null;
                var stroke = new System.Windows.Shapes.Polyline
                {
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth > 0 ? edit.StrokeWidth : edit.FontSize, 0.5, 12),
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                foreach (var point in edit.Points)
                    stroke.Points.Add(new WpfPoint(point.X * EditCanvas.ActualWidth, point.Y * EditCanvas.ActualHeight));
                return stroke;
            case PdfPageEditKind.Underline:
                return new System.Windows.Shapes.Line
                {
                    X1 = 0, Y1 = height - 2, X2 = width, Y2 = height - 2,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12),
                    Width = width,
                    Height = height,
                    Stretch = Stretch.None
                };
            case PdfPageEditKind.Strikeout:
                return new System.Windows.Shapes.Line
                {
                    X1 = 0, Y1 = height / 2, X2 = width, Y2 = height / 2,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12),
                    Width = width,
                    Height = height,
                    Stretch = Stretch.None
                };
            case PdfPageEditKind.Rectangle:
                return new System.Windows.Shapes.Rectangle
                {
                    Width = width,
                    Height = height,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12),
                    Fill = Brushes.Transparent
                };
            case PdfPageEditKind.Ellipse:
                return new System.Windows.Shapes.Ellipse
                {
                    Width = width,
                    Height = height,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12),
                    Fill = Brushes.Transparent
                };
            case PdfPageEditKind.Line:
                return new System.Windows.Shapes.Line
                {
                    X1 = 0, Y1 = 0, X2 = width, Y2 = height,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12),
                    Width = width,
                    Height = height,
                    Stretch = Stretch.None
                };
            // An arrow is a diagonal line with an arrowhead glyph anchored at the bottom-right
            // corner. The glyph is sized at 55% of the shorter side, within 12–32.
            case PdfPageEditKind.Arrow:
                var arrow = new Grid { Width = width, Height = height, Background = Brushes.Transparent };
                arrow.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = 0, Y1 = 0, X2 = width, Y2 = height,
                    Stroke = BrushFromHex(edit.Color, Brushes.Red),
                    StrokeThickness = Math.Clamp(edit.StrokeWidth, 0.5, 12)
                });
                arrow.Children.Add(new TextBlock
                {
                    Text = "➤",
                    Foreground = BrushFromHex(edit.Color, Brushes.Red),
                    FontSize = Math.Clamp(Math.Min(width, height) * 0.55, 12, 32),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, -4, -6)
                });
                return arrow;
            case PdfPageEditKind.Checkmark:
                return new TextBlock
                {
                    Text = "✓",
                    Foreground = BrushFromHex(edit.Color, Brushes.Green),
                    FontWeight = FontWeights.Bold,
                    FontSize = Math.Clamp(Math.Min(width, height) * 0.85, 14, 72),
                    Width = width,
                    Height = height,
                    TextAlignment = TextAlignment.Center
                };
            case PdfPageEditKind.Stamp:
                var stamp = new Border
                {
                    Width = width,
                    Height = height,
                    BorderBrush = BrushFromHex(edit.Color, Brushes.Red),
                    BorderThickness = new Thickness(Math.Clamp(edit.StrokeWidth, 1, 5)),
                    CornerRadius = new CornerRadius(4),
                    Child = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(edit.Text) ? "GEPRÜFT" : edit.Text,
                        Foreground = BrushFromHex(edit.Color, Brushes.Red),
                        FontWeight = FontWeights.Bold,
                        FontSize = Math.Clamp(edit.FontSize, 8, 28),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                return stamp;
            default:
                return null;
        }
    }

    /// <summary>
    /// Drawings are outlined by the bounding box of their points, at least 4 px each way, and other
    /// edits by their own box. The outline extends 3 px on each side and ignores hit tests, so
    /// clicks still reach the edit below it.
    /// </summary>
    private void AddSelectionOutline(PdfPageEdit edit)
    {
        Rect bounds;
        if (edit.Kind == PdfPageEditKind.Drawing && edit.Points is { Count: > 0 })
        {
            var minX = edit.Points.Min(point => point.X) * EditCanvas.ActualWidth;
            var maxX = edit.Points.Max(point => point.X) * EditCanvas.ActualWidth;
            var minY = edit.Points.Min(point => point.Y) * EditCanvas.ActualHeight;
            var maxY = edit.Points.Max(point => point.Y) * EditCanvas.ActualHeight;
            bounds = new Rect(minX, minY, Math.Max(4, maxX - minX), Math.Max(4, maxY - minY));
        }
        else
        {
            bounds = new Rect(
                edit.X * EditCanvas.ActualWidth,
                edit.Y * EditCanvas.ActualHeight,
                Math.Max(2, edit.Width * EditCanvas.ActualWidth),
                Math.Max(2, edit.Height * EditCanvas.ActualHeight));
        }

        var outline = new WpfRectangle
        {
            Width = bounds.Width + 6,
            Height = bounds.Height + 6,
            Stroke = FindResource("AccentBrush") as Brush,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(outline, Math.Max(0, bounds.X - 3));
        Canvas.SetTop(outline, Math.Max(0, bounds.Y - 3));
        EditCanvas.Children.Add(outline);
    }

    /// <summary>
    /// Walks up the visual tree to the first element tagged with an edit, because the hit may be a
    /// child such as the line or glyph inside an arrow grid.
    /// </summary>
    private static PdfPageEdit? FindEditFromSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement { Tag: PdfPageEdit edit })
            {
                return edit;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// The canvas is kept at the rendered preview's size, and overlays are redrawn because all
    /// their positions are relative to that size.
    /// </summary>
    private void LargePreview_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        EditCanvas.Width = Math.Max(0, LargePreview.ActualWidth);
        EditCanvas.Height = Math.Max(0, LargePreview.ActualHeight);
        RefreshOverlayVisuals();
    }

    /// <summary>
    /// Delete removes the selected text block first, or else the selected overlay edit, but only
    /// when focus is not in a TextBox, so typing keeps working. The other keys handle undo and
    /// redo, search, saving, zoom and scrolling. Plain or Shift arrow keys nudge the selected edit
    /// by 0.002 or 0.01 of the page, which is 2 or 10 px on a 1000 px canvas.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && _selectedNativeText is not null && e.OriginalSource is not TextBox)
        {
            _ = DeleteNativeTextAsync();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete && _selectedEdit is not null && e.OriginalSource is not TextBox)
        {
            DeleteSelectedEdit();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            UndoEdit_Click(sender, e);
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) ||
            (e.Key == Key.Z && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            RedoEdit_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            LeftTabs.SelectedIndex = 1;
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.S && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            SecureExport_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SaveAs_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
        {
            AddPdf_Click(sender, e);
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.OemPlus || e.Key == Key.Add) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + 10, ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.OemMinus || e.Key == Key.Subtract) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value - 10, ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.D0 && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FitPage_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.D1 && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Zoom100_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.D2 && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FitWidth_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.PageDown && Keyboard.Modifiers == ModifierKeys.None)
        {
            PreviewScroll.PageDown();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.PageUp && Keyboard.Modifiers == ModifierKeys.None)
        {
            PreviewScroll.PageUp();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Home && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PreviewScroll.ScrollToTop();
            PreviewScroll.ScrollToLeftEnd();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.End && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PreviewScroll.ScrollToBottom();
            e.Handled = true;
            return;
        }
        if (_selectedEdit is not null && e.OriginalSource is not TextBox && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            var step = Keyboard.Modifiers == ModifierKeys.Shift ? 0.01 : 0.002;
            switch (e.Key)
            {
                case Key.Left: NudgeSelected(-step, 0); e.Handled = true; break;
                case Key.Right: NudgeSelected(step, 0); e.Handled = true; break;
                case Key.Up: NudgeSelected(0, -step); e.Handled = true; break;
                case Key.Down: NudgeSelected(0, step); e.Handled = true; break;
            }
        }
    }

    /// <summary>
    /// Ctrl+wheel zooms around the pointer in 10-point steps, or 5 with Shift as well. Shift+wheel
    /// alone scrolls horizontally by 11% of the viewport width, at least 48 px.
    /// </summary>
    private void PreviewScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 5d : 10d;
            ZoomAtPointer(e, e.Delta > 0 ? step : -step);
            e.Handled = true;
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            var amount = Math.Max(48, PreviewScroll.ViewportWidth * 0.11);
            PreviewScroll.ScrollToHorizontalOffset(Math.Clamp(PreviewScroll.HorizontalOffset - Math.Sign(e.Delta) * amount, 0, PreviewScroll.ScrollableWidth));
            e.Handled = true;
        }
    }

    private void ZoomAtPointer(MouseWheelEventArgs e, double deltaPercent)
    {
        // Nach dem Zoomen wird der ScrollViewer so korrigiert, dass die
        // Seitenposition unter dem Cursor stabil bleibt.
        if (PageSurface is null || PreviewScroll is null) return;
        // The pointer's position on the page and in the viewport are read before zooming. After
        // layout has run at Loaded priority, the distance between the page point's new position
        // and the pointer gives the scroll correction.
        var anchorInPage = e.GetPosition(PageSurface);
        var pointerInViewport = e.GetPosition(PreviewScroll);
        var previous = ZoomSlider.Value;
        var next = Math.Clamp(ZoomSlider.Value + deltaPercent, ZoomSlider.Minimum, ZoomSlider.Maximum);
        // Changes under 0.01, such as a step at the slider's limit, are ignored.
        if (Math.Abs(next - previous) < 0.01) return;

        ZoomSlider.Value = next;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            try
            {
                UpdateLayout();
                var anchorAfterZoom = PageSurface.TranslatePoint(anchorInPage, PreviewScroll);
                var horizontalCorrection = anchorAfterZoom.X - pointerInViewport.X;
                var verticalCorrection = anchorAfterZoom.Y - pointerInViewport.Y;
                PreviewScroll.ScrollToHorizontalOffset(Math.Clamp(PreviewScroll.HorizontalOffset + horizontalCorrection, 0, PreviewScroll.ScrollableWidth));
                PreviewScroll.ScrollToVerticalOffset(Math.Clamp(PreviewScroll.VerticalOffset + verticalCorrection, 0, PreviewScroll.ScrollableHeight));
            }
            catch (InvalidOperationException)
            {
            }
        }));
    }

    /// <summary>
    /// A pan starts on the middle button or Space+left and captures the mouse on the scroll viewer;
    /// another press during a running pan is ignored.
    /// </summary>
    private void PreviewScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var middleButton = e.ChangedButton == MouseButton.Middle;
        var spaceHint = e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space);
        if (!middleButton && !spaceHint || _isViewportPanning) return;
        _isViewportPanning = true;
        _viewportPanStart = e.GetPosition(PreviewScroll);
        _viewportPanHorizontalStart = PreviewScroll.HorizontalOffset;
        _viewportPanVerticalStart = PreviewScroll.VerticalOffset;
        _viewportCursorBeforePan = Cursor;
        Cursor = Cursors.ScrollAll;
        PreviewScroll.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Offsets are computed from the start values minus the total pointer movement, so dragging 30
    /// px to the right scrolls 30 px left of the start position.
    /// </summary>
    private void PreviewScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isViewportPanning) return;
        var current = e.GetPosition(PreviewScroll);
        var deltaX = current.X - _viewportPanStart.X;
        var deltaY = current.Y - _viewportPanStart.Y;
        PreviewScroll.ScrollToHorizontalOffset(Math.Clamp(_viewportPanHorizontalStart - deltaX, 0, PreviewScroll.ScrollableWidth));
        PreviewScroll.ScrollToVerticalOffset(Math.Clamp(_viewportPanVerticalStart - deltaY, 0, PreviewScroll.ScrollableHeight));
        e.Handled = true;
    }

    private void PreviewScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isViewportPanning) return;
        if (e.ChangedButton is MouseButton.Middle or MouseButton.Left)
        {
            _isViewportPanning = false;
            PreviewScroll.ReleaseMouseCapture();
            Cursor = _viewportCursorBeforePan ?? Cursors.Arrow;
            _viewportCursorBeforePan = null;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The slider value is a percentage, and the scale is separately clamped to 0.4–2.5. The null
    /// check covers ValueChanged firing during InitializeComponent, before the named elements
    /// exist.
    /// </summary>
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PreviewZoomTransform is null || ZoomText is null) return;
        var factor = Math.Clamp(e.NewValue / 100d, 0.4, 2.5);
        PreviewZoomTransform.ScaleX = factor;
        PreviewZoomTransform.ScaleY = factor;
        ZoomText.Text = $"{Math.Round(factor * 100):0} %";
    }

    private void Zoom100_Click(object sender, RoutedEventArgs e) => ZoomSlider.Value = 100;

    /// <summary>
    /// Dividing by the current scale gives the page's unzoomed width, and 52 px of the viewport are
    /// kept free. Example: a 952 px viewport and a page 900 px wide at scale 1.5 give a width of
    /// 600 and (952 − 52) / 600 = 1.5, which is 150%.
    /// </summary>
    private void FitWidth_Click(object sender, RoutedEventArgs e)
    {
        if (PageSurface.ActualWidth <= 0 || PreviewScroll.ViewportWidth <= 0) return;
        var scale = Math.Max(0.01, PreviewZoomTransform.ScaleX);
        // Layoutbreite der PDF-Seite ohne aktuellen Zoom berechnen.
        var pageLayoutWidth = PageSurface.ActualWidth / scale;
        var percent = (PreviewScroll.ViewportWidth - 52) / Math.Max(1, pageLayoutWidth);
        ZoomSlider.Value = Math.Clamp(percent * 100, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    /// <summary>
    /// Uses the smaller of the width and height ratios, so the whole page fits in both directions.
    /// </summary>
    private void FitPage_Click(object sender, RoutedEventArgs e)
    {
        if (PageSurface.ActualWidth <= 0 || PageSurface.ActualHeight <= 0 || PreviewScroll.ViewportWidth <= 0 || PreviewScroll.ViewportHeight <= 0) return;
        var scale = Math.Max(0.01, PreviewZoomTransform.ScaleX);
        var pageLayoutWidth = PageSurface.ActualWidth / scale;
        var pageLayoutHeight = PageSurface.ActualHeight / scale;
        var widthPercent = (PreviewScroll.ViewportWidth - 52) / Math.Max(1, pageLayoutWidth);
        var heightPercent = (PreviewScroll.ViewportHeight - 52) / Math.Max(1, pageLayoutHeight);
        var fit = Math.Min(widthPercent, heightPercent);
        ZoomSlider.Value = Math.Clamp(fit * 100, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    /// <summary>
    /// Clamping keeps drag and click points inside the canvas, so no edit starts or ends outside
    /// the page.
    /// </summary>
    private WpfPoint ClampToCanvas(WpfPoint point) => new(
        Math.Clamp(point.X, 0, EditCanvas.ActualWidth),
        Math.Clamp(point.Y, 0, EditCanvas.ActualHeight));

    /// <summary>
    /// Converts canvas pixels to fractions 0–1 of the canvas, giving 0 when the canvas has no
    /// positive size.
    /// </summary>
    private PdfEditPoint Normalize(WpfPoint point) => new(
        EditCanvas.ActualWidth <= 0 ? 0 : point.X / EditCanvas.ActualWidth,
        EditCanvas.ActualHeight <= 0 ? 0 : point.Y / EditCanvas.ActualHeight);

    private Rect Normalize(Rect rect) => new(
        EditCanvas.ActualWidth <= 0 ? 0 : rect.X / EditCanvas.ActualWidth,
        EditCanvas.ActualHeight <= 0 ? 0 : rect.Y / EditCanvas.ActualHeight,
        EditCanvas.ActualWidth <= 0 ? 0 : rect.Width / EditCanvas.ActualWidth,
        EditCanvas.ActualHeight <= 0 ? 0 : rect.Height / EditCanvas.ActualHeight);

    /// <summary>
    /// Orders the corners so a drag in any direction gives a non-negative width and height.
    /// </summary>
    private static Rect NormalizeRect(WpfPoint first, WpfPoint second) => new(
        Math.Min(first.X, second.X),
        Math.Min(first.Y, second.Y),
        Math.Abs(second.X - first.X),
        Math.Abs(second.Y - first.Y));

    /// <summary>
    /// These fall back to black, 12 and 1.5 when the combo box has no usable selection.
    /// </summary>
    private string GetEditColor() => EditColorCombo.SelectedItem is PdfColorOption option ? option.Hex : "#111111";
    private Brush GetEditBrush() => BrushFromHex(GetEditColor(), Brushes.Black);
    private double GetFontSize() => FontSizeCombo.SelectedItem is double value ? value : 12;
    private double GetStrokeWidth() => StrokeWidthCombo.SelectedItem is double value ? value : 1.5;

    /// <summary>
    /// A value that cannot be parsed as a color returns the given fallback brush.
    /// </summary>
    private static Brush BrushFromHex(string value, Brush fallback)
    {
        try
        {
            if (ColorConverter.ConvertFromString(value ?? string.Empty) is Color color) return new SolidColorBrush(color);
        }
        catch (FormatException)
        {
        }
        return fallback;
    }

    /// <summary>
    /// With OnLoad caching, the whole image is read during EndInit, so the file is not kept open.
    /// Freezing makes the bitmap immutable and usable across threads.
    /// </summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Disabling the whole window blocks all other commands while an async operation is awaiting,
    /// so handlers cannot start a second operation in the meantime.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        IsEnabled = !busy;
        StatusText.Text = status;
    }

    /// <summary>
    /// Clicks on title-bar buttons pass through to the button. A double click toggles maximize, and
    /// any other left-button press drags the window.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindButton(e.OriginalSource as DependencyObject) is not null) return;
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private static Button? FindButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button button) return button;
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

