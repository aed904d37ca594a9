/*
 * Round-trips OKC settings and label designs through their stores. It checks label-element
 * geometry: rotation snapping, the bounds of a turned element, pulling elements back inside the
 * label, and resizing from the west edge. It also checks the plain-text receipt for a 42-column
 * printer in both informational and fiscal modes.
 */
using System.Globalization;
using EldaRen.Core;
using Xunit;

namespace EldaRen.Devices.Tests;

public class StoreAndLayoutTests
{
    [Fact]
    public void OkcSettingsSurviveSaveAndLoad()
    {
        var settings = new OkcSettings
        {
            Enabled = true, Brand = "HUGIN", ServiceUrl = "http://127.0.0.1:5080", HuginTokenId = "001122334455",
            IntegrationType = "CLOUD_LINK", InposVat20Section = 7, InposVat0Group = "E", ReceiptLimit = 4999.99m,
        };

        OkcSettingsStore.Save(settings);

        // Assert.Equal compares the whole loaded object, so every property set above must survive
        // the save and load.
        Assert.Equal(settings, OkcSettingsStore.Load());
    }

    [Fact]
    public void LabelDesignsStartFromPresetsAndSurviveSaveAndLoad()
    {
        // With nothing saved yet, Load is expected to return the presets in preset order.
        Assert.Equal(LabelTemplate.Presets.Select(p => p.Name), LabelDesignStore.Load().Select(d => d.Name));

        var custom = LabelDesign.Default("Raf 60x40", 60, 40);
        custom.Elements.Add(new LabelElement(LabelFieldKinds.Static, 3, 30, 20, 5, 8, "Center", "Yerli", 90));
        // Save replaces the stored list, so exactly this one design loads back.
        LabelDesignStore.Save([custom]);

        var loaded = Assert.Single(LabelDesignStore.Load());
        Assert.Equal((custom.Name, custom.WidthMm, custom.HeightMm), (loaded.Name, loaded.WidthMm, loaded.HeightMm));
        Assert.Equal(custom.Elements, loaded.Elements);
    }

    [Fact]
    public void MergeReplacesSameNameAppendsNewAndDropsNameless()
    {
        var a = LabelDesign.Default("A", 50, 30);
        var b = LabelDesign.Default("B", 40, 30);
        var a2 = LabelDesign.Default("A", 58, 40);
        var c = LabelDesign.Default("C", 100, 50);

        // Merge keeps the existing order and replaces "A" in place with the incoming one. It
        // appends the new "C" and drops the design whose name is only whitespace.
        Assert.Equal([a2, b, c], LabelDesignStore.Merge([a, b], [a2, LabelDesign.Default(" ", 50, 30), c]));
    }

    /// <summary>
    /// Angles snap to the nearest quarter turn within 0–359. For example, -90 becomes 270, 405
    /// becomes 90, and 44 rounds down to 0.
    /// </summary>
    [Theory]
    [InlineData(-90, 270)]
    [InlineData(405, 90)]
    [InlineData(44, 0)]
    [InlineData(180, 180)]
    public void RotationSnapsToQuarterTurns(double angle, double snapped) =>
        Assert.Equal(snapped, LabelElement.SnapRotation(angle));

    [Fact]
    public void TurnedElementIsShiftedInsideTheLabelWithoutResizing()
    {
        // A 20×6 element at the origin turned 90° keeps its centre at (10,3) and swaps width and
        // height: x = 10 − 3 = 7 and y = 3 − 10 = −7. Normalized on a 50×30 label moves Y to 7, so
        // the visual top becomes 0 and the size stays the same.
        var turned = new LabelElement(LabelFieldKinds.Name, 0, 0, 20, 6, Rotation: 90);
        Assert.Equal((7d, -7d, 6d, 20d), LabelElement.VisualBounds(turned));
        Assert.Equal(turned with { Y = 7 }, turned.Normalized(50, 30));

        // An unrotated 20×6 element at (45,25) is moved to (30,24), so its right and bottom edges
        // sit exactly at 50 and 30.
        Assert.Equal(new LabelElement(LabelFieldKinds.Price, 30, 24, 20, 6),
            new LabelElement(LabelFieldKinds.Price, 45, 25, 20, 6).Normalized(50, 30));
    }

