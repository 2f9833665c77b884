namespace Tides
{
    // Fenda Infernal: ids de zona e de fila, nomes dos salões e da letalidade.
    public static class RiftProto
    {
        /// <summary>Queue modes: "rift2" (2v2) and "rift5" (5v5).</summary>
        public const string Queue2 = "rift2", Queue5 = "rift5";
        /// <summary>Halls 0-2, then the final arena (3).</summary>
        public static readonly string[] HallName = { "Salão das Brasas", "Salão das Correntes", "Salão do Trono", "Arena final" };

        /// <summary>Zone id "hg{size}_t{tier}", e.g. "hg2_t4"; GameData.RiftSizeOf/RiftTierOf read it back.</summary>
        public static string Zone(int size, int tier) => "hg" + size + "_t" + tier;
        public static bool IsZone(string z)
            => z != null && z.Length >= 6 && z[0] == 'h' && z[1] == 'g' && char.IsDigit(z[2]) && z[3] == '_' && z[4] == 't';

        public static bool IsQueue(string m) => m == Queue2 || m == Queue5;
        /// <summary>2 for "rift2", 5 for "rift5", 0 for anything else.</summary>
        public static int QueueSize(string m) => m == Queue2 ? 2 : m == Queue5 ? 5 : 0;
        public static string QueueName(string m) { int s = QueueSize(m); return "Fenda Infernal " + s + "v" + s; }

        /// <summary>0 safe, 1 lethal (red map), 2 full loot (black map).</summary>
        public static string LethalName(int lethal) => lethal >= 2 ? "letal total" : lethal == 1 ? "letal" : "não letal";
    }

    /// <summary>A rectangle of the rift map; Cx, Cz is its centre.</summary>
    public sealed class RiftRoom
    {
        public float X0, Z0, X1, Z1;
        public float Cx => (X0 + X1) / 2f;
        public float Cz => (Z0 + Z1) / 2f;
    }

    /// <summary>
    /// Rift map along z, south to north: south antechamber (SouthZ ± 10), three halls, the final
    /// arena and the north antechamber (NorthZ ± 10), joined by corridors 10 wide. GateZ[g] is the
    /// middle of the corridor leaving hall g (g = 3: the corridor from the arena to the north).
    /// </summary>
    public sealed class RiftLayout
    {
        public float ZoneSize, SouthZ, NorthZ;
        public RiftRoom[] Halls = new RiftRoom[3];
        public RiftRoom Arena;
        public float[] GateZ = new float[4];

        public static RiftLayout Of(int size)
        {
            bool big = size >= 5;
            float hw = big ? 28f : 20f, hd = big ? 48f : 36f;     // salão: meia largura, fundo
            float aw = big ? 36f : 28f, ad = big ? 60f : 44f;     // arena
            const float gap = 14f;
            var l = new RiftLayout();
            // Built from z = 0 at the south antechamber, then shifted so the map is centred.
            float z = 10f + gap;
            for (int i = 0; i < 3; i++)
            {
                l.Halls[i] = new RiftRoom { X0 = -hw, X1 = hw, Z0 = z, Z1 = z + hd };
                l.GateZ[i] = z + hd + gap / 2f;
                z += hd + gap;
            }
            l.Arena = new RiftRoom { X0 = -aw, X1 = aw, Z0 = z, Z1 = z + ad };
            l.GateZ[3] = z + ad + gap / 2f;
            float north = z + ad + gap + 10f, off = -north / 2f;
            foreach (var h in l.Halls) { h.Z0 += off; h.Z1 += off; }
            l.Arena.Z0 += off; l.Arena.Z1 += off;
            for (int g = 0; g < 4; g++) l.GateZ[g] += off;
            l.SouthZ = off;
            l.NorthZ = north + off;
            l.ZoneSize = north + 60f;
            return l;
        }
    }
}
