/*
 * Renders an editable gradient strip: the bar paints the stops as a linear gradient, with one
 * pentagon marker per stop beneath it. Mouse down either picks the marker under the pointer or
 * inserts a stop at the clicked offset. Both paths capture the mouse and set the drag index that
 * the move and up handlers act on. The stop list is held by reference and changed in place, so
 * edits are reported through StopsChanged, and DragStarted and DragCompleted bracket each gesture.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core; using GradientStop = VectorEdit.Core.GradientStop;

namespace VectorEdit.App;

/// <summary>Panel gradient strip: click adds a stop, drag a stop along, drag it off the bar to delete.</summary>
public sealed class GradientBar : FrameworkElement
{
    private bool _dragRemoving;
    private Point _dragPos;

    /// <summary>
    /// Assigning a list clamps the selection: an index past the end drops to the last stop, no
    /// selection on a non-empty list becomes the first, and an empty list leaves -1.
    /// </summary>
    public List<GradientStop> Stops
    {
        get => _stops;
        set
        {
            _stops = value; if (_selected >= _stops.Count) _selected = _stops.Count - 1;
            if (_selected < 0 && _stops.Count > 0) _selected = 0;
            InvalidateVisual(); SelectedStopChanged?.Invoke(SelectedStop);
        }
    }

    public GradientStop? SelectedStop => _selected >= 0 && _selected < _stops.Count ? _stops[_selected] : null;

    public event Action? StopsChanged;
    public event Action<GradientStop?>? SelectedStopChanged;
    /// <summary>Drag gesture lifecycle — host captures a history snapshot at start, commits the change at end.</summary>
    public event Action? DragStarted, DragCompleted;

    private List<GradientStop> _stops = new();
    /// <summary>
    /// Indexes _stops in insertion order, not by offset, so it keeps pointing at the same stop
    /// while a drag moves it past others; the brush in OnRender sorts a copy instead.
    /// </summary>
    private int _selected = -1;
    private int _dragIndex = -1;

    public double BarHeight { get; set; } = 18;
    private const double StopSize = 11;

    public GradientBar() { Height = BarHeight + 16; Cursor = Cursors.Hand; ToolTip = "Klik = nová zarážka · tažení = posun · odtažení dolů = smazat"; }

    public void SetSelectedColor(Rgba color) { if (SelectedStop is { } s) { s.Color = color; InvalidateVisual(); StopsChanged?.Invoke(); } }

    private Rect BarRect => new(0, 0, Math.Max(1, ActualWidth), BarHeight);

    protected override void OnRender(DrawingContext dc)
    {
        var r = BarRect;
        ColorPicker.DrawChecker(dc, r);
        if (_stops.Count > 0)
        {
            var sorted = _stops.OrderBy(s => s.Offset).ToList();
            var stops = new GradientStopCollection();
            foreach (var s in sorted) stops.Add(new System.Windows.Media.GradientStop(s.Color.ToWpf(), s.Offset));
            var lg = new LinearGradientBrush(stops, 0);
            dc.DrawRoundedRectangle(lg, null, r, 3, 3);
        }
        var border = new Pen(new SolidColorBrush(Theming.Token("C.Border")), 1); border.Freeze();
        dc.DrawRoundedRectangle(null, border, r, 3, 3);
        for (int i = 0; i < _stops.Count; i++)
        {
            var s = _stops[i];
            // The pentagon's tip sits 2 px below the bar; with the default sizes the marker spans
            // y 20 to 33 and is 11 px wide around the stop's x.
            double x = s.Offset * r.Width, y = BarHeight + 2;
            bool sel = i == _selected, removing = _dragRemoving && i == _dragIndex;
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                c.BeginFigure(new Point(x, y), true, true);
                c.LineTo(new Point(x - StopSize / 2, y + StopSize / 2 + 0.5), true, false);
                c.LineTo(new Point(x - StopSize / 2, y + StopSize + 2), true, false);
                c.LineTo(new Point(x + StopSize / 2, y + StopSize + 2), true, false);
                c.LineTo(new Point(x + StopSize / 2, y + StopSize / 2 + 0.5), true, false);
            }
            geo.Freeze();
            var fill = new SolidColorBrush(s.Color.WithAlpha(255).ToWpf());
            var outline = new Pen(sel ? new SolidColorBrush(Theming.Token("C.Accent")) : Brushes.White, sel ? 2 : 1.2);
            if (removing) { fill.Opacity = 0.35; outline = new Pen(new SolidColorBrush(Theming.Token("C.Danger")), 1.5); }
            dc.DrawGeometry(fill, outline, geo);
        }
    }

    private int HitStop(Point p)
    {
        var r = BarRect;
        // Scans from the last stop back so the marker painted on top wins where markers overlap;
        // at offset 0.5 on a 200 px bar the hit box covers x 92.5 to 107.5 and y 18 to 36.
        for (int i = _stops.Count - 1; i >= 0; i--)
        {
            double x = _stops[i].Offset * r.Width;
            var hit = new Rect(x - (StopSize / 2) - 2, BarHeight, StopSize + 4, StopSize + 7);
            if (hit.Contains(p)) return i;
        }
        return -1;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        int hit = HitStop(p);
        if (hit >= 0)
        {
            _selected = hit; _dragIndex = hit; _dragRemoving = false;
            DragStarted?.Invoke();
            CaptureMouse(); SelectedStopChanged?.Invoke(SelectedStop); InvalidateVisual();
        }
        else if (BarRect.Contains(p))
        {
            double off = Math.Clamp(p.X / BarRect.Width, 0, 1);
            // The new stop's color comes from a linear-gradient Paint built over the current
            // stops, sampled at the clicked offset.
            var color = new Paint { Kind = PaintKind.LinearGradient, Stops = _stops }.ColorAt(off);
            var stop = new GradientStop(off, color);
            DragStarted?.Invoke();
            _stops.Add(stop); _selected = _stops.IndexOf(stop); _dragIndex = _selected; _dragRemoving = false;
            CaptureMouse(); SelectedStopChanged?.Invoke(stop); StopsChanged?.Invoke(); InvalidateVisual();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragIndex < 0) return;
        _dragPos = e.GetPosition(this);
        _stops[_dragIndex].Offset = Math.Clamp(_dragPos.X / Math.Max(1, BarRect.Width), 0, 1);
        // Removal is armed only while more than two stops exist, so a drag never leaves fewer than
        // two; with the default BarHeight the pointer must be below y 60.
        _dragRemoving = _stops.Count > 2 && _dragPos.Y > BarHeight + 42;
        StopsChanged?.Invoke(); InvalidateVisual();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (_dragIndex >= 0)
        {
            // The count is checked again on release, and the selection is clamped because removing
            // the last stop in the list would leave it one past the end.
            if (_dragRemoving && _stops.Count > 2) { _stops.RemoveAt(_dragIndex); _selected = Math.Min(_selected, _stops.Count - 1); SelectedStopChanged?.Invoke(SelectedStop); StopsChanged?.Invoke(); }
            _dragIndex = -1; _dragRemoving = false; ReleaseMouseCapture();
            DragCompleted?.Invoke();
            InvalidateVisual();
        }
    }
}
