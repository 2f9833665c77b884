/*
 * Automated play-test cases run as coroutines on the shared AutoTest behaviour. Each case drives
 * the game through chat commands (Qa), network sends (net.Send) and HUD calls, then waits on Until
 * conditions or fixed delays. At each milestone it takes a screenshot with Shot and records a pass
 * or fail with Check. The cases share the player controller Pc, the net session and game state,
 * and they lean on the helper coroutines defined here for firing at golems, following world events
 * and casting a fishing line. Cases close by ending their events or clearing panels, and most
 * return to the faction capital so the next case starts from a known place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Tides {
    public sealed partial class AutoTest : MonoBehaviour {
        /// <summary>
        /// Fires one weapon family at golems for <paramref name="n"/> shots. After three
        /// shots with no damage sample it takes another golem. Before each shot it moves
        /// back into the weapon's reach and aims anew. It reports every shot fired and
        /// the frame rate at that shot.
        /// </summary>
        System.Collections.IEnumerator LatShoot(string fam, int n, Action<int> fired, Action<float> fps) {
            WeaponFamily fm = GameData.Weapons[fam];
            EntityView t = null;
            int shots = 0;
            // The baseline count lets each pass tell whether any damage sample arrived since the
            // previous shot.
            int lastSamples = net.DmgSamples.Count;
            // dry starts at -1 because the first pass always finds no new sample and lifts it to
            // 0. Trace with no damage at all: i=1 gives 1, i=2 gives 2, i=3 gives 3, so the target
            // is dropped before the fourth shot.
            int dry = -1;
            // Charge weapons wait one CidCell between shots. Others wait Interval*1.4+0.15, but at
            // least 0.75 s: Interval 0.3 gives 0.57, raised to 0.75; Interval 1.0 gives 1.55.
            float pace = fm.Charge ? CidCell : Mathf.Max(0.75f, fm.Interval * 1.4f + 0.15f);
            for (int i = 0; i < n; i++) {
                // Any change in the sample count counts as a hit and resets the dry streak.
                if (net.DmgSamples.Count != lastSamples) { dry = 0; lastSamples = net.DmgSamples.Count; }
                else dry++;
                // t tests as a Unity object, so a destroyed golem reads as false here and is not
                // reported.
                if (dry >= 3 && t) {
                    Info("3 tiros sem dano em " + t.Name + " (estado " + t.State + ", vida "
                        + t.Hp + "/" + t.MaxHp + "): outro golem");
                    t = null; dry = 0;
                }
                // Iterators can't take ref parameters, so the lambda is how LatTarget hands a
                // target back into t.
                yield return LatTarget(t, v => t = v);
                // Breaking here ends the run early, so fewer than n shots may be reported through
                // fired.
                if (!t) { Info("sem golem para " + fam); break; }
                // Preferred distance is 2 for melee, 9 for area weapons and 8 for the rest.
                float reach = fm.Melee ? 2f : (fm.Radius > 0 ? 9f : 8f);
                float dist = Vector3.Distance(Pc.transform.position, t.transform.position);
                // The player only teleports when outside a band of one CidCell on either side of
                // reach; with reach 8 that band runs from 8-CidCell to 8+CidCell. The 0.3 s pause
                // after the teleport lets the new position take hold before aiming.
                if (dist > reach + CidCell || dist < reach - CidCell) {
                    yield return TeleportNear(t.transform.position, reach); yield return new WaitForSeconds(0.3f);
                }
                // Heal before shooting on when life runs low.
                if (net.Self.Hp < net.Self.MaxHp * 0.6f) Qa("/heal");
                // The second argument bounds the wait, so a reload that never ends does not stall
                // the loop forever.
                yield return Until(() => !Pc.Weapons.Reloading, 4f);
                // Aim twice, a frame apart. Area weapons aim at the ground the golem stands on.
                Vector3 ap = fm.Radius > 0
                    ? t.transform.position + Vector3.up * 0.3f
                    : t.Center + Vector3.zero;
                Face(ap); yield return null;
                // Recomputed after the one-frame yield so the second aim follows where the golem
                // stands now.
                ap = fm.Radius > 0 ? t.transform.position + Vector3.up * 0.3f : t.Center;
                Face(ap);
                // The shot counter rises and is reported before the frame rate, once per fire
                // request.
                Pc.Weapons.FireRequest = "b"; shots++; fired(shots);
                // Mathf.Max keeps the division finite: a smoothed delta of 0.016 gives 62.5 fps,
                // and a zero delta is capped at 1000.
                fps(1f / Mathf.Max(0.001f, Time.smoothDeltaTime));
                // Up to 0.1 s of random jitter is added so the shots do not fall in lockstep with
                // the server.
                yield return new WaitForSeconds(pace + UnityEngine.Random.Range(0f, 0.1f));
            }
        }

        /// <summary>"liga": the Monthly League from the city. A team signs up from the
        /// window. At night the team goes into the Coliseum against the Crystal Champions
        /// (a team with no rival). The win gives half the points on the ladder and a
        /// place on the League ranking board.</summary>
        [AutoCase("liga")] System.Collections.IEnumerator CasoLiga() {
            // These wait objects are built once and reused for every pause in the case.
            var beat = new WaitForSeconds(0.8f);
            var read = new WaitForSeconds(1.4f);
            Qa("/sistema liga");
            yield return beat;
            // Five random lowercase letters follow "Time ", so repeated runs rarely sign up a team
            // under the same name.
            string name = "Time " + "abcdefghijklmnopqrstuvwxyz"[UnityEngine.Random.Range(0, 26)]
                + "abcdefghijklmnopqrstuvwxyz"[UnityEngine.Random.Range(0, 26)]
                + "abcdefghijklmnopqrstuvwxyz"[UnityEngine.Random.Range(0, 26)]
                + "abcdefghijklmnopqrstuvwxyz"[UnityEngine.Random.Range(0, 26)]
                + "abcdefghijklmnopqrstuvwxyz"[UnityEngine.Random.Range(0, 26)];
            // Index 5 is the first letter after the five-character prefix, so "Time qwert" becomes
            // "Time Qwert".
            name = "Time " + char.ToUpperInvariant(name[5]) + name.Substring(6);

            Hud.ShowLeague();
            yield return read;
            yield return Shot("liga_janela");
            // Before sign-up the window must have data (Ver > 0), no team for the player, and a
            // next night set.
            Check(Tides.Hud.LeagueData.Ver > 0 && Tides.Hud.LeagueData.MyTeam == ""
                && Tides.Hud.LeagueData.Next != "", "liga: a janela abre com a próxima noite e o formulário de inscrição");

            Qa("/ligatime " + name);
            yield return read;
            // The window is opened again so LeagueData is refreshed after the sign-up command.
            Hud.ShowLeague();
            yield return read;
            yield return Shot("liga_time_inscrito");
            Check(Tides.Hud.LeagueData.MyTeam == name && Tides.Hud.LeagueData.Rows
                .Any(r => r.Mine && r.Captain == net.Self.Name), "liga: time inscrito; o jogador é o capitão");
            Hud.Panel = "";

            // With no rival team, the night puts the team against the Crystal Champions
            // in the Coliseum.
            Qa("/liga noite");
            // Waits up to 40 s for the Coliseum to load and the game to reach the World state.
            yield return Until(() => game.LoadedZone == "arena_coliseu" && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(3f);
            yield return Shot("liga_partida_campeoes");
            ArenaState ar = net.Self.Arena;
            // The rival is detected as a Type 0 entity whose name begins with the champions' name.
            Check(ar.In && ar.Mode == "league" && game.Entities.Views.Values
                .Any(v => v && v.Type == 0 && v.Name.StartsWith("Campeão de Cristal")),
                "liga: a noite abre a partida no Coliseu contra os Campeões de Cristal (time sem par)");
            // ar was read while in the match, so its Team identifies which side is closed.
            Qa("/arenafim " + ar.Team);
            yield return new WaitForSeconds(2f);
            yield return Shot("liga_fim_da_partida");
            // The table is only read once the player is back outside the Coliseum.
            yield return Until(() => game.LoadedZone != "arena_coliseu" && game.State == Game.St.World, 30f);
            yield return new WaitForSeconds(2.5f);
            Hud.ShowLeague();
            yield return read;
            yield return Shot("liga_tabela");
            LeagueRow row = Tides.Hud.LeagueData.Rows.FirstOrDefault(r => r.Mine);
            // CeilToInt rounds the product of the two league rules up, so a fractional half-win
            // still lands on a whole point count.
            Check(row != null && row.Wins == 1 && row.Pts == UnityEngine.Mathf.CeilToInt(Rules.LeagueWinPts * Rules.LeagueChampMul)
                && Tides.Hud.LeagueData.Log.Count > 0, "liga: vitória contra os Campeões vale metade na tabela (2 pontos) e entra nos resultados");

            // Opens the rankings on the "liga" board at page 0; the check then looks for the
            // random team name.
            Hud.ShowRankings("liga", 0);
            yield return read;
            yield return Shot("liga_rankings");
            Check(Tides.Hud.RankData.Board == "liga" && Tides.Hud.RankData.Rows
                .Any(x => x.Name == name), "liga: o time aparece no placar Liga dos Rankings");

            // This step only takes a screenshot of the arena window; nothing is checked.
            Hud.ShowArena();
            yield return read;
            yield return Shot("liga_botao_na_arena");

            // Tidy up so the next cases start clean.
            Qa("/liga fim");
            Hud.Panel = "";
            yield return beat;
        }

        /// <summary>
        /// Waits until the current world event is of the given kind and in Phase 0.
        /// </summary>
        System.Collections.IEnumerator WevWait(string kind, float timeout = 8f) {
            yield return Until(() => Tides.Hud.WevNow != null && Tides.Hud.WevNow.Kind == kind
                && Tides.Hud.WevNow.Phase == 0, timeout);
        }

        System.Collections.IEnumerator WevEnd(string kind, float timeout = 8f) {
            // Waits for a result of the same kind, then pauses 0.6 s before the caller reads it or
            // takes a shot.
            yield return Until(() => Tides.Hud.WevResult != null && Tides.Hud.WevResult.Kind == kind, timeout);
            yield return new WaitForSeconds(0.6f);
        }

        System.Collections.IEnumerator WevGoTo(float dist) {
            WorldEvView ev = Tides.Hud.WevNow;
            // With no running event there is nowhere to go, and the helper returns at once.
            if (ev == null) yield break;
            // The target sits one unit above the ground height sampled at the event's X and Z.
            Vector3 target = new Vector3(ev.X, ZoneRuntime.GroundY(ev.X, ev.Z, 600f) + 1f, ev.Z);
            yield return TeleportNear(target, dist);
            yield return new WaitForSeconds(1.2f);
            // A small pitch plus facing two units above the target frames the event in the
            // screenshot.
            Pc.Pitch = 6f;
            Face(target + Vector3.up * 2f);
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>"eventos": the world events from start to end. It covers the schedule,
        /// the Worldboss in the Wilderness, the invasion on the faction's starting map
        /// (a win leaves its Blessing) and the caravan. A destroyed caravan ends the
        /// event.</summary>
        [AutoCase("eventos")] System.Collections.IEnumerator CasoEventos() {
            var beat = new WaitForSeconds(0.8f);
            // The player's faction picks the start map here, and later the caravan map and caravan
            // letter.
            bool elf = net.Self.Faction == 2;
            string start = elf ? "bosque" : "costa";
            Qa("/sistema eventos");
            // Any event left over from earlier cases is ended before the clock is set.
            Qa("/evento fim");
            Qa("/hour 12");
            yield return beat;
            // The hour is set to 12 first, then the clock to 17:55, just before the 18:00 invasion
            // the agenda check expects.
            Qa("/relogio 17:55");
            yield return beat;
            Hud.ShowActivities(0);
            yield return new WaitForSeconds(1.3f);
            yield return Shot("eventos_agenda");
            AgendaView ag = Tides.Hud.AgendaData;
            // Both agenda entries must be present for today, matched by id and by the start of the
            // time text.
            Check(ag.Today.Any(x => x.Id == "world_boss" && x.Time.StartsWith("22:30"))
                && ag.Today.Any(x => x.Id == "invasion" && x.Time.StartsWith("18:00")),
                "eventos: a agenda mostra o Chefe de Mundo (22:30) e a Invasão (18:00)");
            Hud.Panel = "";

            // 1. Worldboss: spawn it in the Wilderness, see the bar, win.
            yield return Go("ermo");
            Qa("/heal");
            Qa("/evento chefe ermo");
            yield return WevWait("boss");
            // The bar must show a positive maximum and a points requirement equal to
            // Rules.EvBossMinPts.
            Check(Tides.Hud.WevNow != null && Tides.Hud.WevNow.Kind == "boss"
                && Tides.Hud.WevNow.Max > 0 && Tides.Hud.WevNow.Need == Rules.EvBossMinPts, "chefe de mundo: a barra do evento aparece no alto (vida, tempo e pontos)");
            yield return Shot("eventos_chefe_longe_marcador");
            yield return WevGoTo(26); // close enough to see the boss
            Qa("/heal");
            yield return Shot("eventos_chefe_barra");
            // The boss is picked as the nearest Type 1 entity whose mob id starts with "wb_".
            EntityView boss = Nearest(v => v.Type == 1 && v.Mob != null && v.Mob.Id.StartsWith("wb_"));
            // The message carries the boss name and max life, or "não achei" when none was found,
            // to help read a failure.
            Check(boss && boss.MaxHp == Tides.Hud.WevNow.Max, "chefe de mundo: o chefe está no mapa com a vida da barra (" + (boss ? boss.Name + " " + boss.MaxHp : "não achei") + ")");
            if (boss) { Face(boss.Center); yield return new WaitForSeconds(0.5f); yield return Shot("eventos_chefe_modelo"); }
            // The win is forced by command; WevEnd then waits for the boss result.
            Qa("/evento ganhar");
            yield return WevEnd("boss");
            yield return Shot("eventos_chefe_vitoria");
            // Phase 1 marks a win, and the result text must mention the silver reward.
            Check(Tides.Hud.WevResult != null && Tides.Hud.WevResult.Kind == "boss"
                && Tides.Hud.WevResult.Phase == 1 && Tides.Hud.WevResult.Text.Contains("prata"), "chefe de mundo: derrubado, o painel mostra a vitória e o Baú do Chefe");
            // Each event phase is followed by Revive so a death in one does not carry into the
            // next.
            yield return Revive("chefe de mundo");

            // 2. Invasion: the standard on the starting map, the waves, then a win.
            yield return Go(start);
            Qa("/heal");
            Qa("/evento invasao " + start);
            yield return WevWait("invasion");
            yield return WevGoTo(9);
            yield return new WaitForSeconds(CidCell);
            yield return Shot("eventos_invasao_estandarte");
            // The standard is taken as the nearest mob whose role is "prop".
            EntityView staff = Nearest(v => v.Type == 1 && v.Mob != null && v.Mob.Role == "prop");
            Check(Tides.Hud.WevNow != null && Tides.Hud.WevNow.Kind == "invasion"
                && Tides.Hud.WevNow.Wave >= 1 && staff,
                "invasão: a barra mostra a onda e a vida do Estandarte; o Estandarte está no mapa");
            // Logs the visual's name, or "-" when there is no entity or no visual.
            Info("invasão: modelo do Estandarte " + (staff && staff.Visual ? staff.Visual.name : "-")
                + " (cápsula = falta a chave de arte)");
            if (staff) {
                // Look toward the invaders' portal at the standard's height.
                Vector3 portal = new Vector3(GameData.InvasionOf(start).PortalX,
                    staff.transform.position.y, GameData.InvasionOf(start).PortalZ);
                Face(portal + Vector3.up);
                yield return new WaitForSeconds(4f);
                yield return Shot("eventos_invasao_onda");
            }
            Qa("/heal");
            Qa("/evento ganhar");
            yield return WevEnd("invasion");
            yield return Shot("eventos_invasao_vitoria");
            // The extra wait gives the blessing buff time to reach net.Self.Buffs before the
            // check.
            yield return new WaitForSeconds(1.2f);
            Check(Tides.Hud.WevResult != null && Tides.Hud.WevResult.Phase == 1
                && net.Self.Buffs.Any(b => b.Id == "ev_blessing"), "invasão: vitória dá a Bênção (+10% de coleta) no mapa");
            // The inventory panel is opened only to capture the blessing's effect in a screenshot.
            Hud.ShowPanel("inv", 0);
            yield return beat;
            yield return Shot("eventos_bencao_efeito");
            Hud.Panel = "";
            yield return Revive("invasão");

            // 3. Caravan: the escort side. If the cart dies, the event ends and its
            // cargo stays on the road.
            string e = elf ? "charco" : "ermo";
            // The caravan map is "charco" for faction 2 and "ermo" for the others.
            yield return Go(e);
            Qa("/heal");
            Qa("/evento caravana " + (elf ? "e" : "p")); // the faction's own caravan
            yield return WevWait("caravan");
            yield return WevGoTo(10);
            yield return new WaitForSeconds(1f);
            yield return Shot("eventos_caravana_escolta");
            // The cart is found the same way as the standard, as the nearest "prop" mob.
            EntityView cart = Nearest(v => v.Type == 1 && v.Mob != null && v.Mob.Role == "prop");
            Check(Tides.Hud.WevNow != null && Tides.Hud.WevNow.Kind == "caravan"
                && Tides.Hud.WevNow.Side == 1 && cart, "caravana: a barra mostra o trajeto e a vida da carroça; o bot é da escolta");
            Info("caravana: modelo da carroça " + (cart && cart.Visual ? cart.Visual.name : "-"));
            // let it walk before the destruction
            yield return new WaitForSeconds(4f);
            // The cart has moved during the wait, so the player is placed near the event again
            // before the shot.
            yield return WevGoTo(8);
            yield return Shot("eventos_caravana_andando");
            // The loss is forced by command; Phase 2 in the result marks the end by destruction.
            Qa("/evento perder");
            yield return WevEnd("caravan");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("eventos_caravana_destruida");
            // The cargo left on the road is expected as the nearest Type 4 entity.
            EntityView pile = Nearest(v => v.Type == 4);
            Check(Tides.Hud.WevResult != null && Tides.Hud.WevResult.Phase == 2 && pile,
                "caravana: destruída, a Carga fica na estrada e o painel mostra o fim");
            // The event is ended and the player revived before returning to the capital.
            Qa("/evento fim");
            yield return Revive("caravana");
            yield return Go(Fac.Capital(net.Self.Faction));
        }
        /// <summary>"expedicao2": the Expeditions queue from the board. The player joins
        /// the queue, and the accept timer sends a group of one into the dungeon and off
        /// the queue. After that, the world boss shows on the world map.</summary>
        [AutoCase("expedicao2")] IEnumerator CasoExpedicao2() {
            var beat = new WaitForSeconds(0.8f);
            string cap = Fac.Capital(net.Self.Faction);
            yield return Go(cap);
            Qa("/hour 12"); Qa("/heal");
            // When no board is found the teleport is skipped, but the board window is still
            // opened.
            Interact board = game.Zone.Interacts.FirstOrDefault(i => i.Kind == "npc"
                && i.Npc != null && i.Npc.Role == "expedicoes");
            if (board != null) {
                yield return TeleportNear(board.Pos, 3.5f);
                Face(board.Pos);
            }
            Hud.ShowExpBoard();
            yield return beat;
            yield return Shot("exp2_quadro_com_fila");
            // Joins the queue for "exp:motim" directly over the network rather than through a chat
            // command.
            net.Send("queue_join", "exp:motim", 0, 0, null, null, default(Vector3));
            yield return Until(() => net.Self.Arena.Queue == "exp:motim", 4f);
            yield return beat;
            yield return Shot("exp2_quadro_na_fila");
            Hud.Panel = "";
            yield return beat;
            yield return Shot("exp2_selo_fila");
            Check(net.Self.Arena.Queue == "exp:motim" && net.Self.Arena.QueueN >= 1,
                "fila das expedições: entrar na fila pelo quadro (o selo mostra a Expedição e quantos esperam)");
            // Alone, the 60-second accept timer shows a group of one. Confirming sends
            // him into the dungeon and takes him off the queue.
            Qa("/expfila 61");
            // AcceptUntil above zero means the accept timer is running for the group.
            yield return Until(() => net.Self.Arena.AcceptUntil > 0, 6f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("exp2_grupo_pronto");
            Check(net.Self.Arena.AcceptUntil > 0 && net.Self.Arena.Size == 1,
                "fila das expedições: depois de 60 s o grupo sai com quem tiver (sozinho: grupo de 1)");
            // Accepts the pending group; the zone wait that follows allows up to 40 s for the
            // dungeon to load.
            net.Send("queue_accept", null, 1, 0, null, null, default(Vector3));
            yield return Until(() => game.LoadedZone == "exp_motim" && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("exp2_dentro");
            // After entry, the queue name must be empty, showing the player left the queue.
            Check(game.LoadedZone == "exp_motim" && net.Self.Arena.Queue == "",
                "fila das expedições: confirmou, entrou na Expedição e saiu da fila");
            // Ends the expedition by command; WevEnd waits for its "exp" result.
            Qa("/exp fim");
            yield return WevEnd("exp");
            yield return Shot("exp2_vitoria");
            yield return Revive("expedição pela fila");
            yield return Go(cap);
            // The world boss on the world map: spawn it in the Wilderness and find it on the map.
            yield return Go("ermo");
            Qa("/heal");
            Qa("/evento chefe ermo");
            yield return WevWait("boss");
            // The map panel is opened while the boss event runs so its icon can be captured.
            Hud.ShowPanel("map", 0);
            yield return new WaitForSeconds(1f);
            yield return Shot("exp2_mapa_evento");
            Check(Tides.Hud.WevNow != null && Hud.Panel == "map",
                "eventos: o Chefe de Mundo aparece no mapa-múndi (ícone e tempo que falta)");
            Hud.Panel = "";
            Qa("/evento fim");
            yield return Revive("mapa"); yield return Go(cap);
        }
        [AutoCase("expedicao")] IEnumerator CasoExpedicao() {
            var beat = new WaitForSeconds(0.8f);
            yield return Go(Fac.Capital(net.Self.Faction));
            Qa("/hour 12"); Qa("/heal");
            Interact board = game.Zone.Interacts.FirstOrDefault(i => i.Kind == "npc"
                && i.Npc != null && i.Npc.Role == "expedicoes");
            // The check is recorded first, so a missing board still shows up as a failed check
            // before the case stops.
            Check(board != null, "expedições: o Quadro de Expedições está na capital (lugar do Mural)");
            if (board == null) yield break;
            yield return TeleportNear(board.Pos, 3.5f);
            Face(board.Pos);
            yield return beat;
            yield return Shot("exp_quadro_modelo");
            // Opening the board's NPC must set the panel to "exp".
            Hud.OpenNpc(board.Npc);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("exp_quadro_janela");
            Check(Hud.Panel == "exp", "expedições: o quadro abre a janela das Expedições (6, com tier, chefe e prêmio)");
            Hud.Panel = "";
            // This case starts the expedition directly, unlike the queue route in "expedicao2".
            net.Send("exp_start", "motim", 0, 0, null, null, default(Vector3));
            yield return Until(() => game.LoadedZone == "exp_motim" && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(2.5f);
            yield return WevWait("exp");
            yield return Shot("exp_entrada");
            // The bar must count at least 25 monsters and a fall limit equal to Rules.ExpFalls;
            // the message carries the count.
            Check(game.LoadedZone == "exp_motim" && Tides.Hud.WevNow != null
                && Tides.Hud.WevNow.Kind == "exp" && Tides.Hud.WevNow.Max >= 25
                && Tides.Hud.WevNow.FallsMax == Rules.ExpFalls,
                "expedições: dentro, a barra mostra o relógio, as quedas e os monstros (" + (Tides.Hud.WevNow != null ? Tides.Hud.WevNow.Max : 0) + ")");
            // Yaw 0 and a small pitch fix the camera for a steady first-room shot.
            Pc.Yaw = 0; Pc.Pitch = 4; yield return beat;
            yield return Shot("exp_primeira_sala");
            Qa("/tp exp_motim_boss"); yield return new WaitForSeconds(1.6f);
            // The boss is the nearest Type 1 mob of Rank 2, looked for after the teleport to the
            // boss room.
            EntityView boss = Nearest(v => v.Type == 1 && v.Mob != null && v.Mob.Rank == 2);
            if (boss) { Face(boss.Center); yield return new WaitForSeconds(0.5f); }
            yield return Shot("exp_chefe");
            Check(boss != null, "expedições: o chefe está na sala do fundo (" + (boss ? boss.Name : "não achei") + ")");
            Qa("/exp fim");
            yield return WevEnd("exp");
            yield return Shot("exp_vitoria");
            Check(Tides.Hud.WevResult != null && Tides.Hud.WevResult.Phase == 1
                && Tides.Hud.WevResult.Text.Contains("Prêmio"), "expedições: chefe derrotado = vitória com o prêmio na tela");
            yield return Revive("expedição"); yield return Go(Fac.Capital(net.Self.Faction));
            Hud.ShowExpBoard();
            yield return beat;
            yield return Shot("exp_quadro_primeira_feita");
            // ExpDone must be set after the first expedition of the day.
            Check(net.Self.ExpDone, "expedições: depois da primeira do dia o quadro avisa que o dobro já foi");
            Hud.Panel = "";
            // board was found in this capital earlier, so its position is still good after
            // returning.
            yield return TeleportNear(board.Pos, 3.5f);
            net.Send("exp_start", "afogados", 0, 0, null, null, default(Vector3));
            yield return Until(() => game.LoadedZone == "exp_afogados" && game.State == Game.St.World, 40f);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("exp_catacumbas");
            // Forces the timer out, which must end in a Phase 2 result.
            Qa("/exp tempo");
            yield return WevEnd("exp");
            yield return Shot("exp_derrota");
            Check(Tides.Hud.WevResult != null && Tides.Hud.WevResult.Phase == 2, "expedições: o tempo acabado é derrota (painel de fim)");
            yield return Revive("expedição 2"); yield return Go(Fac.Capital(net.Self.Faction));
        }
        /// <summary>
        /// Returns the first NPC interact with the given role in the loaded zone, or null when
        /// there is none.
        /// </summary>
        Interact PescaNpc(string role) {
            return game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc"
                && x.Npc != null && x.Npc.Role == role);
        }
        System.Collections.IEnumerator PescaLancar(string foto) {
            // Setting the flag requests a cast; Phase 2 is the state the helper waits for after
            // it.
            Hud.FishCastNow = true;
            yield return Until(() => Hud.FishPhase == 2, 4f);
            // If the cast never reaches Phase 2 the request is cleared, so a later cast does not
            // start from a stale flag.
            if (Hud.FishPhase != 2) { Hud.FishCastNow = false; yield break; }
            yield return new WaitForSeconds(1.8f);      // the bite comes a little after the cast lands
            if (foto != null) yield return Shot(foto); // the window the player sees: line cast, bite call
            // Forces the bite by command, then waits up to 3 s for Phase 3 or higher, or for a
            // fall back to 0.
            Qa("/pesca morder");
            yield return Until(() => Hud.FishPhase >= 3 || Hud.FishPhase == 0, 3f);
        }
    }
}
