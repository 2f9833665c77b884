/*
 * Declares the data shapes for game content: buffs, skills, items, recipes, mobs with their loot,
 * camps, resource nodes, chests, portals, NPCs, quests and crops. Most are plain field holders
 * whose defaults are neutral, such as multipliers of 1. The only logic is a few derived properties
 * on BuffDef and SkillDef and the copy helpers on MobDef.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    public sealed class BuffDef
    {
        public string Id, Name;
        public float Dur;
        /// <summary>
        /// Multipliers default to 1, so an unset field leaves the stat unchanged; the additive
        /// fields default to 0.
        /// </summary>
        public float DmgMul = 1f, TakenMul = 1f, SpeedMul = 1f, XpMul = 1f, MaxHpMul = 1f, CdMul = 1f, HealMul = 1f;
        public float RegenPct;
        public bool Stun;
        public float Dot, Leech, RegenOoc;
        public float MountMul = 1f, GatherMul = 1f, SilverMul = 1f;
        public float CarryAdd;
        public bool Silence;
        public float Shield;
        public bool Unstoppable;
        public int Charges;
        public float Reflect, OnHitMult, OnHitRange;
        public string OnHitBuff;
        public float Burst, BurstRadius;
        public bool Stealth;
        public float Ambush;
        public float AtkMul = 1f;

        /// <summary>
        /// A buff counts as control when it stuns, slows (SpeedMul below 1) or silences.
        /// </summary>
        public bool IsControl { get { return Stun || SpeedMul < 1f || Silence; } }
        public bool IsDebuff
        {
            // Only effects shorter than 120 seconds can be debuffs, and they also need a harmful
            // effect. A 10-second buff with SpeedMul 0.7 is a debuff; the same buff lasting 300
            // seconds is not.
            get { return Dur < 120f && (Stun || Dot > 0f || SpeedMul < 1f || HealMul < 1f || TakenMul > 1f || DmgMul < 1f || Silence); }
        }
    }

    public class SkillDef
    {
        public string Id, Name, Desc, Kind;
        public float Cd, Mult, Radius, Range, Angle, Width, Heal, Cast, HpCost, Leech;
        public string Buff, TargetBuff, TargetBuff2, AllyBuff;
        public bool Cleanse;
        public float Dur, Tick, TickMult, Speed;
        public int Stacks;
        public string StackBuff;
        public int Unlock;
        public bool Ult, NeedShield;
        public float Push, Execute, VsControl, StackMult;
        public int Charges;
        public bool Trap;
        public float ArmTime;
        public bool Follow;
        public float TickHeal;
        public bool Turret;
        public float TurretRange;
        public int Bounces;
        public float BounceRange, BounceFall, RangeBonus;
        public int Slot, Opt;
        public bool Taunt, PullSelf, Reload;
        public float Step;
        public string Fx = "";
        public string Tags = "";
        public string ArmorType = "";
        public string ArmorSlot = "";

        /// <summary>
        /// Tags must be wrapped in pipes on both sides, as in "|fire|aoe|". The check is ordinal
        /// and case-sensitive, and a tag that lacks its surrounding pipes in Tags is not found.
        /// </summary>
        public bool Tag(string t) { return Tags.IndexOf("|" + t + "|", StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// Maps the option index to a letter: Opt 0 gives "a" and 2 gives "c".
        /// </summary>
        public string Letter { get { return ((char)('a' + Opt)).ToString(); } }

        /// <summary>
        /// A step of zero or less falls back to the skill's Range.
        /// </summary>
        public float StepDist { get { return Step > 0f ? Step : Range; } }
    }

    public sealed class ItemDef
    {
        public string Id, Name, Kind, Family;
        public int Tier, Faction, Value, Hp, Armor;
        public string Slot = "";
        /// <summary>
        /// Items start stackable with a weight of 0.1 unless set otherwise.
        /// </summary>
        public float Weight = 0.1f;
        public bool Stack = true;
        public float SpeedMul = 1f, DmgMul = 1f, CdMul = 1f, TakenMul = 1f, HealMul = 1f;
        public float Leech, RegenOoc, MountSpeed, Carry;
        public int MountHp;
        public string Model;
        public float Regen;
        public string Buff;
        public int Heal;
        public string Desc = "";
        public string[] MountSkills;
        public float MountSeat, MountEye, MountScale;
        public float OhHp, OhBlock;
        /// <summary>
        /// The off-hand multipliers default to 1, while OhHp and OhBlock start at 0.
        /// </summary>
        public float OhThreat = 1f, OhAtk = 1f, OhMagic = 1f, OhCast = 1f, OhHealOut = 1f;
        public string MountKind = "ride";
        public float MountUp = 1.5f;
        public int Artifact;
        public string ArtId = "";
        public SkillDef ArtSkill;
        public string Zone = "";
    }

    public sealed class Ingredient
    {
        public string Id;
        public int N;
        public Ingredient() { }
        public Ingredient(string id, int n) { Id = id; N = n; }
    }

    public sealed class RecipeDef
    {
        public string Id, Station, Out;
        public int Silver, Faction;
        public int Count = 1;
        /// <summary>
        /// Each recipe gets its own new ingredient list, so no two recipes share one.
        /// </summary>
        public List<Ingredient> In = new List<Ingredient>();
    }

    public sealed class LootEntry
    {
        public string Id;
        public float Chance;
        /// <summary>
        /// Chance defaults to 0, while Min and Max default to 1.
        /// </summary>
        public int Min = 1, Max = 1;
    }

    public sealed class MobDef
    {
        public string Id, Name, Model;
        public int Tier, Rank, Hp, Dmg, Xp, SilverMin, SilverMax;
        public float AtkInterval = 1.6f, Range = 2.2f, Speed = 4f, Aggro = 12f, Scale = 1f;
        public bool Passive, Ranged;
        public string Role = "";
        public List<LootEntry> Loot = new List<LootEntry>();
        public string Throw;
        public float LeapCd, SlamCd, BarrageCd, SprintCd, RecoilCd, PullCd, NetCd, ShoutCd, BlinkCd, VolleyCd;
        public string Fallback;
        public bool Leader, AggroFar;
        public float HealCd, SootCd, ChargeCd;
        public int ChestTier;
        public bool Titan;
        public string Element;
        public bool Guard;
        public bool Stun;                  // o golpe atordoa
        public string Prey = "";
        public string Family = "";
        public string Track = "";

        public MobDef CopyAs(string id, string name)
        {
            // MemberwiseClone makes a shallow copy. The Loot list is rebuilt below, so adding or
            // removing entries on the copy leaves the original alone. The LootEntry objects
            // themselves are shared, so editing one changes both mobs.
            var m = (MobDef)MemberwiseClone();
            m.Id = id; m.Name = name;
            m.Loot = new List<LootEntry>(Loot);
            return m;
        }

        public MobDef Clone()
        {
            // Same shallow copy as CopyAs, but Id and Name are kept.
            var m = (MobDef)MemberwiseClone();
            m.Loot = new List<LootEntry>(Loot);
            return m;
        }
    }

    public sealed class CampDef
    {
        public string Mob;
        public float X, Z, R;
        public int Count;
        public bool Leader;
        public float Respawn = 45f;
        public string Site = "";
    }

    public sealed class CampSite
    {
        public string Id, Theme, Name;
        public int Tier;
        public float X, Z, Yaw;
        public float R = 16f;
        public float Rebuild = 480f;
    }

    public sealed class NodeCluster
    {
        public string Res;
        public int Tier;
        public float X, Z, R;
        public int Count;
    }

    public sealed class ChestSpot
    {
        public float X, Z;
        public int Tier;
        public float Respawn = 300f;
    }

    public sealed class PortalDef
    {
        public string Id, To, Label;
        public float X, Z, Y;
        /// <summary>
        /// Portals built by CityLayout leave Faction at 0.
        /// </summary>
        public int Faction;
    }

    public sealed class NpcDef
    {
        public string Id, Name, Role, Model;
        /// <summary>
        /// CityLayout and CityPlan overwrite X, Y, Z and Yaw but never Id, Name or Model.
        /// </summary>
        public float X, Z, Yaw, Y;
    }

    public sealed class FlagDef
    {
        public string Id, Name;
        public float X, Z;
    }

    public sealed class QuestDef
    {
        public string Title, Desc, Kind;
        public string Arg = "";
        public int Count = 1;
        public int Silver;
        public string Reward = "";
        public int RewardN = 1;
    }

    public sealed class CropDef
    {
        public string Seed, Out, Name;
        public int GrowSec, Min, Max, Tier;
        public bool Animal, Herb;
        public string Feed;
        public int FeedN = 1;
        public float SeedBack;
    }
}
