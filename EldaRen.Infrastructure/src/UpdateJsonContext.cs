using System.Text.Json.Serialization;

namespace EldaRen.Infrastructure
{
    [JsonSerializable(typeof(UpdateManifest))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    internal partial class UpdateJsonContext : JsonSerializerContext
    {
    }
}
