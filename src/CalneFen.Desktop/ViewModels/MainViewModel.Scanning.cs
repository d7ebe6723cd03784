/*
 * Offers three ways to scan: the program's own scan window, the Windows scan or camera dialog
 * through the scan service, and the scanner maker's program together with a watched output folder.
 * Each way ends in CompleteScanAsync, which records the recent paths, sets the status and reloads
 * the documents. Vendor files arrive from VendorScanInboxService, are moved to the UI thread and
 * gathered by a debounce timer, and are then imported per target folder. Device availability is
 * first taken from the saved device and later merged with a device probe.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.Views;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Until the device probe has finished, the scanner commands stay enabled; after it, they need
    /// a detected device.
    /// </summary>
    private bool CanUseScanner() => CanMutate() && (IsScannerAvailable || !_imagingDeviceDetectionCompleted);

    private bool CanUseWiaScanner() => CanMutate() && (_wiaScannerAvailable || !_imagingDeviceDetectionCompleted);

    private bool CanUseCamera() => CanMutate() && (_cameraAvailable || !_imagingDeviceDetectionCompleted);

    /// <summary>FL Scan: the scan window with preview and page tools, saving into the scan target folder.</summary>
    private async Task AcquireAsync(bool camera)
    {
        // The license and a usable target folder are both checked before any window opens.
        if (!EnsureActiveLicense() || !TryResolveScanTarget(out var target)) return;
        var window = new FLScanWindow(_settings, _settingsService, _scanService, _scanPipelineService, target, camera)
        {
            Owner = Application.Current?.MainWindow
        };
        // Results are only taken when the window closes with true and actually produced files.
        if (window.ShowDialog() == true && window.OutputPaths.Count > 0)
        {
            await CompleteScanAsync(window.OutputPaths);
        }
    }

    /// <summary>The Windows scan or camera dialog, through the scan host program.</summary>
    private async Task AcquireViaWindowsAsync(bool camera)
    {
        if (!EnsureActiveLicense() || !TryResolveScanTarget(out var target)) return;
        IsBusy = true;
        StatusText = camera ? "Windows-Kameradialog ist geöffnet …" : "Windows-Scandialog ist geöffnet …";
        try
        {
            // Asks for WIA with the driver's own dialog, so the device settings come from that
            // dialog.
            var options = new ScanAcquisitionOptions
            {
                InterfacePreference = ScanInterfacePreference.Wia,
                ShowDriverUi = true,
                ColorMode = _settings.Scanner.DefaultColorMode
            };
            var result = await _scanService.ScanAsync(target, camera, _settings.Scanner.DefaultFormat, CancellationToken.None, string.Empty, options);
            if (!result.Success)
            {
                StatusText = result.Detail;
                // A scan the user cancelled only updates the status line, with no message box.
                if (!result.Cancelled) MessageBox.Show(result.Detail, "Scannen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A multi-file result is preferred; otherwise the single output path is wrapped in a
            // list.
            await CompleteScanAsync(result.OutputPaths ?? [result.OutputPath!]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, "Scannen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Starts the scanner maker's program; its new scans are imported from its output folder.</summary>
    private async Task LaunchScannerSoftwareAsync()
    {
        // The saved program is used if it can be launched; otherwise one detection run is tried,
        // and without a result the method returns silently.
        var program = _settings.Scanner.VendorProgramPath;
        if (!ScannerSoftwareDiscoveryService.IsLaunchableTarget(program))
        {
            program = (await DetectScannerSoftwareAsync(true))?.ExecutablePath ?? string.Empty;
            if (!ScannerSoftwareDiscoveryService.IsLaunchableTarget(program)) return;
        }

        if (!TryResolveScanTarget(out var target)) return;
        // Scans that arrive from the program are later imported into this target.
        _activeVendorScanTargetDirectory = target;
        var arguments = _settings.Scanner.VendorArguments.Trim();
        // The target is appended after a space, and Trim keeps empty arguments from leaving a
        // leading space.
        if (_settings.Scanner.PassCurrentFolderToVendor) arguments = (arguments + " " + QuoteArgument(target)).Trim();
        try
        {
            // Dispose only releases the Process object, not the program; Start may return null
            // with shell execute, hence the ?.
            Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = File.Exists(program) ? Path.GetDirectoryName(program) ?? string.Empty : string.Empty
            })?.Dispose();
            ConfigureVendorScanMonitoring();
            StatusText = "Scanner-App gestartet: " + ScannerProgramDisplayName(program);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, "Scanner-App nicht gestartet", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ConfigureVendorScanMonitoring()
    {
        var scanner = _settings.Scanner;
        // Monitoring needs both settings and a launchable program; otherwise any running watch is
        // stopped.
        if (!scanner.MonitorOutputFolder || !scanner.AutoImportVendorScans || !ScannerSoftwareDiscoveryService.IsLaunchableTarget(scanner.VendorProgramPath))
        {
            _vendorScanInboxService.Stop();
            return;
        }

        try
        {
            _vendorScanInboxService.Watch(ResolveVendorOutputFolder());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ScannerSoftwareStatus = "Scan-Ordner der Scanner-App wird nicht überwacht: " + ex.Message;
        }
    }

    /// <summary>
    /// FileReady arrives on a worker thread, so the work moves to the dispatcher. Keying by path
    /// makes a repeated report replace the earlier one, and restarting the timer postpones the
    /// import until the files stop arriving, so a batch of pages is imported together.
    /// </summary>
    private void OnVendorScanFileReady(object? sender, string path)
        => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Without a target from a launch in this session, the scan target is resolved again.
            _pendingVendorScans[path] = string.IsNullOrWhiteSpace(_activeVendorScanTargetDirectory)
                ? ResolveScanTargetDirectoryFast()
                : _activeVendorScanTargetDirectory;
            _vendorScanDebounce.Stop();
            _vendorScanDebounce.Start();
        });

    private void OnVendorScanWatchFailed(object? sender, string message)
        => Application.Current?.Dispatcher.BeginInvoke(() => ScannerSoftwareStatus = message);

    private async Task ImportVendorScansAsync(PendingVendorScan[] scans)
    {
        if (!EnsureActiveLicense()) return;
        var imported = new List<string>();
        try
        {
            // Scans are grouped by target folder, ignoring case, so each target gets one import
            // call.
            foreach (var group in scans.GroupBy(scan => scan.TargetDirectory, StringComparer.OrdinalIgnoreCase))
            {
                var target = EnsureScanTargetDirectory(group.Key);
                var sources = group.Select(scan => scan.Path).ToArray();
                imported.AddRange(await _libraryService.ImportAsync(sources, target, CancellationToken.None));
                // Only sources that the check accepts are deleted after their import.
                foreach (var source in sources.Where(source => ShouldRemoveManagedScannerInboxSource(source, target)))
                {
                    File.Delete(source);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Scan der Scanner-App konnte nicht übernommen werden: " + ex.Message;
        }

        if (imported.Count > 0) await CompleteScanAsync(imported);
    }

    private void SeedScannerAvailabilityFromSavedDevice()
    {
        var scanner = _settings.Scanner;
        // Seeding needs both a saved driver and a device id.
        if (scanner.PreferredDirectDeviceDriver is not { } driver || string.IsNullOrWhiteSpace(scanner.PreferredDirectDeviceId)) return;
        // The camera flag is passed on unchanged, so only the scanner side is seeded here.
        ApplyDetectedScannerDevices([new ScanDeviceDescriptor(driver, scanner.PreferredDirectDeviceId, scanner.PreferredDirectDeviceName)], _cameraAvailable);
        RefreshScannerAvailabilityState();
    }

    private async Task DetectImagingDevicesAsync()
    {
        try
        {
            // The probe is limited to 30 seconds; running out of time is ignored silently.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var availability = await _scanService.ProbeDevicesAsync(timeout.Token);
            var devices = (availability.Devices ?? []).ToArray();
            ApplyDetectedScannerDevices(devices, availability.CameraAvailable);
            // The flags are OR-ed, so availability that was already set, for example from the
            // saved device, is never turned off by the probe.
            _wiaScannerAvailable |= availability.WiaScannerAvailable;
            _twainScannerAvailable |= availability.TwainScannerAvailable;
            if (ChoosePreferredScanner(devices) is { } preferred) RememberPreferredScanner(preferred);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ScannerSoftwareStatus = "Geräteprüfung fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            // Detection counts as done even after a failure, so the commands then follow the
            // devices actually found.
            _imagingDeviceDetectionCompleted = true;
            RefreshScannerAvailabilityState();
        }
    }

    /// <summary>
    /// Errors are shown to the user and turned into false, so callers only need to check the
    /// result.
    /// </summary>
    private bool TryResolveScanTarget(out string target)
    {
        try
        {
            target = ResolveScanTargetDirectory();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(ex.Message, "Scan-Ziel nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Warning);
            target = string.Empty;
            return false;
        }
    }

    private async Task CompleteScanAsync(IReadOnlyList<string> paths)
    {
        // Recent scans are saved before the reload, so they are stored even if the reload fails.
        RememberRecent(_settings.RecentScanPaths, paths);
        StatusText = paths.Count == 1 ? "Scan gespeichert: " + Path.GetFileName(paths[0]) : $"{paths.Count:N0} Scan-Dateien gespeichert";
        await LoadDocumentsAsync();
    }
}
