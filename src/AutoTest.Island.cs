/*
 * Two automated test cases run as coroutines on AutoTest, plus the helpers they use. The island
 * case starts in the capital by buying a foal. It then goes to the personal island and places and
 * upgrades a workshop, uses the house chest and raises the house level, grows the foal in a pen
 * into a mount, and finally inspects a fully built island, taking screenshots along the way. The
 * latency case equips each weapon family and switches net.Url between the direct address and each
 * proxy listed in TIDES_PROXIES. For every address it fires in both send modes, reads the new
 * entries in net.DmgSamples, and logs the statistics and a CSV. Each step relies on the shared
 * net.Self state: counts of silver and items are captured just before a send, and are then
 * compared after a fixed wait.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides {

public sealed partial class AutoTest : MonoBehaviour {

    // Ilha Pessoal: Barqueiro, Casa e baú, oficinas, Cercado com o Potro e a ilha cheia
    [AutoCase("ilha")]
    private IEnumerator CasoIlha() {
        // A single wait object is reused by every short pause in this case.
        var w = new WaitForSeconds(0.8f);
        // H indexes FarmLots, FarmLv, FarmX and FarmZ, and the arrival check requires index 22 to
        // hold "casa".
        var H = 22;   // lote da Casa
        // Faction 2 selects the elf capital "elarion". Any other faction uses "porto".
        var elf = net.Self.Faction == 2;
        // The character dismounts first, with a pause, before any travel.
        if (Pc.Mounted) {
            Pc.ToggleMount();
            yield return w;
        }
        var capital = elf ? "elarion" : "porto";
        if (game.LoadedZone != capital) {
            yield return Go(capital);
        }
        // FirstOrDefault yields null when no NPC has role "fazendeiro". The purchase block is then
        // skipped, and the pen section later skips too because Have("foal_horse") stays 0.
        var farmer = game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == "fazendeiro");
        Check(farmer != null, "ilha: o Fazendeiro (Barqueiro da Ilha) está na capital");
        if (farmer != null) {
            yield return TeleportNear(farmer.Pos, 3f);
            Face(farmer.Pos);
            Hud.OpenNpc(farmer.Npc);
            yield return w;
            yield return Shot("ilha_barqueiro");
            // Silver is captured right before the purchase, so the check expects exactly the
            // vendor price to be deducted.
            var silver = net.Self.Silver;
            net.Send("buy", "foal_horse", 1);
            yield return w;
            Check(Have("foal_horse") == 1 && net.Self.Silver == silver - GameData.VendorPrices["foal_horse"],
                "ilha: o Barqueiro vende o Potro (" + GameData.VendorPrices["foal_horse"] + " de prata)");
            // Setting Panel to "" closes the open window. Every later section does the same before
            // moving on.
            Hud.Panel = "";
        }

        yield return Go("ilha");
        // A fresh island must have 23 lots with matching level entries, the house on lot H and a
        // chest of 24 slots.
        Check(game.LoadedZone == "ilha" && net.Self.FarmLots.Count == 23 && net.Self.FarmLv.Count == 23
            && net.Self.FarmLots[H] == "casa" && net.Self.HouseMax == 24,
            "ilha: a Ilha Pessoal já vem com a Casa nível 1 (baú de 24 espaços)");
        // The house coordinates are kept for the later camera shots 17 m to its south at each
        // house level.
        var hx = net.Self.FarmX[H];
        var hz = net.Self.FarmZ[H];
        yield return Look(0f, -40f, 0f, 10f, 1.2f);
        yield return Shot("ilha_chegada");
        yield return Look(hx, hz - 17f, 0f, 8f, 1.2f);
        yield return Shot("ilha_casa_nivel1");

        // abas de obras
        Hud.ShowBuildTab(0);
        yield return w;
        yield return Shot("ilha_obras_casa");
        Hud.ShowBuildTab(1);
        yield return w;
        yield return Shot("ilha_obras_producao");
        Hud.ShowBuildTab(2);
        yield return w;
        yield return Shot("ilha_obras_oficinas");
        Hud.Panel = "";

        // The materials and farming mastery are granted before building. The wood_t3 count of 6 is
        // the value the T3 refusal check expects to stay unchanged.
        Qa("/give plank_t1 120");
        Qa("/give bar_t1 60");
        Qa("/give plank_t2 70");
        Qa("/give bar_t2 40");
        Qa("/give wood_t2 12");
        Qa("/give wood_t3 6");
        Qa("/mastery farming 20");
        yield return new WaitForSeconds(1f);

        // Serraria pela vista de cima
        Hud.StartPlacing("serraria", -1);
        yield return w;
        // Placement mode must be active, and the serraria footprint must be 10 m, compared with a
        // 0.01 tolerance because it is a float.
        Check(Hud.Placing && Mathf.Abs(GameData.FarmSize("serraria") - 10f) < 0.01f,
            "ilha: escolher uma oficina abre a vista de cima com o contorno de 10 m");
        // The placer is moved to a fixed point, and the validity check reports Placer.Error in its
        // message if the spot is rejected.
        Hud.Placer.SetPoint(-30f, 38f);
        yield return new WaitForSeconds(0.5f);
        Check(Hud.Placer.Valid, "ilha: lugar livre para a oficina (" + Hud.Placer.Error + ")");
        yield return Shot("ilha_vista_de_cima_oficina");
        var s0 = net.Self.Silver;
        Hud.ConfirmPlacing();
        yield return new WaitForSeconds(1.2f);
        // The built lot must fall in the workshop range, 12 up to 21 (below H). It must be at
        // level 1, and exactly the build's silver cost must have been spent.
        var ser = IlhaLot("serraria");
        Check(ser >= 12 && ser < H && net.Self.FarmLv[ser] == 1 && net.Self.Silver == s0 - GameData.FarmBuilds["serraria"].Silver,
            "ilha: Serraria construída num lote de oficina, nível 1");

        // A negative lot index skips the upgrade, the lot panel and the station steps.
        if (ser >= 0) {
            net.Send("farm_upb", null, ser);
            yield return w;
            Check(net.Self.FarmLv[ser] == 2, "ilha: Melhorar sobe a Serraria para o nível 2 (tábuas e barras T2 + 1.200)");
            Hud.ShowPanel("lot", ser);
            yield return w;
            yield return Shot("ilha_placa_oficina");
            Hud.Panel = "";
            yield return Look(net.Self.FarmX[ser], net.Self.FarmZ[ser] - 11f, 0f, 10f, 1.2f);
            yield return Shot("ilha_serraria");
            var st = IlhaStation("serraria");
            Check(st != null, "ilha: a Serraria construída é uma estação");
            if (st != null) {
                yield return TeleportNear(st.Pos, 3f);
                Face(st.Pos);
                Hud.OpenNpc(st.Npc);
                Hud.ShowCraft("plank_t2", false);
                yield return w;
                yield return Shot("ilha_serraria_refinar");
                // Silver and plank counts are captured so the check can require +2 planks with no
                // change in silver.
                var silver = net.Self.Silver;
                var planks = Have("plank_t2");
                net.Send("craft", "plank_t2", 2);
                yield return w;
                Check(Have("plank_t2") == planks + 2 && net.Self.Silver == silver,
                    "ilha: refinar na Serraria da ilha não cobra a taxa de prata (" + (Have("plank_t2") - planks) + " tábuas T2)");
                Hud.ShowCraft("plank_t3", false);
                yield return w;
                yield return Shot("ilha_serraria_t3_recusada");
                // This craft asks for a tier that a level 2 sawmill does not refine, so plank_t3
                // must stay 0 and wood_t3 must stay at the 6 given.
                net.Send("craft", "plank_t3", 1);
                yield return w;
                Check(Have("plank_t3") == 0 && Have("wood_t3") == 6, "ilha: a Serraria nível 2 não refina o T3");
                Hud.Panel = "";
            }
        }

        // Casa: baú e níveis
        var house = IlhaStation("casa");
        Check(house != null, "ilha: a Casa tem ponto de interação");
        if (house != null) {
            yield return TeleportNear(house.Pos, 2.5f);
            Face(house.Pos);
            Hud.OpenNpc(house.Npc);
            yield return w;
            Check(Hud.Panel == "house", "ilha: falar com a Casa abre a janela da Casa");
            yield return Shot("ilha_casa_bau");
            // FindIndex gives the inventory slot, and bank_put moves up to 100 from it. If no slot
            // is found nothing is sent, and the chest check fails.
            var put = net.Self.Inv.FindIndex(i => i.Id == "bar_t1");
            if (put >= 0) {
                net.Send("bank_put", "", put, 100);
            }
            yield return w;
            Check(net.Self.House.Any(i => i.Id == "bar_t1"), "ilha: guardar no baú da casa");
            yield return Shot("ilha_casa_bau_com_item");
            // The take index is looked up in the House list, not the inventory, because that is
            // the list bank_take reads from.
            var take = net.Self.House.FindIndex(i => i.Id == "bar_t1");
            if (take >= 0) {
                net.Send("bank_take", "", take, 100);
            }
            yield return w;
            Check(!net.Self.House.Any(i => i.Id == "bar_t1") && Have("bar_t1") > 0, "ilha: retirar do baú da casa");
            Hud.Panel = "";
            // The /farm 3 command runs before the house upgrade request. The chest then grows from
            // 24 to 48, and reaches 72 at level 3.
            Qa("/farm 3");
            yield return w;
            net.Send("farm_upb", null, H);
            yield return w;
            Check(net.Self.FarmLv[H] == 2 && net.Self.HouseMax == 48, "ilha: Casa nível 2 (baú de 48)");
            yield return Look(hx, hz - 17f, 0f, 8f, 1.8f);
            yield return Shot("ilha_casa_nivel2");
            // Level 3 is set directly by command rather than through farm_upb, with a longer wait
            // before checking.
            Qa("/casa 3");
            yield return new WaitForSeconds(1.4f);
            Check(net.Self.HouseMax == 72, "ilha: Casa nível 3 (baú de 72)");
            yield return Look(hx, hz - 17f, 0f, 8f, 1.4f);
            yield return Shot("ilha_casa_nivel3");
            Hud.ShowPanel("lot", H);
            yield return w;
            yield return Shot("ilha_placa_casa");
            Hud.Panel = "";
        }

        // Cercado: o Potro cresce e vira Cavalo de Montaria na Selaria
        net.Send("farm_build", "cercado", 1);
        yield return w;
        var pen = net.Self.FarmLots[1] == "cercado" ? 1 : -1;
        Check(pen == 1, "ilha: Cercado construído");
        if (pen == 1 && Have("foal_horse") > 0) {
            // Plot indices are lot × 4, so lot 1 gives plot 4.
            var plot = pen * 4;
            net.Send("plant", "foal_horse", plot);
            yield return w;
            Check(net.Self.Plots[plot].Seed == "foal_horse", "ilha: o Potro vai para a vaga do Cercado");
            var px = net.Self.FarmX[pen];
            var pz = net.Self.FarmZ[pen];
            Hud.ShowPanel("plot", plot);
            yield return w;
            yield return Shot("ilha_cercado_potro_painel");
            Hud.Panel = "";
            yield return Look(px, pz - 11f, 0f, 16f, 1.6f);
            yield return Shot("ilha_cercado_potro_filhote");
            // The /cria command comes before the growth screenshot, and /grow must then leave the
            // plot Ready.
            Qa("/cria 12");
            yield return new WaitForSeconds(1.6f);
            yield return Shot("ilha_cercado_potro_crescendo");
            Qa("/grow");
            yield return new WaitForSeconds(1.6f);
            Check(net.Self.Plots[plot].Ready, "ilha: o Potro cresceu");
            yield return Shot("ilha_cercado_cavalo_adulto");
            // Exactly 30 wheat is given, and the harvest check expects 0 afterwards, so the
            // harvest consumes all of it.
            Qa("/give wheat 30");
            yield return w;
            Hud.ShowPanel("plot", plot);
            yield return w;
            yield return Shot("ilha_cercado_recolher");
            Hud.Panel = "";
            // The foal count before harvesting lets the message report how many extra foals
            // ("crias") came out.
            var foals = Have("foal_horse");
            net.Send("harvest", null, plot);
            yield return w;
            Check(Have("grown_horse") == 1 && net.Self.Plots[plot].Seed == "" && Have("wheat") == 0,
                "ilha: recolher entrega o Cavalo Adulto, come 30 trigos e esvazia a vaga (crias: " + (Have("foal_horse") - foals) + ")");
            // The saddlery is created at level 2 by command, and is then found through the station
            // lookup under "estabulo".
            Qa("/oficina selaria 2");
            Qa("/give leather_t2 12");
            Qa("/give cloth_t2 6");
            yield return new WaitForSeconds(1.4f);
            var saddlery = IlhaStation("estabulo");
            Check(saddlery != null, "ilha: a Selaria é uma estação (receitas do Estábulo)");
            if (saddlery != null) {
                yield return Look(saddlery.Pos.x, saddlery.Pos.z - 11f, 0f, 10f, 1.2f);
                yield return Shot("ilha_selaria");
                yield return TeleportNear(saddlery.Pos, 3f);
                Face(saddlery.Pos);
                Hud.OpenNpc(saddlery.Npc);
                Hud.ShowCraft("mount_horse", false);
                yield return w;
                yield return Shot("ilha_selaria_cavalo");
                // An unchanged silver value after crafting is the proof that no fee was charged.
                var silver = net.Self.Silver;
                net.Send("craft", "mount_horse", 1);
                yield return w;
                Check(Have("mount_horse") == 1 && Have("grown_horse") == 0 && net.Self.Silver == silver,
                    "ilha: a Selaria nível 2 faz o Cavalo de Montaria com o adulto, sem taxa de prata");
                Hud.Panel = "";
            }
        }

        // ilha cheia, nível 6
        Qa("/ilha cheia");
        yield return new WaitForSeconds(2.5f);
        // Lots 0–11 are production lots and lots 12–21 are workshops. The check needs all 12
        // production lots filled and at least 9 of the 10 workshops.
        var prod = net.Self.FarmLots.Take(12).Count(l => l != "");
        var shops = net.Self.FarmLots.Skip(12).Take(10).Count(l => l != "");
        Check(net.Self.FarmLevel == 6 && prod == 12 && shops >= 9 && net.Self.FarmLv[H] == 3,
            "ilha: nível 6 montada — " + prod + " de produção, " + shops + " oficinas e a Casa nível 3");
        Hud.ShowBuildTab(2);
        yield return w;
        yield return Shot("ilha_cheia_obras");
        Hud.Panel = "";
        // Placement mode is opened only for the top-down screenshot and is then cancelled, so
        // nothing is built.
        Hud.StartPlacing("horta", 0);
        yield return new WaitForSeconds(1f);
        yield return Shot("ilha_cheia_de_cima");
        Hud.CancelPlacing();
        yield return w;
        // Four fixed camera positions shoot the full island from the south, west, east and far
        // side.
        yield return Look(0f, -40f, 0f, 8f, 2f);
        yield return Shot("ilha_cheia_chegada");
        yield return Look(-44f, -6f, 90f, 8f, 1.2f);
        yield return Shot("ilha_cheia_lado_oeste");
        yield return Look(44f, 10f, 270f, 8f, 1.2f);
        yield return Shot("ilha_cheia_lado_leste");
        yield return Look(0f, 52f, 180f, 10f, 1.2f);
        yield return Shot("ilha_cheia_fundo");
    }

    // Latência impacto→número por arma, por proxy (TIDES_PROXIES="50=http://...;j80=http://...")
    // e pelos dois modos de envio; as famílias podem ser filtradas com TIDES_LATFAMS
    [AutoCase("latencia")]
    private IEnumerator CasoLatencia() {
        // Elves test bow, staff and sword. Every other faction tests pistol and bomb.
        var elf = net.Self.Faction == 2;
        var fams = elf ? new[] { "bow", "staff", "sword" } : new[] { "pistol", "bomb" };
        // TIDES_LATFAMS is a comma list that only narrows the faction's families; unknown names
        // drop out. If nothing matches, no shots are fired, but the final checks still run.
        var only = System.Environment.GetEnvironmentVariable("TIDES_LATFAMS");
        if (!string.IsNullOrEmpty(only)) {
            fams = fams.Where(x => only.Split(',').Contains(x)).ToArray();
        }
        var direct = net.Url;
        // The first entry is always the direct URL, with Ms 0 and tag "0".
        var lats = new List<(int Ms, string Url, string Tag)> { (0, direct, "0") };
        foreach (var entry in (System.Environment.GetEnvironmentVariable("TIDES_PROXIES") ?? "").Split(';')) {
            var eq = entry.IndexOf('=');
            if (eq > 0) {
                var tag = entry.Substring(0, eq).Trim();
                var url = entry.Substring(eq + 1).Trim();
                // TrimStart('j') turns "j80" into 80 ms. A tag that is not numeric, or a URL not
                // starting with "http", drops the entry.
                if (int.TryParse(tag.TrimStart('j'), out var ms) && url.StartsWith("http")) {
                    lats.Add((ms, url, tag));
                }
            }
        }
        Info("latência: " + string.Join(", ", lats.Select(l => LatName(l.Tag) + (l.Ms == 0 ? " (direto)" : " (" + l.Url + ")"))));

        yield return Go(elf ? "bosque" : "costa");
        Qa("/calm");
        Qa("/heal");
        yield return new WaitForSeconds(0.8f);
        // Mastery 60 is set on each family's weapon and then on each weapon named in its Req
        // chain. The walk stops when Req is null or not found in Weapons.
        foreach (var fam in fams) {
            var wf = GameData.Weapons[fam];
            while (wf != null) {
                Qa("/mastery " + wf.Id + " 60");
                wf = wf.Req != null && GameData.Weapons.TryGetValue(wf.Req, out var req) ? req : null;
            }
        }
        yield return new WaitForSeconds(0.8f);

        var csv = new List<string> {
            "arma;latencia;modo;tiros;amostras;impacto_mediana_ms;impacto_media_ms;impacto_pior_ms;impacto_sem_engasgo_ms;rede_media_ms;expressos;quadro_max_ms;coletas_lixo;fps"
        };
        // Results are keyed by "family|tag|mode". They hold the impact used for comparison, the
        // worst impact and the sample count.
        var res = new Dictionary<string, (float Impact, float Worst, int Count)>();
        // The error counter is snapshotted so the final check can require that no new errors were
        // logged during the measurements.
        var errors0 = errors;
        foreach (var f in fams) {
            yield return LatEquip(f);
            // A family that could not be equipped is skipped entirely.
            if (Pc.Weapons.Fam == null || Pc.Weapons.Fam.Id != f) {
                continue;
            }
            // Three warm-up shots are fired, and their callbacks ignore the shot count and FPS.
            yield return LatShoot(f, 3, _ => { }, _ => { });   // aquecimento
            foreach (var lat in lats) {
                // Proxies get a longer settle time than the direct URL before the liveness check.
                net.Url = lat.Url;
                yield return new WaitForSeconds(lat.Ms > 0 ? 1.2f : 0.6f);
                // The connection counts as alive only if it is connected and its last reply came
                // less than 1.5 s ago.
                var alive = net.Connected && Time.realtimeSinceStartup - net.LastReply < 1.5f;
                Check(alive, "conexão viva " + (lat.Ms == 0 ? "direta" : "pelo proxy de " + LatName(lat.Tag))
                    + " (ping " + ((int)(net.Ping * 1000f)) + " ms)");
                // The legacy mode runs first and the new mode second, so both keys exist for the
                // comparison after this loop.
                foreach (var legacy in new[] { true, false }) {
                    net.SetLegacy(legacy);
                    yield return new WaitForSeconds(0.8f);
                    var shots = 0;
                    // Only samples added after this mark, and tagged with the current mode, are
                    // counted for this run.
                    var mark = net.DmgSamples.Count;
                    var fpsSum = 0f;
                    var fpsN = 0;
                    // Tags starting with "j" get 16 shots, the others 10. The callbacks report the
                    // number fired and accumulate FPS readings.
                    yield return LatShoot(f, lat.Tag.StartsWith("j") ? 16 : 10, n => shots = n, fps => {
                        fpsSum += fps;
                        fpsN++;
                    });
                    // The tail wait grows with latency. For example, 80 ms waits 0.68 s so that
                    // late damage arrives.
                    yield return new WaitForSeconds(0.6f + lat.Ms / 1000f);
                    var samples = net.DmgSamples.Skip(mark).Where(x => x.Legacy == legacy).ToList();
                    var mode = legacy ? "antigo" : "novo";
                    if (samples.Count == 0) {
                        Check(false, f + " " + LatName(lat.Tag) + " " + mode + ": nenhum dano registrado em " + shots + " tiros");
                    } else {
                        var mean = samples.Average(x => x.Impact) * 1000f;
                        var worst = samples.Max(x => x.Impact) * 1000f;
                        var wire = samples.Average(x => x.Wire) * 1000f;
                        var express = samples.Count(x => x.Express);
                        var sorted = samples.Select(x => x.Impact * 1000f).OrderBy(x => x).ToList();
                        // Index Count/2 takes the upper middle. With 4 sorted samples it picks
                        // index 2.
                        var median = sorted[sorted.Count / 2];
                        // Samples whose frame time is under 100 ms count as free of frame hitches.
                        var smooth = samples.Where(x => x.Frame < 0.1f).ToList();   // sem engasgo de quadro
                        var smoothMean = smooth.Count > 0 ? smooth.Average(x => x.Impact) * 1000f : -1f;
                        var frameMax = samples.Max(x => x.Frame) * 1000f;
                        // The GC count is the difference between the counters on the last and
                        // first samples.
                        var gcs = samples[samples.Count - 1].Gc - samples[0].Gc;
                        var fpsAvg = fpsN > 0 ? fpsSum / fpsN : 0f;
                        // The comparison uses the hitch-free mean when at least 3 such samples
                        // exist, and the median otherwise.
                        res[f + "|" + lat.Tag + "|" + mode] = (smooth.Count >= 3 ? smoothMean : median, worst, samples.Count);
                        Info(GameData.Weapons[f].Name + " | " + LatName(lat.Tag) + " | " + mode
                            + ": impacto→número mediana " + median.ToString("0") + ", média " + mean.ToString("0")
                            + ", pior " + worst.ToString("0") + " ms (sem engasgo: " + smoothMean.ToString("0") + " ms em " + smooth.Count
                            + "); pedido→dano " + wire.ToString("0") + " ms; " + samples.Count + "/" + shots + " tiros com dano"
                            + (express > 0 ? ", " + express + " por expresso" : "")
                            + "; quadro mais longo " + frameMax.ToString("0") + " ms, coletas de lixo " + gcs
                            + " (" + fpsAvg.ToString("0") + " FPS)");
                        Info("   amostras (impacto/rede/quadro ms, em voo): " + string.Join("  ", samples.Select(x =>
                            (x.Impact * 1000f).ToString("0") + "/" + (x.Wire * 1000f).ToString("0") + "/" + (x.Frame * 1000f).ToString("0")
                            + (x.Express ? "e" : "") + x.Flights)));
                        csv.Add(string.Join(";", f, lat.Tag, mode, shots.ToString(), samples.Count.ToString(),
                            median.ToString("0"), mean.ToString("0"), worst.ToString("0"), smoothMean.ToString("0"),
                            wire.ToString("0"), express.ToString(), frameMax.ToString("0"), gcs.ToString(), fpsAvg.ToString("0")));
                        // At least half the shots must produce damage, with a minimum of 1. For
                        // example, 10 shots need 5 samples, and 1 shot still needs 1.
                        Check(samples.Count >= Mathf.Max(1, shots / 2), f + " " + LatName(lat.Tag) + " " + mode
                            + ": o servidor deu dano em pelo menos metade dos tiros (" + samples.Count + "/" + shots + ")");
                    }
                }
                // Once both modes have results for this address, the new mode must beat the legacy
                // one.
                if (res.TryGetValue(f + "|" + lat.Tag + "|antigo", out var old) && res.TryGetValue(f + "|" + lat.Tag + "|novo", out var neu)) {
                    Check(neu.Impact < old.Impact, GameData.Weapons[f].Name + " " + LatName(lat.Tag)
                        + ": o envio novo põe o número antes do antigo (sem travamento de quadro: "
                        + neu.Impact.ToString("0") + " < " + old.Impact.ToString("0") + " ms)");
                    if (!lat.Tag.StartsWith("j")) {
                        // The bound applies only to tags without "j". For example, a 50 ms proxy
                        // must keep the new mode at or under 120 ms.
                        Check(neu.Impact <= lat.Ms + 70, GameData.Weapons[f].Name + " " + LatName(lat.Tag)
                            + ": impacto→número ≈ ida e volta + 1–2 quadros (sem travamento de quadro: "
                            + neu.Impact.ToString("0") + " ms ≤ " + (lat.Ms + 70) + ")");
                    }
                }
            }
            // The direct URL and the new mode are restored after each family, so the next family's
            // equip runs on the normal connection.
            net.Url = direct;
            net.SetLegacy(false);
            yield return new WaitForSeconds(0.5f);
        }
        net.Url = direct;
        net.SetLegacy(false);
        yield return new WaitForSeconds(1f);
        Check(net.Connected && net.Self.Ver > 0 && game.State == Game.St.World,
            "depois das trocas de modo e de proxy o jogo continua no mundo, com o estado em dia");
        Check(errors == errors0, "nenhum erro/exceção no log durante as medidas (" + (errors - errors0) + ")");
        try {
            // The CSV goes to dir. A write failure is only logged and does not stop the final
            // screenshot.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "latencia.csv"), csv);
        } catch (System.Exception e) {
            Info("latencia.csv: " + e.Message);
        }
        yield return Shot("latencia_hud");
    }

    /// <summary>
    /// Turns a tag into a label. For example, "j80" becomes "80 ms com picos" and "50" becomes "50
    /// ms".
    /// </summary>
    private static string LatName(string tag) {
        return tag.StartsWith("j") ? tag.Substring(1) + " ms com picos" : tag + " ms";
    }

    /// <summary>
    /// Equips the tier 1 weapon "w_&lt;fam&gt;_t1". It gives one if none is in the inventory,
    /// equips it from its slot, and waits with timeouts until both the server weapon and the local
    /// weapon family match, then checks the result.
    /// </summary>
    private IEnumerator LatEquip(string fam) {
        var id = "w_" + fam + "_t1";
        if (net.Self.Weapon.Id != id) {
            if (!net.Self.Inv.Any(i => i.Id == id)) {
                Qa("/give " + id + " 1");
                yield return Until(() => net.Self.Inv.Any(i => i.Id == id), 4f);
            }
            var slot = net.Self.Inv.FindIndex(i => i.Id == id);
            if (slot >= 0) {
                net.Send("equip", null, slot);
            }
            yield return Until(() => net.Self.Weapon.Id == id, 4f);
        }
        yield return Until(() => Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, 3f);
        yield return new WaitForSeconds(0.8f);
        Check(Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, "equipar " + GameData.Weapons[fam].Name + " T1");
    }
}

}
