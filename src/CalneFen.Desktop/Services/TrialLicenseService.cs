/*
 * Works out a seven-day trial status from one record stored twice, as a file and as a current-user
 * registry value, both holding the same AES-GCM-encrypted JSON. GetCurrentStatus reads both copies
 * and merges them so that the earliest first run and the latest last run win. It then checks that
 * the record belongs to this machine and that the clock has not gone back beyond the tolerance,
 * and writes the updated record to both stores. The key comes from the machine identity, the user
 * name and a constant salt, so a copy that fails to decrypt counts as absent. Unexpected
 * exceptions become an error status.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneFen.Desktop.Models;
using Microsoft.Win32;

namespace CalneFen.Desktop.Services;

public sealed class TrialLicenseService : ILicenseService
{
    private const int TrialLengthDays = 7;
    private const string RegistryPath = @"Software\MeldeLor\DokumentenPilot";
    private const string RegistryValue = "EvaluationAnchor";
    private const string ProductSalt = "PRODUCT_SALT_PLACEHOLDER";
    /// <summary>
    /// Upper bound for the file length and the registry string length; anything larger is treated
    /// as absent.
    /// </summary>
    private const int MaximumProtectedRecordCharacters = 65536;
    /// <summary>
    /// The stored LastRunUtc may lie up to this far ahead of the current time before it counts as a
    /// clock rollback.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(6);
    private readonly AppPaths _paths;

    public TrialLicenseService(AppPaths paths)
    {
        _paths = paths;
    }

    public LicenseStatus GetCurrentStatus()
    {
        try
        {
            var now = DateTime.UtcNow;
            var fileRecord = ReadFileRecord();
            var registryRecord = ReadRegistryRecord();
            var record = ResolveRecord(fileRecord, registryRecord, now);

            // Compares in fixed time; byte arrays of different lengths simply compare unequal.
            var machineMismatch = !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(record.MachineHash),
                Encoding.UTF8.GetBytes(GetMachineHash()));
            var clockRolledBack = record.LastRunUtc > now.Add(ClockTolerance);
            var expiresUtc = record.FirstRunUtc.AddDays(record.TrialDays);
            var isActive = now < expiresUtc && !clockRolledBack && !machineMismatch;
            // With 2.1 days left, Ceiling gives 3; with 0.2 days left it gives 1. Max(1, ...)
            // keeps an active trial from showing 0 days.
            var remainingDays = isActive ? Math.Max(1, (int)Math.Ceiling((expiresUtc - now).TotalDays)) : 0;

            // LastRunUtc only moves forward, so after a rollback the stored value stays ahead
            // until the clock catches up to within the tolerance.
            record.LastRunUtc = now > record.LastRunUtc ? now : record.LastRunUtc;
            // Persist runs for every outcome; if neither store is writable, its IOException
            // reaches the outer catch and becomes an error status.
            Persist(record);

            if (machineMismatch)
                return LicenseStatus.Error("Diese Testlizenz gehört zu einer anderen Windows-Installation.");

            if (clockRolledBack)
            {
                return new LicenseStatus(false, true, true, 0, expiresUtc.ToLocalTime(),
                    "Zeitprüfung erforderlich",
                    "Die Systemzeit wurde deutlich zurückgestellt. Bitte die Windows-Uhr korrigieren und den Lizenzstatus prüfen.",
                    "Test", null);
            }

            if (!isActive)
            {
                return new LicenseStatus(false, true, false, 0, expiresUtc.ToLocalTime(),
                    "Testzeit beendet",
                    "Vorhandene Dokumente bleiben lesbar. Neue Importe und Automatisierungen benötigen eine Lizenz.",
                    "Test", null);
            }

            return new LicenseStatus(true, true, false, remainingDays, expiresUtc.ToLocalTime(),
                $"7-Tage-Test · noch {remainingDays} {(remainingDays == 1 ? "Tag" : "Tage")}",
                $"Kostenlos nutzbar bis {expiresUtc.ToLocalTime():dd.MM.yyyy, HH:mm} Uhr",
                "Test", null);
        }
        catch (Exception ex)
        {
            return LicenseStatus.Error("Die lokale Lizenzdatei konnte nicht geprüft werden: " + ex.Message);
        }
    }

    /// <summary>
    /// With no copy, a new trial starts now; with one copy, that copy is used. With both, the file
    /// record is updated in place with the merged times.
    /// </summary>
    private TrialRecord ResolveRecord(TrialRecord? fileRecord, TrialRecord? registryRecord, DateTime now)
    {
        if (fileRecord is null && registryRecord is null)
        {
            return new TrialRecord
            {
                FirstRunUtc = now,
                LastRunUtc = now,
                MachineHash = GetMachineHash(),
                TrialDays = TrialLengthDays
            };
        }
        if (fileRecord is null) return registryRecord!;
        if (registryRecord is null) return fileRecord;

        // For example, a file first run of the 10th and a registry first run of the 8th give the
        // 8th, so deleting one copy cannot restart the trial.
        fileRecord.FirstRunUtc = fileRecord.FirstRunUtc <= registryRecord.FirstRunUtc ? fileRecord.FirstRunUtc : registryRecord.FirstRunUtc;
        fileRecord.LastRunUtc = fileRecord.LastRunUtc >= registryRecord.LastRunUtc ? fileRecord.LastRunUtc : registryRecord.LastRunUtc;
        return fileRecord;
    }

    private TrialRecord? ReadFileRecord()
    {
        if (!File.Exists(_paths.TrialFile)) return null;
        // Compares the file's byte length against the character limit.
        if (new FileInfo(_paths.TrialFile).Length > MaximumProtectedRecordCharacters) return null;
        return TryUnprotect(File.ReadAllText(_paths.TrialFile));
    }

    private static TrialRecord? ReadRegistryRecord()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            var value = key?.GetValue(RegistryValue) as string;
            return string.IsNullOrWhiteSpace(value) || value.Length > MaximumProtectedRecordCharacters ? null : TryUnprotect(value);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the real one, so the file is replaced in one step. The
    /// registry is written independently. This throws only when both stores fail.
    /// </summary>
    private void Persist(TrialRecord record)
    {
        var protectedValue = Protect(record);
        var written = false;
        var temporaryFile = _paths.TrialFile + ".tmp";

        try
        {
            _paths.EnsureCreated();
            File.WriteAllText(temporaryFile, protectedValue);
            File.Move(temporaryFile, _paths.TrialFile, overwrite: true);
            written = true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally
        {
            try
            {
                if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true)
                ?? throw new UnauthorizedAccessException("Der Lizenzbereich der Windows-Registrierung ist nicht verfügbar.");
            key.SetValue(RegistryValue, protectedValue, RegistryValueKind.String);
            written = true;
        }
        catch (UnauthorizedAccessException) { }
        catch (SecurityException) { }

        if (!written)
            throw new IOException("Weder Lizenzdatei noch Windows-Registrierung waren beschreibbar.");
    }

    /// <summary>
    /// The output is Base64 of nonce (12 bytes), tag (16 bytes) and ciphertext in that order; a
    /// fresh random nonce is drawn on each call.
    /// </summary>
    private static string Protect(TrialRecord record)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(record);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        using var aes = new AesGcm(GetEncryptionKey(), tag.Length);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        var payload = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, payload, nonce.Length + tag.Length, ciphertext.Length);
        return Convert.ToBase64String(payload);
    }

    private static TrialRecord? TryUnprotect(string protectedValue)
    {
        try
        {
            var payload = Convert.FromBase64String(protectedValue);
            // 29 = 12 nonce + 16 tag + at least one ciphertext byte.
            if (payload.Length < 29) return null;

            var nonce = payload[..12];
            var tag = payload[12..28];
            var ciphertext = payload[28..];
            var plaintext = new byte[ciphertext.Length];

            using var aes = new AesGcm(GetEncryptionKey(), tag.Length);
            // Decrypt throws when the tag does not match, for a wrong key or altered data, and the
            // catch below turns that into null.
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return JsonSerializer.Deserialize<TrialRecord>(plaintext);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] GetEncryptionKey()
    {
        // SHA-256 yields 32 bytes, an AES-256 key; another user name or machine identity gives a
        // different key.
        var material = $"{GetMachineIdentity()}|{Environment.UserName}|{ProductSalt}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    /// <summary>
    /// Stored in the record and compared on every check; the fixed suffix keeps it distinct from
    /// the key material.
    /// </summary>
    private static string GetMachineHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GetMachineIdentity() + "|DokumentenPilot")));

    private static string GetMachineIdentity()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Reads MachineGuid from the local-machine cryptography key and falls back to the
            // machine name when it is missing or unreadable.
            return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }
}
