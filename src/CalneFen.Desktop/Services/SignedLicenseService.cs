/*
 * Works out the app's licence state from a signed licence token kept in a file, and falls back to
 * the trial service when no such file exists. Tokens are pasted by the user or fetched from the
 * licence server by e-mail. They are stripped of whitespace, checked through
 * LicenseSignatureVerifier and matched to this PC's request code before they are written to disk.
 * Tokens of version 2, or with the online flag set, also need a signed lease from the server; the
 * lease is saved to a second file and read again on every status query. Most public methods catch
 * the expected exception types and return an inactive LicenseStatus instead of throwing, while a
 * timestamp file paces automatic online checks.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public sealed class SignedLicenseService : ILicenseService
{
    private const string TokenPrefix = "DP1";
    private const string LeasePrefix = "DPA1";

    private readonly AppPaths _paths;
    /// <summary>
    /// Supplies the status when no licence file exists; its clock-manipulation flag is also checked
    /// before a stored licence is honoured.
    /// </summary>
    private readonly TrialLicenseService _trial;
    private readonly LicenseServerClient _licenseServer = new();

    public SignedLicenseService(AppPaths paths)
    {
        _paths = paths;
        _trial = new TrialLicenseService(paths);
    }

    /// <summary>
    /// Recomputed on every access. It is sent with each server request, and validation compares its
    /// normalized form with the machine code inside tokens and leases.
    /// </summary>
    public string RequestCode => MachineIdentityService.GetRequestCode();

    /// <summary>
    /// Only fetches and validates a token so it can be displayed. Unlike
    /// ActivateFromOnlineAccountAsync, it saves nothing and never asks for a lease.
    /// </summary>
    public async Task<LicenseActivationResult> LookupOnlineLicenseAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return new LicenseActivationResult(false, "Bitte die E-Mail-Adresse des Kaufs eingeben.", InvalidStatus("Lizenzsuche fehlgeschlagen", "E-Mail-Adresse fehlt."));
            }

            // Passing true makes an expired token throw FormatException, which the second catch
            // turns into a failure result that carries the expiry text as its detail.
            var (payload, status) = ValidateCommercialToken(NormalizeToken(await _licenseServer.RetrieveLicenseAsync(email.Trim(), RequestCode, cancellationToken)), true);
            var expiry = payload.ExpiresUtc is { } expires ? $"gültig bis {expires.LocalDateTime:dd.MM.yyyy}" : "ohne Zeitlimit";
            var message = $"Lizenz gefunden.\nLizenznummer: {payload.LicenseId}\nLizenz: {payload.LicenseType}\nLizenznehmer: {payload.Customer}\nGültigkeit: {expiry}";
            return new LicenseActivationResult(true, message, status);
        }
        catch (OperationCanceledException)
        {
            var status = InvalidStatus("Lizenzsuche abgebrochen", "Die Online-Lizenzsuche wurde abgebrochen.");
            return new LicenseActivationResult(false, status.Detail, status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or CryptographicException or FormatException or ArgumentException)
        {
            // Network errors get one combined message because they cannot tell a missing licence
            // from an unreachable server. Other exceptions pass on their own text, such as the
            // wrong-PC message from validation.
            var detail = ex is HttpRequestException or TaskCanceledException
                ? "Für diese E-Mail-Adresse und diesen PC wurde keine aktive Lizenz gefunden oder TORDAREX LABS ist momentan nicht erreichbar."
                : ex.Message;
            return new LicenseActivationResult(false, detail, InvalidStatus("Keine Online-Lizenz gefunden", detail));
        }
    }

    /// <summary>
    /// Activation for a user who only knows the purchase e-mail. It fetches the token, then leaves
    /// validation, lease fetching and saving to ActivateOnlineAsync.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateFromOnlineAccountAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return new LicenseActivationResult(false, "Bitte die E-Mail-Adresse des Kaufs eingeben.", InvalidStatus("Aktivierung fehlgeschlagen", "E-Mail-Adresse fehlt."));
            }

            var token = await _licenseServer.RetrieveLicenseAsync(email.Trim(), RequestCode, cancellationToken);
            return await ActivateOnlineAsync(token, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            var status = InvalidStatus("Aktivierung abgebrochen", "Die Online-Aktivierung wurde abgebrochen.");
            return new LicenseActivationResult(false, status.Detail, status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            var detail = ex is HttpRequestException or TaskCanceledException
                ? "TORDAREX LABS ist momentan nicht erreichbar oder für diese E-Mail-Adresse und diesen PC wurde keine aktive Lizenz gefunden. Bitte E-Mail-Adresse prüfen und später erneut versuchen."
                : ex.Message;
            return new LicenseActivationResult(false, detail, InvalidStatus("Online-Aktivierung fehlgeschlagen", detail));
        }
    }

    /// <summary>
    /// Synchronous and offline: online-verified licences are judged only by the lease file that was
    /// last saved.
    /// </summary>
    public LicenseStatus GetCurrentStatus()
    {
        if (!File.Exists(_paths.LicenseFile))
        {
            return _trial.GetCurrentStatus();
        }

        try
        {
            // Caps the stored file at 16 KiB before reading it. The FormatException lands in the
            // catch below and becomes an "ungültig" status.
            if (new FileInfo(_paths.LicenseFile).Length > 16 * 1024)
            {
                throw new FormatException("Die gespeicherte Lizenzdatei ist ungewöhnlich groß.");
            }

            // The trial service is asked even when a licence exists, so a detected clock rollback
            // also blocks a paid licence; the expiry and lease checks below depend on the system
            // clock.
            var trialStatus = _trial.GetCurrentStatus();
            if (trialStatus.ClockManipulationDetected)
            {
                return new LicenseStatus(
                    false,
                    false,
                    true,
                    0,
                    DateTime.Now,
                    "Zeitprüfung erforderlich",
                    trialStatus.Detail,
                    "Zeitprüfung");
            }

            var token = File.ReadAllText(_paths.LicenseFile);
            // Passing false keeps an expired licence from throwing, so it comes back as an
            // "abgelaufen" status instead of "ungültig".
            var (payload, status) = ValidateCommercialToken(token, false);
            // Expired licences and offline-only licences never look at the lease file.
            if (!status.IsActive || !RequiresOnlineVerification(payload))
            {
                return status;
            }

            return ApplyLeaseStatus(payload, status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException)
        {
            return new LicenseStatus(false, false, false, 0, DateTime.Now, "Lizenz ungültig", "Die gespeicherte Lizenz konnte nicht geprüft werden: " + ex.Message, "Ungültig");
        }
    }

    /// <summary>
    /// Offline activation. Tokens that need online verification are rejected without being saved,
    /// so the user has to go through ActivateOnlineAsync.
    /// </summary>
    public LicenseActivationResult Activate(string token)
    {
        try
        {
            var normalizedToken = NormalizeToken(token);
            var (payload, status) = ValidateCommercialToken(normalizedToken, true);
            if (RequiresOnlineVerification(payload))
            {
                return new LicenseActivationResult(
                    false,
                    "Diese TORDAREX-LABS-Lizenz benötigt bei der ersten Aktivierung eine Internetverbindung. Bitte „Jetzt aktivieren“ erneut mit Internetverbindung verwenden.",
                    status);
            }

            // Saved only after full validation, and in normalized form, because GetCurrentStatus
            // reads the file back without normalizing it.
            SaveCommercialLicense(normalizedToken);
            return new LicenseActivationResult(true, "Die Lizenz wurde erfolgreich aktiviert.", status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or ArgumentException)
        {
            var status = InvalidStatus("Aktivierung fehlgeschlagen", ex.Message);
            return new LicenseActivationResult(false, ex.Message, status);
        }
    }

    public async Task<LicenseActivationResult> ActivateOnlineAsync(string token, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalizedToken = NormalizeToken(token);
            var (payload, baseStatus) = ValidateCommercialToken(normalizedToken, true);

            // Offline-only tokens are saved straight away, with no network call.
            if (!RequiresOnlineVerification(payload))
            {
                SaveCommercialLicense(normalizedToken);
                return new LicenseActivationResult(true, "Die Lizenz wurde erfolgreich aktiviert.", baseStatus);
            }

            // The lease is fetched and validated before anything is written, so a failed or
            // refused server answer leaves the existing licence and lease files untouched.
            var leaseToken = await _licenseServer.FetchLeaseAsync(payload, RequestCode, cancellationToken);
            var lease = ValidateLeaseToken(leaseToken, payload);
            // Any status other than "active" (compared case-insensitively) is reported through
            // StatusFromBlockedLease and nothing is saved.
            if (!lease.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                var blocked = StatusFromBlockedLease(payload, lease);
                return new LicenseActivationResult(false, blocked.Detail, blocked);
            }

            // The licence is written first, then the lease. ApplyLeaseStatus reads the lease file
            // it has just written, so the returned status reflects what is on disk.
            SaveCommercialLicense(normalizedToken);
            SaveLease(leaseToken);
            var status = ApplyLeaseStatus(payload, baseStatus);
            return new LicenseActivationResult(true, "Die Lizenz wurde online geprüft und erfolgreich aktiviert.", status);
        }
        catch (OperationCanceledException)
        {
            var status = InvalidStatus("Aktivierung abgebrochen", "Die Online-Prüfung wurde abgebrochen.");
            return new LicenseActivationResult(false, status.Detail, status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or ArgumentException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            var detail = ex is HttpRequestException or TaskCanceledException
                ? "Der TORDAREX-LABS-Lizenzserver ist momentan nicht erreichbar. Für die erste Aktivierung wird eine Internetverbindung benötigt. Bitte später erneut versuchen."
                : ex.Message;
            var status = InvalidStatus("Aktivierung fehlgeschlagen", detail);
            return new LicenseActivationResult(false, detail, status);
        }
    }

    /// <summary>
    /// Checks a token without saving it or contacting the server. An expired token reaches the
    /// catch with the expiry message, because validation throws when requireCurrentlyActive is
    /// true.
    /// </summary>
    public LicenseActivationResult Inspect(string token)
    {
        try
        {
            var normalizedToken = NormalizeToken(token);
            var (_, status) = ValidateCommercialToken(normalizedToken, true);
            return status.IsActive
                ? new LicenseActivationResult(true, "Gültige Lizenz für diesen PC gefunden.", status)
                : new LicenseActivationResult(false, status.Detail, status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or ArgumentException)
        {
            var status = InvalidStatus("Lizenz nicht passend", ex.Message);
            return new LicenseActivationResult(false, ex.Message, status);
        }
    }

    /// <summary>
    /// Renews the stored lease. On failure it falls back to GetCurrentStatus, which still accepts a
    /// saved lease until its ValidUntilUtc passes.
    /// </summary>
    public async Task<LicenseStatus> RefreshOnlineStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.LicenseFile))
        {
            return GetCurrentStatus();
        }

        try
        {
            var licenseToken = File.ReadAllText(_paths.LicenseFile);
            var (payload, baseStatus) = ValidateCommercialToken(licenseToken, false);
            if (!baseStatus.IsActive || !RequiresOnlineVerification(payload))
            {
                return baseStatus;
            }

            var leaseToken = await _licenseServer.FetchLeaseAsync(payload, RequestCode, cancellationToken);
            // The result is discarded because this call only guards against saving a lease for
            // another licence or PC. A non-active lease is still saved, so ApplyLeaseStatus then
            // reports it as blocked.
            ValidateLeaseToken(leaseToken, payload);
            SaveLease(leaseToken);
            return ApplyLeaseStatus(payload, baseStatus);
        }
        catch (OperationCanceledException)
        {
            return GetCurrentStatus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // A successfully validated lease remains usable for up to 72 hours.
            return GetCurrentStatus();
        }
    }

    /// <summary>
    /// A missing, unparsable or unreadable stamp counts as due. Example: with the stamp at 10:00
    /// UTC and a 24-hour interval, 09:59 the next day is not due and 10:00 is.
    /// </summary>
    public bool IsAutomaticOnlineCheckDue(TimeSpan interval)
    {
        try
        {
            if (!File.Exists(_paths.LicenseOnlineCheckStampFile))
            {
                return true;
            }

            var text = File.ReadAllText(_paths.LicenseOnlineCheckStampFile).Trim();
            // RoundtripKind reads back the "O" format written by MarkAutomaticOnlineCheckAttempt,
            // including its offset.
            return !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastCheck)
                || DateTimeOffset.UtcNow - lastCheck.ToUniversalTime() >= interval;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Records an attempt, not a success; the method has no knowledge of the outcome. Write errors
    /// are swallowed and leave the previous stamp in place.
    /// </summary>
    public void MarkAutomaticOnlineCheckAttempt()
    {
        try
        {
            _paths.EnsureCreated();
            File.WriteAllText(_paths.LicenseOnlineCheckStampFile, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }

    /// <summary>
    /// After this, GetCurrentStatus falls back to the trial service. The online-check stamp file is
    /// kept, and delete errors are not caught.
    /// </summary>
    public void RemoveCommercialLicense()
    {
        if (File.Exists(_paths.LicenseFile))
        {
            File.Delete(_paths.LicenseFile);
        }

        if (File.Exists(_paths.OnlineLicenseLeaseFile))
        {
            File.Delete(_paths.OnlineLicenseLeaseFile);
        }
    }

    /// <summary>
    /// Every rejection is thrown as a FormatException, in this order: product/version, customer
    /// data, machine, online secret, issue date, then optionally expiry. Otherwise it returns the
    /// payload together with a ready-made status.
    /// </summary>
    private (CommercialLicensePayload Payload, LicenseStatus Status) ValidateCommercialToken(string token, bool requireCurrentlyActive)
    {
        var payload = LicenseSignatureVerifier.DecodeAndVerify<CommercialLicensePayload>(token, TokenPrefix, 4096);
        // Only versions 1 and 2 with the exact expected product name are accepted; the ordinal
        // compare makes letter case significant.
        if (payload.Version is not (1 or 2) || !string.Equals(payload.Product, "DokumentenPilot", StringComparison.Ordinal))
        {
            throw new FormatException("Der Schlüssel gehört nicht zu dieser DokumentenPilot-Version.");
        }

        if (string.IsNullOrWhiteSpace(payload.Customer) || string.IsNullOrWhiteSpace(payload.LicenseId))
        {
            throw new FormatException("Kundendaten oder Lizenznummer fehlen.");
        }

        // Both codes go through NormalizeRequestCode before the ordinal compare. The error
        // includes this PC's code so the user can quote it.
        if (!MachineIdentityService.NormalizeRequestCode(payload.MachineCode).Equals(MachineIdentityService.NormalizeRequestCode(RequestCode), StringComparison.Ordinal))
        {
            throw new FormatException("Der Schlüssel gehört zu einem anderen PC. Anfragecode dieses PCs: " + RequestCode);
        }

        // An online-verified token must carry OnlineSecret. Without it, the token is rejected here
        // instead of failing later against the server.
        if (RequiresOnlineVerification(payload) && string.IsNullOrWhiteSpace(payload.OnlineSecret))
        {
            throw new FormatException("Der Online-Lizenzschlüssel ist unvollständig.");
        }

        var now = DateTimeOffset.UtcNow;
        // Allows issue dates up to one day ahead of the local clock before treating the clock or
        // the token as wrong.
        if (payload.IssuedUtc > now.AddDays(1))
        {
            throw new FormatException("Das Ausstellungsdatum der Lizenz liegt in der Zukunft. Bitte die Windows-Uhr prüfen.");
        }

        var isExpired = payload.ExpiresUtc is { } expiresUtc && now >= expiresUtc;
        // Partial days round up: 36 hours left gives TotalDays 1.5, which becomes 2, and 2 hours
        // left becomes 1. With no expiry, the days are int.MaxValue and the date is
        // DateTime.MaxValue.
        var daysRemaining = payload.ExpiresUtc is { } expiry ? Math.Max(0, (int)Math.Ceiling((expiry - now).TotalDays)) : int.MaxValue;
        var expiryLocal = payload.ExpiresUtc?.LocalDateTime ?? DateTime.MaxValue;
        var status = isExpired
            ? new LicenseStatus(false, false, false, 0, expiryLocal, "Lizenz abgelaufen", $"Die {payload.LicenseType}-Lizenz für {payload.Customer} ist am {expiryLocal:dd.MM.yyyy} abgelaufen.", payload.LicenseType, payload.Customer)
            : new LicenseStatus(true, false, false, daysRemaining, expiryLocal, payload.ExpiresUtc is null ? "Unbegrenzte Lizenz aktiv" : $"{payload.LicenseType}-Lizenz aktiv", payload.ExpiresUtc is null ? $"Lizenziert für {payload.Customer} · ohne Zeitlimit" : $"Lizenziert für {payload.Customer} · gültig bis {expiryLocal:dd.MM.yyyy}", payload.LicenseType, payload.Customer);

        // Activation and inspection pass true so expiry becomes an error; status readers pass
        // false so expiry becomes an "abgelaufen" status.
        if (requireCurrentlyActive && !status.IsActive)
        {
            throw new FormatException(status.Detail);
        }

        return (payload, status);
    }

    /// <summary>
    /// Called only for active, online-verified licences. It returns one of four outcomes: no lease
    /// file, a blocked lease, an expired lease (all inactive), or the base status with the lease
    /// end added to the detail.
    /// </summary>
    private LicenseStatus ApplyLeaseStatus(CommercialLicensePayload license, LicenseStatus baseStatus)
    {
        if (!File.Exists(_paths.OnlineLicenseLeaseFile))
        {
            return OnlineCheckRequired(baseStatus, "Die Lizenz muss einmal online bei TORDAREX LABS bestätigt werden.");
        }

        try
        {
            if (new FileInfo(_paths.OnlineLicenseLeaseFile).Length > 16 * 1024)
            {
                throw new FormatException("Online-Freigabe ist ungewöhnlich groß.");
            }

            var leaseToken = File.ReadAllText(_paths.OnlineLicenseLeaseFile);
            var lease = ValidateLeaseToken(leaseToken, license);
            if (!lease.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                return StatusFromBlockedLease(license, lease);
            }

            // The lease end is judged against the local UTC clock; ValidUntilUtc itself comes from
            // the signed lease.
            if (DateTimeOffset.UtcNow >= lease.ValidUntilUtc)
            {
                return OnlineCheckRequired(baseStatus, "Die 72-Stunden-Offline-Freigabe ist abgelaufen. Bitte kurz eine Internetverbindung herstellen.");
            }

            var localValidUntil = lease.ValidUntilUtc.LocalDateTime;
            return baseStatus with
            {
                Title = baseStatus.Title,
                Detail = baseStatus.Detail + $" · Online geprüft, Offline-Freigabe bis {localValidUntil:dd.MM.yyyy HH:mm}."
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException)
        {
            return OnlineCheckRequired(baseStatus, "Die gespeicherte Online-Freigabe ist ungültig und muss erneuert werden.");
        }
    }

    /// <summary>
    /// Binds the lease to this licence ID and this PC, and checks the issue time. Its status field
    /// is left for the callers to judge.
    /// </summary>
    private OnlineLicenseLeasePayload ValidateLeaseToken(string token, CommercialLicensePayload license)
    {
        var lease = LicenseSignatureVerifier.DecodeAndVerify<OnlineLicenseLeasePayload>(NormalizeToken(token), LeasePrefix, 4096);
        if (lease.Version != 1 || !lease.Product.Equals("DokumentenPilot", StringComparison.Ordinal))
        {
            throw new FormatException("Die Online-Freigabe gehört nicht zu DokumentenPilot.");
        }

        if (!lease.LicenseId.Equals(license.LicenseId, StringComparison.Ordinal))
        {
            throw new FormatException("Die Online-Freigabe gehört zu einer anderen Lizenz.");
        }

        if (!MachineIdentityService.NormalizeRequestCode(lease.MachineCode).Equals(MachineIdentityService.NormalizeRequestCode(RequestCode), StringComparison.Ordinal))
        {
            throw new FormatException("Die Online-Freigabe gehört zu einem anderen PC.");
        }

        // Allows only 15 minutes of clock skew, much less than the one day accepted for licence
        // tokens.
        if (lease.IssuedUtc > DateTimeOffset.UtcNow.AddMinutes(15))
        {
            throw new FormatException("Das Ausstellungsdatum der Online-Freigabe liegt in der Zukunft.");
        }

        return lease;
    }

    /// <summary>
    /// Version 2 always needs online verification; version 1 needs it only when the flag is set.
    /// </summary>
    private static bool RequiresOnlineVerification(CommercialLicensePayload payload)
        => payload.Version >= 2 || payload.OnlineVerificationRequired;

    /// <summary>
    /// Keeps days, expiry, type and customer from the base status and changes only IsActive and the
    /// texts.
    /// </summary>
    private static LicenseStatus OnlineCheckRequired(LicenseStatus baseStatus, string reason)
        => baseStatus with
        {
            IsActive = false,
            Title = "Online-Lizenzprüfung erforderlich",
            Detail = reason + " Ihre Dokumentdateien bleiben unverändert."
        };

    private static LicenseStatus StatusFromBlockedLease(CommercialLicensePayload license, OnlineLicenseLeasePayload lease)
    {
        // Unknown states get a generic title. Example: "Refunded" with an empty Reason gives the
        // refund title and puts "Refunded" itself into the detail.
        var title = lease.Status.ToLowerInvariant() switch
        {
            "refunded" => "Lizenz nach Erstattung deaktiviert",
            "chargeback" => "Lizenz wegen Rückbuchung gesperrt",
            "blocked" => "Lizenz gesperrt",
            "revoked" => "Lizenz widerrufen",
            _ => "Lizenz nicht aktiv"
        };
        var reason = string.IsNullOrWhiteSpace(lease.Reason) ? lease.Status : lease.Reason;
        return new LicenseStatus(false, false, false, 0, DateTime.Now, title, $"TORDAREX LABS hat diese Lizenz ({license.LicenseId}) deaktiviert. {reason} Ihre Dokumentdateien wurden nicht verändert.", license.LicenseType, license.Customer);
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target with overwrite, so an
    /// interrupted write does not leave a half-written licence file in place.
    /// </summary>
    private void SaveCommercialLicense(string normalizedToken)
    {
        _paths.EnsureCreated();
        var tempPath = _paths.LicenseFile + ".tmp";
        File.WriteAllText(tempPath, normalizedToken, Encoding.UTF8);
        File.Move(tempPath, _paths.LicenseFile, true);
    }

    private void SaveLease(string leaseToken)
    {
        _paths.EnsureCreated();
        var tempPath = _paths.OnlineLicenseLeaseFile + ".tmp";
        // Normalizes here, unlike SaveCommercialLicense, which expects its caller to have done so
        // already.
        File.WriteAllText(tempPath, NormalizeToken(leaseToken), Encoding.UTF8);
        File.Move(tempPath, _paths.OnlineLicenseLeaseFile, true);
    }

    /// <summary>
    /// Removes whitespace anywhere in the token, including line breaks from pasting. A null input
    /// becomes an empty string, which the verifier then receives.
    /// </summary>
    private static string NormalizeToken(string token)
        => new((token ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// Used for failures that have no parsed licence: zero days, the current time as the date, and
    /// "Ungültig" as the type.
    /// </summary>
    private static LicenseStatus InvalidStatus(string title, string detail)
        => new(false, false, false, 0, DateTime.Now, title, detail, "Ungültig");
}
