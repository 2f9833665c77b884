/*
 * Drives the sun, moon, ambient light, fog, sky material and camera background from a clock based
 * on server time. Init stores the daytime values, sets the sun's shadows and creates a moon light;
 * after that, Update calls Apply every frame. The static Dim value, from 0 to 1, darkens the
 * lights and greys out the fog and sky on top of the time of day.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// <summary>24 minutos por dia: só aparência, sem efeito de jogo.</summary>
    public sealed class DayNight : MonoBehaviour
    {
        static readonly Color NightAmbient = new(0.21f, 0.25f, 0.40f);
        static readonly Color NightFog = new(0.05f, 0.07f, 0.14f);
        static readonly Color NightSky = new(0.12f, 0.17f, 0.40f);
        static readonly Color Dusk = new(1.00f, 0.52f, 0.28f);
        static readonly Color MoonColor = new(0.55f, 0.66f, 1.00f);
        /// <summary>
        /// One day lasts 1440 seconds of server time, so each in-game hour is 60 seconds.
        /// </summary>
        public const float CycleSec = 1440f;

        Light sun, moon;
        Material sky;
        Color daySun, dayAmbient, dayFog, daySky;
        float baseIntensity, yaw;

        /// <summary>
        /// Server time 0 reads 9:00, and 720 s later it reads 21:00.
        /// </summary>
        public static float Hour => Mathf.Repeat(Net.I.ServerNow / CycleSec * 24f + 9f, 24f); // 9h no ponto de partida
        /// <summary>
        /// Night runs from 18:30 to 5:30.
        /// </summary>
        public static bool IsNight { get { float h = Hour; return h < 5.5f || h > 18.5f; } }
        /// <summary>
        /// Minutes are truncated: hour 13.5 shows "13:30", and 13.999 shows "13:59".
        /// </summary>
        public static string Clock { get { float h = Hour; return $"{(int)h:00}:{(int)((h - (int)h) * 60f):00}"; } }

        static Color Grey(Color c) { float l = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f; return new Color(l, l, l, c.a); } // luminância em cinza
        public static float Dim; // 0..1: escurece e tira a cor da cena

        public void Init(Light sunLight, Material skyMat, Color sunColor, Color ambient, Color fog, Color skyTint, float intensity, float sunYaw)
        {
            sun = sunLight; sky = skyMat; daySun = sunColor; dayAmbient = ambient; dayFog = fog; daySky = skyTint; baseIntensity = intensity; yaw = sunYaw;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.8f; sun.shadowBias = 0.05f; sun.shadowNormalBias = 0.4f;
            moon = new GameObject("Lua").AddComponent<Light>();
            moon.transform.SetParent(transform, false); moon.type = LightType.Directional; moon.color = MoonColor;
            moon.shadows = LightShadows.Soft; moon.shadowStrength = 0.55f;
            Apply();
        }

        void Update() => Apply();
        void Apply()
        {
            // Before Init there is no sun, so Apply does nothing.
            if (!sun) return;
            // The sun's pitch is 0° at 6h, 90° at noon and 180° at 18h.
            float ang = (Hour - 6f) / 24f * 360f; // 6h = amanhecer
            float dir = Mathf.Sin(ang * Mathf.Deg2Rad);
            // daylight rises from 0 to 1 as dir crosses the range -0.22 to 0.22, so it is exactly
            // 0.5 at 6h and at 18h.
            float daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.22f, 0.22f, dir));
            // Twilight peaks near the horizon but needs some daylight. At 6h, dir 0 and daylight
            // 0.5 give twilight 1; at noon, dir 1 gives 0.
            float twilight = Mathf.Clamp01(1f - Mathf.Abs(dir) * 2.4f) * Mathf.Clamp01(daylight * 3f);
            sun.transform.rotation = Quaternion.Euler(ang, yaw, 0f);
            // The moon points the opposite way, turned a further 20° in yaw.
            moon.transform.rotation = Quaternion.Euler(ang + 180f, yaw + 20f, 0f);
            float dim = Mathf.Clamp01(Dim);
            sun.intensity = baseIntensity * daylight * (1f - 0.55f * dim);
            sun.color = Color.Lerp(daySun, Dusk, twilight);
            sun.enabled = daylight > 0.02f;
            moon.intensity = 0.62f * (1f - daylight) * (1f - 0.4f * dim);
            moon.enabled = daylight < 0.98f;
            // The scene's sun switches to the moon once daylight falls to 0.12 or below.
            RenderSettings.sun = daylight > 0.12f ? sun : moon;
            RenderSettings.ambientLight = Color.Lerp(NightAmbient, Color.Lerp(dayAmbient, dayAmbient * new Color(1.1f, 0.85f, 0.75f), twilight), daylight) * (1f - 0.2f * dim);
            Color fog = Color.Lerp(NightFog, Color.Lerp(dayFog, Dusk * 0.85f, twilight * 0.55f), daylight);
            if (dim > 0f) fog = Color.Lerp(fog, Grey(fog) * 0.85f, dim * 0.7f);
            RenderSettings.fogColor = fog;
            if (sky)
            {
                Color skyC = Color.Lerp(NightSky, Color.Lerp(daySky, new Color(0.85f, 0.45f, 0.35f), twilight * 0.6f), daylight);
                if (dim > 0f) skyC = Color.Lerp(skyC, Grey(skyC) * 0.8f, dim * 0.8f);
                sky.SetColor("_SkyTint", skyC);
                sky.SetColor("_GroundColor", fog);
                sky.SetFloat("_Exposure", Mathf.Lerp(0.22f, 1.05f, daylight) * (1f - 0.3f * dim));
                sky.SetFloat("_AtmosphereThickness", Mathf.Lerp(0.6f, 1.0f + twilight * 0.7f, daylight));
            }
            // The camera background takes the fog colour, so empty sky blends with the fogged
            // horizon.
            if (Game.I.Player) Game.I.Player.Cam.backgroundColor = fog;
        }
    }
}
