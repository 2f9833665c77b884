/*
 * Keeps the client's session with the game server. It works out the server address, runs login and
 * account calls, and sends ticks that carry the player's pose and queued commands, then applies
 * each reply. Send queues commands. Pump is called from Update, LateUpdate, Send and request
 * completion, and decides when StartTick opens a request, up to three at once. Both the completion
 * callback and Poll reach Finish, and the Done flag lets it run only once per flight. ApplyReply
 * takes snapshot state only from the newest sequence, but takes events and versioned views from
 * any reply. Legacy mode sends one request at a time from Loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace Tides
{
    /// <summary>
    /// Cliente de rede.
    ///
    /// Transporte:
    ///   - O jogo fala com o servidor por HTTP/JSON: /api/auth, /api/conta e /api/tick.
    ///   - O cliente envia o estado do jogador e os comandos da fila a cada tick e
    ///     recebe, na resposta, entidades, eventos e estado. Uma única ida e volta.
    /// </summary>
    public sealed class Net : MonoBehaviour
    {
        public static Net I;

        public event Action<Ev> OnEvent;
        public event Action OnTick;

        /// <summary>
        /// Only the starting value. Awake replaces it with a -server argument, the StreamingAssets
        /// file or the embedded resource when one of them holds an http address.
        /// </summary>
        public string Url = "http://127.0.0.1:" + 18811;

        public const string ServerPref = "tides.server";

        public bool Connected;

        /// <summary>Veio de <c>-server</c>: não troca por um salvo do jogador.</summary>
        public bool UrlFromArgs;

        public string Token = "";
        public string Status = "";
        public int Stage;
        public string Zone = "";
        public int MyId;
        public int Online;

        public string AccountName = "";
        public string AccountEmail = "";
        public string PendingEmail = "";
        public string AccountFullName = "";
        public string LastDebugCode = "";

        /// <summary>E-mail da conta confirmado (vem do servidor, no login/cadastro).</summary>
        public bool EmailOk;
        public int AccountFaction;

        /// <summary>Até quando (em segundos) não se pode reenviar o código de verificação.</summary>
        public float CodeWaitUntil;

        public float LastReply;
        public float Ping;

        float serverTime, serverTimeAt;
        /// <summary>
        /// Extrapolates from the server time of the last fresh reply using local real time, so it
        /// keeps advancing between replies.
        /// </summary>
        public float ServerNow => serverTime + (Time.realtimeSinceStartup - serverTimeAt);

        /// <summary>Estado do jogador enviado no próximo tick.</summary>
        public Vector3 Pos;
        public float Yaw;
        public float Pitch;
        public int Anim;
        public bool Mounted;
        public bool Blocking;

        int seq;
        int failures;

        /// <summary>Estado do próprio personagem: só é trocado quando <c>Ver</c> cresce.</summary>
        public SelfState Self = new SelfState();
        /// <summary>
        /// Version of the balance text last applied. ApplyReply compares it against each reply's
        /// BalanceVer to decide whether to reapply.
        /// </summary>
        int balanceVer;

        public MarketView Market = new MarketView();
        public MailView Mail = new MailView();
        public GuildView Guild = new GuildView();
        public GoldMarketView GoldMkt = new GoldMarketView();
        public ShopView Shop = new ShopView();

        public WarState War = new WarState();

        /// <summary>Entidades da localidade atual, conforme a última resposta aplicada.</summary>
        public List<Ent> Ents = new List<Ent>();

        /// <summary>Personagens na tela de seleção.</summary>
        public List<CharInfo> Chars = new List<CharInfo>();

        /// <summary>Média móvel do ping.</summary>
        public float PingAvg;

        public readonly List<DmgSample> DmgSamples = new List<DmgSample>();

        /// <summary>Modo antigo (<c>-netLegacy</c>): um pedido por vez, numa corrotina.</summary>
        public static bool Legacy;
        /// <summary>
        /// Used only by Ms to time network-related calls for the slow-frame log.
        /// </summary>
        static readonly Stopwatch watch;

        /// <summary>
        /// Queuing any of these commands sets urgentQueued, which lets Pump send at once instead of
        /// waiting for the cadence.
        /// </summary>
        static readonly HashSet<string> UrgentCmds;

        /// <summary>Intervalo entre ticks.</summary>
        const float Cadence = 0.1f;

        /// <summary>Intervalo mínimo entre pedidos quando há comandos na fila.</summary>
        const float MinGap = 0.03f;

        /// <summary>Com pedido em voo, quanto esperar antes de abrir outro.</summary>
        const float Stall = 0.25f;

        /// <summary>Máximo de pedidos simultâneos.</summary>
        const int MaxFlights = 3;
        /// <summary>
        /// Highest reply Seq whose snapshot has been applied. It is reset to 0 at login so the
        /// first reply of a session always counts as fresh.
        /// </summary>
        int appliedSeq;
        bool urgentQueued;
        bool legacyRunning;

        readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Parallel to queue: each entry is the real time the matching command was queued, and both
        /// lists are cleared together.
        /// </summary>
        readonly List<float> queueAt = new List<float>();
        readonly List<Cmd> queue = new List<Cmd>();
        /// <summary>
        /// Starts far in the past so the first Pump after login finds the cadence already elapsed.
        /// </summary>
        float lastStart = -9f;
        /// <summary>
        /// Pairs of (time, ping in seconds), pruned to the last 30 seconds by NotePing.
        /// </summary>
        readonly List<Vector2> pings = new List<Vector2>();
        /// <summary>
        /// Pairs of (time, frame delta), which MaxFrameSince reads to blame long frames on attack
        /// latency.
        /// </summary>
        readonly List<Vector2> frames = new List<Vector2>();
        /// <summary>
        /// Collects timing notes for calls over 30 ms during one frame. Update logs it on long
        /// frames and then empties it.
        /// </summary>
        string slowNote = "";
        float frameLogAt = -9f;

        static Net()
        {
            Legacy = Array.IndexOf(Environment.GetCommandLineArgs(), "-netLegacy") >= 0;
            UrgentCmds = new HashSet<string>
            {
                "atk", "cast", "dodge", "armor", "mount_skill", "arena_potion", "use", "revive_start", "finish_start"
            };
            watch = Stopwatch.StartNew();
        }

        void Awake()
        {
            I = this;
            // Servidor: argumento de linha de comando (porta padrão se nada for dito),
            // senão o endereço do pacote.
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists. If -server appears more
            // than once, the last one wins.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-server") { Url = args[i + 1]; UrlFromArgs = true; }
            }
            // A command-line address takes precedence over every other source.
            if (UrlFromArgs) return;
            if (PlayerPrefs.HasKey(ServerPref))
            {
                // Um endereço salvo aqui vem de um build antigo ou de um teste: não vale.
                PlayerPrefs.DeleteKey(ServerPref);
                PlayerPrefs.Save();
            }
            // O que vale é o endereço do pacote: o arquivo em StreamingAssets e, por último,
            // o recurso embutido.
            var beside = System.IO.Path.Combine(Application.streamingAssetsPath, "server-url.txt");
            try
            {
                if (File.Exists(beside))
                {
                    var u = File.ReadAllText(beside).Trim();
                    // Only text starting with "http" is accepted. Otherwise the embedded resource
                    // is tried next.
                    if (u.StartsWith("http")) { Url = u; return; }
                }
            }
            catch
            {
            }

            var builtIn = Resources.Load<TextAsset>("server-url");
            if (builtIn && builtIn.text.Trim().StartsWith("http")) Url = builtIn.text.Trim();
        }

        /// <summary>Endereço normalizado, pronto para gravar: com "http://" na frente quando falta,
        /// sem barra no final, e com a porta padrão quando o usuário não a escreve (exceto em https).</summary>
        public static string NormalizeUrl(string s)
        {
            s = (s ?? "").Trim();
            if (s == "") return "";
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "http://" + s;
            s = s.TrimEnd('/');
            // Offset just past "://". The prefix added above guarantees it is present, so hostAt
            // is never 2.
            var hostAt = s.IndexOf("://", StringComparison.Ordinal) + 3;
            var rest = s.Substring(hostAt);
            var slash = rest.IndexOf('/');
            var host = slash >= 0 ? rest.Substring(0, slash) : rest;
            // Bracketed IPv6 hosts contain colons of their own, so only "]:" counts as a port
            // there.
            var hasPort = host.StartsWith("[") ? host.Contains("]:") : host.Contains(":");
            if (!hasPort && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, hostAt) + host + ":" + 18811 + (slash >= 0 ? rest.Substring(slash) : "");
            return s;
        }

        public void SetServer(string url)
        {
            url = NormalizeUrl(url);
            // Ignored for empty input, while connected, or when the address is unchanged, so the
            // preference is only written for a real change.
            if (url == "" || Connected || url == Url) return;
            Url = url;
            PlayerPrefs.SetString(ServerPref, url);
            PlayerPrefs.Save();
        }

        public void TestServer(string url, Action<bool, string> done)
        {
            StartCoroutine(TestRoutine(NormalizeUrl(url), done));
        }

        /// <summary>
        /// Sends a GET to /health with a 6-second timeout and pulls the version and online count
        /// from the body with regexes instead of a JSON parse. It reports success only when the
        /// version equals the one this client sends in its auth and account requests.
        /// </summary>
        IEnumerator TestRoutine(string url, Action<bool, string> done)
        {
            if (url == "")
            {
                done(false, "Digite o endereço do servidor.");
                yield break;
            }
            var t0 = Time.realtimeSinceStartup;
            using (var req = UnityWebRequest.Get(url + "/health"))
            {
                req.timeout = 6;
                yield return req.SendWebRequest();
                var ms = (int)((Time.realtimeSinceStartup - t0) * 1000f);
                if (req.result != UnityWebRequest.Result.Success)
                {
                    done(false, "Sem resposta de " + url + " (" + req.error + ").");
                    yield break;
                }
                var body = req.downloadHandler.text ?? "";
                var ver = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
                var online = Regex.Match(body, "\"online\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
                var v = ver.Success ? ver.Groups[1].Value : "?";
                var ok = v == "0.9.1";
                done(ok, "Servidor respondeu em " + ms + " ms  •  versão " + v
                    + (online.Success ? "  •  " + online.Groups[1].Value + " online" : "")
                    + (ok ? "  •  OK" : "  •  versão diferente do jogo (v0.9.1)"));
            }
        }

        public int SelfId => MyId;

        /// <summary>The monster definition of a visible entity (by its key), or null.</summary>
        public MobDef Find(int id)
        {
            // Looks up the entity in the latest snapshot. A null key K is treated as "" before the
            // lookup.
            var e = Ents.Find(x => x.Id == id);
            return e != null && GameData.Mobs.TryGetValue(e.K ?? "", out var m) ? m : null;
        }

        /// <summary>Kills an entity through the server's admin chat command (test worlds only).</summary>
        public void AdminKill(int id) => Send("chat", null, 0, 0, "/kill " + id);

        /// <summary>Põe um comando na fila do próximo tick. Comandos urgentes apressam o envio.</summary>
        public void Send(string k, string id = null, int a = 0, int b = 0, string s = null, string s2 = null, Vector3 p = default)
        {
            // Null strings become "" so the serialized command never carries nulls. The position
            // is split into X, Y and Z.
            queue.Add(new Cmd { K = k, Id = id ?? "", A = a, B = b, S = s ?? "", S2 = s2 ?? "", X = p.x, Y = p.y, Z = p.z });
            queueAt.Add(Time.realtimeSinceStartup);
            if (UrgentCmds.Contains(k)) urgentQueued = true;
            // Pumping at once lets an urgent command leave in the same frame, even alongside
            // requests already in flight.
            Pump();
        }

        public void Auth(string name, string secret, bool create, Action<bool, string> done)
        {
            StartCoroutine(AuthRoutine(name, secret, create, "", "", done));
        }

        /// <summary>Login ou cadastro no servidor, com e-mail e nome completo no cadastro.</summary>
        public void Auth(string name, string secret, bool create, string email, string fullName, Action<bool, string> done)
        {
            StartCoroutine(AuthRoutine(name, secret, create, email, fullName, done));
        }

        public static string LangCode
        {
            get
            {
                if (L.Lang == 1) return "es";
                if (L.Lang == 2) return "en";
                return "pt";
            }
        }

        /// <summary>Conta por HTTP (POST /api/conta/{acao}).</summary>
        public void Conta(string acao, ContaReq req, Action<ContaReply> done)
        {
            StartCoroutine(ContaRoutine(acao, req ?? new ContaReq(), done));
        }

        IEnumerator ContaRoutine(string acao, ContaReq creq, Action<ContaReply> done)
        {
            creq.Version = "0.9.1";
            // Callers may set Lang themselves. Otherwise the interface language is sent.
            if (string.IsNullOrEmpty(creq.Lang)) creq.Lang = LangCode;
            using (var req = Post("/api/conta/" + acao, JsonUtility.ToJson(creq)))
            {
                req.timeout = 10;
                yield return req.SendWebRequest();
                ContaReply reply;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // A transport failure becomes an Ok = false reply, so done always receives an
                    // object.
                    reply = new ContaReply { Ok = false, Message = "Servidor indisponível. Tente de novo em instantes." };
                }
                else
                {
                    try
                    {
                        // A body that parses to null still yields a default ContaReply rather than
                        // null.
                        reply = JsonUtility.FromJson<ContaReply>(req.downloadHandler.text) ?? new ContaReply();
                    }
                    catch
                    {
                        reply = new ContaReply { Message = "Resposta inválida do servidor." };
                    }
                }
                // Account fields change only when the reply carries an e-mail, so replies without
                // one leave the cached values alone.
                if (!string.IsNullOrEmpty(reply.Email))
                {
                    AccountEmail = reply.Email;
                    EmailOk = reply.EmailOk;
                    PendingEmail = reply.PendingEmail ?? "";
                }
                // Wait is in seconds and is turned into an absolute deadline on the real-time
                // clock.
                if (reply.Wait > 0) CodeWaitUntil = Time.realtimeSinceStartup + reply.Wait;
                if (!string.IsNullOrEmpty(reply.Debug)) LastDebugCode = reply.Debug;
                done?.Invoke(reply);
            }
        }

        IEnumerator AuthRoutine(string name, string secret, bool create, string email, string fullName, Action<bool, string> done)
        {
            Status = "Conectando...";
            var json = JsonUtility.ToJson(new AuthReq
            {
                Name = name, Secret = secret, Create = create, Version = "0.9.1",
                Email = email ?? "", Lang = LangCode, FullName = fullName ?? ""
            });
            using (var req = Post("/api/auth", json))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Status = "Servidor indisponível. Tente de novo em instantes.";
                    done(false, Status);
                    yield break;
                }
                AuthReply reply = null;
                // Parse errors are swallowed, and the null check below reports them as an invalid
                // reply.
                try { reply = JsonUtility.FromJson<AuthReply>(req.downloadHandler.text); } catch { }
                if (reply == null || !reply.Ok)
                {
                    Status = reply != null ? reply.Message : "Resposta inválida do servidor.";
                    done(false, Status);
                    yield break;
                }
                // Passes rebuild = true at login, unlike the incremental call in ApplyReply.
                ApplyBalance(reply.Balance ?? "", reply.BalanceVer, true);
                Token = reply.Token;
                Chars = reply.Chars;
                AccountFaction = reply.Faction;
                Connected = true;
                Stage = 0;
                failures = 0;
                // Views from a previous account are replaced, so nothing from an earlier session
                // shows after relogging.
                Self = new SelfState();
                Guild = new GuildView();
                GoldMkt = new GoldMarketView();
                Shop = new ShopView();
                Zone = "";
                Status = reply.Message;
                LastReply = Time.realtimeSinceStartup;
                AccountName = reply.Name ?? "";
                AccountEmail = reply.Email ?? "";
                EmailOk = reply.EmailOk;
                PendingEmail = "";
                AccountFullName = reply.FullName ?? "";
                if (!string.IsNullOrEmpty(reply.Debug)) LastDebugCode = reply.Debug;
                // After registering, resending the code is blocked for 60 seconds.
                if (create) CodeWaitUntil = Time.realtimeSinceStartup + 60f;
                Market = new MarketView();
                Mail = new MailView();
                // Resetting appliedSeq and lastStart makes the first tick start at once and its
                // reply be applied.
                appliedSeq = 0;
                lastStart = -9f;
                DmgSamples.Clear();
                pings.Clear();
                PingAvg = 0f;
                // Connected and Token are already set here, which both StartLegacy and Pump
                // require.
                if (Legacy) StartLegacy();
                else Pump();
                done(true, reply.Message);
            }
        }

        void ApplyBalance(string text, int ver, bool rebuild)
        {
            // When not rebuilding and the text matches BalanceOverrides.Text, only the version is
            // recorded.
            if (!rebuild && text == BalanceOverrides.Text) { balanceVer = ver; return; }
            // When rebuilding with both texts empty there is nothing to apply. Any other case goes
            // through ApplyText and logs the line count and warnings.
            if (rebuild && text == BalanceOverrides.Text && text == "") { balanceVer = ver; return; }
            var warnings = BalanceOverrides.ApplyText(text, rebuild);
            balanceVer = ver;
            UnityEngine.Debug.Log("[balanço] ajustes do servidor aplicados (versão " + ver + ", " + BalanceOverrides.Parse(text).Count + " linha(s)" + (rebuild ? ", dados remontados" : "") + ")");
            foreach (var w in warnings) UnityEngine.Debug.LogWarning("[balanço] " + w);
        }

        UnityWebRequest Post(string path, string json)
        {
            var req = new UnityWebRequest(Url + path, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer()
            };
            req.SetRequestHeader("Content-Type", "application/json");
            // Auth and account requests made before login go without the header. Ticks always
            // carry the current token.
            if (Token != "") req.SetRequestHeader("Authorization", "Bearer " + Token);
            return req;
        }

        /// <summary>Atraso dos golpes sofridos na janela dada (ms): médio, pior e só de rede.</summary>
        public bool DmgStats(float window, out int avg, out int worst, out int wire)
        {
            // Samples older than window seconds are skipped. Results are in milliseconds, for
            // example impacts of 0.12 s and 0.20 s give avg 160 and worst 200.
            avg = worst = wire = 0;
            var n = 0;
            float sumImpact = 0f, sumWire = 0f, max = 0f;
            var now = Time.realtimeSinceStartup;
            foreach (var s in DmgSamples)
            {
                if (now - s.At > window) continue;
                n++;
                sumImpact += s.Impact;
                sumWire += s.Wire;
                max = Mathf.Max(max, s.Impact);
            }
            // With no samples in the window, the outputs stay 0 and false is returned.
            if (n == 0) return false;
            avg = Mathf.RoundToInt(sumImpact / n * 1000f);
            worst = Mathf.RoundToInt(max * 1000f);
            wire = Mathf.RoundToInt(sumWire / n * 1000f);
            return true;
        }

        void NotePing(float v)
        {
            Ping = v;
            // Moving average with weight 0.15, where the first sample seeds it. With an average of
            // 0.1 s, a 0.2 s ping moves it to 0.115 s.
            PingAvg = PingAvg <= 0f ? v : PingAvg + (v - PingAvg) * 0.15f;
            var now = Time.realtimeSinceStartup;
            pings.Add(new Vector2(now, v));
            while (pings.Count > 0 && now - pings[0].x > 30f) pings.RemoveAt(0);
        }

        public float PingWorst(float window)
        {
            var worst = 0f;
            var now = Time.realtimeSinceStartup;
            foreach (var p in pings)
                if (now - p.x <= window) worst = Mathf.Max(worst, p.y);
            return worst;
        }

        public void SetLegacy(bool on)
        {
            Legacy = on;
            if (on) { StartLegacy(); return; }
            Pump();
        }

        void StartLegacy()
        {
            // legacyRunning keeps a second Loop from starting for the same session.
            if (Connected && !legacyRunning) StartCoroutine(Loop());
        }

        float MaxFrameSince(float t)
        {
            var now = Time.realtimeSinceStartup;
            // Counts the time since the last recorded frame as well, so a frame still in progress
            // is included.
            var max = frames.Count > 0 ? now - frames[frames.Count - 1].x : 0f;
            // Walks back from the newest entry and stops at the first frame recorded at or before
            // t.
            for (var i = frames.Count - 1; i >= 0 && frames[i].x > t; i--)
                max = Mathf.Max(max, frames[i].y);
            return max;
        }

        void Update()
        {
            var now = Time.realtimeSinceStartup;
            frames.Add(new Vector2(now, Time.unscaledDeltaTime));
            // Drops the oldest 100 entries once past 600, so the list stays near 500 to 600
            // entries.
            if (frames.Count > 600) frames.RemoveRange(0, 100);

            // Quadro longo com a conexão ativa: registra o que estava em voo.
            const float StallSec = 0.15f;
            // Skips the first 300 frames and logs at most once every 2 seconds.
            if (Time.unscaledDeltaTime > StallSec && Connected && Time.frameCount > 300 && now - frameLogAt > 2f)
            {
                frameLogAt = now;
                UnityEngine.Debug.Log($"[rede] quadro de {(int)(Time.unscaledDeltaTime * 1000)} ms (em voo {flights.Count}, último pedido há {(int)((now - lastStart) * 1000)} ms" + (slowNote != "" ? $"; lento: {slowNote}" : "") + ")");
            }

            // Cleared after the check above, so the next long frame reports only the slow calls
            // since this point.
            slowNote = "";
            Poll();
            Pump();
        }

        void LateUpdate()
        {
            Poll();
            Pump();
        }

        static double Ms() => watch.Elapsed.TotalMilliseconds;

        void Slow(string what, double t0) { var d = Ms() - t0; if (d > 30 && slowNote.Length < 200) slowNote += $"{what} {(int)d} ms "; }

        void Poll()
        {
            // Iterates backward because Finish removes the flight. The bounds check re-validates i
            // in case the list shrank by more than one.
            for (var i = flights.Count - 1; i >= 0; i--)
                if (i < flights.Count)
                {
                    var t0 = Ms();
                    var done = flights[i].Req.isDone;
                    Slow("isDone", t0);
                    if (done) Finish(flights[i]);
                }
        }

        void Pump()
        {
            // Does nothing in legacy mode, where Loop sends instead, or without a session.
            if (Legacy || !Connected || Token == "") return;
            var now = Time.realtimeSinceStartup;

            if (flights.Count == 0)
            {
                // With nothing in flight, a tick starts every Cadence (0.1 s). Queued commands go
                // sooner: at once when urgent, or after MinGap (0.03 s). So a normal command
                // queued 0.05 s after the last start leaves immediately.
                if (now - lastStart >= Cadence || (queue.Count > 0 && (urgentQueued || now - lastStart >= MinGap)))
                    StartTick(false);
                return;
            }

            // With flights open, an urgent queue opens an express request at once. Otherwise a new
            // one starts only when the last has been out for Stall (0.25 s).
            if (flights.Count >= MaxFlights) return;
            if (urgentQueued) { StartTick(true); return; }

            if (now - lastStart >= Stall) StartTick(false);
        }

        TickReq NewTick(out float atkAt)
        {
            var req = new TickReq
            {
                Seq = ++seq,
                SelfVer = Self.Ver,
                X = Pos.x,
                Y = Pos.y,
                Z = Pos.z,
                Yaw = Yaw,
                Pitch = Pitch,
                Anim = Anim,
                Mounted = Mounted,
                Blocking = Blocking,
                Zone = Game.I.State == Game.St.World ? Game.I.LoadedZone : ""
            };
            atkAt = -1f;
            // Finds the earliest queue time of an "atk" command, or -1 when there is none. It is
            // later used to measure attack-to-damage latency.
            for (var i = 0; i < queue.Count && i < queueAt.Count; i++)
            {
                if (queue[i].K == "atk" && (atkAt < 0f || queueAt[i] < atkAt))
                    atkAt = queueAt[i];
            }
            // Every queued command goes into this request and the queue is emptied, so each
            // command is sent once no matter which flight carries it.
            req.Cmds.AddRange(queue);
            queue.Clear();
            queueAt.Clear();
            urgentQueued = false;
            return req;
        }

        void StartTick(bool express)
        {
            var tick = NewTick(out var atkAt);
            var f = new Flight
            {
                Req = Post("/api/tick", JsonUtility.ToJson(tick)),
                Start = Time.realtimeSinceStartup,
                AtkAt = atkAt,
                Token = Token,
                Express = express
            };
            f.Req.timeout = 5;
            // Number of other requests already in flight when this one started, kept for latency
            // samples.
            f.Others = flights.Count;
            flights.Add(f);
            lastStart = f.Start;
            var t0 = Ms();
            var op = f.Req.SendWebRequest();
            Slow("SendWebRequest", t0);
            // Both this callback and Poll may reach Finish for the same flight, and the Done flag
            // stops the second. Pumping here starts the next request without waiting for a frame.
            op.completed += _ =>
            {
                Finish(f);
                Pump();
            };
        }

        void Finish(Flight f)
        {
            // A flight marked done, by Finish or by Disconnect, is never processed again.
            if (f.Done) return;
            f.Done = true;
            flights.Remove(f);
            var req = f.Req;
            try
            {
                // Replies to a request from an earlier token, or arriving after disconnect, are
                // dropped. The finally block still disposes them.
                if (f.Token != Token || !Connected) return;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // Disconnects only after more than 30 failures in a row. Any success resets
                    // the count.
                    if (++failures > 30) Disconnect("Conexão com o servidor perdida.");
                    return;
                }
                failures = 0;
                NotePing(Time.realtimeSinceStartup - f.Start);
                LastReply = Time.realtimeSinceStartup;
                TickReply reply = null;
                var t0 = Ms();
                try
                {
                    reply = JsonUtility.FromJson<TickReply>(req.downloadHandler.text);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("tick json: " + e.Message);
                }
                Slow("JSON", t0);
                // A body that fails to parse is ignored without counting as a failure.
                if (reply == null) return;
                // An Ok = false reply from the server ends the session with its message.
                if (!reply.Ok) { Disconnect(reply.Message); return; }
                t0 = Ms();
                ApplyReply(reply, f.Start, f.AtkAt, f.Express, f.Others);
                Slow("resposta (eventos e estado)", t0);
            }
            finally
            {
                var t1 = Ms();
                // Disposal runs on every path, including the early returns above.
                req.Dispose();
                Slow("Dispose", t1);
            }
        }

        void ApplyReply(TickReply reply, float start, float atkAt, bool express, int others = 0)
        {
            // Respostas fora de ordem: o estado só vale se não for mais antigo que o já aplicado.
            var fresh = reply.Seq >= appliedSeq;
            if (fresh)
            {
                appliedSeq = reply.Seq;
                serverTime = reply.Time;
                serverTimeAt = Time.realtimeSinceStartup;
                Stage = reply.Stage;
                MyId = reply.MyId;
                Online = reply.Online;
                Ents = reply.Ents ?? new List<Ent>();
                // Stage 0 is the character-select screen, so the list of characters is taken
                // instead of the zone.
                if (reply.Stage == 0) Chars = reply.Chars;
                else
                {
                    Zone = reply.Zone;
                    // A reply without War keeps the previous state.
                    War = reply.War ?? War;
                }
            }
            // Balance is checked on every reply, fresh or not, whenever the version changes.
            if (reply.BalanceVer > 0 && reply.BalanceVer != balanceVer)
                ApplyBalance(reply.Balance ?? "", reply.BalanceVer, false);
            // Self, and the views below, are replaced by version rather than by reply order. A
            // view with Ver 0 is treated as absent.
            if (reply.Self != null && reply.Self.Ver > Self.Ver) Self = reply.Self;
            if (reply.Market != null && reply.Market.Ver > 0) Market = reply.Market;
            if (reply.Mail != null && reply.Mail.Ver > 0) Mail = reply.Mail;
            if (reply.Guild != null && reply.Guild.Ver > 0) Guild = reply.Guild;
            if (reply.GoldMkt != null && reply.GoldMkt.Ver > 0) GoldMkt = reply.GoldMkt;
            if (reply.Shop != null && reply.Shop.Ver > 0) Shop = reply.Shop;
            Hud.RoutineReply(reply);
            Hud.GuildReply(reply);

            var hitMe = false;
            if (reply.Evs != null)
            {
                foreach (var ev in reply.Evs)
                {
                    // Records that this reply holds damage dealt to the local character by someone
                    // else, which only counts once MyId is known.
                    if (ev.K == "dmg" && ev.C == MyId && ev.A != MyId && MyId != 0) hitMe = true;
                    // A failing handler is logged and the remaining events are still delivered.
                    try { OnEvent?.Invoke(ev); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); }
                }
            }
            if (fresh)
            {
                // OnTick fires only when the snapshot changed, so listeners never see stale Ents.
                try { OnTick?.Invoke(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            // Adds a latency sample only when this request carried an attack. Queueing the attack
            // at 10.00 s and applying the damage at 10.18 s gives Impact 0.18 s.
            if (hitMe && atkAt >= 0f)
            {
                var now = Time.realtimeSinceStartup;
                DmgSamples.Add(new DmgSample
                {
                    At = now,
                    Impact = now - atkAt,
                    Wire = now - start,
                    Express = express,
                    Legacy = Legacy,
                    Flights = others,
                    Frame = MaxFrameSince(atkAt),
                    Gc = GC.CollectionCount(0)
                });
                // Keeps at most 400 samples by dropping the oldest.
                if (DmgSamples.Count > 400) DmgSamples.RemoveAt(0);
            }
        }

        IEnumerator Loop()
        {
            // The token is captured so the loop ends if the session changes, even after a new
            // login.
            var token = Token;
            legacyRunning = true;
            try
            {
                while (Connected && token == Token && Legacy)
                {
                    var start = Time.realtimeSinceStartup;
                    var tick = NewTick(out var atkAt);
                    using (var req = Post("/api/tick", JsonUtility.ToJson(tick)))
                    {
                        req.timeout = 5;
                        var t0 = Ms();
                        var op = req.SendWebRequest();
                        Slow("SendWebRequest", t0);
                        yield return op;
                        // A disconnect or relogin during the request ends the loop without
                        // touching the reply.
                        if (!Connected || token != Token) yield break;
                        if (req.result != UnityWebRequest.Result.Success)
                        {
                            if (++failures > 30)
                            {
                                Disconnect("Conexão com o servidor perdida.");
                                yield break;
                            }
                        }
                        else
                        {
                            failures = 0;
                            NotePing(Time.realtimeSinceStartup - start);
                            LastReply = Time.realtimeSinceStartup;
                            TickReply reply = null;
                            try
                            {
                                reply = JsonUtility.FromJson<TickReply>(req.downloadHandler.text);
                            }
                            catch (Exception e)
                            {
                                UnityEngine.Debug.LogWarning("tick json: " + e.Message);
                            }
                            if (reply != null)
                            {
                                if (!reply.Ok)
                                {
                                    Disconnect(reply.Message);
                                    yield break;
                                }
                                var t1 = Ms();
                                ApplyReply(reply, start, atkAt, false, 0);
                                Slow("resposta (eventos e estado)", t1);
                            }
                        }
                    }
                    // Pads each cycle to Cadence. A request that took 0.04 s waits another 0.06 s,
                    // and one that took 0.15 s does not wait.
                    var wait = Cadence - (Time.realtimeSinceStartup - start);
                    if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                }
            }
            finally
            {
                // Clears the flag only for its own session, since Disconnect already cleared it
                // and a new login may have started another Loop.
                if (token == Token) legacyRunning = false;
            }
            // When legacy mode was switched off, control goes back to Pump at once.
            if (!Legacy) Pump();
        }

        public void Disconnect(string reason)
        {
            // The logout request uses the old token before it is cleared below.
            if (Connected && Token != "") StartCoroutine(LogoutRoutine(Token));
            Connected = false;
            Token = "";
            Stage = 0;
            Status = reason;
            Ents = new List<Ent>();
            queue.Clear();
            queueAt.Clear();
            urgentQueued = false;
            legacyRunning = false;
            // Iterates a copy. Marking each flight done makes its later completion callback return
            // from Finish at once.
            foreach (var f in flights.ToArray())
            {
                f.Done = true;
                try
                {
                    f.Req.Abort();
                    f.Req.Dispose();
                }
                catch
                {
                }
            }
            flights.Clear();
            Game.I.OnDisconnected(reason);
        }

        IEnumerator LogoutRoutine(string token)
        {
            // Best-effort logout with a 2-second timeout. The outcome is not checked.
            var req = new UnityWebRequest(Url + "/api/logout", "POST") { downloadHandler = new DownloadHandlerBuffer() };
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.timeout = 2;
            yield return req.SendWebRequest();
            req.Dispose();
        }

        void OnApplicationQuit()
        {
            if (!Connected || Token == "") return;
            try
            {
                // Sent without waiting during application quit. Any exception is swallowed so
                // quitting goes on.
                var req = new UnityWebRequest(Url + "/api/logout", "POST");
                req.SetRequestHeader("Authorization", "Bearer " + Token);
                req.SendWebRequest();
            }
            catch
            {
            }
        }

        /// <summary>Um pedido de tick a caminho do servidor.</summary>
        sealed class Flight
        {
            public UnityWebRequest Req;
            public float Start;
            /// <summary>
            /// The token at send time, which Finish compares with the current one to drop replies
            /// from an earlier session.
            /// </summary>
            public string Token;
            public bool Express;
            public bool Done;
            public int Others;
            /// <summary>
            /// Earliest queue time of an "atk" command in this request, or -1 when it carried none.
            /// </summary>
            public float AtkAt = -1f;
        }

        public struct DmgSample
        {
            /// <summary>
            /// Impact runs from queueing the attack and Wire from starting the request, both up to
            /// the moment the damage reply was applied. Frame is the longest frame in that span,
            /// and Gc is the gen-0 collection count at that moment.
            /// </summary>
            public float At;
            public float Impact;
            public float Wire;
            public float Frame;
            public int Flights;
            public int Gc;
            public bool Express;
            public bool Legacy;
        }
    }
}
