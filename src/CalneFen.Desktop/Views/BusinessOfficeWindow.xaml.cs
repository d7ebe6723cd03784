/*
 * Drives a WPF window that edits letters, invoices and reminders, keeps customer and letterhead
 * lists, and writes finished documents to PDF. The constructor loads one OfficeData object and
 * wraps it in the view model that the XAML binds to; the click handlers then change the view
 * model's collections. PersistOfficeData copies those collections back into the same OfficeData
 * object and saves it. It runs after most edits, and again without message boxes when the window
 * closes. Saving a draft and generating a PDF first call CommitInvoiceGrid, so that values still
 * being typed in the grid reach the view model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using Microsoft.Win32;

namespace CalneFen.Desktop.Views;

public partial class BusinessOfficeWindow : Window
{
    /// <summary>
    /// Starting folder for the PDF save dialog.
    /// </summary>
    private readonly string _defaultOutputFolder;
    private readonly OfficeRepository _repository;
    /// <summary>
    /// The only object handed to the repository for saving; PersistOfficeData overwrites its lists
    /// from the view model before each save.
    /// </summary>
    private readonly OfficeData _data;
    private readonly ViewModels.OfficeWindowViewModel _viewModel;
    private readonly OfficeAssetService _assetService;
    private readonly BusinessDocumentPdfService _pdfService = new();
    /// <summary>
    /// Id of the draft shown in the editor, or null for a document never saved as a draft;
    /// BuildDraft receives it, so saving again replaces that draft instead of adding another.
    /// SaveDraft and OpenDraft set it, while NewDocument and deleting that draft clear it.
    /// </summary>
    private string? _currentDraftId;

    public BusinessOfficeWindow(string defaultOutputFolder)
    {
        InitializeComponent();
        // A folder that does not exist falls back to My Documents, so the save dialog always opens
        // somewhere valid.
        _defaultOutputFolder = Directory.Exists(defaultOutputFolder)
            ? defaultOutputFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The repository and the asset service receive the same AppPaths instance.
        var paths = new AppPaths();
        _repository = new OfficeRepository(paths);
        _data = _repository.Load();
        _viewModel = new ViewModels.OfficeWindowViewModel(_data);
        _assetService = new OfficeAssetService(paths, new PreviewService());
        DataContext = _viewModel;
        // The combo shows German titles, but its SelectedValue is the enum value through
        // DisplayMemberPath and SelectedValuePath; Letter is preselected.
        DocumentTypeCombo.ItemsSource = new[]
        {
            new DocumentTypeChoice("Brief", OfficeDocumentType.Letter),
            new DocumentTypeChoice("Rechnung", OfficeDocumentType.Invoice),
            new DocumentTypeChoice("Mahnung", OfficeDocumentType.Reminder)
        };
        DocumentTypeCombo.DisplayMemberPath = nameof(DocumentTypeChoice.Title);
        DocumentTypeCombo.SelectedValuePath = nameof(DocumentTypeChoice.Value);
        DocumentTypeCombo.SelectedValue = OfficeDocumentType.Letter;
        // Saves on close without error dialogs; IO and access errors are then dropped silently.
        Closed += (_, _) => PersistOfficeData(false);
    }

    public InvoiceLine? SelectedInvoiceLine { get; set; }
    /// <summary>
    /// Becomes true only after a PDF was written without an exception; SavedPath holds the most
    /// recent such file.
    /// </summary>
    public bool HasSavedFile { get; private set; }
    public string? SavedPath { get; private set; }

    /// <summary>
    /// Pushes the chosen type to the view model and fills in a document number and a subject only
    /// where they are still empty, so text the user typed is kept.
    /// </summary>
    private void DocumentTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Exits when the selection is cleared or holds something other than an OfficeDocumentType.
        if (DocumentTypeCombo.SelectedValue is not OfficeDocumentType documentType)
        {
            return;
        }
        _viewModel.DocumentType = documentType;
        // Example: switching from Letter to Invoice with no number reserves one; switching on to
        // Reminder keeps it, because the field is no longer empty, so no second number is
        // reserved.
        if ((documentType is OfficeDocumentType.Invoice or OfficeDocumentType.Reminder) && string.IsNullOrWhiteSpace(_viewModel.DocumentNumber))
        {
            _viewModel.DocumentNumber = _repository.ReserveDocumentNumber(_data, documentType);
        }
        if (string.IsNullOrWhiteSpace(_viewModel.Subject))
        {
            // Letter maps to an empty subject.
            _viewModel.Subject = documentType switch
            {
                OfficeDocumentType.Invoice => "Rechnung für erbrachte Leistungen",
                OfficeDocumentType.Reminder => "Zahlungserinnerung / Mahnung",
                _ => string.Empty
            };
        }
    }

    private void NewDocument_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the draft id makes the next draft save create a new entry rather than overwrite
        // the draft that was open before.
        _currentDraftId = null;
        _viewModel.ResetDocument();
        DocumentTypeCombo.SelectedValue = OfficeDocumentType.Letter;
        StatusText.Text = "Neues Schreiben angelegt";
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        // New lines take the VAT rate from the selected letterhead, or 7 when no letterhead is
        // selected.
        var line = new InvoiceLine
        {
            Description = "Personenbeförderung",
            Quantity = 1,
            Unit = "Fahrt",
            VatRate = _viewModel.SelectedProfile?.DefaultVatRate ?? 7m
        };
        _viewModel.AddInvoiceLine(line);
        SelectedInvoiceLine = line;
        InvoiceLinesGrid.SelectedItem = line;
        InvoiceLinesGrid.ScrollIntoView(line);
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the grid's current row and falls back to the bound SelectedInvoiceLine.
        var line = InvoiceLinesGrid.SelectedItem as InvoiceLine ?? SelectedInvoiceLine;
        if (line is null)
        {
            return;
        }
        // At least one line is always kept; with a single line, the user gets a notice instead.
        if (_viewModel.InvoiceLines.Count == 1)
        {
            MessageBox.Show(this, "Mindestens eine Rechnungsposition bleibt erhalten.", "Rechnungsposition", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _viewModel.RemoveInvoiceLine(line);
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        CommitInvoiceGrid();
        var draft = _viewModel.BuildDraft(_currentDraftId);
        // Matching on Id replaces an existing draft in its list position; a draft that is not yet
        // known goes to the top of the list.
        var existing = _viewModel.Drafts.FirstOrDefault(item => item.Id == draft.Id);
        if (existing is not null)
        {
            var index = _viewModel.Drafts.IndexOf(existing);
            _viewModel.Drafts[index] = draft;
        }
        else
        {
            _viewModel.Drafts.Insert(0, draft);
        }
        _currentDraftId = draft.Id;
        _viewModel.SelectedDraft = draft;
        PersistOfficeData(true);
        // Makes the list re-read the display values of its items.
        DraftList.Items.Refresh();
        StatusText.Text = "Entwurf gespeichert";
    }

    /// <summary>
    /// Checks, in order: a letterhead with a sender name, a real customer rather than the "Neuer
    /// Kunde" placeholder, street and city line, and invoice lines. Each failed check shows a
    /// notice and returns before any file dialog opens.
    /// </summary>
    private async void GeneratePdf_Click(object sender, RoutedEventArgs e)
    {
        CommitInvoiceGrid();
        var profile = _viewModel.SelectedProfile;
        var customer = _viewModel.SelectedCustomer;
        if (profile is null || string.IsNullOrWhiteSpace(profile.SenderName))
        {
            MessageBox.Show(this, "Bitte wähle einen Briefkopf und trage dort einen Absendernamen ein.", "Briefkopf fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (customer is null || string.IsNullOrWhiteSpace(customer.DisplayName) || customer.DisplayName == "Neuer Kunde")
        {
            MessageBox.Show(this, "Bitte wähle einen Empfänger aus dem Kundenstamm.", "Empfänger fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(customer.Street) || string.IsNullOrWhiteSpace(customer.CityLine))
        {
            MessageBox.Show(this, "Beim Empfänger fehlen Straße, PLZ oder Ort.", "Adresse unvollständig", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_viewModel.IsInvoiceDocument && _viewModel.InvoiceLines.Count == 0)
        {
            MessageBox.Show(this, "Bitte füge mindestens eine Rechnungsposition hinzu.", "Rechnung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The number is reserved before the save dialog, so it stays on the document even if the
        // dialog is then cancelled.
        if (_viewModel.IsInvoiceDocument && string.IsNullOrWhiteSpace(_viewModel.DocumentNumber))
        {
            _viewModel.DocumentNumber = _repository.ReserveDocumentNumber(_data, _viewModel.DocumentType);
        }

        // The PDF is built from a freshly built draft; this path does not add it to the Drafts
        // list or save it.
        var draft = _viewModel.BuildDraft(_currentDraftId);
        var suggestedName = BuildSuggestedFileName(draft, customer);
        // OverwritePrompt is off because existing files are refused below rather than replaced.
        var dialog = new SaveFileDialog
        {
            Title = BusinessDocumentDraft.GetTypeName(draft.DocumentType) + " als PDF speichern",
            Filter = "PDF-Dokument|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = false,
            InitialDirectory = _defaultOutputFolder,
            FileName = suggestedName
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        if (File.Exists(dialog.FileName))
        {
            MessageBox.Show(this, "Eine gleichnamige Datei existiert bereits. Bitte wähle einen neuen Namen; das Original wird nicht überschrieben.", "Datei bereits vorhanden", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Disabling the window blocks further input while the PDF is created asynchronously;
            // the finally block re-enables it on success and on failure alike.
            IsEnabled = false;
            StatusText.Text = "PDF wird erstellt …";
            await _pdfService.GenerateAsync(draft, profile.Clone(), customer.Clone(), dialog.FileName, CancellationToken.None);
            HasSavedFile = true;
            SavedPath = dialog.FileName;
            StatusText.Text = "PDF gespeichert: " + dialog.FileName;
            try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { } // saved; only no program opens PDFs
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException is shown as a warning, and HasSavedFile
            // stays unchanged.
            MessageBox.Show(this, exception.Message, "PDF konnte nicht erstellt werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void NewCustomer_Click(object sender, RoutedEventArgs e)
    {
        // Starts at count + 1 and counts up until the number is unused. Example: with K-0001 and
        // K-0003 present, the count is 2, so K-0003 is tried first and K-0004 is given. The new
        // customer is not saved until a later save runs.
        var number = _viewModel.Customers.Count + 1;
        while (_viewModel.Customers.Any(item => item.CustomerNumber == $"K-{number:0000}")) number++;
        var customer = new CustomerRecord { CustomerNumber = $"K-{number:0000}" };
        _viewModel.Customers.Add(customer);
        _viewModel.SelectedCustomer = customer;
        CustomerList.ScrollIntoView(customer);
    }

    private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        var customer = _viewModel.SelectedCustomer;
        if (customer is null)
        {
            return;
        }
        if (MessageBox.Show(this, $"'{customer.DisplayName}' aus dem Kundenstamm löschen? Gespeicherte PDF-Dateien bleiben erhalten.", "Kunde löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Selects the neighbour at the removed index, clamped to the last entry, or null once the
        // list is empty. Example: deleting index 2 of 3 leaves 2 items, and the clamp picks index
        // 1.
        var index = _viewModel.Customers.IndexOf(customer);
        _viewModel.Customers.Remove(customer);
        _viewModel.SelectedCustomer = _viewModel.Customers.Count == 0 ? null : _viewModel.Customers[Math.Clamp(index, 0, _viewModel.Customers.Count - 1)];
        PersistOfficeData(true);
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = new BusinessProfile { ProfileName = "Neuer Briefkopf" };
        _viewModel.Profiles.Add(profile);
        _viewModel.SelectedProfile = profile;
        ProfileList.ScrollIntoView(profile);
    }

    private void CopyProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedProfile is null)
        {
            return;
        }
        var copy = _viewModel.SelectedProfile.Clone();
        // A new 32-digit hex id without hyphens keeps the copy distinct from its source.
        copy.Id = Guid.NewGuid().ToString("N");
        copy.ProfileName += " – Kopie";
        _viewModel.Profiles.Add(copy);
        _viewModel.SelectedProfile = copy;
        ProfileList.ScrollIntoView(copy);
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = _viewModel.SelectedProfile;
        if (profile is null)
        {
            return;
        }
        // The one-profile guard means at least one profile remains after removal, so the clamped
        // index below is always valid.
        if (_viewModel.Profiles.Count == 1)
        {
            MessageBox.Show(this, "Mindestens ein Briefkopf muss erhalten bleiben.", "Briefkopf", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Briefkopf '{profile.DisplayName}' löschen?", "Briefkopf löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        var index = _viewModel.Profiles.IndexOf(profile);
        _viewModel.Profiles.Remove(profile);
        _viewModel.SelectedProfile = _viewModel.Profiles[Math.Clamp(index, 0, _viewModel.Profiles.Count - 1)];
        PersistOfficeData(true);
    }

    private async void PickLogo_Click(object sender, RoutedEventArgs e) => await PickAssetAsync(signature: false);
    private async void PickSignature_Click(object sender, RoutedEventArgs e) => await PickAssetAsync(signature: true);

    /// <summary>
    /// Imports the chosen image or PDF through the asset service and stores the returned relative
    /// path on the selected letterhead. If the import throws, the profile is left unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task PickAssetAsync(bool signature)
    {
        var profile = _viewModel.SelectedProfile;
        if (profile is null)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = signature ? "Unterschrift auswählen" : "Logo auswählen",
            Filter = "Bild oder PDF|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.pdf",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The key "signature" or "logo" is passed to the service together with the chosen
            // file.
            var relativePath = await _assetService.ImportAsync(dialog.FileName, signature ? "signature" : "logo", CancellationToken.None);
            if (signature)
            {
                profile.SignaturePath = relativePath;
                // UpdateTarget pulls the new path from the source into the text box.
                SignaturePathBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
            }
            else
            {
                profile.LogoPath = relativePath;
                LogoPathBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
            }
            PersistOfficeData(true);
            StatusText.Text = signature ? "Unterschrift übernommen" : "Logo übernommen";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            MessageBox.Show(this, exception.Message, "Datei konnte nicht übernommen werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveOfficeData_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing both lists shows edited names before saving.
        CustomerList.Items.Refresh();
        ProfileList.Items.Refresh();
        PersistOfficeData(true);
        StatusText.Text = "Kunden und Briefköpfe gespeichert";
    }

    private void OpenDraft_Click(object sender, RoutedEventArgs e)
    {
        var draft = _viewModel.SelectedDraft;
        if (draft is null)
        {
            return;
        }
        // Loads the draft into the editor and remembers its id; syncing the combo only fills a
        // number or subject where the loaded draft left them empty.
        _viewModel.LoadDraft(draft);
        _currentDraftId = draft.Id;
        DocumentTypeCombo.SelectedValue = draft.DocumentType;
        StatusText.Text = "Entwurf geöffnet";
    }

    private void DeleteDraft_Click(object sender, RoutedEventArgs e)
    {
        var draft = _viewModel.SelectedDraft;
        if (draft is null)
        {
            return;
        }
        if (MessageBox.Show(this, $"Entwurf '{draft.DisplayName}' löschen?", "Entwurf löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        _viewModel.Drafts.Remove(draft);
        // Clears the editor's link when the open draft is deleted, so a later save creates a new
        // draft instead of targeting the removed id.
        if (_currentDraftId == draft.Id)
        {
            _currentDraftId = null;
        }
        // Selects the first remaining draft, or null when none are left.
        _viewModel.SelectedDraft = _viewModel.Drafts.FirstOrDefault();
        PersistOfficeData(true);
    }

    /// <summary>
    /// Commits the active cell, then the row, so an edit in progress lands in its InvoiceLine; only
    /// then are the totals recomputed.
    /// </summary>
    private void CommitInvoiceGrid()
    {
        InvoiceLinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        InvoiceLinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        _viewModel.RefreshTotals();
    }

    private void PersistOfficeData(bool showErrors)
    {
        try
        {
            // Profiles and customers are written as new lists of the same objects, while drafts
            // are passed through Clone().
            _data.Profiles = _viewModel.Profiles.ToList();
            _data.Customers = _viewModel.Customers.ToList();
            _data.Drafts = _viewModel.Drafts.Select(item => item.Clone()).ToList();
            _repository.Save(_data);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (showErrors)
            {
                MessageBox.Show(this, exception.Message, "Daten konnten nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Builds "type number customer.pdf", using the date in yyyy-MM-dd form when there is no
    /// number. Characters that are invalid in file names become '_', so "A/B" turns into "A_B".
    /// Names over 150 characters keep their first 146 characters plus ".pdf", which is exactly 150.
    /// </summary>
    private static string BuildSuggestedFileName(BusinessDocumentDraft draft, CustomerRecord customer)
    {
        var type = BusinessDocumentDraft.GetTypeName(draft.DocumentType);
        var number = string.IsNullOrWhiteSpace(draft.DocumentNumber) ? draft.DocumentDate.ToString("yyyy-MM-dd") : draft.DocumentNumber!;
        var invalid = Path.GetInvalidFileNameChars();
        var raw = $"{type} {number} {customer.DisplayName}.pdf";
        var safe = new string(raw.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return safe.Length <= 150 ? safe : safe[..146] + ".pdf";
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on a button inside the title bar are left alone, so those buttons still
        // work.
        if (FindButton(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }
        // A double-click toggles between maximized and normal; a single press with the button held
        // drags the window.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns the first Button found, or
    /// null once the root is passed.
    /// </summary>
    private static System.Windows.Controls.Button? FindButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is System.Windows.Controls.Button button)
            {
                return button;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Pairs a combo title with its document type, which serves as the combo's SelectedValue.
    /// </summary>
    private sealed record DocumentTypeChoice(string Title, OfficeDocumentType Value);
}
