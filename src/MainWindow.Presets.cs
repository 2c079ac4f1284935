/*
 * Holds private static lookup tables for the main window: named stroke dash patterns, default
 * colour swatches, and the tool-button definitions. The tables are built once per type and are
 * read-only references that only other parts of the partial MainWindow class can reach. ToolDefs
 * has seventeen entries, each pairing a Tool value with an icon path, tooltip text and a shortcut
 * key string. Each key is one character or empty. Polygon, Star, ShapeBuilder and Artboard have
 * empty keys, so their tuples carry no key. Line's key is a single backslash, which must be
 * written escaped as "\\" in the literal. ShapeBuilder's tooltip mentions Shift+M even though its
 * key field is empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The attribute silences the naming-style analyzer rule for this field only; ToolDefs below
    /// has no such attribute. Each entry pairs a display label with a dash array. The first entry
    /// has an empty array. Each other label lists the same numbers as its array, so "Čerchovaná
    /// 12·3·3·3" matches {12, 3, 3, 3}, and a label must be edited together with its values to stay
    /// accurate. Every non-empty array has an even count of values: two or four.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Pojmenovací styl")]
    private static readonly (string name, double[] pattern)[] DashPresets =
    [
        ("Plná", Array.Empty<double>()),
        ("Čárky 4·2", new double[] { 4, 2 }),
        ("Čárky 8·4", new double[] { 8, 4 }),
        ("Tečky 1·2", new double[] { 1, 2 }),
        ("Čerchovaná 12·3·3·3", new double[] { 12, 3, 3, 3 }),
    ];

    /// <summary>
    /// Same naming-rule suppression as above. The palette holds twelve colours as six-digit #RRGGBB
    /// strings with no alpha part. They are kept as text rather than Color values, so any new entry
    /// has to follow that same string form.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Pojmenovací styl")]
    private static readonly string[] DefaultSwatches =
    [
        // černobílá a chromatika
        "#000000", "#FFFFFF", "#E5484D", "#FF8C00", "#FFC828", "#46A758", "#12A594",
        "#409EFF", "#6E56CF", "#E93D82", "#8D8D8D", "#B5926B",
    ];

    // definice nástrojových tlačítek; ikona je SVG cesta
    private static readonly (Tool tool, string icon, string tip, string key)[] ToolDefs =
    [
        (Tool.Select, "M6 2 L6 19 L10.5 15.5 L13.2 21.5 L15.6 20.4 L12.9 14.5 L18.5 14 Z", "Výběr", "V"),
        (Tool.DirectSelect, "M6 2 L6 19 L10.5 15.5 L13.2 21.5 L15.6 20.4 L12.9 14.5 L18.5 14 Z M8 6.5 L8 14.6 L10 13 L14.2 12.6 L8 6.5 Z", "Přímý výběr", "A"),
        (Tool.Pen, "M15.5 3.6 L20.4 8.5 L9.9 19 C9.6 19.3 9.2 19.5 8.8 19.6 L3.7 20.6 C3.3 20.7 3.3 20.7 3.4 20.3 L4.4 15.2 C4.5 14.8 4.7 14.4 5 14.1 Z M17 2.1 C17.5 1.6 18.3 1.6 18.8 2.1 L21.9 5.2 C22.4 5.7 22.4 6.5 21.9 7 L21.1 7.8 L16.2 2.9 Z M6.7 15.8 A1.6 1.6 0 1 0 8.2 17.3 L7.5 16.5 Z", "Pero", "P"),
        (Tool.Pencil, "M16.7 3.3 L20.7 7.3 L8 20 L3 21 L4 16 Z M15.3 4.7 L6 14 L10 18 L19.3 8.7 Z M17.4 2.6 C17.9 2.1 18.7 2.1 19.2 2.6 L21.4 4.8 C21.9 5.3 21.9 6.1 21.4 6.6 L20.9 7.1 L16.9 3.1 Z", "Tužka", "N"),
        (Tool.Scissors, "M6 4 A3 3 0 1 0 6 10 A3 3 0 0 0 6 4 Z M6 5.6 A1.4 1.4 0 1 1 6 8.4 A1.4 1.4 0 0 1 6 5.6 Z M6 14 A3 3 0 1 0 6 20 A3 3 0 0 0 6 14 Z M6 15.6 A1.4 1.4 0 1 1 6 18.4 A1.4 1.4 0 0 1 6 15.6 Z M8.7 9.4 L21 17.5 L20 19 L11.5 13.4 Z M11.5 10.6 L20 5 L21 6.5 L8.7 14.6 L8 12 Z", "Nůžky", "C"),
        (Tool.Rectangle, "M3 5 H21 V19 H3 Z M5 7 V17 H19 V7 Z", "Obdélník", "M"),
        (Tool.Ellipse, "M12 4 C17 4 21 7.6 21 12 C21 16.4 17 20 12 20 C7 20 3 16.4 3 12 C3 7.6 7 4 12 4 Z M12 6 C8.1 6 5 8.7 5 12 C5 15.3 8.1 18 12 18 C15.9 18 19 15.3 19 12 C19 8.7 15.9 6 12 6 Z", "Elipsa", "L"),
        (Tool.Polygon, "M12 3 L21 9.5 L17.6 20 H6.4 L3 9.5 Z M12 5.5 L5.4 10.3 L7.9 18 H16.1 L18.6 10.3 Z", "Mnohoúhelník", ""),
        (Tool.Star, "M12 2.5 L14.6 8.6 L21.2 9.2 L16.2 13.5 L17.7 20 L12 16.5 L6.3 20 L7.8 13.5 L2.8 9.2 L9.4 8.6 Z", "Hvězda", ""),
        (Tool.Line, "M4.3 18.3 L18.3 4.3 L19.7 5.7 L5.7 19.7 Z", "Čára", "\\"),
        (Tool.ShapeBuilder, "M3 5 H13 V15 H3 Z M5 7 V13 H11 V7 Z M9 9 H19 V19 H9 Z M11 11 V17 H17 V11 Z M9 9 H13 V15 H11 V11 H9 Z", "Vytváření tvarů (Shift+M)", ""),
        (Tool.Text, "M4 4 H20 V8 H18 V6 H13 V18 H15.5 V20 H8.5 V18 H11 V6 H6 V8 H4 Z", "Text", "T"),
        (Tool.Eyedropper, "M20.7 3.3 C19.4 2 17.3 2 16 3.3 L13.4 5.9 L12.3 4.8 L10.9 6.2 L17.8 13.1 L19.2 11.7 L18.1 10.6 L20.7 8 C22 6.7 22 4.6 20.7 3.3 Z M11.4 7.7 L3.9 15.2 C3.4 15.7 3.1 16.4 3 17.1 L2.5 20.4 C2.4 21 3 21.6 3.6 21.5 L6.9 21 C7.6 20.9 8.3 20.6 8.8 20.1 L16.3 12.6 Z M5.3 16.6 L11.4 10.5 L13.5 12.6 L7.4 18.7 C7.2 18.9 7 19 6.7 19 L4.9 19.3 L5 17.3 C5 17 5.1 16.8 5.3 16.6 Z", "Kapátko", "I"),
        (Tool.Gradient, "M3 5 H21 V19 H3 Z M5 7 V17 H7 V7 Z M9 7 V17 H11 V7 Z M13 7 V17 H15 V7 Z M17 7 V17 H19 V7 Z", "Přechod", "G"),
        (Tool.Hand, "M9.5 3.5 C10.2 3.5 10.7 4 10.7 4.7 V10.5 H11.8 V3.7 C11.8 3 12.3 2.5 13 2.5 C13.7 2.5 14.2 3 14.2 3.7 V10.5 H15.3 V4.7 C15.3 4 15.8 3.5 16.5 3.5 C17.2 3.5 17.7 4 17.7 4.7 V13.5 L19.4 11.4 C19.9 10.8 20.8 10.8 21.2 11.4 C21.5 11.8 21.5 12.3 21.2 12.7 L16.9 19.4 C16 20.8 14.4 21.7 12.7 21.7 H11.5 C8.7 21.7 6.4 19.4 6.4 16.6 V8 C6.4 7.3 6.9 6.8 7.6 6.8 C8.3 6.8 8.8 7.3 8.8 8 V10.5 L8.3 10.5 V4.7 C8.3 4 8.8 3.5 9.5 3.5 Z", "Ruka (posun plátna)", "H"),
        (Tool.Zoom, "M10 2 C14.4 2 18 5.6 18 10 C18 11.9 17.3 13.6 16.2 15 L21.6 20.3 L20.2 21.7 L14.9 16.3 C13.5 17.4 11.8 18 10 18 C5.6 18 2 14.4 2 10 C2 5.6 5.6 2 10 2 Z M10 4 C6.7 4 4 6.7 4 10 C4 13.3 6.7 16 10 16 C13.3 16 16 13.3 16 10 C16 6.7 13.3 4 10 4 Z M9 6 H11 V9 H14 V11 H11 V14 H9 V11 H6 V9 H9 Z", "Lupa (Alt = oddálit)", "Z"),
        (Tool.Artboard, "M3 3 H9 V5 H5 V9 H3 Z M15 3 H21 V9 H19 V5 H15 Z M3 15 H5 V19 H9 V21 H3 Z M19 15 H21 V21 H15 V19 H19 Z M9.5 11.3 H14.5 V12.7 H9.5 Z", "Plátno (velikost tažením úchytů)", ""),
    ];
}
