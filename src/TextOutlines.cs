/*
 * Turns a text node into filled vector outlines by asking WPF for the glyph geometry of its
 * formatted text and translating each figure into anchors with relative Bézier handles. Convert
 * produces one path carrying the text's own fill. ConvertNode, used when character spans carry
 * colors, sorts outline subpaths by where their horizontal center falls among per-character
 * highlight boxes and emits one path per color, grouped when there are several. Rotation is
 * applied last, around the text position.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using VectorEdit.Core;
using Style = VectorEdit.Core.Style;

namespace VectorEdit.App;

/// <summary>Převod TextNode na vektorovou cestu (text na křivky).</summary>
public static class TextOutlines
{
    public static SceneNode? ConvertNode(TextNode t)
    {
        if (string.IsNullOrWhiteSpace(t.Text)) return null;
        // Without spans there is nothing to split, so the whole outline keeps the node's full
        // paint (cloned) rather than the solid colors used below.
        if (t.Spans.Count == 0) return Convert(t);

        // Barva podle x středu podcesty: podcesta připadne znaku, do jehož rozsahu x zasahuje,
        // jinak znaku nejbližšímu.
        var rot = Math.Abs(t.Rotation) > 1e-9
            ? (Mat3?)Mat3.RotationAt(t.Rotation * Math.PI / 180, t.Pos) : null;
        // Used for characters whose span gives no color, and for every subpath when no character
        // range was found.
        var baseColor = t.Fill.RepresentativeColor();
        var ft = WpfInterop.MakeFormattedText(t, 1.0);
        var outline = PathGeometry.CreateFromGeometry(
            ft.BuildGeometry(WpfInterop.ToPoint(t.Pos)));
        var evenOdd = outline.FillRule == FillRule.EvenOdd; // obrys glyfu často evenodd
        var full = GeometryToVectorPath(outline);
        if (full.IsEmpty) return null;

        // Úseky rozsahu znaků: pro každý znak jeho obrysové X (bez mezer).
        var ranges = new List<(double L, double R, Rgba Color)>();
        // Ranges are measured on the unrotated layout, matching the outline built above; rotation
        // is only applied later in MakeNode.
        for (int k = 0; k < t.Text.Length; k++)
        {
            if (char.IsWhiteSpace(t.Text[k])) continue;
            var hg = ft.BuildHighlightGeometry(WpfInterop.ToPoint(t.Pos), k, 1);
            if (hg is null) continue;
            var rc = hg.Bounds;
            if (rc.IsEmpty) continue;
            ranges.Add((rc.Left, rc.Right, t.SpanColorAt(k) ?? baseColor));
        }
        Rgba ColorForCenter(double cx)
        {
            foreach (var r in ranges) if (cx >= r.L && cx <= r.R) return r.Color;
            double best = double.MaxValue;
            var col = baseColor;
            foreach (var r in ranges)
            {
                // Reached only when no range contains cx, so d is the gap to the nearer edge.
                // Example: ranges [10,20] and [30,40] with cx = 27 give gaps 7 and 3, so the
                // second color wins; ties keep the earlier range.
                double d = cx < r.L ? r.L - cx : cx - r.R;
                if (d < best) { best = d; col = r.Color; }
            }
            return col;
        }

        PathNode MakeNode(Rgba c, VectorPath vp)
        {
            if (rot is { } m) vp.Transform(m);
            return new PathNode
            {
                Name = "Text (křivky)",
                Path = vp,
                Shape = new ShapeParams { Kind = ShapeKind.None },
                Style = new Style { Fill = Paint.Solid(c), Stroke = Paint.None(), EvenOdd = evenOdd },
            };
        }

        var groups = new List<(Rgba Color, VectorPath Path)>();
        foreach (var sp in full.Subpaths)
        {
            if (sp.Anchors.Count == 0) continue;
            double minX = double.MaxValue, maxX = double.MinValue;
            foreach (var a in sp.Anchors)
            {
                if (a.Pos.X < minX) minX = a.Pos.X;
                if (a.Pos.X > maxX) maxX = a.Pos.X;
            }
            // The center uses anchor X only, ignoring handles; e.g. anchors spanning 12..18 give
            // 15, which falls inside a range [10,20].
            var c = ColorForCenter((minX + maxX) / 2);
            // Subpaths of the same color join one path even when their characters are not
            // adjacent; groups keep first-seen order.
            int idx = groups.FindIndex(g => g.Color.Equals(c));
            if (idx < 0) { idx = groups.Count; groups.Add((c, new VectorPath())); }
            groups[idx].Path.Subpaths.Add(sp);
        }
        if (groups.Count == 0) return null;

        // A single color yields a bare PathNode carrying the text's name and flags, with no
        // wrapping group.
        if (groups.Count == 1)
        {
            var solo = MakeNode(groups[0].Color, groups[0].Path);
            solo.Name = t.Name.Length > 0 ? t.Name : "Text (křivky)";
            solo.Opacity = t.Opacity;
            solo.Visible = t.Visible;
            solo.Locked = t.Locked;
            return solo;
        }
        var grp = new GroupNode { Name = t.Name.Length > 0 ? t.Name : "Text (křivky)",
            Opacity = t.Opacity, Visible = t.Visible, Locked = t.Locked };
        foreach (var (color, vp) in groups) grp.Children.Add(MakeNode(color, vp));
        return grp;
    }

    /// <summary>Převede PathGeometry (souřadnice uživatele) na naši cestu.</summary>
    public static VectorPath GeometryToVectorPath(PathGeometry pg)
    {
        var vp = new VectorPath();
        foreach (PathFigure fig in pg.Figures)
        {
            var sp = new Subpath { Closed = fig.IsClosed };
            // Points within 1e-9 of the previous anchor are dropped so no zero-length segments
            // appear; the start point added below guarantees sp.Anchors[^1] exists.
            void LineTo(Point w)
            {
                var last = sp.Anchors[^1];
                if (last.Pos.DistanceTo(WpfInterop.ToVec2(w)) < 1e-9) return;
                sp.Anchors.Add(new Anchor(WpfInterop.ToVec2(w)));
            }
            void CubicTo(Point c1, Point c2, Point p)
            {
                var last = sp.Anchors[^1];
                // Absolute control points become handles relative to their anchors: c1 on the
                // previous anchor's out side, c2 on the new anchor's in side.
                last.HandleOut = WpfInterop.ToVec2(c1) - last.Pos;
                sp.Anchors.Add(new Anchor(WpfInterop.ToVec2(p))
                {
                    HandleIn = WpfInterop.ToVec2(c2) - WpfInterop.ToVec2(p),
                    Type = AnchorType.Smooth,
                });
            }
            void QuadTo(Point c, Point p)
            {
                // kvadratika → kubika
                var p0 = sp.Anchors[^1].Pos;
                // Each cubic control lies two thirds of the way from an endpoint toward the
                // quadratic control. Example: p0 (0,0), c (3,0), p (3,3) give q1 (2,0) and q2
                // (3,1).
                var q1 = p0 + (WpfInterop.ToVec2(c) - p0) * (2.0 / 3.0);
                var q2 = WpfInterop.ToVec2(p) + (WpfInterop.ToVec2(c) - WpfInterop.ToVec2(p)) * (2.0 / 3.0);
                CubicTo(WpfInterop.ToPoint(q1), WpfInterop.ToPoint(q2), p);
            }

            sp.Anchors.Add(new Anchor(WpfInterop.ToVec2(fig.StartPoint)));
            foreach (PathSegment seg in fig.Segments)
            {
                switch (seg)
                {
                    case LineSegment s: LineTo(s.Point); break;
                    case PolyLineSegment s:
                        foreach (var p in s.Points) LineTo(p); break;
                    case BezierSegment s: CubicTo(s.Point1, s.Point2, s.Point3); break;
                    case PolyBezierSegment s:
                        // Points are consumed in triples of two controls and an end point;
                        // leftover points short of a full triple are not used.
                        for (int i = 0; i + 2 < s.Points.Count; i += 3)
                            CubicTo(s.Points[i], s.Points[i + 1], s.Points[i + 2]);
                        break;
                    case QuadraticBezierSegment s: QuadTo(s.Point1, s.Point2); break;
                    case PolyQuadraticBezierSegment s:
                        for (int i = 0; i + 1 < s.Points.Count; i += 2)
                            QuadTo(s.Points[i], s.Points[i + 1]);
                        break;
                    case ArcSegment s: LineTo(s.Point); break; // glyfy oblouky nevytvářejí
                }
            }
            // Zavřená figura: poslední bod = počátek → sloučit.
            if (sp.Closed && sp.Anchors.Count > 1
                && sp.Anchors[^1].Pos.DistanceTo(sp.Anchors[0].Pos) < 1e-6)
            {
                // The duplicate closing anchor holds the in-handle of the last curve, so it moves
                // to the first anchor before removal to keep that segment's shape.
                sp.Anchors[0].HandleIn = sp.Anchors[^1].HandleIn;
                sp.Anchors.RemoveAt(sp.Anchors.Count - 1);
            }
            // Figures left with fewer than two anchors are dropped, so the result can be empty;
            // both callers check IsEmpty.
            if (sp.Anchors.Count >= 2) vp.Subpaths.Add(sp);
        }
        return vp;
    }

    /// <returns>Uzel PathNode s křivkami stejného vzhledu (barva výplně), nebo null.</returns>
    public static PathNode? Convert(TextNode t)
    {
        if (string.IsNullOrWhiteSpace(t.Text)) return null;
        var ft = WpfInterop.MakeFormattedText(t, 1.0);
        var outline = PathGeometry.CreateFromGeometry(ft.BuildGeometry(WpfInterop.ToPoint(t.Pos)));
        var vp = GeometryToVectorPath(outline);
        if (vp.IsEmpty) return null;

        // Rotation is stored in degrees and converted to radians, pivoting on the text position.
        if (Math.Abs(t.Rotation) > 1e-9)
            vp.Transform(Mat3.RotationAt(t.Rotation * Math.PI / 180, t.Pos));

        return new PathNode
        {
            Name = t.Name.Length > 0 ? t.Name : "Text (křivky)",
            Path = vp,
            Opacity = t.Opacity, Visible = t.Visible, Locked = t.Locked,
            Shape = new ShapeParams { Kind = ShapeKind.None },
            Style = new Style
            {
                Fill = t.Fill.Clone(),
                Stroke = Paint.None(),
                EvenOdd = outline.FillRule == FillRule.EvenOdd, // obrys glyfu často evenodd
            },
        };
    }
}
