using Clipper2Lib;

namespace VectorEdit.Core;

/// <summary>Operace Pathfinderu.</summary>
public enum BoolOp { Union, Subtract, Intersect, Exclude }

/// <summary>Booleovské operace, zjednodušení, zaoblení rohů a prolnutí cest.</summary>
public static class PathOps
{
    internal const double Tol = 0.25;

    // křivky se zploští a jdou do Clipper2 jako polygony (každá podcesta uzavřená)
    internal static PathD ToPathD(IEnumerable<Vec2> pts) => new(pts.Select(v => new PointD(v.X, v.Y)));
    internal static VectorPath ToPath(PathsD ps) =>
        new(ps.Where(p => p.Count > 2).Select(p => new Subpath { Closed = true, Anchors = p.ConvertAll(q => new Anchor(new(q.x, q.y))) }));
    internal static PathsD Fill(VectorPath p) => Clipper.Union(new PathsD(p.FlattenAll(Tol).Where(l => l.Count > 2).Select(ToPathD)), FillRule.NonZero);

    /// <summary>Cesty zdola nahoru; Subtract = první minus sjednocení ostatních, Exclude = XOR všech.</summary>
    public static VectorPath Apply(BoolOp op, IReadOnlyList<VectorPath> paths)
    {
        var ct = op switch
        {
            BoolOp.Union => ClipType.Union, BoolOp.Subtract => ClipType.Difference,
            BoolOp.Intersect => ClipType.Intersection, _ => ClipType.Xor,
        };
        var ps = paths.Select(Fill).ToList();
        return ToPath(ps.Skip(1).Aggregate(ps[0], (a, b) => Clipper.BooleanOp(ct, a, b, FillRule.NonZero)));
    }

    public static Subpath Simplify(Subpath sp, double tolerance) => PathFitter.Fit(sp.Flatten(Tol), tolerance, sp.Closed, true);

    /// <summary>Ostrý roh s rovnými rameny nahradí obloukem o poloměru radius (nejvýš do půlky ramene;
    /// rameno končící už zaobleným bodem celé).</summary>
    public static bool RoundCorner(Subpath sp, int index, double radius)
    {
        int n = sp.Anchors.Count, ip = (index + n - 1) % Math.Max(n, 1);
        if (n < 3 || radius <= 0 || !sp.Closed && (index == 0 || index == n - 1) || !sp.SegmentIsLine(ip) || !sp.SegmentIsLine(index))
            return false;
        var p = sp.Anchors[index].Pos;
        Anchor a0 = sp.Anchors[ip], a1 = sp.Anchors[(index + 1) % n];
        Vec2 u = a0.Pos - p, v = a1.Pos - p;
        double lu = u.Length, lv = v.Length, ang = Math.Acos(Math.Clamp(u.Normalized().Dot(v.Normalized()), -1, 1));
        if (lu < 1e-9 || lv < 1e-9 || ang > Math.PI - 1e-3) return false;
        u = u.Normalized(); v = v.Normalized();
        double d = Math.Min(radius / Math.Tan(ang / 2), Math.Min(a0.HandleIn == default ? lu / 2 : lu, a1.HandleOut == default ? lv / 2 : lv));
        double k = 4.0 / 3 * Math.Tan((Math.PI - ang) / 4) * d * Math.Tan(ang / 2);
        sp.Anchors[index] = new Anchor(p + u * d) { HandleOut = -u * k };
        sp.Anchors.Insert(index + 1, new Anchor(p + v * d) { HandleIn = -v * k });
        return true;
    }

    /// <summary>steps mezikroků mezi a a b (t = i/(steps+1)); podcesty se párují podle pořadí, uzavřené od odpovídajících začátků.</summary>
    public static List<VectorPath> Blend(VectorPath a, VectorPath b, int steps)
    {
        var fa = a.FlattenAll(Tol); var fb = b.FlattenAll(Tol);
        var pairs = Enumerable.Range(0, Math.Min(fa.Count, fb.Count)).Where(k => fa[k].Count > 1 && fb[k].Count > 1).Select(k =>
        {
            int n = Math.Max(128, Math.Max(fa[k].Count, fb[k].Count));
            bool closed = a.Subpaths[k].Closed;
            List<Vec2> ra = Resample(fa[k], closed, n), rb = Resample(fb[k], closed, n);
            if (closed)
            {
                // Obrysy ve stejném směru oběhu; druhý začne v bodě nejbližším začátku prvního (oba vůči svým středům).
                if (Clipper.Area(ToPathD(ra)) * Clipper.Area(ToPathD(rb)) < 0) rb.Reverse();
                Vec2 ca = RectD.FromPoints(ra).Center, cb = RectD.FromPoints(rb).Center;
                int s = Enumerable.Range(0, n).MinBy(j => (rb[j] - cb).DistanceTo(ra[0] - ca));
                rb = [.. rb.Skip(s), .. rb.Take(s)];
            }
            return (ra, rb, closed);
        }).ToList();
        return Enumerable.Range(1, steps).Select(i => new VectorPath(pairs.Select(q => new Subpath
        {
            Closed = q.closed,
            Anchors = q.ra.Zip(q.rb, (x, y) => new Anchor(Vec2.Lerp(x, y, i / (steps + 1.0)))).ToList(),
        }))).ToList();
    }

