namespace EldaRen.Devices;

/// <summary>
/// QuaveVel OKC bağlantı ayarları: cihaz, IP, port, servis bilgileri ile
/// KDV oranlarına karşılık gelen bölüm ve grup eşlemeleri burada tutulur.
/// </summary>
public sealed record QuaveVelOkcDevice(
    string Brand,
    string DeviceName,
    string SerialNo,
    string IpAddress,
    int Port,
    string MachineName,
    bool IsActive,
    string ServiceUrl,
    string IntegrationType,
    string CashierNo,
    string LibraryDirectory,
    int ApplicationNo,
    int TimeoutMs,
    bool BlockKeysOnConnect,
    byte Vat0Section,
    byte Vat1Section,
    byte Vat10Section,
    byte Vat20Section,
    string Vat0Group,
    string Vat1Group,
    string Vat10Group,
    string Vat20Group);
