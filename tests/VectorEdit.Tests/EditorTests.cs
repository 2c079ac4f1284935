/*
 * Exercises the Editor command layer end to end. Each test builds a 400×300 document through With,
 * runs commands on the selection, and then checks the scene through hit tests, bounds, fill
 * colours, node order and computed areas. After Undo, nodes are looked up again with FindById. The
 * last test runs every command with nothing selected and checks that neither the serialized
 * document nor Dirty changes.
 */
using VectorEdit.Core;
using Xunit;

namespace VectorEdit.Tests;

/// <summary>Editor: výběr, historie a příkazy (podle kontrol v SelfTest.cs).</summary>
public class EditorTests
{
    static PathNode Node(VectorPath path, Rgba fill) => new() { Path = path, Style = new Style { Fill = Paint.Solid(fill) } };
    static PathNode Rect(double x, double y, double w, double h, Rgba fill) => Node(Shapes.Rectangle(new RectD(x, y, w, h), 0), fill);
    static PathNode Circle(double x, double y, double d, Rgba fill) => Node(Shapes.Ellipse(new RectD(x, y, d, d)), fill);
    static readonly Rgba Red = new(255, 0, 0), Blue = new(0, 0, 255);
    /// <summary>
    /// Shoelace formula. Each polyline from FlattenAll(0.1) is zipped with itself shifted by one,
    /// so the last point pairs with the first. Cross products over all subpaths are summed before
    /// the absolute value is taken, then halved. A 100×100 square gives 10000, and a circle of
    /// diameter 100 gives about 7854.
    /// </summary>
    static double Area(SceneNode n) => Math.Abs(((PathNode)n).Path.FlattenAll(0.1).Sum(l => l.Zip([.. l.Skip(1), l[0]], (a, b) => a.X * b.Y - b.X * a.Y).Sum())) / 2;

    /// <summary>
    /// Every node passed in ends up selected, so commands act on all of them unless a later Select
    /// narrows the selection.
    /// </summary>
    static Editor With(params SceneNode[] nodes)
    {
        var ed = new Editor(Document.New(400, 300));
        foreach (var n in nodes) ed.AddNode(n);
        ed.SelectMany(nodes.Select(n => n.Id));
        return ed;
    }

    [Fact]
    public void SelectMoveAndRepeat()
    {
        var n = Rect(20, 20, 60, 60, Red);
        var ed = With(n);
        Assert.Same(n, ed.Doc.HitTestTop(new Vec2(50, 50), 2));
        // Bounds move from (20, 20) to (120, 70). RepeatTransform then applies the same 100, 50
        // again, giving (220, 120).
        ed.MoveSelected(100, 50);
        Assert.Equal(new RectD(120, 70, 60, 60), ed.Doc.FindById(n.Id)!.GetBounds());
        Assert.True(ed.RepeatTransform());
        Assert.Equal(new Vec2(220, 120), ed.Doc.FindById(n.Id)!.GetBounds().TopLeft);
        // Vybraná skupina i její člen (z panelu vrstev): člen se posune jen jednou.
        ed.GroupSelected();
        // The second argument keeps the current selection, so the group and its own child are both
        // selected. The move must still shift x by 10 only (220 → 230), not by 20.
        ed.Select(n.Id, true);
        ed.MoveSelected(10, 0);
        Assert.Equal(230, ed.Doc.FindById(n.Id)!.GetBounds().X);
    }

