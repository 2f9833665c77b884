/*
 * Times and moves skill visual effects, one MonoBehaviour per frame-driven job. SkillSurgeFx runs
 * queued callbacks once its own age reaches each delay. SkillFxTimer keeps an effect alive for a
 * set life, can pin it to a followed transform, and lists unfinished timers in a static registry.
 * SkillBoltFx slides an object in a straight line and hides it on arrival. SkillSnowBall rolls a
 * growing ball along the ground and feeds its position and size into a mark. The last three stop
 * emitters through SkillFields.StopEmitting, report an end position through an optional callback,
 * and destroy their object after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public sealed class SkillSurgeFx : MonoBehaviour
    {
        /// <summary>
        /// Pending steps in no particular order; each runs on the first frame where the accumulated
        /// age reaches its At value.
        /// </summary>
        private readonly List<(float At, Action Act)> steps = new List<(float, Action)>();
        private float age;

        public void At(float seconds, Action act)
        {
            // Zero or negative delays run at once, inside this call, and are never queued.
            if (seconds <= 0f)
            {
                act();
                return;
            }
            steps.Add((seconds, act));
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Walking backwards keeps RemoveAt from skipping entries. Steps added by an action
            // land above index i, so they are first checked on the next frame.
            for (int i = steps.Count - 1; i >= 0; i--)
            {
                if (steps[i].At <= age)
                {
                    Action act = steps[i].Act;
                    steps.RemoveAt(i);
                    act();
                }
            }
        }
    }

    public sealed class SkillFxTimer : MonoBehaviour
    {
        /// <summary>
        /// Life is the total seconds before the timer ends. Tail is how long the object lingers
        /// after that before it is destroyed.
        /// </summary>
        public float Life = 1f, Tail = 1f;
        /// <summary>
        /// Emitters stop Lead seconds before Life runs out. For example, Life 2 and Lead 0.5 stop
        /// emission at age 1.5.
        /// </summary>
        public float Lead;
        public GameObject Cut;
        public Transform Follow;
        public bool Following;
        public Vector3 Offset;
        public Action<Vector3> OnEnd;
        private float age;
        private bool faded, ended;
        /// <summary>Timers not yet ended, in the order they started.</summary>
        public static readonly System.Collections.Generic.List<SkillFxTimer> Live = new System.Collections.Generic.List<SkillFxTimer>();
        public Vector3 Pos => transform.position;

        /// <summary>
        /// An ended timer that is disabled and enabled again stays out of Live.
        /// </summary>
        private void OnEnable() { if (!ended && !Live.Contains(this)) Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        private void LateUpdate()
        {
            if (ended)
                return;
            if (Following)
            {
                // Losing the target ends the timer early with natural false, so OnEnd is not
                // invoked.
                if (Follow == null || !Follow.gameObject.activeInHierarchy)
                {
                    End(false);
                    return;
                }
                transform.position = Follow.position + Offset;
            }
            age += Time.deltaTime;
            if (!faded && age >= Life - Lead)
            {
                faded = true;
                SkillFields.StopEmitting(gameObject, false);
            }
            if (age >= Life)
                End(true);
        }

        private void End(bool natural)
        {
            ended = true;
            Live.Remove(this);
            if (Cut)
                Destroy(Cut);
            if (!faded)
            {
                faded = true;
                SkillFields.StopEmitting(gameObject, false);
            }
            // A negative Tail is clamped to zero, so destruction happens at the end of the frame.
            Destroy(gameObject, Mathf.Max(0f, Tail));
            if (natural)
                OnEnd?.Invoke(transform.position);
        }
    }

    public sealed class SkillBoltFx : MonoBehaviour
    {
        private const float Tail = 1.6f;
        private Vector3 from, to;
        private float dur, age;
        private bool done;
        private Action<Vector3> onEnd;

        /// <summary>
        /// Destruction is scheduled at launch for dur plus 1.6 seconds, whether or not the bolt has
        /// reached its target.
        /// </summary>
        public static void Launch(GameObject visual, Vector3 from, Vector3 to, float dur, Action<Vector3> onEnd = null)
        {
            visual.transform.position = from;
            SkillBoltFx fx = visual.AddComponent<SkillBoltFx>();
            fx.from = from;
            fx.to = to;
            // The 0.01 floor keeps age / dur in Update finite.
            fx.dur = Mathf.Max(0.01f, dur);
            fx.onEnd = onEnd;
            Destroy(visual, fx.dur + Tail);
        }

        private void Update()
        {
            if (done)
                return;
            age += Time.deltaTime;
            float k = Mathf.Clamp01(age / dur);
            transform.position = Vector3.Lerp(from, to, k);
            if (k < 1f)
                return;
            done = true;
            // This runs once, on the first frame k reaches 1. Done then blocks further movement.
            SkillFields.StopEmitting(gameObject, true);
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = false;
            onEnd?.Invoke(to);
        }
    }

    public sealed class SkillSnowBall : MonoBehaviour
    {
        private Transform ball;
        private Vector3 from, to;
        private float age;
        private float radius = 1f;
        private float now = 1f;
        private float dur = 1f;
        private float groundY;
        private float dustAt;
        private bool dust;
        private bool done;
        private SkillFields.BallMark mark;
        private Action<Vector3> onEnd;

        public void Init(Transform ball, bool hasTrail, Vector3 from, Vector3 to, float radius, float dur, SkillFields.BallMark mark, Action<Vector3> onEnd)
        {
            this.ball = ball;
            // Dust puffs are spawned only when the ball has no trail.
            dust = !hasTrail;
            this.from = from;
            this.to = to;
            this.radius = Mathf.Max(0.1f, radius);
            this.dur = Mathf.Max(0.05f, dur);
            this.mark = mark;
            this.onEnd = onEnd;
            // Ground height starts at the start point. Place(0, 0) then snaps it straight to any
            // ground hit.
            groundY = from.y;
            Place(0f, 0f);
        }

        private void Update()
        {
            if (done)
                return;
            float dt = Time.deltaTime;
            age += dt;
            Vector3 prev = transform.position;
            Place(Mathf.Clamp01(age / dur), dt);
            Vector3 step = transform.position - prev;
            step.y = 0f;
            float dist = step.magnitude;
            if (dist > 0.0001f)
            {
                Vector3 dir = step / dist;
                if (ball)
                    ball.rotation = Quaternion.AngleAxis(dist / Mathf.Max(0.1f, now) * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, dir)) * ball.rotation;
                if (dust && age >= dustAt)
                {
                    // Puffs are throttled to one every 0.12 seconds and placed behind the ball.
                    dustAt = age + 0.12f;
                    Fx.Tint(Fx.Play("fx_dust", transform.position - dir * (radius * 0.6f), Quaternion.identity, 1.2f, Mathf.Max(1f, radius * 0.5f), null), SkillFields.SnowColor);
                }
            }
            if (mark != null)
            {
                mark.Pos = transform.position;
                mark.Radius = now;
            }
            if (age >= dur)
                Finish();
        }

        private void Place(float k, float dt)
        {
            Vector3 pos = Vector3.Lerp(from, to, k);
            // The ray starts 2.5 above the last ground height and reaches 12 down. Ground is found
            // from 2.5 above to 9.5 below it.
            if (UnityEngine.Physics.Raycast(new Vector3(pos.x, groundY + 2.5f, pos.z), Vector3.down, out RaycastHit hit,
                    12f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                groundY = dt > 0f ? Mathf.Lerp(groundY, hit.point.y, 1f - Mathf.Exp(-14f * dt)) : hit.point.y;
            pos.y = groundY;
            transform.position = pos;
            if (!ball)
                return;
            // Size grows linearly from 40% to 100% of radius; k = 0.5 gives 0.7 × radius.
            float r = now = radius * (0.4f + 0.6f * k);
            ball.localScale = Vector3.one * r;
            ball.localPosition = Vector3.up * (r * 0.97f);
        }

        private void Finish()
        {
            done = true;
            Vector3 residue = transform.position + Vector3.up * (radius * 0.5f);
            if (ball)
                Destroy(ball.gameObject);
            SkillFields.StopEmitting(gameObject, false);
            if (mark != null)
            {
                mark.Pos = transform.position;
                // The mark stays active 0.7 seconds past the finish.
                mark.Until = Time.time + 0.7f;
            }
            Destroy(gameObject, 2f);
            onEnd?.Invoke(residue);
        }

        private void OnDestroy()
        {
            // If destroyed before finishing, the mark's Until is reset to zero.
            if (!done && mark != null)
                mark.Until = 0f;
        }
    }
}
