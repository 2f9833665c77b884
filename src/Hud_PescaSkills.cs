/*
 * Steps and draws fishing and track examining for the HUD, one update pass and one draw pass per
 * frame. StepPesca clears the transient prompt fields each frame, then runs StepMarks,
 * StepTrackLook, StepFishing and StepFishVisual in that order, so later steps see the nearTrack
 * chosen earlier. fishPhase is the shared state. Phase 0 aims, a cast moves it to 1, phase 4 runs
 * the reel minigame and a won reel moves it to 5 for the lift. Timeouts, cancels and losses go
 * through FishReset. DrawPesca reads the same fields to draw world labels, prompts, the reel bars
 * and the catch card.
 */
using UnityEngine;

namespace Tides
{
    /// <summary>Fishing and track HUD: steps the cast / hook / reel flow and track examining, and draws the
    /// world cues, prompts, the reel minigame and the catch card.</summary>
    public sealed partial class Hud
    {
        [HudUpdate]
        void StepPesca()
        {
            PlayerController pc = Game.I.Player;
            ZoneRuntime zone = Game.I.Zone;
            SelfState me = Net.I.Self;
            // These are cleared every frame, so a prompt only shows if a later step sets it again
            // in this same frame.
            FishTouch = null;
            nearTrack = null;
            aimOk = false;
            aimNote = "";
            if (pc == null || zone == null || me == null)
            {
                // Without a player, zone or self state, any fishing in progress ends and the rod
                // view is hidden.
                if (fishPhase != 0 || FishRodView.Active != null) FishReset(false);
                return;
            }
            // trailAt keeps the time at which the self state's Ver last changed.
            if (me.Ver != trailVer)
            {
                trailVer = me.Ver;
                trailAt = Time.time;
            }
            // The fishing panel toggles only when no panel or this same panel is open, and its
            // scroll resets on each toggle.
            if (!Chatting && !Binds.Capturing && !me.Dead && !Placing && Keys.Act("pesca") && (Panel == "" || Panel == "pesca"))
            {
                Panel = Panel == "pesca" ? "" : "pesca";
                pescaScroll = Vector2.zero;
            }
            StepMarks(zone);
            // Dying, mounting or a change of loaded zone cancels fishing. fishZone is then synced,
            // so a zone change resets only once. A null LoadedZone is treated as "".
            if (me.Dead || pc.Mounted || fishZone != (Game.I.LoadedZone ?? ""))
            {
                if (fishPhase != 0 || FishRodView.Active != null) FishReset(false);
                fishZone = Game.I.LoadedZone ?? "";
            }
            // free gates every input in the later steps: no panel, not chatting, not placing and
            // alive.
            bool free = Panel == "" && !Chatting && !Placing && !me.Dead;
            // Track looking runs before fishing because StepFishing refuses to aim while nearTrack
            // is set.
            StepTrackLook(pc, free);
            StepFishing(pc, zone, me, free);
            StepFishVisual(pc);
        }

        /// <summary>
        /// Gives each type-7 networked entity a PescaMark and each rare_/hidden_ mob with a Prey
        /// value a PreyLook. Entities whose view isn't spawned yet are skipped and retried on a
        /// later frame.
        /// </summary>
        void StepMarks(ZoneRuntime zone)
        {
            Entities ents = Game.I.Entities;
            if (ents == null) return;
            foreach (Ent e in Net.I.Ents)
            {
                if (e.T == 7)
                {
                    EntityView v = ents.Get(e.Id);
                    if (v == null) continue;
                    PescaMark m = v.GetComponent<PescaMark>();
                    if (m == null) m = v.gameObject.AddComponent<PescaMark>();
                    // A rebuild happens only when the mark is unbuilt or its State no longer
                    // matches the entity's S, so a mark follows state changes without rebuilding
                    // every frame.
                    if (!m.Built || m.State != e.S) m.Build(v, e, zone);
                }
                else if (e.T == 1 && e.K != null && (e.K.StartsWith("rare_") || e.K.StartsWith("hidden_")))
                {
                    EntityView v = ents.Get(e.Id);
                    // The GetComponent check means a PreyLook is added at most once per view.
                    if (v != null && v.Visual != null && v.Mob != null && v.Mob.Prey != "" && v.GetComponent<PreyLook>() == null)
                        v.gameObject.AddComponent<PreyLook>().Init(v);
                }
            }
        }

