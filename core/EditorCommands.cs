namespace VectorEdit.Core;

// Příkazy editoru: každý je jeden krok zpět, zamčené uzly vynechá a nechá vybrané nové či změněné objekty.
public partial class Editor
{
    // ---------------------------------------------------------------- uzly ---

    /// <summary>Přidá uzel (Id 0 dostane nové) do aktivní vrstvy a vybere ho.</summary>
    public void AddNode(SceneNode node, string? label = null)
    {
        Commit(label ?? "Přidat", () => ActiveLayer.Nodes.Add(Fresh(node, false)));
        Select(node.Id);
    }

    public void ReplaceNode(SceneNode oldNode, SceneNode newNode, string label)
    {
        if (Doc.FindParentCollection(oldNode) == null) return;
        Commit(label, () => { var (c, i) = Slot(oldNode); c[i] = Fresh(newNode, false); });
        Select(newNode.Id);
    }

    /// <summary>Kopie vybraných posunuté o (dx, dy), každá těsně nad originálem.</summary>
    public void DuplicateSelected(double dx, double dy)
    {
        var ids = new List<int>();
        if (Do(() =>
        {
            foreach (var n in Sorted())
            {
                var k = Fresh(n.Clone());
                Move(k, new(dx, dy));
                Above(n, k, ids);
            }
            return ids.Count;
        }) > 0) SelectMany(ids);
    }

    public void DeleteSelected()
    {
        if (Do(() => { var ns = Targets(); ns.ForEach(Remove); return ns.Count; }) > 0) DeselectAll();
    }

    // ---------------------------------------------------------------- transformace ---

    public void MoveSelected(double dx, double dy) => TransformSelected(Mat3.Translation(dx, dy), "Posun");

    /// <summary>Transformuje vybrané; matici si pamatuje (vůči středu výběru) pro RepeatTransform.</summary>
    public void TransformSelected(Mat3 m, string label)
    {
        var c = SelectionBounds().Center;
        if (Do(() => { var ns = Targets(); foreach (var n in ns) n.Transform(m); return ns.Count; }) > 0)
            _repeat = Mat3.Translation(c.X, c.Y) * m * Mat3.Translation(-c.X, -c.Y);
    }

    /// <summary>Zopakuje poslední posun/otočení/převrácení na aktuálním výběru (vůči jeho středu).</summary>
    public bool RepeatTransform()
    {
        if (_repeat is not { } r || Targets().Count == 0) return false;
        var c = SelectionBounds().Center;
        TransformSelected(Mat3.Translation(-c.X, -c.Y) * r * Mat3.Translation(c.X, c.Y), "Opakovat transformaci");
        return true;
    }

    /// <summary>Převrátí výběr kolem jeho středu.</summary>
    public void FlipSelected(bool horizontal) => TransformSelected(
        Mat3.ScaleAt(horizontal ? -1 : 1, horizontal ? 1 : -1, SelectionBounds().Center),
        horizontal ? "Převrátit vodorovně" : "Převrátit svisle");

    /// <summary>Zarovná uzly k ohraničení výběru, nebo k aktivnímu plátnu.</summary>
    public void AlignSelected(AlignMode mode, bool toCanvas)
    {
        var r = toCanvas ? Doc.ActiveBoard.Rect : SelectionBounds();
        Do(() =>
        {
            var ns = Targets();
            foreach (var n in ns)
            {
                var b = n.GetBounds();
                Move(n, mode switch
                {
                    AlignMode.Left => new(r.X - b.X, 0),
                    AlignMode.HCenter => new(r.Center.X - b.Center.X, 0),
                    AlignMode.Right => new(r.Right - b.Right, 0),
                    AlignMode.Top => new(0, r.Y - b.Y),
                    AlignMode.VCenter => new(0, r.Center.Y - b.Center.Y),
                    _ => new(0, r.Bottom - b.Bottom),
                });
            }
            return ns.Count;
        });
    }

