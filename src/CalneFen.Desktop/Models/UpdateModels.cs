/*
 * Declares the option sets for update check states, product information sections and UI density.
 */
namespace CalneFen.Desktop.Models;

public enum AppUpdateStatus
{
    Idle,
    Checking,
    Available,
    Downloading,
    ReadyToInstall,
    Current,
    Error,
}

public enum ProductInfoSection
{
    Product,
    Prices,
    Privacy,
    Eula,
    CopyrightAndLicenses,
}

public enum UiDensityMode
{
    WindowsCompact,
    Comfortable,
}
