using System.Text.Json.Serialization;

namespace VectorEdit.Core;

/// <summary>Vrstva; pozdější vrstvy se kreslí navrch.</summary>
public class Layer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<SceneNode> Nodes { get; set; } = [];
    public bool Visible { get; set; } = true;
    public double Opacity { get; set; } = 1;
}

/// <summary>Vodítko: vodorovné v y = Position, svislé v x = Position.</summary>
public class Guide
{
    public bool Horizontal { get; set; }
    public double Position { get; set; }
}

/// <summary>Plátno (oblast exportu).</summary>
public class Artboard
{
    public string Name { get; set; } = "";
    public RectD Rect { get; set; }
}

/// <summary>Definice symbolu; instance jsou skupiny se SymbolId.</summary>
public class SymbolDef
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<SceneNode> Nodes { get; set; } = [];
}

/// <summary>Dokument: vrstvy, plátna, vodítka, symboly a čítač id.</summary>
public class Document
{
    public string Title { get; set; } = "Bez názvu";
    public Rgba Background { get; set; } = Rgba.White;
    public List<Layer> Layers { get; set; } = [];
    public List<Artboard> Artboards { get; set; } = [];
    public int ActiveBoardIndex { get; set; }
    public List<Guide> Guides { get; set; } = [];
    public List<SymbolDef> Symbols { get; set; } = [];
    /// <summary>Příští volné id (ukládá se s dokumentem).</summary>
    public int NextId { get; set; } = 1;

    public Artboard ActiveBoard => Artboards[Math.Clamp(ActiveBoardIndex, 0, Artboards.Count - 1)];
    // Rozměry aktivního plátna.
    [JsonIgnore] public double Width { get => ActiveBoard.Rect.Width; set => ActiveBoard.Rect = ActiveBoard.Rect with { Width = value }; }
    [JsonIgnore] public double Height { get => ActiveBoard.Rect.Height; set => ActiveBoard.Rect = ActiveBoard.Rect with { Height = value }; }
    /// <summary>Uzly nejvyšší úrovně všech vrstev, odspodu nahoru.</summary>
    public IEnumerable<SceneNode> Nodes => Layers.SelectMany(l => l.Nodes);

    public static Document New(double width, double height, string title = "Bez názvu")
    {
        var d = new Document { Title = title, Artboards = [new() { Name = "Plátno 1", Rect = new(0, 0, width, height) }] };
        d.Layers.Add(new() { Id = d.TakeId(), Name = "Vrstva 1" });
        return d;
    }

    public int TakeId() => NextId++;
    /// <summary>Všechny uzly všech vrstev včetně vnořených.</summary>
    public IEnumerable<SceneNode> AllNodes() => Nodes.SelectMany(n => n.SelfAndDescendants());
    public SceneNode? FindById(int id) => AllNodes().FirstOrDefault(n => n.Id == id);

    /// <summary>Seznam, v němž uzel leží (vrstva nebo děti skupiny), a jeho index.</summary>
    public (List<SceneNode> Collection, int Index)? FindParentCollection(SceneNode node)
    {
        foreach (var list in Layers.Select(l => l.Nodes).Concat(AllNodes().OfType<GroupNode>().Select(g => g.Children)))
            if (list.IndexOf(node) is var i and >= 0) return (list, i);
        return null;
    }

    /// <summary>Nejvyšší viditelný a odemčený uzel nejvyšší úrovně (ve viditelné odemčené vrstvě) zasažený v p.</summary>
    public SceneNode? HitTestTop(Vec2 p, double tolerance) => Layers.Where(l => l.Visible)
        .SelectMany(l => l.Nodes).Reverse().FirstOrDefault(n => n.Visible && !n.Locked && n.HitTest(p, tolerance));
}
