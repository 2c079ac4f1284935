/*
 * Drives the main window through scripted steps and writes a PNG of the rendered window after each
 * one, then shuts the application down with exit code 0 on success or 2 on the first failure. Run
 * captures a single image, optionally after building a sample scene. RunTour builds that scene and
 * then changes the tool, selection, grid, guides, outline mode, pathfinder state and theme, each
 * step building on what the previous one left behind. RunDialogShots shows two dialogs without
 * activating them and captures each one. All ordering relies on dispatcher callbacks at
 * ApplicationIdle priority, so pending layout and rendering finish before each capture.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VectorEdit.Core;
using Style = VectorEdit.Core.Style;

namespace VectorEdit.App;

public static class UiShot
{
    public static void Run(string outputFile, bool demo)
    {
        // The step name is ignored, because fileFor always returns outputFile. Without demo the
        // step does nothing, and the window is captured as it opens.
        RunSteps(new (string, Action<MainWindow>)[] { ("", w => { if (demo) BuildDemoScene(w); }) },
            _ => outputFile);
    }

    /// <summary>Všechny režimy panelu nástrojů na ukázkové scéně — pro recenzi vzhledu.</summary>
    public static void RunTour(string dir)
    {
        Directory.CreateDirectory(dir);
        // Steps run in array order and their effects add up. Later steps look up the nodes
        // "Hvězda" and "Obdélník" created by the first step, so First throws if the first step did
        // not add them, and RunSteps reports that as STEP FAIL with exit code 2.
        RunSteps(new (string, Action<MainWindow>)[]
        {
            ("01_demo_select", w => BuildDemoScene(w)),
            ("02_direct_select", w =>
            {
                ToolState.Shared.ActiveTool = Tool.DirectSelect;
                var ed = w.CurrentView!.Editor;
                var star = ed.Doc.AllNodes().OfType<PathNode>().First(p => p.Name == "Hvězda");
                ed.Select(star.Id);
                // Adds the entries (star.Id, 0, k) for k = 0, 1 and 2 to the anchor selection.
                // RaiseChanged follows, so the view redraws them.
                for (int k = 0; k < 3; k++) ed.AnchorSelection.Add((star.Id, 0, k));
                ed.RaiseChanged();
            }),
            ("03_pen_tool", w => { ToolState.Shared.ActiveTool = Tool.Pen; }),
            ("04_gradient_tool", w =>
            {
                ToolState.Shared.ActiveTool = Tool.Gradient;
                Editor ed = w.CurrentView!.Editor;
                var r = ed.Doc.AllNodes().OfType<PathNode>().First(p => p.Name == "Obdélník");
                ed.Select(r.Id);
            }),
            ("05_text_tool", w => { ToolState.Shared.ActiveTool = Tool.Text; }),
            ("06_grid_guides", w =>
            {
                ToolState.Shared.ActiveTool = Tool.Select;
                // ShowGrid is a global setting, so step 07 switches it off again. The two guides
                // are added to the document itself and remain in the later shots.
                AppSettings.Current.ShowGrid = true;
                var ed = w.CurrentView!.Editor;
                ed.Doc.Guides.Add(new Guide { Horizontal = true, Position = 300 });
                ed.Doc.Guides.Add(new Guide { Horizontal = false, Position = 400 });
                ed.RaiseChanged();
            }),
            ("07_outline_mode", w =>
            {
                AppSettings.Current.ShowGrid = false;
                // Outline mode is a canvas property that RaiseChanged does not touch, so an
                // explicit InvalidateVisual forces the redraw. Step 08 switches it back off.
                w.CurrentView!.Canvas.OutlineMode = true;
                w.CurrentView.Canvas.InvalidateVisual();
            }),
            ("08_pathfinder_union", w =>
            {
                w.CurrentView!.Canvas.OutlineMode = false;
                var ed = w.CurrentView.Editor;
                var star = ed.Doc.AllNodes().OfType<PathNode>().First(p => p.Name == "Hvězda");
                var rect = ed.Doc.AllNodes().OfType<PathNode>().First(p => p.Name == "Obdélník");
                ed.SelectMany(new[] { rect.Id, star.Id });
                ed.ApplyBoolOp(BoolOp.Union);
            }),
            ("09_undo_layers", w =>
            {
                // Po sjednocení se vracíme zpět a vracíme výběr — dokládá funkci vrstev/undo.
                var ed = w.CurrentView!.Editor;
                // Reverts the union from step 08, so the separate rectangle and star appear again,
                // and then the whole document is selected.
                ed.Undo();
                ed.SelectAll();
            }),
            // Světlé téma — totéž rozhraní.
            ("10_light_theme", w =>
            {
                // The light theme is applied globally. When the steps are exhausted, RunSteps
                // reapplies AppSettings.Current.Theme before shutting down.
                Theming.Apply(AppTheme.Light);
                w.CurrentView!.Canvas.InvalidateVisual();
            })
        }, name => Path.Combine(dir, name + ".png"));
    }

    /// <summary>Snímky vlastních dialogů (aktualizace, licence) — pro recenzi vzhledu.
    /// Dialogy se otevřou nemodálně; po vykreslení se zachytí a program se ukončí.</summary>
    public static void RunDialogShots(string dir)
    {
        Directory.CreateDirectory(dir);
        // Both dialogs open at the screen origin, without activation and without a taskbar entry,
        // so the capture does not take focus from other windows.
        var license = new LicenseDialog { WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0, Top = 0, ShowActivated = false, ShowInTaskbar = false };
        var update = new UpdateDialog(new UpdateService(), new UpdateInfo
        {
            Version = "9.9.9", Changelog = "• Ukázková položka changelogu\n• Druhá položka s delším popisem chování",
            Mandatory = false
        }) { WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0, Top = 0, ShowActivated = false, ShowInTaskbar = false };
        license.Show();
        update.Show();
        // At ApplicationIdle priority the callback runs after the pending layout and render work
        // for both shown dialogs. Any exception from either capture writes to stderr and exits
        // with code 2.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                Snapshot(license, Path.Combine(dir, "license_dialog.png"));
                Snapshot(update, Path.Combine(dir, "update_dialog.png"));
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SHOT FAIL (dialogs): " + ex.Message);
                Application.Current.Shutdown(2);
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Next is a local function that chains the steps. It runs one action, then queues a second
    /// idle callback that takes the snapshot and calls Next again. Each capture therefore sees the
    /// rendered result of its own action, and the captured index advances exactly once per step.
    /// </summary>
    private static void RunSteps((string Name, Action<MainWindow> Act)[] steps, Func<string, string> fileFor)
    {
        // A fixed 1600 × 950 window at 0,0 in Normal state gives every shot the same size, because
        // the Width and Height values take effect.
        var win = new MainWindow { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0, Top = 0, Width = 1600, Height = 950, ShowActivated = false };
        win.SuppressSavePrompt = true; // skriptovaný režim — žádná nativní dialogová okna
        Application.Current.MainWindow = win;
        win.Show();
        int index = 0;
        // The first step is deferred until the shown window has gone idle.
        win.Dispatcher.BeginInvoke(new Action(Next), DispatcherPriority.ApplicationIdle);

        void Next()
        {
            if (index >= steps.Length)
            {
                Theming.Apply(AppSettings.Current.Theme); // vrátí téma podle nastavení
                Application.Current.Shutdown(0);
                return;
            }
            var (name, act) = steps[index++];
            try
            {
                act(win);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Next is called only after a snapshot succeeds, so a failed capture stops the
                    // chain instead of moving on to the next step.
                    try { Snapshot(win, fileFor(name)); Next(); }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("SHOT FAIL (" + name + "): " + ex.Message);
                        Application.Current.Shutdown(2);
                    }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("STEP FAIL (" + name + "): " + ex.Message);
                Application.Current.Shutdown(2);
            }
        }
    }

    private static void Snapshot(Window win, string file)
    {
        // The bitmap size is the window's actual size rounded up, so 1600.4 becomes 1601. At 96
        // DPI one device-independent unit maps to one pixel, so the image has the window's logical
        // size whatever the display scaling.
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(win.ActualWidth), (int)Math.Ceiling(win.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        rtb.Render(win);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        // The file path is resolved to a full path first, so a bare file name gets its directory
        // from the current working directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var fs = File.Create(file);
        enc.Save(fs);
        Console.WriteLine("SHOT: " + file);
    }

    /// <summary>
    /// Returns silently when no view is open. Otherwise it appends five nodes to the first layer,
    /// selects the rectangle, raises a change and zooms the canvas to fit. Each shape stores both
    /// its built Path and matching ShapeParams with the same box, so both describe the same
    /// geometry.
    /// </summary>
    private static void BuildDemoScene(MainWindow win)
    {
        var view = win.CurrentView;
        if (view is null) return;
        var ed = view.Editor;
        var doc = ed.Doc;

        var rect = new PathNode
        {
            Id = doc.TakeId(), Name = "Obdélník",
            Path = Shapes.Rectangle(new RectD(60, 60, 220, 150), 18),
            Shape = new ShapeParams { Kind = ShapeKind.Rectangle, Box = new RectD(60, 60, 220, 150), CornerRadius = 18 },
            Style = new Style { Fill = Paint.Linear(new Rgba(64, 158, 255), new Rgba(160, 60, 220)), Stroke = Paint.Solid(new Rgba(30, 30, 40)),
                StrokeStyle = new StrokeStyle { Width = 3 } }
        };

        var star = new PathNode
        {
            Id = doc.TakeId(), Name = "Hvězda",
            Path = Shapes.Star(new RectD(340, 50, 180, 180), 5, 0.45),
            Shape = new ShapeParams { Kind = ShapeKind.Star, Box = new RectD(340, 50, 180, 180), Sides = 5, InnerRatio = 0.45 },
            Style = new Style { Fill = Paint.Solid(new Rgba(255, 200, 40)), Stroke = Paint.Solid(new Rgba(200, 120, 0)),
                StrokeStyle = new StrokeStyle { Width = 2 } }
        };

        var ell = new PathNode
        {
            Id = doc.TakeId(), Name = "Elipsa",
            Path = Shapes.Ellipse(new RectD(120, 260, 260, 160)),
            Shape = new ShapeParams { Kind = ShapeKind.Ellipse, Box = new RectD(120, 260, 260, 160) },
            Opacity = 0.85,
            Style = new Style { Fill = Paint.Radial(new Rgba(120, 220, 160), new Rgba(20, 110, 70)), Stroke = Paint.None() }
        };

        var line = new PathNode
        {
            Id = doc.TakeId(), Name = "Čára",
            Path = Shapes.Line(new Vec2(420, 300), new Vec2(700, 380)),
            Shape = new ShapeParams { Kind = ShapeKind.Line, LineStart = new Vec2(420, 300), LineEnd = new Vec2(700, 380) },
            Style = new Style { Fill = Paint.None(), Stroke = Paint.Solid(new Rgba(230, 80, 90)),
                StrokeStyle = new StrokeStyle { Width = 4, Dashes = { 10, 6 }, Cap = LineCap.Round } }
        };

        var text = new TextNode
        {
            Id = doc.TakeId(), Name = "VectorEdit",
            Text = "VectorEdit — vektorový editor", Pos = new Vec2(60, 470),
            FontSize = 34, Bold = true, Fill = Paint.Solid(new Rgba(40, 40, 55))
        };

        // The document must already have at least one layer; Layers[0] throws otherwise.
        doc.Layers[0].Nodes.Add(rect);
        doc.Layers[0].Nodes.Add(star);
        doc.Layers[0].Nodes.Add(ell);
        doc.Layers[0].Nodes.Add(line);
        doc.Layers[0].Nodes.Add(text);

        ed.Select(rect.Id);
        ed.RaiseChanged();
        view.Canvas.ZoomToFit();
    }
}
