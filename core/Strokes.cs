/*
 * Turns raw point sequences into Bézier subpaths, and stroke settings into fill outlines and end
 * markers. PathFitter cleans the input, splits it at sharp corners and fits each run with
 * FitCubic. FitCubic appends anchors to a shared list whose last entry must already sit at the
 * run's start. VariableStroke flattens each subpath, offsets both sides by a half width that may
 * taper, and unions the outlines with Clipper. LineEndingGeometry finds the outward direction at
 * the two ends of the drawing and returns dot or arrow markers sized from the stroke width.
 */
using Clipper2Lib;

namespace VectorEdit.Core;

/// <summary>Proložení bodů kubickými Bézierovými křivkami metodou nejmenších čtverců (tužka, zjednodušení).</summary>
public static class PathFitter
{
    public static Subpath Fit(IReadOnlyList<Vec2> points, double tolerance, bool closed, bool smooth)
    {
        var p = new List<Vec2>();
        // Consecutive near-duplicates are dropped, and for closed input so are trailing copies of
        // the first point. This leaves every segment with a length above 1e-6, so a run between
        // two cuts always has a positive total length for FitCubic to divide by.
        foreach (var q in points) if (p.Count == 0 || p[^1].DistanceTo(q) > 1e-6) p.Add(q);
        while (closed && p.Count > 1 && p[^1].DistanceTo(p[0]) < 1e-6) p.RemoveAt(p.Count - 1);
        var sp = new Subpath { Closed = closed };
        int n = p.Count;
        // With fewer than three points there is nothing to fit, so the points become anchors
        // directly.
        if (n < 3) { sp.Anchors.AddRange(p.Select(v => new Anchor(v))); return sp; }
        // roh = ostrý zlom mezi dvěma rameny delšími než tolerance
        bool Corner(int i)
        {
            // Open ends always count as corners. An interior point is a corner when both arms
            // exceed the tolerance and the turn is over 60 degrees. For example, a right angle
            // with arms of length 5 and tolerance 1 gives a dot product of 0, below 12.5, so it is
            // a corner.
            if (!closed && (i == 0 || i == n - 1)) return true;
            Vec2 u = p[i] - p[(i + n - 1) % n], v = p[(i + 1) % n] - p[i];
            return u.Length > tolerance && v.Length > tolerance && u.Dot(v) < 0.5 * u.Length * v.Length;
        }
        var cuts = Enumerable.Range(0, n).Where(Corner).ToList();
        bool loose = closed && cuts.Count == 0; // uzavřená bez rohů: hladká i v bodě 0
        if (closed)
        {
            // A closed path is rotated to start at its first corner, or at point 0 when it is
            // loose, and the start point is repeated at the end, so p has n+1 points. For example,
            // n=6 with corners 2 and 4 gives p = old 2,3,4,5,0,1,2 and cuts 0,2,6.
            int s = loose ? 0 : cuts[0];
            p = [.. p.Skip(s), .. p.Take(s + 1)];
            cuts = [.. cuts.Select(c => c - s), n];
            if (loose) cuts.Insert(0, 0);
        }
        sp.Anchors.Add(new Anchor(p[0]) { Type = loose && smooth ? AnchorType.Smooth : AnchorType.Corner });
        // t0 is the tangent across the seam, from the point before the repeated start to the one
        // after it. It is used only for loose closed paths, so the seam gets opposite, matching
        // handles.
        var t0 = (p[1] - p[^2]).Normalized();
        for (int k = 0; k + 1 < cuts.Count; k++)
        {
            int a = cuts[k], b = cuts[k + 1];
            // Neighbouring cuts give a straight segment, so the anchor is added without handles.
            // Otherwise each end tangent points from the cut toward the adjacent point inside the
            // run.
            if (b - a == 1) sp.Anchors.Add(new Anchor(p[b]));
            else FitCubic(p, a, b, loose && a == 0 ? t0 : (p[a + 1] - p[a]).Normalized(),
                loose && b == p.Count - 1 ? -t0 : (p[b - 1] - p[b]).Normalized(), tolerance, smooth, sp.Anchors);
        }
        // The last anchor repeats the first point, so its incoming handle moves onto anchor 0
        // before the duplicate is dropped.
        if (closed) { sp.Anchors[0].HandleIn = sp.Anchors[^1].HandleIn; sp.Anchors.RemoveAt(sp.Anchors.Count - 1); }
        return sp;
    }