    /// <summary>Pořadí uzlů v jejich rodičovském seznamu.</summary>
    public void ArrangeSelected(ArrangeOp op) => Do(() =>
    {
        var ns = Targets().OrderBy(n => Slot(n).I).ToList();
        // Dozadu a o krok výš odshora, aby sousední vybrané uzly zachovaly vzájemné pořadí.
        if (op is ArrangeOp.ToBack or ArrangeOp.Forward) ns.Reverse();
        foreach (var n in ns)
        {
            var (c, i) = Slot(n);
            // O krok jen přes nevybraného souseda; uzel u kraje a za ním stojící vybrané zůstanou.
            int j = op == ArrangeOp.Forward ? i + 1 : i - 1;
            if (op is ArrangeOp.Forward or ArrangeOp.Backward && (j < 0 || j >= c.Count || ns.Contains(c[j]))) continue;
            c.RemoveAt(i);
            c.Insert(op switch
            {
                ArrangeOp.ToFront => c.Count,
                ArrangeOp.Forward => Math.Min(i + 1, c.Count),
                ArrangeOp.Backward => Math.Max(i - 1, 0),
                _ => 0,
            }, n);
        }
        return ns.Count;
    });

    // ---------------------------------------------------------------- skupiny ---

    // Skupina nahradí nejvyšší z uzlů, ostatní se přesunou do ní (v pořadí dokumentu).
    void Wrap(List<SceneNode> ns, GroupNode g)
    {
        g.Id = Doc.TakeId();
        var (c, i) = Slot(ns[^1]);
        c[i] = g;
        foreach (var n in ns.SkipLast(1)) Remove(n);
        g.Children.AddRange(ns);
    }

    public void GroupSelected()
    {
        var ns = Sorted();
        if (ns.Count == 0) return;
        var g = new GroupNode();
        Commit("Seskupit", () => Wrap(ns, g));
        Select(g.Id);
    }

    /// <summary>Děti skupin (i ořezových) zaujmou místo skupiny; průhlednost skupiny přejde na ně.</summary>
    public void UngroupSelected()
    {
        var ids = new List<int>();
        if (Do(() =>
        {
            var gs = Targets().OfType<GroupNode>().ToList();
            foreach (var g in gs)
            {
                Unmask(g);
                var (c, i) = Slot(g);
                c.RemoveAt(i);
                c.InsertRange(i, g.Children);
                foreach (var k in g.Children) { k.Opacity *= g.Opacity; ids.Add(k.Id); }
            }
            return gs.Count;
        }) > 0) SelectMany(ids);
    }

    /// <summary>Ořezová maska: nejvyšší vybraný objekt (cesta) je posledním dítětem ořezové skupiny.</summary>
    public bool MakeClipMask()
    {
        var ns = Sorted();
        if (ns.Count < 2 || ns[^1] is not PathNode) return false;
        var g = new GroupNode { IsClipGroup = true };
        Commit("Ořezová maska", () => Wrap(ns, g));
        Select(g.Id);
        return true;
    }

    /// <summary>Uvolní masky vybraných ořezových skupin (maska zůstane bez výplně a tahu); vrací jejich počet.</summary>
    public int ReleaseClipMask() => Do(() =>
    {
        var gs = Targets().OfType<GroupNode>().Where(g => g.IsClipGroup).ToList();
        gs.ForEach(Unmask);
        return gs.Count;
    });

    static void Unmask(GroupNode g)
    {
        if (g.ClipMask is { } m) (m.Style.Fill, m.Style.Stroke) = (Paint.None(), Paint.None());
        g.IsClipGroup = false;
    }

    // ---------------------------------------------------------------- styl ---

    /// <summary>Upraví styl vybraných cest (i vnořených) jako jeden krok.</summary>
    public void ApplyStyle(string label, Action<PathNode> apply) => Do(() => { var ps = SelPaths(); ps.ForEach(apply); return ps.Count; });

    /// <summary>Výplň vybraných cest a textů.</summary>
    public void SetFill(Paint paint) => Do(() =>
    {
        int n = 0;
        foreach (var x in Targets().SelectMany(t => t.SelfAndDescendants()).Distinct())
            switch (x)
            {
                case PathNode p: p.Style.Fill = paint.Clone(); n++; break;
                case TextNode t: t.Fill = paint.Clone(); n++; break;
            }
        return n;
    });

    /// <summary>Vybere objekty se stejnou výplní (fill) nebo tahem jako první vybraný; vrací jejich počet.</summary>
    public int SelectSame(bool fill)
    {
        if (SelectedNodes().Select(n => PaintOf(n, fill)).FirstOrDefault(p => p != null) is not { } r) return 0;
        var ids = Doc.Nodes.Where(n => n.Visible && !n.Locked && PaintOf(n, fill) is { } q && Same(q, r)).Select(n => n.Id).ToList();
        SelectMany(ids);
        return ids.Count;
    }

