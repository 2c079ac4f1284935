using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>Plátno dokumentu: vykreslení, pohled (zoom/posun), vodítka a pero; ostatní nástroje jsou v CanvasView.Tools.cs.</summary>
public sealed partial class CanvasView : FrameworkElement
{
    private readonly Editor _ed;
    private double _zoom = 1;
    private Vector _pan;              // obrazovka = dokument * _zoom + _pan
    private bool _fitted, _panning, _outline;
    private Point _downS, _lastS;     // pozice myši (obrazovka) při stisku a při posledním pohybu
    private Drawing? _art;            // vykreslený dokument v souřadnicích dokumentu; null = sestavit znovu
    private bool? _guideH;            // tažené vodítko z pravítka (true = vodorovné)
    private double _guidePos;
    private bool _guideIn;
    private Brush _acc = null!;       // barva zvýraznění a její pero, nastaví každý OnRender
    private Pen _accPen = null!;

    /// <summary>Text do stavového řádku.</summary>
    public Action<string>? Status { get; set; }
    /// <summary>Zoom nebo posun (nastavuje hlavní okno).</summary>
    public Action? ViewChanged { get; set; }
    /// <summary>Plátno (artboard) změnilo velikost tažením.</summary>
    public Action? ArtboardResized { get; set; }
    /// <summary>Zoom nebo posun — pro pravítka (ViewChanged přepisuje hlavní okno).</summary>
    internal event Action? ViewMoved;

    public double Zoom => _zoom;
    /// <summary>
    /// Dropping _art makes the next render rebuild the drawing in the new mode.
    /// </summary>
    public bool OutlineMode { get => _outline; set { _outline = value; _art = null; } }

    public CanvasView(Editor editor)
    {
        _ed = editor;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        _ed.Changed += Redraw;
        _ed.SelectionChanged += InvalidateVisual;
        UpdateCursor();
    }

    // --- Pohled -------------------------------------------------------------

    public Vec2 ScreenToDoc(Point p) => new((p.X - _pan.X) / _zoom, (p.Y - _pan.Y) / _zoom);
    public Point DocToScreen(Vec2 v) => new(v.X * _zoom + _pan.X, v.Y * _zoom + _pan.Y);

    private Point Middle => new(ActualWidth / 2, ActualHeight / 2);
    public void ZoomIn() => ZoomBy(1.25, Middle);
    public void ZoomOut() => ZoomBy(0.8, Middle);
    /// <summary>
    /// A factor of 1/_zoom lands on zoom 1 around the view center.
    /// </summary>
    public void ZoomTo100() => ZoomBy(1 / _zoom, Middle);

    /// <summary>Aktivní plátno celé do okna; před prvním rozvržením se provede při něm.</summary>
    public void ZoomToFit()
    {
        double w = ActualWidth, h = ActualHeight;
        // Before layout the size is 0. Returning here leaves _fitted false, so the first
        // OnRenderSizeChanged does the fit.
        if (w < 1 || h < 1) return;
        var r = _ed.Doc.ActiveBoard.Rect;
        // The 60 px leaves a 30 px margin on each side, and zoom stays within 0.05 to 64. Example:
        // a 1000×800 view and an 800×600 board give min(940/800, 740/600) = 1.175.
        _zoom = Math.Clamp(Math.Min((w - 60) / r.Width, (h - 60) / r.Height), 0.05, 64);
        _pan = new Vector(w / 2 - r.Center.X * _zoom, h / 2 - r.Center.Y * _zoom);
        _fitted = true;
        ViewUpdated();
    }

    /// <summary>Zoom o faktor tak, aby bod dokumentu pod <paramref name="at"/> zůstal na místě.</summary>
    private void ZoomBy(double f, Point at)
    {
        // The document point is taken with the old zoom, then pan is solved so that point maps
        // back to at. Example: at (100,100), zoom 1 and pan 0 give d (100,100); with f 2, zoom
        // becomes 2 and pan (-100,-100), so d still lands on (100,100).
        var d = ScreenToDoc(at);
        _zoom = Math.Clamp(_zoom * f, 0.05, 64);
        _pan = new Vector(at.X - d.X * _zoom, at.Y - d.Y * _zoom);
        ViewUpdated();
    }

    private void PanBy(Vector v) { _pan += v; ViewUpdated(); }

