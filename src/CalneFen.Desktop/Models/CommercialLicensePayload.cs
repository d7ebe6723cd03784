/*
 * Carries license data as JSON whose keys are one- or two-letter names set by JsonPropertyName, so
 * the serialized text stays short while the C# names stay readable.
 */
using System.Text.Json.Serialization;

namespace CalneFen.Desktop.Models;

public sealed class CommercialLicensePayload
{
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("p")]
    public string Product { get; set; } = "DokumentenPilot";

    [JsonPropertyName("id")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("c")]
    public string Customer { get; set; } = string.Empty;

    [JsonPropertyName("m")]
    public string MachineCode { get; set; } = string.Empty;

    [JsonPropertyName("t")]
    public string LicenseType { get; set; } = string.Empty;

    /// <summary>
    /// This is not nullable, so a missing "i" key leaves default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("i")]
    public DateTimeOffset IssuedUtc { get; set; }

    /// <summary>
    /// Because this is nullable, a missing "e" key deserializes to null.
    /// </summary>
    [JsonPropertyName("e")]
    public DateTimeOffset? ExpiresUtc { get; set; }

    [JsonPropertyName("o")]
    public bool OnlineVerificationRequired { get; set; }

    [JsonPropertyName("s")]
    public string? OnlineSecret { get; set; }
}
