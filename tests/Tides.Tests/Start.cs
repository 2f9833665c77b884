using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Tides.Server;
using Xunit;

namespace Tides.Tests
{
    /// <summary>The client as a user runs it: the start program as a child process, typed commands in,
    /// the screen's text out.</summary>
    public sealed class Client : IDisposable
    {
        readonly Process proc;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>The client's persistentDataPath (PlayerPrefs); a restart passes the same folder.</summary>
        public readonly string Data;
        /// <summary>Every line the client printed in answer to the commands so far.</summary>
        public readonly StringBuilder Log = new StringBuilder();

        public Client(params string[] args) : this(Directory.CreateTempSubdirectory("tides-data").FullName, args) { }

        /// <summary>A client with its data folder and, where given, environment variables for the game.</summary>
        public Client(string data, string[] args, System.Collections.Generic.IDictionary<string, string> env = null)
        {
            Data = data;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["TIDES_DATA"] = Data;
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            psi.StandardOutputEncoding = Encoding.UTF8;
            proc = Process.Start(psi);
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            proc.BeginOutputReadLine();
        }

        /// <summary>Sends one command and returns its answer (the lines before "#ok").</summary>
        public string Do(string command, int seconds = 60)
        {
            proc.StandardInput.WriteLine(command);
            proc.StandardInput.Flush();
            var sb = new StringBuilder();
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !lines.TryTake(out var l, left)) throw new TimeoutException(command + " -> " + sb);
                if (l == "#ok") { Log.Append(sb); return sb.ToString(); }
                if (l.StartsWith("#err")) throw new InvalidOperationException(command + ": " + l + "\n" + sb);
                sb.AppendLine(l);
            }
        }

        /// <summary>Lets the game run until its screen shows the text.</summary>
        public string WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string s;
            while (!(s = Do("screen")).Contains(text))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("no \"" + text + "\" on screen:\n" + s);
                Do("wait 0.5");
            }
            return s;
        }

        public int WaitExit(int seconds = 60)
        {
            Assert.True(proc.WaitForExit(seconds * 1000), "the client did not quit");
            return proc.ExitCode;
        }

        public void Dispose()
        {
            try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { }
            proc.Dispose();
        }
    }

    /// <summary>The server stand-in hosted in the test's own process on a free loopback port.</summary>
    public sealed class Server : IDisposable
    {
        // The game data is static and its Build marks itself done before it runs: build it once,
        // before any test, so parallel tests never read it half built.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void BuildData() => GameData.Build();

        public readonly GameServer Game;
        public string Url => "http://127.0.0.1:" + Game.Port;

        public Server()
        {
            Game = new GameServer(FreePort());
            Game.Start();
        }

        /// <summary>A loopback port nothing listens on now.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => Game.Dispose();
    }
}

namespace Tides.Tests
{
    /// <summary>The steps most jobs start from, done as a user does them.</summary>
    public static class Flows
    {
        public const string Pass = "segredo123";

        /// <summary>An account with one character, made on the server's side, so a test starts from signing in.</summary>
        public static Account Seed(GameServer g, string login, int faction = Fac.Pirates, string family = "pistol")
        {
            var a = new Account { Login = login, Email = login + "@x.com", Secret = Pass, FullName = "Teste", Faction = faction };
            a.Chars.Add(new CharInfo { Name = "P" + login, Faction = faction, Weapon = "w_" + family + "_t1", Zone = Fac.Capital(faction),
                Appearance = CharacterBuilder.ToCsv(new AvatarData()) });
            lock (g) g.Accounts.Add(a);
            return a;
        }

        /// <summary>x, y, w, h of a screen line's control (the numbers after its text).</summary>
        public static float[] Box(string line)
            => line.Substring(line.LastIndexOf('"') + 1).Trim().Split(' ').Take(4).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>Points at the middle of a screen line's control and clicks there.</summary>
        public static void Press(Client c, string line)
        {
            var b = Box(line);
            c.Do(FormattableString.Invariant($"mouse {b[0] + b[2] / 2} {b[1] + b[3] / 2}"));
            c.Do("key Mouse0");
        }

