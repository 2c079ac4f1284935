/*
 * Names the two paint targets; Fill, listed first, is the default zero value.
 */
namespace VectorEdit.App;

public enum PaintTarget
{
    Fill,
    Stroke
}
