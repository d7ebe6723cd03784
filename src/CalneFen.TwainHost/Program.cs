/*
 * Runs a TWAIN probe or scan through TwainBridge and writes its result as JSON to the file named
 * by --result. The exit code is 2 when a required argument is missing, 0 on success or
 * cancellation, and 1 on failure. On an exception, a failed result carrying the exception message
 * is still written.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using CalneFen.ScannerBridge;


namespace CalneFen.TwainHost;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var resultFile = ReadArgument(args, "--result");

        // Without a result path there is nowhere to report, so it exits with 2 and writes nothing.
        if (string.IsNullOrWhiteSpace(resultFile))
        {
            return 2;
        }

        try
        {
            if (args.Any(value => value.Equals("--probe", StringComparison.OrdinalIgnoreCase)))
            {
                WriteResult(resultFile, TwainBridge.Probe());
                return 0;
            }

            var outputPath = ReadArgument(args, "--output");

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return 2;
            }

            var format = ReadArgument(args, "--format") ?? "jpeg";
            var sourceName = ReadArgument(args, "--source");
            var showUi = !args.Any(value => value.Equals("--no-ui", StringComparison.OrdinalIgnoreCase));

            var result = TwainBridge.Acquire(
                Path.GetFullPath(outputPath),
                format,
                sourceName,
                showUi);

            WriteResult(resultFile, result);
            // A user cancelling counts as a normal exit (0), as a success does; callers read the
            // JSON to tell them apart.
            return result.Success || result.Cancelled ? 0 : 1;
        }
        catch (Exception exception)
        {
            WriteResult(resultFile, new TwainScanResult(
                false,
                false,
                null,
                exception.Message,
                "32-Bit",
                null));
            return 1;
        }
    }

    /// <summary>
    /// Matches the flag case-insensitively, takes the first occurrence, and returns the next
    /// argument; it returns null when the flag is absent or is the last argument.
    /// </summary>
    private static string? ReadArgument(string[] args, string name)
    {
        var index = Array.FindIndex(
            args,
            value => value.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (index < 0 || index + 1 >= args.Length)
        {
            return null;
        }

        return args[index + 1];
    }

    /// <summary>
    /// Creates any missing parent directory and overwrites an existing file.
    /// </summary>
    private static void WriteResult<T>(string resultFile, T result)
    {
        var fullPath = Path.GetFullPath(resultFile);
        var directory = Path.GetDirectoryName(fullPath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, JsonSerializer.Serialize(result));
    }
}
