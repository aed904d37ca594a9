/*
 * Holds the outcome of an INPOS setup step: either a failure message, or runtime Type handles
 * together with the current receipt number, Z number and settings.
 */
using System;

namespace EldaRen.Devices.Inpos;

internal sealed class InposContext
{
    public bool Success { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;


    public Type InposExtType { get; init; }
    public Type EcrStateType { get; init; }
    public Type SaleStateType { get; init; }
    public Type ErrorType { get; init; }
    public Type PaymentTypeType { get; init; }
    public Type UnitType { get; init; }
    public Type SaleItemType { get; init; }
    public Type SaleTotalsType { get; init; }

    public Type ReceiptType { get; init; }

    /// <summary>
    /// These are plain mutable fields rather than init properties, so they can be updated after
    /// construction.
    /// </summary>
    public uint CurrentReceiptNo;
    public uint CurrentZNo;
    public InposDeviceSettings? Settings;

    /// <summary>
    /// Returns the given instance unchanged without setting Success, so the caller must set Success
    /// to true itself.
    /// </summary>
    public static InposContext Ok(InposContext data) => data;
    public static InposContext Fail(string message) => new() { Success = false, ErrorMessage = message };
}
