/*
 * Creates a ZIP backup of the documents under a library root and restores such a backup into a
 * target directory. CreateAsync writes each document that exists on disk as an entry under the
 * "Dokumente/" prefix, then adds a JSON manifest of per-document metadata as the last entry. It
 * builds the archive in a ".tmp" file and moves it to the target only after the archive is closed.
 * RestoreAsync validates the manifest, then checks every file entry for count, size and path
 * before writing anything, and deletes the files it created if a later step fails. Both methods
 * run on the thread pool and share EnsureSafeRelativePath.
 */
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// ZIP-Kopie der Dokumente plus Metadaten-Manifest.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Limits both the manifest's document count and the number of prefixed file entries on
    /// restore.
    /// </summary>
    private const int MaximumEntries = 100_000;
    /// <summary>
    /// 250 GiB. RestoreAsync compares each entry against the headroom left, not against this value
    /// directly.
    /// </summary>
    private const long MaximumUncompressedBytes = 250L * 1024L * 1024L * 1024L;
    private const long MaximumManifestBytes = 100L * 1024L * 1024L;
    /// <summary>
    /// RestoreAsync rejects the archive without this entry. It does not start with FilesPrefix, so
    /// it is never extracted as a document.
    /// </summary>
    private const string ManifestEntryName = "_DokumentenPilot/backup.json";
    private const string FilesPrefix = "Dokumente/";

    /// <summary>
    /// The same options serialize the manifest on create and deserialize it on restore.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Task CreateAsync(
        string libraryRoot,
        IReadOnlyList<DocumentItem> documents,
        string zipPath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            string root = Path.GetFullPath(libraryRoot);
            string target = Path.GetFullPath(zipPath);
            if (File.Exists(target))
            {
                throw new IOException("Die Sicherungsdatei existiert bereits.");
            }

            // CreateNew on this name fails if a leftover ".tmp" from an earlier run still exists.
            string temporary = target + ".tmp";
            BackupManifest manifest = new();
            try
            {
                using (FileStream file = new(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive archive = new(file, ZipArchiveMode.Create, leaveOpen: false))
                {
                    for (int index = 0; index < documents.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        DocumentItem document = documents[index];
                        if (!File.Exists(document.FullPath))
                        {
                            continue;
                        }

                        // Example: root C:\Lib and document C:\Lib\A\b.pdf give "A\b.pdf" and the
                        // entry "Dokumente/A/b.pdf". A document outside the root yields a path
                        // starting with "..", which is rejected and aborts the whole backup.
                        string relative = Path.GetRelativePath(root, Path.GetFullPath(document.FullPath));
                        EnsureSafeRelativePath(relative);
                        // The counter includes documents skipped because they are missing, so the
                        // shown numbers may jump.
                        progress?.Report($"Sicherung: {index + 1} von {documents.Count} …");
                        string entryName = FilesPrefix + relative.Replace(Path.DirectorySeparatorChar, '/');
                        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                        // The share flags let other programs keep the document open, or even
                        // delete it, while it is being copied.
                        using (FileStream input = new(
                            document.FullPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete,
                            bufferSize: 128 * 1024,
                            FileOptions.SequentialScan))
                        using (Stream output = entry.Open())
                        {
                            await input.CopyToAsync(output, 128 * 1024, cancellationToken);
                        }

                        // Stores the relative path with platform separators, not the ZIP entry
                        // name. Documents skipped as missing get no metadata record.
                        manifest.Documents.Add(new BackupDocumentMetadata(
                            relative,
                            document.IsFavorite,
                            document.Tags,
                            document.Notes,
                            document.LastOpenedLocal,
                            document.IsEInvoice,
                            document.InvoiceNumber));
                    }

                    string json = JsonSerializer.Serialize(manifest, JsonOptions);
                    // Uses the same 100 MB limit that RestoreAsync enforces on the manifest
                    // entry's length. The check runs only after all documents have been copied.
                    if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumManifestBytes)
                    {
                        throw new InvalidDataException("Die lokalen Notizen und Metadaten überschreiten die Sicherungsgrenze von 100 MB.");
                    }
                    ZipArchiveEntry manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                    using (StreamWriter writer = new(manifestEntry.Open()))
                    {
                        await writer.WriteAsync(json.AsMemory(), cancellationToken);
                    }
                }

                // Runs after the archive and file have been disposed, so the central directory is
                // already written. Fails if a file appeared at the target in the meantime.
                File.Move(temporary, target);
            }
            finally
            {
                // After a successful move the temporary file is gone. On any failure, including
                // cancellation, the partial archive is removed.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }, cancellationToken);

    /// <summary>
    /// Returns the parsed manifest so the caller can reapply the metadata. This method itself only
    /// writes files.
    /// </summary>
    public Task<BackupManifest> RestoreAsync(
        string zipPath,
        string targetDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException("Die Sicherung wurde nicht gefunden.", zipPath);
            }

            Directory.CreateDirectory(targetDirectory);
            string root = Path.GetFullPath(targetDirectory);
            // The trailing separator makes the prefix checks below reject a sibling directory such
            // as "C:\TargetOther" when the root is "C:\Target".
            if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
            {
                root += Path.DirectorySeparatorChar;
            }

            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestEntryName)
                ?? throw new InvalidDataException("Das Archiv ist keine DokumentenPilot-Sicherung.");
            // Length is the uncompressed size the archive declares. Below 2 bytes not even "{}"
            // fits.
            if (manifestEntry.Length < 2 || manifestEntry.Length > MaximumManifestBytes)
            {
                throw new InvalidDataException("Die Sicherungsbeschreibung hat eine ungültige Größe.");
            }
            BackupManifest manifest;
            using (Stream manifestStream = manifestEntry.Open())
            {
                manifest = JsonSerializer.Deserialize<BackupManifest>(manifestStream, JsonOptions)
                           ?? throw new InvalidDataException("Die Sicherungsbeschreibung ist beschädigt.");
            }
            if (manifest.FormatVersion != 1)
            {
                throw new InvalidDataException("Diese Sicherungsversion wird noch nicht unterstützt.");
            }
            if (!string.Equals(manifest.Product, "DokumentenPilot", StringComparison.Ordinal) || manifest.Documents is null)
            {
                throw new InvalidDataException("Die Sicherungsbeschreibung gehört nicht zu DokumentenPilot oder ist beschädigt.");
            }
            if (manifest.Documents.Count > MaximumEntries)
            {
                throw new InvalidDataException("Die Sicherungsbeschreibung enthält ungewöhnlich viele Dokumente.");
            }

            // Entries outside the prefix, including the manifest, are never extracted.
            ZipArchiveEntry[] entries = archive.Entries
                .Where(entry => entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal))
                .ToArray();
            if (entries.Length > MaximumEntries)
            {
                throw new InvalidDataException("Die Sicherung enthält ungewöhnlich viele Dateien.");
            }

            // This first pass validates every entry before anything is written, so a bad entry
            // late in the archive leaves no partial restore behind.
            long totalUncompressedBytes = 0;
            foreach (ZipArchiveEntry entry in entries)
            {
                // Comparing against the remaining headroom avoids overflowing the total. Example:
                // 200 GiB already counted and a 60 GiB entry: 60 > 50, so the archive is rejected.
                if (entry.Length < 0 || entry.Length > MaximumUncompressedBytes - totalUncompressedBytes)
                {
                    throw new InvalidDataException("Die entpackte Sicherung überschreitet die Sicherheitsgrenze von 250 GB.");
                }
                totalUncompressedBytes += entry.Length;
                // A bare "Dokumente/" directory entry becomes an empty string, which
                // EnsureSafeRelativePath rejects.
                string relative = entry.FullName[FilesPrefix.Length..]
                    .Replace('/', Path.DirectorySeparatorChar);
                EnsureSafeRelativePath(relative);
                string destination = Path.GetFullPath(Path.Combine(targetDirectory, relative));
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Unsicherer Pfad im Sicherungsarchiv.");
                }
                // Names ending in '/' are directory entries, so only file entries are checked for
                // collisions.
                if (!entry.FullName.EndsWith('/') && File.Exists(destination))
                {
                    throw new IOException($"Wiederherstellung abgebrochen: '{relative}' existiert bereits.");
                }
            }

            // Holds only files this call created, so the rollback never touches files that were
            // there before.
            List<string> createdFiles = [];
            try
            {
                for (int index = 0; index < entries.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = entries[index];
                    string relative = entry.FullName[FilesPrefix.Length..]
                        .Replace('/', Path.DirectorySeparatorChar);
                    // The checks are repeated per entry right before each write.
                    EnsureSafeRelativePath(relative);
                    string destination = Path.GetFullPath(Path.Combine(targetDirectory, relative));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Unsicherer Pfad im Sicherungsarchiv.");
                    }
                    if (entry.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    // The destination lies below the root, so it always has a parent directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    progress?.Report($"Wiederherstellung: {index + 1} von {entries.Length} …");
                    using Stream input = entry.Open();
                    using FileStream output = new(
                        destination,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None);
                    // Recorded before copying, so a partially written file is also removed on
                    // failure.
                    createdFiles.Add(destination);
                    await input.CopyToAsync(output, 128 * 1024, cancellationToken);
                }
            }
            catch
            {
                // CreateNew verhindert, dass eine vorhandene Datei überschrieben wird.
                // Bereits angelegte Dateien dieses Vorgangs werden bei Fehlern wieder entfernt.
                foreach (string createdFile in createdFiles.AsEnumerable().Reverse())
                {
                    // Errors while deleting are ignored so that the remaining files are still
                    // removed and the original exception is rethrown.
                    try
                    {
                        if (File.Exists(createdFile)) File.Delete(createdFile);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }

                // Rethrows the original failure, such as cancellation or an I/O error, unchanged.
                throw;
            }
            return manifest;
        }, cancellationToken);

    /// <summary>
    /// Splits only on the platform separator, so callers convert '/' first. It rejects empty or
    /// whitespace paths, rooted paths and any ".." segment, for example "a\..\b". It also rejects
    /// segments with invalid file-name characters or a trailing dot or space.
    /// </summary>
    private static void EnsureSafeRelativePath(string relative)
    {
        string[] segments = relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (string.IsNullOrWhiteSpace(relative)
            || Path.IsPathRooted(relative)
            || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || segments.Contains("..", StringComparer.Ordinal)
            || segments.Any(segment => segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.EndsWith('.') || segment.EndsWith(' ')))
        {
            throw new InvalidDataException("Die Sicherung enthält einen ungültigen relativen Pfad.");
        }
    }
}
