using UnityEngine;
using System.Collections.Generic;

namespace Tides
{
    // The teleport channel. A glow pool spreads at the channeller's feet
    // while the spell gathers, other players also get a channel body above
    // it, your own cast shows a countdown bar, and the arrival sets off a
    // burst and a sound.
    public static class RecallFx
    {
        const string Glow = "GlowZoneBlue", Body = "ChannelBlue";
        const float SelfRadius = 0.7f, OtherRadius = 1.1f, SelfCap = 0.6f;
        static readonly Color Tint = new Color(0.55f, 0.82f, 1f);
        // NPC panels whose opening cancels the channel.
        static readonly HashSet<string> npcPanels = new HashSet<string>
            { "build", "bank", "vendor", "farmer", "war", "craft", "plot", "lot" };

        static readonly Dictionary<int, GameObject> live = new Dictionary<int, GameObject>();
        static float endAt = -1, total = 8f, askedAt = -99f, arriveAt = -99f;
        static bool arrive;
        static string fromZone = "";
        public static bool Active => endAt > 0;

        // Pressing starts the recall, or cancels it while it runs or was
        // just asked for. Mounting or opening an NPC panel cancels it too.
        public static void Update(PlayerController pc, bool pressed)
        {
            var net = Net.I; var h = Game.I.Hud;
            // After an arrival, the crossing effect replays at the new position once the world has
            // loaded a zone other than the one left.
            if (arrive && Game.I.State == Game.St.World && Game.I.LoadedZone != fromZone)
            { arrive = false; AmbientFx.Cross(pc.transform.position, true); }
            // Stop waiting for that zone change after 30 seconds.
            if (arrive && Time.time - arriveAt > 30f) arrive = false;
            // If no end event arrives, the channel clears itself three seconds past its expected
            // end.
            if (Active && Time.time > endAt + 3f) endAt = -1f;
            if (pressed)
            {
                // A second press within 0.6 seconds of the request cancels, covering the gap
                // before the server's start event arrives.
                if (Active || Time.time - askedAt < SelfCap)
                { net.Send("recall"); askedAt = -99f; return; }
                // Mounting cancels the channel, so dismount and drop pending casts before asking.
                if (pc.Mounted) pc.ToggleMount();
                pc.MountCast = -1f; pc.Weapons.CancelCast();
                net.Send("recall", null, 1); askedAt = Time.time;
            }
            else if (Active && (pc.Mounted || pc.MountCast >= 0f ||
                     (h && npcPanels.Contains(h.Panel))))
            { net.Send("recall"); endAt = -1f; }
        }

        // B == 1: someone starts channelling, C is the cast time in ms.
        // Anything else ends the channel; B == 2 is the arrival.
        public static void OnEvent(Ev e)
        {
            bool own = e.A == Net.I.MyId;
            var feet = new Vector3(e.X, e.Y, e.Z);
            // Clearing first means a repeated start or end for one id replaces the effects instead
            // of stacking them.
            Stop(e.A);
            if (e.B == 1)
            {
                // Cast time has a floor of 0.5 seconds, so Draw never divides by zero; C = 8000
                // gives 8 seconds.
                if (own) { total = Mathf.Max(0.5f, e.C / 1000f); endAt = Time.time + total; askedAt = -99f; Sfx.Play("magic", SelfRadius); }
                Begin(e.A, own, feet);
            }
            else
            {
                if (own) { endAt = -1f; askedAt = -99f; }
                if (e.B != 2) return;
                var pc = Game.I.Player;
                AmbientFx.Cross(own && pc ? pc.transform.position : feet, own);
                if (own) { Sfx.Play("magic", 1f); arrive = true; arriveAt = Time.time; fromZone = Game.I.LoadedZone; }
                else if (!EntFx.Far(feet)) SkillFields.Sound("magic", feet, SelfRadius);
            }
        }

        // Countdown bar for your own channel.
        public static void Draw()
        {
            if (!Active) return;
            float left = Mathf.Max(0f, endAt - Time.time);
            float cx = Ui.W / 2f, cy = Ui.H / 2f;
            // Fill grows from 0 to 1; with total 8 and 2 seconds left it is 0.75.
            Art2D.Bar(new Rect(cx - 150, cy + 64, 300, 24), 1f - left/total, "cast_fill",
                "<size=15>Retorno à Cidade  " + left.ToString("0.0").Replace('.', ',') + "s</size>", Tint);
            Ui.Shadow(new Rect(cx - 200, cy + 90, 400, 18), "<size=12>[B] cancela  •  andar, atacar ou levar dano interrompe</size>",
                Ui.Center, new Color(1, 1, 1, SelfCap));
        }

        // The glow pool at their feet, and for others a channel body above
        // it. Both follow the channeller and die after eleven seconds.
        static void Begin(int id, bool own, Vector3 feet)
        {
            Transform anchor = null;
            if (own) { if (Game.I.Player) anchor = Game.I.Player.transform; }
            else if (Game.I.Entities) { var v = Game.I.Entities.Get(id); if (v) anchor = v.transform; }
            // The channeller's live position wins over the event coordinates.
            if (anchor) feet = anchor.position;
            if (!own && EntFx.Far(feet)) return;
            var root = new GameObject("Retorno " + id) { layer = 12 };
            root.transform.position = feet;
            if (anchor) root.transform.SetParent(anchor, true);
            // The 11-second timer can destroy the root while it is still in the dictionary.
            Object.Destroy(root, 11f);
            live[id] = root;

            float r = own ? SelfRadius : OtherRadius;
            var spot = SkillFields.Ground(feet + Vector3.up * 0.5f, 1.5f) + Vector3.up * 0.04f;
            var glow = SkillFields.Spawn(Glow, spot, Quaternion.identity, SkillFields.Fit(Glow, r, 0.3f, 2f), 0f, true, root.transform);
            if (glow) { SkillFields.Warm(glow, 0.4f); if (own) EntFx.CapBillboards(glow, SelfCap); }
            else Fx.Ring(spot, Tint, r, 0.8f);
            if (own) return;
            var body = SkillFields.Spawn(Body, feet + Vector3.up * 1f, Quaternion.identity, SkillFields.Fit(Body, SelfCap, 0.3f, 1.5f), 0f, true, root.transform);
            if (body) SkillFields.Warm(body, 0.3f);
        }

        static void Stop(int id)
        {
            if (!live.TryGetValue(id, out var go)) return;
            live.Remove(id);
            // The root may already be gone through its 11-second timer.
            if (!go) return;
            SkillFields.StopEmitting(go, false);
            // Detached so the 1.2-second fade neither follows nor dies with the channeller.
            go.transform.SetParent(null, true);
            Object.Destroy(go, 1.2f);
        }
    }
}
