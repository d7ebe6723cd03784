using System.Diagnostics;
using CalneFen.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Local SQLite index of the library: the catalogue of every file (path, library root, size,
/// modified time, kind) and its metadata (favourite, tags, notes, last opened, OCR text, e-invoice).
/// All calls are serialised through one gate, so they may come from any thread at the same time.
/// </summary>
public sealed class DocumentIndexService : IDisposable
{
    private const int BatchSize = 500;
    private const string Columns =
        "path, root, name, extension, kind, size, modified_ticks, is_favorite, tags, notes, last_opened_ticks, ocr_text, ocr_modified_ticks, is_einvoice, invoice_number";

    private readonly string _connectionString;
    private readonly string _databaseFile;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;
    private bool _disposed;

    public DocumentIndexService(AppPaths paths)
    {
        _databaseFile = paths.IndexFile;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databaseFile, DefaultTimeout = 30 }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Every call creates the folder and schema on first use; this one does nothing else.
        await RunAsync(_ => 0, cancellationToken).ConfigureAwait(false);
    }

    public Task<long> CountDocumentsAsync(string root, CancellationToken cancellationToken)
        => RunAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM documents WHERE " + UnderRoot;
            AddRoot(command, root);
            return (long)command.ExecuteScalar()!;
        }, cancellationToken);

    public Task<IReadOnlyList<DocumentItem>> LoadCachedDocumentsAsync(string root, int limit, CancellationToken cancellationToken)
        => RunAsync<IReadOnlyList<DocumentItem>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {Columns} FROM documents WHERE {UnderRoot} ORDER BY modified_ticks DESC LIMIT $limit";
            AddRoot(command, root);
            // SQLite treats a negative LIMIT as no limit, so negatives are clamped to 0, which
            // returns no rows.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            var result = new List<DocumentItem>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = reader.GetString(0);
                // A file directly in the root gives ".", shown as "Hauptordner".
                var relativeFolder = Path.GetRelativePath(root, Path.GetDirectoryName(path) ?? root);
                var document = new DocumentItem
                {
                    FullPath = path,
                    Name = reader.GetString(2),
                    Extension = reader.GetString(3),
                    Kind = reader.GetString(4),
                    RelativeFolder = relativeFolder == "." ? "Hauptordner" : relativeFolder,
                    SizeBytes = reader.GetInt64(5),
                    ModifiedLocal = new DateTime(reader.GetInt64(6), DateTimeKind.Local)
                };
                document.ApplyMetadata(ReadMetadata(reader));
                result.Add(document);
            }

            return result;
        }, cancellationToken);

    public Task<FullLibraryIndexResult> IndexLibraryFullyAsync(
        string root,
        bool includeSubdirectories,
        bool showAllFileTypes,
        IProgress<DocumentScanProgress>? progress,
        CancellationToken cancellationToken)
        => Task.Run(() => IndexLibrary(root, includeSubdirectories, showAllFileTypes, progress, cancellationToken), cancellationToken);

    private async Task<FullLibraryIndexResult> IndexLibrary(
        string root,
        bool includeSubdirectories,
        bool showAllFileTypes,
        IProgress<DocumentScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var fullRoot = Path.GetFullPath(root);
        // Stamp for this scan: every row it writes gets seen_ticks = pass, and RemoveVanished
        // treats older stamps under the root as removal candidates.
        var pass = DateTime.UtcNow.Ticks;
        var batch = new List<DocumentItem>(BatchSize);
        var found = 0;
        var scannedDirectories = 0;
        var skippedDirectories = 0;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.Temporary
        };

        async Task FlushAsync()
        {
            // The write uses this copy, because the list is cleared before the write runs.
            var items = batch.ToArray();
            batch.Clear();
            await RunAsync(connection => Upsert(connection, items, fullRoot, pass), cancellationToken).ConfigureAwait(false);
            progress?.Report(new DocumentScanProgress(found, scannedDirectories));
        }

        var directories = new Stack<string>();
        directories.Push(fullRoot);
        while (directories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = directories.Pop();
            scannedDirectories++;
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                {
                    if (!DocumentItem.IsSupported(file, showAllFileTypes)) continue;
                    try
                    {
                        batch.Add(DocumentItem.FromFileInfo(new FileInfo(file), fullRoot));
                        found++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A file that vanished or is locked is picked up by the next pass.
                    }

                    if (batch.Count >= BatchSize) await FlushAsync().ConfigureAwait(false);
                }

                if (!includeSubdirectories) continue;
                foreach (var child in Directory.EnumerateDirectories(directory, "*", options))
                {
                    var info = new DirectoryInfo(child);
                    // The trash folder is skipped at every depth, not only under the root.
                    if (info.Name.Equals(TrashService.InternalDirectoryName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Linked folders (reparse point with a target) are not followed, which avoids
                    // loops and indexing the same files under a second path.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0 && !string.IsNullOrWhiteSpace(info.LinkTarget)) continue;
                    directories.Push(info.FullName);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure while listing a folder skips the rest of it; files already batched
                // from it are still written.
                skippedDirectories++;
            }
        }

        // Writes the remainder and sends the final progress report; an empty batch just commits an
        // empty transaction.
        await FlushAsync().ConfigureAwait(false);
        // The result counts all rows under the root after cleanup, which can exceed the files
        // found in this pass.
        var indexed = await RunAsync(connection => RemoveVanished(connection, fullRoot, pass), cancellationToken).ConfigureAwait(false);
        return new FullLibraryIndexResult(indexed, scannedDirectories, skippedDirectories, stopwatch.Elapsed);
    }

    public Task EnrichFromExistingIndexAsync(IReadOnlyList<DocumentItem> documents, CancellationToken cancellationToken)
        => RunAsync(connection =>
        {
            foreach (var document in documents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var metadata = Find(connection, document.FullPath);
                if (metadata is not null) document.ApplyMetadata(metadata);
            }

            return 0;
        }, cancellationToken);

    public async Task EnrichAndSynchronizeAsync(IReadOnlyList<DocumentItem> documents, CancellationToken cancellationToken)
    {
        var files = documents.Where(document => !document.IsDirectory).ToArray();
        for (var offset = 0; offset < files.Length; offset += BatchSize)
        {
            var items = files.Skip(offset).Take(BatchSize).ToArray();
            await RunAsync(connection =>
            {
                Upsert(connection, items, null, DateTime.UtcNow.Ticks);
                foreach (var document in items)
                {
                    var metadata = Find(connection, document.FullPath);
                    if (metadata is not null) document.ApplyMetadata(metadata);
                }

                return 0;
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task MovePathAsync(string oldPath, string newPath)
        => RunAsync(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // Removes a row already stored under the new path so the UPDATE cannot hit the primary
            // key. A case-only rename matches the old row on both NOCASE tests and is kept, so its
            // metadata moves with it.
            Execute(connection, "DELETE FROM documents WHERE path = $new AND path <> $old", ("$new", newPath), ("$old", oldPath));
            Execute(connection, "UPDATE documents SET path = $new, name = $name, extension = $extension WHERE path = $old",
                ("$new", newPath), ("$old", oldPath), ("$name", Path.GetFileName(newPath)),
                ("$extension", Path.GetExtension(newPath).ToLowerInvariant()));
            transaction.Commit();
            return 0;
        }, CancellationToken.None);

    public Task MarkOpenedAsync(DocumentItem document)
    {
        // Stored as UTC ticks; the model gets local time.
        var now = DateTime.UtcNow;
        document.LastOpenedLocal = now.ToLocalTime();
        return UpdateMetadataAsync(document, "last_opened_ticks = $value", now.Ticks);
    }

    public Task SetFavoriteAsync(DocumentItem document, bool isFavorite)
    {
        document.IsFavorite = isFavorite;
        return UpdateMetadataAsync(document, "is_favorite = $value", isFavorite ? 1 : 0);
    }

    public Task SetNotesAndTagsAsync(DocumentItem document, string? tags, string? notes)
    {
        document.Tags = tags ?? string.Empty;
        document.Notes = notes ?? string.Empty;
        return UpdateMetadataAsync(document, "tags = $value, notes = $second", document.Tags, document.Notes);
    }

    public Task SetOcrTextAsync(DocumentItem document, string text)
    {
        document.OcrText = text;
        document.OcrStatus = "OCR abgeschlossen";
        return UpdateMetadataAsync(document, "ocr_text = $value, ocr_modified_ticks = $second", text, DateTime.UtcNow.Ticks);
    }

    public Task SetEInvoiceAsync(DocumentItem document, bool isEInvoice, string? invoiceNumber)
    {
        document.IsEInvoice = isEInvoice;
        document.InvoiceNumber = invoiceNumber;
        return UpdateMetadataAsync(document, "is_einvoice = $value, invoice_number = $second", isEInvoice ? 1 : 0, (object?)invoiceNumber ?? DBNull.Value);
    }

    public Task<HashSet<string>> SearchAsync(string text, CancellationToken cancellationToken)
        => RunAsync(connection =>
        {
            // Splits on any whitespace; terms are lowercased to match dp_lower and deduplicated.
            // Blank input returns an empty set without a query.
            var terms = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(term => term.ToLowerInvariant())
                .Distinct()
                .ToArray();
            // Case-insensitive like the path key, so one file cannot appear twice under different
            // casing.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (terms.Length == 0) return result;

            using var command = connection.CreateCommand();
            // Every term must occur as a substring somewhere in the joined fields: "strom
            // abrechnung" needs both words. coalesce stops a NULL invoice number from making the
            // whole text NULL. dp_lower is used because SQLite's own lower() folds only ASCII
            // letters.
            command.CommandText = "SELECT path FROM documents WHERE " + string.Join(" AND ", terms.Select((_, index) =>
                $"instr(dp_lower(name || ' ' || tags || ' ' || notes || ' ' || ocr_text || ' ' || coalesce(invoice_number, '')), $t{index}) > 0"));
            for (var index = 0; index < terms.Length; index++) command.Parameters.AddWithValue($"$t{index}", terms[index]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(reader.GetString(0));
            }

            return result;
        }, cancellationToken);

    public Task ImportBackupMetadataAsync(string targetDirectory, BackupManifest manifest, CancellationToken cancellationToken)
        => RunAsync(connection =>
        {
            var root = Path.GetFullPath(targetDirectory);
            using var transaction = connection.BeginTransaction();
            foreach (var entry in manifest.Documents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = Path.GetFullPath(Path.Combine(root, entry.RelativePath));
                // Backup entries for files not yet indexed get a minimal row first so the UPDATE
                // has a target.
                EnsureRow(connection, path, root);
                Execute(connection,
                    "UPDATE documents SET is_favorite = $favorite, tags = $tags, notes = $notes, last_opened_ticks = $opened, is_einvoice = $einvoice, invoice_number = $number WHERE path = $path",
                    ("$path", path), ("$favorite", entry.IsFavorite ? 1 : 0), ("$tags", entry.Tags ?? string.Empty),
                    ("$notes", entry.Notes ?? string.Empty),
                    ("$opened", entry.LastOpenedLocal is { } opened
                        ? DateTime.SpecifyKind(opened, DateTimeKind.Local).ToUniversalTime().Ticks
                        : DBNull.Value),
                    ("$einvoice", entry.IsEInvoice ? 1 : 0),
                    ("$number", string.IsNullOrWhiteSpace(entry.InvoiceNumber) ? DBNull.Value : entry.InvoiceNumber));
            }

            transaction.Commit();
            return 0;
        }, cancellationToken);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        SqliteConnection.ClearAllPools();
        _gate.Dispose();
    }

    /// <summary>
    /// Matches the root itself or any path below root plus a separator, so a root "C:\Docs" never
    /// matches "C:\Docs2\a.pdf". COLLATE NOCASE keeps this in line with the case-insensitive path
    /// key.
    /// </summary>
    private const string UnderRoot = "(path = $root OR substr(path, 1, length($prefix)) = $prefix COLLATE NOCASE)";

    private static void AddRoot(SqliteCommand command, string root)
    {
        // Trailing separators are trimmed so "C:\Docs\" and "C:\Docs" give the same parameters; a
        // drive root "C:\" becomes "C:" with prefix "C:\" again.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        command.Parameters.AddWithValue("$root", fullRoot);
        command.Parameters.AddWithValue("$prefix", fullRoot + Path.DirectorySeparatorChar);
    }

    private Task UpdateMetadataAsync(DocumentItem document, string assignments, object value, object? second = null)
        => RunAsync(connection =>
        {
            // A file never scanned still gets its metadata saved.
            EnsureRow(connection, document.FullPath, null);
            // assignments comes only from fixed strings in this class; all values go in as $value
            // and $second.
            Execute(connection, $"UPDATE documents SET {assignments} WHERE path = $path",
                ("$path", document.FullPath), ("$value", value), ("$second", second ?? DBNull.Value));
            return 0;
        }, CancellationToken.None);

    private async Task<T> RunAsync<T>(Func<SqliteConnection, T> work, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // One operation at a time. The gate is taken before Task.Run and released in finally even
        // when work throws or is cancelled.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!_initialized) Directory.CreateDirectory(Path.GetDirectoryName(_databaseFile)!);
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                // Custom functions belong to a connection, so dp_lower is registered on every new
                // one; null gives an empty string.
                connection.CreateFunction("dp_lower", (string? value) => value?.ToLowerInvariant() ?? string.Empty, isDeterministic: true);
                if (!_initialized)
                {
                    // _initialized is set only after the schema succeeds, so a failed attempt is
                    // retried on the next call; the gate keeps this from running twice at once.
                    CreateSchema(connection);
                    _initialized = true;
                }

                return work(connection);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void CreateSchema(SqliteConnection connection)
    {
        Execute(connection, """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS documents (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                root TEXT NOT NULL DEFAULT '',
                name TEXT NOT NULL,
                extension TEXT NOT NULL DEFAULT '',
                kind TEXT NOT NULL DEFAULT 'Sonstige',
                size INTEGER NOT NULL DEFAULT 0,
                modified_ticks INTEGER NOT NULL DEFAULT 0,
                is_favorite INTEGER NOT NULL DEFAULT 0,
                tags TEXT NOT NULL DEFAULT '',
                notes TEXT NOT NULL DEFAULT '',
                last_opened_ticks INTEGER NULL,
                ocr_text TEXT NOT NULL DEFAULT '',
                ocr_modified_ticks INTEGER NOT NULL DEFAULT 0,
                is_einvoice INTEGER NOT NULL DEFAULT 0,
                invoice_number TEXT NULL,
                seen_ticks INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS documents_modified ON documents (modified_ticks DESC);
            """);
    }

    private static int Upsert(SqliteConnection connection, IReadOnlyList<DocumentItem> documents, string? root, long pass)
    {
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // On conflict only catalogue columns and seen_ticks change, so favourite, tags, notes,
        // last opened, OCR and e-invoice data survive a rescan. A null root keeps the stored root;
        // a new row then gets an empty one.
        command.CommandText = """
            INSERT INTO documents (path, root, name, extension, kind, size, modified_ticks, seen_ticks)
            VALUES ($path, coalesce($root, ''), $name, $extension, $kind, $size, $modified, $pass)
            ON CONFLICT(path) DO UPDATE SET root = coalesce($root, root), name = $name, extension = $extension,
                kind = $kind, size = $size, modified_ticks = $modified, seen_ticks = $pass
            """;
        // Parameters are created once and reused for every row; their order must match the values
        // array below.
        var parameters = new[] { "$path", "$root", "$name", "$extension", "$kind", "$size", "$modified", "$pass" }
            .Select(name => command.Parameters.Add(new SqliteParameter(name, null))).ToArray();
        foreach (var document in documents)
        {
            object[] values =
            [
                document.FullPath, (object?)root ?? DBNull.Value, document.Name, document.Extension, document.Kind,
                document.SizeBytes, document.ModifiedLocal.Ticks, pass
            ];
            for (var index = 0; index < values.Length; index++) parameters[index].Value = values[index];
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return documents.Count;
    }

    private static long RemoveVanished(SqliteConnection connection, string root, long pass)
    {
        var stale = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // Rows without this pass's stamp were not seen by the scan. Paths are collected first
            // so the reader is closed before deleting.
            command.CommandText = $"SELECT path FROM documents WHERE {UnderRoot} AND seen_ticks < $pass";
            AddRoot(command, root);
            command.Parameters.AddWithValue("$pass", pass);
            using var reader = command.ExecuteReader();
            while (reader.Read()) stale.Add(reader.GetString(0));
        }

        using (var transaction = connection.BeginTransaction())
        {
            // A row is dropped only if the file is gone from disk too, so files in skipped folders
            // or hidden by the current type filter keep their rows and metadata.
            foreach (var path in stale.Where(path => !File.Exists(path)))
            {
                Execute(connection, "DELETE FROM documents WHERE path = $path", ("$path", path));
            }

            transaction.Commit();
        }

        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM documents WHERE " + UnderRoot;
        AddRoot(count, root);
        return (long)count.ExecuteScalar()!;
    }

    private static void EnsureRow(SqliteConnection connection, string path, string? root)
    {
        Execute(connection,
            "INSERT OR IGNORE INTO documents (path, root, name, extension, kind) VALUES ($path, $root, $name, $extension, 'Sonstige')",
            ("$path", path), ("$root", root ?? string.Empty), ("$name", Path.GetFileName(path)),
            ("$extension", Path.GetExtension(path).ToLowerInvariant()));
    }

    private static DocumentMetadata? Find(SqliteConnection connection, string path)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns} FROM documents WHERE path = $path";
        command.Parameters.AddWithValue("$path", path);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadMetadata(reader) : null;
    }

    /// <summary>
    /// Indexes follow the order of Columns; last_opened_ticks holds UTC ticks.
    /// </summary>
    private static DocumentMetadata ReadMetadata(SqliteDataReader reader) => new(
        reader.GetString(0),
        reader.GetInt64(7) != 0,
        reader.GetString(8),
        reader.GetString(9),
        reader.IsDBNull(10) ? null : new DateTime(reader.GetInt64(10), DateTimeKind.Utc),
        reader.GetString(11),
        reader.GetInt64(12),
        reader.GetInt64(13) != 0,
        reader.IsDBNull(14) ? null : reader.GetString(14));

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Only parameters the SQL names are added, so callers may pass one it does not use,
            // such as $second.
            if (sql.Contains(name, StringComparison.Ordinal)) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }
}
