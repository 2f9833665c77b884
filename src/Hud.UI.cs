/*
 * Draws the mastery and specialization screens: a weapon specialization bar, an armor tab, and a
 * scrolling grid of refining and crafting specializations. ProgRow and CraftSpecCell draw one
 * entry each, and both add a Learn button when Rules.LearnOk allows it. Server messages for
 * specialization level-ups, learning and fame milestones become feed lines. Every 3 seconds, a
 * hint step looks for an affordable learnable entry and suggests it in the feed. The crafting list
 * is cached in craftSpecList and rebuilt when the player's faction changes.
 */
using UnityEngine;

namespace Tides {
    public sealed partial class Hud : MonoBehaviour {
        /// <summary>Barra de especialização de uma arma, com o preço do próprio tier (100 de Poder).</summary>
        float WeaponSpecLines(float x, float y, float wd, WeaponFamily w, MasteryEntry me, SelfState self) {
            string id = "s_w_" + w.Id;
            var spec = SpecEntryOf(self, id);
            // Power is computed for the weapon item at the highest tier the mastery level allows.
            // For example, tier 3 of weapon "axe" looks up "w_axe_t3".
            int tier = Rules.MaxTierFor(me.Lv);
            float power = GameData.SpecPower(self.Spec, GameData.Item("w_" + w.Id + "_t" + tier));
            var r = new Rect(x, y, wd, 22);
            // The damage bonus is (PowerMul - 1) × 100, so a multiplier of 1.12 reads as about
            // 12%.
            Ui.Bar(r, SpecPct(spec), SpecCol, "<size=13>Especialização " + spec.Lv + "  •  " + SpecXp(spec) + "  •  +" + F1(power) + " de Poder  •  Dano +" + F1((Rules.PowerMul(tier, power) - 1f) * 100) + "%</size>");
            if (r.Contains(Ui.Mouse)) Ui.Tooltip = "<b>Especialização — " + w.Name + "</b>\nSobe usando a arma, na mesma fama da maestria. Cada nível soma " + F2(Rules.SpecPower) + " de Poder a esta arma e " + F2(Rules.SpecCross) + " às outras armas da mesma árvore. 100 de Poder = um tier.\nNesta arma: " + spec.Lv + " × " + F2(Rules.SpecPower) + " + " + GameData.SpecOthers(self.Spec, id) + " × " + F2(Rules.SpecCross) + " (outras armas da árvore) = <b>+" + F1(power) + " de Poder</b>.";
            y += 26;
            // Mastery is capped at level 100, while specialization uses Rules.SpecCap.
            bool learnM = Rules.LearnOk(me.Lv, me.Xp, 100);
            bool learnS = Rules.LearnOk(spec.Lv, spec.Xp, Rules.SpecCap);
            if (learnM || learnS) {
                // Two buttons share the width, each (wd - 8) / 2, with an 8-pixel gap. The
                // returned y is where the caller continues its layout: 26 lower, plus 34 when
                // buttons are drawn.
                float bw = (wd - 8) / 2;
                if (learnM) LearnButton(new Rect(x, y, bw, 30), w.Id, false, me, self, "Maestria");
                if (learnS) LearnButton(new Rect(x + bw + 8, y, bw, 30), id, true, spec, self, "Especialização");
                y += 34;
            }
            return y;
        }

        /// <summary>Linha de um item da família: progresso e, se der, o botão de aprender.</summary>
        void ProgRow(Rect r, string id, bool spec, MasteryEntry me, SelfState self, string label, string info, Color col, string tip = null) {
            Ui.Label(new Rect(r.x, r.y, r.width * 0.56f, 22), "<size=15><b>" + label + "</b></size>", lineBody);
            Ui.Label(new Rect(r.x + r.width * 0.46f, r.y, r.width * 0.54f, 22), "<size=12><color=#aab4c4>" + info + "</color></size>", rightSmall);
            bool learn = Rules.LearnOk(me.Lv, me.Xp, spec ? Rules.SpecCap : 100);
            // The bar gives up 138 pixels so the 132-wide button and a 6-pixel gap fit beside it.
            float barW = learn ? r.width - 138 : r.width;
            Ui.Bar(new Rect(r.x, r.y + 24, barW, 18), spec ? SpecPct(me) : MasteryPct(me), col, "<size=11>Nível " + me.Lv + "  •  " + (spec ? SpecXp(me) : MasteryXp(me)) + "</size>");
            if (learn) LearnButton(new Rect(r.x + barW + 6, r.y + 19, 132, 28), id, spec, me, self);
            // The tooltip area covers the label and bar (44 high) but not the button.
            if (tip != null && new Rect(r.x, r.y, barW, 44).Contains(Ui.Mouse)) Ui.Tooltip = tip;
        }

