/*
 * Holds telemetry consent flags; Clone copies both into a new, independent instance.
 */
namespace CalneFen.Desktop.Models;

public sealed class TelemetrySettings
{
    public bool ConsentAsked { get; set; }
    public bool Enabled { get; set; }
    public TelemetrySettings Clone() => new() { ConsentAsked = ConsentAsked, Enabled = Enabled };
}
