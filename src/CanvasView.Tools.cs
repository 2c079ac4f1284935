using System.Windows.Input;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

// Nástroje plátna kromě pera: volá je rozdělení myši v CanvasView.cs podle aktivního nástroje.
public sealed partial class CanvasView
{
    private void ToolDown(Tool t, Vec2 p, MouseButtonEventArgs e)
    {
        switch (t)
        {
            case Tool.Hand: Cursor = Cursors.ScrollAll; break;
            case Tool.Zoom: ZoomBy(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.5 : 2, _downS); break;
        }
    }

    private void ToolMove(Tool t, Vec2 p, MouseEventArgs e)
    {
        switch (t)
        {
            case Tool.Hand when e.LeftButton == MouseButtonState.Pressed: PanBy(e.GetPosition(this) - _lastS); break;
        }
    }

    private void ToolUp(Tool t, Vec2 p, MouseButtonEventArgs e)
    {
        switch (t)
        {
            case Tool.Hand: UpdateCursor(); break;
        }
    }

    private void ToolDoubleClick(Tool t, Vec2 p)
    {
        switch (t)
        {
            // Druhý klik dvojkliku lupou přibližuje dál.
            case Tool.Zoom: ZoomBy(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.5 : 2, _downS); break;
        }
    }

    private void RenderToolOverlay(DrawingContext dc)
    {
        switch (ToolState.Shared.ActiveTool)
        {
            case Tool.Artboard: DrawHandles(dc, _ed.Doc.ActiveBoard.Rect); break;
        }
    }
}