        void DrawMasteryTab(Rect b, SelfState self) {
            // Tab 1 is armor. Any other value shows the crafting specialization tab.
            if (masteryTab == 1) { DrawArmorTab(b, self); return; }
            DrawCraftSpecTab(b, self);
        }
        void DrawArmorTab(Rect b, SelfState self) {
            var intro = new Rect(b.x, b.y, b.width, 44);
            Ui.Label(intro, "Cada tipo de armadura tem a sua <b>maestria</b> (libera os tiers) e cada peça tem a sua <b>especialização</b>: cada nível soma " + F2(Rules.SpecPower) + " de Poder à própria peça e " + F2(Rules.SpecCross) + " às outras duas do mesmo tipo. 100 de Poder = um tier (vida e armadura da peça). Com " + Mathf.RoundToInt(Rules.LearnMinPct * 100) + "% da fama do nível feita, aparece o botão <b>Aprender</b>.", Ui.Small);
            float top = b.y + 52, groupGap = 16;
            // Three columns share the width after two 16-pixel gaps.
            float gw = (b.width - groupGap * 2) / 3;
            float gh = 262;
            for (int i = 0; i < GameData.ArmorTypes.Length && i < 3; i++) {
                string type = GameData.ArmorTypes[i];
                string mid = "a_" + type;
                var armor = MasteryEntryOf(self, mid);
                // The armor-type mastery sets the tier whose item is used for each piece's power
                // below.
                int tier = Rules.MaxTierFor(armor.Lv);
                var gr = new Rect(b.x + i * (gw + groupGap), top, gw, gh);
                Ui.Fill(gr, new Color(0.08f, 0.10f, 0.15f, 0.9f));
                Ui.Frame(gr, new Color(1, 1, 1, 0.12f), 1);
                float ix = gr.x + 14, iw = gr.width - 28, iy = gr.y + 8;
                bool combatArt = Art2D.Draw(new Rect(ix, iy + 2, 24, 24), "ic_spec_combat");
                Ui.Label(new Rect(ix + (combatArt ? 30 : 0), iy, iw - (combatArt ? 30 : 0), 28), "<b>" + MasteryName(mid) + "</b>", Ui.H2);
                iy += 34;
                ProgRow(new Rect(ix, iy, iw, 46), mid, false, armor, self, "Maestria", "Tier máx. T" + tier, Ui.Gold * 0.8f);
                iy += 54;
                foreach (string slot in GameData.ArmorSlots) {
                    string sid = "s_a_" + type + "_" + slot;
                    var se = SpecEntryOf(self, sid);
                    // The item id is built as "a_<type>_<slot>_t<tier>".
                    var def = GameData.Item("a_" + type + "_" + slot + "_t" + tier);
                    float power = GameData.SpecPower(self.Spec, def);
                    ProgRow(new Rect(ix, iy, iw, 46), sid, true, se, self, GameData.SpecName(sid), "+" + F1(power) + " de Poder  •  vida +" + F1((Rules.PowerMul(tier, power) - 1f) * 100) + "%", SpecCol, "<b>Especialização — " + GameData.SpecName(sid) + "</b>\nSobe com os abates usando a peça (peito 50% da fama do abate, elmo e botas 25%).\nNesta peça: " + se.Lv + " × " + F2(Rules.SpecPower) + " + " + GameData.SpecOthers(self.Spec, sid) + " × " + F2(Rules.SpecCross) + " (outras peças do tipo) = <b>+" + F1(power) + " de Poder</b>.");
                    iy += 52;
                }
            }
            float y2 = top + gh + 16;
            Ui.Fill(new Rect(b.x, y2, b.width, 2), new Color(1, 1, 1, 0.12f));
            Ui.Label(new Rect(b.x, y2 + 6, b.width, 26), "<b>Coleta e ofícios gerais</b>", Ui.H2);
            y2 += 40;
            // Four columns with three gaps. Entries flow left to right, and rows are 56 apart.
            float gw2 = (b.width - groupGap * 3) / 4;
            for (int i = 0; i < GeneralMasteries.Length; i++) {
                string mid = GeneralMasteries[i];
                var me = MasteryEntryOf(self, mid);
                string info = mid == "g_hide" ? "Pele de feras" :
                              (mid.StartsWith("g_") ? "Coleta até T" + Rules.MaxGatherTier(me.Lv) : "Foco: " + Mathf.RoundToInt(100f * Rules.FocusCost(1000, me.Lv) / 1000f) + "% do custo");
                ProgRow(new Rect(b.x + (i % 4) * (gw2 + groupGap), y2 + (i / 4) * 56, gw2, 46), mid, false, me, self, MasteryName(mid), info, Ui.Blue * 0.8f);
            }
        }

