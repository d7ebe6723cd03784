/*
 * Update preferences, with all three flags on by default, plus the time of the last check; Clone
 * returns a copy, and ApplyFrom overwrites this instance in place.
 */
namespace CalneFen.Desktop.Models;

public sealed class UpdateSettings
{
    public bool CheckAutomatically { get; set; } = true;
    public bool DownloadAutomatically { get; set; } = true;
    public bool NotifyWhenReady { get; set; } = true;
    /// <summary>
    /// Null until a check time is assigned.
    /// </summary>
    public DateTimeOffset? LastCheckUtc { get; set; }
    public UpdateSettings Clone() => new()
    {
        CheckAutomatically = CheckAutomatically,
        DownloadAutomatically = DownloadAutomatically,
        NotifyWhenReady = NotifyWhenReady,
        LastCheckUtc = LastCheckUtc
    };

    /// <summary>
    /// Copies all four properties into this existing object, so other holders of the reference see
    /// the change; any new property must be added here and in Clone.
    /// </summary>
    public void ApplyFrom(UpdateSettings source)
    {
        CheckAutomatically = source.CheckAutomatically;
        DownloadAutomatically = source.DownloadAutomatically;
        NotifyWhenReady = source.NotifyWhenReady;
        LastCheckUtc = source.LastCheckUtc;
    }
}
