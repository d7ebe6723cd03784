/*
 * Shows the version, the license request code and the plan prices in a tabbed info window. The
 * constructor fills prices at once from the catalog service's cached or fallback data. On load,
 * and whenever the second tab is selected, an async refresh shows the cached data again and then
 * tries an online refresh with a four-second timeout. On network, timeout, parse or IO errors it
 * falls back to the cache. ApplyCatalog is the one place that turns a snapshot into price and
 * status texts.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CalneFen.Desktop.Views;

public partial class ProductInfoWindow : Window
{
    private readonly ProductCatalogService _catalogService = new();
    private readonly SignedLicenseService _licenseService;
    /// <summary>
    /// Guards RefreshCatalogAsync against overlap: it is set before the first await and cleared in
    /// finally, so a tab switch during a running refresh is dropped, not queued.
    /// </summary>
    private bool _catalogRefreshRunning;
    /// <summary>
    /// The opener reads this after the window closes; it becomes true only through the license
    /// button.
    /// </summary>
    public bool LicenseRequested { get; private set; }

    public ProductInfoWindow(ProductInfoSection initialSection, SignedLicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionText = version is null ? "1.0.21" : $"{version.Major}.{version.Minor}.{version.Build}";
        VersionText.Text = "Version " + versionText;
        ProductVersionText.Text = versionText;
        // The cast depends on the enum values matching the tab order.
        InfoTabs.SelectedIndex = (int)initialSection;
        // Cached or fallback prices are shown before any network access, so the price fields are
        // filled from the start.
        ApplyCatalog(_catalogService.LoadCachedOrFallback());

        Loaded += ProductInfoWindow_Loaded;
        InfoTabs.SelectionChanged += InfoTabs_SelectionChanged;
    }

    private void ProductInfoWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _ = RefreshCatalogAsync();
    }

    private void InfoTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex in the constructor can raise SelectionChanged before the window is
        // loaded; the Loaded handler starts the first refresh instead.
        if (!IsLoaded) return;
        if (InfoTabs.SelectedIndex == 1) _ = RefreshCatalogAsync();
    }

    private async Task RefreshCatalogAsync()
    {
        if (_catalogRefreshRunning) return;
        _catalogRefreshRunning = true;
        // Lets the calling event handler return first; the rest continues on the UI context, so
        // the controls are updated from the UI thread.
        await Task.Yield();
        try
        {
            var cached = _catalogService.LoadCachedOrFallback();
            ApplyCatalog(cached);
            // Replaces the detail line that ApplyCatalog just set with a "refresh running" message
            // chosen by the cache source.
            CatalogDetailText.Text = cached.Source switch
            {
                ProductCatalogSource.Cache => "Zuletzt gespeicherte TORDAREX-LABS-Preise werden angezeigt. Online-Aktualisierung läuft …",
                ProductCatalogSource.Online => "TORDAREX LABS wird auf aktuelle Preise geprüft …",
                _ => "Offline-Fallback wird angezeigt. Online-Aktualisierung läuft …"
            };
            // When the four seconds run out, cancellation surfaces as TaskCanceledException and
            // lands in the catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var refreshed = await _catalogService.RefreshAsync(timeout.Token);
            ApplyCatalog(refreshed);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException)
        {
            var cached = _catalogService.LoadCachedOrFallback();
            ApplyCatalog(cached);
            // Set after ApplyCatalog so that the unreachable notice replaces the source label
            // ApplyCatalog wrote.
            CatalogStatusText.Text = cached.Source == ProductCatalogSource.Cache
                ? "TORDAREX LABS momentan nicht erreichbar – gespeicherte Preise werden verwendet."
                : "TORDAREX LABS momentan nicht erreichbar – Offline-Fallback wird verwendet.";
            CatalogDetailText.Text = "Der Programmstart und alle lokalen Funktionen bleiben davon unberührt.";
        }
        finally { _catalogRefreshRunning = false; }
    }

    private void ApplyCatalog(ProductCatalogSnapshot snapshot)
    {
        var catalog = snapshot.Catalog;
        var twoMonths = ProductCatalogService.FindPlan(catalog, "term_2m", "2m");
        var sixMonths = ProductCatalogService.FindPlan(catalog, "term_6m", "6m");
        var twelveMonths = ProductCatalogService.FindPlan(catalog, "term_12m", "12m");
        var lifetime = ProductCatalogService.FindPlan(catalog, "lifetime");
        var rent12 = ProductCatalogService.FindPlan(catalog, "rent_12m", "rent12");
        var rent24 = ProductCatalogService.FindPlan(catalog, "rent_24m", "rent24");

        Term2PriceText.Text = ProductCatalogService.FormatEuro(twoMonths.Price);
        Term6PriceText.Text = ProductCatalogService.FormatEuro(sixMonths.Price);
        Term12PriceText.Text = ProductCatalogService.FormatEuro(twelveMonths.Price);
        LifetimePriceText.Text = ProductCatalogService.FormatEuro(lifetime.Price);
        Rent12PriceText.Text = ProductCatalogService.FormatEuro(rent12.MonthlyPrice);
        // Uses MinimumTotal when it is positive; otherwise it multiplies the monthly price by the
        // minimum months, so 9.90 × 12 gives 118.80.
        var rent12Total = rent12.MinimumTotal > 0 ? rent12.MinimumTotal : rent12.MonthlyPrice * rent12.MinimumMonths;
        Rent12TotalText.Text = "Gesamt während der Mindestlaufzeit: " + ProductCatalogService.FormatEuro(rent12Total);
        Rent24PriceText.Text = ProductCatalogService.FormatEuro(rent24.MonthlyPrice);
        var rent24Total = rent24.MinimumTotal > 0 ? rent24.MinimumTotal : rent24.MonthlyPrice * rent24.MinimumMonths;
        Rent24TotalText.Text = "Gesamt während der Mindestlaufzeit: " + ProductCatalogService.FormatEuro(rent24Total);

        switch (snapshot.Source)
        {
            case ProductCatalogSource.Online:
                CatalogStatusText.Text = "Aktuelle Preise von TORDAREX LABS";
                // Shows the catalog's UpdatedAt in local time when present, otherwise a generic
                // sync message.
                CatalogDetailText.Text = catalog.UpdatedAt is DateTimeOffset updated
                    ? "Stand: " + updated.ToLocalTime().ToString("dd.MM.yyyy · HH:mm")
                    : "Gerade online mit calnorex.example synchronisiert.";
                break;
            case ProductCatalogSource.Cache:
                CatalogStatusText.Text = "Zuletzt gespeicherte TORDAREX-LABS-Preise";
                CatalogDetailText.Text = snapshot.LoadedUtc is DateTime loaded
                    ? "Cache: " + loaded.ToLocalTime().ToString("dd.MM.yyyy · HH:mm")
                    : "Lokaler Preis-Cache.";
                break;
            default:
                CatalogStatusText.Text = "Offline-Fallbackpreise";
                CatalogDetailText.Text = "Sobald calnorex.example erreichbar ist, werden diese automatisch aktualisiert.";
                break;
        }
    }

    private void CopyRequestCode_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_licenseService.RequestCode);
        ActionStatusText.Text = "Anfragecode wurde kopiert.";
    }

    private void OpenLicense_Click(object sender, RoutedEventArgs e)
    {
        // Only flags the request and closes; the caller decides what happens next.
        LicenseRequested = true;
        Close();
    }

    private void OpenDocumentation_Click(object sender, RoutedEventArgs e)
    {
        // Expects the documentation folder next to the executable; if it is missing, an info box
        // is shown and nothing is launched.
        var path = Path.Combine(AppContext.BaseDirectory, "Dokumentation");
        if (!Directory.Exists(path))
        {
            MessageBox.Show(this, "Der Dokumentationsordner wurde in dieser Ausgabe nicht gefunden.", "Dokumentation", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Quotes the path so that an install directory containing spaces reaches Explorer as
            // one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            MessageBox.Show(this, ex.Message, "Dokumentation nicht geöffnet", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
