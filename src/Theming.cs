/*
 * Switches the app between a dark and a light palette by rewriting application-wide resources at
 * runtime. Apply picks one hex table and, for each pair in Map, writes the parsed Color under its
 * C.* key and a matching brush under the paired key, so DynamicResource references to either
 * refresh. Token reads a color back from those same resources for drawing in code.
 */
using System.Collections.Generic;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>Tmavý / světlý vzhled — přepíná barvy DynamicResource v App.xaml.</summary>
public static class Theming
{
    /// <summary>
    /// The initial Dark value changes no resources by itself; only Apply writes the palette.
    /// </summary>
    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    // Klíč barvy (C.*) a klíč jejího štětce — přepisují se oba.
    private static readonly (string C, string B)[] Map =
    {
        ("C.Bg0", "Bg0"), ("C.Bg1", "Bg1"), ("C.Bg2", "Bg2"), ("C.Bg3", "Bg3"),
        ("C.Border", "BorderB"), ("C.BorderLight", "BorderLightB"),
        ("C.Text", "TextB"), ("C.TextDim", "TextDimB"),
        ("C.Accent", "AccentB"), ("C.AccentDim", "AccentDimB"), ("C.Danger", "DangerB"),
        ("C.CanvasBack", "CanvasBackB"),
    };

    /// <summary>
    /// Both tables must hold every C.* key named in Map, or the lookup in Apply throws.
    /// </summary>
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["C.Bg0"] = "#FF1E1E1E", ["C.Bg1"] = "#FF252526", ["C.Bg2"] = "#FF2D2D30",
        ["C.Bg3"] = "#FF3A3A3D", ["C.Border"] = "#FF3F3F46", ["C.BorderLight"] = "#FF55555C",
        ["C.Text"] = "#FFF0F0F0", ["C.TextDim"] = "#FF9E9EA3",
        ["C.Accent"] = "#FF409EFF", ["C.AccentDim"] = "#FF2B6CB0", ["C.Danger"] = "#FFE5484D",
        ["C.CanvasBack"] = "#FF3C3C3F",
    };
    private static readonly Dictionary<string, string> Light = new()
    {
        ["C.Bg0"] = "#FFF5F5F7", ["C.Bg1"] = "#FFEBEBEE", ["C.Bg2"] = "#FFFFFFFF",
        ["C.Bg3"] = "#FFDDDDE2", ["C.Border"] = "#FFC9C9CF", ["C.BorderLight"] = "#FFB0B0B8",
        ["C.Text"] = "#FF1B1B1F", ["C.TextDim"] = "#FF6E6E76",
        ["C.Accent"] = "#FF1677FF", ["C.AccentDim"] = "#FF69A9FF", ["C.Danger"] = "#FFD92D20",
        ["C.CanvasBack"] = "#FFCFCFD4",
    };

    public static void Apply(AppTheme theme)
    {
        Current = theme;
        // Any value other than Dark selects the Light table.
        var map = theme == AppTheme.Dark ? Dark : Light;
        var res = System.Windows.Application.Current.Resources;
        foreach (var (c, b) in Map)
        {
            var col = (System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(map[c]);
            res[c] = col;
            var brush = new System.Windows.Media.SolidColorBrush(col);
            // A frozen brush is immutable and needs no change tracking; each Apply creates a fresh
            // one per key.
            brush.Freeze();
            res[b] = brush;
        }
    }

    /// <summary>Aktuální tokenová barva pro kreslení v kódu (canvas).</summary>
    public static System.Windows.Media.Color Token(string key)
        => (System.Windows.Media.Color)System.Windows.Application.Current.Resources[key];
}
