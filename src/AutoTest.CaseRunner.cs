/*
 * Runs named automated test cases against the live game client and exits, so each call produces
 * its own result. CasesRun reads the scenario string, finds every [AutoCase] method by reflection,
 * creates an account and a character, prepares the world once, and then runs each selected case
 * through RunGuarded. RunGuarded steps nested coroutines by hand, so an exception inside a case
 * becomes a failed Check and the other cases still run. The cases drive the game through chat
 * commands (Qa), network messages and teleports, then record Checks and screenshots. CasPronto is
 * a shared precondition, and the Cid helpers are physics queries that skip colliders under
 * cidZone, under the player or on entities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Tides
{
    /// <summary>
    /// Casos solicitados em casoN:Nome[,Nome...] - roda UM, também N por vez, e encerra o processo (assim cada chamada
    /// sai num JSON próprio e, se um caso travar, os outros não morrem junto). Os casos são os métodos abaixo marcados
    /// com [AutoCase]; "todos" roda todos em ordem alfabética. Cada caso entra no mundo, garante o pré-requisito dele,
    /// CONFERE o que diz respeito a ele e manda PRINTS da tela.
    /// </summary>
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// CASO arena: o Mestre da Arena na capital, a janela, a fila, a partida de treino 3 contra 3 com Mercenários
        /// (pedras, placar, cair e renascer, tela final e volta) e depois uma partida 5 contra 5 abandonada na tela final.
        /// </summary>
        [AutoCase("arena")]
        private IEnumerator CasoArena()
        {
            // One WaitForSeconds instance is reused for every 0.8 s pause in the case, because
            // Unity accepts the same instance yielded many times.
            WaitForSeconds w = new WaitForSeconds(0.8f);
            // Faction 2 uses "elarion" as home and any other faction uses "porto". weap0 keeps the
            // real weapon id so the last checks can prove the levelled match gear was swapped
            // back.
            string home = net.Self.Faction == 2 ? "elarion" : "porto";
            string weap0 = net.Self.Weapon.Id;
            yield return Go(home);
            // Takes the first npc interact whose Npc.Role is "arena". If the zone has none, the
            // window is still opened directly further down.
            Interact master = game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == "arena");
            Check(master != null, "arena: o Mestre da Arena está na capital (" + home + ")");
            if (master != null)
            {
                yield return TeleportNear(master.Pos, 3.2f);
                Face(master.Pos);
                yield return w;
                yield return Shot("arena_mestre_da_arena");
                // One frame plus the pause gives the HUD time to switch panels before Hud.Panel is
                // read.
                Hud.OpenNpc(master.Npc);
                yield return null;
                yield return w;
                Check(Hud.Panel == "arena", "arena: falar com o Mestre da Arena abre a janela da arena");
            }
            // Fallback so the window screenshots are still taken when the NPC path failed or was
            // skipped.
            if (Hud.Panel != "arena") Hud.ShowArena();
            yield return w;
            yield return Shot("arena_janela");

            net.Send("queue_join", "arena");
            // Until gives up after the timeout, and the Check that follows is what records the
            // outcome either way.
            yield return Until(() => net.Self.Arena.Queue == "arena", 4f);
            yield return w;
            Check(net.Self.Arena.Queue == "arena" && net.Self.Arena.QueueN >= 1, "fila: entrar na fila da Arena (" + net.Self.Arena.QueueN + " esperando)");
            yield return Shot("arena_janela_na_fila");
            // Clearing Hud.Panel closes the window, so the next shot shows the queue badge on the
            // plain HUD.
            Hud.Panel = "";
            yield return w;
            yield return Shot("arena_selo_da_fila");

            // The argument 200 is above the 3 minutes (180 s) named in the check message. Once it
            // runs, AcceptUntil should turn positive for a 3-player match.
            Qa("/arenaespera 200");
            yield return Until(() => net.Self.Arena.AcceptUntil > 0f, 6f);
            yield return new WaitForSeconds(0.6f);
            Check(net.Self.Arena.AcceptUntil > 0f && net.Self.Arena.Size == 3, "fila: sozinho, depois de 3 min a partida de treino fica pronta (3 contra 3 com Mercenários)");
            yield return Shot("arena_partida_pronta");

            net.Send("queue_accept", null, 1);
            // Up to 40 s for all three conditions together: in the match, the coliseum zone
            // loaded, and the game back in World state.
            yield return Until(() => net.Self.Arena.In && game.LoadedZone == "arena_coliseu" && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(1.2f);
            ArenaState a = net.Self.Arena;
            Check(a.In && game.LoadedZone == "arena_coliseu", "partida: aceitar leva para o Coliseu das Marés");
            // Everything after this needs the match, so the case stops here instead of failing
            // every later check.
            if (!a.In) yield break;
            // The check expects the match to override faction (1), team (1) and gear, so the
            // weapon id must end in "_t4" while inside.
            Check(a.Team == 1 && a.Size == 3 && net.Self.Faction == 1 && net.Self.Weapon.Id.EndsWith("_t4"), "partida: time do oeste, 3 contra 3, equipamento nivelado (" + net.Self.Weapon.Id + ")");
            // Five other players: in 3 against 3, everyone except the player is a Mercenary.
            yield return Until(() => ArenaPlayersSeen() >= 5, 6f);
            Check(ArenaPlayersSeen() >= 5, "partida: os 5 Mercenários aparecem (" + ArenaPlayersSeen() + ")");
            // Arena centre at world origin, one unit above the player's current height, used as
            // the aim point for every wide shot.
            Vector3 center = new Vector3(0f, Pc.transform.position.y + 1f, 0f);
            Face(center);
            yield return new WaitForSeconds(0.3f);
            yield return Shot("arena_contagem");
            // FightAt is the server time when the match starts to count. The case waits 0.2 s past
            // it so the stone capture is counted.
            Check(net.ServerNow < net.Self.Arena.FightAt, "partida: contagem antes de valer");
            yield return Until(() => net.ServerNow >= net.Self.Arena.FightAt + 0.2f, 12f);

            // Bots are switched to 0 so the capture happens with no enemy nearby, as the check
            // message requires. They are switched back to 1 after the score check.
            Qa("/arenabots 0");
            EntityView stone = ArenaStoneView("stone_a");
            Check(stone != null, "pedra: as três pedras rúnicas chegam como bandeiras (stone_a)");
            if (stone != null)
            {
                yield return TeleportNear(stone.transform.position, 1.6f);
                Face(stone.transform.position + Vector3.up * 3f);
                yield return new WaitForSeconds(2.5f);
                yield return Shot("arena_pedra_capturando");
                // stone is a Unity object, so the lambda re-tests it: if the view is destroyed it
                // compares equal to null and would otherwise throw.
                yield return Until(() => stone != null && stone.State == 1, 9f);
                yield return new WaitForSeconds(0.6f);
                Check(stone != null && stone.State == 1 && net.Self.Arena.Caps >= 1, "pedra: 6 s em cima dela sem inimigo e ela vira do time (capturas " + net.Self.Arena.Caps + ")");
                // Tilts the camera for the screenshot and resets it right after, so later shots
                // keep the level view.
                Pc.Pitch = 20f;
                yield return new WaitForSeconds(0.3f);
                yield return Shot("arena_pedra_capturada");
                Pc.Pitch = 0f;
            }
            // Scores start at Rules.ArenaPoints and drop. Holding a stone lowers the enemy's
            // ScoreB while the player's ScoreA must stay full.
            yield return Until(() => net.Self.Arena.ScoreB < Rules.ArenaPoints, 8f);
            Check(net.Self.Arena.ScoreB < Rules.ArenaPoints && net.Self.Arena.ScoreA == Rules.ArenaPoints, "placar: a pedra do meu time tira pontos do inimigo (" + net.Self.Arena.ScoreA + " × " + net.Self.Arena.ScoreB + ")");
            yield return Shot("arena_placar");

            Qa("/arenabots 1");
            // Puts the player 0.2 above the ground at x -24, z 6, then waits 6 s for the bots to
            // move into view.
            Pc.Teleport(new Vector3(-24f, ZoneRuntime.GroundY(-24f, 6f, 600f) + 0.2f, 6f));
            yield return new WaitForSeconds(6f);
            Face(center);
            yield return new WaitForSeconds(0.3f);
            yield return Shot("arena_mercenarios_em_campo");

            // Death is forced only if the bots have not already killed the player during the wait.
            if (!net.Self.Dead)
            {
                Qa("/arenamorre");
                yield return Until(() => net.Self.Dead, 4f);
            }
            yield return new WaitForSeconds(0.6f);
            yield return Shot("arena_caiu");
            // CeilToInt rounds the remaining time up, so 4.2 s left is shown as 5 s.
            Check(net.Self.Dead && net.Self.Arena.RespawnAt > net.ServerNow && net.Self.Arena.Deaths >= 1, "cair: a tela mostra quanto falta para renascer (" + Mathf.CeilToInt(net.Self.Arena.RespawnAt - net.ServerNow) + " s)");
            yield return Until(() => !net.Self.Dead, 25f);
            yield return new WaitForSeconds(1.2f);
            // The player was last placed at x -24, so being below -26 after respawn shows the
            // player was moved to the team-1 base. Potions must be refilled to Rules.ArenaPotions.
            Check(!net.Self.Dead && Pc.transform.position.x < -26f && net.Self.Arena.Potions == Rules.ArenaPotions,
                "renascer: sozinho, na base do time, com as 3 Poções de Arena (x = " + Pc.transform.position.x.ToString("0.0") + ")");
            Face(center);
            yield return new WaitForSeconds(0.3f);
            yield return Shot("arena_renasceu_na_base");

            Hud.ShowArena();
            yield return w;
            yield return Shot("arena_janela_na_partida");
            Hud.Panel = "";
            // Sets the scores and then ends the match with winner 1, which the result check below
            // expects.
            Qa("/arenapontos 120 45");
            yield return w;
            Qa("/arenafim 1");
            yield return Until(() => Hud.Panel == "arenafim", 6f);
            yield return w;
            ArenaResult b = net.Self.Arena.Result;
            // Six rows means 3 against 3, and five of them are bots.
            Check(Hud.Panel == "arenafim" && b.Winner == 1 && b.Team == 1 && b.Rows.Count == 6 && b.Rows.Count(x => x.Bot) == 5, "fim: a tela final abre sozinha com o placar dos 6 (5 Mercenários)");
            Check(b.Honor > 0 && b.Silver > 0 && b.Half && b.First && b.Chest, "fim: prêmio pela metade contra Mercenários e o Baú da Arena da primeira vitória (+" + b.Honor + " Honra, +" + b.Silver + " prata)");
            yield return Shot("arena_fim_placar");
            // The trip back may take a zone load, so the wait is 30 s and requires the home zone
            // captured at the start.
            yield return Until(() => !net.Self.Arena.In && game.LoadedZone == home && game.State == Game.St.World, 30f);
            yield return new WaitForSeconds(1.5f);
            Check(!net.Self.Arena.In && game.LoadedZone == home && net.Self.Weapon.Id == weap0 && net.Self.Faction != 0, "volta: todos voltam para onde estavam, com o equipamento de verdade (" + net.Self.Weapon.Id + ")");
            yield return Shot("arena_de_volta");
            Hud.ShowArena();
            yield return w;
            yield return Shot("arena_janela_historico");
            Hud.Panel = "";

            // A second match, opened directly as 5 against 5 without the queue.
            Qa("/arena 5");
            yield return Until(() => net.Self.Arena.In && game.LoadedZone == "arena_coliseu" && game.State == Game.St.World, 40f);
            if (!net.Self.Arena.In)
            {
                Check(false, "/arena 5 abre a partida 5 contra 5");
                yield break;
            }
            // Nine seconds into the fight gives the 9 Mercenaries time to spread out before they
            // are counted.
            yield return Until(() => net.ServerNow >= net.Self.Arena.FightAt + 9f, 20f);
            Check(ArenaPlayersSeen() >= 9, "5 contra 5: os 9 Mercenários em campo (" + ArenaPlayersSeen() + ")");
            // Repositioning only while alive; a dead player keeps the death view for the shot.
            if (!net.Self.Dead)
            {
                Pc.Teleport(new Vector3(-20f, ZoneRuntime.GroundY(-20f, -4f, 600f) + 0.2f, -4f));
                Face(new Vector3(0f, Pc.transform.position.y + 1f, 0f));
            }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("arena_5v5_luta");
            Qa("/arenafim 2");
            yield return Until(() => Hud.Panel == "arenafim", 6f);
            yield return w;
            yield return Shot("arena_5v5_derrota");
            Check(net.Self.Arena.Result.Winner == 2 && net.Self.Arena.Result.Rows.Count == 10, "5 contra 5: derrota com o placar dos 10");
            // Leaves while the final screen is open. PenaltyUntil not in the future means the
            // leave was not counted as desertion.
            net.Send("match_leave");
            yield return Until(() => !net.Self.Arena.In && game.State == Game.St.World && game.LoadedZone != "arena_coliseu", 30f);
            yield return w;
            Check(!net.Self.Arena.In && net.Self.Arena.PenaltyUntil <= net.ServerNow, "sair durante a tela final volta na hora e não conta como abandono");
        }

        private IEnumerator CasesRun()
        {
            // A scenario starting with "casoelf" plays faction 2 with bow, and any other plays
            // faction 1 with pistol.
            bool elf = scenario.StartsWith("casoelf");
            int faction = elf ? 2 : 1;
            string fam = elf ? "bow" : "pistol";
            // Text after the first ':' is the case list, and without ':' every case runs. Example:
            // "caso:arena, castelo" gives "arena" and "castelo" after trimming, and empty entries
            // are dropped.
            int sep = scenario.IndexOf(':');
            string selec = sep >= 0 ? scenario.Substring(sep + 1) : "todos";

            // descobre os casos por atributo - adicionar um caso é só criar o método.
            SortedDictionary<string, MethodInfo> all = new SortedDictionary<string, MethodInfo>(StringComparer.Ordinal);
            // Only methods that carry AutoCase, return IEnumerator and take no parameters qualify.
            // When two share a name, the one reflection returns last replaces the other.
            foreach (MethodInfo m in typeof(AutoTest).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                AutoCaseAttribute a = (AutoCaseAttribute)Attribute.GetCustomAttribute(m, typeof(AutoCaseAttribute));
                if (a != null && m.ReturnType == typeof(IEnumerator) && m.GetParameters().Length == 0) all[a.Name] = m;
            }
            List<string> names = selec == "todos"
                ? new List<string>(all.Keys)
                : selec.Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();

            // Random.Range with ints excludes the upper bound, so the user ends in 1000 to 9998,
            // giving a fresh account per run.
            string user = "TCaso" + UnityEngine.Random.Range(1000, 9999);
            EntryUi eu = game.GetComponent<EntryUi>();
            yield return new WaitForSeconds(1.5f);
            eu.Submit(true, user, "teste123", null, null);
            yield return Until(() => net.Connected, 10);
            Check(net.Connected, "criar conta e conectar");
            // Without a connection no case can run, so Finish is called at once.
            if (!net.Connected) { Finish(); yield break; }
            eu.AutoCreate("Caso" + UnityEngine.Random.Range(100, 999), faction, fam);
            yield return Until(() => net.Chars.Count > 0, 8);
            yield return new WaitForSeconds(0.5f);
            net.Send("char_select");
            yield return Until(() => game.State == Game.St.World, 60);
            yield return new WaitForSeconds(3f);
            // The 3 s pause lets the world settle before the state is checked and the setup
            // commands are sent.
            if (game.State != Game.St.World) { Check(false, "entrar no mundo"); Finish(); yield break; }

            // reserva o controle ANTES da tela descer: senão a captura de mouse da EntryUi prende o mouse no meio
            // do caso, e o /warp pelo mapa (que captura o clique) deixa de funcionar.
            Pc.BotControl = true;
            Cursor.lockState = CursorLockMode.None;
            Qa("/hour 11");      // 11h = dia claro
            Qa("/silver 60000"); // o ensaio de casar e os golpes do bot nunca faltam por falta de prata
            // maestria no caso de teste: bot_driver só atira na altura CAÇADA (role do /bot), e casos que NÃO mexem no
            // bot (o de chefes: lobisomem, área Terreno Vivo, oásis, posto) deixavam o dos outros - que TROCAVA de
            // família a cada caso - na altura que o caso anterior tivesse pedido, e o bot passava os casos seguintes
            // WINDUP/CAST para sempre. Repete todo caso: nunca depende da ordem nem da família anterior.
            Qa("/mastery " + fam + " 60");
            yield return new WaitForSeconds(0.8f);

            // Unknown names become a failed Check listing the available cases, and the loop goes
            // on with the next name.
            foreach (string cname in names)
            {
                MethodInfo mi;
                if (!all.TryGetValue(cname, out mi)) { Check(false, "caso de teste '" + cname + "' não existe (casos: " + string.Join(", ", all.Keys) + ")"); continue; }
                Info("---- caso " + cname + " ----");
                IEnumerator itc = null;
                // Invoke wraps errors in TargetInvocationException, hence InnerException. For an
                // iterator method the body itself only runs later on MoveNext, inside RunGuarded.
                try { itc = (IEnumerator)mi.Invoke(this, null); }
                catch (Exception e) { Check(false, "caso " + cname + " não começou: " + (e.InnerException ?? e).Message); }
                if (itc != null) yield return RunGuarded(cname, itc);
                // Each case ends with the panel closed and a short pause, so the next case starts
                // from the plain HUD.
                Hud.Panel = "";
                yield return new WaitForSeconds(0.4f);
            }
            Finish();
        }

        /// <summary>
        /// Avança um caso sem deixar uma exceção DENTRO de um IEnumerator matar o caso inteiro: yield return num
        /// IEnumerator aninhado propaga a exceção LÁ (e sobe a pilha); percorrer à mão aqui faz o que lança virar um
        /// Check de FALHA com nome e mensagem - e os outros casos seguem.
        /// </summary>
        private IEnumerator RunGuarded(string name, IEnumerator it)
        {
            // yields não precisam cruzar a fronteira do try/catch (só o MoveNext): enquanto o caso roda, INICIA o
            // que o corpo inicia e DEVOLVE o que ele devolve; o caso termina quando o último IEnumerator da pilha
            // termina (e só os consecutivos terminados a cada passo são desempilhados).
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            // Trace: the case yields Go(home), an IEnumerator, which is pushed. Go yields a
            // WaitForSeconds, which is handed to Unity. When Go finishes it is popped and the case
            // is stepped again.
            stack.Push(it);
            while (stack.Count > 0)
            {
                IEnumerator cur = stack.Peek();
                bool next;
                object yielded = null;
                // Only MoveNext and Current sit inside the try, because C# forbids yield return
                // inside a try block that has a catch.
                try { next = cur.MoveNext(); if (next) yielded = cur.Current; }
                catch (Exception e)
                {
                    Check(false, "caso " + name + " lançou " + e.GetType().Name + ": " + e.Message);
                    Debug.LogException(e);
                    // After an exception the whole stack is abandoned, so only this case ends and
                    // CasesRun continues with the next one.
                    yield break;
                }
                // After popping, the parent is stepped in the same frame, so finishing a nested
                // routine costs no extra frame.
                if (!next) { stack.Pop(); continue; }
                IEnumerator inner = yielded as IEnumerator;
                // Anything that is not an IEnumerator, such as WaitForSeconds or null, goes up to
                // Unity unchanged.
                if (inner != null) stack.Push(inner); else yield return yielded;
            }
        }

        /// <summary>Pré-requisito de um caso: vivo, na zona dele e curado.</summary>
        private IEnumerator CasPronto(string onde, string zone)
        {
            yield return Alive(onde);
            // Travels only when the current zone differs, so calling it repeatedly inside one zone
            // is cheap.
            if (net.Zone != zone) yield return Go(zone);
            Qa("/calm"); // várzea/abismo têm inimigo à vista que aborta viagens no meio do caso
            Qa("/heal");
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>
        /// CASO castelo: com os sistemas abismo e território ligados, prata cheia e /relogio 12:00, funda uma guilda e
        /// toma o posto_oeste (bandeira, guardas, círculo aberto, captura, estandarte e baú do posto no círculo). Depois
        /// o castelo: muralha, pátio com 3 ondas, torre de menagem, círculo aberto sem o Castelão, a janela do Abismo e a
        /// aba de territórios (ensaio T6 na torre do Ermo). No fim o sistema é desligado (/sistema abismo 0) e castelo e
        /// postos somem.
        /// </summary>
        [AutoCase("castelo")]
        private IEnumerator CasoCastelo()
        {
            // Two shared waits: 0.8 s for short settles and 1.4 s after teleports or server
            // actions.
            WaitForSeconds w = new WaitForSeconds(0.8f);
            WaitForSeconds w2 = new WaitForSeconds(1.4f);
            Qa("/sistema abismo");
            Qa("/sistema territorio");
            Qa("/silver 200000");
            Qa("/relogio 12:00");
            yield return w;

            string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string tag = "";
            // Random.Range with ints is upper-exclusive, so each index is 0 to 25 and every letter
            // can appear.
            for (int i = 0; i < 3; i++) tag += letters[UnityEngine.Random.Range(0, letters.Length)].ToString();
            // Example: tag "QXR" gives the guild name "Castelo Qxrteste". The later checks compare
            // against both gname and tag.
            string gname = "Castelo " + tag.Substring(0, 1) + tag.Substring(1).ToLowerInvariant() + "teste";
            net.Send("guild_create", null, 0, 0, gname, tag);
            yield return w2;
            Check(net.Self.Guild == gname, "castelo: guilda fundada para tomar o posto");

            AbyssSiteDef po = GameData.AbyssSite("posto_oeste");
            AbyssSiteDef cs = GameData.AbyssSite("castelo");
            Check(po != null && cs != null, "castelo: castelo e postos existem nos dados (ensaio no " + (po != null ? po.Zone : "?") + ")");
            // Both site definitions are needed for positions and zones, so the case stops if
            // either is missing.
            if (po == null || cs == null) yield break;

            yield return Go(po.Zone);
            Qa("/calm");
            // Only the site's X and Z are used, and the height is left at 0.
            Vector3 post = new Vector3(po.X, 0f, po.Z);
            yield return TeleportNear(post, 45f);
            Face(post + Vector3.up * 6f);
            // An entity with T 5 and key "abyss_posto_oeste" is the post flag. The final check
            // uses the same T with any "abyss_" key.
            yield return Until(() => net.Ents.Any(e => e.T == 5 && e.K == "abyss_posto_oeste"), 6f);
            yield return w2;
            yield return Shot("posto_de_longe");
            Check(net.Ents.Any(e => e.T == 5 && e.K == "abyss_posto_oeste"), "posto: a bandeira do posto chega do servidor (sistema ligado)");

            yield return TeleportNear(post, 22f);
            Face(post + Vector3.up * 2f);
            yield return w2;
            yield return Shot("posto_guardas_barra");
            // The post reports 2 waves. The castle check further on expects 3.
            Check(Hud.AbyssNow.Id == "posto_oeste" && Hud.AbyssNow.BossUp && Hud.AbyssNow.Waves == 2, "posto: perto, a barra mostra os guardas (onda 1 de 2) e o Senhor do Posto vivo");

            Qa("/abismo guardas posto_oeste");
            yield return new WaitForSeconds(2f);
            yield return Shot("posto_circulo_aberto");
            Check(!Hud.AbyssNow.BossUp, "posto: com o Senhor do Posto caído o círculo abre");

            yield return TeleportNear(post, 2f);
            Qa("/abismobots 1");
            yield return new WaitForSeconds(3f);
            yield return Shot("posto_tomando");
            // Inside of at least 2 counts the player plus the bots enabled just before.
            Check(Hud.AbyssNow.State == 1 && Hud.AbyssNow.Prog > 0f && Hud.AbyssNow.Inside >= 2, "posto: com 2 da guilda no círculo a barra enche");

            Qa("/abismo captura 99");
            yield return new WaitForSeconds(1.5f);
            yield return TeleportNear(post, 12f);
            Face(post + Vector3.up * 3f);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("posto_tomado");
            Check(Hud.AbyssNow.Mine && Hud.AbyssNow.OwnerTag == tag, "posto: tomado, o dono vira a guilda (aviso e TAG na barra)");

            yield return TeleportNear(post, 24f);
            Face(post + Vector3.forward * 20f + Vector3.up * 8f);
            yield return w;
            yield return Shot("posto_estandarte_da_guilda");

            Qa("/abismo bau");
            yield return new WaitForSeconds(2f);
            yield return TeleportNear(post + Vector3.forward * 3f, 4f);
            Face(post + Vector3.forward * 3f);
            yield return w;
            yield return Shot("posto_bau_no_circulo");
            // The chest is the first entity with T 3 within 8 units of the post centre on the
            // ground plane.
            Ent chest = net.Ents.FirstOrDefault(e => e.T == 3 && Vector2.Distance(new Vector2(e.X, e.Z), new Vector2(po.X, po.Z)) < 8f);
            Check(chest != null && Hud.AbyssNow.Chest && Hud.AbyssNow.ChestMine, "posto: na hora do baú ele aparece no círculo e é do lado dono");
            if (chest != null)
            {
                // Opening takes two messages with a 2.3 s pause between them. The check then
                // expects the chest to be gone from the HUD.
                net.Send("open_start", null, chest.Id);
                yield return new WaitForSeconds(2.3f);
                net.Send("open", null, chest.Id);
                yield return w2;
                yield return Shot("posto_bau_aberto");
                Check(!Hud.AbyssNow.Chest, "posto: o dono abre o baú (saque na janela; pontos de temporada para a guilda)");
            }
            Hud.Panel = "";

            Vector3 castle = new Vector3(cs.X, 0f, cs.Z);
            yield return TeleportNear(castle + Vector3.back * 30f, 30f);
            Face(castle + Vector3.up * 6f);
            yield return w2;
            yield return Shot("castelo_muralha_portao_sul");

            yield return TeleportNear(castle, 70f);
            Face(castle + Vector3.up * 4f);
            yield return w2;
            yield return Shot("castelo_de_longe");

            yield return TeleportNear(castle, 14f);
            Qa("/calm");
            Qa("/heal");
            Face(castle + Vector3.up * 1.5f);
            yield return w2;
            yield return Shot("castelo_patio_guardas");
            // The castle's Kind is 1, and Rules.AbyssNeed is indexed by that same value.
            Check(Hud.AbyssNow.Id == "castelo" && Hud.AbyssNow.Kind == 1 && Hud.AbyssNow.Waves == 3 && Hud.AbyssNow.Need == Rules.AbyssNeed[1], "castelo: no pátio a barra mostra 3 ondas e pede 4 do mesmo lado");

            // CasPronto may revive the player or travel, so the teleport back into the courtyard
            // is repeated right after.
            yield return CasPronto("pátio do castelo", cs.Zone);
            yield return TeleportNear(castle, 14f);
            Qa("/calm");
            // Aims at a point offset by AbyssCastleHalf minus 11 on both axes and 10 up, so the
            // camera frames the keep.
            Face(castle + new Vector3(Rules.AbyssCastleHalf - 11f, 10f, Rules.AbyssCastleHalf - 11f));
            yield return w;
            yield return Shot("castelo_torre_de_menagem");

            Qa("/abismo guardas castelo");
            yield return new WaitForSeconds(2f);
            yield return CasPronto("torre de menagem", cs.Zone);
            yield return TeleportNear(castle, 16f);
            Face(castle);
            yield return w;
            yield return Shot("castelo_circulo_aberto");
            Check(!Hud.AbyssNow.BossUp, "castelo: com o Castelão caído o círculo abre");

            yield return CasPronto("círculo do castelo", cs.Zone);
            Hud.ShowPanel("abismo", 0);
            yield return new WaitForSeconds(2f);
            yield return Shot("abismo_janela");
            // Three rows: the castle and two posts, one of them owned by the new guild.
            Check(Hud.AbyssData.On && Hud.AbyssData.Rows.Count == 3 && Hud.AbyssData.Rows.Any(r => r.Id == "posto_oeste" && r.Mine), "janela: lista o castelo e os dois postos, com o posto tomado pela guilda");

            Hud.ShowGuildTab(3);
            yield return w2;
            yield return Shot("guildas_territorios_botao_abismo");

            TerrDef ermo = GameData.Terr("ermo");
            // The territory trial runs only when "ermo" exists in the data. Otherwise the case
            // goes straight to cleanup.
            if (ermo != null)
            {
                Qa("/terrensaio geleira ermo");
                yield return w;
                Hud.ShowGuildTab(3);
                yield return w2;
                yield return Shot("territorio_t6_ensaio_aba");
                // DeclareCost must equal TerrDeclarePerTier times 6. The 18.000 in the message
                // matches a per-tier value of 3.000.
                Check(Hud.TerrData.Rows.Any(r => r.Zone == "ermo" && r.Tier == 6 && r.DeclareCost == Rules.TerrDeclarePerTier * 6), "territórios T6: em ensaio a torre do Ermo vale como a Geleira (T6, declaração 18.000)");
                Hud.Panel = "";
                Vector3 tower = new Vector3(ermo.X, 0f, ermo.Z);
                yield return CasPronto("aba T6", ermo.Zone);
                yield return TeleportNear(tower, 26f);
                Qa("/calm");
                Face(tower + Vector3.up * 2f);
                yield return new WaitForSeconds(2f);
                yield return Shot("torre_t6_guardas");
                Check(Hud.TerrNow.Tier == 6, "territórios T6: o HUD da torre recebe o tier 6");
                // Ends the trial so the tower no longer counts as tier 6 for later cases.
                Qa("/terrensaio fim");
                yield return w;
            }

            Hud.Panel = "";
            // Clears the post owner before turning the system off, so no state is left for the
            // next cases.
            Qa("/abismo dono posto_oeste -");
            Qa("/sistema abismo 0");
            yield return w2;
            Check(!net.Ents.Any(e => e.T == 5 && e.K != null && e.K.StartsWith("abyss_")), "castelo: desligado o sistema, castelo e postos somem");
        }

        /// <summary>Collider que não conta como obstáculo: da própria zona, do jogador ou de uma entidade.</summary>
        private bool CidOwn(Collider c)
        {
            // A null or destroyed collider counts as "own", so it is never reported as an
            // obstacle.
            if (!c) return true;
            if (cidZone != null && c.transform.IsChildOf(cidZone.transform)) return true;
            if (Pc != null && c.transform.IsChildOf(Pc.transform)) return true;
            return c.GetComponentInParent<EntityView>() != null;
        }

        private static string CidName(Collider c)
        {
            if (!c) return "?";
            // Returns "parent/child", just the name for a root object, or "?" for null.
            if (!c.transform.parent) return c.name;
            return c.transform.parent.name + "/" + c.name;
        }

        private static bool CidWater(Collider c)
        {
            if (!c) return false;
            // Lowercasing first lets names like "Ocean_01" match. Layer 4 is Unity's built-in
            // Water layer.
            string n = c.name.ToLowerInvariant();
            return c.gameObject.layer == 4 || n.Contains("water") || n.Contains("ocean") || n.Contains("sea_") || n.Contains("agua");
        }

        /// <summary>Raio que ignora os colliders próprios e devolve o acerto mais próximo.</summary>
        private bool CidRay(Vector3 from, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default(RaycastHit);
            float bestDist = float.MaxValue;
            // NonAlloc results land in cidHits in no fixed order and are capped at the array
            // length. The loop therefore picks the nearest hit that is not own.
            int n = Physics.RaycastNonAlloc(from, dir, cidHits, dist, Game.GroundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (!CidOwn(cidHits[i].collider) && cidHits[i].distance < bestDist)
                {
                    bestDist = cidHits[i].distance;
                    best = cidHits[i];
                }
            }
            // Returns false when every hit is own or nothing was hit, and best then stays default.
            return bestDist < float.MaxValue;
        }

        private bool CidGround(float x, float z, float fromY, float depth, out RaycastHit hit)
        {
            // Casts straight down from fromY for depth units, so ground below fromY minus depth is
            // not found.
            return CidRay(new Vector3(x, fromY, z), Vector3.down, depth, out hit);
        }

        private Collider CidBlock(Vector3 feet, float radius = 0.45f)
        {
            // With the default radius 0.45, the bottom centre sits 0.7 above the feet, so the
            // capsule starts 0.25 up and the floor under the feet is not touched. The top centre
            // is at 1.8.
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (radius + 0.25f), feet + Vector3.up * 1.8f, radius, cidCols, Game.GroundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!CidOwn(cidCols[i])) return cidCols[i];
            return null;
        }

        private Collider CidSphere(Vector3 center, float radius)
        {
            int n = Physics.OverlapSphereNonAlloc(center, radius, cidCols, Game.GroundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!CidOwn(cidCols[i])) return cidCols[i];
            return null;
        }

        private Collider CidLine(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            RaycastHit hit;
            // Segments shorter than 1 cm (squared length 0.0001) are skipped, since they have no
            // usable direction.
            if (d.sqrMagnitude > 0.0001f && CidRay(a, d.normalized, d.magnitude, out hit)) return hit.collider;
            return null;
        }

        /// <summary>Prepara a grade de alcance a partir do ponto de nascimento da zona.</summary>
        private bool CidFloodStart(ZoneDef def, out Queue<(int, int)> queue)
        {
            // Arrays are rebuilt on every call, so a new flood never sees reach data from an
            // earlier zone.
            cidReach = new bool[CidN, CidN];
            cidY = new float[CidN, CidN];
            queue = new Queue<(int, int)>();
            RaycastHit hit;
            // Probes from 2.5 above the spawn height down 8 units, so ground must lie between
            // SpawnY+2.5 and SpawnY-5.5. Otherwise the flood fails with an empty queue.
            if (!CidGround(def.SpawnX, def.SpawnZ, def.SpawnY + 2.5f, 8f, out hit)) return false;
            // The spawn cell is the grid centre (CidHalf, CidHalf), and its ground height seeds
            // the flood.
            cidReach[CidHalf, CidHalf] = true;
            cidY[CidHalf, CidHalf] = hit.point.y;
            queue.Enqueue((CidHalf, CidHalf));
            return true;
        }
    }
}
