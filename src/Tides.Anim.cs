/*
 * Builds sets of animation clips for actors and plays them through a Playables mixer instead of an
 * Animator controller. Clips loads clips from Resources and caches them, then maps state keys such
 * as idle, walk, run, attack and death to clips. These come from the shared humanoid library, from
 * the gendered creator idles, or from a model's own clips found by name. ActorAnim.Init takes such
 * a map and wires each clip into one mixer input, so keys, plays and weight all share the same
 * index. SetSpeed, Play and PlayOver only choose the wanted state; Update then moves the mixer
 * weights toward it each frame and loops or holds the clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Tides
{
    public static class Clips
    {
        /// <summary>
        /// Keyed by path. A path that matches no clip is stored as null, so later lookups return
        /// null without loading from Resources again.
        /// </summary>
        static readonly Dictionary<string, AnimationClip> cache = new();
        public static readonly string[] InspectKeys = { "hands", "torso", "legs", "feet", "hips" };

        /// <summary>
        /// Takes the first clip under the path whose name does not start with "__preview" and
        /// caches the result, even when it is null.
        /// </summary>
        public static AnimationClip Load(string path) => cache.TryGetValue(path, out var c) ? c
            : cache[path] = Resources.LoadAll<AnimationClip>("Characters/DoubleL/" + path).FirstOrDefault(x => !x.name.StartsWith("__preview"));

        /// <summary>
        /// Builds a new map on every call, though the clips come from the cache. Any style other
        /// than bow, staff, gun, throw or heavy, including "melee", gets the one-handed base
        /// attack.
        /// </summary>
        public static Dictionary<string, AnimationClip> Humanoid(string style) => new()
        {
            { "idle", Load("Locomotion/Stand_Idle_A_1") }, { "walk", Load("Locomotion/Walk_A_F_InPlace") },
            { "run", Load("Locomotion/Run_A_F_InPlace") },
            { "attack", Load(style == "bow" ? "Combat/Bow_Attack_A_1_All" : style == "staff" ? "Combat/Magic_Attack_1_InPlace" : style == "gun" ? "Combat/Magic_Attack_3_InPlace" : style == "throw" ? "Combat/1Hand_Up_Attack_A_1_InPlace" : style == "heavy" ? "Combat/2Hand_Base_Attack_A_1_InPlace" : "Combat/1Hand_Base_Attack_A_1_InPlace") },
            { "gather", Load("Gathering/Gather_A_Play") }
        };

        // Criação de personagem: idle e inspeções do Sidekick por gênero, sobre a base humanoide.
        public static Dictionary<string, AnimationClip> Creator(bool female)
        {
            string g = female ? "Femn" : "Masc";
            // Uses the same cache and preview filter as Load, but rooted at Characters/Idles with
            // the gender suffix, so "Base" for a female resolves to A_MOD_IDL_Base_Femn.
            AnimationClip L(string n) => cache.TryGetValue($"Characters/Idles/A_MOD_IDL_{n}_{g}", out var c) ? c
                : cache[$"Characters/Idles/A_MOD_IDL_{n}_{g}"] = Resources.LoadAll<AnimationClip>($"Characters/Idles/A_MOD_IDL_{n}_{g}").FirstOrDefault(x => !x.name.StartsWith("__preview"));
            var d = Humanoid("melee");
            // Replaces the humanoid idle only when the gendered clip exists, because Unity's
            // implicit bool is false for a null clip.
            if (L("Base")) d["idle"] = L("Base"); // a presença de repouso do Sidekick
            foreach (var key in InspectKeys)
            {
                // Capitalises the first letter, so "hands" asks for Inspect_Hands. A missing
                // inspect clip leaves no inspect_ key.
                var c = L("Inspect_" + char.ToUpperInvariant(key[0]) + key[1..]);
                if (c) d["inspect_" + key] = c; // olhar a peça de perto
            }
            return d;
        }

        // estilo de golpe pela família da arma (Arch), ou pelo próprio nome dado
        public static string StyleFor(string family)
        {
            // A known weapon id maps to its Arch; any other value is treated as the arch itself.
            // For example, "dual" gives "melee", "bomb" gives "throw", and null or an unknown name
            // falls through to "gun".
            string arch = family != null && GameData.Weapons.TryGetValue(family, out var w) ? w.Arch : family;
            return arch switch
            {
                "bow" => "bow", "staff" => "staff", "bomb" => "throw",
                "sword" or "melee1h" or "dual" => "melee", "melee2h" => "heavy", _ => "gun"
            };
        }

        // Clips que o modelo já traz: cada estado achado por palavras no nome do clip.
        public static Dictionary<string, AnimationClip> FromOwn(IEnumerable<AnimationClip> clips)
        {
            // Tries the keys in order, and the first key that matches any clip wins, so "idle"
            // beats "stand". Matching is a case-insensitive substring test.
            AnimationClip Find(string[] keys) => keys.Select(k => clips.FirstOrDefault(x => x && x.name.ToLowerInvariant().Contains(k))).FirstOrDefault(x => x);
            var d = new Dictionary<string, AnimationClip>();
            d["idle"] = Find(new[] { "idle", "stand", "breath" });
            d["walk"] = Find(new[] { "walk" });
            // The fallbacks chain: run borrows walk, then walk borrows run, then idle borrows
            // walk, so a model with only a run clip still gets all three. Attack and death may
            // stay null, and Init drops them.
            d["run"] = Find(new[] { "run", "gallop", "trot" }) ?? d["walk"];
            d["attack"] = Find(new[] { "attack", "bite", "hit" });
            d["death"] = Find(new[] { "death", "die", "dead" });
            if (!d["walk"]) d["walk"] = d["run"];
            if (!d["idle"]) d["idle"] = d["walk"];
            return d;
        }
    }

    /// <summary>Animação de um ator: locomoção e golpes misturados num PlayableGraph.</summary>
    public sealed class ActorAnim : MonoBehaviour
    {
        /// <summary>
        /// keys, plays and the mixer inputs are parallel: index i in each one refers to the same
        /// clip.
        /// </summary>
        private readonly List<string> keys = new();
        private readonly List<AnimationClipPlayable> plays = new();
        private PlayableGraph graph;
        private AnimationMixerPlayable mixer;
        private float[] weight;
        private string loco = "idle";
        /// <summary>
        /// Key of the one-shot clip that overrides locomotion, or null when there is none. shotEnd
        /// is the Time.time at which it is released.
        /// </summary>
        private string shot;
        private float shotEnd;

        public bool Valid => valid;
        public bool Running => loco == "run";
        public float WalkK => K("walk");
        public float RunK => K("run");
        /// <summary>
        /// Returns the current blend weight of a key, or 0 when the graph is not valid or the key
        /// is absent.
        /// </summary>
        float K(string key) { int i = valid ? keys.IndexOf(key) : -1; return i >= 0 ? weight[i] : 0; }
        public float LocoRate = 1f; // velocidade real / ritmo do clip
        private bool dead, valid;

        public void Init(Animator animator, Dictionary<string, AnimationClip> clips)
        {
            // With no Animator, valid stays false, and every method that checks it does nothing.
            if (!animator) return;
            animator.runtimeAnimatorController = null; // a gente manda no grafo
            animator.applyRootMotion = false;
            graph = PlayableGraph.Create("Actor " + name);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            // Entries with null clips are skipped. If none remain, the graph is destroyed and
            // valid stays false.
            var list = clips.Where(c => c.Value).ToList();
            if (list.Count == 0) { graph.Destroy(); return; }
            mixer = AnimationMixerPlayable.Create(graph, list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                var p = AnimationClipPlayable.Create(graph, list[i].Value);
                p.SetApplyFootIK(false);
                graph.Connect(p, 0, mixer, i);
                keys.Add(list[i].Key); plays.Add(p);
            }
            weight = new float[list.Count];
            // Starts fully on idle, or on input 0 when there is no idle clip.
            int start = Math.Max(0, keys.IndexOf("idle"));
            weight[start] = 1; mixer.SetInputWeight(start, 1);
            var output = AnimationPlayableOutput.Create(graph, "out", animator);
            output.SetSourcePlayable(mixer);
            graph.Play();
            valid = true;
            // Evaluating once poses the model at once, without waiting for the next frame.
            graph.Evaluate(0f);
        }

        /// <summary>Velocidade manda na locomoção, com histerese: sobe para correr
        /// acima do limiar, desce para andar abaixo de 85% dele.</summary>
        public void SetSpeed(float speed, float runAt = 3.2f)
        {
            // Below 0.25 the actor idles. With runAt 3.2, walking becomes running above 3.2, but
            // running only drops back to walking below 2.72, so a speed of 3.0 keeps the current
            // state.
            if (speed < 0.25f) { loco = "idle"; return; }
            if (loco == "run")
            {
                if (speed < runAt * 0.85f) loco = "walk";
                return;
            }
            loco = speed > runAt ? "run" : "walk";
        }
        public void Play(string key, float speedMul = 1f)
        {
            if (!valid || dead) return;
            int i = keys.IndexOf(key); if (i < 0) return;
            plays[i].SetTime(0); plays[i].SetSpeed(speedMul);
            // Releases the shot slightly before the clip ends so the blend back starts early. A
            // 1.0 s clip at speedMul 2 is released after 0.5 × 0.92 = 0.46 s.
            shot = key; shotEnd = Time.time + plays[i].GetAnimationClip().length / Mathf.Max(0.1f, speedMul) * 0.92f;
        }
        // golpe/gesto contra o relógio de verdade: encerra em `seconds`, nunca trava
        public void PlayOver(string key, float seconds)
        {
            if (!valid || dead) return;
            int i = keys.IndexOf(key); if (i < 0) return;
            // Chooses a speed that fits the clip into the given seconds, clamped to 0.3–2.5. A 1.2
            // s clip over 0.6 s plays at 2.0; over 0.2 s it would need 6, is capped at 2.5 and
            // takes about 0.48 s.
            Play(key, Mathf.Clamp(plays[i].GetAnimationClip().length / Mathf.Max(0.1f, seconds), 0.3f, 2.5f));
        }

        public void Snap() { if (valid) graph.Evaluate(0f); }
        public bool Has(string key) => valid && keys.Contains(key);
        public float Length(string key) { int i = keys.IndexOf(key); return i >= 0 ? plays[i].GetAnimationClip().length : 0f; }
        public bool Busy => shot != null;

        public void SetDead(bool value, bool instant = false)
        {
            // Stores the dead flag even when the graph is not valid, so Play and PlayOver stay
            // blocked.
            if (dead == value) return; dead = value; if (!valid) return;
            int d = keys.IndexOf("death"), id = keys.IndexOf("idle");
            // An instant death jumps to 0.01 s before the end of the death clip; a normal death
            // starts it from 0.
            if (dead && d >= 0) { var len = plays[d].GetAnimationClip().length; plays[d].SetTime(instant ? Mathf.Max(0f, len - 0.01f) : 0f); plays[d].SetSpeed(1); }
            // Without a death clip, idle is frozen while dead and runs again on revive.
            if (id >= 0) plays[id].SetSpeed(dead && d < 0 ? 0 : 1);
            // An instant death skips the crossfade: it sets the weights hard to the death input,
            // or to idle or input 0, and evaluates the pose at once.
            if (dead && instant) { shot = null; int to = d >= 0 ? d : Math.Max(0, id); for (int i = 0; i < weight.Length; i++) { weight[i] = i == to ? 1 : 0; mixer.SetInputWeight(i, weight[i]); } graph.Evaluate(0f); }
        }

        void Update()
        {
            if (!valid) return;
            if (shot != null && Time.time >= shotEnd) shot = null;
            // Priority order: death beats a shot, and a shot beats locomotion.
            string want = dead ? (keys.Contains("death") ? "death" : "idle") : shot ?? loco;
            int target = keys.IndexOf(want); if (target < 0) target = Math.Max(0, keys.IndexOf("idle"));
            // Weights move by 9 per second, so a full crossfade takes about 0.11 s.
            float speed = Time.deltaTime * 9f;
            for (int i = 0; i < weight.Length; i++)
            {
                weight[i] = Mathf.MoveTowards(weight[i], i == target ? 1 : 0, speed);
                mixer.SetInputWeight(i, weight[i]);
                var clip = plays[i].GetAnimationClip();
                double t = plays[i].GetTime();
                // The death clip and the active shot are not wrapped, so they hold their last pose
                // instead of looping.
                bool hold = keys[i] == "death" || keys[i] == shot;
                if (keys[i] is "walk" or "run") plays[i].SetSpeed(LocoRate); // passo no chão
                // Other clips wrap by modulo, except clips shorter than 0.01 s. Death is pinned
                // 0.01 s before its end.
                if (!hold && clip.length > 0.01f && t >= clip.length) plays[i].SetTime(t % clip.length);
                else if (keys[i] == "death" && t >= clip.length) plays[i].SetTime(clip.length - 0.01f);
            }
        }
        void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
}