    // Schneider: parametrizace délkou tětiv, odhad řídicích bodů, dělení v nejhorším bodě
    static void FitCubic(List<Vec2> d, int a, int b, Vec2 t1, Vec2 t2, double tol, bool smooth, List<Anchor> outp)
    {
        // u holds chord-length parameters, which are cumulative distances scaled to 0..1. For
        // example, spacings 1, 1, 2 give 0, 0.25, 0.5, 1.
        var u = new double[b - a + 1];
        for (int i = 1; i < u.Length; i++) u[i] = u[i - 1] + d[a + i].DistanceTo(d[a + i - 1]);
        for (int i = 1; i < u.Length; i++) u[i] /= u[^1];
        Vec2 p0 = d[a], p3 = d[b], c1 = p0, c2 = p3;
        int worst = a; double max = 0;
        for (int it = 0; it < 5; it++)
        {
            // The sums form 2×2 normal equations for the handle lengths al and ar, with c1 kept on
            // the line p0+t1·al and c2 on p3+t2·ar. The next lines solve them by Cramer's rule.
            double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
            for (int i = 0; i < u.Length; i++)
            {
                double t = u[i], s = 1 - t, b0 = s * s * s, b1 = 3 * t * s * s, b2 = 3 * t * t * s, b3 = t * t * t;
                var tmp = d[a + i] - (p0 * (b0 + b1) + p3 * (b2 + b3));
                c00 += b1 * b1; c01 += b1 * b2 * t1.Dot(t2); c11 += b2 * b2;
                x0 += b1 * t1.Dot(tmp); x1 += b2 * t2.Dot(tmp);
            }
            double det = c00 * c11 - c01 * c01, len = p0.DistanceTo(p3);
            double al = det == 0 ? 0 : (x0 * c11 - x1 * c01) / det, ar = det == 0 ? 0 : (c00 * x1 - c01 * x0) / det;
            // A singular system, or a negative or tiny length, falls back to a third of the chord
            // for both handles.
            if (al < 1e-6 * len || ar < 1e-6 * len) al = ar = len / 3;
            c1 = p0 + t1 * al; c2 = p3 + t2 * ar;
            max = 0;
            // Only interior samples are measured, because the ends lie on the curve. worst keeps
            // the index of the largest deviation and becomes the split point if fitting fails.
            for (int i = 1; i < u.Length - 1; i++)
            {
                double e = Subpath.Bezier(p0, c1, c2, p3, u[i]).DistanceTo(d[a + i]);
                if (e > max) { max = e; worst = a + i; }
            }
            if (max <= tol) break;
            // Newtonův krok: parametry blíž k nejbližším bodům křivky
            for (int i = 1; i < u.Length - 1; i++)
            {
                // This is a Newton step per sample. q is the curve point minus the sample, q1 and
                // q2 are the first and second derivatives, and t moves by q·q1/(q1·q1+q·q2),
                // clamped to 0..1.
                double t = u[i], s = 1 - t;
                var q = Subpath.Bezier(p0, c1, c2, p3, t) - d[a + i];
                var q1 = 3 * ((c1 - p0) * (s * s) + (c2 - c1) * (2 * s * t) + (p3 - c2) * (t * t));
                var q2 = 6 * ((c2 - c1 * 2 + p0) * s + (p3 - c2 * 2 + c1) * t);
                double den = q1.Dot(q1) + q.Dot(q2);
                if (den != 0) u[i] = Math.Clamp(t - q.Dot(q1) / den, 0, 1);
            }
        }
        if (max <= tol)
        {
            // On success the outgoing handle goes onto the anchor already last in outp, which the
            // caller must have placed at d[a]. Then the run's end anchor is appended.
            outp[^1].HandleOut = c1 - p0;
            outp.Add(new Anchor(p3) { HandleIn = c2 - p3 });
            return;
        }
        // worst is always an interior index here, so both neighbours exist. tc points backward
        // along the samples, like t2. The right half starts with -tc, so both halves share one
        // tangent line at the split.
        var tc = (d[worst - 1] - d[worst + 1]).Normalized();
        FitCubic(d, a, worst, t1, tc, tol, smooth, outp);
        // After the left half, the last anchor sits at worst. It is marked smooth only when
        // requested.
        if (smooth) outp[^1].Type = AnchorType.Smooth;
        FitCubic(d, worst, b, -tc, t2, tol, smooth, outp);
    }
}

