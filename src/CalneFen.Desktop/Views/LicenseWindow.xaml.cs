/*
 * Lets the user view and change the license of this installation, and shows purchase prices while
 * no full license is active. Status always comes from the license service: RefreshStatus treats
 * only an active, non-trial license as licensed and switches between a licensed panel and an
 * activation panel. Users can activate in two ways: online by purchase e-mail, or manually with a
 * pasted code or a loaded file. Each network call is bounded by its own cancellation timeout.
 * Prices show cached or fallback data at once, then a background refresh replaces them when the
 * online catalog answers.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class LicenseWindow : Window
{
    private readonly SignedLicenseService _licenseService;
    /// <summary>
    /// Each window gets its own catalog service, so cached and refreshed prices are not shared with
    /// other window instances.
    /// </summary>
    private readonly ProductCatalogService _catalogService = new();
    /// <summary>
    /// Set before the first await in RefreshPricesAsync, so a second call made while a refresh is
    /// still pending returns at once instead of starting a parallel request.
    /// </summary>
    private bool _priceRefreshRunning;

    public LicenseWindow(SignedLicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        // The request code identifies this PC; it is shown once here and is never refreshed later.
        RequestCodeText.Text = licenseService.RequestCode;
        // Status is filled in before the window appears, so the right panel is visible on first
        // render.
        RefreshStatus();
        Loaded += LicenseWindow_Loaded;
    }

    public bool LicenseChanged { get; private set; }

    private void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var status = _licenseService.GetCurrentStatus();
        // A full license hides the activation panel, so neither cached nor online prices are
        // loaded for it.
        if (status.IsActive && !status.IsTrial) return;
        ApplyPrices(_catalogService.LoadCachedOrFallback());
        // Fire-and-forget: the window shows the local prices at once and is not blocked by the
        // four-second online refresh.
        _ = RefreshPricesAsync();
    }

    private void RefreshStatus()
    {
        var status = _licenseService.GetCurrentStatus();
        // A trial counts as unlicensed even while active, so trial users still see the activation
        // panel and prices.
        var licensed = status.IsActive && !status.IsTrial;
        WindowTitleText.Text = licensed ? "Lizenz" : "Lizenz aktivieren";
        CurrentStatusText.Text = licensed
            ? "Registrierte Lizenz aktiv."
            : $"{status.Title} · {status.Detail}";
        LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        ActivationPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        if (licensed)
        {
            // int.MaxValue marks a license with no end date, for example a lifetime plan; any
            // other value is shown as remaining days.
            LicensedDetailText.Text = status.DaysRemaining == int.MaxValue
                ? "Diese Installation von DokumentenPilot ist dauerhaft lizenziert."
                : $"Diese Installation von DokumentenPilot ist lizenziert. Verbleibende Laufzeit: {status.DaysRemaining} Tag(e).";
        }
    }

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_licenseService.RequestCode);
        // Only the status line changes here; the next RefreshStatus call overwrites this message.
        CurrentStatusText.Text = "Anfragecode wurde kopiert.";
    }

    private void BuyOnline_Click(object sender, RoutedEventArgs e)
    {
        PurchaseLauncher.TryOpen(this, _licenseService.RequestCode, null);
    }

    private async void OnlineLookup_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(OnlineEmailBox.Text))
        {
            MessageBox.Show(this, "Bitte die E-Mail-Adresse des Kaufs eingeben.", "E-Mail fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OnlineLookupButton.IsEnabled = false;
        OnlineActivateButton.IsEnabled = false;
        // Hides any earlier result so an old answer is not shown next to the new query.
        OnlineLookupResultBorder.Visibility = Visibility.Collapsed;
        CurrentStatusText.Text = "NORDWERK SOFTWARE wird nach einer passenden Lizenz für diesen PC gefragt …";
        try
        {
            // Eight seconds bounds the whole lookup; when it runs out, the catch below shows a
            // server-not-responding message instead of the result.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var lookup = await _licenseService.LookupOnlineLicenseAsync(OnlineEmailBox.Text, timeout.Token);
            OnlineLookupResultBorder.Visibility = Visibility.Visible;
            OnlineLookupResultText.Text = lookup.Detail;
            CurrentStatusText.Text = lookup.Success
                ? "Passende Online-Lizenz gefunden. Du kannst sie jetzt aktivieren."
                : "Keine passende Online-Lizenz gefunden.";
        }
        catch (OperationCanceledException)
        {
            CurrentStatusText.Text = "NORDWERK SOFTWARE antwortet momentan nicht. Bitte später erneut versuchen.";
        }
        finally
        {
            // Runs on success, on a "not found" answer and on timeout, so both online buttons are
            // always usable again.
            OnlineLookupButton.IsEnabled = true;
            OnlineActivateButton.IsEnabled = true;
        }
    }

    private async void OnlineActivate_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true rejects both unchecked and
        // undetermined states.
        if (AcceptOnlineTermsBox.IsChecked != true)
        {
            MessageBox.Show(this, "Bitte zuerst EULA und Datenschutzhinweise lesen und bestätigen.",
                "Zustimmung erforderlich", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(OnlineEmailBox.Text))
        {
            MessageBox.Show(this, "Bitte die E-Mail-Adresse des Kaufs eingeben.", "E-Mail fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OnlineLookupResultBorder.Visibility = Visibility.Collapsed;
        OnlineActivateButton.IsEnabled = false;
        OnlineLookupButton.IsEnabled = false;
        CurrentStatusText.Text = "Lizenz wird abgerufen …";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var result = await _licenseService.ActivateFromOnlineAccountAsync(OnlineEmailBox.Text, timeout.Token);
            if (!result.Success)
            {
                // On failure the status line is rebuilt from the service, which replaces the
                // "retrieving" text before the warning box appears.
                RefreshStatus();
                MessageBox.Show(this, result.Detail, "Aktivierung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Set only after a successful activation; the code that opened this window can read it
            // once the window closes to decide whether to reload license-dependent state.
            LicenseChanged = true;
            RefreshStatus();
            MessageBox.Show(this, "DokumentenPilot ist jetzt lizenziert.", "Lizenz aktiviert",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            CurrentStatusText.Text = "NORDWERK SOFTWARE antwortet momentan nicht. Bitte später erneut versuchen.";
        }
        finally
        {
            OnlineActivateButton.IsEnabled = true;
            OnlineLookupButton.IsEnabled = true;
        }
    }

    private void OpenManualLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "DokumentenPilot-Lizenz öffnen",
            Filter = "DokumentenPilot-Lizenz|*.dplicense;*.txt|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 16384 bytes are rejected before reading; throwing an IOException sends
            // this case into the same warning dialog as real read errors.
            if (info.Length > 16384) throw new IOException("Die Lizenzdatei ist ungewöhnlich groß.");
            // Only loads the trimmed text into the box; nothing is stored or activated until the
            // user presses the manual activate button.
            ManualTokenBox.Text = File.ReadAllText(dialog.FileName).Trim();
            // The tooltip keeps the source path visible after the file dialog closes.
            ManualTokenBox.ToolTip = dialog.FileName;
            CurrentStatusText.Text = "Lizenzdatei geladen. Zum Speichern bitte „Lizenzcode aktivieren“ wählen.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Lizenzdatei konnte nicht gelesen werden",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ManualActivate_Click(object sender, RoutedEventArgs e)
    {
        if (AcceptManualTermsBox.IsChecked != true)
        {
            MessageBox.Show(this, "Bitte zuerst EULA und Datenschutzhinweise lesen und bestätigen.",
                "Zustimmung erforderlich", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(ManualTokenBox.Text))
        {
            MessageBox.Show(this, "Bitte einen Lizenzcode einfügen oder eine .dplicense-Datei öffnen.", "Lizenzcode fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Unlike the online flow, only the manual button is disabled, so the e-mail lookup stays
        // usable during the check.
        ManualActivateButton.IsEnabled = false;
        CurrentStatusText.Text = "Lizenzcode wird geprüft …";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var result = await _licenseService.ActivateOnlineAsync(ManualTokenBox.Text, timeout.Token);
            if (!result.Success)
            {
                RefreshStatus();
                MessageBox.Show(this, result.Detail, "Lizenz konnte nicht aktiviert werden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LicenseChanged = true;
            RefreshStatus();
            MessageBox.Show(this, "DokumentenPilot ist jetzt lizenziert.", "Lizenz aktiviert", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            // The timeout message explains that a failed server check does not always block
            // activation, which depends on the license type.
            CurrentStatusText.Text = "Die Online-Prüfung hat zu lange gedauert. Kauf-Lizenzen ohne Onlinepflicht können weiterhin lokal aktiviert werden; Mietlizenzen benötigen bei der ersten Aktivierung den Server.";
        }
        finally
        {
            ManualActivateButton.IsEnabled = true;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(this,
            "Die gespeicherte Lizenz wirklich von diesem PC entfernen?\n\nDer Anfragecode dieses PCs bleibt gleich. Die echten Dateien und Einstellungen von DokumentenPilot werden nicht verändert.",
            "Lizenz entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the box, leaves the license in place.
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            _licenseService.RemoveCommercialLicense();
            LicenseChanged = true;
            RefreshStatus();
            // After removal the activation panel with its prices is visible again, so prices are
            // loaded the same way as in the Loaded handler.
            ApplyPrices(_catalogService.LoadCachedOrFallback());
            _ = RefreshPricesAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Lizenz konnte nicht entfernt werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    private void OpenLegalInfo_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProductInfoWindow(ProductInfoSection.Eula, _licenseService) { Owner = this };
        window.ShowDialog();
    }

    private async Task RefreshPricesAsync()
    {
        if (_priceRefreshRunning) return;
        _priceRefreshRunning = true;
        try
        {
            // Four seconds, shorter than the activation timeouts, since a slow price refresh only
            // delays display and is not critical.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // Prices change only if the refresh returns a snapshot; on a listed failure the
            // earlier prices stay on screen.
            ApplyPrices(await _catalogService.RefreshAsync(timeout.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or JsonException or IOException or InvalidDataException)
        {
            // Die lokalen Preise bleiben gültig; Kauf- und Aktivierungsfunktionen sind nicht betroffen.
        }
        finally
        {
            _priceRefreshRunning = false;
        }
    }

    private void ApplyPrices(ProductCatalogSnapshot snapshot)
    {
        var catalog = snapshot.Catalog;
        // FindPlan is given a primary plan id plus alternative keys, so catalogs that use either
        // spelling of a plan are matched.
        var twoMonths = ProductCatalogService.FindPlan(catalog, "term_2m", "2m");
        var sixMonths = ProductCatalogService.FindPlan(catalog, "term_6m", "6m");
        var twelveMonths = ProductCatalogService.FindPlan(catalog, "term_12m", "12m");
        var lifetime = ProductCatalogService.FindPlan(catalog, "lifetime");
        var rentTwelve = ProductCatalogService.FindPlan(catalog, "rent_12m", "rent12");
        var rentTwentyFour = ProductCatalogService.FindPlan(catalog, "rent_24m", "rent24");
        // Term and lifetime plans show a one-off price, while the two rental plans below use
        // MonthlyPrice with a per-month suffix.
        Term2PriceText.Text = ProductCatalogService.FormatEuro(twoMonths.Price);
        Term6PriceText.Text = ProductCatalogService.FormatEuro(sixMonths.Price);
        Term12PriceText.Text = ProductCatalogService.FormatEuro(twelveMonths.Price);
        LifetimePriceText.Text = ProductCatalogService.FormatEuro(lifetime.Price);
        Rent12PriceText.Text = ProductCatalogService.FormatEuro(rentTwelve.MonthlyPrice) + " / Monat";
        Rent24PriceText.Text = ProductCatalogService.FormatEuro(rentTwentyFour.MonthlyPrice) + " / Monat";
        // Tells the user how current the prices are: Online means fresh from the server, Cache
        // means last saved, and any other source, such as built-in fallback data, is labeled
        // offline.
        PriceStatusText.Text = snapshot.Source switch
        {
            ProductCatalogSource.Online => "Aktuelle Preise von NORDWERK SOFTWARE",
            ProductCatalogSource.Cache => "Zuletzt gespeicherte Preise",
            _ => "Offline-Preise"
        };
    }
}
