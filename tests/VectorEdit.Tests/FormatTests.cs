/*
 * Checks that documents survive the .vec JSON format and the SVG writer and reader. Sample builds
 * a document with every node kind, gradients, a dashed translucent stroke, a coloured text span,
 * an image, a nested group, a second layer with a clip group, and a guide. The tests then compare
 * what comes back. The last test reads an SVG written elsewhere to check shorthand path data,
 * transforms, inherited attributes and style parsing.
 */
using VectorEdit.Core;
using Xunit;

namespace VectorEdit.Tests;

/// <summary>Formát .vec a export/import SVG.</summary>
public class FormatTests
{
    static readonly Rgba Red = new(255, 0, 0), Blue = new(0, 0, 255);

    // Dokument se všemi druhy uzlů a stylů; druhá vrstva a ořezová skupina pro SVG.
    static Document Sample()
    {
        var doc = Document.New(400, 300, "Vzorek");
        var nodes = doc.Layers[0].Nodes;
        var path = new PathNode { Id = doc.TakeId(), Path = Shapes.Rectangle(new RectD(10, 10, 80, 60), 0) };
        path.Style.Fill = Paint.Linear(Red, Blue);
        path.Style.Stroke = Paint.Solid(new Rgba(0, 128, 0, 128));
        path.Style.StrokeStyle = new StrokeStyle { Width = 4, Cap = LineCap.Round, Dashes = [10, 5] };
        var text = new TextNode { Id = doc.TakeId(), Text = "Ahoj\nsvěte", Pos = new Vec2(120, 20), FontSize = 20, Bold = true };
        // Colours the characters that read back as Red at indices 1 and 2; index 3 stays
        // uncoloured.
        text.SetSpanColor(1, 2, Red);
        var img = new ImageNode { Id = doc.TakeId(), Pos = new Vec2(220, 10), Width = 50, Height = 40, DataBase64 = "iVBORw0KGgo=", PixelWidth = 8, PixelHeight = 8 };
        var group = new GroupNode { Id = doc.TakeId(), Children = { new PathNode { Path = Shapes.Ellipse(new RectD(300, 10, 60, 60)), Style = { Fill = Paint.Radial(Red, Blue) } } } };
        nodes.AddRange([path, text, img, group]);
        var top = new Layer { Id = doc.TakeId(), Name = "Horní" };
        // The clip group's ellipse spans x 20–100, y 160–240, inside the rectangle at x 0–200, y
        // 150–250. The SVG test probes (190, 240), which lies between them.
        top.Nodes.Add(new GroupNode
        {
            IsClipGroup = true,
            Children = { new PathNode { Path = Shapes.Rectangle(new RectD(0, 150, 200, 100), 0) }, new PathNode { Path = Shapes.Ellipse(new RectD(20, 160, 80, 80)) } },
        });
        doc.Layers.Add(top);
        doc.Guides.Add(new Guide { Horizontal = true, Position = 42 });
        return doc;
    }

    [Fact]
    public void VecRoundTripKeepsEverything()
    {
        var doc = Sample();
        doc.Artboards.Add(new Artboard { Name = "B", Rect = new RectD(500, 0, 100, 100) });
        doc.ActiveBoardIndex = 1;
        doc.Symbols.Add(new SymbolDef { Id = 7, Name = "S", Nodes = [new TextNode { Text = "x" }] });
        doc.Background = new Rgba(1, 2, 3);
        var json = DocIO.Serialize(doc);
        var back = DocIO.Deserialize(json);
        // Serializing again and comparing the JSON catches any field lost on reading, on top of
        // the spot checks below.
        Assert.Equal(json, DocIO.Serialize(back));
        Assert.Equal(["PathNode", "TextNode", "ImageNode", "GroupNode"], back.Layers[0].Nodes.Select(n => n.GetType().Name));
        var p = (PathNode)back.Layers[0].Nodes[0];
        Assert.Equal((PaintKind.LinearGradient, Blue), (p.Style.Fill.Kind, p.Style.Fill.Stops[1].Color));
        Assert.Equal((128, LineCap.Round, 10.0), ((int)p.Style.Stroke.Color.A, p.Style.StrokeStyle.Cap, p.Style.StrokeStyle.Dashes[0]));
        Assert.Equal(Red, ((TextNode)back.Layers[0].Nodes[1]).SpanColorAt(2));
        Assert.Equal("iVBORw0KGgo=", ((ImageNode)back.Layers[0].Nodes[2]).DataBase64);
        Assert.IsType<PathNode>(((GroupNode)back.Layers[0].Nodes[3]).Children[0]);
        Assert.True(((GroupNode)back.Layers[1].Nodes[0]).IsClipGroup);
        // NextId comes back equal, so Ids taken after loading continue from the same counter.
        Assert.Equal((42.0, 500.0, "Vzorek", 7, doc.NextId), (back.Guides[0].Position, back.ActiveBoard.Rect.X, back.Title, back.Symbols[0].Id, back.NextId));
        Assert.Equal(new Rgba(1, 2, 3), back.Background);

        // A GUID in the name keeps the temporary file unique.
        var file = Path.Combine(Path.GetTempPath(), $"fmt-{Guid.NewGuid():N}.vec");
        DocIO.Save(doc, file);
        Assert.Equal(json, DocIO.Serialize(DocIO.Load(file)));
        File.Delete(file);
    }

