/*
 * Watches one folder at a time and reports each new scan file once it is complete. Created and
 * renamed files go through Track, which filters by name and extension and claims the path in
 * _seen. A background task then polls until the size stops changing and the file can be opened
 * exclusively, and raises FileReady on that task's thread. Watch and Stop share _sync and replace
 * the cancellation source, which ends the waits of the previous folder. Removing a path from _seen
 * lets a later file under the same name be reported again.
 */
using System.Collections.Concurrent;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Watches the output folder of the scanner maker's program and reports each new scan file once,
/// as soon as the program has finished writing it.
/// </summary>
public sealed class VendorScanInboxService : IDisposable
{
    /// <summary>
    /// Extensions are compared without case, so "SCAN.TIF" is accepted.
    /// </summary>
    private static readonly string[] ScanExtensions = [".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp"];
    /// <summary>
    /// The file is polled once per StablePeriod; after MaximumWait the wait gives up.
    /// </summary>
    private static readonly TimeSpan StablePeriod = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaximumWait = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used as a concurrent set whose byte values are ignored; keys ignore case, as Windows paths
    /// do.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource _cancellation = new();

    public event EventHandler<string>? FileReady;
    public event EventHandler<string>? WatchFailed;

    public void Watch(string folder)
    {
        lock (_sync)
        {
            // Calling Watch again replaces the old watcher and cancels the waits that belong to
            // it.
            StopWatching();
            try
            {
                // A missing folder is created so that it can be watched at all.
                Directory.CreateDirectory(folder);
                var watcher = new FileSystemWatcher(folder)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                // Growth of the file is found by polling, so only its creation is needed here.
                watcher.Created += (_, e) => Track(e.FullPath);
                // A path that was removed (also by the import) is reported again when a file comes back under it.
                watcher.Deleted += (_, e) => _seen.TryRemove(e.FullPath, out var _);
                // For example, "scan.tmp" renamed to "scan.pdf": the old name leaves _seen, and
                // the PDF is tracked under its new name.
                watcher.Renamed += (_, e) => { _seen.TryRemove(e.OldFullPath, out var _); Track(e.FullPath); };
                // Watcher events arrive on background threads, so subscribers must switch to the
                // UI thread themselves.
                watcher.Error += (_, e) => WatchFailed?.Invoke(this, "Der Scan-Ordner wird nicht mehr überwacht: " + e.GetException().Message);
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
            {
                // Setup failures are reported through the event rather than thrown; _watcher then
                // stays null.
                WatchFailed?.Invoke(this, "Der Ausgabeordner der Scanner-Software kann nicht überwacht werden: " + ex.Message);
            }
        }
    }

    public void Stop()
    {
        lock (_sync) StopWatching();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The callers hold _sync while this runs.
    /// </summary>
    private void StopWatching()
    {
        // The old source is cancelled before it is replaced, so pending waits end and later tracks
        // get the new token.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        _watcher?.Dispose();
        _watcher = null;
    }

    private void Track(string path)
    {
        var name = Path.GetFileName(path);
        // Names starting with "." or "~" are skipped, as are unlisted extensions; TryAdd fails
        // when the path is already being tracked.
        if (name.StartsWith('.') || name.StartsWith('~') || !ScanExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
            || !_seen.TryAdd(path, 0))
        {
            return;
        }

        CancellationToken token;
        lock (_sync) token = _cancellation.Token; // Watch and Stop replace the source under the lock
        _ = Task.Run(async () =>
        {
            try
            {
                // A file that never settled, or that vanished, leaves _seen so that a later event
                // can try it again.
                if (await WaitUntilFinishedAsync(path, token).ConfigureAwait(false)) FileReady?.Invoke(this, path);
                else _seen.TryRemove(path, out _);
            }
            catch (OperationCanceledException)
            {
                _seen.TryRemove(path, out _);
            }
        }, token);
    }

    /// <summary>
    /// Returns true only when the length is above zero, matches the previous poll and the file
    /// opens with no sharing.
    /// </summary>
    private static async Task<bool> WaitUntilFinishedAsync(string path, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        // Because of -1 the first poll can never match. For example, polls that see 500 KB, 800 KB
        // and 800 KB report the file on the third poll, after about three seconds.
        var lastLength = -1L;
        while (DateTime.UtcNow - started < MaximumWait)
        {
            await Task.Delay(StablePeriod, cancellationToken).ConfigureAwait(false);
            try
            {
                var length = new FileInfo(path).Length;
                // A zero length never counts as finished, so empty placeholder files wait.
                if (length > 0 && length == lastLength)
                {
                    // The maker's program has let go of the file when it can be opened exclusively.
                    using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    return true;
                }

                lastLength = length;
            }
            catch (FileNotFoundException)
            {
                // The file was removed while waiting, so it is not reported.
                return false;
            }
            catch (IOException)
            {
                // A locked file, including a failed exclusive open, resets the length, so two
                // equal polls are needed again after the lock ends.
                lastLength = -1;
            }
            catch (UnauthorizedAccessException)
            {
                lastLength = -1;
            }
        }

        // Reached after MaximumWait without a stable, free file.
        return false;
    }
}
