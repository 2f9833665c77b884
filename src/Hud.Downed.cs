/*
 * Draws the HUD for the downed state and the raid and corrupted-shrine panels, and turns a held
 * interact key near a downed player into a revive or finish request. Host events fill the shared
 * downChans dictionary, keyed by the channeling entity's id. StepDown runs each update: it drops
 * stale channels, picks DownTarget with FindDowned and drives the request flow in StepDownHold.
 * The draw methods only read that state: MyChan, downEndAt and the cached zone rule. The side
 * tests AllyOf and HostileTo return false for anything that is not a player in a loaded zone, so a
 * body can be neither.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // PAPEL: a HUD do estado Derrubado e o que está à volta dela.
    // - Eventos do host: derrubado, levantado e canal de revive/finalizar.
    // - Segurar E num derrubado próximo inicia o revive (aliado) ou o finalizar (hostil).
    // - Desenho: aro e cartão do canal, corpos caídos, lista do grupo, minimapa e vida da montaria.
    // - Painéis do santuário corrompido e do grupo de ataque, com o quadro de resultado e a faixa da raid.
    public sealed partial class Hud
    {
        // ============ masmorra corrompida / grupo de ataque ============
        // Quadro de fim da masmorra corrompida: entra em 0,3 s e some entre 8,2 s e 9 s.
        void DrawCorrResult(SelfState self, CorrState c)
        {
            // Seconds since the result was shown; corrResultAt is set outside this method.
            float t = Time.time - corrResultAt;
            // Fade in over 0.3 s and fade out over the last 0.8 s. At t = 0.15 the fade-in term
            // gives 0.5; at t = 8.6 the fade-out term gives (9 − 8.6) / 0.8 = 0.5. Before 8.2 s
            // the value is above 1 and clamps to 1, and after 9 s it is negative and clamps to 0.
            float alpha = Mathf.Clamp01(Mathf.Min(t / 0.3f, (9f - t) / 0.8f));
            // The tint is saved so the fade applies only to this panel and is restored at the end.
            Color keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            var r = new Rect(Ui.W / 2f - 360f, Ui.H * 0.38f, 720f, 170f);
            Art2D.Panel(r, "hud_panel", 20);
            Ui.Frame(r, c.Won ? Ui.Gold : CorrLook.Orange, 2f);
            Ui.Shadow(new Rect(r.x, r.y + 10f, r.width, 40f), "<size=30><b>" + (c.Won ? "VITÓRIA" : "MASMORRA CORROMPIDA") + "</b></size>", Ui.Center, c.Won ? Ui.Gold : CorrLook.Orange);
            Ui.Label(new Rect(r.x + 24f, r.y + 54f, r.width - 48f, 74f), "<size=15>" + c.Result + "</size>", Ui.Center);
            // A gain is green with a plus sign, a loss is red and already carries its minus sign,
            // and zero shows as ±0.
            string inf = c.InfamyDelta > 0 ? "<color=#7fdc8a>+" + c.InfamyDelta + "</color>"
                : c.InfamyDelta < 0 ? "<color=#ff6a5a>" + c.InfamyDelta + "</color>" : "±0";
            Ui.Label(new Rect(r.x, r.y + 132f, r.width, 28f), "Infâmia " + inf + "   •   agora <b>" + self.InfamyC + "</b> (faixa ×" + Rules.InfamyMulOf(self.InfamyC).ToString("0.00") + ")", Ui.Center);
            GUI.color = keep;
        }

        // Faixa da raid no topo: nome, andar e jogadores; na Ancestral, também o estado da decisão dos andares.
        void DrawRaidBar(RaidState rd, float now)
        {
            // The Ancient variant is 24 px taller to fit the second status line.
            var r = new Rect(Ui.W / 2f - 300f, 100f, 600f, rd.Ancient ? 74 : 50);
            Art2D.Panel(r, "hud_panel_soft", 14);
            Ui.Frame(r, rd.Ancient ? CorrLook.AncientGold : CorrLook.GroupBlue, 1f);
            Ui.Label(new Rect(r.x + 14f, r.y + 10f, r.width - 28f, 28f), "<b>" + rd.Name + "</b>   Andar <b>" + rd.Floor + "/" + rd.Floors + "</b>   •   " + rd.Players + (rd.Players == 1 ? " jogador" : " jogadores"), Ui.Body);
            if (!rd.Ancient) return;
            // Before the decision, the line shows how many players are still missing, floored at
            // 0, and a countdown that never goes below zero. For example, if Rules.AncientMin were
            // 5 with 3 players present, it would read "Faltam 2".
            string line = !rd.Decided
                ? "Faltam " + Mathf.Max(0, Rules.AncientMin - rd.Players) + " para abrir os 3 andares  •  decide em " + Ui.Mmss(Mathf.Max(0f, rd.DecideAt - now))
                : rd.Reduced ? "Versão reduzida: só o 1º andar" : "Inteira: a escada aparece quando o chefe do andar cai";
            Ui.Label(new Rect(r.x + 14f, r.y + 40f, r.width - 28f, 26f), "<size=14><color=#f2c75c>" + line + "</color></size>", Ui.Body);
        }

        [HudPanel("corr", "Santuário Corrompido")]
        void DrawCorrPanel(Rect body)
        {
            // Reads the shrine state straight from the network singleton on every draw, so the
            // countdown stays live while the panel is open.
            var c = Net.I.Self.Corr;
            float left = Mathf.Max(0f, c.ShrineUntil - Net.I.ServerNow);
            float x = body.x + 20f, y = body.y + 16f, w = body.width - 40f;
            // Level is clamped to 0..1 before indexing LevelName, so an out-of-range level still
            // picks a valid name.
            Ui.Label(new Rect(x, y, w, 60f), "O santuário fica aceso por " + Mathf.CeilToInt(left) + " s. <b>Seguir</b>: a masmorra é sua (outro jogador ainda pode invadir). <b>Invadir</b>: você deixa esta e vai duelar na masmorra corrompida de outro jogador do mesmo nível (" + CorrProto.LevelName[Mathf.Clamp(c.Level, 0, 1)] + "), tier até 1 de diferença.", Ui.Body);
            y += 82f;
            // The divisor is floored at 1, so a zero shrine duration cannot divide by zero. The
            // bar empties as the remaining time runs out.
            Art2D.Bar(new Rect(x, y, w, 22f), left / Mathf.Max(1f, Rules.CorrShrineSec), "cast_fill", "<size=14>" + Mathf.CeilToInt(left) + " s</size>");
            y += 40f;
            if (Ui.Button(new Rect(x, y, w / 2f - 10f, 56f), "<size=20>Seguir</size>", true, true))
            {
                // Choice 0 means follow and choice 1 means invade. Clearing Panel closes this
                // panel right after either choice.
                Net.I.Send("corr_choice", null, 0);
                Panel = "";
                Sfx.Play("pick", 1f);
            }
            if (Ui.Button(new Rect(x + w / 2f + 10f, y, w / 2f - 10f, 56f), "<size=20>Invadir</size>", false, true))
            {
                Net.I.Send("corr_choice", null, 1);
                Panel = "";
                Sfx.Play("pick", 1f);
            }
            y += 70f;
            Ui.Label(new Rect(x, y, w, 60f), "<size=14><color=#9aa6b5>Vencer o duelo: o baú final da masmorra e Infâmia +" + Rules.InfamyWin + ". Perder: Infâmia −" + Rules.InfamyLose + (c.Level == 1 ? " e, no Perseguidor, tudo o que você carrega e veste." : ".") + " O dono que destruir " + Rules.CorrShardsNeed + " fragmentos expulsa o invasor.</color></size>", Ui.Body);
        }

        [HudPanel("raid", "Grupo de ataque")]
        void DrawRaidPanel(Rect body)
        {
            var self = Net.I.Self;
            var rd = self.Raid;
            float x = body.x + 20f, y = body.y + 16f, w = body.width - 40f;
            // The first name in the party list counts as the leader.
            bool leader = self.Party.Count > 0 && self.Party[0] == self.Name;
            Ui.Label(new Rect(x, y, w, ChatRowH), "Dois grupos ligados (até " + Rules.RaidMax + " jogadores) contam como um só: para a Masmorra Ancestral, o castelo e o chefe de mundo. Só os líderes ligam e desligam.", Ui.Body);
            y += 64f;
            // The panel returns at the first case that applies: no party, already linked, or not
            // the leader. A pending request is shown before the leader check, so non-leaders still
            // see it.
            if (self.Party.Count == 0)
            {
                Ui.Label(new Rect(x, y, w, 30f), "<color=#9aa6b5>Você não está num grupo (P).</color>", Ui.Body);
                return;
            }
            Ui.Label(new Rect(x, y, w, 26f), "<b>Seu grupo</b> (" + self.Party.Count + "): " + string.Join(", ", self.Party), Ui.Body);
            y += 30f;
            if (rd.Linked.Count > 0)
            {
                Ui.Label(new Rect(x, y, w, 26f), "<b>Ligado com o grupo de " + rd.LinkWith + "</b> (" + rd.Linked.Count + "): " + string.Join(", ", rd.Linked), Ui.Body);
                y += 30f;
                Ui.Label(new Rect(x, y, w, 26f), "Total: <b>" + (self.Party.Count + rd.Linked.Count) + "</b> de " + Rules.RaidMax, Ui.Body);
                y += 40f;
                // Only the leader gets the unlink button; others see the linked roster only.
                if (leader && Ui.Button(new Rect(x, y, 260f, 48f), "Desfazer o grupo de ataque", false, true))
                    Net.I.Send("raid_unlink");
                return;
            }
            if (rd.LinkAsk != "")
            {
                Ui.Label(new Rect(x, y, w, 26f), "<color=#f2c75c>" + rd.LinkAsk + " quer ligar os grupos.</color>", Ui.Body);
                y += 32f;
                if (leader && Ui.Button(new Rect(x, y, 260f, 48f), "Ligar com " + rd.LinkAsk, true, true))
                    Net.I.Send("raid_link", null, 0, 0, rd.LinkAsk);
                y += 60f;
            }
            if (!leader)
            {
                Ui.Label(new Rect(x, y, w, 26f), "<color=#9aa6b5>Só o líder do grupo liga os grupos.</color>", Ui.Body);
                return;
            }
            Ui.Label(new Rect(x, y, w, 26f), "Líder do outro grupo:", Ui.Body);
            y += 30f;
            // The field is capped at 16 characters. A null raidName is treated as empty.
            raidName = GUI.TextField(new Rect(x, y, 360f, ChatRowH), raidName ?? "", 16, Ui.Field);
            // The request is sent only when the trimmed name is not empty, and the trimmed form is
            // what is sent.
            if (Ui.Button(new Rect(x + 380f, y, 200f, ChatRowH), "Pedir ligação", true, true) && raidName.Trim() != "")
                Net.I.Send("raid_link", null, 0, 0, raidName.Trim());
        }

        // ============ lados ============
        static bool SameGroup(EntityView v)
        {
            var self = Net.I.Self;
            // && binds before ||, so the guild match counts only when the player's own tag is not
            // empty. Party membership alone is enough.
            return self.Party.Contains(v.Name) || self.GuildTag != "" && v.Tag == self.GuildTag;
        }

        // Só jogadores (Type 0) numa zona conhecida; a regra de lados é a de Sides.
        public static bool AllyOf(EntityView v)
        {
            // AllyOf and HostileTo both feed the same arguments to Sides. The two zero arguments
            // are passed as literals here.
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            if (zd == null || !v || v.Type != 0) return false;
            return Sides.Ally(ZoneColor.Of(zd), zd.Faction, Net.I.Self.Faction, v.Faction, SameGroup(v), 0, 0, Net.I.Self.Hostile, RepFlagOf(v, zd), SiegeWith(v));
        }

        /// <summary>
        /// Same guards as AllyOf. A body for which both are false is treated as neutral: grey, and
        /// not a target for revive or finish.
        /// </summary>
        public static bool HostileTo(EntityView v)
        {
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            if (zd == null || !v || v.Type != 0) return false;
            return Sides.Hostile(ZoneColor.Of(zd), zd.Faction, Net.I.Self.Faction, v.Faction, SameGroup(v), 0, 0, Net.I.Self.Hostile, RepFlagOf(v, zd), SiegeWith(v));
        }

        // Regra de derrube da zona em curso, recalculada só ao trocar de zona.
        DeathRule ZoneRule()
        {
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            // With no zone, a rule already cached from an earlier zone is returned as is. Only
            // when nothing is cached is DeathRule.Of(0) built and stored.
            if (zd == null) return downRule ?? (downRule = DeathRule.Of(0));
            // The rule is rebuilt only when the zone id changes, so zone rules are not recomputed
            // every frame.
            if (downRule == null || downRuleZone != zd.Id)
            {
                downRule = DeathRule.Of(zd);
                downRuleZone = zd.Id;
            }
            return downRule;
        }

        // Segundos com vírgula; inteiros sem casa decimal.
        static string Sec(float s)
        {
            // Values within 0.05 of a whole number print with no decimal place. So 2.98 gives "3"
            // and 2.5 gives "2,5". The dot-to-comma swap assumes the format produced a dot.
            return s.ToString(Mathf.Abs(s - Mathf.Round(s)) < 0.05f ? "0" : "0.0").Replace('.', ',');
        }

        // ============ eventos do host ============
        [HudEv("down")]
        void OnDownEv(Ev e)
        {
            // e.A is the entity that was downed.
            if (e.A == Net.I.MyId)
            {
                Sfx.Play("hurt", 1f);
                // Um pedido de desistência anterior não vale para a nova queda.
                downGiveAskT = -99f;
                return;
            }
            var v = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
            if (!v) return;
            bool ally = AllyOf(v);
            // Colour follows the side: green for an ally, red for a hostile, grey otherwise.
            FloatNumber(v.Top, "DERRUBADO", ally ? DownGreen : HostileTo(v) ? DownRed : DownGray, 1.1f);
            // The feed entry appears only for allies who are also party or guild mates.
            if (ally && SameGroup(v)) Feed(v.Name + " foi derrubado", DownRed);
        }

        [HudEv("raise")]
        void OnRaiseEv(Ev e)
        {
            // Quem levantou não tem mais canal algum sobre si.
            foreach (int ch in new List<int>(downChans.Keys))
                if (downChans[ch].Target == e.A) downChans.Remove(ch);
            if (e.A == Net.I.MyId)
            {
                // If there is no local player object, the effect plays at the world origin.
                DownedBody.RaiseFx(Game.I.Player ? Game.I.Player.transform.position : Vector3.zero, true);
                return;
            }
            var v = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
            if (!v) return;
            DownedBody.RaiseFx(v.transform.position, false);
            FloatNumber(v.Top, "De pé!", DownGreen, 1f);
        }

        // O canal vigente (revive/finish) de quem está sustentando; B <= 0 encerra.
        [HudEv("chan")]
        void OnChanEv(Ev e)
        {
            // Key e.A is the channeler, e.C the target, e.S the kind, and e.B the duration in
            // milliseconds. A non-positive duration ends that channeler's entry.
            if (e.B <= 0) { downChans.Remove(e.A); return; }
            // The duration converts from ms with a 0.1 s floor. B = 2500 gives Dur = 2.5, and B =
            // 40 gives 0.1, which also keeps the progress divisions away from zero.
            downChans[e.A] = new DownChan { Target = e.C, Kind = e.S ?? "", T0 = Time.time, Dur = Mathf.Max(0.1f, e.B / 1000f) };
            // The sound plays only when the local player is the target of the channel.
            if (e.C == Net.I.MyId) Sfx.Play(e.S == "finish" ? "hurt" : "magic", 0.6f);
        }

        // A montaria levou um golpe: a barra pisca.
        [HudEv("mounthit")]
        void OnMountHitEv(Ev e)
        {
            // DrawMountHp flashes the bar white for 0.35 s after this timestamp.
            mountHitT0 = Time.time;
            Sfx.Play("hit", 0.5f);
        }

        [HudUpdate]
        void StepDown()
        {
            var self = Net.I.Self;
            var pc = Game.I.Player;
            if (!pc || self == null) return;
            DownedCam.Ensure(pc);
            // Canais cujo fim nunca chegou: descartados 1,5 s após o prazo.
            if (downChans.Count > 0) foreach (int id in new List<int>(downChans.Keys))
                if (Time.time - downChans[id].T0 > downChans[id].Dur + 1.5f) downChans.Remove(id);
            // While the local player is down, no revive or finish can be started from here, and
            // any hold in progress is ended.
            if (self.Down)
            {
                // Prazo do próprio: ressincroniza a cada nova versão do estado.
                if (self.Ver != downVer || !downWas) { downVer = self.Ver; downEndAt = Time.time + self.DownLeft; }
                if (!downWas) { downWas = true; downGiveAskT = -99f; }
                // Derrubado ainda gira a câmara com o botão direito.
                if (!Chatting && !pc.BotControl && Input.GetMouseButton(1))
                {
                    float sens = PlayerPrefs.GetFloat("tides.sens", 2.2f);
                    pc.Yaw += Input.GetAxis("Mouse X") * sens;
                    // Pitch stays within −60..40 degrees. Yaw is not clamped.
                    pc.Pitch = Mathf.Clamp(pc.Pitch - Input.GetAxis("Mouse Y") * sens, -60f, 40f);
                }
                // R = Desistir.
                if (!Chatting && Keys.Down(KeyCode.R)) AskGiveUp();
                DownTarget = null; DownHoldEnd();
                return;
            }
            // Leaving the downed state clears the flag, so the next fall resyncs the deadline and
            // the give-up arm.
            downWas = false; DownTarget = null;
            // Alvo de revive/finalizar: o derrubado mais perto em alcance — o host é quem valida.
            if (!self.Dead && Panel == "" && !Chatting && !Placing && !CurrentEnt && Current == null)
                DownTarget = FindDowned(pc);
            StepDownHold(pc);
        }

        // Desistência do derrubado. Onde ele pode ser finalizado, o 1º pedido só arma e um 2º em até 4 s confirma;
        // nos demais casos o pedido vai direto.
        public void AskGiveUp()
        {
            if (!Net.I.Self.Down) return;
            // Arms and returns without sending when the last arm is older than 4 s. Pressing at t
            // = 10 arms; a press at 12 is 2 s later and sends; a press at 15 would instead re-arm.
            if (Net.I.Self.DownFinish && Time.time - downGiveAskT > 4f) { downGiveAskT = Time.time; return; }
            Net.I.Send("giveup");
            // After sending, the arm is reset so the next give-up request starts over.
            downGiveAskT = -99f;
        }

        // Derrubado mais perto no plano (e até 3 m de altura): aliado vira revive; hostil só vira finalizar
        // quando a regra da zona permite.
        EntityView FindDowned(PlayerController pc)
        {
            EntityView best = null;
            // The search radius starts just past revive range and shrinks to each accepted
            // distance, so the nearest valid body wins. A later body at exactly the same distance
            // replaces the earlier one.
            float bd = Rules.ReviveRange + 0.2f;
            Vector3 me = pc.transform.position;
            bool allyBest = false;
            foreach (var v in Game.I.Entities.Views.Values)
            {
                // State 5 is the downed state everywhere in this file.
                if (!v || v.Type != 0 || v.State != 5) continue;
                Vector3 d = v.transform.position - me;
                // Distance is measured in the horizontal plane only; height is checked on its own,
                // against 3 m.
                float h = new Vector2(d.x, d.z).magnitude;
                if (h > bd || Mathf.Abs(d.y) > 3f) continue;
                bool ally = AllyOf(v);
                if (!ally && !(ZoneRule().Finish && HostileTo(v))) continue;   // o mesmo E revive ou finaliza
                bd = h; best = v; allyBest = ally;
            }
            // DownTargetAlly is set as a side effect. StepDownHold and DrawDownHud read it
            // together with the returned target.
            DownTargetAlly = allyBest;
            return best;
        }

        // ============ o toque (E segurado) ============
        void DownHoldEnd()
        {
            // downHoldId 0 means no hold is active, so repeated calls do nothing.
            if (downHoldId == 0) return;
            // Sem alvo: encerra o toque mantido neste cliente.
            Net.I.Send(downHoldKind + "_start");
            downHoldId = 0;
        }

        void StepDownHold(PlayerController pc)
        {
            if (!(DownTarget && Keys.ActHeld("interact"))) { DownHoldEnd(); return; }
            string kind = DownTargetAlly ? "revive" : "finish";
            // A new target or a switch between revive and finish restarts the flow. The old hold
            // ends before the new start is sent.
            if (downHoldId != DownTarget.Id || downHoldKind != kind)
            {
                DownHoldEnd();
                downHoldId = DownTarget.Id; downHoldKind = kind;
                downHoldSentAt = Time.time; downHoldDone = false;
                // Any cast in progress is cancelled and mount casting is reset before the start
                // request goes out.
                pc.Weapons.CancelCast();
                // Revive/finalizar não se faz montado: desmonta antes do start.
                if (pc.Mounted) pc.ToggleMount();
                pc.MountCast = -1f;
                Net.I.Send(kind + "_start", null, downHoldId);
                return;
            }
            // Sem o meu canal sobre este alvo há mais de 1,5 s: repete o start.
            if (!downChans.TryGetValue(Net.I.MyId, out var ch) || ch.Target != downHoldId)
            {
                if (Time.time - downHoldSentAt > 1.5f)
                { downHoldSentAt = Time.time; downHoldDone = false; Net.I.Send(downHoldKind + "_start", null, downHoldId); }
                return;
            }
            // Prazo do canal cumprido: envia o fim uma vez; a confirmação é do host.
            if (!downHoldDone && Time.time - ch.T0 >= ch.Dur)
            {
                downHoldDone = true;
                Net.I.Send(downHoldKind, null, downHoldId);
            }
        }

        /// <summary>
        /// The local player's own channel entry, or null if there is none.
        /// </summary>
        DownChan MyChan => downChans.TryGetValue(Net.I.MyId, out var c) ? c : null;
        public bool DownChanneling => MyChan != null;
        /// <summary>
        /// Progress from 0 to 1, and 0 when no channel is active.
        /// </summary>
        public float DownChan01 => MyChan is DownChan c ? Mathf.Clamp01((Time.time - c.T0) / c.Dur) : 0f;

        // ============ desenho ============
        // Aro de traços em volta de um ponto, preenchido até pct.
        static void DownRing(Vector2 c, float radius, float pct, Color on, Color off, int n = 40, float w = 4f, float len = 10f)
        {
            // Drawing happens only on Repaint, so layout and input passes skip the per-dash matrix
            // work.
            if (Event.current.type != EventType.Repaint) return;
            for (int i = 0; i < n; i++)
            {
                // Each dash is rotated about the center. GUI.matrix is set back to the value
                // Rotate returned before the next dash.
                Matrix4x4 svd = Rotate(i * 360f / n, c);
                // A dash is lit when its midpoint is within pct. With n = 40 and pct = 0.5, dashes
                // 0..19 are lit, since (19 + 0.5) / 40 = 0.4875 while 20.5 / 40 exceeds 0.5.
                Ui.Fill(new Rect(c.x - w / 2f, c.y - radius, w, len), (i + 0.5f) / n <= pct ? on : off);
                GUI.matrix = svd;
            }
        }

        static void DownIcon(Rect r, string icon, string letter, Color col)
        {
            // When the icon cannot be drawn, a framed box with a letter is drawn instead. The
            // letter is 62% of the height, so a 32 px icon gets size 20.
            if (Art2D.DrawFit(r, icon, null)) return;
            Ui.Fill(r, new Color(0.03f, 0.04f, 0.06f, 0.85f));
            Ui.Frame(r, col, 2f);
            Ui.Shadow(r, "<size=" + Mathf.RoundToInt(r.height * 0.62f) + "><b>" + letter + "</b></size>", Ui.Center, col);
        }

        [HudDraw(Order = 40)]
        void DrawDownHud()
        {
            var self = Net.I.Self;
            var pc = Game.I.Player;
            if (!pc || self == null) return;
            // These four layers draw even when the player is dead or a panel is open. The center
            // card below does not.
            DrawMountHp(self, pc);
            DrawPartyDown(self);
            DrawMiniDown(pc);
            DrawDownedBodies(pc);
            if (self.Dead || Panel != "") return;
            float cx = Ui.W / 2f, cy = Ui.H / 2f;
            var chan = MyChan;
            // An active channel takes priority over the hold prompt and returns early, so only one
            // center card shows.
            if (chan != null)
            {
                bool revive = chan.Kind == "revive";
                Color col = revive ? DownGreen : DownRed;
                float pct = Mathf.Clamp01((Time.time - chan.T0) / chan.Dur);
                var an = Game.I.Entities.Get(chan.Target);
                string who = an ? an.Name : "";
                DownRing(new Vector2(cx, cy), 46f, pct, col, new Color(0f, 0f, 0f, 0.55f));
                DownIcon(new Rect(cx - 16f, cy - 16f, 32f, 32f), revive ? "ic_reviving" : "ic_finish", revive ? "+" : "X", col);
                // Remaining time is Dur × (1 − pct). Dur 3 at pct 0.5 shows "1,5s".
                string line = "<b>" + (revive ? "Levantando " : "Finalizando ") + who + "</b>  " + Sec(Mathf.Max(0f, chan.Dur * (1f - pct))) + "s";
                string hint = "<size=14>solte " + Binds.ShortOf("interact") + " para cancelar  •  andar, atacar ou levar dano interrompe</size>";
                // The card width fits the wider of the translated line and hint, plus 44 px, kept
                // within 360..900.
                float bw = Mathf.Clamp(Mathf.Max(Ui.Center.CalcSize(new GUIContent(L.T(line))).x, Ui.Center.CalcSize(new GUIContent(L.T(hint))).x) + 44f, 360f, 900f);
                Art2D.Panel(new Rect(cx - bw / 2f, cy + 60f, bw, 62f), "hud_panel_soft", 16);
                Ui.Shadow(new Rect(cx - bw / 2f, cy + 64f, bw, 28f), line, Ui.Center, col);
                Ui.Shadow(new Rect(cx - bw / 2f, cy + 92f, bw, 22f), hint, Ui.Center, new Color(0.86f, 0.89f, 0.93f));
                return;
            }
            if (!DownTarget) return;
            var rule = ZoneRule();
            bool ally = DownTargetAlly;
            Color c = ally ? DownGreen : DownRed;
            // The prompt shows the zone rule's duration for the chosen action, not a live channel
            // time.
            string prompt = "Segure para " + (ally ? "reviver " : "finalizar ") + DownTarget.Name + "  (" + Sec(ally ? rule.ReviveSec : rule.FinishSec) + " s)";
            // The width is the prompt width plus 150 px for the key box and icon, clamped to
            // 320..820.
            float w = Mathf.Clamp(Ui.Center.CalcSize(new GUIContent(prompt)).x + 150f, 320f, 820f);
            var card = new Rect(cx - w / 2f, cy + 110f, w, 48f);
            Art2D.Panel(card, "hud_panel_soft", 16);
            var keyR = new Rect(card.x + 14f, card.y + 9f, 34f, 30f);
            Art2D.Panel(keyR, "hud_key", 7);
            Ui.Label(keyR, "<b>" + Binds.ShortOf("interact") + "</b>", Ui.Center);
            DownIcon(new Rect(card.x + 56f, card.y + 8f, 32f, 32f), ally ? "ic_reviving" : "ic_finish", ally ? "+" : "X", c);
            Ui.Shadow(new Rect(card.x + 96f, card.y, card.width - 106f, card.height), prompt, Ui.Center, c);
        }

        // Corpos caídos a até 60 m da câmara: ícone pulsante, segundos restantes e a barra do canal sobre eles.
        // Verde = aliado (revive), vermelho = hostil (finaliza), cinza = neutro.
        void DrawDownedBodies(PlayerController pc)
        {
            Vector3 eye = pc.Cam.transform.position;
            foreach (var v in Game.I.Entities.Views.Values)
            {
                if (!v || v.Type != 0 || v.State != 5) continue;
                // Range is measured from the camera, not from the player.
                if (Vector3.Distance(eye, v.transform.position) > 60f) continue;
                // Bodies behind the camera, off screen, or under the top-right HUD are skipped.
                if (!Screen2(v.transform.position + Vector3.up * 1.1f, out var s, out _) || UnderTopRightHud(s)) continue;
                bool ally = AllyOf(v);
                bool enemy = !ally && HostileTo(v);
                Color c = ally ? DownGreen : enemy ? DownRed : DownGray;
                // Alpha swings between 0.5 and 1.0.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 4f);
                Color keep = GUI.color; GUI.color = new Color(1f, 1f, 1f, pulse);
                DownIcon(new Rect(s.x - TreeGap / 2f, s.y - SmallSlot, TreeGap, TreeGap), ally ? "ic_reviving" : enemy ? "ic_finish" : "ic_down", ally ? "+" : enemy ? "X" : "!", c);
                GUI.color = keep;
                // The downed entity's Hp is shown as its remaining seconds, floored at 0.
                Ui.Shadow(new Rect(s.x - 200f, s.y - 22f, 400f, 20f), "<size=14><b>DERRUBADO</b>  " + Mathf.Max(0, v.Hp) + "s</size>", NameStyle, c);
                // Canal que está sustentando este (revive ou finalizar).
                foreach (var k in downChans)
                    if (k.Value.Target == v.Id)
                    {
                        bool rev = k.Value.Kind == "revive";
                        Ui.Bar(new Rect(s.x - 60f, s.y, 120f, 9f), Mathf.Clamp01((Time.time - k.Value.T0) / k.Value.Dur), rev ? Ui.Green : Ui.Red);
                        break;
                    }
            }
        }

        // Lista do grupo: ao lado do nome de cada membro derrubado, "derrubado" e os segundos restantes
        // (o próprio pelo prazo local).
        void DrawPartyDown(SelfState self)
        {
            // The list needs the entity registry, since membership is matched by name against the
            // views.
            if (self.Party.Count == 0 || !Game.I.Entities) return;
            var svd = ScaleAround(UiPrefs.Left, Vector2.zero);
            // Rows start at partyY and advance 26 px per member, whether or not that member is
            // down, so the tags line up with the party list rows.
            float y = partyY;
            foreach (var pn in self.Party)
            {
                EntityView hit = null;
                foreach (var v in Game.I.Entities.Views.Values)
                    if (v && v.Type == 0 && v.State == 5 && v.Name == pn) { hit = v; break; }
                // The player's own entry uses the local deadline, so it works even without a
                // matching view.
                bool mine = pn == self.Name && self.Down;
                if (hit || mine)
                {
                    float nx = 34f + sStat.CalcSize(new GUIContent("◆  " + pn)).x + 12f;
                    // Other members use the view's Hp as their seconds left, floored at 0.
                    int left = mine ? Mathf.CeilToInt(Mathf.Max(0f, downEndAt - Time.time)) : Mathf.Max(0, hit.Hp);
                    DownIcon(new Rect(nx, y + 1f, 22f, 22f), "ic_down", "!", DownRed);
                    Ui.Shadow(new Rect(nx + 28f, y, 220f, ChatX), "<size=15>derrubado  " + left + "s</size>", sStat, DownRed);
                }
                y += 26f;
            }
            // Restores the matrix that ScaleAround returned at the start.
            GUI.matrix = svd;
        }

        // Minimapa: aliados derrubados como pontos vermelhos pulsantes.
        void DrawMiniDown(PlayerController pc)
        {
            if (!Game.I.Zone || !Game.I.Entities) return;
            Matrix4x4 svd = GUI.matrix;
            bool scaled = false;
            var map = new Rect(Ui.W - 282f, 32f, 250f, 250f);
            var me = new Vector2(pc.transform.position.x, pc.transform.position.z);
            foreach (var v in Game.I.Entities.Views.Values)
            {
                if (!v || v.Type != 0 || v.State != 5 || HiddenOnMap(v) || !AllyOf(v)) continue;
                // The minimap scale is applied only when the first dot is drawn, and the matrix is
                // restored only in that case.
                if (!scaled) { scaled = true; svd = ScaleAround(UiPrefs.Map, new Vector2(Ui.W, 0f)); }
                // The dot size pulses between 10 and 20 px.
                float size = 15f + 5f * Mathf.Sin(Time.time * 5f);
                MiniDot(map, new Vector2(v.transform.position.x, v.transform.position.z), me, UiPrefs.MiniSpan, DownRed, size, false, Art2D.Tex("ic_down") ? "ic_down" : null);
            }
            if (scaled) GUI.matrix = svd;
        }

        // Vida da montaria, no bloco esquerdo abaixo de statusTop. Só aparece montado ou com a montaria ferida;
        // pisca branco ao levar golpe.
        void DrawMountHp(SelfState self, PlayerController pc)
        {
            // The bar is hidden when there is no mount maximum, or when dismounted with the mount
            // at full health.
            if (self.MountMax <= 0 || (!pc.Mounted && self.MountHp >= self.MountMax)) return;
            // The scaling pivot depends on PcLayout.
            var svd = ScaleAround(UiPrefs.Left, PcLayout ? Vector2.zero : new Vector2(0f, Ui.H));
            float x = 490f, y = statusTop + 54f;
            // The cast to float avoids integer division. For example, 45/150 gives 0.3.
            float f = (float)self.MountHp / self.MountMax;
            bool hit = Time.time - mountHitT0 < 0.35f;
            var md = GameData.Item(self.Mount.Id);
            var iconR = new Rect(x, y - 2f, 36f, 36f);
            Art2D.Panel(new Rect(x - 4f, y - 6f, 252f, 44f), "hud_panel_soft", 12);
            if (md == null || !Art2D.DrawFit(iconR, Art2D.ItemIcon(md), null))
                Ui.Shadow(iconR, "<size=11>MONT</size>", Ui.Center, Ivory);
            // White flash for 0.35 s after a hit, red below 30%, and gold otherwise. Exactly 0.3
            // stays gold.
            Color col = hit ? Color.white : f < 0.3f ? new Color(0.90f, 0.32f, 0.28f) : new Color(0.82f, 0.62f, 0.30f);
            BarOutlined(new Rect(x + 42f, y + 3f, 200f, 26f), f, "",
                "<size=15><b>" + Routine.Num(self.MountHp) + " / " + Routine.Num(self.MountMax) + "</b></size>", col);
            // The tooltip hit area is the same rectangle as the background panel.
            if (new Rect(x - 4f, y - 6f, 252f, 44f).Contains(Ui.Mouse))
                Ui.Tooltip = "<b>Vida da montaria</b>\nMontado, os golpes gastam a vida dela primeiro. Se zerar, você desce" +
                    " e fica " + Sec(Rules.MountKnockCd) + " s sem montar.\nSem dano por " + Sec(Rules.MountRegenDelay) +
                    " s, ela se recupera.";
            GUI.matrix = svd;
        }
    }
}
