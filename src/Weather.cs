/*
 * Runs exterior weather as a slow state machine. Once a second it picks the wanted kind from the
 * interior flag, the player's setting, a forced kind or WeatherRule with the server clock. Then it
 * fades the shown effect out, swaps the emitter when the level reaches zero, and fades the new one
 * in. The level drives particle emission, DayNight.Dim and fog density. LateUpdate keeps the
 * emitter near the hero. Init must be called first, as Update does nothing while the zone
 * definition is unset.
 */
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Local rain, snow and wind for exterior zones. No network traffic: the kind is derived from
    /// the shared server clock, so the decision below is the same on every client.
    /// </summary>
    public sealed class Weather : MonoBehaviour
    {
        /// <summary>
        /// Static state for other code to read; Init and OnDestroy reset it.
        /// </summary>
        public static int Wanted;
        public static int Current;
        public static float Intensity;
        public static GameObject Emitter;

        /// <summary>
        /// Set TIDES_WEATHER to force a kind.
        /// </summary>
        public static int Forced = WeatherRule.Parse(System.Environment.GetEnvironmentVariable("TIDES_WEATHER"));

        const float FadeIn = 8f;
        const float FadeOut = 6f;
        const float CheckEvery = 1f;
        const float WindWide = 10f;
        const float WindHigh = 4f;
        const float WindBoost = 4f;
        const float WindBack = 12f;  // behind the hero, so the gust arrives into the camera
        const float WindUp = 3f;
        const float WindLane = 11f;
        const float SnowSize = 1.5f;

        static int enabledPref = -1;

        public static bool Enabled
        {
            get
            {
                // The preference is read once and cached; any stored value other than 0 counts as
                // enabled. A change is picked up at the next once-a-second check, which then fades
                // the weather out.
                if (enabledPref < 0) enabledPref = PlayerPrefs.GetInt("tides.fx.weather", 1) == 0 ? 0 : 1;
                return enabledPref == 1;
            }
            set
            {
                enabledPref = value ? 1 : 0;
                PlayerPrefs.SetInt("tides.fx.weather", enabledPref);
            }
        }

        /// <summary>
        /// These arrays are indexed by weather kind 0 to 4, with 0 meaning none and 4 the wind.
        /// </summary>
        static readonly string[] FxName = { null, "RainLight", "RainHard", "Snow", "FX_Wind_01" };
        static readonly float[] Height = { 0f, 9f, 11f, 3f, 0f };
        static readonly float[] Side = { 0f, 20f, 20f, 16f, 0f };
        static readonly float[] Lead = { 0f, 1.5f, 1.2f, 2.5f, 0f };
        static readonly float[] DimOf = { 0f, 0.35f, 0.8f, 0.3f, 0f };
        static readonly float[] FogOf = { 0f, 0.3f, 0.8f, 0.45f, 0f };
        static readonly float[] Density = { 0.35f, 0.65f, 1f };     // follows AmbientFx.Level, the quality's knob
        static readonly Color AshWind = new Color(0.82f, 0.76f, 0.7f, 0.4f);
        static readonly Color Ash = new Color(0.55f, 0.52f, 0.5f);

        public static string Describe()
        {
            return WeatherRule.Ids[Mathf.Clamp(Current, 0, 4)] + " " + Intensity.ToString("0.00")
                + (Forced >= 0 ? " (forçado)" : "") + (Emitter ? " com emissor" : "");
        }

        ZoneDef def;
        bool interior, started;
        bool hasFog;
        int shown;
        int tunedLevel = -1; // re-tune a live effect when AmbientFx.Level moves, not every frame
        float level;
        /// <summary>
        /// The -1 starting values make the first Apply always write fog and rates.
        /// </summary>
        float nextCheck, baseFog, appliedFog = -1f, appliedRate = -1f;
        float windYaw;
        Vector3 lastPos, velocity;
        bool hasLast;
        readonly System.Collections.Generic.List<(ParticleSystem ps, float rate)> rates =
            new System.Collections.Generic.List<(ParticleSystem, float)>();

        public void Init(ZoneRuntime z)
        {
            def = z.Def;
            interior = WeatherRule.Interior(def);
            // Fog is only touched for zones with terrain and with fog already on; the density
            // captured here is what OnDestroy restores.
            hasFog = z.Terrain && RenderSettings.fog;
            baseFog = RenderSettings.fogDensity;
            Wanted = Current = 0;
            Intensity = 0f;
            Emitter = null;
            DayNight.Dim = 0f;
        }

        void Update()
        {
            var g = Game.I;
            if (def == null || !g || g.State != Game.St.World || !g.Player || !Net.I) return;

            // Unscaled time keeps checks and fades running at real speed whatever the time scale
            // is.
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            if (now >= nextCheck)
            {
                nextCheck = now + CheckEvery;
                // Interior zones and a disabled setting force no weather; otherwise a forced kind
                // wins over the server-clock rule.
                Wanted = interior || !Enabled ? 0 : Forced >= 0 ? Forced : WeatherRule.At(def, Net.I.ServerNow);
                if (!started)
                {
                    // First check inside: no fade-in, the weather is already there.
                    started = true;
                    // The first check shows the weather at full level straight away instead of
                    // fading it in.
                    if (Wanted != 0)
                    {
                        Show(Wanted);
                        level = 1f;
                        Apply();
                        if (Emitter) SkillFields.Warm(Emitter, 2f);
                    }
                }
                else if (shown != 0 && shown == Wanted && tunedLevel != AmbientFx.Level)
                {
                    Show(shown); // the quality's particle knob moved, so re-tune it live
                }
            }
            if (!started) return;

            if (shown != Wanted)
            {
                // At dt / FadeOut a full level reaches zero in 6 seconds; switching rain to snow
                // takes 6 seconds out plus 8 in. If Wanted returns to the shown kind mid-fade, the
                // next branch fades back up without a swap.
                level = Mathf.MoveTowards(level, 0f, dt / FadeOut);
                if (level <= 0f) Show(Wanted);
            }
            else if (shown != 0)
            {
                level = Mathf.MoveTowards(level, 1f, dt / FadeIn);
            }

            Apply();
        }

        void Show(int kind)
        {
            if (Emitter)
            {
                // The old emitter stops emitting but is destroyed only after 7 seconds rather than
                // at once.
                SkillFields.StopEmitting(Emitter, clearLocal: false);
                Destroy(Emitter, 7f);
                Emitter = null;
            }
            rates.Clear();
            shown = Current = kind;
            // Forces the next Apply to write rates into the new streams even if the level is
            // unchanged.
            appliedRate = -1f;
            tunedLevel = AmbientFx.Level;
            if (kind <= 0 || kind >= FxName.Length) return;

            WeatherRule.Clock(Net.I.ServerNow, out int period, out int off);
            // The wind direction comes from the zone id and the server clock, so every client gets
            // the same yaw.
            windYaw = WeatherRule.WindYaw(def.Id, period, off);
            Vector3 anchor = Anchor(kind);
            if (kind == 4)
            {
                // Two wind lanes, one at each side of the hero.
                var wind = new GameObject("Vento");
                wind.layer = 12;
                wind.transform.SetParent(transform, false);
                wind.transform.SetPositionAndRotation(anchor, Quaternion.Euler(0f, windYaw, 0f));
                // One lane sits 11 units to each side of the hero across the wind direction; if
                // neither spawns, the empty parent is destroyed.
                foreach (float side in new[] { -11f, WindLane })
                    SkillFields.Spawn(FxName[kind], wind.transform.TransformPoint(new Vector3(side, 0f, 0f)), wind.transform.rotation, 1f, 0f, flyHeadless: true, parent: wind.transform);
                if (wind.transform.childCount > 0) Emitter = wind; else Destroy(wind);
            }
            else Emitter = SkillFields.Spawn(FxName[kind], anchor, Quaternion.identity, 1f, 0f, flyHeadless: true, parent: transform);
            if (!Emitter) return;

            float density = Density[Mathf.Clamp(tunedLevel, 0, 2)];
            foreach (var ps in Emitter.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main; var shape = ps.shape; var emission = ps.emission; var col = ps.collision; var lights = ps.lights;
                if (lights.enabled) lights.enabled = false;
                if (col.enabled && col.type == ParticleSystemCollisionType.World)
                {
                    col.quality = ParticleSystemCollisionQuality.Low;
                    col.collidesWith = Game.GroundMask;
                }

                if (kind == 4)
                {
                    // The emitter is moved every frame in LateUpdate, so world simulation leaves
                    // emitted particles where they were.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    if (def.Biome == "ash") main.startColor = new ParticleSystem.MinMaxGradient(AshWind);
                }

                float rate = emission.enabled ? emission.rateOverTimeMultiplier : 0f;
                if (rate > 0f)
                {
                    // Scale the asset's rate by how much larger the box gets, then by the quality's density.
                    float factor = 1f, k;
                    if (shape.enabled && shape.shapeType == ParticleSystemShapeType.Box)
                    {
                        var box = shape.scale;
                        if (kind == 4)
                        {
                            bool ash = def.Biome == "ash";
                            shape.scale = new Vector3(WindWide, WindHigh, box.z);
                            factor = ash ? 3f : 6f;
                            if (!ash) main.startSizeMultiplier *= SnowSize;
                        }
                        else
                        {
                            float s = Side[kind];
                            float hx = Mathf.Max(0.5f, Mathf.Abs(box.x)), hz = Mathf.Max(0.5f, Mathf.Abs(box.y));
                            shape.scale = new Vector3(s, s, box.z);
                            // only the horizontal area counts, not the height
                            factor = Mathf.Clamp(s / hx * (s / hz), 1f, 8f);
                        }
                    }
                    // For example a rate of 100, factor 4 and density 0.65 give a target rate of
                    // 260.
                    k = rate * factor * density;
                    // The cap covers the target rate times the lifetime, e.g. 260 over 3 seconds
                    // gives 780. The clamp never lowers the asset's own limit and stops at 4000.
                    main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(k * Mathf.Max(1f, main.startLifetime.constantMax)), main.maxParticles, MaxParticles);
                    if (kind == 3) main.startSizeMultiplier *= SnowSize;
                    // Emission starts at zero; Apply sets it to the target rate times the level.
                    emission.rateOverTimeMultiplier = 0f; // ramped by level
                    rates.Add((ps, k));
                }
            }

            if (kind == 3 && def.Biome == "ash") Fx.Tint(Emitter, Ash);
        }

        const int MaxParticles = 4000;

        /// <summary>
        /// Follows the hero, led ahead by the smoothed velocity. Wind sits behind the hero along its direction.
        /// </summary>
        Vector3 Anchor(int kind)
        {
            var p = Game.I.Player;
            Vector3 here = p.transform.position;
            if (kind == 4)
            {
                // Wind is placed 12 units back along its direction and 3 up.
                return here - Quaternion.Euler(0f, windYaw, 0f) * Vector3.forward * WindBack + Vector3.up * WindUp;
            }
            Vector3 eye = p.Cam ? p.Cam.transform.position : here + Vector3.up * 1.7f;
            // The lead is capped at 40 percent of the side; light rain at 6 m/s wants 9 ahead and
            // gets 8.
            Vector3 lead = Vector3.ClampMagnitude(velocity * Lead[kind], Side[kind] * 0.4f);
            return eye + Vector3.up * Height[kind] + lead;
        }

        void LateUpdate()
        {
            var g = Game.I;
            if (!g || !g.Player) return;
            Vector3 now = g.Player.transform.position;
            float dt = Time.deltaTime;
            if (hasLast && dt > 0.0001f)
            {
                // Only horizontal speed counts; it is clamped to 20 and smoothed by a lerp of dt
                // times 4. The first frame and near-zero frame times are skipped.
                Vector3 raw = (now - lastPos) / dt;
                raw.y = 0f;
                velocity = Vector3.Lerp(velocity, Vector3.ClampMagnitude(raw, 20f), Mathf.Clamp01(dt * 4f));
            }
            lastPos = now;
            hasLast = true;
            if (Emitter) Emitter.transform.position = Anchor(shown);
        }

        void Apply()
        {
            Intensity = level;
            int k = Mathf.Clamp(shown, 0, 4);
            // Hard rain at level 0.5 dims by 0.4.
            DayNight.Dim = DimOf[k] * level;

            if (hasFog)
            {
                // At full hard rain the fog density becomes 1.8 times its base; it is written only
                // when it changes.
                float f = baseFog * (1f + FogOf[k] * level);
                if (!Mathf.Approximately(f, appliedFog))
                {
                    RenderSettings.fogDensity = f;
                    appliedFog = f;
                }
            }

            // called every frame from Update, so only touch the streams when the level actually moved
            if (Mathf.Approximately(level, appliedRate)) return;
            appliedRate = level;
            foreach (var (ps, rate) in rates)
                if (ps)
                {
                    var em = ps.emission;
                    em.rateOverTimeMultiplier = rate * level;
                }
        }

        void OnDestroy()
        {
            // The statics outlive this object, so they are cleared here so no dimming or state
            // carries over.
            DayNight.Dim = 0f;
            Wanted = Current = 0;
            Intensity = 0f;
            Emitter = null;
            // the fog density is global, so the next zone would otherwise inherit it
            if (hasFog && appliedFog >= 0f) RenderSettings.fogDensity = baseFog;
        }
    }
}
