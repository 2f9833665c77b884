/*
 * Draws the Abyss site band and panel, builds and removes Abyss site art, runs key rebinding and
 * the controls screen, and handles the corrupted dungeon's shrine, events, bar, banner and shard
 * arrow. Methods marked with HudDraw, HudPanel, HudUpdate and HudEv share state through fields:
 * DrawControls sets bindWait and StepBindCapture consumes it. The event handlers set corrBig and
 * corrBigT0, which DrawCorrHud reads for the centre banner. StepCorr stamps corrResultAt, which
 * opens DrawCorrHud's result window. StepAbyss keeps abyssArt keyed by entity id and rebuilds it
 * whenever the zone object changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {

        // === Abismo: faixa do círculo e painel do castelo e dos postos ==================
        // A faixa aparece em cima enquanto se está num círculo; o painel lista um card
        // por castelo ou posto. Com outra janela aberta a faixa some.

        [HudDraw(Order = 46)]
        void DrawAbyssHud()
        {
            // An empty Id means there is no current site; the band is also skipped with no player
            // or while any panel is open.
            AbyssHud site = AbyssNow;
            PlayerController player = Game.I.Player;
            if (site.Id == "" || !player || Panel != "") return;
            MakeChatStyles();
            float mid = Ui.W / 2f;
            float now = Net.I.ServerNow;
            // The box is 680 wide and centred: with Ui.W = 1920, mid is 960 and the box spans x
            // 620 to 1300.
            Rect box = new Rect(mid - 340f, 112f, 680f, 112f);
            Ui.Fill(box, new Color(0.03f, 0.02f, 0.05f, 0.78f));
            Ui.Frame(box, site.Mine ? Ui.Gold : new Color(0.62f, 0.42f, 0.9f, 0.85f), 1f);
            bool showLast = site.Last != "" && site.Owner == "";
            // TopUsed can only grow here; it is raised to the box bottom plus 30 when the
            // last-owner line sits below the box, otherwise plus 8. For example, box.yMax 224 with
            // showLast gives at least 254.
            TopUsed = Mathf.Max(TopUsed, box.yMax + (showLast ? 30 : 8));
            // Clamping keeps the index inside 0..1 for KindIcon and BossName: a Kind of 2 reads as
            // 1 and a negative Kind as 0.
            int kind = Mathf.Clamp(site.Kind, 0, 1);
            // DrawFit returning false means the icon was not drawn, so a text tag takes its place.
            if (!Art2D.DrawFit(new Rect(box.x + 10f, box.y + 10f, 34f, 34f), Abyss.KindIcon[kind]))
            {
                // a tag do posto (CASTELO/POSTO), com clipping desligado
                if (abyssTag == null || abyssTagBase != Ui.Center)
                {
                    // The overflow style is rebuilt only when Ui.Center is a different object from
                    // the cached base; otherwise the cached copy is reused each frame.
                    abyssTagBase = Ui.Center;
                    abyssTag = new GUIStyle(Ui.Center) { wordWrap = false, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
                }
                Ui.Label(new Rect(box.x + 6f, box.y + 12f, 40f, 30f), "<size=11><b>" + (site.Kind == 1 ? "CASTELO" : "POSTO") + "</b></size>", abyssTag);
            }
            Ui.Label(new Rect(box.x + 52f, box.y + 6f, box.width - 60f, 30f), "<size=17><b>" + site.Name + "</b>  " + AbyssOwner(site.Owner, site.OwnerTag, site.OwnerFac) + (site.Mine ? "  <color=#9be29b>(seu lado)</color>" : "") + (site.Test ? "  <color=#9aa6b5>(ensaio)</color>" : "") + "</size>", bodyMid);
            string state;
            // While the boss is up, the line shows wave progress; otherwise State picks one of
            // three colour-coded phrases, and any other value reads as an open circle.
            if (site.BossUp)
                state = "<color=#ffb080>Guardas: onda " + site.Wave + " de " + site.Waves + " • " + site.Alive + " de pé • " + Abyss.BossName[kind] + " vivo</color>";
            else
                state = (site.State == 1 ? "<color=#ffd060>tomando</color>"
                        : site.State == 2 ? "<color=#ff8a7a>DISPUTADO</color>"
                        : site.State == 3 ? "<color=#8fd0ff>o dono está desfazendo</color>"
                        : "círculo aberto")
                    + (site.BackLeft > 0f ? "   <color=#9aa6b5>guardas voltam em " + AbyssTime(site.BackLeft) + "</color>" : "");
            Ui.Label(new Rect(box.x + 52f, box.y + 34f, box.width - 60f, 26f), "<size=15>" + state + "</size>", bodyMid);
            // A non-zero SideFac takes the faction colour; with no faction the bar is purple.
            Color sideCol = site.SideFac != 0 ? Ui.FactionColor(site.SideFac) : new Color(0.7f, 0.5f, 1f);
            // With no side the label is empty; a tag wins over the name, so SideTag "AB" gives
            // "[AB] ".
            string sideName = site.Side == "" ? "" : site.SideTag != "" ? "[" + site.SideTag + "] " : site.Side + " ";
            // Prog is treated as a 0..1 fraction: 0.456 shows as 46%, and at 0 the bar carries no
            // text.
            Ui.Bar(new Rect(box.x + 12f, box.y + 62f, box.width - 24f, 20f), site.Prog, sideCol, site.Prog > 0f ? sideName + Mathf.RoundToInt(site.Prog * 100f) + "%" : "");
            // There are three cases: a chest is present (its wording depends on whether the
            // player's side owns it), a next chest is scheduled, or there is none.
            string chest = site.Chest
                ? (site.ChestMine
                    ? "<color=#ffd060><b>Baú " + (site.Legend ? "LENDÁRIO " : "") + "no círculo: é do seu lado (segure E)</b></color>"
                    : "<color=#ff8a7a>Baú " + (site.Legend ? "Lendário " : "") + "no círculo: só o dono abre</color>") + " • some em " + Ui.Mmss(site.ChestLeft)
                : site.NextChestAt > 0f
                    ? "Próximo baú" + (site.Legend ? " <color=#ffd060>LENDÁRIO</color>" : "") + " em " + AbyssTime(site.NextChestAt - now)
                    : "Sem baú marcado";
            Ui.Label(new Rect(box.x + 12f, box.y + 86f, box.width - 24f, 24f), "<size=14>Tomar: " + site.Need + " do mesmo lado por " + Mathf.RoundToInt(site.CaptureSec) + " s (no círculo, do seu lado: <b>" + site.Inside + "</b>)   •   " + chest + "</size>", bodyMid);
            // The last owner is shown only while nobody owns the site and a previous owner is
            // known.
            if (showLast)
                Ui.Shadow(new Rect(box.x, box.yMax + 2f, box.width, 24f), "<size=14>Último dono: " + site.Last + "</size>", Ui.Center, new Color(0.75f, 0.78f, 0.85f));
        }

        // O painel pede a vista ao servidor ao abrir e a cada 4 s enquanto fica aberto.
        [HudPanel("abismo", "Castelo e postos do Abismo")]
        void DrawAbyssPanel(Rect r)
        {
            // Requests are throttled: a new terr_view is sent only when more than 4 s of unscaled
            // time have passed since the previous one.
            if (Time.unscaledTime - abyssAsk > 4f)
            {
                abyssAsk = Time.unscaledTime;
                Net.I.Send("terr_view");
            }
            MakeChatStyles();
            AbyssView view = AbyssData;
            float now = Net.I.ServerNow;
            Ui.Label(new Rect(r.x, r.y, r.width, 30f), "<b>Zona preta: todos contra todos, menos o próprio grupo e a guilda.</b>  <size=15>Seu lado: " + (view.Side != "" ? view.Side : "—") + "</size>", Ui.Body);
            Ui.Label(new Rect(r.x, r.y + 32f, r.width, 48f), "<size=15><color=#9aa6b5>Derrube o chefe e segure o círculo de 12 m sem ninguém de outro lado dentro. O lado é a guilda; sem guilda, o grupo (o \"Bando\"), que leva o baú mas não pontua. O baú sai a cada 2 h (10–22 h) e só o lado dono abre; sábado e domingo às 22:00 o castelo dá o Baú Lendário. Castelo e postos não contam no limite de territórios.</color></size>", Ui.Small);
            if (!view.On)
                Ui.Label(new Rect(r.x, r.y + 84f, r.width, 28f), "<size=15><color=#ffb080>Desligado até o mapa do Abismo (M5).</color></size>", bodyMid);
            else if (view.Test)
                Ui.Label(new Rect(r.x, r.y + 84f, r.width, 28f), "<size=15><color=#ffd27a>Ensaio: enquanto o Abismo não existe, os três ficam no " + (view.Rows.Count > 0 ? view.Rows[0].ZoneName : "Ermo") + ".</color></size>", bodyMid);
            // A Ver of 0 means no data has arrived yet; returning here happens before
            // BeginScrollView, so no scroll view is left open.
            if (view.Ver == 0)
            {
                Ui.Label(new Rect(r.x, r.y + 120f, 600f, 30f), "Carregando...", Ui.Body);
                return;
            }
            Rect area = new Rect(r.x, r.y + 118f, r.width, r.height - 118f);
            // Content height is 160 per row but never less than the visible area; 3 rows give 480.
            // The width leaves 24 for the scrollbar.
            abyssScroll = GUI.BeginScrollView(area, abyssScroll, new Rect(0f, 0f, area.width - 24f, Mathf.Max(area.height, view.Rows.Count * 160f)));
            for (int n = 0; n < view.Rows.Count; n++)
            {
                AbyssRow row = view.Rows[n];
                // Cards are 150 tall on a 160 pitch, leaving a 10 gap between them.
                Rect card = new Rect(0f, n * 160f, area.width - 24f, 150f);
                int kind = Mathf.Clamp(row.Kind, 0, 1);
                Art2D.Panel(card, "hud_panel_soft", 16);
                // A gold frame marks a site owned by the player's side.
                if (row.Mine) Ui.Frame(card, Ui.Gold, 2f);
                if (!Art2D.DrawFit(new Rect(card.x + 16f, card.y + 18f, 60f, 60f), Abyss.KindIcon[kind]))
                    Ui.Label(new Rect(card.x + 8f, card.y + 30f, 76f, 40f), "<size=13><b>" + (kind == 1 ? "CASTELO" : "POSTO") + "</b></size>", Ui.Center);
                Ui.Label(new Rect(card.x + 92f, card.y + 10f, 700f, 32f), "<b>" + row.Name + "</b>  <size=15>" + Abyss.KindName[kind] + " • " + row.ZoneName + (row.Test ? " (ensaio)" : "") + "</size>", Ui.H2);
                // The age is shown only when there is an owner, with the singular form for exactly
                // one day.
                Ui.Label(new Rect(card.x + 92f, card.y + 44f, 760f, 28f), "<size=16>Dono: " + AbyssOwner(row.Owner, row.OwnerTag, row.OwnerFac)
                    + (row.Owner != "" ? "  <size=14><color=#9aa6b5>(" + (row.Days == 1 ? "1 dia" : row.Days + " dias") + ")</color></size>" : "")
                    + (row.Last != "" ? "   <size=14><color=#9aa6b5>último: " + row.Last + "</color></size>" : "") + "</size>", bodyMid);
                // BackSec is shown in rounded minutes: 1800 becomes 30 min and 90 becomes 2 min.
                Ui.Label(new Rect(card.x + 92f, card.y + 74f, 900f, 28f), "<size=15>Guardas: " + row.Waves + " ondas de " + row.WaveSize + " + " + Abyss.BossName[kind] + "   •   Tomar: " + row.Need + " do mesmo lado por " + Mathf.RoundToInt(row.CaptureSec) + " s   •   Guardas voltam " + Mathf.RoundToInt(row.BackSec / 60f) + " min depois</size>", bodyMid);
                string chest = row.Chest
                    ? "<color=#ffd060><b>Baú no círculo agora</b></color>"
                    : row.Next != ""
                        ? "Próximo baú: <b>" + row.Next + "</b> (em " + AbyssTime(row.NextAt - now) + ")" + (row.Legend ? " <color=#ffd060>LENDÁRIO</color>" : "")
                        : "Sem baú marcado";
                // The Legendary points figure is appended only on the castle card.
                Ui.Label(new Rect(card.x + 92f, card.y + 104f, 900f, 28f), "<size=15>" + chest + "   •   " + row.Pts + " pontos de temporada por baú" + (kind == 1 ? " (Lendário: " + Rules.AbyssLegendPts + ")" : "") + "</size>", bodyMid);
                Art2D.DrawFit(new Rect(card.xMax - 84f, card.y + 40f, SmallSlot, SmallSlot), "ic_abyss_chest");
            }
            // Closes the view opened above; it is reached on every path that called
            // BeginScrollView.
            GUI.EndScrollView();
        }

        // A arte de cada castelo e posto que o servidor manda; some quando ele para de mandar.
        [HudUpdate]
        void StepAbyss()
        {
            ZoneRuntime zone = Game.I.Zone;
            // Nothing is built until both a zone and the entity registry exist.
            if (!zone || Game.I.Entities == null) return;
            // A new zone object makes all existing art stale, so every piece is destroyed and the
            // map is reset before rebuilding.
            if (abyssZone != zone)
            {
                foreach (GameObject go in abyssArt.Values)
                    if (go) Destroy(go);
                abyssArt.Clear();
                abyssZone = zone;
            }
            // The set is allocated lazily; if no Abyss entity arrives it stays null, and the
            // cleanup below then removes every piece of art.
            HashSet<int> seen = null;   // ids dos castelos e postos que chegaram agora
            foreach (Ent en in Net.I.Ents)
            {
                // Only entities with T of 5 and a key starting with "abyss_" are sites.
                if (en.T != 5 || en.K == null || !en.K.StartsWith("abyss_")) continue;
                if (seen == null) seen = new HashSet<int>();
                seen.Add(en.Id);
                GameObject art;
                // Art is rebuilt when the id is new or when the stored Unity object has been
                // destroyed (!art).
                if (!abyssArt.TryGetValue(en.Id, out art) || !art)
                {
                    // The definition is looked up by the key without its prefix. When none is
                    // found, a key containing "castelo" builds kind 1, and any other key builds
                    // kind 0.
                    AbyssSiteDef def = GameData.AbyssSite(en.K.Substring("abyss_".Length));
                    abyssArt[en.Id] = zone.BuildAbyssSite(def != null ? def.Kind : en.K.Contains("castelo") ? 1 : 0, en.X, en.Z, en.K);
                }
                EntityView ev = Game.I.Entities.Get(en.Id);
                // A null N is treated as empty, and the view's name is written only when it
                // differs.
                if (ev && ev.Name != (en.N ?? "")) ev.Name = en.N ?? "";
            }
            if (abyssArt.Count > 0)
            {
                // Keys are copied to a list because removing entries while enumerating the
                // dictionary's own key collection would throw.
                foreach (int id in abyssArt.Keys.ToList())
                {
                    if (seen != null && seen.Contains(id)) continue;
                    if (abyssArt[id]) Destroy(abyssArt[id]);
                    abyssArt.Remove(id);
                }
            }
        }

        // === Atalhos: captura do próximo apertar e desenho ==============================
        // Se a tecla nova já era de outra ação, as duas trocam e o aviso diz qual mudou.
        void StepBindCapture()
        {
            // Capture runs only while an action is waiting and the controls panel is open; leaving
            // the panel drops the pending action.
            Binds.Capturing = bindWait != null && Panel == "controls";
            if (!Binds.Capturing)
            {
                bindWait = null;
                return;
            }
            KeyCode key = Binds.Pressed();
            // KeyCode.None means nothing was pressed this frame, so the capture keeps waiting.
            if (key == KeyCode.None) return;
            // Escape cancels: only the message is set, then the shared cleanup below ends the
            // capture.
            if (key == KeyCode.Escape)
            {
                bindMsg = "Troca cancelada.";
            }
            else
            {
                // A reserved key returns before the cleanup, so bindWait stays set and the capture
                // keeps listening for another key.
                if (Binds.Reserved(key))
                {
                    bindMsg = Binds.Name(key) + " é reservada (menu e chat).";
                    bindMsgT = Time.time;
                    return;
                }
                // Every action's key is snapshotted before Set so that any other action whose key
                // changed afterwards can be reported. If several changed, the one last in
                // Binds.All order writes the message.
                Dictionary<string, KeyCode> before = new Dictionary<string, KeyCode>();
                foreach (Binds.Act act in Binds.All)
                    before[act.Id] = Binds.Get(act.Id);
                Binds.Set(bindWait, key);
                bindMsg = "";
                foreach (Binds.Act act in Binds.All)
                {
                    if (act.Id != bindWait && before[act.Id] != Binds.Get(act.Id))
                        bindMsg = "\"" + act.Name + "\" usava " + Binds.Name(key) + " e passou para " + Binds.Name(Binds.Get(act.Id)) + ".";
                }
            }
            bindMsgT = Time.time;
            bindWait = null;
            Binds.Capturing = false;
            Binds.CaptureEndFrame = Time.frameCount;
        }

        /// <summary>
        /// The controls list is laid out in three columns under four groups, with Restore, Back and
        /// a note line along the bottom.
        /// </summary>
        void DrawControls(Rect r)
        {
            Ui.Label(new Rect(r.x, r.y, r.width, 30f), "Clique no atalho e aperte a nova tecla ou botão do mouse (laterais também). Esc cancela. Se a tecla já for de outra ação, as duas trocam.", Ui.Small);
            string[] groups = { "Movimento", "Interação", "Combate", "Janelas" };
            // Two 20-unit gaps separate the three columns: a width of 1000 gives columns of 320.
            float colW = (r.width - 40f) / 3f;
            float top = r.y + 44f;
            float bottom = r.yMax - 56f;
            float maxY = bottom - 8f;

            // A altura da linha diminui até tudo caber nas três colunas.
            float rowH = 44f;
            // A trial layout runs with no drawing, shrinking the row height by 1 from 44 until
            // everything fits above maxY. If no height fits, the loop ends at 28. The third column
            // never wraps, so it can run past maxY.
            for (; rowH > 28f; rowH--)
            {
                int col = 0;
                float y = top;
                foreach (string grp in groups)
                {
                    bool head = true;
                    foreach (Binds.Act act in Binds.All)
                    {
                        if (act.Group != grp) continue;
                        // A column wraps when the next row, plus a 36 header if one is due, would
                        // cross maxY. A wrap repeats the group header in the new column.
                        if (y + (head ? 36 : 0) + rowH > maxY && col < 2)
                        {
                            col++;
                            y = top;
                            head = true;
                        }
                        if (head)
                        {
                            y += 36f;
                            head = false;
                        }
                        y += rowH;
                    }
                    y += 10f;
                }
                // The trailing 10-unit group gap is removed before testing the fit.
                if (y - 10f <= maxY) break;
            }

            float btnH = rowH - 4f;
            int column = 0;
            float rowY = top;
            foreach (string grp in groups)
            {
                bool head = true;
                foreach (Binds.Act act in Binds.All)
                {
                    if (act.Group != grp) continue;
                    // This uses the same wrap rule as the trial pass, so the drawn layout matches
                    // the height chosen there.
                    if (rowY + (head ? 36 : 0) + rowH > maxY && column < 2)
                    {
                        column++;
                        rowY = top;
                        head = true;
                    }
                    float x = r.x + column * (colW + 20f);
                    if (head)
                    {
                        Ui.Label(new Rect(x, rowY, colW, 30f), "<b>" + grp + "</b>", Ui.H2);
                        rowY += 36f;
                        head = false;
                    }
                    bool waiting = bindWait == act.Id;
                    KeyCode key = Binds.Get(act.Id);
                    // The left-aligned name style is built once and reused.
                    if (ctlName == null)
                    {
                        ctlName = new GUIStyle(Ui.Body);
                        ctlName.alignment = TextAnchor.MiddleLeft;
                    }
                    Ui.Label(new Rect(x, rowY + 1f, colW - 150f, btnH), "<size=16>" + act.Name + "</size>", ctlName);
                    // A blue dot marks a key that differs from the action's default.
                    string label = waiting ? "<color=#ffd060>aperte...</color>" : Binds.Name(key) + (key != act.Def ? " <color=#9fc8ff>•</color>" : "");
                    // Other buttons are disabled while one action waits. The extra bindWait ==
                    // null test stops a click on the waiting button from restarting its capture.
                    if (Ui.Button(new Rect(x + colW - 142f, rowY, 142f, btnH), label, waiting, bindWait == null || waiting) && bindWait == null)
                    {
                        bindWait = act.Id;
                        bindMsg = "";
                    }
                    rowY += rowH;
                }
                rowY += 10f;
            }

            // Messages stay visible for 8 s after bindMsgT.
            bool showMsg = bindMsg != "" && Time.time - bindMsgT < 8f;
            // Restore is enabled only when no capture is pending and some bind differs from its
            // default.
            if (Ui.Button(new Rect(r.x, bottom, 260f, 52f), "Restaurar padrão", false, bindWait == null && Binds.Changed))
            {
                Binds.ResetAll();
                bindMsg = "Atalhos voltaram ao padrão.";
                bindMsgT = Time.time;
            }
            if (Ui.Button(new Rect(r.xMax - 220f, bottom, 220f, 52f), "Voltar", false, bindWait == null))
                Panel = "menu";
            // The note fills the gap between Restore (ending at x + 260, plus 20) and Back (220
            // wide, plus 20): its width is r.width - 520.
            Rect note = new Rect(r.x + 280f, bottom + 4f, r.xMax - 520f - r.x, 46f);
            // A fresh message replaces the fixed-keys note.
            if (showMsg)
            {
                Ui.Label(note, "<size=16><color=#ffd060>" + bindMsg + "</color></size>", Ui.Body);
                return;
            }
            Ui.Label(note, "<size=13>Fixos: Esc (menu), Enter (chat), Tab (inventário), setas (andar) e + / − (zoom do minimapa). <color=#9fc8ff>•</color> = trocado.</size>", Ui.Small);
        }

        // === Corrompido: altar da entrada, invasão, fragmentos e resultado ============

        bool CorrNearShrine(CorrState c)
        {
            PlayerController player = Game.I.Player;
            if (!player) return false;
            Vector3 pos = player.transform.position;
            // Distance is measured flat in x/z and ignores height: offsets of 3 and 4 give 5 m.
            return new Vector2(pos.x - c.ShrineX, pos.z - c.ShrineZ).magnitude <= Rules.CorrShrineRange;
        }

        [HudUpdate]
        void StepCorr()
        {
            CorrState cr = Net.I.Self.Corr;
            ZoneRuntime z = Game.I.Zone;
            if (cr == null) return;
            // The shrine is built once per zone object; corrShrineZone remembers which zone
            // already has one.
            if (z && GameData.IsCorr(z.Def) && corrShrineZone != z)        // o altar da entrada, uma vez por área
            {
                corrShrineZone = z;
                BuildCorrShrine(z);
            }
            // The shrine choice exists only inside the dungeon, in phase 0, for role 1.
            bool canShrine = cr.In && cr.Phase == 0 && cr.Role == 1;
            // Interact opens the panel only when not chatting, with no panel open and no GUI
            // control holding keyboard focus.
            if (canShrine && CorrNearShrine(cr) && !Chatting && Panel == "" && GUIUtility.keyboardControl == 0
                && Keys.Act("interact"))
            {
                Panel = "corr";
                Sfx.Play("magic", 0.6f);
            }
            // The corr panel closes as soon as the shrine conditions end.
            if (Panel == "corr" && !canShrine) Panel = "";

            // Resultado novo: toca o som, menos o que já chega logo ao entrar no jogo.
            if (cr.ResultSeq != 0 && cr.ResultSeq != corrResultSeen)
            {
                // A first result seen within 5 s of start is taken as state delivered on joining.
                // It is marked seen, but it plays no sound and leaves corrResultAt unchanged.
                bool syncNow = corrResultSeen == 0 && Time.time < 5f;
                corrResultSeen = cr.ResultSeq;
                if (!syncNow)
                {
                    corrResultAt = Time.time;
                    Sfx.Play(cr.Won ? "level" : "hit", 0.8f);
                }
            }
            // Quem é invadido ouve uma batida a cada segundo.
            if (cr.In && cr.Phase == 2 && cr.Role == 1 && Time.time >= corrBeatAt)
            {
                // The 1.05 s spacing gives about one quiet beat per second for the whole phase 2.
                corrBeatAt = Time.time + 1.05f;
                Sfx.Play("hit", 0.18f);
            }
            // A tecla da raid abre e fecha o painel de raids.
            if (!Chatting && !Placing && GUIUtility.keyboardControl == 0 && Keys.Act("raid"))
                Panel = Panel == "raid" ? "" : "raid";
        }

        // O altar da entrada: a peça de arte no ponto do mapa, ou uma pedra com brilho
        // quando a arte falta, e uma luz em cima.
        void BuildCorrShrine(ZoneRuntime z)
        {
            float[] at;
            // at holds x and z; a zone with no entry gets no shrine.
            if (!GameData.CorrShrines.TryGetValue(z.Def.Id, out at)) return;
            // Ground height is taken from the player's current y, or 0 with no player.
            float ground = Game.I.Player ? Game.I.Player.transform.position.y : 0f;
            Transform root = new GameObject("Santuario corrompido").transform;
            // Parenting to the zone keeps the shrine inside the zone's hierarchy, so it goes away
            // with the zone object.
            root.SetParent(z.transform, false);
            root.position = new Vector3(at[0], ground, at[1]);
            // When the art piece fails to spawn, a dark cylinder base and a glowing sphere stand
            // in for it.
            if (!Art.Spawn("hell_piece_46", root.position, Quaternion.identity, root, true))
            {
                Mats.Prim(PrimitiveType.Cylinder, root, Vector3.up * 0.5f, new Vector3(2.2f, 0.5f, 2.2f), Mats.Lit(new Color(0.2f, 0.14f, 0.22f)), true);
                Mats.Prim(PrimitiveType.Sphere, root, Vector3.up * 1.7f, Vector3.one * 0.9f, Mats.Glow(CorrLook.Shade, 2.6f), false);
            }
            // The light sits 2.4 above the root whether the art or the fallback was built.
            Light light = new GameObject("Luz").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = Vector3.up * 2.4f;
            light.color = CorrLook.Shade;
            light.range = 12f;
            light.intensity = 2.4f;
        }

        [HudEv("invade")]
        void OnCorrInvade(Ev e)
        {
            CorrState cr = Net.I.Self.Corr;
            // Any A other than 1 is treated as the end of the invasion.
            if (e.A == 1)           // começou (B = 1: é a Sombra)
            {
                bool shade = e.B == 1;
                // The Shade case wins; otherwise role 2 (the invader) reads INVASÃO! and anyone
                // else reads INVADIDO!.
                corrBig = shade ? "UMA SOMBRA!" : cr.Role == 2 ? "INVASÃO!" : "INVADIDO!";
                corrBigCol = shade ? CorrLook.Shade : Ui.Red;
                corrBigT0 = Time.time;
                Music.Stinger(cr.Role == 2 ? "level" : "alarm", 0.9f, "level");
                Feed(shade ? "Uma Sombra veio atrás de você" : "Você foi invadido por " + e.S, corrBigCol);
                return;
            }
            Feed(e.B == 1 ? "A Sombra caiu" : "A invasão acabou", Ui.Gold);
        }

        [HudEv("shard")]
        void OnCorrShard(Ev e) {
            Sfx.Play("magic", 0.8f);
            // A and B are destroyed count and total, e.g. 2 of 5.
            Feed("Fragmento destruído: " + e.A + " de " + e.B, CorrLook.Orange);
        }

        [HudEv("corr_confirm")]
        void OnCorrConfirm(Ev e) {
            corrBig = "SAQUE TOTAL";
            corrBigCol = Ui.Red;
            corrBigT0 = Time.time;
            Sfx.Play("hit", 0.7f);
            // The cast truncates the seconds, so 9.8 shows as 9.
            Feed("Perseguidor: use a entrada de novo em " + (int)Rules.CorrConfirmSec + " s para confirmar", Ui.Red);
        }

        // A barra do corrompido (ou a da raid), a faixa grande no centro e o resultado.
        [HudDraw(Order = 46)]
        void DrawCorrHud()
        {
            SelfState me = Net.I.Self;
            CorrState cr = me.Corr;
            RaidState rd = me.Raid;
            float now = Net.I.ServerNow;
            // The corrupted bar takes priority; the raid bar shows only when not inside a
            // corrupted dungeon.
            if (cr != null && cr.In) DrawCorrBar(me, cr, now);
            else if (rd != null && rd.In) DrawRaidBar(rd, now);
            // The banner lasts 2.4 s. Alpha is 2.4 minus the elapsed time, clamped, so it is
            // opaque for 1.4 s and then fades; at 1.9 s it is 0.5.
            float k = Time.time - corrBigT0;
            if (k < 2.4f && corrBig != "")
            {
                Color o = GUI.color;
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(2.4f - k));
                Ui.Shadow(new Rect(0, Ui.H * 0.28f, Ui.W, 80f), "<size=60><b>" + corrBig + "</b></size>", Ui.Center, corrBigCol);
                GUI.color = o;
            }
            // The result panel stays up for 9 s from corrResultAt.
            if (cr != null && cr.ResultSeq != 0 && Time.time - corrResultAt < 9f)
                DrawCorrResult(me, cr);
        }

        void DrawCorrBar(SelfState self, CorrState c, float now)
        {
            bool duel = c.Phase == 2;
            // The vignette alpha swings between 0 and 0.5, following a sine of time times 6.
            if (duel && c.Role == 1)          // o vignette vermelho de quem é invadido
            {
                float alpha = 0.25f + 0.25f * Mathf.Sin(Time.time * 6f);
                Ui.Frame(new Rect(0f, 0f, Ui.W, Ui.H), new Color(0.9f, 0.08f, 0.06f, alpha), 10f);
            }
            float mid = Ui.W / 2f;
            // The box is 112 tall in the duel or shrine phase to fit the third row, and 84
            // otherwise.
            Rect box = new Rect(mid - 340f, 100f, 680f, duel || c.Phase == 0 ? 112f : 84f);
            Art2D.Panel(box, "hud_panel", 20);
            Ui.Frame(box, CorrLook.Orange, 1f);
            Rect icon = new Rect(box.x + 12f, box.y + 10f, 60f, 60f);
            if (!Art2D.DrawFit(icon, "ic_corr"))
            {
                Art2D.Panel(icon, "hud_slot", 8);
                Ui.Shadow(icon, "<b>☠</b>", Ui.Center, CorrLook.Orange);
            }
            // Level is clamped to 0..1 to index LevelName; the total-loot note shows only at level
            // 1.
            string level = CorrProto.LevelName[Mathf.Clamp(c.Level, 0, 1)];
            Ui.Label(new Rect(box.x + 84f, box.y + 8f, 420f, 26f), "<b>MASMORRA CORROMPIDA</b>  <color=#ffb070>T" + c.Tier + " • " + level + "</color>" + (c.Level == 1 ? "  <size=13><color=#ff7060>saque total</color></size>" : ""), Ui.Body);
            // The remaining time is clamped at 0 so the timer never shows negative.
            Ui.Label(new Rect(box.xMax - 170f, box.y + 8f, 156f, 26f), "<b>" + Ui.Mmss(Mathf.Max(0f, c.EndAt - now)) + "</b>", Ui.Center);
            string role = c.Role == 2 ? "<color=#ff9a6a>Você é o invasor</color>  •  " : "";
            Ui.Label(new Rect(box.x + 84f, box.y + 36f, box.width - 100f, 24f), "<size=15>" + role + "Mini-chefes " + c.Minis + "/" + c.MinisMax
                + (c.Phase == 3 ? "  •  <color=#7fdc8a>baú final aberto na última sala</color>" : "")
                + "  •  Infâmia <b>" + self.InfamyC + "</b> (×" + Rules.InfamyMulOf(self.InfamyC).ToString("0.00") + ")</size>", Ui.Body);
            if (c.Phase == 0 && c.Role == 1)
            {
                float left = Mathf.Max(0f, c.ShrineUntil - now);
                string text = "<size=14>Santuário: " + (CorrNearShrine(c) ? "aperte " + Binds.ShortOf("interact") + " para Seguir ou Invadir" : "vá até o altar da entrada para escolher") + " (" + Mathf.CeilToInt(left) + " s)</size>";
                // The bar fraction is the time left over CorrShrineSec, with the divisor at least
                // 1: 15 s left of 30 gives 0.5. The return skips the duel section.
                Art2D.Bar(new Rect(box.x + 84f, box.y + 66f, box.width - 100f, 22f), left / Mathf.Max(1f, Rules.CorrShrineSec), "cast_fill", text);
                return;
            }
            if (duel)
            {
                string foe = c.Shade
                    ? "<color=#b88cff>Sombra Corrompida</color> (" + c.FoeWeapon + ")"
                    : "<color=#ff6a5a>" + c.Foe + "</color> (" + c.FoeWeapon + ")";
                // The invaded player sees either the Shade warning or the invader and shard count;
                // the invader sees the duel goal.
                string line = c.Role == 1
                    ? (c.Shade
                        ? "A Sombra está atrás de você: " + foe
                        : "Invadido por " + foe + "  •  Fragmentos <b>" + c.Shards + "/" + c.ShardsNeed + "</b>")
                    : "Duelo com " + foe + ": vença antes que ele destrua " + c.ShardsNeed + " fragmentos (" + c.Shards + "/" + c.ShardsNeed + ")";
                Ui.Label(new Rect(box.x + 84f, box.y + 64f, box.width - 100f, 40f), "<size=16>" + line + "</size>", Ui.Body);
                // The shard arrow is drawn only for the invaded player, when a shard exists and
                // the foe is not the Shade.
                if (c.Role == 1 && c.HasShard && !c.Shade)
                    DrawCorrShardArrow(c);
            }
        }

        // A seta em volta do centro da tela apontando o fragmento, com a distância.
        void DrawCorrShardArrow(CorrState c)
        {
            PlayerController player = Game.I.Player;
            Camera cam = Camera.main;
            if (!player || !cam) return;
            Vector3 pos = player.transform.position;
            float dx = c.ShardX - pos.x;
            float dz = c.ShardZ - pos.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // The angle is the shard's world bearing from the player (atan2 of dx, dz, measured
            // from +z toward +x) minus the camera yaw, so 0 means straight up on screen. For a
            // shard due east (dx 10, dz 0) and a yaw of 90, the angle is 0.
            float ang = (Mathf.Atan2(dx, dz) * Mathf.Rad2Deg - cam.transform.eulerAngles.y) * Mathf.Deg2Rad;
            float radius = Mathf.Min(Ui.W, Ui.H) * 0.22f;
            // The point sits on a circle of 22% of the smaller screen side; screen y grows
            // downward, hence the minus cosine.
            Vector2 at = new Vector2(Ui.W / 2f + Mathf.Sin(ang) * radius, Ui.H / 2f - Mathf.Cos(ang) * radius);
            Matrix4x4 saved = GUI.matrix;
            // Only the triangle is rotated; the saved matrix is restored so the icon and distance
            // text stay upright.
            GUIUtility.RotateAroundPivot(ang * Mathf.Rad2Deg, at);
            Ui.Shadow(new Rect(at.x - 30f, at.y - 30f, 60f, 60f), "<size=40><b>▲</b></size>", Ui.Center, CorrLook.Orange);
            GUI.matrix = saved;
            Art2D.DrawFit(new Rect(at.x - 14f, at.y + 22f, 28f, 28f), "ic_corr_shard");
            Ui.Shadow(new Rect(at.x - 80f, at.y + 48f, 160f, 22f), "<size=14>Fragmento • " + Mathf.RoundToInt(dist) + " m</size>", Ui.Center, Color.white);
        }
    }

}
