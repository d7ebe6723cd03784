/*
 * Holds the application's user settings as a mutable object graph with defaults, plus two ways to
 * copy it. Clone builds a new deep copy: nested settings objects and workspaces are copied through
 * their own Clone methods, and the string lists are copied into new lists, so editing the copy
 * leaves the original unchanged. ApplyFrom instead overwrites this same instance with deep copies
 * taken from another one. Code that holds a reference to this instance therefore sees the new
 * values, and the schema version can never drop below its floor.
 */
namespace CalneFen.Desktop.Models;

public sealed class AppSettings
{
    /// <summary>
    /// The default is 23, and ApplyFrom raises any lower incoming value back up to 23.
    /// </summary>
    public int SchemaVersion { get; set; } = 23;
    public string? LibraryPath { get; set; }
    public ThemeSettings Theme { get; set; } = ThemeSettings.CreateWindowsLight();
    public bool OpenLastLibrary { get; set; } = true;
    public bool ReduceMotion { get; set; }
    public DocumentListMode DocumentListMode { get; set; } = DocumentListMode.Content;
    /// <summary>
    /// There is no initializer, so this starts at the enum's zero value.
    /// </summary>
    public ExplorerContentFilter ExplorerContentFilter { get; set; }
    public bool EnableBackgroundIndexing { get; set; } = true;
    public bool EnableThumbnails { get; set; } = true;
    public bool ShowAllFileTypes { get; set; } = true;
    public bool ConfirmBeforeTrash { get; set; } = true;
    public bool WarnBeforeExecutableFiles { get; set; } = true;
    public List<WorkspaceLocation> Workspaces { get; set; } = [];
    public string? ActiveWorkspaceId { get; set; }
    public List<string> RecentScanPaths { get; set; } = [];
    public List<string> RecentOpenPaths { get; set; } = [];
    public ViewerSettings Viewer { get; set; } = new();
    public ScannerIntegrationSettings Scanner { get; set; } = new();
    public LayoutSettings Layout { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public TelemetrySettings Telemetry { get; set; } = new();

    /// <summary>
    /// Every nested object and both lists must be non-null, because a null one makes this throw
    /// NullReferenceException.
    /// </summary>
    public AppSettings Clone()
        => new AppSettings
        {
            SchemaVersion = SchemaVersion,
            LibraryPath = LibraryPath,
            Theme = Theme.Clone(),
            OpenLastLibrary = OpenLastLibrary,
            ReduceMotion = ReduceMotion,
            DocumentListMode = DocumentListMode,
            ExplorerContentFilter = ExplorerContentFilter,
            EnableBackgroundIndexing = EnableBackgroundIndexing,
            EnableThumbnails = EnableThumbnails,
            ShowAllFileTypes = ShowAllFileTypes,
            ConfirmBeforeTrash = ConfirmBeforeTrash,
            WarnBeforeExecutableFiles = WarnBeforeExecutableFiles,
            Workspaces = Workspaces.Select(item => item.Clone()).ToList(),
            ActiveWorkspaceId = ActiveWorkspaceId,
            RecentScanPaths = RecentScanPaths.ToList(),
            RecentOpenPaths = RecentOpenPaths.ToList(),
            Viewer = Viewer.Clone(),
            Scanner = Scanner.Clone(),
            Layout = Layout.Clone(),
            Updates = Updates.Clone(),
            Telemetry = Telemetry.Clone()
        };

    public void ApplyFrom(AppSettings source)
    {
        // This keeps the version at 23 or higher: a source at 20 yields 23, and a source at 25
        // stays 25.
        SchemaVersion = Math.Max(23, source.SchemaVersion);
        LibraryPath = source.LibraryPath;
        // Cloning here means that later changes to the source's nested objects do not reach this
        // instance.
        Theme = source.Theme.Clone();
        OpenLastLibrary = source.OpenLastLibrary;
        ReduceMotion = source.ReduceMotion;
        DocumentListMode = source.DocumentListMode;
        ExplorerContentFilter = source.ExplorerContentFilter;
        EnableBackgroundIndexing = source.EnableBackgroundIndexing;
        EnableThumbnails = source.EnableThumbnails;
        ShowAllFileTypes = source.ShowAllFileTypes;
        ConfirmBeforeTrash = source.ConfirmBeforeTrash;
        WarnBeforeExecutableFiles = source.WarnBeforeExecutableFiles;
        // Unlike the two recent-path lists below, this list is not null-checked, so a null
        // Workspaces in the source throws here.
        Workspaces = source.Workspaces.Select(item => item.Clone()).ToList();
        ActiveWorkspaceId = source.ActiveWorkspaceId;
        // A null list in the source becomes an empty list rather than null, so later reads never
        // need a null check.
        RecentScanPaths = source.RecentScanPaths?.ToList() ?? [];
        RecentOpenPaths = source.RecentOpenPaths?.ToList() ?? [];
        Viewer = source.Viewer.Clone();
        Scanner = source.Scanner.Clone();
        Layout = source.Layout.Clone();
        Updates = source.Updates.Clone();
        Telemetry = source.Telemetry.Clone();
    }
}
