/*
 * Edits one color kept as hue, saturation, value and alpha through three custom-drawn child
 * elements and a hex text box. Each child renders from the owner's private fields and, while
 * dragged, calls SetSv, SetHue or SetAlpha; these clamp, repaint every part and then raise
 * ColorChanged. The Color property converts to and from Rgba. Mouse-down through mouse-up or
 * capture loss on any bar is reported as one drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// Modern in-app color picker — saturation/value square + hue bar + alpha bar + hex field,
/// all rendered natively on the canvas, so it matches the glass UI (no Win32 dialog).
/// </summary>
public sealed class ColorPicker : Grid
{
    /// <summary>
    /// Raised only for user changes: drags, Enter, or an edited hex field. Setting Color from code
    /// repaints but raises nothing, so hosts get no echo of their own writes.
    /// </summary>
    public event Action<Rgba>? ColorChanged;

    /// <summary>True while the user is dragging on any bar — the host pauses history capture,
    /// so a whole drag counts as one undo step, exactly like Photoshop.</summary>
    public bool IsDragging { get; private set; }
    public event Action? DragStarted;
    public event Action? DragCompleted;
    private void BeginDrag() { IsDragging = true; DragStarted?.Invoke(); }
    private void EndDrag() { IsDragging = false; DragCompleted?.Invoke(); }

    /// <summary>(test hook) current hex text of the picker field</summary>
    public string DebugHexText => _hex.Text;

    private double _h; // 0..360
    private double _s = 1, _v = 1;
    private byte _a = 255;
    /// <summary>
    /// True only while ColorChanged handlers run inside Raise; the Color setter ignores any write
    /// made during that time.
    /// </summary>
    private bool _updating;

    private readonly SvSquare _sv;
    private readonly HueBar _hue;
    private readonly AlphaBar _alpha;
    private readonly TextBox _hex;

    public Rgba Color
    {
        get => Rgba.FromHsv(_h, _s, _v, _a);
        set
        {
            if (_updating) return;
            (double h, double s, double v) = value.ToHsv();
            // Hue isn't stored in black/white and would jump → keep the last one.
            if (s > 0.001 && v > 0.001) _h = h;
            // Only hue is guarded. Example: setting black gives v = 0, so the previous hue stays
            // and a later drag in the SV square resumes in that hue.
            _s = s; _v = v; _a = value.A;
            RefreshVisuals();
        }
    }

    public ColorPicker()
    {
        // The SV square and hue bar share row 0, and the alpha bar and hex row span both columns.
        // The star column takes whatever width the 18-pixel hue bar leaves.
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(110) });      // SV square
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });       // alpha
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });       // hex row
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });  // hue bar

        _sv = new SvSquare(this);
        Grid.SetRow(_sv, 0); Grid.SetColumn(_sv, 0);
        _sv.Margin = new Thickness(0, 0, 4, 0);

        _hue = new HueBar(this);
        Grid.SetRow(_hue, 0); Grid.SetColumn(_hue, 1);

        _alpha = new AlphaBar(this);
        Grid.SetRow(_alpha, 1); Grid.SetColumn(_alpha, 0); Grid.SetColumnSpan(_alpha, 2);
        _alpha.Margin = new Thickness(0, 4, 0, 0);

        // hex row
        var hexRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var lab = new TextBlock { Text = "Hex", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        lab.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        DockPanel.SetDock(lab, Dock.Left);
        _hex = new TextBox();
        // Enter applies the text; LostFocus only when the text was edited, so leaving an unedited
        // field (or leaving it after Enter) raises nothing.
        _hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyHex(); };
        _hex.LostFocus += (_, _) => { if (_hex.Text != Color.ToHex()) ApplyHex(); };
        hexRow.Children.Add(lab);
        hexRow.Children.Add(_hex);
        Grid.SetRow(hexRow, 2); Grid.SetColumn(hexRow, 0); Grid.SetColumnSpan(hexRow, 2);

        Children.Add(_sv);
        Children.Add(_hue);
        Children.Add(_alpha);
        Children.Add(hexRow);

        RefreshVisuals();
    }

    private void ApplyHex()
    {
        // A valid string goes through the Color setter and then notifies listeners. An invalid one
        // raises nothing, and RefreshVisuals overwrites the field with the current color's hex,
        // discarding the typed text.
        if (Rgba.TryParseHex(_hex.Text, out var c)) { Color = c; Raise(); }
        else RefreshVisuals();
    }

    private void Raise()
    {
        _updating = true;
        ColorChanged?.Invoke(Color);
        _updating = false;
    }

    private void RefreshVisuals()
    {
        // Only schedules repaints; each child draws later from the owner's fields. Writing the hex
        // text here does not call ApplyHex, which runs only on Enter or LostFocus.
        _sv.InvalidateVisual();
        _hue.InvalidateVisual();
        _alpha.InvalidateVisual();
        _hex.Text = Color.ToHex();
    }

    /// <summary>
    /// Each setter clamps, repaints and only then raises, so listeners see the hex text already
    /// updated.
    /// </summary>
    private void SetSv(double s, double v) { _s = Math.Clamp(s, 0, 1); _v = Math.Clamp(v, 0, 1); RefreshVisuals(); Raise(); }
    /// <summary>
    /// The 359.999 ceiling keeps hue below 360, so the bottom edge of the hue bar, which maps to
    /// 360, stores 359.999.
    /// </summary>
    private void SetHue(double h) { _h = Math.Clamp(h, 0, 359.999); RefreshVisuals(); Raise(); }
    /// <summary>
    /// Example: a = 0.5 gives Math.Round(127.5) = 128 under the default to-even rounding, so alpha
    /// becomes 128.
    /// </summary>
    private void SetAlpha(double a) { _a = (byte)Math.Clamp(Math.Round(a * 255), 0, 255); RefreshVisuals(); Raise(); }

    // ---------------------------------------------------------------- rendering helpers

    internal static void DrawChecker(DrawingContext dc, Rect rect, double cell = 5)
    {
        // The clip's corners match the 3-pixel rounding of the bars drawn over the checkerboard;
        // the Pop at the end removes this clip.
        dc.PushClip(new RectangleGeometry(rect, 3, 3));
        dc.DrawRectangle(Brushes.White, null, rect);
        var dark = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204));
        dark.Freeze();
        var row = 0;
        // Dark cells fill every other cell on a white base, with odd rows shifted by one cell.
        // Example with cell 5 from x = 0: row 0 fills x = 0, 10, 20 and row 1 fills 5, 15, 25.
        // Math.Min trims cells at the far edges.
        for (double y = rect.Top; y < rect.Bottom; y += cell, row++)
            for (double x = rect.Left + (row % 2 == 0 ? 0 : cell);
                 x < rect.Right; x += cell * 2)
                dc.DrawRectangle(dark, null, new Rect(x, y, Math.Min(cell, rect.Right - x), Math.Min(cell, rect.Bottom - y)));
        dc.Pop();
    }

    // ---------------------------------------------------------------- SV square (saturation × value)

    private sealed class SvSquare : FrameworkElement
    {
        private readonly ColorPicker _owner;
        private bool _dragging;
        public SvSquare(ColorPicker owner) { _owner = owner; Cursor = Cursors.Cross; }

        protected override void OnRender(DrawingContext dc)
        {
            var r = new Rect(0, 0, ActualWidth, ActualHeight);
            // white→pure (horizontal), transparent→black (vertical)
            var hueCol = Rgba.FromHsv(_owner._h, 1, 1, 255).ToWpf();
            var grad = new LinearGradientBrush(Colors.White, hueCol, 0);
            dc.DrawRoundedRectangle(grad, null, r, 3, 3);
            var blk = new LinearGradientBrush(Colors.Transparent, Colors.Black, 90);
            dc.DrawRoundedRectangle(blk, null, r, 3, 3);
            // The inverse of Update, with v = 1 at the top. Example: s = 0.25 and v = 0.75 on a
            // 200×110 square put the marker at (50, 27.5).
            double x = _owner._s * ActualWidth, y = (1 - _owner._v) * ActualHeight;
            dc.DrawEllipse(null, new Pen(Brushes.White, 1.6), new Point(x, y), 5, 5);
            dc.DrawEllipse(null, new Pen(Brushes.Black, 1), new Point(x, y), 6.2, 6.2);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        { _dragging = true; _owner.BeginDrag(); CaptureMouse(); Update(e.GetPosition(this)); }
        protected override void OnMouseMove(MouseEventArgs e) { if (_dragging) Update(e.GetPosition(this)); }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        { if (_dragging) { _dragging = false; ReleaseMouseCapture(); _owner.EndDrag(); } }
        protected override void OnLostMouseCapture(MouseEventArgs e) { if (_dragging) { _dragging = false; _owner.EndDrag(); } }
        /// <summary>
        /// Math.Max(1, …) avoids dividing by zero before layout, and SetSv clamps points outside
        /// the square. Example: x = 50 on a 200-wide square gives s = 0.25; y = 110 on a 110-high
        /// one gives v = 0.
        /// </summary>
        private void Update(Point p) => _owner.SetSv(p.X / Math.Max(1, ActualWidth), 1 - p.Y / Math.Max(1, ActualHeight));
    }

    // ---------------------------------------------------------------- vertical hue bar

    private sealed class HueBar : FrameworkElement
    {
        private readonly ColorPicker _owner;
        private bool _dragging;
        public HueBar(ColorPicker owner) { _owner = owner; Cursor = Cursors.SizeNS; }

        protected override void OnRender(DrawingContext dc)
        {
            var stops = new GradientStopCollection();
            // Seven stops for hue 0, 60, …, 360 sit at offsets 0, 1/6, …, 1. Angle 90 runs the
            // gradient top to bottom, matching the y-to-hue mapping in Update.
            for (int i = 0; i <= 6; i++)
                stops.Add(new System.Windows.Media.GradientStop(Rgba.FromHsv(i * 60, 1, 1, 255).ToWpf(), i / 6.0));
            var grad = new LinearGradientBrush(stops, 90);
            dc.DrawRoundedRectangle(grad, null, new Rect(0, 0, ActualWidth, ActualHeight), 3, 3);
            // Example: hue 180 on a 110-high bar centres the marker at y = 55.
            double y = _owner._h / 360.0 * ActualHeight;
            dc.DrawRectangle(null, new Pen(Brushes.White, 2), new Rect(0.5, y - 2, ActualWidth - 1, 4));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        { _dragging = true; _owner.BeginDrag(); CaptureMouse(); Update(e.GetPosition(this)); }
        protected override void OnMouseMove(MouseEventArgs e) { if (_dragging) Update(e.GetPosition(this)); }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        { if (_dragging) { _dragging = false; ReleaseMouseCapture(); _owner.EndDrag(); } }
        protected override void OnLostMouseCapture(MouseEventArgs e) { if (_dragging) { _dragging = false; _owner.EndDrag(); } }
        /// <summary>
        /// Clamped before scaling, so dragging above or below the bar gives hue 0 or 360, and
        /// SetHue lowers 360 to 359.999.
        /// </summary>
        private void Update(Point p) => _owner.SetHue(Math.Clamp(p.Y / Math.Max(1, ActualHeight), 0, 1) * 360);
    }

    // ---------------------------------------------------------------- horizontal alpha bar

    private sealed class AlphaBar : FrameworkElement
    {
        private readonly ColorPicker _owner;
        private bool _dragging;
        public AlphaBar(ColorPicker owner) { _owner = owner; Cursor = Cursors.SizeWE; }

        protected override void OnRender(DrawingContext dc)
        {
            var r = new Rect(0, 0, ActualWidth, ActualHeight);
            DrawChecker(dc, r, 5);
            // The current color made opaque. The gradient runs from its RGB at alpha 0 on the left
            // to alpha 255 on the right, over the checkerboard.
            var col = Rgba.FromHsv(_owner._h, _owner._s, _owner._v, 255).ToWpf();
            var grad = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, col.R, col.G, col.B), col, 0);
            dc.DrawRoundedRectangle(grad, null, r, 3, 3);
            double x = _owner._a / 255.0 * ActualWidth;
            dc.DrawRectangle(null, new Pen(Brushes.White, 2), new Rect(x - 2, 0.5, 4, ActualHeight - 1));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        { _dragging = true; _owner.BeginDrag(); CaptureMouse(); Update(e.GetPosition(this)); }
        protected override void OnMouseMove(MouseEventArgs e) { if (_dragging) Update(e.GetPosition(this)); }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        { if (_dragging) { _dragging = false; ReleaseMouseCapture(); _owner.EndDrag(); } }
        protected override void OnLostMouseCapture(MouseEventArgs e) { if (_dragging) { _dragging = false; _owner.EndDrag(); } }
        private void Update(Point p) => _owner.SetAlpha(Math.Clamp(p.X / Math.Max(1, ActualWidth), 0, 1));
    }
}
