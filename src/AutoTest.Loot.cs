/*
 * Scripted in-game test run for the loot systems: forge enchanting, rune conversion and swap,
 * artifact melding and crafting, armory enchants, the black market and the treasure hunt. Each
 * step seeds resources through Qa commands, drives the interface through Hud test hooks, and asks
 * the server through net.Send. It then waits on state read back from net.Self, checks the result
 * against snapshots taken just before, and takes a screenshot. The second half holds helpers for a
 * skill test. They share state through the skEvs, skA/skB, skDoll, skAlive and skDied fields: one
 * records combat events, others keep the player alive, re-equip or revive, pick a pair of targets
 * and place the player beside them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// The steps depend on what earlier steps left behind (seeded silver, runes, items, the
        /// melded art, the equipped pistol), so they cannot be reordered freely. Only a missing
        /// Forge ends the case early.
        /// </summary>
        [AutoCase("saque")]
        IEnumerator CasoSaque()
        {
            // A single wait object is reused for the short pause after each interface change.
            var w = new WaitForSeconds(0.6f);
            // O que o saque traz para casa: prata, runas, peças e a troca de runas aberta.
            Qa("/silver 900000");
            Qa("/runas 1 300");
            Qa("/runas 2 60");
            Qa("/give a_leather_head_t1 1");           // carapuça do saque nova no inventário
            Qa("/give bag_t1 1");                      // a mochila do saque
            Qa("/give a_cloth_boots_t1 1");            // as botas do saque para encantar na Armaria
            Qa("/give essence_t1 20");                 // a essência para trocar por runas na Forja
            Qa("/trocaruna 30");                       // a troca de runas aberta, como o efeito de consumível
            // A longer pause lets all the seeded commands reach the player state before the
            // inventory opens.
            yield return new WaitForSeconds(1.2f);
            Hud.ShowPanel("inv", 0);
            // If no soul_t1 is present, FindIndex gives -1, the same value used below to clear the
            // selection, so the shot just shows nothing selected.
            Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "soul_t1"));
            yield return w;
            yield return Shot("saque_inventario_runas_almas_reliquias");
            // Clearing the selection and closing the panel keeps the next screenshot free of the
            // inventory window.
            Hud.SelectForTest(-1);
            Hud.Panel = "";
            var forge = SqNpc("forja");
            Check(forge != null, "saque: a capital tem Forja");
            // Later sections also use forge.Pos and forge.Npc, including the black market part, so
            // leaving here keeps those uses from running on null.
            if (forge == null) yield break;
            yield return TeleportNear(forge.Pos);
            Hud.OpenNpc(forge.Npc);
            yield return w;
            yield return Shot("saque_forja_pe_encantar");
            // Encantar a arma na Forja: na primeira tentativa, gastando runas e prata.
            Hud.SaqueTabForTest("enchant", "eq:weapon");
            yield return w;
            yield return Shot("saque_forja_aba_encantar");
            // Snapshots before the request: level e0, runes of the weapon's tier (tier 1 reads
            // "rune_t1"), and silver. The check below measures what was spent against these.
            var wd = GameData.Item(net.Self.Weapon.Id);
            int e0 = net.Self.Weapon.E;
            int r0 = SqHave("rune_t" + wd.Tier);
            long s0 = net.Self.Silver;
            net.Send("enchant", "weapon");
            yield return Until(() => net.Self.Weapon.E > e0, 3);
            // Requiring exactly e0 + 1, with the rune and silver costs for that new level, proves
            // a single successful attempt. For example, a weapon at .0 must spend EnchantCost(wd,
            // 1) runes and EnchantSilverCost(tier, 1) silver.
            bool eok = net.Self.Weapon.E == e0 + 1
                && r0 - SqHave("rune_t" + wd.Tier) == Rules.EnchantCost(wd, e0 + 1)
                && s0 - net.Self.Silver == Rules.EnchantSilverCost(wd.Tier, e0 + 1);
            Check(eok, "encantar: a arma subiu para ." + net.Self.Weapon.E + " na primeira tentativa, gastando " + Rules.EnchantCost(wd, e0 + 1)
                + " runas e a prata de sempre");
            yield return w;
            yield return Shot("saque_forja_arma_encantada");
            // Converter runas em almas.
            Hud.SaqueTabForTest("conv", null);
            yield return w;
            yield return Shot("saque_forja_converter");
            int rn = SqHave("rune_t1"), sn = SqHave("soul_t1");
            net.Send("rune_conv", "rune_t1", 2);
            // The wait watches for any change in the soul count. The check then demands exactly 2
            // more souls and 2 × RuneConvKind fewer T1 runes.
            yield return Until(() => SqHave("soul_t1") != sn, 3);
            Check(SqHave("rune_t1") == rn - 2 * Rules.RuneConvKind && SqHave("soul_t1") == sn + 2,
                "converter: " + 2 * Rules.RuneConvKind + " runas viraram 2 almas");
            // A troca de runas pelo efeito de consumível: cada essência vira uma runa.
            int es = SqHave("essence_t1"), rs = SqHave("rune_t1");
            net.Send("rune_swap", null, 1);
            yield return Until(() => SqHave("essence_t1") != es, 3);
            Check(es > 0 && SqHave("essence_t1") == 0 && SqHave("rune_t1") == rs + es && net.Self.RuneSwapLeft > 0,
                "troca: " + es + " essências T1 viraram runas, 1 por 1, enquanto a troca está aberta");
            yield return Shot("saque_forja_converter_depois");
            // Fundir fragmentos em arte de Tier 2 (escolhendo o Kraken).
            Hud.SaqueTabForTest("meld", null);
            yield return w;
            yield return Shot("saque_forja_fundir");
            // The check expects exactly ArtMeldPick fragments to be consumed and exactly one
            // chosen Kraken art to appear.
            int f0 = SqHave("artfrag_t2");
            net.Send("art_meld", "kraken", 2);
            yield return Until(() => SqHave("art_kraken_t2") > 0, 3);
            Check(SqHave("art_kraken_t2") == 1 && f0 - SqHave("artfrag_t2") == Rules.ArtMeldPick,
                "fundir: " + Rules.ArtMeldPick + " fragmentos T2 viraram o Olho do Kraken escolhido");
            yield return Shot("saque_forja_fundido");
            Hud.SaqueTabForTest("", null);
            // A arte sai pela fabricação na Forja: abre a receita da Pistola do Kraken T2.
            var rt = GameData.Recipes["w_pistol_kraken_t2"];
            // Every ingredient except the art_ ones is given. The art has to come from the meld
            // above, and the check at the end confirms that art_kraken_t2 was spent by the craft.
            foreach (var it in rt.In)
            {
                if (it.Id.StartsWith("art_")) continue;
                Qa("/give " + it.Id + " " + it.N);
            }
            yield return new WaitForSeconds(1.0f);
            Hud.ShowCraft("w_pistol_kraken_t2");
            yield return w;
            yield return Shot("saque_forja_receita_kraken");
            net.Send("craft", "w_pistol_kraken_t2", 1);
            yield return Until(() => SqHave("w_pistol_kraken_t2") > 0, 3);
            Check(SqHave("w_pistol_kraken_t2") == 1 && SqHave("art_kraken_t2") == 0,
                "fabricar: a Pistola do Kraken T2 saiu da Forja e gastou a peça");
            Hud.Panel = "";
            // E ela tem que aparecer: na mão do personagem e na barra de skills enquanto estiver na mão.
            int ki = net.Self.Inv.FindIndex(i => i.Id == "w_pistol_kraken_t2");
            // Equipping goes by inventory index. If the pistol was not crafted, ki is -1, no
            // request is sent, and the wait below simply runs out.
            if (ki >= 0) net.Send("equip", null, ki);
            yield return Until(() => net.Self.Weapon.Id == "w_pistol_kraken_t2", 3);
            yield return new WaitForSeconds(1.0f);
            // Index 2 is the slot the message calls key 3. Slot 0 must be the very same object as
            // the base pistol's first skill, showing that only the third slot changed.
            var k3 = Pc.Weapons.Sk(2);
            Check(net.Self.Weapon.Id == "w_pistol_kraken_t2" && k3 != null && k3.Id == "pistol_3x"
                  && ReferenceEquals(Pc.Weapons.Sk(0), GameData.Weapons["pistol"].Skills[0]),
                "artefato equipado: a tecla 3 da barra virou " + (k3 != null ? k3.Name : "nada") + " (as outras são as da Pistola)");
            // An icon id must exist, and either its texture loads or WeaponSystem.IconReserve
            // accepts the skill.
            Check(WeaponSystem.SkillIconOf(k3) != null && (Art2D.Tex(WeaponSystem.SkillIconOf(k3)) || WeaponSystem.IconReserve(k3)),
                "artefato: a tecla 3 tem ícone próprio ou o reserva (nunca quadro vazio)");
            yield return Shot("saque_artefato_barra");
            // A dica do artefato de Tier 3 no inventário.
            Qa("/artefato kraken 3");
            yield return new WaitForSeconds(0.8f);
            Hud.ShowPanel("inv", 0);
            // The T3 artifact from the command above is selected so the screenshot shows its
            // inventory tooltip.
            Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "w_pistol_kraken_t3"));
            yield return w;
            yield return Shot("saque_dica_artefato");
            Hud.SelectForTest(-1);
            Hud.Panel = "";
            // Vestindo a carapuça e a mochila do saque para encantar na Armaria.
            int ho = net.Self.Inv.FindIndex(i => i.Id == "a_leather_head_t1");
            if (ho >= 0) net.Send("equip", null, ho);
            yield return new WaitForSeconds(0.5f);
            int bo = net.Self.Inv.FindIndex(i => i.Id == "bag_t1");
            if (bo >= 0) net.Send("equip", null, bo);
            yield return new WaitForSeconds(0.8f);
            // Armaria: encantar o elmo, a mochila e uma peça que está dentro da mochila.
            var arm = SqNpc("armaria");
            Check(arm != null, "saque: a capital tem Armaria");
            if (arm != null)
            {
                yield return TeleportNear(arm.Pos);
                Hud.OpenNpc(arm.Npc);
                Hud.SaqueTabForTest("enchant", "eq:head");
                yield return w;
                yield return Shot("saque_armaria_encantar_elmo");
                // Baselines for the checks below: the enchanted helmet must raise MaxHp and the
                // enchanted bag must raise MaxWeight.
                var hp0 = net.Self.MaxHp;
                float wt0 = net.Self.MaxWeight;
                net.Send("enchant", "head");
                // Helmet and bag are enchanted one after the other, each waiting for its own level
                // to rise before the next request goes out.
                yield return Until(() => net.Self.Head.E > 0, 3);
                net.Send("enchant", "bag");
                yield return Until(() => net.Self.Bag.E > 0, 3);
                Check(net.Self.Head.E == 1 && net.Self.MaxHp > hp0,
                    "armaria: o elmo .1 soma vida (" + hp0 + " → " + net.Self.MaxHp + ")");
                Check(net.Self.Bag.E == 1 && net.Self.MaxWeight > wt0,
                    "armaria: a mochila .1 soma carga (" + wt0.ToString("0") + " → " + net.Self.MaxWeight.ToString("0") + " kg)");
                int bo2 = net.Self.Inv.FindIndex(i => i.Id == "a_cloth_boots_t1");
                if (bo2 >= 0)
                {
                    Hud.SaqueTabForTest("enchant", "inv:" + bo2);
                    yield return w;
                    yield return Shot("saque_armaria_item_da_mochila");
                    // Enchanting an item that is still inside the bag sends the "inv" source, its
                    // index, 0 and the item id. The check afterwards requires the boots to still
                    // be in Inv at level 1.
                    net.Send("enchant", "inv", bo2, 0, "a_cloth_boots_t1");
                    yield return new WaitForSeconds(1.0f);
                }
                // This check runs even when the boots were not found, and then it fails.
                Check(net.Self.Inv.Any(i => i.Id == "a_cloth_boots_t1" && i.E == 1), "armaria: as botas da mochila foram para .1 sem sair da mochila");
                yield return Shot("saque_armaria_depois");
                Hud.Panel = "";
            }
            // Mercado Negro: o que o Contrabandista procura e o que eu vendo a ele.
            var bm = SqNpc("mercado_negro");
            Check(bm != null, "mercado negro: o Contrabandista está na capital");
            if (bm != null)
            {
                // The player is placed 3.2 m from the smuggler and turned to face it for the
                // outside screenshot before the window opens.
                yield return TeleportNear(bm.Pos, 3.2f);
                Face(bm.Pos);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("saque_contrabandista");
                Qa("/negro procura w_pistol_t2 6");
                Qa("/negro procura a_leather_chest_t2 3");
                Qa("/negro procura w_rifle_t3 2");
                Qa("/give w_pistol_t2 1 2");                 // uma Excelente de saque para vender a ele
                yield return new WaitForSeconds(0.8f);
                Hud.OpenNpc(bm.Npc);
                // A nonzero Black.Ver marks that the list has arrived. The check also wants the
                // panel on "negro", AtNpc set, and a priced, wanted row for w_pistol_t2.
                yield return Until(() => net.Self.Black.Ver != 0, 3);
                yield return w;
                var bl = net.Self.Black;
                Check(Hud.Panel == "negro" && bl.Ver != 0 && bl.AtNpc && bl.Rows.Any(r => r.Id == "w_pistol_t2" && r.Price > 0 && r.Want > 0),
                    "mercado negro: a janela abre no Contrabandista e mostra o que ele procura (" + bl.Rows.Count + " itens)");
                yield return Shot("saque_mercado_negro");
                // Each call sets the two filter flags and the selected row key. The last call
                // turns both filters off and keeps the pistol row selected for the sale.
                Hud.BlackForTest(true, false, "w_pistol_t2|0");
                yield return w;
                yield return Shot("saque_mercado_negro_so_o_que_tenho");
                Hud.BlackForTest(false, true, "");
                yield return w;
                yield return Shot("saque_mercado_negro_so_o_que_fabrico");
                Hud.BlackForTest(false, false, "w_pistol_t2|0");
                // Vende a Excelente de saque e o dinheiro cai na hora.
                long sv = (long)net.Self.Silver;
                int si = net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t2");
                if (si >= 0) net.Send("bm_sell", "w_pistol_t2", si);
                yield return Until(() => (long)net.Self.Silver > sv, 3);
                Check((long)net.Self.Silver > sv && SqHave("w_pistol_t2") == 0,
                    "mercado negro: vendeu a Pistola T2 Excelente por " + ((long)net.Self.Silver - sv) + " de prata");
                yield return w;
                yield return Shot("saque_mercado_negro_vendido");
                Hud.Panel = "";
                // Com a janela fechada, a lista para de vir.
                yield return new WaitForSeconds(1.0f);
                // After the window closes, Ver must fall back to 0 within a second.
                Check(net.Self.Black.Ver == 0, "mercado negro: com a janela fechada a lista para de vir");
                // A receita da Pistola T2 na Forja, com o selo do Mercado Negro.
                yield return TeleportNear(forge.Pos);
                Hud.OpenNpc(forge.Npc);
                Hud.ShowCraft("w_pistol_t2");
                yield return w;
                yield return Shot("saque_forja_selo_mercado_negro");
                Hud.Panel = "";
            }
            // O mapa do tesouro: ler o mapa marca o círculo na zona e deixa o caminho pronto.
            yield return Go("costa");
            Qa("/tesouro limpar");
            Qa("/tesouro mapa");
            yield return new WaitForSeconds(0.8f);
            Hud.ShowPanel("inv", 0);
            Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "tmap_costa"));
            yield return w;
            yield return Shot("saque_inventario_mapa_do_tesouro");
            Hud.SelectForTest(-1);
            Hud.Panel = "";
            int ti = net.Self.Inv.FindIndex(i => i.Id == "tmap_costa");
            if (ti >= 0) net.Send("use", null, ti);
            yield return Until(() => net.Self.Treasure.Zone == "costa", 3);
            yield return w;
            var ts = net.Self.Treasure;
            // Right after reading the map, the state must name the Costa zone, have R above zero,
            // Spot false and X/Z at zero. The map itself must be gone.
            Check(ts.Zone == "costa" && ts.R > 0 && !ts.Spot && ts.X == 0 && ts.Z == 0 && SqHave("tmap_costa") == 0,
                "tesouro: ler o mapa na Costa marca o círculo de " + ts.R.ToString("0") + " m (sem o ponto exato) e gasta o mapa");
            // The panel must have switched to "map" by itself, and the marked waypoint must lie
            // within 1 unit of (Cx, Cz).
            Check(Hud.Panel == "map" && Hud.WaypointAt(out var twp) && Vector2.Distance(twp, new Vector2(ts.Cx, ts.Cz)) < 1f,
                "tesouro: o mapa abre sozinho e o centro do círculo vira o destino marcado");
            yield return Shot("saque_mapa_com_circulo");
            Hud.Panel = "";
            yield return w;
            yield return Shot("saque_minimapa_com_circulo");
            // No círculo, a sondagem revela o ponto exato: aparece o X no chão.
            Qa("/tesouro aqui");
            // After the probe command, the wait is for Spot to turn true. The ground marker is
            // then looked up by the object name "TesouroX".
            yield return Until(() => net.Self.Treasure.Spot, 3);
            yield return new WaitForSeconds(0.8f);
            Hud.Panel = "";
            Pc.Pitch = 35f;                            // olhando para o chão, como alguém prestes a cavar
            yield return w;
            Check(net.Self.Treasure.Spot && GameObject.Find("TesouroX") != null,
                "tesouro: em cima do ponto o X aparece no chão (e o ponto exato chega)");
            yield return Shot("saque_x_no_chao");
            // Cavar: quieto e de frente para o chão até o fim. Meio caminho do tempo, a foto de quem está cavando.
            Hud.DigHoldForTest = true;
            yield return new WaitForSeconds(Rules.DigSec * 0.5f);
            yield return Shot("saque_cavando");
            yield return Until(() => net.Self.Treasure.Zone == "", Rules.DigSec + 4f);
            Hud.DigHoldForTest = false;
            yield return new WaitForSeconds(1.2f);
            // Cavado: o baú e os guardiões que saíram da areia.
            var chest = Nearest(x => x.Type == 3 && !x.Opened && Vector3.Distance(x.transform.position, Pc.transform.position) < 12f);
            Check(net.Self.Treasure.Zone == "" && chest != null, "tesouro: cavar até o fim faz o baú aparecer e encerra a caça");
            Pc.Pitch = 10;
            yield return Shot("saque_bau_e_guardioes");
            var pat = Nearest(x => x.Type == 1 && x.State != EntityState.Dead && Vector3.Distance(x.transform.position, Pc.transform.position) < 15f);
            Check(pat != null, "tesouro: os guardiões saíram do chão em volta do baú");
            if (pat != null)
            {
                Face(pat.Center);
                // Fires key 3, then waits the skill's Cast time (0.9 s if the slot was empty) plus
                // 0.5 s. ReadyAt[2] lying in the future shows the slot went on cooldown.
                Pc.Weapons.FireRequest = "3";
                yield return new WaitForSeconds((k3 != null ? k3.Cast : 0.9f) + 0.5f);
                yield return Shot("saque_tinta_do_kraken");
                Check(Pc.Weapons.ReadyAt[2] > Time.time, "artefato: a Tinta do Kraken entrou em recarga ao ser usada");
            }
            Qa("/calm");
            Qa("/heal");
            yield return new WaitForSeconds(0.6f);
            // O dono abre o baú cavado: começa a abrir, espera o canal e abre.
            if (chest != null)
            {
                yield return TeleportNear(chest.transform.position, 2f);
                Face(chest.transform.position);
                // Opening is two requests: open_start, a 2.2 s wait for the channel, then open.
                net.Send("open_start", null, chest.Id);
                yield return new WaitForSeconds(2.2f);
                net.Send("open", null, chest.Id);
                yield return new WaitForSeconds(CidCell);
                yield return Shot("saque_bau_do_tesouro_aberto");
                // Unity compares a destroyed object equal to null, so a chest removed after
                // opening also passes.
                Check(chest == null || chest.Opened, "tesouro: o dono abre o baú do tesouro");
            }
            Hud.Panel = "";
            Check(true, "saque: telas fotografadas (Forja: encantar, converter, fundir, receita; Armaria; artefato; Mercado Negro; mapa, X, cavar, baú)");
        }

        // ======================= habilidades: o que cada uma faz na visão do combate =========================

        static bool SkIsBomb(SkillDef sk) => sk.Tick > 0f && Mathf.Abs(sk.Dur - sk.Tick) < 0.01f;

        /// <summary>
        /// Only five event kinds are kept. Each is copied with the local time and position, and a
        /// null S becomes "" so later string comparisons never see null.
        /// </summary>
        void SkOnEvent(Ev e)
        {
            if (e.K != "fx" && e.K != "vol" && e.K != "dmg" && e.K != "debuff" && e.K != "die") return;
            skEvs.Add(new SkEv { K = e.K, S = e.S ?? "", A = e.A, B = e.B, C = e.C, T = Time.time, P = new Vector3(e.X, e.Y, e.Z) });
        }
        /// <summary>
        /// Callers store skEvs.Count as a mark before an action, so only events recorded after that
        /// mark are returned. Enumeration is lazy and reads the list as it is at that moment.
        /// </summary>
        IEnumerable<SkEv> SkEvents(int mark, string k)
        {
            for (int i = mark; i < skEvs.Count; i++) if (skEvs[i].K == k) yield return skEvs[i];
        }
        /// <summary>
        /// Horizontal distance: both heights are zeroed, so a target on a slope still measures by
        /// ground spacing.
        /// </summary>
        static float SkFlat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }
        /// <summary>
        /// Gives 0 for a missing or dead entity, and clamps negative HP to 0.
        /// </summary>
        int SkHp(int id)
        {
            var v = game.Entities.Get(id);
            return v && v.State != EntityState.Dead ? Mathf.Max(0, v.Hp) : 0;
        }
        /// <summary>
        /// Expected base hit: WeaponDamage for the held family and tier, quality clamped to 0..3
        /// and the player's mastery, times DmgMul. It is 0 when no weapon family or item is loaded.
        /// </summary>
        float SkBase() => Pc.Weapons.Fam != null && Pc.Weapons.Item != null
            ? Rules.WeaponDamage(Pc.Weapons.Fam, Pc.Weapons.Item.Tier, Mathf.Clamp(net.Self.Weapon.Q, 0, 3), net.Self.MasteryOf(Pc.Weapons.Fam.Id)) * net.Self.DmgMul
            : 0f;
        /// <summary>
        /// A slot only counts as cooling down after skFired is set, so readiness left from earlier
        /// use is ignored.
        /// </summary>
        bool SkOnCd(int slot) => skFired && Pc.Weapons.ReadyAt[slot] > Time.time;
        string SkCastText(SkillDef sk, int slot) => sk.Id + " (" + sk.Name + "): saiu pela tecla " + (slot + 1) + " e entrou em recarga"
            + " (conjuração de " + sk.Cast.ToString("0.0") + " s, recarga de " + Pc.Weapons.CdTotal[slot].ToString("0.0") + " s)";

        /// <summary>
        /// Waits until time t and turns toward look() on every frame, which follows a moving
        /// target.
        /// </summary>
        IEnumerator SkUntilT(float t, Func<Vector3> look)
        {
            while (Time.time < t) { if (look != null) Face(look()); yield return null; }
        }

        /// <summary>
        /// Every 0.4 s while skAlive: a death only sets skDied, otherwise HP below 80% triggers a
        /// heal (MaxHp 500 heals under 400). The MaxHp &gt; 0 guard skips the time before stats
        /// arrive.
        /// </summary>
        IEnumerator SkKeepAlive()
        {
            while (skAlive)
            {
                var us = net.Self;
                if (us.Dead) skDied = true;
                else if (us.MaxHp > 0 && us.Hp < us.MaxHp * 0.8f) Qa("/heal");
                yield return new WaitForSeconds(0.4f);
            }
        }
        /// <summary>
        /// Respawns when dead, then makes sure the player is back in the bosque world zone. The
        /// doll is rebuilt after that return trip.
        /// </summary>
        IEnumerator SkRevive()
        {
            if (net.Self.Dead)
            {
                skDied = true;
                net.Send("respawn");
                yield return Until(() => !net.Self.Dead, 6);
                yield return new WaitForSeconds(2.0f);
            }
            if (game.State != Game.St.World || game.LoadedZone != "bosque")
            {
                yield return Until(() => game.State == Game.St.World, 40);
                yield return Go("bosque");
                Qa("/heal");
                if (Pc.Weapons.Fam != null) SkBuildDoll(Pc.Weapons.Fam.Id);
            }
        }
        IEnumerator SkEquip(string fam)
        {
            // The test weapon is always tier 1 of the family, so "pistol" gives "w_pistol_t1". It
            // is only given when neither held nor carried.
            var wid = "w_" + fam + "_t1";
            if (net.Self.Weapon.Id != wid)
            {
                if (!net.Self.Inv.Any(i => i.Id == wid))
                {
                    Qa("/give " + wid + " 1");
                    yield return Until(() => net.Self.Inv.Any(i => i.Id == wid), 4);
                }
                int si = net.Self.Inv.FindIndex(i => i.Id == wid);
                if (si >= 0) net.Send("equip", null, si);
                yield return Until(() => net.Self.Weapon.Id == wid, 4);
            }
            // The server can report the new weapon before the local weapon system switches family,
            // so that switch is awaited separately.
            yield return Until(() => Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, 3);
            yield return new WaitForSeconds(1.0f);
            Check(net.Self.Weapon.Id == wid && Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam,
                "entregar e equipar " + GameData.Weapons[fam].Name + " T1 (" + wid + ")");
            SkBuildDoll(fam);
        }
        /// <summary>
        /// Any previous doll is destroyed first, so at most one exists. If building throws, the
        /// error is logged as INFO and skDoll stays null, which later code has to accept.
        /// </summary>
        void SkBuildDoll(string fam)
        {
            if (skDoll) UnityEngine.Object.Destroy(skDoll);
            skDoll = null;
            try
            {
                skDoll = CharacterBuilder.Build(CharacterBuilder.Parse(net.Self.Appearance), CharacterBuilder.OutfitFor(net.Self.Chest.Id),
                    11, false, false, 2, net.Self.Skin);
                var anim = skDoll.GetComponent<Animator>();
                if (anim) skDoll.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid(Clips.StyleFor(fam)));
                HeldWeapon.Attach(skDoll, fam, 1, 11);
                skDoll.name = "Boneco do teste (terceira pessoa)";
                skDoll.SetActive(false);       // fica desligado até a hora de fotografar
            }
            catch (Exception e)
            {
                lines.Add("INFO boneco de terceira pessoa indisponível (" + e.Message + "): as fotos de fora saem sem o personagem");
                if (skDoll) UnityEngine.Object.Destroy(skDoll);
                skDoll = null;
            }
        }

        /// <summary>Espera o combate ficar quieto de novo perto de "id", para que a foto do próximo alvo não saia
        /// documentando o rastro do ato anterior.</summary>
        IEnumerator SkQuiet(int id)
        {
            // Returns true at once when the entity is gone. While any caster-0 bomb or any live
            // effect is within 22 m of it, the wait continues, up to 8.
            yield return Until(() =>
            {
                var v = game.Entities.Get(id);
                if (!v) return true;
                if (Pc.Weapons.Bombs.Values.Any(b => b.Caster == 0 && SkFlat(b.Pos, v.Center) < 22f)) return false;
                if (game.Fx.Live.Any(f => SkFlat(f.Pos, v.Center) < 22f)) return false;
                return game.Entities.Views.Values.Any(m => m != null && m.Type == 1 && m.Mob.Stun)
                    && !game.Entities.Views.Values.Any(m => m != null && m.Type == 1 && m.Mob.Stun && SkFlat(m.transform.position, Pc.transform.position) < 28f);
            }, 8);
        }

        /// <summary>Escolhe os alvos da foto: dois mostros não passivos de um mesmo campo, a 3 a 9 m um do outro (o mais
        /// perto de 6 m), com a vida pedida; se nenhum campo tiver um par, o segundo passo aceita qualquer vida.</summary>
        IEnumerator SkPair(float needHp)
        {
            // Both targets are reset. A second pass runs only if the first found no pair, and it
            // drops the HP requirement to 1.
            skA = skB = null;
            for (int pass = 0; pass < 2 && !skA; pass++) foreach (var camp in SkCamps)
            {
                Qa("/tp " + camp);
                yield return new WaitForSeconds(1.8f);
                yield return SkQuiet(0);
                float min = pass == 0 ? needHp : 1f;
                var me = Pc.transform.position;
                // Candidates are living, non-passive type-1 views within 45 m of the player,
                // measured horizontally, with at least min HP.
                var list = game.Entities.Views.Values
                    .Where(v => v != null && v.Type == 1 && v.State != EntityState.Dead && v.Hp >= min
                                && !(v.Mob != null && v.Mob.Passive) && SkFlat(v.transform.position, me) < 45f)
                    .ToList();
                if (list.Count < 2) continue;
                // The centroid of all candidates is used by the score to favour open space.
                Vector3 c = Vector3.zero;
                foreach (var v in list) c += v.transform.position;
                c /= list.Count;
                float best = float.MaxValue;
                foreach (var a in list) foreach (var b in list)
                {
                    if (a == b) continue;
                    float d = SkFlat(a.transform.position, b.transform.position);
                    if (d < 3f || d > 9f) continue;
                    Vector3 dir = a.transform.position - b.transform.position; dir.y = 0; dir.Normalize();
                    // Lower is better: closeness to 6 m, minus 0.1 × the distance from the
                    // centroid to a point 6 m beyond a, away from b. For example, d = 6 with that
                    // point 10 m out scores −1, which beats d = 8 with it 2 m out (1.8).
                    float score = Mathf.Abs(d - 6f) - 0.1f * SkFlat(a.transform.position + dir * 6f, c);
                    if (score < best) { best = score; skA = a; skB = b; }
                }
                // Stops scanning camps, and the !skA condition also ends the pass loop.
                if (skA) break;
            }
        }

        /// <summary>Põe o jogador a <paramref name="dist"/> m do alvo, do lado oposto aos outros mostros (ou à âncora), no
        /// primeiro ponto sem obstáculo e com linha de visão livre; se nenhum servir, fica no ponto da frente.</summary>
        IEnumerator SkPlace(EntityView m, float dist = 6f)
        {
            var mp = m.transform.position;
            var away = Vector3.zero;
            // For the anchor entity, when the anchor lies more than 12 m away, the direction
            // toward it is used. Otherwise the vectors from nearby living mobs (within 35 m) to m
            // are summed, pointing away from the crowd.
            Vector3 along = m.Id == skAnchorId ? skAnchor - mp : Vector3.zero;
            along.y = 0;
            if (along.magnitude > 12f) away = along;
            else foreach (var o in game.Entities.Views.Values)
                if (o != null && o != m && o.Type == 1 && o.State != EntityState.Dead && SkFlat(o.transform.position, mp) < 35f)
                    away += mp - o.transform.position;
            away.y = 0;
            // Fallbacks: if the sum nearly cancels, the direction from m toward the player is
            // used, and if that is also near zero, Vector3.back.
            if (away.sqrMagnitude < 1f) { away = Pc.transform.position - mp; away.y = 0; }
            if (away.sqrMagnitude < 0.01f) away = Vector3.back;
            away.Normalize();
            Vector3 best = Around(0f);
            // Angles are tried nearest the preferred direction first. A spot is kept when no
            // ground collider touches a 0.45 m sphere at body height and the line from eye height
            // to the mob is clear. If none passes, the 0° spot is used.
            foreach (float ang in new[] { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 180f })
            {
                Vector3 c = Around(ang);
                bool blocked = Physics.CheckSphere(c + Vector3.up * 1.1f, 0.45f, Game.GroundMask, QueryTriggerInteraction.Ignore)
                               || Physics.Linecast(c + Vector3.up * 1.62f, mp + Vector3.up * 1.0f, Game.GroundMask, QueryTriggerInteraction.Ignore);
                if (!blocked) { best = c; break; }
            }
            Pc.Teleport(best);
            Qa("/heal");
            yield return new WaitForSeconds(0.4f);
            // m is tested again after the wait because the mob may have been destroyed meanwhile.
            if (m != null) Face(m.Center);

            // The local function reads away after it has been normalized, so every candidate lies
            // exactly dist metres from the mob.
            Vector3 Around(float ang) => mp + Quaternion.Euler(0f, ang, 0f) * away * dist;
        }

        /// <summary>
        /// Picks a ground point on the line from the player toward m, capped so a field of the
        /// given radius still reaches it.
        /// </summary>
        Vector3 SkFieldPoint(EntityView m, float radius)
        {
            var me = Pc.transform.position;
            var to = m.transform.position - me;
            to.y = 0;
            float d = to.magnitude;
            if (d < 0.5f) return m.transform.position;
            float range = m.Mob != null ? m.Mob.Range : 2.2f;
            // && binds tighter than ||. If the player is already in range, or the mob is ranged,
            // the mob's own distance is used. Otherwise the result is the larger of the midpoint
            // and d − max(0.5, radius − 0.8). For example, d = 10, range 2.2, radius 3 gives
            // max(6.1, 7.8) = 7.8.
            float go = d <= range || m.Mob != null && m.Mob.Ranged
                ? d
                : Mathf.Max((d + range) * 0.5f, d - Mathf.Max(0.5f, radius - 0.8f));
            var p = me + to / d * go;
            // Height comes from sampling the ground starting 3 m above the player, lifted 0.05 m.
            p.y = ZoneRuntime.GroundY(p.x, p.z, me.y + 3f) + 0.05f;
            return p;
        }
    }
}
