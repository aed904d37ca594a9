/*
 * Edits label layouts. Saved designs are loaded from LabelDesignStore, and one of them is copied
 * into the working `_design`. That copy is drawn on the `Paper` canvas over a preview rendered
 * from a fixed sample item, and the user can add, drag, resize, rotate and edit its elements.
 * Mouse gestures share the `_selected`, `_dragging` and
 * `_resizeHandle`/`_resizeOrig`/`_resizeStartMm` fields: `Box_Down` or `Thumb_Down` starts a
 * gesture, `Paper_Move` updates the element, and `Paper_Up` ends it and redraws. Element edits
 * touch only the working copy until Save or Rename writes the list back through the store. Delete
 * and Import reload from the store and replace the working copy.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using EldaRen.Devices;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>Canvas ölçeği: 1 mm = 4 WPF px (ekranda rahat düzenleme).</summary>
public partial class LabelDesignerWindow : Window
{
    /// <summary>
    /// Canvas pixels per millimetre. Every canvas position is mm times Scale, and pointer positions
    /// are divided by Scale to get back to mm; a 50 mm wide label becomes a 200 px wide canvas.
    /// </summary>
    private const double Scale = 4.0;

    /// <summary>
    /// Designs as last loaded from the store. `DesignBox.ItemsSource` is built from this list, so
    /// list indexes and combo box indexes line up.
    /// </summary>
    private List<LabelDesign> _designs = [];
    /// <summary>
    /// Working copy that the handlers edit in place. This default 50x30 design is what gets shown
    /// when the store has no designs.
    /// </summary>
    private LabelDesign _design = LabelDesign.Default("Yeni", 50, 30);
    /// <summary>
    /// Index into `_design.Elements`, or -1 for none. Every handler range-checks it before use.
    /// </summary>
    private int _selected = -1;
    private bool _dragging;
    private Point _dragOffset;
    /// <summary>
    /// Used by Rename when `DesignBox` has no selected item.
    /// </summary>
    private string? _renameSource; // O an düzenlenen tasarımın adı

    // Boyutlandırma tutamacı: (ad, X oranı 0..1, Y oranı 0..1, imleç)
    private static readonly (string Name, double Fx, double Fy, System.Windows.Input.Cursor Cur)[] ResizeHandles =
    [
        ("NW", 0, 0, System.Windows.Input.Cursors.SizeNWSE),
        ("N", 0.5, 0, System.Windows.Input.Cursors.SizeNS),
        ("NE", 1, 0, System.Windows.Input.Cursors.SizeNESW),
        ("E", 1, 0.5, System.Windows.Input.Cursors.SizeWE),
        ("SE", 1, 1, System.Windows.Input.Cursors.SizeNWSE),
        ("S", 0.5, 1, System.Windows.Input.Cursors.SizeNS),
        ("SW", 0, 1, System.Windows.Input.Cursors.SizeNESW),
        ("W", 0, 0.5, System.Windows.Input.Cursors.SizeWE),
    ];

    private string? _resizeHandle;          // null = sürükleme, değilse boyutlandırma
    /// <summary>
    /// Resize deltas are always applied to this fixed snapshot rather than to the element as it
    /// changes, so repeated move events do not compound.
    /// </summary>
    private LabelElement? _resizeOrig;      // boyutlandırma başlangıcındaki (yuvarlatılmış) öğe
    private Point _resizeStartMm;           // tutamacın başlangıçtaki konumu (yerel, mm)

    /// <summary>
    /// Sample values drawn behind the element boxes so the canvas looks like a finished label; this
    /// item never changes.
    /// </summary>
    private readonly LabelItem _sample = new(
        ProductId: 0, Name: "Örnek Ürün Adı", Barcode: "869000000001",
        Code: "U00001", UnitCode: "ADET", Price: 89.90m, TaxRate: 20m,
        Quantity: 1, WeightGrams: 0m, IsLocalProduction: false);

    /// <param name="selectDesign">Açılışta seçilecek tasarımın adı (ör. listeden gelen).</param>
    public LabelDesignerWindow(string? selectDesign = null)
    {
        InitializeComponent();
        // ShowProps selects these entries by matching `el.Align` and the integer rotation text, so
        // the strings must match those forms exactly.
        PropAlign.ItemsSource = new[] { "Left", "Center", "Right" };
        PropAlign.SelectedIndex = 0;
        PropRotate.ItemsSource = new[] { "0", "90", "180", "270" };
        PropRotate.SelectedIndex = 0;

        // Soldaki öğe düğmesi listesi
        foreach (var kind in LabelFieldKinds.All)
        {
            // One button per field kind; the kind string travels in Tag and is read back by
            // Toolbox_Click.
            var b = new Button
            {
                Content = "+ " + kind,
                FontSize = 14,
                Padding = new Thickness(8, 10, 8, 10),
                Margin = new Thickness(0, 0, 0, 6),
                Tag = kind
            };
            b.Click += Toolbox_Click;
            Toolbox.Children.Add(b);
        }

        // Designs load once the window has loaded, and `selectDesign` chooses the first one shown
        // by name.
        Loaded += (_, _) => ReloadDesigns(selectDesign);
    }

    // ------------------------------------------------------------------ TASARIM DOSYASI

    private void ReloadDesigns(string? select)
    {
        _designs = LabelDesignStore.Load();
        DesignBox.ItemsSource = _designs.Select(d => d.Name).ToList();
        // Selects by the requested name, or by the current working design's name when none is
        // given; if there is no match, index 0 is used.
        var idx = _designs.FindIndex(d => d.Name == (select ?? _design.Name));
        DesignBox.SelectedIndex = idx >= 0 ? idx : 0;
        // Setting SelectedIndex raises Design_Changed, which already applies the design. This
        // branch hands the work to that event when the index is still negative although the list
        // is not empty.
        if (DesignBox.SelectedIndex < 0 && _designs.Count > 0)
        {
            DesignBox.SelectedIndex = 0;
            return;
        }
        // With an empty store the current working design stays on screen.
        if (_designs.Count > 0)
            ApplyDesign(_designs[DesignBox.SelectedIndex]);
        else
            ApplyDesign(_design);
    }

    /// <summary>Verilen tasarımı çalışma alanına kopyalar (kaydettikçe değişir).</summary>
    private void ApplyDesign(LabelDesign design)
    {
        // Copies both the list and each element record (`with { }`). The handlers later assign
        // into `_design.Elements` by index, and without this copy those changes would alter the
        // loaded `_designs` entry before Save.
        _design = new LabelDesign(design.Name, design.WidthMm, design.HeightMm,
            design.Elements.Select(e => e with { }).ToList());
        // Element indexes from the previous design mean nothing here.
        _selected = -1;
        WidthBox.Text = _design.WidthMm.ToString(CultureInfo.InvariantCulture);
        HeightBox.Text = _design.HeightMm.ToString(CultureInfo.InvariantCulture);
        RenderPaper();
        ShowProps();
    }

    private void Design_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can report -1 or a stale index while ItemsSource is being replaced.
        if (DesignBox.SelectedIndex < 0 || DesignBox.SelectedIndex >= _designs.Count) return;
        ApplyDesign(_designs[DesignBox.SelectedIndex]);
        // Remembered so Rename still knows the old name after the box text is edited.
        _renameSource = _designs[DesignBox.SelectedIndex].Name;
    }

    /// <summary>Tuval boyuttan yeni tasarım; kaydetmeden listeye öğe eklenmez.</summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A comma decimal is accepted by swapping it for a dot ("50,5" becomes 50.5). Values that
        // don't parse or are below 10 mm fall back to 50 wide and 30 high.
        if (!double.TryParse(WidthBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w) || w < 10)
            w = 50;
        if (!double.TryParse(HeightBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var h) || h < 10)
            h = 30;
        // With 3 saved designs the name is "Tasarım 4". Save matches by name, so if that name is
        // already taken the stored design of that name is replaced.
        var name = $"Tasarım {_designs.Count + 1}";
        DesignBox.Text = name; // Kaydet adı kutudan okur; seçili tasarımın adı kalmasın.
        ApplyDesign(new LabelDesign(name, w, h, new List<LabelElement>()));
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only a real list entry (a string item) can be deleted; RemoveAll drops every design with
        // that name.
        if (DesignBox.SelectedItem is not string name) return;
        if (MessageBox.Show($"“{name}” silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        _designs.RemoveAll(d => d.Name == name);
        LabelDesignStore.Save(_designs);
        // A null name makes ReloadDesigns try the working design's name and otherwise take the
        // first entry, replacing any unsaved edits.
        ReloadDesigns(null);
    }

    /// <summary>Listeden seçilen tasarımın adını kutuya yazıp Enter veya Ad Ver.</summary>
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        // The selected list entry wins; otherwise the last design chosen from the list is used.
        var old = DesignBox.SelectedItem as string ?? _renameSource;
        if (string.IsNullOrEmpty(old))
        {
            MessageBox.Show("Önce listeden bir tasarım seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var name = (DesignBox.Text ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            MessageBox.Show("Yeni adı kutuya yazın.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Names are compared with ordinal, case-sensitive `==`, both here and in the duplicate
        // check below.
        if (name == old) return;

        if (_designs.Any(d => d.Name == name))
        {
            MessageBox.Show($"“{name}” adı zaten kullanılıyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var idx = _designs.FindIndex(d => d.Name == old);
        if (idx < 0) return;
        // The renamed working copy, including any unsaved element edits, replaces the old entry at
        // the same position, so a rename also saves those edits.
        _design = _design with { Name = name };
        _designs[idx] = _design;
        LabelDesignStore.Save(_designs);
        ReloadDesigns(name);
        _renameSource = name;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Unlike New_Click there is no fallback here; both sizes must parse and be at least 10 mm,
        // or nothing is saved.
        if (!double.TryParse(WidthBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w) || w < 10
            || !double.TryParse(HeightBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var h) || h < 10)
        {
            MessageBox.Show("Geçerli en/boy girin (en az 10 mm).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // El ile yazılan ad önce kutuya yansır — Rename kutusundan okuyan akış
        var name = (DesignBox.Text ?? string.Empty).Trim();
        // An empty box keeps the working design's current name.
        if (name.Length == 0) name = _design.Name;
        var edited = _design with { Name = name, WidthMm = w, HeightMm = h };
        // A matching name is overwritten in place, and a new name is appended. Saving under a
        // typed new name therefore creates a copy and leaves the old entry unchanged.
        var idx = _designs.FindIndex(d => d.Name == name);
        if (idx >= 0) _designs[idx] = edited;
        else _designs.Add(edited);

        LabelDesignStore.Save(_designs);
        // ReloadDesigns then reselects by name and reapplies the saved copy, which also clears the
        // element selection.
        _design = edited;
        RenderPaper();
        ReloadDesigns(name);
        MessageBox.Show($"Tasarım kaydedildi: {name}", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Tüm tasarım kütüphanesini tek JSON olarak dışarı aktar.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "etiket-tasarimlar.json",
                DefaultExt = ".json",
                Filter = "JSON dosyası (*.json)|*.json"
            };
            // ShowDialog returns a nullable bool; cancel and close both stop here.
            if (dlg.ShowDialog() != true) return;

            // Liste dosyasından (disk) oku; ekrandaki tek tasarım değil
            var designs = LabelDesignStore.Load();
            LabelDesignStore.ExportFile(dlg.FileName, designs);
            MessageBox.Show($"Tasarımlar aktarıldı:\n{dlg.FileName}", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure inside the try, dialog included, is logged with the full exception text;
            // the user sees only a generic warning.
            FileLogger.Write("Label", "export-error", ex.ToString());
            MessageBox.Show("Dışarı aktarma başarısız.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>JSON dosyasındaki tasarımları listeye ekle.</summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = ".json",
                Filter = "JSON dosyası (*.json)|*.json"
            };
            if (dlg.ShowDialog() != true) return;

            var incoming = LabelDesignStore.TryLoadFile(dlg.FileName);
            // A null result and an empty list are treated the same.
            if (incoming is null || incoming.Count == 0)
            {
                MessageBox.Show("Dosyada geçerli tasarım bulunamadı.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Diskteki aslının üzerine yaz — açık editör liste kopyası kullanmasın
            var current = LabelDesignStore.Load();
            // How same-named designs are combined is decided inside Merge.
            var merged = LabelDesignStore.Merge(current, incoming);
            LabelDesignStore.Save(merged);

            // Selects the last imported design by name; the working copy is replaced, so unsaved
            // edits are dropped.
            ReloadDesigns(incoming[^1].Name);
            MessageBox.Show($"{incoming.Count} tasarım içeri alındı.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Logged like export failures, under a separate event name.
            FileLogger.Write("Label", "import-error", ex.ToString());
            MessageBox.Show("İçeri alma başarısız.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Toolbox_Click(object sender, RoutedEventArgs e)
    {
        // The kind comes from the toolbox button's Tag set in the constructor.
        if (sender is not Button b || b.Tag is not string kind) return;
        var items = _design.Elements.ToList();
        // Each new element starts at (2, 2) mm and is 7 mm high. Its width is the label width
        // minus 4, capped at 30: a 20 mm label gives 16, a 50 mm label gives 30. "Fiyat" gets font
        // size 16 and every other kind gets 11.
        items.Add(new LabelElement(kind, 2, 2, Math.Min(_design.WidthMm - 4, 30), 7,
            kind == "Fiyat" ? 16 : 11, "Left", null, 0));
        _design = _design with { Elements = items };
        // The new element becomes selected, so its resize thumbs appear at once.
        _selected = items.Count - 1;
        RenderPaper();
        ShowProps();
    }

    private void RenderPaper()
    {
        // A full rebuild; every box and thumb is recreated, so references to earlier children go
        // stale.
        Paper.Children.Clear();
        Paper.Width = _design.WidthMm * Scale;
        Paper.Height = _design.HeightMm * Scale;

        // Arka plan: örnek verilerle bitmiş etiket
        var host = new VisualHost(LabelDesignRenderer.Render(_sample, _design, DateTime.Today),
            LabelDesignRenderer.MmToPx(_design.WidthMm), LabelDesignRenderer.MmToPx(_design.HeightMm))
        {
            RenderTransform = new ScaleTransform(Scale / (96.0 / 25.4), Scale / (96.0 / 25.4))
        };
        // The renderer works in its own pixel units, and the scale factor is Scale divided by
        // 96/25.4 (about 3.78 px per mm). That is roughly 1.058, which lines the preview up with
        // the canvas's 4 px per mm.
        Paper.Children.Add(host);

        for (int i = 0; i < _design.Elements.Count; i++)
        {
            // Normalized only for drawing; the stored element is not replaced here.
            var el = _design.Elements[i].Normalized(_design.WidthMm, _design.HeightMm);
            // An int Tag marks an element box and a tuple Tag marks a thumb; the mouse handlers
            // tell them apart by Tag type.
            var box = new Border
            {
                Width = el.Width * Scale,
                Height = el.Height * Scale,
                BorderBrush = new SolidColorBrush(i == _selected ? Color.FromRgb(0xEF, 0x6C, 0x00) : Color.FromRgb(0x15, 0x65, 0xC0)),
                BorderThickness = new Thickness(i == _selected ? 2 : 1),
                Background = new SolidColorBrush(Color.FromArgb(24, 0x15, 0x65, 0xC0)),
                Tag = i,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Rotates about the box centre, the same centre used by PlaceThumb and ToLocalMm, so
            // the drawn box and the hit math agree.
            if (el.Rotation != 0) box.RenderTransform = new RotateTransform(el.Rotation, el.Width * Scale / 2, el.Height * Scale / 2);
            var label = new TextBlock { Text = el.Kind, FontSize = 9, Foreground = new SolidColorBrush(Colors.Black), Background = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)), Padding = new Thickness(2, 0, 2, 0) };
            box.Child = label;
            Canvas.SetLeft(box, el.X * Scale);
            Canvas.SetTop(box, el.Y * Scale);
            box.MouseLeftButtonDown += Box_Down;
            Paper.Children.Add(box);

            // Seçili öğede boyutlandırma toplarını çiz
            if (i == _selected) AddResizeThumbs(el);
        }
    }

    private void AddResizeThumbs(LabelElement el)
    {
        foreach (var (name, _, _, cursor) in ResizeHandles)
        {
            // The tuple Tag pairs the element index with the handle name; Thumb_Down and
            // UpdateResizeVisuals read it.
            var thumb = new Border
            {
                Width = 12, Height = 12,
                Background = new SolidColorBrush(Colors.Orange),
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(1),
                Cursor = cursor,
                Tag = Tuple.Create(_selected, name)
            };
            PlaceThumb(thumb, name, el);
            thumb.MouseLeftButtonDown += Thumb_Down;
            Paper.Children.Add(thumb);
        }
    }

    /// <summary>Bir tutamacı öğe dönüklüğünü hesaba katarak kâğıt üzerindeki yerine koyar.</summary>
    private void PlaceThumb(Border thumb, string name, LabelElement el)
    {
        // The handle name always comes from ResizeHandles, so the lookup finds a match.
        var (_, fx, fy, _) = ResizeHandles.First(h => h.Name == name);
        // For SE on a 30x7 mm element the local point is (120, 28) px before rotation.
        var w = el.Width * Scale;
        var h = el.Height * Scale;

        // Öğe yerel koordinatındaki nokta...
        var local = new Point(fx * w, fy * h);
        // ...dönüklük uygulanmışını öğenin merkezine göre bulur.
        var p = new RotateTransform(el.Rotation, w / 2, h / 2).Transform(local);

        // Subtracting 6 centres the 12 px thumb on the computed point.
        Canvas.SetLeft(thumb, el.X * Scale + p.X - 6);
        Canvas.SetTop(thumb, el.Y * Scale + p.Y - 6);
    }

    /// <summary>Kâğıt üzerindeki (ölçekli) noktayı, seçili öğenin yerel mm koordinatına çevirir.</summary>
    private static Point ToLocalMm(Point paperPos, LabelElement el)
    {
        // Öğenin yerel köşesi
        var left = el.X * Scale;
        // Reverses PlaceThumb's steps: subtract the box corner, undo the rotation about the
        // centre, divide by Scale. At rotation 0 with X = Y = 2 mm, paper point (20, 12) px gives
        // rel (12, 4) and returns (3, 1) mm.
        var top = el.Y * Scale;
        var w = el.Width * Scale;
        var h = el.Height * Scale;

        // Kâğıt üzerindeki göreli nokta...
        var rel = new Point(paperPos.X - left, paperPos.Y - top);

        // ...öğenin dönüklüğünü tersine çeviriyoruz (merkez etrafında).
        var rot = new RotateTransform(el.Rotation, w / 2, h / 2).Value;
        // A pure rotation matrix can always be inverted.
        rot.Invert();
        var unrotated = rot.Transform(rel);

        // mm'ye döndür.
        return new Point(unrotated.X / Scale, unrotated.Y / Scale);
    }

    private void Thumb_Down(object sender, MouseButtonEventArgs e)
    {
        // Any other sender or Tag shape is ignored.
        if (sender is not Border b || b.Tag is not Tuple<int, string> tag) return;
        _selected = tag.Item1;
        _resizeHandle = tag.Item2;
        _dragging = false;

        // Normalized and written back so the resize starts from the same values that are drawn.
        _resizeOrig = _design.Elements[_selected].Normalized(_design.WidthMm, _design.HeightMm);
        _design.Elements[_selected] = _resizeOrig;
        // The grab point in the element's own mm frame; Paper_Move measures deltas from here.
        _resizeStartMm = ToLocalMm(e.GetPosition(Paper), _resizeOrig);

        // RenderPaper removes the clicked thumb (`sender`), so the loop below finds its
        // replacement by tag and captures the mouse on it so move events keep arriving.
        RenderPaper();
        ShowProps();

        // Yakalanan tutamacı bul
        foreach (var child in Paper.Children.OfType<Border>())
        {
            if (child.Tag is Tuple<int, string> t && t.Item1 == _selected && t.Item2 == _resizeHandle)
            { child.CaptureMouse(); break; }
        }
        // Stops the click from bubbling further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// Updates the existing box and thumbs in place instead of calling RenderPaper, so the thumb
    /// holding mouse capture stays on the canvas during a resize.
    /// </summary>
    private void UpdateResizeVisuals()
    {
        if (_selected < 0 || _selected >= _design.Elements.Count) return;
        var el = _design.Elements[_selected];
        var w = el.Width * Scale;
        var h = el.Height * Scale;

        foreach (var child in Paper.Children.OfType<Border>())
        {
            // Öğenin kendisi
            if (child.Tag is int idx && idx == _selected && child.Child is TextBlock)
            {
                child.Width = w;
                child.Height = h;
                Canvas.SetLeft(child, el.X * Scale);
                Canvas.SetTop(child, el.Y * Scale);
                child.RenderTransform = el.Rotation == 0 ? null : new RotateTransform(el.Rotation, w / 2, h / 2);
                continue;
            }
            // Tutamaçlar
            if (child.Tag is Tuple<int, string> t && t.Item1 == _selected)
                PlaceThumb(child, t.Item2, el);
        }
    }

    private void Box_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not int idx) return;
        _selected = idx;
        _resizeHandle = null;
        _resizeOrig = null;
        // Normalized before the grab offset is measured so the drag starts from drawn values.
        _design.Elements[idx] = _design.Elements[idx].Normalized(_design.WidthMm, _design.HeightMm);
        _dragging = true;
        var p = e.GetPosition(Paper);
        var el = _design.Elements[idx];
        // The offset from the element's top-left corner to the pointer. A click at (40, 20) px on
        // an element at (5, 3) mm gives (20, 8) px, which reaches DragMove as (5, 2) mm.
        _dragOffset = new Point(p.X - el.X * Scale, p.Y - el.Y * Scale);
        // RenderPaper below replaces this box, so capture is then moved to the new box with the
        // same index.
        b.CaptureMouse();
        RenderPaper();
        ShowProps();
        foreach (var child in Paper.Children.OfType<Border>())
        {
            if (child.Tag is int i && i == idx)
            {
                child.CaptureMouse();
                break;
            }
        }

        e.Handled = true;
    }

    private void Paper_Move(object sender, MouseEventArgs e)
    {
        // If the button was released without an up event reaching Paper, the first move ends the
        // gesture.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragging = false;
            _resizeHandle = null;
            return;
        }

        // Boyutlandırma: sabit kökene göre delta
        if (_resizeHandle is not null && _resizeOrig is not null && _selected >= 0 && _selected < _design.Elements.Count)
        {
            var p = ToLocalMm(e.GetPosition(Paper), _resizeOrig);
            // The pointer is mapped into the original element's frame. If it moves 3 mm to the
            // right there, Resize receives dx = 3 for the grabbed handle.
            var resized = LabelElement.Resize(_resizeOrig, _resizeHandle,
                p.X - _resizeStartMm.X, p.Y - _resizeStartMm.Y,
                _design.WidthMm, _design.HeightMm);
            // FitInside runs after Resize on every move event.
            _design.Elements[_selected] = LabelElement.FitInside(resized, _design.WidthMm, _design.HeightMm);
            UpdateResizeVisuals();
            ShowProps();
            return;
        }

        // Only the selected box is moved while dragging; its thumbs stay where they were until
        // Paper_Up redraws.
        if (!_dragging || _selected < 0 || _selected >= _design.Elements.Count) return;
        var pos = e.GetPosition(Paper);
        _design.Elements[_selected] = LabelElement.DragMove(
            _design.Elements[_selected],
            pos.X / Scale,
            pos.Y / Scale,
            _dragOffset.X / Scale,
            _dragOffset.Y / Scale,
            _design.WidthMm,
            _design.HeightMm);

        var moved = _design.Elements[_selected];
        foreach (var child in Paper.Children.OfType<Border>())
        {
            if (child.Tag is int idx && idx == _selected)
            {
                Canvas.SetLeft(child, moved.X * Scale);
                Canvas.SetTop(child, moved.Y * Scale);
                break;
            }
        }
        ShowProps();
    }

    private void Paper_Up(object sender, MouseButtonEventArgs e)
    {
        // A mouse-up with no gesture in progress changes nothing.
        if (!_dragging && _resizeHandle is null) return;
        _dragging = false;
        _resizeHandle = null;
        _resizeOrig = null;
        // Releases capture from whichever box or thumb held it, then redraws so the thumbs follow
        // the final position.
        Mouse.Capture(null);
        RenderPaper();
        ShowProps();
    }

    private void ShowProps()
    {
        // With no selection every text field and the rotation choice are cleared; the alignment
        // choice keeps its last value.
        if (_selected < 0 || _selected >= _design.Elements.Count)
        {
            PropTitle.Text = "Öğe seçilmedi";
            PropX.Text = PropY.Text = PropW.Text = PropH.Text = PropFont.Text = PropText.Text = string.Empty;
            PropRotate.SelectedIndex = -1;
            return;
        }
        var el = _design.Elements[_selected];
        PropTitle.Text = el.Kind;
        PropX.Text = el.X.ToString(CultureInfo.InvariantCulture);
        PropY.Text = el.Y.ToString(CultureInfo.InvariantCulture);
        PropW.Text = el.Width.ToString(CultureInfo.InvariantCulture);
        PropH.Text = el.Height.ToString(CultureInfo.InvariantCulture);
        PropFont.Text = el.FontSize.ToString(CultureInfo.InvariantCulture);
        PropAlign.SelectedItem = el.Align;
        // The cast drops fractions, so 90.0 shows as "90" and matches the list entry.
        PropRotate.SelectedItem = ((int)el.Rotation).ToString(CultureInfo.InvariantCulture);
        PropText.Text = el.Text ?? string.Empty;
    }

    private void PropApply_Click(object sender, RoutedEventArgs e)
    {
        // Accepts comma decimals; a field that doesn't parse keeps the element's current value.
        double Num(TextBox box, double fallback) => double.TryParse(box.Text.Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        if (_selected < 0 || _selected >= _design.Elements.Count) return;
        var el = _design.Elements[_selected];
        // Rotation comes from the list only when an entry is selected; otherwise the old angle is
        // kept.
        var rot = PropRotate.SelectedItem is string rs && double.TryParse(rs, NumberStyles.Number, CultureInfo.InvariantCulture, out var rv)
            ? rv : el.Rotation;
        _design.Elements[_selected] = (el with
        {
            X = Num(PropX, el.X),
            Y = Num(PropY, el.Y),
            Width = Num(PropW, el.Width),
            Height = Num(PropH, el.Height),
            FontSize = Num(PropFont, el.FontSize),
            Align = PropAlign.SelectedItem as string ?? el.Align,
            Text = PropText.Text,
            Rotation = rot
        }).Normalized(_design.WidthMm, _design.HeightMm);
        // Normalization runs first, then FitInside keeps the element within the label.
        _design.Elements[_selected] = LabelElement.FitInside(
            _design.Elements[_selected], _design.WidthMm, _design.HeightMm);
        RenderPaper();
        ShowProps();
    }

    private void PropDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected < 0 || _selected >= _design.Elements.Count) return;
        // Later elements shift down one index; the full redraw rebuilds every Tag so the indexes
        // stay consistent.
        _design.Elements.RemoveAt(_selected);
        _selected = -1;
        RenderPaper();
        ShowProps();
    }
}
