/*
 * Builds a fixed list of storage choices, each paired with a suggested folder on this PC when one
 * exists. Suggestions come from the Documents folder, the OneDrive environment variables, or
 * conventional folder names under the user profile. FirstExisting keeps the first candidate that
 * is an existing directory. The network entry and the catch-all entry never get a suggestion, and
 * any other entry gets null when no candidate exists, so callers must handle a null path.
 */
using System.IO;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public sealed class StorageProviderService
{
    /// <summary>
    /// Recomputed on every call, so folders created or removed since the last call are picked up.
    /// The array order is the order returned.
    /// </summary>
    public IReadOnlyList<StorageProviderOption> GetOptions()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return new[]
        {
            new StorageProviderOption("Lokaler Ordner", "Computer", "Schnellste Ablage auf SSD, Festplatte oder USB-Laufwerk.", "\uE8B7", FirstExisting(myDocuments), "Sofort verfügbar"),
            new StorageProviderOption("Netzwerk / NAS", "Computer", "SMB-, UNC- oder eingebundenes Netzlaufwerk für gemeinsame Dokumente.", "\uE968", null, "Sofort verfügbar"),
            new StorageProviderOption("Microsoft OneDrive", "Cloud-Ordner", "Privates oder geschäftliches OneDrive über den offiziellen Windows-Sync-Ordner.", "\uE753", FirstExisting(Environment.GetEnvironmentVariable("OneDriveCommercial"), Environment.GetEnvironmentVariable("OneDriveConsumer"), Environment.GetEnvironmentVariable("OneDrive")), "Offizieller OneDrive-Sync-Client"),
            new StorageProviderOption("Google Drive", "Cloud-Ordner", "Google Drive for desktop oder ein frei gewählter synchronisierter Ordner.", "\uE753", FirstExisting(Path.Combine(userProfile, "Google Drive"), Path.Combine(userProfile, "My Drive")), "Offizieller Google-Drive-Client"),
            new StorageProviderOption("Dropbox", "Cloud-Ordner", "Dropbox-Desktopordner; Änderungen werden vom offiziellen Client übertragen.", "\uE753", FirstExisting(Path.Combine(userProfile, "Dropbox")), "Offizieller Dropbox-Client"),
            new StorageProviderOption("Apple iCloud Drive", "Cloud-Ordner", "iCloud für Windows stellt den Speicher als normalen Explorer-Ordner bereit.", "\uE753", FirstExisting(Path.Combine(userProfile, "iCloudDrive"), Path.Combine(userProfile, "iCloud Drive")), "Windows-Ordner"),
            new StorageProviderOption("Nextcloud", "Cloud / Server", "Nextcloud-Desktopordner über den offiziellen Sync-Client.", "\uE753", FirstExisting(Path.Combine(userProfile, "Nextcloud")), "Offizieller Nextcloud-Client"),
            new StorageProviderOption("Synology Drive", "Cloud / NAS", "Lokaler Synology-Drive-Ordner oder direkter Netzwerkpfad zum NAS.", "\uE968", FirstExisting(Path.Combine(userProfile, "SynologyDrive"), Path.Combine(userProfile, "Synology Drive")), "Ordner oder SMB"),
            new StorageProviderOption("Box", "Cloud-Ordner", "Box Drive stellt Team- und Cloud-Dateien im Windows Explorer bereit.", "\uE753", FirstExisting(Path.Combine(userProfile, "Box")), "Offizieller Box-Drive-Client"),
            new StorageProviderOption("Anderer Anbieter", "Cloud-Ordner", "Proton Drive, pCloud, MEGA und weitere Anbieter mit Windows-Ordner.", "\uE774", null, "Über Sync-Ordner sofort verfügbar")
        };
    }

    /// <summary>
    /// Skips null or blank entries and returns the first candidate that exists as a directory,
    /// otherwise null. Example: with no "Google Drive" folder but an existing "My Drive", the
    /// second path is returned.
    /// </summary>
    private static string? FirstExisting(params string?[] candidates)
        => candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
}