/// <summary>Obrys tahu s proměnnou šířkou podle WidthProfile (Taper: plná šířka na začátku, nula na konci).</summary>
public static class VariableStroke
{
    public static VectorPath Build(VectorPath path, StrokeStyle style)
    {
        var polys = new PathsD();
        foreach (var sp in path.Subpaths)
        {
            var p = sp.Flatten(PathOps.Tol);
            // A closed subpath repeats its first point so the offset edges cover the closing
            // segment.
            if (sp.Closed && p.Count > 2) p.Add(p[0]);
            if (p.Count < 2) continue;
            var cum = new double[p.Count];
            // cum holds the arc length up to each point, which drives the taper.
            for (int i = 1; i < p.Count; i++) cum[i] = cum[i - 1] + p[i].DistanceTo(p[i - 1]);
            var left = new List<Vec2>(); var right = new List<Vec2>();
            for (int i = 0; i < p.Count; i++)
            {
                // normála = průměr normál sousedních úseků, prodloužená v ohybu
                Vec2 n1 = Normal(p[Math.Max(i - 1, 0)], p[Math.Max(i, 1)]), n2 = Normal(p[Math.Min(i, p.Count - 2)], p[Math.Min(i + 1, p.Count - 1)]);
                // At the endpoints the indices clamp to the single adjacent segment, so n1 and n2
                // coincide there.
                var nm = (n1 + n2).Normalized();
                // For Taper, the half width is scaled by the fraction of length still ahead. For
                // example, width 10 gives 2.5 at the midpoint and 0 at the end.
                double w = style.Width / 2 * (style.Profile == WidthProfile.Taper ? 1 - cum[i] / Math.Max(cum[^1], 1e-9) : 1);
                // Dividing by nm·n1, the cosine of half the bend, keeps both edges at distance w
                // from the segments. A right angle stretches the offset to about 1.41 w, and the
                // 0.5 floor caps it at 2 w.
                nm = nm * (w / Math.Max(0.5, nm.Dot(n1)));
                left.Add(p[i] + nm); right.Add(p[i] - nm);
            }
            // The right edge is reversed so that left followed by right forms one closed outline
            // around the centreline.
            right.Reverse();
            polys.Add(PathOps.ToPathD([.. left, .. right]));
        }
        // A NonZero union merges self-overlaps and all subpath outlines into one fill path.
        return PathOps.ToPath(Clipper.Union(polys, FillRule.NonZero));
    }

    /// <summary>
    /// This is the left-hand perpendicular of the unit direction from a to b.
    /// </summary>
    static Vec2 Normal(Vec2 a, Vec2 b) { var d = (b - a).Normalized(); return new(-d.Y, d.X); }
}

/// <summary>Značka na konci čáry: tečka (Center, Radius) nebo vyplněný trojúhelník A (hrot), B, C.</summary>
public record LineEndingMarker(LineEnding Kind, Vec2 Center, double Radius, Vec2 A, Vec2 B, Vec2 C);

/// <summary>Šipky a tečky na začátku první a konci poslední podcesty; velikost roste s šířkou tahu.</summary>
public static class LineEndingGeometry
{
    public static IEnumerable<LineEndingMarker> Compute(VectorPath path, StrokeStyle style)
    {
        // Subpaths with a single anchor carry no direction and are ignored. Markers go at the
        // start of the first remaining subpath and the end of the last.
        var subs = path.Subpaths.Where(s => s.Anchors.Count > 1).ToList();
        if (subs.Count == 0) return [];
        var first = subs[0].Flatten(PathOps.Tol);
        var last = subs[^1].Flatten(PathOps.Tol);
        // For a closed last subpath the end is its starting point, reached again.
        if (subs[^1].Closed) last.Add(last[0]);
        // The last subpath is reversed so that pts[0] is the line end in both calls. OfType drops
        // the null returned for kinds other than Dot and Arrow.
        return new[] { Make(style.ArrowStart, first, style.Width), Make(style.ArrowEnd, [.. Enumerable.Reverse(last)], style.Width) }
            .OfType<LineEndingMarker>().ToList();
    }

    // pts[0] = konec čáry, směr ven = od dalšího odlišného bodu
    static LineEndingMarker? Make(LineEnding kind, List<Vec2> pts, double width)
    {
        var e = pts[0];
        // dir points outward, from the first point farther than 1e-9 from the end toward the end.
        // If all points coincide, the fallback yields (1, 0).
        var dir = (e - pts.Skip(1).FirstOrDefault(q => q.DistanceTo(e) > 1e-9, e - new Vec2(1, 0))).Normalized();
        var nrm = new Vec2(-dir.Y, dir.X) * (1.5 * width + 2);
        // For example, width 2 gives a dot of radius 4, or an arrow whose tip is 10 beyond the end
        // with base corners 5 to either side.
        return kind switch
        {
            LineEnding.Dot => new(kind, e, width + 2, e, e, e),
            LineEnding.Arrow => new(kind, e, 0, e + dir * (3 * width + 4), e + nrm, e - nrm),
            _ => null,
        };
    }
}
