/*
 * Contract for parsing raw scale text into weight readings, with brand, default request commands
 * and a read-only flag.
 */
namespace EldaRen.Devices;

public interface IScaleDriver
{
    string Brand { get; }

    bool TryParse(string raw, out ScaleWeightReading reading);

    IReadOnlyList<string> DefaultRequestCommands { get; }

    bool IsReadOnly { get; }
}
