/*
 * Holds fixed city coordinates as flat float arrays: three floats for a spawn, four per NPC (x, y,
 * z, yaw) and three per portal. CityLayout reads them by stride to place each zone, and
 * CityPlan.OnGrid measures candidate points against them.
 */
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Posições autoritativas das cidades: spawn (x,y,z), NPCs (x,y,z,yaw) e portais (x,y,z).
    /// </summary>
    public static class CityLayoutData
    {
        public static readonly float[] ElSpawn = { -2.6f, -0.86f, 10.9f };
        /// <summary>
        /// There are thirteen rows, and row i is applied to the i-th NPC of the zone, so the row
        /// order must follow the zone's NPC order.
        /// </summary>
        public static readonly float[] ElNpcs = {
            -4.1f, -0.80f, 18.4f, 168.69f,
            1.9f, -0.86f, 3.4f, -30.96f,
            -13.1f, -0.86f, 10.9f, 90.0f,
            7.9f, -0.94f, 6.4f, -66.8f,
            1.9f, -0.63f, 21.4f, -156.8f,
            10.9f, -0.55f, 12.4f, -96.34f,
            6.4f, -0.9f, -2.6f, -33.69f,
            12.4f, -0.71f, 19.9f, -120.96f,
            -19.1f, -0.86f, 3.4f, 65.56f,
            13.9f, -0.85f, 3.4f, -65.56f,
            -22.1f, -0.46f, 13.9f, 98.75f,
            1.9f, -0.74f, -8.6f, -12.99f,
            -26.6f, -0.90f, 4.9f, 75.96f,
        };
        /// <summary>
        /// Seven triples in the order of CityLayout's portal ids, with the first triple going to
        /// p_farm1.
        /// </summary>
        public static readonly float[] ElPortals = { 9.4f, -0.86f, 1.9f, 15.4f, -0.59f, 10.9f, 13.9f, -0.72f, 24.4f, -20.6f, -0.88f, -1.1f, 16.9f, -1.11f, 31.9f, 22.9f, -0.45f, -7.1f, -34.1f, -1.29f, 10.9f };

        /// <summary>
        /// Same layout as the first city: a spawn triple, then NPC rows and portal triples.
        /// </summary>
        public static readonly float[] PoSpawn = { 212.0f, -1.07f, -112.0f };
        public static readonly float[] PoNpcs = {
            218.0f, -1.07f, -107.5f, -126.87f,
            204.5f, -1.06f, -112f, 90f,
            207.5f, -1.08f, -118f, 36.87f,
            221f, -1.08f, -113.5f, -80.54f,
            200f, -1.08f, -118f, 63.43f,
            221f, -1.07f, -101.5f, -139.4f,
            209f, -1.08f, -125.5f, 12.53f,
            201.5f, -1.07f, -125.5f, 37.87f,
            224f, -1.08f, -125.5f, -41.63f,
            218f, -1f, -130f, -18.43f,
            219.5f, -1.07f, -94f, -157.38f,
            228.5f, -1.06f, -101.5f, -122.47f,
            192.5f, -1.08f, -116.5f, 77.01f,
        };
        public static readonly float[] PoPortals = { 209.0f, -1.08f, -130.0f, 197.0f, -1.07f, -122.5f, 224.0f, -0.94f, -97.0f, 222.5f, -1.07f, -130.0f, 231.5f, -1.07f, -124.0f, 189.5f, -1.08f, -104.5f, 233.0f, -1.06f, -100.0f };
    }
}
