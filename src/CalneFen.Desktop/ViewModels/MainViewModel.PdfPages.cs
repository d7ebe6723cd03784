/*
 * Represents one page in an editable PDF page list: the source file and zero-based page it comes
 * from, its rotation, its place in the list, a thumbnail with a loading flag, and a list of edits.
 * Bindings learn of changes through PropertyChanged, and derived texts such as SourceName and
 * PositionText are raised together with the properties they depend on. ToSelection turns the entry
 * into a PdfPageSelection snapshot. Duplicate makes a separate entry for the same page with its
 * own edit copies.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CalneFen.Desktop.Models;
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.ViewModels;

public sealed class PdfPageEntry : INotifyPropertyChanged

{
    private string _sourcePath = string.Empty;
    private int _position;
    private int _rotation;
    private BitmapSource? _thumbnail;
    private bool _isThumbnailLoading;

    public required string SourcePath
    {
        get => _sourcePath;
        set
        {
            // Paths compare case-insensitively, so changing only the letter case keeps the old
            // value and raises nothing. SourceName is raised too because it is derived from this
            // path.
            if (string.Equals(_sourcePath, value, StringComparison.OrdinalIgnoreCase)) return;
            _sourcePath = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourcePath)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceName)));
        }
    }

    public string? OriginalSourcePath { get; init; }
    public required int SourcePageIndex { get; init; }
    public Guid HistoryId { get; init; } = Guid.NewGuid();

    public ObservableCollection<PdfPageEdit> Edits { get; } = [];

    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    public int Rotation
    {
        get => _rotation;
        set => SetProperty(ref _rotation, value);
    }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }

    public bool IsThumbnailLoading
    {
        get => _isThumbnailLoading;
        set => SetProperty(ref _isThumbnailLoading, value);
    }

    /// <summary>
    /// OriginalSourcePath takes precedence when set, so the shown name stays that file's name even
    /// when SourcePath differs.
    /// </summary>
    public string SourceName => Path.GetFileName(OriginalSourcePath ?? SourcePath);

    /// <summary>
    /// SourcePageIndex is zero-based, so index 0 is shown as page 1.
    /// </summary>
    public string SourcePageText => $"Quelle: Seite {SourcePageIndex + 1}";

    public string PositionText =>
        $"{Position}";

    /// <summary>
    /// The edits are spread into a new array, so later changes to the Edits collection do not alter
    /// the returned selection's list.
    /// </summary>
    public PdfPageSelection ToSelection()
    {
        return new PdfPageSelection(
            SourcePath,
            SourcePageIndex,
            Rotation,
            [.. Edits]);
    }

    /// <summary>
    /// The copy gets a fresh HistoryId, Position 0 and IsThumbnailLoading false. SourcePath,
    /// OriginalSourcePath, the page index, the rotation and the same thumbnail object are carried
    /// over.
    /// </summary>
    public PdfPageEntry Duplicate()
    {
        var duplicate = new PdfPageEntry
        {
            SourcePath = SourcePath,
            OriginalSourcePath = OriginalSourcePath,
            SourcePageIndex = SourcePageIndex,
            Rotation = Rotation,
            Thumbnail = Thumbnail
        };

        foreach (var edit in Edits)
        {
            // Each edit and its Points array are rebuilt with with-expressions, so changing points
            // on the copy leaves the original's untouched. A null Points stays null.
            duplicate.Edits.Add(edit with
            {
                Points = edit.Points?.Select(point => point with { }).ToArray()
            });
        }

        return duplicate;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // PositionText is derived from Position, so bindings to it need their own notification.
        if (propertyName == nameof(Position))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionText)));
        }
    }
}
