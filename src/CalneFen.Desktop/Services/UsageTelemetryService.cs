using System.Net.Http.Json;
using System.Reflection;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Opt-in usage telemetry: nothing is sent unless the user agreed (Telemetry.Enabled). Then one anonymous
/// start event per session (program version, Windows version, a random session id) goes to the
/// telemetry address; no names, paths or documents.
/// </summary>
public sealed class UsageTelemetryService : IDisposable
{
    public static readonly Uri DefaultEndpoint = new("https://telemetry.calnorex.example/dokumentenpilot/events");
    private readonly AppSettings _settings;
    private readonly Uri _endpoint;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Guid _sessionId = Guid.NewGuid();
    private bool _startSent;

    public UsageTelemetryService(AppSettings settings)
        : this(settings, DefaultEndpoint)
    {
    }

    public UsageTelemetryService(AppSettings settings, Uri endpoint)
    {
        _settings = settings;
        _endpoint = endpoint;
    }

    public async Task ApplySettingsAsync()
    {
        if (!_settings.Telemetry.Enabled || _startSent) return;
        var usage = new
        {
            Event = "app_start",
            Session = _sessionId,
            Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            Os = Environment.OSVersion.VersionString
        };
        try
        {
            using var response = await _http.PostAsJsonAsync(_endpoint, usage).ConfigureAwait(false);
            _startSent = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Telemetry is optional: an unreachable server changes nothing for the user.
        }
    }

    public void Dispose() => _http.Dispose();
}
