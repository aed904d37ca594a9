/*
 * Describes the license server's JSON reply for System.Text.Json, mapping snake_case field names
 * onto the properties.
 */
using System.Text.Json.Serialization;

namespace EldaRen.Core;

/// <summary>Litsenziya serverining javobi.</summary>
public sealed record LicenseServerResponse
{
    [JsonPropertyName("valid")]
    public bool Valid { get; init; }

    /// <summary>
    /// Status and Message have no initializers, so a reply that omits them leaves them null despite
    /// their non-nullable type.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; init; }

    [JsonPropertyName("license_key")]
    public string? LicenseKey { get; init; }

    [JsonPropertyName("license_type")]
    public string? LicenseType { get; init; }

    [JsonPropertyName("starts_at")]
    public DateTime? StartsAt { get; init; }

    /// <summary>
    /// Keys are the JSON object's property names, each mapped to its own grant entry.
    /// </summary>
    [JsonPropertyName("modules")]
    public Dictionary<string, LicenseModuleGrantResponse>? Modules { get; init; }

    [JsonPropertyName("payment_url")]
    public string? PaymentUrl { get; init; }

    [JsonPropertyName("register_url")]
    public string? RegisterUrl { get; init; }
}
