/*
 * Holds the page list and current page selection for a PDF workbench, raising change notification
 * for the selection through SetProperty. Also defines three kinds of history record: overlay edits
 * for one page, a copy of the page structure with its selected index, and a native working file
 * paired with a snapshot path.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CalneFen.Desktop.Views;

public sealed class PdfWorkbenchViewModel : ObservableObject
{
    public ObservableCollection<PdfPageEntry> Pages { get; } = new();

    private PdfPageEntry? _selectedPage;
    public PdfPageEntry? SelectedPage { get => _selectedPage; set => SetProperty(ref _selectedPage, value); }
}

internal abstract record PdfHistoryEntry;
internal sealed record OverlayPdfHistoryEntry(Guid PageId, IReadOnlyList<PdfPageEdit> Edits) : PdfHistoryEntry;
internal sealed record PageStructurePdfHistoryEntry(IReadOnlyList<PdfPageEntry> Pages, int SelectedIndex) : PdfHistoryEntry;
internal sealed record NativePdfHistoryEntry(string WorkingPath, string SnapshotPath, int PageIndex) : PdfHistoryEntry;

internal sealed record PdfColorOption(string Title, string Hex);
