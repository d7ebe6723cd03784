/*
 * Handles the main window's startup and shutdown, update notices and the theme editor, and holds
 * two visual-tree search helpers. On load it asks once for telemetry consent and saves the answer,
 * applies telemetry settings, initialises the view model, then starts the licence-refresh and
 * update-check timers and runs a first update check. On close it stops the timers, unsubscribes
 * from update-state changes, cancels any hover preview, saves the layout and disposes the view
 * model. Update state flows from the update service's Current snapshot into the banner through
 * UpdateService_StateChanged. A manual check clears the dismissed version, so a postponed update
 * can appear again.
 */
using System.Windows;
using System.Windows.Media;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;

public partial class MainWindow
{
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        HoverPreviewPopup.CustomPopupPlacementCallback = HoverPreviewPopup_CustomPopupPlacement;
        _initialized = true;
        // The dialog runs only while ConsentAsked is false; setting it and saving at once means
        // the question is asked a single time, and the dialog's answer becomes the Enabled flag.
        if (!_settings.Telemetry.ConsentAsked)
        {
            var consent = new TelemetryConsentWindow { Owner = this };
            consent.ShowDialog();
            _settings.Telemetry.ConsentAsked = true;
            _settings.Telemetry.Enabled = consent.ConsentGranted;
            _settingsService.Save(_settings);
        }

        // The task is discarded, so applying telemetry settings runs in the background and
        // initialisation does not wait for it.
        _ = _usageTelemetryService.ApplySettingsAsync();
        await _viewModel.InitializeAsync();
        // The view model checks online once a day; the timer re-reads the local state (trial days, lease).
        _licenseRefreshTimer.Tick += (_, _) => _viewModel.RefreshLicense();
        _licenseRefreshTimer.Start();
        _updateCheckTimer.Start();
        // Runs after the timers start, so one check happens at startup; this path calls the
        // service without force.
        await CheckForUpdatesIfDueAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _licenseRefreshTimer.Stop();
        _updateCheckTimer.Stop();
        _typeSearchTimer.Stop();
        _secondaryTypeSearchTimer.Stop();
        // Unsubscribing stops the update service from calling back into the closed window.
        _updateService.StateChanged -= UpdateService_StateChanged;
        _hoverPreviewCancellation?.Cancel();
        SaveLayoutSettings();
        _viewModel.Dispose();
    }

    private Task CheckForUpdatesIfDueAsync() => _updateService.CheckForUpdatesAsync();

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Repeated clicks are ignored while a forced check is running; the finally block resets
        // the flag even if the check throws.
        if (_manualUpdateCheckRunning) return;
        _manualUpdateCheckRunning = true;
        _dismissedUpdateVersion = null;
        try
        {
            await _updateService.CheckForUpdatesAsync(force: true);
        }
        finally
        {
            _manualUpdateCheckRunning = false;
        }

        // Only Current and Error get a message box; for the other states the banner shown by
        // UpdateService_StateChanged reports the result.
        var snapshot = _updateService.Current;
        if (snapshot.Status is AppUpdateStatus.Current or AppUpdateStatus.Error)
            MessageBox.Show(this, snapshot.Title + "\n\n" + snapshot.Detail, "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void UpdateService_StateChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread; the handler re-posts itself to the dispatcher
        // and returns, so the control updates below always run on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateService_StateChanged(sender, e)));
            return;
        }

        var snapshot = _updateService.Current;
        // Shown while an update is offered, or when an error arrives while the banner is already
        // visible; hidden for a non-required version equal to the dismissed one. Example: Error
        // with a collapsed banner stays hidden, and a required update ignores dismissal.
        var offered = snapshot.Status is AppUpdateStatus.Available or AppUpdateStatus.Downloading or AppUpdateStatus.ReadyToInstall;
        var failedWhileShown = snapshot.Status == AppUpdateStatus.Error && UpdateBanner.Visibility == Visibility.Visible;
        var dismissed = !snapshot.Required && snapshot.Version == _dismissedUpdateVersion;
        if (!(offered || failedWhileShown) || dismissed)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateBannerTitle.Text = snapshot.Title;
        UpdateBannerDetail.Text = snapshot.Detail;
        UpdateProgressBar.Visibility = snapshot.Status == AppUpdateStatus.Downloading ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgressBar.Value = snapshot.Progress;
        UpdateNotesButton.Visibility = string.IsNullOrWhiteSpace(snapshot.ReleaseNotes) ? Visibility.Collapsed : Visibility.Visible;
        // The main button appears only for offered states, is disabled while downloading and reads
        // "Jetzt installieren" once the update is ready.
        UpdatePrimaryButton.Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
        UpdatePrimaryButton.IsEnabled = snapshot.Status != AppUpdateStatus.Downloading;
        UpdatePrimaryButton.Content = snapshot.Status == AppUpdateStatus.ReadyToInstall ? "Jetzt installieren" : "Herunterladen";
        // The Later button is hidden for required updates, so they cannot be postponed.
        UpdateLaterButton.Visibility = snapshot.Required ? Visibility.Collapsed : Visibility.Visible;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenThemeEditor_Click(object sender, RoutedEventArgs e)
    {
        // The dialog edits a clone and gets a callback that applies each change live as a preview;
        // the saved theme is replaced only when the dialog returns true.
        var dialog = new ThemeEditorWindow(_settings.Theme.Clone(), theme => _themeService.Apply(theme)) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _settings.Theme = dialog.ResultTheme.Clone();
            _settingsService.Save(_settings);
        }

        // Applying the saved theme afterwards undoes a preview left by a cancelled dialog, or
        // applies the confirmed theme.
        _themeService.Apply(_settings.Theme);
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it and returns the first T
    /// found; a null root or no match gives null.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) return null;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) return match;
            if (FindVisualDescendant<T>(child) is { } found) return found;
        }

        return null;
    }

    /// <summary>
    /// Walks upward until it reaches a T or null, and returns the start element itself if it is
    /// already a T. 2D and 3D visuals use the visual parent; other elements, such as content
    /// elements, use the logical parent, because VisualTreeHelper.GetParent does not accept them.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return element as T;
    }
}
