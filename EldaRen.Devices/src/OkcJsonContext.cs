using System.Text.Json.Serialization;

namespace EldaRen.Devices;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(OkcSettings))]
internal partial class OkcJsonContext : JsonSerializerContext;
