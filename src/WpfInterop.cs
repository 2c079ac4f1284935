/*
 * Turns core geometry, paint, style and text types into frozen WPF geometries, brushes, pens and
 * formatted text, then uses them to draw scene nodes into a DrawingContext. RenderDocument walks
 * the visible layers and hands each node to RenderNode. RenderNode recurses through groups,
 * multiplying opacity down the tree, and picks a drawing path by node kind. RenderBoard draws the
 * active board into a bitmap, which ExportPng encodes and GetPixel reads back. Decoded images are
 * shared through a static cache keyed by the base64 string. Every Push on a DrawingContext is
 * matched by a Pop in reverse order.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>Converters between VectorEdit.Core types and WPF types, plus
/// scene → WPF <see cref="Drawing"/>/<see cref="Geometry"/> rendering.</summary>
public static class WpfInterop
{
    public static Point ToPoint(this Vec2 v) => new(v.X, v.Y);
    public static Vec2 ToVec2(this Point p) => new(p.X, p.Y);
    /// <summary>
    /// Rgba stores components as R, G, B, A, while Color.FromArgb takes alpha first.
    /// </summary>
    public static Color ToWpf(this Rgba c) => Color.FromArgb(c.A, c.R, c.G, c.B);
    public static Rgba ToRgba(this Color c) => new(c.R, c.G, c.B, c.A);
    /// <summary>
    /// An empty RectD becomes WPF's Rect.Empty, not a zero-size rect at the origin.
    /// </summary>
    public static Rect ToRect(this RectD r) => r.IsEmpty ? Rect.Empty : new Rect(r.X, r.Y, r.Width, r.Height);

    /// <summary>Builds a frozen WPF stream geometry from a VectorPath.</summary>
    public static StreamGeometry ToGeometry(VectorPath path, bool evenOdd = false)
    {
        var g = new StreamGeometry { FillRule = evenOdd ? FillRule.EvenOdd : FillRule.Nonzero };
        using (var ctx = g.Open())
        {
            foreach (var sp in path.Subpaths)
            {
                // Subpaths with no anchors are skipped because BeginFigure needs a start point.
                if (sp.Anchors.Count == 0) continue;
                // isFilled is true even for open subpaths, so WPF fills them as if closed; Closed
                // only decides whether the stroke joins back to the start.
                ctx.BeginFigure(sp.Anchors[0].Pos.ToPoint(), isFilled: true, isClosed: sp.Closed);
                for (int i = 0; i < sp.SegmentCount; i++)
                {
                    var (_, c1, c2, p1) = sp.Segment(i);
                    // Each segment is stroked and has no smooth join; straight segments use LineTo
                    // so they are not emitted as degenerate Béziers.
                    if (sp.SegmentIsLine(i)) ctx.LineTo(p1.ToPoint(), true, false);
                    else ctx.BezierTo(c1.ToPoint(), c2.ToPoint(), p1.ToPoint(), true, false);
                }
            }
        }
        // Freezing makes the geometry immutable, so it can be shared and drawn without change
        // tracking.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Returns null for PaintKind.None and for any unhandled kind, and callers treat null as "draw
    /// nothing".
    /// </summary>
    public static Brush? ToBrush(Paint paint, double opacity = 1)
    {
        switch (paint.Kind)
        {
            case PaintKind.None: return null;
            case PaintKind.Solid:
                { var b = new SolidColorBrush(paint.Color.ToWpf()); b.Opacity = opacity; b.Freeze(); return b; }
            case PaintKind.LinearGradient:
                {
                    // RelativeToBoundingBox makes GradStart and GradEnd fractions of the shape's
                    // bounds, so (0,0.5)→(1,0.5) runs left to right across any shape.
                    var lb = new LinearGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox, StartPoint = paint.GradStart.ToPoint(), EndPoint = paint.GradEnd.ToPoint(), Opacity = opacity };
                    // Stops are added in ascending offset order, whatever order the paint stores
                    // them in.
                    foreach (var s in paint.Stops.OrderBy(s => s.Offset)) lb.GradientStops.Add(new System.Windows.Media.GradientStop(s.Color.ToWpf(), s.Offset));
                    lb.Freeze(); return lb;
                }
            case PaintKind.RadialGradient:
                {
                    // The radius is the start-to-end distance in bounding-box units, with a floor
                    // of 0.01 to avoid a zero radius. For example, start (0.5,0.5) and end (1,0.5)
                    // give r = 0.5, which reaches the box edges.
                    double r = Math.Max(0.01, paint.GradStart.DistanceTo(paint.GradEnd));
                    var rb = new RadialGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox, Center = paint.GradStart.ToPoint(), GradientOrigin = paint.GradStart.ToPoint(), RadiusX = r, RadiusY = r, Opacity = opacity };
                    foreach (var s in paint.Stops.OrderBy(s => s.Offset)) rb.GradientStops.Add(new System.Windows.Media.GradientStop(s.Color.ToWpf(), s.Offset));
                    rb.Freeze(); return rb;
                }
            case PaintKind.Pattern:
                return MakePatternBrush(paint, opacity);
        }
        return null;
    }

    private static Brush MakePatternBrush(Paint p, double opacity)
    {
        // The tile side is at least 1 unit, so a zero or negative PatternScale still gives a
        // drawable tile.
        double s = Math.Max(1, p.PatternScale);
        var fore = new SolidColorBrush(p.Color.ToWpf()); fore.Freeze();
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            // The tile background is painted only when it has some alpha; otherwise the gaps
            // between marks stay transparent.
            if (p.PatternBack.A > 0)
            {
                var bb = new SolidColorBrush(p.PatternBack.ToWpf()); bb.Freeze();
                dc.DrawRectangle(bb, null, new Rect(0, 0, s, s));
            }
            switch (p.Pattern)
            {
                case PatternKind.HorizontalStripes:
                    // Marks are fractions of the tile side s. With s = 10, stripes are 3.5 tall,
                    // cross bars are 2.2 thick and dots have radius 2.4.
                    dc.DrawRectangle(fore, null, new Rect(0, 0, s, s * 0.35)); break;
                case PatternKind.Cross:
                    dc.DrawRectangle(fore, null, new Rect(0, 0, s, s * 0.22));
                    dc.DrawRectangle(fore, null, new Rect(0, 0, s * 0.22, s)); break;
                case PatternKind.Dots:
                    dc.DrawEllipse(fore, null, new Point(s / 2, s / 2), s * 0.24, s * 0.24); break;
                case PatternKind.Checkers:
                    dc.DrawRectangle(fore, null, new Rect(0, 0, s / 2, s / 2));
                    dc.DrawRectangle(fore, null, new Rect(s / 2, s / 2, s / 2, s / 2)); break;
            }
        }
        dg.Freeze();
        // Viewbox and Viewport are both the same absolute s×s square, so one drawn tile maps 1:1
        // onto each repeated tile in user space.
        var brush = new DrawingBrush(dg)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, s, s),
            ViewportUnits = BrushMappingMode.Absolute,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, s, s),
            Opacity = opacity
        };
        // The rotation (in degrees, about the brush origin) is set only for a non-negligible
        // angle.
        if (Math.Abs(p.PatternAngle) > 1e-9)
            brush.Transform = new RotateTransform(p.PatternAngle);
        brush.Freeze();
        return brush;
    }

    public static Pen? ToPen(VectorEdit.Core.Style style, double opacity = 1)
    {
        // No pen is made when the stroke is invisible or has no width.
        if (!style.Stroke.IsVisible || style.StrokeStyle.Width <= 0) return null;
        var brush = ToBrush(style.Stroke, opacity);
        if (brush == null) return null;
        var ss = style.StrokeStyle;
        var pen = new Pen(brush, ss.Width)
        {
            StartLineCap = ToCap(ss.Cap),
            EndLineCap = ToCap(ss.Cap),
            DashCap = ToCap(ss.Cap),
            LineJoin = ss.Join switch { LineJoin.Round => PenLineJoin.Round, LineJoin.Bevel => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
            MiterLimit = ss.MiterLimit
        };
        if (ss.Dashes.Count > 0 && ss.Width > 0)
        {
            // WPF dash lengths and offset are in multiples of the pen thickness, so they are
            // divided by the width. For example, width 2 with dashes [6,4] becomes [3,2].
            pen.DashStyle = new DashStyle(ss.Dashes.Select(d => d / ss.Width), ss.DashOffset / ss.Width);
        }
        // Round and Square map directly, and every other cap becomes Flat. The same cap is used
        // for start, end and dashes.
        PenLineCap ToCap(LineCap c) => c switch { LineCap.Round => PenLineCap.Round, LineCap.Square => PenLineCap.Square, _ => PenLineCap.Flat };
        pen.Freeze();
        return pen;
    }

    public static Typeface MakeTypeface(string family, bool bold, bool italic)
    {
        return new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
    }

    public static FormattedText MakeFormattedText(TextNode t, double pixelsPerDip = 1)
    {
        // Text with no visible fill falls back to black.
        var brush = ToBrush(t.Fill, 1) ?? Brushes.Black;
        // Empty text is laid out as a single space so the layout still has one line to measure.
        var ft = new FormattedText(t.Text.Length == 0 ? " " : t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            MakeTypeface(t.FontFamily, t.Bold, t.Italic), t.FontSize, brush, pixelsPerDip)
        {
            TextAlignment = t.Align switch
            {
                TextAlign.Center => TextAlignment.Center,
                TextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            }
        };
        if (t.BoxWidth > 0)
        {
            // A positive box width turns on wrapping at that width, with a floor of 2.
            ft.MaxTextWidth = Math.Max(2, t.BoxWidth);
        }
        // LineSpacing is a multiplier of the font size. Size 20 with spacing 1.5 gives a 30-unit
        // line height, never below 1.
        if (t.LineSpacing > 0) ft.LineHeight = Math.Max(1, t.FontSize * t.LineSpacing);
        foreach (var sp in t.Spans)
        {
            // Spans are clamped to the text. With a length of 5, a span (3,10) becomes (3,2), and
            // a span starting at 9 becomes (5,0) and is skipped.
            int st = Math.Clamp(sp.Start, 0, t.Text.Length);
            int len = Math.Clamp(sp.Length, 0, t.Text.Length - st);
            if (len > 0)
            {
                var b = new SolidColorBrush(sp.Color.ToWpf()); b.Freeze();
                ft.SetForegroundBrush(b, st, len);
            }
        }
        return ft;
    }

    public static Vec2 MeasureText(TextNode t)
    {
        var ft = MakeFormattedText(t);
        // A fixed box width wins over the measured width. Trailing spaces count, and both sizes
        // are at least 2.
        double w = t.BoxWidth > 0 ? t.BoxWidth : ft.WidthIncludingTrailingWhitespace;
        return new Vec2(Math.Max(2, w), Math.Max(2, ft.Height));
    }

    /// <summary>Renders a node (recursively) with a parent opacity factor.</summary>
    public static void RenderNode(DrawingContext dc, SceneNode node, double parentOpacity = 1, bool outlineMode = false)
    {
        // Hidden nodes and nodes with zero effective opacity skip their whole subtree. Opacity
        // multiplies down the tree, so layer 0.5 × group 0.5 × node 0.8 gives 0.2.
        if (!node.Visible) return;
        double op = parentOpacity * node.Opacity;
        if (op <= 0) return;

        switch (node)
        {
            case GroupNode g:
                // In a clip group, the mask geometry clips every child except the last, which is
                // not drawn here. In outline mode the mask itself is drawn after the clip is
                // removed.
                if (g.IsClipGroup && g.ClipMask is { } clip)
                {
                    dc.PushClip(ToGeometry(clip.Path, clip.Style.EvenOdd));
                    for (int i = 0; i < g.Children.Count - 1; i++)
                        RenderNode(dc, g.Children[i], op, outlineMode);
                    dc.Pop();
                    if (outlineMode) RenderNode(dc, clip, op, outlineMode);
                }
                else
                {
                    foreach (var c in g.Children) RenderNode(dc, c, op, outlineMode);
                }
                break;

            case PathNode p:
                {
                    var geo = ToGeometry(p.Path, p.Style.EvenOdd);
                    if (outlineMode)
                    {
                        // Outline mode draws only a 1-unit grey hairline, with no fill.
                        var pen = new Pen(new SolidColorBrush(Color.FromRgb(128, 128, 136)), 1);
                        pen.Freeze();
                        dc.DrawGeometry(null, pen, geo);
                    }
                    else
                    {
                        var fill = p.Style.Fill.IsVisible ? ToBrush(p.Style.Fill, op) : null;
                        // Non-uniform width profiles cannot be drawn with a Pen. The stroke is
                        // built as a filled outline and painted after the fill so it sits on top.
                        if (p.Style.Stroke.IsVisible && p.Style.StrokeStyle.Profile != WidthProfile.Uniform)
                        {
                            if (fill != null) dc.DrawGeometry(fill, null, geo);
                            var outline = VariableStroke.Build(p.Path, p.Style.StrokeStyle);
                            var strokeBrush = ToBrush(p.Style.Stroke, op);
                            if (strokeBrush != null && outline.Subpaths.Count > 0)
                                dc.DrawGeometry(strokeBrush, null, ToGeometry(outline));
                        }
                        else
                        {
                            var pen = ToPen(p.Style, op);
                            // A single call draws the fill and the uniform stroke, and it is
                            // skipped when both are null.
                            if (fill != null || pen != null) dc.DrawGeometry(fill, pen, geo);
                        }
                        // Line-ending markers are filled with the stroke brush. Dot markers become
                        // circles, and other kinds become filled triangles A-B-C.
                        if (p.Style.Stroke.IsVisible &&
                            (p.Style.StrokeStyle.ArrowStart != LineEnding.None ||
                             p.Style.StrokeStyle.ArrowEnd != LineEnding.None))
                        {
                            var ab = ToBrush(p.Style.Stroke, op);
                            if (ab != null)
                                foreach (var marker in LineEndingGeometry.Compute(p.Path, p.Style.StrokeStyle))
                                {
                                    if (marker.Kind == LineEnding.Dot)
                                    {
                                        dc.DrawEllipse(ab, null, marker.Center.ToPoint(), marker.Radius, marker.Radius);
                                        continue;
                                    }
                                    var g = new StreamGeometry();
                                    using (var gc = g.Open())
                                    {
                                        // The figure is filled and closed, and its edges are not
                                        // stroked, so only the brush paints it.
                                        gc.BeginFigure(marker.A.ToPoint(), true, true);
                                        gc.LineTo(marker.B.ToPoint(), false, false);
                                        gc.LineTo(marker.C.ToPoint(), false, false);
                                    }
                                    g.Freeze();
                                    dc.DrawGeometry(ab, null, g);
                                }
                        }
                    }
                }
                break;

            // This case comes before the plain TextNode case because the first matching case wins.
            case TextNode te when te.OnPath != null:
                RenderTextOnPath(dc, te, op, outlineMode);
                break;

            case TextNode t:
                if (string.IsNullOrEmpty(t.Text)) break;
                {
                    var ft = MakeFormattedText(t);
                    // Rendering also stores MeasuredSize, using the same rule as MeasureText.
                    t.MeasuredSize = new Vec2(Math.Max(2, t.BoxWidth > 0 ? t.BoxWidth : ft.WidthIncludingTrailingWhitespace), Math.Max(2, ft.Height));
                    bool rotated = Math.Abs(t.Rotation) > 1e-9;
                    // Rotation is in degrees about Pos. It is pushed before opacity, and the pops
                    // below undo them in reverse order.
                    if (rotated) dc.PushTransform(new RotateTransform(t.Rotation, t.Pos.X, t.Pos.Y));
                    if (op < 1) dc.PushOpacity(op);
                    if (outlineMode)
                    {
                        // BuildGeometry turns the glyphs at Pos into outlines, so outline mode can
                        // stroke them.
                        var geo = ft.BuildGeometry(t.Pos.ToPoint());
                        var pen = new Pen(new SolidColorBrush(Color.FromRgb(128, 128, 136)), 1);
                        pen.Freeze();
                        dc.DrawGeometry(null, pen, geo);
                    }
                    else
                    {
                        dc.DrawText(ft, t.Pos.ToPoint());
                    }
                    if (op < 1) dc.Pop();
                    if (rotated) dc.Pop();
                }
                break;

            case ImageNode im:
                {
                    bool rotated = Math.Abs(im.Rotation) > 1e-9;
                    if (rotated) dc.PushTransform(new RotateTransform(im.Rotation, im.Pos.X, im.Pos.Y));
                    var rect = new Rect(im.Pos.X, im.Pos.Y, im.Width, im.Height);
                    // In outline mode, or when decoding fails, src is null. Outline mode then
                    // draws just the frame, while a failed image also gets an X across it.
                    var src = outlineMode ? null : ToImageSource(im);
                    if (src != null)
                    {
                        // DrawImage has no opacity argument, so opacity is pushed around it.
                        if (op < 1) dc.PushOpacity(op);
                        dc.DrawImage(src, rect);
                        if (op < 1) dc.Pop();
                    }
                    else
                    {
                        var pen = new Pen(new SolidColorBrush(Color.FromRgb(128, 128, 136)), 1);
                        pen.Freeze();
                        dc.DrawRectangle(null, pen, rect);
                        if (!outlineMode)
                        {
                            dc.DrawLine(pen, rect.TopLeft, rect.BottomRight);
                            dc.DrawLine(pen, rect.TopRight, rect.BottomLeft);
                        }
                    }
                    if (rotated) dc.Pop();
                }
                break;
        }
    }

    /// <summary>Lays glyphs along a path and rotates each one.</summary>
    private static void RenderTextOnPath(DrawingContext dc, TextNode t, double opacity, bool outlineMode)
    {
        if (t.OnPath == null || string.IsNullOrEmpty(t.Text)) return;
        // The path is flattened with a 0.25 tolerance, and only the first polyline carries the
        // text.
        var polys = t.OnPath.FlattenAll(0.25);
        if (polys.Count == 0 || polys[0].Count < 2) return;
        var pts = polys[0];
        var cum = new double[pts.Count];
        // cum holds the arc length up to each point. For points (0,0), (3,4), (3,10) it is 0, 5,
        // 11.
        for (int i = 1; i < pts.Count; i++) cum[i] = cum[i - 1] + (pts[i] - pts[i - 1]).Length;
        double total = cum[^1];
        // Paths shorter than one unit get no text.
        if (total < 1) return;

        if (outlineMode)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(128, 128, 136)), 1);
            pen.Freeze();
            dc.DrawGeometry(null, pen, ToGeometry(t.OnPath));
            return;
        }

        var tf = MakeTypeface(t.FontFamily, t.Bold, t.Italic);
        var baseBrush = ToBrush(t.Fill, 1) ?? Brushes.Black;
        // Each character is shaped on its own so it can be rotated and coloured separately.
        // Kerning between characters is therefore not applied.
        var glyphs = new FormattedText[t.Text.Length];
        var widths = new double[t.Text.Length];
        double run = 0;
        for (int i = 0; i < t.Text.Length; i++)
        {
            Brush brush = baseBrush;
            if (t.SpanColorAt(i) is { } c)
            {
                var b = new SolidColorBrush(c.ToWpf()); b.Freeze();
                brush = b;
            }
            glyphs[i] = new FormattedText(t.Text[i].ToString(), CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, t.FontSize, brush, 1);
            widths[i] = glyphs[i].WidthIncludingTrailingWhitespace;
            run += widths[i];
        }

        // Alignment shifts the start along the path, never before 0. A 100-long path with 40 units
        // of glyphs gives 30 for Center and 60 for Right.
        double offset = t.Align switch
        {
            TextAlign.Center => Math.Max(0, (total - run) / 2),
            TextAlign.Right => Math.Max(0, total - run),
            _ => 0
        };

        if (opacity < 1) dc.PushOpacity(opacity);
        for (int i = 0; i < glyphs.Length; i++)
        {
            // Each glyph's centre sits at distance d. Once a centre would fall past the end of the
            // path, the remaining characters are dropped.
            double d = offset + widths[i] / 2;
            if (d > total) break;
            var (p, tan) = PointAlong(pts, cum, d);
            double angle = Math.Atan2(tan.Y, tan.X) * 180 / Math.PI;
            // Translate then rotate, so the glyph turns about its placement point. Drawing at
            // (-width/2, -Baseline) puts the centre of its baseline on the path.
            dc.PushTransform(new TranslateTransform(p.X, p.Y));
            dc.PushTransform(new RotateTransform(angle));
            dc.DrawText(glyphs[i], new Point(-widths[i] / 2, -glyphs[i].Baseline));
            dc.Pop();
            dc.Pop();
            offset += widths[i];
        }
        if (opacity < 1) dc.Pop();
    }

    /// <summary>
    /// This is a linear scan for the first point whose cumulative length reaches dist, followed by
    /// interpolation within that segment. With cum 0, 5, 11 and dist 8: i = 2, seg = 6 and f = 0.5,
    /// so the position is (3,7) with tangent (0,6).
    /// </summary>
    private static (Vec2 Pos, Vec2 Tangent) PointAlong(List<Vec2> pts, double[] cum, double dist)
    {
        for (int i = 1; i < pts.Count; i++)
        {
            if (cum[i] >= dist)
            {
                double seg = cum[i] - cum[i - 1];
                // A zero-length segment yields its start point instead of dividing by zero.
                double f = seg < 1e-9 ? 0 : (dist - cum[i - 1]) / seg;
                return (pts[i - 1] + (pts[i] - pts[i - 1]) * f, pts[i] - pts[i - 1]);
            }
        }
        // Past the end, it returns the last point and the last segment's direction. The caller
        // guarantees at least two points.
        return (pts[^1], pts[^1] - pts[^2]);
    }

    /// <summary>
    /// ConditionalWeakTable matches keys by reference, so equal but separate strings decode
    /// separately. An entry lives only while its key string is alive, and failed decodes are cached
    /// as null.
    /// </summary>
    private static readonly ConditionalWeakTable<string, BitmapImage?> ImageCache = new();

    public static BitmapImage? ToImageSource(ImageNode img)
    {
        if (string.IsNullOrEmpty(img.DataBase64)) return null;
        return ImageCache.GetValue(img.DataBase64, static b64 =>
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on
                // the MemoryStream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(Convert.FromBase64String(b64));
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        });
    }

    /// <summary>Renders all visible layers of a document (ignores board clipping).</summary>
    public static void RenderDocument(DrawingContext dc, Document doc, bool outlineMode = false)
    {
        foreach (var layer in doc.Layers)
        {
            // Layer opacity becomes the parent opacity of each top-level node.
            if (!layer.Visible || layer.Opacity <= 0) continue;
            foreach (var node in layer.Nodes)
                RenderNode(dc, node, layer.Opacity, outlineMode);
        }
    }

    /// <summary>Exports the active board as a PNG.</summary>
    public static void ExportPng(Document doc, string filePath, double scale = 1, bool transparent = false)
    {
        var bmp = RenderBoard(doc, scale, transparent);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites an existing file.
        using var fs = File.Create(filePath);
        enc.Save(fs);
    }

    public static RenderTargetBitmap RenderToBitmap(Document doc, double scale = 1)
        => RenderBoard(doc, scale, false);

    private static RenderTargetBitmap RenderBoard(Document doc, double scale, bool transparent)
    {
        var r = doc.ActiveBoard.Rect;
        // Pixel size is rounded up and at least 1. A board 100.2 wide at scale 2 gives 201 pixels.
        int pw = Math.Max(1, (int)Math.Ceiling(r.Width * scale));
        int ph = Math.Max(1, (int)Math.Ceiling(r.Height * scale));
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Points are first shifted so the board corner is at the origin, then scaled. The
            // background is drawn inside both transforms so it exactly covers the board.
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.PushTransform(new TranslateTransform(-r.X, -r.Y));
            if (!transparent)
                dc.DrawRectangle(new SolidColorBrush(doc.Background.ToWpf()), null, r.ToRect());
            // Content is clipped to the board. The three pops undo the clip, the translate and the
            // scale.
            dc.PushClip(new RectangleGeometry(r.ToRect()));
            RenderDocument(dc, doc);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        // At 96 DPI one device-independent unit equals one pixel, which matches the pixel size
        // computed above.
        var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        return bmp;
    }

    public static Rgba GetPixel(RenderTargetBitmap bmp, int x, int y)
    {
        // Coordinates outside the bitmap read as transparent.
        if (x < 0 || y < 0 || x >= bmp.PixelWidth || y >= bmp.PixelHeight) return Rgba.Transparent;
        var px = new byte[4];
        // One pixel is four bytes in B, G, R, A order, so the stride is 4.
        bmp.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        // Pbgra32 is premultiplied; unmultiply.
        byte a = px[3];
        if (a == 0) return Rgba.Transparent;
        // Each colour byte is scaled by 255/alpha. A stored red of 64 with alpha 128 gives 127,
        // and Math.Min keeps the result within a byte.
        return new Rgba((byte)Math.Min(255, px[2] * 255 / a), (byte)Math.Min(255, px[1] * 255 / a),
            (byte)Math.Min(255, px[0] * 255 / a), a);
    }
}
