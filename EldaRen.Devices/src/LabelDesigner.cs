using System.Text.Json;
using System.Text.Json.Serialization;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

/*
 * ===================================================
 * ETIKET TASARIMCI - veri modeli (2026-06-08)
 *
 * Kullanici barkod etiketini kendi olcusune gore dizayn edip kaydediyor.
 * Etiket bir LabelDesign: belirli genislik-yukseklik (mm) uzerine yerlestirilmis
 * LabelElement'ler. Her eleman bir "alan" (urun adi, fiyat, barkod...), konumu
 * ve yazi boyutu/hizalamasi. Tasarimlar AppPaths.DataDir altindaki
 * label-designs.json dosyasinda saklaniyor.
 * =================================================== */

/// <summary>Etiket uzerine yerlestirilebilen alan turleri. "Static" = sabit metin
/// (kullanici tip). Diger turler sepet/urun satirindaki hazir degerlerden dolar.</summary>
public static class LabelFieldKinds
{
    public const string Name = "Ad";
    public const string Price = "Fiyat";
    public const string KgPrice = "Kg Fiyatı";
    public const string Barcode = "Barkod";
    public const string Code = "Kod";
    public const string Date = "Tarih";
    public const string LocalBadge = "Yerli Üretim";
    public const string Static = "Sabit Metin";

    /// <summary>Ekleme menusundeki sira: karakteristik ilk, Sabit Metin sonda.</summary>
    public static readonly string[] All =
        [Name, Price, KgPrice, Barcode, Code, Date, LocalBadge, Static];
}

