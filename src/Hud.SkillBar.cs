/*
 * Draws part of the player HUD with Unity's immediate-mode GUI. DrawSkills lays out the bottom
 * bar: basic attack, weapon skills, dodge, potion and mount through a running slot index, then
 * armor abilities to the left and food and recall at fixed offsets, plus a short-lived mastery XP
 * bar. DrawTop shows a city war countdown, or hands off to DrawConquest while a war is active.
 * DrawZoneInfo renders the zone panel with network stats, and MiniDot projects world points onto
 * the minimap, clipped by InOctagon. Hover tooltips go to Ui.Tooltip, and the last assignment made
 * in a frame is the one kept.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>HUD do jogador no estilo League: barra de skills inferior-central, mini-mapa no canto e janela de chat.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Runs once per GUI pass. Every slot is redrawn from the current SelfState and
        /// WeaponSystem, so no layout survives between frames. The bar origin comes from the
        /// barX/barY fields.
        /// </summary>
        private void DrawSkills(SelfState self, PlayerController pc, float now)
        {
            WeaponSystem w = pc.Weapons;
            float x = barX, y = barY;
            int idx = 0;
            // Each call post-increments idx, so slots appear in call order at a pitch of SlotSize
            // + 12. The third call (idx 2) lands at x + 2·(SlotSize + 12).
            Rect Next() => new Rect(x + (SlotSize + 12f) * idx++, y, SlotSize, SlotSize);

            // With no weapon family, the else branch sets idx to 5, so the dodge slot still sits
            // at index 5.
            if (w.Fam != null)
            {
                int mastery = self.MasteryOf(w.Fam.Id);
                ItemDef wi = w.Item;

                // ataque básico — sem conjuração, sem custo, sem recarga (só munição no arco)
                Rect rb = Next();
                // Only the ammo label is conditional. A family with Mag > 0 shows, for example,
                // "3/10". Otherwise null is passed and no label is drawn.
                SkillSlot(rb, Art2D.ItemIcon(wi), w.Fam.Name, Binds.ShortOf("attack"), true, 0, 0, false, false, false, 0, w.Fam.Mag > 0 ? w.Ammo + "/" + w.Fam.Mag : null);
                if (rb.Contains(Ui.Mouse)) Ui.Tooltip = "<b>Ataque básico — " + w.Fam.Name + "</b>\n" + w.Fam.Role;

                // ReadyAt[k] and CdTotal[k] are indexed by the same k, so those arrays must be at
                // least as long as Fam.Skills.
                for (int k = 0; w.Fam.Skills != null && k < w.Fam.Skills.Length; k++)
                {
                    // The definition returned by w.Sk(k) wins. The family's static skill is used
                    // only when that call yields null.
                    SkillDef sk = w.Sk(k) ?? w.Fam.Skills[k];
                    Rect r = Next();
                    bool unlocked = mastery >= sk.Unlock;
                    bool casted = sk.Cast > 0f;
                    bool costs = sk.HpCost > 0f;
                    int cost = WeaponSystem.HpCostOf(sk, self);
                    // The comparison is <=, so HP exactly equal to the cost also marks the skill
                    // unusable.
                    bool noHp = costs && self.Hp <= cost;
                    // Formats with at most one decimal and forces a decimal comma: 1.5 becomes
                    // "1,5s" and 2 becomes "2s".
                    string cast = sk.Cast.ToString("0.#").Replace('.', ',') + "s";
                    // Marks the slot busy when this exact skill is being cast or channeled. The
                    // fill value passed later is Cast01 while casting, otherwise Channel01.
                    bool busy = (w.Casting && w.CastSkill == sk) || (w.Channeling && w.ChannelSkill == sk);
                    // Highlights an ultimate only when it is unlocked, off cooldown and affordable
                    // in HP.
                    bool proc = sk.Ult && unlocked && now >= w.ReadyAt[k] && !noHp;
                    // For the first three indexes, BattleMountSlot may take over the slot. Next()
                    // was already called, so the position is still used, but this skill's tags,
                    // tooltip and pick handling are skipped.
                    if (k < 3 && BattleMountSlot(r, k)) continue; // habilidade da montaria
                    // Remaining cooldown is ReadyAt minus now, which is zero or negative once
                    // ready. A locked skill gets a label such as "M10" built from its Unlock
                    // mastery.
                    SkillSlot(r, WeaponSystem.SkillIconOf(sk), sk.Name, Binds.ShortOf("skill" + (k + 1)),
                        unlocked && !noHp, w.ReadyAt[k] - now, w.CdTotal[k], sk.Ult, proc,
                        busy, w.Casting ? w.Cast01 : w.Channel01, null, unlocked ? null : "M" + sk.Unlock);
                    if (unlocked)
                    {
                        // The tag style is built once and reused. skTagR points to the same
                        // GUIStyle instance, so changing one changes both.
                        if (skTagL == null)
                        {
                            skTagL = new GUIStyle(Ui.Tiny) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow,
                                padding = new RectOffset(), margin = new RectOffset(), fontSize = 13 };
                            skTagR = skTagL;
                        }
                        // custo de vida no canto superior, conjuração no inferior: as duas aparecem antes de começar
                        if (costs) SkillTag(new Rect(r.x + 6, r.y + 6, 0, 18), false, "-" + Mathf.RoundToInt(sk.HpCost * 100f) + "% vida", noHp ? Ui.Red : new Color(1f, .55f, .5f));
                        // The cast tag is right-anchored at the top-right corner. It drops 20 px
                        // when the HP tag is also shown.
                        if (casted) SkillTag(new Rect(r.xMax - 6, r.y + (costs ? 26 : 6), 0, 18), true, cast, new Color(.7f, .88f, 1f));
                    }
                    if (r.Contains(Ui.Mouse))
                    {
                        string d = sk.Desc ?? "";
                        // When the description already states the timing, the header skips its own
                        // cast or instant note so the information isn't repeated.
                        bool timed = d.Contains("Conjuração") || d.Contains("Instantânea");
                        // For Cd 8, Cast 1.5 and a description without a timing word, the header
                        // reads "(recarga 8s • conjuração 1,5s)".
                        Ui.Tooltip = "<b>" + sk.Name + "</b>  <size=14>(recarga " + sk.Cd.ToString("0") + "s" +
                            (timed ? "" : casted ? " • conjuração " + cast : " • instantânea") + ")</size>\n" + d
                            + (costs ? "\n<color=#ff8070>Custo de vida: " + cost + " (" + Mathf.RoundToInt(sk.HpCost * 100f) + "% da vida máxima)" + (noHp ? " — vida insuficiente" : "") + "</color>" : "")
                            + (unlocked ? "" : "\n<color=#ff9080>Libera na maestria " + sk.Unlock + "</color>");
                    }
                    // Called for every skill whose slot this loop drew, after its tooltip is set.
                    SkillSlotPick(r, sk, k);
                }

                // Evaluates to 88·8 + 12·7 = 788, so the weapon title is centered at x + 394.
                float weapW = 88f * 8 + 12f * 7;
                float wcx = x + weapW / 2f;
                // The enchant suffix is added only when E > 0. With E = 2 it appends ".2", tinted
                // by ItemAura.QualityColor(2).
                string wname = "<color=#" + Hex(Amber) + ">◆</color>  " + wi.Name + (self.Weapon.E > 0 ? "  <color=#" + Hex(ItemAura.QualityColor(self.Weapon.E)) + ">." + self.Weapon.E + "</color>" : "");
                // The measured name width is capped at 520, which keeps the flanking rule lengths
                // bounded.
                float wm = Mathf.Min(520f, sWeapon.CalcSize(new GUIContent(wname)).x);
                // Each side rule is 0.42·788 − wm/2 − 16 ≈ 315 − wm/2 px long. This leaves a 16 px
                // gap on each side of the centered name.
                Ui.Fill(new Rect(wcx - weapW * .42f, y - 56f, weapW * .42f - wm / 2f - 16f, 1f), new Color(Ivory.r, Ivory.g, Ivory.b, .30f));
                Ui.Fill(new Rect(wcx + wm / 2f + 16f, y - 56f, weapW * .42f - wm / 2f - 16f, 1f), new Color(Ivory.r, Ivory.g, Ivory.b, .30f));
                Ui.Shadow(new Rect(wcx - 300f, y - 74f, 600f, 36f),
                    wname, sWeapon, Ivory);
                Rect wl = new Rect(wcx - 300f, y - 36f, 600f, 20f);
                // Q is clamped to 0..3 before indexing both quality tables, so an out-of-range
                // value can't throw here.
                Ui.Shadow(wl, "<color=#" + Hex(Ui.QualityColor[Mathf.Clamp(self.Weapon.Q, 0, 3)]) + ">" + Rules.QualityName[Mathf.Clamp(self.Weapon.Q, 0, 3)] + "</color>   •   Maestria " + mastery + "   •   Poder " + Rules.ItemPower(wi.Tier, self.Weapon.Q, mastery, GameData.SpecPower(self.Spec, wi)), sTinyC, Dim);
            }
            else idx = 5;   // família indefinida: pula as 5 skills em silêncio

            // utilidade fixa à direita
            Rect rDodge = Next();
            // The dodge cooldown ring assumes a fixed 5 s total. w.DodgeReadyAt supplies only the
            // remaining time.
            SkillSlot(rDodge, "sk_general_1", "Esquiva", Binds.ShortOf("dash"), true, w.DodgeReadyAt - now, 5f, false, false, false, 0);
            if (rDodge.Contains(Ui.Mouse)) Ui.Tooltip = "<b>Esquiva</b>\nRola e reduz o dano por um instante. Também interrompe a conjuração.";

            // poção, montaria e comida na mesma fileira, à direita das skills
            int poteCount = 0, foodCount = 0; ItemDef poteDef = null, foodDef = null;
            // A negative index means no potion. Otherwise every stack sharing that potion's Id is
            // summed, so split stacks count together.
            int pi = WeaponSystem.PotionIndex(self);
            if (pi >= 0) { poteDef = GameData.Item(self.Inv[pi].Id); foreach (var s in self.Inv) if (s.Id == self.Inv[pi].Id) poteCount += s.N; }
            // Potions are skipped here because they were counted above. Food with the "mount_fed"
            // buff is excluded, and the first other food stack supplies the icon and tooltip.
            foreach (var s in self.Inv)
            {
                var def = GameData.Item(s.Id); if (def == null || def.Kind == "potion") continue;
                if (def.Kind == "food" && def.Buff != "mount_fed") { foodCount += s.N; foodDef ??= def; }
            }
            Rect rPote = Next();
            // The potion ring uses a fixed 20 s total against w.PotionReadyAt. The slot is enabled
            // only when at least one potion exists.
            SkillSlot(rPote, poteDef != null ? Art2D.ItemIcon(poteDef) : "potion_1", "Poção", Binds.ShortOf("potion"), poteCount > 0, w.PotionReadyAt - now, 20f, false, false, false, 0, poteCount > 0 ? "x" + poteCount : null);
            if (rPote.Contains(Ui.Mouse)) Ui.Tooltip = (poteDef != null ? "<b>" + poteDef.Name + "</b>\n" + poteDef.Desc : "<b>Poção</b>\nNenhuma poção no inventário.")
                + "\nSegure " + Binds.ShortOf("potion") + " para escolher qual poção usar.";
            // C is the side-slot size shared by the food, recall and armor slots.
            const float C = 64f;
            Rect rMount = Next(); var mo = GameData.Item(self.Mount.Id);
            // The mount slot is enabled only when the equipped mount Id resolves to an item
            // definition.
            SkillSlot(rMount, mo != null ? Art2D.ItemIcon(mo) : "sk_general_2", "Montaria", Binds.ShortOf("mount"), mo != null, 0, 0, false, false, false, 0, pc.Mounted ? "montado" : null);
            if (rMount.Contains(Ui.Mouse)) Ui.Tooltip = mo != null ? "<b>" + mo.Name + "</b>\n" + mo.Desc : "<b>Montaria</b>\nNenhuma montaria equipada.";
            // Places the separator 17 px past eight slots and seven gaps. Food then sits outside
            // the Next() sequence, 17 px further right.
            float scx = x + SlotSize * 8 + 12f * 7 + 17f;
            Ui.Fill(new Rect(scx, y + 14f, 1f, 60f), new Color(Ivory.r, Ivory.g, Ivory.b, .25f));
            Rect rFood = new Rect(scx + 17f, y + 12f, C, C);
            SkillSlot(rFood, foodDef != null ? Art2D.ItemIcon(foodDef) : "food_common_1", "Comida", Binds.ShortOf("food"), foodCount > 0, 0, 0, false, false, false, 0, foodCount > 0 ? "x" + foodCount : null);

            // as 3 habilidades da armadura vestida, à esquerda das skills: cada tipo × peça
            // (peito · capacete · botas)
            Ui.Fill(new Rect(x - 17f, y + 14f, 1f, 60f), new Color(Ivory.r, Ivory.g, Ivory.b, .25f));
            // Armor slots grow leftward from the separator at x − 17. k = 0 is at x − 17 − 3·74 =
            // x − 239, and k = 2 is at x − 91.
            for (int k = 0; k < 3; k++)
            {
                // piece is used below only for its durability D, and only after ab is known to be
                // non-null.
                SkillDef ab = WeaponSystem.ArmorSkillAt(self, k, out var piece);
                Rect r = new Rect(x - 17f - (3 - k) * (C + 10f), y + 12f, C, C);
                // A piece with durability 0 or less still shows its ability, but disabled.
                bool ok = ab != null && piece.D > 0;
                // Falls back to the generic icon when no "sk_" texture exists for the ability Id.
                // With no ability, the icon is null.
                string icon = ab == null ? null : (Art2D.Tex("sk_" + ab.Id) ? "sk_" + ab.Id : "sk_general_1");
                // Silence disables all three armor slots, whatever the state of each piece.
                SkillSlot(r, icon, ab != null ? ab.Name : "Peça", Binds.ShortOf("armor" + (k + 1)), ok && !self.Silenced,
                    w.ArmorReadyAt[k] - now, w.ArmorCdTotal[k], false, false, false, 0);
                // Empty pieces get a hint naming chest, helmet or boots by k. A broken piece adds
                // a repair notice.
                if (r.Contains(Ui.Mouse)) Ui.Tooltip = ab == null ? "<b>Habilidade " + (k == 0 ? "do peitoral" : k == 1 ? "do capacete" : "das botas") + "</b>\nEquipe uma peça de armadura: cada tipo e peça tem a sua habilidade."
                                                     : "<b>" + ab.Name + "</b>  <size=14>(recarga " + ab.Cd.ToString("0") + "s)</size>\n" + ab.Desc + (piece.D <= 0 ? "\n<color=#ff9080>Peça quebrada: repare na Forja.</color>" : "");
            }

            // retorno à cidade, acima da comida
            Rect rRe = new Rect(rFood.x, rFood.y - C - 14f, C, C);
            // Recall has no cooldown ring. Its label switches to "..." while RecallFx.Active is
            // set.
            SkillSlot(rRe, "sk_general_recall", "Retorno", Binds.ShortOf("recall"), true, 0f, 0f, false, false, false, 0f, RecallFx.Active ? "..." : null);
            // The 8 s channel time is only text here. Nothing in this method enforces it.
            if (rRe.Contains(Ui.Mouse)) Ui.Tooltip = "<b>Retorno à Cidade</b>\nCanaliza por " + 8f.ToString("0")
                + " s e leva você à capital. Andar, atacar, levar dano ou apertar " + Binds.ShortOf("recall") + " de novo cancela. Não funciona com a bolsa sobrecarregada.";
            // The food tooltip is set after the recall check. The two rects don't overlap, so at
            // most one of them matches.
            if (rFood.Contains(Ui.Mouse)) Ui.Tooltip = foodDef != null ? "<b>" + foodDef.Name + "</b>\n" + foodDef.Desc : "<b>Comida</b>\nNenhuma comida no inventário.";

            // barra de maestria da arma que acabou de ganhar experiência
            if (xpId != "" && now - xpT0 < 5f)
            {
                // The loop has no break, so if several entries share the Id, the last one is used.
                MasteryEntry me = null;
                foreach (var ms in self.Mastery) if (ms.Id == xpId) me = ms;
                if (me != null)
                {
                    Rect xr = new Rect(x + 94f, Ui.H - 36f, 600f, 20f);
                    // The float cast avoids integer division: Xp 150 at a level needing 600 gives
                    // a fill of 0.25.
                    float fill = me.Xp / (float)Rules.XpToNext(me.Lv);
                    Art2D.Bar(xr, fill, "xp_fill", "<size=11>" + MasteryName(xpId) + " " + me.Lv + "  •  " + me.Xp + "/" + Rules.XpToNext(me.Lv) + "</size>");
                }
            }
        }

        /// <summary>Texto curto do status de guerra: na cidade mostra quando o titã surge;
        /// com a guerra ativa, a barra do topo fica com <see cref="DrawConquest"/>.</summary>
        private void DrawTop(SelfState self, float now)
        {
            // The zone reference is tested with Unity's object truthiness, so a destroyed zone
            // counts as absent.
            ZoneDef zd = Game.I.Zone ? Game.I.Zone.Def : null;
            WarState war = Net.I.War;
            float cx = Ui.W / 2f;
            // While a war is active, only the conquest bar is drawn and the city line is skipped.
            if (war.Active) { DrawConquest(war, cx); return; }
            if (zd != null && zd.Kind == "city")
            {
                // Shows the titan name, time until it spawns and the daily schedule, only inside a
                // zone of kind "city".
                Ui.Shadow(new Rect(cx - 450f, 12f, 900f, 20f), "Guerra da Conquista: o " + TitanName(war.Titan) + " surge em " + WarWait(war.NextIn) + "  (todo dia às " + war.Times + ")", sTinyC, new Color(Ivory.r, Ivory.g, Ivory.b, .85f));
            }
        }

        private	void DrawPartyList(SelfState self)
        {
            // lista de membros + convite pendente
            float ly = partyY;
            // Lays out one row per member, 26 px apart, starting at partyY.
            foreach (string nm in self.Party)
            {
                Ui.Shadow(new Rect(34f, ly, 300f, 24f), "<color=#" + Hex(Ui.Blue) + ">◆</color>  " + nm, sStat);
                ly += 26f;
            }
            // The invite line goes directly under the last member. An empty invite string means
            // none is pending.
            if (self.PartyInvite != "")
                Ui.Shadow(new Rect(34f, ly, 520f, 24f), "Convite de grupo de " + self.PartyInvite + " — pressione P", sStat, Amber);
        }

        /// <summary>
        /// Draws nothing when no zone is loaded.
        /// </summary>
        private void DrawZoneInfo()
        {
            ZoneDef zd = Game.I.Zone ? Game.I.Zone.Def : null;
            if (zd != null)
            {
                float bx = Ui.W - 322f;
                // The name is measured through L.T, but the raw zd.Name is drawn. The width is
                // used only for sizing.
                float nameW = sZone.CalcSize(new GUIContent(L.T(zd.Name))).x;
                // The name box is centered near bx + 165, at least 314 px wide, and widened to
                // nameW + 8. Its center moves left when needed so the box ends about 10 px from
                // the right edge.
                Ui.Shadow(new Rect(Mathf.Min(bx + 165f, Ui.W - 10f - nameW / 2f) - Mathf.Max(157f, nameW / 2f + 4f), 290f, Mathf.Max(314f, nameW + 8f), 36f), zd.Name, sZone);
                // PvP takes precedence over Safe. A zone with neither flag is labelled neutral.
                string tag = zd.Pvp ? "ZONA PvP" : zd.Safe ? "ZONA SEGURA" : "ZONA NEUTRA";
                Color tc = zd.Pvp ? new Color(1f, .42f, .36f) : zd.Safe ? Ui.FactionColor(2) : Dim;
                float tw = sCapsC.CalcSize(new GUIContent(tag)).x;
                Art2D.DrawFit(new Rect(bx + 165f - tw / 2f - 26f, 329f, 20f, 20f), zd.Pvp ? "map_pins_4" : "fx_pos_a_2");
                Ui.Shadow(new Rect(bx, 328f, 330f, 22f), tag, sCapsC, tc);
                Ui.Fill(new Rect(bx + 95f, 356f, 140f, 1f), new Color(Ivory.r, Ivory.g, Ivory.b, .22f));
                // The clock is shown only when the zone object carries a DayNight component.
                if (Game.I.Zone.GetComponent<DayNight>())
                {
                    Art2D.DrawFit(new Rect(bx + 165f - 42f, 363f, 22f, 22f), "currency_icons_4");
                    Ui.Shadow(new Rect(bx + 165f - 14f, 362f, 100f, 24f), DayNight.Clock, sStat, DayNight.IsNight ? new Color(.78f, .86f, 1f) : new Color(1f, .95f, .75f));
                }
                // smoothDeltaTime is clamped to at least 0.001 s, which avoids dividing by zero
                // and caps the readout at 1000 FPS.
                int fps = (int)(1f / Mathf.Max(.001f, Time.smoothDeltaTime));
                int ping = Mathf.RoundToInt(Net.I.PingAvg * 1000f);
                // The worst ping over the last 10 s is appended only when it exceeds the average
                // by more than 15 ms.
                int worst = Mathf.RoundToInt(Net.I.PingWorst(10f) * 1000f);
                string net = "Online " + Net.I.Online + "  •  " + ping + " ms" + (worst > ping + 15 ? " (pior " + worst + ")" : "") + "  •  " + fps + " FPS";
                // When damage stats exist for the 20 s window, two compact lines are drawn and the
                // method returns. Otherwise a single slightly taller line is drawn.
                if (Net.I.DmgStats(20f, out int dmgAvg, out int dmgPeak, out int netMs))
                {
                    // Built lazily on first use and then reused.
                    sNetSmall ??= new GUIStyle(sTinyC) { fontSize = 12 };
                    Ui.Shadow(new Rect(bx, 384f, 330f, 14f), net, sTinyC, new Color(1f, 1f, 1f, .5f));
                    Ui.Shadow(new Rect(bx, 398f, 330f, 13f), "dano " + dmgAvg + "/" + dmgPeak + " ms  •  rede " + netMs + " ms", sNetSmall, new Color(1f, 1f, 1f, .5f));
                    return;
                }
                Ui.Shadow(new Rect(bx, 390f, 330f, 16f), net, sTinyC, new Color(1f, 1f, 1f, .5f));
            }
        }

        /// <summary>
        /// A null id is looked up as an empty string. An unknown id falls back to the generic word
        /// "titã".
        /// </summary>
        internal static string TitanName(string id) => GameData.Mobs.TryGetValue(id ?? "", out MobDef mob) ? mob.Name : "titã";

        /// <summary>
        /// Times of an hour or more show hours and zero-padded minutes: 5400 s gives "1h30".
        /// Shorter waits use Ui.Mmss.
        /// </summary>
        internal static string WarWait(float s) => s >= 3600f ? (int)(s / 3600f) + "h" + ((int)(s % 3600f / 60f)).ToString("00") : Ui.Mmss(s);

        private void DrawConquest(WarState war, float cx)
        {
            string titan = TitanName(war.Titan);
            Ui.Shadow(new Rect(cx - 250f, 0f, 500f, 18f), "◇  GUERRA DA CONQUISTA  ◇", sCapsC, Amber);
            // Any phase other than 2 shows the skirmish countdown panel and returns before the
            // titan UI.
            if (war.Phase != 2)
            {
                Rect sk = new Rect(cx - 330f, 20f, 660f, 56f);
                Art2D.Panel(sk, "hud_panel", 20);
                Ui.Shadow(new Rect(sk.x, sk.y + 4f, sk.width, 26f), "ESCARAMUÇA  —  o " + titan + " surge em " + Ui.Mmss(war.Left), new GUIStyle(sCapsC) { fontSize = 18 }, Ivory);
                Ui.Shadow(new Rect(sk.x, sk.y + 31f, sk.width, 20f), "abater inimigos já vale prêmio  •  vence a facção que der mais dano no titã", sTinyC, new Color(Ivory.r, Ivory.g, Ivory.b, .8f));
                return;
            }
            Rect box = new Rect(cx - 430f, 20f, 860f, 92f);
            Art2D.Panel(box, "hud_panel", 20);
            Art2D.DrawFit(new Rect(box.x + 10f, box.y + 14f, SmallSlot, SmallSlot), "emblem_pirates");
            Art2D.DrawFit(new Rect(box.xMax - 74f, box.y + 14f, SmallSlot, SmallSlot), "emblem_elves");
            float ix = box.x + 86f, iw = box.width - 172f;
            Ui.Shadow(new Rect(ix, box.y + 4f, iw - 110f, 26f), titan.ToUpperInvariant(), new GUIStyle(sCaps) { fontSize = 18 }, new Color(1f, .62f, .45f));
            Ui.Shadow(new Rect(ix + iw - 110f, box.y + 2f, 110f, 30f), Ui.Mmss(war.Left), new GUIStyle(sScore) { fontSize = 24, alignment = TextAnchor.MiddleRight }, Ivory);

            // vida do titã
            float hp = war.TitanMax > 0 ? Mathf.Clamp01((float)war.TitanHp / war.TitanMax) : 0f;
            Rect hb = new Rect(ix, box.y + 34f, iw, 16f);
            Ui.Fill(hb, new Color(0f, 0f, 0f, .6f));
            // hp is already clamped to 0..1 and is 0 when TitanMax is not positive, so the red
            // fill never exceeds the frame.
            Ui.Fill(new Rect(hb.x, hb.y, hb.width * hp, hb.height), new Color(.82f, .18f, .12f));
            Ui.Frame(hb, new Color(1f, 1f, 1f, .25f), 1f);
            Ui.Shadow(hb, Routine.Num(war.TitanHp) + " / " + Routine.Num(war.TitanMax), sTinyC, Ivory);

            // placar de dano por facção
            float total = war.ScoreP + war.ScoreE;
            // share is the Maré Negra fraction of total damage. It defaults to an even 0.5 when
            // nobody has scored.
            float share = total > 0f ? war.ScoreP / total : .5f;
            int pct = Mathf.RoundToInt(share * 100f);
            Rect sb = new Rect(ix, box.y + 58f, iw, 24f);
            Ui.Fill(sb, new Color(0f, 0f, 0f, .6f));
            // Team colors are filled only once damage exists. The center marker below is drawn
            // regardless.
            if (total > 0f)
            {
                Ui.Fill(new Rect(sb.x, sb.y, sb.width * share, sb.height), Ui.FactionColor(1));
                Ui.Fill(new Rect(sb.x + sb.width * share, sb.y, sb.width * (1f - share), sb.height), Ui.FactionColor(2));
            }
            Ui.Fill(new Rect(sb.center.x - 1f, sb.y - 3f, 2f, sb.height + 6f), new Color(1f, 1f, 1f, .7f));
            Ui.Shadow(new Rect(sb.x + 8f, sb.y, 300f, sb.height), "MARÉ NEGRA  " + (total > 0f ? pct + "%" : "—"), new GUIStyle(sTinyC) { alignment = TextAnchor.MiddleLeft, fontSize = 15 }, Ivory);
            // The right side shows the complement: a share of 0.625 gives 63% on the left and 37%
            // here.
            Ui.Shadow(new Rect(sb.xMax - 308f, sb.y, 300f, sb.height), (total > 0f ? (100 - pct) + "%" : "—") + "  SYLVARIS", new GUIStyle(sTinyC) { alignment = TextAnchor.MiddleRight, fontSize = 15 }, Ivory);
            Ui.Shadow(new Rect(sb.x, sb.y, sb.width, sb.height), "dano no titã", sTinyC, new Color(1f, 1f, 1f, .55f));
        }

        /// <summary>
        /// Accepts points inside a square of half-size width/2 − pad whose corners are cut where dx
        /// + dy exceeds half·√2. With half 50, the point (40, 40) sums to 80 &gt; 70.7 and is
        /// rejected.
        /// </summary>
        private static bool InOctagon(Rect area, float x, float y, float pad)
        {
            float half = area.width / 2f - pad;
            float dx = Mathf.Abs(x - area.center.x);
            float dy = Mathf.Abs(y - area.center.y);
            return dx <= half && dy <= half && dx + dy <= half * 1.4142f;
        }

        private void MiniDot(Rect area, Vector2 world, Vector2 center, float span, Color c, float size, bool plain = false, string icon = null)
        {
            // span is the world distance across the map's full width. With span 200 and width 100,
            // a point 50 units east of center lands 25 px right of the map center.
            float px = area.center.x + (world.x - center.x) / span * area.width;
            // World y is subtracted because GUI y grows downward, so north appears up.
            float py = area.center.y - (world.y - center.y) / span * area.height;
            // Padding by half the dot plus 2 px keeps the whole dot inside the octagon, not just
            // its center.
            if (!InOctagon(area, px, py, size / 2f + 2f)) return;
            Rect dot = new Rect(px - size / 2f, py - size / 2f, size, size);
            // If the icon can't be drawn, the plain colored square is used instead.
            if (icon != null && Art2D.Draw(dot, icon)) return;
            Ui.Fill(dot, c);
            if (!plain) Ui.Frame(dot, new Color(0f, 0f, 0f, .6f), 1f);
        }
    }
}
