/*
 * Runs each file-system change on the thread pool and returns the path where the item ends up.
 * Every operation that places an item settles name clashes through GetUniquePath. Directory
 * transfers first pass EnsureNotIntoItself, which normalises the source and refuses a target
 * inside it. The cancellation token stops an operation that has not started yet and, inside
 * CopyDirectory, stops between files; a single File.Copy or Move is not interrupted.
 */
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Copy, move, rename and create in the file system. Each call returns the new path; a name that is
/// taken becomes "Name (2)", as DocumentLibraryService does on import.
/// </summary>
public sealed class DocumentOperationsService
{
    public Task<string> CopyToFolderAsync(DocumentItem document, string targetDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // CreateDirectory does nothing if the folder exists and creates missing parents, so
            // the target need not exist beforehand.
            Directory.CreateDirectory(targetDirectory);
            var target = GetUniquePath(targetDirectory, document.Name);
            // With overwrite: false, a file that appears under the chosen name after GetUniquePath
            // checked it makes the copy throw instead of replacing that file.
            File.Copy(document.FullPath, target, overwrite: false);
            return target;
        }, cancellationToken);

    public Task<string> MoveToFolderAsync(DocumentItem document, string targetDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // A file already in the target folder stays where it is; without this check it would
            // be moved onto a new "Name (2)" beside itself.
            if (PathsEqual(Path.GetDirectoryName(Path.GetFullPath(document.FullPath)), targetDirectory))
            {
                return Path.GetFullPath(document.FullPath);
            }

            Directory.CreateDirectory(targetDirectory);
            var target = GetUniquePath(targetDirectory, document.Name);
            File.Move(document.FullPath, target, overwrite: false);
            return target;
        }, cancellationToken);

    public Task<string> CopyDirectoryToFolderAsync(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var source = EnsureNotIntoItself(sourceDirectory, targetDirectory);
            var target = GetUniquePath(targetDirectory, Path.GetFileName(source), isDirectory: true);
            CopyDirectory(source, target, cancellationToken);
            return target;
        }, cancellationToken);

    public Task<string> MoveDirectoryToFolderAsync(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var source = EnsureNotIntoItself(sourceDirectory, targetDirectory);
            // Same rule as for files: a folder already inside the target stays put. This runs
            // after EnsureNotIntoItself, so a missing source or a move into itself still throws.
            if (PathsEqual(Path.GetDirectoryName(source), targetDirectory)) return source;
            var target = GetUniquePath(targetDirectory, Path.GetFileName(source), isDirectory: true);
            // Directory.Move works only within one volume, so the roots are compared, ignoring
            // case because "C:\" and "c:\" name the same drive.
            if (string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(source, target);
            }
            else
            {
                // Another drive: copy completely first, then remove the original.
                CopyDirectory(source, target, cancellationToken);
                // Delete runs only after CopyDirectory has returned, so a failed or cancelled copy
                // leaves the original complete.
                Directory.Delete(source, recursive: true);
            }

            return target;
        }, cancellationToken);

    public Task<string> RenameAsync(DocumentItem document, string newName, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var name = ValidateName(newName);
            // For files the extension is kept whatever the user types. For "a.pdf", both "Report"
            // and "Report.pdf" give "Report.pdf", while "Report.docx" gives "Report.docx.pdf". A
            // name that is only ".pdf" strips to empty and is rejected.
            if (!document.IsDirectory)
            {
                var extension = Path.GetExtension(document.FullPath);
                if (extension.Length > 0 && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    name = ValidateName(name[..^extension.Length]);
                }

                name += extension;
            }

            var source = Path.GetFullPath(document.FullPath);
            var directory = Path.GetDirectoryName(source) ?? throw new IOException("Der Ordner des Elements ist ungültig.");
            var target = Path.Combine(directory, name);
            // The exact same path means nothing changes, so no move is made.
            if (string.Equals(source, target, StringComparison.Ordinal)) return source;
            // A name that differs only in letter case, such as "report.pdf" to "Report.pdf", would
            // find the item itself as taken and get "(2)", so it is moved straight to the new
            // spelling.
            if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            {
                target = GetUniquePath(directory, name, document.IsDirectory);
            }

            if (document.IsDirectory) Directory.Move(source, target);
            else File.Move(source, target, overwrite: false);
            return target;
        }, cancellationToken);

    public Task<string> CreateFolderAsync(string parentDirectory, string name, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var target = GetUniquePath(parentDirectory, ValidateName(name), isDirectory: true);
            Directory.CreateDirectory(target);
            return target;
        }, cancellationToken);

    private static string ValidateName(string name)
    {
        // Null counts as empty. Besides the platform's invalid characters, the Windows-reserved
        // ones are listed explicitly, so the same names are refused on every platform.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed is "." or ".." || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || trimmed.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            throw new ArgumentException($"'{name}' ist kein gültiger Name.");
        }

        return trimmed;
    }

    private static string EnsureNotIntoItself(string sourceDirectory, string targetDirectory)
    {
        var source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before StartsWith so that "C:\Docs" is not taken for a parent
        // of "C:\Docs2".
        if (PathsEqual(source, target) || target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Ein Ordner kann nicht in sich selbst oder einen seiner Unterordner übertragen werden.");
        }

        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Der Ordner wurde nicht gefunden: " + source);
        return source;
    }

    private static void CopyDirectory(string source, string target, CancellationToken cancellationToken)
    {
        // The folder is created first, so empty source folders are copied too. Files go before
        // subfolders, and on cancellation the partial copy stays in place.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), cancellationToken);
        }
    }

    /// <summary>
    /// If either path is null, they count as unequal. Both are made absolute and stripped of
    /// trailing separators, then compared ignoring case, so "C:\A\" equals "c:\a".
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
        => first is not null && second is not null
           && string.Equals(
               Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
               Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
               StringComparison.OrdinalIgnoreCase);

    private static string GetUniquePath(string directory, string name, bool isDirectory = false)
    {
        var candidate = Path.Combine(directory, name);
        // A file and a folder both block a name, so either counts as taken.
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        // Folders keep their whole name as the stem, so "v1.2" becomes "v1.2 (2)". The file
        // "Report.pdf" becomes "Report (2).pdf", then "Report (3).pdf" and so on.
        var stem = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        var extension = isDirectory ? string.Empty : Path.GetExtension(name);
        for (var attempt = 2; attempt < 10_000; attempt++)
        {
            candidate = Path.Combine(directory, $"{stem} ({attempt}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }

        // After the 9998 numbered attempts, a 32-digit hex GUID takes the place of the number.
        return Path.Combine(directory, $"{stem} {Guid.NewGuid():N}{extension}");
    }
}
