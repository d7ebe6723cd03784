/*
 * Runs one scan or camera capture for the caller inside a WPF window, from picking the device
 * through staging pages to writing the finished files. The constructor fills the option combos
 * from the saved scanner settings and pre-registers the last-used scanner. After the first paint,
 * a background step checks the target folder and probes the drivers one after another. Each probe
 * result goes through MergeDevices into _knownDevices and is rebuilt into _availability, which
 * feeds the device combo. Scanning goes through ScanPipelineService, and its per-page callbacks
 * are marshalled to the UI thread into OnPageAcquired, which mirrors the session's PagePaths in
 * _pages. The user can then rotate, delete or reorder pages before Save commits them, and _busy
 * together with SetBusy keeps a second operation from starting in the meantime.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

public partial class FLScanWindow : Window
{
    /// <summary>
    /// Shared with the caller and changed in place: DeviceCombo selection and
    /// PersistSelectedDefaults write into it, but it is written to disk only when _persistSettings
    /// is true.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly ScanService _scanService;
    private readonly ScanPipelineService _pipeline;
    /// <summary>
    /// Always an absolute path, because the constructor runs it through GetFullPath; the label, the
    /// folder check and the commit all use this same value.
    /// </summary>
    private readonly string _targetDirectory;
    /// <summary>
    /// Camera mode skips scanner discovery, keys readiness off _availability.CameraAvailable, and
    /// keeps the scanner-only controls disabled in SetBusy.
    /// </summary>
    private readonly bool _camera;
    private readonly bool _persistSettings;
    /// <summary>
    /// Window-lifetime token: it is cancelled on Closing and by Cancel while busy, it is the parent
    /// of every linked discovery and preview source, and it is disposed in Closed.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Bound to PagesList; kept in the same order as _session.PagePaths, either rebuilt fully by
    /// RefreshPageList or patched per page by OnPageAcquired.
    /// </summary>
    private readonly ObservableCollection<FLScanPageItem> _pages = new();
    /// <summary>
    /// Taken at construction so the first ContentRendered can show how long the window took to
    /// appear.
    /// </summary>
    private readonly long _windowCreatedTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Unique per (Driver, Id compared case-insensitively) and kept sorted WIA, TWAIN, eSCL, then
    /// by name; every availability snapshot is built from this list.
    /// </summary>
    private readonly List<ScanDeviceDescriptor> _knownDevices = new();
    /// <summary>
    /// Makes the startup work in the ContentRendered handler run once, even if the event fires
    /// again.
    /// </summary>
    private bool _contentRendered;
    /// <summary>
    /// Replaced at the start of each discovery run and cancelled when a scan, preview or page
    /// append starts, so a driver probe does not compete with an acquisition.
    /// </summary>
    private CancellationTokenSource? _discoveryCts;
    /// <summary>
    /// Null until the first scan returns or OnPageAcquired adopts the session the pipeline is
    /// filling.
    /// </summary>
    private ScanPipelineSession? _session;
    /// <summary>
    /// Stays null until the first merge or camera probe; RefreshDeviceCombo does nothing while it
    /// is null.
    /// </summary>
    private ImagingDeviceAvailability? _availability;
    /// <summary>
    /// Set only after a successful commit, so Closing leaves the saved session alone instead of
    /// passing it to CancelSession.
    /// </summary>
    private bool _committed;
    /// <summary>
    /// Re-entrancy guard checked by every action handler; only SetBusy changes it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keeps a second camera refresh from starting and keeps the refresh button disabled when
    /// SetBusy(false) runs during a probe.
    /// </summary>
    private bool _deviceDiscoveryRunning;

    /// <summary>
    /// Stays empty unless Save succeeds, so a caller can tell a cancelled dialog from a saved one.
    /// </summary>
    public IReadOnlyList<string> OutputPaths { get; private set; } = Array.Empty<string>();

    public FLScanWindow(
        AppSettings settings,
        SettingsService settingsService,
        ScanService scanService,
        ScanPipelineService pipeline,
        string targetDirectory,
        bool camera,
        bool persistSettings = true)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        _scanService = scanService;
        _pipeline = pipeline;
        // Normalises relative input once; an invalid path throws here, before the window is shown.
        _targetDirectory = System.IO.Path.GetFullPath(targetDirectory);
        _camera = camera;
        _persistSettings = persistSettings;
        // The list binds to the collection instance itself, so _pages is only ever cleared and
        // refilled, never reassigned.
        PagesList.ItemsSource = _pages;
        TargetFolderBox.Text = _targetDirectory;
        TargetFolderText.Text = _targetDirectory;

        // Each option pairs a German label with an enum value, and the selection below matches by
        // that value; a setting with no matching option leaves the combo empty, and BuildOptions
        // then uses its fallback.
        InterfaceCombo.ItemsSource = new[]
        {
            new ScanInterfacePreferenceOption("Automatisch – WIA, TWAIN, Netzwerk", ScanInterfacePreference.Auto),
            new ScanInterfacePreferenceOption("WIA", ScanInterfacePreference.Wia),
            new ScanInterfacePreferenceOption("TWAIN", ScanInterfacePreference.Twain),
            new ScanInterfacePreferenceOption("eSCL / Netzwerk", ScanInterfacePreference.Escl)
        };
        InterfaceCombo.SelectedValue = settings.Scanner.DefaultInterfacePreference;

        SourceKindCombo.ItemsSource = new[]
        {
            new ScanSourceKindOption("Automatisch", ScanSourceKind.Auto),
            new ScanSourceKindOption("Flachbett", ScanSourceKind.Flatbed),
            new ScanSourceKindOption("Dokumenteneinzug / ADF", ScanSourceKind.Feeder)
        };
        SourceKindCombo.SelectedValue = settings.Scanner.DefaultSourceKind;

        DpiCombo.ItemsSource = new[] { 150, 200, 300, 400, 600 };
        // Only the listed DPI values are accepted; a saved value such as 250 is not in the array
        // and falls back to 300.
        DpiCombo.SelectedItem = new[] { 150, 200, 300, 400, 600 }.Contains(settings.Scanner.DefaultDpi)
            ? settings.Scanner.DefaultDpi
            : 300;
        ColorModeCombo.ItemsSource = new[]
        {
            new ScanColorModeOption("Farbe", ScanColorMode.Color),
            new ScanColorModeOption("Graustufen", ScanColorMode.Grayscale),
            new ScanColorModeOption("Schwarzweiß", ScanColorMode.BlackWhite)
        };
        ColorModeCombo.SelectedValue = settings.Scanner.DefaultColorMode;

        PageSizeCombo.ItemsSource = new[]
        {
            new ScanPageSizeOption("Automatisch / voller Scanbereich", ScanPageSizeKind.Auto),
            new ScanPageSizeOption("A4", ScanPageSizeKind.A4),
            new ScanPageSizeOption("A5", ScanPageSizeKind.A5),
            new ScanPageSizeOption("Letter", ScanPageSizeKind.Letter),
            new ScanPageSizeOption("Legal", ScanPageSizeKind.Legal)
        };
        PageSizeCombo.SelectedValue = settings.Scanner.DefaultPageSize;

        OutputFormatCombo.ItemsSource = new[]
        {
            new ScanOutputFormatOption("PDF – ein Dokument", ScanOutputFormat.Pdf, ".pdf"),
            new ScanOutputFormatOption("JPEG", ScanOutputFormat.Jpeg, ".jpg"),
            new ScanOutputFormatOption("PNG", ScanOutputFormat.Png, ".png"),
            new ScanOutputFormatOption("TIFF", ScanOutputFormat.Tiff, ".tif"),
            new ScanOutputFormatOption("BMP", ScanOutputFormat.Bmp, ".bmp")
        };
        OutputFormatCombo.SelectedValue = settings.Scanner.DefaultFormat;
        DuplexCheckBox.IsChecked = settings.Scanner.DefaultDuplex;
        DriverUiCheckBox.IsChecked = settings.Scanner.ShowTwainDriverUi;
        // The file-name prompt stays hidden until a scan finishes with PromptForFileNameAfterScan
        // switched on.
        FileNamePanel.Visibility = Visibility.Collapsed;
        // Shows the amber shell-ready state before any driver is touched.
        SetScannerLiveState(
            ScannerLiveState.ShellReady,
            "SOFORT BEREIT",
            "FL Scan Oberfläche ist aktiv · kein Treiber blockiert den Start");
        // Seeding inside the constructor makes the last scanner selectable on the first paint,
        // before any probe has run.
        SeedPreferredDevice();
        ContentRendered += (_, _) =>
        {
            if (_contentRendered)
            {
                return;
            }

            _contentRendered = true;
            var elapsed = Stopwatch.GetElapsedTime(_windowCreatedTimestamp);
            // Example: 0.4 ms gives "UI 1 ms" because of Math.Max(1, …), and 1234 ms gives "UI 1.2
            // s" with the current culture's decimal separator.
            StartupLatencyText.Text = elapsed.TotalMilliseconds < 1000
                ? $"UI {Math.Max(1, (int)elapsed.TotalMilliseconds)} ms"
                : $"UI {elapsed.TotalSeconds:0.0} s";
            // The task is discarded so the render handler returns at once; discovery then
            // continues on the UI thread between awaits.
            _ = StartAfterFirstPaintAsync();
        };
        // Cancels discovery and every running operation; an uncommitted session, including one
        // that only holds staged pages, goes to CancelSession, while a committed one is left as it
        // is.
        Closing += (_, _) =>
        {
            _discoveryCts?.Cancel();
            _cancellation.Cancel();
            if (!_committed)
            {
                _pipeline.CancelSession(_session);
            }
        };
        // Disposal waits until Closed, so nothing disposes these sources while Closing is still
        // cancelling them.
        Closed += (_, _) =>
        {
            _discoveryCts?.Dispose();
            _cancellation.Dispose();
        };
    }

    /// <summary>
    /// Taken from the commit result; the open-document and open-folder buttons do nothing while it
    /// is empty.
    /// </summary>
    public string? PrimaryOutputPath { get; private set; }

    private async Task StartAfterFirstPaintAsync()
    {
        // Let cached scanner state and the interface paint first. Filesystem,
        // driver and network probes below run after that and never own the UI.
        await Task.Delay(80);
        // Not awaited, so the folder check runs alongside discovery and a slow network share
        // cannot hold up the device list.
        _ = ValidateTargetFolderInBackgroundAsync();
        await StartInitialDeviceDiscoveryAsync();
    }

    /// <summary>
    /// Turns a state into one colour, applied to the LED, a translucent halo and the glow, and
    /// pulses the halo only while work is in progress; Error and any unlisted state fall through to
    /// red.
    /// </summary>
    private void SetScannerLiveState(ScannerLiveState state, string title, string detail)
    {
        var color = state switch
        {
            ScannerLiveState.Ready or ScannerLiveState.PreviewReady => Color.FromRgb(58, 166, 93),
            ScannerLiveState.Scanning => Color.FromRgb(46, 126, 214),
            ScannerLiveState.Previewing => Color.FromRgb(22, 154, 173),
            ScannerLiveState.Saving => Color.FromRgb(116, 86, 196),
            ScannerLiveState.ShellReady or ScannerLiveState.Checking or ScannerLiveState.Waiting => Color.FromRgb(224, 156, 47),
            ScannerLiveState.Offline => Color.FromRgb(132, 132, 132),
            _ => Color.FromRgb(207, 72, 72)
        };

        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and is not tracked for changes.
        brush.Freeze();
        ScannerStatusLed.Fill = brush;
        // The halo uses the same colour at alpha 72 of 255, roughly 28 % opacity.
        ScannerStatusHalo.Fill = new SolidColorBrush(Color.FromArgb(72, color.R, color.G, color.B));
        ScannerStatusGlow.Color = color;
        ScannerStateText.Text = title;
        ScannerStateDetailText.Text = detail;

        // Do not leave an old checking animation running after a state change.
        ScannerStatusLed.BeginAnimation(UIElement.OpacityProperty, null);
        ScannerStatusHalo.BeginAnimation(UIElement.OpacityProperty, null);
        // Ready, PreviewReady, ShellReady, Offline and Error are shown still; every other state
        // pulses.
        var active = state is ScannerLiveState.Checking or ScannerLiveState.Scanning
            or ScannerLiveState.Previewing or ScannerLiveState.Saving or ScannerLiveState.Waiting;
        if (active)
        {
            // The opacity goes from 0.35 to 1 over 650 ms and back, so one full pulse lasts 1.3 s
            // and repeats until the next state change clears it.
            var pulse = new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(650))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            ScannerStatusHalo.BeginAnimation(UIElement.OpacityProperty, pulse);
        }
        else
        {
            // After the animations are removed, the local values set here decide the still look.
            ScannerStatusLed.Opacity = 1;
            ScannerStatusHalo.Opacity = 0.35;
        }
    }

    /// <summary>
    /// Falls back to PDF when nothing is selected, so the name suggestion and the commit always get
    /// a format.
    /// </summary>
    private ScanOutputFormat SelectedFormat => OutputFormatCombo.SelectedValue is ScanOutputFormat format
        ? format
        : ScanOutputFormat.Pdf;

    /// <summary>
    /// Builds a descriptor from the saved preferred-device fields and merges it, so Scan is usable
    /// before any probe confirms the device.
    /// </summary>
    private void SeedPreferredDevice()
    {
        // Seeding is skipped in camera mode and whenever the saved Id or driver is missing,
        // because without them a probe result can never replace the descriptor.
        if (_camera
            || string.IsNullOrWhiteSpace(_settings.Scanner.PreferredDirectDeviceId)
            || _settings.Scanner.PreferredDirectDeviceDriver is null)
        {
            return;
        }

        // Name fallback order: the saved device name, then the saved TWAIN source name, then a
        // generic label.
        var name = !string.IsNullOrWhiteSpace(_settings.Scanner.PreferredDirectDeviceName)
            ? _settings.Scanner.PreferredDirectDeviceName.Trim()
            : !string.IsNullOrWhiteSpace(_settings.Scanner.PreferredTwainSource)
                ? _settings.Scanner.PreferredTwainSource.Trim()
                : "Zuletzt verwendeter Scanner";
        var cached = new ScanDeviceDescriptor(
            _settings.Scanner.PreferredDirectDeviceDriver.Value,
            _settings.Scanner.PreferredDirectDeviceId.Trim(),
            name);

        // Make the previous scanner usable immediately. Discovery still runs in
        // the background and will replace this cached descriptor with the live one.
        MergeDevices(new[] { cached });
        // This also rebuilds the combo, which selects the cached device, and so enables Scan and
        // Preview.
        ApplyScannerAvailability("Zuletzt verwendeter Scanner ist sofort verfügbar · Geräteprüfung läuft im Hintergrund.");
        DeviceStatusBadge.Text = cached.DisplayTitle;
        SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", cached.Name + " · " + cached.DriverTitle + " · Hintergrundcheck läuft");
    }

    private async Task StartInitialDeviceDiscoveryAsync()
    {
        // Yields so the caller's continuation returns before the driver work starts.
        await Task.Yield();

        if (_camera)
        {
            await RefreshCameraAsync();
            return;
        }

        // A seeded device means the preferred-device fields were complete; then only that device's
        // driver is probed instead of running a full discovery.
        if (_knownDevices.Count > 0)
        {
            AcquisitionStatusText.Text = "Schnellstart aktiv: der zuletzt verwendete Scanner kann sofort benutzt werden. Verbindung wird parallel bestätigt.";
            FooterStatusText.Text = AcquisitionStatusText.Text;
            // Scan is enabled before the probe confirms the device; a scan started now cancels the
            // check through _discoveryCts.
            ScanButton.IsEnabled = true;
            var cached = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
            SetScannerLiveState(
                ScannerLiveState.Checking,
                "SCHNELLSTART",
                cached is null ? "Gespeicherter Scanner verfügbar · Verbindung wird bestätigt" : cached.Name + " · " + cached.DriverTitle + " · Live-Check im Hintergrund");
            _discoveryCts?.Cancel();
            _discoveryCts?.Dispose();
            // Linked to the window token, so closing the window also stops this check.
            _discoveryCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
            await VerifyCachedDeviceAsync(cached, _discoveryCts.Token);
            return;
        }

        SetScannerLiveState(ScannerLiveState.Checking, "GERÄTECHECK", "WIA zuerst · danach TWAIN/eSCL im Hintergrund");
        await DiscoverScannersProgressivelyAsync(clearExisting: false);
    }

    /// <summary>
    /// Probes only the cached device's driver and looks for a device with the same Id (ordinal,
    /// case-insensitive) or the same name (current culture, case-insensitive).
    /// </summary>
    private async Task VerifyCachedDeviceAsync(ScanDeviceDescriptor? cached, CancellationToken cancellationToken)
    {
        if (cached is null)
        {
            return;
        }

        try
        {
            var devices = await _scanService.ProbeScannerDriverAsync(cached.Driver, cancellationToken);
            var exact = devices.FirstOrDefault(device =>
                device.Id.Equals(cached.Id, StringComparison.OrdinalIgnoreCase)
                || device.Name.Equals(cached.Name, StringComparison.CurrentCultureIgnoreCase));
            if (exact is not null)
            {
                // All devices from that driver are merged, not just the match; because merging is
                // keyed on driver plus Id, a live entry with the same Id replaces the cached one,
                // while a match found only by name stays next to it.
                MergeDevices(devices);
                SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", exact.Name + " · " + exact.DriverTitle + " · Verbindung bestätigt");
                AcquisitionStatusText.Text = "Scanner-Verbindung bestätigt · bereit zum Scannen.";
                FooterStatusText.Text = AcquisitionStatusText.Text;
                return;
            }

            // A device that is not found is shown as waiting but stays selectable, and Scan
            // remains enabled.
            SetScannerLiveState(
                ScannerLiveState.Waiting,
                "VERBINDUNG PRÜFEN",
                cached.Name + " antwortet noch nicht · Scannen kann trotzdem versucht werden");
            AcquisitionStatusText.Text = "Der gespeicherte Scanner wurde noch nicht bestätigt. Bei Gerätewechsel bitte „Geräte neu suchen“ verwenden.";
        }
        catch (OperationCanceledException)
        {
            // Driver probes must never turn a cancelled startup check into an error.
        }
        catch (Exception ex)
        {
            // Other probe failures change only the status line and do not disable scanning.
            SetScannerLiveState(ScannerLiveState.Waiting, "VERBINDUNG PRÜFEN", ex.Message);
        }
    }

    /// <summary>
    /// Creates the folder on the thread pool, which also succeeds when it already exists; a failure
    /// only sets a tooltip and a footer note, and the folder is checked again when saving.
    /// </summary>
    private async Task ValidateTargetFolderInBackgroundAsync()
    {
        try
        {
            await Task.Run(() => Directory.CreateDirectory(_targetDirectory));
            // The continuation runs on the UI thread because the method is started from it, so
            // setting the control here is allowed.
            TargetFolderText.ToolTip = null;
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                TargetFolderText.ToolTip = "Ziel derzeit nicht erreichbar: " + ex.Message;
                FooterStatusText.Text = "Scan-Ziel derzeit nicht erreichbar · die Scanoberfläche bleibt nutzbar; vor dem Speichern wird erneut geprüft.";
            });
        }
    }

    /// <summary>
    /// Probes camera availability once, builds an _availability that carries only that result, and
    /// enables Scan and Preview only if a camera was found.
    /// </summary>
    private async Task RefreshCameraAsync()
    {
        if (_deviceDiscoveryRunning)
        {
            return;
        }

        _deviceDiscoveryRunning = true;
        RefreshDevicesButton.IsEnabled = false;
        DeviceStatusBadge.Text = "Kamera wird gesucht …";
        SetScannerLiveState(ScannerLiveState.Checking, "KAMERA CHECK", "Windows-Kamera wird im Hintergrund geprüft");
        try
        {
            var camera = await _scanService.ProbeCameraAvailabilityAsync(_cancellation.Token);
            // Apart from the message, only the second argument carries the probe result; the
            // remaining values are fixed for camera mode.
            _availability = new ImagingDeviceAvailability(false, camera, camera ? "Windows-Kamera erkannt." : "Keine Windows-Kamera erkannt.", false, false, null, false, null);
            DeviceStatusBadge.Text = camera ? "Kamera bereit" : "Keine Kamera erkannt";
            SetScannerLiveState(camera ? ScannerLiveState.Ready : ScannerLiveState.Offline, camera ? "BEREIT" : "OFFLINE", camera ? "Windows-Kamera ist aufnahmebereit" : "Keine Kamera erkannt · Handyübertragung bleibt verfügbar");
            AcquisitionStatusText.Text = camera
                ? "Kamera bereit. Die Aufnahme wird anschließend vollständig über FL Scan abgelegt."
                : "Keine Windows-Kamera erkannt. Nutze alternativ die Handyübertragung in DokumentenPilot.";
            ScanButton.IsEnabled = camera;
            PreviewScanButton.IsEnabled = camera;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the status texts as they were, but the finally block still
            // releases the guard and the refresh button.
            return;
        }
        catch (Exception ex)
        {
            DeviceStatusBadge.Text = "Kameraprüfung fehlgeschlagen";
            AcquisitionStatusText.Text = ex.Message;
            SetScannerLiveState(ScannerLiveState.Error, "KAMERA FEHLER", ex.Message);
        }
        finally
        {
            _deviceDiscoveryRunning = false;
            RefreshDevicesButton.IsEnabled = true;
            FooterStatusText.Text = AcquisitionStatusText.Text;
        }
    }

    /// <summary>
    /// Probes the drivers one at a time and merges each result as soon as it arrives, so devices
    /// from a fast driver can be used while slower ones are still being probed.
    /// </summary>
    private async Task DiscoverScannersProgressivelyAsync(bool clearExisting)
    {
        // A running discovery is cancelled and replaced, so two runs never merge results at the
        // same time.
        _discoveryCts?.Cancel();
        _discoveryCts?.Dispose();
        _discoveryCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var token = _discoveryCts.Token;
        _deviceDiscoveryRunning = true;
        RefreshDevicesButton.IsEnabled = false;
        // The refresh button passes true and starts from an empty list; the startup path passes
        // false so the seeded cached device survives.
        if (clearExisting)
        {
            _knownDevices.Clear();
            _availability = null;
            DeviceCombo.ItemsSource = null;
            ScanButton.IsEnabled = false;
        }

        // The preferred driver goes first, then any of WIA, TWAIN and eSCL not yet listed; for
        // example, preferred TWAIN gives TWAIN, WIA, eSCL.
        var preferred = _settings.Scanner.PreferredDirectDeviceDriver;
        var discoveryOrder = new List<ScanDriverKind>();
        if (preferred is not null)
        {
            discoveryOrder.Add(preferred.Value);
        }

        foreach (var driver in new[] { ScanDriverKind.Wia, ScanDriverKind.Twain, ScanDriverKind.Escl })
        {
            if (!discoveryOrder.Contains(driver))
            {
                discoveryOrder.Add(driver);
            }
        }

        try
        {
            foreach (var driver in discoveryOrder)
            {
                token.ThrowIfCancellationRequested();
                var driverTitle = driver switch
                {
                    ScanDriverKind.Wia => "WIA",
                    ScanDriverKind.Twain => "TWAIN",
                    ScanDriverKind.Escl => "Netzwerk",
                    _ => driver.ToString()
                };
                // Progress text appears only while nothing has been found, so it never replaces an
                // already shown device.
                if (_knownDevices.Count == 0)
                {
                    DeviceStatusBadge.Text = driverTitle + " wird gesucht …";
                    SetScannerLiveState(ScannerLiveState.Checking, "GERÄTECHECK", driverTitle + " wird geprüft · Oberfläche bleibt bedienbar");
                }
                // Each probe is awaited on its own, so one slow driver delays only the drivers
                // after it.
                var found = await _scanService.ProbeScannerDriverAsync(driver, token);
                MergeDevices(found);

                // eSCL can require extra network connections. The already discovered
                // local WIA/TWAIN devices stay instantly usable; network devices are
                // merged in when their probe returns.
                if (_knownDevices.Count > 0)
                {
                    // Rebuilds the combo, so a device is selected as soon as the first driver
                    // returns one.
                    ApplyScannerAvailability($"{_knownDevices.Count} Scannerprofil(e) verfügbar · weitere Schnittstellen werden im Hintergrund geprüft.");
                    ScanButton.IsEnabled = true;
                    PreviewScanButton.IsEnabled = true;
                    var selected = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
                    SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", selected is null ? "Scanner gefunden" : selected.Name + " · " + selected.DriverTitle);
                }
            }

            // Reached after every driver has returned; any result at all counts as ready.
            if (_knownDevices.Count > 0)
            {
                ApplyScannerAvailability($"{_knownDevices.Count} Scannerprofil(e) erkannt · bereit zum Scannen.");
                var selectedDevice = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
                SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", selectedDevice is null ? _knownDevices.Count + " Scannerprofil(e) verfügbar" : selectedDevice.Name + " · " + selectedDevice.DriverTitle);
                return;
            }

            // An empty snapshot with empty arrays (not null), so later code sees zero devices
            // instead of a missing result.
            _availability = new ImagingDeviceAvailability(false, false, "Kein WIA-, TWAIN- oder eSCL-Scanner erkannt.", false, false, Array.Empty<string>(), false, Array.Empty<ScanDeviceDescriptor>());
            DeviceStatusBadge.Text = "Kein Scanner-Treiber";
            AcquisitionStatusText.Text = "Kein WIA-, TWAIN- oder eSCL-Treiber gefunden. Kamera/Handy bleiben verfügbar.";
            ScanButton.IsEnabled = false;
            PreviewScanButton.IsEnabled = false;
            SetScannerLiveState(ScannerLiveState.Offline, "KEIN SCANNER", "Kein WIA/TWAIN/eSCL-Treiber · Kamera/Handy möglich");
        }
        catch (OperationCanceledException)
        {
            // A cancelled run returns silently; the finally block still clears the running flag.
            return;
        }
        catch (Exception ex)
        {
            // An exception stops the loop, so later drivers are not probed; if devices were
            // already found, they stay usable and the error is not shown.
            if (_knownDevices.Count == 0)
            {
                DeviceStatusBadge.Text = "Geräteprüfung fehlgeschlagen";
                AcquisitionStatusText.Text = ex.Message;
                ScanButton.IsEnabled = false;
                PreviewScanButton.IsEnabled = false;
                SetScannerLiveState(ScannerLiveState.Error, "CHECK FEHLER", ex.Message);
            }
        }
        finally
        {
            _deviceDiscoveryRunning = false;
            RefreshDevicesButton.IsEnabled = true;
            FooterStatusText.Text = AcquisitionStatusText.Text;
        }
    }

    /// <summary>
    /// Inserts each device or replaces the existing one by (Driver, Id case-insensitive), so a
    /// repeated probe updates entries instead of duplicating them; it then sorts and rebuilds the
    /// availability snapshot and the combo.
    /// </summary>
    private void MergeDevices(IEnumerable<ScanDeviceDescriptor> devices)
    {
        foreach (var device in devices)
        {
            var index = _knownDevices.FindIndex(existing =>
                existing.Driver == device.Driver
                && existing.Id.Equals(device.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _knownDevices[index] = device;
            }
            else
            {
                _knownDevices.Add(device);
            }
        }

        // Example: [eSCL "A", WIA "Z", TWAIN "B"] sorts to WIA "Z", TWAIN "B", eSCL "A"; devices
        // with the same driver are ordered by name in the current culture, ignoring case.
        _knownDevices.Sort((left, right) =>
        {
            var order = DriverSort(left.Driver).CompareTo(DriverSort(right.Driver));
            return order != 0 ? order : StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
        });
        RebuildAvailability();
        RefreshDeviceCombo();
    }

    /// <summary>
    /// Takes a fresh snapshot of _knownDevices; the driver flags, the summary text and the distinct
    /// TWAIN source names are all derived from the current list.
    /// </summary>
    private void RebuildAvailability()
    {
        var hasWia = _knownDevices.Any(device => device.Driver == ScanDriverKind.Wia);
        var hasTwain = _knownDevices.Any(device => device.Driver == ScanDriverKind.Twain);
        var hasEscl = _knownDevices.Any(device => device.Driver == ScanDriverKind.Escl);
        // Driver names are added in the fixed order WIA, TWAIN, eSCL, whatever the order of
        // discovery.
        var drivers = new List<string>();
        if (hasWia)
        {
            drivers.Add("WIA");
        }

        if (hasTwain)
        {
            drivers.Add("TWAIN");
        }

        if (hasEscl)
        {
            drivers.Add("eSCL");
        }
        _availability = new ImagingDeviceAvailability(
            _knownDevices.Count > 0,
            false,
            _knownDevices.Count > 0
                ? "FL Scan direkt: " + string.Join(" · ", drivers)
                : "Kein Scanner erkannt.",
            hasWia,
            hasTwain,
            _knownDevices.Where(device => device.Driver == ScanDriverKind.Twain).Select(device => device.Name).Distinct().ToArray(),
            hasEscl,
            _knownDevices.ToArray());
    }

    /// <summary>
    /// Runs after a merge to bring the combo, the badge, the status texts and the enabled controls
    /// into line with the snapshot, while respecting _busy.
    /// </summary>
    private void ApplyScannerAvailability(string detail)
    {
        RebuildAvailability();
        RefreshDeviceCombo();
        var selected = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
        DeviceStatusBadge.Text = selected?.DisplayTitle ?? (_knownDevices.Count > 0 ? "Scanner bereit" : "Scanner wird gesucht …");
        AcquisitionStatusText.Text = detail;
        FooterStatusText.Text = detail;
        // Scan and Preview need a selected device; an empty filtered combo keeps them disabled.
        ScanButton.IsEnabled = !_busy && DeviceCombo.SelectedItem is ScanDeviceDescriptor;
        PreviewScanButton.IsEnabled = !_busy && DeviceCombo.SelectedItem is ScanDeviceDescriptor;
        InterfaceCombo.IsEnabled = !_busy && _knownDevices.Count > 0;
        DeviceCombo.IsEnabled = !_busy && _knownDevices.Count > 0;
        SourceKindCombo.IsEnabled = !_busy && _knownDevices.Count > 0;
        DuplexCheckBox.IsEnabled = !_busy && _knownDevices.Count > 0;
    }

    /// <summary>
    /// Rank used by the sort; any driver kind outside the three known ones gets 9 and goes to the
    /// end.
    /// </summary>
    private static int DriverSort(ScanDriverKind driver) => driver switch
    {
        ScanDriverKind.Wia => 0,
        ScanDriverKind.Twain => 1,
        ScanDriverKind.Escl => 2,
        _ => 9
    };
    /// <summary>
    /// Camera mode just repeats the camera probe; scanner mode rediscovers from an empty list.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (_camera)
        {
            await RefreshCameraAsync();
        }
        else
        {
            await DiscoverScannersProgressivelyAsync(clearExisting: true);
        }
    }

    /// <summary>
    /// Reads the current controls into new options each time; every unset combo falls back (Auto
    /// interface, 300 dpi, colour, Auto source, A4 page), and the TWAIN source name is filled only
    /// when the selected device is a TWAIN device.
    /// </summary>
    private ScanAcquisitionOptions BuildOptions()
    {
        var selectedDevice = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
        return new ScanAcquisitionOptions
        {
            InterfacePreference = InterfaceCombo.SelectedValue is ScanInterfacePreference preference
                ? preference
                : ScanInterfacePreference.Auto,
            Dpi = DpiCombo.SelectedItem is int dpi ? dpi : 300,
            ColorMode = ColorModeCombo.SelectedValue is ScanColorMode color ? color : ScanColorMode.Color,
            SourceKind = SourceKindCombo.SelectedValue is ScanSourceKind source ? source : ScanSourceKind.Auto,
            Duplex = DuplexCheckBox.IsChecked == true,
            ShowDriverUi = DriverUiCheckBox.IsChecked == true,
            PreferredTwainSource = selectedDevice?.Driver == ScanDriverKind.Twain ? selectedDevice.Name : string.Empty,
            PreferredDeviceId = selectedDevice?.Id ?? string.Empty,
            PreferredDeviceName = selectedDevice?.Name ?? string.Empty,
            PreferredDeviceDriver = selectedDevice?.Driver,
            PageSize = PageSizeCombo.SelectedValue is ScanPageSizeKind pageSize ? pageSize : ScanPageSizeKind.A4
        };
    }

    /// <summary>
    /// Starts from the full options but forces a cheap single-sided pass: 100 dpi, greyscale, no
    /// duplex, no driver dialog and the full scan area.
    /// </summary>
    private ScanAcquisitionOptions BuildPreviewOptions()
    {
        var options = BuildOptions();
        options.Dpi = 100;
        options.ColorMode = ScanColorMode.Grayscale;
        options.Duplex = false;
        options.ShowDriverUi = false;
        options.PageSize = ScanPageSizeKind.Auto;
        return options;
    }

    /// <summary>
    /// Acquires one page with its own session and token, shows it, and then cancels that session so
    /// nothing from the preview is kept or saved.
    /// </summary>
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Camera mode needs no device selection.
        if (!_camera && DeviceCombo.SelectedItem is not ScanDeviceDescriptor)
        {
            FooterStatusText.Text = "Für die Schnellvorschau zuerst einen Scanner auswählen.";
            SetScannerLiveState(ScannerLiveState.Waiting, "SCANNER WÄHLEN", "Für die Vorschau ist noch kein Scanner ausgewählt");
            return;
        }

        // Stops a running driver probe so it does not compete with the acquisition.
        _discoveryCts?.Cancel();
        SetBusy(true, "Schnellvorschau wird erfasst …");
        SetScannerLiveState(ScannerLiveState.Previewing, "VORSCHAU", "100 dpi · Graustufen · 1 Seite · keine Speicherung");
        SetScanningOverlay(true, "Schnellvorschau …");

        // The preview session is kept out of _session on purpose, so it can never be committed.
        ScanPipelineSession? previewSession = null;
        // Its own linked source lets the first-page callback stop the acquisition without
        // cancelling the window token.
        using var previewCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var firstPagePath = (string?)null;
        try
        {
            previewSession = await _pipeline.AcquireAsync(
                _settings.Scanner,
                _camera,
                BuildPreviewOptions(),
                previewCts.Token,
                (session, pagePath) =>
                {
                    if (firstPagePath is not null)
                    {
                        return;
                    }

                    firstPagePath = pagePath;
                    Dispatcher.Invoke(() =>
                    {
                        // Shows a small preview right away; a larger one replaces it once the
                        // acquisition has finished.
                        PreviewImage.Source = ScanPipelineService.LoadPreview(pagePath, 700);
                        PreviewPlaceholder.Visibility = PreviewImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
                        PreviewPageText.Text = "· Schnellvorschau · nicht gespeichert";
                        AcquisitionStatusText.Text = "Schnellvorschau empfangen. Die Seite wird nicht in DokumentenPilot gespeichert.";
                        ScanningOverlay.Visibility = Visibility.Collapsed;
                    });

                    // Once the first low-resolution image is visible, stop
                    // waiting for blank/extra scanner pages when the driver
                    // supports early shutdown.
                    previewCts.Cancel();
                });

            // If the callback never ran, the first page the session reports is used instead.
            if (firstPagePath is null)
            {
                firstPagePath = previewSession.PagePaths.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(firstPagePath) || !File.Exists(firstPagePath))
            {
                // Thrown into the general catch below, which shows it as a preview failure.
                throw new IOException("Der Scanner hat keine Vorschauseite geliefert.");
            }

            // A preview is a page image, not a recommendation to save it.
            // The unchanged pipeline images are loaded here and no target-name
            // prompt or output write is started.
            var finalPreview = await Task.Run(() => ScanPipelineService.LoadPreview(firstPagePath, 1600));
            PreviewImage.Source = finalPreview ?? PreviewImage.Source;
            PreviewPlaceholder.Visibility = PreviewImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
            PreviewPageText.Text = "· Schnellvorschau · nicht gespeichert";
            AcquisitionStatusText.Text = "Vorschau fertig. Keine Datei wurde angelegt und keine Namensabfrage ausgeführt.";
            FooterStatusText.Text = "Schnellvorschau fertig · 1 Seite · nicht gespeichert";
            SetScannerLiveState(ScannerLiveState.PreviewReady, "VORSCHAU LIVE", "1 Seite · 100 dpi · nicht gespeichert");
        }
        catch (OperationCanceledException) when (!string.IsNullOrWhiteSpace(firstPagePath))
        {
            // Early cancellation is the normal completion path for drivers that
            // can stop after the first page. Keep the displayed preview.
            FooterStatusText.Text = "Schnellvorschau fertig · nicht gespeichert";
            SetScannerLiveState(ScannerLiveState.PreviewReady, "VORSCHAU LIVE", "1 Seite · nicht gespeichert");
        }
        catch (OperationCanceledException)
        {
            FooterStatusText.Text = "Schnellvorschau abgebrochen";
            SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", "Vorschau abgebrochen · Scanner bleibt verfügbar");
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = "Schnellvorschau fehlgeschlagen";
            // A message that mentions paper ("Papier") or the feeder ("Einzug") is treated as a
            // waiting state rather than an error; this is a substring match on the exception text.
            var paperMissing = ex.Message.Contains("Papier", StringComparison.CurrentCultureIgnoreCase)
                || ex.Message.Contains("Einzug", StringComparison.CurrentCultureIgnoreCase);
            SetScannerLiveState(
                paperMissing ? ScannerLiveState.Waiting : ScannerLiveState.Error,
                paperMissing ? "PAPIER PRÜFEN" : "VORSCHAU FEHLER",
                ex.Message);
        }
        finally
        {
            SetScanningOverlay(false, null);
            if (previewSession is not null)
            {
                // The preview session is always cancelled, whether the preview succeeded or
                // failed.
                _pipeline.CancelSession(previewSession);
            }
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Either starts a new session or, once pages already exist, acts as "add pages"; during the
    /// scan, page callbacks update the list live.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // With pages already staged, the scan button extends the document instead of replacing it.
        if (_session is not null && _session.PageCount > 0)
        {
            await AddPagesInternalAsync();
            return;
        }

        if (_session is not null)
        {
            _pipeline.CancelSession(_session); // a session without pages (all deleted) gives way to the new scan
        }

        _discoveryCts?.Cancel();
        SetBusy(true, _camera ? "Kamera wird geöffnet …" : "Scanner wird geöffnet …");
        SetScannerLiveState(ScannerLiveState.Scanning, "SCANNT", _camera ? "Kamera liefert Bilddaten direkt an FL Scan" : "Bilddaten laufen direkt in die FL-Scan-Vorschau");
        SetScanningOverlay(true, _camera ? "Kamera wird geöffnet …" : "Scanner arbeitet …");
        try
        {
            // Uses the window token, so the Cancel button aborts a running scan; each page is
            // marshalled synchronously to the UI thread.
            _session = await _pipeline.AcquireAsync(
                _settings.Scanner,
                _camera,
                BuildOptions(),
                _cancellation.Token,
                (session, pagePath) => Dispatcher.Invoke(() => OnPageAcquired(session, pagePath)));
            // Rebuilds the list from the final PagePaths and keeps the selection that
            // OnPageAcquired made.
            RefreshPageList(selectLast: false);
            AcquisitionStatusText.Text = _session.AcquisitionDetail;
            FooterStatusText.Text = $"{_session.PageCount} Seite(n) erfasst · noch nicht endgültig gespeichert";
            // OnPageAcquired disabled these while the driver was running; they are switched back
            // on only now.
            AddPagesButton.IsEnabled = true;
            SaveButton.IsEnabled = true;

            if (_settings.Scanner.PromptForFileNameAfterScan)
            {
                FileNamePanel.Visibility = Visibility.Visible;
                // The suggested name depends on the session, the chosen format and the current
                // time; OutputFormatCombo_SelectionChanged regenerates it.
                FileNameBox.Text = _pipeline.CreateSuggestedBaseName(_settings.Scanner, _session, SelectedFormat, DateTime.Now);
                FileNameBox.Focus();
                FileNameBox.SelectAll();
                FooterStatusText.Text = $"{_session.PageCount} Seite(n) erfasst · Dateinamen eingeben und Enter drücken oder Speichern wählen";
            }

            SetScannerLiveState(ScannerLiveState.PreviewReady, "VORSCHAU BEREIT", $"{_session.PageCount} Seite(n) erfasst · jetzt prüfen oder speichern");
        }
        catch (OperationCanceledException)
        {
            FooterStatusText.Text = "Scan abgebrochen";
            SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", "Scan abgebrochen · Scanner bleibt verfügbar");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "FL Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FooterStatusText.Text = "Scan fehlgeschlagen";
            var paperMissing = ex.Message.Contains("Papier", StringComparison.CurrentCultureIgnoreCase)
                || ex.Message.Contains("Einzug", StringComparison.CurrentCultureIgnoreCase);
            SetScannerLiveState(
                paperMissing ? ScannerLiveState.Waiting : ScannerLiveState.Error,
                paperMissing ? "PAPIER PRÜFEN" : "SCAN FEHLER",
                ex.Message);
        }
        finally
        {
            SetScanningOverlay(false, null);
            SetBusy(false, null);
        }
    }

    private async void AddPages_Click(object sender, RoutedEventArgs e)
    {
        await AddPagesInternalAsync();
    }

    /// <summary>
    /// Appends to the existing session and reports how many pages arrived; a cancelled append keeps
    /// the pages already staged.
    /// </summary>
    private async Task AddPagesInternalAsync()
    {
        if (_session is null || _busy)
        {
            return;
        }

        _discoveryCts?.Cancel();
        SetBusy(true, "Weitere Seite(n) werden gescannt …");
        SetScannerLiveState(ScannerLiveState.Scanning, "SCANNT", "Weitere Seite(n) werden direkt an die Vorschau übertragen");
        // The overlay shows only when no page is visible yet; otherwise the current preview stays
        // on screen.
        SetScanningOverlay(_pages.Count == 0, "Scanner arbeitet …");
        try
        {
            var before = _session.PageCount;
            await _pipeline.AppendPagesAsync(
                _session,
                _settings.Scanner,
                BuildOptions(),
                _cancellation.Token,
                (session, pagePath) => Dispatcher.Invoke(() => OnPageAcquired(session, pagePath)));
            RefreshPageList(selectLast: true);
            // Example: with 3 pages before and 5 after, added is 2 and the footer reads "2
            // Seite(n) hinzugefügt · 5 Seite(n) insgesamt".
            var added = _session.PageCount - before;
            FooterStatusText.Text = added > 0
                ? $"{added} Seite(n) hinzugefügt · {_session.PageCount} Seite(n) insgesamt"
                : "Keine weitere Seite hinzugefügt";
            SetScannerLiveState(ScannerLiveState.PreviewReady, "VORSCHAU BEREIT", $"{_session.PageCount} Seite(n) im Dokument");
        }
        catch (OperationCanceledException)
        {
            SetScannerLiveState(ScannerLiveState.PreviewReady, "VORSCHAU BEREIT", $"{_session.PageCount} Seite(n) im Dokument");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "FL Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
            var paperMissing = ex.Message.Contains("Papier", StringComparison.CurrentCultureIgnoreCase)
                || ex.Message.Contains("Einzug", StringComparison.CurrentCultureIgnoreCase);
            SetScannerLiveState(
                paperMissing ? ScannerLiveState.Waiting : ScannerLiveState.Error,
                paperMissing ? "PAPIER PRÜFEN" : "SCAN FEHLER",
                ex.Message);
        }
        finally
        {
            SetScanningOverlay(false, null);
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Runs on the UI thread for each page the pipeline delivers and takes over the given session
    /// as _session before the acquisition call returns.
    /// </summary>
    private void OnPageAcquired(ScanPipelineSession session, string pagePath)
    {
        _session = session;
        // If the path is not found in PagePaths, the page is numbered as the last one (never below
        // 1).
        var index = session.PagePaths.FindIndex(path => path.Equals(pagePath, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = Math.Max(0, session.PageCount - 1);
        }

        // A repeated path updates the existing item instead of adding a second one.
        var item = _pages.FirstOrDefault(page => page.Path.Equals(pagePath, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            item = new FLScanPageItem(pagePath, index + 1, ScanPipelineService.LoadPreview(pagePath, 180));
            _pages.Add(item);
        }
        else
        {
            // Editing/rotating a staged page replaces this item; a new or
            // replaced page must keep the correct 1-based number.
            item.Number = index + 1;
            item.Preview = ScanPipelineService.LoadPreview(pagePath, 180);
        }

        // Every item is renumbered from its position in PagePaths, so the numbers stay right after
        // an insertion or replacement.
        for (var i = 0; i < _pages.Count; i++)
        {
            var pageIndex = session.PagePaths.FindIndex(path => path.Equals(_pages[i].Path, StringComparison.OrdinalIgnoreCase));
            if (pageIndex >= 0)
            {
                _pages[i].Number = pageIndex + 1;
            }
        }

        // Refresh makes the list re-read the items, so changed numbers appear.
        PagesList.Items.Refresh();
        PagesList.SelectedItem = item;
        PreviewImage.Source = item.Preview;
        PreviewPlaceholder.Visibility = item.Preview is null ? Visibility.Visible : Visibility.Collapsed;
        PreviewPageText.Text = "· Seite " + (index + 1);
        // Starts the large decode without awaiting it; LoadLargePreviewAsync drops the result if
        // another page has been selected by then.
        _ = LoadLargePreviewAsync(pagePath);
        PageCountText.Text = session.PageCount.ToString();

        ScanningOverlay.Visibility = Visibility.Collapsed;
        FooterStatusText.Text = $"Seite {index + 1} empfangen · {session.PageCount} Seite(n) · Scan läuft weiter …";
        AcquisitionStatusText.Text = "Vorschau aktualisiert · weitere Seiten werden automatisch ergänzt.";
        SetScannerLiveState(ScannerLiveState.Scanning, "SCANNT", $"Seite {index + 1} live empfangen · {session.PageCount} Seite(n) im Speicher");

        // The driver has not returned yet. Saving now would finalize an
        // unfinished multi-page session, so these controls remain disabled
        // until this background task completes.
        AddPagesButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
    }

    /// <summary>
    /// Blank or null text keeps the previous overlay text, so hiding the overlay does not clear it.
    /// </summary>
    private void SetScanningOverlay(bool visible, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            ScanningOverlayText.Text = text;
        }

        ScanningOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds every item from PagePaths with fresh thumbnails and selects either the last page or
    /// the previously selected path (falling back to the first page).
    /// </summary>
    private void RefreshPageList(bool selectLast)
    {
        var selectedPath = (PagesList.SelectedItem as FLScanPageItem)?.Path;
        _pages.Clear();
        if (_session is not null)
        {
            for (var index = 0; index < _session.PagePaths.Count; index++)
            {
                var path = _session.PagePaths[index];
                _pages.Add(new FLScanPageItem(path, index + 1, ScanPipelineService.LoadPreview(path, 150)));
            }
        }

        PageCountText.Text = _pages.Count.ToString();
        // With no pages left, Save is disabled, but Add Pages stays enabled as long as a session
        // exists.
        if (_pages.Count == 0)
        {
            PreviewImage.Source = null;
            PreviewPlaceholder.Visibility = Visibility.Visible;
            PreviewPageText.Text = string.Empty;
            SaveButton.IsEnabled = false;
            AddPagesButton.IsEnabled = _session is not null;
            return;
        }

        var selected = selectLast
            ? _pages[^1]
            : _pages.FirstOrDefault(page => page.Path.Equals(selectedPath, StringComparison.OrdinalIgnoreCase)) ?? _pages[0];
        PagesList.SelectedItem = selected;
        SaveButton.IsEnabled = true;
    }

    /// <summary>
    /// Shows the stored thumbnail at once and then asks for a larger image in the background.
    /// </summary>
    private void PagesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PagesList.SelectedItem is not FLScanPageItem item)
        {
            PreviewImage.Source = null;
            PreviewPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        PreviewImage.Source = item.Preview;
        PreviewPlaceholder.Visibility = item.Preview is null ? Visibility.Visible : Visibility.Collapsed;
        PreviewPageText.Text = "· " + item.Title;
        _ = LoadLargePreviewAsync(item.Path);
    }

    /// <summary>
    /// Decodes a large image off the UI thread and applies it only if the same page is still
    /// selected, so a slow decode cannot overwrite a newer selection.
    /// </summary>
    private async Task LoadLargePreviewAsync(string pagePath)
    {
        var preview = await Task.Run(() => ScanPipelineService.LoadPreview(pagePath, 1500));
        // Skipped once the window is closing.
        if (_cancellation.IsCancellationRequested)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            if (PagesList.SelectedItem is FLScanPageItem item && item.Path.Equals(pagePath, StringComparison.OrdinalIgnoreCase))
            {
                PreviewImage.Source = preview ?? item.Preview;
                PreviewPlaceholder.Visibility = PreviewImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
            }
        });
    }

    private async void RotateLeft_Click(object sender, RoutedEventArgs e) => await RotateSelectedAsync(-90);

    private async void RotateRight_Click(object sender, RoutedEventArgs e) => await RotateSelectedAsync(90);

    /// <summary>
    /// Rotates the file on disk, then rebuilds the list so the thumbnail is reloaded, and selects
    /// the same path again.
    /// </summary>
    private async Task RotateSelectedAsync(int degrees)
    {
        if (_busy || PagesList.SelectedItem is not FLScanPageItem item)
        {
            return;
        }

        SetBusy(true, "Seite wird gedreht …");
        try
        {
            await _pipeline.RotatePageAsync(item.Path, degrees, _cancellation.Token);
            RefreshPageList(selectLast: false);
            PagesList.SelectedItem = _pages.FirstOrDefault(page => page.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "FL Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Asks for confirmation, removes the page through the pipeline, and rebuilds the list.
    /// </summary>
    private void DeletePage_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || PagesList.SelectedItem is not FLScanPageItem item)
        {
            return;
        }

        if (MessageBox.Show(item.Title + " wirklich aus diesem Scan entfernen?", "FL Scan", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _pipeline.DeletePage(_session, item.Path);
        RefreshPageList(selectLast: false);
        FooterStatusText.Text = _session.PageCount == 0 ? "Alle Seiten entfernt" : $"{_session.PageCount} Seite(n) im Scan";
    }

    private void MovePageUp_Click(object sender, RoutedEventArgs e) => MoveSelectedPage(-1);
    private void MovePageDown_Click(object sender, RoutedEventArgs e) => MoveSelectedPage(1);

    /// <summary>
    /// Moves a page by editing the session's PagePaths directly; the displayed order follows after
    /// the rebuild.
    /// </summary>
    private void MoveSelectedPage(int delta)
    {
        if (_session is null || PagesList.SelectedItem is not FLScanPageItem item)
        {
            return;
        }

        var oldIndex = _session.PagePaths.FindIndex(path => path.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
        var newIndex = oldIndex + delta;
        // Moves past either end do nothing; for example, moving the first page up gives newIndex
        // -1.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= _session.PagePaths.Count)
        {
            return;
        }

        // Example: [a, b, c] with b moved down gives oldIndex 1 and newIndex 2; removing b gives
        // [a, c], and inserting at 2 gives [a, c, b].
        _session.PagePaths.RemoveAt(oldIndex);
        _session.PagePaths.Insert(newIndex, item.Path);
        RefreshPageList(selectLast: false);
        PagesList.SelectedItem = _pages.FirstOrDefault(page => page.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recomputes the suggested name whenever the format changes, replacing whatever is in the box.
    /// </summary>
    private void OutputFormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_session is not null && _settings.Scanner.PromptForFileNameAfterScan)
        {
            FileNameBox.Text = _pipeline.CreateSuggestedBaseName(_settings.Scanner, _session, SelectedFormat, DateTime.Now);
        }
    }

    /// <summary>
    /// Enter calls the save handler directly; the guards here mirror Save_Click's own checks.
    /// </summary>
    private void FileNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || _session is null || _session.PageCount == 0 || _busy)
        {
            return;
        }

        e.Handled = true;
        Save_Click(SaveButton, new RoutedEventArgs(Button.ClickEvent, SaveButton));
    }

    /// <summary>
    /// Commits the staged session to the target folder; after success it exposes the output paths
    /// and shows the success overlay, and on failure the pages stay staged for another try.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _session.PageCount == 0 || _busy)
        {
            return;
        }

        SetBusy(true, "Dokument wird fertiggestellt und gespeichert …");
        SetScannerLiveState(ScannerLiveState.Saving, "SPEICHERT", "Dokument wird nach " + _targetDirectory + " geschrieben");
        try
        {
            // The defaults are stored before the commit, so they are kept even if the commit
            // fails.
            PersistSelectedDefaults();
            // A typed name is used only when the prompt is switched on; otherwise null is passed
            // to the pipeline.
            var fileName = _settings.Scanner.PromptForFileNameAfterScan ? FileNameBox.Text : null;
            var result = await _pipeline.CommitAsync(_session, _settings, _targetDirectory, SelectedFormat, fileName, _cancellation.Token, _persistSettings);
            if (!result.Success)
            {
                MessageBox.Show(result.Detail, "FL Scan – Speichern", MessageBoxButton.OK, MessageBoxImage.Warning);
                FooterStatusText.Text = "Speichern fehlgeschlagen · Scan-Seiten bleiben erhalten";
                SetScannerLiveState(ScannerLiveState.Error, "SPEICHERFEHLER", result.Detail);
                return;
            }

            OutputPaths = result.OutputPaths;
            PrimaryOutputPath = result.PrimaryOutputPath;
            // From here on, Closing no longer cancels the session.
            _committed = true;
            SuccessPathText.Text = result.OutputPaths.Count == 1
                ? result.OutputPaths[0]
                : $"{result.OutputPaths.Count} Dateien gespeichert in:\n{_targetDirectory}";
            SuccessOverlay.Visibility = Visibility.Visible;
            FooterStatusText.Text = result.Detail;
            SetScannerLiveState(ScannerLiveState.Ready, "GESPEICHERT", result.OutputPaths.Count == 1 ? System.IO.Path.GetFileName(result.OutputPaths[0]) : $"{result.OutputPaths.Count} Dateien gespeichert");
        }
        catch (OperationCanceledException)
        {
            // The finally block still clears the busy state.
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "FL Scan – Speichern", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetScannerLiveState(ScannerLiveState.Error, "SPEICHERFEHLER", ex.Message);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Copies the current control values back into the shared settings; they always change in
    /// memory and are written to disk only when _persistSettings is true.
    /// </summary>
    private void PersistSelectedDefaults()
    {
        var options = BuildOptions();
        _settings.Scanner.DefaultInterfacePreference = options.InterfacePreference;
        _settings.Scanner.DefaultDpi = options.Dpi;
        _settings.Scanner.DefaultColorMode = options.ColorMode;
        _settings.Scanner.DefaultSourceKind = options.SourceKind;
        _settings.Scanner.DefaultDuplex = options.Duplex;
        _settings.Scanner.ShowTwainDriverUi = options.ShowDriverUi;
        // This is empty whenever the selected device is not a TWAIN device, so saving with such a
        // device clears the stored TWAIN source.
        _settings.Scanner.PreferredTwainSource = options.PreferredTwainSource;
        _settings.Scanner.PreferredDirectDeviceId = options.PreferredDeviceId;
        _settings.Scanner.PreferredDirectDeviceName = options.PreferredDeviceName;
        _settings.Scanner.PreferredDirectDeviceDriver = options.PreferredDeviceDriver;
        _settings.Scanner.DefaultPageSize = options.PageSize;
        _settings.Scanner.DefaultFormat = SelectedFormat;
        if (_persistSettings)
        {
            _settingsService.Save(_settings);
        }
    }

    private void InterfaceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the window is not yet initialized.
        if (!IsInitialized)
        {
            return;
        }

        RefreshDeviceCombo();
        if (!_busy)
        {
            // In camera mode readiness comes from the camera probe; in scanner mode it requires a
            // selected device in the filtered combo.
            var ready = _camera
                ? _availability?.CameraAvailable == true
                : DeviceCombo.SelectedItem is ScanDeviceDescriptor;
            ScanButton.IsEnabled = ready;
            PreviewScanButton.IsEnabled = ready;
        }
    }

    /// <summary>
    /// Records the chosen device as the preferred one in memory at once; it reaches disk only
    /// through PersistSelectedDefaults.
    /// </summary>
    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, such as after ItemsSource is set to null, changes nothing here.
        if (DeviceCombo.SelectedItem is not ScanDeviceDescriptor descriptor)
        {
            return;
        }

        DeviceStatusBadge.Text = descriptor.DriverTitle + ": " + descriptor.Name;
        SetScannerLiveState(ScannerLiveState.Ready, "BEREIT", descriptor.Name + " · " + descriptor.DriverTitle);
        _settings.Scanner.PreferredDirectDeviceId = descriptor.Id;
        _settings.Scanner.PreferredDirectDeviceName = descriptor.Name;
        _settings.Scanner.PreferredDirectDeviceDriver = descriptor.Driver;
        if (descriptor.Driver == ScanDriverKind.Twain)
        {
            _settings.Scanner.PreferredTwainSource = descriptor.Name;
        }

        if (!_busy)
        {
            ScanButton.IsEnabled = true;
            PreviewScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Filters the snapshot by the chosen interface and keeps a valid selection, in this order: the
    /// current device if still present, then the saved preferred device, then the first entry, and
    /// nothing when the list is empty.
    /// </summary>
    private void RefreshDeviceCombo()
    {
        // The null check on DeviceCombo covers calls that happen before the named controls exist.
        if (DeviceCombo is null || _availability is null)
        {
            return;
        }

        var interfacePreference = InterfaceCombo.SelectedValue is ScanInterfacePreference selectedInterface
            ? selectedInterface
            : ScanInterfacePreference.Auto;
        var devices = _availability.Devices ?? Array.Empty<ScanDeviceDescriptor>();
        devices = interfacePreference switch
        {
            ScanInterfacePreference.Wia => devices.Where(device => device.Driver == ScanDriverKind.Wia),
            ScanInterfacePreference.Twain => devices.Where(device => device.Driver == ScanDriverKind.Twain),
            ScanInterfacePreference.Escl => devices.Where(device => device.Driver == ScanDriverKind.Escl),
            _ => devices
        };
        var filtered = devices.ToArray();
        // The current selection is read before ItemsSource is replaced, because replacing it can
        // clear the selection.
        var current = DeviceCombo.SelectedItem as ScanDeviceDescriptor;
        DeviceCombo.ItemsSource = filtered;

        var currentMatch = current is null
            ? null
            : filtered.FirstOrDefault(device => device.Driver == current.Driver
                                              && device.Id.Equals(current.Id, StringComparison.OrdinalIgnoreCase));
        // A saved driver must match as well when one is set; with no saved driver, a match on Id
        // alone is enough.
        var preferred = filtered.FirstOrDefault(device => !string.IsNullOrWhiteSpace(_settings.Scanner.PreferredDirectDeviceId)
                                                          && device.Id.Equals(_settings.Scanner.PreferredDirectDeviceId, StringComparison.OrdinalIgnoreCase)
                                                          && (_settings.Scanner.PreferredDirectDeviceDriver is null
                                                              || device.Driver == _settings.Scanner.PreferredDirectDeviceDriver.Value));

        DeviceCombo.SelectedItem = currentMatch ?? preferred ?? filtered.FirstOrDefault();
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync();
    }

    private void OpenDocument_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PrimaryOutputPath) || !File.Exists(PrimaryOutputPath))
        {
            return;
        }

        // Opens the file with its associated program through the shell.
        Process.Start(new ProcessStartInfo(PrimaryOutputPath) { UseShellExecute = true });
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PrimaryOutputPath))
        {
            return;
        }

        var fullPath = System.IO.Path.GetFullPath(PrimaryOutputPath);
        // Explorer's /select switch opens the folder with the saved file highlighted; the path is
        // quoted so spaces survive.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + fullPath + "\"")
        {
            UseShellExecute = true
        });
    }

    private void Done_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Cancels a running operation first, then closes with false; Closing cancels again and drops
    /// the session if nothing was committed.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            _cancellation.Cancel();
        }

        DialogResult = false;
    }

    /// <summary>
    /// Central switch for which controls are enabled: scanner-only controls stay off in camera
    /// mode, and device controls need at least one known device.
    /// </summary>
    private void SetBusy(bool busy, string? message)
    {
        _busy = busy;
        RefreshDevicesButton.IsEnabled = !busy && !_deviceDiscoveryRunning;
        ScanButton.IsEnabled = !busy && (_camera ? _availability?.CameraAvailable == true : DeviceCombo.SelectedItem is ScanDeviceDescriptor);
        PreviewScanButton.IsEnabled = !busy && (_camera ? _availability?.CameraAvailable == true : DeviceCombo.SelectedItem is ScanDeviceDescriptor);
        AddPagesButton.IsEnabled = !busy && _session is not null && _session.PageCount > 0;
        SaveButton.IsEnabled = !busy && _session is not null && _session.PageCount > 0;
        InterfaceCombo.IsEnabled = !busy && !_camera && _knownDevices.Count > 0;
        DeviceCombo.IsEnabled = !busy && !_camera && _knownDevices.Count > 0;
        SourceKindCombo.IsEnabled = !busy && !_camera && _knownDevices.Count > 0;
        DpiCombo.IsEnabled = !busy;
        ColorModeCombo.IsEnabled = !busy;
        OutputFormatCombo.IsEnabled = !busy;
        PageSizeCombo.IsEnabled = !busy && !_camera;
        DuplexCheckBox.IsEnabled = !busy && !_camera && _knownDevices.Count > 0;
        DriverUiCheckBox.IsEnabled = !busy && !_camera;
        // A blank message leaves the footer unchanged, so callers can clear busy without wiping
        // the last status.
        if (!string.IsNullOrWhiteSpace(message))
        {
            FooterStatusText.Text = message;
        }
    }

    /// <summary>
    /// Each state maps to one LED colour and to a pulsing or still display in SetScannerLiveState.
    /// </summary>
    private enum ScannerLiveState
    {
        ShellReady,
        Checking,
        Ready,
        Scanning,
        Previewing,
        PreviewReady,
        Saving,
        Waiting,
        Offline,
        Error
    }
}
