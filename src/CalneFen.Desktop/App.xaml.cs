using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Threading;
using CalneFen.Desktop.Services;
using CalneFen.Desktop.ViewModels;
using CalneFen.Desktop.Views;
using PdfSharp.Fonts;

namespace CalneFen.Desktop;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\MeldeLor.DokumentenPilot.SingleInstance";
    private const string ActivateEventName = @"Local\MeldeLor.DokumentenPilot.Activate";
    private Mutex? _instanceMutex;
    private EventWaitHandle? _activateEvent;
    private CancellationTokenSource? _instanceListenerCancellation;
    private AppPaths? _paths;
    private int _errorNotificationScheduled;
    private UsageTelemetryService? _usageTelemetryService;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Bindings parse and format numbers and dates in the user's culture ("45,50"), not en-US.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        _paths = new AppPaths();
        if (!AcquireSingleInstance())
        {
            Shutdown();
            return;
        }
        try
        {
            StartApplication();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Startup failures must never leave an orphaned background process without
            // a visible session. Persist the technical detail locally and show one
            // concise message before shutting down cleanly.
            WriteExceptionLog("Startfehler", ex);
            ShowOneErrorLater("DokumentenPilot konnte nicht vollständig gestartet werden. Bitte das Programm einmal neu öffnen. Der Fehler wurde im lokalen Protokoll gespeichert.\n\n" + ex.Message, shutdownAfterwards: true);
        }
    }

    private void StartApplication()
    {
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        var paths = _paths ?? new AppPaths();
        var settingsService = new SettingsService(paths);
        var settings = settingsService.Load();
        var themeService = new ThemeService();
        themeService.Apply(settings.Theme);
        _ = RefreshCatalogDeferredAsync();
        var licenseService = new SignedLicenseService(paths);
        var library = new DocumentLibraryService();
        var watcher = new FolderWatchService();
        var dialog = new DialogService();
        var index = new DocumentIndexService(paths);
        var operations = new DocumentOperationsService();
        var trash = new TrashService();
        var einvoice = new EInvoiceService();
        var preview = new PreviewService();
        var thumbnails = new ThumbnailService(preview);
        var ocr = new OcrService(preview);
        var pdf = new PdfService();
        var scanner = new ScanService(pdf);
        var scanPipeline = new ScanPipelineService(paths, scanner, pdf, settingsService);
        var vendorScanInbox = new VendorScanInboxService();
        var scannerSoftwareDiscovery = new ScannerSoftwareDiscoveryService();
        var backup = new BackupService();
        var updateClient = new UpdateService(paths, settings, settingsService);
        var usageTelemetry = new UsageTelemetryService(settings);
        _usageTelemetryService = usageTelemetry;
        var viewModel = new MainViewModel(settings, settingsService, licenseService, library, watcher, dialog, index, operations, trash, einvoice, preview, thumbnails, ocr, pdf, scanner, scanPipeline, vendorScanInbox, scannerSoftwareDiscovery, backup);
        var window = new MainWindow(viewModel, settings, settingsService, themeService, licenseService, scannerSoftwareDiscovery, scanner, scanPipeline, updateClient, usageTelemetry);
        MainWindow = window;
        window.Show();
    }

    private static async Task RefreshCatalogDeferredAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(45)).ConfigureAwait(false);
        var catalog = new ProductCatalogService();
        TimeSpan[] delays = { TimeSpan.Zero, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15) };
        foreach (var delay in delays)
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay).ConfigureAwait(false);
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                await catalog.RefreshAsync(timeout.Token).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or System.Text.Json.JsonException or IOException
                                     or InvalidDataException or OperationCanceledException)
            {
                // The catalog refresh is optional; retry a few times and then give up.
            }
        }
    }

    private bool AcquireSingleInstance()
    {
        bool ownsMutex;
        try
        {
            _instanceMutex = new Mutex(true, InstanceMutexName, out ownsMutex);
        }
        catch
        {
            return true;
        }
        if (!ownsMutex)
        {
            try { EventWaitHandle.OpenExisting(ActivateEventName).Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }
        try
        {
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            _instanceListenerCancellation = new CancellationTokenSource();
            var cancellationToken = _instanceListenerCancellation.Token;
            _ = Task.Run(() => ListenForActivation(cancellationToken), cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WriteExceptionLog("Einzelinstanz-Aktivierung", ex);
        }
        return true;
    }

    private void ListenForActivation(CancellationToken cancellationToken)
    {
        if (_activateEvent == null) return;
        var waitHandles = new WaitHandle[] { _activateEvent, cancellationToken.WaitHandle };
        while (!cancellationToken.IsCancellationRequested)
        {
            if (WaitHandle.WaitAny(waitHandles) != 0) return;
            Dispatcher.BeginInvoke(new Action(ActivateMainWindow), DispatcherPriority.Normal);
        }
    }

    private void ActivateMainWindow()
    {
        var window = MainWindow;
        if (window == null) return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        if (!window.IsVisible)
            window.Show();
        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Do not close the business application for a recoverable UI error.
        e.Handled = true;
        WriteExceptionLog("Nicht behandelter Oberflächenfehler", e.Exception);
        ShowOneErrorLater("Die Aktion konnte nicht abgeschlossen werden. Deine Dokumente wurden nicht verändert. DokumentenPilot bleibt geöffnet.\n\n" + e.Exception.Message, shutdownAfterwards: false);
    }

    private void ShowOneErrorLater(string message, bool shutdownAfterwards)
    {
        if (Interlocked.CompareExchange(ref _errorNotificationScheduled, 1, 0) != 0) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { MessageBox.Show(message, "DokumentenPilot", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch { }
            Interlocked.Exchange(ref _errorNotificationScheduled, 0);
            if (shutdownAfterwards) Shutdown(-1);
        }), DispatcherPriority.ApplicationIdle);
    }

    private void WriteExceptionLog(string context, Exception exception)
    {
        try
        {
            var paths = _paths ?? new AppPaths();
            paths.EnsureCreated();
            File.AppendAllText(Path.Combine(paths.LogDirectory, $"fehler-{DateTime.Now:yyyy-MM-dd}.log"), $"[{DateTimeOffset.Now:O}] {context}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // A logging failure must never hide or amplify the original error.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _usageTelemetryService?.Dispose();
        _usageTelemetryService = null;
        _instanceListenerCancellation?.Cancel();
        _activateEvent?.Set();
        _activateEvent?.Dispose();
        _instanceListenerCancellation?.Dispose();
        if (_instanceMutex != null)
        {
            try { _instanceMutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
