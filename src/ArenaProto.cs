/*
 * Shared client constants and helpers for arena PvP and its coliseum. ArenaProto turns mode
 * strings into display text, using RiftProto for rift queues and GameData for expedition names.
 * ArenaMap holds the coliseum layout as flat number tables, turns it into collision circles, and
 * uses them in Push to keep a point clear of obstacles and inside the round arena. The remaining
 * classes are serializable records for match rows, match results and the player's arena progress.
 */
using UnityEngine;

namespace Tides
{
    // Arena PvP (ARENA-PVP.md): modos casual e ranqueado.
    public static class ArenaProto
    {
        public const string Casual = "arena";
        public const string Ranked = "arena_rank";
        public const string EvQueue = "queue";
        public const string EvMatch = "match";
        public const string ExpPrefix = "exp:";
        /// <summary>
        /// Only the casual and ranked strings match; expedition ids and rift queues return false.
        /// </summary>
        public static bool IsMode(string m) { return m == Casual || m == Ranked; }
        public static string ModeName(string m)
        {
            // Rift queues are checked first; anything matching no branch, including null or empty,
            // falls through to plain Arena.
            if (RiftProto.IsQueue(m)) return RiftProto.QueueName(m);
            if (m == Ranked) return "Arena ranqueada";
            // The expedition id is the text after the prefix; if GameData finds nothing, the
            // null-conditional gives null and only the prefix text remains.
            if (IsExp(m)) return "Expedição " + GameData.ExpOf(m.Substring(ExpPrefix.Length))?.Name;
            return "Arena";
        }
        public static bool IsExp(string m) { return m != null && m.StartsWith(ExpPrefix, System.StringComparison.Ordinal); }
        /// <summary>
        /// For size 5 this gives grupo de 5 for an expedition and 5 contra 5 for any other mode.
        /// </summary>
        public static string SizeText(string m, int size) { return IsExp(m) ? "grupo de " + size : size + " contra " + size; }
    }

    // Mapa do coliseu no cliente.
    public static class ArenaMap
    {
        public const string Zone = "arena_coliseu";
        public const float Radius = 37f;
        public const float BaseX = 34f;
        public const float StoneZ = 22f;
        public const float PillarR = 1.5f;
        public const float WallLen = 6f, WallThick = 1.1f;
        public static readonly string[] StoneIds = { "stone_a", "stone_b", "stone_c" };
        public static readonly string[] StoneNames = { "Pedra A", "Pedra B", "Pedra C" };
        // Nomes dos bots da arena.
        public static readonly string[] BotNames = {
            "Brago", "Lívia", "Tormund", "Sael", "Rurik", "Naira", "Okan", "Ilse",
            "Dário", "Yara", "Bento", "Maeve", "Caio", "Thalia", "Ulric", "Zuri",
        };
        // Layout do coliseu: colunas (x, z) e muretas (x, z, orientação)
        public static readonly float[] Pillars = {
            -10, 10, 10, -10, -10, -10, 10, 10, -21, 21, 21, -21, -21, -21, 21, 21,
        };
        /// <summary>
        /// Four walls: two at x = ±18 with orientation 1 run along z, two at z = ±11 with
        /// orientation 0 run along x.
        /// </summary>
        public static readonly float[] Walls = { -18, 0, 1, 18, 0, 1, 0, 11, 0, 0, -11, 0 };
        /// <summary>
        /// Any team other than 2, including 0, gets the western base at -34.
        /// </summary>
        public static float BaseXOf(int team) { return team == 2 ? BaseX : -BaseX; } // equipe 2 no leste (+x)
        // Colisão aproximada: colunas e 3 segmentos por mureta.
        static System.Collections.Generic.List<float[]> circles;
        /// <summary>
        /// Builds a new list on each call: one PillarR circle per pillar, then three WallThick
        /// circles per wall spaced WallLen / 3 = 2 apart. Wall (-18, 0, 1) yields centres (-18,
        /// -2), (-18, 0), (-18, 2), giving 20 circles in all.
        /// </summary>
        public static System.Collections.Generic.List<float[]> Circles()
        {
            var c = new System.Collections.Generic.List<float[]>();
            for (int i = 0; i + 1 < Pillars.Length; i += 2)
                c.Add(new float[] { Pillars[i], Pillars[i + 1], PillarR });
            for (int i = 0; i + 2 < Walls.Length; i += 3)
            {
                for (int k = -1; k <= 1; k++)
                    c.Add(new float[] { Walls[i] + (Walls[i + 2] > 0 ? 0 : k * WallLen / 3f),
                        Walls[i + 1] + (Walls[i + 2] > 0 ? k * WallLen / 3f : 0), WallThick });
            }
            return c;
        }
        /// <summary>
        /// Circles are resolved one at a time in list order, each seeing the position left by the
        /// last; the circle list is built on first use and then reused.
        /// </summary>
        public static bool Push(ref float x, ref float z, float pad)
        {
            if (circles == null) circles = Circles();
            bool moved = false;
            foreach (var c2 in circles)
            {
                float dx = x - c2[0], dz = z - c2[1];
                float rr = c2[2] + pad, d2 = dx * dx + dz * dz;
                if (d2 >= rr * rr) continue;
                float dd = Mathf.Sqrt(d2);
                // A point almost on a centre has no usable direction, so it is pushed out along
                // +x.
                if (dd < 0.01f) { dx = 1; dz = 0; dd = 1; }
                // Puts the point on the padded rim: pillar (10, 10) with pad 0.5 gives rr = 2, so
                // (11, 10) moves to (12, 10).
                x = c2[0] + dx / dd * rr; z = c2[1] + dz / dd * rr; moved = true;
            }
            float m = Mathf.Sqrt(x * x + z * z), lim = Radius - pad;
            // With pad 0.5 the limit is 36.5, so (40, 0) is pulled to (36.5, 0).
            if (m > lim) { x = x / m * lim; z = z / m * lim; moved = true; }
            return moved;
        }
    }

    // ---- Arena PvP: resultado + estado -------------
    // Resultado de uma partida de arena.
    [System.Serializable] public class ArenaRow
    {
        public int Team, Kills, Deaths, Dmg, Heal, Caps;
        public bool Bot, Left;
        public string Name = "";
    }

    [System.Serializable] public class ArenaResult
    {
        public int Seq;
        public string Mode = "";
        public int Winner;
        public int Team;                 // minha equipe
        public int Size;
        public int ScoreA, ScoreB;
        public int Honor, Silver, Pass, RatingDelta, Rating;
        public bool First, Chest, Half, Capped;
        public System.Collections.Generic.List<ArenaRow> Rows = new System.Collections.Generic.List<ArenaRow>();
    }

    [System.Serializable] public class ArenaState
    {
        public int Rating5 = 1000, Rating3 = 1000, Best = 1000;
        public int Games, Wins;
        public int HonorDay, HonorMax;
        public bool RankOpen;
        public bool FirstWin;
        public string Queue = "";        // fila em curso
        public string Mode = "";         // modo da partida em curso
        public float QueueAt;            // quando entrou na fila
        public int AcceptN, AcceptMax, QueueN, QueueRankN;
        public float AcceptUntil;
        public bool Accepted;
        public float PenaltyUntil;
        public bool In, Over, Overtime;
        public int Team, Size;
        public int ScoreA, ScoreB, Potions, Kills, Deaths, Caps;
        public float FightAt, EndAt, RespawnAt, PotionAt;
        public ArenaResult Result = new ArenaResult();
    }
}
