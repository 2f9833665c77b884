/*
 * Automated in-game test cases run as coroutines marked with AutoCase. They drive the client
 * through QA chat commands, server messages, panel changes and simulated key presses. After each
 * step they wait, assert with Check and take named screenshots. The off-hand case equips and swaps
 * left-hand items, checks the two-handed rule and enchanting, then hands off to MaoPalco. MaoPalco
 * builds an isolated third-person stage and tears it down again. Later cases lean on state left by
 * earlier steps, such as the loadout slots saved and the pick string set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        // ================================================= mão secundária
        [AutoCase("maosecundaria")]
        IEnumerator CasoMaoSecundaria()
        {
            // Masteries for all three armour kinds and a heal are granted first, so later equips
            // are not blocked by requirements and MaxHp comparisons start from a full character.
            Qa("/mastery a_plate 60"); Qa("/mastery a_leather 60"); Qa("/mastery a_cloth 60"); Qa("/heal");
            yield return new WaitForSeconds(0.8f);
            Check(net.Self.Offhand != null && net.Self.Offhand.Empty && net.Self.Equipped("offhand").Empty,
                "mão secundária: o pirata novo (Pistola) nasce de mão secundária vazia");

            // 2D no inventário: mão secundária vazia e depois com o Escudo
            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.7f);
            yield return Shot("mao_inventario_vazia");

            // The max HP is recorded before the shield goes on; the check below needs MaxHp to
            // rise strictly, so the shield must add health for it to pass.
            int hp0 = net.Self.MaxHp;
            Qa("/give oh_shield_t2 1"); yield return EqVestir("oh_shield_t2");
            Check(net.Self.Offhand.Id == "oh_shield_t2" && net.Self.MaxHp > hp0,
                "mão secundária: equipar o Escudo da mochila (vida " + hp0 + " → " + net.Self.MaxHp + ")");
            yield return Shot("mao_inventario_escudo");
            Hud.Panel = "";
            yield return new WaitForSeconds(0.8f);

            // 1ª pessoa: o Escudo aparece na mão esquerda
            Check(Pc.Weapons.OffhandShown, "primeira pessoa: o Escudo aparece na mão esquerda");
            yield return Shot("mao_1p_escudo");

            // cada uma das mãos secundárias na mão esquerda
            foreach (string sh in new[] { "torch", "tome", "dagger" })
            {
                // The QA command takes the short family name and a tier of 4, and the code expects
                // the item id "oh_" + name + "_t4", for example "torch" gives oh_torch_t4; Until
                // is then given a 3-second limit to see that id.
                Qa("/mao " + sh + " 4");
                yield return Until(() => net.Self.Offhand.Id == "oh_" + sh + "_t4", 3f);
                yield return new WaitForSeconds(0.8f);
                Check(net.Self.Offhand.Id == "oh_" + sh + "_t4" && Pc.Weapons.OffhandShown,
                    "primeira pessoa: " + GameData.Item("oh_" + sh + "_t4").Name + " na mão esquerda");
                yield return Shot("mao_1p_" + sh);
            }
            // Each pass of the loop replaces the previous off-hand, so by the end the shield,
            // torch and tome should each be in the bag once while the dagger is still worn.
            Check(EqTem("oh_shield_t2") == 1 && EqTem("oh_torch_t4") == 1 && EqTem("oh_tome_t4") == 1,
                "trocar de mão secundária devolve a anterior para a mochila");

            // equipar arma de duas mãos desequipa a mão secundária e o servidor recusa uma nova
            Qa("/give w_rifle_t1 1"); yield return EqVestir("w_rifle_t1");
            Check(net.Self.Weapon.Id == "w_rifle_t1" && net.Self.Offhand.Empty && EqTem("oh_dagger_t4") == 1,
                "duas mãos: equipar o Mosquete manda a Adaga de Aparar para a mochila");
            // Here the equip request for the torch goes directly to the server, with its bag index
            // and slot 0, and the client does not filter it; a fixed one-second wait follows
            // instead of Until because the expected result is that nothing changes.
            net.Send("equip", null, EqInv("oh_torch_t4"), 0);
            yield return new WaitForSeconds(1f);
            Check(net.Self.Offhand.Empty && EqTem("oh_torch_t4") == 1, "duas mãos: com o Mosquete o servidor recusa a Tocha");
            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("mao_duas_maos_riscada");
            Hud.Panel = "";
            yield return new WaitForSeconds(0.8f);
            Check(!Pc.Weapons.OffhandShown, "primeira pessoa: Mosquete sem nada na mão esquerda além dele");
            yield return Shot("mao_1p_mosquete");

            // volta para a Pistola (não trazemos a Adaga de Aparar de volta)
            yield return EqVestir("w_pistol_t1"); yield return EqVestir("oh_shield_t2");
            Check(net.Self.Weapon.Id == "w_pistol_t1" && net.Self.Offhand.Id == "oh_shield_t2",
                "voltar para a Pistola e equipar o Escudo de novo");

            // Armaria encanta a mão secundária
            var arm = game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc?.Role == "armaria");
            Check(arm != null, "a capital tem Armaria");
            if (arm != null)
            {
                // Runes and rune items are granted so the enchant requests have materials to
                // spend.
                Qa("/runas 2 50"); Qa("/give rune_t2 50");
                yield return TeleportNear(arm.Pos);
                Hud.OpenNpc(arm.Npc);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("mao_armaria_encantar");
                // Up to five enchant requests go out, 0.9 s apart so the state can update, and the
                // loop stops as soon as the off-hand reports E of at least 1; an early success
                // sends no further requests.
                for (int k = 0; k < 5 && net.Self.Offhand.E < 1; k++)
                {
                    net.Send("enchant", "offhand", 0);
                    yield return new WaitForSeconds(0.9f);
                }
                Check(net.Self.Offhand.E >= 1, "Armaria: encantar a mão secundária (Escudo ." + net.Self.Offhand.E + ")");
                yield return Shot("mao_armaria_encantado");
                Hud.Panel = "";
            }

            // The third-person stage runs last, and the HUD is already closed at this point.
            yield return MaoPalco();
        }

        // Turnaround em 3ª pessoa de cada conjunto arma + mão secundária.
        IEnumerator MaoPalco()
        {
            // The HUD is hidden so the stage screenshots show only the stage camera's view; it is
            // restored at the end.
            Hud.Hide = true;
            var stage = new GameObject("Palco da mão secundária").transform;
            // Placing the stage 400 units up keeps it away from the playable world, and putting
            // every stage object on layer 11 (the floor here, the dolls and held items below) lets
            // the camera's mask of 1 << 11 render only the stage.
            stage.position = new Vector3(0f, 400f, 0f);
            Mats.Prim(PrimitiveType.Cube, stage, new Vector3(0f, -0.05f, 0f), new Vector3(14f, 0.1f, 5f), Mats.Lit(new Color(0.34f, 0.36f, 0.40f))).layer = 11;
            var cam = new GameObject("Câmera do palco").AddComponent<Camera>();
            cam.transform.SetParent(stage, false);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.22f, 0.25f, 0.30f);
            cam.fieldOfView = 26f;
            // A depth of 80 makes this camera draw after any camera with a lower depth, so its
            // image is what the screenshots capture.
            cam.nearClipPlane = 0.1f; cam.farClipPlane = 60f; cam.depth = 80f;
            cam.cullingMask = 1 << 11;
            var lz = new GameObject("Luz do palco").AddComponent<Light>();
            lz.transform.SetParent(stage, false);
            lz.type = LightType.Directional; lz.intensity = 0.9f; lz.shadows = LightShadows.None;
            lz.transform.rotation = Quaternion.LookRotation(new Vector3(0.25f, -0.35f, 1f));

            // Each pair is a weapon id and an off-hand id; the last pair uses an empty off-hand id
            // to test the long sword with no off-hand, where its built-in shield must stay hidden.
            var combos = new List<(string w, string o)>
            {
                ("w_pistol_t2", "oh_shield_t4"),
                ("w_pistol_t2", "oh_torch_t4"),
                ("w_bomb_t2", "oh_tome_t4"),
                ("w_sabre_t2", "oh_dagger_t4"),
                ("w_occult_t2", "oh_orb_t4"),
                ("w_sword_t2", "oh_shield_t2"),
                ("w_sword_t2", ""),                // Espada Longa sem mão secundária: o escudo dela some
            };
            float spacing = 1.6f;
            // The camera is pulled back until the row of dolls fits the horizontal view. With 7
            // combos, half = (7·1.6 + 0.4)/2 = 5.8; tan(13°) ≈ 0.231, so at a 16:9 aspect dist ≈
            // 5.8 / (0.231·1.778) ≈ 14.1.
            float half = (combos.Count * spacing + 0.4f) / 2f;
            float dist = half / (Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect);
            cam.transform.localPosition = new Vector3(0f, 1.17f, -dist);
            cam.transform.LookAt(stage.position + Vector3.up * 1.02f);

            var dolls = new List<GameObject>();
            int problemas = 0;
            for (int i = 0; i < combos.Count; i++)
            {
                var w = GameData.Item(combos[i].w);
                var o = GameData.Item(combos[i].o);
                // Each doll uses the male look with the default outfit on layer 11. The faction
                // comes from the weapon, and 1 is the fallback when the weapon id is unknown.
                var doll = CharacterBuilder.Build(CharacterBuilder.Parse(LookMale), CharacterBuilder.OutfitFor(""), 11, false, false, w != null ? w.Faction : 1);
                doll.transform.SetParent(stage, false);
                // Dolls are centred on the stage: with 7 combos, (i − 3)·1.6 puts them from −4.8
                // to 4.8, inside the 14-wide floor.
                doll.transform.localPosition = new Vector3((i - (combos.Count - 1) / 2f) * spacing, 0f, 0f);
                doll.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);       // o rosto olha para a câmera
                var anim = doll.GetComponent<Animator>();
                // The animator is driven with the humanoid clips for the weapon family's style
                // only when the built doll has an Animator.
                if (anim) doll.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid(Clips.StyleFor(w.Family)));
                HeldWeapon.Attach(doll, w.Family, w.Tier, 11);
                OffhandHeld.Attach(doll, combos[i].o, "0", w, 11);

                // Both searches include inactive children, so a hidden sword shield is still found
                // and its activeSelf can be compared.
                bool mostra = doll.GetComponentsInChildren<Transform>(true).Any(t => t.name == "Mão secundária");
                var escudo = doll.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Escudo");
                // For the sword family, a pass needs the sword's own "Escudo" child to be active
                // exactly when an off-hand item exists, and no separate "Mão secundária" piece;
                // for the other weapons, a pass only needs that piece to exist.
                bool certo = w.Family == "sword"
                    ? escudo != null && escudo.gameObject.activeSelf == (o != null) && !mostra     // Espada Longa: o escudo dela SÓ com Escudo equipado
                    : mostra;                                                                      // outras de uma mão: a peça da mão esquerda a certa
                if (!certo) problemas++;
                // The log line also says whether the held piece used a dedicated art asset for its
                // family and tier or the fallback model, shown as "plano B".
                Info("palco " + (i + 1) + ": " + w.Name + (o != null ? " + " + o.Name : " sem mão secundária")
                    + " → " + (certo ? "ok" : "PROBLEMA") + (mostra ? " (modelo próprio" + (Art.Has("oh_" + o.Family + "_" + o.Tier) ? ")" : ", plano B)") : ""));
                dolls.Add(doll);
            }
            Check(problemas == 0, "terceira pessoa: cada mão secundária na mão esquerda; a Espada mostra o escudo dela só com Escudo equipado (" + problemas + " com problema)");

            // The same dolls are shot from the front, then turned to face away, then turned 90°
            // for the profile, with a short wait before each screenshot.
            yield return new WaitForSeconds(1.2f); yield return Shot("mao_3p_frente");
            foreach (var d in dolls) d.transform.localRotation = Quaternion.identity;        // de costas para a câmera
            yield return new WaitForSeconds(0.6f); yield return Shot("mao_3p_costas");
            foreach (var d in dolls) d.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);   // perfil
            yield return new WaitForSeconds(0.6f); yield return Shot("mao_3p_lado_esquerdo");

            // Destroying the stage root also removes its child camera, light, floor and dolls, so
            // nothing from the stage remains in later cases.
            Destroy(stage.gameObject);
            Hud.Hide = false; yield return null;
        }

        // ================================================= conjuntos (loadouts)
        [AutoCase("conjuntos")]
        IEnumerator CasoConjuntos()
        {
            // peças para montar os conjuntos
            Qa("/mastery a_leather 60"); Qa("/mastery a_cloth 60"); Qa("/heal");
            // The gear is granted for both loadouts in one go; only the first four pieces are worn
            // now, while the musket and cloth hat wait in the bag for loadout 2.
            foreach (var id in new[] { "oh_torch_t1", "a_leather_head_t1", "a_leather_boots_t1", "cape_duel_t1", "w_rifle_t1", "a_cloth_head_t1" })
                Qa("/give " + id + " 1");
            Qa("/give potion_t1 6");
            yield return new WaitForSeconds(1f);
            foreach (var id in new[] { "oh_torch_t1", "a_leather_head_t1", "a_leather_boots_t1", "cape_duel_t1" })
                yield return EqVestir(id);

            // 2D da faixa de conjuntos no painel Inventário
            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.7f);
            yield return Shot("conjuntos_faixa_vazia");
            // Without Premium the strip should have 3 slots, and a null loadout list also counts
            // as all empty.
            Check(net.Self.LoadoutMax == 3 && (net.Self.Loadouts == null || net.Self.Loadouts.All(l => l.Empty)),
                "conjuntos: sem Premium são 3 botões e todos começam vazios");

            // o menu de um botão vazio traz o Salvar
            Hud.LoadoutMenuForTest(0);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("conjuntos_menu_salvar");

            // salva o primeiro conjunto
            net.Send("lo_save", null, 0, 0, "Caçada", "potion_t1:5");
            Hud.LoadoutMenuForTest(-1);
            UnityEngine.GUIUtility.keyboardControl = 0;   // tira o foco do campo de texto
            yield return Until(() => net.Self.Loadouts != null && net.Self.Loadouts.Count >= 1 && !net.Self.Loadouts[0].Empty, 4f);
            // If the list came back empty, a blank Loadout stands in so the following Check fails
            // cleanly instead of indexing out of range.
            var lo = net.Self.Loadouts.Count > 0 ? net.Self.Loadouts[0] : new Loadout();
            // Six worn slots are expected, including the off-hand, with "pistol" as the skill
            // weapon family.
            Check(lo.Name == "Caçada" && lo.Slots.Count == 6 && lo.IdOf("offhand") == "oh_torch_t1"
                  && lo.IdOf("cape") == "cape_duel_t1" && lo.PickFam == "pistol" && lo.Extra.Count == 1,
                  "conjuntos: salvar guarda as 6 peças vestidas (com a mão secundária), a arma das habilidades e as poções (" + lo.Slots.Count + " peças)");

            // veste o conjunto 2: Mosquete (duas mãos)
            yield return EqVestir("w_rifle_t1");
            yield return EqVestir("a_cloth_head_t1");
            Check(net.Self.Offhand.Empty && EqTem("oh_torch_t1") == 1, "conjuntos: o Mosquete manda a Tocha para a mochila");
            // Slot index 1 is saved with an empty extra list; because the musket is two-handed,
            // its off-hand entry should be the empty string.
            net.Send("lo_save", null, 1, 0, "Mosquete", "");
            yield return Until(() => net.Self.Loadouts.Count >= 2 && !net.Self.Loadouts[1].Empty, 4f);
            Check(net.Self.Loadouts.Count >= 2 && net.Self.Loadouts[1].IdOf("weapon") == "w_rifle_t1"
                  && net.Self.Loadouts[1].IdOf("offhand") == "", "conjuntos: o segundo (duas mãos) não guarda mão secundária");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("conjuntos_dois_salvos");

            // fecha o painel e aperta as teclas dos conjuntos 1 e 2
            Hud.Panel = ""; UnityEngine.GUIUtility.keyboardControl = 0;
            yield return new WaitForSeconds(0.6f);
            // The key press for loadout 1 is simulated; the test then waits until both the pistol
            // and the torch are worn before checking the head piece as well.
            Keys.TestPress = "loadout1";
            yield return Until(() => net.Self.Weapon.Id == "w_pistol_t1" && net.Self.Offhand.Id == "oh_torch_t1", 4f);
            yield return new WaitForSeconds(0.8f);
            Check(net.Self.Weapon.Id == "w_pistol_t1" && net.Self.Offhand.Id == "oh_torch_t1" && net.Self.Head.Id == "a_leather_head_t1",
                "conjuntos: F1 veste o conjunto 1 (Pistola + Tocha + couro)");
            yield return Shot("conjuntos_f1_vestido");
            // Loadout 2 must also undo loadout 1's off-hand, so the torch is expected back in the
            // bag.
            Keys.TestPress = "loadout2";
            yield return Until(() => net.Self.Weapon.Id == "w_rifle_t1", 4f);
            yield return new WaitForSeconds(0.8f);
            Check(net.Self.Weapon.Id == "w_rifle_t1" && net.Self.Offhand.Empty && net.Self.Head.Id == "a_cloth_head_t1" && EqTem("oh_torch_t1") == 1,
                  "conjuntos: F2 veste o conjunto 2 (Mosquete; a Tocha volta para a mochila)");
            yield return Shot("conjuntos_f2_vestido");
            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("conjuntos_f2_inventario");

            // sem a capa do conjunto 1: o F1 veste o resto e lista o que faltou; Comprar leva ao Mercado já na capa
            int capa = EqInv("cape_duel_t1");
            if (capa < 0)
            {
                // a capa ainda está vestida: tira e espera ela chegar à mochila antes de descartá-la
                net.Send("unequip", "cape", 0); yield return Until(() => EqInv("cape_duel_t1") >= 0, 3f); capa = EqInv("cape_duel_t1");
            }
            if (capa >= 0) net.Send("trash", "cape_duel_t1", capa);
            // Both bag and worn slot are polled, so the cape is truly gone before loadout 1 is
            // requested.
            yield return Until(() => EqTem("cape_duel_t1") == 0 && net.Self.Cape.Id != "cape_duel_t1", 3f);
            yield return new WaitForSeconds(0.6f);
            // Loadout 1 is equipped by message instead of the key, and the missing-item count
            // should settle at exactly 1 (the cape) while the rest, such as the pistol, still goes
            // on.
            net.Send("lo_equip", null, 0);
            yield return Until(() => Hud.LoadoutMissingForTest > 0, 4f);
            yield return new WaitForSeconds(0.5f);
            Check(Hud.LoadoutMissingForTest == 1 && net.Self.Weapon.Id == "w_pistol_t1",
                "conjuntos: sem a capa, veste o resto e lista o que faltou (" + Hud.LoadoutMissingForTest + " item)");
            yield return Shot("conjuntos_faltou_comprar");
            // The Buy action for missing entry 0 should switch the panel to "market".
            Hud.BuyMissingForTest(0);
            yield return new WaitForSeconds(1.2f);
            Check(Hud.Panel == "market", "conjuntos: Comprar abre o Comércio Global já filtrado no item que faltou");
            yield return Shot("conjuntos_comprar_no_mercado");

            // o menu de um botão salvo mostra o Renomear e o Apagar
            Hud.ShowPanel("inv", 0);
            Hud.LoadoutMenuForTest(1);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("conjuntos_menu_renomear_apagar");
            net.Send("lo_save", null, 1, 1, "Longe", null);           // renomear = mandar o nome com o MODO sem itens
            yield return Until(() => net.Self.Loadouts.Count >= 2 && net.Self.Loadouts[1].Name == "Longe", 4f);
            Check(net.Self.Loadouts.Count >= 2 && net.Self.Loadouts[1].Name == "Longe" && net.Self.Loadouts[1].IdOf("weapon") == "w_rifle_t1",
                  "conjuntos: renomear troca só o nome");
            // After the rename, the delete message clears slot index 1, and the slot then counts
            // as cleared either when it reads Empty or when the list has shrunk below two.
            net.Send("lo_del", null, 1);
            Hud.LoadoutMenuForTest(-1);
            yield return Until(() => net.Self.Loadouts.Count < 2 || net.Self.Loadouts[1].Empty, 4f);
            Check(net.Self.Loadouts.Count < 2 || net.Self.Loadouts[1].Empty, "conjuntos: apagar esvazia o botão");

            // com o Premium a faixa ganha 5 botões novos (8 no total)
            Qa("/premium 30");
            yield return Until(() => net.Self.LoadoutMax == 8, 4f);
            yield return new WaitForSeconds(0.5f);
            Check(net.Self.LoadoutMax == 8, "conjuntos: com Premium são 8 botões");
            yield return Shot("conjuntos_premium_8");
            Qa("/premium 0");
            yield return new WaitForSeconds(0.6f);
            UnityEngine.GUIUtility.keyboardControl = 0;
            Hud.Panel = "";
        }

        // ================================================= configuração de habilidades
        [AutoCase("escolhas")]
        IEnumerator CasoEscolhas()
        {
            // Faction 2 tests the frost weapon and every other faction the boardaxe, and any
            // prerequisite mastery listed in Req is granted before the weapon's own.
            string fam = net.Self.Faction == 2 ? "frost" : "boardaxe";
            var wf = GameData.Weapons[fam];
            if (wf.Req != null) Qa("/mastery " + wf.Req + " 60");
            Qa("/mastery " + fam + " 60");
            Qa("/give w_" + fam + "_t2 1");
            yield return new WaitForSeconds(1f);
            // The weapon is equipped by its bag index only if the grant arrived; otherwise the
            // wait below times out and the case ends.
            int inv = net.Self.Inv.FindIndex(s => s.Id == "w_" + fam + "_t2");
            if (inv >= 0) net.Send("equip", null, inv, 0);
            yield return Until(() => Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, 5f);
            Check(Pc.Weapons.Fam != null && Pc.Weapons.Fam.Id == fam, "escolhas: " + wf.Name + " equipada para o teste");
            // The case stops here because every later step reads wf.Skills and the picked slots of
            // this family.
            if (Pc.Weapons.Fam == null || Pc.Weapons.Fam.Id != fam) yield break;

            // 1) padrão: as 4 habilidades de sempre
            net.Send("pick", fam, 0, 0, "aaaa-");
            yield return new WaitForSeconds(1.2f);
            Check(Pc.Weapons.Loadout.Length == 4 && Pc.Weapons.Sk(0) == wf.Skills[0] && Pc.Weapons.Sk(2) == wf.Skills[2],
                  "escolhas: sem escolher nada a barra usa as 4 habilidades de sempre");

            // 2) o menu da arma; troca a tecla 1 e depois a 3 pela opção b
            Hud.DebugMasterySelect(fam);
            Hud.Panel = "mastery";
            yield return new WaitForSeconds(0.8f);
            yield return Shot("escolhas_editor_padrao");
            var k1 = GameData.Option(wf, 0, 1);
            var k3 = GameData.Option(wf, 2, 1);
            // WithPick sets one key's letter: key 0 to 'b' gives the option Option(wf, 0, 1) that
            // the test expects; then keys 0 and 2 set to 'b' should produce "baba-", as the
            // SelfState check confirms.
            net.Send("pick", fam, 0, 0, GameData.WithPick("", 0, 'b'));
            yield return Until(() => Pc.Weapons.Sk(0) == k1, 4f);
            Check(Pc.Weapons.Sk(0) == k1, "escolhas: a tecla 1 passou a ser " + k1.Name + " depois do pick");
            yield return new WaitForSeconds(1.1f);
            net.Send("pick", fam, 0, 0, GameData.WithPick(GameData.WithPick("", 0, 'b'), 2, 'b'));
            yield return Until(() => Pc.Weapons.Sk(2) == k3, 4f);
            Check(Pc.Weapons.Sk(2) == k3, "escolhas: a tecla 3 passou a ser " + k3.Name + " depois do pick");
            Check(WeaponSystem.PickOf(net.Self, fam) == "baba-", "escolhas: o SelfState traz a configuração escolhida (" + WeaponSystem.PickOf(net.Self, fam) + ")");
            // The new option needs either a loaded texture for its icon or the reserve icon.
            Check(WeaponSystem.SkillIconOf(k1) != null && (Art2D.Tex(WeaponSystem.SkillIconOf(k1)) || WeaponSystem.IconReserve(k1)),
                  "escolhas: a opção nova tem ícone próprio ou o ícone reserva (nunca quadro vazio)");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("escolhas_editor_trocado");

            // 3) a barra na tela mostra o que ficou depois do pick
            Hud.Panel = ""; yield return new WaitForSeconds(0.4f);
            yield return Shot("escolhas_barra_trocada");

            // 4) o leque de opções da tecla 2
            Hud.DebugPickFan(1);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("escolhas_leque_tecla2");
            Hud.DebugPickFan(-1);
            // Cooldown behaviour is tested only outside a city zone, or when no zone is loaded,
            // since in a city swapping skills sets no cooldown.
            if (!Game.I.Zone || Game.I.Zone.Def.Kind != "city")
            {
                // 5) usa as teclas 1 e 3 e vê as duas em recarga
                Pc.Weapons.FireRequest = "1";
                yield return new WaitForSeconds(k1.Cast + 0.8f);
                Check(Pc.Weapons.ReadyAt[0] > Time.time, "escolhas: " + k1.Name + " (tecla 1) entrou em recarga ao ser usada");
                Pc.Weapons.FireRequest = "3";
                yield return new WaitForSeconds(k3.Cast + 0.8f);
                Check(Pc.Weapons.ReadyAt[2] > Time.time, "escolhas: " + k3.Name + " (tecla 3) entrou em recarga ao ser usada");
                yield return Shot("escolhas_barra_em_recarga");
                // 6) espera o tempo de combate da troca e volta ao Padrão
                yield return new WaitForSeconds(Rules.PickCombatSec + 0.5f);
                float left1 = Pc.Weapons.ReadyAt[0] - Time.time;
                net.Send("pick", fam, 0, 0, "aaaa-");
                yield return Until(() => Pc.Weapons.Sk(0) == wf.Skills[0], 4f);
                Check(Pc.Weapons.Sk(0) == wf.Skills[0], "escolhas: Padrão volta às 4 habilidades de sempre");
                // Only where PickFree says swaps are not free does the incoming default skill need
                // to start with more than half of its Cd remaining.
                if (!GameData.PickFree(Game.I.Zone ? Game.I.Zone.Def : null))
                    Check(Pc.Weapons.ReadyAt[0] > Time.time + wf.Skills[0].Cd * 0.5f, "escolhas: fora da cidade a habilidade que entra começa em recarga cheia (antes a tecla tinha " + left1.ToString("0.0") + " s)");
                yield return Shot("escolhas_barra_padrao_recarga");
            }
            else   // na cidade a troca não põe recarga
            {
                net.Send("pick", fam, 0, 0, "aaaa-");
                yield return Until(() => Pc.Weapons.Sk(0) == wf.Skills[0], 4f);
                Check(Pc.Weapons.Sk(0) == wf.Skills[0] && Pc.Weapons.ReadyAt[0] <= Time.time, "escolhas: na cidade a troca não põe recarga");
            }

            // 7) configuração inválida é recusada pelo servidor (Z não existe na família)
            net.Send("pick", fam, 0, 0, "zzzz-");
            yield return new WaitForSeconds(0.8f);
            Check(GameData.NormPick(WeaponSystem.PickOf(net.Self, fam)) == "aaaa-", "escolhas: configuração inválida é recusada pelo servidor");
        }
    }
}
