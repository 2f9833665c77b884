/*
 * Simulates a fishing minigame on a 0..1 track, where a marker M must stay within Hw of a
 * wandering fish C until progress P reaches 1. Each Step call moves the clock forward and, on a
 * random schedule, picks a new fish target, sometimes with a short dart. It then steers the fish
 * toward that target under speed and acceleration caps, and moves the marker by accelerating it up
 * while held and down when released. Overlap fills progress and bleeds off strain S. Being outside
 * after the grace period drains progress and builds strain. Step returns 1 for a catch and -1 for
 * a loss.
 */
using System;

namespace Tides
{
    /// <summary>Simulação do minijogo de pesca: manter a marca sobre o peixe até encher o progresso.</summary>
    public sealed class FishReel
    {
        public const float StrainSec = 1.5f;
        public const float StrainBack = 0.55f;
        public const float LossRate = 0.35f;
        public const float Grace = 0.6f;
        public const float MaxSec = 34f;

        public float V;
        public float Cv;
        public float Hw;
        public float P;
        public float S;
        public float T;
        public float M = 0.5f;
        public float C = 0.5f;
        public bool In = true;
        public float DartT0 = -9f;
        public readonly float Need;
        public readonly int Diff;

        readonly Random rng;
        float ct = 0.5f;
        float nextPick = 0.4f;
        float dartUntil = -1f;

        public bool Dart => T < dartUntil;

        /// <summary>
        /// Leads both positions by their velocities, so it is true when the marker's projected
        /// position lies below the fish's.
        /// </summary>
        public bool AutoHold => M + V * 0.18f < C + Cv * 0.12f;

        public FishReel(int diff, float need, int seed)
        {
            Diff = Math.Clamp(diff, 1, 7);
            Need = Math.Max(0.5f, need);
            rng = new Random(seed);
            // For Diff 1 to 7 this gives 0.105 down to 0.075, so the clamp does not bind in that
            // range. Harder fish get a narrower catch window.
            Hw = Math.Clamp(0.11f - 0.005f * Diff, 0.06f, 0.13f);
        }

        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        /// <summary>Avança a simulação. Retorna 1 ao pescar, -1 ao perder, 0 enquanto segue.</summary>
        public int Step(float dt, bool held)
        {
            T += dt;
            var lo = Hw + 0.03f;
            var hi = 1f - Hw - 0.03f;
            if (T >= nextPick)
            {
                ct = Range(lo, hi);
                if (Math.Abs(ct - C) < 0.18f)
                    ct = Math.Clamp(C + (ct >= C ? 1 : -1) * Range(0.18f, 0.35f), lo, hi);
                nextPick = T + Range(0.7f, 1.8f) * (1.15f - 0.05f * Diff);
                if (rng.NextDouble() < 0.15f + 0.02f * Diff)
                {
                    dartUntil = T + 0.35f;
                    DartT0 = T;
                }
            }

            var dart = T < dartUntil;
            var speed = (0.24f + 0.015f * Diff) * (dart ? 2.1f : 1f);
            var accel = (2.4f + 0.15f * Diff) * (dart ? 2.5f : 1f);
            // Within 0.08 of the target the desired speed scales down linearly, so a gap of 0.04
            // asks for half speed and the fish eases in instead of overshooting.
            var target = Math.Sign(ct - C) * speed * Math.Min(1f, Math.Abs(ct - C) / 0.08f);
            Cv = Math.Abs(target - Cv) <= accel * dt ? target : Cv + Math.Sign(target - Cv) * accel * dt;
            C = Math.Clamp(C + Cv * dt, Hw + 0.02f, 1f - Hw - 0.02f);

            V = Math.Clamp(V + (held ? 2.4f : -1.9f) * dt, -1f, 1f);
            M += V * dt;
            if (M <= 0f) { M = 0f; V = Math.Max(0f, V); }
            if (M >= 1f) { M = 1f; V = Math.Min(0f, V); }

            In = Math.Abs(M - C) <= Hw;
            if (In)
            {
                P += dt / Need;
                S = Math.Max(0f, S - dt * StrainBack);
            }
            else if (T > Grace)
            {
                // Progress decay is divided by Need, like the gain, so losing a full bar takes
                // Need / LossRate seconds outside.
                P = Math.Max(0f, P - dt * LossRate / Need);
                S += dt / StrainSec;
            }

            if (P >= 1f) { P = 1f; return 1; }
            if (S >= 1f || T > MaxSec) { S = 1f; return -1; }
            return 0;
        }
    }
}
