namespace VectorEdit.Core;

/// <summary>Dvourozměrný vektor nebo bod (y roste dolů).</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator *(double k, Vec2 a) => a * k;
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double DistanceTo(Vec2 o) => (this - o).Length;
    public double Dot(Vec2 o) => X * o.X + Y * o.Y;
    public Vec2 Normalized() => Length > 0 ? this / Length : this;
    public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => a + (b - a) * t;
}

/// <summary>Afinní matice: x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
public readonly record struct Mat3(double A, double B, double C, double D, double E, double F)
{
    public static Mat3 Identity => new(1, 0, 0, 1, 0, 0);
    public static Mat3 Translation(double dx, double dy) => new(1, 0, 0, 1, dx, dy);
    public static Mat3 Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    public static Mat3 ScaleAt(double sx, double sy, Vec2 c) => Translation(-c.X, -c.Y) * Scale(sx, sy) * Translation(c.X, c.Y);
    // Kladný úhel otáčí po směru hodinových ručiček (y dolů, jako WPF RotateTransform).
    public static Mat3 RotationAt(double radians, Vec2 c)
    {
        var (s, k) = Math.SinCos(radians);
        return Translation(-c.X, -c.Y) * new Mat3(k, s, -s, k, 0, 0) * Translation(c.X, c.Y);
    }
    public Vec2 Apply(Vec2 p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
    public Vec2 ApplyVector(Vec2 v) => new(A * v.X + C * v.Y, B * v.X + D * v.Y);
    /// <summary>Nejprve <paramref name="m"/>, potom <paramref name="n"/>.</summary>
    public static Mat3 operator *(Mat3 m, Mat3 n) => new(
        n.A * m.A + n.C * m.B, n.B * m.A + n.D * m.B,
        n.A * m.C + n.C * m.D, n.B * m.C + n.D * m.D,
        n.A * m.E + n.C * m.F + n.E, n.B * m.E + n.D * m.F + n.F);
    public double ScaleFactor => Math.Sqrt(Math.Abs(A * D - B * C));
}

/// <summary>Obdélník (x, y, šířka, výška); záporný rozměr znamená prázdný.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public static RectD Empty => new(0, 0, -1, -1);
    public bool IsEmpty => Width < 0 || Height < 0;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public Vec2 Center => new(X + Width / 2, Y + Height / 2);
    public Vec2 TopLeft => new(X, Y);
    public RectD Union(RectD o) => IsEmpty ? o : o.IsEmpty ? this
        : FromPoints([TopLeft, new(Right, Bottom), o.TopLeft, new(o.Right, o.Bottom)]);
    public bool Contains(Vec2 p) => !IsEmpty && p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
    public RectD Inflate(double d) => new(X - d, Y - d, Width + 2 * d, Height + 2 * d);
    public bool IntersectsWith(RectD o) => !IsEmpty && !o.IsEmpty && o.X <= Right && o.Right >= X && o.Y <= Bottom && o.Bottom >= Y;
    public static RectD FromPoints(IEnumerable<Vec2> pts)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in pts) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        return x0 > x1 ? Empty : new(x0, y0, x1 - x0, y1 - y0);
    }
}

/// <summary>Druh kotvy.</summary>
public enum AnchorType { Corner, Smooth }

/// <summary>Kotva cesty; úchyty jsou posuny vůči Pos.</summary>
public class Anchor
{
    public Anchor(Vec2 pos) => Pos = pos;
    public Vec2 Pos { get; set; }
    public Vec2 HandleIn { get; set; }
    public Vec2 HandleOut { get; set; }
    public AnchorType Type { get; set; }
    public Vec2 InAbs => Pos + HandleIn;
    public Vec2 OutAbs => Pos + HandleOut;
    public Anchor Clone() => (Anchor)MemberwiseClone();
}

/// <summary>Jedna kontura z kubických úseků mezi sousedními kotvami.</summary>
public class Subpath
{
    public List<Anchor> Anchors { get; set; } = [];
    public bool Closed { get; set; }
    // Uzavřená kontura má navíc úsek z poslední kotvy zpět na první.
    public int SegmentCount => Anchors.Count < 2 ? 0 : Closed ? Anchors.Count : Anchors.Count - 1;