    static Paint? PaintOf(SceneNode n, bool fill) => n switch
    {
        PathNode p => fill ? p.Style.Fill : p.Style.Stroke,
        TextNode t when fill => t.Fill,
        _ => null,
    };

    static bool Same(Paint a, Paint b) => a.Kind == b.Kind && (a.Kind == PaintKind.None || a.Color == b.Color && a.Pattern == b.Pattern
        && a.Stops.Select(s => (s.Offset, s.Color)).SequenceEqual(b.Stops.Select(s => (s.Offset, s.Color))));

    // ---------------------------------------------------------------- kotvy ---

    /// <summary>Spojí dvě koncové kotvy otevřených podcest: tutéž podcestu uzavře, dvě různé spojí v jednu.</summary>
    public bool JoinSelectedAnchors()
    {
        var s = SelAnchors();
        if (s.Count != 2) return false;
        var ((p, si, i), (q, sj, j)) = (s[0], s[1]);
        Subpath a = p.Path.Subpaths[si], b = q.Path.Subpaths[sj];
        static bool End(Subpath x, int k) => !x.Closed && (k == 0 || k == x.Anchors.Count - 1);
        if (!End(a, i) || !End(b, j) || a == b && i == j) return false;
        Commit("Spojit kotvy", () =>
        {
            if (a == b) a.Closed = true;
            else
            {
                // Vybraná kotva první podcesty na konec, druhé na začátek.
                if (i == 0) Reverse(a);
                if (j != 0) Reverse(b);
            }
            int k = a.Anchors.Count - 1;
            if (a != b)
            {
                a.Anchors.AddRange(b.Anchors);
                q.Path.Subpaths.Remove(b);
                if (q.Path.IsEmpty) Remove(q);
            }
            Weld(a, k);
            p.Shape = new();
            AnchorSelection.Clear();
        });
        Select(p.Id);
        return true;
    }

    static void Reverse(Subpath s)
    {
        s.Anchors.Reverse();
        foreach (var a in s.Anchors) (a.HandleIn, a.HandleOut) = (a.HandleOut, a.HandleIn);
    }

    // Splývá-li kotva k s následující, sloučí je.
    static void Weld(Subpath s, int k)
    {
        var x = s.Anchors;
        int m = (k + 1) % x.Count;
        if (x.Count < 2 || x[k].Pos.DistanceTo(x[m].Pos) > 1e-6) return;
        x[k].HandleOut = x[m].HandleOut;
        x.RemoveAt(m);
    }

    /// <summary>Rozpojí cesty ve vybraných kotvách (uzavřenou otevře, otevřenou rozdělí); koncové kotvy se nepočítají.</summary>
    public int CutSelectedAnchors() => Do(() =>
    {
        int count = 0;
        foreach (var g in SelAnchors().GroupBy(a => (a.P, a.S)).OrderByDescending(g => g.Key.S).ToList())
        {
            var (p, si) = g.Key;
            var sp = p.Path.Subpaths[si];
            var cuts = g.Select(a => a.A).Distinct().Order().ToList();
            var seq = sp.Anchors;
            if (sp.Closed)
            {
                // Začátek i konec v prvním řezu (kotva zdvojená).
                int k = cuts[0];
                seq = [.. seq.Skip(k), .. seq.Take(k), seq[k].Clone()];
                cuts = [.. cuts.Skip(1).Select(c => c - k)];
                count++;
            }
            else cuts.RemoveAll(c => c == 0 || c == seq.Count - 1);
            if (!sp.Closed && cuts.Count == 0) continue;
            count += cuts.Count;
            var parts = new List<Subpath>();
            int st = 0;
            foreach (var c in cuts.Append(seq.Count - 1))
            {
                parts.Add(new() { Anchors = [.. seq.Skip(st).Take(c - st + 1).Select((a, x) => x == 0 && st > 0 ? a.Clone() : a)] });
                st = c;
            }
            p.Path.Subpaths.RemoveAt(si);
            p.Path.Subpaths.InsertRange(si, parts);
            p.Shape = new();
        }
        if (count > 0) AnchorSelection.Clear();
        return count;
    });

