/*
 * Carries one license lease, meaning a product, license ID and machine code with issue and expiry
 * times, a status and an optional reason; each property maps to a one- or two-letter JSON key.
 */
using System;
using System.Text.Json.Serialization;

namespace CalneFen.Desktop.Models;

public sealed class OnlineLicenseLeasePayload
{
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("p")] public string Product { get; set; } = string.Empty;
    [JsonPropertyName("id")] public string LicenseId { get; set; } = string.Empty;
    [JsonPropertyName("m")] public string MachineCode { get; set; } = string.Empty;
    [JsonPropertyName("i")] public DateTimeOffset IssuedUtc { get; set; }
    [JsonPropertyName("u")] public DateTimeOffset ValidUntilUtc { get; set; }
    [JsonPropertyName("s")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("r")] public string? Reason { get; set; }
}
