using System.Globalization;
using System.Text.RegularExpressions;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// File names for finished scans: the pattern (e.g. "Scan_{Datum}_{Zaehler:0000}") with the date and a
/// counter that restarts by day, month or year as the settings say.
/// </summary>
public static partial class ScanFileNamingService
{
    private const string DefaultPattern = "Scan_{Datum}_{Zaehler:0000}";
    private const int MaximumBaseNameLength = 120;

    public static string CreateSuggestedBaseName(ScannerIntegrationSettings settings, string inputPath, DateTime now)
    {
        if (!settings.EnableAdvancedScanSaving)
        {
            return SanitizeBaseName($"{Path.GetFileNameWithoutExtension(inputPath)} {now:yyyy-MM-dd HH-mm-ss}");
        }

        return ExpandPattern(settings, now, CurrentCounter(settings, now));
    }

    public static string FinalizeScannedFile(
        ScannerIntegrationSettings settings,
        string stagedPath,
        string targetDirectory,
        string? requestedBaseName,
        DateTime now,
        out bool settingsChanged)
    {
        var counter = CurrentCounter(settings, now);
        var baseName = string.IsNullOrWhiteSpace(requestedBaseName)
            ? ExpandPattern(settings, now, counter)
            : SanitizeBaseName(requestedBaseName);
        var extension = Path.GetExtension(stagedPath);
        Directory.CreateDirectory(targetDirectory);
        var finalPath = Path.Combine(targetDirectory, baseName + extension);
        for (var number = 2; File.Exists(finalPath); number++)
        {
            finalPath = Path.Combine(targetDirectory, $"{baseName} ({number}){extension}");
        }

        File.Move(stagedPath, finalPath, overwrite: false);

        // Every finished scan uses up its number, also when the suggested name was kept or edited.
        settings.FileNameCounterPeriodKey = PeriodKey(settings.CounterResetMode, now);
        settings.NextFileNameCounter = counter + 1;
        settingsChanged = true;
        return finalPath;
    }

    public static string SanitizeBaseName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var cleaned = new string((name ?? string.Empty).Select(character => invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray())
            .Trim()
            .TrimEnd('.', ' ');
        if (cleaned.Length > MaximumBaseNameLength) cleaned = cleaned[..MaximumBaseNameLength].TrimEnd('.', ' ');
        return cleaned.Length == 0 ? "Scan" : cleaned;
    }

    public static string CreatePreview(ScannerIntegrationSettings settings, DateTime now)
    {
        var extension = settings.DefaultFormat switch
        {
            ScanOutputFormat.Jpeg => ".jpg",
            ScanOutputFormat.Png => ".png",
            ScanOutputFormat.Tiff => ".tif",
            ScanOutputFormat.Bmp => ".bmp",
            _ => ".pdf"
        };
        return ExpandPattern(settings, now, CurrentCounter(settings, now)) + extension;
    }

    // No period key: the counter was typed in the settings (or nothing was scanned yet) and holds.
    private static int CurrentCounter(ScannerIntegrationSettings settings, DateTime now)
        => string.IsNullOrEmpty(settings.FileNameCounterPeriodKey) || settings.FileNameCounterPeriodKey == PeriodKey(settings.CounterResetMode, now)
            ? Math.Max(1, settings.NextFileNameCounter)
            : 1;

    private static string PeriodKey(ScanCounterResetMode mode, DateTime now) => mode switch
    {
        ScanCounterResetMode.Daily => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ScanCounterResetMode.Monthly => now.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        ScanCounterResetMode.Yearly => now.ToString("yyyy", CultureInfo.InvariantCulture),
        _ => string.Empty
    };

    private static string ExpandPattern(ScannerIntegrationSettings settings, DateTime now, int counter)
    {
        var pattern = string.IsNullOrWhiteSpace(settings.FileNamePattern) ? DefaultPattern : settings.FileNamePattern;
        var expanded = PlaceholderPattern().Replace(pattern, match =>
        {
            var format = match.Groups["format"].Success ? match.Groups["format"].Value : null;
            try
            {
                return match.Groups["name"].Value.ToLowerInvariant() switch
                {
                    "datum" => now.ToString(format ?? "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "zaehler" => counter.ToString(format ?? "0", CultureInfo.InvariantCulture),
                    _ => match.Value
                };
            }
            catch (FormatException)
            {
                return match.Value;
            }
        });
        return SanitizeBaseName(expanded);
    }

    [GeneratedRegex(@"\{(?<name>[A-Za-z]+)(?::(?<format>[^}]+))?\}")]
    private static partial Regex PlaceholderPattern();
}
