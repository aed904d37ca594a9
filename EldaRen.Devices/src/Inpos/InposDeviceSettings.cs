/*
 * Settings record whose FromOkc factory copies OkcSettings, replacing blank or out-of-range values
 * with defaults.
 */
namespace EldaRen.Devices.Inpos;

/// <summary>Runtime settings for <see cref="InposFiscalService"/>.</summary>
public sealed record InposDeviceSettings(
    bool Enabled,
    string LibraryDirectory,
    int ApplicationNo,               // ECR application code
    string SerialNo,                 // FMI / SERIAL_NUMBER
    string IpAddress,
    int Port,
    int TimeoutMs,
    bool BlockKeysOnConnect,
    byte Vat0Section,
    byte Vat1Section,
    byte Vat10Section,
    byte Vat20Section,
    string Vat0Group,
    string Vat1Group,
    string Vat10Group,
    string Vat20Group)
{
    public const string DefaultLibraryDirectory = @"C:\QUAVEVEL\INPOS";

    public static InposDeviceSettings FromOkc(OkcSettings o)
    {
        // When reusing ActivePrinter.PortOrIp / BaudOrPort from the OKC settings...
        var ip = (o.PortOrIp ?? string.Empty).Trim();
        // A blank value or a serial port name such as COM1 cannot serve as an IP address, so the
        // fixed default address is used.
        if (string.IsNullOrWhiteSpace(ip) || ip.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            ip = "192.168.0.100";
        }

        // Zero, negative, above 65535 or exactly 9600 fall back to 59000; e.g. 9600 gives 59000,
        // while 4000 stays 4000.
        var port = o.BaudOrPort is <= 0 or > 65535 or 9600 ? 59000 : o.BaudOrPort;
        // A blank library directory uses the default, ApplicationNo below 1 becomes 1, and a
        // non-positive timeout becomes 5000 ms.
        return new InposDeviceSettings(o.Enabled,
            string.IsNullOrWhiteSpace(o.LibraryDirectory)
                ? DefaultLibraryDirectory
                : o.LibraryDirectory.Trim(),
            o.ApplicationNo <= 0
                ? 1
                : o.ApplicationNo,
            o.SerialNo ?? string.Empty,
            ip,
            port,
            o.TimeoutMs <= 0 ? 5000 : o.TimeoutMs,
            o.BlockKeysOnConnect,
            o.InposVat0Section,
            o.InposVat1Section,
            o.InposVat10Section,
            o.InposVat20Section,
            o.InposVat0Group,
            o.InposVat1Group,
            o.InposVat10Group,
            o.InposVat20Group);
    }
}