/// <param name="Kind">Alan turu - <see cref="LabelFieldKinds"/>.</param>
/// <param name="X"/><param name="Y"/><param name="Width"/><param name="Height">Konum ve boyut (mm).</param>
/// <param name="FontSize">Yazı boyutu (pt) — metin ve numara alanlarında.</param>
/// <param name="Align">Metin/numara hizalaması: Left | Center | Right.</param>
/// <param name="Text">Sadce Static alanlarda: sabit metin icerigi.</param>
public sealed record LabelElement(
    string Kind,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize = 11,
    string Align = "Left",
    string? Text = null,
    double Rotation = 0)   // 0/90/180/270 derece
{
    public LabelElement Normalized(double labelW, double labelH)
    {
        // Width and height are clamped against the label size swapped for a turned element, so the
        // visual box can fit. Otherwise FitInside could not place it.
        const double MinSide = 4;
        // 90°/270° dönük eleman görsel olarak genişlik ve yüksekliğini takas eder —
        // sınırlama ona göre yapılır; aksi hâlde dönük eleman test sonrası kayardı.
        bool turned = SnapRotation(Rotation) is 90 or 270;
        double boundsW = turned ? labelH : labelW;
        double boundsH = turned ? labelW : labelH;
        // Rotation is snapped before FitInside runs, so VisualBounds sees the same angle that was
        // stored.
        return FitInside(this with
        {
            Width = Math.Clamp(Width, MinSide, boundsW),
            Height = Math.Clamp(Height, MinSide, boundsH),
            FontSize = Math.Clamp(FontSize, 6, 72),
            Rotation = SnapRotation(Rotation)
        }, labelW, labelH);
    }

    /// <summary>Açıyı 90° adımlarına yaslar (en yakın adıma yuvarlar).</summary>
    public static double SnapRotation(double angle)
    {
        // Rounds to the nearest quarter turn, then wraps into 0..3 so any angle maps to 0, 90, 180
        // or 270. For example, -90 gives q = -1, which becomes 3, so the result is 270. An input
        // of 405 rounds to 5 % 4 = 1, giving 90. The remainder can be negative, hence the next
        // line.
        int q = ((int)Math.Round(angle / 90.0, MidpointRounding.AwayFromZero)) % 4;
        if (q < 0) q += 4;
        return q * 90;
    }

    /// <summary>Elemanın GÖRSEL eksen-hizalı sınırları — 90°/270° dönükse
    /// genişlik ve yükseklik takaslanır (çizimle aynı geometri).</summary>
    public static (double x, double y, double w, double h) VisualBounds(LabelElement el)
    {
        int q = (int)SnapRotation(el.Rotation);
        if (q == 90 || q == 270)
        {
            double cx = el.X + el.Width / 2, cy = el.Y + el.Height / 2;   // geometrik merkez
            // Rotation keeps the centre fixed, so the visual box swaps width and height around
            // that centre. A 20x6 element at (0,0) turned 90° has its centre at (10,3) and a
            // visual box of (7,-7,6,20).
            return (cx - el.Height / 2, cy - el.Width / 2, el.Height, el.Width);
        }
        return (el.X, el.Y, el.Width, el.Height);
    }

    /// <summary>Görsel sınırı etiketin içine <b>kaydırarak</b> sığdırır — boyutu hiç
    /// değiştirmez (yazı/alan boyutu KORUNUR; rulo/viewer'da kırpılma çözülür).</summary>
    public static LabelElement FitInside(LabelElement el, double labelW, double labelH)
    {
        var (vx, vy, vw, vh) = VisualBounds(el);
        double dx = 0, dy = 0;
        // Only shifts the element, never resizes it. If the visual box is larger than the label on
        // an axis, the left or top edge wins and the far edge still overhangs.
        if (vx < 0) dx = -vx;
        else if (vx + vw > labelW) dx = labelW - (vx + vw);
        if (vy < 0) dy = -vy;
        else if (vy + vh > labelH) dy = labelH - (vy + vh);
        // Returns the same instance when no shift is needed. Otherwise the shift is applied to the
        // stored X/Y, because moving the centre moves the visual box by the same amount.
        return (dx == 0 && dy == 0) ? el : el with { X = Math.Round(el.X + dx, 1), Y = Math.Round(el.Y + dy, 1) };
    }

    /// <summary>Sürükleme sonucu: eleman normalize edilir, fare konumundan tutma
    /// noktası sapması çıkarılarak taşınır ve etikete sığdırılır.</summary>
    public static LabelElement DragMove(LabelElement stored, double mouseXmm, double mouseYmm,
        double offsetXmm, double offsetYmm, double labelW, double labelH)
    {
        // Normalizes first so the size and rotation used for fitting are valid. The grab offset
        // keeps the point under the mouse fixed during the move.
        var norm = stored.Normalized(labelW, labelH);
        var moved = norm with { X = Math.Round(mouseXmm - offsetXmm, 1), Y = Math.Round(mouseYmm - offsetYmm, 1) };
        return FitInside(moved, labelW, labelH);
    }

    /// <summary>Tutamacı sürükleme sonucu — etiket sınırına kelepçelenir, min 2mm;
    /// handle: N/E/S/W parçalarından kombinasyon.</summary>
    public static LabelElement Resize(LabelElement orig, string handle, double dx, double dy,
        double labelW, double labelH)
    {
        double x = orig.X, y = orig.Y, w = orig.Width, h = orig.Height;
        double right = x + w, bottom = y + h;
        // Each edge is moved independently from the original right/bottom, so a corner handle such
        // as "NE" combines both changes.
        if (handle.Contains('E')) w = right + dx - x;
        if (handle.Contains('S')) h = bottom + dy - y;
        if (handle.Contains('W')) { x = Math.Clamp(x + dx, 0, labelW); w = right - x; }
        if (handle.Contains('N')) { y = Math.Clamp(y + dy, 0, labelH); h = bottom - y; }
        // Only the position is clamped here, not the far edge, so x + w can still exceed the
        // label. Callers get an unshifted result, unlike Normalized.
        x = Math.Clamp(x, 0, labelW);
        y = Math.Clamp(y, 0, labelH);
        // Boyut sınırı döndürmeyle takaslanır (Normalized ile aynı gerekçe).
        int q = (int)SnapRotation(orig.Rotation);
        bool turned = q == 90 || q == 270;
        // The 2 mm minimum here is lower than the 4 mm minimum in Normalized. A resized element
        // can therefore grow when it is later normalized.
        w = Math.Clamp(w, 2, turned ? labelH : labelW);
        h = Math.Clamp(h, 2, turned ? labelW : labelH);
        return orig with { X = Math.Round(x, 1), Y = Math.Round(y, 1), Width = Math.Round(w, 1), Height = Math.Round(h, 1) };
    }
}

