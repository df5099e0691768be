/*
 * Checks error reporting and the update service against local addresses only. Ingest starts an
 * HttpListener on a free loopback port and collects every request body, unzipping it when the
 * request says gzip, so a test can search the payloads for the report it caused. The reporting
 * test switches the SENTRY_DSN environment variable around calls to Program.Main with the test
 * flag. The update test points UpdateDienst at a port where nothing listens.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Telriro.App;
using Telriro.App.Dienste;

namespace Telriro.Tests;

/// <summary>Fehlermeldung an den Ingest (--bugsink-test) und der Update-Dienst.</summary>
public class MeldungTests
{
    /// <summary>Nimmt auf einem Loopback-Port an, was das SDK schickt, entpackt gzip.</summary>
    private static (HttpListener Listener, List<string> Inhalte, int Port) Ingest()
    {
        var port = DruckerAttrappe.FreierPort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var inhalte = new List<string>();
        // The accept loop runs in the background until the listener stops; the list is locked
        // because the test reads it from another thread.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                Stream body = ctx.Request.InputStream;
                if (ctx.Request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
                var text = await new StreamReader(body, Encoding.UTF8).ReadToEndAsync();
                lock (inhalte) inhalte.Add(text);
                ctx.Response.StatusCode = 200;
                ctx.Response.Close();
            }
        });
        return (listener, inhalte, port);
    }

    [Fact]
    public void Bugsink_Test_meldet_einen_Fehler_nur_mit_DSN()
    {
        var (listener, inhalte, port) = Ingest();
        try
        {
            Environment.SetEnvironmentVariable("SENTRY_DSN", null);
            // Without a DSN, Init returns null, and the test flag still exits with 0; the sleep
            // gives any stray report time to arrive before the list is checked.
            Assert.Null(ErrorReporting.Init());
            Assert.Equal(0, Program.Main(["--bugsink-test"]));
            Thread.Sleep(300);
            Assert.Empty(inhalte);

            Environment.SetEnvironmentVariable("SENTRY_DSN", $"http://key@127.0.0.1:{port}/1");
            Assert.Equal(0, Program.Main(["--bugsink-test"]));
            // Polls until the test message arrives, since the report is not there the moment Main
            // returns.
            Warten.Bis(() => { lock (inhalte) return inhalte.Any(i => i.Contains("Bugsink-Testfehler aus Telriro")); });
            Assert.Contains(inhalte, i => i.Contains("\"quelle\":\"--bugsink-test\""));
        }
        finally
        {
            // Done in finally so that the DSN cannot leak into later tests in the same process.
            Environment.SetEnvironmentVariable("SENTRY_DSN", null);
            listener.Stop();
        }
    }

    [Fact]
    public async Task Update_pruefen_ist_ohne_Installation_still()
    {
        Velopack.VelopackApp.Build().Run();   // wie Program.Main vor allem anderen
        var update = new UpdateDienst($"http://127.0.0.1:{DruckerAttrappe.FreierPort()}/updates");
        var bereit = false;
        update.UpdateBereit += _ => bereit = true;
        // Without an installed app, neither checking nor restarting may raise UpdateBereit.
        await update.PruefenAsync();
        update.JetztNeuStarten();
        Assert.False(bereit);
    }
}