    [Fact]
    public void UndoRedoRestoreSnapshots()
    {
        var n = Rect(10, 10, 80, 80, Red);
        var ed = With(n);
        ed.SetFill(Paint.Solid(Blue));
        ed.Undo();
        Assert.Equal(Red, ((PathNode)ed.Doc.FindById(n.Id)!).Style.Fill.Color);
        Assert.True(ed.IsSelected(n.Id));
        ed.Redo();
        Assert.Equal(Blue, ((PathNode)ed.Doc.FindById(n.Id)!).Style.Fill.Color);

        ed.AddGuide(false, 100);
        ed.Undo();
        Assert.Empty(ed.Doc.Guides);
        ed.Redo();
        Assert.Single(ed.Doc.Guides);

        // Prázdný krok zahozený PopLast: Undo pak vrací předchozí krok (vodítko).
        ed.Commit("nic", () => { });
        ed.History.PopLast();
        ed.Undo();
        Assert.Empty(ed.Doc.Guides);

        // Tažení v náhledu = jeden krok.
        ed.BeginPreview();
        var p = (PathNode)ed.Doc.FindById(n.Id)!;
        p.Style.Fill = Paint.Solid(new Rgba(1, 2, 3));
        p.Style.Fill = Paint.Solid(new Rgba(4, 5, 6));
        ed.EndPreview();
        // A single Undo skips both preview writes and lands on the Blue restored by the earlier
        // Redo.
        ed.Undo();
        Assert.Equal(Blue, ((PathNode)ed.Doc.FindById(n.Id)!).Style.Fill.Color);
    }

    [Fact]
    public void ArrangeAlignGroupUngroup()
    {
        Rgba green = new(0, 128, 0);
        PathNode a = Rect(10, 10, 80, 80, Red), b = Rect(10, 10, 80, 80, Blue), c = Rect(200, 10, 10, 10, green);
        var ed = With(a, b, c);
        ed.Select(b.Id);
        // a and b overlap exactly, and b was added later, so b is on top. After ToBack, a hit test
        // at their centre finds a.
        ed.ArrangeSelected(ArrangeOp.ToBack);
        Assert.Same(a, ed.Doc.HitTestTop(new Vec2(50, 50), 0));

        ed.SelectMany([a.Id, c.Id]);
        ed.GroupSelected();
        // The group ends up last in the layer and keeps its children in document order. Ungrouping
        // puts them back after b, which ToBack moved to the front of the list.
        var g = Assert.IsType<GroupNode>(ed.Doc.Layers[0].Nodes[^1]);
        Assert.Equal(new SceneNode[] { a, c }, g.Children);
        ed.UngroupSelected();
        Assert.Equal(new SceneNode[] { b, a, c }, ed.Doc.Layers[0].Nodes);

        ed.Select(a.Id);
        ed.AlignSelected(AlignMode.HCenter, toCanvas: true);
        ed.AlignSelected(AlignMode.VCenter, toCanvas: true);
        Assert.Equal(new Vec2(200, 150), a.GetBounds().Center);

        // O krok výš/níž: vybrané u kraje ani jejich vybraný soused se nepřehodí.
        PathNode[] x = [.. Enumerable.Range(0, 4).Select(i => Rect(i, 0, 5, 5, Red))];
        ed = With(x);
        void Step(ArrangeOp op, SceneNode[] sel, params SceneNode[] order)
        {
            ed.SelectMany(sel.Select(n => n.Id));
            ed.ArrangeSelected(op);
            Assert.Equal(order, ed.Doc.Layers[0].Nodes);
        }
        Step(ArrangeOp.Forward, [x[2], x[3]], x);
        Step(ArrangeOp.Backward, [x[0], x[1]], x);
        // Only the block x1, x2 can move. It passes x3, giving x0, x3, x1, x2.
        Step(ArrangeOp.Forward, [x[1], x[2]], x[0], x[3], x[1], x[2]);
    }

