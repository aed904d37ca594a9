/*
 * Holds a table's name, area, capacity, status and current order figures; the order id, waiter and
 * open time may be null.
 */
namespace EldaRen.Application;

public sealed record ResTableRow(int Id, string Name, string? Code, string? AreaName, string? GroupName, string? Color, int Capacity, string Status, int? OrderId, decimal GrandTotal, decimal PaidTotal, string? WaiterName, DateTime? OpenedAt);
