/*
 * Builds the clickable object rows of the layers panel, handles the path, clip-mask and
 * select-same commands, and builds the tool palette. Each row's toggles and context menu call the
 * row's Editor directly, and visibility and lock changes are wrapped in ed.Commit with a label.
 * The command handlers share one pattern: check CurrentEditor and its selection, sometimes ask for
 * a value in a modal dialog, call one Editor operation that returns a count or a bool, and report
 * the outcome in StatusHint. BuildToolbox fills _toolButtons, and SyncToolboxChecks uses it to
 * keep only ToolState.Shared.ActiveTool checked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core; using Style = System.Windows.Style;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FileDialogs = Microsoft.Win32;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;

namespace VectorEdit.App;

public partial class MainWindow
{
    // ---------------------------------------------------------------- KLIKATELNÝ SEZNAM OBJEKTŮ (v panelu VRSTVY)
    // Řádek objektu: přepínače viditelnosti a zámku, ikona typu (kruh/obdélník/text…) a název.
    // Klik vybere, Shift/Ctrl přidá nebo odebere z výběru, pravé tlačítko otevře nabídku.
    private Border MakeNodeRow(Editor ed, SceneNode node, double indent)
    {
        // Selection is read once, when the row is built. The row never re-reads it, so its
        // highlight and icon brush stay as they are until the panel is rebuilt.
        bool sel = ed.IsSelected(node.Id);
        var row = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(indent, 0, 0, 0), Cursor = Cursors.Hand
        };
        // A resource reference rather than a fixed brush, so the highlight follows later changes
        // to the "AccentDimB" resource.
        if (sel) row.SetResourceReference(Border.BackgroundProperty, "AccentDimB");
        var dp = new DockPanel();

        // Viditelnost a zámek jdou kliknout PŘÍMO ze seznamu (oko / zámek).
        var eye = MakeMiniToggle(node.Visible
                ? "M12 5 C17 5 21 8.5 22.5 12 C21 15.5 17 19 12 19 C7 19 3 15.5 1.5 12 C3 8.5 7 5 12 5 Z M12 7 C8.5 7 5.4 9.2 3.8 12 C5.4 14.8 8.5 17 12 17 C15.5 17 18.6 14.8 20.2 12 C18.6 9.2 15.5 7 12 7 Z M12 9 A3 3 0 1 1 12 15 A3 3 0 0 1 12 9 Z"
                : "M3.3 2 L22 20.7 L20.7 22 L17.4 18.7 C15.8 19.5 14 20 12 20 C7 20 3 16.5 1.5 13 C2.3 11.1 3.7 9.3 5.5 8 L2 4.4 Z M12 6 C17 6 21 9.5 22.5 13 C21.9 14.4 21 15.8 19.8 16.9 L18.4 15.5 C19.2 14.8 19.8 13.9 20.2 13 C18.6 10.2 15.5 8 12 8 C11.4 8 10.8 8.1 10.2 8.2 L8.6 6.6 C9.7 6.2 10.8 6 12 6 Z M7 9.4 L9.4 11.9 C9.2 12.2 9 12.6 9 13 C9 14.7 10.3 16 12 16 C12.4 16 12.8 15.9 13.1 15.7 L15 17.6 C14.1 17.9 13 18 12 18 C8.5 18 5.4 15.8 3.8 13 C4.5 11.6 5.6 10.3 7 9.4 Z",
            "Viditelnost",
            () => ed.Commit("Viditelnost", () => node.Visible = !node.Visible), dimWhen: node.Visible);
        // Same pattern as the eye toggle, but unlocked nodes are the ones drawn dimmed.
        var lockBtn = MakeMiniToggle(node.Locked
                ? "M12 2 C14.8 2 17 4.2 17 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z M12 4 C10.3 4 9 5.3 9 7 V10 H15 V7 C15 5.3 13.7 4 12 4 Z M12 14 A1.7 1.7 0 0 0 11 17 V18.5 H13 V17 A1.7 1.7 0 0 0 12 14 Z"
                : "M12 2 C14.8 2 17 4.2 17 7 H15 C15 5.3 13.7 4 12 4 C10.3 4 9 5.3 9 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z",
            "Zámek",
            () => ed.Commit("Zámek", () => node.Locked = !node.Locked), dimWhen: !node.Locked);

        // Miniatura + ikona typu objektu (kruh/obdélník/hvězda/text…)
        Path preview = Icons.Make(node switch
        {
            GroupNode => "M8 4 H20 V16 H17 V14 H18 V6 H10 V7 H8 Z M4 8 H16 V20 H4 Z M6 10 V18 H14 V10 Z",
            TextNode => "M4 4 H20 V8 H18 V6 H13 V18 H15.5 V20 H8.5 V18 H11 V6 H6 V8 H4 Z",
            ImageNode => "M3 5 H21 V19 H3 Z M5 7 V17 H19 V7 Z M6.5 15.5 L10 10.5 L12.7 14.2 L14.6 12 L17.5 15.5 Z M9.2 8.3 A1.5 1.5 0 1 1 9.2 11.3 A1.5 1.5 0 0 1 9.2 8.3 Z",
            PathNode pn => (pn.Shape.Kind switch
            {
                ShapeKind.Rectangle => "M3 5 H21 V19 H3 Z M5 7 V17 H19 V7 Z",
                ShapeKind.Ellipse => "M12 4 C17 4 21 7.6 21 12 C21 16.4 17 20 12 20 C7 20 3 16.4 3 12 C3 7.6 7 4 12 4 Z M12 6 C8.1 6 5 8.7 5 12 C5 15.3 8.1 18 12 18 C15.9 18 19 15.3 19 12 C19 8.7 15.9 6 12 6 Z",
                ShapeKind.Star => "M12 2.5 L14.6 8.6 L21.2 9.2 L16.2 13.5 L17.7 20 L12 16.5 L6.3 20 L7.8 13.5 L2.8 9.2 L9.4 8.6 Z",
                ShapeKind.Polygon => "M12 3 L21 9.5 L17.6 20 H6.4 L3 9.5 Z M12 5.5 L5.4 10.3 L7.9 18 H16.1 L18.6 10.3 Z",
                ShapeKind.Line => "M4.3 18.3 L18.3 4.3 L19.7 5.7 L5.7 19.7 Z",
                _ => "M15.5 3.6 L20.4 8.5 L9.9 19 C9.6 19.3 9.2 19.5 8.8 19.6 L3.7 20.6 C3.3 20.7 3.3 20.7 3.4 20.3 L4.4 15.2 C4.5 14.8 4.7 14.4 5 14.1 Z M17 2.1 C17.5 1.6 18.3 1.6 18.8 2.1 L21.9 5.2 C22.4 5.7 22.4 6.5 21.9 7 L21.1 7.8 L16.2 2.9 Z M6.7 15.8 A1.6 1.6 0 1 0 8.2 17.3 L7.5 16.5 Z"
            }),
            _ => "M3 5 H21 V19 H3 Z M5 7 V17 H19 V7 Z"
        }, 11);
        // The icon string above is picked by node type, and for PathNode also by Shape.Kind. Shape
        // kinds not listed and unmatched node types each fall back to a default icon.
        preview.VerticalAlignment = VerticalAlignment.Center; preview.Margin = new Thickness(2, 0, 6, 0);
        var previewCell = new ContentControl { Content = preview, VerticalAlignment = VerticalAlignment.Center };
        // Selected rows draw the type icon with the brighter "TextB" brush, all others with
        // "TextDimB".
        previewCell.SetResourceReference(ForegroundProperty, sel ? "TextB" : "TextDimB");

        // A null or empty name is shown as Editor.DefaultName(node) instead.
        string name = string.IsNullOrEmpty(node.Name) ? Editor.DefaultName(node) : node.Name;
        // A Label treats "_" as an access-key marker, so each one is doubled to show it literally:
        // "a_b" becomes "a__b" and displays as "a_b". Hidden nodes show their name at half
        // opacity.
        var nameBlock = new Label { Content = name.Replace("_", "__"), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0), Opacity = node.Visible ? 1 : 0.5 };
        // Screen readers get the unescaped name, not the doubled-underscore content.
        AutomationProperties.SetName(nameBlock, name);
        // Children dock left in the order they are added, and the last child (nameBlock) is left
        // undocked, so it fills the remaining width.
        DockPanel.SetDock(eye, Dock.Left); DockPanel.SetDock(lockBtn, Dock.Left); DockPanel.SetDock(previewCell, Dock.Left);
        dp.Children.Add(eye); dp.Children.Add(lockBtn); dp.Children.Add(previewCell); dp.Children.Add(nameBlock);
        row.Child = dp;

        // Shift or Ctrl extends the selection. With a modifier, a selected node is removed and an
        // unselected one is added via Select(id, true). A plain click calls Select(id, false).
        // Handled stops the click from bubbling to parent handlers.
        row.MouseLeftButtonDown += (_, e) =>
        {
            bool ext = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (ext && ed.IsSelected(node.Id)) ed.Deselect(node.Id);
                     else ed.Select(node.Id, ext);
            e.Handled = true;
        };

        // The menu is built together with the row, so the Lock/Hide item labels reflect the state
        // at build time.
        var menu = new ContextMenu();
        // Only text nodes get this item. It selects the node and then reuses the menu handler,
        // which works on the current selection.
        if (node is TextNode) menu.Items.Add(MakeMenuItem("Převést text na křivky", () =>
        {
            ed.Select(node.Id);
            ObjectTextToOutlines_Click(this, new RoutedEventArgs());
        }));
        // The copy is made with an offset of 10 on each axis.
        menu.Items.Add(MakeMenuItem("Duplikovat", () => { ed.Select(node.Id); ed.DuplicateSelected(10, 10); }));
        menu.Items.Add(MakeMenuItem(node.Locked ? "Odemknout" : "Zamknout",
            () => ed.Commit("Zámek", () => node.Locked = !node.Locked)));
        menu.Items.Add(MakeMenuItem(node.Visible ? "Skrýt" : "Zobrazit",
            () => ed.Commit("Viditelnost", () => node.Visible = !node.Visible)));
        // DeleteSelected works on the selection, so the node is selected first.
        menu.Items.Add(MakeMenuItem("Smazat", () => { ed.Select(node.Id); ed.DeleteSelected(); }));
        row.ContextMenu = menu;
        // A right-click on a node that is already selected keeps the existing selection. Otherwise
        // it selects just this node before the menu opens.
        row.MouseRightButtonDown += (_, _) => { if (!ed.IsSelected(node.Id)) ed.Select(node.Id); };
        return row;
    }

    /// <summary>
    /// Wraps an Action as a MenuItem whose Click ignores the event arguments.
    /// </summary>
    private MenuItem MakeMenuItem(string header, Action onClick)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) => onClick();
        return mi;
    }

    /// <summary>
    /// A 20×20 icon button used for the row toggles. dimWhen both switches to the "TextDimB" brush
    /// and lowers opacity to 0.55.
    /// </summary>
    private Button MakeMiniToggle(string icon, string tip, Action onClick, bool dimWhen = false)
    {
        var btn = new Button
        {
            Style = (Style)FindResource("IconButton"), Width = 20, Height = 20,
            Content = Icons.Make(icon, 12), ToolTip = tip
        };
        AutomationProperties.SetName(btn, tip);
        btn.SetResourceReference(ForegroundProperty, dimWhen ? "TextDimB" : "TextB");
        if (dimWhen) btn.Opacity = 0.55;
        // Marking the click handled keeps it from bubbling up through the row's visual tree.
        btn.Click += (_, e) => { onClick(); e.Handled = true; };
        return btn;
    }

    /// <summary>
    /// Swaps the layer's Label for a TextBox in the same DockPanel for in-place editing. The cast
    /// needs nameBlock's parent to be a DockPanel. Enter commits only text that is non-empty and
    /// different from the current name. Escape, unchanged or empty text, and losing focus all just
    /// rebuild the layers panel, which discards the TextBox.
    /// </summary>
    private void StartLayerRename(Layer layer, Label nameBlock)
    {
        var ed = CurrentEditor; if (ed is null) return;
        var dp = (DockPanel)nameBlock.Parent;
        var box = new TextBox { Text = layer.Name, MinWidth = 90 };
        dp.Children.Remove(nameBlock);
        dp.Children.Add(box);
        // Focus first, then select all, so typing replaces the old name right away.
        box.Focus(); box.SelectAll();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape)
            {
                if (e.Key == Key.Enter && box.Text != layer.Name && !string.IsNullOrEmpty(box.Text))
                    ed.Commit("Přejmenovat vrstvu", () => layer.Name = box.Text);
                // The rebuild is queued through the Dispatcher rather than run inside the
                // TextBox's own KeyDown handler, which it would otherwise tear down mid-event.
                Dispatcher.BeginInvoke(new Action(RebuildLayers));
            }
        };
        box.LostFocus += (_, _) => Dispatcher.BeginInvoke(new Action(RebuildLayers));
    }

    // ---------------------------------------------------------------- příkazy pro cesty
    private void PathClose_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        // SetPathClosed returns how many subpaths it changed. Zero means every selected subpath
        // already had the requested state.
        if (ed is null || !ed.HasSelection) { StatusHint.Text = "Vyberte cestu."; return; }
        int n = ed.SetPathClosed(true);
        StatusHint.Text = n > 0 ? $"Uzavřeno podcest: {n}." : "Není co uzavřít (cesty už jsou uzavřené).";
    }

    private void PathOpen_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed is null || !ed.HasSelection) { StatusHint.Text = "Vyberte cestu."; return; }
        // Same as closing, with false. Zero here means all subpaths were already open.
        int n = ed.SetPathClosed(false);
        StatusHint.Text = n > 0 ? $"Otevřeno podcest: {n}." : "Není co otevřít (cesty jsou otevřené).";
    }

    private void PathSimplify_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed is null || !ed.HasSelection) { StatusHint.Text = "Vyberte cestu."; return; }
        // Owner ties the modal dialog to this window. Any result other than true (cancel or close)
        // returns without touching StatusHint.
        var dlg = new SimplifyDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        int n = ed.SimplifySelected(dlg.Tolerance);
        // "0.#" prints at most one decimal: 3 shows as "3" and 2.5 as "2.5".
        StatusHint.Text = n > 0 ? $"Zjednodušeno podcest: {n} (tolerance {dlg.Tolerance:0.#} px)." : "Cesty už jsou jednodušší, než zadaná tolerance.";
    }

    private void PathOffset_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed is null || !ed.HasSelection) { StatusHint.Text = "Vyberte uzavřenou cestu."; return; }
        var dlg = new OffsetDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // The custom format always shows a sign: 4 gives "+4" and -1.5 gives "-1.5". Zero falls
        // into the first section and gives "+0".
        int n = ed.OffsetSelected(dlg.Distance);
        StatusHint.Text = n > 0
            ? $"Vytvořeno posunutých cest: {n} ({dlg.Distance:+0.#;-0.#} px)."
            : "Posunout lze jen uzavřené cesty (a záporný offset nesmí cestu zrušit).";
    }

    private void PathOutlineStroke_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed is null || !ed.HasSelection) { StatusHint.Text = "Vyberte cestu s tahem."; return; }
        // Here the count is of objects, not subpaths. Zero is reported as no visible stroke.
        int n = ed.OutlineStrokeSelected();
        StatusHint.Text = n > 0 ? $"Tah převeden na cestu u {n} objektů." : "Vybrané objekty nemají viditelný tah.";
    }

    private void PathBlend_Click(object s, RoutedEventArgs e)
    {
        var ed = CurrentEditor; if (ed is null) return;
        // Only PathNode items are counted. A selection of two paths plus a non-path node still
        // passes the check.
        if (ed.SelectedNodes().OfType<PathNode>().Count() != 2)
        {
            StatusHint.Text = "Prolnutí: vyberte právě dvě cesty.";
            return;
        }
        var dlg = new BlendDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // BlendSelected reports only success or failure. Steps comes from the dialog and appears
        // in the message.
        StatusHint.Text = ed.BlendSelected(dlg.Steps)
            ? $"Prolnutí vytvořeno ({dlg.Steps} kroků)."
            : "Prolnutí se nepodařilo (cesty musí mít geometrii).";
    }

    // ---------------------------------------------------------------- ořezová maska (clip)
    // Vyberte víc objektů: nejvrchnější cesta je maska.
    private void ClipMaskMake_Click(object s, RoutedEventArgs e)
    {
        Editor? ed = CurrentEditor;
        if (ed is null) return;
        // On false, the message restates what MakeClipMask needs: at least two objects, with the
        // topmost one a path.
        StatusHint.Text = ed.MakeClipMask()
            ? "Ořezová maska vytvořena (nejvrchnější cesta maskuje ostatní)."
            : "Vyberte alespoň dva objekty — nejvrchnější musí být cesta (maska).";
    }

    private void ClipMaskRelease_Click(object s, RoutedEventArgs e)
    {
        Editor? ed = CurrentEditor;
        if (ed is null) return;
        // The count of released masks. Zero is shown as no clip group selected.
        int n = ed.ReleaseClipMask();
        StatusHint.Text = n > 0 ? $"Uvolněno masek: {n}." : "Vyberte ořezovou skupinu.";
    }

    // ---------------------------------------------------------------- Vybrat stejné jako… (výplň / tah)
    private void SelectSameFill_Click(object s, RoutedEventArgs e)
    {
        Editor? ed = CurrentEditor;
        if (ed is null) return;
        // true compares fill and false compares stroke. A result of zero is reported as no
        // reference object.
        int n = ed.SelectSame(true);
        StatusHint.Text = n > 0 ? $"Vybráno objektů se stejnou výplní: {n}." : "Nejdřív vyberte referenční objekt.";
    }

    private void SelectSameStroke_Click(object s, RoutedEventArgs e)
    {
        Editor? ed = CurrentEditor;
        if (ed is null) return;
        int n = ed.SelectSame(false);
        StatusHint.Text = n > 0 ? $"Vybráno objektů se stejným tahem: {n}." : "Nejdřív vyberte referenční objekt.";
    }

    // ---------------------------------------------------------------- nástrojová lišta
    private void BuildToolbox()
    {
        // Both the panel and the dictionary are cleared, so a rebuild neither duplicates buttons
        // nor keeps stale entries.
        ToolboxPanel.Children.Clear(); _toolButtons.Clear();
        // An empty key drops the shortcut suffix. A display "Pen" with key "P" gives the tooltip
        // "Pen (P)".
        foreach ((Tool tool, string icon, string display, string key) in ToolDefs)
        {
            var tb = new ToggleButton
            {
                Style = (Style)FindResource("ToolButton"),
                Content = Icons.Make(icon, 17),
                ToolTip = key.Length > 0 ? $"{display} ({key})" : display,
                Margin = new Thickness(0, 1, 0, 1)
            };
            AutomationProperties.SetName(tb, key.Length > 0 ? $"{display} ({key})" : display);
            // Unchecking a button re-syncs, and that re-checks the active tool. Clicking the tool
            // that is already checked therefore leaves it checked, which gives the buttons
            // radio-like behaviour.
            tb.Checked += (_, _) => { ToolState.Shared.ActiveTool = tool; SyncToolboxChecks(); };
            tb.Unchecked += (_, _) => SyncToolboxChecks();
            // The indexer overwrites on a duplicate tool, so only the last button for that tool
            // stays tracked, although both are added to the panel.
            _toolButtons[tool] = tb;
            ToolboxPanel.Children.Add(tb);
            // vodorovné oddělovače mezi skupinami nástrojů
            switch (tool)
            {
                // A separator follows each of these tools and closes its group.
                case Tool.DirectSelect:
                case Tool.Scissors:
                case Tool.Line:
                case Tool.Gradient:
                    var sep = new Border { Height = 1, Margin = new Thickness(4, 5, 4, 5) };
                    sep.SetResourceReference(Border.BackgroundProperty, "BorderB");
                    ToolboxPanel.Children.Add(sep);
                    break;
            }
        }
        // Checks the button for whatever tool is already active when the palette is built.
        SyncToolboxChecks();
    }

    private void SyncToolboxChecks()
    {
        // Setting IsChecked fires the Checked/Unchecked handlers, which call this method again.
        // The nested calls find the values already set, so they make no further changes.
        foreach ((Tool t, ToggleButton tb) in _toolButtons)
            tb.IsChecked = t == ToolState.Shared.ActiveTool;
        // The canvas cursor is refreshed for the new tool when a view is open.
        CurrentView?.Canvas.UpdateCursor();
    }
}
