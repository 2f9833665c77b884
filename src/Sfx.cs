using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// Efeitos sonoros: clips reais quando existem, senão sons gerados por programa.
    /// Os sons gerados são produzidos em C# no primeiro uso e guardados em cache; um pool reaproveita
    /// as fontes, toda vez com um leve tom aleatório, então o som não fica carimbado.
    public sealed class Sfx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; every static entry point does nothing while it is null.
        /// </summary>
        public static Sfx I;

        /// Família da arma atual; escolhe a variante do som de cada chave (ver `Resolve`).
        public static string Family = "";
        /// Cadeia de reserva: uma chave sem clip real cai na seguinte até achar um som.
        static readonly Dictionary<string, string> Fallback = new Dictionary<string, string>
        {
            { "loot_0", "pick" }, { "loot_1", "pick" }, { "loot_2", "loot_1" },
            { "loot_3", "loot_2" }, { "loot_4", "loot_3" },
            { "chest_0", "chest" }, { "chest_1", "chest" }, { "chest_2", "chest" },
            { "chest_3", "chest" }, { "chest_4", "chest_3" },
            { "coins", "pick" }, { "quest", "chest" }, { "achievement", "quest" },
            { "mail_new", "pick" }, { "arena_horn", "level" }, { "arena_win", "level" },
            { "arena_lose", "level" }, { "alarm", "level" }, { "boss_spawn", "level" },
            { "rift_open", "magic" }, { "fish_cast", "swing" }, { "fish_bite", "hit" },
            { "fish_reel", "pick" }, { "treasure", "chest" }, { "potion", "pick" },
            { "craft", "level" }, { "trade", "chest" },
        };
        /// Variação leve de tom a cada tiro, para o som não ficar carimbado.
        public static float PitchVar = 0.05f;

        /// Intervalo mínimo entre dois sons da mesma chave.
        public static float MinGap = 0.05f;
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        AudioSource[] pool;
        int poolNext;
        readonly Dictionary<string, AudioClip[]> real = new Dictionary<string, AudioClip[]>();
        readonly Dictionary<string, float> lastAt = new Dictionary<string, float>();

        static string Resolve(string k)
        {
            // An empty or unknown Family leaves every key unchanged.
            var w = !string.IsNullOrEmpty(Family) && GameData.Weapons.TryGetValue(Family, out var f) ? f : null;
            if (w == null)
                return k;
            if (w.Arch == "staff")
            {
                // Cada escola tem o estouro e o lançamento dela: gelo, ocultista, vida ou fogo.
                string e = Family == "frost" || Family == "coral" ? "frost"
                    : Family == "occult" ? "occult" : Family == "life" ? "life" : "fire";
                if (k == "magic")
                    return "magic_" + e;
                if (k == "boom")
                    return e == "life" ? "heal" : "boom_" + e;
            }
            else
            {
                if (Family == "flask" && k == "boom")
                    return "boom_flask";
                if (Family == "hammer" && k == "hit")
                    return "hit_blunt";
            }
            return k;
        }

        /// Há clip real para a chave.
        public static bool Has(string k) => I && I.Real(k).Length > 0;

        public static AudioClip Clip(string k, string fb, out float gain)
        {
            gain = 1f;
            return I ? I.Pick(k, fb, out gain) : null;
        }

        /// Último instante em que a chave tocou. O `Shot` é o único ponto de disparo e registra cada
        /// som que passa pelo intervalo mínimo.
        public static float LastAt(string k) => I && I.lastAt.TryGetValue(k, out var t) ? t : -99f;

        public static float Master
        {
            get => PlayerPrefs.GetFloat("tides.vol.master", 1f);
            // Only the master level reaches the listener at once; the effects and music levels are
            // just stored.
            set { PlayerPrefs.SetFloat("tides.vol.master", value); AudioListener.volume = value; }
        }
        public static float EffectsVolume
        {
            get => PlayerPrefs.GetFloat("tides.vol.sfx", 0.8f);
            set => PlayerPrefs.SetFloat("tides.vol.sfx", value);
        }
        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat("tides.vol.music", 0.5f);
            set => PlayerPrefs.SetFloat("tides.vol.music", value);
        }

        void Awake()
        {
            I = this;
            // Eight 2D sources are reused in turn; PlayOneShot lets sounds on a reused source
            // overlap rather than cut.
            pool = new AudioSource[8];
            for (int i = 0; i < pool.Length; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.spatialBlend = 0f;
                s.volume = 0.55f;
                s.playOnAwake = false;
                pool[i] = s;
            }
        }

        /// <summary>
        /// Restores the saved master level, which Awake does not touch.
        /// </summary>
        void Start() => AudioListener.volume = Master;

        void Shot(string k, string fb, float vol)
        {
            var now = Time.unscaledTime;
            // Unscaled time keeps the gap working while the game is paused or slowed; dropped
            // calls leave the timestamp alone.
            if (lastAt.TryGetValue(k, out var last) && now - last < MinGap)
                return;
            // The time is stamped before a clip is found, so keys with no clip are throttled too.
            lastAt[k] = now;
            var clip = Pick(k, fb, out float gain);
            if (!clip)
                return;
            var src = pool[poolNext++ % pool.Length];
            src.pitch = 1f + UnityEngine.Random.Range(-PitchVar, PitchVar);
            // Dividing by 0.8, the default effects level, leaves it neutral: 0.8 gives ×1, 1.0
            // gives ×1.25.
            src.PlayOneShot(clip, vol * gain * EffectsVolume / 0.8f);
        }

        /// Os clips reais da chave (`Audio/Sfx/<chave>_1` a `_4`), carregados uma vez.
        AudioClip[] Real(string k)
        {
            if (real.TryGetValue(k, out var a))
                return a;
            var l = new List<AudioClip>();
            for (int i = 1; i <= 4; i++)
            {
                var c = Resources.Load<AudioClip>("Audio/Sfx/" + k + "_" + i);
                if (c)
                    l.Add(c);
            }
            // Empty results are cached as well, so missing clips are not looked up again.
            return real[k] = l.ToArray();
        }

        /// Escolhe o clip da chave: primeiro a variante da família, depois a própria chave, seguindo a
        /// cadeia de reserva; sem nenhum clip real, o som gerado.
        AudioClip Pick(string k, string fb, out float gain)
        {
            string key = k;
            // Depth 8 bounds the chain walk; loot_4 → loot_3 → loot_2 → loot_1 → pick takes five
            // steps.
            for (int depth = 0; depth < 8; depth++)
            {
                var found = Real(Resolve(key));
                if (found.Length == 0)
                    found = Real(key);
                if (found.Length > 0)
                {
                    // Recorded clips play at 85% of the synthesized level.
                    gain = 0.85f;
                    return found[UnityEngine.Random.Range(0, found.Length)];
                }
                if (!Fallback.TryGetValue(key, out var next))
                    break;
                // fb only replaces the last hop of a chain. For loot_1 with fb "x", pick ends the
                // chain, so "x" is tried instead.
                key = fb != null && !Fallback.ContainsKey(next) ? fb : next;
            }
            gain = 1f;
            // Synthesis uses the plain key, never the family variant; keys with no recipe get a
            // 0.08 s beep.
            return Get(key);
        }

        AudioClip Get(string k)
        {
            if (clips.TryGetValue(k, out var c))
                return c;
            switch (k)
            {
                case "shot":
                    c = Make(k, 0.22f, (t, n) => n * Mathf.Exp(-t * 26f) * 0.9f + Mathf.Sin(t * 180f * Mathf.Exp(-t * 8f)) * Mathf.Exp(-t * 14f) * 0.6f);
                    break;
                case "rifle":
                    c = Make(k, 0.45f, (t, n) => n * Mathf.Exp(-t * 12f) + Mathf.Sin(t * 120f * Mathf.Exp(-t * 5f)) * Mathf.Exp(-t * 7f) * 0.8f);
                    break;
                case "boom":
                    c = Make(k, 0.90f, (t, n) => n * Mathf.Exp(-t * 5f) * 0.8f + Mathf.Sin(t * 70f * Mathf.Exp(-t * 3f)) * Mathf.Exp(-t * 4f));
                    break;
                case "bow":
                    c = Make(k, 0.25f, (t, n) =>
                        Mathf.Sin(t * 900f * Mathf.Exp(-t * 6f)) * Mathf.Exp(-t * 18f) * 0.5f
                        + n * Mathf.Exp(-t * 40f) * 0.3f);
                    break;
                case "magic":
                    c = Make(k, 0.4f, (t, n) => (Mathf.Sin(t * 2600f * (1f + t)) + Mathf.Sin(t * 3900f))
                        * 0.25f * Mathf.Exp(-t * 8f));
                    break;
                case "swing":
                    // sin(t·π/0.2) is a half-sine over the whole 0.2 s, silent at both ends.
                    c = Make(k, 0.20f, (t, n) => n * Mathf.Sin(t * Mathf.PI / 0.2f) * 0.35f * Mathf.Sin(t * 60f));
                    break;
                case "hit":
                    c = Make(k, 0.12f, (t, n) => n * Mathf.Exp(-t * 45f) * 0.7f + Mathf.Sin(t * 420f) * Mathf.Exp(-t * 40f) * 0.5f);
                    break;
                case "pick":
                    c = Make(k, 0.18f, (t, n) => Mathf.Sin(t * (1300f + 2400f * t) * 6.283f) * Mathf.Exp(-t * 14f) * 0.4f);
                    break;
                case "chest":
                    c = Make(k, 1.2f, (t, n) =>
                    {
                        // Multiplying by 6.283 (about 2π) makes the arguments frequencies in
                        // hertz; the four tones enter in overlapping time windows.
                        float note(float f) => Mathf.Sin(t * f * 6.283f);
                        return (note(523f) * (t < 0.3f ? 1 : 0) + note(659f) * (t > 0.2f && t < 0.6f ? 1 : 0) +
                            note(784f) * (t > 0.45f ? 1 : 0) + note(1046f) * (t > 0.7f ? 1 : 0)) * 0.3f * Mathf.Exp(-t * 1.6f);
                    });
                    break;
                case "level":
                    c = Make(k, 0.8f, (t, n) =>
                        (Mathf.Sin(t * 660f * 6.283f) + Mathf.Sin(t * 990f * 6.283f) * (t > 0.25f ? 1 : 0)) * 0.3f * Mathf.Exp(-t * 3f));
                    break;
                case "hurt":
                    c = Make(k, 0.20f, (t, n) => Mathf.Sin(t * 160f * 6.283f) * Mathf.Exp(-t * 16f) * 0.7f + n * Mathf.Exp(-t * 30f) * 0.3f);
                    break;
                default:
                    c = Make(k, 0.08f, (t, n) =>
                        Mathf.Sin(t * 880f * 6.283f) * Mathf.Exp(-t * 40f) * 0.3f);
                    break;
            }
            clips[k] = c;
            return c;
        }

        AudioClip Make(string name, float dur, Func<float, float, float> f)
        {
            // Mono at 44100 Hz: 0.22 s is 9702 samples.
            int n = (int)(44100 * dur);
            var data = new float[n];
            // Seeded by the name, so a clip's noise is the same each time it is built from that
            // name.
            var rnd = new System.Random(name.GetHashCode());
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // n is noise in [−1, 1); every sample is clamped to the valid range.
                data[i] = Mathf.Clamp(f(t, (float)rnd.NextDouble() * 2f - 1f), -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// Toca um desses sons. A intensidade é um multiplicador sobre o som (1 é o normal).
        public static void Play(string k, float volume = 1f, string fallback = null)
        {
            if (I)
                I.Shot(k, fallback, volume);
        }

        /// Toca um som numa posição do mundo: mais alto quanto mais perto do jogador, mudo a partir
        /// de 70 metros.
        public static void PlayAt(string k, Vector3 pos, float volume = 1f, string fallback = null)
        {
            // With no player there is nothing to measure distance from, so nothing plays.
            if (!I || !Game.I.Player)
                return;
            float d = Vector3.Distance(pos, Game.I.Player.transform.position);
            // Loudness falls linearly with distance: half at 35 m. It is played 2D, so only
            // loudness carries position.
            float v = volume * Mathf.Clamp01(1f - d / 70f);
            // Below 0.02 it is skipped, so at volume 1 nothing plays beyond about 68.6 m.
            if (v > 0.02f)
                I.Shot(k, fallback, v);
        }
    }
}
