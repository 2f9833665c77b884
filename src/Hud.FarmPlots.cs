/*
 * Draws several HUD views from the local player's state in Net.I.Self: the Focus bar, the Focus
 * rules on the Premium tab, the season pass track, island lot and plot panels with their
 * interaction prompts, treasure markers on a map, and the war tab with gem-cutting and the war
 * shop. Drawing and input share one path, because each Ui.Button call returns true on a press and
 * the method then sends a named request through Net.I.Send and often closes the view by clearing
 * Panel. ShowPanel sets Panel and writes one index to both LotIndex and PlotIndex. DrawLot and
 * DrawPlot read those indexes, and plots map to lots four per lot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Builds one cost line: each ingredient is green when the player holds at least the
        /// required count and red otherwise. For example, 3 needed and 2 held gives a red "3×
        /// name". Silver is added only when above zero, and the parts are joined with a bullet
        /// separator.
        /// </summary>
        static string CostText(SelfState self, List<Ingredient> ins, int silver)   // o texto do preço de uma receita
        {
            var parts = new List<string>();
            foreach (var x in ins)
            {
                int have = Count(self, x.Id);
                parts.Add($"<color=#{(have >= x.N ? "9be29b" : "ff8070")}>{x.N}× {GameData.Item(x.Id).Name}</color>");
            }
            if (silver > 0) parts.Add($"<color=#{(self.Silver >= silver ? "9be29b" : "ff8070")}>{Num(silver)} prata</color>");
            return string.Join("  •  ", parts);
        }
        /// <summary>
        /// Uses the same checks that colour CostText, so an all-green line means true. An empty
        /// ingredient list with zero silver always passes.
        /// </summary>
        static bool CanPay(SelfState self, List<Ingredient> ins, int silver) => self.Silver >= silver && ins.All(x => Count(self, x.Id) >= x.N);

        // O Foco: quanto resta; ao lado, o tempo de Premium
        void DrawFocus(SelfState self)
        {
            // The bar is hidden while the player is dead or while any panel is open, since an
            // empty Panel means no panel.
            if (self.Dead || Panel != "") return;
            bool premium = self.PremiumLeft > 0;
            var r = new Rect(34, focusY, 250, 22);
            // The float cast avoids integer division, so 2500 of 10000 gives 0.25 and not 0. A
            // FocusMax of zero shows an empty bar instead of dividing by zero.
            Ui.Bar(r, self.FocusMax > 0 ? self.Focus / (float)self.FocusMax : 0, new Color(.35f, .75f, 1f),
                   $"<size=13>Foco {Num(self.Focus)} / {Num(self.FocusMax)}</size>");
            // The Premium label sits a DragSlop gap to the right of the bar. It is gold with the
            // time left when Premium runs, and translucent white otherwise.
            Ui.Shadow(new Rect(r.xMax + DragSlop, r.y - 1, 260, 24),
                      premium ? $"<size=14><b>PREMIUM</b> {Dur(self.PremiumLeft)}</size>" : "<size=13>Sem Premium (L)</size>", Ui.Body,
                      premium ? (Color?)Ui.Gold : new Color(1, 1, 1, .45f));
        }

        // A aba Premium: o benefício (Loja -> comprar); aqui o Foco e as regras de fabricar/plantar
        void DrawPremium(Rect b)
        {
            var self = Net.I.Self;
            // The left half is drawn whatever Panel holds. The early return below keeps the Focus
            // column to the Premium tab only.
            DrawPremiumGold(new Rect(b.x, b.y, 660, b.height));   // à esquerda, o Premium em si
            if (Panel != "premium") return;   // fora da aba Premium, só a parte da esquerda
            float x = b.x + 700;
            Ui.Label(new Rect(x, b.y, 540f, TreeGap), "Foco", Ui.H1);
            // This uses the same zero-guarded fraction as DrawFocus, so a FocusMax of 0 draws an
            // empty bar.
            Ui.Bar(new Rect(x, b.y + ChatRowH, 540, 30), self.FocusMax > 0 ? self.Focus / (float)self.FocusMax : 0,
                   new Color(.35f, .75f, 1f), $"{Num(self.Focus)} / {Num(self.FocusMax)}");
            // Decimals are formatted with one place and a comma separator, so 43.5 prints as
            // "43,5". Efficiency is FocusCost applied to 1000 and divided back into a percentage:
            // if FocusCost returns 500 for the player's mastery, the text reads 50%.
            Ui.Label(new Rect(x, b.y + 96, 540, 420), "O Foco é a sua energia de ofício. Ele só regenera com Premium ativo (" + Num(10000) + " por dia).\n\n" +
                "<b>Fabricar e refinar com Foco</b>\nMarque \"Usar Foco\" na estação. Cada unidade de material gasta tem " + 43.5f.ToString("0.#").Replace('.', ',') +
                "% de chance de voltar (sem Foco: " + 15.3f.ToString("0.#").Replace('.', ',') + "%). Custo (T1–T4): " + Rules.FocusPerMat[1] + " / " + Rules.FocusPerMat[2] + " / " + Rules.FocusPerMat[3] + " / " + Rules.FocusPerMat[4] + " de Foco por refino; na fabricação de equipamento, o mesmo valor por material da receita.\n\n" +
                "<b>Agricultura com Foco</b>\nRegar um canteiro garante sementes de volta na colheita; cuidar de um animal rende +50% de produção.\n\n" +
                "<b>Eficiência</b>\nQuanto maior a maestria de Fabricação (ou de Agricultura), menos Foco cada ação custa: metade a cada 33 níveis.\n" +
                "Sua eficiência hoje: fabricação " + Mathf.RoundToInt(100f * (float)Rules.FocusCost(1000, self.MasteryOf("crafting")) / 1000) +
                "% do custo, agricultura " + Mathf.RoundToInt(100f * (float)Rules.FocusCost(1000, self.MasteryOf("farming")) / 1000) + "%.", Ui.Body);
        }

        // A aba Passe da Temporada: a trilha de prêmios, e os seus retiráveis
        void DrawPass(Rect b)
        {
            var self = Net.I.Self;
            // Each level takes 1000 points and the level is capped at 20. With PassXp 7350, lv is
            // 7 and frac is 350. From 20000 on, frac is forced to 1000 so the bar shows full
            // instead of wrapping to 0.
            int lv = Mathf.Min(20, self.PassXp / 1000);
            int frac = self.PassXp >= 20000 ? 1000 : self.PassXp % 1000;
            Ui.Label(new Rect(b.x, b.y, 700f, TreeGap), $"Temporada {1} — <color=#f2c75c><b>nível {lv} de {20}</b></color>", Ui.H1);
            // Once level 20 is reached, the point counter is replaced by a completed label.
            Ui.Bar(new Rect(b.x + 520, b.y + 6, 420, 28), frac / 1000f, Ui.Gold, lv >= 20 ? "Passe completo" : $"{Num(frac)} / {Num(1000)} pontos");
            Ui.Label(new Rect(b.x + 960f, b.y, 320f, 44f), "<size=14><color=#bbbbbb>Pontos: abater monstros, coletar, fabricar, colher, abrir baús e lutar na guerra.</color></size>", Ui.Body);
            PassChalButton(b);

            // a trilha: os prêmios, 5 por linha, os já retirados esmaecidos
            float cw = 248, ch = 150;
            const int perRow = 5;
            // Reward i belongs to level i+1 and sits at column i%5, row i/5. For example, i=7
            // lands in column 2, row 1, as level 8.
            for (int i = 0; i < GameData.PassRewards.Length; i++)
            {
                var reward = GameData.PassRewards[i];
                int lvl = i + 1;
                // A level is claimable when it is reached and its number is not in PassClaimed.
                // Claimed cards are dimmed, and claimable ones get a gold frame.
                bool reached = lv >= lvl, claimed = self.PassClaimed.Contains(lvl);
                var r = new Rect(b.x + i % perRow * (cw + 8), b.y + 60 + i / perRow * (ch + 8), cw, ch);
                Art2D.Panel(r, "hud_panel_soft", 16, claimed ? (Color?)new Color(1, 1, 1, .45f) : null);
                if (reached && !claimed) Ui.Frame(r, Ui.Gold, 2f);
                Ui.Label(new Rect(r.x + 12, r.y + 6, 120, 24), $"<b>Nível {lvl}</b>", Ui.Body);
                // o prêmio
                var slot = new Rect(r.x + 12, r.y + 36, 60, 60);
                string what;
                // "silver" and "focus" are shown as currencies with fixed icons. Any other id is
                // drawn as an item stack, and its text falls back to the raw id when no item
                // definition exists.
                if (reward.Id == "silver") { what = $"{Num(reward.N)} de prata"; Art2D.DrawFit(slot, "map_icons_c_3"); }
                else if (reward.Id == "focus") { what = $"{Num(reward.N)} de Foco"; Art2D.DrawFit(slot, "map_icons_a_4"); }
                else
                {
                    var it = GameData.Item(reward.Id);
                    what = (reward.N > 1 ? $"{reward.N}× " : "") + (it != null ? it.Name : reward.Id);
                    Ui.ItemSlot(slot, new ItemStack(reward.Id, reward.N, reward.Q));
                }
                Ui.Label(new Rect(r.x + 80, r.y + 34, cw - 90, 64), $"<size=15>{what}</size>", Ui.Body);
                var bt = new Rect(r.x + 12, r.yMax - 46, cw - 24, 38);
                // The button is enabled only for reached levels and sends the level number, not
                // the array index. The chest sound plays on the local click, before any reply.
                if (claimed) Ui.Label(bt, "<color=#9be29b>✔ Retirado</color>", Ui.Center);
                else if (Ui.Button(bt, reached ? "Retirar" : "Bloqueado", false, reached)) { Net.I.Send("pass_claim", null, lvl); Sfx.Play("chest", .6f); }
            }
        }

        // O painel de um lote de ilha comprado: plantar canteiros, usar a estação, demolir
        void DrawLot(Rect b)
        {
            var self = Net.I.Self;
            int li = LotIndex;
            // Until the lot list holds this index, the panel only shows a loading text.
            if (self.FarmLots.Count <= li) { Ui.Label(b, "Carregando...", Ui.Body); return; }
            // An id with no build definition closes the panel instead of drawing it.
            if (!GameData.FarmBuilds.TryGetValue(self.FarmLots[li], out var fb)) { Panel = ""; return; }  // a construção não existe mais
            int limit = Rules.FarmCatLimit(fb.Cat, self.FarmLevel);
            int cat = IlhaCount(self, fb.Cat);
            // Because && binds tighter than ||, the house check only applies to "casa" lots. A
            // house lot counts as busy whenever House holds anything.
            bool busy = LotBusy(self, li) || fb.Cat == "casa" && self.House.Count > 0;
            DrawLotIlha(b, li, fb);   // a ilha em si
            Ui.Label(new Rect(b.x, b.y, 800f, TreeGap), fb.Name, Ui.H1);
            Ui.Label(new Rect(b.x, b.y + 56, 760, 120), fb.Desc + "\n\n" + (fb.Plots > 0 ? "Aproxime-se de cada " + (fb.Animal ? "vaga" : "canteiro") + " e aperte F para plantar, regar e colher." : "Aproxime-se da estação e aperte F para usar."), Ui.Body);
            // Returning right after StartPlacing skips the rest of this panel for the current
            // call.
            if (Ui.Button(new Rect(b.x, b.y + 200, 300, ChatRowH), "Mudar de lugar", false)) { StartPlacing(fb.Id, li); Sfx.Play("pick"); return; }
            Ui.Label(new Rect(b.x + 320, b.y + 200, 460, ChatRowH), "<size=15><color=#bbbbbb>Abre a vista de cima da ilha. Não custa nada e leva junto o que está plantado.</color></size>", Ui.Body);
            // Demolish is disabled while the lot is busy. After sending, the panel closes without
            // waiting for a reply.
            if (Ui.Button(new Rect(b.x, b.y + 270, 300, ChatRowH), "Demolir", false, !busy)) { Net.I.Send("farm_raze", null, li); Panel = ""; }
            Ui.Label(new Rect(b.x + 320, b.y + 270, 460, ChatRowH), "<size=15><color=#bbbbbb>Devolve metade dos materiais" + (busy ? ". Colha ou retire tudo antes." : ".") + "</color></size>", Ui.Body);

            // a ilha do jogador, com os limites por categoria
            float rx = b.x + 820;
            // The island's top level, 6, is written as a literal, not read from a rule.
            Ui.Label(new Rect(rx, b.y, 440f, 34f), $"<b>Sua ilha</b> — nível {self.FarmLevel} de {6}", Ui.H2);
            Ui.Label(new Rect(rx, b.y + TreeGap, 440f, 90f),
                $"Construções: <b>{cat}</b> de {limit}.\nPara construir mais ou ampliar a ilha, fale com o <b>Mestre de Obras</b>, ao lado da chegada.", Ui.Body);
        }

        // O painel de um canteiro: a lista de sementes da mochila para plantar, ou o canteiro e seu tempo
        void DrawPlot(Rect b)
        {
            var self = Net.I.Self;
            int pi = PlotIndex;
            // Plots are grouped four per lot: plot 9 belongs to lot 2 and is shown as slot 9%4+1 =
            // 2. Both the plot list and the lot list must be long enough before indexing.
            if (pi >= self.Plots.Count || self.FarmLots.Count <= pi / 4) { Ui.Label(b, "Carregando...", Ui.Body); return; }
            var p = self.Plots[pi];
            int li = pi / 4;
            FarmBuildDef fbDef; if (!GameData.FarmBuilds.TryGetValue(self.FarmLots[li], out fbDef)) { Panel = ""; return; }
            bool animal = fbDef.Animal;  // uma vaga de ilha carrega animal, não planta
            bool prem = self.PremiumLeft > 0;
            Ui.Label(new Rect(b.x, b.y, 900f, 36f), $"{fbDef.Name} (lote {li + 1}) — {(animal ? "vaga" : "canteiro")} {pi % 4 + 1}", Ui.H1);
            // An empty Seed marks a free plot, and only then is the choice list shown.
            if (p.Seed == "")
            {
                Ui.Label(new Rect(b.x, b.y + 50f, 900f, 30f), animal ? "Escolha um filhote da mochila (compre com o Fazendeiro):" : fbDef.Herb ? "Escolha uma muda de erva da mochila (compre com o Fazendeiro):" : "Escolha uma semente da mochila (compre com o Fazendeiro):", Ui.Body);
                float y = b.y + 96f; bool any = false;
                foreach (var c in GameData.Crops.Values)
                {
                    // Only crops whose animal and herb flags both match the building are listed,
                    // and only when the player holds their seed.
                    if (c.Animal != animal || c.Herb != fbDef.Herb) continue;
                    int have = Count(self, c.Seed);
                    if (have <= 0) continue;
                    any = true;
                    Ui.ItemSlot(new Rect(b.x, y, 60, 60), new ItemStack(c.Seed, have));
                    // With Premium, plants show double yield while animals keep 1. A crop rated
                    // 2–4 thus shows 4–8 for a Premium planter.
                    int yield = !c.Animal && prem ? 2 : 1;  // yield > 1 só em canteiro com Premium
                    // With Premium, animals show half the growth time, so 3600 s becomes 1800 s.
                    // Plants keep their full time.
                    float grow = c.GrowSec / (c.Animal && prem ? 2f : 1f);  // metade do tempo só no animal (e com Premium)
                    // Crops with a Feed item show what each collection consumes. The others show
                    // the chance of getting the seed back as a rounded percentage.
                    Ui.Label(new Rect(b.x + 74, y, ChatW, 60), $"{c.Name}  <size=14><color=#bbbbbb>{Dur(grow)} • rende {c.Min * yield}–{c.Max * yield} {GameData.Item(c.Out).Name}" + (c.Feed != null ? $" • come {c.FeedN} {GameData.Item(c.Feed).Name} por coleta" : $" • semente de volta: {Mathf.RoundToInt(c.SeedBack * 100)}%") + "</color></size>", Ui.Body);
                    // The request carries the seed item id and the plot index, then the panel
                    // closes.
                    if (Ui.Button(new Rect(b.x + 740, y + 6, 200, 48), animal ? "Colocar" : "Plantar")) { Net.I.Send("plant", c.Seed, pi); Panel = ""; Sfx.Play("pick"); }
                    y += ChatRowH + 18f;
                }
                // The message names the kind the building takes: young animals, herb seedlings or
                // seeds.
                if (!any) Ui.Label(new Rect(b.x, y, 900f, 30f), $"<color=#ff9080>Você não tem {(animal ? "filhotes" : fbDef.Herb ? "mudas de erva" : "sementes")}.</color>", Ui.Body);
                return;
            }
            // o cruzamento, quando ele toma o painel
            if (DrawPlotBreed(b, pi, p)) return;
            // ocupado
            var cd = GameData.Crops[p.Seed];
            // The tier is clamped to 1..6 before indexing the FocusFarm and SeedWater tables, so
            // out-of-range tiers use the nearest end.
            int bit = Mathf.Clamp(cd.Tier, 1, 6);
            // The base Focus for the tier goes through FocusCost with farming mastery, the same
            // rule behind the percentage on the Premium tab.
            int waterCost = Rules.FocusCost(Rules.FocusFarm[bit], self.MasteryOf("farming"));  // quanto Foco o cuidado desta rodada vai gastar
            Ui.Label(new Rect(b.x, b.y + 50f, 900f, 80f), $"<b>{cd.Name}</b>\n" + (p.Ready ? "<color=#70e080>Pronto!</color>" + (cd.Feed != null ? $" Cada coleta consome {cd.FeedN} {GameData.Item(cd.Feed).Name}." : "") : "Crescendo — faltam " + FarmLeft(p.Left) + " (o tempo corre mesmo com você fora do jogo)"), Ui.Body);
            // Harvest is enabled only when the plot is ready.
            if (Ui.Button(new Rect(b.x, b.y + 150, 260, 56), cd.Animal ? "Coletar produção" : "Colher", false, p.Ready)) { Net.I.Send("harvest", null, pi); Panel = ""; }
            // For plants, the watered seed return is SeedBack plus the tier's SeedWater. For
            // example, 0.5 plus 1 prints as "1,5", next to the unwatered 50%.
            string reward = cd.Animal ? "+50% de produção na próxima coleta"
                : "garante " + (cd.SeedBack + Rules.SeedWater[bit]).ToString("0.#").Replace('.', ',') + " semente(s) de volta na colheita (sem regar: " + Mathf.RoundToInt(cd.SeedBack * 100) + "%)";
            // A plot already cared for only shows a confirmation. The offer and cost appear only
            // while it is not watered.
            if (p.Watered)
                Ui.Label(new Rect(b.x, b.y + ChatHistMax, 900f, 30f), $"<color=#7fc8ff>✔ {(cd.Animal ? "Bem cuidado" : "Regado")} com Foco: {reward}.</color>", Ui.Body);
            else
            {
                Ui.Label(new Rect(b.x + 280, b.y + 226, 720f, 60f), $"<size=15>{(cd.Animal ? "Cuidar" : "Regar")} com Foco {reward}.\nCusta <color=#{(self.Focus >= waterCost ? "7fc8ff" : "ff8070")}>{waterCost} de Foco</color> (você tem {Num(self.Focus)}).</size>", Ui.Body);
                // The button is enabled only with enough Focus, and the cost shows red otherwise.
                // The panel stays open after sending.
                if (Ui.Button(new Rect(b.x, b.y + 226, 260, ChatRowH), cd.Animal ? "Cuidar com Foco" : "Regar com Foco", false, self.Focus >= waterCost)) { Net.I.Send("water", null, pi); Sfx.Play("pick"); }
            }
        }

        // O texto de interagir com um canteiro ou uma vaga
        string PlotPrompt(int i)
        {
            var self = Net.I.Self;
            // Before the lists arrive, the prompt falls back to a generic label.
            if (i >= self.Plots.Count || self.FarmLots.Count <= i / 4) return "Canteiro";
            var p = self.Plots[i];
            // If the build id is unknown, the plot is treated as a plant bed.
            bool animal = GameData.FarmBuilds.TryGetValue(self.FarmLots[i / 4], out var fb) && fb.Animal;
            if (p.Seed == "") return animal ? "Vaga livre — colocar animal" : "Canteiro vazio — plantar";
            // Text for an occupied plot uses the crop name, plus either a ready note or the time
            // left.
            return GameData.Crops[p.Seed].Name + (p.Ready ? " — pronto para colher" : " — crescendo (" + FarmLeft(p.Left) + ")");
        }

        // O texto de interagir com uma construção da ilha
        string LotPrompt(int i)
        {
            var self = Net.I.Self;
            // An index beyond the lot list, or an unknown build, gives a generic label.
            if (self.FarmLots.Count <= i || !GameData.FarmBuilds.TryGetValue(self.FarmLots[i], out var fb)) return "Construção";
            return fb.Name + " — mover ou demolir";
        }

        // O progresso da escavação em curso (0..1), ou -1 se não há
        public float Dig01 => digT0 >= 0 ? Mathf.Clamp01((Time.time - digT0) / Rules.DigSec) : -1f;

        // O tesouro marcado, se há
        TreasureState ActiveTreasure()
        {
            // A missing Self or an empty Zone both mean no treasure, so callers only need to check
            // for null.
            var tr = Net.I.Self?.Treasure;
            return tr == null || string.IsNullOrEmpty(tr.Zone) ? null : tr;
        }
        /// <summary>
        /// The player must be in a zone, and a null LoadedZone compares as empty text.
        /// </summary>
        bool TreasureHere(TreasureState tr) => tr != null && Game.I.Zone && tr.Zone == (Game.I.LoadedZone ?? "");

        // O botão de ler um mapa do tesouro: só na zona dele, e sem outro tesouro ativo
        float TreasureMapButton(Rect r, ItemDef d)
        {
            // Reading is allowed only in the map's own zone and only when no other treasure is
            // active.
            bool here = Game.I.Zone && (Game.I.LoadedZone ?? "") == d.Zone;
            bool active = ActiveTreasure() != null;
            // The request uses the selected inventory slot, and the selection is cleared right
            // after.
            if (Ui.Button(r, "Ler mapa", false, here && !active)) { Net.I.Send("use", null, selected); selected = -1; Sfx.Play("pick"); }
            if (r.Contains(Ui.Mouse))
            {
                // The tooltip falls back to the raw zone id when the zone is not in
                // GameData.Zones.
                string zone = GameData.Zones.TryGetValue(d.Zone ?? "", out var z) ? z.Name : d.Zone;
                if (!here) Ui.Tooltip = $"Este mapa é de {zone}: leia-o lá.";
                else if (active) Ui.Tooltip = "Você já tem um tesouro para achar (M). Termine a caça ou desista dela no mapa antes de ler outro.";
            }
            // The returned x lets the caller place the next button after a DragSlop gap.
            return r.xMax + DragSlop;
        }

        // O tesouro sobre um mapa: o círculo da área e o x, quando achado
        void TreasureOnMap(Rect area, Vector2 center, float span, bool big)
        {
            // Converts world x/z into map pixels, with span world units across the area width, and
            // flips the vertical axis. For example, with width 200 and span 100, a point 10 units
            // east of center lands 20 px right of center.
            Vector2 ToMap(Vector2 w) => new Vector2(area.center.x + (w.x - center.x) / span * area.width, area.center.y - (w.y - center.y) / span * area.height);
            var tr = ActiveTreasure();
            if (!TreasureHere(tr)) return;
            var cp = ToMap(new Vector2(tr.Cx, tr.Cz));
            // The world radius uses the same scale as ToMap's horizontal axis.
            float rr = tr.R / span * area.width;
            // The dot count grows with the pixel radius within 16–72, and odd steps are skipped to
            // draw a dashed ring. For example, rr=60 gives n=30, and 15 dots are drawn.
            int n = Mathf.Clamp((int)(rr * 0.5f), 16, 72);
            for (int i = 0; i < n; i++)
            {
                if (i % 2 == 1) continue;
                float a = i * Mathf.PI * 2 / n;
                var p = cp + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                // Dots are clipped to the rectangle on the big map, and to an octagon inset by 6
                // on the small one.
                if (big ? !area.Contains(p) : !InOctagon(area, p.x, p.y, 6f)) continue;
                var d = big ? 5f : 4f;
                // A dark square is drawn first, then a gold one half a pixel in and one pixel
                // smaller, leaving a thin outline.
                Ui.Fill(new Rect(p.x - d / 2, p.y - d / 2, d, d), new Color(0, 0, 0, .55f));
                Ui.Fill(new Rect(p.x - d / 2 + .5f, p.y - d / 2 + .5f, d - 1, d - 1), TreasureGold);
            }
            // The X at the exact spot is drawn only once Spot is set, and only if it falls inside
            // the drawn area.
            if (tr.Spot)
            {
                var p = ToMap(new Vector2(tr.X, tr.Z));
                if (big ? area.Contains(p) : InOctagon(area, p.x, p.y, 6f))
                    Ui.Shadow(new Rect(p.x - 20, p.y - 16, 40, 32), $"<size={(big ? 26 : 18)}><b>✕</b></size>", Ui.Center, new Color(1, .25f, .2f));
            }
            // The small map shows only the ring and the X. The label and the give-up button belong
            // to the big map.
            if (!big) return;
            if (area.Contains(cp)) Ui.Shadow(new Rect(cp.x - 80, cp.y - 14, 160, 28), "<size=15><b>Tesouro</b></size>", Ui.Center, TreasureGold);
            var b = new Rect(area.x + DragSlop, area.y + DragSlop, 250, TreeGap);
            // Giving up sends a request with no arguments, and the tooltip states that the map is
            // not returned.
            if (Ui.Button(b, "<size=15>Desistir do tesouro</size>", false)) { Net.I.Send("tmap_drop"); Sfx.Play("pick", .5f); }
            if (b.Contains(Ui.Mouse)) Ui.Tooltip = "Apaga o tesouro marcado. O mapa não volta.";
        }
        void DrawWar(Rect b)
        {
            var w = Net.I.War;
            var self = Net.I.Self;
            int pedra = Count(self, "bloodstone");
            string tName = TitanName(w.Titan);
            // Phase 2 shows the titan fight with damage per faction, phase 1 the skirmish
            // countdown, and any other phase the wait for the next titan. A LastWinner of 0 hides
            // the previous winner.
            string status = w.Phase == 2 ? $"<color=#ff6050><b>TITÃ NO CAMPO</b></color> — {tName}, {Ui.Mmss(w.Left)} restantes\nDano no titã: Maré Negra {Routine.Num(w.ScoreP)} × {Routine.Num(w.ScoreE)} Sylvaris"
                          : w.Phase == 1 ? $"<color=#ffb040><b>ESCARAMUÇA</b></color> — o {tName} surge em {Ui.Mmss(w.Left)}\nO Estreito está aberto: abater inimigos já vale prêmio."
                          : $"Próximo titã: <b>{tName} em {WarWait(w.NextIn)}</b> (todo dia às {w.Times})" + (w.LastWinner != 0 ? "\nÚltima vencedora: " + Fac.Name(w.LastWinner) : "");
            Ui.Label(new Rect(b.x, b.y, ChatW, 70f), status, Ui.Body);
            Ui.Label(new Rect(b.x, b.y + 76f, ChatW, 250f),
                     $"<b>Guerra da Conquista</b> — todo dia às {w.Times}. Dez minutos antes abre a escaramuça no Estreito da Discórdia; na hora nasce um titã na Ponte Central (um por dia: Leviatã Glacial, Colosso Rubro, Rei do Pântano, Gorila Ancestral). <b>Vence a facção que der mais dano nele</b> até ele cair ou acabarem os 10 minutos.\n<b>Participação</b>: ferir o titã, ficar perto dele, abater inimigos e curar aliados. A cada " + 60 + " pontos cai <color=#ff6a6a>1 Pedra de Sangue</color> na hora.\n<b>Fim</b> (mínimo de " + 60 + " pontos): vitória 150 Honra, 500 prata, 3 Insígnias e 5 Pedras; derrota 50 Honra, 150 prata, 1 Insígnia e 2 Pedras. MVPs (maior dano no titã, mais abates, mais cura) levam +5 Pedras. A facção vencedora ganha a Glória (+10% de Fama e +10% prata) por 3 h. Na guerra você não perde itens ao morrer." + (!string.IsNullOrEmpty(w.Mvp) ? $"\n<size=14><color=#bbbbbb>MVPs da última: {w.Mvp}</color></size>" : ""),
                     Ui.Body);
            // The player's participation points appear only while the war is active.
            if (w.Active) Ui.Label(new Rect(b.x, b.y + 330f, 620f, 28), $"Sua participação nesta guerra: <b>{self.WarPts}</b> pontos", Ui.Body);
            // Joining is enabled only while the war is active, and the panel closes after sending.
            if (Ui.Button(new Rect(b.x, b.y + 364, 300, 56), "<size=22>Entrar na batalha</size>", false, w.Active)) { Net.I.Send("war_join"); Panel = ""; }

            // --- Lapidação ---
            var fx = new Rect(b.x, b.y + 434, 630, b.height - 434);
            Art2D.Panel(fx, "hud_panel_soft");
            Ui.Label(new Rect(fx.x + 16, fx.y + 8, 600, 28), $"<b>Lapidar equipamento</b>  <size=14>— você tem <color=#ff6a6a>{pedra} Pedras de Sangue</color></size>", Ui.Body);
            // Only these four equipped slots can be cut, and empty ones are skipped.
            string[] slots = { "weapon", "head", "chest", "boots" };
            float ly = fx.y + 42;
            foreach (var sl in slots)
            {
                var st = self.Equipped(sl);
                var dd = st != null && !st.Empty ? GameData.Item(st.Id) : null;
                if (dd == null) continue;
                Ui.ItemSlot(new Rect(fx.x + 16, ly, 46, 46), st);
                // Quality 3 or above is shown as finished. Below that, the cost is for quality
                // Q+1, and QualityName is read at both Q and Q+1.
                if (st.Q >= 3) Ui.Label(new Rect(fx.x + 72, ly, 540, 46), $"<size=15>{dd.Name} — <color=#f2c75c>Obra-prima</color></size>", Ui.Body);
                else
                {
                    int cost = Rules.BloodCost(dd.Tier, st.Q + 1);
                    Ui.Label(new Rect(fx.x + 72, ly, 380, 46), $"<size=15>{dd.Name}\n{Rules.QualityName[st.Q]} → <b>{Rules.QualityName[st.Q + 1]}</b>  •  <color=#{(pedra >= cost ? "9be29b" : "ff8070")}>{cost} Pedras</color></size>", Ui.Body);
                    // The request sends the slot name, not the item id. The button is enabled only
                    // with enough stones.
                    if (Ui.Button(new Rect(fx.xMax - 166, ly + 3, 150, TreeGap), "Lapidar", false, pedra >= cost)) Net.I.Send("blood_forge", sl);
                }
                ly += ChatRowH;
                // The list stops when the next row would leave the panel's lower edge.
                if (ly > fx.yMax - 50) break;
            }

            // --- Loja de Guerra ---
            var sx = new Rect(b.x + 680, b.y, 580f, 30f);
            Ui.Label(sx, $"<b>Loja de Guerra</b> — {self.Honor} Honra, {Count(self, "war_token")} Insígnias, {pedra} Pedras", Ui.H2);
            float y = b.y + 44f;
            foreach (var o in GameData.HonorShop)
            {
                // Faction 0 marks offers shown to every faction.
                if (o.Faction != 0 && o.Faction != self.Faction) continue;   // a vitrine da sua facção
                if (!GameData.HonorOpen(o)) continue;   // só as ofertas abertas
                var d = GameData.Item(o.Id); if (d == null) continue;
                Ui.ItemSlot(new Rect(b.x + 680, y, ChatRowH, ChatRowH), new ItemStack(o.Id, 1));
                var cost = new List<string>();
                if (o.Honor > 0) cost.Add($"{o.Honor} Honra");
                if (o.Tokens > 0) cost.Add($"{o.Tokens} Insígnias");
                if (o.Blood > 0) cost.Add($"<color=#ff6a6a>{o.Blood} Pedras de Sangue</color>");
                Ui.Label(new Rect(b.x + 744, y, 330, ChatRowH), $"{d.Name}\n<size=14><color=#bbbbbb>{string.Join(" + ", cost)}</color></size>", Ui.Body);
                // All three currencies must suffice, and a price part of zero always passes. The
                // cost text lists only the parts above zero.
                if (Ui.Button(new Rect(b.x + 1090, y + 5, 130, 42), "Trocar", false, self.Honor >= o.Honor && Count(self, "war_token") >= o.Tokens && pedra >= o.Blood)) Net.I.Send("honor_buy", o.Id);
                y += 58f;
            }
        }

        // Abre um painel; o índice serve ao lote ou ao canteiro
        public void ShowPanel(string panel, int index = 0)
        {
            // One index is written to both LotIndex and PlotIndex, so the caller passes a lot or a
            // plot index depending on the panel. Any open NPC reference is cleared.
            Panel = panel; LotIndex = index; PlotIndex = index; npc = null;
            // Opening the skins panel also resets wardSel, so no earlier selection carries over.
            if (panel == "skins") wardSel = null;
        }

        // Escolhe a receita e se ela gasta Foco
        public void ShowCraft(string recipe, bool focus = false) { recipeSel = recipe; UseFocus = focus; }
    }
}