    [Fact]
    public void CopyPasteKeepsStyle()
    {
        var n = Rect(10, 10, 50, 50, new Rgba(123, 45, 67));
        var ed = With(n);
        var ed2 = With(Rect(0, 0, 5, 5, Red));
        // The copy lands 5 px to the right (10 + 5 = 15) and gets an Id that does not clash with
        // the node already in ed2.
        ed2.PasteFromJson(ed.CopySelectedToJson(), 5, 0);
        var p = Assert.IsType<PathNode>(ed2.Doc.Layers[0].Nodes[^1]);
        Assert.Equal(new Rgba(123, 45, 67), p.Style.Fill.Color);
        Assert.Equal(15, p.GetBounds().X, 6);
        Assert.Equal(new[] { p.Id }, ed2.SelectedIds);
        Assert.Equal(2, ed2.Doc.AllNodes().Select(x => x.Id).Distinct().Count());

        // Kopie v pořadí dokumentu, ne výběru; člen vybrané skupiny jen jednou, ve skupině.
        PathNode a = Rect(0, 0, 10, 10, Red), b = Rect(0, 0, 10, 10, Blue);
        ed = With(a, b);
        ed.SelectMany([b.Id, a.Id]);
        // b was selected before a, yet the pasted copies come out Red then Blue, following layer
        // order.
        ed.PasteFromJson(ed.CopySelectedToJson(), 0, 0);
        Assert.Equal([Red, Blue, Red, Blue], ed.Doc.Layers[0].Nodes.Select(n => ((PathNode)n).Style.Fill.Color));
        ed.SelectMany([a.Id, b.Id]);
        ed.GroupSelected();
        ed.Select(a.Id, true);
        // Before pasting, AllNodes counts five: the group, a, b and the two earlier copies. The
        // copied group with its two children adds three, giving 8. Copying a separately as well
        // would give 9.
        ed.PasteFromJson(ed.CopySelectedToJson(), 0, 0);
        Assert.Equal(8, ed.Doc.AllNodes().Count());
    }

    [Fact]
    public void CutAndJoinRectangle()
    {
        var rect = Rect(20, 20, 100, 100, Red);
        var ed = With(rect);
        ed.AnchorSelection.Add((rect.Id, 0, 1));
        // Cutting anchor 1 of the closed four-anchor rectangle opens it into five anchors, with
        // the first and last at the same point.
        Assert.Equal(1, ed.CutSelectedAnchors());
        var sp = rect.Path.Subpaths[0];
        Assert.False(sp.Closed);
        Assert.Equal(5, sp.Anchors.Count);
        Assert.Equal(sp.Anchors[0].Pos, sp.Anchors[^1].Pos);
        // Koncová kotva otevřené cesty se rozpojit nedá.
        ed.AnchorSelection.Add((rect.Id, 0, 0));
        Assert.Equal(0, ed.CutSelectedAnchors());
        ed.AnchorSelection.Add((rect.Id, 0, 4));
        // Joining the two coincident ends closes the path again and merges them back into four
        // anchors.
        Assert.True(ed.JoinSelectedAnchors());
        Assert.True(sp.Closed);
        Assert.Equal(4, sp.Anchors.Count);
        ed.AnchorSelection.AddRange([(rect.Id, 0, 0), (rect.Id, 0, 1)]);
        Assert.False(ed.JoinSelectedAnchors());
        // Smazání kotev: ze čtyř zbudou dvě, ze dvou žádná a cesta zmizí.
        ed.AnchorSelection.Clear();
        ed.AnchorSelection.AddRange([(rect.Id, 0, 0), (rect.Id, 0, 2)]);
        Assert.Equal(2, ed.DeleteSelectedAnchors());
        Assert.Equal(2, sp.Anchors.Count);
        ed.AnchorSelection.AddRange([(rect.Id, 0, 0), (rect.Id, 0, 1)]);
        Assert.Equal(2, ed.DeleteSelectedAnchors());
        Assert.Empty(ed.Doc.Layers[0].Nodes);
    }

