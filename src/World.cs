/*
 * Plain data shapes for what the client receives about the world: Ent is one entity record from
 * the protocol, and ZoneDef holds a zone's settings and its placed content as lists. Neither type
 * has behaviour beyond the fixed ZoneDef.Origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Uma entidade vista pelo protocolo (player / mob / tombstone).
    [System.Serializable] public class Ent
    {
        public int Id, T, Hp, Mx, F, S, Tm;
        public string N, K, W, A, M;
        /// <summary>
        /// B and G start as empty strings, while the other string fields start null.
        /// </summary>
        public string B = "", G = "";
        public float X, Y, Z, Yaw;
    }

    public sealed class ZoneDef
    {
        public string Id, Name, Kind, Biome;
        public int Tier, Faction, Seed;
        public bool Pvp, Safe;
        public float SpawnX, SpawnZ, SpawnX2, SpawnZ2, SpawnY;
        public bool Improved;
        public List<NpcDef> ExtraNpcs = new List<NpcDef>();
        public string Scene = "";
        public string Instance = "";
        public string Desc = "";
        /// <summary>
        /// Defaults to 600 unless the zone data sets another size.
        /// </summary>
        public float Size = 600f;
        public List<PortalDef> Portals = new List<PortalDef>();
        public List<CampDef> Camps = new List<CampDef>();
        public List<CampSite> Sites = new List<CampSite>();
        public List<NodeCluster> Nodes = new List<NodeCluster>();
        public List<ChestSpot> Chests = new List<ChestSpot>();
        public List<NpcDef> Npcs = new List<NpcDef>();
        public List<FlagDef> Flags = new List<FlagDef>();
        public List<RoomDef> Rooms = new List<RoomDef>();
        public string Tpl = "";
        public int Color = -1;
        public List<WaterArea> Water = new List<WaterArea>();
        public List<SchoolDef> Schools = new List<SchoolDef>();
        public List<SocDef> Sockets = new List<SocDef>();
        /// <summary>
        /// Always returns Vector3.zero, so adding Origin to a zone position leaves it unchanged.
        /// </summary>
        public Vector3 Origin => Vector3.zero;          // as zonas são montadas na origem do mundo
    }
}
