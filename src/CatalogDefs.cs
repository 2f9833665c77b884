/*
 * Catalog shapes for dungeons, world events and expeditions, plus two pieces of logic. WorldEvView
 * packs an event's live status into one pipe-separated line and reads it back by position.
 * WeatherRule turns server time into a game day and a four-hour block, then rolls each zone's
 * weather from a hash of zone, day and block, so every caller asking about the same zone and
 * moment gets the same answer without any shared state.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    public sealed class ArtDef
    {
        public string Id, Name, Base, Piece;
        public int Faction;
        public SkillDef Skill;
    }

    // ====== Dungeon por template ======
    public sealed class RoomDef
    {
        public float X0, Z0, X1, Z1; // rect
        public string Kind = "room";
        /// <summary>
        /// The centre is the midpoint on each axis, so X0 = 10 and X1 = 30 give Cx = 20.
        /// </summary>
        public float Cx { get { return (X0 + X1) / 2; } }
        public float Cz { get { return (Z0 + Z1) / 2; } }
    }

    public sealed class DungeonTpl
    {
        public string Id, Name, Theme, Biome, Desc;
        public string[] MobNames, MobModels;
        public float[] MobScale;
        public string BossThrow;
    }

    public sealed class EvBossDef { public string Family, Name, Model, Fallback, Element; public float Scale; public string[] Biomes; }

    public sealed class CaravanDef { public string Id, Name, Zone, Cart, CartName, Guard; public int Owner; public float[] Path; }

    public sealed class InvasionSpot { public string Zone; public float X, Z, PortalX, PortalZ; }

    public sealed class ExpDef
    {
        public string Id, Name, Theme, Tpl, Desc, BossName, BossModel, BossFallback;
        public int Tier;
        public float BossScale = 2f;
        /// <summary>
        /// The zone id is built from the expedition id, so Id "cave" maps to "exp_cave".
        /// </summary>
        public string Zone { get { return "exp_" + Id; } }
        /// <summary>
        /// Clamps Tier into 1..4, so Tier 0 gives 1 and Tier 7 gives 4.
        /// </summary>
        public int MobTier { get { return Math.Max(1, Math.Min(4, Tier)); } }
    }

    public static class WorldEv
    {
        public const string Boss = "boss", Caravan = "caravan", Invasion = "invasion", Exp = "exp";
        public const int Running = 0, Won = 1, Lost = 2;
        public const int SideNone = 0, SideEscort = 1, SideRaid = 2, SideDefend = 3, SideParty = 4;
        public static readonly string[] RoleName = { "dano", "tanque", "suporte" };

        public static int RoleOf(WeaponFamily w)
        {
            // Gives an index into RoleName. A null family counts as damage. A family with
            // TauntSkill of 0 or more is a tank even when Support is also set, because the taunt
            // test runs first.
            return w == null ? 0 : w.TauntSkill >= 0 ? 1 : w.Support ? 2 : 0;
        }
    }

    [Serializable]
    public sealed class WorldEvView
    {
        public string Kind = "", Name = "", Zone = "", Text = "";
        public int Phase, Hp, Max, Pts, Need, Wave, Waves, Side, Falls, FallsMax, Left;
        public float Prog, X, Z;

        /// <summary>
        /// A pipe would add a field and a newline would split the line, so they become '/' and a
        /// space; null becomes empty.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('|', '/').Replace('\n', ' '); }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark; 1.23456f is written as "1.235".
        /// </summary>
        static string F(float v) { return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        public string Encode()
        {
            // Field 0 is the format tag that Decode checks, and the other 18 fields follow in a
            // fixed order that Decode reads by position, so both methods must change together.
            return string.Join("|", new[] { "1", Clean(Kind), Clean(Name), Clean(Zone), Phase.ToString(), Hp.ToString(), Max.ToString(),
                Pts.ToString(), Need.ToString(), Wave.ToString(), Waves.ToString(), Side.ToString(), Falls.ToString(), FallsMax.ToString(),
                Left.ToString(), F(Prog), F(X), F(Z), Clean(Text) });
        }

        public static WorldEvView Decode(string s)
        {
            var p = (s ?? "").Split('|');
            // An unparsable field reads as 0, because TryParse leaves the out value at its default
            // when it fails.
            int I(int i) { int v; int.TryParse(p[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v); return v; }
            float Fl(int i) { float v; float.TryParse(p[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v); return v; }
            // Returns null when there are fewer than 19 fields or the tag is not "1"; extra
            // trailing fields are ignored.
            if (p.Length < 19 || p[0] != "1") return null;
            return new WorldEvView { Kind = p[1], Name = p[2], Zone = p[3], Phase = I(4), Hp = I(5), Max = I(6), Pts = I(7), Need = I(8),
                Wave = I(9), Waves = I(10), Side = I(11), Falls = I(12), FallsMax = I(13), Left = I(14), Prog = Fl(15), X = Fl(16), Z = Fl(17), Text = p[18] };
        }
    }

    // ===================== Clima das zonas ======================
    public static class WeatherRule
    {
        public const int None = 0, Rain = 1, Storm = 2, Snow = 3, Wind = 4, Count = 5;
        /// <summary>
        /// A 24-hour game day lasts 1440 server seconds, so one game hour lasts 60 seconds.
        /// </summary>
        public const float CycleSec = 24 * 60, StartHour = 9; // server 0 começa às 9h
        public const int BlockHours = 4, BlocksPerDay = 6;
        public const float BlockSec = BlockHours * 60; // = 240
        public static readonly string[] Ids = { "none", "rain", "storm", "snow", "wind" };
        public static readonly string[] Names = { "Tempo limpo", "Chuva fraca", "Chuva forte", "Neve", "Vento" };

        public static int Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            s = s.Trim().ToLowerInvariant();
            for (var i = 0; i < Ids.Length; i++) if (Ids[i] == s) return i;
            return -1;
        }

        public static void Clock(double serverNow, out int day, out int block)
        {
            // Counts game hours since server time 0. For example, serverNow 900 gives 900/1440*24
            // + 9 = 24, which is day 1, block 0.
            var h = serverNow / CycleSec * 24 + StartHour;
            if (h < 0 || double.IsNaN(h)) h = 0;
            day = (int)Math.Floor(h / 24);
            block = (int)Math.Floor((h - day * 24) / BlockHours);
            if (block < 0) block = 0; if (block >= BlocksPerDay) block = 5;
        }

        public static double BlockLeft(double serverNow)
        {
            // 540 is 9 game hours at 60 seconds each, so this offset matches StartHour in Clock.
            var h = serverNow + 540; // 9h = 540
            if (h < 0 || double.IsNaN(h)) h = 0;
            // Returns the seconds left in the block. For example, serverNow 0 gives h = 540, which
            // is 60 s into a 240 s block, so 180 s remain; this matches hour 9 in block 2.
            return BlockSec - (h - Math.Floor(h / BlockSec) * BlockSec);
        }

        /// <summary>
        /// A null zone, a dungeon, or any zone with rooms counts as indoors and gets no weather.
        /// </summary>
        public static bool Interior(ZoneDef z) { return z == null || z.Kind == "dungeon" || z.Rooms.Count > 0; }

        public static int[] Odds(ZoneDef z)
        {
            if (Interior(z)) return new int[Count];
            // Odds are per thousand for indexes 1..4, and None takes whatever remains; an unknown
            // biome uses the default row.
            switch (z.Biome)
            {
                // none rain storm snow wind (por mil)
                case "pirate": return new[] { 0, 110, 40, 0, 0 };
                case "elven": return new[] { 0, 80, 0, 0, 0 };
                case "beach": return new[] { 0, 100, 50, 0, 0 };
                case "island": return new[] { 0, 100, 30, 0, 0 };
                case "forest": return new[] { 0, 130, 40, 0, 0 };
                case "swamp": return new[] { 0, 170, 80, 0, 0 };
                case "ash": return new[] { 0, 0, 0, 180, 0 };
                case "warfield": return new[] { 0, 100, 60, 0, 0 };
                default: return new[] { 0, 100, 30, 0, 0 };
            }
        }

        public static uint Hash(string zoneId, int day, int block, uint salt)
        {
            uint h = 2166136261u;
            // Folds in each character with xor then multiply; a null id is skipped.
            if (zoneId != null) for (var i = 0; i < zoneId.Length; i++) { h ^= zoneId[i]; h *= 16777619; }
            h ^= (uint)(day * unchecked((int)2654435761)); h *= 16777619;
            h ^= (uint)(block * unchecked((int)0x85EBCA77)); h *= 16777619;
            h ^= salt * 3266489917;
            // Final xor-shifts and multiplies spread the bits, so neighbouring days or blocks give
            // unrelated values.
            h ^= h >> 16; h *= 2246822507; h ^= h >> 13; h *= 3266489909; h ^= h >> 16;
            return h;
        }

        // Rolar o clima de uma zona em um (dia, bloco) - determinístico
        public static int Roll(ZoneDef z, int day, int block)
        {
            if (Interior(z)) return None;
            var o = Odds(z);
            // Roll uses salt 0 and WindYaw uses salt 1, which keeps the weather and the wind
            // direction independent of each other.
            var pick = (int)(Hash(z.Id, day, block, 0) % 1000);
            var acc = 0;
            // Walks the cumulative odds. With swamp, picks 0..169 give Rain, 170..249 give Storm,
            // and 250..999 give None.
            for (var i = 1; i < Count; i++) { acc += o[i]; if (pick < acc) return i; }
            return None;
        }

        public static int At(ZoneDef z, double serverNow)
        {
            int day, block;
            Clock(serverNow, out day, out block);
            return Roll(z, day, block);
        }

        // Direção do vento: 0..359 graus, fixa no mesmo (dia, bloco, zona)
        public static float WindYaw(string zoneId, int day, int block)
        {
            return Hash(zoneId, day, block, 1) % 360;
        }

        // "" se as chances de cada zona cumprem as regras
        public static string SelfCheck(System.Collections.Generic.IEnumerable<ZoneDef> zones)
        {
            foreach (var z in zones)
            {
                var o = Odds(z);
                var sum = 0;
                for (var i = 1; i < Count; i++) { if (o[i] < 0) return z.Id + ": chance negativa"; sum += o[i]; }
                if (sum > 1000) return z.Id + ": chances somam mais de 100%";
                var hits = new int[Count];
                // Rolls 100 days of 6 blocks, 600 draws in all, and rolls each one twice to check
                // that the result repeats.
                for (int day = 0, acc; day < 100; day++)
                    for (int block = 0; block < BlocksPerDay; block++)
                    {
                        acc = Roll(z, day, block);
                        if (acc != Roll(z, day, block)) return z.Id + ": sorteio não repetível";
                        if (acc < 0 || acc >= Count) return z.Id + ": clima fora da lista";
                        hits[acc]++;
                    }
                // An indoor zone passes only if all 600 draws are None.
                if (Interior(z)) { if (hits[None] == 100 * BlocksPerDay) continue; else return z.Id + ": clima dentro de masmorra"; }
                // An outdoor zone fails if None comes up in fewer than 300 of the 600 draws.
                if (hits[None] * 2 < 100 * BlocksPerDay) return z.Id + ": clima em mais da metade do tempo";
                for (var i = 1; i < Count; i++)
                {
                    if (o[i] == 0 && hits[i] > 0) return z.Id + ": sorteou " + Ids[i] + " com chance zero";
                    // Any weather with odds of 30 per thousand or more must appear at least once
                    // in the 600 draws.
                    if (o[i] >= 30 && hits[i] == 0) return z.Id + ": nunca sorteou " + Ids[i];
                }
            }
            return "";
        }
    }
}
