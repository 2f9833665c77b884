/*
 * Reputation and hostile-mode display for the local player. An update step keeps a local clock
 * base in step with each new self-state snapshot, switches the craft panel to the reputation panel
 * at a "juiz" station, and toggles hostile mode from its key. Server events "crime", "rep" and
 * "hostile" become feed lines, sounds or floating labels over other players. A draw pass labels
 * nearby players, puts wanted players on the minimap in yellow zones, and draws a top-centre
 * status box when no panel is open. The two countdowns subtract the local time elapsed since the
 * current snapshot first arrived.
 */
using UnityEngine;

namespace Tides {
    public sealed partial class Hud {
        /// <summary>Vale o outro jogador como alvo: violento, ou foragido na zona amarela.</summary>
        public static bool RepFlagOf(EntityView v, ZoneDef z) {
            // A view that tests false is never treated as a target.
            if (!v) return false;
            if (RepProto.Has(v.StatesB, "hostile")) return true;
            // "rep_outlaw" counts only in zones whose colour is 1, the yellow zone in the status
            // box text. "hostile" counts in every zone, even when z is null.
            return z != null && ZoneColor.Of(z) == 1 && RepProto.Has(v.StatesB, "rep_outlaw");
        }

        /// <summary>
        /// Band 2 gets the neutral grey-blue. Any band other than 0 to 3 falls to RepRed, including
        /// bands 4 and 5, whose icons mark outlaw and wanted players below.
        /// </summary>
        static Color BandColor(int band) {
            switch (band) { case 3: return RepOrange; case 2: return new Color(0.85f, 0.88f, 0.92f); case 1: return RepGreen; case 0: return RepGold; default: return RepRed; }
        }

        // Conta regressiva do Criminoso e do modo hostil, andadas entre os pacotes com a hora local.
        float CrimeLeftNow { get { var s = Net.I.Self; RepSync(s); return Mathf.Max(0, s.CrimeLeft - (Time.time - repSyncT)); } }
        /// <summary>
        /// The server value is the time left when the snapshot arrived, clamped at 0. For example,
        /// CrimeLeft 30 read 12 s after the snapshot appeared shows 18.
        /// </summary>
        float HostileInNow { get { var s = Net.I.Self; RepSync(s); return Mathf.Max(0, s.HostileIn - (Time.time - repSyncT)); } }
        /// <summary>
        /// Compares by reference, so only a new SelfState object restarts the clock. Re-reading the
        /// same snapshot keeps counting down.
        /// </summary>
        void RepSync(SelfState s) { if (repSynced != s) { repSynced = s; repSyncT = Time.time; } }
        /// <summary>
        /// Rounds up so the display never reaches 0:00 early. For example, 59.2 s becomes 60, shown
        /// as "1:00", and 125 s becomes "2:05".
        /// </summary>
        static string Mmss(float sec) { int s = Mathf.CeilToInt(sec); return (s / 60) + ":" + (s % 60).ToString("00"); }

        [HudUpdate]
        void StepRep() {
            var s = Net.I.Self;
            if (s == null) return;
            RepSync(s);
            // Runs every update, so the "juiz" station always opens the reputation panel in place
            // of crafting.
            if (Panel == "craft" && Station == "juiz") Panel = "rep";
            // O modo hostil tambem e tecla direta.
            if (!Chatting && !s.Dead && GUIUtility.keyboardControl == 0 && Keys.Act("hostile")) ToggleHostile();
        }
        public void ToggleHostile() {
            var s = Net.I.Self;
            // HostileTo 1 is a pending switch-on, so the request is off (cancel). HostileTo 0 is a
            // pending switch-off, so the request is on again. Any other value flips the current
            // Hostile flag.
            bool on = s.HostileTo != 1 && (s.HostileTo == 0 || !s.Hostile);
            Net.I.Send("hostile", null, on ? 1 : 0);
            // The sound plays locally when the request is sent, before any server reply.
            if (on) Sfx.Play("magic", 0.5f);
        }

