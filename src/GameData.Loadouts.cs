/*
 * Declares a batch of timed buffs and swappable weapon skills, and turns a five-letter pick string
 * into a weapon's skill loadout and passive. Buff calls set up timed effects by id, and O attaches
 * skills built by S to a weapon slot, with an optional action setting extra fields. Some ids are
 * also added to Proto.BodyStates. At lookup time, option index 0 of a slot is always the weapon's
 * base skill from Skills, and higher indices come from the Options rows. Picked and PassiveOf let
 * a choice through only when mastery reaches its Unlock. RangeBonusAt and MechTextE7 work out the
 * distance bonus and the extra text lines from the same skill fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
public static partial class GameData
{
    /// <summary>
    /// Declares the buffs first, then the option skills that name several of them by id (sticky,
    /// duelmark, parry, deflect, fortress, whirl, combust, flameshield, deathcurse, guardian, rend,
    /// ironwill, unstoppable).
    /// </summary>
    private static void BuildOptionsOnda2()
    {
        // The configure action sets no field, so only the id, label and the Rules.SilenceGuardSec
        // duration are given here; this id is not in the BodyStates list below.
        Buff("silence_guard", "Resistente a silêncio", Rules.SilenceGuardSec, b => { });

        Buff("unstoppable", "Imparável (imune a controle e a deslocamento)", 3f, b => { b.Unstoppable = true; });
        // TakenMul 0.55 is the factor that matches the label's -45% (1 - 0.55 = 0.45); Unstoppable
        // is set as well.
        Buff("ironwill", "Vontade de Ferro (imparável, -45% de dano sofrido)", 4f, b => { b.Unstoppable = true; b.TakenMul = 0.55f; });
        Buff("guardian", "Espírito Guardião (escudo de 24% da vida e imparável)", 4f, b => { b.Unstoppable = true; b.Shield = 0.24f; });
        Buff("fortress", "Última Fortaleza (-50% de dano sofrido, devolve 30%, imparável)", 6f, b => { b.Unstoppable = true; b.TakenMul = 0.50f; b.Reflect = 0.30f; });
        Buff("deflect", "Giro Defletor (-30% de dano sofrido, devolve 50%)", 4f, b => { b.TakenMul = 0.7f; b.Reflect = 0.5f; });
        // One charge for 1.2 s; the counter hits for 1× and applies stun05 only within OnHitRange
        // 5 m, which matches the rapier Ripostar text.
        Buff("parry", "Aparar (anula o próximo golpe)", 1.2f, b => { b.Charges = 1; b.OnHitMult = 1f; b.OnHitBuff = "stun05"; b.OnHitRange = 5f; });
        Buff("flameshield", "Escudo de Chamas (-30% de dano sofrido; quem bate de perto pega fogo)", 4f, b => { b.TakenMul = 0.7f; b.OnHitBuff = "burn"; b.OnHitRange = 5f; });
        Buff("whirl", "Redemoinho (+20% de velocidade)", 3f, b => { b.SpeedMul = 1.2f; });
        // Burst 3 over BurstRadius 4 matches the 300% in 4 m that the sticky bomb describes;
        // duelmark and deathcurse below set no BurstRadius.
        Buff("sticky", "Bomba Grudada (explode ao terminar)", 2.5f, b => { b.Burst = 3f; b.BurstRadius = 4f; });
        Buff("duelmark", "Marca do Duelista (estoura ao terminar)", 4f, b => { b.Burst = 4.2f; });
        Buff("combust", "Combustão (explode ao terminar)", 3f, b => { b.Burst = 2.4f; b.BurstRadius = 3f; });
        Buff("deathcurse", "Maldição da Morte (estoura ao terminar)", 4f, b => { b.Burst = 2.3f; });
        // Dot 0.4 and HealMul 0.5 together give the bleed at 40% per second and half healing
        // received.
        Buff("rend", "Dilacerado (hemorragia e -50% de cura recebida)", 5f, b => { b.Dot = 0.4f; b.HealMul = 0.5f; });

        // Adds fourteen ids, including stonegrip, which is not declared in this method and is the
        // effect applied by the hammer's slot 4 skill; silence_guard is left out.
        foreach (var id in new[] {
            "unstoppable","ironwill","guardian","fortress","deflect","parry","flameshield","whirl",
            "sticky","duelmark","combust","deathcurse","rend","stonegrip",
        }) Proto.BodyStates.Add(id);

        // Pistola
        O("pistol", 2, 'c', S("Coronhada", "cone", 6f, 5.5f, 4f, 0f, "fx_sword_hit", "Golpe curto com o cabo: 550% num leque de 90° até 4 m, empurra 6 m e deixa 40% mais lento por 3s.",
            "hamstring", null, 90f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 6f; });
        // The action runs on the skill S returns, and Execute 0.50 is the "up to +50% by missing
        // health" in the text; the rifle (0.60) and rapier Touché (0.80) use the same field.
        O("pistol", 4, 'b', S("Duelo ao Pôr do Sol", "bolt", 60f, 6f, 38f, 0f, "fx_hit_big", "ULTIMATE — um único tiro mortal: 600% no primeiro inimigo do caminho, até +50% conforme a vida que falta ao alvo.",
            null, null, 0f, 1.6f, 0f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.Execute = 0.50f; });

        // Espingarda
        O("rifle", 4, 'b', S("Tiro do Carrasco", "bolt", 60f, 3.4f, 85f, 0f, "fx_hit_big", "ULTIMATE — tiro de longuíssimo alcance (85 m) num alvo só: 340%, até +60% conforme a vida que falta ao alvo.",
            null, null, 0f, 1.6f, 0f, 1.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.Execute = 0.60f; });

        // Bombardeiro
        O("bomb", 3, 'b', S("Salto de Pólvora", "backstep", 12f, 1.5f, 5f, 5f, "fx_explosion", "Explode a carga aos próprios pés: 150% em 5 m, empurra 5 m quem está colado e joga você 7 m para trás.",
            null, null, 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.Push = 5f; k.Step = 7f; });

        // The trailing 3 and "bleed_deep" pair up with the "third hit in a row on the same target"
        // rule in the text; axes use 3 with "rend" the same way.
        O("sabre", 1, 'b', S("Talho Profundo", "cone", 4f, 3f, 4.2f, 0f, "fx_slash", "Corte estreito e rápido: 300% num leque de 50°; o terceiro acerto seguido no mesmo alvo abre uma hemorragia (40% por segundo, 5s).",
            null, null, 50f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 3, "bleed_deep"), null);
        // A negative Push of -6 is the pull toward the centre the text describes; the hammer's
        // Prisão de Pedra uses the same value.
        O("boardaxe", 4, 'b', S("Âncora do Kraken", "ground", 60f, 4.8f, 18f, 6f, "fx_nova", "ULTIMATE — lança a âncora no ponto mirado (até 18 m): 480% em 6 m, puxa os inimigos para o centro e os prende (velocidade 25%) por 2,5s.",
            "rooted", null, 0f, 0f, 0f, 1.3f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => k.Push = -6f);
        // Deals no damage (0f); Charges = 2 with the 14f value gives two rolls that each recharge
        // in 14 s, as the text says.
        O("dualpistol", 3, 'b', S("Cambalhota Dupla", "backstep", 14f, 0f, 6f, 0f, "fx_dust", "Rolamento curto (6 m) com 2 cargas: cada uma recarrega em 14s. Você ignora quase todo o dano por um instante.",
            null, "dodge", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Charges=2; });

        // Here the stack count 3 comes with no buff id and StackMult 3, so the third thrust in a
        // row adds +300% instead of applying an effect.
        O("rapier", 1, 'b', S("Estocada em Sequência", "line", 4f, 2.35f, 5.5f, 0f, "fx_slash", "Estocada rápida: 235% em quem estiver na linha; a terceira seguida no mesmo alvo acerta o ponto fraco (+300%).",
            null, null, 0f, 1.2f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 3, null), k => { k.StackMult = 3f; });
        O("rapier", 4, 'b', S("Touché", "line", 60f, 8.4f, 7f, 0f, "fx_slash", "ULTIMATE — uma estocada só, de finalização: 840% numa linha de 7 m, até +80% conforme a vida que falta ao alvo.",
            null, null, 0f, 1.4f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Execute = 0.80f; });
        // Blunderbuss slot 1 uses 'c' here and 'b' for Queima-Roupa in the phase-three method, so
        // the two options never share a letter.
        O("blunderbuss", 1, 'c', S("Bala de Canhão", "bolt", 7f, 2.7f, 18f, 0f, "fx_hit_big", "Uma bola de ferro num alvo só: 270% no primeiro inimigo do caminho (até 18 m), que é jogado 4 m para trás.",
            null, null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push=4f; });
        // The 4f in the width position matches the 4 m wide strip in the text; the hit applies
        // "smoke" and pushes 5 m.
        O("blunderbuss", 4, 'b', S("Carga de Metralha", "line", 60f, 7.7f, 16f, 0f, "fx_muzzle_big", "ULTIMATE — varre uma faixa de 4 m de largura por 16 m: 770%, arremessa todo mundo 5 m para longe e deixa 50% mais lento por 4s.",
            "smoke", null, 0f, 4f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 5f; });
        O("coral", 1, 'c', S("Corrente Marinha", "line", 5f, 4f, 20f, 0f, "fx_magic_hit", "Correnteza numa linha de 20 m: 400% e empurra os inimigos 5 m para longe.",
            null, null, 0f, 3f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 5f; });
        // Uses the "roll" shape with an extra 12f value and applies chill_deep; Push 6 is the 6 m
        // drag.
        O("coral", 4, 'b', S("Onda Gigante", "roll", 60f, 6.5f, 18f, 4f, "fx_explosion_big", "ULTIMATE — uma onda sai de você e percorre 18 m: 650% em quem ela pegar, arrasta 6 m e deixa 50% mais lento por 6s.",
            "chill_deep", null, 0f, 0f, 0f, 1.3f, null, null, 0f, 0f, false, 0f, 0f, 0f, 12f, 0, null), k => { k.Push=6f; });

        O("bow", 2, 'd', S("Flecha Explosiva", "proj", 11f, 3f, 40f, 4f, "fx_explosion", "Explode no ponto mirado: 300% em 4 m e joga os inimigos 5 m para longe do centro.",
            null, null, 0f, 0f, 0f, 0.7f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 5f; });
        // Two effect ids: stun05 in the first debuff position and hamstring further on, matching
        // the stun plus slow in the text; Taunt makes it provoke monsters.
        O("hammer", 2, 'b', S("Golpe Ascendente", "cone", 9f, 1.6f, 4f, 0f, "fx_slash", "Golpe de baixo para cima: 160% num leque de 60°, arremessa os inimigos 3 m para longe, atordoa por 0,5s na queda e deixa 40% mais lento por 3s. Provoca os monstros.",
            "stun05", null, 60f, 0f, 0f, 0.6f, "hamstring", null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 3f; k.Taunt = true; });
        // Deals no damage and has no range; it only puts the ironwill buff on the caster.
        O("hammer", 3, 'b', S("Vontade de Ferro", "self", 15f, 0f, 0f, 0f, "fx_shield", "Por 4s você fica imparável (controle e empurrão não pegam; tira os que já estavam em você) e recebe 45% menos dano.",
            null, "ironwill", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        O("hammer", 4, 'b', S("Prisão de Pedra", "ground", 60f, 1.7f, 14f, 6f, "fx_nova", "ULTIMATE — pedras se fecham no ponto mirado (até 14 m): 170% em 6 m, puxam os inimigos para o centro e os prendem no lugar por 2,5s.",
            "stonegrip", null, 0f, 0f, 0f, 1.4f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => k.Push = -6f);
        // machado — o 3º acerto seguido causa ferida; o Corte Dilacerante gruda ferida + drena um pouco de vida
        O("axes", 1, 'b', S("Corte Dilacerante", "cone", 4f, 4.1f, 4.2f, 0f, "fx_slash", "Corte rápido: 410% num leque de 100°; o terceiro acerto seguido no mesmo alvo abre hemorragia (40% por segundo, 5s) e ferida (50% menos cura por 6s); 20% do dano volta como vida.",
            null, null, 100f, 0f, 0f, 0.5f, null, null, 0f, 0.2f, false, 0f, 0f, 0f, 0f, 3, "rend"), null);
        // machado — grito sanguinário
        O("axes", 2, 'd', S("Grito Sanguinário", "self", 13f, 3.5f, 0f, 7f, "fx_nova", "Grito em volta (7 m): 350%, os inimigos causam 20% menos dano por 4s e você fica imparável por 3s; 30% do dano volta como vida.",
            "weaken", "unstoppable", 0f, 0f, 0f, 0.5f, null, null, 0f, 0.3f, false, 0f, 0f, 0f, 0f, 0, null), null);
        O("staff", 2, 'b', S("Onda de Fogo", "cone", 12f, 2.4f, 12f, 0f, "fx_explosion", "Leque de chamas (60°, 12 m): 240%, queimadura (15% por segundo, 4s) e empurra 5 m.",
            "burn", null, 60f, 0f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 5f; });
        // VsControl 0.5 is the +50% against targets that are slowed, rooted, stunned or silenced.
        O("frost", 1, 'c', S("Lança de Gelo", "bolt", 4f, 2f, 40f, 0f, "fx_magic_hit", "Estaca num alvo só: 200% no primeiro inimigo do caminho, +50% se ele está lento, preso, atordoado ou silenciado.",
            null, null, 0f, 1.6f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.VsControl=0.5f; });
        // The 0.05f later in the argument list lines up with the 5% of max health cost in the
        // text; Maldição da Morte repeats it.
        O("occult", 2, 'c', S("Grito do Além", "self", 22f, 0.8f, 0f, 6f, "fx_nova", "Custa 5% da sua vida máxima: grito em volta de você (6 m), 80%, empurra 5 m e os inimigos causam 20% menos dano por 4s.",
            "weaken", null, 0f, 0f, 0f, 0.5f, null, null, 0.05f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 5f; });
        O("life", 2, 'c', S("Sopro da Floresta", "ground", 12f, 2.4f, 20f, 4f, "fx_nova", "Rajada de vento no ponto mirado (até 20 m): 240% em 4 m, joga os inimigos 6 m para longe do centro e deixa 40% mais lentos por 3s.",
            "hamstring", null, 0f, 0f, 0f, 0.7f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Push = 6f; });
        // ultimate de apoio da floresta — proteção em vez de cura
        O("life", 4, 'b', S("Espírito Guardião", "ground", 60f, 0f, 35f, 8f, "fx_shield", "ULTIMATE — em vez de curar, protege: aliados em 8 m do ponto mirado ganham escudo de 24% da vida e ficam imparáveis por 4s.",
            null, null, 0f, 0f, 0f, 1.5f, null, "guardian", 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);

        // ===== FASE 2 =====
        O("bomb", 1, 'b', S("Bomba Grudenta", "bolt", 8f, 0.1f, 24f, 0f, "fx_hit_big", "Gruda no primeiro inimigo do caminho (10%); depois de 2,5s explode: 300% em 4 m em volta dele. Purificar tira a bomba.",
            "sticky", null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // Field with 20 s values and 2.8 (280%), plus the smoke effect. Trap and ArmTime 1 s make
        // it wait for an enemy to step on it after arming.
        O("bomb", 2, 'c', S("Mina de Convés", "field", 16f, 0f, 12f, 4f, "fx_dust", "Arma uma mina no ponto mirado (até 12 m; arma em 1s, dura 20s): explode quando um inimigo pisa — 280% em 4 m e lentidão de 50% por 4s. Uma mina por vez.",
            null, null, 0f, 0f, 0f, 0.6f, "smoke", null, 0f, 0f, false, 20f, 20f, 2.8f, 0f, 0, null), k => { k.Trap = true; k.ArmTime = 1f; });
        // Deals 240% now and applies duelmark, whose Burst 4.2 gives the 420% pop 4 s later.
        O("rapier", 2, 'b', S("Marca do Duelista", "line", 10f, 2.4f, 6f, 0f, "fx_slash", "Risca o alvo: 240% na hora; depois de 4s a marca estoura (420%). Purificar remove sem estourar.",
            "duelmark", null, 0f, 1.2f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // No damage, no cost value; it only applies the parry buff declared above.
        O("rapier", 3, 'b', S("Ripostar", "self", 20f, 0f, 0f, 0f, "fx_shield", "Por 1,2s o próximo golpe recebido é anulado; se quem bateu está a até 5 m, leva o troco (100%) e fica atordoado por 0,5s.",
            null, "parry", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        O("spear", 3, 'b', S("Giro Defletor", "self", 12.5f, 0f, 0f, 0f, "fx_shield", "Gira a lança como um escudo por 4s: recebe 30% menos dano e devolve 50% do dano sofrido a quem bateu.",
            null, "deflect", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // Same trap shape as the mine: 4.25 is the 425% hit, entangle is the root, and it arms in
        // 0.8 s.
        O("bow", 2, 'c', S("Armadilha de Caçador", "field", 12f, 0f, 18f, 2.5f, "fx_dust", "Arma uma armadilha no ponto mirado (até 18 m; arma em 0,8s, dura 20s): o primeiro inimigo que pisar sofre 425% e fica preso no lugar por 2s. Uma por vez.",
            null, null, 0f, 0f, 0f, 0.5f, "entangle", null, 0f, 0f, false, 20f, 20f, 4.25f, 0f, 0, null), k => { k.Trap = true; k.ArmTime = 0.8f; });
        // A small 20% hit in 10 m that exists to carry Taunt; the defence comes from the fortress
        // buff.
        O("sword", 4, 'b', S("Última Fortaleza", "self", 60f, 0.2f, 0f, 10f, "fx_shield", "ULTIMATE — 6s atrás do escudo: imparável, metade do dano sofrido e 30% dele volta para quem bateu; o grito (20% em 10 m) provoca os monstros em volta.",
            null, "fortress", 0f, 0f, 0f, 1.2f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), k => { k.Taunt = true; });
        // Duration 3 s with a 0.5 s tick and 1.4 per tick gives 3 / 0.5 = 6 hits of 140%, matching
        // the text; Follow keeps the area on the caster as they move.
        O("axes", 4, 'b', S("Redemoinho", "self", 60f, 0f, 0f, 4.5f, "fx_slash", "ULTIMATE — gira por 3s andando: 6 golpes de 140% em todos a 4,5 m, com +20% de velocidade e 30% do dano voltando como vida.",
            null, "whirl", 0f, 0f, 0f, 1.2f, null, null, 0f, 0.3f, false, 3f, 0.5f, 1.4f, 0f, 0, null), k => { k.Follow = true; });
        // Deals 60% on contact and applies combust, whose Burst 2.4 in 3 m is the delayed 240%
        // explosion.
        O("staff", 2, 'c', S("Combustão", "bolt", 12f, 0.6f, 40f, 0f, "fx_explosion", "Marca o primeiro inimigo do caminho com uma brasa (60%); depois de 3s ela explode: 240% em 3 m em volta dele. Purificar apaga a brasa.",
            "combust", null, 0f, 1.6f, 0f, 0.6f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        O("staff", 3, 'b', S("Escudo de Chamas", "self", 20f, 0f, 0f, 0f, "fx_shield", "Por 4s você recebe 30% menos dano e quem bate em você a até 5 m pega queimadura (15% por segundo, 4s).",
            null, "flameshield", 0f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // Deals 40% and applies deathcurse (Burst 2.3, the 230% pop), at the same 5% health cost
        // as Grito do Além.
        O("occult", 2, 'b', S("Maldição da Morte", "bolt", 12f, 0.4f, 40f, 0f, "fx_magic_hit", "Custa 5% da sua vida máxima: amaldiçoa o primeiro inimigo do caminho (40%); depois de 4s a maldição estoura (230%). Purificar remove sem estourar.",
            "deathcurse", null, 0f, 1.6f, 0f, 0.7f, null, null, 0.05f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // Lasts 8 s with a 1 s tick, so 8 pulses; TickHeal 0.075 is the 7.5% of max health per
        // pulse. It deals no damage (0f).
        O("life", 3, 'b', S("Fonte da Vida", "field", 20f, 0f, 30f, 5f, "fx_heal", "Uma fonte fica 8s no ponto mirado (até 30 m): cura 7,5% da vida máxima por segundo dos aliados em 5 m (em você, 30% disso).",
            null, null, 0f, 0f, 0f, 0.8f, null, null, 0f, 0f, false, 8f, 1f, 0f, 0f, 0, null), k => { k.TickHeal = 0.075f; });
    }

    // bônus pela distância (0..1): positivo cresce de longe, negativo cresce de perto
    public static float RangeBonusAt(SkillDef k, float d)
    {
        // Returns 0 when there is no skill, no bonus, or a range of zero or less, so a range of 0
        // never reaches either division.
        if (k == null || k.RangeBonus == 0f || k.Range <= 0f) return 0f;
        // A positive bonus rises from 0 at Rules.RangeBonusFrom to 1 at the skill's Range; with a
        // From of 20 and Range 70, d = 45 gives (45 - 20) / 50 = 0.5.
        if (k.RangeBonus > 0f)
        {
            float from = Rules.RangeBonusFrom;
            // A Range at or below From would make the divisor zero or negative, so such skills get
            // no bonus at any distance.
            if (k.Range <= from) return 0f;
            return Mathf.Clamp01((d - from) / (k.Range - from));
        }
        // A negative bonus is full up close and fades out toward Range; with Close 3 and Range 9,
        // d = 6 gives (9 - 6) / 6 = 0.5, d ≤ 3 clamps to 1 and d ≥ 9 to 0.
        float close = Rules.RangeBonusClose;
        // If Range is not beyond Close, the whole reach counts as close, so it returns 1 and skips
        // a zero divisor; the result is only the 0..1 fraction, not scaled by RangeBonus.
        if (k.Range <= close) return 1f;
        return Mathf.Clamp01((k.Range - d) / (k.Range - close));
    }

    // textos das mecânicas de sentinela, ricochete, distância e invisibilidade
    private static IEnumerable<string> MechTextE7(SkillDef k)
    {
        // Lazy iterator that yields one line for each mechanic present; ToString with a format and
        // no culture uses the current culture, so 1.5 s may print with a comma.
        if (k.Turret)
            yield return "sentinela: tiro a cada " + k.Tick.ToString("0.#") + "s no inimigo mais perto (até " + k.TurretRange.ToString("0") + " m)";
        // BounceFall is shown as a percent per hop; Ricochete's 0.7 prints "70%", so a 400% hit
        // would follow with 280% and then 196% if each hop uses the previous one.
        if (k.Bounces > 0)
            yield return "ricocheteia em até " + k.Bounces + " inimigos a " + k.BounceRange.ToString("0") + " m (" + (k.BounceFall * 100f).ToString("0") + "% a cada salto)";
        if (k.RangeBonus > 0f)
            yield return "até +" + (k.RangeBonus * 100f).ToString("0") + "% de longe (cresce a partir de " + Rules.RangeBonusFrom.ToString("0") + " m)";
        // The negative bonus is negated for display, so Queima-Roupa's -0.60 reads as "+60%".
        if (k.RangeBonus < 0f)
            yield return "até +" + (-k.RangeBonus * 100f).ToString("0") + "% de perto (cheio a " + Rules.RangeBonusClose.ToString("0") + " m)";
        BuffDef buff;
        // The stealth line comes from the skill's self buff, not the skill, and appears only when
        // that id is in Buffs and marked Stealth.
        if (k.Buff != null && Buffs.TryGetValue(k.Buff, out buff) && buff.Stealth)
        {
            // Empty when the buff has no Ambush; camo's 0.30 adds " • 1º golpe +30%" and smokeveil
            // adds nothing.
            string ambush = buff.Ambush > 0f ? " • 1º golpe +" + (buff.Ambush * 100f).ToString("0") + "%" : "";
            yield return "invisível por " + buff.Dur.ToString("0.#") + "s" + ambush + " • atacar ou levar dano revela";
        }
    }

    /// <summary>
    /// Same test as the stealth branch of MechTextE7, and it also returns false for a null skill or
    /// an id missing from Buffs.
    /// </summary>
    public static bool Stealthy(SkillDef k)
    {
        BuffDef buff;
        return k != null && k.Buff != null && Buffs.TryGetValue(k.Buff, out buff) && buff.Stealth;
    }

    // ---------------- fase 3 ----------------
    private static void BuildOptionsOnda3()
    {
        // ===== ESTADOS de stealth =====
        Buff("smokeveil", "Cortina de Pólvora (invisível, +20% de velocidade)", 3.5f,
            b => { b.Stealth = true; b.SpeedMul = 1.2f; });
        // Differs from smokeveil by the 0.5 s longer duration and Ambush 0.30.
        Buff("camo", "Camuflagem (invisível, +20% de velocidade, 1º golpe +30%)", 4f,
            b => { b.Stealth = true; b.SpeedMul = 1.2f; b.Ambush = 0.30f; });
        // Adds the two stealth states to Proto.BodyStates, as the phase-two method does for its
        // own list.
        foreach (var id in new[] { "smokeveil", "camo" }) Proto.BodyStates.Add(id);

        // Pistola — Ricochete
        O("pistol", 1, 'c', S("Ricochete", "bolt", 7f, 4f, 30f, 0f, "fx_hit_big",
            "A bala acerta o primeiro inimigo do caminho (400%, até 30 m) e quica em até 2 outros a 8 m (cada salto vale 70% do anterior).",
            null, null, 0f, 1.6f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.Bounces = 2; k.BounceRange = 8f; k.BounceFall = 0.7f; });
        // Espingarda — Tiro de Longe
        O("rifle", 1, 'b', S("Tiro de Longe", "bolt", 7f, 2.4f, 70f, 0f, "fx_hit_big",
            "Tiro num alvo só: 240% no primeiro inimigo do caminho (até 70 m), até +40% conforme a distância (cresce a partir de 20 m).",
            null, null, 0f, 1.6f, 0f, 0.8f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.RangeBonus = 0.40f; });
        // Queima-Roupa
        O("blunderbuss", 1, 'b', S("Queima-Roupa", "cone", 6f, 1.9f, 9f, 0f, "fx_muzzle_big",
            "Leque estreito (40°, 9 m): 190%, até +60% colado no alvo (cheio a 3 m ou menos).",
            null, null, 40f, 0f, 0f, 0.5f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null),
            k => { k.RangeBonus = -0.60f; });
        // Bombardeiro — Canhão de Convés
        O("bomb", 4, 'b', S("Canhão de Convés", "field", 60f, 0f, 10f, 3f, "fx_explosion",
            "ULTIMATE — monta um canhão no ponto mirado (até 10 m) por 12s: um tiro a cada 1,5s no inimigo mais próximo (até 25 m), 50% em 3 m em volta dele (8 tiros).",
            null, null, 0f, 0f, 0f, 1.3f, null, null, 0f, 0f, false, 12f, 1.5f, 0.5f, 0f, 0, null),
            k => { k.Turret = true; k.TurretRange = 25f; });
        // Sabre — Cortina de Pólvora
        O("sabre", 3, 'b', S("Cortina de Pólvora", "self", 20f, 0f, 0f, 0f, "fx_smoke",
            "Some numa nuvem de fumaça: invisível para os inimigos e 20% mais rápido por 3,5s. Atacar, usar habilidade ou levar dano revela.",
            null, "smokeveil", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
        // Arqueiro — Camuflagem
        O("bow", 3, 'b', S("Camuflagem", "self", 20f, 0f, 0f, 0f, "fx_smoke",
            "Fica invisível para os inimigos e 20% mais rápido por 4s; o primeiro golpe ao sair da camuflagem causa +30%. Atacar, usar habilidade ou levar dano revela.",
            null, "camo", 0f, 0f, 0f, 0f, null, null, 0f, 0f, false, 0f, 0f, 0f, 0f, 0, null), null);
    }

    // ===================== Opções trocáveis =====================
    // opção 0 é a habilidade original da arma; as demais vêm de Options
    public static SkillDef Option(WeaponFamily w, int slot, int opt)
    {
        // Any negative or out-of-range slot or a negative option gives null; option 0 is handled
        // before Options is checked, so a weapon with no Options rows still yields its base skill.
        if (w == null || w.Skills == null || slot < 0 || slot >= w.Skills.Length || opt < 0) return null;
        if (opt == 0) return w.Skills[slot];
        // Position 0 of an Options row is never read here, because opt 0 has already returned
        // Skills[slot].
        if (w.Options == null || slot >= w.Options.Length || opt >= w.Options[slot].Length) return null;
        return w.Options[slot][opt];
    }

    /// <summary>
    /// Returns 1 when the slot has no Options row, so callers still visit option 0; otherwise the
    /// row length, which counts position 0.
    /// </summary>
    public static int OptionSpan(WeaponFamily w, int slot)
    {
        if (w == null || w.Options == null || slot < 0 || slot >= w.Options.Length) return 1;
        return w.Options[slot].Length;
    }

    /// <summary>
    /// Option nulls are skipped, so the list can be shorter than the span but always starts with
    /// the base skill when one exists.
    /// </summary>
    public static List<SkillDef> OptionsOf(WeaponFamily w, int slot)
    {
        var list = new List<SkillDef>();
        int span = OptionSpan(w, slot);
        for (int i = 0; i < span; i++)
        {
            var skill = Option(w, slot, i);
            if (skill != null) list.Add(skill);
        }
        return list;
    }

    /// <summary>
    /// Goes over Skills.Length slots, so slots beyond the Options rows still add their base skill.
    /// </summary>
    public static List<SkillDef> AllOptions(WeaponFamily w)
    {
        var list = new List<SkillDef>();
        if (w == null || w.Skills == null) return list;
        for (int slot = 0; slot < w.Skills.Length; slot++)
            list.AddRange(OptionsOf(w, slot));
        return list;
    }

    /// <summary>
    /// Unlike AllOptions, it loops over Options.Length, starts at position 1 to leave out base
    /// skills, and drops null entries.
    /// </summary>
    public static List<SkillDef> ExtraOptions(WeaponFamily w)
    {
        var list = new List<SkillDef>();
        if (w == null || w.Options == null) return list;
        for (int slot = 0; slot < w.Options.Length; slot++)
            for (int opt = 1; opt < w.Options[slot].Length; opt++)
                if (w.Options[slot][opt] != null) list.Add(w.Options[slot][opt]);
        return list;
    }

    // escolha: 4 letras minúsculas (uma por posição) + 1 letra maiúscula da passiva
    public static string NormPick(string pick)
    {
        // Only the length is checked: any five-character string passes unchanged, and anything
        // else, including null, becomes DefaultPick.
        if (pick == null || pick.Length != 5) return DefaultPick;
        return pick;
    }

    /// <summary>
    /// Maps a lowercase letter to an option index ('a' → 0, 'c' → 2); any other character, slot 4
    /// (the passive letter) or a pick that is not five characters gives 0, the base skill.
    /// </summary>
    private static int PickIndex(string pick, int slot)
    {
        if (pick == null || pick.Length != 5 || slot < 0 || slot >= 4) return 0;
        char c = pick[slot];
        if (c < 'a' || c > 'z') return 0;
        return c - 'a';
    }

    /// <summary>
    /// Normalises first, so editing an invalid pick starts from DefaultPick; "abcdA" with pos 1 and
    /// 'c' gives "accdA", and a pos outside 0..4 returns the pick unchanged.
    /// </summary>
    public static string WithPick(string pick, int pos, char letter)
    {
        char[] chars = NormPick(pick).ToCharArray();
        if (pos >= 0 && pos < 5) chars[pos] = letter;
        return new string(chars);
    }

    /// <summary>
    /// Falls back to the base skill when the letter names a missing option or one whose Unlock is
    /// above mastery; for example, index 2 with Unlock 3 and mastery 2 gives Skills[slot].
    /// </summary>
    public static SkillDef Picked(WeaponFamily w, string pick, int mastery, int slot)
    {
        int index = PickIndex(pick, slot);
        if (index == 0) return Option(w, slot, 0);
        var skill = Option(w, slot, index);
        if (skill == null || mastery < skill.Unlock) return Option(w, slot, 0);
        return skill;
    }

    /// <summary>
    /// The array has one entry per base skill, and a null weapon gives an empty array; slots from 4
    /// on always get the base skill because PickIndex only reads positions 0..3.
    /// </summary>
    public static SkillDef[] Loadout(WeaponFamily w, string pick, int mastery)
    {
        int count = (w != null && w.Skills != null) ? w.Skills.Length : 0;
        var loadout = new SkillDef[count];
        for (int slot = 0; slot < count; slot++)
            loadout[slot] = Picked(w, pick, mastery, slot);
        return loadout;
    }

    /// <summary>
    /// The fifth character is read as an uppercase letter ('A' → 0), so a lowercase letter falls
    /// outside the array. Unlike Picked there is no fallback: a missing or locked passive gives
    /// null.
    /// </summary>
    public static PassiveDef PassiveOf(WeaponFamily w, string pick, int mastery)
    {
        if (w == null || w.Passives == null || pick == null || pick.Length != 5) return null;
        int index = pick[4] - 'A';
        if (index < 0 || index >= w.Passives.Length) return null;
        var passive = w.Passives[index];
        if (passive == null || mastery < passive.Unlock) return null;
        return passive;
    }
}
}