        /// <summary>Fills a text field found by its label (the field right below it) and types into it.</summary>
        public static void Fill(Client c, string screen, string label, string text)
        {
            Field(c, screen, label);
            c.Do("type " + text);
        }

        /// <summary>Clicks the text field right below the label.</summary>
        public static void Field(Client c, string screen, string label)
        {
            foreach (var line in screen.Split('\n'))
                if (line.StartsWith("Label \"" + label + "\""))
                {
                    var b = Box(line);
                    c.Do(FormattableString.Invariant($"mouse {b[0] + b[2] / 2} {b[1] + b[3] + 20}"));
                    c.Do("key Mouse0");
                    return;
                }
            throw new InvalidOperationException("no field " + label + " on:\n" + screen);
        }

        public static string SignIn(Client c, string login, string pass = Pass)
        {
            var s = c.WaitFor("Entrar");
            Fill(c, s, "Login ou e-mail", login);
            Fill(c, s, "Senha", pass);
            c.Do("click Entrar");
            return c.WaitFor("Trocar de conta");
        }

        /// <summary>Signs in and enters the world with the account's first character; returns the world's screen.</summary>
        public static string EnterWorld(Client c, string login)
        {
            SignIn(c, login);
            c.Do("click ENTRAR NO MUNDO");
            return c.WaitFor("Enter para falar", 120);
        }
    }
}

namespace Tides.Tests
{
    /// <summary>Tests that boot the engine in this process share its global state: they never run in parallel.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    /// <summary>A character in the world (its capital unless told) through the start program, with the
    /// server's side at hand: the next Self and views, events, entities, and the commands the client sent.</summary>
    public sealed class World : IDisposable
    {
        public readonly Server Srv = new Server();
        public readonly Client C;
        public readonly Session S;
        public readonly string Screen;

        public World(string login, Action<SelfState> self = null, string zone = null)
        {
            var a = Flows.Seed(Srv.Game, login);
            if (zone != null) a.Chars[0].Zone = zone;
            C = new Client("-server", Srv.Url);
            Screen = Flows.EnterWorld(C, login);
            S = Srv.Game.SessionOf(login);
            if (self != null) Self(self);
        }

        /// <summary>A newer Self than the client's, built from the character and then edited.</summary>
        public void Self(Action<SelfState> edit) => Views(r =>
        {
            S.SelfVer++;
            r.Self = GameServer.SelfOf(S);
            edit(r.Self);
        });

        /// <summary>Views that go out with the next tick.</summary>
        public void Views(Action<TickReply> edit)
        {
            lock (Srv.Game) edit(S.Views ??= new TickReply());
            C.Do("wait 0.4");
        }

        /// <summary>Waits for the next command of that kind the client sends, and takes it.</summary>
        public Cmd Take(string k, Func<Cmd, bool> match = null, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (Srv.Game)
                {
                    var c = S.Received.FirstOrDefault(x => x.K == k && (match == null || match(x)));
                    if (c != null) { S.Received.Remove(c); return c; }
                }
                if (DateTime.UtcNow > until) throw new TimeoutException("the client sent no " + k);
                C.Do("wait 0.2");
            }
        }

