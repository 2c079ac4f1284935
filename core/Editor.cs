namespace VectorEdit.Core;

/// <summary>Posun v pořadí vykreslování uvnitř rodiče.</summary>
public enum ArrangeOp { ToFront, Forward, Backward, ToBack }

/// <summary>Způsob zarovnání.</summary>
public enum AlignMode { Left, HCenter, Right, Top, VCenter, Bottom }

/// <summary>Historie úprav: snímky dokumentu (JSON) pro zpět a znovu.</summary>
public class History
{
    internal readonly List<string> Undo = [], Redo = [];
    /// <summary>Zahodí nejnovější krok zpět; dokument nemění.</summary>
    public void PopLast() { if (Undo.Count > 0) Undo.RemoveAt(Undo.Count - 1); }
}

/// <summary>Editor dokumentu: výběr, historie a všechny úpravy jako kroky zpět.</summary>
public partial class Editor(Document doc)
{
    int _layer;
    string? _preview;
    Mat3? _repeat;

    /// <summary>Dokument; Undo/Redo ho nahradí novým, uzly je pak třeba hledat podle Id.</summary>
    public Document Doc { get; private set; } = doc;
    public string? FilePath { get; set; }
    public bool Dirty { get; set; }
    public History History { get; } = new();
    public event Action? Changed;
    public event Action? SelectionChanged;
    /// <summary>Id vybraných uzlů v pořadí výběru.</summary>
    public List<int> SelectedIds { get; } = [];
    /// <summary>Vybrané kotvy: (id uzlu, podcesta, kotva).</summary>
    public List<(int NodeId, int Subpath, int Anchor)> AnchorSelection { get; } = [];
    public bool HasSelection => SelectedIds.Count > 0;
    /// <summary>Vrstva pro nové uzly; výběr uzlu udělá aktivní jeho vrstvu.</summary>
    public Layer ActiveLayer => Doc.Layers[Math.Min(_layer, Doc.Layers.Count - 1)];

    public void MarkDirty() => Dirty = true;
    public void RaiseChanged() => Changed?.Invoke();

    // ---------------------------------------------------------------- historie ---

    /// <summary>Jeden krok zpět: snímek se uloží vždy, i když změna nic neudělá.</summary>
    public void Commit(string label, Action change) => Do(() => { change(); return 1; });

    // Snímek před prací; do historie jde, jen když práce něco změnila (vrací počet změn).
    int Do(Func<int> work)
    {
        var snap = DocIO.Serialize(Doc);
        int n = work();
        if (n > 0) Push(snap);
        return n;
    }

    void Push(string snap)
    {
        History.Undo.Add(snap);
        History.Redo.Clear();
        MarkDirty();
        RaiseChanged();
    }

    /// <summary>Začátek živého náhledu (tažení v panelu barev/přechodu): zapamatuje stav před ním.</summary>
    public void BeginPreview() => _preview = DocIO.Serialize(Doc);

    /// <summary>Konec náhledu: celé tažení se zapíše jako jeden krok zpět (pokud něco změnilo).</summary>
    public void EndPreview()
    {
        if (_preview != null && _preview != DocIO.Serialize(Doc)) Push(_preview);
        _preview = null;
    }

    public void Undo() => Restore(History.Undo, History.Redo);
    public void Redo() => Restore(History.Redo, History.Undo);

    void Restore(List<string> from, List<string> to)
    {
        if (from.Count == 0) return;
        to.Add(DocIO.Serialize(Doc));
        Doc = DocIO.Deserialize(from[^1]);
        from.RemoveAt(from.Count - 1);
        SelectedIds.RemoveAll(id => Doc.FindById(id) == null);
        AnchorSelection.RemoveAll(a => !Valid(a));
        MarkDirty();
        RaiseChanged();
        SelectionChanged?.Invoke();
    }

    // ---------------------------------------------------------------- výběr ---

    public void Select(int id, bool additive = false) => SelectMany([id], additive);

    /// <summary>Vybere uzly v daném pořadí; bez additive nahradí výběr (i výběr kotev).</summary>
    public void SelectMany(IEnumerable<int> ids, bool additive = false)
    {
        if (!additive) { SelectedIds.Clear(); AnchorSelection.Clear(); }
        foreach (var id in ids.ToList())
        {
            if (SelectedIds.Contains(id)) continue;
            SelectedIds.Add(id);
            int li = Doc.Layers.FindIndex(l => l.Nodes.Any(n => n.SelfAndDescendants().Any(d => d.Id == id)));
            if (li >= 0) _layer = li;
        }
        SelectionChanged?.Invoke();
    }

