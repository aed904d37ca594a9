/*
 * User accounts, key/value settings and audit log entries.
 */
namespace EldaRen.Core;

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// Inactive users are kept in the table instead of being removed.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    /// <summary>Virgülle ayrılmış modül anahtarları.</summary>
    public string Permissions { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? IdentityNumber { get; set; }
}

/// <summary>Anahtar/değer ayarı (db.Settings).</summary>
public sealed class AppSetting
{
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a setting can exist with no value.
    /// </summary>
    public string? Value { get; set; }
}

public sealed class AuditLog
{
    public int Id { get; set; }
    public DateTime OccurredAt { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Category and Action are required strings; Detail and Username may be null.
    /// </summary>
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Detail { get; set; }
}
