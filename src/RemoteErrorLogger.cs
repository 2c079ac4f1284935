using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VectorEdit.App;

/// <summary>
/// Reportuje nečekané chyby do centrální služby
/// (POST /api/apps/.../error). Tichý, best-effort: žádná chyba reportu nesmí
/// nikdy shodit samotnou aplikaci.
/// </summary>
public static class RemoteErrorLogger
{
    private const string Endpoint = "https://errors.example/new/api/apps/vectoredit/error";

    /// <summary>
    /// One shared client for all reports, so repeated errors do not each open new connections.
    /// After five seconds the request is cancelled, and that cancellation lands in the catch below.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Fire-and-forget report chyby (telemetrie chyb).</summary>
    public static async void Report(string message, string? stackTrace = null, string? context = null)
    {
        try
        {
            // Falls back to "?" when there is no entry assembly or it has no version; ToString(3)
            // sends major.minor.build, for example "2.4.1".
            string version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
            var payload = new
            {
                application = "vectoredit",
                version,
                message,
                stackTrace = stackTrace ?? "",
                context = context ?? "",
                machine = Environment.MachineName,
                os = Environment.OSVersion.ToString(),
                time = DateTime.UtcNow.ToString("o"),
            };

            string json = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, AppSettings.ServerUrl(Endpoint));
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response status is not inspected, so a rejected report counts the same as a
            // delivered one. Nothing is retried or queued.
            await Http.SendAsync(req);
        }
        catch
        {
            // Report nesmí nikdy shodit aplikaci.
        }
    }

    /// <summary>Pohodlné přetížení, které vytáhne message + StackTrace z výjimky.</summary>
    public static void Report(Exception ex, string? context = null)
    {
        // Here ex must not be null, because this line runs outside any try. A null StackTrace, as
        // on an exception that was never thrown, is sent as an empty string.
        Report(ex.Message, ex.StackTrace, context);
    }
}
