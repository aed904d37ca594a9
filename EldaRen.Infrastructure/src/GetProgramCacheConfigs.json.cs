using System.Text.Json.Serialization;
using EldaRen.Core;

namespace EldaRen.Infrastructure
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(LicenseCacheEntry))]
    internal partial class CacheJsonContext : JsonSerializerContext
    {
    }
}
