namespace CalneFen.Desktop.Models;

/// <summary>
/// Which scanners and cameras this PC offers, as the device probe found them.
/// </summary>
public sealed record ImagingDeviceAvailability(
    bool ScannerAvailable,
    bool CameraAvailable,
    string Detail,
    bool WiaScannerAvailable,
    bool TwainScannerAvailable,
    IReadOnlyList<string>? TwainSources,
    bool EsclScannerAvailable,
    IEnumerable<ScanDeviceDescriptor>? Devices);
