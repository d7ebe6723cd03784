/*
 * Finds, lists and imports document files under a library folder on the local file system.
 * EnsureLibrary resolves the root folder. The two scan methods run on a thread-pool task: one
 * walks the whole tree into a flat list sorted newest-first, the other lists one folder's direct
 * children. Both stop at an item cap or a time budget and return the partial result with flags,
 * counting access problems instead of failing. ImportAsync copies outside files into a target
 * folder under unique names, and cancellation surfaces as OperationCanceledException from the
 * token checks rather than as a partial result.
 */
using System.Diagnostics;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Holds no fields; every call builds its own collections and flags, so concurrent calls share no
/// state inside this class.
/// </summary>
public sealed class DocumentLibraryService
{
    /// <summary>
    /// A non-blank configured path that parses is returned in absolute form without being created
    /// or checked for existence. A blank or malformed value falls back to a fixed folder under the
    /// user's Documents folder. Exceptions other than the three filtered types propagate to the
    /// caller.
    /// </summary>
    public string EnsureLibrary(string configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            try
            {
                return Path.GetFullPath(configuredPath);
            }
            catch (Exception exception) when (
                exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
            {
                // Fall through to the local default.
            }
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var defaultPath = Path.Combine(documents, "DokumentenPilot");
        // CreateDirectory does nothing when the folder already exists, so repeated calls return
        // the same path without error.
        Directory.CreateDirectory(defaultPath);
        return defaultPath;
    }

    /// <summary>
    /// Walks rootPath depth-first with an explicit stack, so tree depth does not grow the call
    /// stack. Budgets are checked before each directory and each entry, so a stop keeps every item
    /// found so far in the result and sets the matching flag.
    /// </summary>
    public Task<DocumentScanResult> GetDocumentsAsync(
        string rootPath,
        bool includeSubdirectories,
        bool showAllFileTypes,
        int maximumItems,
        TimeSpan maximumDuration,
        IProgress<DocumentScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // The stopwatch starts inside the task, so time spent waiting to be scheduled does not
            // count against the duration budget.
            var stopwatch = Stopwatch.StartNew();
            var result = new List<DocumentItem>();
            var nextProgressCount = 1024;
            var scannedDirectories = 0;
            var inaccessibleDirectories = 0;
            var itemLimitReached = false;
            var timeLimitReached = false;
            // Out-of-range requests are pulled into fixed bounds: 100 items becomes 250, 1,000,000
            // becomes 500,000, and a 0.5-second budget becomes 3 seconds.
            maximumItems = Math.Clamp(maximumItems, 250, 500_000);
            maximumDuration = TimeSpan.FromSeconds(Math.Clamp(maximumDuration.TotalSeconds, 3, 120));

            // IgnoreInaccessible suppresses access errors raised by enumeration itself. The
            // attribute mask drops system and temporary entries before they reach the loops, and
            // recursion stays off because the stack drives descent.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.System | FileAttributes.Temporary
            };

            // Checks cancellation first, then the item cap, then elapsed time, so at most one flag
            // is set per call. A set flag stays set, and the check after the file loop reads it to
            // avoid queuing more subdirectories.
            bool ShouldStopForBudget()
            {
                // Throwing with the same token passed to Task.Run ends the returned task as
                // canceled rather than faulted.
                cancellationToken.ThrowIfCancellationRequested();
                if (result.Count >= maximumItems)
                {
                    itemLimitReached = true;
                    return true;
                }

                if (stopwatch.Elapsed < maximumDuration)
                {
                    return false;
                }

                timeLimitReached = true;
                return true;
            }

            void ReportProgress()
            {
                progress?.Report(new DocumentScanProgress(result.Count, scannedDirectories));
            }

            try
            {
                var directories = new Stack<string>();
                // Prevents scanning a path twice. The comparison ignores case, so two paths that
                // differ only in letter case count as one directory.
                var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Relative root paths resolve against the process's current directory.
                directories.Push(Path.GetFullPath(rootPath));

                while (directories.Count > 0 && !ShouldStopForBudget())
                {
                    var directory = directories.Pop();
                    if (!processed.Add(directory))
                    {
                        continue;
                    }

                    scannedDirectories++;

                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                        {
                            if (ShouldStopForBudget())
                            {
                                break;
                            }

                            if (!DocumentItem.IsSupported(file, showAllFileTypes))
                            {
                                continue;
                            }

                            try
                            {
                                var item = DocumentItem.FromFileInfo(new FileInfo(file), rootPath);
                                result.Add(item);

                                // With 2,500 matching files, progress is reported at 1,024 and
                                // 2,048, and the final report after the walk gives 2,500.
                                if (result.Count >= nextProgressCount)
                                {
                                    ReportProgress();
                                    nextProgressCount += 1024;
                                }
                            }
                            catch (IOException)
                            {
                                // File changed or disappeared. Scanning continues.
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // Individual files can stay inaccessible without blocking the library.
                            }
                        }

                        // Continuing here pops the next stacked directory. If a budget is
                        // exhausted, the while condition then ends the walk.
                        if (!includeSubdirectories || itemLimitReached || timeLimitReached)
                        {
                            continue;
                        }

                        foreach (var child in Directory.EnumerateDirectories(directory, "*", options))
                        {
                            if (ShouldStopForBudget())
                            {
                                break;
                            }

                            try
                            {
                                var directoryInfo = new DirectoryInfo(child);
                                if (directoryInfo.Name.Equals(
                                        ".calnefen",
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Do not follow linked subdirectories recursively.
                                var isReparsePoint =
                                    (directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0;
                                // Only reparse points with a link target are skipped. A reparse
                                // point whose LinkTarget is null or blank is queued like an
                                // ordinary folder.
                                if (isReparsePoint && !string.IsNullOrWhiteSpace(directoryInfo.LinkTarget))
                                {
                                    continue;
                                }

                                // Children are pushed in enumeration order, so the last child
                                // found is the next one popped.
                                directories.Push(directoryInfo.FullName);
                            }
                            catch (IOException)
                            {
                                // A child that cannot be inspected is counted and left out, and
                                // the remaining siblings are still processed.
                                inaccessibleDirectories++;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                inaccessibleDirectories++;
                            }
                        }
                    }
                    catch (IOException)
                    {
                        inaccessibleDirectories++;
                        // The selected folder can disappear while the scan is running.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        inaccessibleDirectories++;
                        // Inaccessible subfolders are skipped without aborting the complete scan.
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                inaccessibleDirectories++;
            }
            catch (UnauthorizedAccessException)
            {
                inaccessibleDirectories++;
            }

            // The closing report carries the exact final count, which the 1,024-step reports
            // usually miss. An empty result produces no progress report at all.
            if (result.Count > 0)
            {
                ReportProgress();
            }

            // Sorting happens after the walk. If a budget stopped it early, only the collected
            // files are ordered, and newer files elsewhere in the tree may be absent.
            return new DocumentScanResult(
                result.OrderByDescending(item => item.ModifiedLocal).ToArray(),
                scannedDirectories,
                inaccessibleDirectories,
                itemLimitReached,
                timeLimitReached,
                stopwatch.Elapsed);
        }, cancellationToken);
    }

    /// <summary>
    /// Lists one folder's direct children without descending: subfolders first, then, when
    /// includeFiles is set, supported files. Every item is built relative to the normalized root,
    /// and the same reparse-point and name exclusions as the full scan apply.
    /// </summary>
    public Task<FolderContentsResult> GetFolderContentsAsync(
        string rootPath,
        string folderPath,
        bool includeFiles,
        bool showAllFileTypes,
        int maximumItems,
        TimeSpan maximumDuration,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var normalizedRoot = Path.GetFullPath(rootPath);
            var normalizedFolder = Path.GetFullPath(folderPath);
            // Because the check runs inside Task.Run, a folder outside the root faults the
            // returned task instead of throwing synchronously. It happens before the stopwatch
            // starts.
            EnsureInsideRoot(normalizedFolder, normalizedRoot);
            cancellationToken.ThrowIfCancellationRequested();
            var stopwatch = Stopwatch.StartNew();
            var result = new List<DocumentItem>();
            var inaccessibleEntries = 0;
            var itemLimitReached = false;
            var timeLimitReached = false;
            // These floors are lower than in the full scan: 10 items becomes 50, and a zero budget
            // becomes one second.
            maximumItems = Math.Clamp(maximumItems, 50, 500_000);
            maximumDuration = TimeSpan.FromSeconds(Math.Clamp(maximumDuration.TotalSeconds, 1, 120));
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.System | FileAttributes.Temporary
            };

            bool ShouldStopForBudget()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (result.Count >= maximumItems)
                {
                    itemLimitReached = true;
                    return true;
                }

                if (stopwatch.Elapsed < maximumDuration)
                {
                    return false;
                }

                timeLimitReached = true;
                return true;
            }

            try
            {
                foreach (var directory in Directory.EnumerateDirectories(normalizedFolder, "*", options))
                {
                    if (ShouldStopForBudget())
                    {
                        break;
                    }

                    try
                    {
                        var directoryInfo = new DirectoryInfo(directory);
                        if (directoryInfo.Name.Equals(
                                ".calnefen",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var isReparsePoint =
                            (directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0;
                        if (isReparsePoint && !string.IsNullOrWhiteSpace(directoryInfo.LinkTarget))
                        {
                            continue;
                        }

                        // Folders count toward the item cap just like files, so a folder with many
                        // subfolders can use up the cap before any file is listed.
                        result.Add(DocumentItem.FromDirectoryInfo(directoryInfo, normalizedRoot));
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException)
                    {
                        inaccessibleEntries++;
                    }
                }

                // Once the directory pass has tripped a budget, files are not enumerated at all.
                if (includeFiles && !itemLimitReached && !timeLimitReached)
                {
                    foreach (var file in Directory.EnumerateFiles(normalizedFolder, "*", options))
                    {
                        if (ShouldStopForBudget())
                        {
                            break;
                        }

                        if (!DocumentItem.IsSupported(file, showAllFileTypes))
                        {
                            continue;
                        }

                        try
                        {
                            result.Add(DocumentItem.FromFileInfo(new FileInfo(file), normalizedRoot));
                        }
                        catch (Exception exception) when (
                            exception is IOException or UnauthorizedAccessException)
                        {
                            inaccessibleEntries++;
                        }
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // Failing to enumerate the folder itself counts as one entry, and whatever was
                // collected before the failure is still returned.
                inaccessibleEntries++;
            }

            // Sorting a bool descending puts true first, so folders come before files. Names are
            // then compared in the current culture ignoring case, so "apple" precedes "Banana".
            var ordered = result
                .OrderByDescending(item => item.IsDirectory)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return new FolderContentsResult(
                ordered,
                inaccessibleEntries,
                itemLimitReached,
                timeLimitReached,
                stopwatch.Elapsed);
        }, cancellationToken);
    }

    /// <summary>
    /// Copies each distinct, existing and supported source into targetDirectory and returns, in
    /// input order, the paths that now hold the files. Missing or rejected sources are skipped
    /// silently. Any other failure, including cancellation, ends the call with an exception and
    /// leaves files copied so far in place.
    /// </summary>
    public async Task<IReadOnlyList<string>> ImportAsync(
        IEnumerable<string> sourcePaths,
        string targetDirectory,
        CancellationToken cancellationToken)
    {
        // The sequence is materialized on the caller's thread before Task.Run, so it is enumerated
        // only once. Deduplication compares the raw strings ignoring case, so "a.pdf" and "A.PDF"
        // collapse to one entry.
        var paths = sourcePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return await Task.Run(async () =>
        {
            Directory.CreateDirectory(targetDirectory);
            var imported = new List<string>();

            foreach (var source in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(source) || !DocumentItem.IsSupported(source, true))
                {
                    continue;
                }

                var fullSource = Path.GetFullPath(source);
                // A source already in the target folder is reported as imported without copying.
                // Otherwise it would be copied onto itself under a numbered name.
                if (string.Equals(
                        Path.GetDirectoryName(fullSource),
                        Path.GetFullPath(targetDirectory),
                        StringComparison.OrdinalIgnoreCase))
                {
                    imported.Add(fullSource);
                    continue;
                }

                var targetPath = GetUniqueTargetPath(targetDirectory, Path.GetFileName(source));
                // The data is written beside the target under a random suffix, so the final name
                // only appears once the copy is complete.
                var temporaryPath = targetPath + ".dptmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    // CreateNew fails rather than overwriting if the temporary name already
                    // exists, and FileShare.None keeps other handles off the file while it is
                    // being written.
                    await using (var input = new FileStream(
                                     fullSource,
                                     FileMode.Open,
                                     FileAccess.Read,
                                     FileShare.Read,
                                     128 * 1024,
                                     FileOptions.SequentialScan | FileOptions.Asynchronous))
                    await using (var output = new FileStream(
                                     temporaryPath,
                                     FileMode.CreateNew,
                                     FileAccess.Write,
                                     FileShare.None,
                                     128 * 1024,
                                     FileOptions.SequentialScan | FileOptions.Asynchronous))
                    {
                        await input.CopyToAsync(output, 128 * 1024, cancellationToken);
                        await output.FlushAsync(cancellationToken);
                    }

                    // Passing false as the overwrite argument makes Move throw if another file
                    // took targetPath after GetUniqueTargetPath checked it. The finally block then
                    // deletes the temporary copy, and the exception ends the import.
                    File.Move(temporaryPath, targetPath, false);
                    imported.Add(targetPath);
                }
                finally
                {
                    // After a successful move the temporary path no longer exists, so this only
                    // removes leftovers from a failed or canceled copy.
                    if (File.Exists(temporaryPath))
                    {
                        try
                        {
                            File.Delete(temporaryPath);
                        }
                        catch (IOException)
                        {
                            // A temporary file can remain after a failed import; it is never exposed as a document.
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // The original file is untouched; only the temporary target cannot be cleaned up.
                        }
                    }
                }
            }

            return (IReadOnlyList<string>)imported;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the plain name if it is free. Otherwise it numbers the stem: if "archive.tar.gz"
    /// exists, the next candidates are "archive.tar (2).gz", then "archive.tar (3).gz", and so on.
    /// </summary>
    private static string GetUniqueTargetPath(string directory, string fileName)
    {
        var targetPath = Path.Combine(directory, fileName);
        if (!File.Exists(targetPath))
        {
            return targetPath;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var attempt = 2; attempt < 10_000; attempt++)
        {
            targetPath = Path.Combine(directory, $"{stem} ({attempt}){extension}");
            if (!File.Exists(targetPath))
            {
                return targetPath;
            }
        }

        // Reached only after attempts 2 through 9,999 are all taken. A random GUID then makes the
        // name unique without further checks.
        return Path.Combine(directory, $"{stem} {Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Rejects a path whose relative form escapes the root. For root C:\Lib, "C:\Lib\A" gives "A"
    /// and passes, "C:\Lib" gives "." and passes, and "C:\Other" gives "..\Other" and throws. A
    /// path on another drive stays rooted and throws. A folder named "..x" passes, because each
    /// check requires a separator or nothing after the "..".
    /// </summary>
    private static void EnsureInsideRoot(string path, string root)
    {
        var relative = Path.GetRelativePath(root, path);
        if (Path.IsPathRooted(relative) ||
            relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException(
                "Der Ordner liegt außerhalb des zulässigen Dateisystembereichs.");
        }
    }
}