    public (Vec2 P0, Vec2 C1, Vec2 C2, Vec2 P1) Segment(int i)
    {
        Anchor a = Anchors[i], b = Anchors[(i + 1) % Anchors.Count];
        return (a.Pos, a.OutAbs, b.InAbs, b.Pos);
    }

    public bool SegmentIsLine(int i) => Anchors[i].HandleOut == default && Anchors[(i + 1) % Anchors.Count].HandleIn == default;
    public Subpath Clone() => new() { Closed = Closed, Anchors = Anchors.ConvertAll(a => a.Clone()) };

    public static Vec2 Bezier(Vec2 p0, Vec2 c1, Vec2 c2, Vec2 p1, double t)
    {
        var u = 1 - t;
        return p0 * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + p1 * (t * t * t);
    }

    /// <summary>Lomená čára s odchylkou do tol; u uzavřené se první bod na konci neopakuje.</summary>
    public List<Vec2> Flatten(double tol)
    {
        if (Anchors.Count == 0) return [];
        var pts = new List<Vec2> { Anchors[0].Pos };
        for (int i = 0; i < SegmentCount; i++)
        {
            var (p0, c1, c2, p1) = Segment(i);
            if (!SegmentIsLine(i))
            {
                // Počet kroků z odhadu druhé derivace: odchylka ≈ max|B''| / (8 n²).
                var d2 = Math.Max((p0 - 2 * c1 + c2).Length, (c1 - 2 * c2 + p1).Length);
                int n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(0.75 * d2 / Math.Max(tol, 1e-4))), 1, 500);
                for (int k = 1; k < n; k++) pts.Add(Bezier(p0, c1, c2, p1, (double)k / n));
            }
            pts.Add(p1);
        }
        if (Closed && pts.Count > 1) pts.RemoveAt(pts.Count - 1);
        return pts;
    }
}

/// <summary>Vektorová cesta: seznam kontur.</summary>
public class VectorPath
{
    public VectorPath() { }
    public VectorPath(Subpath s) => Subpaths.Add(s);
    public VectorPath(IEnumerable<Subpath> s) => Subpaths.AddRange(s);
    public List<Subpath> Subpaths { get; set; } = [];
    public bool IsEmpty => Subpaths.All(s => s.Anchors.Count == 0);

    public void Transform(Mat3 m)
    {
        foreach (var a in Subpaths.SelectMany(s => s.Anchors))
        {
            a.Pos = m.Apply(a.Pos);
            a.HandleIn = m.ApplyVector(a.HandleIn);
            a.HandleOut = m.ApplyVector(a.HandleOut);
        }
    }

    public VectorPath Clone() => new(Subpaths.Select(s => s.Clone()));
    public List<List<Vec2>> FlattenAll(double tol) => Subpaths.ConvertAll(s => s.Flatten(tol));
    public RectD GetBounds() => RectD.FromPoints(FlattenAll(0.05).SelectMany(p => p));

    /// <summary>Nejbližší bod křivky: hrubé vzorkování každého úseku a pak půlení kroku kolem nejlepšího t.</summary>
    public (int Subpath, int Segment, double T, Vec2 Point, double Distance)? ClosestPoint(Vec2 p)
    {
        (int Subpath, int Segment, double T, Vec2 Point, double Distance)? best = null;
        for (int s = 0; s < Subpaths.Count; s++)
            for (int i = 0; i < Subpaths[s].SegmentCount; i++)
            {
                var (p0, c1, c2, p1) = Subpaths[s].Segment(i);
                double D(double t) => Subpath.Bezier(p0, c1, c2, p1, t).DistanceTo(p);
                double bt = 0, bd = double.MaxValue, step = 1.0 / 32;
                for (int k = 0; k <= 32; k++) if (D(k * step) < bd) (bd, bt) = (D(k * step), k * step);
                for (int r = 0; r < 24; r++, step /= 2)
                    foreach (var t in new[] { Math.Max(0, bt - step / 2), Math.Min(1, bt + step / 2) })
                        if (D(t) < bd) (bd, bt) = (D(t), t);
                if (best is null || bd < best.Value.Distance) best = (s, i, bt, Subpath.Bezier(p0, c1, c2, p1, bt), bd);
            }
        return best;
    }

