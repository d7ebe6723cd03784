/*
 * Runs a time-limited window that receives files from a phone into a target folder. On load it
 * checks for, or offers to request, a private-network firewall exception, then starts a
 * MobileInboxService and shows its QR code, address choices, target folder and expiry. A
 * one-second timer counts down to the session's expiry, and FileReceived events update a running
 * count that HasReceivedFiles exposes. Closing stops the timer, detaches the handler and disposes
 * the service.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Views;

public partial class MobileInboxWindow : Window
{
    private readonly string _targetFolder;
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private MobileInboxService? _service;
    private DateTime _expiresLocal;
    private int _receivedCount;

    /// <summary>
    /// Lets the caller check after the window closes whether at least one file arrived.
    /// </summary>
    public bool HasReceivedFiles => _receivedCount > 0;

    public MobileInboxWindow(string targetFolder)
    {
        InitializeComponent();
        _targetFolder = targetFolder;
        Loaded += OnLoaded;
        // The handler is detached before disposal, so no file event changes the count or text once
        // closing has begun; _service is still null if loading failed before it was created.
        Closing += async (_, _) =>
        {
            _timer.Stop();
            if (_service is not null)
            {
                _service.FileReceived -= OnFileReceived;
                await _service.DisposeAsync();
            }
        };
        _timer.Tick += Timer_Tick;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The firewall step runs first, but its outcome never blocks the start: a declined or
        // failed request only changes the status text.
        await EnsureFirewallPermissionAsync();
        try
        {
            _service = new MobileInboxService(_targetFolder);
            _service.FileReceived += OnFileReceived;

            var session = await _service.StartAsync();
            QrImage.Source = session.QrCode;
            UrlText.Text = session.Url;
            NetworkUrlCombo.ItemsSource = session.NetworkUrls;
            NetworkUrlCombo.SelectedIndex = 0;
            TargetFolderText.Text = session.TargetFolder;
            _expiresLocal = session.ExpiresLocal;
            _timer.Start();
            // Calling the tick handler directly fills in the expiry text at once instead of one
            // second later.
            Timer_Tick(null, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(this, ex.Message, "Handy-Posteingang konnte nicht gestartet werden", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task on every path. It only reports
    /// when permission already exists; otherwise it asks, and on Yes it requests the exception and
    /// reports success, cancellation or another failure in the status text.
    /// </summary>
    private Task EnsureFirewallPermissionAsync()
    {
        if (FirewallPermissionService.HasPrivateLanPermission())
        {
            FirewallStatusText.Text = "Private Windows-Firewall-Freigabe ist eingerichtet.";
            return Task.CompletedTask;
        }

        FirewallStatusText.Text = "Für DokumentenPilot ist noch keine eigene private Firewall-Freigabe hinterlegt.";

        var answer = MessageBox.Show(
            this,
            "Für den Handyempfang benötigt DokumentenPilot eine eingehende Freigabe im privaten Windows-Netzwerk.\n\nWenn die Windows-Abfrage zuvor abgelehnt oder geschlossen wurde, kann DokumentenPilot die Freigabe jetzt erneut einrichten.\n\nFreigabe jetzt anfordern?",
            "Handyempfang freigeben",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        if (answer != MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }

        try
        {
            FirewallPermissionService.RequestPrivateLanPermission();
            FirewallStatusText.Text = "Private Windows-Firewall-Freigabe wurde eingerichtet. Der QR-Code kann jetzt verwendet werden.";
        }
        catch (OperationCanceledException ex)
        {
            FirewallStatusText.Text = ex.Message + " Über den Button unten kannst du die Abfrage jederzeit erneut starten.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            FirewallStatusText.Text = "Freigabe konnte nicht eingerichtet werden: " + ex.Message;
        }

        return Task.CompletedTask;
    }

    private void NetworkUrlCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking another network address regenerates the QR code for that URL, so the phone can
        // use whichever interface it can reach.
        if (NetworkUrlCombo.SelectedItem is not string url) return;
        UrlText.Text = url;
        QrImage.Source = LocalTransferNetworkService.CreateQrCode(url);
    }

    private void OnFileReceived(string path)
    {
        // Dispatcher.Invoke runs the update on the window's UI thread whichever thread raises
        // FileReceived; for example, the third file shows a count of 3 with that file's name.
        Dispatcher.Invoke(() =>
        {
            _receivedCount++;
            ReceivedText.Text = _receivedCount == 1
                ? "1 Datei empfangen: " + Path.GetFileName(path)
                : $"{_receivedCount} Dateien empfangen · zuletzt: {Path.GetFileName(path)}";
        });
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var remaining = _expiresLocal - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            ExpiryText.Text = "Empfangszeit ist abgelaufen.";
            _timer.Stop();
            return;
        }

        // Example: with expiry at 10:15:00 and now 10:12:30, remaining is 2:30 and the text shows
        // 02:30.
        ExpiryText.Text = $"Empfang aktiv · noch {remaining.Minutes:00}:{remaining.Seconds:00} Minuten";
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press that starts on a title-bar button is left to the button instead of starting a
        // window drag.
        if (IsFromButton(e.OriginalSource as DependencyObject)) return;
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the click source and returns true if the source or any
    /// ancestor is a Button.
    /// </summary>
    private static bool IsFromButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Lets the user retry the firewall request at any time, for instance after declining it on
    /// load.
    /// </summary>
    private void RequestFirewallPermission_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            FirewallPermissionService.RequestPrivateLanPermission();
            FirewallStatusText.Text = "Windows fragt gegebenenfalls nach Administratorfreigabe. Danach auf dem Handy einfach erneut verbinden bzw. den QR-Code erneut scannen.";
        }
        catch (OperationCanceledException ex)
        {
            FirewallStatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            FirewallStatusText.Text = "Freigabe konnte nicht erneuert werden: " + ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
