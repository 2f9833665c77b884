/*
 * SlowRoad relays HTTP between a client and the server, delays only tick requests and records the
 * most of them in flight at once. The launch tests start clients with command-line switches,
 * environment variables or a separate data folder. They judge the result by screen text, the
 * client's log, written files and exit codes. LegacyNetSendsOneTickAtATime points its client at
 * SlowRoad.Url instead of the server, so a second overlapping tick would show up as Most = 2.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tides.Tests
{
    /// <summary>A slow road to the server: each tick request waits 0.4 s on the way, and the most tick
    /// requests in flight at once is kept.</summary>
    sealed class SlowRoad : IDisposable
    {
        /// <summary>
        /// Receives the client's requests on Url. Closing it in Dispose makes GetContext throw,
        /// which ends the accept thread.
        /// </summary>
        readonly HttpListener http = new HttpListener();
        /// <summary>
        /// Forwards each relayed request to the real server.
        /// </summary>
        readonly HttpClient to = new HttpClient();
        readonly string server;
        /// <summary>
        /// The count of tick requests currently in flight. It and Most change only under
        /// lock(this).
        /// </summary>
        int now;
        public int Most;
        public readonly string Url;

        public SlowRoad(string server)
        {
            this.server = server;
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            http.Prefixes.Add(Url + "/");
            http.Start();
            // A background thread accepts requests and hands each one to the thread pool. A
            // delayed tick therefore does not hold up other requests, and ticks sent together
            // really overlap.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Pass(c));
                }
            }) { IsBackground = true }.Start();
        }

        void Pass(HttpListenerContext c)
        {
            // Only /api/tick is counted and delayed. Sign-in and other calls pass straight
            // through.
            bool tick = c.Request.Url.AbsolutePath == "/api/tick";
            // Two overlapping ticks raise now to 2 and so Most to 2. A strict one-at-a-time loop
            // keeps Most at 1.
            if (tick) lock (this) Most = Math.Max(Most, ++now);
            try
            {
                var body = new MemoryStream();
                c.Request.InputStream.CopyTo(body);
                // Copies the method, path, query and body. Of the request headers, only
                // Authorization is passed on.
                var q = new HttpRequestMessage(new HttpMethod(c.Request.HttpMethod), server + c.Request.Url.PathAndQuery) { Content = new ByteArrayContent(body.ToArray()) };
                if (c.Request.Headers["Authorization"] is string auth) q.Headers.TryAddWithoutValidation("Authorization", auth);
                // The 400 ms wait happens while the tick is still counted, so any tick sent during
                // it is seen as overlapping.
                if (tick) Thread.Sleep(400);
                var r = to.Send(q);
                c.Response.StatusCode = (int)r.StatusCode;
                // Only the status code and body go back to the client, not the server's response
                // headers.
                r.Content.ReadAsStream().CopyTo(c.Response.OutputStream);
                c.Response.Close();
            }
            catch (Exception) { c.Response.Abort(); }
            finally { if (tick) lock (this) now--; }
        }

        public void Dispose() { http.Close(); to.Dispose(); }
    }

    /// <summary>The launch modes and developer switches, each started as a
    /// user starts it.</summary>
    public class LaunchTests
    {
        // The gallery's pages and keys, a cell opened alone with its problem and uses, sound and back.
        [Fact]
        public void GalleryPagesKeysAndSoloView()
        {
            using var c = new Client("-fxgallery");
            var s = c.WaitFor("Efeitos escolhidos  ·  Todos  (");
            Assert.Contains("Label \"Pistola\"", s);
            Assert.Contains("Label \"Mundo\"", s);
            c.Do("key RightArrow");
            Assert.Contains("Efeitos escolhidos  ·  Pistola  (", c.Do("screen"));
            c.Do("key PageDown");
            Assert.Contains("Efeitos escolhidos  ·  Rifle  (", c.Do("screen"));
            c.Do("key A");
            Assert.Contains("Efeitos escolhidos  ·  Pistola  (", c.Do("screen"));
            c.Do("key Home");
            c.WaitFor("Míssil de gelo");

            c.Do("click Míssil de gelo");
            s = c.Do("screen");
            Assert.Contains("Todos  ›  IceMissile", s);
            Assert.Contains("PROBLEMA: não está na biblioteca", s);
            Assert.Contains("•  Gelo  —  Míssil de gelo", s);
            Assert.Contains("M som desligado", s);
            // M turns sound on, and it stays on after RightArrow moves the solo view to the next
            // effect, IceExplosion.
            c.Do("key M");
            c.Do("key RightArrow");
            s = c.Do("screen");
            Assert.Contains("Todos  ›  IceExplosion", s);
            Assert.Contains("M som LIGADO", s);
            c.Do("key Escape");
            Assert.Contains("Efeitos escolhidos  ·  Todos  (", c.Do("screen"));
        }

        // The chosen page and solo view as PNG files of the screen's size, the log, then the quit.
        [Fact]
        public void GalleryShotsWritesPicturesAndLogThenQuits()
        {
            var dir = Directory.CreateTempSubdirectory("tides-fx").FullName;
            // TIDES_FX_PAGES and TIDES_FX_SOLO select one page and one solo effect. A fresh data
            // folder keeps earlier runs' settings out.
            using var c = new Client(Directory.CreateTempSubdirectory("tides-data").FullName, new[] { "-fxgallery", "-fxshots", dir },
                new Dictionary<string, string> { ["TIDES_FX_PAGES"] = "1", ["TIDES_FX_SOLO"] = "IceMissile" });
            Assert.Equal(0, c.WaitExit());

            // Ordinal order puts every "p01_" file before the "solo_" ones, matching the expected
            // list of five shots each.
            var pngs = Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            Assert.Equal(Enumerable.Range(0, 5).Select(k => "p01_" + k + ".png").Concat(Enumerable.Range(0, 5).Select(k => "solo_IceMissile_" + k + ".png")), pngs);
            foreach (var f in pngs)
            {
                var b = File.ReadAllBytes(Path.Combine(dir, f));
                // The eight-byte PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, b.Take(8));
                // The first chunk type sits at bytes 12–15, after the 8-byte signature and the
                // 4-byte chunk length.
                Assert.Equal("IHDR", Encoding.ASCII.GetString(b, 12, 4));
                // Width and height are big-endian 32-bit integers at bytes 16–19 and 20–23.
                Assert.Equal((1920, 1080), ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]));
            }

            // Plan rows are trimmed, and blank or '#' lines are dropped before splitting on '|'.
            // Column 0 is compared with page names and column 3 counted as the effect.
            var plan = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "FxPlano.txt"))
                .Select(l => l.Trim()).Where(l => l != "" && l[0] != '#').Select(l => l.Split('|')).ToArray();
            var log = File.ReadAllLines(Path.Combine(dir, "galeria.log"));
            Assert.Equal("efeitos na biblioteca: 0 | linhas do plano: " + plan.Length + " | efeitos distintos: "
                + plan.Select(f => f[3]).Distinct().Count(), log[0]);
            // the art isn't here: each effect shown is on the problem list once, then the page's speed
            var shown = plan.Where(f => f[0] == "Pistola").Select(f => f[3]).Append("IceMissile").Distinct().ToArray();
            // If the Pistola rows name 4 distinct effects other than IceMissile, shown has 5
            // entries. The log then reads "problemas: 5", followed by five "não está na
            // biblioteca" lines.
            Assert.Equal("problemas: " + shown.Length, log[1]);
            Assert.Equal(shown.Select(n => n + ": não está na biblioteca"), log.Skip(2).Take(shown.Length));
            // After the problem lines exactly one line is left, the Pistola fps line.
            Assert.StartsWith("fps Pistola: ", Assert.Single(log.Skip(2 + shown.Length)));
        }

        // The mobile profile's lower quality and limits, as its log line tells.
        [Fact]
        public void MobileGfxSetsTheMobileProfile()
        {
            // No server is needed, because the profile is logged at start-up and shows in the
            // screen output.
            using var c = new Client("-mobilegfx");
            var s = c.Do("screen");
            Assert.Contains("[Gfx] perfil do celular: luzes=compensadas pipeline=URP", s);
            Assert.Contains("msaa=1 sombra=35m/1casc/1024", s);
            Assert.Contains("escala=0.80 qualidade=Medium", s);
        }

        // In the world the touch layer draws its stick, its weapon and action buttons and its menu button.
        [Fact]
        public void TouchUiShowsItsLayerInTheWorld()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "toque1");
            using var c = new Client("-server", srv.Url, "-touchui");
            Flows.EnterWorld(c, "toque1");
            var s = c.WaitFor("arraste para andar");
            foreach (var b in new[] { "Atacar", "Leque de Chumbo", "Mirar", "Recarregar", "Esquiva", "Pular", "Interagir", "Menu" })
                Assert.Contains("Label \"" + b + "\"", s);
        }

        // The legacy loop sends one tick at a time, even when the server is slow, and the game is the same.
        [Fact]
        public void LegacyNetSendsOneTickAtATime()
        {
            using var srv = new Server();
            using var road = new SlowRoad(srv.Url);
            Flows.Seed(srv.Game, "antigo1");
            // The client talks to the server only through the relay, so every tick it sends is
            // counted there.
            using var c = new Client("-server", road.Url, "-netLegacy");
            Flows.EnterWorld(c, "antigo1");
            c.Do("wait 1.5");
            // In 1.5 s with 400 ms per tick only a few ticks fit, and none of them overlapped.
            Assert.Equal(1, road.Most);
            // The session still reaches the pirate capital even though every tick goes through the
            // slow relay.
            lock (srv.Game) Assert.Equal(Fac.Capital(Fac.Pirates), srv.Game.SessionOf("antigo1").Zone);
        }

        // A panel whose texts don't fit its boxes gets "[cortado]" lines naming the screen, language and size.
        [Fact]
        public void ClippedTextIsReported()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "corte1");
            using var c = new Client("-server", srv.Url, "-textoCortado");
            // Entering the world reports nothing clipped. Only the panel opened with K does,
            // tagged with its name, language and screen size.
            Assert.DoesNotContain("[cortado]", Flows.EnterWorld(c, "corte1"));
            var log = c.Do("key K") + c.Do("wait 1");
            Assert.Contains("[cortado] mastery0[pt 1920x1080 ", log);
        }

        // Portuguese is the source; in another language the texts left untranslated get "[semtrad]" lines.
        [Fact]
        public void MissingTranslationsAreReported()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "idioma1");
            using var c = new Client("-server", srv.Url, "-semTraducao");
            var log = new StringBuilder();
            Assert.DoesNotContain("[semtrad]", c.Do("screen"));
            log.Append(c.Do("click English"));
            var s = c.WaitFor("Login or e-mail");
            Flows.Fill(c, s, "Login or e-mail", "idioma1");
            Flows.Fill(c, s, "Password", Flows.Pass);
            log.Append(c.Do("click Sign in"));
            // The outputs of the click, the wait and the pause are appended so the "[semtrad]"
            // lines printed between commands are caught.
            log.Append(c.WaitFor("ENTER THE WORLD")).Append(c.Do("wait 0.5"));
            var miss = log.ToString().Split('\n').Where(l => l.StartsWith("[semtrad] ")).ToArray();
            Assert.NotEmpty(miss);
            // Every untranslated-text line names English, the language chosen, rather than the
            // Portuguese source.
            Assert.All(miss, l => Assert.EndsWith(" (en)", l.TrimEnd()));
        }

        // The switches read from the environment: raw lights, no city pass, the Sidekick body only.
        [Fact]
        public void EnvironmentSwitchesTurnThePassesOff()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "chave1");
            // The switches come from environment variables given to the client, together with a
            // fresh data folder.
            using var c = new Client(Directory.CreateTempSubdirectory("tides-data").FullName, new[] { "-server", srv.Url, "-mobilegfx" },
                new Dictionary<string, string> { ["TIDES_LIGHTFIX"] = "0", ["TIDES_CITYTUNE"] = "0", ["TIDES_CORPO"] = "sidekick" });
            Flows.EnterWorld(c, "chave1");
            c.Do("wait 1");
            // The client's whole log is searched, not just the last screen, since these lines are
            // printed while the world loads.
            var log = c.Log.ToString();
            Assert.Contains("[Gfx] perfil do celular: luzes=cruas ", log);
            Assert.Contains("[Ambiente] porto: ", log);
            Assert.DoesNotContain("[Cidade]", log);
            Assert.DoesNotContain("Corpo Polygon", log);
        }
    }
}