    public void Deselect(int id)
    {
        SelectedIds.Remove(id);
        AnchorSelection.RemoveAll(a => a.NodeId == id);
        SelectionChanged?.Invoke();
    }

    public void DeselectAll() => SelectMany([]);

    /// <summary>Vybere viditelné odemčené uzly nejvyšší úrovně ve viditelných vrstvách.</summary>
    public void SelectAll() => SelectMany(Doc.Layers.Where(l => l.Visible).SelectMany(l => l.Nodes)
        .Where(n => n.Visible && !n.Locked).Select(n => n.Id));

    public bool IsSelected(int id) => SelectedIds.Contains(id);

    /// <summary>Vybrané uzly (kopie seznamu).</summary>
    public List<SceneNode> SelectedNodes() => [.. SelectedIds.Select(Doc.FindById).OfType<SceneNode>()];

    public RectD SelectionBounds() => SelectedNodes().Aggregate(RectD.Empty, (r, n) => r.Union(n.GetBounds()));

    /// <summary>Zobrazované jméno uzlu bez vlastního jména.</summary>
    public static string DefaultName(SceneNode node) => node switch
    {
        PathNode p => p.Shape.Kind switch
        {
            ShapeKind.Rectangle => "Obdélník", ShapeKind.Ellipse => "Elipsa", ShapeKind.Polygon => "Mnohoúhelník",
            ShapeKind.Star => "Hvězda", ShapeKind.Line => "Čára", _ => "Cesta",
        },
        TextNode => "Text",
        GroupNode g => g.IsClipGroup ? "Ořezová skupina" : g.SymbolId != 0 ? "Symbol" : "Skupina",
        _ => "Obrázek",
    } + " " + node.Id;

    // Odemčené (s locked i zamčené) vybrané uzly bez těch, jejichž předek je také vybraný; Sorted v pořadí dokumentu (odspodu nahoru).
    List<SceneNode> Targets(bool locked = false)
    {
        var sel = SelectedNodes();
        return [.. sel.Where(n => (locked || !n.Locked) && !sel.Any(o => o != n && o.SelfAndDescendants().Contains(n)))];
    }

    List<SceneNode> Sorted(bool locked = false)
    {
        var all = Doc.AllNodes().ToList();
        return [.. Targets(locked).OrderBy(all.IndexOf)];
    }

    // Cesty ve výběru včetně vnořených ve skupinách.
    List<PathNode> SelPaths() => [.. Targets().SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>().Where(p => !p.Locked).Distinct()];

    bool Valid((int NodeId, int Subpath, int Anchor) a) => Doc.FindById(a.NodeId) is PathNode p
        && a.Subpath >= 0 && a.Subpath < p.Path.Subpaths.Count && a.Anchor >= 0 && a.Anchor < p.Path.Subpaths[a.Subpath].Anchors.Count;

    // Platné vybrané kotvy odemčených cest.
    List<(PathNode P, int S, int A)> SelAnchors() => [.. AnchorSelection.Distinct().Where(Valid)
        .Select(a => (P: (PathNode)Doc.FindById(a.NodeId)!, a.Subpath, a.Anchor)).Where(a => !a.P.Locked)];

    (List<SceneNode> C, int I) Slot(SceneNode n) => Doc.FindParentCollection(n)!.Value;

    void Remove(SceneNode n) => Slot(n).C.Remove(n);

    // Vloží k těsně nad n a jeho id přidá do ids.
    void Above(SceneNode n, SceneNode k, List<int> ids) { var (c, i) = Slot(n); c.Insert(i + 1, k); ids.Add(k.Id); }

    // Nová id (all = všem uzlům podstromu, jinak jen těm s Id 0).
    SceneNode Fresh(SceneNode n, bool all = true)
    {
        foreach (var d in n.SelfAndDescendants()) if (all || d.Id == 0) d.Id = Doc.TakeId();
        return n;
    }

    static void Move(SceneNode n, Vec2 d) => n.Transform(Mat3.Translation(d.X, d.Y));
}
