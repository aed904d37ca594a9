/*
 * Derives a device identifier from this machine and its network adapters, and reports adapter MAC
 * addresses. Get hashes the machine name plus the MAC list from All, sorted ordinally. Because of
 * the sort, the order in which adapters are enumerated does not matter, but renaming the machine
 * or an adapter going up or down changes the result. GetForTarget asks the OS which local address
 * routes to a host, maps that address to an adapter and returns its MAC, otherwise the first entry
 * from All. Normalize gives every MAC one colon-separated uppercase form.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace EldaRen.Infrastructure;

/// <summary>Lisans için cihaz kimliği: makine adı ve ağ kartlarının MAC adreslerinden türetilir.</summary>
public static class HardwareId
{
    public static string DeviceName => Environment.MachineName;

    public static string Get()
    {
        var macs = MacAddressProvider.All().OrderBy(m => m, StringComparer.Ordinal);
        var source = Environment.MachineName + "|" + string.Join(",", macs);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // Only the first 16 of the 32 hash bytes are kept, giving a 32-character uppercase hex
        // string.
        return Convert.ToHexString(hash, 0, 16);
    }
}

/// <summary>Ağ kartlarının MAC adresleri (Hugin X-HardwareId başlığı için).</summary>
public static class MacAddressProvider
{
    /// <summary>12 onaltılık haneli bir MAC'i "AA:BB:CC:DD:EE:FF" biçimine getirir; MAC değilse kırpılmış değeri döndürür.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var trimmed = value.Trim();
        // Example: " aa-bb-cc-dd-ee-ff " is trimmed and stripped of separators to "aabbccddeeff",
        // passes the 12-hex-digit check and becomes "AA:BB:CC:DD:EE:FF".
        var hex = new string(trimmed.Where(c => c is not (':' or '-' or '.' or ' ')).ToArray());
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return trimmed;
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2))).ToUpperInvariant();
    }

    /// <summary>Hedefe (IP, ana makine adı veya URL) giden ağ kartının MAC'i; bulunamazsa ilk çalışan kartınki.</summary>
    public static string GetForTarget(string target)
    {
        try
        {
            var host = Uri.TryCreate(target, UriKind.Absolute, out var uri) ? uri.Host : target.Trim();
            // Only the first resolved address is used; a host that resolves to nothing makes First
            // throw, and the catch falls back to the first adapter.
            var address = System.Net.Dns.GetHostAddresses(host).First();
            using var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only makes the OS choose the local
            // address of the route to the target, which is then matched to an adapter.
            socket.Connect(address, 9);
            var local = ((System.Net.IPEndPoint)socket.LocalEndPoint!).Address;
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
            var mac = nic is null ? string.Empty : Normalize(nic.GetPhysicalAddress().ToString());
            if (mac.Length > 0) return mac;
        }
        catch
        {
            // Hedef çözülemezse ilk karta düşülür.
        }

        return All().FirstOrDefault() ?? string.Empty;
    }

    internal static IEnumerable<string> All()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m.Length == 12 && m != "000000000000")
                .Select(Normalize)
                .ToList();
        }
        catch
        {
            // With an empty list, Get hashes only the machine name followed by "|".
            return [];
        }
    }
}