        [HudEv("crime")]
        void OnCrimeEv(Ev e) {
            int me = Net.I.MyId;
            // A bounty on someone else is not handled here and falls through to the floating label
            // over entity A.
            if (e.S == "bounty" && e.A == me) { Feed("Criminoso derrubado: +" + e.B + " de reputação", RepGreen); return; }
            if (e.A == me) {
                // e.S "down" picks the knockdown wording. The reputation change in e.B is added
                // only when it is nonzero.
                Feed((e.S == "down" ? "Você derrubou um inocente" : "Você atacou um inocente") + (e.B != 0 ? " (" + e.B + " de reputação)" : ""), RepRed);
                Sfx.Play("hurt", 0.6f);
                return;
            }
            var ev = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
            if (ev) FloatNumber(ev.Top, "CRIMINOSO", RepRed, 1.1f);
        }
        [HudEv("rep")]
        void OnRepEv(Ev e) {
            // Events tagged "abate" and zero changes write nothing. Negative values already carry
            // their minus sign.
            if (e.S != "abate" && e.B != 0)
                Feed((e.B > 0 ? "+" : "") + e.B + " de reputação" + (string.IsNullOrEmpty(e.S) ? "" : " (" + e.S + ")"), e.B > 0 ? RepGreen : RepRed);
        }
        [HudEv("hostile")]
        void OnHostileEv(Ev e) {
            if (e.A == Net.I.MyId) {
                if (e.B == 0 && e.C == 1) Sfx.Play("magic", 0.7f);
                return;
            }
            // For other players, only events with B equal to 0 show a label. C equal to 1 means
            // hostile, anything else means peaceful.
            if (e.B != 0) return;
            var ev = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
            if (ev) FloatNumber(ev.Top, e.C == 1 ? "HOSTIL" : "pacífico", e.C == 1 ? RepOrange : new Color(0.8f, 0.85f, 0.9f), 0.9f);
        }

        [HudDraw(Order = 42)]
        void DrawRepHud() {
            var s = Net.I.Self;
            var pc = Game.I.Player;
            if (s == null || !pc) return;
            DrawRepTags(pc);
            DrawRepMini(pc);
            // Tags and minimap dots still draw while a panel is open. Only the status box is
            // hidden.
            if (Panel != "") return;
            float left = CrimeLeftNow, inLeft = HostileInNow;
            int band = s.RepBand;
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            bool yellow = zd != null && ZoneColor.Of(zd) == 1;
            // The box stays hidden in the calm case: not hostile, no pending switch, no crime
            // timer, band 2, and outside the yellow zone.
            if (!(s.Hostile || s.HostileTo >= 0 || left > 0 || band != 2 || yellow)) return;

            string text; Color c;
            // Priority is crime countdown, then pending on, pending off, active hostile mode, and
            // finally the calm text.
            if (left > 0) { text = "<b>CRIMINOSO</b>  " + Mmss(left); c = RepRed; }
            else if (s.HostileTo == 1) { text = "Modo Hostil em " + Mathf.CeilToInt(inLeft) + " s"; c = RepOrange; }
            else if (s.HostileTo == 0) { text = "<b>MODO HOSTIL</b>  desliga em " + Mathf.CeilToInt(inLeft) + " s"; c = RepOrange; }
            else if (s.Hostile) { text = "<b>MODO HOSTIL</b>"; c = RepOrange; }
            else { text = yellow ? "Zona amarela: protegido" : "Pacífico"; c = new Color(0.8f, 0.86f, 0.92f); }
            string bandTxt = band == 2 ? "" : "   •   <color=#" + ColorUtility.ToHtmlStringRGB(BandColor(band)) + ">" + RepBand.Name(band) + "</color>";
            // Width is the measured translated text plus 120 padding, clamped between 260 and 560.
            float bw = Mathf.Clamp(Ui.Center.CalcSize(new GUIContent(L.T(text) + RepBand.Name(band))).x + 120, 260, 560);
            var box = new Rect(Ui.W / 2 - bw / 2, 40, bw, 38);
            Art2D.Panel(box, "hud_panel_soft", 12);
            var icon = new Rect(box.x + 8, box.y + 5, 28, 28);
            string art = left > 0f ? "ic_crime" : s.Hostile || s.HostileTo >= 0 ? "ic_hostile" : "rep_band_" + band;
            // If the icon art is missing, a framed box with a letter is drawn instead.
            if (!Art2D.DrawFit(icon, art)) {
                Ui.Fill(icon, new Color(0.03f, 0.04f, 0.06f, 0.85f)); Ui.Frame(icon, c, 2);
                Ui.Shadow(icon, left > 0f ? "<b>X</b>" : s.Hostile ? "<b>!</b>" : "<b>R</b>", Ui.Center, c);
            }
            Ui.Shadow(new Rect(box.x + 40, box.y, box.width - 48, box.height), "<size=17>" + text + bandTxt + "</size>", Ui.Center, c);
            if (box.Contains(Ui.Mouse)) {
                Ui.Tooltip = "<b>Reputação " + s.Rep + " (" + RepBand.Name(band) + ")</b>\n" + RepBand.Effect(band) + "\nModo Hostil: tecla " + Binds.ShortOf("hostile") + " (liga em " + (int)Rules.HostileOnSec + " s; desliga " + (int)Rules.HostileOffSec + " s sem combate). Clique para ver a reputação.";
                // Use() consumes the click so no other GUI element handles it.
                if (Event.current.type == EventType.MouseDown) { Panel = "rep"; Event.current.Use(); }
            }
            if (yellow && s.Hostile && left <= 0)
                Ui.Shadow(new Rect(box.x - 100, box.yMax + 2, box.width + 200, 22), "<size=14>Atacar inocentes da sua facção custa reputação e marca você como Criminoso.</size>", Ui.Center, RepOrange);
        }

