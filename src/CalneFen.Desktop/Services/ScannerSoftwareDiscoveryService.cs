/*
 * Finds installed scanner software on Windows and ranks it by how scanner-like its text is. Four
 * sources feed one shared dictionary: registry uninstall entries and App Paths, read in both hives
 * and both registry views, then Start-menu shortcuts, then packaged apps from the shell
 * AppsFolder. Each source scores names, publishers and paths with ScoreText and drops weak
 * matches. It then hands its candidates to AddOrImprove, which keeps one entry per target path.
 * Detect filters the collected entries and sorts them, and ChooseBest picks one entry from such a
 * list.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CalneFen.Desktop.Models;
using Microsoft.Win32;

namespace CalneFen.Desktop.Services;

public sealed class ScannerSoftwareDiscoveryService
{
    /// <summary>
    /// Cut-off used by every detection source and by ChooseBest. Uninstall entries first pass a
    /// lower pre-check of 20 on the registry text alone and must reach this value once file details
    /// are added.
    /// </summary>
    private const int MinimumRelevance = 30;
    /// <summary>
    /// Counts every .exe that FindBestExecutable enumerates under one install location, across all
    /// searched subdirectories, including files later rejected.
    /// </summary>
    private const int MaximumExecutableChecksPerLocation = 500;
    /// <summary>
    /// Each path is opened in every hive and view that Detect visits, so the same product can be
    /// read more than once. Repeats collapse in AddOrImprove because entries are keyed by
    /// executable path.
    /// </summary>
    private static readonly string[] UninstallRoots =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// ScoreText matches these against lowercased text with ordinal comparison, so every term must
    /// stay lowercase. The spaces in "scan " and " scan" make them match only where "scan" borders
    /// a space. DescribeMatch reports the first term that matches.
    /// </summary>
    private static readonly string[] ScannerTerms =
    [
        "scanner", "scan ", " scan", "scan2", "scan ii", "scansmart", "scansnap", "scan utility", "scan app",
        "captureontouch", "capture on touch", "controlcenter", "control center", "paperstream",
        "image capture", "document capture", "ij scan", "mf scan", "iprinterscan", "iprint&scan", "hp smart",
        "easy scan", "document scan", "scan assistant", "canon print", "epson smart panel",
        "brother mobile connect", "windows scan", "windows-scanner", "naps2", "vuescan", "silverfast"
    ];

    /// <summary>
    /// Each matching term adds 12 in ScoreText. The trailing space in "hp " limits it to "hp"
    /// followed by a space. DescribeMatch trims that space before showing the name.
    /// </summary>
    private static readonly string[] VendorTerms =
    [
        "epson", "canon", "brother", "hewlett", "hp ", "ricoh", "fujitsu", "pfu", "xerox", "lexmark",
        "plustek", "mustek", "kodak alaris", "kyocera", "doxie"
    ];

    /// <summary>
    /// A file name (without extension) containing any of these terms earns one +30 bonus in
    /// FindBestExecutable, however many terms match.
    /// </summary>
    private static readonly string[] PreferredExecutableTerms =
    [
        "scan", "capture", "controlcenter", "control center", "paperstream", "naps2", "vuescan", "silverfast",
        "iprinterscan", "iprintscan", "scansmart", "scansnap"
    ];

    /// <summary>
    /// Matched as substrings of the file name, so "ScanHelper.exe" is rejected because of "helper".
    /// </summary>
    private static readonly string[] RejectedExecutableTerms =
    [
        "unins", "uninstall", "setup", "update", "updater", "maintenance", "crash", "report", "service",
        "driver", "firmware", "register", "registration", "helper"
    ];

    /// <summary>
    /// The token goes to Task.Run, which does not start an already-cancelled task, and to Detect,
    /// which throws OperationCanceledException at its checkpoints.
    /// </summary>
    public Task<IReadOnlyList<InstalledScannerSoftware>> DetectAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Detect(cancellationToken), cancellationToken);

    /// <summary>
    /// Returns null when no candidate qualifies.
    /// </summary>
    public InstalledScannerSoftware? ChooseBest(
        IReadOnlyList<InstalledScannerSoftware> candidates,
        string? preferredExecutablePath = null)
    {
        if (!string.IsNullOrWhiteSpace(preferredExecutablePath))
        {
            var preferred = candidates.FirstOrDefault(item =>
                item.ExecutablePath.Equals(preferredExecutablePath, StringComparison.OrdinalIgnoreCase));
            // A preferred match wins without the relevance and launchability checks below; only a
            // Windows Scan target is refused.
            if (preferred is not null && !IsWindowsScanFallback(preferred))
                return preferred;
        }

        // Otherwise candidates are ranked by relevance, with ties broken by name in the current
        // culture. The first one that is not a Windows Scan target is returned.
        return candidates
            .Where(item => item.Relevance >= MinimumRelevance && IsLaunchableTarget(item.ExecutablePath))
            .OrderByDescending(item => item.Relevance)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray()
            .FirstOrDefault(item => !IsWindowsScanFallback(item));
    }

    /// <summary>
    /// Null arguments count as empty. Because the three values are joined into one string, a marker
    /// can span fields. For example, publisher "Microsoft Corporation" with display name "Microsoft
    /// Scanner" matches through the last condition.
    /// </summary>
    public static bool IsWindowsScanTarget(
        string? executablePath,
        string? displayName = null,
        string? publisher = null)
    {
        var text = string.Join(
            ' ',
            displayName ?? string.Empty,
            publisher ?? string.Empty,
            executablePath ?? string.Empty)
            .ToLowerInvariant();
        return text.Contains("windows scan", StringComparison.Ordinal)
            || text.Contains("windows-scanner", StringComparison.Ordinal)
            || text.Contains("microsoft.windows.scan", StringComparison.Ordinal)
            || (text.Contains("microsoft corporation", StringComparison.Ordinal)
                && text.Contains("scan", StringComparison.Ordinal));
    }

    private static bool IsWindowsScanFallback(InstalledScannerSoftware item)
        => IsWindowsScanTarget(item.ExecutablePath, item.DisplayName, item.Publisher);

    /// <summary>
    /// Sources run in a fixed order: registry first, then shortcuts, then packaged apps. Since
    /// AddOrImprove replaces an entry only for a strictly higher relevance, an earlier source keeps
    /// a tie.
    /// </summary>
    private static IReadOnlyList<InstalledScannerSoftware> Detect(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<InstalledScannerSoftware>();

        // Keyed by full executable path or shell target, ignoring case.
        var found = new Dictionary<string, InstalledScannerSoftware>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                cancellationToken.ThrowIfCancellationRequested();
                DetectUninstallEntries(hive, view, found, cancellationToken);
                DetectAppPaths(hive, view, found, cancellationToken);
            }
        }

        DetectStartMenuShortcuts(found, cancellationToken);
        DetectPackagedApps(found, cancellationToken);

        // The final pass re-checks that each target can be launched and removes Windows Scan
        // entries. The result is sorted the same way as in ChooseBest.
        return found.Values
            .Where(item => IsLaunchableTarget(item.ExecutablePath) && !IsWindowsScanFallback(item))
            .OrderByDescending(item => item.Relevance)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static void DetectUninstallEntries(
        RegistryHive hive,
        RegistryView view,
        IDictionary<string, InstalledScannerSoftware> found,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally block can dispose it even when a read throws
        // partway through.
        RegistryKey? baseKey = null;

        // An access or I/O error anywhere here quietly ends this hive-and-view pass, and entries
        // already added to found are kept. OperationCanceledException is not caught, so it still
        // propagates.
        try
        {
            baseKey = RegistryKey.OpenBaseKey(hive, view);
            foreach (var root in UninstallRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using var uninstallRoot = baseKey.OpenSubKey(root);
                if (uninstallRoot is null)
                    continue;

                foreach (var keyName in uninstallRoot.GetSubKeyNames())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var key = OpenSubKeyOrNull(uninstallRoot, keyName);
                    if (key is null)
                        continue;

                    var displayName = ReadString(key, "DisplayName");
                    if (string.IsNullOrWhiteSpace(displayName))
                        continue;

                    var publisher = ReadString(key, "Publisher");
                    var version = ReadString(key, "DisplayVersion");
                    var installLocation = ExpandPath(ReadString(key, "InstallLocation"));
                    var displayIcon = ParseExecutablePath(ReadString(key, "DisplayIcon"));
                    // The cheap registry-text pre-check skips the directory walk for unrelated
                    // software. A name with only a vendor, such as "Canon", scores 12 and is
                    // skipped.
                    var baseScore = ScoreText(displayName, publisher, displayIcon);
                    if (baseScore < 20)
                        continue;

                    // An existing, launchable DisplayIcon executable is used directly. Otherwise
                    // the install folder is searched; a blank InstallLocation fails
                    // Directory.Exists and yields an empty path.
                    var executable = File.Exists(displayIcon) && IsLaunchableExecutable(displayIcon)
                        ? displayIcon
                        : FindBestExecutable(installLocation, displayName, publisher, cancellationToken);

                    if (string.IsNullOrWhiteSpace(executable))
                        continue;

                    var fileVersion = GetVersionText(executable);
                    // Vendor or scanner words found both in the registry text and in the file
                    // details are counted twice in the sum.
                    var fileRelevance = ScoreText(Path.GetFileName(executable), fileVersion.ProductName, fileVersion.CompanyName);
                    var relevance = baseScore + fileRelevance;
                    if (relevance < MinimumRelevance)
                        continue;

                    // Publisher and version fall back to the file's version resource when the
                    // registry leaves them blank.
                    AddOrImprove(found, new InstalledScannerSoftware(
                        CleanDisplayName(displayName),
                        string.IsNullOrWhiteSpace(publisher) ? fileVersion.CompanyName : publisher,
                        string.IsNullOrWhiteSpace(version) ? fileVersion.ProductVersion : version,
                        Path.GetFullPath(executable),
                        "Windows-Programmliste",
                        DescribeMatch(displayName, publisher, executable),
                        relevance));
                }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
        }
        finally
        {
            baseKey?.Dispose();
        }
    }

    /// <summary>
    /// Each App Paths subkey stores the executable in its default value. A subkey that cannot be
    /// opened gives an empty path, which fails File.Exists and is skipped.
    /// </summary>
    private static void DetectAppPaths(
        RegistryHive hive,
        RegistryView view,
        IDictionary<string, InstalledScannerSoftware> found,
        CancellationToken cancellationToken)
    {
        RegistryKey? baseKey = null;

        try
        {
            baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var appPaths = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
            if (appPaths is null)
                return;

            foreach (var keyName in appPaths.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var key = OpenSubKeyOrNull(appPaths, keyName);
                var executable = ParseExecutablePath(key?.GetValue(null)?.ToString());
                if (!File.Exists(executable) || !IsLaunchableExecutable(executable))
                    continue;

                var version = GetVersionText(executable);
                var displayName = FirstNonEmpty(version.ProductName, Path.GetFileNameWithoutExtension(executable));
                // The full path is scored, so folder names such as a vendor directory also count.
                var relevance = ScoreText(displayName, version.CompanyName, executable);
                if (relevance < MinimumRelevance)
                    continue;

                // App Paths entries get +8 on top of their score.
                AddOrImprove(found, new InstalledScannerSoftware(
                    CleanDisplayName(displayName),
                    version.CompanyName,
                    version.ProductVersion,
                    Path.GetFullPath(executable),
                    "Windows-App-Pfad",
                    DescribeMatch(displayName, version.CompanyName, executable),
                    relevance + 8));
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
        }
        finally
        {
            baseKey?.Dispose();
        }
    }

    private static void DetectStartMenuShortcuts(
        IDictionary<string, InstalledScannerSoftware> found,
        CancellationToken cancellationToken)
    {
        // Covers the all-users and the current-user Start menu. Missing folders are dropped, and a
        // folder listed twice is read once.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
        }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            string[] shortcuts;
            try
            {
                // Limited to 1500 shortcuts per root. The list is materialized inside the try so
                // enumeration errors are caught here rather than inside the loop below.
                shortcuts = Directory
                    .EnumerateFiles(root, "*.lnk", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.Temporary
                    })
                    .Take(1500)
                    .ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var shortcut in shortcuts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileNameWithoutExtension(shortcut);
                // Only the shortcut's name and path are scored before ResolveShortcut, which
                // creates COM objects for every call.
                var preScore = ScoreText(name, shortcut);
                if (preScore < 20)
                    continue;

                var target = ResolveShortcut(shortcut);
                if (!File.Exists(target) || !IsLaunchableExecutable(target))
                    continue;

                var version = GetVersionText(target);
                // The shortcut's own name is preferred as display name over the product name.
                var displayName = FirstNonEmpty(name, version.ProductName, Path.GetFileNameWithoutExtension(target));
                var relevance = ScoreText(displayName, version.CompanyName, version.ProductName, target);
                if (relevance < MinimumRelevance)
                    continue;

                // Start-menu entries get +5.
                AddOrImprove(found, new InstalledScannerSoftware(
                    CleanDisplayName(displayName),
                    version.CompanyName,
                    version.ProductVersion,
                    Path.GetFullPath(target),
                    "Windows-Startmenü",
                    DescribeMatch(displayName, version.CompanyName, target),
                    relevance + 5));
            }
        }
    }

    /// <summary>
    /// Packaged apps are found through late-bound COM calls on the shell's AppsFolder namespace.
    /// Each app's target becomes "shell:AppsFolder\&lt;AppUserModelID&gt;", which
    /// IsLaunchableTarget accepts without a file check. These entries carry no publisher or version
    /// and get +10.
    /// </summary>
    private static void DetectPackagedApps(
        IDictionary<string, InstalledScannerSoftware> found,
        CancellationToken cancellationToken)
    {
        // Held outside the try so the finally block can release all three in reverse order of
        // creation, whichever step failed.
        object? shell = null;
        object? apps = null;
        object? items = null;

        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
                return;

            shell = Activator.CreateInstance(shellType);
            if (shell is null)
                return;

            apps = shellType.InvokeMember(
                "NameSpace",
                BindingFlags.InvokeMethod,
                null,
                shell,
                ["shell:AppsFolder"]);

            if (apps is null)
                return;

            items = apps.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, apps, null);
            if (items is null)
                return;

            // A Count that cannot be converted raises FormatException, which the outer catch
            // handles.
            var itemsCount = Convert.ToInt32(items.GetType().InvokeMember(
                "Count",
                BindingFlags.GetProperty,
                null,
                items,
                null), CultureInfo.InvariantCulture);

            // At most 5000 items are read.
            for (var index = 0; index < Math.Min(itemsCount, 5000); index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Declared per iteration so the inner finally releases each item, including items
                // skipped by continue.
                object? item = null;
                try
                {
                    item = items.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, items, [index]);
                    if (item is null)
                        continue;

                    var name = item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null)?.ToString() ?? string.Empty;
                    var appUserModelId = item.GetType().InvokeMember(
                        "ExtendedProperty",
                        BindingFlags.InvokeMethod,
                        null,
                        item,
                        ["System.AppUserModel.ID"])?.ToString() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(appUserModelId))
                        continue;

                    // There is no lower pre-check here; name plus ID must reach the minimum
                    // directly.
                    var score = ScoreText(name, appUserModelId);
                    if (score < MinimumRelevance)
                        continue;

                    var targetPath = $@"shell:AppsFolder\{appUserModelId.Trim()}";
                    AddOrImprove(found, new InstalledScannerSoftware(
                        CleanDisplayName(name),
                        string.Empty,
                        string.Empty,
                        targetPath,
                        "Windows-/Store-App",
                        DescribeMatch(name, appUserModelId),
                        score + 10));
                }
                catch (Exception exception) when (exception is COMException or TargetInvocationException or InvalidCastException)
                {
                    // One unreadable app does not end the search.
                }
                finally
                {
                    ReleaseComObject(item);
                }
            }
        }
        catch (Exception exception) when (
            exception is COMException or UnauthorizedAccessException
                or TargetInvocationException or InvalidCastException or FormatException)
        {
        }
        finally
        {
            ReleaseComObject(items);
            ReleaseComObject(apps);
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Walks the install folder breadth-first and returns the .exe with the highest score, or an
    /// empty string when none is found. OrderByDescending is stable, so on a tie the file
    /// enumerated first wins, which favours shallower folders.
    /// </summary>
    private static string FindBestExecutable(
        string installLocation,
        string displayName,
        string publisher,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(installLocation))
            return string.Empty;

        var checks = 0;
        var candidates = new List<(string Path, int Score)>();
        var pending = new Queue<(string Directory, int Depth)>();
        pending.Enqueue((installLocation, 0));

        while (pending.Count > 0 && checks < MaximumExecutableChecksPerLocation)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, depth) = pending.Dequeue();

            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    checks++;
                    // Checked after the increment, so the 501st file breaks the loop. The while
                    // condition then stops the whole walk.
                    if (checks > MaximumExecutableChecksPerLocation)
                        break;

                    if (!IsLaunchableExecutable(file))
                        continue;

                    var version = GetVersionText(file);
                    // displayName and publisher are the same for every file, so scores differ only
                    // through file name, version resource and the preferred-term bonus.
                    var score = ScoreText(displayName, publisher, Path.GetFileName(file), version.ProductName, version.CompanyName);
                    if (PreferredExecutableTerms.Any(term =>
                        Path.GetFileNameWithoutExtension(file).Contains(term, StringComparison.OrdinalIgnoreCase)))
                    {
                        score += 30;
                    }

                    candidates.Add((file, score));
                }

                // Children are queued only from depths 0 and 1, so at most three folder levels are
                // searched, each limited to 80 subfolders. An unreadable folder is skipped and the
                // rest of the queue continues.
                if (depth < 2)
                {
                    foreach (var child in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly).Take(80))
                        pending.Enqueue((child, depth + 1));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return candidates
            .OrderByDescending(item => item.Score)
            .Select(item => item.Path)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Uses WScript.Shell to read a .lnk and returns its target with environment variables
    /// expanded. Any COM or access failure returns an empty string. Both COM objects are released
    /// in the finally block.
    /// </summary>
    private static string ResolveShortcut(string shortcutPath)
    {
        object? shell = null;
        object? shortcut = null;

        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return string.Empty;

            shell = Activator.CreateInstance(shellType);
            if (shell is null)
                return string.Empty;

            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                [shortcutPath]);

            return ExpandPath(shortcut?.GetType().InvokeMember(
                "TargetPath",
                BindingFlags.GetProperty,
                null,
                shortcut,
                null)?.ToString());
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or TargetInvocationException)
        {
            return string.Empty;
        }
        finally
        {
            if (shortcut is not null && Marshal.IsComObject(shortcut))
                Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null && Marshal.IsComObject(shell))
                Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// A candidate replaces an existing entry only when it is strictly more relevant, so on a tie
    /// the first one added stays.
    /// </summary>
    private static void AddOrImprove(
        IDictionary<string, InstalledScannerSoftware> found,
        InstalledScannerSoftware candidate)
    {
        if (!found.TryGetValue(candidate.ExecutablePath, out var existing)
            || candidate.Relevance > existing.Relevance)
        {
            found[candidate.ExecutablePath] = candidate;
        }
    }

    /// <summary>
    /// Each term counts once if present anywhere, however often it occurs. Overlapping terms stack.
    /// </summary>
    private static int ScoreText(params string?[] values)
    {
        var text = string.Join(' ', values.Where(value => !string.IsNullOrWhiteSpace(value))).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        var score = 0;
        // For example, "Epson Scan 2" becomes "epson scan 2". It matches "scan " and " scan" (64)
        // and the vendor "epson" (12), for a total of 76.
        score += ScannerTerms.Count(term => text.Contains(term, StringComparison.Ordinal)) * 32;
        score += VendorTerms.Count(term => text.Contains(term, StringComparison.Ordinal)) * 12;

        if (text.Contains("scanner software", StringComparison.Ordinal)
            || text.Contains("scan utility", StringComparison.Ordinal)
            || text.Contains("scansmart", StringComparison.Ordinal))
        {
            score += 30;
        }

        if (text.Contains("twain", StringComparison.Ordinal)
            || text.Contains("wia", StringComparison.Ordinal))
        {
            score += 12;
        }

        return score;
    }

    /// <summary>
    /// Matching here ignores case on the original text. Up to two distinct vendor names are shown.
    /// Text with no scanner term always gets the vendor-only message.
    /// </summary>
    private static string DescribeMatch(params string?[] values)
    {
        var text = string.Join(' ', values.Where(value => !string.IsNullOrWhiteSpace(value)));
        var vendors = VendorTerms
            .Where(term => text.Contains(term, StringComparison.OrdinalIgnoreCase))
            .Select(term => term.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray();
        var scanner = ScannerTerms.FirstOrDefault(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

        if (vendors.Length > 0 && scanner is not null)
            return $"Hersteller {string.Join("/", vendors)} und Scan-Komponente erkannt";
        if (scanner is not null)
            return "Scan-Komponente erkannt";
        return "Scannerhersteller erkannt";
    }

    /// <summary>
    /// Checks only the extension and the name, not whether the file exists.
    /// </summary>
    private static bool IsLaunchableExecutable(string path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var name = Path.GetFileNameWithoutExtension(path);
        return !RejectedExecutableTerms.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts an existing file of any type or a shell AppsFolder target. This is the check that
    /// packaged apps pass.
    /// </summary>
    public static bool IsLaunchableTarget(string target) =>
        !string.IsNullOrWhiteSpace(target)
        && (File.Exists(target)
            || target.StartsWith(@"shell:AppsFolder\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null and non-COM values are ignored. InvalidComObjectException from an already separated
    /// wrapper is swallowed.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
            return;

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch (InvalidComObjectException)
        {
        }
    }

    // An entry without read rights is skipped; the rest of the list is still read.
    private static RegistryKey? OpenSubKeyOrNull(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing value gives an empty string. Non-string values go through ToString.
    /// </summary>
    private static string ReadString(RegistryKey key, string name) =>
        key.GetValue(name)?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Examples: "\"C:\A\b.exe\",0" gives C:\A\b.exe through the quoted branch, and "C:\A\b.exe,0"
    /// gives C:\A\b.exe through the comma branch. A value without a comma is returned unchanged.
    /// </summary>
    private static string ParseExecutablePath(string? rawValue)
    {
        var value = ExpandPath(rawValue);
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (value.StartsWith('"'))
        {
            var end = value.IndexOf('"', 1);
            // end > 1 skips an empty pair of quotes or a missing closing quote. In that case the
            // final Trim('"') still strips the leading quote.
            if (end > 1)
                value = value[1..end];
        }
        else
        {
            var comma = value.LastIndexOf(',');
            // Only a numeric suffix such as an icon index is removed, so commas inside folder
            // names are kept.
            if (comma > 0 && int.TryParse(value[(comma + 1)..].Trim(), out _))
                value = value[..comma];
        }

        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Variables such as %ProgramFiles% are expanded; unknown variables stay as written.
    /// </summary>
    private static string ExpandPath(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : Environment.ExpandEnvironmentVariables(value.Trim());

    /// <summary>
    /// For example, "ScanSnap® Home" becomes "ScanSnap Home". Inner spaces are not collapsed.
    /// </summary>
    private static string CleanDisplayName(string value) =>
        value.Replace("(TM)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("®", string.Empty, StringComparison.Ordinal)
            .Trim();

    /// <summary>
    /// An unreadable or missing file yields three empty strings instead of an exception.
    /// </summary>
    private static (string ProductName, string CompanyName, string ProductVersion) GetVersionText(string executable)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(executable);
            return (info.ProductName?.Trim() ?? string.Empty, info.CompanyName?.Trim() ?? string.Empty, info.ProductVersion?.Trim() ?? string.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Falls back to the literal "Scanner-Software" when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "Scanner-Software";
}
