/*
 * Attaches vector icons to WPF menu items at runtime, choosing each one by the item's header text.
 * Decorate walks down from a menu's top-level entries into every nested submenu. For each string
 * header it normalizes the text with Clean, looks it up in Map, and builds a Path whose fill
 * follows the TextDimB resource. Items that already have an icon, items whose header is not a
 * string, and headers missing from Map are left unchanged. Map is a public, mutable dictionary
 * shared by every call, so entries changed before Decorate runs take effect.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace VectorEdit.App;

/// <summary>
/// Ikony pro položky menu (XAML <MenuItem Header="…"> dostane Icon dynamicky, žádná
/// úprava XAML). Mapa podle hlavičky; stejný tah/barva jako palety. Položka bez záznamu
/// zůstává bez ikony.
/// </summary>
public static class MenuIcons
{
    /// <summary>
    /// Keys are complete header texts after Clean, compared with the dictionary's default ordinal,
    /// case-sensitive comparer, so "nový" would not match "Nový". Values are path strings passed
    /// unchanged to Icons.Make. Several headers share an identical string because the lookup
    /// matches exact text and each header therefore needs its own entry.
    /// </summary>
    public static readonly Dictionary<string, string> Map = new()
    {
        ["Nový"] = "M11 4 H13 V11 H20 V13 H13 V20 H11 V13 H4 V11 H11 Z",
        ["Nový ze schránky"] = "M9 3 H15 V5 H18 V21 H6 V5 H9 Z M8 7 V19 H16 V7 H15 V8 H9 V7 Z M10 4 V6 H14 V4 Z",
        ["Plátno podle obsahu"] = "M3 3 H9 V5 H5 V9 H3 Z M15 3 H21 V9 H19 V5 H15 Z M3 15 H5 V19 H9 V21 H3 Z M19 15 H21 V21 H15 V19 H19 Z M9.5 11.3 H14.5 V12.7 H9.5 Z",
        ["Otevřít"] = "M3 5 H10 L12 7 H21 V19 H3 Z",
        ["Uložit"] = "M4 3 H17 L21 7 V21 H4 Z M7 5 V9 H15 V5 Z M7 13 V19 H17 V13 Z",
        ["Uložit jako"] = "M4 3 H17 L21 7 V21 H4 Z M7 5 V9 H15 V5 Z M7 13 V19 H17 V13 Z",
        ["Exportovat PNG"] = "M12 3 L16 8 H13 V14 H11 V8 H8 Z M4 15 H6 V19 H18 V15 H20 V21 H4 Z",
        ["Exportovat SVG"] = "M12 3 L16 8 H13 V14 H11 V8 H8 Z M4 15 H6 V19 H18 V15 H20 V21 H4 Z",
        ["Importovat SVG"] = "M3 5 H10 L12 7 H21 V19 H3 Z",
        ["Vložit obrázek"] = "M3 5 H21 V19 H3 Z M5 7 V17 H19 V7 Z M6.5 15.5 L10 10.5 L12.7 14.2 L14.6 12 L17.5 15.5 Z M9.2 8.3 A1.5 1.5 0 1 1 9.2 11.3 A1.5 1.5 0 0 1 9.2 8.3 Z",
        ["Zpět"] = "M8 6 L8 9.5 C10 8 12.5 7.5 15 8.3 C18.5 9.4 20.5 13 19.6 16.5 L17.6 16 C18.3 13.5 16.9 10.9 14.4 10.1 C12.7 9.6 11 9.9 9.6 10.8 L12 13 H4 V5 Z",
        ["Znovu"] = "M16 6 L16 9.5 C14 8 11.5 7.5 9 8.3 C5.5 9.4 3.5 13 4.4 16.5 L6.4 16 C5.7 13.5 7.1 10.9 9.6 10.1 C11.3 9.6 13 9.9 14.4 10.8 L12 13 H20 V5 Z",
        ["Vyjmout"] = "M9 9 A2.5 2.5 0 1 1 9 4 A2.5 2.5 0 0 1 9 9 Z M9 20 A2.5 2.5 0 1 1 9 15 A2.5 2.5 0 0 1 9 20 Z M10.5 6 L20 17 L18 19 L9 9 Z M10.5 18 L20 7 L18 5 L9 15 Z",
        ["Kopírovat"] = "M8 4 H18 V16 H16 V6 H8 Z M4 8 H14 V20 H4 Z M6 10 V18 H12 V10 Z",
        ["Vložit"] = "M9 3 H15 V5 H18 V21 H6 V5 H9 Z M8 7 V19 H16 V7 H15 V8 H9 V7 Z M10 4 V6 H14 V4 Z",
        ["Vložit na místo"] = "M9 3 H15 V5 H18 V21 H6 V5 H9 Z M8 7 V19 H16 V7 H15 V8 H9 V7 Z M10 4 V6 H14 V4 Z",
        ["Vložit dopředu"] = "M9 3 H15 V5 H18 V21 H6 V5 H9 Z M8 7 V19 H16 V7 H15 V8 H9 V7 Z M10 4 V6 H14 V4 Z",
        ["Vložit dozadu"] = "M9 3 H15 V5 H18 V21 H6 V5 H9 Z M8 7 V19 H16 V7 H15 V8 H9 V7 Z M10 4 V6 H14 V4 Z",
        ["Opakovat transformaci"] = "M16 6 L16 9.5 C14 8 11.5 7.5 9 8.3 C5.5 9.4 3.5 13 4.4 16.5 L6.4 16 C5.7 13.5 7.1 10.9 9.6 10.1 C11.3 9.6 13 9.9 14.4 10.8 L12 13 H20 V5 Z",
        ["Exportovat výběr"] = "M12 3 L16 8 H13 V14 H11 V8 H8 Z M4 15 H6 V19 H18 V15 H20 V21 H4 Z",
        ["Duplikovat"] = "M8 4 H20 V16 H17 V14 H18 V6 H10 V7 H8 Z M4 8 H16 V20 H4 Z M6 10 V18 H14 V10 Z",
        ["Smazat"] = "M9 3 H15 L16 5 H20 V7 H4 V5 H8 Z M5.5 8.5 H18.5 L17.6 20.2 C17.5 21.2 16.7 22 15.7 22 H8.3 C7.3 22 6.5 21.2 6.4 20.2 Z M9.2 10.5 L9.6 19.8 H11 L10.8 10.5 Z M13.2 10.5 L13 19.8 H14.4 L14.8 10.5 Z",
        ["Seskupit"] = "M4 4 H10 V6 H6 V10 H4 Z M14 4 H20 V10 H18 V6 H14 Z M4 14 H6 V18 H10 V20 H4 Z M18 14 H20 V20 H14 V18 H18 Z M8 8 H16 V16 H8 Z",
        ["Zrušit skupinu"] = "M3 3 H9 V5 H5 V9 H3 Z M15 3 H21 V9 H19 V5 H15 Z M3 15 H5 V19 H9 V21 H3 Z M19 15 H21 V21 H15 V19 H19 Z M8 8 H16 V16 H8 Z",
        // Zamknout / Odemknout výběr — zámek
        ["Zamknout výběr"] = "M12 2 C14.8 2 17 4.2 17 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z M12 4 C10.3 4 9 5.3 9 7 V10 H15 V7 C15 5.3 13.7 4 12 4 Z M12 14 A1.7 1.7 0 0 0 11 17 V18.5 H13 V17 A1.7 1.7 0 0 0 12 14 Z",
        ["Zamknout"] = "M12 2 C14.8 2 17 4.2 17 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z M12 4 C10.3 4 9 5.3 9 7 V10 H15 V7 C15 5.3 13.7 4 12 4 Z M12 14 A1.7 1.7 0 0 0 11 17 V18.5 H13 V17 A1.7 1.7 0 0 0 12 14 Z",
        ["Odemknout vše"] = "M12 2 C14.8 2 17 4.2 17 7 H15 C15 5.3 13.7 4 12 4 C10.3 4 9 5.3 9 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z",
        ["Odemknout"] = "M12 2 C14.8 2 17 4.2 17 7 H15 C15 5.3 13.7 4 12 4 C10.3 4 9 5.3 9 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z",
        // Skrýt / Zobrazit výběr — zrcadlo Zámek/Odemknout
        ["Skrýt výběr"] = "M3.3 2 L22 20.7 L20.7 22 L17.4 18.7 C15.8 19.5 14 20 12 20 C7 20 3 16.5 1.5 13 C2.3 11.1 3.7 9.3 5.5 8 L2 4.4 Z M12 6 C17 6 21 9.5 22.5 13 C21.9 14.4 21 15.8 19.8 16.9 L18.4 15.5 C19.2 14.8 19.8 13.9 20.2 13 C18.6 10.2 15.5 8 12 8 C11.4 8 10.8 8.1 10.2 8.2 L8.6 6.6 C9.7 6.2 10.8 6 12 6 Z M7 9.4 L9.4 11.9 C9.2 12.2 9 12.6 9 13 C9 14.7 10.3 16 12 16 C12.4 16 12.8 15.9 13.1 15.7 L15 17.6 C14.1 17.9 13 18 12 18 C8.5 18 5.4 15.8 3.8 13 C4.5 11.6 5.6 10.3 7 9.4 Z",
        ["Skrýt"] = "M3.3 2 L22 20.7 L20.7 22 L17.4 18.7 C15.8 19.5 14 20 12 20 C7 20 3 16.5 1.5 13 C2.3 11.1 3.7 9.3 5.5 8 L2 4.4 Z M12 6 C17 6 21 9.5 22.5 13 C21.9 14.4 21 15.8 19.8 16.9 L18.4 15.5 C19.2 14.8 19.8 13.9 20.2 13 C18.6 10.2 15.5 8 12 8 C11.4 8 10.8 8.1 10.2 8.2 L8.6 6.6 C9.7 6.2 10.8 6 12 6 Z M7 9.4 L9.4 11.9 C9.2 12.2 9 12.6 9 13 C9 14.7 10.3 16 12 16 C12.4 16 12.8 15.9 13.1 15.7 L15 17.6 C14.1 17.9 13 18 12 18 C8.5 18 5.4 15.8 3.8 13 C4.5 11.6 5.6 10.3 7 9.4 Z",
        ["Zobrazit vše"] = "M12 5 C17 5 21 8.5 22.5 12 C21 15.5 17 19 12 19 C7 19 3 15.5 1.5 12 C3 8.5 7 5 12 5 Z M12 7 C8.5 7 5.4 9.2 3.8 12 C5.4 14.8 8.5 17 12 17 C15.5 17 18.6 14.8 20.2 12 C18.6 9.2 15.5 7 12 7 Z M12 9 A3 3 0 1 1 12 15 A3 3 0 0 1 12 9 Z",
        ["Zobrazit"] = "M12 5 C17 5 21 8.5 22.5 12 C21 15.5 17 19 12 19 C7 19 3 15.5 1.5 12 C3 8.5 7 5 12 5 Z M12 7 C8.5 7 5.4 9.2 3.8 12 C5.4 14.8 8.5 17 12 17 C15.5 17 18.6 14.8 20.2 12 C18.6 9.2 15.5 7 12 7 Z M12 9 A3 3 0 1 1 12 15 A3 3 0 0 1 12 9 Z",
        ["Předvolby"] = "M12 8 A4 4 0 1 1 12 16 A4 4 0 0 1 12 8 Z M12 10 A2 2 0 1 0 12 14 A2 2 0 0 0 12 10 Z M10.3 2 H13.7 L14.2 4.6 C14.9 4.9 15.6 5.3 16.2 5.8 L18.7 4.9 L20.4 7.9 L18.4 9.6 C18.5 10 18.5 10.4 18.5 10.8 L20.4 16.1 L18.7 19.1 L16.2 18.2 C15.6 18.7 14.9 19.1 14.2 19.4 L13.7 22 H10.3 L9.8 19.4 C9.1 19.1 8.4 18.7 7.8 18.2 L5.3 19.1 L3.6 16.1 L5.6 14.4 C5.5 14 5.5 13.6 5.5 13.2 L3.6 7.9 L5.3 4.9 L7.8 5.8 C8.4 5.3 9.1 4.9 9.8 4.6 Z",
        ["Sjednotit"] = "M4 4 H14 V9 H20 V20 H9 V14 H4 Z",
        ["Odečíst přední"] = "M4 4 H14 V9 H9 V14 H4 Z",
        ["Průnik"] = "M9 9 H14 V14 H9 Z M4 4 H14 V9 H9 V14 H4 Z M20 20 H9 V14 H14 V9 H20 Z",
        ["Vyloučit"] = "M4 4 H14 V9 H9 V14 H4 Z M20 20 H9 V14 H14 V9 H20 Z",
        ["Převést na křivky"] = "M4 4 H20 V8 H18 V6 H13 V18 H15.5 V20 H8.5 V18 H11 V6 H6 V8 H4 Z",
        ["Převést text na křivky"] = "M4 4 H20 V8 H18 V6 H13 V18 H15.5 V20 H8.5 V18 H11 V6 H6 V8 H4 Z",
        ["Převrátit vodorovně"] = "M11 2 H13 V22 H11 Z M9 5 V19 L2 12 Z M15 5 L22 12 L15 19 Z M15 8.4 V15.6 L18.6 12 Z",
        ["Převrátit svisle"] = "M2 11 H22 V13 H2 Z M5 9 H19 L12 2 Z M5 15 L12 22 L19 15 Z M8.4 17 H15.6 L12 20.6 Z",
        ["Otočit 90° doprava"] = "M12 3 C16.4 3 20.1 6.1 20.9 10.3 L23 10 L19.6 14.5 L16.4 10.6 L18.9 10.3 C18.1 7.2 15.3 5 12 5 C8.1 5 5 8.1 5 12 C5 15.9 8.1 19 12 19 C14.2 19 16.2 18 17.5 16.4 L19 17.7 C17.3 19.7 14.8 21 12 21 C7 21 3 17 3 12 C3 7 7 3 12 3 Z",
        ["Zcela dopředu"] = "M8 2 H22 V16 H16 V10 H8 Z M2 8 H14 V20 H2 Z",
        ["Zcela dozadu"] = "M8 2 H22 V16 H16 V14 H20 V4 H10 V8 H8 Z M2 8 H14 V20 H2 Z M4 10 V18 H12 V10 Z",
        ["Klávesové zkratky"] = "M3 6 H21 V18 H3 Z M5 8 V16 H19 V8 Z M6 9.5 H8 V11 H6 Z M9.5 9.5 H11.5 V11 H9.5 Z M13 9.5 H15 V11 H13 Z M16.5 9.5 H18 V11 H16.5 Z M6 12.5 H8 V14 H6 Z M9 13 H15 V14 H9 Z M16 12.5 H18 V14 H16 Z",
        ["O aplikaci"] = "M12 2 A10 10 0 1 0 12 22 A10 10 0 0 0 12 2 Z M12 4 A8 8 0 1 1 12 20 A8 8 0 0 1 12 4 Z M11 10 H13 V17 H11 Z M11 6.5 H13 V8.5 H11 Z",
        ["Licence"] = "M12 2 C14.8 2 17 4.2 17 7 V10 H18 C19.1 10 20 10.9 20 12 V20 C20 21.1 19.1 22 18 22 H6 C4.9 22 4 21.1 4 20 V12 C4 10.9 4.9 10 6 10 H7 V7 C7 4.2 9.2 2 12 2 Z M12 4 C10.3 4 9 5.3 9 7 V10 H15 V7 C15 5.3 13.7 4 12 4 Z M12 14 A1.7 1.7 0 0 0 11 17 V18.5 H13 V17 A1.7 1.7 0 0 0 12 14 Z",
        ["Zkontrolovat aktualizace"] = "M12 3 L16 8 H13 V14 H11 V8 H8 Z M4 15 H6 V19 H18 V15 H20 V21 H4 Z",
        ["Přiblížit"] = "M10 2 C14.4 2 18 5.6 18 10 C18 11.9 17.3 13.6 16.2 15 L21.6 20.3 L20.2 21.7 L14.9 16.3 C13.5 17.4 11.8 18 10 18 C5.6 18 2 14.4 2 10 C2 5.6 5.6 2 10 2 Z M10 4 C6.7 4 4 6.7 4 10 C4 13.3 6.7 16 10 16 C13.3 16 16 13.3 16 10 C16 6.7 13.3 4 10 4 Z M9 6 H11 V9 H14 V11 H11 V14 H9 V11 H6 V9 H9 Z",
        ["Oddálit"] = "M10 2 C14.4 2 18 5.6 18 10 C18 11.9 17.3 13.6 16.2 15 L21.6 20.3 L20.2 21.7 L14.9 16.3 C13.5 17.4 11.8 18 10 18 C5.6 18 2 14.4 2 10 C2 5.6 5.6 2 10 2 Z M10 4 C6.7 4 4 6.7 4 10 C4 13.3 6.7 16 10 16 C13.3 16 16 13.3 16 10 C16 6.7 13.3 4 10 4 Z M6 9 H14 V11 H6 Z",
        ["Vytvořit"] = "M11 4 H13 V11 H20 V13 H13 V20 H11 V13 H4 V11 H11 Z",
        ["Vybrat vše"] = "M3 3 H7 V5 H5 V7 H3 Z M17 3 H21 V7 H19 V5 H17 Z M3 17 H5 V19 H7 V21 H3 Z M19 17 H21 V21 H17 V19 H19 Z M8 8 H16 V16 H8 Z",
    };

    /// <summary>Vrátí ikonu pro hlavičku (null = bez záznamu → bez ikony).
    /// Ikona je vyplněná barvou textu menu.</summary>
    public static Path? For(string header)
    {
        // The header is normalized before the lookup so that an ellipsis or a counter suffix does
        // not prevent a match. For example, "Uložit jako…" becomes "Uložit jako".
        string key = Clean(header);
        // An unknown header returns null instead of throwing. DecorateItem treats null as "leave
        // Icon unset".
        if (!Map.TryGetValue(key, out string? d)) return null;
        // A new Path is built on every call rather than cached. A WPF element can have only one
        // parent, so a single Path instance could not be the Icon of two menu items at once.
        return Make(d);
    }

    /// <summary>
    /// The path data is handed to Icons.Make together with 15, and the fill is then replaced by a
    /// resource reference.
    /// </summary>
    private static Path Make(string data)
    {
        // Stejný tah i výplň jako tmavě šedý text menu (resource) — vyplněno.
        var p = Icons.Make(data, 15);
        // SetResourceReference creates a dynamic resource reference. The fill is resolved from
        // "TextDimB" in the element's resource scope and follows later changes to that resource. A
        // plain Fill assignment would fix the brush at creation time.
        p.SetResourceReference(Shape.FillProperty, "TextDimB");
        return p;
    }

    /// <summary>
    /// Reduces a displayed header to its lookup key in three steps: drop ellipsis characters, cut
    /// at the first " (", then trim.
    /// </summary>
    private static string Clean(string header)
    {
        // Only the single ellipsis character is removed. Three separate dots stay in the text, so
        // "Otevřít..." would not match the "Otevřít" key.
        header = header.Replace("…", "").Trim();
        // Example: in "Opakovat transformaci (2×)" the space before "(" sits at index 21, so
        // header[..21] yields "Opakovat transformaci". Only the first " (" counts, and a
        // parenthesis not preceded by a space is kept.
        int i = header.IndexOf(" (");   // „Opakovat transformaci (2×)" → základ
        // The i > 0 test in practice only excludes the not-found result (-1). After the Trim
        // above, the string cannot begin with a space, so index 0 cannot occur.
        if (i > 0) header = header[..i];
        // The second Trim removes spaces left before the cut. Example: "A  (x)" finds " (" at
        // index 2, giving "A " and then "A".
        return header.Trim();
    }

    /// <summary>Dosadí ikony do položek vnořených pod kořeny daného <see cref="Menu"/>
    /// (i do hlubších podmenu). Žádná úprava XAML; položka, jejíž hlavička
    /// není v <see cref="Map"/>, zůstane bez ikony.</summary>
    public static void Decorate(Menu menu)
    {
        // Only the top-level items are visited here, and they receive no icon themselves. Only
        // their descendants are decorated, through DecorateItem.
        foreach (var ob in menu.Items)
        {
            // Entries that are not MenuItem, such as separators, are skipped together with
            // anything below them.
            if (ob is MenuItem mi) DecorateItem(mi);
        }
    }

    /// <summary>
    /// Depth-first recursion over the submenu tree, with depth equal to the menu nesting. It
    /// decorates the children of the item passed in, never the item itself.
    /// </summary>
    private static void DecorateItem(MenuItem mi)
    {
        // The loop enumerates mi.Items while only changing each child's Icon. The Items collection
        // itself is not modified, so the enumeration stays valid.
        foreach (var ob in mi.Items)
        {
            // Non-MenuItem children are ignored here too.
            if (ob is MenuItem child)
            {
                // An Icon already set, whether from XAML or from an earlier Decorate call, is
                // kept. A second Decorate therefore neither replaces icons nor creates new Paths
                // for those items. Items whose Header is an object rather than a string get no
                // icon.
                if (child.Icon == null && child.Header is string h)
                {
                    // For applies the same Clean and Map lookup, so a header without an entry
                    // yields null here.
                    var g = For(h);
                    // Assignment happens only on a hit, so an unmatched item keeps Icon null. A
                    // later call, after Map gains an entry, can still fill it in.
                    if (g != null) child.Icon = g;
                }
                // The recursion sits outside the icon check, so submenus are still processed
                // beneath items that were skipped because they already had an icon or a non-string
                // header.
                DecorateItem(child);
            }
        }
    }
}