    /// <summary>
    /// Dragging the west handle by −10 would put X at −5, but X clamps to 0. The right edge stays
    /// at 15, so the width becomes 15 − 0 = 15.
    /// </summary>
    [Fact]
    public void WestResizeKeepsTheRightEdge() =>
        Assert.Equal(new LabelElement(LabelFieldKinds.Name, 0, 2, 15, 6),
            LabelElement.Resize(new LabelElement(LabelFieldKinds.Name, 5, 2, 10, 6), "W", -10, 0, 50, 30));

    [Fact]
    public void ReceiptTextListsLinesTotalsAndPaymentsWithin42Columns()
    {
        // Invariant culture fixes the decimal point and number formatting that the expected
        // strings rely on.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var sale = new Sale
        {
            ReceiptNumber = "S-000042", OccurredAt = new DateTime(2026, 3, 5, 14, 7, 0),
            GrossSubtotal = 105.5m, DiscountTotal = 5.5m, TaxTotal = 13.83m, GrandTotal = 100m, ChangeTotal = 10m,
            Customer = new Customer { Name = "Ayşe Yılmaz" },
            Items =
            [
                new() { LineNumber = 5, ProductName = "Çamaşır deterjanı ekstra büyük boy 4 kg paket", UnitCode = "AD", Quantity = 1, UnitPrice = 85.5m, DiscountAmount = 5.5m, LineTotal = 80m },
                new() { LineNumber = 2, ProductName = "Ekmek", UnitCode = "AD", Quantity = 2, UnitPrice = 10m, LineTotal = 20m },
            ],
            Payments = [new() { Method = "CARD", Amount = 60m }, new() { Method = "CASH", Amount = 50m }, new() { Method = "VERESIYE", Amount = 0m }],
        };

        var info = ReceiptTextBuilder.Build(sale, "Elda Market", "", "0212 555 00 00", "3", okcEnabled: false).Split(Environment.NewLine);
        var fiscal = ReceiptTextBuilder.Build(sale, "Elda Market", "", "", "3", okcEnabled: true, "0007", "İyi günler");

        // Every line fits in 42 columns. The long product name is cut, and the next line is its
        // quantity line.
        Assert.All(info, l => Assert.True(l.Length <= 42, l));
        Assert.Equal("               Elda Market", info[0]);
        Assert.Equal("           Tel: 0212 555 00 00", info[1]);
        Assert.Equal("                SATIŞ FİŞİ", info[3]);
        Assert.Contains("Müşteri:                       Ayşe Yılmaz", info);
        // Items print in LineNumber order (2 before 5) and are renumbered 1 and 2. A line's
        // discount follows that item's quantity line.
        Assert.Equal(["1. Ekmek", "   2.00 AD x 10.00                   20.00", "2. Çamaşır deterjanı ekstra büyük boy 4 kg",
                      "   1.00 AD x 85.50                   80.00", "   İskonto                           -5.50"],
            info.SkipWhile(l => l != "1. Ekmek").Take(5));
        Assert.Contains("GENEL TOPLAM                        100.00", info);
        Assert.Contains("KART                                 60.00", info);
        Assert.Contains("NAKİT                                50.00", info);
        // A payment of zero is still listed.
        Assert.Contains("VERESIYE                              0.00", info);
        Assert.Contains("PARA ÜSTÜ                            10.00", info);
        Assert.Equal("          Bu bir bilgi fişidir.", info[^3]);

        // With okcEnabled, the fiscal title, the document number and the closing message appear,
        // and the informational-receipt note is left out.
        Assert.Contains("YAZAR KASA FİŞİ", fiscal);
        Assert.Contains("Belge No:                             0007", fiscal);
        Assert.EndsWith("                İyi günler" + Environment.NewLine, fiscal);
        Assert.DoesNotContain("bilgi fişi", fiscal);
    }
}
