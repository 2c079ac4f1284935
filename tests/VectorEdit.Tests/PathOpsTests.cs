using VectorEdit.Core;
using Xunit;

namespace VectorEdit.Tests;

public class PathOpsTests
{
    static VectorPath Sq(double x, double y, double s) => Shapes.Rectangle(new RectD(x, y, s, s), 0);
    static VectorPath Circle(double cx, double cy, double r) => Shapes.Ellipse(new RectD(cx - r, cy - r, 2 * r, 2 * r));
    static bool In(VectorPath p, double x, double y) => p.Contains(new Vec2(x, y), false);

    [Fact]
    public void BooleanOperations()
    {
        var u = PathOps.Apply(BoolOp.Union, [Circle(50, 50, 30), Circle(90, 50, 30)]);
        Assert.Single(u.Subpaths);
        Assert.True(In(u, 50, 50) && In(u, 90, 50) && In(u, 70, 50) && !In(u, 70, 20));

        var hole = PathOps.Apply(BoolOp.Subtract, [Circle(50, 50, 40), Circle(50, 50, 20)]);
        Assert.True(!In(hole, 50, 50) && In(hole, 50, 15));

        var a = Sq(0, 0, 100); var b = Sq(50, 50, 100);
        var i = PathOps.Apply(BoolOp.Intersect, [a, b]);
        Assert.True(In(i, 75, 75) && !In(i, 25, 25) && !In(i, 125, 125));
        var x = PathOps.Apply(BoolOp.Exclude, [a, b]);
        Assert.True(!In(x, 75, 75) && In(x, 25, 25) && In(x, 125, 125) && !In(x, 25, 125));
        Assert.True(PathOps.Apply(BoolOp.Intersect, [a, Sq(200, 200, 10)]).IsEmpty);
    }

    [Fact]
    public void DecomposeGivesThreeCellsWithSources()
    {
        var cells = ShapeBuilder.Decompose([Shapes.Rectangle(new RectD(0, 10, 60, 60), 0), Shapes.Rectangle(new RectD(40, 10, 60, 60), 0)]);
        Assert.Equal(3, cells.Count);
        Assert.Equal([0, 1], cells.Single(c => c.HitTest(new Vec2(50, 40))).Sources);
        Assert.Equal([1], cells.Single(c => c.HitTest(new Vec2(90, 40))).Sources);
        Assert.False(cells.Single(c => c.HitTest(new Vec2(20, 40))).HitTest(new Vec2(50, 40)));
    }

    [Fact]
    public void OffsetAndOutline()
    {
        var sq = Sq(50, 50, 100);
        Assert.Equal(140, OffsetOps.OffsetPath(sq, 20, LineJoin.Miter, 4)!.GetBounds().Width, 0.5);
        Assert.Equal(60, OffsetOps.OffsetPath(sq, -20, LineJoin.Round, 4)!.GetBounds().Width, 0.5);
        Assert.Null(OffsetOps.OffsetPath(sq, -60, LineJoin.Miter, 4));

        var o = OffsetOps.OutlineStroke(Shapes.Line(new Vec2(20, 50), new Vec2(180, 50)), new StrokeStyle { Width = 20 })!;
        var bb = o.GetBounds();
        Assert.True(Math.Abs(bb.Y - 40) < 0.5 && Math.Abs(bb.Bottom - 60) < 0.5 && Math.Abs(bb.X - 20) < 0.5);
        var round = OffsetOps.OutlineStroke(Shapes.Line(new Vec2(20, 50), new Vec2(180, 50)), new StrokeStyle { Width = 20, Cap = LineCap.Round })!;
        Assert.Equal(10, round.GetBounds().X, 0.5);
        var ring = OffsetOps.OutlineStroke(sq, new StrokeStyle { Width = 10 })!;
        Assert.True(In(ring, 50, 100) && !In(ring, 100, 100));
        Assert.Null(OffsetOps.OutlineStroke(sq, new StrokeStyle { Width = 0 }));
    }

    [Fact]
    public void FitterFollowsSemicircle()
    {
        var pts = Enumerable.Range(0, 51).Select(i => new Vec2(100 + 80 * Math.Cos(Math.PI * i / 50), 120 - 80 * Math.Sin(Math.PI * i / 50))).ToList();
        var fit = PathFitter.Fit(pts, 2.0, closed: false, smooth: true);
        Assert.InRange(fit.Anchors.Count, 2, 10);
        var path = new VectorPath(fit);
        Assert.True(pts.Max(p => path.ClosestPoint(p)!.Value.Distance) < 3);
        Assert.All(fit.Anchors.Skip(1).SkipLast(1), a => Assert.Equal(AnchorType.Smooth, a.Type));
        // obdélník zploštěný a znovu proložený si nechá 4 ostré rohy
        var rect = PathOps.Simplify(Sq(0, 0, 100).Subpaths[0], 1);
        Assert.True(rect.Closed && rect.Anchors.Count == 4);
        Assert.True(new VectorPath(rect).Contains(new Vec2(2, 2), false));
    }

    [Fact]
    public void TaperAndLineEndings()
    {
        var line = Shapes.Line(new Vec2(130, 130), new Vec2(290, 130));
        var t = VariableStroke.Build(line, new StrokeStyle { Width = 14, Profile = WidthProfile.Taper });
        Assert.True(In(t, 136, 125) && !In(t, 284, 125) && In(t, 284, 130));

        var arrow = new StrokeStyle { Width = 4, ArrowEnd = LineEnding.Arrow, ArrowStart = LineEnding.Dot };
        var m = LineEndingGeometry.Compute(Shapes.Line(new Vec2(40, 20), new Vec2(160, 20)), arrow).ToList();
        Assert.Equal([LineEnding.Dot, LineEnding.Arrow], m.Select(k => k.Kind));
        Assert.True(m[0].Center.DistanceTo(new Vec2(36, 20)) < m[0].Radius);
        var tri = new VectorPath(new Subpath { Closed = true, Anchors = [new(m[1].A), new(m[1].B), new(m[1].C)] });
        Assert.True(In(tri, 170, 20) && !In(tri, 190, 20));
    }

    [Fact]
    public void RoundCornerAndBlend()
    {
        var sp = Sq(0, 0, 100).Subpaths[0];
        Assert.True(PathOps.RoundCorner(sp, 0, 10));
        Assert.Equal(5, sp.Anchors.Count);
        Assert.False(new VectorPath(sp).Contains(new Vec2(1, 1), false));
        Assert.True(new VectorPath(sp).Contains(new Vec2(4, 4), false));
        Assert.False(PathOps.RoundCorner(sp, 0, 10)); // oblouk už není rovné rameno

        var steps = PathOps.Blend(Sq(0, 0, 10), Sq(100, 0, 10), 3);
        Assert.Equal(3, steps.Count);
        Assert.Equal(25, steps[0].GetBounds().X, 1);
        Assert.Equal(75, steps[2].GetBounds().X, 1);
    }
}
