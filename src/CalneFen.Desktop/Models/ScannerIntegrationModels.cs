/*
 * Option records for launch mode, output format, interface preference and page size, plus a device
 * descriptor that builds its label from driver kind and name. ScannerIntegrationSettings holds
 * vendor-program options, direct-scan defaults and file-naming state: a pattern, a counter reset
 * mode, the next counter value and a period key. Clone returns an independent copy, including
 * fresh copies of each quick-scan folder entry, so edits to the copy do not reach the original.
 */
namespace CalneFen.Desktop.Models;

public sealed record ScannerLaunchModeOption(
    string Title,
    ScannerLaunchMode Mode,
    string Detail);

public sealed record ScanOutputFormatOption(
    string Title,
    ScanOutputFormat Format,
    string Extension);

public sealed record ScanInterfacePreferenceOption(
    string Title,
    ScanInterfacePreference Preference);

public sealed record ScanPageSizeOption(
    string Title,
    ScanPageSizeKind Size);

public sealed record ScanDeviceDescriptor(
    ScanDriverKind Driver,
    string Id,
    string Name)
{
    /// <summary>
    /// Maps each known driver kind to a label. Any other value, including an undefined number,
    /// falls back to ToString, which gives the member name or the number.
    /// </summary>
    public string DriverTitle => Driver switch
    {
        ScanDriverKind.Wia => "WIA",
        ScanDriverKind.Twain => "TWAIN",
        ScanDriverKind.Escl => "eSCL / Netzwerk",
        _ => Driver.ToString()
    };

    /// <summary>
    /// For example, Name "Office" with Driver Twain gives "Office · TWAIN".
    /// </summary>
    public string DisplayTitle => Name + " · " + DriverTitle;
}

public sealed class ScannerIntegrationSettings
{
    /// <summary>
    /// Initial value of FileNamePattern, so a new instance starts with a non-empty pattern.
    /// </summary>
    private const string DefaultFileNamePattern = "Scan_{Datum}_{Zaehler:0000}";

    public bool AutoDetectVendorSoftware { get; set; }
    public ScannerLaunchMode DefaultLaunchMode { get; set; } = ScannerLaunchMode.InternalWia;
    public bool PassCurrentFolderToVendor { get; set; } = true;
    public string VendorProgramPath { get; set; } = string.Empty;
    public string VendorProgramName { get; set; } = string.Empty;
    public string VendorArguments { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public bool AddOutputFolderAsWorkspace { get; set; }
    public bool MonitorOutputFolder { get; set; } = true;
    public bool AutoImportVendorScans { get; set; } = true;
    /// <summary>
    /// Has no initializer, so this property and the other enum properties below without one start
    /// at the enum's zero value.
    /// </summary>
    public ScanOutputFormat DefaultFormat { get; set; }
    public string PreferredTwainSource { get; set; } = string.Empty;
    public string PreferredDirectDeviceId { get; set; } = string.Empty;
    public string PreferredDirectDeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Null means no driver is stored for the preferred direct device.
    /// </summary>
    public ScanDriverKind? PreferredDirectDeviceDriver { get; set; }
    public ScanInterfacePreference DefaultInterfacePreference { get; set; }
    public int DefaultDpi { get; set; } = 300;
    public ScanColorMode DefaultColorMode { get; set; }
    public ScanSourceKind DefaultSourceKind { get; set; }
    public bool DefaultDuplex { get; set; }
    public bool ShowTwainDriverUi { get; set; }
    public ScanPageSizeKind DefaultPageSize { get; set; } = ScanPageSizeKind.A4;
    public bool EnableAdvancedScanSaving { get; set; }
    public ScanSaveLocationMode SaveLocationMode { get; set; } = ScanSaveLocationMode.FixedFolder;
    public string FixedSaveFolder { get; set; } = string.Empty;
    public bool PromptForFileNameAfterScan { get; set; } = true;
    public string FileNamePattern { get; set; } = DefaultFileNamePattern;
    public ScanCounterResetMode CounterResetMode { get; set; } = ScanCounterResetMode.Daily;
    /// <summary>
    /// Starts at 1. Together with FileNameCounterPeriodKey and CounterResetMode, it forms the
    /// counter state that Clone copies.
    /// </summary>
    public int NextFileNameCounter { get; set; } = 1;
    public string FileNameCounterPeriodKey { get; set; } = string.Empty;
    public List<ScanQuickFolderSettings> QuickScanFolders { get; set; } = [];

    /// <summary>
    /// Copies each property by hand, so any property added to the class must also be listed here,
    /// or the copy gets its default value. The copy shares its strings with the original, which is
    /// harmless because strings are immutable.
    /// </summary>
    public ScannerIntegrationSettings Clone()
    {
        // The quick folder list is rebuilt from per-item clones. A null list, which the public
        // setter allows, becomes an empty list.
        return new ScannerIntegrationSettings
        {
            AutoDetectVendorSoftware = AutoDetectVendorSoftware,
            DefaultLaunchMode = DefaultLaunchMode,
            PassCurrentFolderToVendor = PassCurrentFolderToVendor,
            VendorProgramPath = VendorProgramPath,
            VendorProgramName = VendorProgramName,
            VendorArguments = VendorArguments,
            OutputFolder = OutputFolder,
            AddOutputFolderAsWorkspace = AddOutputFolderAsWorkspace,
            MonitorOutputFolder = MonitorOutputFolder,
            AutoImportVendorScans = AutoImportVendorScans,
            DefaultFormat = DefaultFormat,
            PreferredTwainSource = PreferredTwainSource,
            PreferredDirectDeviceId = PreferredDirectDeviceId,
            PreferredDirectDeviceName = PreferredDirectDeviceName,
            PreferredDirectDeviceDriver = PreferredDirectDeviceDriver,
            DefaultInterfacePreference = DefaultInterfacePreference,
            DefaultDpi = DefaultDpi,
            DefaultColorMode = DefaultColorMode,
            DefaultSourceKind = DefaultSourceKind,
            DefaultDuplex = DefaultDuplex,
            ShowTwainDriverUi = ShowTwainDriverUi,
            DefaultPageSize = DefaultPageSize,
            EnableAdvancedScanSaving = EnableAdvancedScanSaving,
            SaveLocationMode = SaveLocationMode,
            FixedSaveFolder = FixedSaveFolder,
            PromptForFileNameAfterScan = PromptForFileNameAfterScan,
            FileNamePattern = FileNamePattern,
            CounterResetMode = CounterResetMode,
            NextFileNameCounter = NextFileNameCounter,
            FileNameCounterPeriodKey = FileNameCounterPeriodKey,
            QuickScanFolders = QuickScanFolders?.Select(item => item.Clone()).ToList() ?? []
        };
    }
}

public sealed class ScanQuickFolderSettings
{
    public bool IsEnabled { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>
    /// Copies each field, and all three values are immutable, so the result shares no mutable state
    /// with the source.
    /// </summary>
    public ScanQuickFolderSettings Clone()
    {
        return new ScanQuickFolderSettings
        {
            IsEnabled = IsEnabled,
            Name = Name,
            FolderPath = FolderPath
        };
    }
}
