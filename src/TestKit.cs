using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    // Apoio aos casos do AutoTest: registro de eventos de efeito, pontos de teste e ids de classe.

    /// <summary>Ids of the weapon family of each class.</summary>
    public static class ClassId
    {
        public const string Warrior = "sword";
    }

    /// <summary>
    /// Effect events seen since Fx was first read: Id = Ev.K, ItemId = Ev.S, Kind = Fx.Buff for
    /// "debuff" (a buff on a body), Fx.Bounce for "bounce", Sx = Ev.X. Keeps the last 1000.
    /// </summary>
    public static class Bot
    {
        public sealed class FxEv { public string Id = "", ItemId = ""; public int Kind; public float Sx; }
        static readonly List<FxEv> seen = new List<FxEv>();
        static Net hooked;
        /// <summary>B of the last "stack" event (hits in the current chain).</summary>
        public static int Stack;

        public static List<FxEv> Fx
        {
            get
            {
                if (Net.I != null && hooked != Net.I) { hooked = Net.I; Net.I.OnEvent += Note; }
                return seen;
            }
        }

        static void Note(Ev e)
        {
            if (e.K == "stack") Stack = e.B;
            seen.Add(new FxEv { Id = e.K ?? "", ItemId = e.S ?? "", Sx = e.X,
                Kind = e.K == "debuff" ? Tides.Fx.Buff : e.K == "bounce" ? Tides.Fx.Bounce : 0 });
            if (seen.Count > 1000) seen.RemoveAt(0);
        }
    }

    public static class BotTests
    {
        /// <summary>The i-th wolf camp of the Ermo on the ground (cycling), or its spawn point without one.</summary>
        public static Vector3 SpotFor(int i)
        {
            var z = GameData.Zones["ermo"];
            var camps = z.Camps.Where(c => c.Mob != null && c.Mob.Contains("wolf")).ToList();
            float x = camps.Count > 0 ? camps[i % camps.Count].X : z.SpawnX, zz = camps.Count > 0 ? camps[i % camps.Count].Z : z.SpawnZ;
            return new Vector3(x, ZoneRuntime.GroundY(x, zz), zz);
        }

        /// <summary>My current hit chain (the last "stack" event).</summary>
        public static int StackVal(SelfState self) => Bot.Stack;
    }

    public static class NpcEv
    {
        /// <summary>Takes a socket out of every zone that lists it.</summary>
        public static void Remove(SocDef s)
        {
            foreach (var z in GameData.Zones.Values) z.Sockets.Remove(s);
        }
    }
}
