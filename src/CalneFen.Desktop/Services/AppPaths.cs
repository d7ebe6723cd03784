/*
 * Builds the per-user file and folder paths under the local application data folder and creates
 * those folders on request. DataDirectory and ScanTempDirectory are fixed when an instance is
 * built, and every other path is recomputed from DataDirectory on each read, so they all move
 * together. The getters only build strings and touch no disk, so EnsureCreated must run before
 * anything is written there.
 */
using System.IO;

namespace CalneFen.Desktop.Services;

public sealed class AppPaths
{
    public string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TordarexSoftware",
        "DokumentenPilot");
    /// <summary>
    /// This folder has its own tree under local application data rather than sitting inside
    /// DataDirectory, so no path derived from DataDirectory contains it.
    /// </summary>
    public string ScanTempDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TORDAREX LABS",
        "DokumentenPilot",
        "ScanTemp");

    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string TrialFile => Path.Combine(DataDirectory, "license.cache");
    public string LicenseFile => Path.Combine(DataDirectory, "license.dplicense");
    public string OnlineLicenseLeaseFile => Path.Combine(DataDirectory, "license-online.cache");
    public string LicenseOnlineCheckStampFile => Path.Combine(DataDirectory, "license-online-lastcheck.txt");
    public string IndexFile => Path.Combine(DataDirectory, "document-index.db");
    public string OfficeDataFile => Path.Combine(DataDirectory, "office-data.json");
    public string OfficeAssetsDirectory => Path.Combine(DataDirectory, "office-assets");
    public string CacheDirectory => Path.Combine(DataDirectory, "cache");
    public string PreviewCacheDirectory => Path.Combine(CacheDirectory, "previews");
    public string LogDirectory => Path.Combine(DataDirectory, "logs");
    public string UpdateDirectory => Path.Combine(DataDirectory, "updates");

    /// <summary>
    /// Directory.CreateDirectory creates missing parents and does nothing for folders that already
    /// exist, so repeated calls are harmless. Only folders are created here, never files such as
    /// settings.json.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(PreviewCacheDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(UpdateDirectory);
        Directory.CreateDirectory(OfficeAssetsDirectory);
        Directory.CreateDirectory(ScanTempDirectory);
    }
}
