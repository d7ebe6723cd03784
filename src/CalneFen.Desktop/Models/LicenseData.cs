/*
 * Immutable records for a license activation outcome and a license status snapshot; each
 * activation result carries the status it produced.
 */
using System;

namespace CalneFen.Desktop.Models;

public sealed record LicenseActivationResult(bool Success, string Detail, LicenseStatus Status);

public sealed record LicenseStatus(
    bool IsActive,
    bool IsTrial,
    bool ClockManipulationDetected,
    int DaysRemaining,
    DateTime ExpiresLocal,
    string Title,
    string Detail,
    string LicenseKind = "Test",
    string? Customer = null)
{
    /// <summary>
    /// Builds an inactive status flagged as trial, with zero days left and an expiry of the current
    /// local time.
    /// </summary>
    public static LicenseStatus Error(string detail) =>
        new(false, true, false, 0, DateTime.Now, "Lizenzprüfung erforderlich", detail);
}
