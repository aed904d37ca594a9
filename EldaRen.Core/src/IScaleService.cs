/*
 * Scale driver contract: test a connection, send product records and read a stable weight, each
 * call taking the connection settings; implementations are disposable.
 */
namespace EldaRen.Core;

/// <summary>
/// Terazi entegrasyonu: PLU gönder + canlı okuma.
/// </summary>
public interface IScaleService : IDisposable
{
    string DriverName { get; }

    Task<bool> TestConnectionAsync(ScaleConnectionSettings settings, CancellationToken ct = default);
    Task SendProductsAsync(ScaleConnectionSettings settings, IReadOnlyList<ScaleProductInfo> products, CancellationToken ct = default);
    Task<decimal?> ReadStableWeightAsync(ScaleConnectionSettings settings, CancellationToken ct = default);
}
