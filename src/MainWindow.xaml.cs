/*
 * Builds the canvas right-click menu from the current editor's selection each time it opens. Also
 * converts selected text to outlines, joins or cuts selected anchors, and runs the trial and
 * license flow plus a background update check at startup. The one menu instance is cleared and
 * refilled on every opening, so items and their enabled states match the selection at that moment.
 * Text conversion runs inside a single commit, which is popped from history when nothing was
 * converted. The update check starts only once the license allows use, and the application shuts
 * down when the trial gate ends without a license.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IO = System.IO;
using VectorEdit.Core;

namespace VectorEdit.App;

public partial class MainWindow : Window
{
    private bool _styleInteractive;
    private static string _clipboardJson;
    private const string ClipboardPrefix = "VECTOREDIT1:";
    private bool _refreshingPanels;
    private DispatcherTimer _autosaveTimer;

    public string DebugPickerHex => MainColorPicker.DebugHexText;

    // ---------------- Context menu ve vykreslovacím prostoru ----------------

    // Pravý klik na scéně: nabídka závisí na tom, zda je co vybráno.
    private void AttachCanvasContextMenu(CanvasView canvas)
    {
        var menu = new ContextMenu();

        canvas.ContextMenu = menu;
        // The handler is attached once and reuses the same menu object, so every opening rebuilds
        // its items from the editor state.
        canvas.ContextMenuOpening += (_, e) =>
        {
            RebuildCanvasContextMenu(menu);
            // With no current editor the rebuild leaves the menu empty, and marking the event
            // handled keeps WPF from showing an empty popup.
            if (menu.Items.Count == 0) e.Handled = true; // bez editoru nabídku nemá smysl ukazovat
        };
    }

    private void RebuildCanvasContextMenu(ContextMenu menu)
    {
        // The menu object is shared between openings, so stale items from the previous selection
        // must be removed first.
        menu.Items.Clear();
        var ed = CurrentEditor;
        if (ed == null) return;

        bool hasSel = ed.HasSelection;
        var selected = ed.SelectedNodes();
        // Includes descendants, so items inside selected groups count: one selected group holding
        // two paths gives pathCount 2 while selected.Count stays 1.
        var tree = selected.SelectMany(n => n.SelfAndDescendants());
        bool hasText = tree.OfType<TextNode>().Any();
        bool hasGroup = selected.OfType<GroupNode>().Any();
        int pathCount = tree.OfType<PathNode>().Count();
        // Number of anchors picked by direct selection, which decides whether the anchor items are
        // enabled; joining needs exactly two.
        int anchors = ed.AnchorSelection.Count;

        // Operace nad objekty dávají smysl jen při aktivním výběru.
        if (hasSel)
        {
            menu.Items.Add(Mi("Vyjmout", EditCut_Click, "Ctrl+X"));
            menu.Items.Add(Mi("Kopírovat", EditCopy_Click, "Ctrl+C"));
            menu.Items.Add(Mi("Duplikovat", EditDuplicate_Click, "Ctrl+D"));
            menu.Items.Add(Mi("Smazat", EditDelete_Click, "Delete"));
            menu.Items.Add(new Separator());

            if (hasText)
                menu.Items.Add(Mi("Převést text na křivky", ObjectTextToOutlines_Click, "Ctrl+Shift+O"));
            // Grouping counts only top-level selected nodes, not their descendants.
            if (selected.Count >= 2)
                menu.Items.Add(Mi("Seskupit", ObjectGroup_Click, "Ctrl+G"));
            if (hasGroup)
                menu.Items.Add(Mi("Zrušit skupinu", ObjectUngroup_Click, "Ctrl+Shift+G"));

            var arrangeMi = new MenuItem { Header = "Uspořádat" };
            arrangeMi.Items.Add(Mi("Zcela dopředu", ArrangeFront_Click, "Ctrl+Shift+]"));
            arrangeMi.Items.Add(Mi("Posunout dopředu", ArrangeForward_Click, "Ctrl+]"));
            arrangeMi.Items.Add(Mi("Posunout dozadu", ArrangeBackward_Click, "Ctrl+["));
            arrangeMi.Items.Add(Mi("Zcela dozadu", ArrangeBack_Click, "Ctrl+Shift+["));
            menu.Items.Add(arrangeMi);

            var transformMi = new MenuItem { Header = "Transformovat" };
            transformMi.Items.Add(Mi("Otočit 90° doprava", Rotate90CW_Click));
            transformMi.Items.Add(Mi("Otočit 90° doleva", Rotate90CCW_Click));
            transformMi.Items.Add(Mi("Převrátit vodorovně", FlipH_Click));
            transformMi.Items.Add(Mi("Převrátit svisle", FlipV_Click));
            menu.Items.Add(transformMi);

            var anchorsMi = new MenuItem { Header = "Kotvy" };
            anchorsMi.Items.Add(Mi("Zaoblit rohy…", AnchorsRound_Click));
            // Rounding corners above stays enabled without anchors, while the conversion, join and
            // cut items need at least one selected anchor.
            anchorsMi.Items.Add(Mi("Převést na hladké", AnchorsSmooth_Click, enabled: anchors > 0));
            anchorsMi.Items.Add(Mi("Převést na rohové", AnchorsCorner_Click, enabled: anchors > 0));
            anchorsMi.Items.Add(Mi("Spojit kotvy", AnchorsJoin_Click, "Ctrl+J", enabled: anchors == 2));
            anchorsMi.Items.Add(Mi("Rozpojit v kotvě", AnchorsCut_Click, enabled: anchors > 0));
            menu.Items.Add(anchorsMi);

            var pathMi = new MenuItem { Header = "Cesta" };
            pathMi.Items.Add(Mi("Uzavřít cestu", PathClose_Click, "Ctrl+Shift+J"));
            pathMi.Items.Add(Mi("Otevřít cestu", PathOpen_Click));
            pathMi.Items.Add(new Separator());
            pathMi.Items.Add(Mi("Zjednodušit…", PathSimplify_Click));
            pathMi.Items.Add(Mi("Posunout cestu…", PathOffset_Click));
            pathMi.Items.Add(Mi("Obrys tahu", PathOutlineStroke_Click));
            // Blend is enabled only when the selected tree holds exactly two paths, nested ones
            // included.
            pathMi.Items.Add(Mi("Prolnutí…", PathBlend_Click, enabled: pathCount == 2));
            menu.Items.Add(pathMi);

            // Ořezová maska: dva a více vybraných tvarů do jedné masky / její uvolnění.
            bool isMaskSel = selected.OfType<GroupNode>().Any(g => g.IsClipGroup);
            // Making a mask needs at least two top-level selected nodes, and releasing one needs a
            // selected clip group.
            if (selected.Count >= 2)
                menu.Items.Add(Mi("Vytvořit ořezovou masku", ClipMaskMake_Click, "Ctrl+7"));
            if (isMaskSel)
                menu.Items.Add(Mi("Uvolnit ořezovou masku", ClipMaskRelease_Click, "Ctrl+Alt+7"));

            // The Pathfinder submenu appears only when at least two paths are found, counting
            // paths nested inside selected groups.
            if (pathCount >= 2)
            {
                var pfMi = new MenuItem { Header = "Pathfinder" };
                pfMi.Items.Add(Mi("Sjednotit", PathUnite_Click));
                pfMi.Items.Add(Mi("Odečíst přední", PathMinusFront_Click));
                pfMi.Items.Add(Mi("Průnik", PathIntersect_Click));
                pfMi.Items.Add(Mi("Vyloučit", PathExclude_Click));
                menu.Items.Add(pfMi);
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Zamknout výběr", ObjectLock_Click, "Ctrl+2"));
            menu.Items.Add(Mi("Skrýt výběr", ObjectHide_Click, "Ctrl+3"));
            menu.Items.Add(new Separator());
        }

        // Vložit je dostupné i bez výběru.
        menu.Items.Add(Mi("Vložit", EditPaste_Click, "Ctrl+V"));
        menu.Items.Add(Mi("Vybrat vše", EditSelectAll_Click, "Ctrl+A"));

        // Without a selection, the menu offers document-wide unlock, show and zoom commands after
        // Paste and Select All.
        if (!hasSel)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Odemknout vše", ObjectUnlockAll_Click, "Ctrl+Alt+2"));
            menu.Items.Add(Mi("Zobrazit vše", ObjectShowAll_Click, "Ctrl+Alt+3"));
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("Přiblížit na okno", ViewZoomFit_Click, "Ctrl+0"));
            menu.Items.Add(Mi("Zobrazení 100 %", ViewZoom100_Click, "Ctrl+1"));
        }
    }

    private void ObjectTextToOutlines_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed == null) return;

        // Texts nested in selected groups are converted too, and the list is materialised before
        // the commit so that replacing nodes does not disturb the enumeration.
        var texts = ed.SelectedNodes().SelectMany(n => n.SelfAndDescendants()).OfType<TextNode>().ToList();
        if (texts.Count == 0) { StatusHint.Text = "Vyberte textový objekt."; return; }

        // The ids are captured before conversion so that only texts that were themselves selected
        // get their new paths selected; nested texts are replaced inside a group that stays
        // selected.
        var topLevelIds = new HashSet<int>(ed.SelectedIds);
        var newIds = new List<int>();
        int converted = 0;

        ed.Commit("Převést text na křivky", () =>
        {
            foreach (var text in texts)
            {
                var path = TextOutlines.ConvertNode(text);
                // A text that yields no path is left untouched and does not count as converted.
                if (path == null) continue;
                var slot = ed.Doc.FindParentCollection(text);
                if (slot == null) continue;

                // The path and all its descendants get fresh ids from the document, so no id of
                // the replaced text is reused.
                foreach (var d in path.SelfAndDescendants()) d.Id = ed.Doc.TakeId();
                // Replacing at the same index keeps the parent and stacking order of the original
                // text.
                slot.Value.Collection[slot.Value.Index] = path;

                if (topLevelIds.Contains(text.Id)) newIds.Add(path.Id);
                converted++;
            }
        });

        if (converted == 0)
        {
            // The commit has already recorded a history entry, so it is removed here to avoid an
            // undo step that changes nothing.
            ed.History.PopLast();
            StatusHint.Text = "Není co převést.";
            return;
        }

        // Trvá to, co bylo označené: tvary zbývají označené, převedené texty za sebou.
        var outcome = new List<int>();
        // Ids of replaced texts no longer resolve and drop out. For example, selection {5
        // rectangle, 7 text} with the text becoming path 12 gives [5, 12].
        foreach (var id in ed.SelectedIds)
            if (ed.Doc.FindById(id) != null) outcome.Add(id);
        outcome.AddRange(newIds);

        ed.SelectMany(outcome, false);
        StatusHint.Text = $"Na křivky převedeno textů: {converted}.";
    }

    private void AnchorsJoin_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed == null) return;

        // The join needs exactly two anchors, and JoinSelectedAnchors can still refuse them, which
        // the second message explains.
        if (ed.AnchorSelection.Count != 2)
        {
            StatusHint.Text = "Přímým výběrem (A) vyberte právě dvě koncové kotvy (Shift+klik).";
            return;
        }
        StatusHint.Text = ed.JoinSelectedAnchors() ? "Kotvy spojeny." : "Spojit lze jen koncové kotvy otevřených cest.";
    }

    private void AnchorsCut_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed == null) return;

        if (ed.AnchorSelection.Count == 0)
        {
            StatusHint.Text = "Přímým výběrem (A) vyberte kotvu, ve které se má cesta rozpojit.";
            return;
        }
        // Returns the number of cuts made, and 0 when only end anchors of open paths were
        // selected.
        int cut = ed.CutSelectedAnchors();
        StatusHint.Text = cut > 0 ? $"Cesta rozpojena ({cut}×)." : "V koncové kotvě otevřené cesty rozpojit nejde.";
    }

    // Licence: zkušební doba, brána po jejím skončení a banner ve stavovém řádku. Plus silent kontrola aktualizace
    // na pozadí při startu.

    /// <summary>
    /// Po selhání licence se aktualizace nekontroluje.
    /// </summary>
    internal void InitLicenseAndUpdates()
    {
        // The trial start is recorded before CanUse is read, so a first run counts as an active
        // trial.
        LicenseManager.EnsureTrialStarted();
        if (!LicenseManager.CanUse)
        {
            // The gate either returns with a license or shuts down, and in both cases the online
            // verification below is skipped.
            ShowTrialGate();
            return;
        }
        UpdateTrialBanner();
        // Both tasks are fire-and-forget; startup does not wait for them.
        _ = LicenseManager.VerifyOnlineIfDueAsync();
        _ = CheckForUpdatesSilentAsync();
    }

    internal void UpdateTrialBanner()
    {
        // Guards calls made before the XAML elements exist.
        if (TrialBar == null) return;
        if (LicenseManager.IsLicensed)
        {
            TrialBar.Visibility = Visibility.Collapsed;
            return;
        }
        int left = LicenseManager.TrialDaysLeft;
        // Zero or negative days left show the ended message instead of a count.
        TrialText.Text = left > 0
            ? $"Zkušební verze — zbývá {left} {DayWord(left)}. Po vypršení bude potřeba licence."
            : "Zkušební verze skončila — aktivujte licenci.";
        TrialBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Czech plural forms: 1 gives den, 2 to 4 give dny, and everything else, including 0 and 11,
    /// gives dní.
    /// </summary>
    private static string DayWord(int n) => n == 1 ? "den" : (n >= 2 && n <= 4) ? "dny" : "dní";

    /// <summary>
    /// Zkušební doba skončila. Když se licence z dialogu podaří doplnit, aplikace běží dál, jinak se ukončí.
    /// </summary>
    private void ShowTrialGate()
    {
        var dlg = new TrialExpiredDialog { Owner = this };
        dlg.ShowDialog();
        // The dialog may have activated a license, so the state is read only after it closes.
        if (LicenseManager.IsLicensed)
        {
            UpdateTrialBanner();
            _ = CheckForUpdatesSilentAsync();
            return;
        }
        Application.Current.Shutdown();
    }

    private void TrialBuy_Click(object sender, RoutedEventArgs e) => LicenseManager.OpenBuyPage();

    private void TrialActivate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new LicenseDialog { Owner = this };
        dlg.ShowDialog();
        // The banner is refreshed whether or not activation succeeded.
        UpdateTrialBanner();
    }

    /// <summary>
    /// Snímky licenčního toku pro dokumentaci: banner ve stavovém řádku, brána po skončení zkušební doby
    /// a aktivační okno.
    /// </summary>
    public void TrialShot(string dir)
    {
        // Creates the output folder, stores it in _shotDir in the same expression, and writes any
        // synchronous failure to _ERR.txt before shutting down.
        IO.Directory.CreateDirectory(_shotDir = dir);
        try { TrialShotCore(dir); }
        catch (Exception ex)
        {
            IO.File.WriteAllText(IO.Path.Combine(dir, "_ERR.txt"), ex.ToString());
            Application.Current.Shutdown();
        }
    }

    private void TrialShotCore(string dir)
    {
        // Banner s počtem zbývajících dnů.
        AppSettings.Current.LicenseValid = false;
        AppSettings.Current.LicenseKey = null;
        // Clearing the key and moving the trial start 11 days back puts the banner into its trial
        // state for the first screenshot.
        AppSettings.Current.TrialStartUtc = DateTime.UtcNow.AddDays(-11);
        UpdateTrialBanner();
        Shot("trial_banner.png");

        // Brána po skončení zkušební doby.
        AppSettings.Current.TrialStartUtc = DateTime.UtcNow.AddDays(-19);
        // Show rather than ShowDialog, so this method returns and the timer below can capture the
        // gate while it is open.
        var gate = new TrialExpiredDialog { WindowStartupLocation = WindowStartupLocation.Manual, Left = 120, Top = 120, ShowInTaskbar = false };
        gate.Show();

        // Snímek se odloží, než WPF skutečně okno vykreslí.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the tick run only once.
            timer.Stop();
            LicenseDialog licenseDialog = null;
            try
            {
                licenseDialog = new LicenseDialog { WindowStartupLocation = WindowStartupLocation.Manual, Left = 160, Top = 160, ShowInTaskbar = false };
                licenseDialog.Show();
                Shot("trial_activate_idle.png");
                Shot("trial_gate.png");
            }
            finally
            {
                // The finally block closes both dialogs, clears the trial start and shuts down,
                // even when a screenshot throws.
                licenseDialog?.Close();
                gate.Close();
                AppSettings.Current.TrialStartUtc = null;
                UpdateTrialBanner();
                Application.Current.Shutdown();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Po startu se na pozadí ověří, zda není k dispozici nová verze. Každá chyba se nahlásí vzdáleně
    /// a do uživatelského rozhraní se nepromítá — běh programu nesmí viset na aktualizacích.
    /// </summary>
    private async Task CheckForUpdatesSilentAsync()
    {
        try
        {
            var service = new UpdateService();
            var info = await service.CheckForUpdateAsync();
            // Missing info, a blank version or a version that is not newer all end the check
            // silently.
            if (info == null || string.IsNullOrWhiteSpace(info.Version) || !service.IsNewerVersion(info))
                return;
            // The await can outlast the window, so the dialog is shown only while the window is
            // still loaded and can own it.
            if (!IsLoaded)
                return;

            var dlg = new UpdateDialog(service, info) { Owner = this };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            // Every exception, including one from the dialog, is reported and swallowed, so a
            // failed check never reaches the user.
            RemoteErrorLogger.Report(ex, "CheckForUpdatesSilent");
        }
    }
}
