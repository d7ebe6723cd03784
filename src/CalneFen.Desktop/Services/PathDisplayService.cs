/*
 * Keeps the root and as many trailing folders as fit. For example,
 * "C:\Daten\Projekte\Archiv\Angebote\Entwurf" with a limit of 30 becomes
 * "C:\…\Archiv\Angebote\Entwurf".
 */
namespace CalneFen.Desktop.Services;

/// <summary>
/// Shortens a path for the address display: the drive stays, the middle becomes "…", the last folders stay.
/// </summary>
public static class PathDisplayService
{
    public static string Abbreviate(string? path, int maxLength)
    {
        var text = path ?? string.Empty;
        if (text.Length <= maxLength) return text;

        var root = Path.GetPathRoot(text) ?? string.Empty;
        var separator = text.Contains('\\') ? '\\' : Path.DirectorySeparatorChar;
        var segments = text[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        var tail = string.Empty;
        for (var index = segments.Length - 1; index >= 0; index--)
        {
            var candidate = separator + segments[index] + tail;
            // The 1 accounts for the "…". The last segment is always kept, even when it alone is
            // too long.
            if (root.Length + 1 + candidate.Length > maxLength && tail.Length > 0) break;
            tail = candidate;
        }

        var shortened = root.TrimEnd('\\', '/') + separator + "…" + tail;
        // If the result is still too long, the last maxLength − 1 characters follow the "…".
        return shortened.Length <= maxLength ? shortened : "…" + text[^Math.Max(1, maxLength - 1)..];
    }
}