    /// <summary>Smaže vybrané kotvy; podcesta s méně než dvěma kotvami zmizí, cesta bez podcest také. Vrací počet kotev.</summary>
    public int DeleteSelectedAnchors() => Do(() =>
    {
        var s = SelAnchors();
        foreach (var (p, si, i) in s.OrderByDescending(a => a.A)) { p.Path.Subpaths[si].Anchors.RemoveAt(i); p.Shape = new(); }
        foreach (var p in s.Select(a => a.P).Distinct())
        {
            p.Path.Subpaths.RemoveAll(sp => sp.Anchors.Count < 2);
            if (p.Path.Subpaths.Count == 0) { Remove(p); SelectedIds.Remove(p.Id); }
        }
        if (s.Count > 0) AnchorSelection.Clear();
        return s.Count;
    });

    /// <summary>Vybrané kotvy na hladké (úchyty ve směru sousedů, třetina délky) nebo rohové (bez úchytů).</summary>
    public void ConvertSelectedAnchors(bool smooth) => Do(() =>
    {
        var s = SelAnchors();
        foreach (var (p, si, i) in s)
        {
            var sp = p.Path.Subpaths[si];
            var a = sp.Anchors[i];
            Vec2 pr = Near(sp, i - 1) ?? a.Pos, nx = Near(sp, i + 1) ?? a.Pos, d = (nx - pr).Normalized();
            a.HandleIn = smooth ? d * -(a.Pos - pr).Length / 3 : default;
            a.HandleOut = smooth ? d * (nx - a.Pos).Length / 3 : default;
            a.Type = smooth ? AnchorType.Smooth : AnchorType.Corner;
            p.Shape = new();
        }
        return s.Count;
    });

    static Vec2? Near(Subpath s, int j)
    {
        int n = s.Anchors.Count;
        return s.Closed ? s.Anchors[(j + n) % n].Pos : j >= 0 && j < n ? s.Anchors[j].Pos : null;
    }

    /// <summary>Zaoblí ostré rohy vybraných kotev, bez nich všech rohů vybraných cest; vrací počet.</summary>
    public int RoundSelectedCorners(double radius) => Do(() =>
    {
        var sel = SelAnchors();
        var items = sel.Count > 0 ? sel.Select(a => (a.P, S: a.P.Path.Subpaths[a.S], a.A))
            : SelPaths().SelectMany(p => p.Path.Subpaths.SelectMany(s => Enumerable.Range(0, s.Anchors.Count).Select(i => (P: p, S: s, A: i))));
        int n = 0;
        // Odzadu: zaoblení přidá kotvu a posune indexy za sebou.
        foreach (var (p, s, i) in items.OrderByDescending(t => t.A).ToList())
            if (PathOps.RoundCorner(s, i, radius)) { n++; p.Shape = new(); }
        if (n > 0) AnchorSelection.Clear();
        return n;
    });

    // ---------------------------------------------------------------- cesty ---

    /// <summary>Uzavře/otevře podcesty vybraných cest; vrací počet změněných.</summary>
    public int SetPathClosed(bool closed) => Do(() =>
    {
        var ss = SelPaths().SelectMany(p => p.Path.Subpaths).Where(s => s.Closed != closed).ToList();
        ss.ForEach(s => s.Closed = closed);
        return ss.Count;
    });

    /// <summary>Zjednoduší podcesty; počítá ty, které skončí s méně kotvami.</summary>
    public int SimplifySelected(double tolerance) => Do(() =>
    {
        int n = 0;
        foreach (var p in SelPaths())
            for (int i = 0; i < p.Path.Subpaths.Count; i++)
                if (PathOps.Simplify(p.Path.Subpaths[i], tolerance) is var s && s.Anchors.Count < p.Path.Subpaths[i].Anchors.Count)
                {
                    p.Path.Subpaths[i] = s;
                    p.Shape = new();
                    n++;
                }
        return n;
    });

    /// <summary>Posunutý obrys uzavřených cest jako nová cesta nad zdrojem (se stylem zdroje); vrací počet nových.</summary>
    public int OffsetSelected(double distance)
    {
        var ids = new List<int>();
        if (Do(() =>
        {
            foreach (var p in SelPaths())
                if (!p.Path.IsEmpty && p.Path.Subpaths.All(s => s.Closed)
                    && OffsetOps.OffsetPath(p.Path, distance, LineJoin.Miter, 4) is { IsEmpty: false } r)
                    Above(p, new PathNode { Id = Doc.TakeId(), Path = r, Style = p.Style.Clone() }, ids);
            return ids.Count;
        }) > 0) SelectMany(ids);
        return ids.Count;
    }

