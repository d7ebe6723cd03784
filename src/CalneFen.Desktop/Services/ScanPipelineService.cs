/*
 * Manages one scan from acquisition to saved output files. Each acquisition gets its own
 * timestamped session directory under the scan temp folder, and ScanService writes PNG pages
 * there. The session's PagePaths list collects each page's full path, skipping case-insensitive
 * duplicates. Pages can then be rotated in place, deleted or appended, and CommitAsync turns them
 * into one PDF or one image file per page in the target directory. The session directory is
 * deleted only after every output is verified, when a first acquisition fails, or on cancel;
 * session directories older than 24 hours are removed whenever the service is constructed.
 */
using System.IO;
using CalneFen.Desktop.Models;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Services;

public sealed class ScanPipelineService
{
    private readonly AppPaths _paths;
    private readonly ScanService _scanService;
    private readonly PdfService _pdfService;
    /// <summary>
    /// Used only to save AppSettings when advanced file naming reports that its settings changed.
    /// </summary>
    private readonly SettingsService _settingsService;

    public ScanPipelineService(AppPaths paths, ScanService scanService, PdfService pdfService, SettingsService settingsService)
    {
        _paths = paths;
        _scanService = scanService;
        _pdfService = pdfService;
        _settingsService = settingsService;
        _paths.EnsureCreated();
        // Cleanup swallows IO and access errors, so a locked leftover directory cannot make
        // construction fail.
        CleanupStaleSessions();
    }

    /// <summary>
    /// Pages arrive through the scanner callback and through the result's output paths, and both
    /// are merged into one list. A cancel or failure after at least one page has arrived still
    /// returns the partial session rather than throwing. Any exception deletes the new session
    /// directory together with its pages.
    /// </summary>
    public async Task<ScanPipelineSession> AcquireAsync(
        ScannerIntegrationSettings settings,
        bool camera,
        ScanAcquisitionOptions options,
        CancellationToken cancellationToken,
        Action<ScanPipelineSession, string>? pageAcquired = null)
    {
        string sessionDirectory = CreateSessionDirectory();
        ScanPipelineSession session = new()
        {
            SessionDirectory = sessionDirectory,
            PagePaths = new List<string>(),
            AcquisitionDetail = "FL Scan wartet auf die erste Seite …",
            Camera = camera
        };

        try
        {
            ScanResult result = await _scanService
                   .ScanAsync(
                    sessionDirectory,
                    camera,
                    ScanOutputFormat.Png,
                    cancellationToken,
                    settings.PreferredTwainSource,
                    options,
                    path =>
                    {
                        string full = System.IO.Path.GetFullPath(path);

                        if (!session.PagePaths.Contains(full, StringComparer.OrdinalIgnoreCase))
                        {
                            session.PagePaths.Add(full);
                        }

                        // The callback is invoked even for a path already in the list, so a page
                        // reported twice is announced twice here.
                        pageAcquired?.Invoke(session, full);
                    }
                )
                .ConfigureAwait(true);

            // With pages already received, a cancel falls through and returns those pages with the
            // result's detail text.
            if (result.Cancelled && session.PageCount == 0)
            {
                throw new OperationCanceledException("Der Scan wurde abgebrochen.", cancellationToken);
            }

            if (!result.Success && session.PageCount == 0)
            {
                throw new IOException(result.Detail);
            }

            // A list of output paths wins over the single output path; with neither, the list is
            // empty.
            IReadOnlyList<string> acquiredPaths = result.OutputPaths ?? (result.OutputPath == null ? Array.Empty<string>() : new[] { result.OutputPath });

            // Paths already added by the callback are skipped, so this loop announces only pages
            // seen solely in the result.
            foreach (string path in acquiredPaths)
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    string full = System.IO.Path.GetFullPath(path);
                    if (!session.PagePaths.Contains(full, StringComparer.OrdinalIgnoreCase))
                    {
                        session.PagePaths.Add(full);
                        pageAcquired?.Invoke(session, full);
                    }
                }
            }

            // Covers a result that reports success yet yields no existing file.
            if (session.PageCount == 0)
            {
                throw new IOException("Der Scanner meldete Erfolg, hat aber keine Bildseite an FL Scan übergeben.");
            }