    [Fact]
    public void BoolOpsUnionAndMinusFront()
    {
        var ed = With(Circle(10, 10, 100, Red), Circle(80, 10, 100, Blue));
        // The union replaces both circles with one path carrying the fill of the upper circle,
        // Blue.
        Assert.True(ed.ApplyBoolOp(BoolOp.Union));
        var u = Assert.IsType<PathNode>(Assert.Single(ed.Doc.Layers[0].Nodes));
        Assert.Equal(Blue, u.Style.Fill.Color);

        var green = new Rgba(0, 128, 0);
        ed = With(Rect(10, 10, 100, 100, green), Circle(35, 35, 50, Rgba.Black));
        Assert.True(ed.ApplyBoolOp(BoolOp.Subtract));
        // The black circle, added last, acts as the cutter: (60, 60) inside it becomes empty while
        // the green corner remains. With only one path left, a further union is refused.
        Assert.Null(ed.Doc.HitTestTop(new Vec2(60, 60), 0));
        Assert.Equal(green, ((PathNode)ed.Doc.HitTestTop(new Vec2(20, 20), 0)!).Style.Fill.Color);
        Assert.False(ed.ApplyBoolOp(BoolOp.Union));

        // Vybraná skupina dvou cest: sjednotí se cesty v ní.
        ed = With(Rect(100, 100, 200, 100, Red), Rect(200, 150, 200, 100, Blue));
        ed.GroupSelected();
        Assert.True(ed.ApplyBoolOp(BoolOp.Union));
        var g = Assert.IsType<GroupNode>(Assert.Single(ed.Doc.Layers[0].Nodes));
        // Two 200×100 rectangles overlap in a 100×50 area: 20000 + 20000 − 5000 = 35000. The
        // result stays inside the group as its only child.
        Assert.Equal(35000, Area(Assert.Single(g.Children)), 0);
    }

    [Fact]
    public void ShapeBuilderMergeUndoSubtract()
    {
        PathNode a = Rect(0, 10, 60, 60, Red), b = Rect(40, 10, 60, 60, Blue);
        var ed = With(a, b);
        var cells = ShapeBuilder.Decompose([a.Path, b.Path]);
        // a spans x 0–60 and b spans x 40–100. The points at x 20 (a only) and x 50 (overlap) pick
        // the cells that are merged into one red shape.
        var chosen = cells.Where(c => c.HitTest(new Vec2(20, 40)) || c.HitTest(new Vec2(50, 40))).ToList();
        ed.ApplyShapeBuilder([a, b], cells, chosen, sub: false);
        var doc = ed.Doc;
        Assert.Equal(2, doc.Layers[0].Nodes.Count);
        Assert.Equal(Red, ((PathNode)doc.HitTestTop(new Vec2(50, 40), 0)!).Style.Fill.Color);
        Assert.Equal(Blue, ((PathNode)doc.HitTestTop(new Vec2(90, 40), 0)!).Style.Fill.Color);

        ed.Undo();
        // Undo restores a snapshot, so the nodes are looked up again by Id before they are
        // decomposed.
        PathNode a2 = (PathNode)ed.Doc.FindById(a.Id)!, b2 = (PathNode)ed.Doc.FindById(b.Id)!;
        var cells2 = ShapeBuilder.Decompose([a2.Path, b2.Path]);
        ed.ApplyShapeBuilder([a2, b2], cells2, [cells2.First(c => c.HitTest(new Vec2(50, 40)))], sub: true);
        // Subtracting the overlap cell leaves a hole at x 50, while the original a and b objects
        // stay in place on either side.
        Assert.Null(ed.Doc.HitTestTop(new Vec2(50, 40), 0));
        Assert.Same(a2, ed.Doc.HitTestTop(new Vec2(20, 40), 0));
        Assert.Same(b2, ed.Doc.HitTestTop(new Vec2(90, 40), 0));
    }

