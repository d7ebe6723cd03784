/*
 * Wraps the NTwain library to list the available TWAIN scanner sources and to run a scan that
 * writes each transferred page to disk as an image file. Probe and Acquire both adjust the
 * platform setting first, then open a TwainSession, and close it in a finally block on every path.
 * Most failures come back as result records carrying German detail text rather than as exceptions.
 * Acquire attaches transfer event handlers, opens and enables a source, and then blocks until a
 * handler signals cancel, error or source disabled. Scan settings are applied by reflection on the
 * source's capability wrappers on a best-effort basis.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using NTwain;
using NTwain.Data;

namespace CalneFen.ScannerBridge;

internal static class TwainBridge
{
    /// <summary>
    /// Opens the data source manager and collects the names of its sources. Available is true only
    /// when at least one usable name remains.
    /// </summary>
    public static TwainProbeResult Probe()
    {
        ConfigurePlatform();
        TwainSession? session = null;
        try
        {
            session = CreateSession();
            var returnCode = session.Open();
            if (returnCode != ReturnCode.Success)
            {
                return new TwainProbeResult(false, Array.Empty<string>(), ArchitectureName(), $"TWAIN-DSM konnte nicht geöffnet werden ({returnCode}).");
            }

            // Blank names are dropped, and duplicates are merged case-insensitively under the
            // current culture. For example, "Scanner A", "scanner a" and "" become one entry,
            // "Scanner A".
            var sources = session
                .Select(source => source.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            return new TwainProbeResult(
                sources.Length > 0,
                sources,
                ArchitectureName(),
                sources.Length == 0
                    ? $"Keine {ArchitectureName()}-TWAIN-Quelle gefunden."
                    : $"{sources.Length} {ArchitectureName()}-TWAIN-Quelle(n) gefunden.");
        }
        catch (DllNotFoundException)
        {
            return new TwainProbeResult(
                false,
                Array.Empty<string>(),
                ArchitectureName(),
                PlatformInfo.Current.IsApp64Bit ? "TWAINDSM.dll ist nicht installiert; 64-Bit-TWAIN ist nicht verfügbar." : "Der Windows-TWAIN-Data-Source-Manager ist nicht verfügbar.");
        }
        catch (BadImageFormatException exception)
        {
            return new TwainProbeResult(false, Array.Empty<string>(), ArchitectureName(), "TWAIN-Architektur passt nicht zum Treiber: " + exception.Message);
        }
        catch (FileLoadException)
        {
            return new TwainProbeResult(false, Array.Empty<string>(), ArchitectureName(), "Eine TWAIN-Komponente wurde gefunden, konnte von Windows aber nicht geladen werden. Treiber bitte reparieren oder neu installieren.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or TypeInitializationException)
        {
            var inner = exception.InnerException;
            var detail = inner switch
            {
                DllNotFoundException => "Eine benötigte TWAIN-DLL fehlt. Bitte den Scanner-Treiber neu installieren.",
                BadImageFormatException => "TWAIN-Treiber/DLL hat die falsche 32-/64-Bit-Architektur.",
                _ => exception.Message
            };
            return new TwainProbeResult(false, Array.Empty<string>(), ArchitectureName(), "TWAIN konnte nicht initialisiert werden: " + detail);
        }
        finally
        {
            // Runs after the early returns as well, so the session is closed even when Open failed
            // or no source was found.
            TryClose(session);
        }
    }

    /// <summary>
    /// The first page goes to outputPath, and later pages go to numbered files beside it. On
    /// success, OutputPath is the first file and OutputPaths lists every page that still exists.
    /// </summary>
    public static TwainScanResult Acquire(string outputPath, string format, string? preferredSource, bool showDriverUi, int dpi = 300, string colorMode = "Color", string sourceKind = "Auto", bool duplex = false)
    {
        ConfigurePlatform();
        TwainSession? session = null;
        DataSource? selectedSource = null;
        // Set by the error, cancel and source-disabled handlers. The caller waits on it after
        // enabling the source.
        using var completed = new ManualResetEventSlim(false);
        Exception? transferError = null;
        var transferCancelled = false;
        // Incremented with Interlocked so page numbers stay unique if handlers run on a thread
        // other than the waiting one.
        var pageCounter = 0;
        var outputFiles = new List<string>();
        var outputSync = new object();

        try
        {
            session = CreateSession();
            // Uses native image data if present, otherwise a transfer file. A failure is stored in
            // transferError instead of being thrown, and completed is not set, so the wait goes on
            // until the driver signals the end.
            session.DataTransferred += (_, e) =>
            {
                try
                {
                    var pageNumber = Interlocked.Increment(ref pageCounter);
                    // For example, "C:\scan\doc.jpg" is used as is for page 1, and page 2 becomes
                    // "C:\scan\doc Seite 002.jpg".
                    var targetPath = pageNumber == 1 ? outputPath : CreatePagePath(outputPath, pageNumber);
                    if (e.NativeData != IntPtr.Zero)
                    {
                        using var stream = e.GetNativeImageStream() ?? throw new IOException("TWAIN hat native Bilddaten gemeldet, aber keinen lesbaren Bildstrom geliefert.");
                        SaveImage(stream, targetPath, format);
                    }
                    else if (!string.IsNullOrWhiteSpace(e.FileDataPath) && File.Exists(e.FileDataPath))
                    {
                        // Opened read-only with ReadWrite sharing, so opening does not fail while
                        // another handle has the file open for writing.
                        using var stream = new FileStream(e.FileDataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        SaveImage(stream, targetPath, format);
                    }
                    else
                    {
                        throw new IOException("TWAIN hat keine verwertbaren Bilddaten geliefert (unterstützt: Native/File Transfer). ");
                    }

                    lock (outputSync)
                    {
                        outputFiles.Add(targetPath);
                    }
                }
                catch (Exception exception)
                {
                    // A later failing page overwrites an earlier error, so only the last one is
                    // reported.
                    transferError = exception;
                }
            };
            session.TransferError += (_, _) =>
            {
                // The ??= keeps a more specific error that was already recorded by the
                // DataTransferred handler.
                transferError ??= new IOException("Der TWAIN-Treiber meldete einen Übertragungsfehler.");
                completed.Set();
            };
            session.TransferCanceled += (_, _) =>
            {
                transferCancelled = true;
                completed.Set();
            };
            // A normal end of a scan also releases the wait through this event.
            session.SourceDisabled += (_, _) => completed.Set();

            var returnCode = session.Open();
            if (returnCode != ReturnCode.Success)
            {
                return new TwainScanResult(false, false, null, $"TWAIN-DSM konnte nicht geöffnet werden ({returnCode}).", ArchitectureName());
            }

            // Falls back to the first source when the preferred name is not found.
            selectedSource = ChooseSource(session, preferredSource);
            if (selectedSource is null)
            {
                return new TwainScanResult(false, false, null, "Kein TWAIN-Scanner wurde gefunden.", ArchitectureName());
            }

            var sourceOpen = selectedSource.Open();
            if (sourceOpen != ReturnCode.Success)
            {
                return new TwainScanResult(false, false, null, $"TWAIN-Scanner '{selectedSource.Name}' konnte nicht geöffnet werden ({sourceOpen}).", ArchitectureName());
            }

            // Settings the source rejects or does not expose are skipped, and the scan then runs
            // with the driver's own values.
            TryApplyRequestedCapabilities(selectedSource, dpi, colorMode, sourceKind, duplex);

            var outputDirectory = Path.GetDirectoryName(outputPath) ?? throw new IOException("Der Scan-Ausgabeordner ist ungültig.");
            Directory.CreateDirectory(outputDirectory);
            // This exception, like the one from the directory check, is caught by the general
            // handler below and returned as a failure. Later page files are also never
            // overwritten, because SaveImage creates them with CreateNew.
            if (File.Exists(outputPath)) throw new IOException("Die Scan-Zieldatei existiert bereits.");

            var enableMode = showDriverUi ? SourceEnableMode.ShowUI : SourceEnableMode.NoUI;
            var enableReturn = selectedSource.Enable(enableMode, false, IntPtr.Zero);
            if (enableReturn != ReturnCode.Success)
            {
                return new TwainScanResult(false, false, null, $"TWAIN-Scan konnte nicht gestartet werden ({enableReturn}).", ArchitectureName());
            }

            // On timeout, failure is returned and pages already written are left on disk.
            if (!completed.Wait(TimeSpan.FromMinutes(10)))
            {
                return new TwainScanResult(false, false, null, "Zeitüberschreitung beim TWAIN-Scan.", ArchitectureName());
            }

            if (transferError is not null)
            {
                // The scan failed: pages already written are removed, so nothing is left unreported and a retry can use the same path.
                lock (outputSync)
                {
                    // Delete errors are ignored per file, so one locked page does not stop the
                    // others from being removed.
                    foreach (var file in outputFiles) try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }

                return new TwainScanResult(false, false, null, transferError.Message, ArchitectureName());
            }

            string[] files;
            lock (outputSync)
            {
                // Only paths that still exist on disk are reported.
                files = outputFiles.Where(File.Exists).ToArray();
            }

            // Cancelled is true and Success is false here, and also in the no-page case below.
            if (files.Length == 0 && transferCancelled)
            {
                return new TwainScanResult(false, true, null, "Der TWAIN-Scan wurde abgebrochen.", ArchitectureName(), Array.Empty<string>());
            }

            if (files.Length == 0)
            {
                return new TwainScanResult(false, true, null, "Der TWAIN-Scan wurde beendet, ohne eine Seite zu übertragen.", ArchitectureName(), Array.Empty<string>());
            }

            // A cancel after some pages is still a success, and the pages already written are
            // kept.
            var detail = transferCancelled
                ? $"TWAIN-Scan nach {files.Length} Seite(n) beendet; bereits übertragene Seiten wurden erhalten."
                : $"TWAIN-Scan über '{selectedSource.Name}' abgeschlossen: {files.Length} Seite(n).";

            return new TwainScanResult(
                true,
                false,
                files[0],
                detail,
                ArchitectureName(),
                files);
        }
        catch (DllNotFoundException)
        {
            // The specific catches must stay ahead of the final catch-all, or their clearer
            // messages would never be reached.
            return new TwainScanResult(false, false, null, PlatformInfo.Current.IsApp64Bit ? "TWAINDSM.dll ist nicht installiert; 64-Bit-TWAIN ist nicht verfügbar." : "Windows-TWAIN ist nicht verfügbar.", ArchitectureName());
        }
        catch (BadImageFormatException)
        {
            return new TwainScanResult(false, false, null, "TWAIN-Treiber oder Scanner-DLL hat die falsche 32-/64-Bit-Architektur.", ArchitectureName());
        }
        catch (FileLoadException)
        {
            return new TwainScanResult(false, false, null, "Eine TWAIN-Komponente wurde gefunden, konnte aber nicht geladen werden. Bitte Scanner-Treiber reparieren oder neu installieren.", ArchitectureName());
        }
        catch (TypeInitializationException exception)
        {
            var detail = exception.InnerException switch
            {
                DllNotFoundException => "Eine benötigte Scanner-DLL fehlt.",
                BadImageFormatException => "Eine Scanner-DLL hat die falsche 32-/64-Bit-Architektur.",
                _ => exception.Message
            };
            return new TwainScanResult(false, false, null, "TWAIN konnte nicht initialisiert werden: " + detail, ArchitectureName());
        }
        catch (Exception exception)
        {
            // Also covers the IOExceptions thrown for an invalid output folder or an existing
            // target file.
            return new TwainScanResult(false, false, null, exception.Message, ArchitectureName());
        }
        finally
        {
            // The source is closed before the session. Errors are swallowed so cleanup never
            // replaces the result already chosen.
            try { selectedSource?.Close(); } catch { }
            TryClose(session);
        }
    }

    /// <summary>
    /// Resolution is applied to both axes. The feeder is changed only for "Feeder" or "Flatbed",
    /// and any other sourceKind, such as "Auto", leaves it as it is. Duplex is set on every call.
    /// </summary>
    private static void TryApplyRequestedCapabilities(DataSource source, int dpi, string colorMode, string sourceKind, bool duplex)
    {
        var caps = source.Capabilities;
        TrySetCapabilityByNumericPreference(caps, "ICapXResolution", dpi);
        TrySetCapabilityByNumericPreference(caps, "ICapYResolution", dpi);

        // "BlackWhite" and "Grayscale" are matched case-insensitively. Any other value, including
        // "Color" or an unknown mode, asks for RGB/Color.
        var colorTokens = colorMode.Equals("BlackWhite", StringComparison.OrdinalIgnoreCase)
            ? new[] { "BlackWhite", "BW", "Bilevel" }
            : colorMode.Equals("Grayscale", StringComparison.OrdinalIgnoreCase)
                ? new[] { "Gray", "Grey" }
                : new[] { "RGB", "Color" };
        TrySetCapabilityByName(caps, "ICapPixelType", colorTokens);

        if (sourceKind.Equals("Feeder", StringComparison.OrdinalIgnoreCase))
        {
            TrySetCapabilityByName(caps, "CapFeederEnabled", "True", "1");
            TrySetCapabilityByName(caps, "CapAutoFeed", "True", "1");
        }
        else if (sourceKind.Equals("Flatbed", StringComparison.OrdinalIgnoreCase))
        {
            TrySetCapabilityByName(caps, "CapFeederEnabled", "False", "0");
            TrySetCapabilityByName(caps, "CapAutoFeed", "False", "0");
        }

        TrySetCapabilityByName(caps, "CapDuplexEnabled", duplex ? new[] { "True", "1" } : new[] { "False", "0" });
    }

    /// <summary>
    /// Picks the supported value with the smallest absolute difference from the request. With 150,
    /// 300 and 600 supported and 250 requested, the deltas are 100, 50 and 350, so 300 is set. On a
    /// tie the earlier value wins, because only a strictly smaller delta replaces it.
    /// </summary>
    private static void TrySetCapabilityByNumericPreference(object capabilities, string propertyName, double requested)
    {
        try
        {
            var wrapper = capabilities.GetType().GetProperty(propertyName)?.GetValue(capabilities);
            if (wrapper is null || !CanSet(wrapper)) return;
            var values = GetValues(wrapper).ToArray();
            object? best = null;
            var bestDelta = double.MaxValue;
            foreach (var value in values)
            {
                if (!TryReadNumericValue(value, out var numeric)) continue;
                var delta = Math.Abs(numeric - requested);
                if (delta >= bestDelta) continue;
                bestDelta = delta;
                best = value;
            }
            if (best is not null) InvokeSetValue(wrapper, best);
        }
        catch { }
    }

    /// <summary>
    /// Tokens are tried in order. The first token found as a case-insensitive substring of some
    /// value's text selects that value, and later tokens are then ignored.
    /// </summary>
    private static void TrySetCapabilityByName(object capabilities, string propertyName, params string[] preferredTokens)
    {
        try
        {
            var wrapper = capabilities.GetType().GetProperty(propertyName)?.GetValue(capabilities);
            if (wrapper is null || !CanSet(wrapper)) return;
            var values = GetValues(wrapper).ToArray();
            foreach (var token in preferredTokens)
            {
                var match = values.FirstOrDefault(value => value?.ToString()?.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match is null) continue;
                InvokeSetValue(wrapper, match);
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads CanSet by reflection. A missing property, a non-bool value or a failing read all count
    /// as not settable.
    /// </summary>
    private static bool CanSet(object wrapper)
    {
        try { return wrapper.GetType().GetProperty("CanSet")?.GetValue(wrapper) as bool? == true; }
        catch { return false; }
    }

    /// <summary>
    /// Calls a parameterless GetValues and drops null entries. If the method is missing or returns
    /// something that cannot be enumerated, the sequence is empty. The sequence is lazy, so callers
    /// materialize it with ToArray.
    /// </summary>
    private static IEnumerable<object> GetValues(object wrapper)
    {
        var method = wrapper.GetType().GetMethod("GetValues", Type.EmptyTypes);
        if (method?.Invoke(wrapper, null) is not System.Collections.IEnumerable values) yield break;
        foreach (var value in values)
            if (value is not null) yield return value;
    }

    /// <summary>
    /// Chooses the first single-parameter SetValue overload whose parameter type accepts the
    /// value's runtime type. If there is none, nothing is called.
    /// </summary>
    private static void InvokeSetValue(object wrapper, object value)
    {
        var method = wrapper.GetType().GetMethods().FirstOrDefault(candidate =>
            candidate.Name == "SetValue" &&
            candidate.GetParameters().Length == 1 &&
            candidate.GetParameters()[0].ParameterType.IsInstanceOfType(value));
        method?.Invoke(wrapper, new object[] { value });
    }

    /// <summary>
    /// Tries IConvertible with the invariant culture first, then parses the text in the invariant
    /// culture and then in the current culture. Under a culture with a comma decimal separator,
    /// "0,5" fails the invariant parse and reads as 0.5 in the current culture.
    /// </summary>
    private static bool TryReadNumericValue(object value, out double result)
    {
        if (value is IConvertible convertible)
        {
            try
            {
                result = convertible.ToDouble(CultureInfo.InvariantCulture);
                return true;
            }
            catch { }
        }

        var text = value.ToString() ?? string.Empty;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result)) return true;
        result = 0;
        return false;
    }

    private static TwainSession CreateSession()
    {
        // The identity is built from the executing assembly and declares the image data group.
        var identity = TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly());
        return new TwainSession(identity);
    }

    /// <summary>
    /// The preferred name is trimmed and must match a source name in full, ignoring case under the
    /// current culture. Returns null only when the session lists no source at all.
    /// </summary>
    private static DataSource? ChooseSource(TwainSession session, string? preferredSource)
    {
        if (!string.IsNullOrWhiteSpace(preferredSource))
        {
            var exact = session.FirstOrDefault(source => source.Name.Equals(preferredSource.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (exact is not null) return exact;
        }

        return session.FirstOrDefault();
    }

    /// <summary>
    /// Changes a process-wide setting before any session is created. A 64-bit process keeps the
    /// library's default.
    /// </summary>
    private static void ConfigurePlatform()
    {
        if (!PlatformInfo.Current.IsApp64Bit)
        {
            PlatformInfo.Current.PreferNewDSM = false;
        }
    }

    private static string ArchitectureName()
        => PlatformInfo.Current.IsApp64Bit ? "64-Bit" : "32-Bit";

    /// <summary>
    /// A null session is ignored. Any still-open current source is closed before the session, and
    /// errors at either step are swallowed.
    /// </summary>
    private static void TryClose(TwainSession? session)
    {
        if (session is null) return;
        try
        {
            if (session.CurrentSource is not null)
            {
                try { session.CurrentSource.Close(); } catch { }
            }
            session.Close();
        }
        catch { }
    }

    private static string CreatePagePath(string firstPagePath, int pageNumber)
    {
        var directory = Path.GetDirectoryName(firstPagePath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(firstPagePath);
        var extension = Path.GetExtension(firstPagePath);
        // Page numbers are padded to three digits, so page 7 gives "Seite 007". Page 1000 and
        // higher simply uses more digits.
        return Path.Combine(directory, $"{stem} Seite {pageNumber:000}{extension}");
    }

    /// <summary>
    /// Rewinds seekable streams before decoding. OnLoad reads the whole image up front, so the
    /// source stream can be disposed afterwards. Only the first frame is written.
    /// </summary>
    private static void SaveImage(Stream source, string outputPath, string format)
    {
        if (source.CanSeek) source.Position = 0;
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
            source,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) throw new IOException("TWAIN hat keine dekodierbare Bildseite geliefert.");

        // The format is matched case-insensitively, and any unrecognized format falls back to JPEG
        // at quality 92.
        System.Windows.Media.Imaging.BitmapEncoder encoder = format.ToLowerInvariant() switch
        {
            "png" => new System.Windows.Media.Imaging.PngBitmapEncoder(),
            "tif" or "tiff" => new System.Windows.Media.Imaging.TiffBitmapEncoder(),
            "bmp" => new System.Windows.Media.Imaging.BmpBitmapEncoder(),
            _ => new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 92 }
        };

        encoder.Frames.Add(decoder.Frames[0]);
        // CreateNew makes the save fail if the file already exists, which the transfer handler
        // records as the page error.
        using var outputStream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        encoder.Save(outputStream);
    }
}

internal sealed record TwainProbeResult(
    bool Available,
    IReadOnlyList<string> Sources,
    string Architecture,
    string Detail);

/// <summary>
/// OutputPaths stays null on early failures and is an empty array when a scan ends without any
/// page.
/// </summary>
internal sealed record TwainScanResult(
    bool Success,
    bool Cancelled,
    string? OutputPath,
    string Detail,
    string Architecture,
    IReadOnlyList<string>? OutputPaths = null);
