/*
 * Declares the scanner option sets: how scanning starts, the driver interface preferred and used,
 * colour, source, page size, save location, counter reset and output format.
 */
namespace CalneFen.Desktop.Models;

public enum ScannerLaunchMode
{
    VendorSoftware,
    InternalWia,
    AskEveryTime,
}

public enum ScanInterfacePreference
{
    Auto,
    Wia,
    Twain,
    Escl,
}

public enum ScanDriverKind
{
    Wia,
    Twain,
    Escl,
}

public enum ScanColorMode
{
    Color,
    Grayscale,
    BlackWhite,
}

public enum ScanSourceKind
{
    Auto,
    Flatbed,
    Feeder,
}

public enum ScanPageSizeKind
{
    Auto,
    A4,
    A5,
    Letter,
    Legal,
}

public enum ScanSaveLocationMode
{
    ActivePane,
    FixedFolder,
}

public enum ScanCounterResetMode
{
    Never,
    Daily,
    Monthly,
    Yearly,
}

public enum ScanOutputFormat
{
    Pdf,
    Jpeg,
    Png,
    Tiff,
    Bmp,
}
