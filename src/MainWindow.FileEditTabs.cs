/*
 * Runs the main window's File and Edit menus, artboard commands, document tabs, window title and
 * status bar. New, opened and pasted documents each go to AddDocument as a new tab. CloseTab
 * expects each tab's content to be a DocumentView, whose Editor holds the document, its file path,
 * the dirty flag and the undo steps. Save and MayDiscard are the shared path for saving and
 * closing: a successful save or a discard also drops the editor's autosave entry. Copied objects
 * are kept both on the system clipboard as prefixed text and in _clipboardJson, and ClipboardJson
 * falls back to the in-memory copy. Failures are reported in StatusHint rather than in message
 * boxes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VectorEdit.Core;

namespace VectorEdit.App;

// Soubor, úpravy, plátna, záložky dokumentů, titulek, stavový řádek a zavření okna.
public partial class MainWindow
{
    // ---------------------------------------------------------------- Soubor ---

    private void FileNew_Click(object sender, RoutedEventArgs e)
    {
        var d = new NewDocDialog { Owner = this };
        // ShowDialog returns bool?, so only a confirmed dialog creates a document; the null path
        // marks it as never saved, so the first Save asks where to write.
        if (d.ShowDialog() == true) AddDocument(Document.New(d.DocWidth, d.DocHeight, d.DocTitle), null);
    }

    /// <summary>Nový dokument z objektů VectorEdit nebo z obrázku ve schránce; plátno dostane jejich rozměr.</summary>
    private void FileNewFromClipboard_Click(object sender, RoutedEventArgs e)
    {
        // An image on the clipboard wins; the object JSON is only read when there is no image.
        var img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        var json = img == null ? ClipboardJson() : null;
        if (json == null && img == null) { StatusHint.Text = "Ve schránce nejsou objekty ani obrázek."; return; }
        // The new document starts at the default size; FitArtboardToContent below then resizes its
        // active board to what was pasted.
        AddDocument(Document.New(AppSettings.Current.DefaultDocWidth, AppSettings.Current.DefaultDocHeight, "Ze schránky"), null);
        // Offset 0,0 keeps the pasted objects at the coordinates they were copied with.
        if (json != null) CurrentEditor!.PasteFromJson(json, 0, 0);
        else CurrentEditor!.AddNode(ImageOf(PngBytes(img!), "schránka"), "Vložit obrázek");
        FitArtboardToContent();
    }

    private void FileOpen_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "Dokumenty (*.vec, *.svg)|*.vec;*.svg|Všechny soubory|*.*" };
        if (d.ShowDialog(this) == true) OpenDocumentFile(d.FileName);
    }

    /// <summary>Otevře .vec nebo .svg v nové záložce; chybu jen ohlásí a záložku nepřidá.</summary>
    private void OpenDocumentFile(string path)
    {
        try
        {
            // The comparison ignores case, so "logo.SVG" is read as SVG; every other extension,
            // unknown ones included, goes to DocIO.Load.
            bool svg = Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);
            var doc = svg ? SvgReader.Read(File.ReadAllText(path)) : DocIO.Load(path);
            // The title always comes from the file name, e.g. "C:\\work\\plan.vec" becomes "plan".
            doc.Title = Path.GetFileNameWithoutExtension(path);
            // SVG se pak ukládá jako nový .vec, aby se původní soubor nepřepsal jiným formátem.
            AddDocument(doc, svg ? null : path);
            // The recent list records SVG paths too, so reopening one from the menu imports it
            // again.
            AppSettings.AddRecentFile(path);
            RefreshRecentMenu();
            StatusHint.Text = "Otevřeno: " + path;
        }
        catch (Exception ex) { StatusHint.Text = $"Soubor {Path.GetFileName(path)} nelze otevřít: {ex.Message}"; }
    }

    private void FileSave_Click(object sender, RoutedEventArgs e) { if (CurrentEditor is { } ed) Save(ed, false); }
    private void FileSaveAs_Click(object sender, RoutedEventArgs e) { if (CurrentEditor is { } ed) Save(ed, true); }

    /// <summary>Uloží .vec; bez cesty (nebo jako nový) se zeptá kam. False = zrušeno nebo chyba.</summary>
    private bool Save(Editor ed, bool asNew)
    {
        // Save As ignores the stored path, which forces the dialog below.
        var path = asNew ? null : ed.FilePath;
        // The dialog appears only when there is still no path; cancelling returns false before the
        // document or the editor is touched.
        if (path == null && (path = AskSavePath("Dokument VectorEdit (*.vec)|*.vec", ed.Doc.Title)) == null) return false;
        // The title follows the chosen file name, e.g. saving as "draft.vec" renames the document
        // "draft".
        try { ed.Doc.Title = Path.GetFileNameWithoutExtension(path); DocIO.Save(ed.Doc, path); }
        catch (Exception ex) { StatusHint.Text = "Uložení selhalo: " + ex.Message; return false; }
        // These steps run only after a successful write: the stored path makes the next Save
        // overwrite silently, and the autosave copy is no longer needed.
        ed.FilePath = path;
        ed.Dirty = false;
        AutoSave.Remove(ed);
        AppSettings.AddRecentFile(path);
        RefreshRecentMenu();
        // Refreshes the window title and the selected tab header, which drop the " *" mark now
        // that Dirty is false.
        UpdateWindowTitle();
        StatusHint.Text = "Uloženo: " + path;
        return true;
    }

    private string? AskSavePath(string filter, string name)
    {
        var d = new SaveFileDialog { Filter = filter, FileName = name };
        // Null means the dialog was cancelled; callers use it to stop without doing anything.
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    private void FileCloseTab_Click(object sender, RoutedEventArgs e) { if (DocTabs.SelectedItem is TabItem t) CloseTab(t); }

    /// <summary>Zavře záložku (neuložené změny nabídne uložit); místo poslední otevře prázdný dokument.</summary>
    private void CloseTab(TabItem tab)
    {
        // The hard cast expects every tab to host a DocumentView.
        var ed = ((DocumentView)tab.Content).Editor;
        // Cancelling the prompt or a failed save keeps the tab open.
        if (!MayDiscard(ed)) return;
        AutoSave.Remove(ed);
        DocTabs.Items.Remove(tab);
        // A blank default-size document replaces the last closed tab, so there is always a tab.
        if (DocTabs.Items.Count == 0)
            AddDocument(Document.New(AppSettings.Current.DefaultDocWidth, AppSettings.Current.DefaultDocHeight), null);
    }

    /// <summary>Dotaz na uložení změn; true = dokument lze zavřít.</summary>
    private bool MayDiscard(Editor ed)
    {
        // With SuppressSavePrompt set, dirty documents count as closable without asking.
        if (!ed.Dirty || SuppressSavePrompt) return true;
        var r = MessageBox.Show(this, $"Dokument „{ed.Doc.Title}“ má neuložené změny. Uložit je?", "VectorEdit",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No closes without saving; Yes closes only if Save succeeds (for a never-saved document
        // that includes choosing a path); Cancel or closing the box returns false.
        return r == MessageBoxResult.No || r == MessageBoxResult.Yes && Save(ed, false);
    }

    private void FileInsertImage_Click(object sender, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        var d = new OpenFileDialog { Filter = "Obrázky (*.png, *.jpg, *.bmp, *.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        // The short-circuit shows the file dialog only when an editor exists.
        if (ed == null || d.ShowDialog(this) != true) return;
        // Decoding errors from ImageOf land in the catch as well as read errors.
        try { ed.AddNode(ImageOf(File.ReadAllBytes(d.FileName), Path.GetFileName(d.FileName)), "Vložit obrázek"); }
        catch (Exception ex) { StatusHint.Text = "Obrázek nelze načíst: " + ex.Message; }
    }

    /// <summary>Obrázek v původní velikosti v pixelech, vlevo nahoře na aktivním plátně.</summary>
    private ImageNode ImageOf(byte[] bytes, string name)
    {
        // BitmapFrame reads the pixel size; Width and Height copy it, so the image is placed at
        // one document unit per pixel.
        var f = BitmapFrame.Create(new MemoryStream(bytes));
        // The original bytes are stored as Base64 in their own format, and the position falls back
        // to 0,0 when there is no editor.
        return new ImageNode
        {
            Pos = CurrentEditor?.Doc.ActiveBoard.Rect.TopLeft ?? default, Width = f.PixelWidth, Height = f.PixelHeight,
            PixelWidth = f.PixelWidth, PixelHeight = f.PixelHeight, DataBase64 = Convert.ToBase64String(bytes), SourceName = name
        };
    }

    private static byte[] PngBytes(BitmapSource bmp)
    {
        // A clipboard bitmap has no file bytes, so it is encoded to PNG before being stored in an
        // ImageNode.
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Objekty z SVG do aktivní vrstvy otevřeného dokumentu (Otevřít dává novou záložku).</summary>
    private void FileImportSvg_Click(object sender, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        var d = new OpenFileDialog { Filter = "SVG (*.svg)|*.svg" };
        if (ed == null || d.ShowDialog(this) != true) return;
        // The imported nodes are appended at the end of the active layer's list, which the layers
        // panel shows at the top.
        try { InsertNodes(ed, "Importovat SVG", SvgReader.Read(File.ReadAllText(d.FileName)).Nodes.ToList(), ed.ActiveLayer.Nodes, ed.ActiveLayer.Nodes.Count); }
        catch (Exception ex) { StatusHint.Text = "SVG nelze načíst: " + ex.Message; }
    }

    private void FileExportPng_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentEditor is { } ed && AskSavePath("Obrázek PNG (*.png)|*.png", ed.Doc.Title) is { } path) ExportPng(ed.Doc, path);
    }

    private void ExportPng(Document doc, string path)
    {
        var d = new ExportPngDialog { Owner = this };
        // The PNG is written only after the options dialog is confirmed, using its scale and
        // transparency.
        if (d.ShowDialog() == true) Export(path, () => WpfInterop.ExportPng(doc, path, d.Scale, d.Transparent));
    }

    private void FileExportSvg_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentEditor is { } ed && AskSavePath("SVG (*.svg)|*.svg", ed.Doc.Title) is { } path)
            Export(path, () => File.WriteAllText(path, SvgWriter.Write(ed.Doc)));
    }

    /// <summary>Výběr jako PNG nebo SVG: kopie vybraných objektů na plátně, které je přesně obepíná.</summary>
    private void FileExportSelection_Click(object sender, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed == null || !ed.HasSelection) { StatusHint.Text = "Nejdřív vyberte objekty k exportu."; return; }
        // A 1×1 document whose board is then set to the selection bounds, so the export is cropped
        // tightly around the selection.
        var doc = Document.New(1, 1, ed.Doc.Title + " – výběr");
        doc.ActiveBoard.Rect = ed.SelectionBounds();
        // Clones go into the first layer, so the export never changes the original objects.
        doc.Layers[0].Nodes.AddRange(ed.SelectedNodes().Select(n => n.Clone()));
        if (AskSavePath("Obrázek PNG (*.png)|*.png|SVG (*.svg)|*.svg", doc.Title) is not { } path) return;
        // The chosen extension decides the format; anything not ending in .svg goes through the
        // PNG options dialog.
        if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) Export(path, () => File.WriteAllText(path, SvgWriter.Write(doc)));
        else ExportPng(doc, path);
    }

    private void Export(string path, Action write)
    {
        // The success text is set only if write returns without throwing.
        try { write(); StatusHint.Text = "Exportováno: " + path; }
        catch (Exception ex) { StatusHint.Text = "Export selhal: " + ex.Message; }
    }

    private void FilePreferences_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling preferences changes nothing on screen.
        if (new PreferencesDialog { Owner = this }.ShowDialog() != true) return;
        // Motiv a mřížka: plátna, pravítka a pruh přechodu kreslí barvami motivu v OnRender.
        foreach (var v in DocTabs.Items.OfType<TabItem>().Select(t => t.Content).OfType<DocumentView>())
            foreach (UIElement c in v.Children) c.InvalidateVisual();
        // The gradient bar lives in the side panel, not in a tab, so it is redrawn separately.
        MainGradientBar.InvalidateVisual();
    }

    private void FileExit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Každý neuložený dokument nabídne uložit; při čistém konci smaže autosave.</summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Any stops at the first document whose prompt is cancelled: later documents are not
        // asked, earlier ones have already been saved or discarded.
        if (AllEditors().Any(ed => !MayDiscard(ed))) { e.Cancel = true; return; }
        // With suppressed prompts the autosave data is kept, so unsaved work stays in autosave.
        if (!SuppressSavePrompt) AutoSave.Clear();
    }

    // ---------------------------------------------------------------- Úpravy ---

    private void EditUndo_Click(object sender, RoutedEventArgs e) => CurrentEditor?.Undo();
    private void EditRedo_Click(object sender, RoutedEventArgs e) => CurrentEditor?.Redo();
    private void EditCopy_Click(object sender, RoutedEventArgs e) => CopySelection();
    /// <summary>
    /// Cut deletes only after a successful copy, so an empty selection deletes nothing.
    /// </summary>
    private void EditCut_Click(object sender, RoutedEventArgs e) { if (CopySelection()) CurrentEditor!.DeleteSelected(); }

    /// <summary>Výběr do systémové schránky (text s předponou ClipboardPrefix) i do paměti okna.</summary>
    private bool CopySelection()
    {
        var ed = CurrentEditor;
        if (ed == null || !ed.HasSelection) { StatusHint.Text = "Nic není vybráno."; return false; }
        // The in-memory copy backs ClipboardJson when the system clipboard can't supply valid
        // data.
        _clipboardJson = ed.CopySelectedToJson();
        // The prefix lets ClipboardJson tell this program's objects from other text on the
        // clipboard.
        Clipboard.SetText(ClipboardPrefix + _clipboardJson);
        StatusHint.Text = $"Zkopírováno objektů: {ed.SelectedIds.Count}.";
        return true;
    }

    /// <summary>Objekty ze systémové schránky, jinak poslední kopie z tohoto programu (i když schránka nejde číst nebo text za předponou není dokument).</summary>
    private static string? ClipboardJson()
    {
        try
        {
            var t = Clipboard.GetText();
            // Deserialize only validates here: if the text after the prefix is not a document it
            // throws, and the catch falls back to the in-memory copy.
            if (t.StartsWith(ClipboardPrefix)) { DocIO.Deserialize(t[ClipboardPrefix.Length..]); return t[ClipboardPrefix.Length..]; }
        }
        catch { }
        // Reached for plain text without the prefix too, so a stale earlier copy can be pasted
        // after other text was copied.
        return _clipboardJson;
    }

    /// <summary>
    /// Normal paste shifts by 10 units on both axes; paste in place uses 0.
    /// </summary>
    private void EditPaste_Click(object sender, RoutedEventArgs e) => Paste(10);
    private void EditPasteInPlace_Click(object sender, RoutedEventArgs e) => Paste(0);
    private void EditPasteFront_Click(object sender, RoutedEventArgs e) => PasteBeside(true);
    private void EditPasteBack_Click(object sender, RoutedEventArgs e) => PasteBeside(false);

    private void Paste(double offset)
    {
        if (CurrentEditor is { } ed && ClipboardJson() is { } json) ed.PasteFromJson(json, offset, offset);
    }

    /// <summary>Vloží na místo těsně nad nejvyšší (front) či pod nejnižší vybraný objekt; bez výběru navrch či vespod aktivní vrstvy.</summary>
    private void PasteBeside(bool front)
    {
        if (CurrentEditor is not { } ed || ClipboardJson() is not { } json) return;
        var all = ed.Doc.AllNodes().ToList();
        // The selection is ordered by position in AllNodes, so First and Last are its two extremes
        // in document order.
        var sel = ed.SelectedNodes().OrderBy(all.IndexOf).ToList();
        // FindParentCollection returns the containing list and index, so the paste can land inside
        // a group.
        var slot = (front ? sel.LastOrDefault() : sel.FirstOrDefault()) is { } n ? ed.Doc.FindParentCollection(n) : null;
        // Example: the frontmost selected node at index 3 gives 4 for front; the backmost at index
        // 3 gives 3 for back, pushing it up one; with no selection the end or start of the active
        // layer.
        var (into, at) = slot is { } s ? (s.Collection, s.Index + (front ? 1 : 0)) : (ed.ActiveLayer.Nodes, front ? ed.ActiveLayer.Nodes.Count : 0);
        // The JSON is deserialized again on each call, so repeated pastes get fresh objects.
        InsertNodes(ed, front ? "Vložit dopředu" : "Vložit dozadu", DocIO.Deserialize(json).Nodes.ToList(), into, at);
    }

    /// <summary>Uzly s novými id na dané místo seznamu jako jeden krok zpět; pak jsou vybrané.</summary>
    private static void InsertNodes(Editor ed, string label, List<SceneNode> nodes, List<SceneNode> into, int at)
    {
        ed.Commit(label, () =>
        {
            // Every pasted node, group children included, gets a fresh id from the document, so it
            // can't clash with the objects it was copied from.
            foreach (var d in nodes.SelectMany(n => n.SelfAndDescendants())) d.Id = ed.Doc.TakeId();
            into.InsertRange(at, nodes);
        });
        // Only the top-level inserted ids are selected, after the step is committed.
        ed.SelectMany(nodes.Select(n => n.Id));
    }

    private void EditDuplicate_Click(object sender, RoutedEventArgs e) => CurrentEditor?.DuplicateSelected(10, 10);

    private void EditRepeatTransform_Click(object sender, RoutedEventArgs e)
    {
        // Comparing with false means no editor (null) shows no hint.
        if (CurrentEditor?.RepeatTransform() == false)
            StatusHint.Text = "Není co opakovat — nejdřív výběr posuňte, otočte nebo převraťte.";
    }

    /// <summary>S přímým výběrem a vybranými kotvami maže kotvy, jinak vybrané objekty.</summary>
    private void EditDelete_Click(object sender, RoutedEventArgs e)
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        // Anchors are deleted only with Direct Select active and at least one anchor selected;
        // otherwise whole objects are deleted.
        if (ToolState.Shared.ActiveTool != Tool.DirectSelect || ed.AnchorSelection.Count == 0) { ed.DeleteSelected(); return; }
        ed.DeleteSelectedAnchors();
    }

    private void EditSelectAll_Click(object sender, RoutedEventArgs e) => CurrentEditor?.SelectAll();
    private void EditDeselect_Click(object sender, RoutedEventArgs e) => CurrentEditor?.DeselectAll();

    private void SetSelectedAnchorsKind(AnchorType kind)
    {
        // Every kind other than Smooth is treated as corner.
        if (kind == AnchorType.Smooth) AnchorsSmooth_Click(this, new RoutedEventArgs());
        else AnchorsCorner_Click(this, new RoutedEventArgs());
    }

    // ---------------------------------------------------------------- plátna (artboardy) ---

    private void ArtboardFitContent_Click(object sender, RoutedEventArgs e) => FitArtboardToContent();

    /// <summary>Aktivní plátno obepne výběr, bez výběru všechny viditelné objekty.</summary>
    private void FitArtboardToContent()
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        // Without a selection only visible top-level nodes are unioned, starting from an empty
        // rectangle.
        var b = ed.HasSelection ? ed.SelectionBounds()
            : ed.Doc.Nodes.Where(n => n.Visible).Aggregate(RectD.Empty, (r, n) => r.Union(n.GetBounds()));
        // With no visible objects the union stays empty and the board is left alone.
        if (b.IsEmpty) { StatusHint.Text = "Dokument je prázdný — plátno není podle čeho upravit."; return; }
        ed.Commit("Plátno podle obsahu", () => ed.Doc.ActiveBoard.Rect = b);
        // The board name is shown in the status bar and may be edited in the options bar, so both
        // are rebuilt.
        UpdateStatusBar();
        BuildOptionsBar();
    }

    private void DeleteArtboard()
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        // At least one artboard must remain.
        if (ed.Doc.Artboards.Count < 2) { StatusHint.Text = "Poslední plátno smazat nelze."; return; }
        // After removal the first board becomes active, whichever was deleted.
        ed.Commit("Smazat plátno", () => { ed.Doc.Artboards.Remove(ed.Doc.ActiveBoard); ed.Doc.ActiveBoardIndex = 0; });
        UpdateStatusBar();
        BuildOptionsBar();
    }

    // ---------------------------------------------------------------- záložky, titulek, stav ---

    /// <summary>Záhlaví záložky: název, * u neuložených změn a křížek pro zavření.</summary>
    private void SetTabHeader(TabItem tab, Editor ed)
    {
        var close = new Button { Content = "×", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Zavřít (Ctrl+W)" };
        close.SetResourceReference(StyleProperty, "IconButton");
        // The closure captures this tab, so the button closes its own tab even when another is
        // selected.
        close.Click += (_, _) => CloseTab(tab);
        tab.Header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Text = ed.Doc.Title + (ed.Dirty ? " *" : ""), VerticalAlignment = VerticalAlignment.Center }, close }
        };
    }

    private void UpdateWindowTitle()
    {
        var ed = CurrentEditor;
        // Example: "plan *" with unsaved changes gives "plan * — VectorEdit".
        Title = ed == null ? "VectorEdit" : $"{ed.Doc.Title}{(ed.Dirty ? " *" : "")} — VectorEdit";
        // Only the selected tab's header is rebuilt here.
        if (ed != null && DocTabs.SelectedItem is TabItem t) SetTabHeader(t, ed);
    }

    private void UpdateStatusBar()
    {
        var v = CurrentView;
        // Zoom is a factor, e.g. 1.25 is shown as "125 %".
        DocInfoText.Text = v == null ? "" : $"{v.Editor.Doc.ActiveBoard.Name}  ·  {v.Editor.Doc.Width:0} × {v.Editor.Doc.Height:0} px  ·  {v.Canvas.Zoom * 100:0} %";
    }

    /// <summary>Přepnutí záložky: titulek, stav, panely, lišta voleb a zaškrtnutí obrysů podle nového dokumentu.</summary>
    private void DocTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tab content, such as combo boxes;
        // only the tab control's own change switches documents.
        if (e.OriginalSource != DocTabs) return;
        UpdateWindowTitle();
        UpdateStatusBar();
        RebuildLayers();
        RefreshPanels();
        BuildOptionsBar();
        // Comparing with true turns "no view" (null) into unchecked.
        OutlineMenu.IsChecked = CurrentView?.Canvas.OutlineMode == true;
    }
}
