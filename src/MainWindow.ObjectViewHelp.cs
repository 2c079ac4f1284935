/*
 * Handlers for the Object, Effect, View and Help menus of the main window. Most of them take the
 * active editor or view, stop early (sometimes with a Czech hint in StatusHint) when there is
 * nothing to act on, and otherwise hand the work to editor methods. Changes made directly in this
 * file are wrapped in editor.Commit with a label. The View toggles copy a menu item's check state
 * into AppSettings.Current, save it and redraw the affected canvases, while SyncViewMenu copies
 * the settings back onto the check marks. The Help handlers open dialogs or run an asynchronous
 * update check.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VectorEdit.Core;

namespace VectorEdit.App;

// Menu Objekt/Efekt/Zobrazení/Pomoc.
public partial class MainWindow
{
    // ---------------------------------------------------------------- Objekt ---

    private GroupNode? SelectedSymbolGroup()
    {
        // Returns the first selected group with a nonzero SymbolId, treating 0 as "not a symbol
        // instance". It returns null when there is no editor or no such group.
        return CurrentEditor?.SelectedNodes().OfType<GroupNode>().FirstOrDefault(g => g.SymbolId != 0);
    }

    private void SymbolCreate_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null || !editor.HasSelection)
        {
            StatusHint.Text = "Nejdřív vyberte objekty, ze kterých má symbol vzniknout.";
            return;
        }
        // MakeSymbol can return null, and the status text reports either the new symbol's name or
        // the failure.
        var symbol = editor.MakeSymbol();
        StatusHint.Text = symbol != null
            ? $"Symbol „{symbol.Name}“ vytvořen — Objekt → Symboly → Vložit další instanci."
            : "Symbol se nepodařilo vytvořit.";
    }

    private void SymbolInstance_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        var instance = SelectedSymbolGroup();
        // The symbol id comes from a fallback chain: the selected instance's symbol, else the last
        // entry in Doc.Symbols, else 0. For example, with nothing selected and symbols with ids 3
        // and 7, the result is 7.
        int symbolId = instance?.SymbolId ?? editor.Doc.Symbols.LastOrDefault()?.Id ?? 0;
        if (symbolId == 0)
        {
            StatusHint.Text = "Žádný symbol — nejdřív Objekt → Symboly → Vytvořit symbol z výběru.";
            return;
        }
        // The new instance is placed at the centre of the active board's rectangle.
        var placed = editor.PlaceSymbolInstance(symbolId, editor.Doc.ActiveBoard.Rect.Center);
        if (placed != null) StatusHint.Text = $"Vložena instance „{placed.Name}“.";
    }

    private void SymbolUpdate_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        var instance = SelectedSymbolGroup();
        if (instance == null)
        {
            StatusHint.Text = "Vyberte instanci symbolu, podle které se mají ostatní aktualizovat.";
            return;
        }
        // n is the number of other instances that were updated, and 0 produces the "nothing to
        // update" hint.
        int n = editor.UpdateSymbolInstances(instance);
        StatusHint.Text = n > 0 ? $"Aktualizováno instancí: {n}." : "Žádné další instance k aktualizaci.";
    }

    private void SymbolDetach_Click(object sender, RoutedEventArgs e)
    {
        // No editor check is needed first, because SelectedSymbolGroup returns null when there is
        // no editor, and the hint is shown in that case.
        var instance = SelectedSymbolGroup();
        if (instance == null) { StatusHint.Text = "Vyberte instanci symbolu."; return; }
        CurrentEditor?.DetachSymbol(instance);
        StatusHint.Text = "Instance odpojena — je z ní běžná skupina.";
    }

    private void PatternFill_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null || !editor.HasSelection)
        {
            StatusHint.Text = "Nejdřív vyberte objekty, kterým chcete dát vzorek.";
            return;
        }
        // The clicked item's Tag selects the fill. A missing or empty tag means solid colour, and
        // any other tag is parsed as a PatternKind name. A tag that does not parse changes no
        // style and only refreshes the panels.
        string tag = (sender as FrameworkElement)?.Tag as string ?? "";
        // The pattern colour comes from the first PathNode found among the selected nodes and
        // their descendants, and falls back to the shared current fill.
        var firstPath = editor.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>().FirstOrDefault();
        Rgba color = firstPath?.Style.Fill.RepresentativeColor() ?? ToolState.Shared.CurrentFill.RepresentativeColor();
        if (color.A == 0) color = Rgba.Black; // průhledná výplň by vzorek neukázala
        if (tag.Length == 0)
        {
            editor.ApplyStyle("Plná barva", p => p.Style.Fill = Paint.Solid(color));
        }
        else if (Enum.TryParse<PatternKind>(tag, out var kind))
        {
            editor.ApplyStyle("Výplň vzorkem", p =>
                p.Style.Fill = Paint.PatternOf(kind, color, null, 8, 0));
        }
        // The panels are refreshed after either branch so they show the style that was just
        // applied.
        RefreshPanels();
    }

    private void ObjectGroup_Click(object sender, RoutedEventArgs e) => CurrentEditor?.GroupSelected();
    private void ObjectUngroup_Click(object sender, RoutedEventArgs e) => CurrentEditor?.UngroupSelected();

    private void ArrangeFront_Click(object sender, RoutedEventArgs e) => CurrentEditor?.ArrangeSelected(ArrangeOp.ToFront);
    private void ArrangeForward_Click(object sender, RoutedEventArgs e) => CurrentEditor?.ArrangeSelected(ArrangeOp.Forward);
    private void ArrangeBackward_Click(object sender, RoutedEventArgs e) => CurrentEditor?.ArrangeSelected(ArrangeOp.Backward);
    private void ArrangeBack_Click(object sender, RoutedEventArgs e) => CurrentEditor?.ArrangeSelected(ArrangeOp.ToBack);

    // ------------------------------------------------------------- Transformace ---

    private void Rotate90CW_Click(object sender, RoutedEventArgs e) => RotateSelection(90);
    private void Rotate90CCW_Click(object sender, RoutedEventArgs e) => RotateSelection(-90);

    private void RotateSelection(double degrees)
    {
        var editor = CurrentEditor;
        if (editor == null || !editor.HasSelection) return;
        var center = editor.SelectionBounds().Center;
        // Degrees are converted to radians around the centre of the selection bounds, so 90
        // becomes π/2 ≈ 1.5708 and the undo label reads "Otočit 90°".
        editor.TransformSelected(Mat3.RotationAt(degrees * Math.PI / 180.0, center), $"Otočit {degrees}°");
    }

    /// <summary>
    /// FlipH passes true and FlipV passes false, and the editor interprets that flag.
    /// </summary>
    private void FlipH_Click(object sender, RoutedEventArgs e) => CurrentEditor?.FlipSelected(true);
    private void FlipV_Click(object sender, RoutedEventArgs e) => CurrentEditor?.FlipSelected(false);

    // Pathfinder
    private void PathUnite_Click(object sender, RoutedEventArgs e) => ApplyPathfinder(BoolOp.Union);
    private void PathMinusFront_Click(object sender, RoutedEventArgs e) => ApplyPathfinder(BoolOp.Subtract);
    private void PathIntersect_Click(object sender, RoutedEventArgs e) => ApplyPathfinder(BoolOp.Intersect);
    private void PathExclude_Click(object sender, RoutedEventArgs e) => ApplyPathfinder(BoolOp.Exclude);

    private void ApplyPathfinder(BoolOp op)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        // ApplyBoolOp reports false when it did not run, and the hint then asks for at least two
        // paths.
        if (!editor.ApplyBoolOp(op))
            StatusHint.Text = "Pathfinder: vyberte alespoň dvě cesty.";
    }

    private void ObjectLock_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null || !editor.HasSelection) return;
        // The nodes are read before DeselectAll, so the commit acts on what was selected.
        // DeselectAll runs afterwards so the locked or hidden nodes do not stay selected.
        var nodes = editor.SelectedNodes();
        editor.Commit("Zamknout", () => { foreach (var n in nodes) n.Locked = true; });
        editor.DeselectAll();
    }

    private void ObjectUnlockAll_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        // The change applies to every node in the document rather than the selection, so it needs
        // no selection check. Hiding and showing follow the same pattern below.
        editor.Commit("Odemknout vše", () => { foreach (var n in editor.Doc.AllNodes()) n.Locked = false; });
    }

    private void ObjectHide_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null || !editor.HasSelection) return;
        var nodes = editor.SelectedNodes();
        editor.Commit("Skrýt", () => { foreach (var n in nodes) n.Visible = false; });
        editor.DeselectAll();
    }

    private void ObjectShowAll_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        editor.Commit("Zobrazit vše", () => { foreach (var n in editor.Doc.AllNodes()) n.Visible = true; });
    }

    // ---------------------------------------------------------------- Efekt ---

    private void AnchorsRound_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        if (!editor.HasSelection)
        {
            StatusHint.Text = "Vyberte objekt (případně konkrétní kotvy přímým výběrem).";
            return;
        }
        // If the radius dialog is cancelled or closed, nothing is changed.
        var dlg = new RoundCornersDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // n counts the rounded corners. The radius is formatted with "0.#", so 12 shows as "12"
        // and 2.5 as "2.5".
        int n = editor.RoundSelectedCorners(dlg.Radius);
        StatusHint.Text = n > 0
            ? $"Zaobleno rohů: {n} (poloměr {dlg.Radius:0.#} px)"
            : "Žádný vhodný roh k zaoblení (funguje na ostré rohy s rovnými rameny).";
    }

    private void AnchorsSmooth_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        // Anchor selection is separate from node selection: whole objects can be selected with no
        // anchors picked, and then this hint appears.
        if (editor.AnchorSelection.Count == 0)
        {
            StatusHint.Text = "Přímým výběrem (A) vyberte kotvy.";
            return;
        }
        // true converts the selected anchors to smooth, and the Corner handler passes false.
        editor.ConvertSelectedAnchors(true);
    }

    private void AnchorsCorner_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        if (editor.AnchorSelection.Count == 0)
        {
            StatusHint.Text = "Přímým výběrem (A) vyberte kotvy.";
            return;
        }
        editor.ConvertSelectedAnchors(false);
    }

    private void TextOnPath_Click(object sender, RoutedEventArgs e)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        // Only top-level selected paths are considered, whereas the text commands below also
        // search inside groups.
        var path = editor.SelectedNodes().OfType<PathNode>().FirstOrDefault();
        if (path == null)
        {
            StatusHint.Text = "Nejdřív vyberte cestu (křivku), po které má text běžet.";
            return;
        }
        var ts = ToolState.Shared;
        var node = new TextNode
        {
            Text = "Text na křivce",
            FontFamily = ts.FontFamily,
            FontSize = ts.FontSize,
            Bold = ts.Bold,
            Italic = ts.Italic,
            Fill = ts.CurrentFill.Kind == PaintKind.Solid ? ts.CurrentFill.Clone() : Paint.Solid(Rgba.Black),
            OnPath = path.Path.Clone(),
            Pos = path.GetBounds().TopLeft
        };
        editor.Commit("Text na křivce", () =>
        {
            // The id is taken inside the committed action and is then used to select the new node
            // once the commit returns.
            node.Id = editor.Doc.TakeId();
            node.Name = "Text na křivce";
            if (editor.Doc.FindParentCollection(path) is var (coll, idx))
            {
                // Text nahradí původní cestu na jejím místě.
                coll[idx] = node;
            }
            else
            {
                // When no parent collection is found for the path, the text is appended to the
                // active layer instead.
                editor.ActiveLayer.Nodes.Add(node);
            }
        });
        editor.Select(node.Id, false);
        StatusHint.Text = "Text na křivce vytvořen — dvojklikem ho upravíte.";
    }

    /// <summary>
    /// Bold is toggled on each text node separately. With one bold and one regular text selected,
    /// the two swap states rather than both becoming bold.
    /// </summary>
    private void TextBold_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelectedText("Tučné", t => t.Bold = !t.Bold);

    private void TextItalic_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelectedText("Kurzíva", t => t.Italic = !t.Italic);

    /// <summary>
    /// The size grows in steps of 2 and is capped at 500, so 499 becomes 500. Shrinking is floored
    /// at 4, so 5 becomes 4.
    /// </summary>
    private void TextBigger_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelectedText("Velikost písma", t => t.FontSize = Math.Min(500, t.FontSize + 2));

    private void TextSmaller_Click(object sender, RoutedEventArgs e) =>
        ApplyToSelectedText("Velikost písma", t => t.FontSize = Math.Max(4, t.FontSize - 2));

    private void ApplyToSelectedText(string label, Action<TextNode> action, bool quiet = false)
    {
        var editor = CurrentEditor;
        if (editor == null) return;
        // Descendants are included, so text nested inside selected groups is affected too.
        var texts = editor.SelectedNodes().SelectMany(n => n.SelfAndDescendants())
                          .OfType<TextNode>().ToList();
        if (texts.Count == 0)
        {
            // With quiet set, an empty text selection returns without changing the hint.
            if (!quiet) StatusHint.Text = "Vyberte textový objekt.";
            return;
        }
        editor.Commit(label, () =>
        {
            foreach (var t in texts)
            {
                action(t);
                // Each text is re-measured right after its change, within the same commit, so its
                // measured size follows the new font settings.
                t.Measure();
            }
        });
    }

    // ------------------------------------------------------------- Zobrazení ---

    private void ViewZoomIn_Click(object sender, RoutedEventArgs e) => CurrentView?.Canvas.ZoomIn();
    private void ViewZoomOut_Click(object sender, RoutedEventArgs e) => CurrentView?.Canvas.ZoomOut();
    private void ViewZoomFit_Click(object sender, RoutedEventArgs e) => CurrentView?.Canvas.ZoomToFit();
    private void ViewZoom100_Click(object sender, RoutedEventArgs e) => CurrentView?.Canvas.ZoomTo100();

    private void ViewOutline_Click(object sender, RoutedEventArgs e)
    {
        var view = CurrentView;
        if (view == null) return;
        // Outline mode applies only to the current view and is not written to AppSettings. The
        // canvas is invalidated so it redraws in the new mode.
        view.Canvas.OutlineMode = OutlineMenu.IsChecked;
        view.Canvas.InvalidateVisual();
    }

    private void ViewRulers_Click(object sender, RoutedEventArgs e)
    {
        // The ruler setting is global: it is saved, then applied to every open tab whose content
        // is a DocumentView.
        AppSettings.Current.ShowRulers = RulersMenu.IsChecked;
        AppSettings.Save();
        foreach (var tab in DocTabs.Items.OfType<TabItem>())
            (tab.Content as DocumentView)?.UpdateRulerVisibility();
    }

    private void ViewGrid_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.ShowGrid = GridMenu.IsChecked;
        AppSettings.Save();
        InvalidateAllCanvases();
    }

    private void ViewSnapGrid_Click(object sender, RoutedEventArgs e)
    {
        // Snapping is saved without redrawing any canvas, unlike the grid and guide toggles.
        AppSettings.Current.SnapToGrid = SnapGridMenu.IsChecked;
        AppSettings.Save();
    }

    private void ViewGuides_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.ShowGuides = GuidesMenu.IsChecked;
        AppSettings.Save();
        InvalidateAllCanvases();
    }

    private void ViewSnapGuides_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.SnapToGuides = SnapGuidesMenu.IsChecked;
        AppSettings.Save();
    }

    private void ViewSmartGuides_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.SmartGuides = SmartGuidesMenu.IsChecked;
        AppSettings.Save();
    }

    private void ViewClearGuides_Click(object sender, RoutedEventArgs e) => CurrentEditor?.ClearGuides();

    private void InvalidateAllCanvases()
    {
        // Tabs whose content is not a DocumentView are skipped.
        foreach (var tab in DocTabs.Items.OfType<TabItem>())
            (tab.Content as DocumentView)?.Canvas.InvalidateVisual();
    }

    private void SyncViewMenu()
    {
        // This is the reverse of the toggles above: the check marks are set from the saved
        // settings.
        RulersMenu.IsChecked = AppSettings.Current.ShowRulers;
        GridMenu.IsChecked = AppSettings.Current.ShowGrid;
        SnapGridMenu.IsChecked = AppSettings.Current.SnapToGrid;
        GuidesMenu.IsChecked = AppSettings.Current.ShowGuides;
        SnapGuidesMenu.IsChecked = AppSettings.Current.SnapToGuides;
        SmartGuidesMenu.IsChecked = AppSettings.Current.SmartGuides;
    }

    // ------------------------------------------------------------------ Pomoc ---

    private void HelpShortcuts_Click(object sender, RoutedEventArgs e) => Dialogs.ShowShortcuts(this);
    private void HelpAbout_Click(object sender, RoutedEventArgs e) => Dialogs.ShowAbout(this);

    private void HelpLicense_Click(object sender, RoutedEventArgs e)
    {
        new LicenseDialog { Owner = this }.ShowDialog();
        // The trial banner is refreshed after the licence dialog closes, because the licence state
        // may have changed there.
        UpdateTrialBanner();
    }

    /// <summary>
    /// This is an async void event handler, so the UI stays responsive while the status text shows
    /// progress during the check.
    /// </summary>
    private async void HelpCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        var service = new UpdateService();
        StatusHint.Text = "Kontroluji aktualizace…";
        var info = await service.CheckForUpdateAsync();
        // A null result means the update server could not be reached.
        if (info == null)
        {
            StatusHint.Text = "Server aktualizací se nepodařilo kontaktovat.";
            return;
        }
        // An empty version, or one that is not newer than the current one, is reported as already
        // up to date along with the current version.
        if (string.IsNullOrWhiteSpace(info.Version) || !service.IsNewerVersion(info))
        {
            StatusHint.Text = $"Máte nejnovější verzi ({service.CurrentVersion}).";
            return;
        }
        StatusHint.Text = $"K dispozici je nová verze {info.Version}.";
        // The update dialog receives the same service instance and the retrieved update info.
        new UpdateDialog(service, info) { Owner = this }.ShowDialog();
    }
}