    /// <summary>Tah převede na vyplněnou cestu (barva tahu jako výplň, bez tahu); vrací počet.</summary>
    public int OutlineStrokeSelected() => Do(() =>
    {
        int n = 0;
        foreach (var p in SelPaths())
            if (p.Style.Stroke.IsVisible && p.Style.StrokeStyle.Width > 0
                && OffsetOps.OutlineStroke(p.Path, p.Style.StrokeStyle) is { IsEmpty: false } r)
            {
                (p.Path, p.Style.Fill, p.Style.Stroke, p.Shape) = (r, p.Style.Stroke, Paint.None(), new());
                n++;
            }
        return n;
    });

    /// <summary>Prolnutí dvou vybraných cest: mezikroky (tvar, plné barvy, šířka tahu) v jedné skupině mezi nimi.</summary>
    public bool BlendSelected(int steps)
    {
        var ps = Sorted().OfType<PathNode>().ToList();
        if (ps.Count != 2 || ps.Any(p => p.Path.IsEmpty)) return false;
        var (a, b) = (ps[0], ps[1]);
        var paths = PathOps.Blend(a.Path, b.Path, steps);
        if (paths.Count == 0) return false;
        var g = new GroupNode();
        Commit("Prolnutí", () =>
        {
            g.Id = Doc.TakeId();
            for (int i = 0; i < paths.Count; i++)
            {
                double t = (i + 1.0) / (paths.Count + 1);
                var s = a.Style.Clone();
                (s.Fill, s.Stroke) = (Mix(a.Style.Fill, b.Style.Fill, t), Mix(a.Style.Stroke, b.Style.Stroke, t));
                s.StrokeStyle.Width += (b.Style.StrokeStyle.Width - s.StrokeStyle.Width) * t;
                g.Children.Add(new PathNode { Id = Doc.TakeId(), Path = paths[i], Style = s });
            }
            var (c, k) = Slot(b);
            c.Insert(k, g);
        });
        Select(g.Id);
        return true;
    }

    static Paint Mix(Paint a, Paint b, double t) => a.Kind == PaintKind.Solid && b.Kind == PaintKind.Solid
        ? Paint.Solid(Rgba.Lerp(a.Color, b.Color, t)) : (t < 0.5 ? a : b).Clone();

    /// <summary>Pathfinder na ≥ 2 vybraných cestách, i vnořených ve skupinách (odspodu nahoru); výsledek na místě spodní.
    /// Odečtení má styl spodní, ostatní styl horní cesty.</summary>
    public bool ApplyBoolOp(BoolOp op)
    {
        var all = Doc.AllNodes().ToList();
        var ps = SelPaths().OrderBy(all.IndexOf).ToList();
        if (ps.Count < 2) return false;
        var r = PathOps.Apply(op, [.. ps.Select(p => p.Path)]);
        if (r.IsEmpty) return false;
        var k = new PathNode { Path = r, Style = (op == BoolOp.Subtract ? ps[0] : ps[^1]).Style.Clone() };
        Commit("Pathfinder", () =>
        {
            k.Id = Doc.TakeId();
            var (c, i) = Slot(ps[0]);
            c[i] = k;
            ps.Skip(1).ToList().ForEach(Remove);
        });
        Select(k.Id);
        return true;
    }

    /// <summary>Tvarovač: sloučí zvolené buňky do jedné cesty (styl prvního zdroje pod nimi), nebo je (sub) odebere.
    /// Dotčené zdroje zůstanou jen jako zbytek ze svých nezvolených buněk; prázdné zmizí.</summary>
    public void ApplyShapeBuilder(List<PathNode> sources, List<BuilderCell> cells, List<BuilderCell> chosen, bool sub)
    {
        var ids = new List<int>();
        var hit = chosen.SelectMany(c => c.Sources).Distinct().Where(i => !sources[i].Locked).Order().ToList();
        if (hit.Count == 0) return;
        Commit(sub ? "Tvarovač: odebrat" : "Tvarovač: sloučit", () =>
        {
            if (!sub)
                Above(sources[hit[0]], new PathNode { Id = Doc.TakeId(), Path = PathOps.Apply(BoolOp.Union, [.. chosen.Select(c => c.Region)]),
                    Style = sources[hit[0]].Style.Clone() }, ids);
            foreach (var i in hit)
            {
                var s = sources[i];
                var rest = cells.Where(c => !chosen.Contains(c) && c.Sources.Contains(i)).Select(c => c.Region).ToList();
                if (rest.Count == 0) { Remove(s); continue; }
                (s.Path, s.Shape) = (PathOps.Apply(BoolOp.Union, rest), new());
                if (sub) ids.Add(s.Id);
            }
        });
        SelectMany(ids);
    }