        /// <summary>Walks to a capital's NPC (steering by the position the client reports) and talks to it
        /// with F once its prompt shows. The capitals' streets are scene art that isn't here, so the
        /// walk happens in the air: the prompt shows while the fall passes the NPC's height.</summary>
        public string Talk(string role)
        {
            var n = GameData.Zones[S.Zone].Npcs.First(x => x.Role == role);
            string label = "Falar: " + n.Name.Substring(n.Name.IndexOf('—') + 1).Trim();
            for (int i = 0; i < 60; i++)
            {
                float dx, dz;
                lock (Srv.Game) { dx = n.X - S.X; dz = n.Z - 2f - S.Z; }
                if (Math.Abs(dx) < 0.6f && Math.Abs(dz) < 0.6f) break;
                string k = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? "D" : "A") : (dz > 0 ? "W" : "S");
                float t = Math.Min(0.3f, Math.Max(Math.Abs(dx), Math.Abs(dz)) / 6f);
                C.Do(FormattableString.Invariant($"key {k} {t:0.00}"));
                C.Do("wait 0.1");
            }
            for (int i = 0; i < 100; i++)
            {
                var s = C.Do("screen");
                if (s.Contains("Button \"✕\"")) return s;
                if (s.Contains(label)) C.Do("key F");
                C.Do("wait 0.1");
            }
            throw new TimeoutException("no " + label);
        }

        public void Push(params Ev[] evs) { foreach (var e in evs) S.Push(e); C.Do("wait 0.4"); }

        /// <summary>An entity placed in the session's zone, at an offset from the player.</summary>
        public Ent Place(int id, int type, string k, float dx, float dz, int state = 0)
        {
            var e = new Ent { Id = id, T = type, K = k, N = k, S = state, Hp = 100, Mx = 100, X = S.X + dx, Y = S.Y, Z = S.Z + dz };
            lock (Srv.Game)
            {
                if (!Srv.Game.ZoneEnts.TryGetValue(S.Zone, out var l)) Srv.Game.ZoneEnts[S.Zone] = l = new List<Ent>();
                l.Add(e);
            }
            C.Do("wait 0.5");
            return e;
        }

        public List<Cmd> Sent(string k) { lock (Srv.Game) return S.Received.Where(c => c.K == k).ToList(); }

        /// <summary>Lets the game run until the client has sent a command of that kind.</summary>
        public Cmd WaitSent(string k, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var l = Sent(k);
                if (l.Count > 0) return l[^1];
                if (DateTime.UtcNow > until) throw new TimeoutException("the client sent no " + k);
                C.Do("wait 0.1");
            }
        }

        /// <summary>x, y, w, h of the first control on the screen whose text contains the text.</summary>
        public static float[] At(string screen, string text)
            => Flows.Box(screen.Split('\n').First(l => l.Contains(text)));

        public void Forget() { lock (Srv.Game) S.Received.Clear(); }

        /// <summary>The middle of the nth control whose text holds <paramref name="text"/>, or whose line starts with
        /// it when it has a quote (<c>TextField ""</c>).</summary>
        public static (float x, float y) Spot(string screen, string text, int nth = 0)
        {
            foreach (var line in screen.Split('\n'))
                if (line.Contains("\"") && (text.Contains("\"") ? line.StartsWith(text) : line.Substring(line.IndexOf('"'), line.LastIndexOf('"') - line.IndexOf('"')).Contains(text)) && nth-- == 0)
                {
                    var n = Flows.Box(line);
                    return (n[0] + n[2] / 2, n[1] + n[3] / 2);
                }
            throw new InvalidOperationException("no \"" + text + "\" on:\n" + screen);
        }

        /// <summary>Whether the first control holding the text is drawn disabled.</summary>
        public static bool Off(string screen, string text) => screen.Split('\n').First(l => l.Contains("\"" + text)).TrimEnd().EndsWith(" off");

        /// <summary>Points at a control found by its text and clicks there.</summary>
        public string Tap(string text, int nth = 0)
        {
            var (x, y) = Spot(C.Do("screen"), text, nth);
            C.Do(FormattableString.Invariant($"mouse {x} {y}"));
            C.Do("key Mouse0");
            C.Do("wait 0.2");
            return C.Do("screen");
        }

        /// <summary>Clicks a text field found by its line, empties it and types.</summary>
        public void Type(string field, string text)
        {
            var len = field.Length - field.IndexOf('"') - 2;
            Tap(field);
            for (int i = 0; i < len; i++) C.Do("key Backspace");
            if (text != "") C.Do("type " + text);
        }

        public void Dispose() { C.Dispose(); Srv.Dispose(); }
    }
}
