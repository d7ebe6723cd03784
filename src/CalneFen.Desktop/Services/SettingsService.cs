using System.Text.Json;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Liest und schreibt settings.json. Speichern ist von jedem Thread aus erlaubt.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Static, so every instance shares one lock, and a save never interleaves with another save or
    /// a load.
    /// </summary>
    private static readonly object FileGate = new();
    private readonly AppPaths _paths;

    public SettingsService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Always returns a complete object. A missing or unreadable file gives the defaults.
    /// </summary>
    public AppSettings Load()
    {
        AppSettings? settings = null;
        lock (FileGate)
        {
            try
            {
                if (File.Exists(_paths.SettingsFile))
                {
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile), JsonOptions);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // Unreadable settings fall back to the defaults; the damaged file is replaced on the next save.
            }
        }

        return Complete(settings ?? new AppSettings());
    }

    public void Save(AppSettings settings)
    {
        lock (FileGate)
        {
            // Writing to a temporary file and moving it over the target means a failed write
            // leaves the old settings file whole.
            var temporary = _paths.SettingsFile + ".tmp";
            try
            {
                Directory.CreateDirectory(_paths.DataDirectory);
                File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
                File.Move(temporary, _paths.SettingsFile, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Settings stay in effect for this session even when the disk refuses them.
                try { File.Delete(temporary); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// JSON may omit sections or set them to null. This fills each one and drops null list items,
    /// so callers never check for null.
    /// </summary>
    private static AppSettings Complete(AppSettings settings)
    {
        settings.Theme ??= ThemeSettings.CreateWindowsLight();
        settings.Workspaces = settings.Workspaces?.Where(item => item is not null).ToList() ?? [];
        settings.RecentScanPaths ??= [];
        settings.RecentOpenPaths ??= [];
        settings.Viewer ??= new ViewerSettings();
        settings.Viewer.FileAssociations = settings.Viewer.FileAssociations?.Where(item => item is not null).ToList() ?? [];
        settings.Scanner ??= new ScannerIntegrationSettings();
        settings.Scanner.QuickScanFolders = settings.Scanner.QuickScanFolders?.Where(item => item is not null).ToList() ?? [];
        settings.Layout ??= new LayoutSettings();
        settings.Layout.CommanderButtonOrder ??= [];
        settings.Layout.DetailsColumnOrder ??= [];
        settings.Updates ??= new UpdateSettings();
        settings.Telemetry ??= new TelemetrySettings();
        return settings;
    }
}