        static bool CraftSpecVisible(string id, int faction) {
            // Weapon crafting ids drop the 4-character prefix and must name a weapon of this
            // faction. An unknown weapon hides the entry.
            if (id.StartsWith("c_w_"))
                return GameData.Weapons.TryGetValue(id.Substring(4), out var w) && w.Faction == faction;
            // Other ids drop their 2-character prefix and look up the tier-1 item. If there is no
            // such item, the entry is shown; otherwise faction use decides.
            var def = id.Length > 2 ? GameData.Item(id.Substring(2) + "_t1") : null;
            return def == null || GameData.CanUse(def, faction);
        }
        static string CraftSpecInfo(SelfState self, string id, int lv) {
            // Uses the general "crafting" mastery together with this specialization level, on a
            // base cost of 1000.
            string info = "Foco: " + Mathf.RoundToInt(100f * Rules.FocusCost(1000, self.MasteryOf("crafting"), lv) / 1000f) + "% do custo";
            if (id.StartsWith("c_") && id != "c_food" && id != "c_potion" && id != "c_mount")
                info += "  •  Obra-prima " + F2(Rules.CraftQualityChance(3, Mathf.Max(1, lv)) * 100) + "%";
            return info;
        }
        void CraftSpecCell(Rect r, string id, SelfState self) {
            var e = SpecEntryOf(self, id);
            bool learn = Rules.LearnOk(e.Lv, e.Xp, Rules.SpecCap);
            float barW = learn ? r.width - 138 : r.width;
            Ui.Label(new Rect(r.x, r.y, r.width, 22), "<size=15><b>" + GameData.SpecName(id) + "</b></size>", lineBody);
            Ui.Bar(new Rect(r.x, r.y + 24, barW, 18), SpecPct(e), SpecCol, "<size=11>Nível " + e.Lv + "  •  " + SpecXp(e) + "</size>");
            if (learn) LearnButton(new Rect(r.x + barW + 6, r.y + 19, 132, 28), id, true, e, self);
            // Material return is shown twice, without Focus and with Focus.
            Ui.Label(new Rect(r.x, r.y + 44, r.width, 17), "<size=12><color=#aab4c4>Retorno de materiais " + F1(Rules.ReturnRate(false, e.Lv) * 100) + "% (com Foco " + F1(Rules.ReturnRate(true, e.Lv) * 100) + "%)</color></size>", lineSmall);
            Ui.Label(new Rect(r.x, r.y + 60, r.width, 17), "<size=12><color=#aab4c4>" + CraftSpecInfo(self, id, e.Lv) + "</color></size>", lineSmall);
        }
        void DrawCraftSpecTab(Rect b, SelfState self) {
            // Rebuilt when the faction changes or the cached list is empty. Otherwise the filtered
            // list is reused every frame.
            if (craftSpecFac != self.Faction || craftSpecList.Count == 0) {
                craftSpecFac = self.Faction;
                craftSpecList.Clear();
                foreach (var id in GameData.SpecCraftIds) if (CraftSpecVisible(id, self.Faction)) craftSpecList.Add(id);
            }
            Ui.Label(new Rect(b.x, b.y, b.width, 44), "Fabricar e refinar sobem a <b>especialização</b> da linha do item: mais chance de qualidade, menos Foco e mais retorno de materiais. Ela também libera o tier para fabricar (T2 = " + Rules.TierMastery[2] + ", T3 = " + Rules.TierMastery[3] + ", T4 = " + Rules.TierMastery[4] + "), mesmo sem a maestria de combate. A maestria geral de <b>Fabricação</b> (aba Armaduras) continua reduzindo o Foco de tudo.", Ui.Small);
            var area = new Rect(b.x, b.y + 50, b.width, b.height - 50);
            float gw = area.width - 22, colW = (gw - 36) / 3, rowH = SlotSize;
            const float hdr = 34;
            // Ceiling division by 3, so 7 ids need 3 rows.
            int refRows = (GameData.SpecRefineIds.Count + 3 - 1) / 3, craftRows = (craftSpecList.Count + 3 - 1) / 3;
            // The content height must match the y steps below (headers, rows, 12 and 8 spacing),
            // or the scroll range cuts cells off.
            var cv = new Rect(0, 0, gw, hdr + refRows * rowH + 12 + hdr + craftRows * rowH + 8);
            // Coordinates inside the scroll view are relative to the content rect, and
            // EndScrollView below closes it.
            scrollSpec = GUI.BeginScrollView(area, scrollSpec, cv);
            float y = 0;
            bool rArt = Art2D.Draw(new Rect(0f, y + 2f, 24f, 24f), "ic_spec_refine");
            Ui.Label(new Rect(rArt ? 30 : 0, y, gw, 28), "<b>Refino</b>  <size=14><color=#9aa6b5>Serraria, Fundição, Tear e Curtume</color></size>", Ui.H2); y += hdr;
            for (int i = 0; i < GameData.SpecRefineIds.Count; i++) CraftSpecCell(new Rect((i % 3) * (colW + 18), y + (i / 3) * rowH, colW, 82), GameData.SpecRefineIds[i], self);
            y += refRows * rowH + 12;
            bool cArt = Art2D.Draw(new Rect(0f, y + 2f, 24f, 24f), "ic_spec_craft");
            Ui.Label(new Rect(cArt ? 30 : 0, y, gw, 28), "<b>Fabricação</b>  <size=14><color=#9aa6b5>armas, armaduras, capas, mochila, cozinha, alquimia e montarias</color></size>", Ui.H2); y += hdr;
            for (int i = 0; i < craftSpecList.Count; i++) CraftSpecCell(new Rect((i % 3) * (colW + 18), y + (i / 3) * rowH, colW, 82), craftSpecList[i], self);
            GUI.EndScrollView();
        }

