/*
 * Base for modal dialogs that ask for one number. The constructor builds a labelled field seeded
 * with the initial value and adds a dimmed hint line below it. Each subclass only exposes Value
 * under its own name and type. Validate keeps the dialog open while the entry does not parse,
 * putting focus back in the field.
 */
using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Dialog s jednou číselnou hodnotou: pole, ořez do rozsahu, neplatné číslo dialog nezavře.</summary>
public abstract class ValueDialog : ThemedDialog
{
    private readonly TextBox _box;
    private readonly double _min, _max;

    /// <summary>
    /// Read again from the box on every access. NaN is ParseNum's fallback, and Math.Clamp returns
    /// NaN unchanged, so an unparsable entry stays NaN. A parsed value is pulled into range: 500
    /// typed into the tolerance dialog becomes 100.
    /// </summary>
    protected double Value => Math.Clamp(ParseNum(_box, double.NaN), _min, _max);

    protected ValueDialog(string title, string label, double initial, double min, double max, string hint) : base(title, 360)
    {
        (_min, _max) = (min, max);
        _box = AddField(label, initial.ToString("0.##"));
        var t = new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        Body.Children.Add(t);
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    protected override bool Validate()
    {
        if (!double.IsNaN(Value)) return true;
        _box.Focus();
        _box.SelectAll();
        return false;
    }
}

/// <summary>Zjednodušit cestu — tolerance.</summary>
public sealed class SimplifyDialog() : ValueDialog("Zjednodušit cestu", "Tolerance (px):", 2, 0.1, 100,
    "Větší tolerance ponechá méně kotev (0,1–100 px).")
{
    public double Tolerance => Value;
}

/// <summary>Posunout cestu — vzdálenost se znaménkem.</summary>
public sealed class OffsetDialog() : ValueDialog("Posunout cestu", "Posun (px):", 10, -1000, 1000,
    "Kladný posun cestu zvětší, záporný zmenší.")
{
    public double Distance => Value;
}

/// <summary>Prolnutí dvou cest — počet mezikroků.</summary>
public sealed class BlendDialog() : ValueDialog("Prolnutí", "Počet kroků:", 3, 1, 100,
    "Počet mezitvarů mezi oběma cestami (1–100).")
{
    /// <summary>
    /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int Steps => (int)Math.Round(Value);
}

/// <summary>Zaoblit rohy — poloměr.</summary>
public sealed class RoundCornersDialog() : ValueDialog("Zaoblit rohy", "Poloměr (px):", 10, 0.1, 1000,
    "Zaoblí ostré rohy s rovnými rameny.")
{
    public double Radius => Value;
}
