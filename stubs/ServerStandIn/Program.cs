// Zástupce serverů aktualizací, hlášení chyb a licencí (updates/errors/licenses.example) pro běh na tomto počítači.
// Za program nic nepočítá: vrací daný manifest verze, soubory ze složky, hlášení chyb připisuje do souboru
// a každý licenční požadavek (aktivace, ověření) vždy odmítne.
// Argumenty: <port> <manifest.json> <složka se soubory ke stažení> <soubor hlášení chyb>
// Program se na něj nasměruje proměnnou VECTOREDIT_SERVER=http://127.0.0.1:<port>.
using System.Net;

namespace ServerStandIn;

/// <summary>HTTP zástupce serverů na 127.0.0.1.</summary>
public static class StandIn
{
    public static void Main(string[] a)
    {
        Start(int.Parse(a[0]), a[1], a[2], a[3]);
        Console.WriteLine($"Zástupce serverů běží na http://127.0.0.1:{a[0]}/ (ukončení Ctrl+C)");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Začne naslouchat a obsluhuje požadavky na pozadí, dokud se listener nezastaví.</summary>
    public static HttpListener Start(int port, string manifest, string folder, string reports)
    {
        var l = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        l.Start();
        _ = Task.Run(async () => { while (true) Serve(await l.GetContextAsync(), manifest, folder, reports); });
        return l;
    }

    private static void Serve(HttpListenerContext c, string manifest, string folder, string reports)
    {
        var (q, r, p) = (c.Request, c.Response, c.Request.Url!.AbsolutePath);
        var get = q.HttpMethod == "GET";
        var file = Path.Combine(folder, Path.GetFileName(p));
        byte[]? body = null;
        if (p.Contains("/license"))
        {
            (r.StatusCode, r.ContentType) = (403, "application/json");
            body = """{"valid":false,"message":"Licenci tento server neověřuje: každý licenční požadavek odmítá."}"""u8.ToArray();
        }
        else if (q.HttpMethod == "POST" && p.EndsWith("/error"))
        {
            using var s = new StreamReader(q.InputStream);
            File.AppendAllText(reports, s.ReadToEnd() + "\n");
            r.StatusCode = 204;
        }
        else if (get && p.StartsWith("/new/api/apps/vectoredit/") && p.EndsWith("/version")) body = File.ReadAllBytes(manifest);
        else if (get && p.StartsWith("/new/") && File.Exists(file)) body = File.ReadAllBytes(file);
        else r.StatusCode = 404;
        if (body != null)
        {
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body);
        }
        r.Close();
    }
}
