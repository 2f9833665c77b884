using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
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
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Game = new GameServer(port);
            Game.Start();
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

        /// <summary>Fills a text field found by its label (the field right below it) and types into it.</summary>
        public static void Fill(Client c, string screen, string label, string text)
        {
            foreach (var line in screen.Split('\n'))
                if (line.StartsWith("Label \"" + label + "\""))
                {
                    var n = line.Substring(line.LastIndexOf('"') + 1).Trim().Split(' ');
                    float x = float.Parse(n[0]) + float.Parse(n[2]) / 2, y = float.Parse(n[1]) + float.Parse(n[3]) + 20;
                    c.Do($"mouse {x} {y}");
                    c.Do("key Mouse0");
                    c.Do("type " + text);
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
}
