/*
 * Checks the scale support. Each brand's driver parses raw scale output into a weight in kilograms
 * and a stability flag. ScaleBarcode splits a weighed-item label barcode into a product code and a
 * weight. ScaleFileExporter writes product lists as CSV or as single-row lines, choosing a default
 * location when no path, or only a bare file name, is given.
 */
using System.Text;
using Xunit;

namespace EldaRen.Devices.Tests;

public class ScaleTests
{
    [Theory]
    [InlineData("CAS ER JR", "ST,GS,+  1.250kg", 1.25, true)]
    [InlineData("CAS ER JR", "US,GS,+  0.845kg", 0.845, false)]
    [InlineData("Digi", "  1250 g", 1.25, true)]
    [InlineData("Seles", "ST 2,5 KG", 2.5, true)]
    [InlineData("Dibal", "ERR 0.300kg", 0.3, false)]
    public void DriverReadsWeightAndStability(string brand, string raw, double kg, bool stable)
    {
        // Create picks the driver by brand name. By these cases, "1250 g" reads as 1.25 kg, "2,5
        // KG" reads as 2.5, ST prefixes are stable, and US or ERR are not.
        Assert.True(ScaleDriverFactory.Create(brand).TryParse(raw, out var reading));
        Assert.Equal((decimal)kg, reading.WeightKg);
        Assert.Equal(stable, reading.IsStable);
    }

    [Theory]
    [InlineData("ST,GS,-0.120kg")]
    [InlineData("ST,GS,kg")]
    [InlineData("")]
    public void DriverRejectsNegativeOrMissingWeight(string raw) =>
        Assert.False(new CasErJrDriver().TryParse(raw, out _));

    /// <summary>
    /// "2700365026278" gives code "2700365" and 02627 grams, which is 2.627 kg. Changing only the
    /// final digit makes the same barcode fail.
    /// </summary>
    [Theory]
    [InlineData("2700365026278", true)]
    [InlineData("2700365026279", false)]
    [InlineData("2600365026271", false)]
    [InlineData("2700365000001", false)]
    public void ScaleLabelBarcodeCarriesProductCodeAndGrams(string barcode, bool ok)
    {
        Assert.Equal(ok, ScaleBarcode.TryParse(barcode, out var parsed));
        if (ok) Assert.Equal(new ScaleBarcode.Parsed("2700365", 2.627m), parsed);
    }

    /// <summary>
    /// The products are listed out of PLU order, and one name holds a semicolon and quotes to
    /// exercise CSV escaping.
    /// </summary>
    private static readonly ScaleFileExporter.ExportLine[] Products =
    [
        new("2700002", "Peynir; \"Ezine\"", 189.9m, "KG", 2),
        new("2700001", "Zeytin", 120m, "KG", 1),
    ];

    [Fact]
    public void CsvPluFileListsProductsByPlu()
    {
        // With no FilePath set, the file goes to DefaultPath for the format. Rows are sorted by
        // PLU, and a field holding the separator is quoted with its inner quotes doubled.
        var path = ScaleFileExporter.Export(Products, new ScaleDeviceSettings { FileFormat = ScaleFileFormats.Csv });

        Assert.Equal(ScaleFileExporter.DefaultPath(ScaleFileFormats.Csv), path);
        Assert.Equal(
            ["1;2700001;Zeytin;120.00;KG", "2;2700002;\"Peynir; \"\"Ezine\"\"\";189.90;KG"],
            File.ReadAllLines(path, Encoding.UTF8));
    }

    [Fact]
    public void TrzFileRowsMatchTheSingleRowFormat()
    {
        // A unique temp name keeps runs apart, and the file is deleted at the end. With no
        // FileFormat set, each row equals BuildTrzLine for a product, ordered by name.
        var path = ScaleFileExporter.Export(Products, new ScaleDeviceSettings { FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt") });

        Assert.Equal(
            Products.OrderBy(p => p.Name).Select(p => ScaleFileExporter.BuildTrzLine(p.Barcode, p.Name, p.Price)),
            File.ReadAllLines(path, Encoding.UTF8));
        File.Delete(path);
    }

    [Fact]
    public void BareFileNameIsWrittenToTheDefaultDirectory()
    {
        // A bare name with no directory is resolved under DefaultDirectory. This file is left in
        // place afterwards.
        var path = ScaleFileExporter.Export(Products, new ScaleDeviceSettings { FilePath = "terazi.txt" });

        Assert.Equal(Path.Combine(ScaleFileExporter.DefaultDirectory, "terazi.txt"), path);
        Assert.Equal(Products.Length, File.ReadAllLines(path).Length);
    }
}
