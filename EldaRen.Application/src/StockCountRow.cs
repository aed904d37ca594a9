/*
 * Immutable summary of one stock count: number, time, status, item count and optional description.
 */
using System;

namespace EldaRen.Application;

public sealed record StockCountRow(
    int Id, string CountNumber, DateTime OccurredAt,
    string Status, int ItemCount, string? Description);
