/*
 * Coroutine test cases, each tagged with AutoCase, cover fishing, the ox mount and the progression
 * screens, plus a few helpers that find entries or walk to NPCs. Each case drives the game through
 * chat commands sent with Qa, direct writes to Hud flags and raw net.Send messages. It then waits
 * on fixed delays or Until polls before recording results with Check and screenshots with Shot.
 * Steps depend on earlier ones: the fishing case reuses the school position and bait counts from
 * its start, and the progression checks need the specializations and points granted by commands
 * first. Most cases change shared settings such as L.Lang, Pc.Pitch, UiPrefs.General or the Hud
 * fishing flags, and put most of them back before they end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;

namespace Tides {
public sealed partial class AutoTest : MonoBehaviour {
    // ------------------------------------------------------------------
    // Pesca (Pesca e Caça).
    // ------------------------------------------------------------------
    [AutoCase("pesca")]
    IEnumerator CasoPesca() {
        // One WaitForSeconds instance is reused for every 0.8 s pause in this case; Unity allows
        // yielding the same instance repeatedly.
        var w = new WaitForSeconds(0.8f);
        // Both flags are cleared so nothing left from a previous run reels or casts before the
        // case asks for it.
        Hud.FishAutoReel = false;
        Hud.FishCastNow = false;
        // The stored bait choice is reset before any cast; the later check that one cast spends
        // exactly one common bait relies on this.
        PlayerPrefs.SetInt("tides.fish.bait", 0);
        Qa("/pesca kit");
        Qa("/give worm 4");
        Qa("/give seaweed 2");
        yield return w;
        // Exact equality means bait left over from an earlier run fails this check; the worms and
        // seaweed given above are the Kitchen ingredients used at the end of the case.
        Check(Have("rod_t1") == 1 && Have("bait_common") == 10 && Have("bait_special") == 10, "pesca: vara e iscas no inventário");

        yield return Go("costa");
        Hud.ShowPanel("pesca", 0);
        yield return w;
        yield return Shot("pesca_janela_antes");
        Hud.Panel = "";
        // The empty log check assumes a character that has never caught a fish.
        Check(net.Self.FishLog.Count == 0, "pesca: o Diário de Pesca começa vazio");

        // O cardume aparece por perto.
        Qa("/pesca cardume");
        yield return new WaitForSeconds(2f);
        // Only Shoal entities whose key starts with "school_" count, so other shoal-type entities
        // nearby are ignored.
        EntityView school = Nearest(v => v.Type == (int)EntityType.Shoal && v.Key.StartsWith("school_"));
        Check(school, "pesca: o cardume aparece no mapa (borbulhas)");
        // Every later step aims at this school, so without it the case ends here.
        if (!school) yield break;
        Vector3 sp = school.transform.position;
        // The distance is measured on the ground plane, ignoring height, and is only written to
        // the log.
        float dist = Vector2.Distance(new Vector2(sp.x, sp.z), new Vector2(Pc.transform.position.x, Pc.transform.position.z));
        Face(sp);
        yield return w;
        yield return Shot("pesca_mira_cardume");
        // FishWater's result and the water level it outputs are only logged here, never checked.
        bool wet = game.Zone.FishWater(sp.x, sp.z, out WaterArea _, out float wl);
        Info($"pesca: cardume a {dist:0.0} m; água de verdade no ponto = {wet} (terreno {ZoneRuntime.GroundY(sp.x, sp.z):0.00}, lâmina {wl:0.00})");
        Check(Hud.FishAim, "pesca: mirando o cardume com a vara aparece \"Lançar a linha no cardume\"");
        // Without the aim prompt a cast cannot land on the school, so the case stops.
        if (!Hud.FishAim) yield break;

        // Lança na mão (o botão chama a mesma coisa): a linha já sai ao lado do cardume.
        int bait0 = Have("bait_common");
        Hud.FishCastNow = true;
        yield return new WaitForSeconds(0.2f);
        yield return Shot("pesca_lancando");
        // Phase 2 is the line in the water; the wait gives up after 4 s and the checks below then
        // report the failure.
        yield return Until(() => Hud.FishPhase == 2, 4f);
        // A vara levanta, o preparo passa e a boia ocupa o lugar dos braços.
        yield return new WaitForSeconds(2.2f);
        FishRodView rod = FishRodView.Active;
        FirstPersonArms arms = Object.FindObjectOfType<FirstPersonArms>();
        Check(rod && !Pc.Weapons.Holder.gameObject.activeSelf, "pesca: com a linha na água a arma fica guardada e a vara aparece na mão");
        // The line start must sit within 1 cm of the rod tip, and the tip within 3 m of the
        // camera, i.e. in the player's hand.
        Check(rod && Vector3.Distance(rod.LineStart, rod.Tip) < 0.01f && Vector3.Distance(rod.Tip, Pc.Cam.transform.position) < 3f,
              "pesca: a linha sai da ponta da vara");
        // Sem segurar a boia nem o peixe: a mão direita fica no CABO da vara, não na ponta.
        float gripDist = rod && arms && arms.Right != null && arms.Right.Ok
            ? Vector3.Distance(arms.Right.Center, rod.GripPoint) : 99f;
        // If the rod, the arms or the right hand is missing, gripDist stays at 99 m, so the check
        // fails instead of touching a null hand.
        Check(gripDist < 0.12f, $"pesca: a mão direita segura o cabo da vara (centro da mão a {gripDist:0.000} m da pegada)");
        // With no rod the tip falls back to Vector3.zero, but the check below also requires the
        // rod, so the fallback can never pass.
        Vector3 sp2 = Pc.Cam.WorldToViewportPoint(rod ? rod.Tip : Vector3.zero);
        // z > 0 keeps the tip in front of the camera, and the 0.05 to 0.95 bounds leave a 5%
        // margin at each screen edge.
        Check(rod && sp2.z > 0 && sp2.x > 0.05f && sp2.x < 0.95f && sp2.y > 0.05f && sp2.y < 0.95f,
              $"pesca: a ponta da vara aparece na tela ({sp2.x:0.00}, {sp2.y:0.00})");
        yield return Shot("pesca_boia_na_agua");
        // Language 2 is used for the English capture, and the language goes back to 0 right after.
        L.Lang = 2; yield return new WaitForSeconds(0.3f); yield return Shot("pesca_boia_na_agua_en"); L.Lang = 0;

        // O peixe morde: sobe o FISGUE.
        Qa("/pesca morder");
        // The wait also ends on phase 0, so a line lost before the bite does not wait out the full
        // 3 s.
        yield return Until(() => Hud.FishPhase >= 3 || Hud.FishPhase == 0, 3f);
        Check(Have("bait_common") == bait0 - 1, "pesca: lançar gasta 1 Isca Simples (isca automática)");
        Check(Hud.FishPhase == 3, "pesca: a boia afunda e aparece o FISGUE");
        yield return Shot("pesca_fisgue");

        // Clique (aqui o auto-recolher ajuda o teste); a barra de TENSÃO do manual abre.
        Hud.FishAutoReel = true;
        yield return Until(() => Hud.FishPhase == 4, 3f);
        // (depois da rampa, o peixe nada pela barra em vez de ficar parado no 0)
        FishReel rg = Hud.FishReelNow;
        // The sentinels lie outside any marker position, so the first sample replaces both; with
        // no samples, hi minus lo is negative and the wander check fails.
        float lo = 9, hi = -9;
        float t0 = Time.time;
        // The marker position C is sampled every frame for 1.2 s, stopping early if the reel ends.
        while (Time.time - t0 < 1.2f && Hud.FishReelNow != null) { lo = Mathf.Min(lo, Hud.FishReelNow.C); hi = Mathf.Max(hi, Hud.FishReelNow.C); yield return null; }
        yield return Shot("pesca_barra_de_tensao");
        Check(Hud.FishPhase == 4, "pesca: fisgar dentro da janela abre a barra de tensão");
        // Na briga a vara continua na mão, no mesmo lugar, com a ponta acompanhando o peixe.
        Check(FishRodView.Active && FishRodView.Active.State == FishRodView.St.Reel,
              "pesca: na briga a vara continua na mão, alta, seguindo o peixe");
        // O peixe nada: o marcador e a barra se movem sozinhos, sem tocar em nada.
        t0 = Time.time;
        while (Time.time - t0 < 0.6f && Hud.FishReelNow != null) { lo = Mathf.Min(lo, Hud.FishReelNow.C); hi = Mathf.Max(hi, Hud.FishReelNow.C); yield return null; }
        // The fish must cover more than 5% of the bar across both sampling windows, and Hw must be
        // under 0.11.
        bool wanders = rg != null && hi - lo > 0.05f && rg.Hw < 0.11f;
        // The band width is printed as Hw × 200 percent, so Hw 0.1 shows as 20%.
        Check(wanders, $"pesca: o peixe nada pela barra (andou {(hi-lo)*100f:0}% dela; faixa {(rg == null ? "?" : (rg.Hw * 200f).ToString("0"))}% da barra, antes eram 35%)");
        yield return Shot("pesca_briga");
        L.Lang = 2; yield return new WaitForSeconds(0.2f); yield return Shot("pesca_briga_en"); L.Lang = 0;
        // Auto-reel is still on, so the fight should end with a catch within 30 s; FishLast then
        // holds the caught item id.
        yield return Until(() => Hud.FishLast != "", 30f);
        yield return new WaitForSeconds(0.3f);
        yield return Shot("pesca_quadro_do_peixe");
        string got = Hud.FishLast;
        // The caught id must also be in the inventory, not just shown on the catch card.
        Check(got != "" && Have(got) >= 1, $"pesca: manter o marcador em cima do peixe tira o peixe da água ({got})");

        // Peixe raro: Polvo-das-Brasas. Vem com o quadro dourado.
        yield return new WaitForSeconds(3.5f);  // termina o intervalo antes do raro
        // After this command the next catch is expected to be fish_ember_octopus, and the wait
        // below is for that id specifically.
        Qa("/pesca raro");
        Face(sp);
        yield return w;
        yield return PescaLancar(null);
        yield return Until(() => Hud.FishLast == "fish_ember_octopus", 30f);
        yield return new WaitForSeconds(0.5f);
        yield return Shot("pesca_peixe_raro");
        // Exactly one octopus must be held, and it must appear in the fish log.
        Check(Have("fish_ember_octopus") == 1 && net.Self.FishLog.Contains("fish_ember_octopus"),
              "pesca: o raro do mar (Polvo-das-Brasas) vem com o quadro dourado e entra no Diário");
        // The school reference from the start of the case is reused; its Hp must have dropped from
        // the catches.
        Check(school.Hp < school.MaxHp, $"pesca: o cardume gasta a cada peixe tirado ({school.Hp}/{school.MaxHp})");

        // Dar corda e largar a linha.
        yield return new WaitForSeconds(3.5f);
        // With auto-reel off nobody reels, so the fish fills the tension and the line breaks.
        Hud.FishAutoReel = false;
        Face(sp);
        yield return w;
        yield return PescaLancar(null);
        // With auto-reel off, the hook is sent straight to the server when the bite phase is
        // reached.
        if (Hud.FishPhase == 3) net.Send("fish_hook");
        yield return Until(() => Hud.FishPhase == 4, 3f);
        // 1.75 s into the fight is used as the moment just before the line snaps for the
        // screenshot.
        yield return new WaitForSeconds(1.75f);
        yield return Shot("pesca_linha_vai_partir");
        yield return Until(() => Hud.FishPhase == 0, 5f);
        yield return new WaitForSeconds(0.2f);
        // Losing the line must return to phase 0, remove the active rod and reactivate the weapon
        // holder.
        Check(Hud.FishPhase == 0 && !FishRodView.Active && Pc.Weapons.Holder.gameObject.activeSelf,
              "pesca: largado, o peixe enche a tensão e a linha parte; a vara some e a arma volta");

        // Lança de novo no cardume e se afasta.
        Face(sp);
        yield return w;
        Hud.FishCastNow = true;
        yield return Until(() => Hud.FishPhase == 2, 4f);
        // Na água, a boia faz o preparo. Andar mais de 1 m recolhe a linha na mesma hora.
        yield return new WaitForSeconds(1.6f);
        Vector3 home = Pc.transform.position;
        // The step points away from the school, so the player is moved 3 m back, well past the 1 m
        // limit.
        Vector3 dir = (Pc.transform.position - sp);
        Vector3 walk = home + dir.normalized * 3f;
        // Ground height is sampled from 3 m above the target, and 0.2 m is added so the player is
        // placed just above the terrain.
        walk.y = ZoneRuntime.GroundY(walk.x, walk.z, walk.y + 3f) + 0.2f;
        Pc.Teleport(walk);
        yield return Until(() => Hud.FishPhase == 0, 3f);
        Check(Hud.FishPhase == 0, "pesca: andar mais de 1 m recolhe a linha");
        // The cast flag is cleared so no new cast starts after the line is pulled in.
        Hud.FishCastNow = false;

        // Olha o Diário e vai à Cozinha da capital.
        Hud.ShowPanel("pesca", 0);
        yield return w;
        yield return Shot("pesca_diario");
        // At least one species must be logged, and a g_fish mastery entry must exist.
        Check(net.Self.FishLog.Count >= 1 && net.Self.Mastery.Any(m => m.Id == "g_fish"),
              "pesca: o Diário marca as espécies pescadas e a maestria de Pesca sobe");
        Hud.Panel = "";
        // Faction 2 goes to elarion, any other faction to porto.
        yield return Go(net.Self.Faction == 2 ? "elarion" : "porto");
        Interact stove = PescaNpc("cozinha");
        // Without a Kitchen this check fails and all the cooking checks are skipped.
        Check(stove != null, "pesca: a capital tem Cozinha");
        if (stove != null) {
            yield return TeleportNear(stove.Pos, 2.6f);
            Face(stove.Pos);
            // The sardines feed the filleting step, and the 6 fillets and 2 saffron, with the
            // octopus caught earlier, feed the grilled octopus dish.
            Qa("/give fish_sardine 2"); Qa("/give fish 6"); Qa("/give saffron 2");
            yield return w;
            Hud.OpenNpc(stove.Npc);
            Hud.ShowCraft("bait_special");
            yield return w;
            yield return Shot("pesca_cozinha_isca_fina");
            int b0 = Have("bait_special");
            net.Send("craft", "bait_special", 1);
            yield return w;
            // The craft must add exactly 5 Fine Bait to the count taken just before it.
            Check(Have("bait_special") == b0 + 5, "pesca: 2 minhocas + 1 alga viram 5 Iscas Finas na Cozinha");
            Hud.ShowCraft("fillet_fish_sardine");
            yield return w;
            yield return Shot("pesca_cozinha_picar");
            int f0 = Have("fish");
            int s0 = Have("fish_sardine");
            net.Send("craft", "fillet_fish_sardine", 1);
            yield return w;
            // Fillets must grow by Rules.FishFillets[1], and the sardine count must not grow.
            Check(Have("fish") == f0 + Rules.FishFillets[1] && Have("fish_sardine") <= s0,
                  "pesca: picar uma Sardinha rende 1 Filé de Peixe");
            Hud.ShowCraft("food_octopus_grill");
            yield return w;
            yield return Shot("pesca_cozinha_prato_raro");
            net.Send("craft", "food_octopus_grill", 1);
            yield return w;
            // Only the dish count is checked exactly; the octopus count is only capped at 1.
            Check(Have("food_octopus_grill") == 1 && Have("fish_ember_octopus") <= 1,
                  "pesca: 1 Polvo-das-Brasas + 6 filés + 2 açafrões viram o Polvo na Brasa");
            Hud.Panel = "";
        }
    }

    // Boi: montaria de carga, lenta para subir e sem galope.
    [AutoCase("boi")]
    IEnumerator CasoBoi() {
        var w = new WaitForSeconds(0.8f);
        // The player dismounts first, so the equip and the timed mount-up both start from
        // standing.
        if (Pc.Mounted) { Pc.ToggleMount(); yield return w; }
        Qa("/give mount_ox 1");
        yield return w;
        // Carga e tempo de montar batem com o que o servidor calcula.
        float mw = net.Self.MaxWeight;
        int ox = net.Self.Inv.FindIndex(i => i.Id == "mount_ox");
        // If no ox is in the inventory, equip is not sent and the wait below is for a mount that
        // never arrives.
        if (ox >= 0) net.Send("equip", null, ox);
        yield return Until(() => net.Self.Mount.Id == "mount_ox");
        yield return w;
        // Capacity must rise by 500 kg, within 1 kg.
        Check(net.Self.Mount.Id == "mount_ox" && Mathf.Abs(net.Self.MaxWeight - mw - 500f) < 1f,
              $"boi: equipado soma 500 kg de carga ({mw:0} → {net.Self.MaxWeight:0})");
        // Mount-up must take 2 s, and the ox's gallop factor must be exactly 1.
        Check(Mathf.Abs(Pc.MountUpSec - 2f) < 0.01f && Rules.MountGallop(GameData.Item("mount_ox")) == 1f,
              "boi: sobe em 2 s e não galopa");

        // Na própria montagem: antes de completar está subindo, no finzinho já montou.
        Pc.ToggleMount();
        yield return new WaitForSeconds(1.7f);
        // The mounted state is sampled at 1.7 s, before the screenshot, so the capture time does
        // not delay it.
        bool early = Pc.Mounted;
        yield return Shot("boi_subindo");
        yield return new WaitForSeconds(0.9f);
        // After a further 0.9 s, 2.6 s have passed since the toggle, past the 2 s mount time; the
        // pitch sets the camera angle for the shots.
        Pc.Pitch = 18f;
        Check(!early && Pc.Mounted, "boi: com 1,7 s ainda está subindo; com 2 s está montado");
        yield return Shot("boi_montado");
        Pc.Pitch = 55f;
        yield return new WaitForSeconds(0.4f);
        yield return Shot("boi_montado_de_cima");

        // The same toggle dismounts, and the pitch goes back to 0 so later cases start level.
        Pc.ToggleMount();  // desmonta
        Pc.Pitch = 0;
        yield return w;
    }

    /// <summary>
    /// If the player has no entry, a new one at level 1 is returned and nothing is added to the
    /// list.
    /// </summary>
    MasteryEntry PgMastery(string id) =>
        net.Self.Mastery.FirstOrDefault(m => m.Id == id) ?? new MasteryEntry { Id = id, Lv = 1 };
    /// <summary>
    /// Same lookup on the specializations, but a missing one defaults to level 0.
    /// </summary>
    MasteryEntry PgSpec(string id) =>
        net.Self.Spec.FirstOrDefault(m => m.Id == id) ?? new MasteryEntry { Id = id, Lv = 0 };

    [AutoCase("progressao")]
    IEnumerator CasoProgressao() {
        SelfState ss = net.Self;
        // A interface nunca deduz o teto nem a regra de ganho.
        Check(ss.LearnMax == Rules.LearnMax && ss.LearnPerDay == Rules.LearnPerDayFree && ss.Spec != null,
              $"progressão: o cliente recebe o teto dos Pontos de Aprendizado ({ss.LearnMax}) e o ganho por dia ({ss.LearnPerDay})");

        // Tela do K com as três abas: Combate na Pistola, Aprender e atalhos.
        Hud.ShowPanel("mastery");
        Hud.SetMasteryTabForTest(0);
        Hud.SelectMasteryForTest("pistol");
        yield return new WaitForSeconds(0.5f);
        yield return Shot("prog_k_inicial");

        // Arma: as especializações da Pistola e do Sabre somam Poder na Pistola equipada.
        Qa("/espec w_pistol 40"); Qa("/espec w_sabre 20");
        Qa("/espec a_leather_chest 30");
        Qa("/espec a_leather_head 12"); Qa("/mastery a_leather 25");
        Qa("/espec c_w_pistol 45"); Qa("/espec r_bar 70"); Qa("/espec c_food 12");
        // Fame 60000 passes both the 10k and 50k marks, so the expected points are 50 +
        // FameMarkLearn[0] + FameMarkLearn[1].
        Qa("/pa 50"); Qa("/fama 60000"); // os marcos de 10 mil e de 50 mil pagam pontos
        yield return new WaitForSeconds(1.2f);
        // The state is read again so the checks see what arrived after the commands.
        ss = net.Self;
        Check(ss.SpecOf("s_w_pistol") == 40 && ss.SpecOf("s_w_sabre") == 20 && ss.SpecOf("r_bar") == 70,
              "progressão: as especializações chegam ao cliente (Pistola 40, Sabre 20, Fundição 70)");
        Check(ss.Fame == 60000L && ss.Learn == 50 + Rules.FameMarkLearn[0] + Rules.FameMarkLearn[1],
              $"progressão: Fama total 60.000 e os marcos de 10 mil e 50 mil pagos em pontos ({ss.Learn} pontos)");
        ItemDef wpn = GameData.Item(ss.Weapon.Id);
        float spwr = GameData.SpecPower(ss.Spec, wpn);
        // The spec power on the equipped weapon must be 13, within 0.01, and the damage multiplier
        // must already be above 1.02.
        Check(Mathf.Abs(spwr - 13f) < 0.01f && ss.DmgMul > 1.02f,
              $"progressão: Pistola 40 + Sabre 20 = +13 de Poder na arma equipada e o dano do personagem já subiu (×{ss.DmgMul:0.000})");
        yield return Shot("prog_k_armas_especializacao");

        // Tomos do T3 valem na Pistola e na Fama total; o tomo é gasto no uso.
        Qa("/give tome_t3 2");
        yield return new WaitForSeconds(0.8f);
        Hud.ShowPanel("inv");
        // FindIndex gives -1 if no tome is held; -1 is also what clears the selection later.
        Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "tome_t3"));
        yield return new WaitForSeconds(0.5f);
        yield return Shot("prog_tomo_no_inventario");
        int m0 = PgMastery("pistol").Xp;
        long f0 = net.Self.Fame;
        int ti = net.Self.Inv.FindIndex(i => i.Id == "tome_t3");
        if (ti >= 0) net.Send("use", null, ti);
        yield return new WaitForSeconds(1f);
        // Both the pistol XP and the total fame must rise by exactly TomeFame[3], and one of the
        // two tomes must remain.
        Check(PgMastery("pistol").Xp - m0 == Rules.TomeFame[3] && net.Self.Fame - f0 == Rules.TomeFame[3]
              && Have("tome_t3") == 1, $"tomo T3: +{Rules.TomeFame[3]} de fama na Pistola e na Fama total; gasta um");
        Hud.SelectForTest(-1);

        // Aprender: botão na linha da maestria e janela que ensina as regras.
        MasteryEntry pme = PgMastery("pistol");
        bool canLearn = Rules.LearnOk(pme.Lv, pme.Xp, 100);
        int cost = Rules.LearnCost(pme.Lv, pme.Xp);
        int learn0 = net.Self.Learn;
        // Learning is possible only if Rules allows it and the cost fits the current points.
        bool okAprender = canLearn && cost <= learn0;
        Check(okAprender, $"aprender: a Pistola {pme.Lv} tem {pme.Xp} / {Rules.XpToNext(pme.Lv)} de fama " +
                          $"(20% feitos) e custa {cost} pontos (tenho {learn0})");
        Hud.ShowPanel("mastery");
        Hud.SetMasteryTabForTest(0);
        Hud.SelectMasteryForTest("pistol");
        yield return new WaitForSeconds(0.5f);
        yield return Shot("prog_k_botao_aprender");
        // This only opens the confirm window for the screenshot; the learn itself is the message
        // sent next.
        Hud.ArmLearnForTest("pistol");  // o botão real arma a janela de confirmar
        yield return new WaitForSeconds(0.3f);
        yield return Shot("prog_k_aprender_confirmar");
        net.Send("learn", "pistol", 0);
        yield return new WaitForSeconds(1f);
        Check(PgMastery("pistol").Lv == pme.Lv + 1 && net.Self.Learn == learn0 - cost,
              $"aprender: a Pistola subiu para {PgMastery("pistol").Lv} e gastou {cost} pontos (restam {net.Self.Learn})");
        yield return Shot("prog_k_aprendido");
        int l1 = net.Self.Learn;
        // The same learn is sent again right after levelling; the check expects the points and
        // level to stay as they are.
        net.Send("learn", "pistol", 0);  // sem os 20% do nível novo: o servidor recusa
        yield return new WaitForSeconds(0.8f);
        Check(net.Self.Learn == l1 && PgMastery("pistol").Lv == pme.Lv + 1,
              "aprender: sem 20% da fama do nível novo o servidor recusa (nada muda)");

        // As outras abas: armaduras e ofícios.
        Hud.SetMasteryTabForTest(1);
        yield return new WaitForSeconds(0.4f);
        yield return Shot("prog_k_armaduras");
        Hud.SetMasteryTabForTest(2);
        yield return new WaitForSeconds(0.4f);
        yield return Shot("prog_k_oficios");

        // Dicas das telas (uma vez cada): arma e peça puxam para Especializações.
        Hud.SetMasteryTabForTest(0);
        Hud.Panel = "";
        Qa("/give w_pistol_t4 1 1");
        Qa("/give a_leather_chest_t2 1");
        yield return new WaitForSeconds(0.8f);
        Hud.ShowPanel("inv");
        Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t4"));
        yield return new WaitForSeconds(0.5f);
        yield return Shot("prog_dica_arma_poder");
        Hud.SelectForTest(net.Self.Inv.FindIndex(i => i.Id == "a_leather_chest_t2"));
        yield return new WaitForSeconds(0.5f);
        yield return Shot("prog_dica_peca_especializacao");
        Hud.SelectForTest(-1);
        Hud.Panel = "";

        // Forja: fabricar uma Pistola T1 sobe o ofício de fabricação; a aba de Armas fica igual.
        Interact forge = null;
        // The first NPC interact with the forja role is used.
        foreach (var i in game.Zone.Interacts) if (i.Kind == "npc" && i.Npc != null && i.Npc.Role == "forja") { forge = i; break; }
        if (forge != null) {
            // Each ingredient of the T1 pistol recipe is given twice over.
            foreach (Ingredient ing in GameData.Recipes["w_pistol_t1"].In) Qa($"/give {ing.Id} {ing.N * 2}");
            yield return TeleportNear(forge.Pos, 2.5f);
            Hud.OpenNpc(forge.Npc);
            Hud.ShowCraft("w_pistol_t2");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("prog_forja_especializacao");
            MasteryEntry c0 = PgSpec("c_w_pistol");
            long fc0 = net.Self.Fame;
            int mp0 = PgMastery("pistol").Xp;
            net.Send("craft", "w_pistol_t1", 1);
            yield return new WaitForSeconds(1.1f);
            MasteryEntry c1 = PgSpec("c_w_pistol");
            // Craft spec XP must rise by 8 unless the spec levelled up, total fame by 12, and the
            // pistol combat XP must not change.
            Check((c1.Lv > c0.Lv || c1.Xp == c0.Xp + 8) && PgMastery("pistol").Xp == mp0 && net.Self.Fame == fc0 + 12,
                  $"fabricar uma Pistola T1: +8 na especialização de fabricação, +12 na Fama total, e a maestria de combate não muda");
            Hud.Panel = "";
        } else Check(false, "progressão: não achei a Forja na capital");

        // Fundição: a fama cai na maestria de Recursos.
        Interact smelter = null;
        foreach (var i in game.Zone.Interacts) if (i.Kind == "npc" && i.Npc != null && i.Npc.Role == "fundicao") { smelter = i; break; }
        // The Smelter only gets a screenshot; if it is absent, the step is skipped with no check.
        if (smelter != null) {
            yield return TeleportNear(smelter.Pos, 2.5f);
            Hud.OpenNpc(smelter.Npc);
            Hud.ShowCraft("bar_t1");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("prog_fundicao_especializacao");
            Hud.Panel = "";
        }

        // O aviso do menu: com pontos e barra acima de 20% aparece "Pode aprender".
        // Usa o outro tomo T3.
        ti = net.Self.Inv.FindIndex(i => i.Id == "tome_t3");
        // The second tome raises the pistol XP again so the learn hint can appear.
        if (ti >= 0) net.Send("use", null, ti);
        yield return new WaitForSeconds(1f);
        Hud.Panel = "";
        // The hint is reset so it can show again for this capture.
        Hud.ResetLearnHintForTest();
        yield return new WaitForSeconds(1.5f);
        yield return Shot("prog_hud_aviso_pode_aprender");
        MasteryEntry pm = PgMastery("pistol");
        // The condition is recomputed from Rules and the current entry; the hint itself appears
        // only in the screenshot.
        bool have = Rules.LearnOk(pm.Lv, pm.Xp, 100) && Rules.LearnCost(pm.Lv, pm.Xp) <= net.Self.Learn;
        Check(have, $"aviso: com pontos e uma barra acima de 20% a lista de avisos mostra \"Pode aprender\" (Pistola {pm.Lv}, {Rules.LearnCost(pm.Lv, pm.Xp)} pontos)");

        // Capturas em espanhol e inglês e, no fim, a interface grande (escala geral).
        for (int lg = 1; lg <= 2; lg++) {
            L.Lang = lg;
            string tag = lg == 1 ? "es" : "en";
            Hud.ShowPanel("mastery"); Hud.SelectMasteryForTest("pistol");
            for (int tab = 0; tab < 3; tab++) {
                Hud.SetMasteryTabForTest(tab);
                yield return new WaitForSeconds(0.4f);
                yield return Shot($"prog_{tag}_k_aba{tab}");
            }
        }
        L.Lang = 0;
        // The UI scale is saved, raised to 1.30 for the large captures, and restored afterwards.
        float sc0 = UiPrefs.General; UiPrefs.General = 1.30f; yield return new WaitForSeconds(0.3f);
        for (int tab = 0; tab < 3; tab++) {
            Hud.SetMasteryTabForTest(tab);
            yield return new WaitForSeconds(0.4f);
            yield return Shot($"prog_grande_k_aba{tab}");
        }
        UiPrefs.General = sc0;
        Hud.SetMasteryTabForTest(0);
        Hud.Panel = "";
        // This always records a pass, marking that the capture sequence reached its end.
        Check(true, "progressão: telas fotografadas (K com as três abas, Aprender, dicas, Forja, Fundição, aviso, idiomas e interface grande)");
    }

    // Vai até o NPC do cargo e olha para ele.
    IEnumerator RepNpc(string role) {
        // The first NPC interact with the given role is used.
        Interact inter = game.Zone.Interacts.FirstOrDefault(i => i.Kind == "npc" && i.Npc != null && i.Npc.Role == role);
        // If the zone has no such NPC the coroutine ends and the caller carries on.
        if (inter == null) yield break;  // sem esse NPC na zona: segue
        yield return TeleportNear(inter.Pos, 3f);
        Face(inter.Pos);
        yield return new WaitForSeconds(0.5f);
    }

    /// <summary>
    /// Any current mount is dismounted first, then the mount is set by command and the coroutine
    /// waits until the server reports it.
    /// </summary>
    IEnumerator RepEquip(string id) {
        if (Pc.Mounted) { Pc.ToggleMount(); yield return new WaitForSeconds(0.5f); }
        Qa("/montaria " + id);
        yield return Until(() => net.Self.Mount.Id == id);
        yield return new WaitForSeconds(0.5f);
    }
    }
}