    private void ViewUpdated() { InvalidateVisual(); ViewChanged?.Invoke(); ViewMoved?.Invoke(); }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Only the first real size triggers a fit; later resizes keep the current zoom and pan.
        if (!_fitted) ZoomToFit();
    }

    /// <summary>Dokument se změnil mimo historii (živé tažení): znovu sestavit kresbu.</summary>
    private void Redraw() { _art = null; _cells = null; _hoverCell = null; InvalidateVisual(); }

    /// <summary>Znovu sestaví kresbu dokumentu z daných uzlů (průhlednost a viditelnost bere z jejich vrstev).</summary>
    public void SyncRenderDocument(Document doc, IEnumerable<SceneNode> nodes)
    {
        _art = BuildArt(doc, nodes);
        InvalidateVisual();
    }

    private Drawing BuildArt(Document doc, IEnumerable<SceneNode> nodes)
    {
        // The set only filters. Draw order comes from the layers and their node order, and only a
        // layer's direct nodes are matched.
        var set = nodes.ToHashSet();
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
            foreach (var l in doc.Layers.Where(l => l.Visible))
                foreach (var n in l.Nodes.Where(set.Contains))
                    WpfInterop.RenderNode(dc, n, l.Opacity, _outline);
        return dg;
    }

    // Okno ji volá po každé změně nástroje: úchyty a kotvy kreslí plátno podle nástroje, proto i překreslit.
    public void UpdateCursor()
    {
        Cursor = ToolState.Shared.ActiveTool switch
        {
            Tool.Select or Tool.DirectSelect => Cursors.Arrow,
            Tool.Pen or Tool.Pencil => Cursors.Pen,
            Tool.Text => Cursors.IBeam,
            Tool.Hand => Cursors.SizeAll,
            _ => Cursors.Cross
        };
        InvalidateVisual();
    }

    // --- Příkazy z okna -----------------------------------------------------

    public void NudgeSelection(double dx, double dy)
    {
        if (_ed.HasSelection) _ed.MoveSelected(dx, dy);
    }

    /// <summary>Esc: zruší tažení nástroje, rozkreslenou cestu nebo tažené vodítko, jinak zruší výběr.</summary>
    public void HandleEscape()
    {
        if (ToolEscape()) return;
        if (_pen != null) { _pen = null; _penDrag = false; Status?.Invoke("Kreslení perem zrušeno."); InvalidateVisual(); }
        else if (_guideH != null) { _guideH = null; ReleaseMouseCapture(); InvalidateVisual(); }
        else _ed.DeselectAll();
    }

    /// <summary>Začátek tažení vodítka z pravítka; dokončí ho OnMouseMove/OnMouseUp plátna.</summary>
    public void BeginGuideDragFromRuler(bool horizontal) { _guideH = horizontal; _guideIn = false; }

    /// <summary>Přichycení bodu k mřížce (SnapToGrid) a k vodítkům (SnapToGuides, mají přednost).</summary>
    internal Vec2 Snap(Vec2 p)
    {
        var st = AppSettings.Current;
        // The tolerance is 6 screen pixels expressed in document units, e.g. 3 at zoom 2. Guides
        // test the unsnapped point and override the grid result; with several guides in range, the
        // last one wins.
        double x = p.X, y = p.Y, tol = 6 / _zoom;
        // Example: with GridSize 10, x 14 becomes 10 and x 16 becomes 20.
        if (st.SnapToGrid) { x = Math.Round(x / st.GridSize) * st.GridSize; y = Math.Round(y / st.GridSize) * st.GridSize; }
        if (st.SnapToGuides && st.ShowGuides)
            foreach (var g in _ed.Doc.Guides)
                if (g.Horizontal && Math.Abs(p.Y - g.Position) <= tol) y = g.Position;
                else if (!g.Horizontal && Math.Abs(p.X - g.Position) <= tol) x = g.Position;
        return new(x, y);
    }

    // --- Myš a klávesy: rozdělení podle nástroje -----------------------------

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Pravé tlačítko patří kontextové nabídce.
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle)) return;
        Focus();
        // Capture keeps move and up events arriving after the pointer leaves the control.
        CaptureMouse();
        e.Handled = true;
        // _lastS starts at the press point, so the first pan delta is measured from there.
        var s = _downS = _lastS = e.GetPosition(this);
        // The middle button or a held Space pans with any tool and skips the tool handling.
        if (e.ChangedButton == MouseButton.Middle || Keyboard.IsKeyDown(Key.Space)) { _panning = true; Cursor = Cursors.ScrollAll; return; }
        var t = ToolState.Shared.ActiveTool;
        var p = ScreenToDoc(s);
        // A draft left by the pen is finished as an open path before another tool acts on the
        // click.
        if (_pen != null && t != Tool.Pen) FinishPen();
        switch (t)
        {
            // Dvojklik perem by přidal kotvu na stejné místo.
            case Tool.Pen: if (e.ClickCount == 1) PenDown(p); break;
            // The first click of a double click has already gone to ToolDown.
            default: if (e.ClickCount == 2) ToolDoubleClick(t, p); else ToolDown(t, p); break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var s = e.GetPosition(this);
        var p = ScreenToDoc(s);
        if (_guideH is bool h)
        {
            var q = Snap(p);
            // The position is snapped, then rounded to whole document units.
            _guidePos = Math.Round(h ? q.Y : q.X);
            // Whether the pointer is inside the canvas decides on release whether the guide is
            // added.
            _guideIn = new Rect(RenderSize).Contains(s);
            InvalidateVisual();
        }
        else if (_panning) PanBy(s - _lastS);
        else
        {
            var t = ToolState.Shared.ActiveTool;
            switch (t)
            {
                case Tool.Pen: PenMove(p); break;
                default: ToolMove(t, p, e); break;
            }
        }
        // Updated on every move, so PanBy gets only the delta since the last event.
        _lastS = s;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_guideH is bool h)
        {
            _guideH = null;
            // Puštěno zpět nad pravítkem = bez vodítka.
            if (_guideIn) _ed.AddGuide(h, _guidePos); else InvalidateVisual();
        }
        else if (_panning) { _panning = false; UpdateCursor(); }
        else if (e.ChangedButton == MouseButton.Left)
        {
            var t = ToolState.Shared.ActiveTool;
            switch (t)
            {
                case Tool.Pen: _penDrag = false; break;
                default: ToolUp(t); break;
            }
        }
        else return;
        // Panning and guide state are already cleared here, so the capture-lost handler only
        // resets the pen drag and finishes a tool drag that is still open. A non-left release with
        // nothing in progress returns earlier and keeps the capture.
        ReleaseMouseCapture();
        e.Handled = true;
    }

    // Ztráta zachycení myši (přepnutí okna) ukončí posun a zruší tažené vodítko.
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_panning) { _panning = false; UpdateCursor(); }
        if (_guideH != null) { _guideH = null; InvalidateVisual(); }
        _penDrag = false;
        // An unfinished tool drag is finished, not cancelled.
        if (_drag != Drag.None) Finish();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var m = Keyboard.Modifiers;
        // Ctrl zooms about the cursor by 1.15 per step, and 1/1.15 undoes it. Otherwise one
        // 120-unit notch pans 60 px, sideways with Shift.
        if (m.HasFlag(ModifierKeys.Control)) ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15, e.GetPosition(this));
        else PanBy(m.HasFlag(ModifierKeys.Shift) ? new Vector(e.Delta / 2.0, 0) : new Vector(0, e.Delta / 2.0));
        e.Handled = true;
    }

    protected override void OnMouseEnter(MouseEventArgs e) { base.OnMouseEnter(e); UpdateCursor(); }

    // Mezerník drží dočasnou ruku (posun plátna).
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The cursor only signals panning; it starts in OnMouseDown, which checks Space itself.
        if (e.Key == Key.Space) { Cursor = Cursors.ScrollAll; e.Handled = true; }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // During a pan, OnMouseUp restores the cursor.
        if (e.Key == Key.Space && !_panning) UpdateCursor();
    }

    // --- Pero ---------------------------------------------------------------

    private List<Anchor>? _pen;       // rozkreslená cesta
    private bool _penDrag;            // tažením se z poslední kotvy dělá hladká
    private Vec2 _hover;

    public bool HasPenDraft => _pen != null;

    /// <summary>Enter: dokončí otevřenou cestu (jedna kotva se zahodí).</summary>
    public void FinishPen() => EndPen(false);

    private void PenDown(Vec2 raw)
    {
        // With no draft, a click on a selected path's segment inserts an anchor instead of
        // starting a path.
        if (_pen == null && AddAnchorOnSegment(raw)) return;
        // A click within 6 screen px of the first anchor closes a draft of two or more anchors.
        // The test uses the raw point, not the snapped one.
        if (_pen is { Count: >= 2 } && (DocToScreen(_pen[0].Pos) - DocToScreen(raw)).Length <= 6) { EndPen(true); return; }
        (_pen ??= []).Add(new Anchor(_hover = Snap(raw)));
        _penDrag = true;
        Status?.Invoke($"Pero: kotev {_pen.Count} · tažení = hladká · klik na první = uzavřít · Enter = ukončit · Esc = zrušit");
        InvalidateVisual();
    }

    private void PenMove(Vec2 raw)
    {
        if (_pen == null) return;
        if (_penDrag)
        {
            var a = _pen[^1];
            var d = raw - a.Pos;
            // A drag of more than 2 screen px makes the last anchor smooth with mirrored handles;
            // a shorter drag leaves it a corner.
            if (d.Length * _zoom > 2) { a.HandleOut = d; a.HandleIn = -d; a.Type = AnchorType.Smooth; }
        }
        else _hover = Snap(raw);
        InvalidateVisual();
    }

    private void EndPen(bool closed)
    {
        var a = _pen;
        // State is cleared first, so the draft is gone whatever AddNode triggers. A single anchor
        // is dropped without adding a path.
        _pen = null; _penDrag = false;
        if (a is { Count: >= 2 })
        {
            _ed.AddNode(new PathNode { Path = new VectorPath(new Subpath { Anchors = a, Closed = closed }), Style = ToolState.Shared.MakeStyle() }, "Pero");
            Status?.Invoke(closed ? "Uzavřená cesta přidána." : "Cesta přidána.");
        }
        InvalidateVisual();
    }

    /// <summary>Klik perem na segment vybrané cesty vloží kotvu (rozdělení křivky v bodě).</summary>
    private bool AddAnchorOnSegment(Vec2 p)
    {
        foreach (var n in _ed.SelectedNodes().OfType<PathNode>())
            if (!n.Locked && n.Path.ClosestPoint(p) is { } c && c.Distance * _zoom <= 5 && c.T is > 1e-3 and < 1 - 1e-3)
            {
                // Running inside Commit makes the insertion one undo step.
                _ed.Commit("Přidat kotvu", () => SplitSegment(n, c.Subpath, c.Segment, c.T));
                _ed.AnchorSelection.Clear();
                // The new anchor sits at Segment + 1 and becomes the only selected anchor.
                _ed.AnchorSelection.Add((n.Id, c.Subpath, c.Segment + 1));
                Status?.Invoke("Kotva přidána.");
                return true;
            }
        return false;
    }

    private static void SplitSegment(PathNode n, int si, int i, double t)
    {
        var sp = n.Path.Subpaths[si];
        var (p0, c1, c2, p1) = sp.Segment(i);
        Vec2 L(Vec2 u, Vec2 v) => Vec2.Lerp(u, v, t);
        // This is de Casteljau at t. Example at t = 0.5 with p0 (0,0), c1 (0,10), c2 (10,10), p1
        // (10,0): q0 (0,5), q1 (5,10), q2 (10,5), r0 (2.5,7.5), r1 (7.5,7.5), s (5,7.5).
        Vec2 q0 = L(p0, c1), q1 = L(c1, c2), q2 = L(c2, p1), r0 = L(q0, q1), r1 = L(q1, q2), s = L(r0, r1);
        var m = new Anchor(s);
        // Úsečka zůstane dvěma úsečkami; křivka se rozdělí de Casteljauem beze změny tvaru.
        if (!sp.SegmentIsLine(i))
        {
            // Handles are stored relative to their anchor, so each one is the control point minus
            // the anchor position.
            sp.Anchors[i].HandleOut = q0 - p0;
            // The modulo makes the closing segment of a closed subpath end at anchor 0.
            sp.Anchors[(i + 1) % sp.Anchors.Count].HandleIn = q2 - p1;
            m.HandleIn = r0 - s; m.HandleOut = r1 - s; m.Type = AnchorType.Smooth;
        }
        sp.Anchors.Insert(i + 1, m);
        // Shape parameters are reset once the anchors are changed by hand.
        n.Shape = new ShapeParams();
    }

    // --- Vykreslení ---------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        var doc = _ed.Doc;
        var st = AppSettings.Current;
        var tool = ToolState.Shared.ActiveTool;
        // Brushes are rebuilt on every render so theme token changes show up.
        _acc = Frozen(new SolidColorBrush(Theming.Token("C.Accent")));
        _accPen = Frozen(new Pen(_acc, 1));
        var view = new MatrixTransform(_zoom, 0, 0, _zoom, _pan.X, _pan.Y);
        // This pen is one screen pixel wide inside the zoom transform.
        var thin = Frozen(new Pen(_acc, 1 / _zoom));

        dc.DrawRectangle(Frozen(new SolidColorBrush(Theming.Token("C.CanvasBack"))), null, new Rect(RenderSize));
        // Plátna (artboardy): bílá plocha, rámeček (aktivní zvýrazněný) a jméno nad ním.
        var board = Frozen(new SolidColorBrush(doc.Background.ToWpf()));
        var frame = Frozen(new Pen(new SolidColorBrush(Theming.Token("C.Border")), 1));
        var dim = Frozen(new SolidColorBrush(Theming.Token("C.TextDim")));
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var b in doc.Artboards)
        {
            // Boards are drawn in screen space, pixel-aligned and outside the zoom transform;
            // names sit 16 px above them.
            var r = ScreenRect(b.Rect);
            dc.DrawRectangle(board, b == doc.ActiveBoard ? _accPen : frame, r);
            dc.DrawText(new FormattedText(b.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, dim, dpi), new Point(r.X, r.Y - 16));
        }
        if (st.ShowGrid) DrawGrid(dc, st);

        dc.PushTransform(view);
        // The drawing is rebuilt from all nodes only when it is null. A subset set by
        // SyncRenderDocument stays until the next Changed or mode switch.
        dc.DrawDrawing(_art ??= BuildArt(doc, doc.Nodes));
        // Obrysy vybraných cest, u ostatních uzlů jejich hranice.
        var sel = _ed.SelectedNodes();
        // Groups get no outline themselves, only their descendants do.
        foreach (var n in sel.SelectMany(n => n.SelfAndDescendants()))
            if (n is PathNode pn) dc.DrawGeometry(null, thin, WpfInterop.ToGeometry(pn.Path));
            else if (n is not GroupNode) dc.DrawRectangle(null, thin, n.GetBounds().ToRect());
        if (_pen != null)
        {
            dc.DrawGeometry(null, thin, WpfInterop.ToGeometry(new VectorPath(new Subpath { Anchors = _pen })));
            // Gumová čára od poslední kotvy ke kurzoru.
            if (!_penDrag) dc.DrawGeometry(null, thin, WpfInterop.ToGeometry(new VectorPath(new Subpath { Anchors = [_pen[^1], new Anchor(_hover)] })));
        }
        dc.Pop();

        var guidePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0, 200, 230)), 1));
        if (st.ShowGuides) foreach (var g in doc.Guides) DrawGuide(dc, g.Horizontal, g.Position, guidePen);
        // The dragged guide shows only while the pointer is over the canvas.
        if (_guideH is bool gh && _guideIn) DrawGuide(dc, gh, _guidePos, _accPen);

        if (tool == Tool.Select && sel.Count > 0) DrawHandles(dc, _ed.SelectionBounds());
        if (tool is Tool.DirectSelect or Tool.Pen)
            foreach (var pn in sel.SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>())
                for (int s = 0; s < pn.Path.Subpaths.Count; s++)
                    for (int i = 0; i < pn.Path.Subpaths[s].Anchors.Count; i++)
                    {
                        bool on = _ed.AnchorSelection.Contains((pn.Id, s, i));
                        DrawAnchor(dc, pn.Path.Subpaths[s].Anchors[i], on, on);
                    }
        if (_pen != null)
            for (int i = 0; i < _pen.Count; i++)
                DrawAnchor(dc, _pen[i], i == 0 && _pen.Count >= 2 && (DocToScreen(_pen[0].Pos) - DocToScreen(_hover)).Length <= 6, i == _pen.Count - 1);
        RenderToolOverlay(dc);
    }

    /// <summary>Čára přes celé plátno: vodorovná v y = pos, jinak svislá v x = pos (zarovnaná na pixely).</summary>
    private void DrawGuide(DrawingContext dc, bool horizontal, double pos, Pen pen)
    {
        // The same value is passed for both axes, and only one coordinate is read.
        var q = DocToScreen(new Vec2(pos, pos));
        // The +0.5 puts a 1 px line on a pixel center so it stays sharp.
        if (horizontal) { double y = Math.Round(q.Y) + 0.5; dc.DrawLine(pen, new Point(0, y), new Point(ActualWidth, y)); }
        else { double x = Math.Round(q.X) + 0.5; dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight)); }
    }

    /// <summary>Mřížka po GridSize, každá GridSubdivisions-tá čára hlavní; při oddálení řidší.</summary>
    private void DrawGrid(DrawingContext dc, AppSettings st)
    {
        double W = ActualWidth, H = ActualHeight, step = st.GridSize;
        int per = Math.Max(1, st.GridSubdivisions);
        // If minor lines fall under 6 px apart, only major lines are kept. The step then doubles
        // until lines are at least 6 px apart. Example: GridSize 10, 4 subdivisions and zoom 0.1
        // give 1 px, which becomes 40 (4 px) and then 80 (8 px).
        if (step * _zoom < 6) { step *= per; per = 1; }
        while (step * _zoom < 6) step *= 2;
        var minor = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(40, 120, 120, 135)), 1));
        var major = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(90, 120, 120, 135)), 1));
        Vec2 a = ScreenToDoc(new Point(0, 0)), b = ScreenToDoc(new Point(W, H));
        // Starting from the floor includes the partly visible line at the edge. Major lines fall
        // on multiples of per in document units, so they stay put while panning.
        for (var i = (long)Math.Floor(a.X / step); i * step <= b.X; i++)
        {
            double x = Math.Round(DocToScreen(new Vec2(i * step, 0)).X) + 0.5;
            dc.DrawLine(i % per == 0 ? major : minor, new Point(x, 0), new Point(x, H));
        }
        for (var i = (long)Math.Floor(a.Y / step); i * step <= b.Y; i++)
        {
            double y = Math.Round(DocToScreen(new Vec2(0, i * step)).Y) + 0.5;
            dc.DrawLine(i % per == 0 ? major : minor, new Point(0, y), new Point(W, y));
        }
    }

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>Obdélník dokumentu na obrazovce, zarovnaný na pixely.</summary>
    private Rect ScreenRect(RectD r)
    {
        Point a = DocToScreen(r.TopLeft), b = DocToScreen(new Vec2(r.Right, r.Bottom));
        return new Rect(new Point(Math.Round(a.X) + 0.5, Math.Round(a.Y) + 0.5), new Point(Math.Round(b.X) + 0.5, Math.Round(b.Y) + 0.5));
    }

    /// <summary>Úchyt i obdélníku: 0 levý horní, 1 horní, 2 pravý horní, 3 pravý, 4 pravý dolní, 5 dolní, 6 levý dolní, 7 levý.</summary>
    internal static Vec2 HandlePos(RectD r, int i) => new(
        i is 0 or 6 or 7 ? r.X : i is 2 or 3 or 4 ? r.Right : r.X + r.Width / 2,
        i is 0 or 1 or 2 ? r.Y : i is 4 or 5 or 6 ? r.Bottom : r.Y + r.Height / 2);

    /// <summary>Index úchytu obdélníku pod bodem obrazovky (do 6 px), jinak -1.</summary>
    internal int HitHandle(RectD r, Point s)
    {
        for (int i = 0; i < 8; i++)
            if ((DocToScreen(HandlePos(r, i)) - s).Length <= 6) return i;
        return -1;
    }

    /// <summary>Rámeček a 8 úchytů obdélníku dokumentu (výběr, plátno).</summary>
    internal void DrawHandles(DrawingContext dc, RectD r)
    {
        dc.DrawRectangle(null, _accPen, ScreenRect(r));
        for (int i = 0; i < 8; i++)
        {
            var q = DocToScreen(HandlePos(r, i));
            // Each handle is a 7×7 square centered on the rounded point, with its edges on pixel
            // centers.
            dc.DrawRectangle(Brushes.White, _accPen, new Rect(Math.Round(q.X) - 3.5, Math.Round(q.Y) - 3.5, 7, 7));
        }
    }

    /// <summary>Kotva jako čtvereček (vybraná plná), volitelně s táhly.</summary>
    internal void DrawAnchor(DrawingContext dc, Anchor a, bool selected, bool handles)
    {
        var s = DocToScreen(a.Pos);
        if (handles)
            foreach (var h in new[] { a.InAbs, a.OutAbs })
                if (h != a.Pos)
                {
                    var q = DocToScreen(h);
                    dc.DrawLine(_accPen, s, q);
                    dc.DrawEllipse(_acc, null, q, 3, 3);
                }
        dc.DrawRectangle(selected ? _acc : Brushes.White, _accPen, new Rect(Math.Round(s.X) - 3.5, Math.Round(s.Y) - 3.5, 7, 7));
    }
}
