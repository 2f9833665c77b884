using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Música de fundo partida por TIPO de lugar (não por zona — 15 trilhas cansam). Dois
    // grupos de clipes tocam em revezamento com crossfade: a faixa nova entra antes da atual
    // terminar, sempre do começo.
    // Stingers cortam por cima baixando o resto por alguns segundos.
    public sealed class Music : MonoBehaviour
    {
        public static Music I;
        AudioSource current, fading, sting;
        string playing = "";
        float fa, fb, played, trackLen;        // segundos tocados na atual / sua duração
        readonly Dictionary<string, AudioClip[]> groups = new Dictionary<string, AudioClip[]>();
        float duck = 1f, duckUntil = -99f;

        // Duração mínima do ciclo de uma trilha e o quanto/quanto tempo o stinger abaixa o resto.
        public static float MinTrackSec = 90f;
        public static float DuckTo = 0.3f, DuckSec = 3f;

        public static string Playing => I ? I.playing : "";

        void Awake() { I = this; current = Make(); fading = Make(); sting = Make(); sting.loop = false; }

        AudioSource Make()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.loop = true; s.spatialBlend = 0; s.volume = 0;
            s.playOnAwake = false;
            s.priority = 0;           // alta prioridade rouba voz do resto da cena
            return s;
        }

        public static string GroupOf(string zone)
        {
            if (string.IsNullOrEmpty(zone)) return "";
            if (zone == "elarion" || zone == "porto") return zone;
            GameData.Zones.TryGetValue(zone, out ZoneDef def);
            int color = ZoneColor.Of(def);
            // Colour 4 is checked before Kind, so it returns "fenda" even for dungeons.
            if (color == 4) return "fenda";
            if (def != null && def.Kind == "dungeon") return "dungeon";
            switch (color)
            {
                case 6: return "arena";
                case 5: return "guerra";
                case 3: return "pvp_preta";
                case 2: return "pvp";
            }
            return "campo";
        }

        static string Wanted()
        {
            var g = Game.I;
            if (!g) return "";
            if (g.State == Game.St.World) return GroupOf(g.LoadedZone);
            if (g.State == Game.St.Loading) return GroupOf(g.LoadingZone);
            return "";
        }

        void Update()
        {
            var want = Wanted();
            var list = want != "" ? TracksOrReserve(want) : System.Array.Empty<AudioClip>();
            if (want != playing)
            {
                // Resetting lastIdx lets the first track of a new group be any index.
                playing = want; lastIdx = -1;
                Next(list);
            }
            else if (current.clip && current.isPlaying && list.Length > 1 && (played += Time.unscaledDeltaTime) >= trackLen - 1f) Next(list);
            var dt = Time.unscaledDeltaTime;
            var step = dt / 2f;                                                            // 2s de crossfade entre faixas
            var want01 = playing != "" && current.clip ? Sfx.MusicVolume * 0.7f : 0f;
            fa = Mathf.MoveTowards(fa, want01, step); fb = Mathf.MoveTowards(fb, 0, step);
            // At 2.5 per second, the duck drops from 1 to 0.3 in about 0.28 s.
            duck = Mathf.MoveTowards(duck, Time.unscaledTime < duckUntil ? DuckTo : 1f, dt * 2.5f);
            current.volume = fa * duck; fading.volume = fb * duck;
            if (fb <= 0.001f && fading.isPlaying) fading.Stop();
        }

        // Stinger em fonte própria que duca a trilha; sem instância, cai no efeito comum.
        public static void Stinger(string k, float volume = 1f, string fallback = null)
        {
            if (!I) { Sfx.Play(k, volume, fallback); return; }
            var clip = Sfx.Clip(k, fallback, out var baseVol);
            if (!clip) return;
            I.duckUntil = Time.unscaledTime + DuckSec;
            I.sting.Stop(); I.sting.volume = 0.55f; I.sting.PlayOneShot(clip, volume * baseVol * Sfx.EffectsVolume / 0.8f);
        }

        AudioClip[] Tracks(string grp)
        {
            // Missing groups are cached as empty arrays, so Resources.Load is not retried every
            // frame.
            if (groups.TryGetValue(grp, out var c)) return c;           // vazio = já tentou e não tem (cache)
            var findings = new List<AudioClip>();
            var first = Resources.Load<AudioClip>("Audio/Music/" + grp);
            if (first) findings.Add(first);
            for (int i = 1; i <= 8; i++) { var t = Resources.Load<AudioClip>("Audio/Music/" + grp + "_" + i); if (t) findings.Add(t); }
            c = findings.ToArray();
            groups[grp] = c;
            return c;
        }

        // Sem faixa no grupo → pai (se houver) → e se não sobrar nada, silêncio. Cadeia curta pra nunca ciclar.
        static readonly Dictionary<string, string> Reserve = new Dictionary<string, string>
        { { "pvp_preta", "pvp" }, { "guerra", "pvp" }, { "fenda", "dungeon" }, { "arena", "pvp" } };

        AudioClip[] TracksOrReserve(string grp)
        {
            var c = Tracks(grp);
            // At most three hops up the reserve chain, so a cycle in Reserve cannot hang.
            for (int hop = 0; hop < 3 && c.Length == 0 && Reserve.TryGetValue(grp, out var parent); hop++) { grp = parent; c = Tracks(grp); }
            return c;
        }

        // Próxima faixa: a que acabou de tocar vira o fundo baixando; a atual entra subindo.
        // Nunca repete a mesma (com várias faixas) e vai do instante zero.
        int lastIdx = -1;
        void Next(AudioClip[] list)
        {
            (current, fading) = (fading, current); (fa, fb) = (fb, fa);     // current = faixa atual, fading = a que acabou
            played = 0;
            current.Stop();
            if (list.Length == 0) { current.clip = null; return; }
            int i = Random.Range(0, list.Length);
            // Moving on by one keeps the same track from playing twice in a row.
            if (list.Length > 1 && i == lastIdx) i = (i + 1) % list.Length;
            lastIdx = i;
            current.clip = list[i]; current.loop = true; current.time = 0; current.Play();
            // Faixa curta cansa em segundos: o ciclo real é o loop repetido até o
            // mínimo (MinTrackSec), contado em loops INTEIROS pra não cortar no meio.
            var loop = Mathf.Max(1f, current.clip.length);
            // Whole loops up to MinTrackSec: a 25 s clip gives ceil(90/25) = 4 loops, so 100 s; a
            // 120 s clip gives 1 loop, so 120 s.
            trackLen = loop * Mathf.Max(1, Mathf.CeilToInt(MinTrackSec / loop));
        }
    }
}