    /// <summary>Bod uvnitř výplně (evenodd nebo nenulové vinutí); každá kontura se bere jako uzavřená.</summary>
    public bool Contains(Vec2 p, bool evenOdd)
    {
        int wind = 0, cross = 0;
        foreach (var poly in FlattenAll(0.25))
            for (int i = 0; i < poly.Count; i++)
            {
                Vec2 a = poly[i], b = poly[(i + 1) % poly.Count];
                if ((a.Y <= p.Y) == (b.Y <= p.Y) || a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X) <= p.X) continue;
                cross++;
                wind += b.Y > a.Y ? 1 : -1;
            }
        return evenOdd ? cross % 2 == 1 : wind != 0;
    }
}

/// <summary>Továrny parametrických tvarů.</summary>
public static class Shapes
{
    // Délka úchytu čtvrtkruhu vůči poloměru.
    const double K = 0.5522847498;

    /// <summary>Obdélník po směru hodinových ručiček od levého horního rohu; zaoblený roh = dvě kotvy a kubický oblouk.</summary>
    public static VectorPath Rectangle(RectD b, double cornerRadius)
    {
        var r = Math.Min(cornerRadius, Math.Min(b.Width, b.Height) / 2);
        Vec2[] c = [b.TopLeft, new(b.Right, b.Y), new(b.Right, b.Bottom), new(b.X, b.Bottom)];
        var sp = new Subpath { Closed = true };
        if (r <= 0) sp.Anchors.AddRange(c.Select(p => new Anchor(p)));
        else
            for (int i = 0; i < 4; i++)
            {
                Vec2 din = (c[(i + 3) % 4] - c[i]).Normalized(), dout = (c[(i + 1) % 4] - c[i]).Normalized();
                sp.Anchors.Add(new Anchor(c[i] + din * r) { HandleOut = -din * (r * K) });
                sp.Anchors.Add(new Anchor(c[i] + dout * r) { HandleIn = -dout * (r * K) });
            }
        return new(sp);
    }

    /// <summary>Elipsa ze čtyř hladkých kotev (nahoře, vpravo, dole, vlevo).</summary>
    public static VectorPath Ellipse(RectD b)
    {
        Vec2 c = b.Center, x = new(b.Width / 2, 0), y = new(0, b.Height / 2);
        var sp = new Subpath { Closed = true };
        foreach (var (d, t) in new[] { (-y, x), (x, y), (y, -x), (-x, -y) })
            sp.Anchors.Add(new Anchor(c + d) { HandleIn = -t * K, HandleOut = t * K, Type = AnchorType.Smooth });
        return new(sp);
    }

    /// <summary>Hvězda: střídá vnější a vnitřní body, začíná nahoře.</summary>
    public static VectorPath Star(RectD box, int points, double innerRatio) => Radial(box, points * 2, i => i % 2 == 0 ? 1 : innerRatio);

    /// <summary>Pravidelný n-úhelník vepsaný do boxu, začíná nahoře.</summary>
    public static VectorPath Polygon(RectD box, int sides) => Radial(box, sides, _ => 1);

    public static VectorPath Line(Vec2 a, Vec2 b) => new(new Subpath { Anchors = [new(a), new(b)] });

    static VectorPath Radial(RectD b, int n, Func<int, double> scale) => new(new Subpath
    {
        Closed = true,
        Anchors = Enumerable.Range(0, n).Select(i =>
        {
            var (s, k) = Math.SinCos(-Math.PI / 2 + i * 2 * Math.PI / n);
            return new Anchor(b.Center + new Vec2(k * b.Width / 2, s * b.Height / 2) * scale(i));
        }).ToList()
    });
}
