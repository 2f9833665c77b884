// Stand-in for the game server: plain HTTP/JSON on 127.0.0.1 with its state in memory. It speaks the
// client's own DTOs through the same JsonUtility rules. Accounts, the lobby, zones, other players and
// chat are served; combat, economy and the game modes are the real server's logic and are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using UnityEngine;

namespace Tides.Server
{
    public sealed class Account
    {
        public string Login, Email, Secret, FullName;
        public int Faction;
        public readonly List<CharInfo> Chars = new List<CharInfo>();
    }

    /// <summary>One signed-in client. A test may set Views (a reply whose view fields go out with the
    /// next tick), add events with Push, and read the commands the client sent in Received.</summary>
    public sealed class Session
    {
        public string Token;
        public Account Account;
        public int Id, Stage, CharIndex = -1, SelfVer;
        public string Zone = "";
        public float X, Y, Z, Yaw, RecallAt = -1f;
        public TickReply Views;
        public readonly List<Cmd> Received = new List<Cmd>();
        internal readonly List<Ev> Evs = new List<Ev>();
        public CharInfo Char => CharIndex >= 0 && CharIndex < Account.Chars.Count ? Account.Chars[CharIndex] : null;
        public void Push(Ev e) { lock (Evs) Evs.Add(e); }
    }

    public sealed class GameServer : IDisposable
    {
        public const string Version = "0.9.1";
        public readonly int Port;
        public readonly List<Account> Accounts = new List<Account>();
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        /// <summary>Entities a test places in a zone (gates, mobs, ...), sent to everyone in it.</summary>
        public readonly Dictionary<string, List<Ent>> ZoneEnts = new Dictionary<string, List<Ent>>();
        readonly HttpListener http = new HttpListener();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        int nextId = 1000;

