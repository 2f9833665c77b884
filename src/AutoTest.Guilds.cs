/*
 * Scripted QA coroutines that move the player, set the hour with Qa commands, take screenshots
 * with Shot and record results through Check and the lines log. FxWorld goes to the capital and
 * then to three zones, calling FxAmbientShots and FxPortalShots in each. FxAmbientShots calls
 * FxScan before it reads fxFound and fxProps, and it resets fxAmbientTaken, which FxWorld reads
 * right after each call. CasoGuildas runs as the "guildas" case, and each of its steps relies on
 * state left by earlier ones: it founds the guild, deposits into the vault and stores items,
 * declares an attack, captures the tower, respawns there and ends the season. IlhaStation and
 * IlhaLot are small lookups into the zone and the player's lots.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : UnityEngine.MonoBehaviour
    {
        // Efeitos de cenário da tabela, de perto: primeiro os do tipo pedido (tochas ou ambientais), até max; sem tocha da tabela, até três objetos do cenário com nome de tocha.
        private System.Collections.IEnumerator FxAmbientShots(string zone, int max, bool torches)
        {
            // FxScan runs before fxFound and fxProps are read below.
            FxScan();
            // Reset here so that the count FxWorld reports covers only this call.
            fxAmbientTaken = 0;
            Vector3 me = Pc.transform.position;
            lines.Add("INFO mundo " + zone + ": efeitos de cenário da tabela na cena: " + (fxFound.Count == 0 ? "nenhum (o ambiente novo não está ligado aqui, ou os objetos não levam o nome do prefab)" : string.Join(", ", fxFound.OrderBy(p => p.Key).Select(p => p.Key + " ×" + p.Value.Count))));
            // Weather and portal keys are dropped. Keys of the requested kind sort first (key 0)
            // and the rest follow (key 1), alphabetically within each group. Non-matching kinds
            // still fill any room up to max. For example, with max 6, two torch keys and five
            // others, the two torches come first, followed by four of the others.
            List<string> names = fxFound.Keys.Where(n => !FxWeatherNames.Contains(n) && !n.Contains("Portal")).OrderBy(n => FxIsTorch(n) == torches ? 0 : 1).ThenBy(n => n).Take(max).ToList();
            foreach (string n in names)
            {
                // Distances are measured from me, the position before any teleport, so each effect
                // uses the instance nearest the start and not the one nearest the previous shot.
                // Null entries are skipped, and a name whose list is all null is passed over.
                Transform d = fxFound[n].Where(x => x != null).OrderBy(x => (x.position - me).sqrMagnitude).FirstOrDefault();
                if (d == null) continue;
                Vector3 at = d.position;
                // Torches are viewed through FxViewSpot at 5 and other effects at 8. The two waits
                // let the teleport and the turn take effect before the shot.
                Pc.Teleport(FxViewSpot(at, FxIsTorch(n) ? 5f : 8f));
                Qa("/heal");
                yield return new WaitForSeconds(0.45f);
                Face(at + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.35f);
                // The conditional binds before the outer +, so only non-torch names get the zone
                // prefix. In zone "charco", a non-torch name X gives "ambiente_charco_X" and a
                // torch name X gives "tocha_X".
                yield return Shot((FxIsTorch(n) ? "tocha_" : "ambiente_" + zone + "_") + n);
                fxAmbientTaken++;
            }
            // The fallback runs only when torches were requested and no fxFound key at all passes
            // FxIsTorch. It then takes the first three fxProps keys in alphabetical order.
            if (torches && !fxFound.Keys.Any(FxIsTorch))
            {
                int k = 0;
                foreach (KeyValuePair<string, List<Transform>> kv in fxProps.OrderBy(x => x.Key).Take(3))
                {
                    Transform e = kv.Value.Where(x => x != null).OrderBy(x => (x.position - me).sqrMagnitude).FirstOrDefault();
                    if (e == null) continue;
                    Vector3 at = e.position;
                    Pc.Teleport(FxViewSpot(at, 5f));
                    yield return new WaitForSeconds(0.45f);
                    Face(at + Vector3.up * 0.3f);
                    yield return new WaitForSeconds(0.35f);
                    // k grows only after a usable object is found, so shot names run 1, 2, 3 with
                    // no gaps even when entries are skipped.
                    k++;
                    yield return Shot("tocha_cena_" + k);
                    lines.Add("INFO tocha_cena_" + k + ": objeto do cenário \"" + kv.Key + "\" (×" + kv.Value.Count + "), sem efeito de tocha da tabela na capital");
                }
                // k stays 0 when fxProps is empty and also when every one of its lists held only
                // nulls.
                if (k == 0) lines.Add("INFO tochas: nenhuma tocha, vela ou braseiro achado na capital (nem efeito da tabela, nem objeto do cenário com esse nome)");
            }
        }

        /// <summary>
        /// O cenário por zona: na capital, portais por tipo ao meio-dia e tochas à noite; depois cada zona da região viva na sua hora, com duas vistas gerais, os efeitos de cenário de perto e, quando há, o clima e o céu.
        /// </summary>
        private System.Collections.IEnumerator FxWorld()
        {
            // The doll is destroyed and the field cleared before the world tour starts.
            if (skDoll != null) Destroy(skDoll);
            skDoll = null;
            string capital = Fac.Capital(fxFaction);
            // A dead player is respawned first. fxDied is set only when the death was not marked
            // as on purpose. Until gives up after 6 s, and then 2 s more pass.
            if (net.Self.Dead)
            {
                if (!fxOnPurpose) fxDied = true;
                net.Send("respawn");
                yield return Until(() => !net.Self.Dead, 6f);
                yield return new WaitForSeconds(2f);
            }
            // Waits up to 40 s for the world state, whether or not a respawn happened.
            yield return Until(() => game.State == Game.St.World, 40f);
            // O clima é o que o jogo sorteia; a variável TIDES_WEATHER só fica registrada.
            string wv = (System.Environment.GetEnvironmentVariable("TIDES_WEATHER") ?? "").Trim().ToLowerInvariant();
            // The variable is only logged. An empty or missing value gives wv == "", which later
            // selects the game's rolled weather for shot names.
            lines.Add("INFO clima: TIDES_WEATHER " + (wv == "" ? "não definida (clima sorteado pelo jogo)" : "= \"" + wv + "\"") + "; o jogo lê a variável na inicialização, o cenário só fotografa");
            // Go runs only when the capital is not loaded. The next line checks again because the
            // trip can end elsewhere or in another state.
            if (game.LoadedZone != capital) yield return Go(capital);
            if (game.LoadedZone == capital && game.State == Game.St.World)
            {
                Qa("/hour 12");
                yield return new WaitForSeconds(1.2f);
                // Portais: cada tipo que a cena traz entra em fxPortalSeen.
                int p0 = fxPortalSeen.Count;
                yield return FxPortalShots(8);
                // The portal check passes only if FxPortalShots added at least one entry to
                // fxPortalSeen beyond the count saved in p0.
                bool portaisOk = fxPortalSeen.Count > p0;
                Check(portaisOk, "capital " + GameData.Zones[capital].Name + ": " + (fxPortalSeen.Count - p0) + " tipo(s) de portal fotografado(s): " + string.Join(", ", fxPortalSeen));
                // Tochas, de noite.
                Qa("/hour 22");
                // Night is set to 22 h, and the wait lasts CidCell seconds before the torch shots.
                // The hour goes back to 12 afterwards.
                yield return new WaitForSeconds(CidCell);
                yield return FxAmbientShots(capital, 6, true);
                Qa("/hour 12");
                yield return new WaitForSeconds(0.5f);
            }
            else Check(false, "mundo: ir para a capital " + capital);
            // The zones and hours are paired by index, so fxZone is shot at 11 h, charco at 16 h
            // and ermo at 23 h.
            string[] zones = { fxZone, "charco", "ermo" };
            string[] hours = { "11", "16", "23" };
            for (int i = 0; i < zones.Length; i++)
            {
                string z = zones[i];
                // Only the 23 h visit gets the _noite suffix in its shot names.
                string suffix = hours[i] == "23" ? "_noite" : "";
                yield return Go(z);
                // When the trip fails, the zone is marked failed and skipped once the world state
                // is back, or after 40 s.
                if (game.LoadedZone != z || game.State != Game.St.World)
                {
                    Check(false, "mundo: ir para " + GameData.Zones[z].Name);
                    yield return Until(() => game.State == Game.St.World, 40f);
                    continue;
                }
                Qa("/hour " + hours[i]);
                Qa("/heal");
                yield return new WaitForSeconds(CidCell);
                Vector3 spawn = Pc.transform.position;
                // The view points from spawn toward the world origin in the horizontal plane. If
                // spawn lies within 1 unit of the origin (sqrMagnitude < 1), forward is used so
                // the vector never normalizes to zero.
                Vector3 toCenter = -spawn; toCenter.y = 0f; if (toCenter.sqrMagnitude < 1f) toCenter = Vector3.forward;
                toCenter.Normalize();
                // Yaw in degrees from atan2(x, z): a direction of (0,0,1) gives 0 and (1,0,0)
                // gives 90.
                float yaw = Mathf.Atan2(toCenter.x, toCenter.z) * Mathf.Rad2Deg;
                Pc.Yaw = yaw; Pc.Pitch = -4f;
                yield return new WaitForSeconds(0.5f);
                yield return Shot("ambiente_" + z + "_1" + suffix);
                // The second view stands 35 units toward the origin, 0.2 above the height that
                // ZoneRuntime.GroundY returns, and turns 140 degrees from the first view.
                Vector3 inner = spawn + toCenter * 35f;
                inner.y = ZoneRuntime.GroundY(inner.x, inner.z, 600f) + 0.2f;
                Pc.Teleport(inner);
                Pc.Yaw = yaw + 140f; Pc.Pitch = -8f;
                yield return new WaitForSeconds(0.7f);
                yield return Shot("ambiente_" + z + "_2" + suffix);
                yield return FxAmbientShots(z, 3, false);
                // The weather effect names present are sorted, so climaOrd[0] is the
                // alphabetically first one.
                List<string> climaOrd = fxFound.Keys.Where(n => FxWeatherNames.Contains(n)).OrderBy(n => n).ToList();
                lines.Add("INFO clima em " + z + ": efeitos de clima na cena: " + (climaOrd.Count == 0 ? "nenhum" : string.Join(", ", climaOrd)));
                if (wv != "" || climaOrd.Count > 0)
                {
                    // With wv "chuva" in the second zone "charco", the name is
                    // "clima_chuva_charco". In the first zone it is "clima_chuva". With wv empty,
                    // it is "clima_sorteado_" plus the first weather name.
                    string cname = "clima_" + (wv != "" ? wv : "sorteado_" + climaOrd[0]) + (i == 0 ? "" : "_" + z);
                    Pc.Teleport(inner);
                    Pc.Yaw = yaw; Pc.Pitch = -5f;
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot(cname);
                    // Only the first zone gets the extra sky shot at pitch -32. Pitch is then
                    // reset to 0.
                    if (i == 0)
                    {
                        Pc.Pitch = -32f;
                        yield return new WaitForSeconds(0.3f);
                        yield return Shot(cname + "_ceu");
                        Pc.Pitch = 0f;
                    }
                }
                yield return FxPortalShots(1);
                // This check always passes. It reports fxAmbientTaken from the FxAmbientShots call
                // just above.
                Check(true, "mundo: ambiente de " + GameData.Zones[z].Name + " fotografado às " + hours[i] + " h (2 vistas gerais e " + fxAmbientTaken + " efeito(s) de cenário de perto)");
            }
            // Leaves the world at 11 h after the tour.
            Qa("/hour 11");
        }

        [AutoCase("guildas")]
        private System.Collections.IEnumerator CasoGuildas()
        {
            // The two wait objects are reused for every pause in the case.
            var wx = new WaitForSeconds(0.8f);
            var wy = new WaitForSeconds(1.4f);
            Qa("/sistema territorio"); Qa("/silver 200000"); Qa("/relogio 12:00");
            yield return wx;
            // Fundação com uma TAG sorteada de três letras, para o teste não travar numa TAG já usada.
            const string letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string tag = "";
            // Random.Range with int bounds excludes the upper one, so each index runs from 0 to
            // 25, giving 17,576 possible tags.
            for (int i = 0; i < 3; i++) tag += letras[Random.Range(0, letras.Length)];
            // The tag "QWE" gives the guild name "Guilda Qweteste".
            string gname = "Guilda " + tag.Substring(0, 1) + tag.Substring(1).ToLowerInvariant() + "teste";
            net.Send("guild_create", null, 0, 0, gname, tag);
            yield return wy;
            Hud.ShowGuildTab(0);
            yield return wy;
            yield return Shot("guildas_membros");
            Check(net.Self.Guild == gname && net.Self.GuildRank == 2 && Hud.GuildXData.Rank == 2, "guilda: fundada; o jogador é o líder (cargo no SelfState e na tela)");
            // Cofre: depósito de 60 mil pratas.
            net.Send("guild_deposit", null, 60000);
            yield return wx;
            Hud.ShowGuildTab(1);
            yield return wy;
            yield return Shot("guildas_cofre");
            // The check requires the first log entry to mention the deposit.
            Check(Hud.GuildXData.Silver == 60000 && Hud.GuildXData.Log.Count > 0 && Hud.GuildXData.Log[0].Contains("depositou"), "cofre: depósito de 60.000 aparece no cofre e no registro");
            // Armazém: pé ao lado do banco (3 m), 15 madeiras para a aba 1.
            NpcDef banco = game.Zone.Def.Npcs.FirstOrDefault(n => n.Role == "banco");
            // With no bank NPC, the player stays where they are and the store request is still
            // sent.
            if (banco != null) yield return TeleportNear(new Vector3(banco.X, 0f, banco.Z), 3f);
            Qa("/give wood_t1 20");
            yield return wx;
            // 15 of the 20 given are sent as the amount string. If the item is not found (index
            // -1), nothing is sent and the storage check fails.
            int si = net.Self.Inv.FindIndex(i => i.Id == "wood_t1"); if (si >= 0) net.Send("guild_store", null, si, 0, "15");
            yield return wx;
            Hud.ShowGuildTab(2);
            yield return wy;
            yield return Shot("guildas_armazem");
            Check(Hud.GuildXData.Store.Count == Rules.GuildStoreTabs && Hud.GuildXData.Store[0].Items.Any(i => i.Id == "wood_t1" && i.N == 15), "armazém: 15 madeiras guardadas na aba 1 (2 abas de 48)");
            // Territórios: declarar o ataque ao Ermo cobra do cofre Rules.TerrDeclarePerTier por tier (Ermo = 4) e põe a TAG do atacante entre os atacantes.
            Hud.ShowGuildTab(3);
            yield return wy;
            yield return Shot("guildas_territorios");
            TerrRow ermo = Hud.TerrData.Rows.FirstOrDefault(r => r.Zone == "ermo");
            Check(ermo != null && ermo.Next != "" && Hud.TerrData.Rows.Any(r => r.Zone == "charco"), "territórios: a aba lista Ermo e Charco com a próxima janela");
            net.Send("terr_declare", "ermo");
            yield return wy;
            // terr_view asks for the territory rows again, and ermo is fetched anew from
            // Hud.TerrData.
            net.Send("terr_view");
            yield return wy;
            yield return Shot("guildas_territorio_declarado");
            ermo = Hud.TerrData.Rows.FirstOrDefault(r => r.Zone == "ermo");
            // The expected balance is computed from Rules.TerrDeclarePerTier times the Ermo tier
            // of 4, taken from the 60,000 deposit. It holds only if nothing else touched the vault
            // in between.
            Check(ermo != null && ermo.Declared && ermo.Attackers.Contains(tag) && Hud.GuildXData.Silver == 60000 - Rules.TerrDeclarePerTier * 4, "territórios: declarar ataque ao Ermo cobra 12.000 do cofre e põe a TAG entre os atacantes");
            // Torre: no Ermo, primeiro fora da janela e sem dono; depois com a janela aberta pelo QA, os guardas abatidos e a captura pela guilda.
            Hud.Panel = "";
            yield return Go("ermo");
            // Uses the TerrDef position when GameData.Terr returns one, otherwise (0, 0, 25). y is
            // 0 so the later distance check can compare on the ground plane.
            Vector3 tower = GameData.Terr("ermo") is TerrDef ed ? new Vector3(ed.X, 0f, ed.Z) : new Vector3(0f, 0f, 25f);
            Qa("/calm");
            yield return TeleportNear(tower, 45f);
            Face(tower + Vector3.forward * 20f + Vector3.up * 8f);
            yield return wy;
            yield return Shot("torre_de_dominio_vista");
            Check(Hud.TerrNow.Zone == "ermo" && Hud.TerrNow.Owner == "" && !Hud.TerrNow.Open, "torre: no Ermo o HUD recebe o território (sem dono, fora da janela)");
            Qa("/janela ermo 30");
            yield return wy;
            yield return TeleportNear(tower, 26f);
            Face(tower + Vector3.up * 2f);
            yield return wy;
            yield return Shot("torre_janela_aberta_guardas");
            // With the window open and the captain alive, the expected HUD state is 4.
            Check(Hud.TerrNow.Open && Hud.TerrNow.State == 4, "janela: aberta pelo QA; com o Capitão vivo a barra mostra \"Capitão vivo\"");
            Qa("/guardas");
            yield return wy;
            yield return TeleportNear(tower, 2f);
            Qa("/terrbots 2");
            yield return new WaitForSeconds(3f);
            yield return Shot("torre_captura_barra");
            // State 1 with positive progress and the guild's tag is expected after /terrbots 2
            // puts bots beside the player in the circle.
            Check(Hud.TerrNow.State == 1 && Hud.TerrNow.Prog > 0f && Hud.TerrNow.SideTag == tag, "captura: com 3 da guilda no círculo a barra enche com a TAG de quem captura");
            Qa("/captura 99");
            yield return new WaitForSeconds(3f);
            yield return Shot("torre_tomada");
            Check(Hud.TerrNow.Owner == gname && Hud.TerrNow.OwnerTag == tag && Hud.TerrNow.Mine, "captura: a torre passa a ser da guilda (aviso, dono no HUD)");
            Face(tower + Vector3.forward * 20f + Vector3.up * 8f);
            yield return wx;
            yield return Shot("torre_estandartes_da_guilda");
            Qa("/janela ermo fim");
            yield return wy;
            yield return TeleportNear(tower, 50f);
            // /down followed by giveup leaves the player dead, which is the condition for the
            // tower respawn option.
            Qa("/down");
            yield return wy;
            net.Send("giveup");
            yield return new WaitForSeconds(2f);
            yield return Shot("torre_renascer_botao");
            Check(net.Self.Dead && Hud.TerrNow.Respawn, "torre: morto no mapa da guilda, aparece o \"Renascer na torre\"");
            net.Send("terr_respawn");
            // Waits up to 6 s for the respawn before shooting.
            yield return Until(() => !net.Self.Dead, 6f);
            yield return wy;
            yield return Shot("torre_renasceu");
            {
                Vector3 me = Pc.transform.position;
                // Height is dropped from the player position so only horizontal distance to the
                // tower is compared, within 25.
                Check(!net.Self.Dead && game.LoadedZone == "ermo" && Vector3.Distance(new Vector3(me.x, 0f, me.z), tower) < 25f, "torre: renasce ao lado da torre");
            }
            Hud.ShowPanel("map", 0);
            yield return wy;
            yield return Shot("mapa_torre_com_tag");
            Hud.Panel = "";
            // Rankings: os pontos de temporada chegam por /pts; a aba de Guildas mostra a faixa e a contribuição do membro, o placar mostra a posição; o fim zera e sobe o número.
            Qa("/pts " + tag + " 1200");
            yield return wx;
            Hud.ShowGuildTab(4);
            yield return wy;
            yield return Shot("guildas_temporada");
            SeasonView sv = Hud.SeasonData;
            // The points must include the 1,200 from /pts plus Rules.TerrTakePts from the capture,
            // with band 2 and a single member.
            Check(sv.Ver > 0 && sv.Guild == gname && sv.Pts >= 1200 + Rules.TerrTakePts && sv.Band == 2 && sv.Members.Count == 1, "temporada: faixa Prata com 1.200+ pontos, fontes e contribuição do membro");
            Hud.ShowRankings("guild");
            yield return wy;
            yield return Shot("rankings_guildas");
            Check(Hud.RankData.Board == "guild" && Hud.RankData.MePos >= 1 && Hud.RankData.Rows.Any(r => r.Tag == tag), "rankings: a guilda aparece no placar de guildas com a posição");
            Hud.ShowRankings("hunter");
            yield return wy;
            yield return Shot("rankings_cacador");
            Hud.ShowActivities();
            yield return wy;
            yield return Shot("atividades_botao_rankings");
            Hud.Panel = "";
            // The season number is saved before /temporada fim so the later check can expect it to
            // rise by exactly one.
            int tn = sv.N;
            Qa("/temporada fim");
            yield return new WaitForSeconds(2f);
            Hud.ShowGuildTab(4);
            yield return wy;
            yield return Shot("guildas_temporada_nova");
            Check(Hud.SeasonData.N == tn + 1 && Hud.SeasonData.Pts == 0 && Hud.SeasonData.Hall.Count > 0, "temporada: o fim zera os pontos, sobe o número e guarda a campeã no Salão da Fama");
            Hud.Panel = "";
        }
        // Uma estação da fazenda pelo cargo ("farm_station_<n>"); null quando a zona não tem essa estação.
        private Interact IlhaStation(string role)
        {
            // Only npc interacts with a non-null Npc whose id starts with "farm_station_" match.
            // The first such match is returned.
            return game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == role && x.Id.StartsWith("farm_station_"));
        }

        // O índice do lote na lista de lotes do jogador.
        private int IlhaLot(string id)
        {
            // IndexOf gives -1 when the player has no lot with that id.
            return net.Self.FarmLots.IndexOf(id);
        }
    }
}
