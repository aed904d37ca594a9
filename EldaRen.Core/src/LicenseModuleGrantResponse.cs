/*
 * Typed shape of the module object inside a license check JSON reply, bound to snake_case names
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace EldaRen.Core;

/// <summary>
/// /api/license/check cevabı inner "module" nesnesinin typed model'i.
/// </summary>
public sealed record LicenseModuleGrantResponse
{
    /// <summary>
    /// Flags are nullable so a field absent from the JSON stays null instead of defaulting to
    /// false.
    /// </summary>
    [JsonPropertyName("valid")]
    public bool? Valid { get; init; }

    [JsonPropertyName("enabled")]
    public bool? Enabled { get; init; }

    [JsonPropertyName("active")]
    public bool? Active { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("product_code")]
    public string? ProductCode { get; init; }

    [JsonPropertyName("product_name")]
    public string? ProductName { get; init; }
}
