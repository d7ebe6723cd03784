/*
 * Mutable scan settings defaulting to 300 dpi and A4; Clone copies all eleven properties into a
 * new instance, so one copy can change without affecting the other.
 */
namespace CalneFen.Desktop.Models;

public sealed class ScanAcquisitionOptions
{
    public ScanInterfacePreference InterfacePreference { get; set; }
    /// <summary>
    /// Not range-checked here; any int is accepted.
    /// </summary>
    public int Dpi { get; set; } = 300;
    public ScanColorMode ColorMode { get; set; }
    public ScanSourceKind SourceKind { get; set; }
    public bool Duplex { get; set; }
    public bool ShowDriverUi { get; set; }
    public string PreferredTwainSource { get; set; } = string.Empty;
    public string PreferredDeviceId { get; set; } = string.Empty;
    public string PreferredDeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so null leaves the driver unspecified instead of picking the enum's default
    /// member.
    /// </summary>
    public ScanDriverKind? PreferredDeviceDriver { get; set; }
    public ScanPageSizeKind PageSize { get; set; } = ScanPageSizeKind.A4;

    /// <summary>
    /// All properties are enums, ints, bools or immutable strings, so this member-wise copy leaves
    /// the two instances fully independent.
    /// </summary>
    public ScanAcquisitionOptions Clone()
    {
        return new ScanAcquisitionOptions
        {
            InterfacePreference = InterfacePreference,
            Dpi = Dpi,
            ColorMode = ColorMode,
            SourceKind = SourceKind,
            Duplex = Duplex,
            ShowDriverUi = ShowDriverUi,
            PreferredTwainSource = PreferredTwainSource,
            PreferredDeviceId = PreferredDeviceId,
            PreferredDeviceName = PreferredDeviceName,
            PreferredDeviceDriver = PreferredDeviceDriver,
            PageSize = PageSize
        };
    }
}
