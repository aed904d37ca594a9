namespace EldaRen.Devices
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(List<LabelDesign>))]
    internal partial class LabelDesignJsonContext : JsonSerializerContext
    {
    }
}