        public GameServer(int port)
        {
            Port = port;
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = 18811;
            int at = Array.IndexOf(args, "--port");
            if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);
            using var server = new GameServer(port);
            server.Start();
            Console.WriteLine("Servidor (stand-in) em http://127.0.0.1:" + port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>The game clock's reading when the server started (a test may start it at another hour of the game day).</summary>
        public float Clock0;
        public float Now => Clock0 + (float)clock.Elapsed.TotalSeconds;

        public void Start()
        {
            GameData.Build();
            http.Start();
            new System.Threading.Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { try { http.Stop(); http.Close(); } catch (ObjectDisposedException) { } }

        public Session SessionOf(string login)
        {
            lock (this) return Sessions.Values.LastOrDefault(s => s.Account.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
        }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch (Exception) { return; }
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        // A client killed in the middle of a request leaves a broken or empty body: that request is
        // dropped, and the server goes on.
        void Handle(HttpListenerContext ctx)
        {
            try { Answer(ctx); }
            catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
        }

        void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            string reply;
            int status = 200;
            lock (this)
            {
                if (path == "/health") reply = "{\"version\":\"" + Version + "\",\"online\":" + Sessions.Count + "}";
                else if (path == "/api/auth") reply = JsonUtility.ToJson(Auth(JsonUtility.FromJson<AuthReq>(body)));
                else if (path.StartsWith("/api/conta/")) reply = JsonUtility.ToJson(Conta(path.Substring(11), token, JsonUtility.FromJson<ContaReq>(body)));
                else if (path == "/api/logout") { Sessions.Remove(token); reply = "{}"; }
                else if (path == "/api/tick") reply = JsonUtility.ToJson(Tick(token, JsonUtility.FromJson<TickReq>(body)));
                else { status = 404; reply = "{}"; }
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        AuthReply Auth(AuthReq q)
        {
            string name = (q.Name ?? "").Trim();
            Account a;
            if (q.Create)
            {
                if (Accounts.Any(x => x.Login.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return new AuthReply { Message = "Esse login já existe." };
                if (q.Email != "" && Accounts.Any(x => x.Email.Equals(q.Email, StringComparison.OrdinalIgnoreCase)))
                    return new AuthReply { Message = "Esse e-mail já tem conta." };
                a = new Account { Login = name, Email = q.Email, Secret = q.Secret, FullName = q.FullName };
                Accounts.Add(a);
            }
            else
            {
                a = Accounts.FirstOrDefault(x => x.Login.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || (x.Email != "" && x.Email.Equals(name, StringComparison.OrdinalIgnoreCase)));
                if (a == null || a.Secret != q.Secret) return new AuthReply { Message = "Login ou senha incorretos." };
            }
            var s = new Session { Token = Guid.NewGuid().ToString("N"), Account = a, Id = ++nextId };
            Sessions[s.Token] = s;
            return new AuthReply
            {
                Ok = true, Token = s.Token, Faction = a.Faction, Name = a.Login, Email = a.Email, EmailOk = true,
                FullName = a.FullName, Chars = new List<CharInfo>(a.Chars), Message = ""
            };
        }

        ContaReply Conta(string acao, string token, ContaReq q)
        {
            if (!Sessions.TryGetValue(token, out var s)) return new ContaReply { Message = "Entre na conta primeiro." };
            var a = s.Account;
            switch (acao)
            {
                case "estado": return new ContaReply { Ok = true, EmailOk = true, Email = a.Email };
                case "senha":
                    if (q.Secret != a.Secret) return new ContaReply { Message = "A senha atual não confere." };
                    a.Secret = q.NewSecret;
                    return new ContaReply { Ok = true, EmailOk = true, Email = a.Email, Message = "Senha trocada." };
                // Account actions other than estado and senha get only the unavailable message,
                // and EmailOk is always true here.
                default: return new ContaReply { Message = "Indisponível neste servidor." };
            }
        }

        TickReply Tick(string token, TickReq q)
        {
            if (!Sessions.TryGetValue(token, out var s)) return new TickReply { Message = "Sessão expirada." };
            if (s.Stage == 1 && q.Zone == s.Zone) { s.X = q.X; s.Y = q.Y; s.Z = q.Z; s.Yaw = q.Yaw; }
            foreach (var c in q.Cmds) { s.Received.Add(c); Command(s, c); }
            if (s.RecallAt >= 0f && Now >= s.RecallAt)
            {
                s.RecallAt = -1f;
                Go(s, Fac.Capital(s.Account.Faction));
                s.Push(new Ev { K = "recall", A = s.Id, B = 2 });
            }
            var r = s.Views ?? new TickReply();
            s.Views = null;
            r.Ok = true; r.Seq = q.Seq; r.Stage = s.Stage; r.MyId = s.Id; r.Online = Sessions.Count; r.Time = Now;
            if (s.Stage == 0) r.Chars = new List<CharInfo>(s.Account.Chars);
            else
            {
                r.Zone = s.Zone;
                if (r.Self == null && q.SelfVer < s.SelfVer) r.Self = SelfOf(s);
                r.Ents.AddRange(Sessions.Values.Where(o => o != s && o.Stage == 1 && o.Zone == s.Zone).Select(EntOf));
                if (ZoneEnts.TryGetValue(s.Zone, out var extra)) r.Ents.AddRange(extra);
            }
            lock (s.Evs) { r.Evs.AddRange(s.Evs); s.Evs.Clear(); }
            return r;
        }

        void Command(Session s, Cmd c)
        {
            var a = s.Account;
            switch (c.K)
            {
                case "char_create":
                    string name = (c.S ?? "").Trim();
                    if (name.Length < 3 || a.Chars.Count >= 3 || Accounts.Any(x => x.Chars.Any(ch => ch.Name.Equals(name, StringComparison.OrdinalIgnoreCase))))
                    { s.Push(new Ev { K = "msg", S = name.Length < 3 ? "Nome curto demais." : a.Chars.Count >= 3 ? "Limite de personagens." : "Esse nome já existe." }); return; }
                    if (a.Faction == 0) a.Faction = c.A;
                    a.Chars.Add(new CharInfo { Name = name, Faction = a.Faction, Appearance = c.Id, Weapon = "w_" + c.S2 + "_t1", Zone = Fac.Capital(a.Faction) });
                    break;
                case "char_delete":
                    if (c.A >= 0 && c.A < a.Chars.Count && a.Chars[c.A].Name.Equals((c.S ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        a.Chars.RemoveAt(c.A);
                    if (a.Chars.Count == 0) a.Faction = 0;
                    break;
                case "char_select":
                    if (c.A < 0 || c.A >= a.Chars.Count) return;
                    s.CharIndex = c.A; s.Stage = 1; s.SelfVer++;
                    Go(s, a.Chars[c.A].Zone);
                    break;
                case "lobby": s.Stage = 0; s.Zone = ""; break;
                case "portal":
                    var p = GameData.Zones.TryGetValue(s.Zone, out var z) ? z.Portals.FirstOrDefault(x => x.Id == c.Id) : null;
                    if (p != null) Go(s, p.To);
                    break;
                case "gate":
                    var gate = ZoneEnts.TryGetValue(s.Zone, out var ents) ? ents.FirstOrDefault(e => e.Id == c.A) : null;
                    if (gate != null) Go(s, gate.K);
                    break;
                case "farm_go": Go(s, "ilha"); break;
                case "recall":
                    s.RecallAt = c.A == 1 ? Now + 8f : -1f;
                    s.Push(new Ev { K = "recall", A = s.Id, B = c.A == 1 ? 1 : 0, C = 8000, X = s.X, Y = s.Y, Z = s.Z });
                    break;
                case "chat":
                    string text = Social.CleanChat(c.S);
                    if (text == "" || text[0] == '/' || s.Char == null) return;
                    var ev = new Ev { K = "chat", A = c.A, B = a.Faction, S = s.Char.Name + "||" + text };
                    foreach (var o in Sessions.Values.Where(o => o.Stage == 1 && Hears(s, o, c.A))) o.Push(ev);
                    break;
            }
        }

        // Local: the same zone; Faction: the same faction; Global: everyone in the world; Party and
        // Guild: only the sender, since parties and guilds are the real server's logic.
        static bool Hears(Session from, Session to, int ch)
        {
            switch (ch)
            {
                case Social.Local: return to.Zone == from.Zone;
                case Social.Faction: return to.Account.Faction == from.Account.Faction;
                case Social.Global: return true;
                default: return to == from;
            }
        }

        // A zone change that GameData knows of: the client loads it and spawns at its spawn point.
        void Go(Session s, string zone)
        {
            if (zone == null || !GameData.Zones.ContainsKey(zone)) return;
            s.Zone = zone;
            if (s.Char != null) s.Char.Zone = zone;
        }

        /// <summary>The character sheet sent to a session, at its current Self version.</summary>
        public static SelfState SelfOf(Session s)
        {
            var ch = s.Char;
            return new SelfState
            {
                Ver = s.SelfVer, Name = ch.Name, Appearance = ch.Appearance, Faction = ch.Faction, Hp = 1000, MaxHp = 1000,
                Weapon = new ItemStack(ch.Weapon, 1), HostileTo = -1
            };
        }

        static Ent EntOf(Session o) => new Ent
        {
            Id = o.Id, T = 0, N = o.Char.Name, F = o.Account.Faction, A = o.Char.Appearance, W = o.Char.Weapon, M = "", K = "",
            Hp = 1000, Mx = 1000, X = o.X, Y = o.Y, Z = o.Z, Yaw = o.Yaw
        };
    }
}
