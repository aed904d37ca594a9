/*
 * Reads a JSON settings file whose Tenants object maps each tenant key to an array of device rows,
 * and turns each row plus its optional Settings object into a QuaveVelOkcDevice. ReadAll does the
 * parsing through the private Str/Int/Byte/Bool helpers, which fall back to defaults when a
 * property is absent or of the wrong kind. ForThisMachine then filters and orders the rows, and
 * ToEkoSettings maps one chosen row to an OkcSettings with brand, address, port and service URL
 * normalized. The class is static and holds no state, so these calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace EldaRen.Devices
{
    /// <summary>
    /// PCPOS Lite'ın okc-local-settings.json dosyasındaki Tenants bloğunu
    /// okuyup <see cref="QuaveVelOkcDevice"/> satırlarına çeviren tek giriş.
    /// Tenants → TenantId → sürücü satırları (Brand/DeviceName/SerialNo/
    /// MachineName/IpAddress/Port/IsActive/Settings{HuginServiceUrl,
    /// HuginIntegrationType, HuginCashierNum, LibraryDirectory, ...}).
    /// </summary>
    public static class QuaveVelOkcReader
    {
        /// <summary>Varsayılan kaynak: ApplicationData\PCPOS Lite\okc-local-settings.json.</summary>
        public static string DefaultSourcePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PCPOS Lite", "okc-local-settings.json");

        /// <summary>
        /// Dosyayı yazmadan tüm "Tenants" altındaki satırları okur.
        /// Dosya yoksa/bozuk ise boş liste döner.
        /// </summary>
        public static IReadOnlyList<QuaveVelOkcDevice> ReadAll(string? path = null)
        {
            // A null, empty or whitespace path selects DefaultSourcePath; otherwise the path is
            // used as given, untrimmed.
            string src = string.IsNullOrWhiteSpace(path) ? DefaultSourcePath : path!;
            if (!File.Exists(src)) return Array.Empty<QuaveVelOkcDevice>();
            try
            {
                // The whole file is read and parsed at once, and every value is extracted with
                // GetString or TryGetInt32 inside this block, before the document is disposed at
                // the end of the try.
                using var doc = JsonDocument.Parse(File.ReadAllText(src));
                var root = doc.RootElement;
                // If the root is not a JSON object, TryGetProperty throws and the catch below
                // returns an empty list; likewise, EnumerateObject throws when Tenants is not an
                // object.
                if (!root.TryGetProperty("Tenants", out var tenants)) return Array.Empty<QuaveVelOkcDevice>();

                var list = new List<QuaveVelOkcDevice>();
                foreach (var tenant in tenants.EnumerateObject())
                {
                    var tv = tenant.Value;
                    // Tenant entries whose value is not an array are skipped rather than failing
                    // the whole read, as are non-object elements inside an array.
                    if (tv.ValueKind != JsonValueKind.Array) continue;
                    foreach (var dev in tv.EnumerateArray())
                    {
                        if (dev.ValueKind != JsonValueKind.Object) continue;
                        // When Settings is absent, st stays a default JsonElement whose ValueKind
                        // is Undefined, so every helper below returns its fallback, e.g. TimeoutMs
                        // 5000 and Vat20Group A.
                        dev.TryGetProperty("Settings", out var st);
                        list.Add(new QuaveVelOkcDevice(
                            Brand: Str(dev, "Brand"),
                            DeviceName: Str(dev, "DeviceName"),
                            SerialNo: Str(dev, "SerialNo"),
                            IpAddress: Str(dev, "IpAddress"),
                            Port: Int(dev, "Port"),
                            MachineName: Str(dev, "MachineName"),
                            IsActive: Bool(dev, "IsActive"),
                            ServiceUrl: Str(st, "HuginServiceUrl"),
                            IntegrationType: Str(st, "HuginIntegrationType"),
                            CashierNo: Str(st, "HuginCashierNum"),
                            LibraryDirectory: Str(st, "LibraryDirectory"),
                            ApplicationNo: Int(st, "ApplicationNo", 1),
                            TimeoutMs: Int(st, "TimeoutMs", 5000),
                            BlockKeysOnConnect: BoolDefault(st, "BlockKeysOnConnect", true),
                            Vat0Section: Byte(st, "InposVat0Section", 4),
                            Vat1Section: Byte(st, "InposVat1Section", 3),
                            Vat10Section: Byte(st, "InposVat10Section", 2),
                            Vat20Section: Byte(st, "InposVat20Section", 1),
                            Vat0Group: StrDefault(st, "InposVat0Group", "D"),
                            Vat1Group: StrDefault(st, "InposVat1Group", "C"),
                            Vat10Group: StrDefault(st, "InposVat10Group", "B"),
                            Vat20Group: StrDefault(st, "InposVat20Group", "A")));
                    }
                }
                return list;
            }
            catch
            {
                // Any failure, including malformed JSON, an I/O error or a helper throwing,
                // discards the rows already collected and yields an empty list, the same result as
                // a file with no devices.
                return Array.Empty<QuaveVelOkcDevice>();
            }
        }

        /// <summary>Bu makineye ait (MachineName boş ya da Environment.MachineName
        /// ile eşleşen) satırlar; önce aktifler, sonra Hugin markaları, sonra
        /// cihaz adına göre sıralı.</summary>
        public static IReadOnlyList<QuaveVelOkcDevice> ForThisMachine(
            IReadOnlyList<QuaveVelOkcDevice> all,
            string? machineName = null)
        {
            // The machine name is trimmed once here and each row's MachineName is trimmed in the
            // filter, so the comparison ignores surrounding spaces as well as letter case.
            var machine = (machineName ?? Environment.MachineName).Trim();
            // Rows with a blank MachineName match every machine. Example: rows (inactive, Hugin,
            // A), (active, Inpos, B), (active, Hugin, C) sort as C, B, A, because true sorts
            // before false under the descending keys and DeviceName only breaks ties.
            return all
                .Where(d => string.IsNullOrWhiteSpace(d.MachineName)
                            || string.Equals(d.MachineName.Trim(), machine, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.IsActive)
                .ThenByDescending(d => IsHugin(d.Brand))
                .ThenBy(d => d.DeviceName)
                .ToList();
        }

        /// <summary>
        /// Substring match on the upper-cased brand, so 'hugin' or 'New Hugin' both count as Hugin;
        /// IsInpos, by contrast, needs the whole trimmed value to equal INPOS.
        /// </summary>
        public static bool IsHugin(string? brand) =>
            (brand ?? string.Empty).ToUpperInvariant().Contains("HUGIN", StringComparison.Ordinal);

        /// <summary>Marka INPOS mu (büyük/küçük harf duyarsız).</summary>
        public static bool IsInpos(string? brand) =>
            string.Equals((brand ?? string.Empty).Trim(), "INPOS", StringComparison.OrdinalIgnoreCase);

        /// <summary>PCPOS satırını <see cref="OkcSettings"/>'e çevirir. Marka
        /// HUGIN/INPOS/DIGER olur; boş ya da 127.0.0.1 IP yerine 192.168.0.100,
        /// 0/4444/5055 port yerine 4443 kullanılır. INPOS ve 59000 portunda
        /// satırın IP'si ve portu aynen alınır. Servis URL'si yalnız Hugin için
        /// doldurulur.</summary>
        public static OkcSettings ToEkoSettings(QuaveVelOkcDevice d)
        {
            // Hugin is tested first, so a brand passing both tests becomes HUGIN; anything else,
            // including an empty brand, maps to DIGER.
            string brand = IsHugin(d.Brand) ? "HUGIN"
                         : IsInpos(d.Brand) ? "INPOS"
                         : "DIGER";
            string ip = string.IsNullOrWhiteSpace(d.IpAddress) || d.IpAddress.Trim() == "127.0.0.1"
                ? "192.168.0.100"
                : d.IpAddress.Trim();
            // Example: Port 0, 4444 or 5055 gives 4443, while Port 9100 is kept; this port also
            // feeds the fallback service URL built on the next line.
            int huginPort = (d.Port <= 0 || d.Port == 4444 || d.Port == 5055) ? 4443 : d.Port;
            string serviceUrl = NormalizeServiceUrl(d.ServiceUrl, ip, huginPort);
            // An empty serial stays empty; otherwise it is trimmed and upper-cased, so ' ab12 '
            // becomes AB12.
            string desiredSerial = string.IsNullOrWhiteSpace(d.SerialNo) ? string.Empty : d.SerialNo.Trim().ToUpperInvariant();
            return new OkcSettings
            {
                Enabled = true,
                Brand = brand,
                ConnectionType = "TCP",
                PortOrIp = brand == "INPOS" && d.Port == 59000 ? d.IpAddress.Trim() : ip,
                BaudOrPort = brand == "INPOS" && d.Port == 59000 ? 59000 : huginPort,
                KasaNo = string.IsNullOrWhiteSpace(d.CashierNo) ? "1" : d.CashierNo.Trim(),
                ServiceUrl = brand == "HUGIN" ? serviceUrl : string.Empty,
                SerialNo = desiredSerial,
                IntegrationType = NormalizeIntegrationType(d.IntegrationType),
                LibraryDirectory = d.LibraryDirectory,
                ApplicationNo = d.ApplicationNo <= 0 ? 1 : d.ApplicationNo,
                TimeoutMs = d.TimeoutMs <= 0 ? 5000 : d.TimeoutMs,
                // KDV→bölüm/departman eşlemesi; ayar yoksa varsayılan:
                // %0→Section4/D, %1→3/C, %10→2/B, %20→1/A.
                BlockKeysOnConnect = d.BlockKeysOnConnect,
                InposVat0Section = d.Vat0Section,
                InposVat1Section = d.Vat1Section,
                InposVat10Section = d.Vat10Section,
                InposVat20Section = d.Vat20Section,
                InposVat0Group = d.Vat0Group,
                InposVat1Group = d.Vat1Group,
                InposVat10Group = d.Vat10Group,
                InposVat20Group = d.Vat20Group
            };
        }

        /// <summary>
        /// Spaces and hyphens become underscores after upper-casing. Any value containing CLOUD,
        /// such as 'Cloud Link', gives CLOUD_LINK, and every other value, null and empty included,
        /// gives PC_LINK.
        /// </summary>
        internal static string NormalizeIntegrationType(string? value)
        {
            value = (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "_").Replace("-", "_");
            return value.Contains("CLOUD", StringComparison.Ordinal) ? "CLOUD_LINK" : "PC_LINK";
        }

        /// <summary>Boş değer ya da 127.0.0.1:5055 / /hugin-s1 içeren yerel
        /// proxy adresi yerine https://ip:port döner; aksi halde sondaki '/'
        /// kırpılır.</summary>
        internal static string NormalizeServiceUrl(string? value, string ip, int port)
        {
            value = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)
                || value.Contains("127.0.0.1:5055", StringComparison.OrdinalIgnoreCase)
                || value.Contains("/hugin-s1", StringComparison.OrdinalIgnoreCase))
                return $"https://{ip}:{port}";
            return value.TrimEnd('/');
        }

        /// <summary>
        /// Returns empty for a non-object element, a missing property or a non-string value, so a
        /// numeric SerialNo reads as empty rather than as its digits.
        /// </summary>
        private static string Str(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object
                || !el.TryGetProperty(name, out var v)
                || v.ValueKind != JsonValueKind.String) return string.Empty;
            return v.GetString() ?? string.Empty;
        }

        /// <summary>
        /// Fractional numbers fail TryGetInt32 and give the fallback. A non-number value such as a
        /// quoted "4443" makes TryGetInt32 throw, which ReadAll's catch turns into an empty result
        /// for the whole file.
        /// </summary>
        private static int Int(JsonElement el, string name, int fallback = 0)
        {
            if (el.ValueKind != JsonValueKind.Object
                || !el.TryGetProperty(name, out var v)
                || !v.TryGetInt32(out var n)) return fallback;
            return n;
        }

        /// <summary>
        /// Values outside 0..255 fall back instead of wrapping, so 300 for InposVat0Section gives
        /// 4.
        /// </summary>
        private static byte Byte(JsonElement el, string name, byte fallback)
        {
            if (el.ValueKind != JsonValueKind.Object
                || !el.TryGetProperty(name, out var v)
                || !v.TryGetInt32(out var n)
                || n < 0 || n > 255) return fallback;
            return (byte)n;
        }

        /// <summary>
        /// A blank or whitespace-only string is treated like a missing one and gives the fallback.
        /// </summary>
        private static string StrDefault(JsonElement el, string name, string fallback)
        {
            var v = Str(el, name);
            return string.IsNullOrWhiteSpace(v) ? fallback : v;
        }

        /// <summary>
        /// Only the JSON literals true and false are honoured; a string "false", a number or null
        /// keeps the fallback, so BlockKeysOnConnect stays true unless it is literally false.
        /// </summary>
        private static bool BoolDefault(JsonElement el, string name, bool fallback)
        {
            if (el.ValueKind != JsonValueKind.Object
                || !el.TryGetProperty(name, out var v)
                || (v.ValueKind is not JsonValueKind.True and not JsonValueKind.False)) return fallback;
            return v.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Unlike BoolDefault, anything but the literal true, including a missing property, yields
        /// false, so IsActive defaults to inactive.
        /// </summary>
        private static bool Bool(JsonElement el, string name)
        {
            return el.ValueKind == JsonValueKind.Object
                && el.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.True;
        }
    }
}
