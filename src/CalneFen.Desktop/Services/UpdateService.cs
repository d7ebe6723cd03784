/*
 * Tracks one update through a chain of state snapshots: a check against the manifest, an optional
 * download, then a guarded start of the setup. A successful check stores its result in _pending
 * and may go straight on to the download, which records the file path in _downloadedFile.
 * TryStartInstallation needs both fields plus the ReadyToInstall status, and hashes and
 * signature-checks the file again before starting it. Every change goes through SetState, which
 * replaces Current and raises StateChanged, so listeners read Current after the event.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using CalneFen.Desktop.Models;
using CalnoRex.UpdateClient;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Checks for a new version, downloads it into the app data updates folder (SHA-256 checked) and starts
/// the setup only when its hash still matches and Windows accepts its Authenticode signature.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Automatic checks are skipped while the last successful check is younger than this; a forced
    /// check ignores it.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    private readonly AppPaths _paths;
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly UpdateClient _client;
    private readonly object _stateGate = new();
    /// <summary>
    /// The result of the latest check that found an update; its Sha256 is compared again just
    /// before the setup is started.
    /// </summary>
    private UpdateCheckResult? _pending;
    /// <summary>
    /// Null until a download succeeds; a new check result clears it so an older file is never
    /// paired with a newer manifest entry.
    /// </summary>
    private string? _downloadedFile;

    public UpdateService(AppPaths paths, AppSettings settings, SettingsService settingsService)
        : this(paths, settings, settingsService, UpdateClient.DefaultManifestUri)
    {
    }

    public UpdateService(AppPaths paths, AppSettings settings, SettingsService settingsService, Uri manifestUri)
    {
        _paths = paths;
        _settings = settings;
        _settingsService = settingsService;
        // HttpClient.Timeout limits each request as a whole, so the ten minutes must cover the
        // full setup download.
        _client = new UpdateClient(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, manifestUri);
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        // Version.Build is -1 when the assembly version has only two parts, so Math.Max turns 2.3
        // into "2.3.0".
        CurrentVersion = $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        Current = new AppUpdateSnapshot(AppUpdateStatus.Idle, CurrentVersion, false, string.Empty, "Keine Updateprüfung", string.Empty);
    }

    public string CurrentVersion { get; }
    public AppUpdateSnapshot Current { get; private set; }
    public event EventHandler? StateChanged;

    public async Task CheckForUpdatesAsync(bool force = false)
    {
        // A check or download already in progress makes every further call return, even a forced
        // one.
        if (Current.Status is AppUpdateStatus.Checking or AppUpdateStatus.Downloading) return;
        // For example, a last check 20 hours ago skips the automatic check, while one 25 hours ago
        // lets it run.
        if (!force && (!_settings.Updates.CheckAutomatically
                       || (_settings.Updates.LastCheckUtc is { } last && DateTimeOffset.UtcNow - last < CheckInterval)))
        {
            return;
        }

        SetState(Current with { Status = AppUpdateStatus.Checking, Title = "Suche nach Updates …", Detail = string.Empty });
        var result = await _client.CheckAsync(CurrentVersion, CancellationToken.None).ConfigureAwait(false);
        if (!result.Success)
        {
            SetState(Current with { Status = AppUpdateStatus.Error, Title = "Updateprüfung fehlgeschlagen", Detail = result.Message });
            return;
        }

        // The timestamp is saved only after a successful check, so a failed check is tried again
        // on the next start.
        _settings.Updates.LastCheckUtc = DateTimeOffset.UtcNow;
        _settingsService.Save(_settings);
        if (!result.UpdateAvailable)
        {
            // A fresh snapshot instead of a `with` copy drops the notes and the mandatory flag of
            // an earlier result.
            SetState(new AppUpdateSnapshot(AppUpdateStatus.Current, CurrentVersion, false, string.Empty, result.Message, "Version " + CurrentVersion));
            return;
        }

        _pending = result;
        _downloadedFile = null;
        SetState(new AppUpdateSnapshot(AppUpdateStatus.Available, result.LatestVersion, result.Mandatory, result.Notes, result.Message,
            result.Mandatory ? "Dieses Update ist erforderlich." : "Installiert ist Version " + CurrentVersion + "."));
        // The download is awaited here, so an automatic check completes only after the download
        // has finished or failed.
        if (_settings.Updates.DownloadAutomatically) await DownloadCurrentUpdateAsync().ConfigureAwait(false);
    }

    public async Task DownloadCurrentUpdateAsync()
    {
        // An Error status still lets a download run again; a running or finished download is not
        // repeated.
        if (_pending is not { } update || Current.Status is AppUpdateStatus.Downloading or AppUpdateStatus.ReadyToInstall) return;
        SetState(Current with { Status = AppUpdateStatus.Downloading, Title = $"DokumentenPilot {update.LatestVersion} wird geladen", Detail = "0 %", Progress = 0 });
        // Reports are fractions from 0 to 1, so 0.42 shows as 42 percent. Progress<T> may deliver
        // them later on another thread, and the status check under the lock keeps a late report
        // from overwriting the final state.
        var progress = new Progress<double>(value =>
        {
            lock (_stateGate) if (Current.Status == AppUpdateStatus.Downloading) SetState(Current with { Detail = $"{value:P0}", Progress = value });
        });
        var result = await _client.DownloadAsync(update, _paths.UpdateDirectory, progress, CancellationToken.None).ConfigureAwait(false);
        if (!result.Success)
        {
            lock (_stateGate) SetState(Current with { Status = AppUpdateStatus.Error, Title = "Update nicht geladen", Detail = result.Message });
            return;
        }

        _downloadedFile = result.FilePath;
        lock (_stateGate) SetState(Current with { Status = AppUpdateStatus.ReadyToInstall, Title = $"DokumentenPilot {update.LatestVersion} ist bereit", Detail = result.Message, Progress = 1 });
    }

    public bool TryStartInstallation(out string error)
    {
        error = string.Empty;
        // Every part of the chain must still hold: the ready status, the check result, the path
        // and the file on disk.
        if (Current.Status != AppUpdateStatus.ReadyToInstall || _pending is null || _downloadedFile is null || !File.Exists(_downloadedFile))
        {
            error = "Es liegt kein geprüftes Update zur Installation bereit.";
            return false;
        }

        using (var stream = File.OpenRead(_downloadedFile))
        {
            // ToHexString produces uppercase hex, so the hash from the manifest is compared
            // without regard to case.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(_pending.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                error = "Die Update-Datei wurde nach dem Download verändert und wird nicht gestartet.";
                return false;
            }
        }

        // The verifier's message becomes the error text returned to the caller.
        if (!AuthenticodeVerifier.Verify(_downloadedFile, out error)) return false;
        try
        {
            // With shell execute, Windows opens the file as it would on a double-click, including
            // any elevation prompt for the setup.
            Process.Start(new ProcessStartInfo(_downloadedFile) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            error = "Das Update-Setup konnte nicht gestartet werden: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// This method takes no lock itself; during a download the callers hold _stateGate around it.
    /// </summary>
    private void SetState(AppUpdateSnapshot snapshot)
    {
        Current = snapshot;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
