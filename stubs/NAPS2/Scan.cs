// Stand-in for the scanning part of the NAPS2 SDK (scanner drivers and a device), which is not served
// as a package here. It holds only the members Naps2ScanEngine calls: GetDevices lists one stand-in
// device for each driver, and Scan yields white pages of the requested page size, resolution and bit
// depth (two for duplex). No scanner driver is touched.
using System.Runtime.CompilerServices;
using NAPS2.Images;

namespace NAPS2.Scan;

public enum Driver
{
    Wia,
    Twain,
    Escl,
}

public enum PaperSource
{
    Auto,
    Flatbed,
    Feeder,
    Duplex,
}

public enum WiaApiVersion
{
    Default,
    Wia10,
    Wia20,
}

public enum TwainDsm
{
    New,
    Old,
}

public enum TwainTransferMode
{
    Native,
    Memory,
}

public sealed class WiaOptions
{
    public WiaApiVersion WiaApiVersion { get; set; }
}

public sealed class TwainOptions
{
    public bool ShowProgress { get; set; }
    public TwainDsm Dsm { get; set; }
    public TwainTransferMode TransferMode { get; set; }
    public bool IncludeWiaDevices { get; set; }
}

public sealed record ScanDevice(string ID, string Name);

public sealed class ScanOptions
{
    public ScanDevice? Device { get; set; }
    public Driver Driver { get; set; }
    public bool UseNativeUI { get; set; }
    public int Dpi { get; set; } = 200;
    public BitDepth BitDepth { get; set; }
    public PaperSource PaperSource { get; set; }
    public PageSize? PageSize { get; set; }
    public bool MaxQuality { get; set; }
    public int Quality { get; set; } = 75;
    public WiaOptions WiaOptions { get; set; } = new();
    public TwainOptions TwainOptions { get; set; } = new();
}

public sealed class ScanningContext : IDisposable
{
    public ScanningContext(ImageContext imageContext)
    {
        ImageContext = imageContext;
    }

    public ImageContext ImageContext { get; }
    public string? TempFolderPath { get; set; }

    public void Dispose()
    {
    }
}

public static class ScanningContextExtensions
{
    public static void SetUpWin32Worker(this ScanningContext context)
    {
        // The stand-in device needs no 32-bit worker process.
    }
}

public sealed class ScanController
{
    private readonly ScanningContext _context;

    public ScanController(ScanningContext context)
    {
        _context = context;
    }

    public bool PropagateErrors { get; set; }

    public async IAsyncEnumerable<ScanDevice> GetDevices(Driver driver, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        yield return DeviceFor(driver);
    }

    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (options.Device is null || options.Device != DeviceFor(options.Driver))
        {
            throw new InvalidOperationException("Das Gerät ist nicht verfügbar: " + options.Device?.Name);
        }

        var pageSize = options.PageSize ?? PageSize.A4;
        var sheets = options.PaperSource == PaperSource.Duplex ? 2 : 1;
        for (var page = 0; page < sheets; page++)
        {
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            yield return ProcessedImage.CreateBlank(_context.ImageContext, pageSize, Math.Clamp(options.Dpi, 50, 1200), options.BitDepth);
        }
    }

    private static ScanDevice DeviceFor(Driver driver) => new($"standin-{driver.ToString().ToLowerInvariant()}", $"Stand-in-Scanner ({driver.ToString().ToUpperInvariant()})");
}
