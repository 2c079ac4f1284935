/*
 * Converts between the document model and SVG text. SvgWriter turns layers and nodes into
 * XElements and adds gradient and clip definitions to one shared defs element as it meets them,
 * naming them from the current defs count. SvgReader indexes every id and reads the root viewBox
 * or size into a new document. It then converts top-level elements recursively, carrying inherited
 * presentation properties and an accumulated transform matrix down the tree. Both sides share
 * conventions: a g with data-layer marks a layer, a clip group keeps its mask as its last child,
 * text baselines sit 0.8 font sizes below the position, and gradients use bounding-box units.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VectorEdit.Core;

/// <summary>Export do SVG: viewBox = aktivní plátno, jedna skupina na vrstvu, přechody a ořezy v defs.</summary>
public static class SvgWriter
{
    static readonly XNamespace S = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Values are rounded to four decimals in the invariant culture, so 1.23456 becomes "1.2346"
    /// with a dot in every locale.
    /// </summary>
    static string F(double v) => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Colours are written without alpha; opacity goes into separate attributes.
    /// </summary>
    static string Hex(Rgba c) => c.WithAlpha(255).ToHex();
    // Atribut jen pro nenulovou hodnotu (XElement null obsah ignoruje).
    static XAttribute? A(string n, object? v) => v is null ? null : new(n, v is double d ? F(d) : v);

    public static string Write(Document doc)
    {
        var b = doc.ActiveBoard.Rect;
        var defs = new XElement(S + "defs");
        // defs is attached first and filled later, while Node converts gradients and clip groups.
        var svg = new XElement(S + "svg", A("width", b.Width), A("height", b.Height),
            A("viewBox", $"{F(b.X)} {F(b.Y)} {F(b.Width)} {F(b.Height)}"), defs);
        // Layer ids and names are written so SvgReader can rebuild layers from data-layer.
        foreach (var l in doc.Layers)
            svg.Add(new XElement(S + "g", A("id", "layer" + l.Id), A("data-layer", l.Name), Common(l.Visible, l.Opacity),
                l.Nodes.Select(n => Node(n, defs))));
        return svg.ToString();
    }

    /// <summary>
    /// display and opacity are written only when they differ from the SVG defaults.
    /// </summary>
    static XAttribute?[] Common(bool visible, double opacity) => [A("display", visible ? null : "none"), A("opacity", opacity < 1 ? opacity : null)];
    /// <summary>
    /// Rotation is written about the given point, and a zero angle emits nothing.
    /// </summary>
    static XAttribute? Rot(double deg, Vec2 c) => A("transform", deg == 0 ? null : $"rotate({F(deg)} {F(c.X)} {F(c.Y)})");

    static XElement Node(SceneNode n, XElement defs)
    {
        // Base64 data beginning with "/9j/" is labelled jpeg and anything else png. Nodes other
        // than paths, text and images are cast to GroupNode, and the cast throws for any other
        // type.
        XElement e = n switch
        {
            PathNode p => new(S + "path", A("d", PathData(p.Path)), Paint("fill", p.Style.Fill, defs), A("fill-rule", p.Style.EvenOdd ? "evenodd" : null),
                Paint("stroke", p.Style.Stroke, defs), p.Style.Stroke.IsVisible ? StrokeAttrs(p.Style.StrokeStyle) : null),
            TextNode t => Text(t, defs),
            ImageNode im => new(S + "image", A("x", im.Pos.X), A("y", im.Pos.Y), A("width", im.Width), A("height", im.Height),
                A("preserveAspectRatio", "none"), Rot(im.Rotation, im.Pos),
                A("href", $"data:image/{(im.DataBase64.StartsWith("/9j/") ? "jpeg" : "png")};base64,{im.DataBase64}")),
            _ => Group((GroupNode)n, defs),
        };
        // Visibility and opacity are appended for every node kind after its own attributes.
        e.Add(Common(n.Visible, n.Opacity));
        return e;
    }

    /// <summary>
    /// Cap and join enum names are lowercased into SVG keywords. Dash attributes appear only when
    /// dashes or an offset are set.
    /// </summary>
    static XAttribute?[] StrokeAttrs(StrokeStyle k) => [A("stroke-width", k.Width), A("stroke-linecap", k.Cap.ToString().ToLowerInvariant()),
        A("stroke-linejoin", k.Join.ToString().ToLowerInvariant()), A("stroke-miterlimit", k.MiterLimit),
        A("stroke-dasharray", k.Dashes.Count > 0 ? string.Join(" ", k.Dashes.Select(F)) : null), A("stroke-dashoffset", k.DashOffset != 0 ? k.DashOffset : null)];

    // Přechod jde do defs (jednotky objectBoundingBox jako v programu), vzorek se píše svou barvou.
    static XAttribute?[] Paint(string name, Paint p, XElement defs)
    {
        if (!p.IsVisible) return [A(name, "none")];
        // Solid and pattern paints are both written as a colour. For example, alpha 128 gives an
        // opacity of 0.502.
        if (p.Kind is PaintKind.Solid or PaintKind.Pattern) return [A(name, Hex(p.Color)), A(name + "-opacity", p.Color.A < 255 ? p.Color.A / 255.0 : null)];
        // Ids are d plus the number of existing defs children, which stays unique because defs
        // only grows.
        var (a, z, id) = (p.GradStart, p.GradEnd, "d" + defs.Elements().Count());
        // A radial radius is the start-to-end distance with a floor of 0.01. No gradientUnits
        // attribute is written, so SVG's default, objectBoundingBox, applies.
        defs.Add(new XElement(S + (p.Kind == PaintKind.LinearGradient ? "linearGradient" : "radialGradient"), A("id", id),
            p.Kind == PaintKind.LinearGradient ? [A("x1", a.X), A("y1", a.Y), A("x2", z.X), A("y2", z.Y)]
                : new[] { A("cx", a.X), A("cy", a.Y), A("r", Math.Max(0.01, a.DistanceTo(z))) },
            p.Stops.OrderBy(s => s.Offset).Select(s => new XElement(S + "stop", A("offset", s.Offset), A("stop-color", Hex(s.Color)),
                A("stop-opacity", s.Color.A < 255 ? s.Color.A / 255.0 : null)))));
        return [A(name, $"url(#{id})")];
    }

    static string PathData(VectorPath path)
    {
        var sb = new StringBuilder();
        // Each pair ends with a space; the trailing one is trimmed at the end.
        string P(Vec2 v) => $"{F(v.X)},{F(v.Y)} ";
        foreach (var s in path.Subpaths.Where(s => s.Anchors.Count > 0))
        {
            sb.Append('M').Append(P(s.Anchors[0].Pos));
            for (int i = 0; i < s.SegmentCount; i++)
            {
                // A straight segment with index Anchors.Count-1 in a closed subpath is the closing
                // one and is left to Z. A curved closing segment is still written with C.
                var (_, c1, c2, p1) = s.Segment(i);
                // Uzavírací úsečku obstará Z.
                if (!s.SegmentIsLine(i)) sb.Append('C').Append(P(c1)).Append(P(c2)).Append(P(p1));
                else if (!s.Closed || i < s.Anchors.Count - 1) sb.Append('L').Append(P(p1));
            }
            if (s.Closed) sb.Append('Z');
        }
        return sb.ToString().TrimEnd();
    }

    // Řádek = tspan s vlastní účaří (Pos je levý horní roh), barevné úseky = vnořené tspany.
    static XElement Text(TextNode t, XElement defs)
    {
        var e = new XElement(S + "text", A("font-family", t.FontFamily), A("font-size", t.FontSize), A("font-weight", t.Bold ? "bold" : null),
            A("font-style", t.Italic ? "italic" : null), Paint("fill", t.Fill, defs), Rot(t.Rotation, t.Pos));
        int k = 0, row = 0;
        foreach (var line in t.Text.Split('\n'))
        {
            var ts = new XElement(S + "tspan", A("x", t.Pos.X),
                A("y", t.Pos.Y + t.FontSize * (0.8 + row++ * (t.LineSpacing > 0 ? t.LineSpacing : 1.2))));
            for (int j = 0; j < line.Length;)
            {
                // k+j indexes the whole text, so runs of characters with the same span colour are
                // grouped.
                var c = t.SpanColorAt(k + j);
                int j0 = j;
                while (++j < line.Length && t.SpanColorAt(k + j) == c) { }
                // Uncoloured runs stay plain text and take the text element's fill.
                ts.Add(c is { } col ? new XElement(S + "tspan", A("fill", Hex(col)), line[j0..j]) : line[j0..j]);
            }
            e.Add(ts);
            // The +1 accounts for the newline removed by Split, keeping k aligned with the full
            // text.
            k += line.Length + 1;
        }
        return e;
    }

    // Ořezová skupina: maska (poslední dítě) jde do defs jako clipPath.
    static XElement Group(GroupNode g, XElement defs)
    {
        var e = new XElement(S + "g");
        IEnumerable<SceneNode> kids = g.Children;
        if (g.ClipMask is { } m)
        {
            var id = "d" + defs.Elements().Count();
            // Only the mask's geometry and clip rule are written. SkipLast then keeps the mask out
            // of the visible children.
            defs.Add(new XElement(S + "clipPath", A("id", id), new XElement(S + "path", A("d", PathData(m.Path)), A("clip-rule", m.Style.EvenOdd ? "evenodd" : null))));
            e.Add(A("clip-path", $"url(#{id})"));
            kids = kids.SkipLast(1);
        }
        e.Add(kids.Select(c => Node(c, defs)));
        return e;
    }
}

/// <summary>Import SVG: cesty (všechny příkazy, oblouky jako kubiky), základní tvary, skupiny s transformací,
/// styly a jejich dědění, přechody, text a obrázky. Neznámé prvky se přeskočí.</summary>
public static class SvgReader
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Numbers may start with a dot or end with one. Packed input such as "1.5.5" splits into 1.5
    /// and .5.
    /// </summary>
    const string Num = @"[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?";
    /// <summary>
    /// TokRx splits path data into numbers and single command letters. TfRx captures a transform
    /// name and its arguments, and UrlRx captures the id inside url(#…), with or without quotes.
    /// </summary>
    static readonly Regex NumRx = new(Num), TokRx = new(Num + "|[A-Za-z]"), TfRx = new(@"(\w+)\s*\(([^)]*)\)"), UrlRx = new(@"url\(\s*['""]?#([^)'""\s]+)");
    /// <summary>
    /// Named maps a subset of colour names to hex, and Color expands the short forms.
    /// </summary>
    static readonly Dictionary<string, string> Named = "black 000 white fff red f00 lime 0f0 green 008000 blue 00f yellow ff0 cyan 0ff aqua 0ff magenta f0f fuchsia f0f gray 808080 grey 808080 silver c0c0c0 orange ffa500 purple 800080 navy 000080 maroon 800000 brown a52a2a pink ffc0cb"
        .Split(' ').Chunk(2).ToDictionary(a => a[0], a => "#" + a[1]);

    /// <summary>
    /// A null string, or one without numbers, gives an empty list.
    /// </summary>
    static List<double> Nums(string? s) => [.. NumRx.Matches(s ?? "").Select(m => double.Parse(m.Value, Inv))];

    // Délka s jednotkou (px, pt, mm, %); bez čísla null.
    static double? Len(string? s)
    {
        var m = NumRx.Match(s ?? "");
        if (!m.Success) return null;
        // The unit is the trimmed rest after the first number. For example, "10mm" gives 37.795
        // and "50%" gives 0.5; unknown or missing units count as pixels.
        var u = s![(m.Index + m.Length)..].Trim();
        return double.Parse(m.Value, Inv) * (u == "%" ? 0.01 : u == "pt" ? 4 / 3.0 : u == "mm" ? 96 / 25.4 : u == "cm" ? 96 / 2.54 : u == "in" ? 96 : 1);
    }

    /// <summary>
    /// A missing opacity means 1, and "50%" gives 0.5. Results clamp to 0..1.
    /// </summary>
    static double Op(string? s) => Math.Clamp(Len(s) ?? 1, 0, 1);

    static Rgba? Color(string? v)
    {
        v = v?.Trim().ToLowerInvariant() ?? "";
        if (Named.TryGetValue(v, out var h)) v = h;
        if (v.StartsWith("rgb"))
        {
            var n = Nums(v);
            // The first three components are percentages when the string contains any '%'. The
            // fourth is a 0..1 fraction, so rgba(255,0,0,0.5) gets alpha 128.
            byte C(int i) => (byte)Math.Clamp(Math.Round(i < 3 && v.Contains('%') ? n[i] * 2.55 : i < 3 ? n[i] : n[i] * 255), 0, 255);
            return n.Count < 3 ? null : new Rgba(C(0), C(1), C(2), n.Count > 3 ? C(3) : (byte)255);
        }
        // A three-digit form such as #abc becomes #aabbcc. Unknown strings without a # give null.
        if (v.Length == 4 && v[0] == '#') v = $"#{v[1]}{v[1]}{v[2]}{v[2]}{v[3]}{v[3]}";
        return v.StartsWith('#') && Rgba.TryParseHex(v, out var c) ? c : null;
    }

    // Seznam transformací; první uvedená působí poslední.
    static Mat3 Transform(string? s)
    {
        var m = Mat3.Identity;
        foreach (Match t in TfRx.Matches(s ?? ""))
        {
            var a = Nums(t.Groups[2].Value);
            // Missing arguments take defaults: scale with one number scales both axes, and rotate
            // without a centre turns about the origin.
            double V(int i, double d = 0) => i < a.Count ? a[i] : d;
            var r = V(0) * Math.PI / 180;
            // Each function's matrix is multiplied on the left of the accumulated one. A matrix()
            // without exactly six numbers, or an unknown function, contributes the identity.
            m = t.Groups[1].Value switch
            {
                "matrix" when a.Count == 6 => new Mat3(a[0], a[1], a[2], a[3], a[4], a[5]),
                "translate" => Mat3.Translation(V(0), V(1)),
                "scale" => Mat3.Scale(V(0, 1), V(1, V(0, 1))),
                "rotate" => Mat3.RotationAt(r, new Vec2(V(1), V(2))),
                "skewX" => new Mat3(1, 0, Math.Tan(r), 1, 0, 0),
                "skewY" => new Mat3(1, Math.Tan(r), 0, 1, 0, 0),
                _ => Mat3.Identity,
            } * m;
        }
        return m;
    }

    // Vlastní deklarace prvku: atributy, přebité vlastností style.
    static Dictionary<string, string> Own(XElement e)
    {
        var d = new Dictionary<string, string>();
        // Names are reduced to local names, so xlink:href is read as href. Style declarations then
        // override attributes, and the style entry itself stays in the dictionary.
        foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration)) d[a.Name.LocalName] = a.Value.Trim();
        foreach (var kv in d.GetValueOrDefault("style", "").Split(';'))
            if (kv.IndexOf(':') is var i and > 0) d[kv[..i].Trim()] = kv[(i + 1)..].Trim();
        return d;
    }

    /// <summary>Data cesty SVG → VectorPath (oblouky a kvadratické křivky jako kubiky).</summary>
    static VectorPath ParsePath(string d)
    {
        // cur is the current point, start is the point Z returns to, and ctl is the last second
        // control point, or quadratic control point, used when S or T reflects it.
        var t = TokRx.Matches(d).Select(x => x.Value).ToList();
        var path = new VectorPath();
        Subpath? sp = null;
        Vec2 cur = default, start = default, ctl = default;
        int k = 0;
        char cmd = ' ', prev = ' ';
        double N() => double.Parse(t[k++], Inv);
        // Příznaky oblouku mohou být slepené ("a1 1 0 011 1").
        bool Flag()
        {
            var s = t[k];
            // A packed flag token gives up its first character. For example, "011" yields false
            // and becomes "11", then yields true and becomes "1", which is then read as a number.
            if (s.Length == 1) k++; else t[k] = s[1..];
            return s[0] != '0';
        }
        Subpath Sp()
        {
            // A new subpath starts at cur when none is open or the last one was closed. Drawing
            // after Z without M therefore starts fresh at the start point.
            if (sp is null || sp.Closed) path.Subpaths.Add(sp = new Subpath { Anchors = [new(cur)] });
            return sp;
        }
        void Line(Vec2 p) { Sp().Anchors.Add(new(cur = p)); }
        void Cubic(Vec2 c1, Vec2 c2, Vec2 p)
        {
            var a = Sp().Anchors[^1];
            // Handles are stored relative to their anchors.
            a.HandleOut = c1 - a.Pos;
            sp!.Anchors.Add(new(p) { HandleIn = c2 - p });
            (ctl, cur) = (c2, p);
        }
        // The quadratic is raised to a cubic with controls two thirds of the way toward q. ctl is
        // set to q so that T reflects the quadratic point.
        void Quad(Vec2 q, Vec2 p) { Cubic(cur + (q - cur) * (2 / 3.0), p + (q - p) * (2 / 3.0), p); ctl = q; }
        // Eliptický oblouk (převod z koncových bodů na střed podle specifikace SVG), po nejvýš čtvrtinách.
        void Arc(double rx, double ry, double deg, bool large, bool sweep, Vec2 p)
        {
            // Following the SVG rules, an arc to the same point is omitted and a zero radius
            // becomes a line.
            if (p == cur) return;
            (rx, ry) = (Math.Abs(rx), Math.Abs(ry));
            if (rx < 1e-9 || ry < 1e-9) { Line(p); return; }
            double f = deg * Math.PI / 180, cs = Math.Cos(f), sn = Math.Sin(f);
            Vec2 Rot(double x, double y) => new(cs * x - sn * y, sn * x + cs * y);
            var h = (cur - p) / 2;
            double x1 = cs * h.X + sn * h.Y, y1 = cs * h.Y - sn * h.X, l = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            // Radii too small to span the endpoints are scaled up uniformly by √l.
            if (l > 1) (rx, ry) = (rx * Math.Sqrt(l), ry * Math.Sqrt(l));
            // The flags choose the centre's side. Math.Max guards against rounding below zero
            // after the radii were just scaled.
            double q = rx * rx * y1 * y1 + ry * ry * x1 * x1, co = (large == sweep ? -1 : 1) * Math.Sqrt(Math.Max(0, (rx * rx * ry * ry - q) / q));
            double cx = co * rx * y1 / ry, cy = -co * ry * x1 / rx, t1 = Math.Atan2((y1 - cy) / ry, (x1 - cx) / rx);
            var dt = Math.Atan2((-y1 - cy) / ry, (-x1 - cx) / rx) - t1;
            // The angle span is wrapped so its sign matches the sweep flag.
            if (sweep && dt < 0) dt += 2 * Math.PI; else if (!sweep && dt > 0) dt -= 2 * Math.PI;
            var c = Rot(cx, cy) + (cur + p) / 2;
            // The arc is cut into pieces of at most 90 degrees, and the -1e-9 keeps an exact
            // quarter as one piece. For example, a semicircle gives n=2 and kk = 4/3·tan(π/8) ≈
            // 0.552.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(dt) / (Math.PI / 2) - 1e-9));
            double st = dt / n, kk = 4 / 3.0 * Math.Tan(st / 4);
            Vec2 E(double a) => c + Rot(rx * Math.Cos(a), ry * Math.Sin(a));
            Vec2 D(double a) => Rot(-rx * Math.Sin(a), ry * Math.Cos(a)) * kk;
            for (int i = 0; i < n; i++)
            {
                double a = t1 + i * st, b = a + st;
                // The last piece ends exactly at p, so rounding leaves no gap before the next
                // command.
                Cubic(E(a) + D(a), E(b) - D(b), i == n - 1 ? p : E(b));
            }
        }
        try
        {
            while (k < t.Count)
            {
                // Without a new letter the previous command repeats, as SVG allows for extra
                // coordinate sets.
                if (char.IsLetter(t[k][0])) cmd = t[k++][0];
                // For lowercase commands o is the current point, so P and the H and V offsets
                // become relative.
                var o = char.IsLower(cmd) ? cur : default;
                Vec2 P() { var x = N(); return o + new Vec2(x, N()); }
                var c = char.ToUpperInvariant(cmd);
                switch (c)
                {
                    // M clears sp to force a new subpath, and coordinate pairs that follow become
                    // L or l.
                    case 'M': sp = null; cur = start = P(); Sp(); cmd = cmd == 'M' ? 'L' : 'l'; break;
                    case 'L': Line(P()); break;
                    case 'H': Line(new(N() + o.X, cur.Y)); break;
                    case 'V': Line(new(cur.X, N() + o.Y)); break;
                    case 'C': { var c1 = P(); var c2 = P(); Cubic(c1, c2, P()); break; }
                    // The first control point is reflected only after C or S; otherwise it is the
                    // current point.
                    case 'S': { var c1 = prev is 'C' or 'S' ? 2 * cur - ctl : cur; var c2 = P(); Cubic(c1, c2, P()); break; }
                    case 'Q': { var q = P(); Quad(q, P()); break; }
                    case 'T': Quad(prev is 'Q' or 'T' ? 2 * cur - ctl : cur, P()); break;
                    case 'A': { double rx = N(), ry = N(), rot = N(); bool fa = Flag(), fs = Flag(); Arc(rx, ry, rot, fa, fs, P()); break; }
                    case 'Z':
                        if (sp is { Closed: false, Anchors: var a })
                        {
                            // Koncový bod v počátku splyne s prvním kotvou.
                            if (a.Count > 1 && a[^1].Pos.DistanceTo(a[0].Pos) < 1e-9) { a[0].HandleIn = a[^1].HandleIn; a.RemoveAt(a.Count - 1); }
                            sp.Closed = true;
                        }
                        (cur, cmd) = (start, ' ');
                        // After Z the command is blank, so a bare number lands in default, which
                        // stops parsing just as an unknown letter does.
                        break;
                    default: k = t.Count; break;
                }
                // prev holds the uppercase command for the reflection rules of S and T.
                prev = c;
            }
        }
        // Chybná data: platí, co se přečetlo do chyby (jako v prohlížečích).
        catch (FormatException) { }
        catch (ArgumentOutOfRangeException) { }
        // Subpaths left with a single anchor, such as a lone M, are dropped.
        path.Subpaths.RemoveAll(s => s.Anchors.Count < 2);
        return path;
    }

    public static Document Read(string svg)
    {
        // Parse: vnitřní entity (Illustrator) ano, externí DTD se nestahuje; bílé znaky mezi prvky se zahodí.
        var root = XDocument.Parse(svg).Root!;
        var ids = new Dictionary<string, XElement>();
        // For duplicate ids the first element in document order wins.
        foreach (var e in root.Descendants()) if (e.Attribute("id")?.Value is { } id) ids.TryAdd(id, e);
        // Ref resolves both url(#id) and a bare #id, as used by href.
        XElement? Ref(string? v) => v != null && UrlRx.Match(v) is { Success: true } u && ids.TryGetValue(u.Groups[1].Value, out var r) ? r
            : v?.StartsWith('#') == true ? ids.GetValueOrDefault(v[1..]) : null;

        var rootP = Own(root);
        var vb = Nums(rootP.GetValueOrDefault("viewBox"));
        // The viewBox size is preferred, then the width and height lengths, then 300×150.
        var doc = Document.New(vb.Count == 4 ? vb[2] : Len(rootP.GetValueOrDefault("width")) ?? 300,
            vb.Count == 4 ? vb[3] : Len(rootP.GetValueOrDefault("height")) ?? 150);
        // The board also takes the viewBox origin.
        if (vb.Count == 4) doc.ActiveBoard.Rect = new(vb[0], vb[1], vb[2], vb[3]);

        // Přechod: jednotky objectBoundingBox přímo, userSpaceOnUse přibližně přepočtené na ohraničení tvaru.
        Paint? Gradient(XElement g, RectD box, Mat3 m)
        {
            bool lin = g.Name.LocalName == "linearGradient";
            if (!lin && g.Name.LocalName != "radialGradient") return null;
            IEnumerable<XElement> Stops(XElement x) => x.Elements().Where(s => s.Name.LocalName == "stop");
            // Bez vlastních zastávek platí zastávky odkazovaného přechodu (href).
            var stops = Stops(Stops(g).Any() ? g : Ref(Own(g).GetValueOrDefault("href")) ?? g).Select(Own).Select(o => new GradientStop(Math.Clamp(Len(o.GetValueOrDefault("offset")) ?? 0, 0, 1),
                    (Color(o.GetValueOrDefault("stop-color")) ?? Rgba.Black) is var c ? c.WithAlpha((byte)(c.A * Op(o.GetValueOrDefault("stop-opacity")))) : default))
                .ToList();
            // A gradient without stops returns null, so ParsePaint falls back to a colour or none.
            if (stops.Count == 0) return null;
            double V(string a, double d) => Len(g.Attribute(a)?.Value) ?? d;
            var gt = Transform(g.Attribute("gradientTransform")?.Value);
            // Missing attributes take SVG defaults. The radial end point is centre + (r, 0),
            // matching the radius SvgWriter derives from the start-to-end distance.
            var (a, z) = lin ? (new Vec2(V("x1", 0), V("y1", 0)), new Vec2(V("x2", 1), V("y2", 0)))
                : (new Vec2(V("cx", 0.5), V("cy", 0.5)), new Vec2(V("cx", 0.5) + V("r", 0.5), V("cy", 0.5)));
            // userSpaceOnUse points go through gradientTransform and the element matrix, then are
            // normalised to the shape bounds. For example, box (10,10,100,50) maps (60,35) to
            // (0.5,0.5).
            Vec2 B(Vec2 p) => g.Attribute("gradientUnits")?.Value != "userSpaceOnUse" ? gt.Apply(p)
                : (m.Apply(gt.Apply(p)) - box.TopLeft) is var q ? new(q.X / Math.Max(1e-9, box.Width), q.Y / Math.Max(1e-9, box.Height)) : p;
            return new Paint { Kind = lin ? PaintKind.LinearGradient : PaintKind.RadialGradient, Stops = stops, Color = stops[0].Color, GradStart = B(a), GradEnd = B(z) };
        }

        // Malba: none, url(#id) [záložní barva], barva; neznámá hodnota = null (platí výchozí).
        Paint? ParsePaint(string? v, string? opacity, RectD box, Mat3 m)
        {
            // A missing value gives null so the caller's default applies; none and transparent
            // give an explicit Paint.None.
            if (v is null or "none" or "transparent") return v == null ? null : Paint.None();
            var op = Op(opacity);
            var p = Ref(v) is { } g ? Gradient(g, box, m) : null;
            // A fallback colour after the url is used when the reference yields nothing, as in
            // "url(#g) red".
            if (p == null && Color(v.StartsWith("url") ? v[(v.IndexOf(')') + 1)..] : v) is { } c) p = Paint.Solid(c);
            // Opacity scales every stop and the base colour. For example, alpha 255 at opacity 0.5
            // becomes 127, because the cast truncates.
            foreach (var s in p?.Stops ?? []) s.Color = s.Color.WithAlpha((byte)(s.Color.A * op));
            if (p != null) p.Color = p.Color.WithAlpha((byte)(p.Color.A * op));
            // An unresolved url without a fallback paints nothing. An unparseable plain value
            // gives null.
            return p ?? (v.StartsWith("url") ? Paint.None() : null);
        }

        SceneNode? Node(XElement e, Dictionary<string, string> inh, Mat3 m)
        {
            var own = Own(e);
            // Inherited properties are overridden by the element's own, and this merged set passes
            // to children.
            var p = new Dictionary<string, string>(inh);
            foreach (var kv in own) p[kv.Key] = kv.Value;
            // The element's own transform is applied first, then the parent matrix.
            m = Transform(own.GetValueOrDefault("transform")) * m;
            string? P(string k) => p.GetValueOrDefault(k);
            // Geometry attributes are read only from the element itself, defaulting to 0.
            double A(string n) => Len(own.GetValueOrDefault(n)) ?? 0;
            // Non-path nodes receive the matrix through Transform, skipped for the identity.
            T Tf<T>(T n) where T : SceneNode { if (m != Mat3.Identity) n.Transform(m); return n; }

            PathNode? Shape(VectorPath path)
            {
                // The path moves into document coordinates before its bounds are taken, so
                // gradient conversion uses the same space.
                path.Transform(m);
                if (path.IsEmpty) return null;
                var box = path.GetBounds();
                // Stroke width and dashes are scaled by the matrix's ScaleFactor. The defaults
                // follow SVG: black fill, no stroke, width 1, miter limit 4, butt caps and miter
                // joins.
                var sc = m.ScaleFactor;
                return new PathNode
                {
                    Path = path,
                    Style = new()
                    {
                        Fill = ParsePaint(P("fill"), P("fill-opacity"), box, m) ?? Paint.Solid(Rgba.Black),
                        Stroke = ParsePaint(P("stroke"), P("stroke-opacity"), box, m) ?? Paint.None(),
                        EvenOdd = P("fill-rule") == "evenodd",
                        StrokeStyle = new()
                        {
                            Width = (Len(P("stroke-width")) ?? 1) * sc, MiterLimit = Len(P("stroke-miterlimit")) ?? 4,
                            Cap = Enum.TryParse<LineCap>(P("stroke-linecap"), true, out var cap) ? cap : LineCap.Butt,
                            Join = Enum.TryParse<LineJoin>(P("stroke-linejoin"), true, out var join) ? join : LineJoin.Miter,
                            Dashes = Nums(P("stroke-dasharray")).ConvertAll(x => x * sc), DashOffset = (Len(P("stroke-dashoffset")) ?? 0) * sc,
                        },
                    },
                };
            }

            // Text: x, y je účaří prvního řádku; tspan s vlastním y/dy začíná nový řádek, tspan s výplní je barevný úsek.
            TextNode Text()
            {
                var t = new TextNode
                {
                    FontSize = Len(P("font-size")) ?? 16, Bold = P("font-weight") is "bold" or "bolder" || Len(P("font-weight")) >= 600,
                    Italic = P("font-style") is "italic" or "oblique",
                };
                // Only the first family in the list is kept, with quotes stripped.
                if (P("font-family") is { } ff) t.FontFamily = ff.Split(',')[0].Trim('\'', '"', ' ');
                var sb = new StringBuilder();
                var spans = new List<(int, int, Rgba)>();
                void Walk(XElement x)
                {
                    foreach (var c in x.Nodes())
                        if (c is XText s) sb.Append(s.Value);
                        else if (c is XElement ce)
                        {
                            // A child with y or dy starts a new line, but only once some text
                            // exists.
                            if (sb.Length > 0 && (ce.Attribute("y") ?? ce.Attribute("dy")) != null) sb.Append('\n');
                            int st = sb.Length;
                            Walk(ce);
                            // The span is recorded after walking the child, so its length covers
                            // nested text too.
                            if (Color(Own(ce).GetValueOrDefault("fill")) is { } col) spans.Add((st, sb.Length - st, col));
                        }
                }
                Walk(e);
                // First takes the first x or y found in the element or its descendants, in
                // document order.
                double First(string a) => Len(e.DescendantsAndSelf().Select(x => x.Attribute(a)?.Value).FirstOrDefault(v => v != null)) ?? 0;
                (t.Text, t.Pos) = (sb.ToString(), new(First("x"), First("y") - t.FontSize * 0.8));
                foreach (var (st, len, col) in spans) t.SetSpanColor(st, len, col);
                // The fill is parsed after text and position are set, because GetBounds supplies
                // the gradient box.
                t.Fill = ParsePaint(P("fill"), P("fill-opacity"), t.GetBounds(), Mat3.Identity) ?? Paint.Solid(Rgba.Black);
                return Tf(t);
            }

            ImageNode Image()
            {
                var h = own.GetValueOrDefault("href", "");
                // For a base64 data URI, the payload is kept without whitespace; any other href is
                // kept as SourceName with empty data.
                bool data = h.StartsWith("data:") && h.Contains("base64,");
                return Tf(new ImageNode
                {
                    Pos = new(A("x"), A("y")), Width = A("width"), Height = A("height"),
                    DataBase64 = data ? Regex.Replace(h[(h.IndexOf("base64,") + 7)..], @"\s", "") : "", SourceName = data ? "" : h,
                });
            }

            GroupNode? Group()
            {
                var g = new GroupNode();
                // Children get the merged properties and matrix. A group with no convertible
                // children returns null and is dropped.
                foreach (var c in e.Elements()) if (Node(c, p, m) is { } k) g.Children.Add(k);
                return g.Children.Count > 0 ? g : null;
            }

            // Nested svg is treated as a plain group. Rect falls back from rx to ry, and polyline
            // points become an M followed by implicit lines, with Z added for polygon. Other
            // elements, including defs, clipPath and gradients, give null and are reached only
            // through ids.
            SceneNode? n = e.Name.LocalName switch
            {
                "g" or "svg" or "a" or "switch" => Group(),
                "path" => Shape(ParsePath(own.GetValueOrDefault("d", ""))),
                "rect" => Shape(Shapes.Rectangle(new(A("x"), A("y"), A("width"), A("height")), Len(own.GetValueOrDefault("rx")) ?? A("ry"))),
                "circle" => Shape(Shapes.Ellipse(new(A("cx") - A("r"), A("cy") - A("r"), 2 * A("r"), 2 * A("r")))),
                "ellipse" => Shape(Shapes.Ellipse(new(A("cx") - A("rx"), A("cy") - A("ry"), 2 * A("rx"), 2 * A("ry")))),
                "line" => Shape(Shapes.Line(new(A("x1"), A("y1")), new(A("x2"), A("y2")))),
                "polyline" or "polygon" => Shape(ParsePath("M" + own.GetValueOrDefault("points") + (e.Name.LocalName == "polygon" ? "Z" : ""))),
                "text" => Text(),
                "image" => Image(),
                _ => null,
            };
            if (n == null) return null;
            // Opacity and display come from the element's own declarations only.
            n.Opacity = Op(own.GetValueOrDefault("opacity"));
            n.Visible = own.GetValueOrDefault("display") != "none";
            // Ořez: maska ze všech tvarů clipPath (v souřadnicích prvku) jako poslední dítě ořezové skupiny.
            if (Ref(own.GetValueOrDefault("clip-path")) is { Name.LocalName: "clipPath" } cp)
            {
                // clipPath children are parsed without inherited properties under the combined
                // matrix. Only path results are kept.
                var cm = Transform(cp.Attribute("transform")?.Value) * m;
                var parts = cp.Elements().Select(c => Node(c, [], cm)).OfType<PathNode>().ToList();
                if (parts.Count == 0) return n;
                // The mask merges all subpaths. It uses even-odd if any element in the clipPath
                // declares it.
                var mask = new PathNode
                {
                    Path = new(parts.SelectMany(x => x.Path.Subpaths)),
                    Style = { EvenOdd = cp.DescendantsAndSelf().Any(x => Own(x).GetValueOrDefault("clip-rule") == "evenodd") },
                };
                // The mask becomes the last child, and a non-group is wrapped in a new group with
                // it.
                if (n is GroupNode g) g.Children.Add(mask);
                else n = new GroupNode { Children = { n, mask } };
                ((GroupNode)n).IsClipGroup = true;
            }
            return n;
        }

        // Skupiny zapsané SvgWriterem (data-layer) jsou vrstvy; ostatní obsah jde do poslední vrstvy.
        bool layered = false;
        foreach (var e in root.Elements())
        {
            if (e.Name.LocalName == "g" && e.Attribute("data-layer")?.Value is { } name)
            {
                // The first data-layer group fills the document's existing first layer; later ones
                // create new layers.
                var l = layered ? new Layer { Id = doc.TakeId() } : doc.Layers[0];
                if (layered) doc.Layers.Add(l);
                (layered, l.Name) = (true, name);
                // An empty layer group converts to null, so the layer keeps its name but no nodes.
                if (Node(e, rootP, Mat3.Identity) is not GroupNode g) continue;
                l.Nodes.AddRange(g.Children);
                (l.Visible, l.Opacity) = (g.Visible, g.Opacity);
            }
            else if (Node(e, rootP, Mat3.Identity) is { } n) doc.Layers[^1].Nodes.Add(n);
        }
        return doc;
    }
}
