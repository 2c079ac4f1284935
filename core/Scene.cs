using System.Text.Json.Serialization;

namespace VectorEdit.Core;

/// <summary>Uzel scény; v JSON rozlišený vlastností "$type".</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(PathNode), "path")]
[JsonDerivedType(typeof(TextNode), "text")]
[JsonDerivedType(typeof(GroupNode), "group")]
[JsonDerivedType(typeof(ImageNode), "image")]
public abstract class SceneNode
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public double Opacity { get; set; } = 1;

    /// <summary>Uzel sám a pak všichni potomci.</summary>
    public virtual IEnumerable<SceneNode> SelfAndDescendants() => [this];
    /// <summary>Vizuální ohraničení včetně tahu.</summary>
    public abstract RectD GetBounds();
    public abstract void Transform(Mat3 m);
    /// <summary>Hluboká kopie (se stejným Id).</summary>
    public abstract SceneNode Clone();
    /// <summary>Zásah vlastní geometrie; text a obrázek podle ohraničení.</summary>
    public virtual bool HitTest(Vec2 p, double tol) => GetBounds().Inflate(tol).Contains(p);

    // Ohraničení obdélníku po transformaci jeho rohů.
    internal static RectD MapRect(RectD r, Mat3 m) =>
        RectD.FromPoints([m.Apply(r.TopLeft), m.Apply(new(r.Right, r.Y)), m.Apply(new(r.Right, r.Bottom)), m.Apply(new(r.X, r.Bottom))]);
    internal static RectD Rotated(RectD r, double deg, Vec2 c) => deg == 0 ? r : MapRect(r, Mat3.RotationAt(deg * Math.PI / 180, c));
    // Pos a otočení (°) rámu šířky w po transformaci. Zrcadlit text ani obrázek neumí: při zrcadlení
    // se rám převrátí kolem své svislé osy, aby zůstal na místě.
    internal static (Vec2, double) Place(Mat3 m, Vec2 pos, double w, double deg)
    {
        if (m.A * m.D - m.B * m.C >= 0) return (m.Apply(pos), deg + Math.Atan2(m.B, m.A) * 180 / Math.PI);
        var (s, k) = Math.SinCos(deg * Math.PI / 180);
        var x = -m.ApplyVector(new(k, s));
        return (m.Apply(pos + new Vec2(k, s) * w), Math.Atan2(x.Y, x.X) * 180 / Math.PI);
    }
}

/// <summary>Druh parametrického tvaru (None = volná cesta).</summary>
public enum ShapeKind { None, Rectangle, Ellipse, Polygon, Star, Line }

/// <summary>Parametrický popis tvaru uložený vedle cesty.</summary>
public record ShapeParams
{
    public ShapeKind Kind { get; set; }
    public RectD Box { get; set; }
    public double CornerRadius { get; set; }
    public int Sides { get; set; }
    public double InnerRatio { get; set; }
    public Vec2 LineStart { get; set; }
    public Vec2 LineEnd { get; set; }
}

/// <summary>Vektorová cesta se stylem.</summary>
public class PathNode : SceneNode
{
    public VectorPath Path { get; set; } = new();
    public ShapeParams Shape { get; set; } = new();
    public Style Style { get; set; } = new();

    public override RectD GetBounds()
    {
        var b = Path.GetBounds();
        return Style.Stroke.IsVisible && !b.IsEmpty ? b.Inflate(Style.StrokeStyle.Width / 2) : b;
    }

    // Šířka tahu se nemění; box a konce úsečky jdou s cestou.
    public override void Transform(Mat3 m)
    {
        Path.Transform(m);
        Shape.Box = MapRect(Shape.Box, m);
        Shape.LineStart = m.Apply(Shape.LineStart);
        Shape.LineEnd = m.Apply(Shape.LineEnd);
    }

    public override SceneNode Clone()
    {
        var c = (PathNode)MemberwiseClone();
        (c.Path, c.Shape, c.Style) = (Path.Clone(), Shape with { }, Style.Clone());
        return c;
    }

    /// <summary>Výplň podle pravidla (je-li vidět), tah do poloviny šířky + tolerance (je-li vidět).</summary>
    public override bool HitTest(Vec2 p, double tol) => GetBounds().Inflate(tol).Contains(p)
        && (Style.Fill.IsVisible && Path.Contains(p, Style.EvenOdd)
            || Style.Stroke.IsVisible && Path.ClosestPoint(p)?.Distance <= Style.StrokeStyle.Width / 2 + tol);
}

/// <summary>Zarovnání textu.</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>Úsek znaků textu s vlastní barvou.</summary>
public record TextSpan
{
    public int Start { get; set; }
    public int Length { get; set; }
    public Rgba Color { get; set; }
}

