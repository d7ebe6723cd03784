/*
 * Tracks which scanner interfaces and cameras were detected and keeps the scanner status text and
 * the scan commands in line with them. ApplyDetectedScannerDevices sets per-driver flags, which
 * RefreshScannerAvailabilityState and DetectScannerSoftwareAsync read when they compose status
 * messages. ChoosePreferredScanner and RememberPreferredScanner work as a pair: the device
 * remembered in the scanner settings wins the next choice, and otherwise a driver ranking decides.
 * DetectScannerSoftwareAsync searches for a vendor scanner app under a time limit, uses a running
 * flag to reject a second search while one is active, and saves a found app to the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    private void ApplyDetectedScannerDevices(IEnumerable<ScanDeviceDescriptor> devices, bool cameraAvailable)
    {
        // The sequence is materialized once, so the three Any checks do not enumerate the source
        // three times.
        var deviceList = devices.ToArray();
        // Each flag is true when at least one device uses that driver; an empty device list clears
        // all three.
        _wiaScannerAvailable = deviceList.Any(static device => device.Driver == ScanDriverKind.Wia);
        _twainScannerAvailable = deviceList.Any(static device => device.Driver == ScanDriverKind.Twain);
        _esclScannerAvailable = deviceList.Any(static device => device.Driver == ScanDriverKind.Escl);
        _cameraAvailable = cameraAvailable;
    }

    private ScanDeviceDescriptor? ChoosePreferredScanner(IEnumerable<ScanDeviceDescriptor> devices)
    {
        var deviceList = devices.ToArray();
        if (deviceList.Length == 0)
            return null;

        // A remembered device must have the same driver and match either the stored id (ordinal,
        // case-insensitive) or the stored name (current culture, case-insensitive). Blank stored
        // values never match.
        var preferred = deviceList.FirstOrDefault(device =>
            _settings.Scanner.PreferredDirectDeviceDriver == device.Driver &&
            ((!string.IsNullOrWhiteSpace(_settings.Scanner.PreferredDirectDeviceId) &&
              device.Id.Equals(_settings.Scanner.PreferredDirectDeviceId, StringComparison.OrdinalIgnoreCase)) ||
             (!string.IsNullOrWhiteSpace(_settings.Scanner.PreferredDirectDeviceName) &&
              device.Name.Equals(_settings.Scanner.PreferredDirectDeviceName, StringComparison.CurrentCultureIgnoreCase))));
        if (preferred is not null)
            return preferred;

        // Without a remembered match, WIA ranks first, TWAIN second and every other driver third,
        // with ties broken by name. Example: TWAIN "Alpha" and WIA "Zeta" yields WIA "Zeta".
        return deviceList
            .OrderBy(static device => device.Driver == ScanDriverKind.Wia ? 0 : device.Driver == ScanDriverKind.Twain ? 1 : 2)
            .ThenBy(static device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .First();
    }

    private void RememberPreferredScanner(ScanDeviceDescriptor device)
    {
        var scanner = _settings.Scanner;
        // If driver, id and name are all unchanged, nothing is written, so the settings file is
        // not saved again for the same device.
        if (scanner.PreferredDirectDeviceDriver == device.Driver &&
            scanner.PreferredDirectDeviceId.Equals(device.Id, StringComparison.OrdinalIgnoreCase) &&
            scanner.PreferredDirectDeviceName.Equals(device.Name, StringComparison.CurrentCultureIgnoreCase))
        {
            return;
        }

        scanner.PreferredDirectDeviceDriver = device.Driver;
        scanner.PreferredDirectDeviceId = device.Id;
        scanner.PreferredDirectDeviceName = device.Name;
        // For a TWAIN device, the name is also stored as the preferred TWAIN source.
        if (device.Driver == ScanDriverKind.Twain)
            scanner.PreferredTwainSource = device.Name;
        _settingsService.Save(_settings);
    }

    private void RefreshScannerAvailabilityState()
    {
        OnPropertyChanged(nameof(IsScannerAvailable));
        OnPropertyChanged(nameof(IsScannerUnavailable));
        OnPropertyChanged(nameof(IsWiaScannerAvailable));
        OnPropertyChanged(nameof(IsTwainScannerAvailable));
        OnPropertyChanged(nameof(IsCameraAvailable));
        OnPropertyChanged(nameof(IsCameraUnavailable));
        // The scan commands re-evaluate CanExecute so the toolbar follows the new availability
        // flags.
        ScanCommand.RaiseCanExecuteChanged();
        WiaScanCommand.RaiseCanExecuteChanged();
        CameraCommand.RaiseCanExecuteChanged();

        // Before device detection has completed, the status text is left as it is and only the
        // notifications above fire.
        if (_imagingDeviceDetectionCompleted)
        {
            if (!IsScannerAvailable)
            {
                ScannerSoftwareStatus = _cameraAvailable
                    ? "Kein Scanner erkannt · Kamera oder Handyübertragung verwenden"
                    : "Kein Scanner/Kamera erkannt · Handyübertragung verwenden";
            }
            else if (_wiaScannerAvailable || _twainScannerAvailable || _esclScannerAvailable)
            {
                // Lists the drivers found, joined with " + ". Example: WIA and eSCL give "WIA +
                // eSCL". If a scanner is available but none of the three flags is set, the status
                // stays unchanged.
                var drivers = new List<string>();
                if (_wiaScannerAvailable) drivers.Add("WIA");
                if (_twainScannerAvailable) drivers.Add("TWAIN");
                if (_esclScannerAvailable) drivers.Add("eSCL");
                ScannerSoftwareStatus = "FL Scan direkt bereit: " + string.Join(" + ", drivers);
            }
        }
    }

    private async Task<InstalledScannerSoftware?> DetectScannerSoftwareAsync(bool showResult)
    {
        // A second call while a search is running returns null at once, without changing the
        // status.
        if (_isScannerDetectionRunning)
            return null;

        _isScannerDetectionRunning = true;
        ScannerSoftwareStatus = "Scanner-Software wird gesucht …";
        // The detect command re-queries CanExecute, which can now read the running flag.
        DetectScannerSoftwareCommand.RaiseCanExecuteChanged();
        // Both variables are declared outside try so that finally can decide whether the token
        // source may be disposed.
        CancellationTokenSource? detectionCancellation = null;
        Task<IReadOnlyList<InstalledScannerSoftware>>? detectionTask = null;
        try
        {
            detectionCancellation = new CancellationTokenSource();
            // Die Erkennung hat eine harte 20-Sek.-Grenze.
            detectionTask = _scannerSoftwareDiscoveryService.DetectAsync(detectionCancellation.Token);
            var completedTask = await Task.WhenAny(detectionTask, Task.Delay(TimeSpan.FromSeconds(20)));
            // The delay finished first, so the search is treated as timed out.
            if (completedTask != detectionTask)
            {
                detectionCancellation.Cancel();
                // The abandoned task keeps running. This continuation reads its exception so that
                // it is observed, and disposes the token source only once the task has finished.
                detectionTask.ContinueWith(
                    task =>
                    {
                        _ = task.Exception;
                        detectionCancellation.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // The timeout message considers only WIA and TWAIN and then the camera; eSCL does
                // not affect it.
                ScannerSoftwareStatus = _wiaScannerAvailable || _twainScannerAvailable
                    ? "Scanner-Software-Suche beendet · interner WIA/TWAIN-Scanner ist verfügbar"
                    : _cameraAvailable
                        ? "Scanner-Software-Suche beendet · kein Scanner erkannt · Kamera/Handy verwenden"
                        : "Scanner-Software-Suche beendet · kein Scanner erkannt · Handyübertragung verwenden";
                if (showResult)
                    MessageBox.Show(ScannerSoftwareStatus, "Scanner-Software", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            var installed = await detectionTask;
            var configuredPath = _settings.Scanner.VendorProgramPath;
            // A configured path counts as manually chosen only if it can be launched and is not
            // the Windows scan target.
            var hasManualPath = ScannerSoftwareDiscoveryService.IsLaunchableTarget(configuredPath) &&
                                !ScannerSoftwareDiscoveryService.IsWindowsScanTarget(configuredPath, _settings.Scanner.VendorProgramName);
            var manual = hasManualPath ? installed.FirstOrDefault(item => item.ExecutablePath.Equals(configuredPath, StringComparison.OrdinalIgnoreCase)) : null;
            // A manually chosen app that the search did not find is kept. The status shows it as
            // manual, and the settings are left unchanged.
            if (hasManualPath && manual is null)
            {
                RefreshScannerAvailabilityState();
                ScannerSoftwareStatus = "Scanner-App: " + ScannerProgramDisplayName(configuredPath) + " (manuell gewählt)";
                if (showResult) StatusText = ScannerSoftwareStatus;
                return null;
            }
            // A detected manual app is used directly; otherwise the discovery service picks from
            // the detected list.
            var selected = manual ?? _scannerSoftwareDiscoveryService.ChooseBest(installed, hasManualPath ? configuredPath : null);
            if (selected is null)
            {
                RefreshScannerAvailabilityState();
                // Extra text appears only for WIA or TWAIN; availability through other means keeps
                // the status that the refresh just set.
                if (IsScannerAvailable &&
                    (_wiaScannerAvailable || _twainScannerAvailable))
                {
                    ScannerSoftwareStatus = "Keine Hersteller-App erkannt · FL Scan ist über WIA/TWAIN verfügbar";
                }

                if (showResult)
                {
                    var interfaceText = _wiaScannerAvailable || _twainScannerAvailable
                        ? "Ein interner WIA-/TWAIN-Scanner ist verfügbar. Eine Hersteller-App ist dafür nicht erforderlich."
                        : _cameraAvailable
                            ? "Es wurde auch kein Windows-WIA-Scanner erkannt. Verwende die Kamera oder die Handyübertragung."
                            : "Es wurde auch kein Windows-WIA-Scanner erkannt. Verwende die Handyübertragung oder richte später einen Scanner ein.";
                    MessageBox.Show(
                        "DokumentenPilot hat kein eindeutig startbares Scannerprogramm gefunden. " + interfaceText,
                        "Scanner-Software",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return null;
            }

            // The chosen app is saved, and the launch command re-checks whether it can run.
            _settings.Scanner.VendorProgramPath = selected.ExecutablePath;
            _settings.Scanner.VendorProgramName = selected.DisplayName;
            _settingsService.Save(_settings);
            LaunchScannerSoftwareCommand.RaiseCanExecuteChanged();

            RefreshScannerAvailabilityState();
            ScannerSoftwareStatus = "Scanner-App erkannt: " + selected.DisplayName;
            if (showResult)
                StatusText = ScannerSoftwareStatus;
            return selected;
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the status is rebuilt from the saved settings and no app is
            // returned.
            UpdateScannerSoftwareStatusForCurrentSettings();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are handled here; any other exception propagates after
            // finally runs.
            ScannerSoftwareStatus = "Scanner-Suche konnte nicht vollständig ausgeführt werden";
            if (showResult)
                MessageBox.Show(ex.Message, "Scanner-Erkennung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally
        {
            // The token source is disposed here only if the task never started or has already
            // finished; a still-running task's source is left to its continuation.
            if (detectionTask is null || detectionTask.IsCompleted)
                detectionCancellation?.Dispose();
            // The running flag is reset on every path, including early returns and exceptions, so
            // a later search can start.
            _isScannerDetectionRunning = false;
            DetectScannerSoftwareCommand.RaiseCanExecuteChanged();
        }
    }

    private void UpdateScannerSoftwareStatusForCurrentSettings()
    {
        var configuredPath = _settings.Scanner.VendorProgramPath;
        // Uses the same manual-path test as DetectScannerSoftwareAsync, so both methods agree on
        // what counts as a configured app.
        var hasConfiguredPath = ScannerSoftwareDiscoveryService.IsLaunchableTarget(configuredPath) &&
                                !ScannerSoftwareDiscoveryService.IsWindowsScanTarget(configuredPath, _settings.Scanner.VendorProgramName);
        ScannerSoftwareStatus = hasConfiguredPath
            ? "Scanner-App: " + ScannerProgramDisplayName(configuredPath)
            : _settings.Scanner.AutoDetectVendorSoftware
                ? "Scanner-Software wird automatisch gesucht"
                : "Automatische Scanner-Suche ist ausgeschaltet";
        RefreshScannerAvailabilityState();
    }

    private string ScannerProgramDisplayName(string programPath)
    {
        // Falls back to the file name without its extension. Example: a path ending in scan.exe
        // with a blank stored name shows "scan".
        return string.IsNullOrWhiteSpace(_settings.Scanner.VendorProgramName)
            ? Path.GetFileNameWithoutExtension(programPath)
            : _settings.Scanner.VendorProgramName;
    }

    /// <summary>
    /// Wraps a value in double quotes for a command line and escapes each embedded quote as \".
    /// Null, empty or whitespace-only input becomes an empty pair of quotes. Example: C:\Scans\
    /// becomes "C:\Scans\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // Trailing backslashes are doubled, so that they do not escape the closing quote.
        return string.IsNullOrWhiteSpace(value)
            ? "\"\""
            : "\"" + value.Replace("\"", "\\\"") + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
    }
}