    // ---------------------------------------------------------------- symboly ---

    /// <summary>Z výběru udělá symbol; výběr nahradí jeho instancí. Vrací definici, nebo null.</summary>
    public SymbolDef? MakeSymbol()
    {
        var ns = Sorted();
        if (ns.Count == 0) return null;
        var d = new SymbolDef { Name = $"Symbol {Doc.Symbols.Count + 1}", Nodes = ns.ConvertAll(n => n.Clone()) };
        var g = new GroupNode { Name = d.Name };
        Commit("Vytvořit symbol", () =>
        {
            g.SymbolId = d.Id = Doc.TakeId();
            Doc.Symbols.Add(d);
            Wrap(ns, g);
        });
        Select(g.Id);
        return d;
    }

    /// <summary>Nová instance symbolu se středem v center; null pro neznámé id.</summary>
    public GroupNode? PlaceSymbolInstance(int symbolId, Vec2 center)
    {
        if (Doc.Symbols.FirstOrDefault(s => s.Id == symbolId) is not { } d) return null;
        var g = new GroupNode { Name = d.Name, SymbolId = d.Id, Children = d.Nodes.ConvertAll(n => n.Clone()) };
        Move(g, center - g.GetBounds().Center);
        Commit("Vložit symbol", () => ActiveLayer.Nodes.Add(Fresh(g)));
        Select(g.Id);
        return g;
    }

    /// <summary>Obsah instance zkopíruje do definice a do ostatních instancí (každá zůstane na svém místě);
    /// vrací počet ostatních instancí.</summary>
    public int UpdateSymbolInstances(GroupNode instance)
    {
        if (Doc.Symbols.FirstOrDefault(s => s.Id == instance.SymbolId) is not { } d) return 0;
        var others = Doc.AllNodes().OfType<GroupNode>().Where(g => g.SymbolId == d.Id && g != instance).ToList();
        var c0 = instance.GetBounds().Center;
        Commit("Aktualizovat symbol", () =>
        {
            d.Nodes = instance.Children.ConvertAll(n => n.Clone());
            foreach (var g in others)
            {
                var off = g.GetBounds().Center - c0;
                g.Children = instance.Children.ConvertAll(n => Fresh(n.Clone()));
                Move(g, off);
            }
        });
        return others.Count;
    }

    /// <summary>Instance se stane běžnou skupinou.</summary>
    public void DetachSymbol(GroupNode instance)
    {
        if (instance.SymbolId != 0) Commit("Odpojit symbol", () => instance.SymbolId = 0);
    }

    // ---------------------------------------------------------------- vodítka a schránka ---

    public void AddGuide(bool horizontal, double position) =>
        Commit("Vodítko", () => Doc.Guides.Add(new Guide { Horizontal = horizontal, Position = position }));

    public void ClearGuides() => Do(() => { int n = Doc.Guides.Count; Doc.Guides.Clear(); return n; });

    /// <summary>Vybrané uzly jako JSON (ve formátu .vec, v jediné vrstvě, v pořadí dokumentu).</summary>
    public string CopySelectedToJson()
    {
        var d = Document.New(1, 1);
        d.Layers[0].Nodes.AddRange(Sorted(locked: true));
        return DocIO.Serialize(d);
    }

    /// <summary>Vloží uzly z CopySelectedToJson s novými id, posunuté, do aktivní vrstvy a vybere je.</summary>
    public void PasteFromJson(string json, double dx, double dy)
    {
        var ns = DocIO.Deserialize(json).Nodes.ToList();
        Do(() =>
        {
            foreach (var n in ns) { Move(Fresh(n), new(dx, dy)); ActiveLayer.Nodes.Add(n); }
            return ns.Count;
        });
        SelectMany(ns.Select(n => n.Id));
    }
}
