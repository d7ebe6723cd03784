/*
 * Derives a short request code that stays the same for this PC across starts. The Windows
 * MachineGuid is read from the registry; off Windows, or when it is empty or unreadable, the
 * machine name is used. That value gets a fixed prefix, is hashed with SHA-256, and is mapped to
 * 20 characters in dash-separated groups of four. NormalizeRequestCode keeps only letters and
 * digits and upper-cases them, so a typed "abcd efgh" and "ABCD-EFGH" compare equal.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalneFen.Desktop.Services;

/// <summary>
/// The request code of this PC: derived from the Windows installation's machine identity, the same at
/// every start, shown in groups of four characters.
/// </summary>
public static class MachineIdentityService
{
    /// <summary>
    /// 32 characters with no I, O, 0 or 1. Because 256 is a multiple of 32, each hash byte maps
    /// evenly onto one character.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string GetRequestCode()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("DokumentenPilot|" + GetMachineIdentity()));
        var characters = hash.Take(20).Select(value => Alphabet[value % Alphabet.Length]).ToArray();
        // The 20 characters form five groups, giving 24 characters with the dashes.
        return string.Join('-', characters.Chunk(4).Select(group => new string(group)));
    }

    public static string NormalizeRequestCode(string? code)
        => new((code ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string GetMachineIdentity()
    {
        if (!OperatingSystem.IsWindows()) return Environment.MachineName;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid)) return machineGuid;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }

        return Environment.MachineName;
    }
}