        // ---------------- mensagens do servidor ----------------
        [HudEv("slvl")]
        void OnSpecLevel(Ev e) {
            // A null id becomes empty, so the prefix tests below still work.
            string id = e.S ?? "";
            string tipo = id.StartsWith("c_") ? "Especialização de fabricação" : id.StartsWith("r_") ? "Especialização de refino" : "Especialização";
            Feed("<size=16>" + tipo + ": " + GameData.SpecName(id) + " nível " + e.A + "</size>", new Color(0.85f, 0.7f, 1f));
            // The sound is skipped when less than 0.5 s has passed since levelT0.
            if (Time.time - levelT0 > 0.5f) Sfx.Play("level", 0.6f);
        }
        [HudEv("learn")]
        void OnLearned(Ev e) {
            // C equal to 1 names a specialization. Otherwise the id is treated as a mastery.
            Feed("<size=16>Aprendido com " + Pts(e.B) + ": " + (e.C == 1 ? GameData.SpecName(e.S) : MasteryName(e.S)) + " nível " + e.A + "</size>", Ui.Gold);
            learnArm = "";
        }
        [HudEv("fame")]
        void OnFameMark(Ev e) { Feed("Marco de Fama: +" + e.B + " Pontos de Aprendizado", Ui.Gold); Sfx.Play("chest", 0.7f); }

        [HudUpdate]
        void StepLearnHint() {
            if (Time.time < learnHintCheck) return;
            // Throttles the scan to once every 3 seconds.
            learnHintCheck = Time.time + 3f;
            var self = Net.I.Self;
            // Runs only while alive, with Learning Points available, and with no panel open.
            if (self == null || self.Dead || self.Learn <= 0 || Panel != "") return;
            string bestName = null, sig = "";
            int bestLv = -1, bestCost = 0;
            void Try(MasteryEntry me, bool spec) {
                // Keeps the affordable learnable entry with the highest level. Because the
                // comparison is strict, the first one found wins a tie, so masteries win over
                // specializations at equal level.
                if (me == null || me.Id == null || !Rules.LearnOk(me.Lv, me.Xp, spec ? Rules.SpecCap : 100)) return;
                int cost = Rules.LearnCost(me.Lv, me.Xp);
                if (cost > self.Learn || me.Lv <= bestLv) return;
                bestLv = me.Lv;
                bestCost = cost;
                bestName = spec ? "Espec. " + GameData.SpecName(me.Id) : MasteryName(me.Id);
                // The signature pairs the entry and its level, so learning a level produces a new
                // hint.
                sig = (spec ? "s:" : "m:") + me.Id + ":" + me.Lv;
            }
            foreach (var m in self.Mastery) Try(m, false);
            if (self.Spec != null) foreach (var s in self.Spec) Try(s, true);
            // A signature is never announced twice in a row, and a new one waits until 120 s after
            // the last hint.
            if (bestName == null || sig == learnHintSig || Time.time < learnHintNext) return;
            learnHintSig = sig;
            learnHintNext = Time.time + 120f;
            Feed("<size=16>Pode aprender: " + bestName + " " + bestLv + " → " + (bestLv + 1) + " (" + Pts(bestCost) + ")</size>", new Color(0.5f, 0.78f, 1f));
        }
    }
}
