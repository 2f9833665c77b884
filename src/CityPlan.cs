/*
 * Keeps a hand-written table of city placements, one Spot per city, kind and key, and offers
 * lookups over it. Of and Find scan the table linearly, and Free narrows Find to "livre" spots.
 * Apply pushes the table's coordinates into the zones loaded in GameData.Zones, matching NPCs by
 * role and portals by id. OnGrid checks a point against CityLayoutData instead of the table: the
 * point must sit on a 1.5-unit grid anchored at the city spawn and lie near a source NPC or
 * portal.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    /// <summary>
    /// Planejador das cidades: cada linha da tabela é o ENDEREÇO (cidade + tipo + chave + bairro)
    /// com a sua posição. Apply copia a tabela para as zonas; OnGrid confere a grade de CityLayoutData.
    /// Tipos: "npc" | "portal" | "livre" (interativo não-NPC: mural/arena/correio).
    /// Conf: 'A' ou 'M'.
    /// </summary>
    public static class CityPlan
    {
        /// <summary>
        /// One table row. Kind is "npc", "portal" or "livre", and Apply only reads Yaw for NPC
        /// rows.
        /// </summary>
        public sealed class Spot
        {
            public string City, Kind, Key, District;
            public float X, Y, Z, Yaw;
            public char Conf;
        }

        /// <summary>
        /// Grid step used by OnGrid, measured from the spawn point.
        /// </summary>
        const float Cell = 1.5f;

        /// <summary>
        /// Shorthand for building table rows; Conf defaults to 'A' when omitted.
        /// </summary>
        static Spot S(string city, string kind, string key, string district, float x, float y, float z, float yaw, char conf = 'A')
        { return new Spot { City = city, Kind = kind, Key = key, District = district, X = x, Y = y, Z = z, Yaw = yaw, Conf = conf }; }

        /// <summary>Todos os pontos de uma cidade ("porto"/"elarion"). kind nulo = todos.</summary>
        public static IEnumerable<Spot> Of(string city, string kind = null)
        {
            // Lazy iterator: rows are yielded in table order as the caller enumerates, and an
            // unknown city yields nothing.
            for (int i = 0; i < Table.Length; i++)
                if (Table[i].City == city && (kind == null || Table[i].Kind == kind)) yield return Table[i];
        }
        public static Spot Find(string city, string key)
        {
            // Returns the first row whose city and key both match, or null. Keys such as "banco"
            // repeat across cities, so the city is needed.
            for (int i = 0; i < Table.Length; i++) if (Table[i].City == city && Table[i].Key == key) return Table[i];
            return null;
        }
        /// <summary>Promoção de "livre": aceita só tipo declarado como livre.</summary>
        public static Spot Free(string city, string key)
        {
            var s = Find(city, key);
            // A key that exists but belongs to an "npc" or "portal" row also returns null.
            return s != null && s.Kind == "livre" ? s : null;
        }

        /// <summary>Copia a tabela para as zonas carregadas: NPC pelo papel, portal pelo id.</summary>
        public static void Apply()
        {
            foreach (var s in Table)
            {
                ZoneDef z;
                // Rows for cities that are not loaded are skipped without error.
                if (!GameData.Zones.TryGetValue(s.City, out z)) continue;
                // Only npc and portal rows are copied; "livre" rows fall through both branches.
                if (s.Kind == "npc")
                {
                    // Only the first NPC with that role moves; if none matches, the row is
                    // ignored.
                    var n = z.Npcs.Find(x => x.Role == s.Key);
                    if (n != null) { n.X = s.X; n.Y = s.Y; n.Z = s.Z; n.Yaw = s.Yaw; }
                }
                else if (s.Kind == "portal")
                {
                    var p = z.Portals.Find(x => x.Id == s.Key);
                    // Portals take the position only; the row's Yaw is not used.
                    if (p != null) { p.X = s.X; p.Y = s.Y; p.Z = s.Z; }
                }
            }
        }

        static void Source(string city, out float[] spawn, out float[] npcs, out float[] portals)
        {
            // Any city name other than "elarion" selects the second city's arrays, so an unknown
            // name is checked against that city.
            bool el = city == "elarion";
            spawn = el ? CityLayoutData.ElSpawn : CityLayoutData.PoSpawn;
            npcs = el ? CityLayoutData.ElNpcs : CityLayoutData.PoNpcs;
            portals = el ? CityLayoutData.ElPortals : CityLayoutData.PoPortals;
        }

        /// <summary>Ponto na grade de Cell a partir do spawn e junto de um NPC (1,55) ou portal (3,05) da fonte.</summary>
        public static bool OnGrid(string city, float x, float z)
        {
            float[] spawn, npcs, portals;
            Source(city, out spawn, out npcs, out portals);
            // Offsets from the spawn are measured in grid cells, and each must be within 0.02
            // cells (0.03 units) of a whole number. For "elarion", x = 1.9 and z = 3.4 give gx =
            // (1.9 + 2.6) / 1.5 = 3 and gz = (3.4 − 10.9) / 1.5 = −5, so the point is on the grid.
            // x = 2.0 gives gx ≈ 3.07 and fails.
            double gx = (x - spawn[0]) / Cell, gz = (z - spawn[2]) / Cell;
            if (Math.Abs(gx - Math.Round(gx)) > 0.02 || Math.Abs(gz - Math.Round(gz)) > 0.02) return false;
            // Closeness is a per-axis square test, not a distance: within 1.55 of any NPC row or
            // 3.05 of any portal triple. The point above sits exactly on the NPC at (1.9, 3.4) and
            // returns true.
            for (int i = 0; i + 3 < npcs.Length; i += 4)
                if (Math.Abs(x - npcs[i]) <= 1.55f && Math.Abs(z - npcs[i + 2]) <= 1.55f) return true;
            for (int i = 0; i + 2 < portals.Length; i += 3)
                if (Math.Abs(x - portals[i]) <= 3.05f && Math.Abs(z - portals[i + 2]) <= 3.05f) return true;
            // A grid point with no nearby NPC or portal is rejected.
            return false;
        }

        // TABELA DO PLANEJADOR — cada linha É o layout. Alvo = .Find(city, key).
        public static readonly Spot[] Table = new Spot[]
        {
            S("porto", "npc", "banco", "Praça da Chegada", 204.5f, -1.06f, -112f, 90f, 'A'),
            S("porto", "npc", "mercado", "Praça da Chegada", 219.5f, -1.07f, -109f, -111.80f, 'A'),
            S("porto", "npc", "fazendeiro", "Praça da Chegada", 221f, -1.08f, -113.5f, -80.54f, 'A'),
            S("porto", "npc", "guerra", "Praça da Chegada", 222.5f, -1.07f, -103f, -130.60f, 'A'),
            S("porto", "npc", "serraria", "Pátio do Refino", 207.5f, -1.08f, -118f, 36.87f, 'A'),
            S("porto", "npc", "fundicao", "Pátio do Refino", 200f, -1.08f, -118f, 63.43f, 'A'),
            S("porto", "npc", "tear", "Pátio do Refino", 195.5f, -1.07f, -119.5f, 65.56f, 'A'),
            S("porto", "npc", "curtume", "Pátio do Refino", 192.5f, -1.08f, -116.5f, 77.01f, 'A'),
            S("porto", "npc", "forja", "Oficinas", 197f, -1.07f, -124f, 90f, 'A'),
            S("porto", "npc", "armaria", "Oficinas", 201.5f, -1.07f, -125.5f, 59.04f, 'A'),
            S("porto", "npc", "alquimia", "Oficinas", 209f, -1.08f, -125.5f, -73.30f, 'A'),
            S("porto", "npc", "cozinha", "Oficinas", 209f, -1.08f, -130f, -39.81f, 'A'),
            S("porto", "npc", "estabulo", "Portão Norte", 227f, -0.94f, -100f, -128.66f, 'A'),
            S("porto", "portal", "p_farm1", "Portão Norte", 224f, -0.94f, -97f, 0, 'A'),
            S("porto", "portal", "p_charco", "Portão Norte", 219.5f, -1.07f, -94f, 0, 'A'),
            S("porto", "portal", "p_ermo", "Portão Norte", 233f, -1.06f, -100f, 0, 'A'),
            S("porto", "portal", "p_cripta", "Portão Sul", 218f, -1f, -130f, 0, 'A'),
            S("porto", "portal", "p_fort", "Portão Sul", 224f, -1.07f, -130f, 0, 'A'),
            S("porto", "portal", "p_guerra", "Portão Sul", 231.5f, -1.07f, -124f, 0, 'A'),
            S("porto", "portal", "p_ilha", "Cais da Fazenda", 189.5f, -1.08f, -104.5f, 0, 'A'),
            S("porto", "livre", "correio", "Praça da Chegada", 206f, -1.06f, -110.5f, 104.04f, 'A'),
            S("porto", "livre", "mural", "Praça da Chegada", 213.5f, -1.07f, -116.5f, -18.43f, 'M'),
            S("porto", "livre", "arena", "Portão Sul", 224f, -1.08f, -125.5f, -138.37f, 'A'),
            S("porto", "npc", "mercado_negro", "Cais da Fazenda", 186.5f, -1.08f, -107.5f, 180f, 'A'),
            S("elarion", "npc", "banco", "Praça da Fonte", 1.9f, -0.86f, 3.4f, -30.96f, 'A'),
            S("elarion", "npc", "mercado", "Praça da Fonte", -13.1f, -0.86f, 10.9f, 90f, 'A'),
            S("elarion", "npc", "fazendeiro", "Feira", -22.1f, -0.46f, 13.9f, 98.75f, 'A'),
            S("elarion", "npc", "guerra", "Feira", -19.1f, -0.86f, 3.4f, 65.56f, 'A'),
            S("elarion", "npc", "serraria", "Terraço do Refino", 7.9f, -0.94f, 6.4f, -66.80f, 'A'),
            S("elarion", "npc", "fundicao", "Terraço do Refino", 9.4f, -0.86f, 1.9f, -53.13f, 'A'),
            S("elarion", "npc", "tear", "Terraço do Refino", 13.9f, -0.85f, 3.4f, -65.56f, 'A'),
            S("elarion", "npc", "curtume", "Terraço do Refino", 6.4f, -0.9f, -2.6f, -33.69f, 'A'),
            S("elarion", "npc", "forja", "Rua das Oficinas", 10.9f, -0.55f, 13.9f, 180f, 'A'),
            S("elarion", "npc", "armaria", "Rua das Oficinas", 10.9f, -0.71f, 18.4f, 110f, 'A'),
            S("elarion", "npc", "alquimia", "Rua das Oficinas", 1.9f, -0.63f, 21.4f, -156.80f, 'A'),
            S("elarion", "npc", "cozinha", "Rua das Oficinas", -4.1f, -0.8f, 19.9f, 170.54f, 'A'),
            S("elarion", "npc", "estabulo", "Estrada do Bosque", 13.9f, -0.71f, 19.9f, -160f, 'A'),
            S("elarion", "portal", "p_farm1", "Estrada do Bosque", 15.4f, -0.59f, 10.9f, 0, 'A'),
            S("elarion", "portal", "p_charco", "Estrada do Bosque", 13.9f, -0.72f, 24.4f, 0, 'A'),
            S("elarion", "portal", "p_ermo", "Estrada do Bosque", 16.9f, -1.11f, 31.9f, 0, 'A'),
            S("elarion", "portal", "p_cripta", "Portão Oeste", -20.6f, -0.88f, -1.1f, 0, 'A'),
            S("elarion", "portal", "p_fort", "Portão Oeste", -26.6f, -0.9f, 4.9f, 0, 'A'),
            S("elarion", "portal", "p_guerra", "Portão Oeste", -34.1f, -1.29f, 10.9f, 0, 'A'),
            S("elarion", "portal", "p_ilha", "Caminho da Fazenda", 22.9f, -0.45f, -7.1f, 0, 'A'),
            S("elarion", "livre", "correio", "Praça da Fonte", 3.4f, -0.86f, 4.9f, -45f, 'A'),
            S("elarion", "livre", "mural", "Praça da Fonte", -2.6f, -0.8f, 16.9f, 180f, 'A'),
            S("elarion", "livre", "arena", "Portão Oeste", -23.6f, -0.6f, 12.4f, 90f, 'A'),
            S("elarion", "npc", "mercado_negro", "Descida do Sul", 1.9f, -0.74f, -8.6f, -12.99f, 'A'),
        };

        /// <summary>
        /// The four Refino keys and the four Fabricacao keys each appear as npc rows in both
        /// cities.
        /// </summary>
        public static readonly string[] Refino = { "serraria", "fundicao", "tear", "curtume" };
        public static readonly string[] Fabricacao = { "forja", "armaria", "alquimia", "cozinha" };
    }
}
