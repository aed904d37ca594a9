using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldaRen.Devices;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ScaleDeviceSettings))]
internal partial class ScaleJsonContext : JsonSerializerContext;
