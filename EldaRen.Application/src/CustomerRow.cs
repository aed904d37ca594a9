namespace EldaRen.Application;

/// <summary>
/// Immutable positional record compared by value; CardNo, CreditLimit and LimitBalance are
/// optional.
/// </summary>
public sealed record CustomerRow(int Id, string Code, string Name, string Phone, decimal Balance, string CustomerType, bool IsActive, string? CardNo = null, decimal CreditLimit=0, decimal LimitBalance=0);
