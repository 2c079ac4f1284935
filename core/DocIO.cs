using System.Text.Json;
using System.Text.Json.Serialization;

namespace VectorEdit.Core;

/// <summary>Nativní formát .vec: dokument jako odsazený JSON (uzly s diskriminátorem typu).</summary>
public static class DocIO
{
    // Počítané vlastnosti (jen getter) se neukládají; výčty jako text, aby byl soubor čitelný.
    static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true, IgnoreReadOnlyProperties = true, Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(Document doc) => JsonSerializer.Serialize(doc, Opts);

    public static Document Deserialize(string json) =>
        JsonSerializer.Deserialize<Document>(json, Opts) ?? throw new InvalidDataException("Prázdný dokument.");

    public static void Save(Document doc, string path) => File.WriteAllText(path, Serialize(doc));

    public static Document Load(string path) => Deserialize(File.ReadAllText(path));
}
