/*
 * Implements the canvas's mouse tools as one gesture cycle. ToolDown records the press point, the
 * Shift and Alt state and a Drag kind, and for editing drags Begin snapshots the affected nodes
 * into _orig. ToolMove ignores motion until the cursor has travelled more than 3 screen pixels,
 * then updates _cur and redraws a live preview by putting modified clones of those snapshots into
 * the document. Finish, which runs on button release, first puts the snapshots back and then
 * commits the gesture as one editor command. ToolEscape also puts them back but commits nothing.
 * Because _orig, _p0, _box0 and _handle are only set on press, ToolMove and Finish rely on
 * ToolDown having run first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

// Nástroje plátna kromě pera: volá je rozdělení myši v CanvasView.cs podle aktivního nástroje.
// Tažení, které mění dokument, ukazuje živý náhled na kopiích uzlů a na konci je jeden krok zpět.
public sealed partial class CanvasView
{
    /// <summary>
    /// Which gesture is in progress. None makes ToolMove skip dragging work and Finish commit
    /// nothing.
    /// </summary>
    private enum Drag { None, Move, Marquee, Scale, Rotate, Anchors, Handle, Bend, Pencil, Shape, Gradient, Board, BoardSize, Build }
    private Drag _drag;
    /// <summary>
    /// Finish commits only when _moved is set, so a plain click leaves no undo step. ScaleM, RotM
    /// and NewShape read Shift and Alt live instead of using these captured flags.
    /// </summary>
    private bool _moved, _shift, _alt;       // myš ujela přes 3 px; modifikátory při stisku
    private Vec2 _p0, _cur;                  // bod stisku (u kotvy její poloha) a aktuální bod
    private RectD _box0;                     // výběr / plátno při stisku
    private int _handle;                     // tažený úchyt
    /// <summary>
    /// T holds the handle number for a Handle drag, or the clamped curve parameter of the grabbed
    /// segment for a Bend drag.
    /// </summary>
    private (int Id, int S, int I, double T) _seg; // přímý výběr: uzel, podcesta, kotva, táhlo (1 vstupní, 2 výstupní) nebo t segmentu
    /// <summary>
    /// Restore puts these snapshots back, and Preview clones them again for every frame.
    /// </summary>
    private List<SceneNode> _orig = [];      // kopie měněných uzlů z počátku tažení
    /// <summary>
    /// Holds the last preview action. Finish replays it on the snapshots inside Commit, so the
    /// undoable edit matches the last preview shown.
    /// </summary>
    private Action<SceneNode>? _live;        // úprava uzlu podle aktuální polohy myši
    /// <summary>
    /// The last matrix passed to Transform. After Restore, Finish hands it to TransformSelected.
    /// </summary>
    private Mat3 _transform = Mat3.Identity;
    /// <summary>
    /// Pencil stroke points in document coordinates.
    /// </summary>
    private List<Vec2> _pts = [];
    private List<RectD> _others = [];        // ohraničení ostatních objektů pro chytrá vodítka
    /// <summary>
    /// A guide found by MoveLive. V is true when At is an x coordinate (left, centre or right edge)
    /// and false when it is a y coordinate.
    /// </summary>
    private readonly List<(bool V, double At)> _smart = [];
    private List<PathNode> _srcs = [];       // Tvarovač: zdroje, buňky (do změny dokumentu/výběru), zvolené a najeté buňky
    private List<BuilderCell>? _cells;
    /// <summary>
    /// The comma-joined ids of the selection at the last decomposition. A different key makes Cells
    /// rebuild _srcs and _cells.
    /// </summary>
    private string _cellKey = "";
    private readonly List<BuilderCell> _chosen = [];
    private BuilderCell? _hoverCell;
    /// <summary>
    /// Called with true by a new EditText call so that an editor still open is confirmed before the
    /// next one opens.
    /// </summary>
    private Action<bool>? _endEdit;          // otevřená editace textu (true = potvrdit)

    /// <summary>
    /// Hit tolerance of 4 screen pixels in document units. At zoom 2 it is 2 units.
    /// </summary>
    private double Tol => 4 / _zoom;
    private static bool Mod(ModifierKeys k) => Keyboard.Modifiers.HasFlag(k);
    /// <summary>
    /// The topmost hit among the document's top-level nodes. HitLeaf narrows this hit down to a
    /// leaf inside it.
    /// </summary>
    private SceneNode? HitTop(Vec2 p) => _ed.Doc.HitTestTop(p, Tol);
    // Nejhlubší zasažený objekt (i uvnitř skupiny); ořezovou masku jen s mask (přímý výběr).
    private SceneNode? HitLeaf(Vec2 p, bool mask = false) => HitTop(p) is { } t ? t.SelfAndDescendants().LastOrDefault(n => n is not GroupNode && n.Visible
        && n.HitTest(p, Tol) && (mask || !t.SelfAndDescendants().Any(g => g is GroupNode x && x.ClipMask == n))) : null;

    /// <summary>
    /// The tuple resets every piece of per-gesture state, including _orig, so a snapshot left from
    /// an earlier gesture is never restored.
    /// </summary>
    private void ToolDown(Tool t, Vec2 p)
    {
        (_drag, _moved, _p0, _cur, _orig, _shift, _alt) = (Drag.None, false, p, p, [], Mod(ModifierKeys.Shift), Mod(ModifierKeys.Alt));
        _smart.Clear();
        switch (t)
        {
            case Tool.Hand: Cursor = Cursors.ScrollAll; break;
            // Zooms about the press point in screen space. Alt halves the zoom instead of doubling
            // it.
            case Tool.Zoom: ZoomBy(_alt ? 0.5 : 2, _downS); break;
            case Tool.Select: SelectDown(p); break;
            case Tool.DirectSelect: DirectDown(p); break;
            case Tool.Pencil: _pts = [p]; _drag = Drag.Pencil; break;
            case Tool.Scissors: Cut(p); break;
            // The start point is snapped, so NewShape measures d from a grid point.
            case Tool.Rectangle or Tool.Ellipse or Tool.Polygon or Tool.Star or Tool.Line: _p0 = _cur = Snap(p); _drag = Drag.Shape; break;
            case Tool.Text: EditText(HitLeaf(p) as TextNode, p); break;
            case Tool.Eyedropper: Pick(p); break;
            case Tool.Gradient:
                // With nothing selected, the object under the cursor becomes the gradient target.
                if (!_ed.HasSelection && HitTop(p) is { } n) _ed.Select(n.Id);
                if (_ed.HasSelection) _drag = Drag.Gradient; else Status?.Invoke("Přechod: táhněte přes vybraný objekt.");
                break;
            case Tool.Artboard: BoardDown(p); break;
            case Tool.ShapeBuilder:
                // Cells returns null when fewer than two unlocked paths are selected or when the
                // decomposition yields no cells.
                if (Cells() == null) Status?.Invoke("Tvarovač: vyberte alespoň dva překrývající se tvary (V).");
                else { _drag = Drag.Build; Collect(p); InvalidateVisual(); }
                break;
        }
    }

    private void ToolMove(Tool t, Vec2 p, MouseEventArgs e)
    {
        // Screen position, used for the 3 px threshold, for panning and for pencil spacing.
        var s = e.GetPosition(this);
        // With the button up, only hover feedback (cursor, shape builder highlight) is updated.
        if (e.LeftButton != MouseButtonState.Pressed) { Hover(t, p, s); return; }
        // Pans by the screen delta since _lastS. The drag threshold does not apply to the hand
        // tool.
        if (t == Tool.Hand) { PanBy(s - _lastS); return; }
        // Until the first qualifying move, motion within 3 screen pixels of _downS is ignored. A 2
        // px jitter is ignored, but a 4 px move sets _moved, and every later move passes.
        if (_drag == Drag.None || !_moved && (s - _downS).Length <= 3) return;
        _moved = true;
        // Only shape and board drags snap _cur here. The other drags snap inside their own
        // handling where needed.
        _cur = _drag is Drag.Shape or Drag.Board ? Snap(p) : p;
        switch (_drag)
        {
            case Drag.Move: MoveLive(p); break;
            case Drag.Scale: Transform(ScaleM(p)); break;
            case Drag.Rotate: Transform(RotM(p)); break;
            case Drag.Anchors:
                // Preview clones the originals again each frame, so d is the total offset from the
                // grabbed anchor's start position (_p0), not a per-move increment. The grabbed
                // anchor lands on the snapped cursor.
                var d = Snap(p) - _p0;
                // ElementAtOrDefault skips selection entries that belong to other nodes or whose
                // indices no longer exist in this path.
                PreviewPath(n => { foreach (var (id, k, i) in _ed.AnchorSelection) if (id == n.Id && n.Path.Subpaths.ElementAtOrDefault(k)?.Anchors.ElementAtOrDefault(i) is { } a) a.Pos += d; });
                break;
            case Drag.Handle:
                var q = Snap(p);
                PreviewPath(n =>
                {
                    // Handles are stored relative to their anchor, so the snapped absolute point q
                    // is turned into an offset.
                    var a = n.Path.Subpaths[_seg.S].Anchors[_seg.I];
                    if (_seg.T == 1) a.HandleIn = q - a.Pos; else a.HandleOut = q - a.Pos;
                    Align(a, _seg.T == 1);
                });
                break;
            case Drag.Bend:
                // Oba řídicí body o stejný posun: bod křivky v t se posune přesně o tažení.
                var v = (p - _p0) / (3 * _seg.T * (1 - _seg.T));
                PreviewPath(n =>
                {
                    var sp = n.Path.Subpaths[_seg.S];
                    // The modulo wraps the last segment of a subpath back to anchor 0.
                    Anchor a = sp.Anchors[_seg.I], b = sp.Anchors[(_seg.I + 1) % sp.Anchors.Count];
                    a.HandleOut += v; b.HandleIn += v;
                    // Keeps smooth anchors smooth after their handle on the bent segment changes.
                    Align(a, false); Align(b, true);
                });
                break;
            // A point is added only when it lies more than 1.5 screen pixels from the previous
            // one, which thins dense mouse input.
            case Drag.Pencil: if ((DocToScreen(_pts[^1]) - s).Length > 1.5) _pts.Add(p); break;
            // Changes the live board rectangle directly instead of using clones. Finish and
            // ToolEscape restore _box0 themselves.
            case Drag.BoardSize: _ed.Doc.ActiveBoard.Rect = Resized(_box0, _handle, Snap(p)); break;
            case Drag.Build: Collect(p); break;
        }
        InvalidateVisual();
    }

    private void ToolUp(Tool t)
    {
        // The hand tool set the ScrollAll cursor on press, and this puts back the tool's normal
        // cursor.
        if (t == Tool.Hand) UpdateCursor();
        Finish();
    }

    private void ToolDoubleClick(Tool t, Vec2 p)
    {
        switch (t)
        {
            // Druhý klik dvojkliku lupou přibližuje dál.
            case Tool.Zoom: ZoomBy(Mod(ModifierKeys.Alt) ? 0.5 : 2, _downS); break;
            case Tool.Select when HitLeaf(p) is TextNode tn: EditText(tn, p); break;
            // První klik editor otevřel a druhý mu vzal fokus: otevřít znovu.
            case Tool.Text: EditText(HitLeaf(p) as TextNode, p); break;
            // Matches only a hit on the anchor itself (H = 0), not on a handle. The anchor becomes
            // the only selected anchor and is converted with true when it is currently not Smooth.
            case Tool.DirectSelect when HitAnchor(_downS) is ({ } n, var s, var i, 0):
                _ed.AnchorSelection.Clear();
                _ed.AnchorSelection.Add((n.Id, s, i));
                _ed.ConvertSelectedAnchors(n.Path.Subpaths[s].Anchors[i].Type != AnchorType.Smooth);
                break;
        }
    }

    /// <summary>Konec tažení (puštění tlačítka nebo ztráta zachycení myši).</summary>
    private void Finish()
    {
        // The gesture kind and _moved are captured before _drag is reset, and the switch below
        // works from these copies.
        var (g, moved) = (_drag, _moved);
        _drag = Drag.None;
        _smart.Clear();
        // Runs even without movement, because ToolDown already collected the cell under the press.
        // _chosen is copied because it is cleared on the next line.
        if (g == Drag.Build && _chosen.Count > 0 && _cells != null) _ed.ApplyShapeBuilder(_srcs, _cells, [.. _chosen], _alt);
        _chosen.Clear();
        _hoverCell = null;
        if (moved)
            switch (g)
            {
                case Drag.Move or Drag.Scale or Drag.Rotate:
                    // Putting back the snapshots first means the single TransformSelected command
                    // applies the matrix once to the original geometry and records the original
                    // state for undo. Without this step it would transform the already-previewed
                    // nodes a second time.
                    Restore();
                    _ed.TransformSelected(_transform, g == Drag.Move ? "Posun" : g == Drag.Scale ? "Změna velikosti" : "Otočení");
                    break;
                case Drag.Anchors or Drag.Handle or Drag.Bend:
                    Restore();
                    // Replays the last preview action on the snapshots inside Commit, so undo
                    // returns to the state at press time.
                    if (_live is { } f) _ed.Commit("Úprava cesty", () => _orig.ForEach(f));
                    break;
                // The rectangle spans the press point and the last position.
                case Drag.Marquee: MarqueeSelect(RectD.FromPoints([_p0, _cur])); break;
                case Drag.Pencil when _pts.Count > 2:
                    // The stroke counts as closed when its two ends are within 8 screen pixels of
                    // each other.
                    bool closed = (DocToScreen(_pts[0]) - DocToScreen(_pts[^1])).Length <= 8;
                    _ed.AddNode(new PathNode { Path = new(PathFitter.Fit(_pts, ToolState.Shared.PencilTolerance, closed, true)), Style = ToolState.Shared.MakeStyle() }, "Tužka");
                    break;
                // Tvar bez plochy (čára bez délky) nevznikne.
                case Drag.Shape when NewShape(ToolState.Shared.ActiveTool) is { Shape: var sp } n
                    && (sp.Kind == ShapeKind.Line ? sp.LineStart != sp.LineEnd : sp.Box is { Width: > 0, Height: > 0 }):
                    _ed.AddNode(n, "Tvar");
                    break;
                case Drag.Gradient: SetGradient(_p0, _cur); break;
                // A new board needs at least 8 × 8 document units, so a short drag creates
                // nothing.
                case Drag.Board when RectD.FromPoints([_p0, _cur]) is { Width: >= 8, Height: >= 8 } r:
                    var doc = _ed.Doc;
                    _ed.Commit("Nové plátno", () =>
                    {
                        // The default name counts existing boards: with two boards present, the
                        // new one is named with 3.
                        doc.Artboards.Add(new() { Name = $"Plátno {doc.Artboards.Count + 1}", Rect = r });
                        doc.ActiveBoardIndex = doc.Artboards.Count - 1;
                    });
                    ArtboardResized?.Invoke();
                    break;
                case Drag.BoardSize:
                    var b = _ed.Doc.ActiveBoard;
                    var nr = b.Rect;
                    // Resetting to _box0 before Commit lets the command record the change from the
                    // old rectangle to the new one, so it can be undone.
                    b.Rect = _box0;
                    _ed.Commit("Velikost plátna", () => b.Rect = nr);
                    ArtboardResized?.Invoke();
                    break;
            }
        // Drops the snapshots so a later Restore cannot bring back this gesture's nodes.
        _orig = [];
        InvalidateVisual();
    }

    /// <summary>Esc během tažení: vrátí živé změny a tažení zruší.</summary>
    private bool ToolEscape()
    {
        // Returns false when no drag is active, so the caller can treat Esc some other way.
        if (_drag == Drag.None) return false;
        // Board resizing edits the rectangle directly, so it is reset by hand. Restore covers only
        // node snapshots.
        if (_drag == Drag.BoardSize) _ed.Doc.ActiveBoard.Rect = _box0;
        Restore();
        (_drag, _orig) = (Drag.None, []);
        _chosen.Clear();
        _smart.Clear();
        Redraw();
        return true;
    }

    // Pravý klik: není-li pod kurzorem nic vybraného, vybere zasažený objekt (nabídka pak platí pro něj).
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // Selection changes only when the click misses every selected node. Right-clicking an
        // existing selection therefore keeps all of it.
        base.OnMouseRightButtonDown(e);
        var p = ScreenToDoc(e.GetPosition(this));
        if (!_ed.SelectedNodes().Any(n => n.HitTest(p, Tol)) && HitTop(p) is { } hit) _ed.Select(hit.Id);
    }

    private void Hover(Tool t, Vec2 p, Point s)
    {
        switch (t)
        {
            case Tool.Select:
                var r = _ed.SelectionBounds();
                // A resize handle under the cursor takes precedence over the rotate zone. With
                // nothing selected, the cursor is always the arrow.
                Cursor = r.IsEmpty ? Cursors.Arrow : SizeCursor(HitHandle(r, s)) ?? (InRotateZone(r, s) ? Cursors.Hand : Cursors.Arrow);
                break;
            case Tool.Artboard: Cursor = SizeCursor(BoardHit(_ed.Doc.ActiveBoard.Rect, s)) ?? Cursors.Cross; break;
            // The pattern "is var c" always matches, so the case depends only on whether the
            // topmost cell under the cursor (null when none) differs from the current highlight.
            case Tool.ShapeBuilder when Cells()?.LastOrDefault(c => c.HitTest(p)) is var c && c != _hoverCell:
                _hoverCell = c;
                InvalidateVisual();
                break;
        }
    }

    /// <summary>
    /// Handles are numbered 0 top-left, 1 top, 2 top-right, 3 right, 4 bottom-right, 5 bottom, 6
    /// bottom-left and 7 left. Index mod 4 pairs opposite handles, so 0 and 4 give NWSE and 3 and 7
    /// give WE. A negative index gives null.
    /// </summary>
    private static Cursor? SizeCursor(int h) => h < 0 ? null : (h % 4) switch { 0 => Cursors.SizeNWSE, 1 => Cursors.SizeNS, 2 => Cursors.SizeNESW, _ => Cursors.SizeWE };

    // --- Živý náhled ----------------------------------------------------------

    private void Begin(Drag g, IEnumerable<SceneNode> nodes) { _drag = g; _orig = [.. nodes.Select(n => n.Clone())]; }

    // Úpravu provede na nových kopiích původních uzlů a ty dá do dokumentu místo živých.
    private void Preview(Action<SceneNode> f)
    {
        // Stored so that Finish can replay the final edit inside a Commit.
        _live = f;
        // Each frame starts from a fresh clone of the snapshot, so edits never pile up. A move of
        // 10 and then 12 ends at 12, not 22.
        foreach (var o in _orig) { var k = o.Clone(); f(k); Put(k); }
        Redraw();
    }

    /// <summary>
    /// After the edit, the path node's ShapeParams are replaced with a new default instance.
    /// </summary>
    private void PreviewPath(Action<PathNode> f) => Preview(n => { var pn = (PathNode)n; f(pn); pn.Shape = new(); });

    /// <summary>
    /// Records the matrix for Finish while previewing it.
    /// </summary>
    private void Transform(Mat3 m) { _transform = m; Preview(n => n.Transform(m)); }

    private void Put(SceneNode n)
    {
        // Replaces whichever node currently has the same id, in its parent collection. When the id
        // is not found, nothing happens.
        if (_ed.Doc.FindById(n.Id) is { } l && _ed.Doc.FindParentCollection(l) is { } c) c.Collection[c.Index] = n;
    }

    /// <summary>
    /// Puts every snapshot back in place of its previewed clone.
    /// </summary>
    private void Restore() => _orig.ForEach(Put);

    // Hladká kotva: protější táhlo do opačného směru (délka zůstane).
    private static void Align(Anchor a, bool movedIn)
    {
        if (a.Type != AnchorType.Smooth) return;
        // Example: with HandleIn (3, 4) and a HandleOut of length 10, HandleOut becomes (−6, −8).
        if (movedIn) a.HandleOut = -a.HandleIn.Normalized() * a.HandleOut.Length;
        else a.HandleIn = -a.HandleOut.Normalized() * a.HandleIn.Length;
    }

    // --- Výběr ----------------------------------------------------------------

    private void SelectDown(Vec2 p)
    {
        // With a selection, the scale handles and the rotate zone are tested before any object
        // hit, so they win over an object lying beneath them.
        if (_ed.HasSelection)
        {
            _box0 = _ed.SelectionBounds();
            // Locked nodes stay selected but are left out of the snapshots, so previews and
            // commits do not move them.
            var targets = _ed.SelectedNodes().Where(n => !n.Locked);
            // The chosen handle is stored in _handle for ScaleM.
            if ((_handle = HitHandle(_box0, _downS)) >= 0) { Begin(Drag.Scale, targets); return; }
            if (InRotateZone(_box0, _downS)) { Begin(Drag.Rotate, targets); return; }
        }
        var hit = HitTop(p);
        // An empty click clears the selection unless Shift is held, and starts a marquee.
        if (hit == null) { if (!_shift) _ed.DeselectAll(); _drag = Drag.Marquee; }
        else if (_shift && _ed.IsSelected(hit.Id)) _ed.Deselect(hit.Id);
        else
        {
            // Clicking an unselected object selects it, with _shift passed on. Clicking an already
            // selected one keeps the whole selection so it can be dragged together.
            if (!_ed.IsSelected(hit.Id)) _ed.Select(hit.Id, _shift);
            _box0 = _ed.SelectionBounds();
            // Snap targets for the smart guides: bounds of visible, unselected top-level nodes in
            // visible layers, plus the active board.
            _others = [.. _ed.Doc.Layers.Where(l => l.Visible).SelectMany(l => l.Nodes).Where(n => n.Visible && !_ed.IsSelected(n.Id)).Select(n => n.GetBounds()), _ed.Doc.ActiveBoard.Rect];
            // Unlike the scale and rotate branches, these targets are read after the click may
            // have changed the selection.
            Begin(Drag.Move, _ed.SelectedNodes().Where(n => !n.Locked));
        }
    }

    // Rotace: 6–20 px vně rohového úchytu.
    private bool InRotateZone(RectD r, Point s) =>
        !r.Contains(ScreenToDoc(s)) && new[] { 0, 2, 4, 6 }.Any(i => (DocToScreen(HandlePos(r, i)) - s).Length is > 6 and < 20);

    private void MoveLive(Vec2 p)
    {
        _smart.Clear();
        // Snaps the selection's new top-left corner rather than the cursor. With a grid of 10,
        // _box0 at x = 3 and a drag of +14, the corner goes to 20 and d.X is 17.
        var d = Snap(_box0.TopLeft + p - _p0) - _box0.TopLeft;
        if (AppSettings.Current.SmartGuides)
        {
            // Chytrá vodítka: hrany a středy posunutého výběru k hranám a středům ostatních objektů (do 5 px).
            var b = _box0 with { X = _box0.X + d.X, Y = _box0.Y + d.Y };
            // Each axis is checked independently, so both an x guide and a y guide can appear at
            // once.
            foreach (var v in new[] { true, false })
            {
                // off starts at the 5 px threshold and shrinks to each closer match, so the loop
                // ends with the nearest edge pair. at is the other object's coordinate.
                double off = 5 / _zoom, at = 0;
                bool found = false;
                foreach (var o in _others)
                    foreach (var a in Edges(o, v))
                        foreach (var m in Edges(b, v))
                            if (Math.Abs(a - m) <= Math.Abs(off)) (off, at, found) = (a - m, a, true);
                // No edge pair within reach on this axis means no correction.
                if (!found) continue;
                // Adds the correction so the matched edge of the selection lands exactly on the
                // other object's edge.
                d += v ? new Vec2(off, 0) : new Vec2(0, off);
                // The guide is drawn later by RenderToolOverlay.
                _smart.Add((v, at));
            }
        }
        // Translation is the only transform of a move, and it goes through the same preview path
        // as scale and rotate.
        Transform(Mat3.Translation(d.X, d.Y));
    }

    /// <summary>
    /// Returns the left, centre and right x (v true) or the top, centre and bottom y.
    /// </summary>
    private static double[] Edges(RectD r, bool v) => v ? [r.X, r.Center.X, r.Right] : [r.Y, r.Center.Y, r.Bottom];

    // Změna velikosti k protějšímu úchytu; Shift zachová poměr stran.
    private Mat3 ScaleM(Vec2 p)
    {
        // f is the handle opposite the dragged one, which is (h + 4) mod 8, and it stays fixed. h
        // is the dragged handle's position at press time.
        Vec2 f = HandlePos(_box0, (_handle + 4) % 8), h = HandlePos(_box0, _handle), q = Snap(p);
        // When the two handles share a coordinate on an axis, that axis keeps scale 1 instead of
        // dividing by zero.
        static double R(double a, double b) => Math.Abs(b) < 1e-9 ? 1 : a / b;
        double sx = R(q.X - f.X, h.X - f.X), sy = R(q.Y - f.Y, h.Y - f.Y);
        // Shift uses the live key state. The top and bottom handles (mod 4 = 1) copy sy, the left
        // and right handles copy sx, and corners take the larger magnitude. Example: sx = 1.5, sy
        // = −0.8 gives (1.5, 1.5).
        if (Mod(ModifierKeys.Shift)) (sx, sy) = _handle % 4 == 1 ? (sy, sy) : _handle % 4 == 3 ? (sx, sx) : Math.Abs(sx) > Math.Abs(sy) ? (sx, sx) : (sy, sy);
        // A factor below 0.01 in magnitude becomes 0.01, so the selection never collapses to zero.
        // A tiny negative factor also becomes +0.01.
        static double Nz(double v) => Math.Abs(v) < 0.01 ? 0.01 : v;
        return Mat3.ScaleAt(Nz(sx), Nz(sy), f);
    }

    // Otočení kolem středu výběru; Shift po 15°.
    private Mat3 RotM(Vec2 p)
    {
        var c = _box0.Center;
        // The angle swept around the centre since the press. It is not normalised, so the
        // difference can exceed π.
        double a = Math.Atan2(p.Y - c.Y, p.X - c.X) - Math.Atan2(_p0.Y - c.Y, _p0.X - c.X);
        // π/12 is 15°. Example: 0.3 rad / 0.2618 ≈ 1.15, which rounds to 1, giving 0.2618 rad.
        if (Mod(ModifierKeys.Shift)) a = Math.Round(a / (Math.PI / 12)) * (Math.PI / 12);
        return Mat3.RotationAt(a, c);
    }

    // Rámeček: objekty nejvyšší úrovně, jejichž ohraničení ho protíná; u přímého výběru kotvy uvnitř.
    private void MarqueeSelect(RectD r)
    {
        // Only unlocked top-level nodes that are visible, in visible layers, are candidates.
        var top = _ed.Doc.Layers.Where(l => l.Visible).SelectMany(l => l.Nodes).Where(n => n.Visible && !n.Locked);
        // Any overlap of bounds is enough. Shift adds to the selection.
        if (ToolState.Shared.ActiveTool != Tool.DirectSelect) { _ed.SelectMany(top.Where(n => n.GetBounds().IntersectsWith(r)).Select(n => n.Id), _shift); return; }
        // Collects anchors of every path in these subtrees whose position lies inside the marquee,
        // as node, subpath, anchor and position.
        var hits = top.SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>()
            .SelectMany(n => n.Path.Subpaths.SelectMany((sp, s) => sp.Anchors.Select((a, i) => (n.Id, s, i, a.Pos)))).Where(h => r.Contains(h.Pos)).ToList();
        _ed.SelectMany(hits.Select(h => h.Id), _shift);
        // Anchors are appended to the existing anchor selection, after their owning nodes have
        // been selected.
        _ed.AnchorSelection.AddRange(hits.Select(h => (h.Id, h.s, h.i)));
    }

    // --- Přímý výběr ----------------------------------------------------------

    // Kotva (H = 0) nebo táhlo vybrané kotvy (1 vstupní, 2 výstupní) vybraných cest pod bodem obrazovky.
    private (PathNode N, int S, int I, int H)? HitAnchor(Point s)
    {
        // Only unlocked paths inside the current selection are searched, so anchors of unselected
        // paths cannot be grabbed.
        foreach (var n in _ed.SelectedNodes().SelectMany(x => x.SelfAndDescendants()).OfType<PathNode>().Where(n => !n.Locked))
            for (int k = 0; k < n.Path.Subpaths.Count; k++)
                for (int i = 0; i < n.Path.Subpaths[k].Anchors.Count; i++)
                {
                    var a = n.Path.Subpaths[k].Anchors[i];
                    // The anchor point takes precedence over its own handles. The first anchor
                    // within 5 screen pixels wins.
                    if ((DocToScreen(a.Pos) - s).Length <= 5) return (n, k, i, 0);
                    // Handles can be grabbed only on selected anchors. A handle that sits exactly
                    // on its anchor (zero length) is skipped.
                    if (_ed.AnchorSelection.Contains((n.Id, k, i)))
                        for (int h = 1; h <= 2; h++)
                            if ((h == 1 ? a.InAbs : a.OutAbs) is var q && q != a.Pos && (DocToScreen(q) - s).Length <= 5) return (n, k, i, h);
                }
        // Nothing grabbable within 5 pixels.
        return null;
    }

    private void DirectDown(Vec2 p)
    {
        var sel = _ed.AnchorSelection;
        // The hit test uses the press point in screen coordinates (_downS).
        if (HitAnchor(_downS) is ({ } n, var k, var i, var h))
        {
            _seg = (n.Id, k, i, h);
            // A handle drag snapshots only the path that owns it.
            if (h > 0) { Begin(Drag.Handle, [n]); return; }
            var key = (n.Id, k, i);
            InvalidateVisual();
            // Shift-clicking a selected anchor deselects it, and no drag starts.
            if (_shift && sel.Remove(key)) return;
            // Clicking an unselected anchor replaces the selection unless Shift is held. Clicking
            // a selected one keeps the group for dragging.
            if (!sel.Contains(key)) { if (!_shift) sel.Clear(); sel.Add(key); }
            // Anchors drags measure from this anchor, so the grabbed anchor follows the snapped
            // cursor exactly.
            _p0 = n.Path.Subpaths[k].Anchors[i].Pos;
            // Snapshots every unlocked path that owns a selected anchor, each path once, so the
            // whole group moves.
            Begin(Drag.Anchors, sel.Select(a => _ed.Doc.FindById(a.NodeId)).OfType<PathNode>().Where(x => !x.Locked).Distinct());
        }
        else if (HitLeaf(p, mask: true) is { } leaf)
        {
            // Kotvy nevybrané cesty hledá HitAnchor až po jejím výběru: klik na kotvu ji vybere, ne ohne segment.
            if (!_ed.IsSelected(leaf.Id)) { _ed.Select(leaf.Id, _shift); if (HitAnchor(_downS) != null) { DirectDown(p); return; } }
            else if (!_shift) { sel.Clear(); InvalidateVisual(); }
            // Tažení segmentu ho ohne.
            if (leaf is PathNode pn && pn.Path.ClosestPoint(p) is { } c && c.Distance * _zoom <= 5)
            {
                // The clamp keeps 3t(1−t) at 0.3825 or more, so a grab near a segment end cannot
                // divide the bend by a tiny factor.
                _seg = (pn.Id, c.Subpath, c.Segment, Math.Clamp(c.T, 0.15, 0.85));
                Begin(Drag.Bend, [pn]);
            }
        }
        else
        {
            // A click on empty space clears the selection unless Shift is held, and starts a
            // marquee for anchors.
            if (!_shift) _ed.DeselectAll();
            _drag = Drag.Marquee;
        }
    }

    // --- Nůžky ------------------------------------------------------------------

    // Rozstřihne cestu v bodě kliku: nejdřív vybrané cesty, pak nejvyšší zasažená.
    private void Cut(Vec2 p)
    {
        // Selected nodes are searched first, then visible top-level nodes in reverse order, with
        // their descendants. The first unlocked path within 6 screen pixels is cut.
        var paths = _ed.SelectedNodes().Concat(_ed.Doc.Layers.Where(l => l.Visible).SelectMany(l => l.Nodes).Reverse().Where(n => n.Visible))
            .SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>();
        foreach (var n in paths)
            if (!n.Locked && n.Path.ClosestPoint(p) is { } c && c.Distance * _zoom <= 6)
            {
                // Near t = 0 the existing start anchor is cut, and near t = 1 the next anchor is
                // cut, wrapping to 0. Otherwise i = −1 asks for a new anchor. Example: segment 3
                // of 4 with T = 0.9995 gives i = 0.
                int count = n.Path.Subpaths[c.Subpath].Anchors.Count, i = c.T < 1e-3 ? c.Segment : c.T > 1 - 1e-3 ? (c.Segment + 1) % count : -1;
                // Vložení kotvy i řez jako jeden krok zpět.
                _ed.BeginPreview();
                // The split inserts the new anchor right after the segment's start, at index
                // Segment + 1.
                if (i < 0) { SplitSegment(n, c.Subpath, c.Segment, c.T); i = c.Segment + 1; }
                _ed.AnchorSelection.Clear();
                _ed.AnchorSelection.Add((n.Id, c.Subpath, i));
                // A result of zero means nothing was cut, which the status text reports as the end
                // of an open path.
                bool cut = _ed.CutSelectedAnchors() > 0;
                if (cut) _ed.History.PopLast();
                _ed.EndPreview();
                // Reports the outcome of the first path found. Later paths are not tried.
                Status?.Invoke(cut ? "Cesta rozstřižena." : "Konec otevřené cesty nelze rozstřihnout.");
                return;
            }
        // Reached only when no path lies within 6 screen pixels of the click.
        Status?.Invoke("Nůžky: klikněte na obrys cesty.");
    }

    // --- Tvary --------------------------------------------------------------------

    // Tvar z tažení: Shift = čtverec/pravidelný (u čáry po 45°), Alt = od středu.
    private PathNode NewShape(Tool t)
    {
        var ts = ToolState.Shared;
        var d = _cur - _p0;
        Vec2 e = _cur;
        if (Mod(ModifierKeys.Shift))
        {
            // The larger extent becomes the side of the square.
            var m = Math.Max(Math.Abs(d.X), Math.Abs(d.Y));
            // Line direction is rounded to a multiple of 45° while the drag length is kept. d =
            // (30, −10) gives about −18°, which rounds to 0°, so the end point is (31.6, 0) from
            // _p0.
            var a = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
            e = _p0 + new Vec2(Math.Cos(a), Math.Sin(a)) * d.Length;
            // Each sign is kept, so the square grows in the drag's direction. (30, −10) becomes
            // (30, −30).
            d = new(d.X < 0 ? -m : m, d.Y < 0 ? -m : m);
        }
        // Alt mirrors the extent around the press point, so the box spans _p0 − d to _p0 + d.
        var b = RectD.FromPoints([Mod(ModifierKeys.Alt) ? _p0 - d : _p0, _p0 + d]);
        // The default arm covers Line and any other tool, and a line uses the unboxed points _p0
        // and e.
        var (path, s) = t switch
        {
            Tool.Rectangle => (Shapes.Rectangle(b, ts.CornerRadius), new ShapeParams { Kind = ShapeKind.Rectangle, Box = b, CornerRadius = ts.CornerRadius }),
            Tool.Ellipse => (Shapes.Ellipse(b), new ShapeParams { Kind = ShapeKind.Ellipse, Box = b }),
            Tool.Polygon => (Shapes.Polygon(b, ts.PolygonSides), new ShapeParams { Kind = ShapeKind.Polygon, Box = b, Sides = ts.PolygonSides }),
            Tool.Star => (Shapes.Star(b, ts.StarPoints, ts.StarInnerRatio), new ShapeParams { Kind = ShapeKind.Star, Box = b, Sides = ts.StarPoints, InnerRatio = ts.StarInnerRatio }),
            _ => (Shapes.Line(_p0, e), new ShapeParams { Kind = ShapeKind.Line, LineStart = _p0, LineEnd = e }),
        };
        // Stores the shape parameters with the path and takes the current style from the tool
        // state.
        return new PathNode { Path = path, Shape = s, Style = ts.MakeStyle() };
    }

    // --- Text -----------------------------------------------------------------------

    // Editace textu na místě: pole nad textem; Enter / ztráta fokusu potvrdí, Shift+Enter = nový řádek, Esc zruší.
    private void EditText(TextNode? t, Vec2 p)
    {
        // Confirms any editor that is still open before a new one is created.
        _endEdit?.Invoke(true);
        var ts = ToolState.Shared;
        // With no existing text node, a new one is built at the snapped click point with the
        // tool's font settings. It is added to the document only when End commits non-empty text.
        var n = t ?? new TextNode { Pos = Snap(p), FontFamily = ts.FontFamily, FontSize = ts.FontSize, Bold = ts.Bold, Italic = ts.Italic, LineSpacing = ts.LineSpacing };
        // The current fill is copied only when it is visible.
        if (t == null && ts.CurrentFill.IsVisible) n.Fill = ts.CurrentFill.Clone();
        // The popup is placed at the text's screen position.
        var at = DocToScreen(n.Pos);
        var tb = new TextBox
        {
            Text = n.Text, AcceptsReturn = true, MinWidth = 60, FontFamily = new FontFamily(n.FontFamily), FontSize = Math.Max(6, n.FontSize * _zoom),
            FontWeight = n.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = n.Italic ? FontStyles.Italic : FontStyles.Normal,
        };
        // PlacementMode.Relative offsets are measured from the canvas's top-left corner.
        var pop = new Popup { PlacementTarget = this, Placement = PlacementMode.Relative, HorizontalOffset = at.X, VerticalOffset = at.Y, Child = tb, IsOpen = true };
        // Focus waits for Loaded, because the text box cannot take focus before it is in the
        // visual tree.
        tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        // Každé pole se uzavře jen jednou; nové otevřené pole předchozí nejdřív potvrdí.
        void End(bool ok)
        {
            // Esc and Enter close the popup, which also raises LostKeyboardFocus. This guard keeps
            // the second call from running again.
            if (!pop.IsOpen) return;
            pop.IsOpen = false;
            _endEdit = null;
            // Line breaks are stored as "\n".
            var s = tb.Text.Replace("\r\n", "\n");
            // Cancelling, or text that has not changed, leaves the document untouched.
            if (!ok || s == n.Text) return;
            // A new node is measured and then added as one undo step.
            if (t == null) { n.Text = s; n.Measure(); _ed.AddNode(n, "Text"); }
            else if (_ed.Doc.FindById(t.Id) is not TextNode live) return;
            else if (s.Length == 0) { _ed.Select(live.Id); _ed.DeleteSelected(); }
            else _ed.Commit("Upravit text", () => { live.Text = s; live.Measure(); });
        }
        // Registered so that the next EditText call can confirm this editor.
        _endEdit = End;
        // Clicking elsewhere confirms the edit.
        tb.LostKeyboardFocus += (_, _) => End(true);
        tb.PreviewKeyDown += (_, e) =>
        {
            // Only Esc and plain Enter are handled here. Shift+Enter falls through to the TextBox,
            // which inserts a line break because AcceptsReturn is set.
            if (e.Key != Key.Escape && (e.Key != Key.Enter || Mod(ModifierKeys.Shift))) return;
            e.Handled = true;
            End(e.Key == Key.Enter);
            // Keyboard focus goes back to the canvas so its shortcuts work again.
            Focus();
        };
    }

    // --- Kapátko a přechod ------------------------------------------------------------

    // Nasaje styl objektu do nástrojů; je-li vybráno něco jiného, přenese ho na výběr.
    private void Pick(Vec2 p)
    {
        var ts = ToolState.Shared;
        // The deepest hit is sampled, so a shape inside a group can be picked.
        var n = HitLeaf(p);
        // A path gives its fill, stroke and stroke style. A text node gives only its fill. Any
        // other hit does nothing.
        if (n is PathNode pn) (ts.CurrentFill, ts.CurrentStroke, ts.CurrentStrokeStyle) = (pn.Style.Fill.Clone(), pn.Style.Stroke.Clone(), pn.Style.StrokeStyle.Clone());
        else if (n is TextNode tn) ts.CurrentFill = tn.Fill.Clone();
        else return;
        // The style is transferred only when the sampled node is not part of the selection,
        // including inside selected groups.
        if (_ed.HasSelection && !_ed.SelectedNodes().Any(s => s.SelfAndDescendants().Contains(n)))
        {
            // A path source copies its whole style as one "Kapátko" step. A text source applies
            // only its fill.
            if (n is PathNode src) _ed.ApplyStyle("Kapátko", x => x.Style = src.Style.Clone());
            else _ed.SetFill(ts.CurrentFill);
        }
        // Notifies listeners that the tool's current style has changed.
        ts.RaiseStyleChanged();
        Status?.Invoke("Styl nasát.");
    }

    // Přechod výplně vybraných cest a textů podél tažení (v jednotkách ohraničení 0..1); zastávky zůstanou,
    // z plné barvy vznikne přechod do průhledna.
    private void SetGradient(Vec2 a, Vec2 b)
    {
        // Unlocked path and text nodes in the selected subtrees, each counted once.
        var ns = _ed.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).Where(n => !n.Locked && n is PathNode or TextNode).Distinct().ToList();
        // Nothing to change means no empty undo step.
        if (ns.Count == 0) return;
        _ed.Commit("Přechod", () =>
        {
            foreach (var n in ns)
            {
                // Paths use their geometry bounds, and text uses the node's bounds.
                var (r, f) = n is PathNode pn ? (pn.Path.GetBounds(), pn.Style.Fill) : (n.GetBounds(), ((TextNode)n).Fill);
                // Maps a document point into 0..1 of the bounds. The 1e-6 floor avoids division by
                // zero for flat shapes. With bounds (10, 20, 100, 50), the point (60, 45) maps to
                // (0.5, 0.5).
                Vec2 U(Vec2 v) => new((v.X - r.X) / Math.Max(r.Width, 1e-6), (v.Y - r.Y) / Math.Max(r.Height, 1e-6));
                // A hidden fill falls back to the current tool fill for the colour.
                var c = (f.IsVisible ? f : ToolState.Shared.CurrentFill).RepresentativeColor();
                // An existing gradient keeps its stops. Any other fill becomes a linear gradient
                // from the colour to the same colour with alpha 0.
                var g = f.Kind is PaintKind.LinearGradient or PaintKind.RadialGradient ? f.Clone() : Paint.Linear(c, c.WithAlpha(0));
                (g.Kind, g.GradStart, g.GradEnd) = (ToolState.Shared.GradientRadial ? PaintKind.RadialGradient : PaintKind.LinearGradient, U(a), U(b));
                // The new gradient replaces the fill of each target inside the single Commit.
                if (n is PathNode q) q.Style.Fill = g; else ((TextNode)n).Fill = g;
            }
        });
    }

    // --- Plátna ---------------------------------------------------------------------

    // Úchyt nebo hrana aktivního plátna pod bodem obrazovky (index úchytu), jinak -1.
    private int BoardHit(RectD r, Point s)
    {
        // A handle hit is returned first.
        int h = HitHandle(r, s);
        Point a = DocToScreen(r.TopLeft), b = DocToScreen(new(r.Right, r.Bottom));
        // Outside the board grown by 4 screen pixels, h is returned, which is −1 when no handle
        // was hit.
        if (h >= 0 || s.X < a.X - 4 || s.X > b.X + 4 || s.Y < a.Y - 4 || s.Y > b.Y + 4) return h;
        // Edges are tested in the order left (7), right (3), top (1), bottom (5), so on a tiny
        // board the left edge wins. Inside the band but away from every edge, the result is −1.
        return Math.Abs(s.X - a.X) <= 4 ? 7 : Math.Abs(s.X - b.X) <= 4 ? 3 : Math.Abs(s.Y - a.Y) <= 4 ? 1 : Math.Abs(s.Y - b.Y) <= 4 ? 5 : -1;
    }

    private void BoardDown(Vec2 p)
    {
        var d = _ed.Doc;
        // _box0 is the board as it was at press time, used by Resized and for rollback.
        _box0 = d.ActiveBoard.Rect;
        // Grabbing a handle or an edge starts resizing the active board.
        if ((_handle = BoardHit(_box0, _downS)) >= 0) { _drag = Drag.BoardSize; return; }
        // The last board containing the point wins.
        int i = d.Artboards.FindLastIndex(b => b.Rect.Contains(p));
        // Clicking outside every board starts drawing a new one from a snapped point.
        if (i < 0) { _p0 = _cur = Snap(p); _drag = Drag.Board; }
        else if (d.Artboards[i] != d.ActiveBoard) _ed.Commit("Aktivovat plátno", () => d.ActiveBoardIndex = i);
    }

    private static RectD Resized(RectD r, int h, Vec2 q)
    {
        // Each handle decides which edges follow q. For example, handle 3 moves only the right
        // edge.
        double x0 = h is 0 or 6 or 7 ? q.X : r.X, x1 = h is 2 or 3 or 4 ? q.X : r.Right, y0 = h is 0 or 1 or 2 ? q.Y : r.Y, y1 = h is 4 or 5 or 6 ? q.Y : r.Bottom;
        // Min and Max normalise a drag past the opposite edge. With r = (0, 0, 100, 50), handle 3
        // and q.X = −20, the result starts at x = −20 with width 20. Width and height never go
        // below 8.
        return new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(8, Math.Abs(x1 - x0)), Math.Max(8, Math.Abs(y1 - y0)));
    }

    // --- Tvarovač ---------------------------------------------------------------------

    // Buňky vybraných cest (null, jsou-li méně než dvě); Redraw je při změně dokumentu zahodí.
    private List<BuilderCell>? Cells()
    {
        // The cache key is the selection's ids. A change in ids triggers a rebuild on the next
        // call.
        var key = string.Join(",", _ed.SelectedIds);
        if (_cells == null || key != _cellKey)
        {
            _cellKey = key;
            // Sources are the unlocked paths in the selected subtrees, each once.
            // ApplyShapeBuilder later receives them together with the cells.
            _srcs = [.. _ed.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>().Where(n => !n.Locked).Distinct()];
            // With fewer than two sources an empty list is cached, which makes the method return
            // null.
            _cells = _srcs.Count < 2 ? [] : ShapeBuilder.Decompose([.. _srcs.Select(n => n.Path)]);
        }
        // Callers treat null as meaning the shape builder is not usable.
        return _cells.Count > 0 ? _cells : null;
    }

    private void Collect(Vec2 p)
    {
        // Adds the topmost cell under the point, and each cell at most once, so sweeping over a
        // cell repeatedly chooses it only once.
        if (_cells?.LastOrDefault(c => c.HitTest(p)) is { } c && !_chosen.Contains(c)) _chosen.Add(c);
    }

    // --- Vykreslení -------------------------------------------------------------------

    private void RenderToolOverlay(DrawingContext dc)
    {
        var t = ToolState.Shared.ActiveTool;
        // The board handles are drawn before the zoom and pan transform is pushed.
        if (t == Tool.Artboard) DrawHandles(dc, _ed.Doc.ActiveBoard.Rect);
        // Maps document coordinates to screen coordinates, so the drawing below uses document
        // units.
        dc.PushTransform(new MatrixTransform(_zoom, 0, 0, _zoom, _pan.X, _pan.Y));
        // A pen width of 1/_zoom draws one screen pixel at any zoom.
        var pen = Frozen(new Pen(_acc, 1 / _zoom));
        if (t == Tool.ShapeBuilder)
        {
            // Red while Alt was held at the start of a build drag, the Alt state that Finish
            // passes to ApplyShapeBuilder. Blue otherwise. Both use alpha 90.
            var fill = Frozen(new SolidColorBrush(_drag == Drag.Build && _alt ? Color.FromArgb(90, 230, 40, 40) : Color.FromArgb(90, 40, 140, 255)));
            // The hovered cell is added to the chosen cells, and OfType drops it when it is null.
            foreach (var c in _chosen.Append(_hoverCell).OfType<BuilderCell>()) dc.DrawGeometry(fill, pen, WpfInterop.ToGeometry(c.Region));
        }
        // Drag outlines appear only after the 3 px threshold, matching what Finish would commit.
        if (_moved)
            switch (_drag)
            {
                case Drag.Marquee or Drag.Board:
                    dc.DrawRectangle(null, Frozen(new Pen(_acc, 1 / _zoom) { DashStyle = DashStyles.Dash }), RectD.FromPoints([_p0, _cur]).ToRect());
                    break;
                // The pencil stroke is previewed as the raw points joined by handle-less anchors.
                // Fitting happens only in Finish.
                case Drag.Pencil: dc.DrawGeometry(null, pen, WpfInterop.ToGeometry(new VectorPath(new Subpath { Anchors = _pts.ConvertAll(v => new Anchor(v)) }))); break;
                // Rebuilds the shape each frame with the live modifiers, so the outline matches
                // what Finish would add.
                case Drag.Shape: dc.DrawGeometry(null, pen, WpfInterop.ToGeometry(NewShape(t).Path)); break;
                case Drag.Gradient:
                    dc.DrawLine(pen, _p0.ToPoint(), _cur.ToPoint());
                    // Marks the start and end of the gradient drag with dots of radius 3 screen
                    // pixels.
                    foreach (var v in new[] { _p0, _cur }) dc.DrawEllipse(_acc, null, v.ToPoint(), 3 / _zoom, 3 / _zoom);
                    break;
            }
        // Smart guides are drawn after Pop, outside the zoom transform, with a 1-pixel pen.
        dc.Pop();
        var sg = Frozen(new Pen(Brushes.Magenta, 1));
        foreach (var (v, at) in _smart) DrawGuide(dc, !v, at, sg);
    }
}
