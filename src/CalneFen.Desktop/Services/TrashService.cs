/*
 * Keeps a per-library recycle bin inside the library's internal folder. Each trashed file or
 * folder is moved into its own container directory next to a JSON manifest that describes it.
 * GetItemsAsync rebuilds the list by scanning those containers, so manifests on disk are
 * re-checked and broken or implausible entries are skipped. RestoreAsync and
 * DeletePermanentlyAsync take an item from that list, validate it again with EnsureSafeTrashItem,
 * act on it, and then remove the manifest and the emptied container through DeleteItemDirectory.
 * File-system work runs on the thread pool through Task.Run, and no state is kept between calls
 * besides the directory tree.
 */
using System.Text.Json;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public sealed class TrashService
{
    /// <summary>
    /// Folder below the library root that holds the trash; TryHideInternalDirectory marks it hidden
    /// once it exists.
    /// </summary>
    public const string InternalDirectoryName = ".calnefen";
    private const string TrashDirectoryName = "Papierkorb";
    private const string ManifestFileName = "trash.json";
    /// <summary>
    /// The same options are used both to write manifests and to read them back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Refuses paths outside the library, creates a fresh container, writes the manifest, then
    /// moves the item into it; on any failure the partial container is cleaned up and the exception
    /// is rethrown.
    /// </summary>
    public async Task<TrashItem> MoveToTrashAsync(DocumentItem document, string libraryRoot, CancellationToken cancellationToken)
    {
        return await Task.Run(async () =>
        {
            EnsureInsideLibrary(document.FullPath, libraryRoot);

            var trashRoot = GetTrashRoot(libraryRoot);
            var id = Guid.NewGuid();
            // The container name is a UTC timestamp in yyyyMMddHHmmss form followed by the 32 hex
            // digits of the GUID, so containers sort by deletion time and two moves in the same
            // second still get distinct folders.
            var itemDirectory = Path.Combine(trashRoot, $"{DateTime.UtcNow:yyyyMMddHHmmss}-{id:N}");
            Directory.CreateDirectory(itemDirectory);
            // This runs after CreateDirectory, so the internal folder exists by now; hiding it is
            // best effort.
            TryHideInternalDirectory(Path.Combine(libraryRoot, InternalDirectoryName));
            var target = Path.Combine(itemDirectory, document.Name);

            // DateTime.UtcNow is read again here, so DeletedUtc can differ slightly from the
            // timestamp in the container name.
            var item = new TrashItem(
                id,
                document.Name,
                target,
                document.FullPath,
                DateTime.UtcNow,
                document.SizeBytes,
                document.IsDirectory);

            var manifest = Path.Combine(itemDirectory, ManifestFileName);
            try
            {
                // The manifest is written before the move, so a failure or cancellation at this
                // step leaves the library itself untouched.
                await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(item, JsonOptions), cancellationToken);
                if (document.IsDirectory)
                {
                    Directory.Move(document.FullPath, target);
                }
                else
                {
                    // The container is new, so the target is normally free; overwrite is off, so
                    // an existing file is never replaced.
                    File.Move(document.FullPath, target, overwrite: false);
                }
                return item;
            }
            catch
            {
                // Keep the visible library consistent. If the move fails, remove the newly
                // created manifest and, when it is empty, the created internal container.
                try
                {
                    if (File.Exists(manifest)) File.Delete(manifest);
                    // The container is removed only when it is empty, so anything that did arrive
                    // there is left in place.
                    if (Directory.Exists(itemDirectory) && !Directory.EnumerateFileSystemEntries(itemDirectory).Any())
                        Directory.Delete(itemDirectory, recursive: false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Cleanup errors are swallowed above, so the caller sees the original exception.
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns an empty array without starting a task when no trash folder exists yet; otherwise
    /// returns the valid entries, newest first.
    /// </summary>
    public async Task<IReadOnlyList<TrashItem>> GetItemsAsync(string libraryRoot, CancellationToken cancellationToken)
    {
        var trashRoot = GetTrashRoot(libraryRoot);
        if (!Directory.Exists(trashRoot)) return Array.Empty<TrashItem>();

        return await Task.Run(async () =>
        {
            var result = new List<TrashItem>();
            foreach (var directory in Directory.EnumerateDirectories(trashRoot))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Internal containers are never part of the user-facing library.
                    // Skip reparse points to avoid reading from links outside .calnefen.
                    if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                var manifestPath = Path.Combine(directory, ManifestFileName);
                if (!File.Exists(manifestPath)) continue;

                try
                {
                    var manifestInfo = new FileInfo(manifestPath);
                    if (manifestInfo.Length > 1024 * 1024) continue; // manifest ist winzig; ungewöhnlich große Datei ignorieren

                    var json = await File.ReadAllTextAsync(manifestPath, cancellationToken);
                    var item = JsonSerializer.Deserialize<TrashItem>(json, JsonOptions);
                    // The name must equal its own file-name part: "sub/a.txt" yields "a.txt" and
                    // is skipped, so a manifest cannot point into other folders.
                    if (item is null || string.IsNullOrWhiteSpace(item.Name)) continue;
                    if (item.Name != Path.GetFileName(item.Name)) continue;
                    if (!IsInsideRoot(item.OriginalPath, libraryRoot)) continue;

                    // Refresh the actual type from disk. This repairs manually moved
                    // files/folders and prevents trusting stale metadata.
                    var trashedName = item.Name;
                    // The TrashedPath stored in the manifest is ignored and rebuilt from the
                    // container and the name.
                    var trashedPath = Path.Combine(directory, trashedName);
                    // Catches names such as "..", which pass the file-name check but resolve to
                    // the trash root, whose parent is not this container.
                    if (!IsDirectChild(trashedPath, directory)) continue;
                    var actualIsDirectory = Directory.Exists(trashedPath);
                    var actualExists = actualIsDirectory || File.Exists(trashedPath);
                    if (!actualExists) continue;

                    // IsDirectory is taken from what actually exists on disk, not from the
                    // manifest.
                    result.Add(item with { TrashedPath = trashedPath, IsDirectory = actualIsDirectory });
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    // Beschädigter Manifest-Eintrag: Eintrag überspringen, restliche Liste bleibt nutzbar.
                    continue;
                }
            }
            // Sorting by DeletedUtc, the value from the manifest, puts the most recently trashed
            // item first.
            return result.OrderByDescending(item => item.DeletedUtc).ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the path the item was actually restored to, which differs from OriginalPath when
    /// that path is already occupied.
    /// </summary>
    public Task<string> RestoreAsync(TrashItem item, string libraryRoot, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureSafeTrashItem(item, libraryRoot);

            if (item.IsDirectory)
            {
                if (!Directory.Exists(item.TrashedPath)) throw new DirectoryNotFoundException("Der Ordner im Papierkorb fehlt.");
            }
            else if (!File.Exists(item.TrashedPath))
            {
                throw new FileNotFoundException("Die Datei im Papierkorb fehlt.");
            }

            // Recreates the original parent folder if it has been deleted in the meantime.
            Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath) ?? throw new IOException("Der ursprüngliche Ordner ist ungültig."));
            var target = GetUniquePath(item.OriginalPath, item.IsDirectory);
            if (item.IsDirectory)
            {
                Directory.Move(item.TrashedPath, target);
            }
            else
            {
                // The destination is checked immediately before the move; no overwrite is attempted.
                File.Move(item.TrashedPath, target, overwrite: false);
            }
            // The manifest is still in the container after the move; if unexpected files are
            // there, this throws even though the item has already been restored.
            DeleteItemDirectory(item.TrashedPath, libraryRoot);
            return target;
        }, cancellationToken);
    }

    /// <summary>
    /// An item that is already missing on disk is not an error; its container is cleaned up anyway.
    /// </summary>
    public Task DeletePermanentlyAsync(TrashItem item, string libraryRoot, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureSafeTrashItem(item, libraryRoot);

            if (item.IsDirectory)
            {
                if (Directory.Exists(item.TrashedPath)) Directory.Delete(item.TrashedPath, recursive: true);
            }
            else if (File.Exists(item.TrashedPath))
            {
                File.Delete(item.TrashedPath);
            }

            DeleteItemDirectory(item.TrashedPath, libraryRoot);
        }, cancellationToken);
    }

    private static string GetTrashRoot(string libraryRoot) =>
        Path.Combine(libraryRoot, InternalDirectoryName, TrashDirectoryName);

    /// <summary>
    /// Builds the path relative to the root. A rooted result means a different drive, and a leading
    /// ".." means above the root. For example, root C:\Lib and path C:\Other\a.txt give
    /// "..\Other\a.txt", which is rejected.
    /// </summary>
    private static void EnsureInsideLibrary(string path, string libraryRoot)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(libraryRoot), Path.GetFullPath(path));
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Nur Dateien innerhalb der Bibliothek können in den internen Papierkorb verschoben werden.");
        }
    }

    /// <summary>
    /// Keeps the original path when it is free. Otherwise it counts up: "Bericht.pdf" becomes
    /// "Bericht (wiederhergestellt 2).pdf", then 3, up to 9999, and after that a GUID suffix is
    /// used. For folders the whole name is kept, so "Akten.v1" becomes "Akten.v1 (wiederhergestellt
    /// 2)".
    /// </summary>
    private static string GetUniquePath(string target, bool isDirectory)
    {
        if (!File.Exists(target) && !Directory.Exists(target)) return target;
        var directory = Path.GetDirectoryName(target)!;
        var directoryBaseName = isDirectory ? Path.GetFileName(target) : Path.GetFileNameWithoutExtension(target);
        var extensionSuffix = isDirectory ? string.Empty : Path.GetExtension(target);
        for (var number = 2; number < 10_000; number++)
        {
            var candidate = Path.Combine(directory, $"{directoryBaseName} (wiederhergestellt {number}){extensionSuffix}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{directoryBaseName} {Guid.NewGuid():N}{extensionSuffix}");
    }

    /// <summary>
    /// Items arrive from callers and may be stale or altered. This requires a plain file name and
    /// an original path inside the library, and TrashedPath must sit exactly at
    /// trash-root/container/name. Neither the container nor a trashed folder may be a reparse
    /// point.
    /// </summary>
    private static void EnsureSafeTrashItem(TrashItem item, string libraryRoot)
    {
        if (string.IsNullOrWhiteSpace(item.Name) || item.Name != Path.GetFileName(item.Name))
            throw new InvalidDataException("Der Papierkorb-Eintrag enthält einen ungültigen Dateinamen.");
        if (!IsInsideRoot(item.OriginalPath, libraryRoot))
            throw new InvalidDataException("Der ursprüngliche Dokumentpfad liegt außerhalb der Bibliothek.");

        var root = GetTrashRoot(libraryRoot);
        var trashedParent = Path.GetDirectoryName(Path.GetFullPath(item.TrashedPath));
        if (string.IsNullOrWhiteSpace(trashedParent) || !IsDirectChild(trashedParent, root) || !IsDirectChild(item.TrashedPath, trashedParent))
            throw new InvalidDataException("Der Papierkorb-Eintrag enthält einen unsicheren Pfad.");
        if (Directory.Exists(trashedParent) && (new DirectoryInfo(trashedParent).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Verknüpfte Ordner sind im internen Papierkorb nicht erlaubt.");
        if (item.IsDirectory && Directory.Exists(item.TrashedPath) && (new DirectoryInfo(item.TrashedPath).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Verknüpfte Ordner werden im internen Papierkorb nicht verarbeitet.");
    }

    /// <summary>
    /// The trailing separator stops "C:\Lib2\x" from matching root "C:\Lib"; the comparison ignores
    /// case, and the root itself does not count as inside.
    /// </summary>
    private static bool IsInsideRoot(string path, string root)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares full parent paths after trimming trailing separators, ignoring case, so "C:\T\" and
    /// "C:\T" count as equal.
    /// </summary>
    private static bool IsDirectChild(string path, string expectedParent)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        var wantedParent = Path.GetFullPath(expectedParent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return parent is not null && parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(wantedParent, StringComparison.OrdinalIgnoreCase);
    }

    private static void DeleteItemDirectory(string trashedPath, string libraryRoot)
    {
        // The manifest is always stored next to the moved item. Deletion is restricted
        // to the item's immediate container under the library's internal Papierkorb.
        var containerDirectory = Path.GetDirectoryName(trashedPath);
        // A container that is already gone leaves nothing to clean up.
        if (string.IsNullOrWhiteSpace(containerDirectory) || !Directory.Exists(containerDirectory)) return;

        if (!IsDirectChild(containerDirectory, GetTrashRoot(libraryRoot)))
        {
            throw new InvalidDataException("Der Papierkorb-Ordner liegt außerhalb des internen Papierkorbs.");
        }

        if ((new DirectoryInfo(containerDirectory).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Verknüpfte Papierkorb-Ordner werden nicht gelöscht.");

        var manifest = Path.Combine(containerDirectory, ManifestFileName);
        if (File.Exists(manifest)) File.Delete(manifest);

        // If another application added files unexpectedly, keep the directory.
        if (Directory.EnumerateFileSystemEntries(containerDirectory).Any())
        {
            throw new IOException("Der Papierkorb-Ordner enthält unerwartete zusätzliche Dateien und wurde nicht automatisch entfernt.");
        }

        // Non-recursive, so only an empty container is ever deleted here.
        Directory.Delete(containerDirectory, recursive: false);
    }

    private static void TryHideInternalDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                File.SetAttributes(directory, File.GetAttributes(directory) | FileAttributes.Hidden);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Hidden is only a presentation aid. A failure must not block the trash.
        }
    }
}
