namespace EldaRen.Devices;

/// <summary>Hazır etiket ölçüsü ve basit etiket çizicisinin (LabelRenderer) göstereceği alanlar.</summary>
public sealed record LabelTemplate(string Name, double WidthMm, double HeightMm)
{
    public bool ShowName { get; init; } = true;
    public bool ShowPrice { get; init; } = true;
    public bool ShowBarcode { get; init; } = true;
    public bool ShowCode { get; init; } = true;
    public bool ShowDate { get; init; } = true;

    /// <summary>Tasarım dosyası yokken varsayılan tasarımların çıkarıldığı hazır ölçüler.</summary>
    public static IReadOnlyList<LabelTemplate> Presets { get; } =
    [
        new("50 x 30 mm", 50, 30),
        new("40 x 30 mm", 40, 30),
        new("58 x 40 mm", 58, 40),
        new("100 x 50 mm", 100, 50),
    ];
}