    [Fact]
    public void BlendGivesPurpleMiddleStep()
    {
        var ed = With(Circle(10, 10, 80, Red), Circle(310, 10, 80, Blue));
        Assert.True(ed.BlendSelected(3));
        var nodes = ed.Doc.Layers[0].Nodes;
        Assert.Equal(3, nodes.Count);
        // The layer holds the first circle, a group of in-between steps, and the last circle. The
        // middle of three steps takes the halfway colour (255 / 2 = 127.5, stored as 128) and is
        // centred at 200, midway between centres 50 and 350.
        var mid = (PathNode)Assert.IsType<GroupNode>(nodes[1]).Children[1];
        Assert.Equal(new Rgba(128, 0, 128), mid.Style.Fill.Color);
        Assert.Equal(200, mid.GetBounds().Center.X, 0);

        // Obdélník a kruh: mezikroky se nekroutí, plocha klesá mezi 10000 a 7854.
        ed = With(Rect(100, 100, 100, 100, Red), Circle(400, 100, 100, Blue));
        Assert.True(ed.BlendSelected(3));
        var areas = ((GroupNode)ed.Doc.Layers[0].Nodes[1]).Children.Select(Area).ToList();
        Assert.True(areas[0] < 10000 && areas[0] > areas[1] && areas[1] > areas[2] && areas[2] > 7854, string.Join(" ", areas));
    }

    [Fact]
    public void ClipMaskHidesOutside()
    {
        var bg = Rect(0, 0, 200, 200, new Rgba(0, 150, 0));
        // The unstyled ellipse is the upper node and serves as the mask, while the background
        // stays the group's first child.
        var ed = With(bg, new PathNode { Path = Shapes.Ellipse(new RectD(50, 50, 100, 100)) });
        Assert.True(ed.MakeClipMask());
        var g = Assert.IsType<GroupNode>(Assert.Single(ed.Doc.Layers[0].Nodes));
        Assert.Same(bg, g.Children[0]);
        Assert.Same(g, ed.Doc.HitTestTop(new Vec2(100, 100), 0));
        Assert.Null(ed.Doc.HitTestTop(new Vec2(10, 10), 0));
        // Releasing returns 1. The group remains, and (10, 10) inside the green square now hits
        // it.
        Assert.Equal(1, ed.ReleaseClipMask());
        Assert.Same(g, ed.Doc.HitTestTop(new Vec2(10, 10), 0));
        ed.Select(bg.Id);
        Assert.False(ed.MakeClipMask());
    }

    [Fact]
    public void PathCommandsReturnCounts()
    {
        var rect = Rect(50, 50, 100, 100, Red);
        var line = Node(Shapes.Line(new Vec2(20, 250), new Vec2(180, 250)), Red);
        line.Style.Stroke = Paint.Solid(Blue);
        line.Style.StrokeStyle.Width = 20;
        var ed = With(rect, line);
        // Only the closed rectangle counts; the open line does not. Grown by 20 on each side, the
        // 100-wide square becomes 140 wide.
        Assert.Equal(1, ed.OffsetSelected(20));
        Assert.Equal(140, ed.Doc.Layers[0].Nodes[1].GetBounds().Width, 0);
        ed.SelectMany([rect.Id, line.Id]);
        // One node is converted: the line becomes a filled outline in its stroke colour, about as
        // tall as the 20 px width. A second call finds nothing left to convert.
        Assert.Equal(1, ed.OutlineStrokeSelected());
        Assert.Equal(Blue, line.Style.Fill.Color);
        Assert.InRange(line.GetBounds().Height, 19, 21);
        Assert.Equal(0, ed.OutlineStrokeSelected());
        ed.Select(rect.Id);
        Assert.Equal(4, ed.RoundSelectedCorners(10));
        ed.AnchorSelection.Add((rect.Id, 0, 0));
        Assert.Equal(0, ed.RoundSelectedCorners(10));
        // Velký poloměr: každý roh stejně jako Shapes.Rectangle, poloměr půlky strany dá kruh.
        var sq = Rect(0, 0, 100, 100, Red);
        ed = With(sq);
        Assert.Equal(4, ed.RoundSelectedCorners(40));
        Assert.Equal(Area(Node(Shapes.Rectangle(new RectD(0, 0, 100, 100), 40), Red)), Area(sq), 3);
        ed = With(sq = Rect(0, 0, 100, 100, Red));
        ed.RoundSelectedCorners(50);
        Assert.Equal(Area(Circle(0, 0, 100, Red)), Area(sq), 1);

        // An open half circle of radius 50 around (100, 100), running from angle 0 to π in 51
        // points.
        var pts = Enumerable.Range(0, 51).Select(i => new Vec2(100 + 50 * Math.Cos(i * Math.PI / 50), 100 + 50 * Math.Sin(i * Math.PI / 50)));
        var arc = Node(new VectorPath(new Subpath { Anchors = [.. pts.Select(p => new Anchor(p))] }), Red);
        ed = With(arc);
        // Simplify counts the one path. Opening an already open path counts 0, offset skips the
        // open arc, and only closing it counts 1.
        Assert.Equal(1, ed.SimplifySelected(2));
        Assert.Equal(0, ed.SetPathClosed(false));
        Assert.Equal(0, ed.OffsetSelected(10));
        Assert.Equal(1, ed.SetPathClosed(true));
    }