    [Fact]
    public void SvgRoundTripKeepsNodesAndLooks()
    {
        var doc = Sample();
        var back = SvgReader.Read(SvgWriter.Write(doc));
        Assert.Equal(doc.Layers.Select(l => (l.Name, l.Nodes.Count)), back.Layers.Select(l => (l.Name, l.Nodes.Count)));
        Assert.Equal((400.0, 300.0), (back.Width, back.Height));
        // For every node, its centre hits that node in the source and a node of the same type in
        // the read-back copy.
        foreach (var n in doc.Nodes)
        {
            var c = n.GetBounds().Center;
            Assert.Same(n, doc.HitTestTop(c, 0));
            Assert.Equal(n.GetType(), back.HitTestTop(c, 0)?.GetType());
        }
        Assert.Null(back.HitTestTop(new Vec2(190, 240), 0)); // mimo masku ořezu
        var p = (PathNode)back.Layers[0].Nodes[0];
        Assert.Equal(doc.Layers[0].Nodes[0].GetBounds(), p.GetBounds());
        Assert.Equal((PaintKind.LinearGradient, Red, new Vec2(1, 0.5)), (p.Style.Fill.Kind, p.Style.Fill.Stops[0].Color, p.Style.Fill.GradEnd));
        Assert.Equal((new Rgba(0, 128, 0, 128), 4.0, 5.0), (p.Style.Stroke.Color, p.Style.StrokeStyle.Width, p.Style.StrokeStyle.Dashes[1]));
        var t = (TextNode)back.Layers[0].Nodes[1];
        Assert.Equal(("Ahoj\nsvěte", 20.0, true, new Vec2(120, 20)), (t.Text, t.FontSize, t.Bold, t.Pos));
        Assert.Equal((Red, (Rgba?)null), (t.SpanColorAt(1), t.SpanColorAt(3)));
        Assert.Equal("iVBORw0KGgo=", ((ImageNode)back.Layers[0].Nodes[2]).DataBase64);
        Assert.Equal(PaintKind.RadialGradient, ((PathNode)((GroupNode)back.Layers[0].Nodes[3]).Children[0]).Style.Fill.Kind);
    }

    [Fact]
    public void ReadsForeignSvg()
    {
        var doc = SvgReader.Read("""
            <?xml version="1.0"?>
            <!DOCTYPE svg PUBLIC "-//W3C//DTD SVG 1.1//EN" "http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd">
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 200 100" width="400">
              <path d="m10 10h20v20h-20z" fill="#f00"/>
              <path d="M50 50a10 10 0 1 0 20 0 10 10 0 1 0-20 0z" style="fill: rgb(0, 0, 255) ; stroke:none"/>
              <g transform="translate(100 0) scale(2)" fill="lime" stroke="navy" stroke-width="2"><rect x="5" y="5" width="10" height="10"/></g>
              <foo><bar/></foo>
              <path d="M0,0c0 10 10 10 10 0s10-10 10 0L1.5-2e1.5.5" stroke="red"/>
            </svg>
            """);
        var n = doc.Layers[0].Nodes;
        // Width comes from the viewBox (200), not from width="400". The unknown foo element adds
        // no node, which leaves four.
        Assert.Equal((200.0, 4), (doc.Width, n.Count));
        static RectD R(RectD r) => new(Math.Round(r.X, 1), Math.Round(r.Y, 1), Math.Round(r.Width, 1), Math.Round(r.Height, 1));
        var paths = n.SelectMany(x => x.SelfAndDescendants()).OfType<PathNode>().ToList();
        // The arcs draw a circle of radius 10 about (60, 50). The rect's x 5–15 is scaled by 2 and
        // shifted by 100 to 110–130. The last path runs from y −20 (written 2e1) down to 7.5 at
        // the peak of its first cubic.
        Assert.Equal([new(10, 10, 20, 20), new(50, 40, 20, 20), new(110, 10, 20, 20), new(0, -20, 20, 27.5)], paths.Select(p => R(p.Path.GetBounds())));
        // A path without a fill attribute falls back to black, and lime inherited from the group
        // is (0, 255, 0).
        Assert.Equal([Red, Blue, new Rgba(0, 255, 0), Rgba.Black], paths.Select(p => p.Style.Fill.Color));
        // A navy stroke, with stroke-width 2 doubled to 4 by the group's scale.
        Assert.Equal((new Rgba(0, 0, 128), 4.0), (paths[2].Style.Stroke.Color, paths[2].Style.StrokeStyle.Width));
        Assert.False(paths[1].Style.Stroke.IsVisible);
    }
}
