/*
 * Holds user preferences as one static instance serialized to JSON under the roaming
 * application-data folder. Load replaces Current from that file, and falls back to defaults when
 * the file is unreadable, malformed or contains JSON null. Save writes Current back and creates
 * the folder first. Properties with initializers keep those defaults when their keys are absent
 * from the JSON.
 */
using System;
using System.IO;
using System.Text.Json;

namespace VectorEdit.App;

/// <summary>Uživatelská nastavení (uložená v %APPDATA%).</summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; }
    public bool ShowGrid { get; set; }
    public bool SnapToGrid { get; set; }

    /// <summary>
    /// License and trial state are stored in the same settings file as the display preferences.
    /// </summary>
    public string? LicenseEmail { get; set; }
    public string? LicenseKey { get; set; }
    public bool LicenseValid { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
    public DateTime? TrialStartUtc { get; set; }

    public double GridSize { get; set; } = 20;
    public int GridSubdivisions { get; set; } = 4;
    public bool ShowRulers { get; set; } = true;
    public bool ShowGuides { get; set; } = true;
    public bool SnapToGuides { get; set; } = true;
    /// <summary>Smart guides: při přesouvání tvaru se uchytí na hrany/středy ostatních tvarů.</summary>
    public bool SmartGuides { get; set; } = true;
    public double NudgeStep { get; set; } = 1;
    public double NudgeStepBig { get; set; } = 10;
    public System.Collections.Generic.List<string> RecentFiles { get; set; } = new();

    // Uživatelské barvy panelu Barvy (HEX).
    public System.Collections.Generic.List<string> UserSwatches { get; set; } = new();
    /// <summary>
    /// These are the width and height used for newly created documents.
    /// </summary>
    public double DefaultDocWidth { get; set; } = 800;   // velikost nového dokumentu
    public double DefaultDocHeight { get; set; } = 600;

    /// <summary>
    /// Starts as defaults, so code that reads settings before Load still gets usable values.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "VectorEdit", "settings.json");

    public static void Load()
    {
        try
        {
            // When the file does not exist, Current is left unchanged rather than reset.
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { Current = new(); }
    }

    /// <summary>Přidá soubor na začátek seznamu nedávných (max. 10, bez duplicit).</summary>
    public static void AddRecentFile(string path)
    {
        // Removing before inserting keeps entries unique by exact string match. For example,
        // adding b to [a, b, c] yields [b, a, c].
        Current.RecentFiles.Remove(path);
        Current.RecentFiles.Insert(0, path);
        // Only the ten most recent entries are kept, and the oldest ones at the end are dropped.
        if (Current.RecentFiles.Count > 10)
            Current.RecentFiles.RemoveRange(10, Current.RecentFiles.Count - 10);
        // The change is persisted immediately.
        Save();
    }

    /// <summary>Adresa serveru: je-li nastavena proměnná VECTOREDIT_SERVER (např. http://127.0.0.1:5087), nahradí schéma a hostitele.</summary>
    public static string ServerUrl(string url) =>
        Environment.GetEnvironmentVariable("VECTOREDIT_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + new Uri(url).PathAndQuery : url;

    public static void Save()
    {
        // Any exception from creating the folder or writing the file is ignored, so callers
        // receive no indication of failure.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
