using UnityEngine;

namespace Tides
{
    // A downed unit lies tipped over with a faint breathing pulse and a periodic
    // ground ring tinted by allegiance. The component removes itself as soon as
    // the unit leaves the downed state; unless the unit died, it stands back up.
    public sealed class DownedBody : MonoBehaviour
    {
        EntityView v;
        Vector3 scale0 = Vector3.one;
        float t0, nextPulse;
        bool lying;

        public static void Apply(EntityView v, int st)
        {
            var a = v.GetComponent<DownedBody>();
            if (st != Protocol.EntDowned)
            {
                if (a) a.End(st);
                return;
            }
            if (!a)
            {
                a = v.gameObject.AddComponent<DownedBody>();
                a.v = v;
                // A negative State passes true, which skips the fall dust and sound in Begin.
                a.Begin(v.State < 0);
            }
            // Pose runs on every downed update, not only the first, so a new body is tipped this
            // frame rather than waiting for Update.
            a.Pose();
        }

        void Begin(bool already)
        {
            t0 = Time.time;
            // First ring 0.2 s after falling, then every 1.6 s from Update.
            nextPulse = Time.time + 0.2f;
            lying = true;
            // Captured before Pose scales the visual. End restores this value, so it must be the
            // unpulsed scale.
            if (v.Visual) scale0 = v.Visual.transform.localScale;
            if (v.Anim) v.Anim.SetDead(true, already);
            if (already || EntFx.Far(v.transform.position)) return;  // seen for the first time, not fallen
            if (!SkillFields.Spawn("FX_Dust_Small_01", v.transform.position, Quaternion.identity, 0.9f, 1.5f, true))
                Fx.Play("fx_dust", v.transform.position, Quaternion.identity, 1.5f, 0.6f);
            Sfx.PlayAt("hit", v.transform.position, 0.7f);
        }

        // Tip over 88deg off vertical. A slight breathing pulse rides the scale
        // rather than the rotation so the lean stays constant.
        void Pose()
        {
            if (!v || !v.Visual) return;
            v.Visual.transform.localRotation = Quaternion.Euler(-88f, 0f, 0f);
            // Amplitude is 1.8%, with a period of about 2.7 s (2π / 2.3).
            v.Visual.transform.localScale = scale0
                * (1f + 0.018f * Mathf.Sin((Time.time - t0) * 2.3f));
        }

        void Update()
        {
            if (!lying || !v) return;
            Pose();
            if (Time.time < nextPulse) return;
            // Rescheduled before the distance check, so a far unit waits a full interval instead
            // of retesting every frame.
            nextPulse = Time.time + 1.6f;
            if (EntFx.Far(v.transform.position)) return;
            var c = Hud.AllyOf(v) ? new Color(0.35f, 0.95f, 0.5f)
                  : Hud.HostileTo(v) ? new Color(1f, 0.3f, 0.25f)
                  : new Color(0.9f, 0.9f, 0.9f);
            // The ground is sampled from half a metre up, and the 0.04 lift keeps the ring just
            // above the surface.
            Fx.Ring(SkillFields.Ground(v.transform.position + Vector3.up * 0.5f, 1.5f)
                    + Vector3.up * 0.04f, c, 1f, 0.9f);
        }

        void End(int st)
        {
            // Destroy takes effect only at frame end, so clearing lying stops Update from posing
            // again in the meantime.
            lying = false;
            if (v && v.Visual) v.Visual.transform.localScale = scale0;
            // A dead unit keeps the tipped rotation and the dead animation.
            if (v && st != Protocol.EntDead)
            {
                // Not dead: stand back up.
                if (v.Anim) v.Anim.SetDead(false);
                if (v.Visual) v.Visual.transform.localRotation = Quaternion.identity;
            }
            Destroy(this);
        }

        public static void RaiseFx(Vector3 pos, bool own)
        {
            // A zero position counts as no position, and nothing plays.
            if (pos == Vector3.zero) return;
            // The sound plays at any distance. Others far away get no visual, and get a ring when
            // HealNova fails to spawn.
            Sfx.PlayAt("magic", pos, own ? 0.9f : 0.7f);
            if (own) Fx.Ring(pos + Vector3.up * 0.05f, new Color(0.35f, 0.95f, 0.5f), 0.9f, 0.6f);
            else if (!EntFx.Far(pos)
                     && !SkillFields.Spawn("HealNova", pos, Quaternion.identity, 0.6f, 2f, true))
                Fx.Ring(pos + Vector3.up * 0.05f, new Color(0.35f, 0.95f, 0.5f), 1.5f, 0.6f);
        }
    }
}
