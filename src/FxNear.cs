using UnityEngine;

namespace Tides
{
    // A condition effect on an entity that shows only while the local player is within
    // range of it (and, with a near band set, only outside that band). Off() drops it.
    public sealed class FxNear : MonoBehaviour
    {
        public enum Kind { Always, EliteMark, BossLowHp }

        EntityView owner;
        Kind kind;
        string fx, fx2;
        Vector3 at, at2;
        float scale, scale2, range;
        float next;
        float near;                    // 0 = off; otherwise the effect shows only beyond
                                       // this distance from the player
        float wide = 1f, tall = 1f;    // EntFx.Stretch profile
        GameObject go;

        public static FxNear Attach(EntityView v, Kind kind, string fx, Vector3 localPos,
            float scale, float range)
        {
            // Returns null when the entity or the prefab is missing, and callers must allow for
            // that.
            if (v == null || FxLib.Prefab(fx) == null) return null;
            FxNear f = v.gameObject.AddComponent<FxNear>();
            f.owner = v;
            f.kind = kind;
            f.fx = fx;
            f.at = localPos;
            f.scale = scale;
            f.range = range;
            f.next = Time.time + Random.value * 0.4f;   // stagger a horde's status checks
            return f;
        }

        public void With(string name, Vector3 localPos, float s)
        {
            fx2 = name;
            at2 = localPos;
            scale2 = s;
        }

        // Stretch profile and inner distance band.
        public FxNear Ray(float wide, float tall, float near)
        {
            this.wide = wide;
            this.tall = tall;
            this.near = near;
            return this;
        }

        bool Wanted(out float dist)
        {
            dist = 999f;
            if (!owner) return false;
            PlayerController me = Game.I ? Game.I.Player : null;
            if (!me) return false;
            Vector3 d = me.transform.position - transform.position;
            d.y = 0f;
            dist = d.magnitude;
            // Hysteresis: a shown effect turns off a little beyond the range it turned on at.
            bool onNow = go && go.activeSelf;
            if (kind == Kind.EliteMark && owner.State == 4) return false;        // dead
            if (kind == Kind.BossLowHp)
            {
                if (owner.State == 4 || owner.MaxHp <= 0 || owner.Hp <= 0) return false;
                // With MaxHp 1000 the mark shows only while Hp is below 300.
                if (owner.Hp >= owner.MaxHp * 0.3f) return false;               // above 30 % the mark goes dark
            }
            // With range 20 the effect turns on within 20 and, once shown, stays on out to 22.4,
            // so it does not flicker at the edge.
            if (dist > (onNow ? range * 1.12f : range)) return false;
            if (near <= 0f) return true;                                        // whole range
            // The near band has hysteresis too. With near 3 the effect turns on only beyond 3.6
            // and, once shown, stays until the player is 3 or closer.
            return dist > (onNow ? near : near + 0.6f);                         // only beyond the near band
        }

        void Update()
        {
            if (Time.time < next) return;
            bool wanted = Wanted(out float dist);
            // Polls every 0.06 s when a near band is set and the player is within 8 units of its
            // edge, so crossing the band shows at once. Otherwise it polls every 0.4 s. With no
            // owner or player, dist stays 999 and the slow rate applies.
            next = Time.time + (near > 0f && dist < near + 8f ? 0.06f : 0.4f);
            // One holder under the entity; the effects are spawned at its live position
            // (TransformPoint) and ride it.

            if (wanted && !go)
            {
                go = new GameObject("Efeito permanente") { layer = 12 };
                go.transform.SetParent(transform, false);
                GameObject a = SkillFields.Spawn(fx, transform.TransformPoint(at), Quaternion.identity,
                    scale, 0f, true, go.transform);
                if (kind == Kind.Always) EntFx.Stretch(a, wide, tall);
                if (fx2 != null)
                    SkillFields.Spawn(fx2, transform.TransformPoint(at2), Quaternion.identity, scale2,
                        0f, true, go.transform);             // second effect, where one is asked for
                if (kind == Kind.Always) EntFx.CapBillboards(go, 0.4f);
                if (kind == Kind.EliteMark)
                {
                    EntFx.Tame(go, 0.7f);
                    Fx.Tint(go, EntFx.EliteTint);
                }
            }
            else if (go && go.activeSelf != wanted)
                go.SetActive(wanted);
        }

        // Stops the emitters (the effect winds itself down) and removes the holder.
        public void Off(float fade)
        {
            if (go)
            {
                SkillFields.StopEmitting(go, false);
                // Negative fades are treated as 0.
                Destroy(go, Mathf.Max(0f, fade));
                go = null;
            }
            // The component removes itself, so Off ends all further checks.
            Destroy(this);
        }
    }