/// <summary>Bir etiket tasarimi: etiket olcusu (mm) + icindeki ogeler.</summary>
public sealed record LabelDesign(
    string Name,
    double WidthMm,
    double HeightMm,
    List<LabelElement> Elements)
{
    /// <summary>Verilen olcuye gore varsayilan yerlesim: urun adi ust, fiyat altinda,
    /// barkod ortada, kod/tarih altta. Genislik ve barkod yuksekligi olcuye gore ayarlanir.</summary>
    public static LabelDesign Default(string name, double widthMm, double heightMm)
    {
        var els = new List<LabelElement>
        {
            new(LabelFieldKinds.Name, 2, 2, widthMm - 4, 7, 11),
            new(LabelFieldKinds.Price, 2, 9, widthMm - 4, 8, 16),
            new(LabelFieldKinds.Barcode, 2, 17, widthMm - 4, Math.Max(8, heightMm - 24), 9),
            new(LabelFieldKinds.Code, 2, Math.Max(25, heightMm - 7), widthMm / 2, 5, 8),
            new(LabelFieldKinds.Date, widthMm / 2, Math.Max(25, heightMm - 7), widthMm / 2 - 2, 5, 8)
        };
        return new LabelDesign(name, widthMm, heightMm, els);
    }
}

/// <summary>Tasarim deposu — AppPaths.DataDir altinda (label-designs.json).
/// Dosya yoksa veya bozuksa hazir olculerden (LabelTemplate.Presets) varsayilan tasarimlar.</summary>
public static class LabelDesignStore
{
    public static string FilePath
    {
        get
        {
            var dir = AppPaths.DataDir;
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "label-designs.json");
        }
    }

    public static List<LabelDesign> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var list = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(FilePath),
                    LabelDesignJsonContext.Default.ListLabelDesign);
                // An empty list is treated the same as a missing file, so the user always gets at
                // least the preset designs.
                if (list is { Count: > 0 }) return list;
            }
        }
        catch { /* bozuksa varsayilana dus */ }
        return LabelTemplate.Presets.Select(p => LabelDesign.Default(p.Name, p.WidthMm, p.HeightMm)).ToList();
    }

    public static void Save(List<LabelDesign> designs)
        => File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(designs, LabelDesignJsonContext.Default.ListLabelDesign));

    /// <summary>JSON olarak disari/iceri aktarma - baska bilgisayara tasarim tasimak icin.</summary>
    public static void ExportFile(string path, List<LabelDesign> designs)
        => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(designs, LabelDesignJsonContext.Default.ListLabelDesign));

    /// <summary>Okunamazsa/bozuksa null - cagiran olcu uyusmazligi gibi durumlari ayri raporlayabilsin.</summary>
    public static List<LabelDesign>? TryLoadFile(string path)
    {
        try
        {
            // Returns null both for a missing file and for malformed JSON, so callers cannot tell
            // these cases apart.
            if (!File.Exists(path)) return null;
            return System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path),
                LabelDesignJsonContext.Default.ListLabelDesign);
        }
        catch { return null; }
    }

    /// <summary>Iceri alinan tasarimlari mevcut listeyle birlestirir - Ad AYNI
    /// olanin YERI guncellenir ("ayni isimle eklenen kayittaki ozellikler
    /// guncellenir" kurali, 2026-06-15); YENI adlilar sona eklenir.</summary>
    public static List<LabelDesign> Merge(List<LabelDesign> current, List<LabelDesign> imported)
    {
        var result = current.ToList();
        foreach (var d in imported)
        {
            // Nameless imported designs are dropped, because they cannot be matched by name.
            if (string.IsNullOrWhiteSpace(d.Name)) continue;
            // Name matching is exact and case-sensitive, and only the first match is replaced. If
            // the current list already holds duplicate names, the later duplicates stay untouched.
            int existing = result.FindIndex(x => x.Name == d.Name);
            if (existing >= 0) result[existing] = d; else result.Add(d);
        }
        return result;
    }
}
