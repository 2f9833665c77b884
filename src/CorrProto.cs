/*
 * Collects constants and state holders for corrupted dungeons: gate numbers, the two levels, run
 * phases, the owner and invader roles, and labels. LevelOf maps a zone color to a level index,
 * which CorrLabel turns into text. FloorDef, CorrState and RaidState are plain field holders.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    // Masmorra corrompida: portões, níveis, fases e papéis.
    public static class CorrProto
    {
        public const int GateCorr = 5, GateGroup = 6, GateAncient = 7;
        public const int Hunter = 0, Stalker = 1;
        public const int Shrine = 0, Run = 1, Invaded = 2, Done = 3;
        public const int Owner = 1, Invader = 2;
        public const string EvInvade = "invade";
        public const string EvShard = "shard";

        /// <summary>
        /// Indexed by level (Hunter = 0, Stalker = 1), so the two arrays must keep the same length
        /// and order.
        /// </summary>
        public static readonly string[] LevelName = { "Caçador", "Perseguidor" };
        public static readonly string[] LevelNote = { "sem perda", "saque total" };

        /// <summary>Zona vermelha ou preta = Perseguidor; o resto = Caçador.</summary>
        public static int LevelOf(int zoneColor)
        {
            // Every color other than red and black, including rift and war, gives the Hunter
            // level.
            return zoneColor == ZoneColor.Red || zoneColor == ZoneColor.Black ? Stalker : Hunter;
        }

        public static string CorrLabel(int tier, int level)
        {
            // The level is clamped to 0..1 so it always indexes the arrays: level 5 reads as
            // Stalker and −1 as Hunter. The tier is printed as given.
            int l = Math.Max(0, Math.Min(1, level));
            return "Masmorra Corrompida • T" + tier + " • " + LevelName[l] + " (" + LevelNote[l] + ")";
        }

        public static string StairLabel(int floor) { return "Escada para o andar " + floor; }
    }

    public sealed class FloorDef
    {
        public int N;
        public float X0, X1;
        public float EntryX, EntryZ;
        public float StairX, StairZ;
        public float BossX, BossZ;
        public bool Stair;
    }

    [Serializable]
    public class CorrState
    {
        public bool In, Shade, HasShard, Won;
        public int Role, Level, Tier, Phase;
        public int Shards, ShardsNeed, Minis, MinisMax;
        public int ResultSeq, InfamyDelta;
        public float ShrineUntil, EndAt;
        public float ShrineX, ShrineZ, ShardX, ShardZ;
        /// <summary>
        /// String fields start as empty text rather than null.
        /// </summary>
        public string Foe = "";
        public string FoeWeapon = "";
        public string Result = "";
    }

    [Serializable]
    public class RaidState
    {
        public bool In, Ancient, Reduced, Decided;
        public int Floor, Floors, Players, Tier;
        public float DecideAt;
        public string Name = "";
        public List<string> Linked = new List<string>();
        public string LinkAsk = "";
        public string LinkWith = "";
    }
}