    // Hides each particle renderer of an effect whose drawn size is larger than the
    // camera's distance from the effect allows, so an effect close to the camera does not
    // cover the screen. It comes back as the camera moves away.
    public sealed class FxClear : MonoBehaviour
    {
        ParticleSystemRenderer[] rs;
        float[] size;
        Vector3 at;
        float floor;
        float next;

        public static void Guard(GameObject go, Vector3 origin, float floor)
        {
            if (!go) return;
            FxClear c = go.GetComponent<FxClear>();
            if (!c) c = go.AddComponent<FxClear>();
            System.Collections.Generic.List<ParticleSystemRenderer> ls =
                new System.Collections.Generic.List<ParticleSystemRenderer>();
            System.Collections.Generic.List<float> ss = new System.Collections.Generic.List<float>();
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                // Only renderers enabled at this moment are tracked. Sizes are measured once here
                // and not again.
                if (!r || !r.enabled) continue;
                ls.Add(r);
                ss.Add(EntFx.DrawnSize(p, r));
            }
            c.rs = ls.ToArray();
            c.size = ss.ToArray();
            c.at = origin;
            c.floor = floor;
            c.next = 0f;     // look now
            c.Check();
        }

        void Update()
        {
            if (Time.time >= next) Check();
        }

        void Check()
        {
            next = Time.time + 0.05f;
            if (rs == null) return;
            // The largest size allowed grows with the camera's distance, never below floor.
            float cut = Mathf.Max(floor, 2f * (EntFx.CamDist(at) - 1f));
            for (int i = 0; i < rs.Length; i++)
            {
                ParticleSystemRenderer r = rs[i];
                if (!r) continue;
                bool show = size[i] <= cut;
                if (r.enabled != show) r.enabled = show;
            }
        }
    }

    // The dust cloud at a running body's feet. It is spawned once and afterwards only has
    // its emission turned on and off.
    public sealed class RunDustFx : MonoBehaviour
    {
        ParticleSystem[] systems;
        bool on = true;

        public static RunDustFx Attach(Transform owner, float scale, Vector3 local)
        {
            GameObject go = SkillFields.Spawn("BrightSmokeTrail", owner.TransformPoint(local),
                Quaternion.identity, scale, 0f, true, owner);
            if (!go) return null;
            go.name = "Poeira de corrida";
            Fx.Tint(go, EntFx.DustTint);
            RunDustFx d = go.AddComponent<RunDustFx>();
            d.systems = go.GetComponentsInChildren<ParticleSystem>(true);
            d.Set(false);                  // starts off; Set(true) turns it on
            return d;
        }

        public void Set(bool run)
        {
            // on starts true so the first Set(false) from Attach really switches the prefab's
            // emission off. Repeated calls with the same value do nothing.
            if (run == on || systems == null) return;
            on = run;
            foreach (ParticleSystem p in systems)
            {
                if (!p) continue;
                var em = p.emission;
                em.enabled = run;
            }
        }
    }

    // An enemy's missile: held at the caster's hand during the wind up, then it flies on an
    // arc to the target, stops emitting there and is removed.
    public sealed class MobMissileFx : MonoBehaviour
    {
        Transform owner;
        Vector3 from, to, last;
        float t0, hold, dur, arc, ownerH;
        bool done;

        public static GameObject Launch(EntityView m, string name, float scale, Vector3 target, float cast)
        {
            // Taller casters throw larger missiles, up to 2.2 times the size.
            float size = Mathf.Clamp(m.Height / 1.8f, 1f, 2.2f);
            Vector3 to = target + Vector3.up * 0.2f;
            Vector3 from = m.transform.position + Vector3.up * m.Height * 0.95f
                + m.transform.right * m.Height * 0.16f;
            Vector3 look = to - from;
            GameObject go = SkillFields.Spawn(name, from, Quaternion.LookRotation(
                look.sqrMagnitude > 0.01f ? look : m.transform.forward), scale * size, 0f, false, null);
            if (!go) return null;
            MobMissileFx f = go.AddComponent<MobMissileFx>();
            f.owner = m.transform;
            f.ownerH = m.Height;
            f.to = to;
            f.t0 = Time.time;
            f.hold = cast * 0.45f;    // held at the hand for the wind up
            f.dur = cast;
            f.from = f.last = from;
            // Peak height is 16 % of the flight distance, kept within 0.6 and 3.5. A 10 unit throw
            // peaks 1.6 above the straight line.
            f.arc = Mathf.Clamp(Vector3.Distance(from, to) * 0.16f, 0.6f, 3.5f);
            // Fallback removal after the flight (cast) plus the 1.2 s wind down that Update
            // allows.
            Destroy(go, cast + 2.5f);
            return go;
        }

        // Where the spell leaves: the owner's hand, which is not where he stands.
        Vector3 Hand => owner ? owner.position + Vector3.up * ownerH * 0.95f + owner.right * ownerH * 0.16f : from;

        void Update()
        {
            if (done) return;
            float age = Time.time - t0;
            if (age < hold)
            {
                // from keeps following the hand, so the flight starts wherever the hand was when
                // the hold ended.
                transform.position = from = last = Hand;
                Vector3 d0 = to - from;
                if (d0.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d0);
                return;
            }
            // The 0.05 floor keeps a zero cast from dividing by zero. In that case the missile
            // lands 0.05 s after launch.
            float p = (age - hold) / Mathf.Max(0.05f, dur - hold);
            if (p >= 1f)
            {
                done = true;
                transform.position = to;
                SkillFields.StopEmitting(gameObject, true);                     // burst finishes, nothing new spawns
                // Stopping emission leaves mesh parts visible, so they are hidden by hand.
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
                Destroy(gameObject, 1.2f);
                return;
            }
            // sin(p·π) is 0 at both ends and 1 at the midpoint, so the missile leaves the hand and
            // lands on the target exactly.
            Vector3 pos = Vector3.Lerp(from, to, p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * arc;
            Vector3 d = pos - last;
            if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(d);   // nose ~ tangent
            transform.position = pos;
            last = pos;
        }
    }

    // Watches a dead entity for up to five minutes and plays the respawn effect once it has
    // been alive for a moment.
    public sealed class ReviveFx : MonoBehaviour
    {
        EntityView view;
        float next, until;
        float aliveAt = -1f;

        public static void Watch(EntityView v)
        {
            // Only one watcher per entity. A second Watch does not extend the five minutes.
            if (!v || v.GetComponent<ReviveFx>()) return;
            ReviveFx r = v.gameObject.AddComponent<ReviveFx>();
            r.view = v;
            r.until = Time.time + 300f;
        }

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.2f;
            if (!view || Time.time > until)
            {
                Destroy(this);
                return;
            }
            // State 4 or a negative state counts as not alive. Any such sample restarts the wait,
            // so the effect needs about 0.3 s of unbroken life.
            if (view.State == 4 || view.State < 0)
            {
                aliveAt = -1f;
                return;
            }
            if (aliveAt < 0f)
            {
                aliveAt = Time.time + 0.3f;
                return;
            }
            if (Time.time < aliveAt) return;
            EntFx.Respawned(view.transform.position, view.Faction, false);
            Destroy(this);
        }
    }

    // The corpse. Without a 'death' animation the visual is tipped over onto its chest or
    // back around the X axis, settles with a small bounce, and after SinkDelay seconds on
    // the floor sinks into the ground. Once the server stops reporting the body it sinks
    // quickly (GoneSink). Revive puts the visual back upright.
    public sealed class MobCorpse : MonoBehaviour
    {
        const float SinkDelay = 4.1f;   // seconds on the floor before sinking
        const float SinkTime = 1.3f;
        const float GoneSink = 0.4f;    // seconds to sink once the server has dropped him
        const float Bounce = 0.2f;      // one settle, over this long

        EntityView view;
        Transform vis;
        bool fall;
        float t0, fallTime;
        float sinkAt, sink, depth;
        float angle, edge, dir;          // tip angle, foot edge, and which side he falls to
        float goneAt = -1f;              // first frame the server no longer counts him
        float seenReal;                  // last moment from which LastSeen has kept up

        public static void Die(EntityView v, bool instant)
        {
            if (!v) return;
            MobCorpse c = v.GetComponent<MobCorpse>();
            // A corpse disabled by Revive is reused, and Begin resets its clocks.
            if (c && c.enabled) return;                    // already dying
            if (!c) c = v.gameObject.AddComponent<MobCorpse>();
            c.enabled = true;
            c.Begin(v, instant);
        }

        public static void Revive(EntityView v)
        {
            if (!v) return;
            if (v.Anim) v.Anim.SetDead(false, false);
            MobCorpse c = v.GetComponent<MobCorpse>();
            if (!c || !c.enabled) return;
            c.enabled = false;
            // Disabling stops LateUpdate, so the upright pose set here is not overwritten.
            if (c.vis) { c.vis.localPosition = Vector3.zero; c.vis.localRotation = Quaternion.identity; }
        }

        void Begin(EntityView v, bool instant)
        {
            view = v;
            vis = v.Visual ? v.Visual.transform : null;
            // With a 'death' clip the animation lies him down; otherwise the visual is tipped.
            bool canLie = v.Anim && v.Anim.Has("death");
            if (v.Anim) v.Anim.SetDead(true, instant);
            float h = Mathf.Max(0.5f, v.Height);
            CapsuleCollider cap = v.GetComponent<CapsuleCollider>();
            float r = cap ? cap.radius : h * 0.25f;
            fall = !canLie && vis != null;
            // A 1.8 tall body falls in 0.42 s. Very short bodies take at least 0.35 s and very
            // tall ones at most 0.8 s.
            fallTime = Mathf.Clamp(0.42f * Mathf.Sqrt(h / 1.8f), 0.35f, 0.8f);
            // Instant deaths are backdated past the fall and the bounce (Bounce is 0.2), so the
            // first Pose is already settled. They never sink on the timer, only once the server
            // drops them.
            t0 = instant ? Time.time - fallTime - 0.2f : Time.time;
            sinkAt = instant ? float.MaxValue : Time.time + SinkDelay;
            sink = 0f;
            // Reset: a re-used corpse must not keep the previous death's clock.
            goneAt = -1f;
            seenReal = Time.realtimeSinceStartup;
            // The pivot is kept near the feet: 40 % of the radius, but never more than a tenth of
            // the height.
            edge = Mathf.Min(r * 0.4f, h * 0.1f);
            // Even ids fall one way and odd ids the other.
            dir = (v.Id & 1) == 0 ? -1f : 1f;   // some lie on the chest, some on the back
            // A tipped body sinks edge × 2.5 + 0.15 (edge 0.12 gives 0.45). An animated one sinks
            // 0.6 × height (1.8 gives 1.08). Both stay within 0.3 to 2.5.
            depth = Mathf.Clamp(fall ? edge * 2.5f + 0.15f : h * 0.6f, 0.3f, 2.5f);
            angle = 90f;
            if (fall)
            {
                // tip until the body meets the ground where it comes down, so he neither
                // floats over a slope nor is buried in it
                Vector3 p = v.transform.position;
                // The ground is sampled where the head comes down, 0.85 × height away in the fall
                // direction.
                Vector3 ahead = p + v.transform.forward * (dir * h * 0.85f);
                float rise = ZoneRuntime.GroundY(ahead.x, ahead.z, p.y + h) - p.y;
                // Flat ground gives 90°. Rising ground gives less and falling ground gives more,
                // within 60° to 120°.
                angle = Mathf.Clamp(90f - Mathf.Atan2(rise, h * 0.85f) * Mathf.Rad2Deg, 60f, 120f);
            }
            Pose();
        }

        void LateUpdate()
        {
            if (!view || vis == null) return;    // the object can be gone before this frame
            float now = Time.time;
            // While the server still reports the body, keep the clock; once replies arrive
            // without him, start the quick sink.
            if (view.LastSeen >= now) seenReal = Time.realtimeSinceStartup;
            else if (goneAt < 0f && Net.I != null && Net.I.LastReply > seenReal) goneAt = now;
            float s = Mathf.Clamp01((now - sinkAt) / SinkTime);
            if (goneAt >= 0f) s = Mathf.Max(s, Mathf.Clamp01((now - goneAt) / GoneSink));
            // Taking the maximum keeps the body from rising again once it has started to sink.
            sink = Mathf.Max(sink, s);
            Pose();
        }

        void Pose()
        {
            if (vis == null) return;
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            if (fall)
            {
                // the tip speeds up as he falls, then bounces back a few degrees once
                float e = Time.time - t0;
                float f = Mathf.Clamp01(e / fallTime);
                // Squaring the fraction eases the fall in: halfway through the time the body has
                // tipped only a quarter of the angle.
                float theta = f * f * angle;
                float b = (e - fallTime) / Bounce;
                // After landing, the body lifts back up to 5° at 0.1 s and lies flat again at 0.2
                // s.
                if (b > 0f && b < 1f) theta -= Mathf.Sin(b * Mathf.PI) * 5f;
                rot = Quaternion.Euler(dir * theta, 0f, 0f);
                // pivot on the foot edge, so the feet stay put as he comes down
                Vector3 e0 = new Vector3(0f, 0f, dir * edge);
                // Offsetting by e0 − rot·e0 turns the visual about the foot edge instead of its
                // origin.
                pos = e0 - rot * e0;
            }
            // Sinking applies whether the body was tipped or lay down by animation.
            pos.y -= sink * depth;
            vis.localPosition = pos;
            vis.localRotation = rot;
        }
    }
}