        /// <summary>
        /// Picks the nearest unexamined track, a non-school mark with State 0, within
        /// Rules.TrailLookDist. It then runs hold-to-examine: a "track_look" with 0 when the look
        /// starts, and with 1 once the hold is long enough.
        /// </summary>
        void StepTrackLook(PlayerController pc, bool free)
        {
            if (free && !pc.Mounted && Game.I.Entities != null && DownTarget == null)
            {
                float best = Rules.TrailLookDist;
                Vector3 pos = pc.transform.position;
                foreach (EntityView v in Game.I.Entities.Views.Values)
                {
                    if (v == null || v.Type != 7) continue;
                    PescaMark m = v.GetComponent<PescaMark>();
                    if (m == null || m.School || m.State != 0) continue;
                    // Distance is measured on the XZ plane only, so height differences are
                    // ignored.
                    float d = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(v.transform.position.x, v.transform.position.z));
                    if (d <= best)
                    {
                        best = d;
                        nearTrack = v;
                    }
                }
            }
            // When not free, mounted or targeting something, nearTrack stays null from StepPesca
            // and any look in progress is dropped.
            if (nearTrack == null) { lookId = 0; return; }
            FishTouch = "Examinar";
            // Releasing the key (unless TrackAutoLook) or moving faster than 0.4 sets lookId to 0.
            // The next hold then restarts the timer and sends a new start message.
            if ((!Keys.ActHeld("interact") && !TrackAutoLook) || pc.Speed > 0.4f) { lookId = 0; return; }
            // A new target starts a look and sends the start message. The early return means held
            // time is first measured on the next frame.
            if (lookId != nearTrack.Id)
            {
                lookId = nearTrack.Id;
                lookT0 = Time.time;
                lookSent = false;
                Net.I.Send("track_look", null, lookId, 0, null, null, default(Vector3));
                return;
            }
            float held = Time.time - lookT0;
            // Completion is sent once, with 0.08 s of margin: with TrailLookSec 2 it goes out at
            // 2.08 s held.
            if (!lookSent && held >= Rules.TrailLookSec + 0.08f)
            {
                Net.I.Send("track_look", null, lookId, 1, null, null, default(Vector3));
                lookSent = true;
                return;
            }
            // 1.5 s past TrailLookSec (3.5 s when TrailLookSec is 2), lookId clears, so a
            // continued hold begins a fresh look.
            if (lookSent && held > Rules.TrailLookSec + 1.5f) lookId = 0;
        }

        /// <summary>
        /// Progress of the current look from 0 to 1, or -1 when no look is running on nearTrack.
        /// One second into a two-second look gives 0.5.
        /// </summary>
        float TrackLook01 =>
            nearTrack == null || lookId != nearTrack.Id ? -1f : Mathf.Clamp01((Time.time - lookT0) / Rules.TrailLookSec);

