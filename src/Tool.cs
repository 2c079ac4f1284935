/*
 * Lists seventeen tools; Select, listed first, is the default zero value.
 */
namespace VectorEdit.App;

public enum Tool
{
    Select,
    DirectSelect,
    Pen,
    Pencil,
    Scissors,
    Rectangle,
    Ellipse,
    Polygon,
    Star,
    Line,
    Text,
    Eyedropper,
    Gradient,
    Hand,
    Zoom,
    Artboard,
    ShapeBuilder
}
