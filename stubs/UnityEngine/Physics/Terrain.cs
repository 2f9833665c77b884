// Stand-in for the Unity engine (UnityEngine): Terrain, TerrainData (heightmap, normals, alphamaps) and TerrainLayer; only the members the client calls.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Heights are stored normalized [0, 1] and indexed [z, x]; world height = h * size.y
    /// above the terrain's position. The terrain ignores its transform's rotation and scale.</summary>
    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public Material materialTemplate { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>Height of the terrain at the world position's x, z (clamped to its edges), bilinear
        /// between heightmap samples, relative to the terrain's own y.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (!Alive(terrainData)) return 0f;
            Vector3 pos = transform.position, sz = terrainData.size;
            float u = sz.x != 0f ? (worldPosition.x - pos.x) / sz.x : 0f;
            float v = sz.z != 0f ? (worldPosition.z - pos.z) / sz.z : 0f;
            return terrainData.Bilinear(u, v) * sz.y;
        }

        /// <summary>A GameObject "Terrain" with a Terrain and a TerrainCollider sharing the data.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }
    }

    public sealed partial class TerrainData : Object
    {
        internal int res = 33;
        internal float[,] heights = new float[33, 33];
        internal float minH, maxH;
        float[,,] alpha;

        public TerrainData() { }

        /// <summary>Kept at a power of two plus one between 33 and 4097; setting it clears the heights.</summary>
        public int heightmapResolution
        {
            get => res;
            set
            {
                int want = Math.Clamp(value, 33, 4097), r = 33;
                while (r < 4097 && Math.Abs((r - 1) * 2 + 1 - want) <= Math.Abs(r - want)) r = (r - 1) * 2 + 1;
                res = r;
                heights = new float[r, r];
                minH = maxH = 0f;
            }
        }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int alphamapResolution { get; set; } = 512;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        /// <summary>Heights [y, x] (normalized) of the block starting at xBase, yBase.</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > res || yBase + height > res)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var h = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) h[y, x] = heights[yBase + y, xBase + x];
            return h;
        }

        /// <summary>Writes the block heights [y, x] (normalized, clamped to [0, 1]) at xBase, yBase.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int rows = heights.GetLength(0), cols = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + cols > res || yBase + rows > res)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + cols) + "x" + (yBase + rows) + " while map size is " + res + "x" + res);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++) this.heights[yBase + y, xBase + x] = Math.Clamp(heights[y, x], 0f, 1f);
            minH = 1f; maxH = 0f;
            foreach (float v in this.heights) { if (v < minH) minH = v; if (v > maxH) maxH = v; }
        }

        /// <summary>Plain holder of the splat weights [y, x, layer].</summary>
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int rows = map.GetLength(0), cols = map.GetLength(1), layers = map.GetLength(2);
            if (alpha == null || alpha.GetLength(0) != alphamapResolution || alpha.GetLength(2) != layers)
                alpha = new float[alphamapResolution, alphamapResolution, layers];
            for (int j = 0; j < rows && y + j < alphamapResolution; j++)
                for (int i = 0; i < cols && x + i < alphamapResolution; i++)
                    for (int k = 0; k < layers; k++) alpha[y + j, x + i, k] = map[j, i, k];
        }

        /// <summary>Surface normal at normalized x, y (0..1 across the terrain): bilinear between the
        /// normals of the four nearest samples (central differences).</summary>
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            int n = res - 1;
            float u = Math.Clamp(x, 0f, 1f) * n, v = Math.Clamp(y, 0f, 1f) * n;
            int i = Math.Min((int)u, n - 1), j = Math.Min((int)v, n - 1);
            float fu = u - i, fv = v - j;
            Vector3 a = SampleNormal(i, j), b = SampleNormal(i + 1, j), c = SampleNormal(i, j + 1), d = SampleNormal(i + 1, j + 1);
            return PhysGeo.Unit((a * (1 - fu) + b * fu) * (1 - fv) + (c * (1 - fu) + d * fu) * fv);
        }

        Vector3 SampleNormal(int i, int j)
        {
            int n = res - 1;
            int i0 = Math.Max(0, i - 1), i1 = Math.Min(n, i + 1), j0 = Math.Max(0, j - 1), j1 = Math.Min(n, j + 1);
            Vector3 sz = size;
            float dx = (i1 - i0) * sz.x / n, dz = (j1 - j0) * sz.z / n;
            float gx = dx > 0f ? (heights[j, i1] - heights[j, i0]) * sz.y / dx : 0f;
            float gz = dz > 0f ? (heights[j1, i] - heights[j0, i]) * sz.y / dz : 0f;
            return PhysGeo.Unit(new Vector3(-gx, 1f, -gz));
        }

        /// <summary>Normalized height at normalized u, v (clamped), bilinear between samples.</summary>
        internal float Bilinear(float u, float v)
        {
            int n = res - 1;
            u = Math.Clamp(float.IsNaN(u) ? 0f : u, 0f, 1f) * n;
            v = Math.Clamp(float.IsNaN(v) ? 0f : v, 0f, 1f) * n;
            int i = Math.Min((int)u, n - 1), j = Math.Min((int)v, n - 1);
            float fu = u - i, fv = v - j;
            float h0 = heights[j, i] + (heights[j, i + 1] - heights[j, i]) * fu;
            float h1 = heights[j + 1, i] + (heights[j + 1, i + 1] - heights[j + 1, i]) * fu;
            return h0 + (h1 - h0) * fv;
        }
    }

    public sealed partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(1f, 1f);
        public float smoothness { get; set; }
    }
}