    [Fact]
    public void SymbolsCreatePlaceUpdateDetach()
    {
        var ed = With(Rect(0, 0, 20, 20, Red), Circle(10, 0, 20, Blue));
        var def = ed.MakeSymbol()!;
        var inst = Assert.IsType<GroupNode>(Assert.Single(ed.Doc.Layers[0].Nodes));
        // MakeSymbol replaces the two selected shapes with one group that links to the new
        // definition and holds both shapes as children.
        Assert.Equal((def.Id, 2), (inst.SymbolId, inst.Children.Count));
        var copy = ed.PlaceSymbolInstance(def.Id, new Vec2(200, 200))!;
        Assert.Equal(new Vec2(200, 200), copy.GetBounds().Center);
        Assert.Null(ed.PlaceSymbolInstance(999, default));

        ed.Select(inst.Id);
        ed.SetFill(Paint.Solid(Rgba.Black));
        // After the instance is recoloured, updating pushes its content to the other instance
        // (count 1), which keeps its own centre at (200, 200).
        Assert.Equal(1, ed.UpdateSymbolInstances(inst));
        Assert.All(copy.Children, c => Assert.Equal(Rgba.Black, ((PathNode)c).Style.Fill.Color));
        Assert.Equal(new Vec2(200, 200), copy.GetBounds().Center);
        ed.DetachSymbol(copy);
        Assert.Equal(0, copy.SymbolId);
        Assert.Equal(0, ed.UpdateSymbolInstances(inst));
    }

    [Fact]
    public void NothingSelectedChangesNothing()
    {
        var ed = With(Rect(10, 10, 50, 50, Red));
        // Reset so the final check sees only what the calls below change.
        ed.Dirty = false;
        ed.DeselectAll();
        var before = DocIO.Serialize(ed.Doc);
        ed.MoveSelected(5, 5); ed.FlipSelected(true); ed.DuplicateSelected(5, 5); ed.DeleteSelected();
        ed.AlignSelected(AlignMode.Left, false); ed.ArrangeSelected(ArrangeOp.ToFront); ed.GroupSelected(); ed.UngroupSelected();
        ed.SetFill(Paint.Solid(Blue)); ed.ApplyStyle("x", p => p.Style.EvenOdd = true); ed.ConvertSelectedAnchors(true);
        Assert.Equal(0, ed.SelectSame(true) + ed.CutSelectedAnchors() + ed.RoundSelectedCorners(5) + ed.SetPathClosed(false)
            + ed.SimplifySelected(1) + ed.DeleteSelectedAnchors() + ed.OffsetSelected(5) + ed.OutlineStrokeSelected() + ed.ReleaseClipMask());
        Assert.False(ed.JoinSelectedAnchors() || ed.BlendSelected(2) || ed.ApplyBoolOp(BoolOp.Union) || ed.MakeClipMask()
            || ed.RepeatTransform() || ed.MakeSymbol() != null);
        ed.ClearGuides();
        // The whole serialized document is compared, so any stray change, even to guides or node
        // order, fails the test.
        Assert.Equal(before, DocIO.Serialize(ed.Doc));
        Assert.False(ed.Dirty);
    }
}
