/*
 * Restaurant setup entities: areas, coloured table groups, tables, features and printers, plus a
 * log of operations received from waiter devices.
 */
namespace EldaRen.Core;

public sealed class ResArea
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class ResTableGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New groups take ColorCodes.Default until a colour is chosen.
    /// </summary>
    public string Color { get; set; } = ColorCodes.Default;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class ResTable
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Every table needs an area, but GroupId is nullable, so a table can belong to no group.
    /// </summary>
    public int AreaId { get; set; }
    public int? GroupId { get; set; }
    public int Capacity { get; set; }
    /// <summary>EMPTY / OCCUPIED ...</summary>
    public string Status { get; set; } = "EMPTY";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class ResFeature
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class ResPrinter
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Windows yazıcı adı.</summary>
    public string PrinterName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}

/// <summary>Garson cihazından gelen bir işlemin kaydı; TransactionId tekrarı engeller.</summary>
public sealed class ResSync
{
    public int Id { get; set; }
    /// <summary>
    /// The value that identifies a repeated operation; see the class summary.
    /// </summary>
    public string TransactionId { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? Username { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Error { get; set; }
    /// <summary>
    /// The time the operation was recorded, stored with each entry.
    /// </summary>
    public DateTime OccurredAt { get; set; }
}