    // n bodů rovnoměrně podle délky oblouku
    static List<Vec2> Resample(List<Vec2> p, bool closed, int n)
    {
        if (closed) p = [.. p, p[0]];
        var cum = new double[p.Count];
        for (int i = 1; i < p.Count; i++) cum[i] = cum[i - 1] + p[i].DistanceTo(p[i - 1]);
        var r = new List<Vec2>(n);
        for (int i = 0, j = 0; i < n; i++)
        {
            double s = cum[^1] * i / (closed ? n : n - 1);
            while (j < p.Count - 2 && cum[j + 1] < s) j++;
            double seg = cum[j + 1] - cum[j];
            r.Add(Vec2.Lerp(p[j], p[j + 1], seg > 0 ? Math.Clamp((s - cum[j]) / seg, 0, 1) : 0));
        }
        return r;
    }
}

/// <summary>Jedna oblast rozkladu Shape Builderu a indexy cest, které ji pokrývají.</summary>
public class BuilderCell
{
    public VectorPath Region { get; set; } = new();
    public List<int> Sources { get; set; } = [];
    public bool HitTest(Vec2 p) => Region.Contains(p, false);
}

/// <summary>Rozklad překrývajících se cest na oblasti (Shape Builder).</summary>
public static class ShapeBuilder
{
    /// <summary>Každá neprázdná oblast uspořádání: průnik pokrývajících cest minus ostatní.</summary>
    public static List<BuilderCell> Decompose(IReadOnlyList<VectorPath> paths)
    {
        var cells = new List<(PathsD R, List<int> S)>();
        for (int i = 0; i < paths.Count; i++)
        {
            var p = PathOps.Fill(paths[i]);
            var rest = p;
            var next = new List<(PathsD R, List<int> S)>();
            foreach (var (r, s) in cells)
            {
                next.Add((Clipper.Intersect(r, p, FillRule.NonZero), [.. s, i]));
                next.Add((Clipper.Difference(r, p, FillRule.NonZero), s));
                rest = Clipper.Difference(rest, r, FillRule.NonZero);
            }
            next.Add((rest, [i]));
            cells = next.Where(c => Math.Abs(Clipper.Area(c.R)) > 1).ToList(); // drobné zbytky pryč
        }
        return cells.Select(c => new BuilderCell { Region = PathOps.ToPath(c.R), Sources = c.S }).ToList();
    }
}

/// <summary>Posun cesty a převod tahu na obrys (Clipper2).</summary>
public static class OffsetOps
{
    static JoinType Join(LineJoin j) => j switch { LineJoin.Round => JoinType.Round, LineJoin.Bevel => JoinType.Bevel, _ => JoinType.Miter };
    static VectorPath? Result(PathsD r) => r.Count == 0 ? null : PathOps.ToPath(r);

    /// <summary>Kladná vzdálenost zvětšuje; null, když nic nezbude.</summary>
    public static VectorPath? OffsetPath(VectorPath path, double distance, LineJoin join, double miterLimit) =>
        Result(Clipper.InflatePaths(PathOps.Fill(path), distance, Join(join), EndType.Polygon, miterLimit));

    /// <summary>Vyplněný obrys tahu (šířka, zakončení, spoje); uzavřené podcesty dají prstenec. Čárkování se nebere v úvahu.</summary>
    public static VectorPath? OutlineStroke(VectorPath path, StrokeStyle style)
    {
        if (style.Width <= 0) return null;
        var cap = style.Cap switch { LineCap.Round => EndType.Round, LineCap.Square => EndType.Square, _ => EndType.Butt };
        var r = new PathsD();
        foreach (var sp in path.Subpaths.Where(s => s.Anchors.Count > 1))
            r.AddRange(Clipper.InflatePaths([PathOps.ToPathD(sp.Flatten(PathOps.Tol))], style.Width / 2, Join(style.Join),
                sp.Closed ? EndType.Joined : cap, style.MiterLimit));
        return Result(Clipper.Union(r, FillRule.NonZero));
    }
}
