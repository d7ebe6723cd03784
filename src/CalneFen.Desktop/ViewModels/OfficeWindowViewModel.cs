/*
 * Holds the editable state of one business document, plus the profiles, customers and saved drafts
 * to choose from, and derives its money totals from the invoice lines. Every line added through
 * AddInvoiceLine is subscribed to, so any edit re-announces the four total properties; these are
 * recomputed from the lines and PricesIncludeVat on each read. BuildDraft snapshots the current
 * state into a draft with cloned lines, and LoadDraft copies a draft back in, loading clones of
 * its lines. Lines must be added and removed through the methods here, not directly on
 * InvoiceLines, or totals stop updating.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.ViewModels;

public sealed class OfficeWindowViewModel : ObservableObject
{
    /// <summary>
    /// These defaults serve both new instances and ResetDocument.
    /// </summary>
    private const string DefaultSalutation = "Sehr geehrte Damen und Herren,";
    private const string DefaultClosing = "Mit freundlichen Grüßen";
    private const string DefaultPayment = "Bitte überweisen Sie den Gesamtbetrag bis zum angegebenen Fälligkeitsdatum.";

    private BusinessProfile? _selectedProfile;
    private CustomerRecord? _selectedCustomer;
    private BusinessDocumentDraft? _selectedDraft;
    private OfficeDocumentType _documentType;
    private string _documentNumber = string.Empty;
    private DateTime _documentDate = DateTime.Today;
    /// <summary>
    /// The due date starts 14 days out, e.g. opened on the 1st gives the 15th.
    /// </summary>
    private DateTime? _dueDate = DateTime.Today.AddDays(14);
    private string _subject = string.Empty;
    private string _salutationText = DefaultSalutation;
    private string _bodyText = string.Empty;
    private string _closingText = DefaultClosing;
    private string _paymentText = DefaultPayment;
    private bool _includeSignature = true;
    private bool _pricesIncludeVat = true;

    /// <summary>
    /// Drafts are listed newest first by ModifiedLocal. The first profile and customer are
    /// preselected, or null if the lists are empty. The starter line always gets VAT rate 7 here,
    /// whereas ResetDocument uses the profile's default rate.
    /// </summary>
    public OfficeWindowViewModel(OfficeData data)
    {
        Profiles = new ObservableCollection<BusinessProfile>(data.Profiles);
        Customers = new ObservableCollection<CustomerRecord>(data.Customers);
        Drafts = new ObservableCollection<BusinessDocumentDraft>(data.Drafts.OrderByDescending(item => item.ModifiedLocal));
        SelectedProfile = Profiles.FirstOrDefault();
        SelectedCustomer = Customers.FirstOrDefault();
        AddInvoiceLine(new InvoiceLine
        {
            Description = "Personenbeförderung",
            Quantity = 1m,
            Unit = "Fahrt",
            VatRate = 7m
        });
    }

    public ObservableCollection<InvoiceLine> InvoiceLines { get; } = new();

    public ObservableCollection<BusinessProfile> Profiles { get; }

    public ObservableCollection<CustomerRecord> Customers { get; }

    public ObservableCollection<BusinessDocumentDraft> Drafts { get; }

    public BusinessProfile? SelectedProfile
    {
        get => _selectedProfile;
        set => SetProperty(ref _selectedProfile, value);
    }

    public CustomerRecord? SelectedCustomer
    {
        get => _selectedCustomer;
        set => SetProperty(ref _selectedCustomer, value);
    }

    public BusinessDocumentDraft? SelectedDraft
    {
        get => _selectedDraft;
        set => SetProperty(ref _selectedDraft, value);
    }

    public OfficeDocumentType DocumentType
    {
        get => _documentType;
        set
        {
            // Derived properties are re-announced only on a real change.
            if (!SetProperty(ref _documentType, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsInvoiceDocument));
            OnPropertyChanged(nameof(DocumentTypeText));
        }
    }

    public string DocumentNumber
    {
        get => _documentNumber;
        // Null is stored as empty, so the Trim calls in BuildDraft cannot fail.
        set => SetProperty(ref _documentNumber, value ?? string.Empty);
    }

    public DateTime DocumentDate
    {
        get => _documentDate;
        set => SetProperty(ref _documentDate, value);
    }

    public DateTime? DueDate
    {
        get => _dueDate;
        set => SetProperty(ref _dueDate, value);
    }

    public string Subject
    {
        get => _subject;
        set => SetProperty(ref _subject, value ?? string.Empty);
    }

    public string SalutationText
    {
        get => _salutationText;
        set => SetProperty(ref _salutationText, value ?? string.Empty);
    }

    public string BodyText
    {
        get => _bodyText;
        set => SetProperty(ref _bodyText, value ?? string.Empty);
    }

    public string ClosingText
    {
        get => _closingText;
        set => SetProperty(ref _closingText, value ?? string.Empty);
    }

    public string PaymentText
    {
        get => _paymentText;
        set => SetProperty(ref _paymentText, value ?? string.Empty);
    }

    public bool IncludeSignature
    {
        get => _includeSignature;
        set => SetProperty(ref _includeSignature, value);
    }

    public bool PricesIncludeVat
    {
        get => _pricesIncludeVat;
        set
        {
            // Every line's amounts depend on this flag, so all totals are re-announced.
            if (!SetProperty(ref _pricesIncludeVat, value))
            {
                return;
            }

            RefreshTotals();
        }
    }

    /// <summary>
    /// True for both invoices and offers.
    /// </summary>
    public bool IsInvoiceDocument => DocumentType is OfficeDocumentType.Invoice or OfficeDocumentType.Offer;

    public string DocumentTypeText => BusinessDocumentDraft.GetTypeName(DocumentType);

    /// <summary>
    /// Each total property recomputes all lines on every read. Calculate returns a (net, tax,
    /// gross) tuple.
    /// </summary>
    public string NetTotalText => FormatCurrency(CalculateTotals().Net);

    public string TaxTotalText => FormatCurrency(CalculateTotals().Tax);

    public string GrossTotalText => FormatCurrency(CalculateTotals().Gross);

    /// <summary>
    /// Groups lines by VAT rate in ascending order and sums each group's tax, e.g. "7 %: 1,40 € ·
    /// 19 %: 3,80 €". The rate uses the current culture with at most two decimals, while amounts
    /// are always German-formatted. No lines gives an empty string.
    /// </summary>
    public string VatBreakdownText
    {
        get
        {
            var parts = InvoiceLines
                .GroupBy(line => line.VatRate)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    var tax = group.Sum(line => line.Calculate(PricesIncludeVat).Item2);
                    return $"{group.Key:0.##} %: {FormatCurrency(tax)}";
                });
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Subscribes before adding so later edits refresh totals. RemoveInvoiceLine and ClearLines
    /// undo the subscription.
    /// </summary>
    public void AddInvoiceLine(InvoiceLine line)
    {
        line.PropertyChanged += InvoiceLine_PropertyChanged;
        InvoiceLines.Add(line);
        RefreshTotals();
    }

    public void RemoveInvoiceLine(InvoiceLine line)
    {
        line.PropertyChanged -= InvoiceLine_PropertyChanged;
        InvoiceLines.Remove(line);
        RefreshTotals();
    }

    /// <summary>
    /// Goes through the property setters so each reset field is announced. The starter line takes
    /// the selected profile's default VAT rate, or 7 with no profile. The selected draft is
    /// cleared.
    /// </summary>
    public void ResetDocument()
    {
        DocumentType = OfficeDocumentType.Letter;
        DocumentNumber = string.Empty;
        DocumentDate = DateTime.Today;
        DueDate = DateTime.Today.AddDays(14);
        Subject = string.Empty;
        SalutationText = DefaultSalutation;
        BodyText = string.Empty;
        ClosingText = DefaultClosing;
        PaymentText = DefaultPayment;
        IncludeSignature = true;
        // This refreshes totals only if the value changed, but the line changes below refresh in
        // any case.
        PricesIncludeVat = true;
        ClearLines();
        AddInvoiceLine(new InvoiceLine
        {
            Description = "Personenbeförderung",
            Quantity = 1m,
            Unit = "Fahrt",
            VatRate = SelectedProfile?.DefaultVatRate ?? 7m
        });
        SelectedDraft = null;
    }

    /// <summary>
    /// A blank or whitespace existingId gets a new 32-character hex GUID (format N, no hyphens);
    /// otherwise the given id is kept. Number and subject are trimmed, other texts are stored as
    /// entered, and a missing profile or customer becomes an empty id.
    /// </summary>
    public BusinessDocumentDraft BuildDraft(string? existingId = null)
        => new()
        {
            Id = string.IsNullOrWhiteSpace(existingId) ? Guid.NewGuid().ToString("N") : existingId,
            DocumentType = DocumentType,
            ProfileId = SelectedProfile?.Id ?? string.Empty,
            CustomerId = SelectedCustomer?.Id ?? string.Empty,
            DocumentNumber = DocumentNumber.Trim(),
            DocumentDate = DocumentDate,
            DueDate = DueDate,
            Subject = Subject.Trim(),
            SalutationText = SalutationText,
            BodyText = BodyText,
            ClosingText = ClosingText,
            PaymentText = PaymentText,
            IncludeSignature = IncludeSignature,
            PricesIncludeVat = PricesIncludeVat,
            Lines = InvoiceLines.Select(item => item.Clone()).ToList(),
            ModifiedLocal = DateTime.Now
        };

    /// <summary>
    /// Profile and customer are matched by id and fall back to the first entry, or null, when the
    /// stored id is absent. Lines are replaced after the flags are set, so the final line additions
    /// refresh totals against the new state.
    /// </summary>
    public void LoadDraft(BusinessDocumentDraft draft)
    {
        DocumentType = draft.DocumentType;
        SelectedProfile = Profiles.FirstOrDefault(item => item.Id == draft.ProfileId) ?? Profiles.FirstOrDefault();
        SelectedCustomer = Customers.FirstOrDefault(item => item.Id == draft.CustomerId) ?? Customers.FirstOrDefault();
        DocumentNumber = draft.DocumentNumber;
        DocumentDate = draft.DocumentDate;
        DueDate = draft.DueDate;
        Subject = draft.Subject;
        SalutationText = draft.SalutationText;
        BodyText = draft.BodyText;
        ClosingText = draft.ClosingText;
        PaymentText = draft.PaymentText;
        IncludeSignature = draft.IncludeSignature;
        PricesIncludeVat = draft.PricesIncludeVat;
        ClearLines();
        foreach (var line in draft.Lines)
        {
            AddInvoiceLine(line.Clone());
        }

        // A draft without lines still gets one blank row, so the editor never shows an empty list
        // after loading.
        if (InvoiceLines.Count == 0)
        {
            AddInvoiceLine(new InvoiceLine());
        }

        SelectedDraft = draft;
    }

    /// <summary>
    /// Only raises notices; the values are recomputed when the bound view reads them.
    /// </summary>
    public void RefreshTotals()
    {
        OnPropertyChanged(nameof(NetTotalText));
        OnPropertyChanged(nameof(TaxTotalText));
        OnPropertyChanged(nameof(GrossTotalText));
        OnPropertyChanged(nameof(VatBreakdownText));
    }

    /// <summary>
    /// Sums each line's tuple; with no lines all three totals are 0.
    /// </summary>
    private (decimal Net, decimal Tax, decimal Gross) CalculateTotals()
    {
        decimal net = 0m;
        decimal tax = 0m;
        decimal gross = 0m;
        foreach (var line in InvoiceLines)
        {
            var totals = line.Calculate(PricesIncludeVat);
            net += totals.Item1;
            tax += totals.Item2;
            gross += totals.Item3;
        }

        return (net, tax, gross);
    }

    /// <summary>
    /// Any property change on any line, not only an amount, triggers a refresh.
    /// </summary>
    private void InvoiceLine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        => RefreshTotals();

    /// <summary>
    /// Handlers must be detached first, because Clear removes the lines without unsubscribing them.
    /// </summary>
    private void ClearLines()
    {
        foreach (var line in InvoiceLines)
        {
            line.PropertyChanged -= InvoiceLine_PropertyChanged;
        }

        InvoiceLines.Clear();
    }

    /// <summary>
    /// Always uses German formatting regardless of the UI culture, e.g. 1234.5 gives "1.234,50 €".
    /// </summary>
    private static string FormatCurrency(decimal value)
        => value.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";
}
