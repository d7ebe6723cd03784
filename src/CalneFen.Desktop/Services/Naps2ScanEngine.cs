/*
 * Finds scanners over WIA, TWAIN and eSCL through NAPS2 and saves the pages of one scan as image
 * files in a target directory. ProbeDriversAsync lists each requested driver in its own scanning
 * context, skips drivers that throw, and returns a de-duplicated list sorted by driver and then by
 * name. ScanAsync either takes a remembered device from the options or probes and ranks candidates
 * with BuildCandidates. It then tries each candidate in turn: FindDeviceAsync finds the device
 * again, BuildScanOptions maps the app settings, and each page is saved under a unique name. The
 * first candidate that delivers a page ends the search, and Describe turns driver errors into
 * user-facing text.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using NAPS2.Images.Gdi;
using CalneFen.Desktop.Models;
using ImageFileFormat = NAPS2.Images.ImageFileFormat;
using ImageSaveOptions = NAPS2.Images.ImageSaveOptions;
using Naps2ImageExtensions = NAPS2.Images.ImageExtensions;

namespace CalneFen.Desktop.Services;

public sealed class Naps2ScanEngine
{
    /// <summary>
    /// Wraps a single driver in a one-element array, so the result is de-duplicated and sorted
    /// exactly as in ProbeAsync.
    /// </summary>
    public Task<IReadOnlyList<ScanDeviceDescriptor>> ProbeDriverAsync(ScanDriverKind driver, CancellationToken cancellationToken)
        => ProbeDriversAsync(new[] { driver }, cancellationToken);

    /// <summary>
    /// The order of this array does not decide the order of the result, because DriverOrder
    /// re-sorts the devices at the end.
    /// </summary>
    public Task<IReadOnlyList<ScanDeviceDescriptor>> ProbeAsync(CancellationToken cancellationToken)
        => ProbeDriversAsync(new[] { ScanDriverKind.Wia, ScanDriverKind.Twain, ScanDriverKind.Escl }, cancellationToken);

    private async Task<IReadOnlyList<ScanDeviceDescriptor>> ProbeDriversAsync(
        IEnumerable<ScanDriverKind> requestedDrivers,
        CancellationToken cancellationToken)
    {
        var devices = new List<ScanDeviceDescriptor>();
        // Distinct keeps a driver that is requested twice from being listed twice.
        foreach (var kind in requestedDrivers.Distinct())
        {
            // Cancellation is soft once something has been found: with at least one device the
            // probe stops and returns the partial list, and with none it throws.
            if (cancellationToken.IsCancellationRequested)
            {
                if (devices.Count > 0)
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            try
            {
                var driver = ToDriver(kind);
                // Each driver gets a fresh context, and the using disposes it at the end of the
                // iteration even when the listing throws.
                using var context = CreateContext(driver);
                var controller = new NAPS2.Scan.ScanController(context);
                await foreach (var device in controller.GetDevices(driver, cancellationToken))
                {
                    // Devices with a blank ID or name are dropped, because later matching in
                    // FindDeviceAsync and BuildCandidates compares both.
                    if (!string.IsNullOrWhiteSpace(device.ID) && !string.IsNullOrWhiteSpace(device.Name))
                    {
                        devices.Add(new ScanDeviceDescriptor(kind, device.ID, device.Name.Trim()));
                    }
                }
            }
            catch (OperationCanceledException) when (devices.Count > 0)
            {
                // Cancellation during a driver's listing keeps the partial list if anything was
                // found; with an empty list the next handler rethrows, so the caller still sees
                // the cancellation.
                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Each driver is optional. WIA may exist while TWAIN is absent and the other way around.
            }
        }

        // The key joins the driver and the ID and ignores case, so IDs "ABC" and "abc" under the
        // same driver collapse to the first one seen. Sorting puts WIA before TWAIN before eSCL
        // and sorts names within a driver without regard to case.
        return devices
            .GroupBy(device => $"{device.Driver}|{device.Id}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(device => DriverOrder(device.Driver))
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public async Task<ScanResult> ScanAsync(
        string targetDirectory,
        ScanOutputFormat format,
        ScanAcquisitionOptions options,
        CancellationToken cancellationToken,
        Action<string>? pageAcquired = null)
    {
        // Resolves a relative path against the current directory. CreateDirectory does nothing if
        // the folder already exists.
        var target = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(target);

        IReadOnlyList<ScanDeviceDescriptor> devices;
        // A remembered device needs both an ID and a driver. It then becomes the only candidate,
        // without any probe. Its name falls back to the preferred TWAIN source and then to a fixed
        // placeholder, and FindDeviceAsync uses that name if the ID no longer matches.
        if (!string.IsNullOrWhiteSpace(options.PreferredDeviceId) && options.PreferredDeviceDriver.HasValue)
        {
            var fallbackName = !string.IsNullOrWhiteSpace(options.PreferredDeviceName)
                ? options.PreferredDeviceName.Trim()
                : (!string.IsNullOrWhiteSpace(options.PreferredTwainSource) ? options.PreferredTwainSource.Trim() : "Gespeicherter Scanner");
            devices = new[]
            {
                new ScanDeviceDescriptor(options.PreferredDeviceDriver.Value, options.PreferredDeviceId.Trim(), fallbackName)
            };
        }
        else
        {
            // Without a remembered device, all drivers are probed and BuildCandidates ranks the
            // devices it finds.
            var visibleDevices = await ProbeAsync(cancellationToken);
            devices = BuildCandidates(visibleDevices, options).ToArray();
        }

        // An empty candidate list is reported as a failed result, not thrown.
        if (devices.Count == 0)
        {
            return new ScanResult(false, false, null, "FL Scan hat kein passendes WIA-, TWAIN- oder eSCL-Gerät gefunden. Bitte Gerät/Treiber prüfen oder Geräte neu suchen.", null);
        }

        var failures = new List<string>();
        foreach (var descriptor in devices)
        {
            // Between candidates, cancellation always throws, unlike in the probe.
            cancellationToken.ThrowIfCancellationRequested();
            // Pages are collected per candidate, so pages from a device that fails are not carried
            // over to the next one.
            var outputs = new List<string>();

            try
            {
                var driver = ToDriver(descriptor.Driver);
                using var context = CreateContext(driver);
                context.TempFolderPath = target;
                // PropagateErrors is set so that driver errors reach the handlers below as
                // exceptions.
                var controller = new NAPS2.Scan.ScanController(context) { PropagateErrors = true };
                // The descriptor holds only driver, ID and name, so the device object must be
                // listed again within this context.
                var device = await FindDeviceAsync(controller, descriptor, driver, cancellationToken);
                // The continue leaves the try block, which disposes this context before the next
                // candidate is tried.
                if (device is null)
                {
                    failures.Add($"{descriptor.DisplayTitle}: Gerät nicht mehr verfügbar");
                    continue;
                }

                var scanOptions = BuildScanOptions(device, driver, options);
                var extension = GetExtension(format);
                var pageIndex = 0;
                try
                {
                    await foreach (var image in controller.Scan(scanOptions, cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        pageIndex++;
                        // Page 1 becomes FLScan-Seite-001 plus the extension. If that file already
                        // exists, GetUniquePath returns FLScan-Seite-001-002 instead.
                        var path = GetUniquePath(target, $"FLScan-Seite-{pageIndex:000}", extension);
                        try
                        {
                            Naps2ImageExtensions.Save(image, path, ImageFileFormat.Unknown, null);
                        }
                        finally
                        {
                            // The image is disposed even when Save throws.
                            image.Dispose();
                        }

                        // A missing or zero-length file throws. The handlers below turn this into
                        // a partial success if earlier pages exist, or into a failure of this
                        // candidate if not.
                        if (!File.Exists(path) || new FileInfo(path).Length == 0)
                        {
                            throw new IOException("Der Scanner hat eine leere Bilddatei geliefert.");
                        }

                        outputs.Add(path);
                        // The callback runs only after the file has been written and checked, once
                        // per page, in scan order.
                        pageAcquired?.Invoke(path);
                    }
                }
                catch (OperationCanceledException) when (outputs.Count > 0)
                {
                    // Once at least one page has been saved, neither cancellation nor a driver
                    // error moves on to another device. The pages so far are returned, with the
                    // first path as the main output.
                    return new ScanResult(true, false, outputs[0], $"{outputs.Count} Seite(n) direkt in FL Scan übernommen; weiterer Scan wurde abgebrochen.", outputs);
                }
                catch (Exception ex) when (outputs.Count > 0)
                {
                    return new ScanResult(true, false, outputs[0], $"{outputs.Count} Seite(n) wurden bereits direkt in FL Scan übernommen. Danach meldete der Scanner: {Describe(ex)}", outputs);
                }

                // A scan that ended without an error but also without a page counts as a failure,
                // and the next candidate is tried.
                if (outputs.Count == 0)
                {
                    failures.Add($"{descriptor.DisplayTitle}: keine Seite geliefert");
                    continue;
                }

                return new ScanResult(true, false, outputs[0], $"{outputs.Count} Seite(n) direkt über {descriptor.DriverTitle} von „{descriptor.Name}“ in FL Scan übernommen.", outputs);
            }
            catch (OperationCanceledException)
            {
                // Cancellation before any page of this device propagates to the caller and skips
                // the remaining candidates. Any other exception is recorded, and the next device
                // is tried.
                throw;
            }
            catch (Exception ex)
            {
                failures.Add($"{descriptor.DisplayTitle}: {Describe(ex)}");
            }
        }

        // All collected reasons are joined with " | ", in the order the candidates were tried.
        return new ScanResult(false, false, null, "FL Scan konnte von keinem passenden Gerät Bilddaten übernehmen. " + string.Join(" | ", failures), null);
    }

    private static NAPS2.Scan.ScanningContext CreateContext(NAPS2.Scan.Driver driver)
    {
        var context = new NAPS2.Scan.ScanningContext(new GdiImageContext());
        if (driver == NAPS2.Scan.Driver.Twain)
        {
            // TWAIN host callbacks need predictable thread ownership.
            NAPS2.Scan.ScanningContextExtensions.SetUpWin32Worker(context);
        }
        return context;
    }

    private static async Task<NAPS2.Scan.ScanDevice?> FindDeviceAsync(
        NAPS2.Scan.ScanController controller,
        ScanDeviceDescriptor descriptor,
        NAPS2.Scan.Driver driver,
        CancellationToken cancellationToken)
    {
        // An exact ID match (ignoring case) returns at once. Otherwise the first device whose name
        // matches is remembered, but listing continues in case a later device matches the ID; null
        // comes back when neither matches.
        NAPS2.Scan.ScanDevice? nameMatch = null;
        await foreach (var device in controller.GetDevices(driver, cancellationToken))
        {
            if (device.ID.Equals(descriptor.Id, StringComparison.OrdinalIgnoreCase))
            {
                return device;
            }

            if (device.Name.Equals(descriptor.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                nameMatch ??= device;
            }
        }

        return nameMatch;
    }

    private static NAPS2.Scan.ScanOptions BuildScanOptions(
        NAPS2.Scan.ScanDevice device,
        NAPS2.Scan.Driver driver,
        ScanAcquisitionOptions options)
    {
        // Duplex overrides the source kind, so Duplex together with Flatbed still scans duplex.
        // Source kinds other than flatbed and feeder map to Auto.
        var source = options.Duplex ? NAPS2.Scan.PaperSource.Duplex : options.SourceKind switch
        {
            ScanSourceKind.Flatbed => NAPS2.Scan.PaperSource.Flatbed,
            ScanSourceKind.Feeder => NAPS2.Scan.PaperSource.Feeder,
            _ => NAPS2.Scan.PaperSource.Auto
        };

        // Every color mode other than grayscale and black-and-white maps to full color.
        var depth = options.ColorMode switch
        {
            ScanColorMode.Grayscale => NAPS2.Images.BitDepth.Grayscale,
            ScanColorMode.BlackWhite => NAPS2.Images.BitDepth.BlackAndWhite,
            _ => NAPS2.Images.BitDepth.Color
        };

        // DPI is clamped, so 50 becomes 75 and 2400 becomes 1200. An unlisted page size gives null
        // and leaves the size unset. WIA runs through API 2.0, and TWAIN uses the new DSM with
        // memory transfer and no progress window.
        var scanOptions = new NAPS2.Scan.ScanOptions
        {
            Device = device,
            Driver = driver,
            UseNativeUI = options.ShowDriverUi,
            Dpi = Math.Clamp(options.Dpi, 75, 1200),
            BitDepth = depth,
            PaperSource = source,
            PageSize = options.PageSize switch
            {
                ScanPageSizeKind.A4 => NAPS2.Images.PageSize.A4,
                ScanPageSizeKind.A5 => NAPS2.Images.PageSize.A5,
                ScanPageSizeKind.Letter => NAPS2.Images.PageSize.Letter,
                ScanPageSizeKind.Legal => NAPS2.Images.PageSize.Legal,
                _ => null
            },
            MaxQuality = true,
            Quality = 95,
            WiaOptions = new NAPS2.Scan.WiaOptions { WiaApiVersion = NAPS2.Scan.WiaApiVersion.Wia20 },
            TwainOptions = new NAPS2.Scan.TwainOptions
            {
                ShowProgress = false,
                Dsm = NAPS2.Scan.TwainDsm.New,
                TransferMode = NAPS2.Scan.TwainTransferMode.Memory,
                // Keep TWAIN enumeration to TWAIN sources only;
                // WIA shim entries can appear as a misleading second driver row on Windows.
                IncludeWiaDevices = false
            }
        };
        return scanOptions;
    }

    private static IEnumerable<ScanDeviceDescriptor> BuildCandidates(
        IReadOnlyList<ScanDeviceDescriptor> devices,
        ScanAcquisitionOptions options)
    {
        // Candidate order: the exact preferred device comes first (with a matching driver if one
        // is given), then the other devices by interface preference. The exact device is yielded
        // first even when its driver lies outside the preferred interface.
        if (!string.IsNullOrWhiteSpace(options.PreferredDeviceId))
        {
            var exact = devices.FirstOrDefault(device => device.Id.Equals(options.PreferredDeviceId, StringComparison.OrdinalIgnoreCase)
                && (!options.PreferredDeviceDriver.HasValue || device.Driver == options.PreferredDeviceDriver.Value));
            if (exact is not null)
            {
                yield return exact;
            }
        }

        // Without a specific preference, all three drivers are tried, WIA first.
        var order = options.InterfacePreference switch
        {
            ScanInterfacePreference.Wia => new[] { ScanDriverKind.Wia },
            ScanInterfacePreference.Twain => new[] { ScanDriverKind.Twain },
            ScanInterfacePreference.Escl => new[] { ScanDriverKind.Escl },
            _ => new[] { ScanDriverKind.Wia, ScanDriverKind.Twain, ScanDriverKind.Escl }
        };

        foreach (var kind in order)
        {
            var ofKind = devices.Where(device => device.Driver == kind);
            // OrderByDescending on a boolean puts the TWAIN sources whose name equals the
            // preferred source first. The sort is stable, so the other sources keep their probe
            // order.
            if (kind == ScanDriverKind.Twain && !string.IsNullOrWhiteSpace(options.PreferredTwainSource))
            {
                ofKind = ofKind.OrderByDescending(device => device.Name.Equals(options.PreferredTwainSource, StringComparison.CurrentCultureIgnoreCase));
            }

            foreach (var device in ofKind)
            {
                // Skips the device already yielded as the exact match, so it is never tried twice.
                if (!string.IsNullOrWhiteSpace(options.PreferredDeviceId) && device.Id.Equals(options.PreferredDeviceId, StringComparison.OrdinalIgnoreCase)
                    && (!options.PreferredDeviceDriver.HasValue || device.Driver == options.PreferredDeviceDriver.Value))
                {
                    continue;
                }

                yield return device;
            }
        }
    }

    private static string Describe(Exception ex)
    {
        // Wrapper exceptions are removed first. Known .NET load and interop types then get fixed
        // texts, and NAPS2 device errors are matched by type name. Anything else shows its own
        // message, or a generic text if that message is blank.
        var root = UnwrapDriverException(ex);
        return root switch
        {
            DllNotFoundException => "Eine benötigte Scanner-DLL konnte nicht geladen werden. Bitte Scanner-Treiber neu installieren bzw. die passende 32-/64-Bit-Treiberversion verwenden.",
            BadImageFormatException => "Der Scanner-Treiber bzw. eine Scanner-DLL hat die falsche Architektur (32-/64-Bit). DokumentenPilot überspringt diesen Treiber; bitte die passende Treiberversion installieren.",
            FileNotFoundException => "Eine benötigte Scanner-Komponente bzw. DLL fehlt. Bitte den Scanner-Treiber oder die Scanner-Komponenten neu installieren.",
            FileLoadException => "Eine Scanner-Komponente wurde gefunden, konnte aber von Windows nicht geladen werden. Bitte Scanner-Treiber reparieren oder neu installieren.",
            Win32Exception => "Windows konnte eine Scanner-Komponente nicht starten. Bitte Treiberinstallation und 32-/64-Bit-Kompatibilität prüfen.",
            COMException => "Windows konnte den Scanner-Treiber nicht korrekt ansprechen. Bitte Gerät einschalten, Verbindung prüfen und den Treiber gegebenenfalls neu starten.",
            _ => root.GetType().Name switch
            {
                "DevicePaperJamException" => "Papierstau im Dokumenteneinzug.",
                "DeviceOfflineException" => "Scanner ist offline oder nicht erreichbar.",
                "DeviceWarmingUpException" => "Scanner wärmt noch auf. Bitte kurz warten.",
                "NoDuplexSupportException" => "Dieses Gerät unterstützt über den gewählten Treiber kein Duplex.",
                "NoFeederSupportException" => "Dieses Gerät unterstützt über den gewählten Treiber keinen Dokumenteneinzug.",
                "DeviceFeederEmptyException" => "Im Dokumenteneinzug liegt kein Papier.",
                _ => string.IsNullOrWhiteSpace(root.Message) ? "Unbekannter Scannertreiber-Fehler." : root.Message
            }
        };
    }

    private static Exception UnwrapDriverException(Exception ex)
    {
        // Peels off reflection, type-initializer and aggregate wrappers, at most 8 levels deep. It
        // stops at the first exception that is not one of these wrapper types or has no inner
        // exception.
        var current = ex;
        var guard = 0;
        while (current.InnerException is not null && guard++ < 8 && current is
               System.Reflection.TargetInvocationException or TypeInitializationException or AggregateException)
        {
            if (current is AggregateException aggregate)
            {
                // A flattened aggregate gives its first leaf exception. If it has none, the plain
                // inner exception is used.
                current = aggregate.Flatten().InnerExceptions.FirstOrDefault() ?? current.InnerException;
            }
            else
            {
                current = current.InnerException!;
            }
        }
        return current;
    }

    private static ScanDriverKind ToKind(NAPS2.Scan.Driver driver) => driver switch
    {
        NAPS2.Scan.Driver.Twain => ScanDriverKind.Twain,
        NAPS2.Scan.Driver.Escl => ScanDriverKind.Escl,
        _ => ScanDriverKind.Wia
    };

    /// <summary>
    /// Unknown kinds fall back to WIA.
    /// </summary>
    private static NAPS2.Scan.Driver ToDriver(ScanDriverKind kind) => kind switch
    {
        ScanDriverKind.Twain => NAPS2.Scan.Driver.Twain,
        ScanDriverKind.Escl => NAPS2.Scan.Driver.Escl,
        _ => NAPS2.Scan.Driver.Wia
    };

    /// <summary>
    /// Unknown kinds get 9 and so sort after the three known drivers.
    /// </summary>
    private static int DriverOrder(ScanDriverKind kind) => kind switch
    {
        ScanDriverKind.Wia => 0,
        ScanDriverKind.Twain => 1,
        ScanDriverKind.Escl => 2,
        _ => 9
    };

    /// <summary>
    /// Any format not listed here, including JPEG, is saved with a .jpg extension.
    /// </summary>
    private static string GetExtension(ScanOutputFormat format) => format switch
    {
        ScanOutputFormat.Png => ".png",
        ScanOutputFormat.Tiff => ".tif",
        ScanOutputFormat.Bmp => ".bmp",
        _ => ".jpg"
    };

    private static string GetUniquePath(string directory, string baseName, string extension)
    {
        var path = Path.Combine(directory, baseName + extension);
        if (!File.Exists(path))
        {
            return path;
        }

        // Tries suffixes -002 up to -9999. If all of them are taken, a GUID suffix is used, so a
        // path is always returned.
        for (var index = 2; index < 10000; index++)
        {
            path = Path.Combine(directory, $"{baseName}-{index:000}{extension}");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        return Path.Combine(directory, baseName + "-" + Guid.NewGuid().ToString("N") + extension);
    }
}
