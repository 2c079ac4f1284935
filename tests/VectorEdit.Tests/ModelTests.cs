/*
 * Unit checks on core value types and scene queries. They cover colour parsing and conversion,
 * gradient sampling, rectangle construction under rotation, distance to an ellipse, star fill, and
 * top-most hit testing past hidden and locked nodes. They also check that font size follows a text
 * transform.
 */
using VectorEdit.Core;
using Xunit;

namespace VectorEdit.Tests;

/// <summary>Geometrie, barvy a scéna jádra.</summary>
public class ModelTests
{
    [Fact]
    public void HexAndHsvRoundTrip()
    {
        var c = new Rgba(229, 72, 77);
        Assert.Equal("#E5484D", c.ToHex());
        // Eight digits without a leading '#' are accepted, the last pair giving alpha 0x80. Five
        // digits are rejected.
        Assert.True(Rgba.TryParseHex("e5484d80", out var a));
        Assert.Equal(c.WithAlpha(0x80), a);
        Assert.Equal("#E5484D80", a.ToHex());
        Assert.True(Rgba.TryParseHex(c.ToHex(), out var back) && back == c);
        Assert.False(Rgba.TryParseHex("#12345", out _));
        var (h, s, v) = c.ToHsv();
        Assert.Equal(c, Rgba.FromHsv(h, s, v, 255));
        // Hue 360 wraps round to pure red.
        Assert.Equal(new Rgba(255, 0, 0), Rgba.FromHsv(360, 1, 1, 255));
    }

    [Fact]
    public void ColorAtUsesSortedStops()
    {
        var p = new Paint { Kind = PaintKind.LinearGradient, Color = Rgba.White, Stops = [new(1, new Rgba(200, 0, 0)), new(0, Rgba.Black)] };
        // The stops are given out of order. Sorted by offset, halfway between black and (200, 0,
        // 0) is (100, 0, 0). With no stops at all, the plain Color, white, is used.
        Assert.Equal(new Rgba(100, 0, 0), p.ColorAt(0.5));
        Assert.Equal(Rgba.Black, p.RepresentativeColor());
        p.Stops.Clear();
        Assert.Equal(Rgba.White, p.ColorAt(0.3));
    }

    [Fact]
    public void RectangleRotatesClockwiseAndClosestPointMeasures()
    {
        var r = Shapes.Rectangle(new RectD(20, 20, 100, 50), 0);
        Assert.Equal(4, r.Subpaths[0].Anchors.Count);
        // Anchor 1 is the top-right corner, so the corners run clockwise from top-left in screen
        // coordinates.
        Assert.Equal(new Vec2(120, 20), r.Subpaths[0].Anchors[1].Pos);
        r.Transform(Mat3.RotationAt(Math.PI / 2, new Vec2(0, 0)));
        var b = r.GetBounds();
        // A quarter turn about the origin maps (x, y) to (−y, x). So x 20–120, y 20–70 becomes x
        // −70 to −20, y 20–120.
        Assert.Equal((-70.0, 20.0, 50.0, 100.0), (Math.Round(b.X, 6), Math.Round(b.Y, 6), Math.Round(b.Width, 6), Math.Round(b.Height, 6)));
        var d = Shapes.Ellipse(new RectD(0, 0, 100, 100)).ClosestPoint(new Vec2(150, 60))!.Value.Distance;
        // The expected distance is from the point to the centre (50, 50) minus the radius 50,
        // within 0.05.
        Assert.InRange(d, new Vec2(150, 60).DistanceTo(new Vec2(50, 50)) - 50.05, new Vec2(150, 60).DistanceTo(new Vec2(50, 50)) - 49.95);
    }

    [Fact]
    public void StarFillsCentreButNotBetweenTips()
    {
        var star = Shapes.Star(new RectD(10, 10, 80, 80), 5, 0.45);
        Assert.True(star.Contains(new Vec2(50, 50), false));
        // Mezi horním a pravým horním cípem (směr -54°, 30 od středu) je prázdno.
        Assert.False(star.Contains(new Vec2(50 + 30 * Math.Cos(-0.3 * Math.PI), 50 + 30 * Math.Sin(-0.3 * Math.PI)), false));
        Assert.False(star.Contains(new Vec2(15, 15), true));
    }

    [Fact]
    public void HitTestTopSkipsHiddenAndLocked()
    {
        var doc = Document.New(200, 200);
        PathNode Rect() => new() { Id = doc.TakeId(), Path = Shapes.Rectangle(new RectD(20, 20, 60, 60), 0) };
        PathNode low = Rect(), top = Rect();
        var ring = new PathNode
        {
            Id = doc.TakeId(), Path = Shapes.Ellipse(new RectD(100, 100, 80, 80)),
            Style = new() { Fill = Paint.None(), Stroke = Paint.Solid(Rgba.Black), StrokeStyle = new() { Width = 4 } }
        };
        doc.Layers[0].Nodes.AddRange([low, top, ring]);
        Assert.Same(top, doc.HitTestTop(new Vec2(50, 50), 1));
        top.Locked = true;
        Assert.Same(low, doc.HitTestTop(new Vec2(50, 50), 1));
        low.Visible = false;
        Assert.Null(doc.HitTestTop(new Vec2(50, 50), 1));
        // Jen tah: zásah na obrysu v šířce/2 + toleranci, ne uprostřed.
        Assert.Same(ring, doc.HitTestTop(new Vec2(183, 140), 1));
        Assert.Null(doc.HitTestTop(new Vec2(140, 140), 1));
        doc.Layers[0].Visible = false;
        // Hiding the layer hides its nodes too.
        Assert.Null(doc.HitTestTop(new Vec2(180, 140), 1));
    }

    [Fact]
    public void TextScaleChangesFontSize()
    {
        var t = new TextNode { Text = "Test", FontSize = 20 };
        var w = t.GetBounds().Width;
        t.Transform(Mat3.Scale(2, 2));
        Assert.Equal(40, t.FontSize, 6);
        Assert.Equal(2 * w, t.GetBounds().Width, 6);
        // Scaling y by −1 about the text's own centre keeps its top edge at 0.
        t.Transform(Mat3.ScaleAt(1, -1, t.GetBounds().Center)); // převrácení nechá text na místě
        Assert.Equal(0, t.GetBounds().Y, 6);
    }
}
