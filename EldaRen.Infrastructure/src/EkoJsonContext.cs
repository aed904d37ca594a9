using System.Text.Json;
using System.Text.Json.Serialization;
using EldaRen.Core;

namespace EldaRen.Infrastructure;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LicenseServerResponse))]
internal partial class EkoJsonContext : JsonSerializerContext
{
}
