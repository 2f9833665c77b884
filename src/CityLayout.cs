/*
 * Places the service NPCs and the seven portals of two city zones using the coordinate arrays in
 * CityLayoutData. Apply runs One once per zone, passing the elf pools with the first zone and the
 * pirate pools with the second. One sets the spawn and passes the spawn center, a radius of 14 and
 * the model and name pools to GameData.CityServices. It then overwrites NPC positions in list
 * order from the flat array and appends the portals with their destinations and labels.
 */
using System;
using UnityEngine;

namespace Tides
{
    // Reposiciona as cidades: NPCs de serviço e os 7 portais a partir de CityLayoutData.
    // Os arquétipos vêm de GameData.CityServices.
    public static class CityLayout
    {
        public static float ElX = 0f, ElZ = 0f, ElRing = 14f;
        public static float PoX = 0f, PoZ = 0f, PoRing = 14f;

        static readonly string[] ElfModels = { "elf_commoner_m", "elf_commoner_f", "elf_scholar", "elf_soldier_m", "elf_noble", "elf_priestess", "elf_rogue", "elf_soldier_f", "elf_knight" };
        static readonly string[] ElfNames = { "Aerin", "Lythiel", "Thalion", "Sylwen", "Faelar", "Nimue", "Caladrel", "Ilyana", "Vaeril", "Elowen", "Rhovan", "Maelis", "Galadon" };
        static readonly string[] PirModels = { "pir_1", "pir_2", "pir_3", "pir_4", "pir_5", "pir_6", "pir_7", "pir_8" };
        static readonly string[] PirNames = { "Barba-Rubra", "Olho-de-Vidro", "Mary Tormenta", "Zé Âncora", "Capitã Brasa", "Dente-de-Ouro", "Velho Sal", "Anne Faca", "Tubarão", "Corvo", "Mão-de-Gancho", "Rosa Negra", "Trovão" };

        public static void Apply(ZoneDef el, ZoneDef po)
        {
            One(el, CityLayoutData.ElSpawn, CityLayoutData.ElNpcs, CityLayoutData.ElPortals, ElfModels, ElfNames, true);
            One(po, CityLayoutData.PoSpawn, CityLayoutData.PoNpcs, CityLayoutData.PoPortals, PirModels, PirNames, false);
        }

        static void One(ZoneDef z, float[] spawn, float[] npcs, float[] portals, string[] models, string[] names, bool e)
        {
            // The spawn needs all three of x, y and z; a shorter array puts it at the origin.
            float cx = spawn.Length >= 3 ? spawn[0] : 0, cz = spawn.Length >= 3 ? spawn[2] : 0;
            z.SpawnX = cx; z.SpawnZ = cz; z.SpawnY = spawn.Length >= 3 ? spawn[1] : 0;
            GameData.CityServices(z, cx, cz, 14f, models, names);
            // Each NPC takes four floats (x, y, z, yaw) in list order. The loop stops when either
            // the NPC list or the array runs out, so any extra NPCs keep the positions they
            // already had.
            for (int i = 0; i < z.Npcs.Count && i * 4 + 3 < npcs.Length; i++)
            {
                var nd = z.Npcs[i];
                nd.X = npcs[i * 4]; nd.Y = npcs[i * 4 + 1]; nd.Z = npcs[i * 4 + 2]; nd.Yaw = npcs[i * 4 + 3];
            }
            // Portais nomeados: caça (3), masmorras (2), fazenda e guerra
            string[] pid = { "p_farm1", "p_charco", "p_ermo", "p_cripta", "p_fort", "p_ilha", "p_guerra" };
            // The ids, destinations and labels are matched by index, and the i-th portal triple in
            // the data array goes to pid[i], so all four must keep the same order.
            string[] to = { e ? "bosque" : "costa", "charco", "ermo", "cripta", "fortaleza", "ilha", "fronte" };
            string[] lblB = { e ? "Bosque de Sylva (T1-T2)" : "Costa dos Náufragos (T1-T2)", "Charco Disputado (T3 • PvP)", "Ermo das Cinzas (T4 • PvP)", "Cripta Submersa (masmorra solo)", "Fortaleza Caída (masmorra em grupo)", "Fazenda Particular", "Guerra de Facções" };
            for (int i = 0; i < pid.Length; i++)
            {
                var p = new PortalDef { Id = pid[i], To = to[i], Label = lblB[i] };
                // If there are too few triples, the portal is placed on a 23-unit ring around the
                // spawn at 20 + 45·i degrees, with Y left at 0; for i = 0 that is about (cx +
                // 7.87, cz + 21.61).
                if (portals.Length >= (i + 1) * 3) { p.X = portals[i * 3]; p.Y = portals[i * 3 + 1]; p.Z = portals[i * 3 + 2]; }
                else { double a = (20 + 45 * i) * Math.PI / 180; p.X = cx + (float)Math.Sin(a) * 23f; p.Z = cz + (float)Math.Cos(a) * 23f; }
                // Portals are appended to whatever the zone already holds.
                z.Portals.Add(p);
            }
        }
    }
}
