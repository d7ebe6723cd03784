/*
 * Keeps one FileSystemWatcher on a root and turns each burst of outside changes into a single
 * LibraryChanged event. Every event restarts a one-shot timer, so the event fires, on a
 * thread-pool thread, once the folder has been quiet for QuietPeriod. A generation counter, read
 * and changed under _sync, lets WatchInBackground and Stop throw away a watcher that finishes
 * setting up after a newer call.
 */
namespace CalneFen.Desktop.Services;

/// <summary>
/// Watches the library for changes made outside the program and raises LibraryChanged once per burst.
/// </summary>
public sealed class FolderWatchService : IDisposable
{
    /// <summary>
    /// For example, changes at 0, 500 and 900 ms keep resetting the timer, so LibraryChanged fires
    /// once, at 2100 ms.
    /// </summary>
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(1200);
    private readonly object _sync = new();
    private readonly Timer _debounce;
    private FileSystemWatcher? _watcher;
    private int _generation;

    public FolderWatchService()
    {
        // Created without a due time, the timer stays idle until Touch arms it.
        _debounce = new Timer(_ => LibraryChanged?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? LibraryChanged;

    public void WatchInBackground(string root, bool includeSubdirectories)
    {
        int generation;
        lock (_sync)
        {
            StopWatcher();
            // The incremented value identifies this request. A later WatchInBackground or Stop
            // changes _generation, which tells the background task that its watcher is stale.
            generation = ++_generation;
        }

        // Creating a watcher on a slow network share can block: never on the caller's thread.
        _ = Task.Run(() =>
        {
            FileSystemWatcher watcher;
            try
            {
                watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = includeSubdirectories,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    InternalBufferSize = 64 * 1024
                };
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // A root that cannot be watched simply leaves no watcher; no error reaches the
                // caller.
                return;
            }

            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnChanged;
            // An Error means events may have been lost, so it is reported as a change anyway.
            watcher.Error += (_, _) => Touch();
            watcher.EnableRaisingEvents = true; // can block on a slow share too: not while holding the lock
            lock (_sync)
            {
                // A newer call started in the meantime, so this watcher is disposed instead of
                // replacing the one that call owns.
                if (generation != _generation)
                {
                    watcher.Dispose();
                    return;
                }

                _watcher = watcher;
            }
        });
    }

    public void Stop()
    {
        lock (_sync)
        {
            _generation++;
            StopWatcher();
        }
    }

    public void Dispose()
    {
        Stop();
        _debounce.Dispose();
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // The program's own trash and temporary files are not outside changes.
        var name = e.Name ?? string.Empty;
        if (name.StartsWith(TrashService.InternalDirectoryName, StringComparison.OrdinalIgnoreCase)
            || name.Contains(".dptmp-", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Touch();
    }

    private void Touch()
    {
        lock (_sync)
        {
            // Events that arrive while no watcher is installed, such as after Stop, do not re-arm
            // the timer.
            if (_watcher is not null) _debounce.Change(QuietPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    private void StopWatcher()
    {
        // Disarming the timer first drops a pending notification from the old root.
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);
        if (_watcher is null) return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }
}