        /// <summary>
        /// In phase 0 it finds an aim and sends the cast. In later phases it handles cancel,
        /// hooking, fake nibbles and the timeouts for each phase.
        /// </summary>
        void StepFishing(PlayerController pc, ZoneRuntime zone, SelfState me, bool free)
        {
            float now = Time.time;
            if (fishPhase == 0)
            {
                // Aiming requires free input, no track nearby, no other target, not mounted, a
                // zone with water, and 0.7 s since the last catch card started.
                if (!free || nearTrack != null || CurrentEnt != null || Current != null || DownTarget != null || pc.Mounted
                    || zone.Def.Water.Count == 0 || now - fishGotT0 < 0.7f) return;
                bool hasRod = GameData.BestRod(me.Inv) >= 0;
                // FindAim is still run without a rod because schools can be found without one.
                // That lets the note explain that a rod is needed.
                if (!FindAim(pc, zone, hasRod, out aimPoint, out aimSchool)) return;
                if (!hasRod)
                {
                    aimNote = "Cardume: para pescar, tenha uma Vara de Pesca no inventário (Serraria)";
                    return;
                }
                aimOk = true;
                FishTouch = "Pescar";
                // FishCastNow is a one-shot request, cleared below whether or not a cast was sent.
                if (Keys.Act("interact") || FishCastNow)
                {
                    Net.I.Send("fish_cast", BaitId(me), 0, 0, null, null, aimPoint);
                    fishPhase = 1;
                    // rodCastT0 keeps the cast time for the rod animation, while fishT0 is reset
                    // again when a reel is won.
                    fishT0 = rodCastT0 = now;
                    fishPoint = aimPoint;
                    fishZone = Game.I.LoadedZone ?? "";
                }
                FishCastNow = false;
                return;
            }
            // Reload or attack cancels only while waiting or on a bite. The reel and lift phases
            // ignore them.
            bool stop = free && fishPhase != 4 && fishPhase != 5 && (Keys.Act("reload") || Keys.Act("attack"));
            switch (fishPhase)
            {
                case 1:
                    // If phase 1 has not moved on within 2.5 s, fishing resets locally.
                    if (now - fishT0 > 2.5f) FishReset(false);
                    break;
                case 2:
                    FishTouch = "Fisgar";
                    if (stop)
                    {
                        Net.I.Send("fish_stop", null, 0, 0, null, null, default(Vector3));
                        FishReset(false);
                        break;
                    }
                    // Hooking while waiting is accepted only after the line's flight time plus 0.3
                    // s.
                    if (free && now - fishT0 > fishFlight + 0.3f && Keys.Act("interact"))
                    {
                        FishHookNow();
                        break;
                    }
                    // Nibbles are only cues, a sound and a ring, repeated at random 1.3 to 3.6 s
                    // gaps. They never change the phase.
                    if (now - fishT0 > fishFlight + 0.4f && now >= nextNibble)
                    {
                        nibbleT0 = now;
                        nextNibble = now + Random.Range(1.3f, 3.6f);
                        Sfx.Play("fish_bite", 0.22f, null);
                        Fx.Ring(fishPoint, new Color(0.9f, 0.97f, 1f, 0.7f), 0.45f, 0.3f);
                    }
                    break;
                case 3:
                    FishTouch = "Fisgar";
                    if (stop)
                    {
                        Net.I.Send("fish_stop", null, 0, 0, null, null, default(Vector3));
                        FishReset(false);
                        break;
                    }
                    // Auto reel hooks 0.25 s after the bite. FishHookNow throttles, so calling it
                    // every frame sends at most one hook per 0.6 s.
                    if ((free && Keys.Act("interact")) || (FishAutoReel && now - fishBiteT0 > 0.25f)) FishHookNow();
                    // The bite gets its window plus 2 s of grace. With fishBiteWin 1.5, the reset
                    // comes 3.5 s after the bite.
                    if (now - fishBiteT0 > fishBiteWin + 2f) FishReset(false);
                    break;
                case 4:
                    FishTouch = "Puxar";
                    StepReel(free);
                    break;
                case 5:
                    // The lift phase ends by timeout 3 s after fishT0, which was set when the reel
                    // was won.
                    if (now - fishT0 > 3f) FishReset(false);
                    break;
            }
        }

        /// <summary>
        /// Sends at most one hook request per 0.6 s. The phase change is not made here.
        /// </summary>
        void FishHookNow()
        {
            if (Time.time - fishHookT < 0.6f) return;
            fishHookT = Time.time;
            Net.I.Send("fish_hook", null, 0, 0, null, null, default(Vector3));
        }

        /// <summary>
        /// dt is capped at 0.05, so a 0.2 s hitch advances the minigame by only 0.05 s. Step
        /// returns a positive value on a win, a negative one on a loss and 0 while the reel goes
        /// on.
        /// </summary>
        void StepReel(bool free)
        {
            if (reel == null) { FishReset(false); return; }
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float dartBefore = reel.DartT0;
            reelHeld = (free && Keys.ActHeld("interact")) || (FishAutoReel && reel.AutoHold);
            int result = reel.Step(dt, reelHeld);
            // A changed DartT0 means the fish darted during this step, so the sound plays once per
            // dart.
            if (reel.DartT0 != dartBefore) Sfx.Play("fish_bite", 0.45f, null);
            if (result > 0)
            {
                // A win sends 1 and enters the lift. fishT0 and liftT0 restart so the 3 s lift
                // timeout counts from here.
                Net.I.Send("fish_land", null, 1, 0, null, null, default(Vector3));
                fishPhase = 5;
                fishT0 = liftT0 = Time.time;
            }
            else if (result < 0)
            {
                // A loss sends 0, plays a hit sound and resets at once.
                Net.I.Send("fish_land", null, 0, 0, null, null, default(Vector3));
                Sfx.Play("hit", 0.6f, null);
                FishReset(false);
            }
        }

