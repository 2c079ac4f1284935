/*
 * Checks a remote manifest for a newer version, downloads the update package into a temp folder
 * while reporting progress, then hands it to a separate updater process and exits. Callers are
 * expected to run CheckForUpdateAsync, test the result with IsNewerVersion, pass it to
 * DownloadUpdateAsync, and give the returned path to LaunchUpdater. All requests share one static
 * HttpClient with an eight-second timeout.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VectorEdit.App;

public sealed class UpdateService
{
    public const string VersionUrl = "https://updates.example/new/api/apps/vectoredit/version";

    private static readonly HttpClient _http = CreateClient();
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(8),
        DefaultRequestHeaders = { ExpectContinue = false },
    };

    public string CurrentVersion { get; }

    public UpdateService()
    {
        CurrentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            // Any failure here, whether network, HTTP status or malformed JSON, is caught below
            // and reported as null.
            string json = await _http.GetStringAsync(AppSettings.ServerUrl(VersionUrl));
            return JsonSerializer.Deserialize<UpdateInfo>(json, _jsonOpts);
        }
        catch { return null; }
    }

    public bool IsNewerVersion(UpdateInfo info)
    {
        // Both strings must parse, so an unparseable remote or local version means no update;
        // "2.5.0" against "2.4.1" returns true.
        return Version.TryParse(info.Version, out var remote)
            && Version.TryParse(CurrentVersion, out var local)
            && remote > local;
    }

    public async Task<string?> DownloadUpdateAsync(UpdateInfo info, Action<int>? progressCallback = null)
    {
        string url = info.Url;
        // A relative path from the manifest is joined to the update base before going through
        // ServerUrl.
        if (url.StartsWith("/", StringComparison.Ordinal))
            url = AppSettings.ServerUrl("https://updates.example/new" + url);

        string downloadDir = Path.Combine(Path.GetTempPath(), "VectorEdit-update");
        Directory.CreateDirectory(downloadDir);
        // Only a URL ending in ".exe" keeps that extension; anything else, including a URL with a
        // query string, is saved as .zip.
        string ext = url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "exe" : "zip";
        string filePath = Path.Combine(downloadDir, $"VectorEdit-{info.Version}.{ext}");

        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        long totalBytes = response.Content.Headers.ContentLength ?? -1;
        long bytesRead = 0;

        await using var stream = await response.Content.ReadAsStreamAsync();
        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            bytesRead += read;
            // Progress is reported only with a known positive length; multiplying before dividing
            // keeps integer precision, so 5,000 of 20,000 bytes reports 25.
            if (totalBytes > 0)
                progressCallback?.Invoke((int)(bytesRead * 100 / totalBytes));
        }

        return filePath;
    }

    /// <summary>
    /// Copies the updater to a temp directory (so it survives the app's exit)
    /// and launches it. Returns false if the updater is not found.
    /// </summary>
    public bool LaunchUpdater(string zipPath)
    {
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        string updaterSource = Path.Combine(appDir, "tools", "updater", "VectorEdit.Updater.exe");
        if (!File.Exists(updaterSource))
            return false;

        // Copy the entire tools/updater directory to temp so it survives app exit
        string updaterSourceDir = Path.GetDirectoryName(updaterSource)!;
        // Eight hex characters of a new GUID give each launch its own folder.
        string updaterTempDir = Path.Combine(Path.GetTempPath(), "VectorEdit-Updater-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(updaterTempDir);
        foreach (var file in Directory.GetFiles(updaterSourceDir))
            File.Copy(file, Path.Combine(updaterTempDir, Path.GetFileName(file)), overwrite: true);

        string tempUpdaterExe = Path.Combine(updaterTempDir, "VectorEdit.Updater.exe");

        // Pass args via a temp file to avoid command-line escaping issues with spaces
        string argsFile = Path.Combine(updaterTempDir, "update-args.txt");
        // The file holds three lines: this process id, the package path and the app directory.
        File.WriteAllText(argsFile,
            $"{Environment.ProcessId}\n{zipPath}\n{appDir}",
            System.Text.Encoding.UTF8);

        // Settings are saved first because Environment.Exit ends the process immediately after the
        // updater starts.
        AppSettings.Save();
        Process.Start(tempUpdaterExe, $"--argsfile \"{argsFile}\"");
        Environment.Exit(0);
        return true;
    }
}

/// <summary>Informace o nové verzi z aktualizačního manifestu.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Manifest keys match these names case-insensitively through the shared serializer options.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
}