        void DrawRepTags(PlayerController pc) {
            var mine = pc.Cam.transform.position;
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            bool yellow = zd != null && ZoneColor.Of(zd) == 1;
            foreach (var ev in Game.I.Entities.Views.Values) {
                // Only player entities with state flags are labelled. Entities in state 4 or 5 are
                // skipped.
                if (!ev || ev.Type != (byte)EntityKind.Player || string.IsNullOrEmpty(ev.StatesB) || ev.State == 4 || ev.State == 5) continue;
                // Distance is measured from the camera, not the character, with a 60-unit cutoff.
                if (Vector3.Distance(mine, ev.transform.position) > 60) continue;
                bool crim = RepProto.Has(ev.StatesB, "crime"), hostile = RepProto.Has(ev.StatesB, "hostile");
                bool wanted = RepProto.Has(ev.StatesB, "rep_wanted"), outlaw = RepProto.Has(ev.StatesB, "rep_outlaw"), suspect = RepProto.Has(ev.StatesB, "rep_suspect");
                string label = null;
                Color c = RepOrange;
                string art = null;
                // Only one label is shown, in this order: crime, then wanted, outlaw, hostile,
                // suspect. The last three reputation tags appear only in the yellow zone.
                if (crim) { label = "CRIMINOSO"; c = RepRed; art = "ic_crime"; }
                else if (yellow && wanted) { label = "PROCURADO"; c = RepRed; art = "rep_band_5"; }
                else if (yellow && outlaw) { label = "FORA DA LEI"; c = RepRed; art = "rep_band_4"; }
                else if (hostile) { label = "HOSTIL"; art = "ic_hostile"; }
                else if (yellow && suspect) label = "Suspeito";
                if (label == null || !Screen2(ev.Top, out var s, out _) || UnderTopRightHud(s)) continue;
                var ic = new Rect(s.x - 70, s.y - 76, 22, 22);
                bool ar = art != null && Art2D.DrawFit(ic, art);
                // With an icon, the text starts beside it in the small style. Without one, it is
                // centred and a criminal gets a "[X] " prefix.
                Ui.Shadow(new Rect(s.x - (ar ? 44 : 100), s.y - PassiveRowH, 200, 24), "<size=14><b>" + (ar || !crim ? "" : "[X] ") + label + "</b></size>", ar ? Ui.Small : NameStyle, c);
            }
        }

        void DrawRepMini(PlayerController pc) {
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            if (zd == null || ZoneColor.Of(zd) != 1 || !Game.I.Entities) return;
            var save = GUI.matrix;
            bool scaled = false;
            var box = new Rect(Ui.W - 282, 32, 250, 250);
            var me = new Vector2(pc.transform.position.x, pc.transform.position.z);
            foreach (var ev in Game.I.Entities.Views.Values) {
                if (!ev || ev.Type != (byte)EntityKind.Player || !RepProto.Has(ev.StatesB, "rep_wanted")) continue;
                if (!scaled) { scaled = true; save = ScaleAround(UiPrefs.Map, new Vector2(Ui.W, 0)); }
                // The dot pulses between 11 and 17 pixels. The icon is passed only if its texture
                // is loaded.
                MiniDot(box, new Vector2(ev.transform.position.x, ev.transform.position.z), me, UiPrefs.MiniSpan, RepRed, 14f + 3f * Mathf.Sin(Time.time * 4), false, Art2D.Tex("rep_band_5") ? "rep_band_5" : null);
            }
            if (scaled) GUI.matrix = save;
        }

        bool NearJudge() {
            var zd = Game.I.Zone ? Game.I.Zone.Def : null;
            var pc = Game.I.Player;
            if (zd == null || !pc) return false;
            foreach (var n in zd.Npcs)
                if ((n.Role == "juiz" || n.Role == "guerra") && Vector2.Distance(new Vector2(n.X, n.Z), new Vector2(pc.transform.position.x, pc.transform.position.z)) < Rules.FortJudgeRange - 0.5f) return true;
            return false;
        }
    }
}
