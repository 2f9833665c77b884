/*
 * Draws the in-world MMO HUD on each OnGUI pass, but only in the World state with a live player.
 * It covers damage and low-HP vignettes, labels projected over entities, floating numbers, the
 * crosshair with charge, block and cast feedback, the status, quest and party columns, the skill
 * bar, the minimap, chat, the loot feed, prompts and panels. Each group is wrapped in a
 * ScaleAround call, and the returned GUI.matrix is restored afterwards so one group's scale never
 * reaches the next. Chest opening is a hold: StepChestHold sends open_start once and then open
 * after 2 s, and DrawPrompt shows the progress through ChestHold01.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>HUD estilo MMO: vida, alvo, atalhos, tudo desenhado por cima do Unity.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        void OnGUI()
        {
            // The (bool) cast uses Unity object truthiness, so a destroyed player controller
            // counts as absent and nothing is drawn.
            if (Hide || Game.I.State != Game.St.World || !(bool)Game.I.Player) return;
            Ui.Begin(); Layout();
            var self = Net.I.Self; var pc = Game.I.Player; float now = Time.time;
            // With no panel the screen tag is "hud". The mastery panel gets its tab appended, and
            // any other panel uses its own name.
            Ui.Tela = Panel == "" ? "hud" : Panel == "mastery" ? "mastery" + MasteryTabForTest : Panel;

            // In placement mode only the placement UI, banners, masterpiece and tooltip are drawn,
            // and the return skips the rest of the HUD.
            if (Placing) { DrawPlacing(); DrawBanners(now); DrawMasterpiece(now); Ui.DrawTooltip(); return; }

            // vinheta de dano: flash vermelho na borda
            if (now - hurtT0 < 0.45f && !Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_damage", new Color(1, 1, 1, 0.85f * (1f - (now - hurtT0) / 0.45f))))
                Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.8f, 0f, 0f, 0.28f * (1f - (now - hurtT0) / 0.45f)));
            // Pulses only while alive and below 30% of max HP, for example under 60 of 200. Alpha
            // swings 0.35±0.15 with a period of about 2.6 s. The MaxHp > 0 check keeps a zero max
            // from triggering it.
            if (!self.Dead && self.MaxHp > 0 && self.Hp < self.MaxHp * 0.3f)
                Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_low_hp", new Color(1, 1, 1, 0.35f + 0.15f * Mathf.Sin(now * 2.4f)));
            // The flag is on only around world labels and floats and is cleared again before the
            // crosshair.
            Ui.CutNoEdge = true;

            DrawWorldLabels(pc);
            DrawFloats(now);
            Ui.CutNoEdge = false;
            // The crosshair is hidden while dead or while any panel is open.
            if (!self.Dead && Panel == "") DrawCrosshair(pc, now);
            if (!self.Dead) RecallFx.Draw();
            // Column layout is computed before the scaled groups below read it.
            LayoutColumns(self);

            // a esquerda: status, foco, quest e equipe
            var so = ScaleAround(UiPrefs.Left, PcLayout ? Vector2.zero : new Vector2(0f, Ui.H));
            // The left column scales around the top-left in PC layout and around the bottom-left
            // otherwise. In PC layout quest and party share that scale; otherwise they get their
            // own top-left-pivoted scale after the matrix is restored.
            DrawStatus(self, pc); DrawFocus(self);
            if (PcLayout) { DrawQuest(self, now); DrawPartyList(self); }
            // Restoring the saved matrix undoes this group's scale before the next one is applied.
            GUI.matrix = so;
            if (!PcLayout)
            {
                var qo = ScaleAround(UiPrefs.Left, Vector2.zero);
                DrawQuest(self, now); DrawPartyList(self);
                GUI.matrix = qo;
            }
            DrawQuestBanner(now);
            // The skill bar scales around a bottom point 394 px right of barX.
            var bo = ScaleAround(UiPrefs.Bar, new Vector2(barX + 394f, Ui.H));
            DrawSkills(self, pc, now);
            GUI.matrix = bo;

            DrawCompass(pc);
            DrawTop(self, now);
            // The map group scales around the top-right corner with UiPrefs.Map, the same factor
            // UnderTopRightHud uses to hide labels there.
            var ro = ScaleAround(UiPrefs.Map, new Vector2(Ui.W, 0f));
            DrawMiniMap(pc);
            DrawZoneInfo();
            GUI.matrix = ro;
            DrawFeed(now);
            // Chat scales around its own bottom-left anchor at chatBottom.
            var co = ScaleAround(UiPrefs.Chat, new Vector2(24f, chatBottom));
            DrawChat(now);
            GUI.matrix = co;
            DrawPrompt(pc);
            HudExt.DrawAll(this);
            DrawBanners(now);
            if (self.Dead) DrawDeath();
            // Opening a panel cancels potion picking. The picker is drawn only with no panel and
            // while alive, and otherwise the flag is cleared.
            if (Panel != "") { PotionPicking = false; DrawPanel(); }
            else if (PotionPicking && !self.Dead) DrawPotionPicker();
            else PotionPicking = false;
            // Drawn last so the masterpiece and tooltip appear above everything else, since IMGUI
            // paints in call order.
            DrawMasterpiece(now);
            Ui.DrawTooltip();
        }

        /// <summary>
        /// True for points inside the top-right box of 360×420 px scaled by the map factor. With
        /// W=1920 and Map=1 that means x&gt;1560 and y&lt;420.
        /// </summary>
        static bool UnderTopRightHud(Vector2 p)
        {
            return p.x > Ui.W - 360f * UiPrefs.Map && p.y < 420f * UiPrefs.Map;
        }

        // --------------------------- rotulos no mundo (projetados) -------

        void DrawWorldLabels(PlayerController pc)
        {
            // All label distances below are measured from the camera, not from the player.
            var camPos = pc.Cam.transform.position;
            var self = Net.I.Self;
            foreach (var e in Game.I.Entities.Views.Values)
            {
                if (!e) continue;
                float d = Vector3.Distance(camPos, e.transform.position);
                // Each entity type has its own range. Players need under 60; mobs need under 40, a
                // state other than 4, and one of: focused, hit in the last 6 s, ranked, or within
                // 14. Nodes show only when intact and under 9, and unknown types never show.
                bool show = e.Type == 6 ? d < 160f
                    : e.Type == 0 ? d < 60f
                    : e.Type == 1 ? (d < 40f && e.State != 4 && (e == Focus || Time.time - e.LastHit < 6f || (e.Mob != null && e.Mob.Rank > 0) || d < 14f))
                    : e.Type == 5 ? d < 200f // pontos de evento: nome + placar
                    : e.Type == 3 ? d < 30f // bau: destaque ao alcance do prompt
                    : e.Type == 2 ? d < 9f && e.State == 0 // nó: nomeia quando perto, ainda intacto
                    : false;
                // Skips labels that fail to project to the screen or that would fall under the
                // minimap area.
                if (!show || !Screen2(e.Top, out var p, out _) || UnderTopRightHud(p)) continue;
                if (e.Type == 0)
                {
                    bool enemy = e.Faction != self.Faction;
                    // A non-empty guild tag is prefixed in brackets before the name.
                    Ui.Shadow(new Rect(p.x - 300, p.y - 46, 600, 24),
                        (e.Tag != "" ? "<color=#e8d49a>[" + e.Tag + "]</color> " : "") + e.Name,
                        NameStyle, Ui.FactionColor(e.Faction)); // cor pela fação
                    // The HP bar is hidden in state 4, and a MaxHp of 0 draws an empty bar instead
                    // of dividing by zero.
                    if (e.State != 4) Ui.Bar(new Rect(p.x - 50, p.y - 22, 100, 9), e.MaxHp > 0 ? (float)e.Hp / e.MaxHp : 0, enemy ? Ui.Red : Ui.Green);
                }
                else if (e.Type == 1)
                {
                    var def = e.Mob;
                    // Name color follows rank: boss 2, elite 1, then passive, then common.
                    Color nameCol = def == null ? Color.white
                        : def.Rank == 2 ? new Color(1.00f, 0.45f, 0.30f) // chefe: laranja-sangue
                        : def.Rank == 1 ? Ui.Purple                      // elite: roxo
                        : def.Passive ? new Color(0.80f, 0.90f, 0.80f)   // passivo: levemente esverdeado
                        : Color.white;                                    // comum: branco puro
                    // The enrage status overrides the rank color and adds the ENFURECIDO prefix.
                    // The titan tag takes precedence over the boss and elite tags.
                    bool frenzy = StatusFx.Has(e, "enrage");
                    if (frenzy) nameCol = new Color(1.00f, 0.25f, 0.15f);
                    Ui.Shadow(new Rect(p.x - 300, p.y - 46, 600, 24),
                        (frenzy ? "<b>ENFURECIDO</b> " : "") + (def != null && def.Titan ? "[TITÃ] " : def != null && def.Rank == 2 ? "[CHEFE] " : def != null && def.Rank == 1 ? "[ELITE] " : "") + e.Name + $"  <size=14>T{e.Tier}</size>",
                        NameStyle, nameCol);
                    // Ranked mobs get a 170×12 bar; others get 90×8.
                    float w = def != null && def.Rank > 0 ? 170 : 90;
                    Ui.Bar(new Rect(p.x - w / 2, p.y - 22, w, def != null && def.Rank > 0 ? 12 : 8), e.MaxHp > 0 ? (float)e.Hp / e.MaxHp : 0, Ui.Red);
                }
                else if (e.Type == 5)
                {
                    // ponto de evento: nome e cor pela fase, placar embaixo
                    Ui.Shadow(new Rect(p.x - 300, p.y - 40, 600, 26), e.Name, NameStyle, e.State == 0 ? Color.white : Ui.FactionColor(e.State));
                    // The sign of Hp picks which faction is ahead and its magnitude over 100 fills
                    // the bar. Hp -40 gives 40% in faction 1's color.
                    Ui.Bar(new Rect(p.x - 60, p.y - 12, 120, 8), (e.Hp >= 0 ? e.Hp : -e.Hp) / 100f, e.Hp < 0 ? Ui.FactionColor(1) : Ui.FactionColor(2));
                }
                else if (e.Type == 3)
                {
                    // Only unopened chests are labeled, with rarity clamped to 1..4 for the color
                    // table.
                    if (!e.Opened) Ui.Shadow(new Rect(p.x - 300, p.y - 30, 600, 24), e.Name, NameStyle, Entities.RarityColor[Mathf.Clamp(e.Rarity, 1, 4)]);
                }
                else if (e.Type == 6) // portal
                {
                    // State 2 is a return portal; key "@home" leads to the capital and anything
                    // else back to where the player entered.
                    if (e.State == 2)
                    {
                        Ui.Shadow(new Rect(p.x - 220, p.y - 52, 440, 26), "<b>" + e.Name + "</b>", Ui.Center, AmbientFx.PortalColor(null));
                        Ui.Shadow(new Rect(p.x - 220, p.y - 28, 440, 20), "<size=14>Portal  •  " + (e.Key == "@home" ? "volta para a capital" : "volta para onde você entrou") + "</size>", Ui.Center, new Color(0.9f, 0.9f, 0.9f));
                    }
                    else
                    {
                        Ui.Shadow(new Rect(p.x - 220, p.y - 52, 440, 26), "<b>" + e.Name + "</b>", Ui.Center, e.State == 1 ? Ui.Gold : Ui.Purple);
                        // For other portal states Hp is shown through Ui.Mmss as the time left
                        // before the portal closes.
                        Ui.Shadow(new Rect(p.x - 220, p.y - 28, 440, 20), "<size=14>" + (e.State == 1 ? "Mapa de " + e.Key + "  •  " : "Entrada de masmorra  •  ") + "fecha em " + Ui.Mmss(e.Hp) + "</size>", Ui.Center, new Color(0.9f, 0.9f, 0.9f));
                    }
                }
                else
                    Ui.Shadow(new Rect(p.x - 150, p.y - 26, 300, 22), e.Name, Ui.Center, Ui.TierColor[Mathf.Clamp(e.Tier, 1, 6)]);
            }
            // prompts de interacao acima de quadros/NPCs do zone pack
            if (Game.I.Zone)
                foreach (var x in Game.I.Zone.Interacts)
                {
                    // Zone interacts have their own ranges: portal 70, lot 16, others 32. Plots
                    // are never labeled.
                    float d = Vector3.Distance(camPos, x.Pos);
                    if (d > (x.Kind == "portal" ? 70 : x.Kind == "lot" ? 16 : 32) || x.Kind == "plot") continue;
                    if (Screen2(x.Pos + Vector3.up * (x.Kind == "portal" ? 2.7f : 0.25f), out var p, out _) && !UnderTopRightHud(p))
                    {
                        Ui.Shadow(new Rect(p.x - 200, p.y - 30, 400, 26), x.Label, Ui.Center, x.Kind == "portal" ? new Color(0.7f, 0.9f, 1f) : Ui.Gold);
                        // The subtitle appears only within 14 units and only when it is non-empty.
                        if (x.Sub != "" && d < 14) Ui.Shadow(new Rect(p.x - 200, p.y - 8, 400, 20), "<size=14>" + x.Sub + "</size>", Ui.Center, new Color(0.85f, 0.85f, 0.85f));
                    }
                }
        }

        void DrawFloats(float now)
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = floats.Count - 1; i >= 0; i--)
            {
                // a runs from 0 to 1 over 0.9 s. The text rises 1.2 units and its alpha is 1-a²,
                // so at a=0.5 it sits 0.6 up with alpha 0.75.
                var f = floats[i]; float a = (now - f.T0) / 0.9f;
                if (a >= 1) { floats.RemoveAt(i); continue; }
                if (!Screen2(f.Pos + Vector3.up * a * 1.2f, out var p, out _)) continue;
                // GUI.color is saved and restored so the fade affects only this float.
                var keep = GUI.color; GUI.color = new Color(1, 1, 1, 1 - a * a);
                // Font size scales from 26, so Scale 1.5 gives size 39.
                Ui.Shadow(new Rect(p.x - 80, p.y - 20, 160, 40), "<size=" + (int)(26 * f.Scale) + "><b>" + f.Text + "</b></size>", Ui.Center, f.Col);
                GUI.color = keep;
            }
        }

        // --------------------------- mira e feedback ---------------------

        void DrawCrosshair(PlayerController pc, float now)
        {
            float cx = Ui.W / 2f, cy = Ui.H / 2f;
            var w = pc.Weapons;
            var col = Focus != null && Focus.Attackable ? Ui.Red : Color.white;
            // The gap is 5 px while aiming, otherwise 11 + speed×0.9 + kick×10. Speed 5 and kick
            // 0.2 give 17.5 px.
            float gap = w.Aiming ? 5f : (11f + pc.Speed * 0.9f) + w.Kick * 10f;
            Ui.Fill(new Rect(cx - 1.5f, cy - 1.5f, 3, 3), col);
            // The four spread ticks are drawn only for non-melee weapon families.
            if (w.Fam != null && !w.Fam.Melee)
            {
                Ui.Fill(new Rect(cx - gap - 9, cy - 1, 9, 2), col);
                Ui.Fill(new Rect(cx + gap, cy - 1, 9, 2), col);
                Ui.Fill(new Rect(cx - 1, cy - gap - 9, 2, 9), col);
                Ui.Fill(new Rect(cx - 1, cy + gap, 2, 9), col);
            }
            if (now - hitT0 < SwipeSec) // marquinha de acerto (swipe)
            {
                var c = new Color(1f, 0.3f, 0.2f);
                for (int i = 0; i < 4; i++)
                {
                    // Places the four hit squares diagonally: i=0 (-1,-1), 1 (1,-1), 2 (-1,1), 3
                    // (1,1).
                    float sx = i % 2 == 0 ? -1 : 1, sy = i < 2 ? -1 : 1;
                    Ui.Fill(new Rect(cx + sx * 12 - 3, cy + sy * 12 - 3, 6, 6), c);
                }
            }
            // barra de carga
            if (w.Charging)
                Art2D.Bar(new Rect(cx - 70, cy + 42, 140, 14), w.Charge01, "charge_fill");
            // The block flash lasts 0.6 s, and bl fades from 1 to 0 over it.
            bool blockedFx = now - blockedT0 < 0.6f;
            float bl = blockedFx ? 1f - (now - blockedT0) / 0.6f : 0f;
            if ((w.Blocking || blockedFx) && w.Fam != null) // BLOQUEIO na mira, com escudo estourando
            {
                Color c = blockedFx ? new Color(1f, 0.85f, 0.4f) : new Color(0.55f, 0.82f, 1f, 0.9f);
                // During the flash the ring shrinks from radius 40 to 26; while only holding block
                // it stays at 22.
                float r = blockedFx ? 26f + 14f * bl : 22f;
                Ui.Frame(new Rect(cx - r, cy - r, r * 2, r * 2), c, blockedFx ? 3 : 2);
                if (blockedFx)
                {
                    // flash de borda dourado
                    if (!Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_heal", new Color(1f, 0.8f, 0.35f, 0.75f * bl)))
                        Ui.Frame(new Rect(0, 0, Ui.W, Ui.H), new Color(1f, 0.8f, 0.35f, 0.6f * bl), 10f);
                    int fs = Mathf.RoundToInt(22f + 14f * bl);
                    Ui.Shadow(new Rect(cx - 200, cy + 34, 400, 44), "<size=" + fs + "><b>BLOQUEADO!</b></size>", Ui.Center, c);
                    // Shows the damage reduction: BlockMul 0.4 reads "-60% de dano".
                    Ui.Shadow(new Rect(cx - 200, cy + 74, 400, 22), "<size=14>-" + Mathf.RoundToInt((1f - w.Fam.BlockMul) * 100f) + "% de dano</size>", Ui.Center, new Color(c.r, c.g, c.b, bl));
                }
                else
                    Ui.Shadow(new Rect(cx - 130, cy + 30, 260, 20), "<size=13>BLOQUEANDO  -" + Mathf.RoundToInt((1f - w.Fam.BlockMul) * 100f) + "% de dano</size>", Ui.Center, c);
            }
            if (w.Reloading) Ui.Shadow(new Rect(cx - 100, cy + 40, 200, 24), "Recarregando...", Ui.Center, null);
            // A negative MountCast means no mount channel is running.
            if (pc.MountCast >= 0f) // canalizando montar/desmontar
                Art2D.Bar(new Rect(cx - 130, cy + 66, 260, 22), pc.MountCast / pc.MountUpSec, "cast_fill", "<size=14>Chamando montaria</size>");
            if (w.Casting && w.CastSkill != null) // barra de canalização da skill
            {
                var cs = w.CastSkill;
                bool supportCast = WeaponSystem.IsSupport(cs);
                // The time left gets a decimal comma, so 1.25 s shows as "1,3s" with one decimal.
                Art2D.Bar(new Rect(cx - 150, cy + 64, 300, 24), w.Cast01, supportCast ? "cast_fill_heal" : "cast_fill", "<size=15>" + cs.Name + "  " + w.CastLeft.ToString("0.0").Replace('.', ',') + "s</size>");
                Ui.Shadow(new Rect(cx - 130, cy + 90, 260, 18), "<size=12>[C] interrompe</size>", Ui.Center, new Color(1, 1, 1, 0.6f));
            }
            else if (w.Channeling && w.ChannelSkill != null) // canalizando rajadas
            {
                Art2D.Bar(new Rect(cx - 150, cy + 64, 300, 24), w.Channel01, "cast_fill", "<size=15>" + w.ChannelSkill.Name + "  " + w.ChannelLeft.ToString("0.0").Replace('.', ',') + "s</size>");
                Ui.Shadow(new Rect(cx - 130, cy + 90, 260, 18), "<size=12>canalizando: as rajadas seguem a mira</size>", Ui.Center, new Color(1, 1, 1, 0.6f));
            }
            // The scope frame and crosshair lines appear only while aiming a rifle-arch weapon.
            if (w.Aiming && w.Fam != null && w.Fam.Arch == "rifle")
            {
                Ui.Frame(new Rect(cx - 260, cy - 260, 520, 520), new Color(0, 0, 0, 0.7f), 4);
                Ui.Fill(new Rect(cx - 260, cy, 520, 1), new Color(0, 0, 0, 0.6f));
                Ui.Fill(new Rect(cx, cy - 260, 1, 520), new Color(0, 0, 0, 0.6f));
            }
        }

        // --------------------------- feed de loot ------------------------

        void DrawFeed(float now)
        {
            // Feed lines start 330 px above the bottom and stack upward 26 px each, newest lowest.
            // Each expires after 7 s and fades during its final second through Clamp01(7-a).
            float y = Ui.H - 330;
            for (int i = feed.Count - 1; i >= 0; i--)
            {
                float a = now - feed[i].T0;
                if (a > 7) { feed.RemoveAt(i); continue; }
                var keep = GUI.color; GUI.color = new Color(1, 1, 1, Mathf.Clamp01(7 - a));
                Ui.Shadow(new Rect(Ui.W - 520, y, 500, 26), feed[i].Text, new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleRight }, feed[i].Col);
                GUI.color = keep; y -= 26;
            }
            // cascata: icone grande no centro da tela + nome do item
            if (cascadeNow != null)
            {
                var id = GameData.Item(cascadeNow.Id);
                float t = now - cascadeT0;
                // The icon grows from 0.6 to full size during the first 1/6 s, then stays.
                float pop = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(t * 6f)); // entra crescendo e fica
                // abaixo do resultado da masterpiece quando ele estiver em cena (e do selo de nivel)
                float im = WevResultShown ? Mathf.Max(Ui.H * 0.30f, WevResultBottom + 70f + (now - levelT0 < 4f ? 96 : 0)) : Ui.H * 0.30f;
                var rect = new Rect(Ui.W / 2f - 60 * pop, im - 60 * pop, 120 * pop, 120 * pop);
                Ui.ItemSlot(rect, cascadeNow);
                Ui.Shadow(new Rect(Ui.W / 2f - 300, rect.yMax + 6, 600, 32), "<size=24><b>" + id.Name + (cascadeNow.N > 1 ? " x" + cascadeNow.N : "") + "</b></size>",
                    Ui.Center, id.Stack ? Ui.TierColor[Mathf.Clamp(id.Tier, 0, 6)] : Ui.QualityColor[Mathf.Clamp(cascadeNow.Q, 0, 3)]);
                // Shows how many items are still queued behind the one on screen.
                if (cascade.Count > 0)
                    Ui.Shadow(new Rect(Ui.W / 2f - 300, rect.yMax + 38, 600, 22), "<size=14>+" + cascade.Count + " itens</size>", Ui.Center);
            }
        }

        // ------------------ baú: halo passivo + hold de 2s ------------------

        // segura-pra-abrir: rearma ao trocar de baú, abre depois de 2 s segurando.
        void StepChestHold(bool held)
        {
            // Only an unopened chest in focus qualifies; anything else counts as no chest.
            var ch = CurrentEnt && CurrentEnt.Type == 3 && !CurrentEnt.Opened ? CurrentEnt : null;
            // halo dos baús: liga só no baú em foco, fora de painel e chat
            ChestFocus = ch != null && Panel == "" && !Chatting;
            // Releasing clears both hold and sent ids. Holding with no chest clears only the hold,
            // so that chest won't reopen without a release.
            if (!held || ch == null) { chestHoldId = 0; if (!held) chestSentId = 0; return; }
            // Press at t=10 sends open_start and arms the hold. At t≥12 it sends open and records
            // the id, then returns here every frame until the key is released.
            if (chestSentId == ch.Id) return; // já abriu: hold destravado ate soltar E segurar de novo
            if (chestHoldId != ch.Id) // OPEN_START só no instante do rearme — nunca por frame
            { chestHoldId = ch.Id; chestHoldT0 = Time.time; Net.I.Send("open_start", null, ch.Id); return; }
            if (Time.time - chestHoldT0 >= 2f) { Net.I.Send("open", null, ch.Id); chestSentId = ch.Id; chestHoldId = 0; }
        }

        /// <summary>
        /// Returns -1 when no hold is armed, otherwise hold progress clamped to 0..1 over 2 s.
        /// </summary>
        public float ChestHold01 => chestHoldId == 0 ? -1f : Mathf.Clamp01((Time.time - chestHoldT0) / 2f);

        // rotulo de coleta: caixinha com linhas de "vida" do no (mesma cor do tier do UI)
        static GUIStyle GatherLine
        {
            // The cached style is rebuilt whenever Ui.Center is a different instance, for example
            // after a skin reload.
            get { if (gatherLine == null || gatherBase != Ui.Center) { gatherBase = Ui.Center; gatherLine = new GUIStyle(Ui.Center) { wordWrap = false, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) }; } return gatherLine; }
        }
        void DrawGatherNode(float y)
        {
            var t = GatherNode();
            if (!t) return;
            // A MaxHp of 0 or less falls back to 4 segments, and remaining hits are clamped to
            // 0..max.
            int max = t.MaxHp > 0 ? t.MaxHp : 4, left = Mathf.Clamp(t.Hp, 0, max);
            var c = Ui.TierColor[Mathf.Clamp(t.Tier, 1, 6)];
            bool auto = autoGather == t.Id; // coleta automática neste nó: "coletando"
            string info = L.T("<color=#" + ColorUtility.ToHtmlStringRGB(c) + "><b>" + t.Name + "</b></color>   <size=15>restam <b>" + left + "</b>/" + max + (auto ? "   •   <color=#9be29b>coletando</color>" : "") + "</size>");
            // The box fits the text plus 40 px, clamped to 380..760.
            float bw = Mathf.Clamp(GatherLine.CalcSize(new GUIContent(info)).x + 40f, 380f, 760f);
            var bg = new Rect(Ui.W / 2f - bw / 2, y, bw, EqCell);
            Art2D.Panel(bg, "hud_panel_soft", 14);
            var textRect = new Rect(bg.x + 12, bg.y + 4, bg.width - 24, 28);
            Ui.CheckFit(textRect, info, GatherLine); GUI.Label(textRect, info, GatherLine);
            // Splits the inner width into max segments with 6-px gaps. Width 400 and max 4 give
            // (376-18)/4 = 89.5 px each.
            float lw = (bg.width - 24 - (max - 1) * 6) / max;
            for (int i = 0; i < max; i++)
            {
                var r = new Rect(bg.x + 12 + i * (lw + 6), bg.y + 38, lw, 12);
                Ui.Fill(r, i < left ? c : new Color(0, 0, 0, 0.55f));
                Ui.Frame(r, new Color(1, 1, 1, 0.25f));
            }
        }

        void DrawPrompt(PlayerController pc)
        {
            // No prompt is drawn while a panel is open or the player is dead.
            if (Panel != "" || Net.I.Self.Dead) return;
            string s = null;
            // Entity targets take precedence over zone interacts. An auto-gathered node yields no
            // prompt text because its gather panel already shows progress.
            if (CurrentEnt != null) s = CurrentEnt.Type == 6 ? (CurrentEnt.State == 2 ? "Atravessar: " : "Entrar: ") + CurrentEnt.Name
                : CurrentEnt.Type == 3 ? "Abrir " + CurrentEnt.Name + " (segure " + 2f.ToString("0") + " s)"
                : CurrentEnt.Type == 4 ? "Ver saque"
                : (autoGather == CurrentEnt.Id ? null /*painel de coleta cuida*/ : "Coletar " + CurrentEnt.Name);
            else if (Current != null) s = Current.Kind == "portal" ? "Atravessar: " + Current.Label
                : Current.Kind == "plot" ? PlotPrompt(Current.Index)
                : Current.Kind == "lot" ? LotPrompt(Current.Index)
                : (Current.Npc != null && Current.Npc.Id.StartsWith("farm_station") ? "Usar: " : "Falar: ") + Current.Label;
            // painel de vida do nó abaixo do prompt
            DrawGatherNode(Ui.H / 2f + 110f + (s != null ? 56 : 0));
            // The gather panel is drawn before this return, so it shows even without a prompt. It
            // shifts 56 px down to clear the 48-px prompt box when one exists.
            if (s == null) return;
            s = L.T(s);
            // Chests show the chest binding and every other target the interact binding.
            string key = "<b>" + (CurrentEnt != null && CurrentEnt.Type == 3 ? Binds.ShortOf("chest") : Binds.ShortOf("interact")) + "</b>";
            float kw = Mathf.Max(34f, GatherLine.CalcSize(new GUIContent(key)).x + 14f);
            float lw = GatherLine.CalcSize(new GUIContent(s)).x;
            // The width adds the key box, padding and text, clamped to 280..W-40.
            float bw = Mathf.Clamp(14f + kw + 14f + lw + 24f, 280f, Ui.W - 40f);
            var bg = new Rect(Ui.W / 2f - bw / 2, Ui.H / 2f + 110f, bw, 48f);
            Art2D.Panel(bg, "hud_panel_soft", 16);
            var key1 = new Rect(bg.x + 14, bg.y + 9, kw, 30);
            Art2D.Panel(key1, "hud_key", 7);
            Ui.Label(key1, key, GatherLine);
            var r1 = new Rect(key1.xMax + 8, bg.y, bg.xMax - 10 - key1.xMax - 8, bg.height);
            Ui.CheckFit(r1, s, GatherLine); GUI.Label(r1, s, GatherLine);
            // segura-pra-abrir: barra de progresso (o estado do hold mora em StepChestHold)
            float hold = ChestHold01;
            // The hold bar is drawn under the prompt only while a hold is armed on the current
            // chest.
            if (hold >= 0f && CurrentEnt != null && CurrentEnt.Type == 3)
            {
                var hb = new Rect(bg.x + 14, bg.yMax + 6, bg.width - 28, 12);
                Ui.Fill(hb, new Color(0, 0, 0, 0.6f));
                Ui.Fill(new Rect(hb.x, hb.y, hb.width * hold, hb.height), Entities.RarityColor[Mathf.Clamp(CurrentEnt.Rarity, 1, 4)]);
                Ui.Frame(hb, new Color(1, 1, 1, 0.3f));
            }
        }
    }
}