/// <summary>Textový uzel; Pos je levý horní roh a střed otáčení.</summary>
public class TextNode : SceneNode
{
    /// <summary>Měření textu dodané aplikací (WPF).</summary>
    public static Func<TextNode, Vec2>? Measurer { get; set; }
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public Paint Fill { get; set; } = Paint.Solid(Rgba.Black);
    public VectorPath? OnPath { get; set; }
    public Vec2 Pos { get; set; }
    public TextAlign Align { get; set; }
    public double BoxWidth { get; set; }
    public double LineSpacing { get; set; }
    public double Rotation { get; set; }
    public List<TextSpan> Spans { get; set; } = [];
    public Vec2 MeasuredSize { get; set; }

    /// <summary>Změří text měřičem; bez něj odhad 0,6 × velikost na znak nejdelšího řádku a velikost × řádkování
    /// (0 a méně = 1,2) na řádek.</summary>
    public void Measure()
    {
        if (Measurer is { } f) { MeasuredSize = f(this); return; }
        var lines = Text.Split('\n');
        MeasuredSize = new(0.6 * FontSize * lines.Max(l => l.Length), FontSize * (LineSpacing > 0 ? LineSpacing : 1.2) * lines.Length);
    }

    public override RectD GetBounds()
    {
        // Text na cestě leží podél ní.
        if (OnPath is { } op) return op.GetBounds().Inflate(FontSize);
        if (MeasuredSize == default) Measure();
        return Rotated(new(Pos.X, Pos.Y, MeasuredSize.X, MeasuredSize.Y), Rotation, Pos);
    }

    public override void Transform(Mat3 m)
    {
        if (MeasuredSize == default) Measure();
        (Pos, Rotation) = Place(m, Pos, MeasuredSize.X, Rotation);
        FontSize *= m.ScaleFactor;
        OnPath?.Transform(m);
        Measure();
    }

    public override SceneNode Clone()
    {
        var c = (TextNode)MemberwiseClone();
        (c.Fill, c.OnPath, c.Spans) = (Fill.Clone(), OnPath?.Clone(), Spans.ConvertAll(s => s with { }));
        return c;
    }

    /// <summary>Obarví znaky; zcela překryté starší úseky zahodí, pozdější úsek má přednost.</summary>
    public void SetSpanColor(int start, int length, Rgba color)
    {
        Spans.RemoveAll(s => s.Start >= start && s.Start + s.Length <= start + length);
        Spans.Add(new() { Start = start, Length = length, Color = color });
    }

    public Rgba? SpanColorAt(int index) => Spans.LastOrDefault(s => index >= s.Start && index < s.Start + s.Length)?.Color;
}

/// <summary>Skupina, ořezová skupina (poslední dítě je maska) nebo instance symbolu (SymbolId ≠ 0).</summary>
public class GroupNode : SceneNode
{
    public List<SceneNode> Children { get; set; } = [];
    public bool IsClipGroup { get; set; }
    public int SymbolId { get; set; }
    public PathNode? ClipMask => IsClipGroup ? Children.LastOrDefault() as PathNode : null;

    public override IEnumerable<SceneNode> SelfAndDescendants() => Children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);
    public override RectD GetBounds() => ClipMask is { } m ? m.Path.GetBounds() : Children.Aggregate(RectD.Empty, (r, c) => r.Union(c.GetBounds()));
    public override void Transform(Mat3 m) { foreach (var c in Children) c.Transform(m); }

    public override SceneNode Clone()
    {
        var g = (GroupNode)MemberwiseClone();
        g.Children = Children.ConvertAll(c => c.Clone());
        return g;
    }

    /// <summary>Zásah viditelného dítěte; ořezová skupina jen uvnitř masky (maska sama nezasahuje).</summary>
    public override bool HitTest(Vec2 p, double tol)
    {
        var mask = ClipMask;
        return (mask is null || mask.Path.Contains(p, mask.Style.EvenOdd))
            && Children.Any(c => c != mask && c.Visible && c.HitTest(p, tol));
    }
}

/// <summary>Vložený rastrový obrázek; Pos je levý horní roh a střed otáčení.</summary>
public class ImageNode : SceneNode
{
    public Vec2 Pos { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public string DataBase64 { get; set; } = "";
    public string SourceName { get; set; } = "";
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }

    public override RectD GetBounds() => Rotated(new(Pos.X, Pos.Y, Width, Height), Rotation, Pos);

    // Šířka a výška se násobí měřítkem matice v každé ose.
    public override void Transform(Mat3 m)
    {
        (Pos, Rotation) = Place(m, Pos, Width, Rotation);
        Width *= m.ApplyVector(new(1, 0)).Length;
        Height *= m.ApplyVector(new(0, 1)).Length;
    }

    public override SceneNode Clone() => (SceneNode)MemberwiseClone();
}
