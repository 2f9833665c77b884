/*
 * Draws the black-market panel, where the player sells whole weapons and armour to a buyer whose
 * list and prices come from the server, and keeps that panel's supporting state between frames.
 * StepBlack runs on every HUD update: it sends "bm_view" with 0 once the panel is no longer shown,
 * and rebuilds bmSeen, the base-price map that BlackWantedText reads for tooltips. DrawBlack asks
 * for the list with "bm_view" 1 on each open, and again until a version arrives. It filters rows
 * by the two toggles, keeps bmSel on a visible row, and lists matching backpack stacks behind a
 * two-click sell that sends "bm_sell". OnBlackSold reacts to the server's sale event, and
 * StepBlackStall places a stall model behind the zone's black-market NPC when the loaded zone
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class Hud
    {
        // === MERCADO NEGRO: o Contrabandista compra armas e armaduras ===
        public void BlackForTest(bool mine, bool craft, string sel = "") { bmOnlyMine = mine; bmOnlyCraft = craft; bmSel = sel ?? ""; }

        /// <summary>Entradas "id|afixo": a mesma arma com afixo diferente é outra linha da lista.</summary>
        private static string RowKey(BlackRow r) => r.Id + "|" + r.E;

        /// <summary>Índices dos stacks na mochila que batem com a linha (id + afixo), com durabilidade íntegra.</summary>
        private static List<int> BlackStacks(SelfState self, BlackRow r)
        {
            // Collects every backpack slot index whose Id and E both equal the row's and whose D
            // is at least 100. The list is empty when nothing qualifies, and its entries feed the
            // "mine" filter, the "você tem" count and the sell list.
            var l = new List<int>();
            for (int i = 0; i < self.Inv.Count; i++)
                if (self.Inv[i].Id == r.Id && self.Inv[i].E == r.E && self.Inv[i].D >= 100) l.Add(i);
            return l;
        }

        /// <summary>Dá para fabricar este item agora? Mesma porta da fabricação: a meta de maestria da família tem que alcançar o tier.</summary>
        private static bool CanCraftTier(SelfState self, ItemDef d)
        {
            if (d == null || !GameData.Recipes.ContainsKey(d.Id)) return false;
            // Weapons use their Family and armour prefixes it with "a_" (an armour of family "x"
            // checks mastery "a_x"). Any other kind gives null, and the next line then counts it
            // as craftable as long as a recipe exists.
            string fam = d.Kind == "weapon" ? d.Family : d.Kind == "armor" ? "a_" + d.Family : null;
            // The maximum tier allowed by the family's mastery must reach the item's tier: if
            // MaxTierFor returns 3, tier 3 passes and tier 4 fails.
            return fam == null || Rules.MaxTierFor(self.MasteryOf(fam)) >= d.Tier;
        }

        /// <summary>Linha de tooltip: o preço-base que o Contrabandista paga pelo item (da última lista recebida).</summary>
        private static string BlackWantedText(string itemId)
        {
            // An empty string for an unknown or null id lets tooltip code append the result
            // unconditionally.
            if (itemId == null || !bmSeen.TryGetValue(itemId, out int p)) return "";
            return "\n<color=#c9a0ff><b>Procurado no Mercado Negro:</b> " + Num(p) + " de prata (Normal)</color>";
        }

        [HudUpdate]
        void StepBlack()
        {
            // bmOpenSent records that the server was told the panel is open, so leaving it sends
            // the close message once and clears the flag; the next DrawBlack then announces the
            // open again.
            if (bmOpenSent && Panel != "negro")
            {
                bmOpenSent = false;
                Net.I.Send("bm_view", null, 0); // fechou a aba: avisa o servidor
            }
            // The price map is only replaced when a list with a nonzero version and rows is
            // present, so tooltips keep the last prices otherwise.
            var b = Net.I.Self?.Black;
            if (b != null && b.Ver != 0 && b.Rows != null)
            {
                bmSeen.Clear();
                // Only rows with E equal to 0 record a price, so a row with another E never
                // overwrites the plain item's price; if several such rows share an Id, the last
                // one wins.
                foreach (var r in b.Rows) if (r.E == 0) bmSeen[r.Id] = r.Price; // último preço-base visto na lista
            }
        }

        [HudPanel("negro", "Mercado Negro")]
        void DrawBlack(Rect c)
        {
            var net = Net.I; var self = net.Self; var b = self.Black;
            float ui = Time.unscaledTime;
            bool freshFrame = Time.frameCount - bmFrame > 3; // a aba acabou de (re)abrir
            // Stored after the comparison so the next frame can measure the gap: drawn at frame
            // 100 and again at 105 gives 5 > 3, a fresh open, while consecutive frames give 1.
            bmFrame = Time.frameCount;
            // Pede a lista na abertura (ou reabertura) e, enquanto ela não chega, de novo a cada 3 s
            if (freshFrame || !bmOpenSent || (b.Ver == 0 && ui - bmAsked > 3f)) { bmAsked = ui; bmOpenSent = true; net.Send("bm_view", null, 1); }
            if (Time.unscaledTime - saqueArmedAt > 4f) saqueArmed = ""; // a confirmação de uma venda vale 4 s, como no resto da janela
            if (!Art2D.DrawFit(new Rect(c.x, c.y - 4, 40, 40), "ic_black_market")) // ícone do Mercado Negro; texto "☠" é o fallback
                Ui.Label(new Rect(c.x, c.y - 2, 44, 40), "<size=22><b>☠</b></size>", Ui.Center);
            Ui.Label(new Rect(c.x + 48, c.y, c.width - 48, 30), "<b>O Contrabandista compra</b>  <size=15><color=#bbbbbb>armas e armaduras inteiras, pelo preço de agora. Quanto mais procurado, mais ele paga; cada venda esfria o preço.</color></size>", Ui.Body);
            // Until a list version arrives, only the header and a loading line are drawn, and the
            // method returns before touching Rows.
            if (b.Ver == 0) { Ui.Label(new Rect(c.x, c.y + 50f, 600, 30), "Abrindo a lista...", Ui.Body); return; }
            Ui.Label(new Rect(c.x + 48, c.y + 30f, c.width - 48, 24), "<size=14><color=#9aa6b5>É dele que saem as armas e armaduras dos baús e dos monstros. Sem estoque, o saque ainda cria o item em " + b.Fallback + "% das vezes.</color>" + (b.AtNpc ? "" : "  <color=#ffd27a>Chegue perto do Contrabandista para vender.</color>") + "</size>", MkMid);

            float y = c.y + 60f;
            if (Ui.Button(new Rect(c.x, y, 300, 40), "<size=15>" + (bmOnlyMine ? "☑" : "☐") + " Só o que tenho na mochila</size>", bmOnlyMine)) bmOnlyMine = !bmOnlyMine;
            if (Ui.Button(new Rect(c.x + 310, y, 280, 40), "<size=15>" + (bmOnlyCraft ? "☑" : "☐") + " Só o que sei fabricar</size>", bmOnlyCraft)) bmOnlyCraft = !bmOnlyCraft;
            // Rows whose Id has no item definition are dropped, and the two filters combine with
            // AND. The counter beside it compares this count with the unfiltered total.
            var rows = b.Rows.Where(r => GameData.Item(r.Id) != null && (!bmOnlyMine || BlackStacks(self, r).Count > 0) && (!bmOnlyCraft || CanCraftTier(self, GameData.Item(r.Id)))).ToList();
            Ui.Label(new Rect(c.x + 604, y, c.width - 604, 40), "<size=14><color=#bbbbbb>" + rows.Count + " de " + b.Rows.Count + " itens procurados</color></size>", MkMid);

            const float rowH = 62f;
            // The list viewport is a fixed 760 px wide; the detail column starts 24 px to its
            // right.
            var vp = new Rect(c.x, y + 50f, 760f, c.yMax - (y + 50f));
            if (rows.Count == 0)
            {
                Ui.Label(new Rect(c.x, vp.y + 10, 760, 90), b.Rows.Count == 0 ? "Ninguém procura nada agora.\n<size=15><color=#bbbbbb>A procura nasce quando monstros e baús sorteiam equipamento.</color></size>" : "Nenhum item procurado com esses filtros.", Ui.Body);
            }
            if (rows.Count > 0 && !rows.Any(r => RowKey(r) == bmSel)) bmSel = RowKey(rows[0]); // sem seleção (ou a que o filtro escondeu): abre na primeira
            // Content height is at least the viewport height, otherwise rows × 62: ten rows need
            // 620 px.
            bmScroll = GUI.BeginScrollView(vp, bmScroll, new Rect(0, 0, vp.width - 24, Mathf.Max(vp.height, rows.Count * rowH)));
            for (int i = 0; i < rows.Count; i++)
            {
                BlackRow r = rows[i];
                ItemDef d = GameData.Item(r.Id);
                Rect row = new Rect(0, i * rowH, vp.width - 24, rowH - 4);
                bool sel = RowKey(r) == bmSel;
                // Row positions come from the index, so skipping off-screen rows leaves the layout
                // of the rest unchanged; their click buttons are not drawn either.
                if (row.yMax < bmScroll.y || row.y > bmScroll.y + vp.height) continue; // fora da janela do scroll
                Ui.Fill(row, sel ? new Color(0.62f, 0.45f, 0.95f, 0.22f) : new Color(1f, 1f, 1f, row.Contains(Ui.Mouse) ? 0.1f : i % 2 == 0 ? 0.04f : 0));
                Ui.ItemSlot(new Rect(row.x + 4, row.y + 3, 52, 52), new ItemStack(r.Id, 1, 0) { E = r.E }, false);
                int have = BlackStacks(self, r).Count;
                // Tier is clamped to 0..6 before indexing TierColor.
                Ui.Label(new Rect(row.x + 66, row.y + 4, 400, 28), "<size=16><color=#" + Hex(Ui.TierColor[Mathf.Clamp(d.Tier, 0, 6)]) + ">" + d.Name + "</color>"
                    + (r.E > 0 ? " <b>." + r.E + "</b>" : "") + "</size>", MkMid);
                Ui.Label(new Rect(row.x + 66, row.y + 32, 400, 24), "<size=13><color=#9aa6b5>quer " + r.Want + (have > 0 ? "  •  <color=#9be29b>você tem " + have + "</color>" : "") + "</color></size>", MkMid);
                Ui.Label(new Rect(row.xMax - 230, row.y + 4, 220, 50), "<size=18><b><color=#ffd27a>" + Num(r.Price) + "</color></b></size>\n<size=12><color=#9aa6b5>prata (Normal)</color></size>", new GUIStyle(MkMid) { alignment = TextAnchor.MiddleRight, wordWrap = true });
                // Selecting a row also clears any pending sell confirmation, so an armed sell
                // never carries over to another row.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { bmSel = RowKey(r); saqueArmed = ""; Sfx.Play("pick", 0.4f); } // hover/hit do GUI (sem fundo nem texto)
            }
            GUI.EndScrollView();

            // --- Detalhe: os itens da mochila que atendem a linha escolhida ---
            var right = new Rect(c.x + 760f + 24f, y + 50f, c.width - 760f - 24f, c.yMax - (y + 50f));
            Ui.Fill(new Rect(right.x - 12f, right.y, 1, right.height), new Color(1, 1, 1, 0.1f));
            // Null when no row is visible, in which case the detail column stays empty.
            var sel2 = rows.FirstOrDefault(r => RowKey(r) == bmSel);
            if (sel2 == null) return;
            var d2 = GameData.Item(sel2.Id);
            Ui.Label(new Rect(right.x, right.y, right.width, 30), "<b>" + d2.Name + (sel2.E > 0 ? " ." + sel2.E : "") + "</b>", Ui.H2);
            Ui.Label(new Rect(right.x, right.y + 34f, right.width, 50), "<size=14><color=#9aa6b5>Ele quer mais " + sel2.Want + ". Paga pela qualidade: Normal " + Num(sel2.Price) + "; as melhores valem mais (como no Mercado).</color></size>", Ui.Small);
            float yy = right.y + 90f;
            var stacks = BlackStacks(self, sel2);
            if (stacks.Count == 0)
            {
                Ui.Label(new Rect(right.x, yy, right.width, 60), "<size=15>Você não tem este item inteiro na mochila." + (CanCraftTier(self, d2) ? " Você sabe fabricá-lo." : "") + "</size>", Ui.Body);
                return;
            }
            // At most the first six matching stacks get a sell button.
            foreach (int idx in stacks.Take(6))
            {
                var it = self.Inv[idx];
                int q = Mathf.Clamp(it.Q, 0, 3);
                // Quality is clamped to 0..3 and the base price is scaled by QualityValue[q]
                // relative to QualityValue[0], with the divisor held at no less than 0.01. For
                // example, if those values were 1.5 and 1, a base of 1000 would show 1500. The
                // figure is only shown; the sell message carries the item id and slot index.
                int offer = Mathf.RoundToInt(sel2.Price * Rules.QualityValue[q] / Mathf.Max(0.01f, Rules.QualityValue[0]));
                Ui.ItemSlot(new Rect(right.x, yy, 56, 56), it, false);
                // The key holds the slot index and item id, so arming one stack never arms
                // another, and a slot that now holds a different item no longer matches.
                string key = "bm" + idx + it.Id; bool armed = saqueArmed == key;
                string lbl = armed ? "Confirmar: vender por ~" + Num(offer) : "Vender " + Rules.QualityName[q] + " (~" + Num(offer) + ")";
                // The button is active only while AtNpc is set.
                if (Ui.Button(new Rect(right.x + 66, yy + 6, right.width - 70, 44), "<size=15>" + lbl + "</size>", armed, b.AtNpc))
                {
                    // The first click arms this stack and stamps the time. A second click before
                    // the 4 s reset sends "bm_sell" with the id and slot, then disarms.
                    if (!armed) { saqueArmed = key; saqueArmedAt = Time.unscaledTime; }
                    else { net.Send("bm_sell", it.Id, idx); saqueArmed = ""; Sfx.Play("chest", 0.6f); }
                }
                yy += 62f;
            }
            if (!b.AtNpc) Ui.Label(new Rect(right.x, yy + 4, right.width, 40), "<size=14><color=#ffd27a>Só vende em mãos: fale com o Contrabandista.</color></size>", Ui.Small);
        }

        [HudEv("bm")]
        void OnBlackSold(Ev e)
        {
            // The sound plays even when the item lookup fails; only the feed line is skipped then.
            Sfx.Play("coins", 0.7f, "chest");
            var d = GameData.Item(e.S);
            if (d != null) Feed("Vendido ao Contrabandista: " + d.Name + " (+" + e.A + " prata)", new Color(0.79f, 0.63f, 1f));
        }

        /// <summary>Uma barraca sombria junto ao Contrabandista, recriada só quando a zona muda.</summary>
        [HudUpdate]
        void StepBlackStall()
        {
            // With no zone object the zone name is treated as empty, which removes any stall.
            var zr = Game.I.Zone;
            var zone = zr ? (Game.I.LoadedZone ?? "") : "";
            // Nothing is done when the zone is unchanged and a stall exists, or when there is no
            // zone. A zone without a black-market NPC therefore repeats the lookup on each update.
            if (zone == blackStallZone && (blackStall || zone == "")) return;
            // The old stall is destroyed before a new one is made, so at most one exists.
            if (blackStall) Destroy(blackStall);
            blackStall = null; blackStallZone = zone;
            if (!zr || !GameData.Zones.TryGetValue(zone, out var def)) return;
            var npc = def.Npcs.FirstOrDefault(x => x.Role == "mercado_negro");
            if (npc == null) return;
            // 1,6 m atrás do NPC, com y no chão
            float a = npc.Yaw * Mathf.Deg2Rad;
            // This is the reverse of the facing direction for a yaw about Y: yaw 0 gives (0,0,-1),
            // so the stall sits at Z − 1.6; yaw 90 gives (-1,0,0).
            var dir = new Vector3(-Mathf.Sin(a), 0f, -Mathf.Cos(a));
            var p = new Vector3(npc.X, 0f, npc.Z) + dir * 1.6f;
            // Height comes from ZoneRuntime.GroundY at the stall's x and z, passing the NPC's Y
            // plus 3.
            p.y = ZoneRuntime.GroundY(p.x, p.z, npc.Y + 3f);
            // The stall is parented to the zone object and rotated to the NPC's yaw.
            blackStall = Art.Spawn("npc_stall_black", p, Quaternion.Euler(0f, npc.Yaw, 0f), zr.transform);
        }
    }
}
