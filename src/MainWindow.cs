/*
 * Main window that hosts a tab per open document and rebuilds its tool options bar to match the
 * shared tool state. The constructor builds the toolbox, panels, options bar and menus, then
 * subscribes to `ToolState.Shared` so that tool and style changes rebuild or refresh them. When
 * the window loads it opens a startup file or a blank document, then offers recovery of leftover
 * autosaves and starts a 90-second autosave timer. Each tab holds a `DocumentView` wrapping an
 * `Editor`, and `CurrentView` and `CurrentEditor` resolve from the selected tab, so most actions
 * act on that tab. While the text tool is active, browsing its font list previews fonts on the
 * selected text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using VectorEdit.Core; using Style = System.Windows.Style;

namespace VectorEdit.App;

public partial class MainWindow
{
    /// <summary>
    /// Read only inside the `Loaded` handler, so it has to be set before the window is shown to
    /// take effect.
    /// </summary>
    public string? OpenFileOnStartup { get; set; }
    /// <summary>
    /// Inside the `Loaded` handler, true skips both autosave recovery and starting the autosave
    /// timer.
    /// </summary>
    public bool SuppressSavePrompt { get; set; }

    private readonly List<RadioButton> _paintKindSegs = new();
    private readonly List<ToggleButton> _capToggles = new();
    private readonly Dictionary<Tool, ToggleButton> _toolButtons = new();

    public MainWindow()
    {
        InitializeComponent();
        // `Measurer` is a static hook on `TextNode`. It is assigned here, before the `Loaded`
        // handler creates or opens any document, so text measurement is available for every text
        // node.
        TextNode.Measurer = WpfInterop.MeasureText;

        // DIAGNOSTIKA: někdo dočasně mění viditelnost a neobnovuje ji. Tohle zapíše do
        // souboru v %TEMP% kdo a kdy okno ukryl nebo ukázal — najdeme viníka podle času.
        IsVisibleChanged += (_, e) =>
        {
            // The empty catch swallows any I/O failure, so writing the log can never throw out of
            // the visibility handler.
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "vectoredit_visibility.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] IsVisible={e.NewValue}\n{Environment.StackTrace}\n\n");
            }
            catch { }
        };

        // `BuildOptionsBar` looks up the active tool in `ToolDefs` with `First`, which throws if
        // the active tool has no entry there.
        BuildToolbox();
        BuildPanelButtons();
        BuildOptionsBar();
        RefreshRecentMenu();
        SyncViewMenu();
        // Assumes the window's `Content` is a `DockPanel` whose first child is the main `Menu`;
        // any other layout makes these casts throw.
        MenuIcons.Decorate((Menu)(((DockPanel)Content).Children[0]));
        // Both handlers are on the shared tool state. Each tool change discards all options-bar
        // controls and builds new ones, along with their captured local state.
        ToolState.Shared.ToolChanged += () => { BuildOptionsBar(); SyncToolboxChecks(); };
        ToolState.Shared.StyleChanged += () => RefreshPanels();

        // The startup file is opened first, so a blank document is created only if no tab exists
        // afterwards, for example when opening failed. Recovered autosaves are then added as extra
        // tabs.
        Loaded += (_, _) =>
        {
            if (OpenFileOnStartup != null)
                OpenDocumentFile(OpenFileOnStartup);
            if (DocTabs.Items.Count == 0)
                AddDocument(Document.New(AppSettings.Current.DefaultDocWidth, AppSettings.Current.DefaultDocHeight, "Bez názvu"), null);
            if (!SuppressSavePrompt)
            {
                RecoverAutosaves();
                StartAutosaveTimer();
            }
        };
    }

    /// <summary>
    /// `DocTabs` is null-checked so the property can be read before the XAML fields are assigned.
    /// It returns null when no tab is selected or the tab content is not a `DocumentView`.
    /// </summary>
    public DocumentView? CurrentView => (DocTabs?.SelectedItem as TabItem)?.Content as DocumentView;
    public Editor? CurrentEditor => CurrentView?.Editor;

    // --- Autosave ---------------------------------------------------------

    private IEnumerable<Editor> AllEditors() =>
        DocTabs.Items.OfType<TabItem>()
            .Select(t => (t.Content as DocumentView)?.Editor).Where(e => e != null)!;

    private void StartAutosaveTimer()
    {
        // `DispatcherTimer` ticks on the UI thread, so enumerating the tabs inside `AllEditors`
        // touches the controls from their own thread. Each tick passes every open editor to
        // `AutoSave.SaveAll`.
        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        _autosaveTimer.Tick += (_, _) => AutoSave.SaveAll(AllEditors());
        _autosaveTimer.Start();
    }

    private void RecoverAutosaves()
    {
        // Each orphan is a tuple of snapshot path, original file path and title.
        var orphans = AutoSave.FindOrphans();
        if (orphans.Count == 0) return;
        // The dialog shows the original file name when there is one, otherwise the title; for
        // example, an original path ending in `logo.vec` is listed as `logo.vec`.
        var names = orphans.Select(o => !string.IsNullOrEmpty(o.OriginalPath)
            ? Path.GetFileName(o.OriginalPath) : o.Title).ToList();
        var dlg = new RecoveryDialog(names) { Owner = this };
        bool? ok = dlg.ShowDialog();
        // A cancelled or closed dialog yields an empty set, so the loop below deletes every
        // orphan's snapshot.
        var chosen = ok == true ? new HashSet<int>(dlg.SelectedIndices)
                                : new HashSet<int>();
        int recovered = 0;
        for (int i = 0; i < orphans.Count; i++)
        {
            // Indices in `chosen` come from the dialog and refer to positions in `names`, which
            // has the same order as `orphans`.
            var (docPath, originalPath, title) = orphans[i];
            if (chosen.Contains(i))
            {
                try
                {
                    var doc = DocIO.Load(docPath);
                    doc.Title = title;
                    AddDocument(doc, originalPath);
                    // `AddDocument` has just selected the new tab, so `CurrentEditor` here is the
                    // recovered document's editor.
                    CurrentEditor?.MarkDirty();   // obnovený dokument se musí uložit
                    UpdateWindowTitle();          // titulek musí ukazovat na *
                    recovered++;
                }
                catch (Exception ex)
                {
                    // Snímek, který nejde načíst, se nemaže, aby o dokument nikdo nepřišel bez varování.
                    MessageBox.Show(this, $"Dokument „{names[i]}“ nelze obnovit: {ex.Message}\nSnímek zůstává v {docPath}.",
                        "VectorEdit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Skips the deletion below, so the snapshot that failed to load stays on disk.
                    continue;
                }
            }
            // Files of orphans not chosen or loaded are deleted; a failed load keeps its files.
            try { File.Delete(docPath); File.Delete(Path.ChangeExtension(docPath, null) + ".meta.json"); }
            catch { }
        }
        // The count includes only documents that loaded successfully.
        if (recovered > 0)
            StatusHint.Text = $"Obnoveno dokumentů: {recovered}.";
    }

    /// <summary>
    /// Creates the editor, view and tab for a document, selects the tab and wires the canvas and
    /// editor callbacks to the window. A null `filePath` marks a document that has never been
    /// saved.
    /// </summary>
    private void AddDocument(Document doc, string? filePath)
    {
        var editor = new Editor(doc) { FilePath = filePath };
        var view = new DocumentView(editor);
        var tab = new TabItem { Content = view };
        SetTabHeader(tab, editor);
        DocTabs.Items.Add(tab);
        // Selecting the tab before the refresh calls below makes `CurrentEditor` refer to this
        // document when the panels and title are rebuilt.
        DocTabs.SelectedItem = tab;

        // The canvas reports hints through this delegate straight into the status bar.
        view.Canvas.Status = m => StatusHint.Text = m;
        AttachCanvasContextMenu(view.Canvas);
        view.Canvas.ViewChanged = () => UpdateStatusBar();
        // After an artboard resize, the canvas rendering is resynced to the editor's current
        // document and nodes before the status bar is updated.
        view.Canvas.ArtboardResized = () =>
        {
            view.Canvas.SyncRenderDocument(editor.Doc, editor.Doc.Nodes);
            UpdateStatusBar();
        };
        // Every document change refreshes the title, status bar, layers panel and property panels.
        // These handlers capture this `editor`, not whichever editor is current when they fire.
        editor.Changed += () => { UpdateWindowTitle(); UpdateStatusBar(); RefreshLayersPanel(); RefreshPanels(); };
        // Jiný výběr: náhled písma už nesmí vrátit krok, který udělal pro předchozí výběr.
        editor.SelectionChanged += () => { _fontAfter = null; UpdateWindowTitle(); BuildLayersPanel(editor.ActiveLayer); RefreshPanels(); };
        UpdateWindowTitle();

        RefreshPanels();
        // The focus call is queued at `Loaded` priority so it runs after the new view has been
        // laid out and can accept focus.
        RefreshLayersPanel();
        // Klávesové zkratky nástrojů pracují na plátně, ne v panelu Vlastnosti —
        // dokud uživatel neklikne do zvolené spinboxu, musí kláves jít do plátna.
        Dispatcher.BeginInvoke(new Action(() => view.Canvas.Focus()),
            DispatcherPriority.Loaded);
    }

    // --- Options bar -------------------------------------------------------

    private void BuildOptionsBar()
    {
        // Rebuilds the options bar from scratch: a bold title from the tool's tip, then controls
        // chosen by the active tool. Tools without a case get only the title.
        OptionsBar.Children.Clear();
        var t = ToolState.Shared;
        var def = ToolDefs.First(d => d.tool == t.ActiveTool);
        var title = new TextBlock { Text = def.tip + ":", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0) };
        OptionsBar.Children.Add(title);

        switch (t.ActiveTool)
        {
            case Tool.Select:
                // The icon geometry string is passed as-is to `MakePanelIconButton`; the button
                // switches to anchor editing of the current selection.
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M3 3 H8 V8 H3 Z M16 3 H21 V8 H16 Z M3 16 H8 V21 H3 Z M16 16 H21 V21 H16 Z M8 4.9 H16 V6.1 H8 Z M8 17.9 H16 V19.1 H8 Z M4.9 8 H6.1 V16 H4.9 Z M17.9 8 H19.1 V16 H17.9 Z",
                    "Upravit kotvy — zobrazí kotvy a táhla vybraného objektu", EditAnchorsFromSelection));
                AddOptionHint("klik = výběr · Shift = přidat · tažení = posun/rámeček · úchyty = velikost · vně rohu = rotace · dvojklik na text = editace");
                break;

            case Tool.DirectSelect:
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M3 11.3 H21 V12.7 H3 Z M4.5 9.8 A2.2 2.2 0 1 0 4.5 14.2 A2.2 2.2 0 1 0 4.5 9.8 Z M19.5 9.8 A2.2 2.2 0 1 0 19.5 14.2 A2.2 2.2 0 1 0 19.5 9.8 Z M9.7 9.7 H14.3 V14.3 H9.7 Z",
                    "Vybrané kotvy na hladké — vytáhne táhla pro ohýbání", () => SetSelectedAnchorsKind(AnchorType.Smooth)));
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M6 18.5 V7.5 H19 V10 H8.5 V18.5 Z M3.8 3.8 H9.2 V9.2 H3.8 Z",
                    "Vybrané kotvy na rohové — odebere táhla", () => SetSelectedAnchorsKind(AnchorType.Corner)));
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M3 3 H8 V8 H3 Z M16 3 H21 V8 H16 Z M3 16 H8 V21 H3 Z M16 16 H21 V21 H16 Z M8 4.9 H16 V6.1 H8 Z M8 17.9 H16 V19.1 H8 Z M4.9 8 H6.1 V16 H4.9 Z M17.9 8 H19.1 V16 H17.9 Z",
                    "Vybrat všechny kotvy objektu", SelectAllAnchorsOfSelection));
                AddOptionHint("klik na kotvu = výběr · tažení kotvy/táhla = tvar · tažení segmentu = ohnout · dvojklik na kotvu = roh/hladká · Delete = smazat kotvu");
                break;

            case Tool.Pen:
                AddOptionHint("klik = rohová kotva · tažení = hladká · klik na první = uzavřít · Enter = ukončit · klik na segment vybrané cesty = přidat kotvu");
                break;

            case Tool.Pencil:
                // Each numeric option is clamped to its range before being written back to the
                // shared tool state; for example, smoothing accepts 0.5 to 20.
                AddOptionNumber("Vyhlazení", t.PencilTolerance, 0.5, 20, v => t.PencilTolerance = v);
                AddOptionHint("tažením kreslíte od ruky · konec u začátku = uzavřená cesta");
                break;

            case Tool.Scissors:
                AddOptionHint("klik na cestu = rozstřihnout v místě kliku (vybraná cesta má přednost)");
                break;

            case Tool.Rectangle:
                AddOptionNumber("Zaoblení", t.CornerRadius, 0, 200, v => t.CornerRadius = v);
                AddOptionHint("Shift = čtverec · Alt = od středu");
                break;

            case Tool.Ellipse:
                AddOptionHint("Shift = kruh · Alt = od středu");
                break;

            case Tool.Polygon:
                // The value is truncated by the cast, so entering 5.7 sets 5 sides.
                AddOptionNumber("Strany", t.PolygonSides, 3, 20, v => t.PolygonSides = (int)v);
                AddOptionHint("Shift = pravidelný · Alt = od středu");
                break;

            case Tool.Star:
                AddOptionNumber("Cípy", t.StarPoints, 3, 30, v => t.StarPoints = (int)v);
                // The ratio is shown as a percentage: 0.4 is displayed as 40, entering 55 stores
                // 0.55, and the 5–95 clamp keeps the ratio between 0.05 and 0.95.
                AddOptionNumber("Vnitřní %", t.StarInnerRatio * 100, 5, 95, v => t.StarInnerRatio = v / 100);
                break;

            case Tool.Line:
                AddOptionHint("Shift = po 45°");
                break;

            case Tool.Text:
                BuildTextOptions();
                break;

            case Tool.Eyedropper:
                AddOptionHint("klik na objekt = nasát styl (s výběrem: přenést styl na výběr)");
                break;

            case Tool.Gradient:
                // The two radio buttons have no group name but share the same parent panel, so WPF
                // keeps them mutually exclusive.
                var lin = MakeSegment("Lineární", !t.GradientRadial, () => t.GradientRadial = false);
                var rad = MakeSegment("Radiální", t.GradientRadial, () => t.GradientRadial = true);
                var seg = new StackPanel { Orientation = Orientation.Horizontal };
                seg.Children.Add(lin);
                seg.Children.Add(rad);
                OptionsBar.Children.Add(seg);
                AddOptionHint("  tažením přes objekt nastavíte směr přechodu");
                break;

            case Tool.Hand:
                AddOptionHint("tažení = posun plátna (kdykoli: mezerník nebo prostřední tlačítko)");
                break;

            case Tool.Zoom:
                AddOptionHint("klik = přiblížit · Alt+klik = oddálit · Ctrl+kolečko = zoom ke kurzoru");
                break;

            case Tool.ShapeBuilder:
                AddOptionHint("vyberte překrývající se tvary (V) · tažení přes oblasti = sloučit · Alt+klik/tažení = odebrat oblast");
                break;

            case Tool.Artboard:
                // The editor is captured only to fill in initial values; the handlers read
                // `CurrentEditor` again when they run.
                var editor = CurrentEditor;
                var nameBox = new TextBox
                {
                    Width = 110, Height = 24,
                    Text = editor?.Doc.ActiveBoard.Name ?? "",
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Commits only when the name actually differs, so leaving the box unchanged adds
                // no undo step.
                nameBox.LostFocus += (_, _) =>
                {
                    var ed = CurrentEditor;
                    if (ed != null && nameBox.Text != ed.Doc.ActiveBoard.Name)
                        ed.Commit("Přejmenovat plátno", () => ed.Doc.ActiveBoard.Name = nameBox.Text);
                };
                // Enter clears the window's logical focus, which raises the box's `LostFocus`
                // handler that commits the name.
                nameBox.KeyDown += (_, e) => { if (e.Key == Key.Return) { FocusManager.SetFocusedElement(this, null); } };
                OptionsBar.Children.Add(nameBox);
                // With no document open the box shows 0, and `ResizeArtboardTo` then returns
                // without doing anything.
                AddOptionNumber("Š", editor?.Doc.Width ?? 0, 8, 20000, v => ResizeArtboardTo(v, null));
                AddOptionNumber("V", editor?.Doc.Height ?? 0, 8, 20000, v => ResizeArtboardTo(null, v));
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M3 3 H8 V8 H3 Z M16 3 H21 V8 H16 Z M3 16 H8 V21 H3 Z M16 16 H21 V21 H16 Z M8 4.9 H16 V6.1 H8 Z M8 17.9 H16 V19.1 H8 Z M4.9 8 H6.1 V16 H4.9 Z M17.9 8 H19.1 V16 H17.9 Z",
                    "Přizpůsobit plátno obsahu (výběru, jinak všemu)", FitArtboardToContent));
                OptionsBar.Children.Add(MakePanelIconButton(
                    "M9 3 H15 L16 5 H20 V7 H4 V5 H8 Z M5.5 8.5 H18.5 L17.6 20.2 C17.5 21.2 16.7 22 15.7 22 H8.3 C7.3 22 6.5 21.2 6.4 20.2 Z M9.2 10.5 L9.6 19.8 H11 L10.8 10.5 Z M13.2 10.5 L13 19.8 H14.4 L14.8 10.5 Z",
                    "Smazat aktivní plátno (objekty zůstanou)", DeleteArtboard));
                // Falls back to showing 1 artboard when there is no editor.
                AddOptionHint($"pláten: {editor?.Doc.Artboards.Count ?? 1} · klik do plátna = aktivace · tažení v prázdnu = nové plátno · úchyty/hrany = velikost");
                break;
        }
    }

    /// <summary>
    /// A null argument keeps that dimension and both are floored at 8. For example, `(5, null)` on
    /// a 400×300 document gives 8×300. When neither size changes, no undo step is committed.
    /// </summary>
    private void ResizeArtboardTo(double? w, double? h)
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        double newW = Math.Max(8, w ?? ed.Doc.Width);
        double newH = Math.Max(8, h ?? ed.Doc.Height);
        if (Math.Abs(newW - ed.Doc.Width) < 1e-9 && Math.Abs(newH - ed.Doc.Height) < 1e-9) return;
        ed.Commit("Velikost plátna", () => { ed.Doc.Width = newW; ed.Doc.Height = newH; });
        UpdateStatusBar();
    }

    private void EditAnchorsFromSelection()
    {
        var ed = CurrentEditor;
        if (ed == null || !ed.HasSelection)
        {
            StatusHint.Text = "Nejdřív klikněte na objekt.";
            return;
        }
        // Setting the tool raises `ToolChanged`, which rebuilds the options bar before the anchors
        // are selected.
        ToolState.Shared.ActiveTool = Tool.DirectSelect;
        SelectAllAnchorsOfSelection();
    }

    private void SelectAllAnchorsOfSelection()
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        // Descendants are included, so paths inside selected groups are collected as well.
        var paths = ed.SelectedNodes()
            .SelectMany(n => n.SelfAndDescendants()).OfType<PathNode>()
            .ToList();
        if (paths.Count == 0)
        {
            bool hasText = ed.SelectedNodes()
                .SelectMany(n => n.SelfAndDescendants()).OfType<TextNode>()
                .Any();
            StatusHint.Text = hasText
                ? "Text nejdřív převeďte na křivky (Ctrl+Shift+O), pak lze upravovat kotvy."
                : "Vyberte objekt s cestou (obdélník, elipsu, čáru, křivku…).";
            return;
        }
        // Replaces any previous anchor selection. Entries are (node id, subpath index, anchor
        // index); for example, a rectangle with one four-anchor subpath adds (id,0,0) through
        // (id,0,3), giving a count of 4.
        ed.AnchorSelection.Clear();
        int count = 0;
        foreach (var p in paths)
        {
            for (int s = 0; s < p.Path.Subpaths.Count; s++)
            {
                for (int i = 0; i < p.Path.Subpaths[s].Anchors.Count; i++)
                {
                    ed.AnchorSelection.Add((p.Id, s, i));
                    count++;
                }
            }
        }
        // Redraws the canvas so the newly selected anchors become visible.
        CurrentView?.Canvas.InvalidateVisual();
        StatusHint.Text = $"Vybráno kotev: {count} · tažení segmentu = ohnout · ikona Hladká vytáhne táhla · tažení táhla = tvar";
    }

    private void AddOptionHint(string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush, so the colour follows later changes to
        // the `TextDimB` resource.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        OptionsBar.Children.Add(tb);
    }

    /// <summary>
    /// Adds a label and a 46-pixel text box. The value is shown with at most two decimals in the
    /// current culture. Input is parsed after replacing commas with dots, so `1,5` and `1.5` both
    /// give 1.5, then clamped; entering 600 for size gives 500. Unparseable text is ignored.
    /// </summary>
    private void AddOptionNumber(string label, double value, double min, double max, Action<double> apply)
    {
        var lb = new TextBlock { Text = label, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        lb.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        var box = new TextBox
        {
            Width = 46,
            Text = value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture),
            Margin = new Thickness(0, 0, 14, 0)
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                if (double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                    apply(Math.Clamp(v, min, max));
                FocusManager.SetFocusedElement(this, null);
            }
        };
        box.LostFocus += (_, _) =>
        {
            if (double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                apply(Math.Clamp(v, min, max));
        };
        OptionsBar.Children.Add(lb);
        OptionsBar.Children.Add(box);
    }

    /// <summary>
    /// `IsChecked` is set before the `Checked` handler is attached, so the initial state does not
    /// call `onCheck`; only later checks do.
    /// </summary>
    private RadioButton MakeSegment(string text, bool isChecked, Action onCheck)
    {
        var r = new RadioButton
        {
            Style = (Style)FindResource("SegmentRadio"),
            Content = text,
            IsChecked = isChecked,
            Margin = new Thickness(0, 0, 2, 0)
        };
        r.Checked += (_, _) => onCheck();
        return r;
    }

    /// <summary>
    /// Builds the text tool controls: font combo with live preview, size, line spacing, bold and
    /// italic. The controls read their initial values from the shared tool state.
    /// </summary>
    private void BuildTextOptions()
    {
        var t = ToolState.Shared;

        // Písma seřazená podle jména. Ukázka každého v seznamu je vykreslená
        // jeho vlastním fontem — procházení šipkami tak okamžitě ukáže vzhled.
        var fonts = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The sample is taken once, when the bar is built, so a later change of selection does not
        // update it.
        string sample = FontSampleText();

        var fontCombo = new ComboBox
        {
            Width = 230,
            Height = 24,
            ItemsSource = fonts,
            SelectedItem = t.FontFamily,
            Margin = new Thickness(0, 0, 8, 0),
            MaxDropDownHeight = 420,
            ItemTemplate = MakeFontItemTemplate(sample),
            ToolTip = "Písmo — v seznamu vidíš náhled každého fontu; šipkami procházej, na výběru se text přeformátuje živě"
        };

        // Procházení seznamem (šipky i kolečko nad roletkou) přeformátuje VYBRANÝ
        // text na font, na kterém zrovna stojí. Zavření bez výběru vrací původní.
        string? original = t.FontFamily;
        // `active` and `changed` are shared by all the combo's handlers below. A new pair is
        // created each time the bar is rebuilt.
        bool active = false;
        bool changed = false;
        // SelectionChanged previews only after a key press, click or wheel turn inside the open list has
        // set active.
        fontCombo.SelectionChanged += (_, _) => { if (active) PreviewFont(fontCombo.SelectedItem as string); };
        // The mouse wheel counts as browsing only while the list is open; it marks the state and
        // previews the selected font immediately.
        fontCombo.PreviewMouseWheel += (_, e) =>
        {
            if (fontCombo.IsDropDownOpen)
            {
                active = true;
                changed = true;
                PreviewFont(fontCombo.SelectedItem as string);
            }
        };
        // Šipky, klik i kolečko v otevřeném seznamu: náhled na textu a při zavření písmo nástroje.
        fontCombo.PreviewKeyDown += (_, e) => { if (fontCombo.IsDropDownOpen) active = changed = true; };
        fontCombo.PreviewMouseLeftButtonDown += (_, _) => { if (fontCombo.IsDropDownOpen) active = changed = true; };
        // On close, if browsing happened and a font is selected, that font becomes the tool's
        // font. If browsing happened but nothing is selected, the preview is reverted instead.
        // `active` otherwise stays set unless the tool font still equals the font it had when the
        // bar was built.
        fontCombo.DropDownClosed += (_, _) =>
        {
            if (!active) return;
            if (changed)
            {
                if (fontCombo.SelectedItem is string f)
                {
                    t.FontFamily = f;
                    active = false;
                    return;
                }
                RevertFontPreview();
            }
            if (original != null && t.FontFamily == original)
                active = false;
        };
        // While `active` is still set after the list has closed, losing focus or the mouse leaving
        // the combo previews the selected item again.
        fontCombo.LostFocus += (_, _) => { if (active && !fontCombo.IsDropDownOpen) PreviewFont(fontCombo.SelectedItem as string); };
        fontCombo.MouseLeave += (_, _) => { if (active && !fontCombo.IsDropDownOpen) PreviewFont(fontCombo.SelectedItem as string); };
        OptionsBar.Children.Add(fontCombo);

        // Font size is clamped to 4–500.
        AddOptionNumber("Velikost", t.FontSize, 4, 500, v => t.FontSize = v);
        // A line spacing of zero or less is shown as 1.2; entries are clamped to 0.7–3.
        AddOptionNumber("Řádkování ×", t.LineSpacing > 0 ? t.LineSpacing : 1.2, 0.7, 3, v => t.LineSpacing = v);

        var bold = new ToggleButton
        {
            Style = (Style)FindResource("SmallToggle"),
            Content = new TextBlock { Text = "B", FontWeight = FontWeights.Bold },
            IsChecked = t.Bold,
            ToolTip = "Tučné (Ctrl+B)",
            Margin = new Thickness(0, 0, 2, 0)
        };
        // `Click` fires only on user clicks, so the style is pushed to the selection only then,
        // and only when a directly selected node is a `TextNode`.
        bold.Click += (_, _) =>
        {
            t.Bold = bold.IsChecked == true;
            if (CurrentEditor?.SelectedNodes().OfType<TextNode>().Any() == true) ApplyStyleToSelection();
        };
        var italic = new ToggleButton
        {
            Style = (Style)FindResource("SmallToggle"),
            Content = new TextBlock { Text = "I", FontStyle = FontStyles.Italic },
            IsChecked = t.Italic,
            ToolTip = "Kurzíva (Ctrl+I)"
        };
        italic.Click += (_, _) =>
        {
            t.Italic = italic.IsChecked == true;
            if (CurrentEditor?.SelectedNodes().OfType<TextNode>().Any() == true) ApplyStyleToSelection();
        };
        OptionsBar.Children.Add(bold);
        OptionsBar.Children.Add(italic);
    }

    // --- Náhled písem v rozbalovacím seznamu písem ------------------------

    /// <summary>
    /// Ukázkový text pro každý font v seznamu: první neprázdný vybraný text
    /// (nejvýš 22 znaků), jinak ukázka „Ahoj 123".
    /// </summary>
    private string FontSampleText()
    {
        // Searches selected nodes and their descendants for the first text that is not blank after
        // trimming. For example, `"  Hello world  "` becomes `"Hello world"`, and a 30-character
        // text keeps only its first 22 characters.
        string? sel = CurrentEditor?.SelectedNodes()
            .SelectMany(n => n.SelfAndDescendants()).OfType<TextNode>()
            .FirstOrDefault(x => x.Text.Trim().Length > 0)?.Text.Trim();
        if (string.IsNullOrWhiteSpace(sel)) return "Ahoj 123";
        return sel.Length <= 22 ? sel : sel[..22];
    }

    /// <summary>
    /// Šablona položky seznamu: název fontu + ukázkový text vykreslený tím
    /// fontem (viz FontNameConverter) s pevnou velikostí, aby byly ukázky mezi
    /// sebou srovnatelné (font bez tohohle znaku padne na záložní font systému).
    /// </summary>
    private DataTemplate MakeFontItemTemplate(string sample)
    {
        // Each list item is a horizontal panel: the font name in the dim colour, then the sample
        // text drawn in that font.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        // A `Binding` with no path binds to the item itself, which is the font name string.
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        name.SetValue(FrameworkElement.MinWidthProperty, 110.0);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");

        var smpl = new FrameworkElementFactory(typeof(TextBlock));
        // The sample text is fixed when the template is made; only the font family varies from
        // item to item.
        smpl.SetValue(TextBlock.TextProperty, "  —  " + sample);
        smpl.SetValue(TextBlock.FontSizeProperty, 15.0);
        smpl.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The item's name string is turned into the sample's font family through
        // `FontNameConverter`.
        smpl.SetBinding(TextBlock.FontFamilyProperty, new System.Windows.Data.Binding
        {
            Converter = FontNameConverter.Instance
        });

        panel.AppendChild(name);
        panel.AppendChild(smpl);
        // `FrameworkElementFactory` builds the template's visual tree in code.
        return new DataTemplate { VisualTree = panel };
    }
}
