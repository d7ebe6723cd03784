/*
 * Runs as a separate command-line host that either probes for imaging devices or acquires one scan
 * and reports the outcome as JSON in the file named by --result. Main parses the arguments, sends
 * --probe requests to ProbeDevices, sends twain mode to TwainBridge.Acquire, and sends every other
 * mode to the WIA common dialog through late-bound COM. Errors are caught and turned into result
 * records, so the caller reads both the result file and the exit code. WIA objects are released in
 * finally blocks once each step finishes with them.
 */
using System.Globalization;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace CalneFen.ScanHost;

internal static class Program
{
    /// <summary>
    /// Format identifiers handed to WIA's ShowAcquireImage; AcquireWia picks one from the --format
    /// text, with JPEG as the default.
    /// </summary>
    private const string BmpFormat = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
    private const string JpegFormat = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    private const string PngFormat = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
    private const string TiffFormat = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";
    /// <summary>
    /// Compared with each WIA device's Type property while probing, and passed as the requested
    /// device type when acquiring.
    /// </summary>
    private const int ScannerDeviceType = 1;
    private const int CameraDeviceType = 2;
    private const int MaximizeQualityBias = 0x00020000;

    /// <summary>
    /// The thread is marked STA for the COM dialogs and devices it creates.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Without --result there is nowhere to report, so exit code 2 is returned before any other
        // work.
        var resultFile = ReadArgument(args, "--result");
        if (string.IsNullOrWhiteSpace(resultFile))
        {
            return 2;
        }

