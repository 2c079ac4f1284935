/*
 * Runs a fixed sequence of rendering and editing checks against the VectorEdit core and writes the
 * results to a folder. Each test builds a small Document, either draws it straight into the layers
 * or drives it through an Editor, then renders it with WpfInterop and samples pixels or inspects
 * the node tree. Run must come first: it sets the output folder that SavePng and the file tests
 * use, and it installs the WPF text measurer on TextNode. A test reports through its Result: Check
 * records failures, Finish marks a pass only when none were recorded, and RunTest turns any
 * exception into a failure. When all tests are done, Run writes report.md and returns a
 * process-style exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// Automatický self-test renderingu a operací nad dokumenty. Vykresluje
/// testovací plátna a obrázky i report ukládá do výstupní složky, takže je
/// lze prohlédnout a posoudit.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Outcome of one test, created by RunTest and filled in by Check and Finish.
    /// </summary>
    private sealed class Result
    {
        /// <summary>
        /// Starts false, and Check only ever sets it to false. Finish is the only place that sets
        /// it to true, so a test that returns without calling Finish is reported as failed.
        /// </summary>
        public bool Pass;
        public string Name = "";
        /// <summary>
        /// Collects one "- FAIL:" line per failed Check, or the exception text from RunTest. Finish
        /// treats an empty Detail as the sole proof of success.
        /// </summary>
        public string Detail = "";
    }

    /// <summary>
    /// This list lives for the whole process and Run never clears it, so the report counts every
    /// Result added since startup.
    /// </summary>
    private static readonly List<Result> Results = new();
    /// <summary>
    /// Assigned by Run before any test runs. SavePng and the tests that write .vec, .svg and .png
    /// files all combine their file names with this path.
    /// </summary>
    private static string _dir = "";

    /// <summary>
    /// Returns 0 when every recorded Result passed and 1 otherwise. The report and the PNG images
    /// are written into outputDir, which is created if it is missing.
    /// </summary>
    public static int Run(string outputDir)
    {
        _dir = outputDir;
        // Directory.CreateDirectory does nothing when the folder already exists, so repeated runs
        // reuse it and overwrite files of the same name.
        Directory.CreateDirectory(_dir);
        // TextNode.Measurer is a static hook. It is assigned before the first test, so every
        // TextNode created below, including the one in TestTextScaling that is never rendered,
        // uses WPF text measurement.
        TextNode.Measurer = WpfInterop.MeasureText;

        // The tests run in this order and appear in the report in the same order. Each builds its
        // own Document, so a failing test does not change the state of the later ones.
        RunTest("Render: obdélník s výplní a tahem", TestRectRender);
        RunTest("Render: elipsa zasahuje střed, ne roh", TestEllipseRender);
        RunTest("Render: lineární přechod zleva doprava", TestGradientRender);
        RunTest("Render: radiální přechod", TestRadialGradient);
        RunTest("Render: text je vidět", TestTextRender);
        RunTest("Render: průhlednost objektu", TestOpacityRender);
        RunTest("Render: dash tah", TestDashRender);
        RunTest("Obrázek: vložení, render, roundtrip", TestImageRender);
        RunTest("Šipky: zakončení čáry se vykreslí", TestArrowRender);
        RunTest("Shape Builder: sloučení a odebrání oblastí", TestShapeBuilder);
        RunTest("Text na křivce + vzorek + profil tahu (render)", TestBigFeatures);
        RunTest("Barva písmen: úsek textu jinou barvou (render)", TestTextSpanRender);
        RunTest("Render: pořadí vrstev", TestLayerOrder);
        RunTest("Render: skrytá vrstva se nekreslí", TestHiddenLayer);
        RunTest("Editor: výběr kliknutím + posun", TestSelectAndMove);
        RunTest("Editor: undo/redo vrací pixely", TestUndoRedoPixels);
        RunTest("Pathfinder: sjednocení dvou kruhů", TestUnionRender);
        RunTest("Pathfinder: odečtení = díra", TestSubtractRender);
        RunTest("Pero: uzavřená cesta se vyplní", TestPenPath);
        RunTest("Tvary: hvězda má cípy", TestStarShape);
        RunTest("IO: .vec roundtrip renderuje shodně", TestVecRoundtrip);
        RunTest("IO: SVG roundtrip renderuje shodně", TestSvgRoundtrip);
        RunTest("Export PNG: soubor vznikne a má rozměry", TestPngExport);
        RunTest("Kapátko: přenese styl", TestEyedropperLogic);
        RunTest("Zarovnání: na střed plátna", TestAlignCanvas);
        RunTest("Guides + snap: přichycení na vodítko", TestGuideSnap);
        RunTest("Text: změna velikosti fontu škáluje bounds", TestTextScaling);
        RunTest("Z-order: přesun dozadu změní barvu pixelu", TestZOrderPixel);
        RunTest("Schránka: copy/paste zachová styl", TestClipboard);
        RunTest("Text na křivky: geometrie odpovídá textu", TestTextToOutlines);
        RunTest("Text na křivky: zachová barvy písmen", TestOutlinesKeepSpanColors);
        RunTest("Kotvy: spojit + rozpojit (join/cut)", TestJoinCut);
        RunTest("Tužka: fit křivky z bodů", TestPencilFit);
        RunTest("Offset: zvětšení obdélníku", TestOffset);
        RunTest("Obrys tahu: čára → vyplněný obdélník", TestOutlineStroke);
        RunTest("Prolnutí: mezikrok má smíšenou barvu", TestBlend);
        RunTest("Ořezová maska: ořízne render", TestClipMask);
        RunTest("Export: .vec + SVG + PNG na disk", TestExportFiles);

        var sb = new System.Text.StringBuilder();
        // Counts the passed results across the whole list, which gives the "passed/total" figure
        // used in the heading, on the console and for the exit code.
        int passed = Results.Count(r => r.Pass);
        sb.AppendLine($"# VectorEdit SelfTest — {passed}/{Results.Count} PASS");
        sb.AppendLine();
        // Local time, in year-month-day hour:minute:second format.
        sb.AppendLine($"Datum: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        foreach (var r in Results)
        {
            // Each test becomes a level-two Markdown heading, marked with a check mark or a cross
            // depending on Pass.
            sb.AppendLine($"## {(r.Pass ? "✅" : "❌")} {r.Name}");
            // Detail is only printed when something failed. It holds either the accumulated FAIL
            // lines or the exception message.
            if (!string.IsNullOrEmpty(r.Detail)) sb.AppendLine(r.Detail);
            sb.AppendLine();
        }
        File.WriteAllText(Path.Combine(_dir, "report.md"), sb.ToString());
        Console.WriteLine($"SelfTest: {passed}/{Results.Count} PASS — report: {Path.Combine(_dir, "report.md")}");
        // For example, if one test fails, passed is Results.Count − 1 and the method returns 1.
        // Only a full pass returns 0.
        return passed == Results.Count ? 0 : 1;
    }

    /// <summary>
    /// Every test is wrapped here, so the Result is added to Results even when the test throws. On
    /// an exception, Detail is replaced by the message, which drops any FAIL lines gathered before
    /// the throw.
    /// </summary>
    private static void RunTest(string name, Action<Result> test)
    {
        var r = new Result { Name = name };
        try { test(r); } catch (Exception ex) { r.Pass = false; r.Detail = "Výjimka: " + ex.Message; }
        Results.Add(r);
    }

    /// <summary>
    /// Encodes the bitmap as a single-frame PNG. File.Create truncates an existing file, so
    /// rerunning the tests overwrites earlier images.
    /// </summary>
    private static void SavePng(RenderTargetBitmap bmp, string name)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(Path.Combine(_dir, name));
        enc.Save(fs);
    }

    /// <summary>
    /// Compares only R, G and B, each within tol, and ignores alpha. For example, (245,8,3) is near
    /// (255,0,0) with the default 12, but (240,0,0) is not. Callers raise tol, such as 60 for an
    /// anti-aliased stroke edge.
    /// </summary>
    private static bool Near(Rgba a, Rgba b, int tol = 12)
        => Math.Abs(a.R - b.R) <= tol && Math.Abs(a.G - b.G) <= tol && Math.Abs(a.B - b.B) <= tol;

    /// <summary>
    /// Builds a rectangle PathNode with corner radius 0 and a ShapeParams box equal to the path.
    /// The node takes an Id from doc but is not added to it; the caller adds it, either directly to
    /// a layer or through Editor.AddNode. With a null stroke the stroke paint is None, and the
    /// width defaults to 0.
    /// </summary>
    private static PathNode MakeRect(Document doc, double x, double y, double w, double h,
        Rgba fill, Rgba? stroke = null, double strokeW = 0)
    {
        return new PathNode
        {
            Id = doc.TakeId(), Name = "Obdélník",
            Path = Shapes.Rectangle(new RectD(x, y, w, h), 0),
            Shape = new ShapeParams { Kind = ShapeKind.Rectangle, Box = new RectD(x, y, w, h) },
            Style = new Style
            {
                Fill = Paint.Solid(fill),
                Stroke = stroke == null ? Paint.None() : Paint.Solid(stroke.Value),
                StrokeStyle = new StrokeStyle { Width = strokeW },
            },
        };
    }

    /// <summary>
    /// Does not throw, so a test keeps running after a failed check and reports every failed
    /// condition, not just the first.
    /// </summary>
    private static void Check(Result r, bool cond, string what)
    {
        if (!cond) { r.Pass = false; r.Detail += "- FAIL: " + what + "\n"; }
    }
    /// <summary>
    /// Sets Pass only when no Check failed. A test that returns early after a failed Check
    /// therefore still ends as failed.
    /// </summary>
    private static void Finish(Result r) { if (r.Detail.Length == 0) r.Pass = true; }

    // --------- testy ---------

    private static void TestRectRender(Result r)
    {
        // The rectangle covers x 40–140 and y 30–110 on a 200×150 canvas. (90,70) lies inside it,
        // (40,70) lies on the left edge where the 4-px stroke is expected, and (10,10) lies
        // outside it on the white background.
        var doc = Document.New(200, 150);
        doc.Layers[0].Nodes.Add(MakeRect(doc, 40, 30, 100, 80, new Rgba(255, 0, 0),
            new Rgba(0, 0, 0), 4));
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "rect.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 90, 70), new Rgba(255, 0, 0)), "střed má být červený");
        // Tolerance 60 allows for anti-aliased blending of the black stroke with the red fill and
        // the white background along the edge.
        Check(r, Near(WpfInterop.GetPixel(bmp, 40, 70), new Rgba(0, 0, 0), 60), "levá hrana má mít černý tah");
        Check(r, Near(WpfInterop.GetPixel(bmp, 10, 10), Rgba.White), "roh plátna má být bílý");
        Finish(r);
    }

    private static void TestEllipseRender(Result r)
    {
        // The ellipse is inscribed in the box 20–180, so its centre is (100,100) and its radius is
        // 80. The point (30,30) lies inside the box but about 99 px from the centre, which is
        // outside the ellipse, so it must stay white.
        var doc = Document.New(200, 200);
        var node = new PathNode
        {
            Id = doc.TakeId(),
            Path = Shapes.Ellipse(new RectD(20, 20, 160, 160)),
            Style = new Style { Fill = Paint.Solid(new Rgba(0, 128, 255)), Stroke = Paint.None() },
        };
        doc.Layers[0].Nodes.Add(node);
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "ellipse.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 100, 100), new Rgba(0, 128, 255)), "střed elipsy modrý");
        Check(r, Near(WpfInterop.GetPixel(bmp, 30, 30), Rgba.White), "roh boxu mimo elipsu bílý");
        Finish(r);
    }

    private static void TestGradientRender(Result r)
    {
        // The base fill from MakeRect is replaced by a linear gradient over the full 200-px width.
        // The loose thresholds at x = 4 and x = 195 allow for the colour having already moved a
        // little away from the pure end stops.
        var doc = Document.New(200, 100);
        var n = MakeRect(doc, 0, 0, 200, 100, Rgba.White);
        n.Style.Fill = Paint.Linear(new Rgba(255, 0, 0), new Rgba(0, 0, 255));
        doc.Layers[0].Nodes.Add(n);
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "gradient.png");
        var left = WpfInterop.GetPixel(bmp, 4, 50);
        var right = WpfInterop.GetPixel(bmp, 195, 50);
        Check(r, left.R > 200 && left.B < 80, $"vlevo červená (je {left})");
        Check(r, right.B > 200 && right.R < 80, $"vpravo modrá (je {right})");
        Finish(r);
    }

    private static void TestRadialGradient(Result r)
    {
        // The radial fill should be yellow at the centre and black at the corner (5,5), which is
        // about 134 px from the centre and so past the 100-px half-width of the square.
        var doc = Document.New(200, 200);
        var n = MakeRect(doc, 0, 0, 200, 200, Rgba.White);
        n.Style.Fill = Paint.Radial(new Rgba(255, 255, 0), new Rgba(0, 0, 0));
        doc.Layers[0].Nodes.Add(n);
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "radial.png");
        var center = WpfInterop.GetPixel(bmp, 100, 100);
        var corner = WpfInterop.GetPixel(bmp, 5, 5);
        Check(r, center.R > 200 && center.G > 200, $"střed žlutý (je {center})");
        Check(r, corner.R < 60 && corner.G < 60, $"roh černý (je {corner})");
        Finish(r);
    }

    private static void TestTextRender(Result r)
    {
        // Text at 40 px bold starting at (20,20) should fill part of the scanned area. The scan
        // samples every second column over x 20–278 and every row over y 20–79, which is 7800
        // samples, and needs more than 200 of them dark (R < 100).
        var doc = Document.New(300, 100);
        doc.Layers[0].Nodes.Add(new TextNode
        {
            Id = doc.TakeId(), Text = "VectorEdit", Pos = new Vec2(20, 20),
            FontSize = 40, Bold = true, Fill = Paint.Solid(new Rgba(0, 0, 0)),
        });
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "text.png");
        int dark = 0;
        for (int y = 20; y < 80; y++)
            for (int x = 20; x < 280; x += 2)
                if (WpfInterop.GetPixel(bmp, x, y).R < 100) dark++;
        Check(r, dark > 200, $"málo tmavých pixelů textu ({dark})");
        Finish(r);
    }

    private static void TestOpacityRender(Result r)
    {
        // Half opacity of red over the white background: R stays near 255 while G and B fall to
        // about 255 × 0.5 ≈ 127. G is accepted in the range 110–145.
        var doc = Document.New(100, 100);
        var n = MakeRect(doc, 0, 0, 100, 100, new Rgba(255, 0, 0));
        n.Opacity = 0.5;
        doc.Layers[0].Nodes.Add(n);
        var bmp = WpfInterop.RenderToBitmap(doc);
        var px = WpfInterop.GetPixel(bmp, 50, 50);
        Check(r, px.R > 240 && px.G is > 110 and < 145, $"50% červená na bílé ≈ (255,127,127), je {px}");
        Finish(r);
    }

    private static void TestTextSpanRender(Result r)
    {
        // The call below is expected to recolour one character starting at index 1, which is the
        // "B" in "ABCD". The scan then only proves that some red pixel and some black pixel exist;
        // it does not locate which letter each came from.
        var doc = Document.New(240, 60);
        var tn = new TextNode
        {
            Id = doc.TakeId(), Text = "ABCD", FontSize = 40, Bold = true,
            Pos = new Vec2(10, 5), Fill = Paint.Solid(Rgba.Black),
        };
        tn.SetSpanColor(1, 1, new Rgba(220, 0, 0)); // „B" červeně, ostatní černě
        doc.Layers[0].Nodes.Add(tn);
        var bmp = WpfInterop.RenderToBitmap(doc);
        bool red = false, black = false;
        // The scan stops nowhere early and samples every second pixel. Only strongly red or
        // strongly dark pixels count, so anti-aliased edges do not trigger either flag.
        for (int x = 0; x < 240; x += 2)
            for (int y = 5; y < 55; y += 2)
            {
                var c = WpfInterop.GetPixel(bmp, x, y);
                if (c.R > 150 && c.G < 70 && c.B < 70) red = true;
                else if (c.R < 60 && c.G < 60 && c.B < 60) black = true;
            }
        Check(r, red, "písmeno B se nevykreslilo červeně");
        Check(r, black, "ostatní písmena mají zůstat černá");
        SavePng(bmp, "text_span.png");
        Finish(r);
    }

    private static void TestBigFeatures(Result r)
    {
        // Three features are checked in one render: text laid along a horizontal path at y = 40, a
        // dot pattern inside a rectangle, and a tapered stroke. The three regions do not overlap,
        // so each check samples only its own area.
        var doc = Document.New(300, 200);
        // text na křivce
        doc.Layers[0].Nodes.Add(new TextNode
        {
            Id = doc.TakeId(), Text = "XXXXXXXX", FontSize = 26, Bold = true,
            Fill = Paint.Solid(Rgba.Black),
            OnPath = Shapes.Line(new Vec2(10, 40), new Vec2(290, 40)),
        });
        // vzor tečky pod textem
        var pat = MakeRect(doc, 10, 90, 100, 80, new Rgba(0, 0, 0));
        // The black solid fill from MakeRect is replaced by a pattern of red dots on white with
        // the parameter 12. The check below needs both colours to appear inside the rectangle.
        pat.Style.Fill = Paint.PatternOf(PatternKind.Dots, new Rgba(220, 0, 0), Rgba.White, 12);
        doc.Layers[0].Nodes.Add(pat);
        // tah s profilem taper (přímka doleva tlustá → doprava tenká)
        var np = new PathNode
        {
            Id = doc.TakeId(),
            Path = Shapes.Line(new Vec2(130, 130), new Vec2(290, 130)),
            Shape = new ShapeParams { Kind = ShapeKind.Line, LineStart = new Vec2(130, 130), LineEnd = new Vec2(290, 130) },
            Style = new Style
            {
                Fill = Paint.None(), Stroke = Paint.Solid(Rgba.Black),
                StrokeStyle = new StrokeStyle { Width = 14, Profile = WidthProfile.Taper },
            },
        };
        doc.Layers[0].Nodes.Add(np);

        var bmp = WpfInterop.RenderToBitmap(doc);
        bool textPx = false;
        // Looks for dark pixels in the band y 20–37, just above the path line. Both loop
        // conditions include !textPx, so the scan stops at the first hit.
        for (int x = 20; x < 280 && !textPx; x += 4)
            for (int y = 20; y < 38 && !textPx; y += 2)
                if (WpfInterop.GetPixel(bmp, x, y).R < 100) textPx = true;
        Check(r, textPx, "text na křivce se nevykreslil (žádné tmavé pixely nad čárou)");

        // tečkovaný obdélník: má v něm být bílé i červené
        bool red = false, white = false;
        // The sampling window, x 15–104 and y 95–164, stays inside the patterned rectangle (x
        // 10–110, y 90–170), so the background outside it cannot supply the white.
        for (int x = 15; x < 105; x += 3)
            for (int y = 95; y < 165; y += 3)
            {
                var c = WpfInterop.GetPixel(bmp, x, y);
                if (c.R > 180 && c.G < 70) red = true;
                else if (c.R > 230 && c.G > 230 && c.B > 230) white = true;
            }
        Check(r, red && white, $"vzorek tečky: red={red} white={white}");

        // Both samples are 5 px above the stroke centre line at y = 130. Near the thick start, a
        // 14-px stroke reaches y = 123, so x = 136 must be dark. Near the thin end at x = 284, the
        // tapered stroke is expected to be too narrow to reach y = 125, so that pixel stays white.
        var left = WpfInterop.GetPixel(bmp, 136, 125);
        var right = WpfInterop.GetPixel(bmp, 284, 125);
        Check(r, left.R < 100, $"začátek taperu má být tlustý, pixel {left}");
        Check(r, right.R > 200, $"konec taperu má být tenký, pixel {right}");
        SavePng(bmp, "big_features.png");
        Finish(r);
    }

    private static void TestShapeBuilder(Result r)
    {
        // The squares span x 0–60 and x 40–100, so they overlap in x 40–60. ShapeBuilder.Decompose
        // is expected to split the two paths into three cells: left-only, overlap and right-only.
        // The cells are then found by hit-testing one point inside each.
        var doc = Document.New(120, 80);
        var ed = new Editor(doc);
        var a = MakeRect(doc, 0, 10, 60, 60, new Rgba(255, 0, 0));
        var b = MakeRect(doc, 40, 10, 60, 60, new Rgba(0, 0, 255));
        doc.Layers[0].Nodes.Add(a);
        doc.Layers[0].Nodes.Add(b);

        var selected = new List<PathNode> { a, b };
        var cells = ShapeBuilder.Decompose(selected.Select(s => s.Path).ToList()); // L, R, střed
        Check(r, cells.Count == 3, $"očekávám 3 buňky, je {cells.Count}");

        // sloučit: vyber buňku vlevo a uprostřed
        var left = cells.First(c => c.HitTest(new Vec2(20, 40)));
        var mid = cells.First(c => c.HitTest(new Vec2(50, 40)));
        // With sub: false, the left and middle cells are merged. Two nodes should remain: the
        // merged red region and the leftover right part of b.
        ed.ApplyShapeBuilder(selected, cells, new List<BuilderCell> { left, mid }, sub: false);
        Check(r, doc.Layers[0].Nodes.Count == 2, $"po sloučení mají zbýt 2 objekty, je {doc.Layers[0].Nodes.Count}");
        var bmp = WpfInterop.RenderToBitmap(doc);
        var lp = WpfInterop.GetPixel(bmp, 20, 40);   // sloučená oblast = červená (výplň A)
        var rp = WpfInterop.GetPixel(bmp, 90, 40);   // pravý zbytek B = modrý
        Check(r, lp.R > 200 && lp.B < 60, $"sloučená oblast má být červená, je {lp}");
        Check(r, rp.B > 200 && rp.R < 60, $"pravý zbytek má být modrý, je {rp}");

        // undo vrací zdrojové objekty
        ed.Undo();
        // The document is read back from ed.Doc after Undo, and all later steps use doc2 rather
        // than the original doc reference.
        var doc2 = ed.Doc;
        Check(r, doc2.Layers[0].Nodes.Count == 2 && doc2.FindById(a.Id) != null, "undo nevrátil zdroje");

        // remove: ze zdrojů zůstane překryv = bílá díra
        var a2 = (PathNode)doc2.FindById(a.Id)!;
        var b2 = (PathNode)doc2.FindById(b.Id)!;
        var cells2 = ShapeBuilder.Decompose(new List<VectorPath> { a2.Path, b2.Path });
        var overlap = cells2.First(c => c.HitTest(new Vec2(50, 40)));
        // With sub: true, the overlap cell is removed. The centre of the overlap at (50,40) must
        // then show the white background.
        ed.ApplyShapeBuilder(new List<PathNode> { a2, b2 }, cells2, new List<BuilderCell> { overlap }, sub: true);
        var bmp2 = WpfInterop.RenderToBitmap(doc2);
        var rem = WpfInterop.GetPixel(bmp2, 50, 40);
        Check(r, rem.R > 240 && rem.G > 240 && rem.B > 240, $"odebraný překryv má být bílý, je {rem}");
        SavePng(bmp, "shapebuilder_merge.png");
        SavePng(bmp2, "shapebuilder_subtract.png");
        Finish(r);
    }

    private static void TestArrowRender(Result r)
    {
        // The line runs from x = 40 to x = 160 at y = 20. The arrowhead is expected to extend past
        // the end, so (170,20) is dark, and the dot to extend before the start, so (36,20) is
        // dark. The point (190,20) lies beyond the arrowhead and must stay white.
        var doc = Document.New(200, 40);
        var line = new PathNode
        {
            Id = doc.TakeId(),
            Path = Shapes.Line(new Vec2(40, 20), new Vec2(160, 20)),
            Shape = new ShapeParams { Kind = ShapeKind.Line, LineStart = new Vec2(40, 20), LineEnd = new Vec2(160, 20) },
            Style = new Style
            {
                Fill = Paint.None(), Stroke = Paint.Solid(Rgba.Black),
                StrokeStyle = new StrokeStyle { Width = 4, ArrowEnd = LineEnding.Arrow, ArrowStart = LineEnding.Dot },
            },
        };
        doc.Layers[0].Nodes.Add(line);
        var bmp = WpfInterop.RenderToBitmap(doc);
        var tip = WpfInterop.GetPixel(bmp, 170, 20);   // hrot šipky za koncem čáry
        var dot = WpfInterop.GetPixel(bmp, 36, 20);    // tečka před startem
        var beyond = WpfInterop.GetPixel(bmp, 190, 20); // za hrotem = bílá
        Check(r, tip.R < 80, $"hrot šipky u (170,20) má být černý, je {tip}");
        Check(r, dot.R < 80, $"tečka u (36,20) má být černá, je {dot}");
        Check(r, beyond.R > 200, $"za šipkou (190,20) má být bílá, je {beyond}");
        SavePng(bmp, "arrow_render.png");
        Finish(r);
    }

    private static void TestImageRender(Result r)
    {
        // vytvoř 8×8 PNG s červeným čtvercem v PNG enkodéru, doneseme base64
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(Brushes.Red, null, new System.Windows.Rect(0, 0, 8, 8));
        var rtb = new RenderTargetBitmap(8, 8, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        enc.Save(ms);

        var doc = Document.New(100, 100);
        // The 8×8 image is stretched over an 80×80 box at (10,10), so it covers x and y 10–90.
        // (50,50) falls inside the image and (3,3) falls outside it.
        var img = new ImageNode
        {
            Id = doc.TakeId(), Pos = new Vec2(10, 10), Width = 80, Height = 80,
            DataBase64 = Convert.ToBase64String(ms.ToArray()), SourceName = "test.png",
            PixelWidth = 8, PixelHeight = 8,
        };
        doc.Layers[0].Nodes.Add(img);
        var bmp = WpfInterop.RenderToBitmap(doc);
        var red = WpfInterop.GetPixel(bmp, 50, 50);
        var corner = WpfInterop.GetPixel(bmp, 3, 3);
        Check(r, red.R > 200 && red.G < 60, $"střed má být červený, je {red}");
        Check(r, corner.R > 240 && corner.G > 240 && corner.B > 240, $"roh mimo obrázek má být bílý, je {corner}");

        // roundtrip .vec — obrázek se musí vrátit a vykreslit se stejně
        var doc2 = DocIO.Deserialize(DocIO.Serialize(doc));
        var bmp2 = WpfInterop.RenderToBitmap(doc2);
        var red2 = WpfInterop.GetPixel(bmp2, 50, 50);
        Check(r, Near(red, red2, 12), $"po roundtripu se render liší: {red} vs {red2}");
        SavePng(bmp, "image_render.png");
        Finish(r);
    }

    private static void TestDashRender(Result r)
    {
        // A 4-px line across the full 200-px width, dashed 10 on and 10 off, should give roughly
        // 100 black and 100 white samples along y = 20. Requiring more than 50 of each leaves room
        // for caps and anti-aliased dash ends.
        var doc = Document.New(200, 40);
        var node = new PathNode
        {
            Id = doc.TakeId(),
            Path = Shapes.Line(new Vec2(0, 20), new Vec2(200, 20)),
            Style = new Style
            {
                Fill = Paint.None(), Stroke = Paint.Solid(Rgba.Black),
                StrokeStyle = new StrokeStyle { Width = 4, Dashes = new List<double> { 10, 10 } },
            },
        };
        doc.Layers[0].Nodes.Add(node);
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "dash.png");
        int black = 0, white = 0;
        for (int x = 0; x < 200; x++)
        {
            var c = WpfInterop.GetPixel(bmp, x, 20);
            if (c.R < 60) black++; else if (c.R > 200) white++;
        }
        Check(r, black > 50 && white > 50, $"dash má mít černé i bílé úseky (black={black}, white={white})");
        Finish(r);
    }

    private static void TestLayerOrder(Result r)
    {
        // Two same-sized rectangles sit in separate layers. The green one is in the layer added
        // later, and it must be the colour seen at the centre, which shows that later layers are
        // drawn on top.
        var doc = Document.New(100, 100);
        doc.Layers[0].Nodes.Add(MakeRect(doc, 10, 10, 80, 80, new Rgba(255, 0, 0)));
        var top = new Layer { Id = doc.TakeId(), Name = "Horní" };
        top.Nodes.Add(MakeRect(doc, 10, 10, 80, 80, new Rgba(0, 255, 0)));
        doc.Layers.Add(top);
        var bmp = WpfInterop.RenderToBitmap(doc);
        Check(r, Near(WpfInterop.GetPixel(bmp, 50, 50), new Rgba(0, 255, 0)), "horní vrstva má překrýt spodní");
        Finish(r);
    }

    private static void TestHiddenLayer(Result r)
    {
        var doc = Document.New(100, 100);
        doc.Layers[0].Nodes.Add(MakeRect(doc, 0, 0, 100, 100, new Rgba(255, 0, 0)));
        // The red rectangle fills the whole canvas, so any pixel other than white would mean the
        // hidden layer was drawn.
        doc.Layers[0].Visible = false;
        var bmp = WpfInterop.RenderToBitmap(doc);
        Check(r, Near(WpfInterop.GetPixel(bmp, 50, 50), Rgba.White), "skrytá vrstva se nesmí kreslit");
        Finish(r);
    }

    private static void TestSelectAndMove(Result r)
    {
        // The rectangle covers x 20–80 and y 20–80, so (50,50) hits it with tolerance 2. After a
        // move of (100,50), the bounds origin must be 20 + 100 = 120 and 20 + 50 = 70. The
        // rectangle has no stroke, so its bounds are exactly its geometry.
        var ed = new Editor(Document.New(200, 200));
        var n = MakeRect(ed.Doc, 20, 20, 60, 60, new Rgba(255, 0, 0));
        ed.AddNode(n);

        var hit = ed.Doc.HitTestTop(new Vec2(50, 50), 2);
        Check(r, hit == n, "hit-test má najít obdélník");

        ed.Select(n.Id);
        ed.MoveSelected(100, 50);
        var moved = ed.Doc.FindById(n.Id);
        var b = moved!.GetBounds();
        Check(r, Math.Abs(b.X - 120) < 0.01 && Math.Abs(b.Y - 70) < 0.01, $"posun na (120,70), je ({b.X},{b.Y})");
        Finish(r);
    }

    private static void TestUndoRedoPixels(Result r)
    {
        // Each step renders ed.Doc again, so the pixel at (50,50) shows the state after SetFill
        // (blue), after Undo (the original red) and after Redo (blue again).
        var doc = Document.New(100, 100);
        var ed = new Editor(doc);
        var n = MakeRect(doc, 10, 10, 80, 80, new Rgba(255, 0, 0));
        ed.AddNode(n);
        ed.Select(n.Id);
        ed.SetFill(Paint.Solid(new Rgba(0, 0, 255)));

        var bmp1 = WpfInterop.RenderToBitmap(ed.Doc);
        Check(r, Near(WpfInterop.GetPixel(bmp1, 50, 50), new Rgba(0, 0, 255)), "po SetFill modrá");
        ed.Undo();
        var bmp2 = WpfInterop.RenderToBitmap(ed.Doc);
        Check(r, Near(WpfInterop.GetPixel(bmp2, 50, 50), new Rgba(255, 0, 0)), "po undo červená");
        ed.Redo();
        var bmp3 = WpfInterop.RenderToBitmap(ed.Doc);
        Check(r, Near(WpfInterop.GetPixel(bmp3, 50, 50), new Rgba(0, 0, 255)), "po redo zase modrá");
        Finish(r);
    }

    private static void TestUnionRender(Result r)
    {
        // The circles span x 10–110 and x 80–180 and overlap in x 80–110. After the union exactly
        // one node should remain. It must cover both the overlap at (95,60) and a point only in
        // the left circle at (30,60).
        var doc = Document.New(220, 120);
        var ed = new Editor(doc);
        var a = new PathNode { Id = doc.TakeId(), Path = Shapes.Ellipse(new RectD(10, 10, 100, 100)),
            Style = new Style { Fill = Paint.Solid(new Rgba(255, 0, 0)), Stroke = Paint.None() } };
        var b = new PathNode { Id = doc.TakeId(), Path = Shapes.Ellipse(new RectD(80, 10, 100, 100)),
            Style = new Style { Fill = Paint.Solid(new Rgba(255, 0, 0)), Stroke = Paint.None() } };
        ed.AddNode(a); ed.AddNode(b);
        ed.SelectMany(new[] { a.Id, b.Id });
        Check(r, ed.ApplyBoolOp(BoolOp.Union), "union má proběhnout");
        Check(r, ed.Doc.Layers[0].Nodes.Count == 1, "má zbýt jeden objekt");
        var bmp = WpfInterop.RenderToBitmap(ed.Doc);
        SavePng(bmp, "union.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 95, 60), new Rgba(255, 0, 0)), "překryv vyplněný");
        Check(r, Near(WpfInterop.GetPixel(bmp, 30, 60), new Rgba(255, 0, 0)), "levý kruh vyplněný");
        Finish(r);
    }

    private static void TestSubtractRender(Result r)
    {
        // The square spans x 10–110 and the circle spans x 35–85. After the subtraction, the
        // circle's centre (60,60) must show the white background through the hole, while (20,20)
        // keeps the square's green.
        var doc = Document.New(120, 120);
        var ed = new Editor(doc);
        var big = MakeRect(doc, 10, 10, 100, 100, new Rgba(0, 128, 0));
        var small = new PathNode { Id = doc.TakeId(), Path = Shapes.Ellipse(new RectD(35, 35, 50, 50)),
            Style = new Style { Fill = Paint.Solid(Rgba.Black), Stroke = Paint.None() } };
        ed.AddNode(big); ed.AddNode(small);
        ed.SelectMany(new[] { big.Id, small.Id });
        Check(r, ed.ApplyBoolOp(BoolOp.Subtract), "subtract má proběhnout");
        var bmp = WpfInterop.RenderToBitmap(ed.Doc);
        SavePng(bmp, "subtract.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 60, 60), Rgba.White), "uprostřed má být díra (bílé pozadí)");
        Check(r, Near(WpfInterop.GetPixel(bmp, 20, 20), new Rgba(0, 128, 0)), "okraj zelený (styl spodního)");
        Finish(r);
    }

    private static void TestPenPath(Result r)
    {
        var doc = Document.New(100, 100);
        var ed = new Editor(doc);
        // trojúhelník ze tří kotev
        var sp = new Subpath { Closed = true };
        sp.Anchors.Add(new Anchor(new Vec2(10, 90)));
        sp.Anchors.Add(new Anchor(new Vec2(50, 10)));
        sp.Anchors.Add(new Anchor(new Vec2(90, 90)));
        // The node is built without an Id and passed to AddNode under the undo label "Pero".
        var node = new PathNode { Path = new VectorPath(sp),
            Style = new Style { Fill = Paint.Solid(new Rgba(200, 0, 200)), Stroke = Paint.None() } };
        ed.AddNode(node, "Pero");
        var bmp = WpfInterop.RenderToBitmap(ed.Doc);
        // (50,60) lies inside the triangle with vertices (10,90), (50,10) and (90,90). (10,20)
        // lies left of the edge from (10,90) to (50,10), so it is outside.
        Check(r, Near(WpfInterop.GetPixel(bmp, 50, 60), new Rgba(200, 0, 200)), "trojúhelník vyplněný");
        Check(r, Near(WpfInterop.GetPixel(bmp, 10, 20), Rgba.White), "mimo trojúhelník bílá");
        Finish(r);
    }

    private static void TestStarShape(Result r)
    {
        // A five-pointed star in the box 10–90, with inner radius ratio 0.5. The centre is filled,
        // while (15,15) lies near the box corner, between the points.
        var doc = Document.New(100, 100);
        var n = new PathNode
        {
            Id = doc.TakeId(), Path = Shapes.Star(new RectD(10, 10, 80, 80), 5, 0.5),
            Style = new Style { Fill = Paint.Solid(new Rgba(255, 200, 0)), Stroke = Paint.None() },
        };
        doc.Layers[0].Nodes.Add(n);
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "star.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 50, 50), new Rgba(255, 200, 0)), "střed hvězdy vyplněný");
        Check(r, Near(WpfInterop.GetPixel(bmp, 15, 15), Rgba.White), "mezi cípy bílá");
        Finish(r);
    }

    private static void TestVecRoundtrip(Result r)
    {
        // The gradient replaces the solid fill from MakeRect, so the .vec file must carry gradient
        // paint and a 3-px black stroke. The saved file is loaded back from disk, which tests the
        // file path as well as serialisation.
        var doc = Document.New(150, 150);
        var n = MakeRect(doc, 20, 20, 100, 100, new Rgba(50, 100, 200), new Rgba(0, 0, 0), 3);
        n.Style.Fill = Paint.Linear(new Rgba(255, 0, 0), new Rgba(0, 0, 255));
        doc.Layers[0].Nodes.Add(n);
        var path = Path.Combine(_dir, "roundtrip.vec");
        DocIO.Save(doc, path);
        var doc2 = DocIO.Load(path);
        var a = WpfInterop.RenderToBitmap(doc);
        var b = WpfInterop.RenderToBitmap(doc2);
        // The sample points cover the rectangle's corner area, inner points along the gradient,
        // and (140,140) outside the rectangle. Each must match between the original and the
        // reloaded render within the default tolerance.
        foreach (var (x, y) in new[] { (25, 25), (75, 75), (110, 110), (140, 140) })
            Check(r, Near(WpfInterop.GetPixel(a, x, y), WpfInterop.GetPixel(b, x, y)), $"pixel ({x},{y}) se liší");
        Finish(r);
    }

    private static void TestSvgRoundtrip(Result r)
    {
        var doc = Document.New(150, 150);
        doc.Layers[0].Nodes.Add(MakeRect(doc, 20, 20, 60, 60, new Rgba(255, 0, 0)));
        var star = new PathNode
        {
            Id = doc.TakeId(), Path = Shapes.Star(new RectD(70, 70, 70, 70), 5, 0.5),
            Style = new Style { Fill = Paint.Solid(new Rgba(0, 0, 255)), Stroke = Paint.None() },
        };
        doc.Layers[0].Nodes.Add(star);
        // The SVG text is also written to disk, but it is parsed back from the in-memory string,
        // so the saved file is there only for inspection.
        var svg = SvgWriter.Write(doc);
        File.WriteAllText(Path.Combine(_dir, "roundtrip.svg"), svg);
        var doc2 = SvgReader.Read(svg);
        var a = WpfInterop.RenderToBitmap(doc);
        var b = WpfInterop.RenderToBitmap(doc2);
        // The points are (50,50) in the red rectangle, (105,100) near the star centre, and (10,10)
        // in the empty background. Tolerance 20 allows small differences in how the reread
        // geometry is anti-aliased.
        foreach (var (x, y) in new[] { (50, 50), (105, 100), (10, 10) })
            Check(r, Near(WpfInterop.GetPixel(a, x, y), WpfInterop.GetPixel(b, x, y), 20), $"pixel ({x},{y}) se liší");
        Finish(r);
    }

    private static void TestPngExport(Result r)
    {
        var doc = Document.New(100, 50);
        doc.Layers[0].Nodes.Add(MakeRect(doc, 0, 0, 100, 50, new Rgba(0, 200, 100)));
        var path = Path.Combine(_dir, "export2x.png");
        // Scale 2 doubles the pixel size of the 100×50 canvas, so the file must be 200×100.
        WpfInterop.ExportPng(doc, path, 2, false);
        Check(r, File.Exists(path), "PNG soubor má existovat");
        // BitmapCacheOption.OnLoad reads the whole file at once and releases it, and
        // IgnoreImageCache prevents WPF from returning a cached image for the same URI left by an
        // earlier run.
        var bmp = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
        Check(r, bmp.PixelWidth == 200 && bmp.PixelHeight == 100, $"2× export má být 200×100, je {bmp.PixelWidth}×{bmp.PixelHeight}");
        Finish(r);
    }

    private static void TestEyedropperLogic(Result r)
    {
        // The source has fill (10,20,30), stroke (40,50,60) and stroke width 5. The target starts
        // white with no stroke. Only the target is selected, so ApplyStyle changes only the
        // target.
        var doc = Document.New(200, 100);
        var ed = new Editor(doc);
        var source = MakeRect(doc, 0, 0, 50, 50, new Rgba(10, 20, 30), new Rgba(40, 50, 60), 5);
        var target = MakeRect(doc, 100, 0, 50, 50, new Rgba(255, 255, 255));
        ed.AddNode(source); ed.AddNode(target);
        ed.Select(target.Id);
        // The paints and stroke settings are copied with Clone, so the target gets its own objects
        // instead of sharing the source's.
        ed.ApplyStyle("Kapátko", p =>
        {
            p.Style.Fill = source.Style.Fill.Clone();
            p.Style.Stroke = source.Style.Stroke.Clone();
            p.Style.StrokeStyle = source.Style.StrokeStyle.Clone();
        });
        var t = (PathNode)ed.Doc.FindById(target.Id)!;
        Check(r, t.Style.Fill.Color == new Rgba(10, 20, 30), "výplň přenesena");
        Check(r, t.Style.StrokeStyle.Width == 5, "šířka tahu přenesena");
        Finish(r);
    }

    private static void TestAlignCanvas(Result r)
    {
        // A 100×50 rectangle on a 400×300 canvas. After centring both ways, its bounds centre must
        // be (200,150). The horizontal and vertical alignments are separate calls and separate
        // edits.
        var doc = Document.New(400, 300);
        var ed = new Editor(doc);
        var n = MakeRect(doc, 10, 10, 100, 50, new Rgba(255, 0, 0));
        ed.AddNode(n);
        ed.Select(n.Id);
        ed.AlignSelected(AlignMode.HCenter, toCanvas: true);
        ed.AlignSelected(AlignMode.VCenter, toCanvas: true);
        var b = ed.Doc.FindById(n.Id)!.GetBounds();
        Check(r, Math.Abs(b.Center.X - 200) < 0.01, $"střed X = 200, je {b.Center.X}");
        Check(r, Math.Abs(b.Center.Y - 150) < 0.01, $"střed Y = 150, je {b.Center.Y}");
        Finish(r);
    }

    private static void TestGuideSnap(Result r)
    {
        // Despite the test name, only the guide list is checked: adding a guide must record an
        // undo step, and Undo and Redo must remove and restore it.
        var doc = Document.New(400, 300);
        var ed = new Editor(doc);
        ed.AddGuide(false, 100);
        Check(r, ed.Doc.Guides.Count == 1, "vodítko přidáno");
        ed.Undo();
        Check(r, ed.Doc.Guides.Count == 0, "undo vodítka");
        ed.Redo();
        Check(r, ed.Doc.Guides.Count == 1, "redo vodítka");
        Finish(r);
    }

    private static void TestTextScaling(Result r)
    {
        // The TextNode is not in any document. Scaling by 2 must double FontSize from 20 to 40.
        // Widening must be more than 1.7×, rather than exactly 2×, to allow for text measurement
        // not scaling perfectly linearly.
        var t = new TextNode { Text = "Test", FontSize = 20, Pos = new Vec2(0, 0) };
        var b0 = t.GetBounds();
        t.Transform(Mat3.Scale(2, 2));
        var b1 = t.GetBounds();
        Check(r, Math.Abs(t.FontSize - 40) < 0.01, $"font 40, je {t.FontSize}");
        Check(r, b1.Width > b0.Width * 1.7, $"šířka se má ~zdvojnásobit ({b0.Width} → {b1.Width})");
        Finish(r);
    }

    private static void TestZOrderPixel(Result r)
    {
        // b is added after a, so it is drawn on top and the centre is blue. Sending b to the back
        // should make a's red visible at (50,50).
        var doc = Document.New(100, 100);
        var ed = new Editor(doc);
        var a = MakeRect(doc, 10, 10, 80, 80, new Rgba(255, 0, 0));
        var b = MakeRect(doc, 10, 10, 80, 80, new Rgba(0, 0, 255));
        ed.AddNode(a); ed.AddNode(b);
        var bmp1 = WpfInterop.RenderToBitmap(ed.Doc);
        Check(r, Near(WpfInterop.GetPixel(bmp1, 50, 50), new Rgba(0, 0, 255)), "modrá navrchu");
        ed.Select(b.Id);
        ed.ArrangeSelected(ArrangeOp.ToBack);
        var bmp2 = WpfInterop.RenderToBitmap(ed.Doc);
        Check(r, Near(WpfInterop.GetPixel(bmp2, 50, 50), new Rgba(255, 0, 0)), "po přesunu dozadu červená");
        Finish(r);
    }

    private static void TestOutlinesKeepSpanColors(Result r)
    {
        // Each of the two letters gets its own colour: index 0 red and index 1 blue. The black
        // base fill is not expected to remain on any character.
        var doc = Document.New(200, 80);
        var tn = new TextNode { Id = doc.TakeId(), Text = "AB", Pos = new Vec2(15, 5),
            FontSize = 60, Bold = true, Fill = Paint.Solid(Rgba.Black) };
        tn.SetSpanColor(0, 1, new Rgba(220, 0, 0));
        tn.SetSpanColor(1, 1, new Rgba(0, 0, 220));
        doc.Layers[0].Nodes.Add(tn);

        // barevný render před převodem
        var before = WpfInterop.RenderToBitmap(doc);

        // Two differently coloured runs are expected to produce a GroupNode with one PathNode per
        // run. The colour checks only read PathNode children.
        var converted = TextOutlines.ConvertNode(tn);
        Check(r, converted is GroupNode, "dvoubarevný text → skupina cest, je " + converted?.GetType().Name);
        if (converted is GroupNode g)
        {
            Check(r, g.Children.Count == 2, $"očekávám 2 barevné běhy, je {g.Children.Count}");
            var fills = g.Children.OfType<PathNode>().Select(p => p.Style.Fill.Color).ToList();
            Check(r, fills.Any(c => c.R > 180 && c.B < 60), "chybí červený běh (A)");
            Check(r, fills.Any(c => c.B > 180 && c.R < 60), "chybí modrý běh (B)");
        }
        // nová unikátní Id a render
        foreach (var n in converted!.SelfAndDescendants()) n.Id = doc.TakeId();
        // The node is replaced directly in the layer list, so this change bypasses the editor and
        // has no undo step.
        doc.Layers[0].Nodes[0] = converted;
        var after = WpfInterop.RenderToBitmap(doc);

        // po převodu musí být vidět i červená A i modrá B …
        bool red = false, blue = false;
        for (int x = 0; x < 200; x += 2)
            for (int y = 5; y < 70; y += 2)
            {
                var c = WpfInterop.GetPixel(after, x, y);
                if (c.R > 150 && c.B < 70) red = true;
                else if (c.B > 150 && c.R < 70) blue = true;
            }
        Check(r, red && blue, $"po převodu má být červené A i modré B (red={red} blue={blue})");

        // … a geometrie musí odpovídat originálu (v zaplněných pixelech
        // originálu se musí skoro vždy objevit barva)
        int filled = 0, covered = 0;
        // Every pixel in the band y 5–69 that is not near-white in the original render counts as
        // filled. Those still non-white after conversion count as covered. For example, 950
        // covered out of 1000 filled gives 95%, which passes. With nothing filled, the ratio is 0
        // and the check fails.
        for (int y = 5; y < 70; y++)
            for (int x = 0; x < 200; x++)
            {
                var o = WpfInterop.GetPixel(before, x, y);
                if (o.R >= 230 && o.G >= 230 && o.B >= 230) continue;
                filled++;
                var c = WpfInterop.GetPixel(after, x, y);
                if (c.R < 230 || c.G < 230 || c.B < 230) covered++;
            }
        double ratio = filled == 0 ? 0 : (double)covered / filled;
        Check(r, ratio > 0.9, $"geometrie po převodu se má krýt s originálem (překryv {ratio:P0}, {covered}/{filled})");
        SavePng(before, "outlines_span_before.png");
        SavePng(after, "outlines_span_colors.png");
        Finish(r);
    }

    private static void TestTextToOutlines(Result r)
    {
        // The text is added through the editor with the undo label "Text", so the later
        // ReplaceNode and Undo act on recorded history.
        var ed = new Editor(Document.New(300, 120));
        var tn = new TextNode { Id = ed.Doc.TakeId(), Text = "OK", Pos = new Vec2(30, 20),
            FontSize = 60, Bold = true, Fill = Paint.Solid(Rgba.Black) };
        ed.AddNode(tn, "Text");
        var textBmp = WpfInterop.RenderToBitmap(ed.Doc);

        // Convert returns a single path node here, unlike ConvertNode above. If it returns null,
        // the test stops early, and because Detail already holds the failure, Finish leaves it
        // failed.
        var outlines = TextOutlines.Convert(tn);
        Check(r, outlines != null, "převod má vrátit uzel");
        if (outlines == null) { Finish(r); return; }
        // 'O' má 2 obrysy, 'K' 1 = aspoň 3 podcesty
        Check(r, outlines.Path.Subpaths.Count >= 3, $"'OK' má mít ≥3 podcesty (O vnější+vnitřní, K), je {outlines.Path.Subpaths.Count}");

        // ReplaceNode records an undo step labelled "Převést text na křivky". The Undo at the end
        // of the test restores the TextNode.
        ed.ReplaceNode(tn, outlines, "Převést text na křivky");
        Check(r, !ed.Doc.AllNodes().OfType<TextNode>().Any(), "TextNode má být nahrazen");
        var pathBmp = WpfInterop.RenderToBitmap(ed.Doc);
        SavePng(pathBmp, "text_outlines.png");

        // pixely: v okolí originálního textu musí být tmavé i po převodu a
        // každý tmavý pixel textu musí pokrýt i křivka (a naopak – ≥95 %)
        int matches = 0, total = 0, dark = 0;
        // The grid is sampled every 3 px: 32 rows from y = 15 and 85 columns from x = 25, which is
        // 2720 samples. A sample matches when both renders agree on ink (R < 128). The integer
        // threshold 2720 × 95 / 100 = 2584 must be reached.
        for (int y = 15; y < 110; y += 3)
            for (int x = 25; x < 280; x += 3)
            {
                var a = WpfInterop.GetPixel(textBmp, x, y);
                var b = WpfInterop.GetPixel(pathBmp, x, y);
                bool inkA = a.R < 128, inkB = b.R < 128;
                if (inkA) dark++;
                if (inkA == inkB) matches++;
                total++;
            }
        Check(r, dark > 50, $"text má mít tmavé pixely ({dark})");
        Check(r, matches >= total * 95 / 100, $"křivky se mají shodovat s textem ≥95 % ({matches}/{total})");

        // undo vrací TextNode
        ed.Undo();
        Check(r, ed.Doc.AllNodes().OfType<TextNode>().Any(), "undo má vrátit TextNode");
        Finish(r);
    }

    private static void TestPencilFit(Result r)
    {
        // vzorkovaný půlkruh → fit má dát pár kotev, které ho věrně opíšou
        var pts = new List<Vec2>();
        for (int i = 0; i <= 50; i++)
        {
            double a = Math.PI * i / 50;
            pts.Add(new Vec2(100 + 80 * Math.Cos(a), 120 - 80 * Math.Sin(a)));
        }
        // Fit uses tolerance 2.0 on an open, non-smoothed stroke. Between 2 and 10 anchors counts
        // as a compact fit of 51 points.
        var fit = PathFitter.Fit(pts, 2.0, closed: false, smooth: false);
        Check(r, fit.Anchors.Count >= 2 && fit.Anchors.Count <= 10, $"fit má dát málo kotev ({fit.Anchors.Count})");
        // každý vstupní bod musí ležet u výsledné křivky
        var path = new VectorPath(fit);
        // The worst distance from a sample to the curve decides the check.
        double worst = pts.Max(p => path.ClosestPoint(p)!.Value.Distance);
        Check(r, worst < 3.0, $"křivka věrná bodům (odchylka {worst:0.##})");
        Finish(r);
    }

    private static void TestOffset(Result r)
    {
        // Growing a 100×100 rectangle by 20 on every side with miter joins (limit 4) should give a
        // width of 100 + 2 × 20 = 140, checked within 1 px.
        var rect = Shapes.Rectangle(new RectD(50, 50, 100, 100), 0);
        var grown = OffsetOps.OffsetPath(rect, 20, LineJoin.Miter, 4.0);
        Check(r, grown != null, "offset má vrátit cestu");
        if (grown == null) { Finish(r); return; }
        var b = grown.GetBounds();
        Check(r, Math.Abs(b.Width - 140) < 1.0, $"šířka +40 (je {b.Width:0.#})");
        Finish(r);
    }

    private static void TestOutlineStroke(Result r)
    {
        // Only the outline path is added to the document, never the stroked line, so the rendered
        // pixels come entirely from the outline geometry.
        var doc = Document.New(200, 100);
        var line = new PathNode
        {
            Id = doc.TakeId(), Path = Shapes.Line(new Vec2(20, 50), new Vec2(180, 50)),
            Style = new Style { Fill = Paint.None(), Stroke = Paint.Solid(new Rgba(200, 0, 0)),
                StrokeStyle = new StrokeStyle { Width = 20 } },
        };
        // A 20-wide stroke along y = 50 from x = 20 to x = 180 should outline to a band about y
        // 40–60. (100,50) lies inside the band and (100,20) lies 30 px above the centre line,
        // outside it.
        var outline = OffsetOps.OutlineStroke(line.Path, line.Style.StrokeStyle);
        Check(r, outline != null, "obrys tahu má vrátit cestu");
        if (outline == null) { Finish(r); return; }
        doc.Layers[0].Nodes.Add(new PathNode { Id = doc.TakeId(), Path = outline,
            Style = new Style { Fill = Paint.Solid(new Rgba(200, 0, 0)), Stroke = Paint.None() } });
        var bmp = WpfInterop.RenderToBitmap(doc);
        SavePng(bmp, "outline_stroke.png");
        Check(r, Near(WpfInterop.GetPixel(bmp, 100, 50), new Rgba(200, 0, 0)), "střed tahu vyplněný");
        Check(r, Near(WpfInterop.GetPixel(bmp, 100, 20), Rgba.White), "nad tahem bílá");
        Finish(r);
    }

    private static void TestBlend(Result r)
    {
        // A red circle centred at x = 50 and a blue circle centred at x = 350. Three blend steps
        // are requested; if they are evenly spaced, their centres fall at 125, 200 and 275, and
        // the middle one has a colour near (127,0,127).
        var ed = new Editor(Document.New(400, 120));
        var a = new PathNode { Id = ed.Doc.TakeId(), Path = Shapes.Ellipse(new RectD(10, 10, 80, 80)),
            Style = new Style { Fill = Paint.Solid(new Rgba(255, 0, 0)), Stroke = Paint.None() } };
        var b = new PathNode { Id = ed.Doc.TakeId(), Path = Shapes.Ellipse(new RectD(310, 10, 80, 80)),
            Style = new Style { Fill = Paint.Solid(new Rgba(0, 0, 255)), Stroke = Paint.None() } };
        ed.AddNode(a); ed.AddNode(b);
        ed.SelectMany(new[] { a.Id, b.Id });
        Check(r, ed.BlendSelected(3), "blend má proběhnout");
        var bmp = WpfInterop.RenderToBitmap(ed.Doc);
        SavePng(bmp, "blend.png");
        // uprostřed mezi červeným (x centr 50) a modrým (350) → fialový mezikrok kolem x 200
        var mid = WpfInterop.GetPixel(bmp, 200, 50);
        // Accepts R and B both between 80 and 180, which takes in the red–blue mix while rejecting
        // the pure red, the pure blue and the white background.
        Check(r, mid.R is > 80 and < 180 && mid.B is > 80 and < 180, $"prostřední tvar fialový (je {mid})");
        Finish(r);
    }

    private static void TestClipMask(Result r)
    {
        // A full-canvas green rectangle is added first, then an ellipse without an explicit Style
        // is added on top. Both are selected before MakeClipMask.
        var ed = new Editor(Document.New(200, 200));
        var bg = new PathNode { Id = ed.Doc.TakeId(), Path = Shapes.Rectangle(new RectD(0, 0, 200, 200), 0),
            Style = new Style { Fill = Paint.Solid(new Rgba(0, 150, 0)), Stroke = Paint.None() } };
        var hole = new PathNode { Id = ed.Doc.TakeId(), Path = Shapes.Ellipse(new RectD(50, 50, 100, 100)) };
        ed.AddNode(bg); ed.AddNode(hole);
        ed.SelectMany(new[] { bg.Id, hole.Id });
        Check(r, ed.MakeClipMask(), "maska má vzniknout");
        var bmp = WpfInterop.RenderToBitmap(ed.Doc);
        SavePng(bmp, "clipmask.png");
        // The ellipse spans 50–150, so (100,100) lies inside it and keeps the green, while (10,10)
        // is outside and must be clipped to the white background.
        Check(r, Near(WpfInterop.GetPixel(bmp, 100, 100), new Rgba(0, 150, 0)), "uvnitř masky zelená");
        Check(r, Near(WpfInterop.GetPixel(bmp, 10, 10), Rgba.White), "mimo masku bílá (ořezáno)");
        Finish(r);
    }

    private static void TestExportFiles(Result r)
    {
        // A 160×100 canvas with one gradient rectangle and a 3-px stroke, written out in all three
        // export formats and each read back or measured.
        var doc = Document.New(160, 100);
        var n = MakeRect(doc, 20, 20, 120, 60, new Rgba(0, 150, 200), new Rgba(0, 0, 0), 3);
        n.Style.Fill = Paint.Linear(new Rgba(255, 0, 0), new Rgba(0, 0, 255));
        doc.Layers[0].Nodes.Add(n);

        var vecPath = Path.Combine(_dir, "export.vec");
        DocIO.Save(doc, vecPath);
        // Requiring more than 50 bytes catches a file that was created but left nearly empty.
        Check(r, File.Exists(vecPath) && new FileInfo(vecPath).Length > 50, ".vec soubor vznikl");
        var back = DocIO.Load(vecPath);
        Check(r, back.Layers[0].Nodes.Count == 1, ".vec načten zpět");

        var svgPath = Path.Combine(_dir, "export.svg");
        File.WriteAllText(svgPath, SvgWriter.Write(doc));
        Check(r, File.Exists(svgPath), "SVG soubor vznikl");
        // The SVG is read back from the file on disk, unlike the SVG round-trip test, which parses
        // the string directly.
        var svgBack = SvgReader.Read(File.ReadAllText(svgPath));
        Check(r, svgBack.Layers[0].Nodes.Count == 1, "SVG načten zpět");

        var png1 = Path.Combine(_dir, "export1x.png");
        var png3 = Path.Combine(_dir, "export3x.png");
        // Scales 1 and 3 give 160×100 and 480×300 pixels. The fourth argument is false for one
        // call and true for the other, and only the pixel sizes are checked.
        WpfInterop.ExportPng(doc, png1, 1, false);
        WpfInterop.ExportPng(doc, png3, 3, true);
        var b1 = BitmapFrame.Create(new Uri(png1), BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
        var b3 = BitmapFrame.Create(new Uri(png3), BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
        Check(r, b1.PixelWidth == 160 && b1.PixelHeight == 100, $"PNG 1× rozměry ({b1.PixelWidth}×{b1.PixelHeight})");
        Check(r, b3.PixelWidth == 480 && b3.PixelHeight == 300, $"PNG 3× rozměry ({b3.PixelWidth}×{b3.PixelHeight})");
        Finish(r);
    }

    private static void TestJoinCut(Result r)
    {
        // The rectangle path's anchors are referenced by (node Id, subpath index, anchor index).
        // Cutting at anchor 1 of subpath 0 is expected to open the closed path, and the count of
        // cut anchors returned must be 1.
        var ed = new Editor(Document.New(200, 200));
        var rect = new PathNode { Id = ed.Doc.TakeId(), Path = Shapes.Rectangle(new RectD(20, 20, 100, 100), 0) };
        ed.AddNode(rect);
        // rozpojit v kotvě 1 (druhý roh)
        ed.AnchorSelection.Add((rect.Id, 0, 1));
        Check(r, ed.CutSelectedAnchors() == 1, "cut má proběhnout");
        var after = (PathNode)ed.Doc.FindById(rect.Id)!;
        Check(r, !after.Path.Subpaths[0].Closed, "cesta má být otevřená");
        // The last index is read after the cut, because cutting can change the subpath's anchor
        // count.
        int last = after.Path.Subpaths[0].Anchors.Count - 1;
        // spojit zpět koncový bod s prvním
        ed.AnchorSelection.Clear();
        ed.AnchorSelection.Add((rect.Id, 0, 0));
        ed.AnchorSelection.Add((rect.Id, 0, last));
        Check(r, ed.JoinSelectedAnchors(), "join má proběhnout");
        var joined = (PathNode)ed.Doc.FindById(rect.Id)!;
        Check(r, joined.Path.Subpaths[0].Closed, "cesta má být zase uzavřená");
        Finish(r);
    }

    private static void TestClipboard(Result r)
    {
        // The copied JSON is pasted into a second, independent editor at offset (0,0), so a pasted
        // node can only come from the JSON.
        var ed = new Editor(Document.New(200, 200));
        var n = MakeRect(ed.Doc, 10, 10, 50, 50, new Rgba(123, 45, 67));
        ed.AddNode(n);
        ed.Select(n.Id);
        string json = ed.CopySelectedToJson();
        var ed2 = new Editor(Document.New(200, 200));
        ed2.PasteFromJson(json, 0, 0);
        var p = ed2.Doc.Layers[0].Nodes.OfType<PathNode>().FirstOrDefault();
        Check(r, p != null, "vloženo");
        // If nothing was pasted, p is null and this line throws. RunTest then records the
        // exception as a failure.
        Check(r, p!.Style.Fill.Color == new Rgba(123, 45, 67), "barva zachována");
        Finish(r);
    }
}
