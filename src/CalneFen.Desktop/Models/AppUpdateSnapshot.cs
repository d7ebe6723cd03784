namespace CalneFen.Desktop.Models;

/// <summary>
/// What the update service knows right now, as the update banner and the settings show it.
/// </summary>
public sealed record AppUpdateSnapshot(
    AppUpdateStatus Status,
    string Version,
    bool Required,
    string ReleaseNotes,
    string Title,
    string Detail,
    double Progress = 0);
