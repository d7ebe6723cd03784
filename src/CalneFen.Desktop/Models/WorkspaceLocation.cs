/*
 * Holds the data models for workspaces. VirtualWorkspaceItem is a serializable tree entry linked
 * to its parent by ParentId, with display-only properties excluded from JSON.
 * VirtualWorkspaceState stores the surfaces and the last surface shown. WorkspaceLocation is a
 * bindable folder entry whose setters normalize their input and notify listeners through
 * SetProperty.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalneFen.Desktop.Models;

public sealed class VirtualWorkspaceItem
{
    /// <summary>
    /// Each new instance gets a fresh Guid; deserialization replaces it when the data carries an
    /// Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid? ParentId { get; set; }

    public VirtualWorkspaceItemKind Kind { get; set; }

    public string DisplayName { get; set; } = "";

    public string TargetPath { get; set; } = "";

    /// <summary>
    /// Derived from Kind and kept out of JSON. Folder and VirtualFolder share one glyph, and every
    /// other kind gets the other.
    /// </summary>
    [JsonIgnore]
    public string Glyph => Kind == VirtualWorkspaceItemKind.Folder || Kind == VirtualWorkspaceItemKind.VirtualFolder
        ? "\uE8B7"
        : "\uE8A5";

    /// <summary>
    /// Any kind other than the two folder kinds is labelled as a file.
    /// </summary>
    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        VirtualWorkspaceItemKind.Folder => "Ordner",
        VirtualWorkspaceItemKind.VirtualFolder => "Virtueller Ordner",
        _ => "Datei"
    };

    /// <summary>
    /// A virtual folder shows a fixed note instead of TargetPath.
    /// </summary>
    [JsonIgnore]
    public string TargetSummary => Kind == VirtualWorkspaceItemKind.VirtualFolder
        ? "Nur innerhalb dieser Arbeitsfläche"
        : TargetPath;
}

public sealed class VirtualWorkspaceState
{
    public Guid? LastSurfaceId { get; set; }

    public List<VirtualWorkspaceSurface> Surfaces { get; set; } = [];
}

public sealed class WorkspaceLocation : INotifyPropertyChanged
{
    /// <summary>
    /// The default id is a new Guid in "N" format: 32 hex digits without hyphens.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "Dokumente";
    private string _path = string.Empty;
    private string _sectionName = "Meine Ordner";
    private int _sortOrder;
    private bool _includeSubdirectories = true;
    private bool _watchForChanges = true;
    private bool _enableThumbnails = true;
    private int _maximumItems = 100000;
    private int _scanTimeoutSeconds = 15;
    private bool _isActive;

    public string Id
    {
        get => _id;
        // A null value is stored as an empty string, so Id, Name and Path never hold null.
        set => SetProperty(ref _id, value ?? string.Empty);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    public string Path
    {
        get => _path;
        set => SetProperty(ref _path, value ?? string.Empty);
    }

    public string SectionName
    {
        get => _sectionName;
        // Blank input falls back to the default section, and other input is trimmed: "  Projekte "
        // is stored as "Projekte".
        set => SetProperty(ref _sectionName, string.IsNullOrWhiteSpace(value) ? "Meine Ordner" : value.Trim());
    }

    public int SortOrder
    {
        get => _sortOrder;
        // Negative values are stored as 0.
        set => SetProperty(ref _sortOrder, Math.Max(0, value));
    }

    public bool IncludeSubdirectories
    {
        get => _includeSubdirectories;
        set => SetProperty(ref _includeSubdirectories, value);
    }

    public bool WatchForChanges
    {
        get => _watchForChanges;
        set => SetProperty(ref _watchForChanges, value);
    }

    public bool EnableThumbnails
    {
        get => _enableThumbnails;
        set => SetProperty(ref _enableThumbnails, value);
    }

    public int MaximumItems
    {
        get => _maximumItems;
        // Clamped to 250–500000: 100 becomes 250, and 1000000 becomes 500000.
        set => SetProperty(ref _maximumItems, Math.Clamp(value, 250, 500000));
    }

    public int ScanTimeoutSeconds
    {
        get => _scanTimeoutSeconds;
        // Limited to 3–120 seconds, so 0 becomes 3.
        set => SetProperty(ref _scanTimeoutSeconds, Math.Clamp(
            value,
            3,
            120));
    }

    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// Derived and not serialized. SetProperty raises its change event whenever
    /// IncludeSubdirectories changes.
    /// </summary>
    [JsonIgnore]
    public string ScopeText => IncludeSubdirectories ? "mit Unterordnern" : "nur dieser Ordner";

    /// <summary>
    /// Copies every settable property, including Id and IsActive, so the copy keeps the same
    /// identity. The new instance starts with no PropertyChanged subscribers.
    /// </summary>
    public WorkspaceLocation Clone()
    {
        return new WorkspaceLocation
        {
            Id = Id,
            Name = Name,
            Path = Path,
            SectionName = SectionName,
            SortOrder = SortOrder,
            IncludeSubdirectories = IncludeSubdirectories,
            WatchForChanges = WatchForChanges,
            EnableThumbnails = EnableThumbnails,
            MaximumItems = MaximumItems,
            ScanTimeoutSeconds = ScanTimeoutSeconds,
            IsActive = IsActive
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The value is compared after normalization, so an assignment that clamps to the current value
    /// raises no event. CallerMemberName supplies the name of the calling property.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // ScopeText has no setter of its own, so its change is announced here for bindings to
        // refresh.
        if (propertyName == nameof(IncludeSubdirectories))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeText)));
        }
    }
}
