/*
 * Draws one ruler strip beside the canvas, horizontal or vertical, with labelled major ticks and
 * four minor ticks between each pair, placed by mapping document values to screen through the
 * canvas. Pressing the left button hands the gesture to the canvas to start a guide drag and makes
 * the canvas capture the mouse, so the rest of the drag goes to the canvas rather than the ruler.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>Canvas ruler (Illustrator-style). Dragging from a ruler creates a guide; ruler markers are doc-space.</summary>
public sealed class RulerView : FrameworkElement
{
    private readonly CanvasView _canvas;
    private readonly bool _horizontal;

    public RulerView(CanvasView canvas, bool horizontal)
    {
        _canvas = canvas; _horizontal = horizontal;
        ClipToBounds = true;
        Cursor = horizontal ? Cursors.SizeNS : Cursors.SizeWE;
        ToolTip = "Tažením z pravítka vytvoříte vodítko";
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        _canvas.BeginGuideDragFromRuler(_horizontal);
        _canvas.CaptureMouse();
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        if (W <= 0 || H <= 0) return;
        var bg = new SolidColorBrush(Theming.Token("C.Bg1"));
        var line = new Pen(new SolidColorBrush(Theming.Token("C.Border")), 1);
        var tick = new Pen(new SolidColorBrush(Theming.Token("C.TextDim")), 1);
        var text = new SolidColorBrush(Theming.Token("C.TextDim"));
        bg.Freeze(); line.Freeze(); tick.Freeze(); text.Freeze();
        dc.DrawRectangle(bg, null, new Rect(0, 0, W, H));

        // pick a tick step so minor ticks are ≥ ~10 px on screen
        double zoom = _canvas.Zoom;
        double[] steps = [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000];
        double step = steps[^1];
        // Takes the smallest step whose major spacing reaches 55 px; at zoom 2, 25 gives 50 px and
        // fails, so 50 is used, giving 100 px majors and 20 px minors. If no step reaches 55 px,
        // the largest, 5000, stays.
        foreach (var s in steps) { if (s * zoom >= 55) { step = s; break; } }
        const int divisions = 5;
        var typeface = new Typeface("Segoe UI");
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        if (_horizontal)
        {
            double x0 = _canvas.ScreenToDoc(new Point(0, 0)).X, x1 = _canvas.ScreenToDoc(new Point(W, 0)).X;
            // Rounding down to a multiple of step puts the first tick at or before the left edge,
            // e.g. x0 = -37 with step 50 starts at -50, so a partly visible label still appears.
            double start = Math.Floor(x0 / step) * step;
            for (double v = start; v <= x1; v += step)
            {
                // Rounding to a whole pixel and adding 0.5 centres the 1 px line on a device pixel
                // so it is not blurred over two.
                double sx = Math.Round(_canvas.DocToScreen(new Vec2(v, 0)).X) + 0.5;
                dc.DrawLine(tick, new Point(sx, H * 0.35), new Point(sx, H));
                var ft = new FormattedText(v.ToString("0"), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 9, text, dpi);
                dc.DrawText(ft, new Point(sx + 3, 1));
                for (int d = 1; d < divisions; d++)
                {
                    double mx = Math.Round(_canvas.DocToScreen(new Vec2(v + step * d / divisions, 0)).X) + 0.5;
                    dc.DrawLine(tick, new Point(mx, H * 0.7), new Point(mx, H));
                }
            }
            dc.DrawLine(line, new Point(0, H - 0.5), new Point(W, H - 0.5));
        }
        else
        {
            double y0 = _canvas.ScreenToDoc(new Point(0, 0)).Y, y1 = _canvas.ScreenToDoc(new Point(0, H)).Y;
            double start = Math.Floor(y0 / step) * step;
            for (double v = start; v <= y1; v += step)
            {
                double sy = Math.Round(_canvas.DocToScreen(new Vec2(0, v)).Y) + 0.5;
                dc.DrawLine(tick, new Point(W * 0.35, sy), new Point(W, sy));
                var ft = new FormattedText(v.ToString("0"), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 9, text, dpi);
                // The label is rotated -90 degrees about the tick's centre point, so it reads
                // bottom to top along the vertical ruler.
                dc.PushTransform(new RotateTransform(-90, W / 2, sy));
                dc.DrawText(ft, new Point(W / 2 - ft.Width - 2, sy - 12));
                dc.Pop();
                for (int d = 1; d < divisions; d++)
                {
                    double my = Math.Round(_canvas.DocToScreen(new Vec2(0, v + step * d / divisions)).Y) + 0.5;
                    dc.DrawLine(tick, new Point(W * 0.7, my), new Point(W, my));
                }
            }
            dc.DrawLine(line, new Point(W - 0.5, 0), new Point(W - 0.5, H));
        }
    }
}
