using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;

namespace VectorEdit.App;

/// <summary>Zkušební doba (14 dní) a licence, kterou potvrzuje jen licenční server.</summary>
public static class LicenseManager
{
    private const string Api = "https://licenses.example/new/api/apps/vectoredit/license/";
    private const int TrialDays = 14;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static AppSettings S => AppSettings.Current;

    private sealed record Answer(bool Valid, string? Message);

    /// <summary>Při prvním spuštění zapíše začátek zkušební doby.</summary>
    public static void EnsureTrialStarted()
    {
        if (S.TrialStartUtc != null) return;
        S.TrialStartUtc = DateTime.UtcNow;
        AppSettings.Save();
    }

    /// <summary>Zbývající dny zkušební doby (0 až 14); začátek víc než den v budoucnosti (posunuté hodiny) = konec zkušební doby.</summary>
    public static int TrialDaysLeft => S.TrialStartUtc is not { } t ? TrialDays : t > DateTime.UtcNow.AddDays(1) ? 0
        : Math.Clamp(TrialDays - (int)(DateTime.UtcNow - t).TotalDays, 0, TrialDays);

    public static bool IsLicensed => S.LicenseValid && !string.IsNullOrEmpty(S.LicenseKey);
    public static bool CanUse => IsLicensed || TrialDaysLeft > 0;

    /// <summary>Aktivace u licenčního serveru; licenci zapíše jen jeho souhlas. Vrací text odpovědi pro dialog.</summary>
    public static async Task<string> ActivateAsync(string email, string key)
    {
        try
        {
            var a = await AskAsync("activate", email, key);
            if (a.Valid)
            {
                (S.LicenseEmail, S.LicenseKey, S.LicenseValid) = (email, key, true);
                S.ActivatedAt = S.LastVerifiedAt = DateTime.UtcNow;
                AppSettings.Save();
            }
            return a.Message ?? (a.Valid ? "Licence je aktivována." : "Licenční server licenci odmítl.");
        }
        catch (Exception ex) { return "Licenční server není dostupný: " + ex.Message; }
    }

    /// <summary>Po 7 dnech (nebo s poslední kontrolou v budoucnosti) ověří uloženou licenci znovu: odmítnutí ji zruší, výpadek spojení nic nemění.</summary>
    public static async Task VerifyOnlineIfDueAsync()
    {
        if (!IsLicensed || S.LastVerifiedAt > DateTime.UtcNow.AddDays(-7) && S.LastVerifiedAt <= DateTime.UtcNow) return;
        try
        {
            var ok = (await AskAsync("verify", S.LicenseEmail ?? "", S.LicenseKey!)).Valid;
            S.LicenseValid = ok;
            if (ok) S.LastVerifiedAt = DateTime.UtcNow;
            AppSettings.Save();
        }
        catch { }
    }

    public static void OpenBuyPage() =>
        Process.Start(new ProcessStartInfo(AppSettings.ServerUrl("https://licenses.example/new/apps/vectoredit/buy")) { UseShellExecute = true });

    /// <summary>Odpověď serveru; platná je jen úspěšná odpověď s "valid": true. Bez odpovědi výjimka.</summary>
    private static async Task<Answer> AskAsync(string op, string email, string key)
    {
        using var r = await Http.PostAsJsonAsync(AppSettings.ServerUrl(Api + op), new { email, key, machine = Environment.MachineName });
        var a = await r.Content.ReadFromJsonAsync<Answer>();
        return new(r.IsSuccessStatusCode && a?.Valid == true, a?.Message);
    }
}
