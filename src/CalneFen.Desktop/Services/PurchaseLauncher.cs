using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Opens the shop page for DokumentenPilot in the browser, with this PC's request code.
/// </summary>
public static class PurchaseLauncher
{
    private const string ShopAddress = "https://shop.calnorex.example/dokumentenpilot/kaufen";

    public static bool TryOpen(Window owner, string requestCode, string? plan)
    {
        var address = $"{ShopAddress}?code={Uri.EscapeDataString(requestCode)}"
                      + (string.IsNullOrWhiteSpace(plan) ? string.Empty : "&plan=" + Uri.EscapeDataString(plan));
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(owner,
                "Der Browser konnte nicht geöffnet werden. Bitte diese Adresse im Browser aufrufen:\n\n" + address,
                "Kaufseite", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