        // --probe may appear anywhere in the arguments and takes precedence over any acquisition
        // options.
        if (args.Any(value => value.Equals("--probe", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                WriteResult(resultFile, ProbeDevices());
                return 0;
            }
            catch (Exception exception)
            {
                WriteResult(resultFile, new DeviceProbeResult(
                    false,
                    false,
                    $"Bildaufnahme konnte nicht geprüft werden: {exception.Message}",
                    false,
                    false,
                    Array.Empty<string>()));
                return 1;
            }
        }

        var outputPath = ReadArgument(args, "--output");
        var mode = ReadArgument(args, "--mode") ?? "scanner";
        var format = ReadArgument(args, "--format") ?? "jpeg";
        var source = ReadArgument(args, "--source");
        // A missing or non-numeric --dpi gives 300, and any parsed value is clamped, so "2400"
        // becomes 1200 and "50" becomes 75.
        var dpi = ReadIntArgument(args, "--dpi", 300, 75, 1200);
        var colorMode = ReadArgument(args, "--color") ?? "Color";
        var sourceKind = ReadArgument(args, "--source-kind") ?? "Auto";
        var duplex = args.Any(value => value.Equals("--duplex", StringComparison.OrdinalIgnoreCase));
        var driverUi = args.Any(value => value.Equals("--driver-ui", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return 2;
        }

        ScanHostResult result;
        try
        {
            if (mode.Equals("twain", StringComparison.OrdinalIgnoreCase))
            {
                // The selector is requested only when --driver-ui is set and the process is not
                // 64-bit.
                var showSelector = driverUi && !Environment.Is64BitProcess;
                var twain = CalneFen.ScannerBridge.TwainBridge.Acquire(Path.GetFullPath(outputPath), format, source, showSelector, dpi, colorMode, sourceKind, duplex);
                result = new ScanHostResult(twain.Success, twain.Cancelled, twain.OutputPath, twain.Detail, twain.OutputPaths);
            }
            else
            {
                result = AcquireWia(Path.GetFullPath(outputPath), mode, format, colorMode);
            }
        }
        catch (COMException exception) when (unchecked((uint)exception.HResult) == 0x800704C7 || unchecked((uint)exception.HResult) == 0x80210064)
        {
            result = new ScanHostResult(false, true, null, "Der Vorgang wurde abgebrochen.");
        }
        catch (Exception exception)
        {
            result = new ScanHostResult(false, false, null, exception.Message);
        }

        // If the result cannot be written, exit code 3 tells the caller the file cannot be
        // trusted.
        try
        {
            WriteResult(resultFile, result);
        }
        catch
        {
            return 3;
        }

        // A cancellation exits with 0 like a success, so callers must check Cancelled in the file
        // to tell the two apart.
        return result.Success || result.Cancelled ? 0 : 1;
    }

    /// <summary>
    /// Combines both detection paths, so the scanner counts as available if either WIA or TWAIN
    /// finds one. With a WIA scanner and two TWAIN sources, Detail reads "WIA-Scanner erkannt ·
    /// TWAIN 64-Bit: 2 Quelle(n)".
    /// </summary>
    private static DeviceProbeResult ProbeDevices()
    {
        var wia = ProbeWiaDevices();
        var twain = CalneFen.ScannerBridge.TwainBridge.Probe();
        var scannerAvailable = wia.ScannerAvailable || twain.Available;

        var details = new List<string>();
        if (wia.ScannerAvailable) details.Add("WIA-Scanner erkannt");
        if (twain.Available) details.Add($"TWAIN 64-Bit: {twain.Sources.Count} Quelle(n)");
        if (wia.CameraAvailable) details.Add("Kamera erkannt");
        if (details.Count == 0) details.Add("Kein WIA-/64-Bit-TWAIN-Gerät erkannt");

        return new DeviceProbeResult(scannerAvailable, wia.CameraAvailable, string.Join(" · ", details), wia.ScannerAvailable, twain.Available, twain.Sources);
    }

    /// <summary>
    /// A missing WIA registration is not an error here: both flags come back false.
    /// </summary>
    private static WiaProbeResult ProbeWiaDevices()
    {
        var type = Type.GetTypeFromProgID("WIA.DeviceManager");
        if (type is null)
        {
            return new WiaProbeResult(false, false);
        }

        object? manager = null;
        object? deviceInfos = null;
        var scannerAvailable = false;
        var cameraAvailable = false;
        try
        {
            manager = Activator.CreateInstance(type);
            if (manager is null)
            {
                return new WiaProbeResult(false, false);
            }

            dynamic wia = manager;
            deviceInfos = wia.DeviceInfos;
            dynamic devices = deviceInfos;
            var count = Convert.ToInt32(devices.Count);
            // The WIA collection is indexed from 1, so the loop runs from 1 to Count inclusive.
            for (var index = 1; index <= count; index += 1)
            {
                object? entry = null;
                try
                {
                    entry = devices[index];
                    dynamic current = entry;
                    var deviceType = Convert.ToInt32(current.Type);
                    scannerAvailable |= deviceType == ScannerDeviceType;
                    cameraAvailable |= deviceType == CameraDeviceType;
                    // Stops early once both kinds are found, because later devices cannot change
                    // either flag.
                    if (scannerAvailable && cameraAvailable)
                    {
                        break;
                    }
                }
                finally
                {
                    // Each entry is released inside the loop, so a device whose Type read throws
                    // is still released before the exception leaves the method.
                    ReleaseComObject(entry);
                }
            }
        }
        finally
        {
            ReleaseComObject(deviceInfos);
            ReleaseComObject(manager);
        }

        return new WiaProbeResult(scannerAvailable, cameraAvailable);
    }

    private static ScanHostResult AcquireWia(string outputPath, string mode, string format, string colorMode)
    {
        var type = Type.GetTypeFromProgID("WIA.CommonDialog")
            ?? throw new InvalidOperationException("Windows-Bilderfassung (WIA) ist auf diesem PC nicht verfügbar.");

        object? dialog = null;
        object? image = null;
        try
        {
            dialog = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("Der Windows-Scannerdialog konnte nicht gestartet werden.");
            dynamic wiaDialog = dialog;

            // Any mode other than camera, including an unknown value, requests a scanner.
            var deviceType = mode.Equals("camera", StringComparison.OrdinalIgnoreCase)
                ? CameraDeviceType
                : ScannerDeviceType;

            var wiaFormat = format.ToLowerInvariant() switch
            {
                "png" => PngFormat,
                "tif" or "tiff" => TiffFormat,
                "bmp" => BmpFormat,
                _ => JpegFormat
            };
            // Maps the colour mode to the intent value: BlackWhite gives 4, Grayscale gives 2, and
            // anything else, including the default Color, gives 1.
            var intent = colorMode.Equals("BlackWhite", StringComparison.OrdinalIgnoreCase)
                ? 4
                : colorMode.Equals("Grayscale", StringComparison.OrdinalIgnoreCase)
                    ? 2
                    : 1;
            image = wiaDialog.ShowAcquireImage(
                deviceType,
                intent,
                MaximizeQualityBias,
                wiaFormat,
                true,
                true,
                false);

            // A null image from the dialog is treated as the user cancelling, not as an error.
            if (image is null)
            {
                return new ScanHostResult(false, true, null, "Der Vorgang wurde abgebrochen.");
            }

            var directory = Path.GetDirectoryName(outputPath)
                ?? throw new IOException("Der Ausgabeordner ist ungültig.");
            Directory.CreateDirectory(directory);
            // Existing files are never overwritten; the check runs after the device has already
            // delivered the image, so that scan is discarded.
            if (File.Exists(outputPath))
            {
                throw new IOException("Die Zieldatei existiert bereits.");
            }

            dynamic acquired = image;
            acquired.SaveFile(outputPath);
            // Guards against a save call that returns without producing a usable file.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            {
                throw new IOException("Das Gerät hat keine Bilddatei geliefert.");
            }

            return new ScanHostResult(true, false, outputPath, "WIA-Aufnahme abgeschlossen.", [outputPath]);
        }
        finally
        {
            ReleaseComObject(image);
            ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Parsing uses the invariant culture; out-of-range numbers are clamped, and text that does not
    /// parse returns the fallback without checking the range.
    /// </summary>
    private static int ReadIntArgument(string[] args, string name, int fallback, int minimum, int maximum)
    {
        if (!int.TryParse(ReadArgument(args, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Finds the first case-insensitive match of the name and returns the argument after it, so
    /// ["--dpi", "600"] gives "600". A flag given as the last argument returns null.
    /// </summary>
    private static string? ReadArgument(string[] args, string name)
    {
        var index = Array.FindIndex(args, value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Serializes with default System.Text.Json options, so property names keep the record casing,
    /// and an existing result file is replaced.
    /// </summary>
    private static void WriteResult<T>(string resultFile, T result)
    {
        var fullPath = Path.GetFullPath(resultFile);
        var directory = Path.GetDirectoryName(fullPath);
        // A bare file name has no directory part, so no folder is created for it.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, JsonSerializer.Serialize(result));
    }

    /// <summary>
    /// Drops every runtime reference to the COM object at once; null and non-COM values are
    /// ignored, so it can be called unconditionally from finally blocks.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            try
            {
                Marshal.FinalReleaseComObject(value);
            }
            catch (InvalidComObjectException)
            {
            }
        }
    }

    /// <summary>
    /// OutputPaths carries every produced file; WIA fills it with the single output path, and TWAIN
    /// passes on whatever the bridge reports.
    /// </summary>
    private sealed record ScanHostResult(bool Success, bool Cancelled, string? OutputPath, string Detail, IReadOnlyList<string>? OutputPaths = null);
    private sealed record DeviceProbeResult(bool ScannerAvailable, bool CameraAvailable, string Detail, bool WiaScannerAvailable, bool TwainScannerAvailable, IReadOnlyList<string> TwainSources);
    private sealed record WiaProbeResult(bool ScannerAvailable, bool CameraAvailable);
}
