/*
 * Runs a time-limited window that serves a set of documents to a phone for download. On load it
 * offers to request a private-network firewall exception when none exists. It then starts a
 * MobileFileShareService and shows its QR code, address choices, file names and expiry. A
 * one-second timer counts down to expiry, and FileDownloaded events update a download count;
 * closing stops the timer, detaches the handler and disposes the service.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

public partial class MobileShareWindow : Window
{
    private readonly IReadOnlyList<DocumentItem> _documents;
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private MobileFileShareService? _service;
    private DateTime _expiresLocal;
    private int _downloadCount;

    public MobileShareWindow(IReadOnlyList<DocumentItem> documents)
    {
        InitializeComponent();
        _documents = documents;
        Loaded += OnLoaded;
        // Detaching before disposal means no download event changes the text once closing has
        // begun; _service is null if loading failed before it was created.
        Closing += async (_, _) =>
        {
            _timer.Stop();
            if (_service is not null)
            {
                _service.FileDownloaded -= OnFileDownloaded;
                await _service.DisposeAsync();
            }
        };
        _timer.Tick += Timer_Tick;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The request is made only when permission is missing and the user answers Yes. A failed
        // request is shown only as information, and the share still starts.
        if (!FirewallPermissionService.HasPrivateLanPermission()
            && MessageBox.Show(this, "Damit das Handy die Dateien laden kann, benötigt DokumentenPilot eine eingehende Freigabe im privaten Windows-Netzwerk.\n\nFreigabe jetzt anfordern?",
                "Handy-Freigabe", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
        {
            try { FirewallPermissionService.RequestPrivateLanPermission(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                MessageBox.Show(this, ex.Message, "Handy-Freigabe", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        try
        {
            _service = new MobileFileShareService(_documents);
            _service.FileDownloaded += OnFileDownloaded;
            var session = await _service.StartAsync();
            QrImage.Source = session.QrCode;
            UrlText.Text = session.Url;
            NetworkUrlCombo.ItemsSource = session.NetworkUrls;
            NetworkUrlCombo.SelectedIndex = 0;
            FileList.ItemsSource = session.FileNames;
            _expiresLocal = session.ExpiresLocal;
            _timer.Start();
            // Fills in the expiry text immediately rather than after the first tick.
            Timer_Tick(null, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(this, ex.Message, "Handy-Freigabe konnte nicht gestartet werden", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    private void NetworkUrlCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NetworkUrlCombo.SelectedItem is not string url) return;
        UrlText.Text = url;
        QrImage.Source = LocalTransferNetworkService.CreateQrCode(url);
    }

    private void OnFileDownloaded(string name)
    {
        // Runs the counter and text update on the UI thread. The first download shows its name
        // alone, and later ones show the running count with the latest name.
        Dispatcher.Invoke(() =>
        {
            _downloadCount++;
            DownloadText.Text = _downloadCount == 1
                ? "1 Download: " + name
                : $"{_downloadCount} Downloads · zuletzt: {name}";
        });
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var remaining = _expiresLocal - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            ExpiryText.Text = "Freigabezeit ist abgelaufen.";
            _timer.Stop();
            return;
        }

        // Minutes and Seconds are the components of the remaining time, so 4 min 5 s left displays
        // as 04:05.
        ExpiryText.Text = $"Freigabe aktiv · noch {remaining.Minutes:00}:{remaining.Seconds:00} Minuten";
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a title-bar button goes to the button and is not turned into a window drag.
        if (IsFromButton(e.OriginalSource as DependencyObject)) return;
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private static bool IsFromButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
