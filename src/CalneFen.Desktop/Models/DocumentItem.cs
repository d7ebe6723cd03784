/*
 * Holds one file or folder found under a root folder, for display in a WPF list. FromFileInfo and
 * FromDirectoryInfo set the fixed path, size and date data once, with a lowercased extension.
 * GetKind turns that extension into a Kind string, which drives IconGlyph, and IsSupported uses
 * the same mapping to filter paths. The stored extras (favorite, tags, notes, OCR, invoice) are
 * set later through ApplyMetadata. Every mutable property goes through SetProperty, which also
 * raises events for the computed display properties that depend on it.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Models;

public sealed class DocumentItem : INotifyPropertyChanged
{
    /// <summary>
    /// Lookups ignore case, so ".JPG" also matches, even on an item built without FromFileInfo.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"
    };
    /// <summary>
    /// A subset of the image list, so .gif and .webp files count as images but SupportsImageEditing
    /// is false for them.
    /// </summary>
    private static readonly HashSet<string> EditableImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"
    };
    /// <summary>
    /// GetKind also uses this set to map extensions to "Programm / Verknüpfung". Folders carry an
    /// empty Extension, so IsPotentiallyExecutable is false for them even without a directory
    /// check.
    /// </summary>
    private static readonly HashSet<string> PotentiallyExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".msi", ".msp", ".msix", ".appx", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".wsh", ".scr", ".reg", ".lnk", ".url"
    };

    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required string Extension { get; init; }
    public required string Kind { get; init; }
    public required string RelativeFolder { get; init; }
    public bool IsDirectory { get; init; }
    public long SizeBytes { get; init; }
    public DateTime ModifiedLocal { get; init; }

    public bool IsFile => !IsDirectory;
    /// <summary>
    /// Kind and IsImage come from separate lists: GetKind gives .heic the Kind "Bild", but .heic is
    /// not in ImageExtensions, so IsImage is false for it.
    /// </summary>
    public bool IsImage => !IsDirectory && ImageExtensions.Contains(Extension);
    public bool SupportsImageEditing => !IsDirectory && EditableImageExtensions.Contains(Extension);
    public bool IsPdf => Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    public bool IsXml => Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// These `is` patterns compare case-sensitively, so they depend on the lowercased Extension
    /// that FromFileInfo stores.
    /// </summary>
    public bool IsText => Extension is ".txt" or ".rtf" or ".csv" or ".xml" or ".log" or ".ini" or ".md" or ".json";
    public bool IsOffice => Extension is ".doc" or ".xls" or ".ppt" or ".odt" or ".ods" or ".docx" or ".xlsx" or ".pptx";
    public bool IsPotentiallyExecutable => PotentiallyExecutableExtensions.Contains(Extension);
    public bool SupportsInternalViewer => !IsDirectory && (IsPdf || IsImage || IsText);

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }

    public string Tags
    {
        get => _tags;
        // A null value is stored as an empty string, so readers never see null. Notes, OcrStatus
        // and OcrText do the same.
        set => SetProperty(ref _tags, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }

    public DateTime? LastOpenedLocal
    {
        get => _lastOpenedLocal;
        set => SetProperty(ref _lastOpenedLocal, value);
    }

    public string OcrStatus
    {
        get => _ocrStatus;
        set => SetProperty(ref _ocrStatus, value ?? string.Empty);
    }

    public string OcrText
    {
        get => _ocrText;
        set => SetProperty(ref _ocrText, value ?? string.Empty);
    }

    public bool IsEInvoice
    {
        get => _isEInvoice;
        set => SetProperty(ref _isEInvoice, value);
    }

    public string? InvoiceNumber
    {
        get => _invoiceNumber;
        set => SetProperty(ref _invoiceNumber, value);
    }
    /// <summary>
    /// These defaults match DocumentMetadata.Empty. "Nicht analysiert" is also the status
    /// ApplyMetadata sets when OcrModifiedTicks is 0.
    /// </summary>
    private string _tags = string.Empty;
    private string _notes = string.Empty;
    private string _ocrStatus = "Nicht analysiert";
    private string _ocrText = string.Empty;
    private bool _isFavorite;
    private DateTime? _lastOpenedLocal;
    private bool _isEInvoice;
    private string? _invoiceNumber;
    private BitmapSource? _thumbnail;
    private bool _isThumbnailLoading;

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Returns early when the value did not change, so HasThumbnail is raised only on a
            // real swap.
            if (!SetProperty(ref _thumbnail, value)) return;
            // Davon leitet sich die Darstellung ab – eigens benachrichtigen.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasThumbnail)));
        }
    }

    public bool IsThumbnailLoading
    {
        get => _isThumbnailLoading;
        set => SetProperty(ref _isThumbnailLoading, value);
    }

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>
    /// For example, ".pdf" becomes "PDF".
    /// </summary>
    public string DisplayExtension => IsDirectory
        ? "ORDNER"
        : string.IsNullOrWhiteSpace(Extension)
            ? "DATEI"
            : Extension.TrimStart('.').ToUpperInvariant();

    public string DisplaySize => IsDirectory ? string.Empty : FormatBytes(SizeBytes);

    public string DisplayDate => ModifiedLocal.ToString("dd.MM.yyyy, HH:mm");

    public string FavoriteGlyph => IsDirectory ? string.Empty : (IsFavorite ? "\uE735" : "\uE734");

    public string LastOpenedText => LastOpenedLocal is null
        ? "Noch nicht geöffnet"
        : LastOpenedLocal.Value.ToString("dd.MM.yyyy, HH:mm");

    /// <summary>
    /// Keyed by the Kind strings that GetKind and FromDirectoryInfo produce. Any other Kind,
    /// including "Sonstige", gets the last glyph.
    /// </summary>
    public string IconGlyph => Kind switch
    {
        "Dateiordner" => "\uE8B7",
        "PDF" => "\uEA90",
        "Bild" => "\uEB9F",
        "E-Rechnung / XML" => "\uE8A5",
        "Word" => "\uE8A5",
        "Tabelle" => "\uE9D2",
        "Präsentation" => "\uE8A5",
        "Text" => "\uE8A5",
        "E-Mail" => "\uE715",
        "Archiv" => "\uF012",
        "Audio / Video" => "\uE714",
        "Programm / Verknüpfung" => "\uE756",
        _ => "\uE7C3"
    };

    public static DocumentItem FromFileInfo(FileInfo file, string rootPath)
    {
        // The extension is lowercased once here so that Kind and the case-sensitive checks agree.
        // DirectoryName is null only for a root path, and then the root itself is used.
        var extension = file.Extension.ToLowerInvariant();
        var relativeFolder = Path.GetRelativePath(rootPath, file.DirectoryName ?? rootPath);

        // With root C:\Docs, the file C:\Docs\A\b.pdf gives "A". A file directly in C:\Docs gives
        // ".", which is shown as "Hauptordner".
        return new DocumentItem
        {
            Name = file.Name,
            FullPath = file.FullName,
            Extension = extension,
            Kind = GetKind(extension),
            RelativeFolder = relativeFolder == "." ? "Hauptordner" : relativeFolder,
            SizeBytes = file.Length,
            ModifiedLocal = file.LastWriteTime
        };
    }

    public static DocumentItem FromDirectoryInfo(DirectoryInfo directory, string rootPath)
    {
        // A folder is placed by its parent, so a direct child of the root gets "." and shows
        // "Hauptordner". A directory without a parent falls back to the root.
        var parentPath = directory.Parent?.FullName ?? rootPath;
        var relativeFolder = Path.GetRelativePath(rootPath, parentPath);

        return new DocumentItem
        {
            Name = directory.Name,
            FullPath = directory.FullName,
            Extension = string.Empty,
            Kind = "Dateiordner",
            RelativeFolder = relativeFolder == "." ? "Hauptordner" : relativeFolder,
            IsDirectory = true,
            SizeBytes = 0,
            ModifiedLocal = SafeDirectoryLastWriteTime(directory)
        };
    }

    /// <summary>
    /// Uebernimmt die gespeicherten Zusatzdaten eines Dokuments.
    /// </summary>
    public void ApplyMetadata(DocumentMetadata metadata)
    {
        // Every field is overwritten, but each goes through its setter, so only values that differ
        // raise PropertyChanged.
        IsFavorite = metadata.IsFavorite;
        Tags = metadata.Tags;
        Notes = metadata.Notes;
        // The stored value is UTC. It is converted to local time so that LastOpenedText shows
        // local time.
        LastOpenedLocal = metadata.LastOpenedUtc?.ToLocalTime();
        // OCR counts as done whenever a non-zero modification tick was saved. The text is copied
        // separately, so the status and the text can disagree.
        OcrStatus = metadata.OcrModifiedTicks == 0 ? "Nicht analysiert" : "OCR abgeschlossen";
        OcrText = metadata.OcrText;
        IsEInvoice = metadata.IsEInvoice;
        InvoiceNumber = metadata.InvoiceNumber;
    }

    /// <summary>
    /// With showAllFileTypes false, only extensions that GetKind maps to a kind other than
    /// "Sonstige" pass.
    /// </summary>
    public static bool IsSupported(string path, bool showAllFileTypes = true)
    {
        var fileName = Path.GetFileName(path);

        // The name checks below run before the type check, so these names are rejected even when
        // all file types are shown.
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        if (fileName.StartsWith(".", StringComparison.Ordinal))
            return false;

        if (fileName.Contains(".dptmp-", StringComparison.OrdinalIgnoreCase))
            return false;

        if (fileName.EndsWith(".dpbackup", StringComparison.OrdinalIgnoreCase))
            return false;

        // Wenn alle Dateitypen angezeigt werden sollen, ist jede Datei unterstützt.
        return showAllFileTypes || GetKind(Path.GetExtension(path)) != "Sonstige";
    }

    private static string GetKind(string extension)
    {
        // The extension is lowercased again because IsSupported passes the raw Path.GetExtension
        // result, such as ".PDF".
        var normalized = extension.ToLowerInvariant();

        // Known types are matched first, then the executable set, and everything else becomes
        // "Sonstige", including an empty extension.
        return normalized switch
        {
            ".pdf" => "PDF",
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".heic" or ".gif" or ".tif" or ".tiff" or ".webp" => "Bild",
            ".xml" => "E-Rechnung / XML",
            ".doc" or ".docx" or ".odt" => "Word",
            ".xls" or ".xlsx" or ".ods" => "Tabelle",
            ".ppt" or ".pptx" or ".odp" => "Präsentation",
            ".txt" or ".rtf" or ".csv" or ".log" or ".ini" or ".md" or ".json" => "Text",
            ".msg" or ".eml" => "E-Mail",
            ".zip" or ".7z" or ".rar" or ".tar" or ".gz" => "Archiv",
            ".mp3" or ".mp4" or ".wav" or ".m4a" or ".mov" or ".avi" or ".mkv" => "Audio / Video",
            _ when PotentiallyExecutableExtensions.Contains(normalized) => "Programm / Verknüpfung",
            _ => "Sonstige"
        };
    }

    private static DateTime SafeDirectoryLastWriteTime(DirectoryInfo directory)
    {
        try
        {
            // Only IO and access errors are caught, and other exceptions propagate. MinValue then
            // shows as "01.01.0001, 00:00" in DisplayDate.
            return directory.LastWriteTime;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return DateTime.MinValue;
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        // Negative sizes are clamped to 0.
        double value = Math.Max(0, bytes);
        var suffixIndex = 0;

        // The loop divides by 1024 until the value is below 1024 or reaches TB. For example, 1536
        // gives "1.5 KB", with the decimal separator from the current culture.
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        // Bytes are shown as whole numbers, so 1023 gives "1023 B". The "0.#" pattern drops a zero
        // decimal, so 1048576 gives "1 MB".
        return suffixIndex == 0 ? $"{value:0} {suffixes[suffixIndex]}" : $"{value:0.#} {suffixes[suffixIndex]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without an event. The Thumbnail setter relies on this.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // CallerMemberName supplies the name of the calling property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // FavoriteGlyph and LastOpenedText are computed, so they are raised here after their
        // source changes. The Display properties depend only on init values and need no event.
        if (propertyName == nameof(IsFavorite))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteGlyph)));
        }

        if (propertyName == nameof(LastOpenedLocal))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastOpenedText)));
        }

        return true;
    }
}
