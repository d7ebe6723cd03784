/*
 * Consent dialog whose outcome the caller reads from ConsentGranted after it closes; closing it
 * any other way leaves the default false.
 */
using System.Windows;

namespace CalneFen.Desktop.Views;

public partial class TelemetryConsentWindow : Window
{
    public TelemetryConsentWindow()
    {
        InitializeComponent();
    }

    public bool ConsentGranted { get; private set; }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        ConsentGranted = true;
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        ConsentGranted = false;
        DialogResult = false;
    }
}
