/*
 * Defines a message-only validation exception and a record of scale connection settings with
 * optional defaults.
 */
namespace EldaRen.Core;

public sealed class EkoValidationException : Exception
{
    public EkoValidationException(string message) : base(message) { }
}

public sealed record ScaleConnectionSettings(
    string ConnectionType,
    string PortOrIp,
    int BaudRateOrPort = 0,
    string Brand = "CAS ER JR"
);
