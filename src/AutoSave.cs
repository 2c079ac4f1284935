using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// Pojistka proti pádu: průběžně ukládá dirty dokumenty do %APPDATA%\VectorEdit\autosave.
/// <para>
/// Po pádu procesu zůstanou soubory; při dalším startu je lze nabídnout k obnově.
/// Nedirty dokumenty svůj záznam mažou.
/// </para>
/// </summary>
public static class AutoSave
{
    /// <summary>Složka autosave souborů.</summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VectorEdit", "autosave");

    /// <summary>Id autosave souborů pro každý Editor.</summary>
    private static readonly Dictionary<Editor, string> Ids = new();
    /// <summary>
    /// Each editor keeps one id for the life of the process, so repeated saves overwrite the same
    /// pair of files instead of creating new ones.
    /// </summary>
    private static string IdFor(Editor ed) => Ids.TryGetValue(ed, out string? id) ? id : Ids[ed] = Guid.NewGuid().ToString("N");

    private sealed class Meta
    {
        public string Title { get; set; } = "";
        public string? OriginalPath { get; set; }
        public DateTime SavedAt { get; set; }
    }

    /// <summary>Uloží dirty dokumenty; nedirty záznamy maže. Chyby I/O se polykají.</summary>
    public static void SaveAll(IEnumerable<Editor> editors)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            foreach (Editor ed in editors)
            {
                // A clean document deletes its snapshot, so recovery only offers documents that
                // still had unsaved changes.
                if (!ed.Dirty) { Remove(ed); continue; }

                string id = IdFor(ed);
                // The document is written before its metadata; a crash between the two leaves a
                // .vec without .meta.json, which recovery still lists under a default title.
                File.WriteAllText(Path.Combine(Dir, id + ".vec"), DocIO.Serialize(ed.Doc));
                var meta = new Meta { Title = ed.Doc.Title, OriginalPath = ed.FilePath, SavedAt = DateTime.Now };
                File.WriteAllText(Path.Combine(Dir, id + ".meta.json"), JsonSerializer.Serialize(meta));
            }
        }
        catch { /* pojistka nesmí shodit aplikaci */ }
    }

    public static void Remove(Editor ed)
    {
        // Když editor nikdy nezískal id, není co mazat.
        if (!Ids.TryGetValue(ed, out string? id)) return;
        try
        {
            File.Delete(Path.Combine(Dir, id + ".vec"));
            File.Delete(Path.Combine(Dir, id + ".meta.json"));
        }
        catch { }
    }

    public static void Clear()
    {
        // Deleting recursively removes every snapshot, including ones from earlier sessions not
        // yet recovered.
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { }
    }

    /// <summary>Osiřelé snímky: (cesta .vec, původní cesta souboru nebo null, jméno okna).</summary>
    public static List<(string Path, string? OriginalPath, string Title)> FindOrphans()
    {
        var list = new List<(string, string?, string)>();
        try
        {
            if (!Directory.Exists(Dir)) return list;
            foreach (string vec in Directory.GetFiles(Dir, "*.vec"))
            {
                string? original = null;
                string title = "Obnovený dokument";
                // For "x.vec" this gives "x.meta.json", matching the names written in SaveAll.
                string meta = Path.ChangeExtension(vec, null) + ".meta.json";
                if (File.Exists(meta))
                {
                    try
                    {
                        Meta? m = JsonSerializer.Deserialize<Meta>(File.ReadAllText(meta));
                        original = m?.OriginalPath;
                        // A missing or empty title keeps the default so every recovered entry has
                        // a displayable name.
                        if (!string.IsNullOrEmpty(m?.Title)) title = m.Title;
                    }
                    catch { }
                }
                list.Add((vec, original, title));
            }
        }
        catch { }
        return list;
    }
}
