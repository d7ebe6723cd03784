/*
 * Trial bookkeeping: install id, machine hash, first and last run times, and length.
 */
namespace CalneFen.Desktop.Models;

internal sealed class TrialRecord
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Each new instance gets a fresh Guid unless a value is assigned afterwards.
    /// </summary>
    public Guid InstallId { get; set; } = Guid.NewGuid();
    public string MachineHash { get; set; } = string.Empty;
    public DateTime FirstRunUtc { get; set; }
    public DateTime LastRunUtc { get; set; }
    public int TrialDays { get; set; } = 7;
}
