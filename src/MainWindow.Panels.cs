/*
 * Builds the right-hand panels and keeps them in step with the shared ToolState and the selected
 * objects. Panel controls write through ChangeStyle, SetPaint and SetOpacity, which first update
 * the tool's current style and then the selection via EditSelection, either as one undo step or as
 * a live change between BeginLive and EndLive. RefreshPanels goes the other way, copying the first
 * styled object into the controls while _refreshingPanels stops their handlers from writing back.
 * The same partial class also rebuilds the layers panel and the recent-files menu, previews fonts
 * by undoing the previous preview when a serialized snapshot still matches, and saves PNG
 * snapshots of the open windows.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VectorEdit.Core;
using GradientStop = VectorEdit.Core.GradientStop;
using Style = VectorEdit.Core.Style;

namespace VectorEdit.App;

// Pravé panely (vlastnosti, vzorky, vrstvy), nedávné soubory, náhled písma a snímky licenčního toku.
public partial class MainWindow
{
    /// <summary>Dokument hned po posledním náhledu písma; je-li stále takový, další náhled ten krok vrátí.</summary>
    private string? _fontAfter;

    // ---------------------------------------------------------------- panel Vlastnosti ---

    /// <summary>Tlačítka a segmenty panelů, napojení výběru barvy, přechodu, tahu a krytí; vzorky.</summary>
    private void BuildPanelButtons()
    {
        FillTargetSeg.Checked += (_, _) => SetTarget(PaintTarget.Fill);
        StrokeTargetSeg.Checked += (_, _) => SetTarget(PaintTarget.Stroke);
        TargetHost.Children.Add(MakePanelIconButton("M7 3 L2 8 L7 13 V9.5 H18 V6.5 H7 Z M17 11 L22 16 L17 21 V17.5 H6 V14.5 H17 Z",
            "Prohodit výplň a tah (Shift+X)", () => SwapPaints_Click(this, new RoutedEventArgs())));
        string[] kinds = ["Žádná", "Barva", "Lineární", "Radiální"];
        for (int i = 0; i < kinds.Length; i++)
        {
            // The segment index is cast to PaintKind, so the labels must follow the first four
            // enum values in order; RefreshPanels relies on the same index.
            var k = (PaintKind)i;
            _paintKindSegs.Add(MakeSegment(kinds[i], false, () => SetPaint(p => ToKind(p, k))));
            PaintKindHost.Children.Add(_paintKindSegs[i]);
        }
        string[] caps = ["Rovné", "Kulaté", "Hranaté"];
        for (int i = 0; i < caps.Length; i++)
        {
            // Same index-to-enum mapping for LineCap.
            var cap = (LineCap)i;
            _capToggles.Add(MakeSegment(caps[i], false, () => ChangeStyle(s => s.StrokeStyle.Cap = cap)));
            CapHost.Children.Add(_capToggles[i]);
        }
        DashCombo.ItemsSource = DashPresets.Select(d => d.name).ToList();
        DashCombo.SelectionChanged += (_, _) =>
        {
            // Index -1 (no matching preset) is ignored; the spread copies the pattern so the style
            // doesn't share the preset's array.
            if (DashCombo.SelectedIndex >= 0) ChangeStyle(s => s.StrokeStyle.Dashes = [.. DashPresets[DashCombo.SelectedIndex].pattern]);
        };
        // Combo indices map directly to LineEnding and WidthProfile values.
        ArrowStartCombo.SelectionChanged += (_, _) => ChangeStyle(s => s.StrokeStyle.ArrowStart = (LineEnding)ArrowStartCombo.SelectedIndex);
        ArrowEndCombo.SelectionChanged += (_, _) => ChangeStyle(s => s.StrokeStyle.ArrowEnd = (LineEnding)ArrowEndCombo.SelectedIndex);
        ProfileCombo.SelectionChanged += (_, _) => ChangeStyle(s => s.StrokeStyle.Profile = (WidthProfile)ProfileCombo.SelectedIndex);
        // Widths are rounded to one decimal, e.g. 2.46 becomes 2.5.
        StrokeWidthSlider.ValueChanged += (_, e) => ChangeStyle(s => s.StrokeStyle.Width = Math.Round(e.NewValue, 1));
        // The slider works in percent; 75 becomes opacity 0.75.
        OpacitySlider.ValueChanged += (_, e) => SetOpacity(e.NewValue / 100);
        // Tažení posuvníku, barvy nebo zarážky je jediný krok zpět.
        foreach (var sl in new[] { StrokeWidthSlider, OpacitySlider })
        {
            // Registered with handledEventsToo, so they still run when the Slider has already
            // handled its thumb's drag events.
            sl.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => BeginLive()), true);
            sl.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => EndLive()), true);
        }
        MainColorPicker.ColorChanged += ApplyColor;
        MainColorPicker.DragStarted += BeginLive;
        MainColorPicker.DragCompleted += EndLive;
        MainGradientBar.DragStarted += BeginLive;
        MainGradientBar.DragCompleted += EndLive;
        // The stops are copied into a clone, so the paint never shares the bar's list.
        MainGradientBar.StopsChanged += () => SetPaint(p => { var q = p.Clone(); q.Stops = CloneStops(MainGradientBar.Stops); return q; });
        // A null stop means none is selected, and the picker keeps its colour.
        MainGradientBar.SelectedStopChanged += s => { if (s != null) MainColorPicker.Color = s.Color; };
        BuildSwatchesPanel();
    }

    private Button MakePanelIconButton(string icon, string tip, Action onClick)
    {
        var b = new Button { Width = 26, Height = 24, Content = Icons.Make(icon, 16), ToolTip = tip, Margin = new Thickness(0, 0, 4, 0) };
        b.SetResourceReference(StyleProperty, "IconButton");
        // The icon-only button gets its tooltip as its accessible name.
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Panely podle prvního vybraného objektu (bez výběru podle nástroje); nic nepřepisuje zpět.</summary>
    private void RefreshPanels()
    {
        // Also skipped during a live drag, so the controls being dragged aren't reset mid-drag.
        if (_refreshingPanels || _styleInteractive) return;
        _refreshingPanels = true;
        var ts = ToolState.Shared;
        // Texts contribute only a fill; with no styled selection the tool's current style is
        // shown.
        var st = Styled().FirstOrDefault() switch
        {
            PathNode p => p.Style,
            TextNode t => new Style { Fill = t.Fill },
            _ => new Style { Fill = ts.CurrentFill, Stroke = ts.CurrentStroke, StrokeStyle = ts.CurrentStrokeStyle }
        };
        bool fill = ts.ActiveTarget == PaintTarget.Fill;
        (fill ? FillTargetSeg : StrokeTargetSeg).IsChecked = true;
        var paint = fill ? st.Fill : st.Stroke;
        // A paint kind without a segment, such as Pattern, leaves all segments unchecked.
        for (int i = 0; i < _paintKindSegs.Count; i++) _paintKindSegs[i].IsChecked = (int)paint.Kind == i;
        bool grad = paint.Kind is PaintKind.LinearGradient or PaintKind.RadialGradient;
        MainGradientBar.Visibility = grad ? Visibility.Visible : Visibility.Collapsed;
        // Pruh přechodu nastaví výběru barvy barvu vybrané zarážky.
        if (grad) MainGradientBar.Stops = CloneStops(paint.Stops);
        else if (paint.IsVisible) MainColorPicker.Color = paint.Color;
        var ss = st.StrokeStyle;
        StrokeWidthSlider.Value = ss.Width;
        for (int i = 0; i < _capToggles.Count; i++) _capToggles[i].IsChecked = (int)ss.Cap == i;
        // Custom dashes matching no preset give -1, an empty combo.
        DashCombo.SelectedIndex = Array.FindIndex(DashPresets, d => d.pattern.SequenceEqual(ss.Dashes));
        ArrowStartCombo.SelectedIndex = (int)ss.ArrowStart;
        ArrowEndCombo.SelectedIndex = (int)ss.ArrowEnd;
        ProfileCombo.SelectedIndex = (int)ss.Profile;
        // Opacity comes from the first selected node of any kind, not only styled ones; with no
        // selection the slider is disabled and shows 100.
        var sel = CurrentEditor?.SelectedNodes().FirstOrDefault();
        OpacitySlider.IsEnabled = sel != null;
        OpacitySlider.Value = (sel?.Opacity ?? 1) * 100;
        _refreshingPanels = false;
    }

    private void SetTarget(PaintTarget t)
    {
        // Ignores the IsChecked assignment RefreshPanels makes, so refreshing doesn't write back.
        if (_refreshingPanels) return;
        ToolState.Shared.ActiveTarget = t;
        ToolState.Shared.RaiseStyleChanged();
    }

    // Odemčené cesty a texty ve výběru, i vnořené ve skupinách.
    private List<SceneNode> Styled() => CurrentEditor?.SelectedNodes().SelectMany(n => n.SelfAndDescendants())
        .Where(n => !n.Locked && n is PathNode or TextNode).Distinct().ToList() ?? [];

    /// <summary>Změna stylu nástroje a vybraných cest (texty mají jen výplň); bez výběru jen nástroj.</summary>
    private void ChangeStyle(Action<Style> change, bool texts = true)
    {
        if (_refreshingPanels) return;
        var ts = ToolState.Shared;
        // The change is applied to a copy of the tool style first, so new objects use it even when
        // nothing is selected.
        var tool = new Style { Fill = ts.CurrentFill, Stroke = ts.CurrentStroke, StrokeStyle = ts.CurrentStrokeStyle };
        change(tool);
        (ts.CurrentFill, ts.CurrentStroke, ts.CurrentStrokeStyle) = (tool.Fill, tool.Stroke, tool.StrokeStyle);
        var nodes = Styled();
        // Without styled nodes only the tool changes and listeners are notified.
        if (nodes.Count == 0) { ts.RaiseStyleChanged(); return; }
        // A path's own Style is changed; a text gets a temporary Style holding only its fill, so
        // stroke changes don't affect it.
        EditSelection(() =>
        {
            foreach (var n in nodes)
                if (n is PathNode p) change(p.Style);
                else if (texts && n is TextNode t) { var s = new Style { Fill = t.Fill }; change(s); t.Fill = s.Fill; }
        });
    }

    /// <summary>Nová malba cíle (výplň nebo tah) z původní; make vrací vždy nový objekt.</summary>
    private void SetPaint(Func<Paint, Paint> make) => ChangeStyle(s =>
    {
        // The active target picks whether fill or stroke is rebuilt.
        if (ToolState.Shared.ActiveTarget == PaintTarget.Fill) s.Fill = make(s.Fill); else s.Stroke = make(s.Stroke);
    });

    /// <summary>Úprava výběru: během tažení v panelu živě bez kroku (ten zapíše EndLive), jinak jako krok zpět — jen když něco změnila
    /// (opuštění pole hex nebo stejný vzorek dokument neoznačí jako změněný).</summary>
    private void EditSelection(Action apply)
    {
        var ed = CurrentEditor!;
        // During a live drag there is no step, only a change notification; the step is recorded by
        // EndLive.
        if (_styleInteractive) { apply(); ed.RaiseChanged(); }
        else { ed.BeginPreview(); apply(); ed.EndPreview(); RefreshPanels(); }
    }

    private void BeginLive() { _styleInteractive = true; CurrentEditor?.BeginPreview(); }
    /// <summary>
    /// The flag is cleared first, because RefreshPanels does nothing while it is set.
    /// </summary>
    private void EndLive() { _styleInteractive = false; CurrentEditor?.EndPreview(); RefreshPanels(); }

    /// <summary>Barva z výběru barvy nebo vzorku: vybraná zarážka přechodu, barva vzorku, jinak plná barva.</summary>
    private void ApplyColor(Rgba c)
    {
        // A selected stop is recoloured through the bar, whose StopsChanged then goes through
        // SetPaint; a pattern keeps its pattern and takes the colour, any other kind becomes
        // solid.
        if (MainGradientBar.Visibility == Visibility.Visible && MainGradientBar.SelectedStop != null) MainGradientBar.SetSelectedColor(c);
        else SetPaint(p => { var q = p.Kind == PaintKind.Pattern ? p.Clone() : Paint.Solid(c); q.Color = c; return q; });
    }

    /// <summary>Jiný druh malby; přechod si ponechá dosavadní zarážky, nový začíná aktuální barvou.</summary>
    private Paint ToKind(Paint p, PaintKind k)
    {
        // Same kind: an unchanged copy, since make must return a new object.
        if (p.Kind == k) return p.Clone();
        var c = MainColorPicker.Color;
        var q = k switch
        {
            PaintKind.None => Paint.None(), PaintKind.Solid => Paint.Solid(c),
            PaintKind.LinearGradient => Paint.Linear(c, Rgba.White), _ => Paint.Radial(c, Rgba.White)
        };
        // Gradient kinds keep at least two existing stops; example: solid red to linear gives red
        // to white, a three-stop linear to radial keeps its three stops.
        if (k > PaintKind.Solid && p.Stops.Count > 1) q.Stops = CloneStops(p.Stops);
        return q;
    }

    /// <summary>
    /// Each stop is recreated, so the returned list shares no stop objects with the source.
    /// </summary>
    private static List<GradientStop> CloneStops(List<GradientStop> s) => s.ConvertAll(x => new GradientStop(x.Offset, x.Color));

    private void SetOpacity(double v)
    {
        var ns = CurrentEditor?.SelectedNodes() ?? [];
        // Uses the selected nodes themselves rather than Styled, so a group gets its own opacity
        // instead of its children.
        if (!_refreshingPanels && ns.Count > 0) EditSelection(() => ns.ForEach(n => n.Opacity = v));
    }

    private void SwapPaints_Click(object sender, RoutedEventArgs e) =>
        ChangeStyle(s => (s.Fill, s.Stroke) = (s.Stroke, s.Fill), texts: false);

    /// <summary>Výchozí a vlastní vzorky; klik barvu použije jako z výběru barvy.</summary>
    private void BuildSwatchesPanel()
    {
        // Clearing first lets the panel be rebuilt after the user swatch list changes.
        SwatchesPanel.Children.Clear();
        foreach (var hex in DefaultSwatches.Concat(AppSettings.Current.UserSwatches))
        {
            // Invalid hex strings are skipped without notice.
            if (!Rgba.TryParseHex(hex, out var c)) continue;
            var b = new Button { Width = 18, Height = 18, Padding = new Thickness(0), Margin = new Thickness(0, 0, 3, 3), ToolTip = hex, Background = new SolidColorBrush(c.ToWpf()) };
            b.Click += (_, _) => { MainColorPicker.Color = c; ApplyColor(c); };
            SwatchesPanel.Children.Add(b);
        }
    }

    // ---------------------------------------------------------------- panel Vrstvy ---

    private void RefreshLayersPanel() { if (!_styleInteractive) RebuildLayers(); }

    private void RebuildLayers()
    {
        if (CurrentEditor is { } ed) BuildLayersPanel(ed.ActiveLayer);
        else LayersPanel.Children.Clear();
    }

    /// <summary>Vrstvy (horní nahoře) s řádky objektů; zvýrazní vrstvu layer, dvojklik na název ji přejmenuje.</summary>
    private void BuildLayersPanel(Layer layer)
    {
        LayersPanel.Children.Clear();
        var ed = CurrentEditor;
        if (ed == null) return;
        // Reversed, so the last layer in the list is shown first.
        foreach (var l in Enumerable.Reverse(ed.Doc.Layers))
        {
            // Label treats "_" as an access-key marker, so it is doubled to show literally.
            var name = new Label { Content = l.Name.Replace("_", "__"), Padding = new Thickness(0), FontWeight = FontWeights.SemiBold };
            var head = new Border
            {
                Child = new DockPanel { Children = { name } }, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 4, 0, 2),
                CornerRadius = new CornerRadius(4), ToolTip = "Dvojklik = přejmenovat vrstvu"
            };
            // A resource reference, so the highlight follows theme changes.
            if (l == layer) head.SetResourceReference(Border.BackgroundProperty, "Bg3");
            // Dvojklik označí za vyřízený, jinak by ScrollViewer panelu vzal fokus novému poli.
            head.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { StartLayerRename(l, name); e.Handled = true; } };
            LayersPanel.Children.Add(head);
            // Objects in reverse too, with the top-level rows indented 8.
            foreach (var n in Enumerable.Reverse(l.Nodes)) AddNodeRows(ed, n, 8);
        }
    }

    private void AddNodeRows(Editor ed, SceneNode n, double indent)
    {
        LayersPanel.Children.Add(MakeNodeRow(ed, n, indent));
        // Each group level adds 12 to the indent; children are also listed in reverse.
        if (n is GroupNode g) foreach (var c in Enumerable.Reverse(g.Children)) AddNodeRows(ed, c, indent + 12);
    }

    // ---------------------------------------------------------------- nedávné soubory ---

    private void RefreshRecentMenu()
    {
        RecentMenu.Items.Clear();
        foreach (var path in AppSettings.Current.RecentFiles)
        {
            // Same underscore doubling as in the layers panel, for menu headers.
            var mi = new MenuItem { Header = Path.GetFileName(path).Replace("_", "__"), ToolTip = path };
            mi.Click += (_, _) => OpenDocumentFile(path);
            RecentMenu.Items.Add(mi);
        }
        // An empty list disables the menu.
        RecentMenu.IsEnabled = RecentMenu.Items.Count > 0;
    }

    // ---------------------------------------------------------------- text: náhled písma, B/I ---

    /// <summary>Živý náhled písma na vybraných textech; celé procházení seznamem je jediný krok zpět.</summary>
    private void PreviewFont(string? family)
    {
        var ed = CurrentEditor;
        // Works only with a text in the selection, including texts inside groups.
        if (ed == null || family == null || !ed.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).OfType<TextNode>().Any()) return;
        // An unchanged snapshot means nothing else was edited since the last preview, so Undo
        // removes it; browsing three fonts leaves one "Písmo" step.
        if (_fontAfter == DocIO.Serialize(ed.Doc)) ed.Undo();
        ApplyToSelectedText("Písmo", t => t.FontFamily = family, quiet: true);
        _fontAfter = DocIO.Serialize(ed.Doc);
    }

    /// <summary>Vrátí písmo před náhledem, pokud je náhled stále posledním krokem.</summary>
    private void RevertFontPreview()
    {
        // If another edit came after the preview, the snapshot differs and nothing is undone.
        if (CurrentEditor is { } ed && _fontAfter == DocIO.Serialize(ed.Doc)) ed.Undo();
        _fontAfter = null;
    }

    private void ApplyStyleToSelection()
    {
        var t = ToolState.Shared;
        // Copies the tool's current bold and italic flags to the selected texts.
        ApplyToSelectedText("Styl písma", x => { x.Bold = t.Bold; x.Italic = t.Italic; });
    }

    // ---------------------------------------------------------------- snímky (--trialshot) ---

    /// <summary>Složka snímků, kterou dostal TrialShot.</summary>
    private string _shotDir = "";

    /// <summary>PNG všech otevřených oken programu na jejich místech (hlavní okno a dialogy nad ním) do složky z TrialShot.</summary>
    private void Shot(string fileName)
    {
        var wins = Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible).ToList();
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            foreach (var w in wins)
            {
                // Forces a layout pass so the sizes read below are current.
                w.UpdateLayout();
                // Sizes are rounded up; 96 dpi makes one pixel per device-independent unit.
                var r = new RenderTargetBitmap((int)Math.Ceiling(w.ActualWidth), (int)Math.Ceiling(w.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                r.Render(w);
                // Each window is drawn at its offset from the main window's top-left corner.
                dc.DrawImage(r, new Rect(w.Left - Left, w.Top - Top, r.Width, r.Height));
            }
        // The canvas is sized from the right and bottom of all drawn windows.
        var all = new RenderTargetBitmap((int)Math.Ceiling(dv.ContentBounds.Right), (int)Math.Ceiling(dv.ContentBounds.Bottom), 96, 96, PixelFormats.Pbgra32);
        all.Render(dv);
        // The file goes into _shotDir under the given name.
        File.WriteAllBytes(Path.Combine(_shotDir, fileName), PngBytes(all));
    }
}