            session.AcquisitionDetail = result.Detail;
            return session;
        }
        catch
        {
            DeleteDirectorySafe(sessionDirectory);
            throw;
        }
    }

    /// <summary>
    /// Adds pages to an existing session, reusing its directory and camera mode. Unlike
    /// AcquireAsync, a cancel returns quietly, and a failure throws without deleting anything.
    /// Pages the callback already added stay in the list in both cases.
    /// </summary>
    public async Task AppendPagesAsync(
        ScanPipelineSession session,
        ScannerIntegrationSettings settings,
        ScanAcquisitionOptions options,
        CancellationToken cancellationToken,
        Action<ScanPipelineSession, string>? pageAcquired = null)
    {
        // The directory may have been removed by CommitAsync, CancelSession or the 24-hour
        // cleanup.
        if (!Directory.Exists(session.SessionDirectory))
        {
            throw new DirectoryNotFoundException("Die FL-Scan-Sitzung ist nicht mehr verfügbar.");
        }

        ScanResult result = await _scanService
            .ScanAsync(
                session.SessionDirectory,
                session.Camera,
                ScanOutputFormat.Png,
                cancellationToken,
                settings.PreferredTwainSource,
                options,
                path =>
                {
                    string full = System.IO.Path.GetFullPath(path);
                    if (!session.PagePaths.Contains(full, StringComparer.OrdinalIgnoreCase))
                    {
                        session.PagePaths.Add(full);
                    }

                    pageAcquired?.Invoke(session, full);
                }
            )
            .ConfigureAwait(true);

        // Only the result's own paths are dropped here; pages added by the callback during the
        // scan remain.
        if (result.Cancelled)
        {
            return;
        }

        if (!result.Success)
        {
            throw new IOException(result.Detail);
        }
        
        IReadOnlyList<string> acquiredPaths = result.OutputPaths ?? (result.OutputPath == null ? Array.Empty<string>() : new[] { result.OutputPath });

        // Unlike AcquireAsync, pageAcquired is not invoked for pages found only in the result.
        string[] additional = acquiredPaths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Select(System.IO.Path.GetFullPath)
            .Where(path => !session.PagePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        session.PagePaths.AddRange(additional);
    }

    /// <summary>
    /// Rotates a page file in place; degrees should be a multiple of 90, because TransformedBitmap
    /// accepts only right-angle rotations.
    /// </summary>
    public async Task RotatePageAsync(string pagePath, int degrees, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!File.Exists(pagePath))
        {
            throw new FileNotFoundException("Die Scan-Seite wurde nicht gefunden.", pagePath);
        }

        // Maps any angle into 0..359, e.g. -90 gives ((-90 % 360) + 360) % 360 = 270, and 450
        // gives (90 + 360) % 360 = 90.
        int normalized = ((degrees % 360) + 360) % 360;

        if (normalized == 0)
        {
            return;
        }

        BitmapSource source = LoadBitmap(pagePath);
        TransformedBitmap transformed = new(source, new RotateTransform(normalized));
        // Freezing lets the bitmap be encoded on the thread-pool thread used below.
        transformed.Freeze();

        // Encoding goes to a side file that then replaces the page, so a failed encode leaves the
        // original untouched. LoadBitmap has already read all pixels and closed its stream, so the
        // overwrite is not blocked by this method's own handle.
        string tempPath = pagePath + ".rotate-" + Guid.NewGuid().ToString("N") + ".png";

        // The token only stops the task from starting; an encode already running completes.
        await Task.Run(
            () => SaveBitmap(
                transformed,
                tempPath,
                ScanOutputFormat.Png
            ),
            cancellationToken
        );

        File.Move(
            tempPath,
            pagePath,
            true
        );
    }

    public string CreateSuggestedBaseName(ScannerIntegrationSettings settings, ScanPipelineSession session, ScanOutputFormat outputFormat, DateTime now)
    {
        string extension = GetExtension(outputFormat);
        // The path is only handed to the naming service as a template input; no file is created
        // there.
        string inputPath = Path.Combine(session.SessionDirectory, "Scan" + extension);
        return ScanFileNamingService.CreateSuggestedBaseName(settings, inputPath, now);
    }

    /// <summary>
    /// Expected IO failures are reported through the result object instead of being thrown. Output
    /// is staged inside the session directory and then moved, so unfinished files never appear in
    /// the target.
    /// </summary>
    public async Task<ScanPipelineCommitResult> CommitAsync(
        ScanPipelineSession session,
        AppSettings appSettings,
        string targetDirectory,
        ScanOutputFormat outputFormat,
        string requestedBaseName,
        CancellationToken cancellationToken,
        bool persistSettingChanges = true)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (session.PagePaths.Count == 0)
        {
            return new ScanPipelineCommitResult(false, "Es sind keine Scan-Seiten vorhanden.", Array.Empty<string>(), null);
        }

        string target = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(target);

        // Pages deleted from disk since acquisition are skipped silently, as long as at least one
        // remains.
        string[] validPages = session.PagePaths.Where(File.Exists).ToArray();
        if (validPages.Length == 0)
        {
            return new ScanPipelineCommitResult(false, "Die temporären Scan-Seiten wurden nicht gefunden.", Array.Empty<string>(), null);
        }

        List<string> created = new();
        // Captured once, so every name in this commit uses the same timestamp.
        DateTime now = DateTime.Now;

        try
        {
            if (outputFormat == ScanOutputFormat.Pdf)
            {
                string stagedPdf = Path.Combine(session.SessionDirectory, "FL-Scan-Fertig-" + Guid.NewGuid().ToString("N") + ".pdf");
                await _pdfService.CreatePdfFromImagesAsync(validPages, stagedPdf, cancellationToken);
                // Guards against the PDF service returning without producing a usable file.
                if (!File.Exists(stagedPdf) || new FileInfo(stagedPdf).Length == 0)
                {
                    throw new IOException("Das mehrseitige PDF konnte nicht erstellt werden.");
                }

                string finalPath = FinalizeFirstOutput(appSettings, stagedPdf, target, requestedBaseName, now, persistSettingChanges);
                created.Add(finalPath);
            }
            else
            {
                string extension = GetExtension(outputFormat);
                string firstStaged = Path.Combine(session.SessionDirectory, "FL-Scan-Fertig-" + Guid.NewGuid().ToString("N") + extension);
                await ConvertImageAsync(validPages[0], firstStaged, outputFormat, cancellationToken);
                string firstFinal = FinalizeFirstOutput(appSettings, firstStaged, target, requestedBaseName, now, persistSettingChanges);
                created.Add(firstFinal);

                // Later pages follow the name actually chosen for the first file, including any
                // uniqueness suffix. For example, a first file "Rechnung (2).jpg" makes the second
                // page "Rechnung (2) Seite 002.jpg", since index 1 is formatted as 002.
                string baseName = Path.GetFileNameWithoutExtension(firstFinal);
                for (int index = 1; index < validPages.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string staged = Path.Combine(session.SessionDirectory, $"FL-Scan-Seite-{index + 1:000}-{Guid.NewGuid():N}{extension}");
                    await ConvertImageAsync(validPages[index], staged, outputFormat, cancellationToken);
                    string destination = GetUniquePath(target, $"{baseName} Seite {index + 1:000}", extension);
                    MoveFileSafely(staged, destination);
                    created.Add(destination);
                }
            }

            // Every moved file must exist and be non-empty before the temporary pages are
            // discarded.
            foreach (string file in created)
            {
                if (!File.Exists(file) || new FileInfo(file).Length == 0)
                {
                    throw new IOException("Eine fertige Scan-Datei konnte nicht überprüft werden: " + file);
                }
            }

            DeleteDirectorySafe(session.SessionDirectory);
            string message = created.Count == 1
                ? "Scan erfolgreich gespeichert: " + created[0]
                : $"{created.Count} Scan-Dateien erfolgreich gespeichert: {target}";
            return new ScanPipelineCommitResult(true, message, created, created[0]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Files already moved stay in the target and are reported. The session directory is
            // kept, and exceptions not listed here, such as cancellation, propagate.
            return new ScanPipelineCommitResult(
                false,
                "Speichern fehlgeschlagen. Die Scan-Seiten bleiben vorübergehend erhalten. " + ex.Message,
                created,
                created.FirstOrDefault());
        }
    }

    /// <summary>
    /// Removes every case-insensitive match from the list; a failed file delete is ignored, so the
    /// file may outlive its list entry.
    /// </summary>
    public void DeletePage(ScanPipelineSession session, string pagePath)
    {
        session.PagePaths.RemoveAll(path => path.Equals(pagePath, StringComparison.OrdinalIgnoreCase));
        DeleteFileSafe(pagePath);
    }

    public void CancelSession(ScanPipelineSession session)
    {
        if (session is null)
        {
            return;
        }

        DeleteDirectorySafe(session.SessionDirectory);
    }

    /// <summary>
    /// Returns null for a missing file or any decode error. OnLoad reads the whole file at once and
    /// releases it, so rotating or deleting the page is not blocked by a shown preview.
    /// </summary>
    public static BitmapSource? LoadPreview(string path, int decodeWidth = 1000)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // a rotated page rewrites its file under the same path
            // Widths below 64 are raised, e.g. 0 becomes 64.
            image.DecodePixelWidth = System.Math.Max(64, decodeWidth);
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Places the first staged output using one of two naming modes. Advanced mode lets the naming
    /// service move the file and tell whether settings changed; those settings are saved only when
    /// the caller allows it. Otherwise the sanitized requested name or a timestamp name is made
    /// unique and the file moved.
    /// </summary>
    private string FinalizeFirstOutput(
        AppSettings appSettings,
        string stagedPath,
        string targetDirectory,
        string requestedBaseName,
        DateTime now,
        bool persistSettingChanges)
    {
        ScannerIntegrationSettings scanner = appSettings.Scanner;

        string finalPath;

        if (scanner.EnableAdvancedScanSaving)
        {
            bool persistWasRequired;

            finalPath = ScanFileNamingService.FinalizeScannedFile(
                scanner,
                stagedPath,
                targetDirectory,
                requestedBaseName,
                now,
                out persistWasRequired);

            if (persistWasRequired && persistSettingChanges)
            {
                _settingsService.Save(appSettings);
            }
        }
        else
        {
            string extension = Path.GetExtension(stagedPath);

            string baseName = !string.IsNullOrWhiteSpace(requestedBaseName)
                ? ScanFileNamingService.SanitizeBaseName(requestedBaseName)
                : $"Scan {now:yyyy-MM-dd HH-mm-ss}";

            finalPath = GetUniquePath(
                targetDirectory,
                baseName,
                extension);

            MoveFileSafely(stagedPath, finalPath);
        }

        return finalPath;
    }

    /// <summary>
    /// Decoding runs on the caller's thread; only encoding moves to the thread pool.
    /// </summary>
    private static async Task ConvertImageAsync(string sourcePath, string destinationPath, ScanOutputFormat format, CancellationToken cancellationToken)
    {
        BitmapSource bitmap = LoadBitmap(sourcePath);
        await Task.Run(() => SaveBitmap(bitmap, destinationPath, format), cancellationToken);
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file open while another handle writes to it. OnLoad decodes all
    /// pixels before the stream is disposed. Only the first frame is returned, so extra frames of a
    /// multi-frame file are dropped.
    /// </summary>
    private static BitmapSource LoadBitmap(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new IOException("Die Scan-Seite kann nicht gelesen werden: " + path);
        }

        BitmapFrame frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    private static void SaveBitmap(BitmapSource bitmap, string destinationPath, ScanOutputFormat format)
    {
        // Every format other than PNG, TIFF and BMP falls to JPEG at quality 92; CommitAsync
        // routes PDF elsewhere, so PDF never reaches this encoder.
        BitmapEncoder encoder = format switch
        {
            ScanOutputFormat.Png => new PngBitmapEncoder(),
            ScanOutputFormat.Tiff => new TiffBitmapEncoder(),
            ScanOutputFormat.Bmp => new BmpBitmapEncoder(),
            _ => new JpegBitmapEncoder { QualityLevel = 92 }
        };

        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    private string CreateSessionDirectory()
    {
        Directory.CreateDirectory(_paths.ScanTempDirectory);
        // The "FLScan-" prefix is what CleanupStaleSessions matches, and the GUID keeps two
        // sessions started in the same second apart.
        string path = System.IO.Path.Combine(_paths.ScanTempDirectory, "FLScan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private void CleanupStaleSessions()
    {
        try
        {
            if (!Directory.Exists(_paths.ScanTempDirectory))
            {
                return;
            }

            // Age is judged by the directory's own last write time, compared in UTC.
            DateTime cutoff = DateTime.UtcNow.AddHours(-24);
            foreach (string directory in Directory.EnumerateDirectories(_paths.ScanTempDirectory, "FLScan-*"))
            {
                // Errors are caught per directory, so one locked session does not stop the rest
                // from being removed.
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                    {
                        Directory.Delete(directory, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The fallback ".jpg" matches the JPEG fallback in SaveBitmap.
    /// </summary>
    private static string GetExtension(ScanOutputFormat format) => format switch
    {
        ScanOutputFormat.Pdf => ".pdf",
        ScanOutputFormat.Png => ".png",
        ScanOutputFormat.Tiff => ".tif",
        ScanOutputFormat.Bmp => ".bmp",
        _ => ".jpg"
    };

    /// <summary>
    /// Tries "name.ext", then "name (2).ext" through "name (9999).ext", and finally falls back to a
    /// GUID suffix. The name is only checked, not reserved, so a file created in between makes the
    /// non-overwriting move throw.
    /// </summary>
    private static string GetUniquePath(string directory, string baseName, string extension)
    {
        string safe = ScanFileNamingService.SanitizeBaseName(baseName);
        string candidate = System.IO.Path.Combine(directory, safe + extension);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        for (int number = 2; number < 10_000; number++)
        {
            candidate = System.IO.Path.Combine(directory, $"{safe} ({number}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return System.IO.Path.Combine(directory, safe + " " + Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// The copy-and-delete fallback runs only when source and destination have different path
    /// roots. An IOException on the same root, such as an existing destination, propagates.
    /// </summary>
    private static void MoveFileSafely(string source, string destination)
    {
        try
        {
            File.Move(source, destination, overwrite: false);
        }
        catch (IOException) when (!string.Equals(System.IO.Path.GetPathRoot(source), System.IO.Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, destination, overwrite: false);
            File.Delete(source);
        }
    }

    /// <summary>
    /// Delete errors are ignored; the caller gets no signal that the file remains.
    /// </summary>
    private static void DeleteFileSafe(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Recursive delete whose IO and access errors are ignored, so a partly deleted directory can
    /// remain.
    /// </summary>
    private static void DeleteDirectorySafe(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