        /// <summary>
        /// Works in two passes. First it takes the school closest to the view line (within 3.5
        /// sideways) that is alive, in front and within the fishing range; it is used if its spot
        /// is fishable water with a clear line from the camera. Otherwise, and only with a rod, it
        /// samples open water along the view direction.
        /// </summary>
        bool FindAim(PlayerController pc, ZoneRuntime zone, bool rod, out Vector3 point, out int school)
        {
            point = default(Vector3);
            school = 0;
            Transform cam = pc.Cam.transform;
            Vector3 pos = pc.transform.position;
            Vector3 fwd = cam.forward;
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            // Looking almost straight up or down (horizontal length under about 0.17) gives no
            // aim.
            if (flat.sqrMagnitude < 0.03f) return false;
            float flatLen = flat.magnitude;
            flat /= flatLen;
            EntityView best = null;
            float bestOff = 3.5f;
            foreach (EntityView v in Game.I.Entities.Views.Values)
            {
                if (v == null || v.Type != 7 || v.Hp <= 0 || !v.Key.StartsWith("school_")) continue;
                Vector3 to = v.transform.position - pos;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist < Rules.FishMinDist || dist > Rules.FishMaxDist) continue;
                float along = Vector3.Dot(to, flat);
                if (along <= 0f) continue;
                // off is the sideways distance from the view line: a school 10 ahead and 2 to the
                // side gives along 10 and off 2.
                float off = (to - flat * along).magnitude;
                if (off <= bestOff)
                {
                    bestOff = off;
                    best = v;
                }
            }
            WaterArea area;
            float waterY;
            if (best != null && zone.FishWater(best.transform.position.x, best.transform.position.z, out area, out waterY))
            {
                point = new Vector3(best.transform.position.x, waterY, best.transform.position.z);
                if (zone.ClearToWater(cam.position, point))
                {
                    school = best.Id;
                    return true;
                }
            }
            // Without a rod, only schools can be aimed at.
            if (!rod) return false;
            float bestGap = 999f;
            bool found = false;
            // Samples are 0.75 apart, from FishMinDist + 0.5 up to FishMaxDist - 0.2.
            for (float s = Rules.FishMinDist + 0.5f; s <= Rules.FishMaxDist - 0.2f; s += 0.75f)
            {
                float x = pos.x + flat.x * s, z = pos.z + flat.z * s;
                if (!zone.FishWater(x, z, out area, out waterY)) continue;
                // hit is the horizontal distance at which the camera ray reaches the water height,
                // scaled by flatLen because s is horizontal. With the camera 3 above water, fwd.y
                // -0.3 and flatLen 0.954, hit ≈ 9.5. Looking level or up uses FishMaxDist, which
                // favours far samples. The sample nearest hit wins.
                float hit = fwd.y < -0.02f ? (cam.position.y - waterY) / -fwd.y * flatLen : Rules.FishMaxDist;
                float gap = Mathf.Abs(s - hit);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    point = new Vector3(x, waterY, z);
                    found = true;
                }
            }
            // Only the chosen sample is tested for line of sight, so a blocked best sample gives
            // no aim even when other samples are clear.
            return found && zone.ClearToWater(cam.position, point);
        }

        /// <summary>
        /// Shows the rod while fishing or lifting, and creates it with the tier of the best rod
        /// (clamped to 1..4, or 1 when none). It copies timing fields every frame and picks a State
        /// by phase, with lift overriding the others.
        /// </summary>
        void StepFishVisual(PlayerController pc)
        {
            // Lifting also holds in phase 0 for 0.85 s after liftT0.
            bool lifting = fishPhase == 5 || (fishPhase == 0 && Time.time - liftT0 < 0.85f);
            if (fishPhase == 0 && !lifting)
            {
                if (FishRodView.Active != null) FishRodView.Hide();
                return;
            }
            FishRodView rod = FishRodView.Active;
            if (rod == null)
            {
                int slot = GameData.BestRod(Net.I.Self.Inv);
                int tier = slot >= 0 ? Mathf.Clamp(GameData.Item(Net.I.Self.Inv[slot].Id).Tier, 1, 4) : 1;
                rod = FishRodView.Show(pc.Cam, tier);
            }
            rod.CastT0 = rodCastT0;
            rod.Water = fishPoint;
            rod.Fly = fishFlight;
            // Flight is never shown starting sooner than 0.3 s after the cast.
            rod.FlyT0 = Mathf.Max(fishT0, rodCastT0 + 0.3f);
            rod.NibbleT0 = nibbleT0;
            rod.BiteT0 = fishBiteT0;
            rod.LiftT0 = liftT0;
            rod.Flying = fishPhase >= 2 || lifting;
            rod.State = lifting ? FishRodView.St.Lift
                : fishPhase == 1 ? FishRodView.St.Cast
                : fishPhase == 3 ? FishRodView.St.Bite
                : fishPhase == 4 ? FishRodView.St.Reel
                : FishRodView.St.Wait;
            // During the reel the rod mirrors the minigame: fish position, progress, strain and
            // whether the player is pulling.
            if (fishPhase == 4 && reel != null)
            {
                rod.Fish01 = reel.C;
                rod.Progress = reel.P;
                rod.Strain = reel.S;
                rod.Pull = reelHeld;
                return;
            }
            // Outside the reel these values go to zero, except during the lift, which keeps the
            // last reel values.
            if (!lifting)
            {
                rod.Progress = 0f;
                rod.Strain = 0f;
                rod.Pull = false;
            }
        }

        /// <summary>
        /// The box width is the measured translated text plus 110, clamped to 280..780. By default
        /// it sits 110 below the screen centre, with the short key binding drawn in a key cap.
        /// </summary>
        void PescaPrompt(string text, string act = "interact", float y = -1f)
        {
            float w = Mathf.Clamp(Ui.Center.CalcSize(new GUIContent(L.T(text))).x + 110f, 280f, 780f);
            Rect box = new Rect(Ui.W * 0.5f - w * 0.5f, y < 0f ? Ui.H * 0.5f + 110f : y, w, 48f);
            Art2D.Panel(box, "hud_panel_soft");
            Rect key = new Rect(box.x + 14f, box.y + 9f, 34f, 30f);
            Art2D.Panel(key, "hud_key", 7);
            Ui.Label(key, "<b>" + Binds.ShortOf(act) + "</b>", Ui.Center);
            Ui.Label(new Rect(box.x + 56f, box.y, box.width - 66f, box.height), text, Ui.Center);
        }

        /// <summary>
        /// World labels, the minigame, the trail HUD and the catch card draw even with a panel
        /// open. Prompts draw only with no panel, and a nearby track's prompt takes priority over
        /// the fishing prompts.
        /// </summary>
        [HudDraw(Order = 40)]
        void DrawPesca()
        {
            PlayerController pc = Game.I.Player;
            SelfState me = Net.I.Self;
            if (pc == null || me == null || me.Dead || Game.I.Zone == null) return;
            float cx = Ui.W * 0.5f, cy = Ui.H * 0.5f;
            float now = Time.time;
            DrawPescaWorld(pc);
            DrawPescaMini(pc);
            DrawTrailHud(pc, me, now);
            if (now - fishGotT0 < 3.6f && fishGot != null) DrawFishGot(now);
            if (Panel != "") return;
            if (nearTrack != null && CurrentEnt == null && Current == null)
            {
                // Seconds use one optional decimal with a comma, so 2.5 shows as "2,5" and 2 as
                // "2".
                PescaPrompt("Examinar a pegada " + nearTrack.Hp + "/" + nearTrack.MaxHp + " (segure " + Rules.TrailLookSec.ToString("0.#").Replace('.', ',') + " s, parado)");
                float look = TrackLook01;
                if (look >= 0f)
                {
                    Rect bar = new Rect(cx - 150f, cy + 164f, 300f, 12f);
                    Ui.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
                    Ui.Fill(new Rect(bar.x, bar.y, bar.width * look, bar.height), new Color(1f, 0.75f, 0.3f));
                    Ui.Frame(bar, new Color(1f, 1f, 1f, 0.30f), 1f);
                }
                return;
            }
            switch (fishPhase)
            {
                case 0: // aiming
                    if (aimOk)
                    {
                        ItemDef bait = GameData.Item(BaitId(me));
                        PescaPrompt("Lançar a linha" + (aimSchool != 0 ? " no cardume" : "") + (bait != null ? "  <size=14>(" + bait.Name + ")</size>" : ""));
                    }
                    else if (aimNote != "")
                        Ui.Shadow(new Rect(cx - 400f, cy + 118f, 800f, 26f), "<size=16>" + aimNote + "</size>",
                            Ui.Center, new Color(0.8f, 0.92f, 1f));
                    break;
                case 1:
                    Ui.Shadow(new Rect(cx - 300f, cy + 118f, 600f, 26f), "Lançando a linha...",
                        Ui.Center, new Color(0.85f, 0.95f, 1f));
                    break;
                case 2:
                    Ui.Shadow(new Rect(cx - 300f, cy + 112f, 600f, 26f), fishSchool != 0 ? "Linha no cardume: esperando morder..." : "Esperando o peixe morder...",
                        Ui.Center, new Color(0.85f, 0.95f, 1f));
                    Ui.Shadow(new Rect(cx - 360f, cy + 138f, 720f, 20f), "<size=13>[" + Binds.ShortOf("interact") + "] só quando a boia afundar de vez (beliscada engana)   •   [" + Binds.ShortOf("reload") + "] ou clique recolhe a linha   •   andar cancela</size>",
                        Ui.Center, new Color(1f, 1f, 1f, 0.65f));
                    break;
                case 3:
                    // w is the share of the bite window still left, so the bar shrinks to empty as
                    // the window runs out.
                    float w = Mathf.Clamp01(1f - (now - fishBiteT0) / fishBiteWin);
                    // The font size pulses between 30 and 38.
                    int fs = Mathf.RoundToInt(30f + 8f * Mathf.Abs(Mathf.Sin(now * 14f)));
                    Ui.Shadow(new Rect(cx - 300f, cy + 96f, 600f, 50f), "<size=" + fs + "><b>FISGUE!</b></size>",
                        Ui.Center, new Color(1f, 0.85f, 0.3f));
                    PescaPrompt("Fisgar agora", "interact", cy + 150f);
                    Rect wl = new Rect(cx - 130f, cy + 204f, 260f, 10f);
                    Ui.Fill(wl, new Color(0f, 0f, 0f, 0.6f));
                    Ui.Fill(new Rect(wl.x, wl.y, wl.width * w, wl.height), new Color(1f, 0.6f, 0.2f));
                    Ui.Frame(wl, new Color(1f, 1f, 1f, 0.3f), 1f);
                    break;
                case 4:
                    DrawReel(cx, cy, now);
                    break;
                case 5:
                    Ui.Shadow(new Rect(cx - 300f, cy + 118f, 600f, 26f), "Tirando da água...", Ui.Center, new Color(0.85f, 0.95f, 1f));
                    break;
            }
        }

        /// <summary>
        /// Maps the reel's 0..1 values onto a 460 px track. The green zone is centred on C with
        /// half width Hw, and the marker sits at M: C 0.5 with Hw 0.1 spans 184 to 276 px. The fish
        /// glyph puts its tail opposite the direction of Cv and its eye ahead.
        /// </summary>
        void DrawReel(float cx, float cy, float now)
        {
            FishReel r = reel;
            if (r == null) return;
            Rect track = new Rect(cx - 230f, cy + 118f, 460f, 30f);
            Art2D.Panel(new Rect(track.x - 14f, track.y - 62f, track.width + 28f, 172f), "hud_panel_soft");
            // The dart label shows for 0.9 s of reel time after DartT0.
            bool dart = r.T - r.DartT0 < 0.9f;
            Ui.Label(new Rect(track.x, track.y - 58f, track.width, 26f),
                dart ? "<color=#ffb347><b>O peixe arrancou!</b></color>" : "<b>Puxando</b>", Ui.Center);
            Ui.Label(new Rect(track.x - 10f, track.y - 32f, track.width + 20f, 22f), "<size=13>segure e solte [" + Binds.ShortOf("interact") + "] para manter o marcador em cima do peixe</size>", Ui.Center);
            Ui.Fill(track, new Color(0.04f, 0.10f, 0.16f, 0.94f));
            float hz0 = track.x + (r.C - r.Hw) * track.width, hz1 = track.x + (r.C + r.Hw) * track.width;
            Ui.Fill(new Rect(hz0, track.y + 3f, hz1 - hz0, track.height - 6f),
                r.In ? new Color(0.3f, 0.85f, 0.42f, 0.95f) : new Color(0.22f, 0.55f, 0.3f, 0.9f));
            float fx = track.x + r.C * track.width, fy = track.y + track.height * 0.5f;
            int dir = r.Cv >= 0f ? 1 : -1;
            Color fishCol = new Color(0.10f, 0.22f, 0.16f, 0.95f);
            Ui.Fill(new Rect(fx - 9f, fy - 4f, 18f, 8f), fishCol);
            Ui.Fill(new Rect(fx - 6f, fy - 6f, 12f, 12f), fishCol);
            Ui.Fill(new Rect(fx - dir * 9 - (dir > 0 ? 6 : 0), fy - 6f, 6f, 12f), fishCol);
            Ui.Fill(new Rect(fx + dir * 5 - 1f, fy - 2f, 3f, 3f), new Color(0.9f, 1f, 0.9f));
            float mx = track.x + r.M * track.width;
            Ui.Fill(new Rect(mx - 4f, track.y - 4f, 8f, track.height + 8f), r.In ? Color.white : new Color(1f, 0.45f, 0.35f));
            Ui.Frame(new Rect(mx - 4f, track.y - 4f, 8f, track.height + 8f), new Color(0f, 0f, 0f, 0.7f), 1f);
            Ui.Frame(track, new Color(1f, 1f, 1f, 0.30f), 1f);
            Rect bar = new Rect(track.x + 92f, track.yMax + 10f, track.width - 92f, 12f);
            Ui.Label(new Rect(track.x, bar.y - 6f, 88f, 24f), "<size=13>Puxada</size>", Ui.Right);
            Ui.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
            Ui.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(r.P), bar.height), new Color(0.4f, 0.75f, 1f));
            Ui.Frame(bar, new Color(1f, 1f, 1f, 0.25f), 1f);
            Rect line = new Rect(bar.x, bar.yMax + 10f, bar.width, 12f);
            Ui.Label(new Rect(track.x, line.y - 6f, 88f, 24f), "<size=13>Linha</size>", Ui.Right);
            // Strain over 0.6 makes the bar blink and shows a warning. The bar colour shifts from
            // orange toward red as S rises.
            bool danger = r.S > 0.6f;
            float blink = danger ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 12f)) : 1f;
            Ui.Fill(line, new Color(0f, 0f, 0f, 0.6f));
            Ui.Fill(new Rect(line.x, line.y, line.width * Mathf.Clamp01(r.S), line.height),
                new Color(1f, 0.35f + 0.35f * (1f - r.S), 0.25f, blink));
            Ui.Frame(line, new Color(1f, 1f, 1f, 0.25f), 1f);
            if (danger) Ui.Shadow(new Rect(cx - 300f, line.yMax + 4f, 600f, 24f), "<b>A linha vai partir!</b>", Ui.Center, new Color(1f, 0.4f, 0.3f));
        }

        /// <summary>
        /// Fades in over 1/8 s and out during the last second of 3.6 s: at s = 3.1 alpha is 0.5.
        /// GUI.color is restored afterwards.
        /// </summary>
        void DrawFishGot(float now)
        {
            ItemDef it = GameData.Item(fishGot.Id);
            if (it == null) return;
            FishDef fd = GameData.FishOf(it.Id);
            float s = now - fishGotT0;
            float a = Mathf.Clamp01(3.6f - s) * Mathf.Clamp01(s * 8f);
            Color old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            Rect card = new Rect(Ui.W * 0.5f - 220f, Ui.H * 0.5f + 40f, 440f, 108f);
            Art2D.Panel(card, "hud_panel", 20, fishGotRare ? (Color?)new Color(1f, 0.9f, 0.6f) : null);
            Ui.ItemSlot(new Rect(card.x + 16f, card.y + 14f, 80f, 80f), fishGot, false);
            Color tc = Ui.TierColor[Mathf.Clamp(it.Tier, 0, 6)];
            Ui.Shadow(new Rect(card.x + 110f, card.y + 12f, card.width - 120f, 30f), "<size=24><b>" + it.Name + "</b></size>",
                new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false },
                fishGotRare ? Ui.Gold : tc);
            // With a FishDef, the subtitle shows the rare tag or the tier, plus the water name
            // with its first letter uppercased. A "dmap" item gets the bottle text, and anything
            // else a not-a-fish text.
            string sub = fd != null ? (fishGotRare ? "<color=#ffd666><b>PEIXE RARO!</b></color>" : "Peixe T" + it.Tier) + "   <size=14>" + char.ToUpper(GameData.WaterName(fd.Water)[0]) + GameData.WaterName(fd.Water).Substring(1) + "</size>" : it.Kind == "dmap" ? "Uma garrafa com um mapa!" : "Não era bem um peixe...";
            Ui.Label(new Rect(card.x + 110f, card.y + 44f, card.width - 120f, 26f), sub, Ui.Body);
            // Common fish show their fillet count from Rules.FishFillets, indexed by tier clamped
            // to 1..6. Rare fish are marked as an ingredient, and non-fish show their sell price.
            Ui.Label(new Rect(card.x + 110f, card.y + 72f, card.width - 120f, 24f),
                "<size=14>" + (fd != null && !fd.Rare ? "Pique na Cozinha: " + Rules.FishFillets[Mathf.Clamp(it.Tier, 1, 6)] + " filé(s)"
                    : fd != null ? "Ingrediente de prato especial" : "Valor de venda: " + GameData.SellPrice(it) + " prata") + "</size>", Ui.Small);
            GUI.color = old;
        }

        /// <summary>
        /// Labels schools within 60 that are alive, unexamined tracks within TrailSeeDist + 4, and
        /// prey mobs within 90 that are not in State 4. Distances are from the camera. Labels are
        /// skipped when Screen2 fails or the point falls under the top-right HUD.
        /// </summary>
        void DrawPescaWorld(PlayerController pc)
        {
            if (Game.I.Entities == null) return;
            Vector3 cam = pc.Cam.transform.position;
            foreach (var kv in Game.I.Entities.Views)
            {
                EntityView v = kv.Value;
                if (v == null) continue;
                if (v.Type == 7)
                {
                    PescaMark m = v.GetComponent<PescaMark>();
                    if (m == null || !m.Built) continue;
                    float dist = Vector3.Distance(cam, v.transform.position);
                    if (m.School)
                    {
                        if (dist > 60f || v.Hp <= 0) continue;
                        // The school label is anchored 1.3 above the water surface at the school's
                        // position.
                        float wy = Game.I.Zone.WaterY(GameData.WaterAt(Game.I.Zone.Def, v.transform.position.x, v.transform.position.z));
                        if (!Screen2(new Vector3(v.transform.position.x, wy + 1.3f, v.transform.position.z), out Vector2 sp, out _)) continue;
                        if (UnderTopRightHud(sp)) continue;
                        // MaxHp is shown as at least 1.
                        Ui.Shadow(new Rect(sp.x - 150f, sp.y - 24f, 300f, 22f), "Cardume  <size=14>" + v.Hp + "/" + Mathf.Max(1, v.MaxHp) + "</size>", Ui.Center, new Color(0.7f, 0.92f, 1f));
                        continue;
                    }
                    if (m.State == 0 && dist < Rules.TrailSeeDist + 4f && Screen2(v.transform.position + Vector3.up * 0.9f, out Vector2 p, out _) && !UnderTopRightHud(p))
                        Ui.Shadow(new Rect(p.x - 150f, p.y - 24f, 300f, 22f), "Pegada " + v.Hp + "/" + v.MaxHp, Ui.Center, new Color(1f, 0.80f, 0.35f));
                }
                else if (v.Type == 1 && v.State != 4 && v.Mob != null && v.Mob.Prey != "" && Vector3.Distance(cam, v.transform.position) <= 90f
                         && Screen2(v.Top, out Vector2 mp, out _) && !UnderTopRightHud(mp))
                    Ui.Shadow(new Rect(mp.x - 300f, mp.y - 72f, 600f, 24f), "<b>◆ " + (v.Mob.Prey == "hidden" ? "CHEFE OCULTO" : "FERA RARA") + " ◆</b>   <size=14>" + v.Mob.Name + "</size>",
                        NameStyle, Ui.Gold);
            }
        }
    }
}
