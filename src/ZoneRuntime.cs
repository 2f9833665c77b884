/*
 * Assembles a zone scene from a ZoneDef, then keeps farm plots in step with the player's farm
 * state. Build sets Def first and does not build terrain for cities. For other kinds it builds a
 * heightmap terrain whose playable limits and flattened areas come from the zone's points of
 * interest, then decoration or dungeon rooms, the farm root or the arena, then portals and NPCs,
 * and finally one ambient-effects pass. The shared state includes Def, BaseY and Terrain, the four
 * limits, and the flats/keeps lists that BuildTerrain fills and later helpers such as Flatness,
 * AmbientPoints and Stand read. Interacts collects the portals, NPCs, lots and plots this class
 * registers, and on farm zones Update compares string keys per lot and plot to redraw only what
 * changed. Most builders try an art prefab first and fall back to primitive shapes, and effects go
 * through the lazily created AmbientFx component.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Tides
{
    /// <summary>
    /// Constrói a zona do servidor proceduralmente: terreno, água, névoa, spawns,
    /// decoração com os assets de ambiente, e os NPCs/portais como interagíveis.
    /// </summary>
    public sealed class ZoneRuntime : MonoBehaviour
    {
        AmbientFx amb;
        /// <summary>
        /// Lazily creates the AmbientFx component on this GameObject and binds it to this runtime
        /// on first access. The `!amb` test is Unity's destroyed-object check, so a removed
        /// component is recreated. Effect helpers read Amb rather than the field, so no pass has to
        /// create the component first.
        /// </summary>
        public AmbientFx Amb
        {
            get
            {
                if (!amb)
                {
                    amb = gameObject.AddComponent<AmbientFx>();
                    amb.Bind(this);
                }
                return amb;
            }
        }

        /// <summary>
        /// Runs as the last step of Build, after portals and NPCs are registered, because the elven
        /// city pass reads Interacts. Exactly one pass is chosen, tested in this order: city kind,
        /// any zone with rooms, old dungeons, then open ground. An exception inside the pass is
        /// logged and swallowed, so Weather is still added and the summary from Amb.Describe is
        /// still written.
        /// </summary>
        void BuildAmbient()
        {
            try
            {
                if (Def.Kind == "city") AmbientCityPois();
                else if (Def.Rooms.Count > 0) AmbientRooms();
                else if (Def.Kind == "dungeon") AmbientOldDungeon();
                else AmbientOpen();
            }
            catch (System.Exception e) { Debug.LogException(e); }
            // Weather is added for every zone kind, cities and dungeons included.
            gameObject.AddComponent<Weather>().Init(this);
            Debug.Log("[Ambiente] " + Def.Id + ": " + Amb.Describe());
        }

        // a escolha do prefab de fogo fica em AmbientFx
        const float FlameRange = 70f;

        /// <summary>
        /// The flame key comes from AmbientFx.TorchName for this zone and the brazier flag. For
        /// FireBigSpikyRed the scale is damped and clamped: 1.6 becomes 0.72, 4 becomes 1.8 and is
        /// clamped to 1.6, and 0.8 becomes 0.36 and is raised to 0.5. If Amb.Add reports failure,
        /// the fx_torch prefab is spawned under parent instead.
        /// </summary>
        void FlameFx(Vector3 pos, Transform parent, float scale, bool brazier = false)
        {
            string key = AmbientFx.TorchName(Def, brazier);
            if (key == "FireBigSpikyRed") scale = Mathf.Clamp(scale * 0.45f, 0.5f, 1.6f);
            if (!Amb.Add(key, pos, Quaternion.identity, scale, FlameRange))
                Art.Spawn("fx_torch", pos, Quaternion.identity, parent, false);
        }

        /// <summary>
        /// Adds a light effect only to props whose prefab name contains Candle or Smelting,
        /// ignoring case. Any other name, a missing prefab or a null piece returns at once.
        /// BuildRoomDungeon passes the direct result of Piece here, and that result can be null.
        /// </summary>
        void PropFx(string key, Transform piece)
        {
            GameObject prefab = Art.Prefab(key);
            if (!prefab || !piece) return;
            string nm = prefab.name;
            bool candle = nm.IndexOf("Candle", System.StringComparison.OrdinalIgnoreCase) >= 0;
            bool smelt = nm.IndexOf("Smelting", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (!candle && !smelt) return;
            Bounds b = BoundsOf(piece.gameObject);
            // Pieces under 5 cm tall have no usable top in their bounds, so they are skipped.
            if (b.size.y < 0.05f) return;
            // The effect goes at the centre of the top face of the renderer bounds: a candle flame
            // 3 cm below it, or a spark fountain 10 cm below it.
            Vector3 top = new Vector3(b.center.x, b.max.y, b.center.z);
            if (candle)
                Amb.Add("CandleYellow", top + Vector3.down * 0.03f, Quaternion.identity, 1.6f, 40f);
            else
                Amb.Add("SparkFountainNormal", top + Vector3.down * 0.10f, Quaternion.identity, 1.5f, 60f, 1);
        }

        /// <summary>
        /// Update calls this just before replacing lotKey[i], with first true while the lot has
        /// never been drawn. That first call only records state, so loading a farm raises no dust.
        /// Later calls puff dust where a building stood. They also puff at the new spot when a
        /// building now exists and either the lot was empty or its position moved more than 1 m
        /// (squared distance above 1). Moving a built lot therefore puffs at both ends.
        /// </summary>
        void FarmLotFx(int i, bool first, string kind)
        {
            bool built = GameData.FarmBuilds.ContainsKey(kind ?? "");
            Vector3 q = LotPos(i);
            q.y = TerrainY(q.x, q.z);
            if (!first)
            {
                float scale = SkillFields.Fit("FX_Dust_Big_01", 9f, 0.2f, 1f);
                bool demolished = (lotAt[i] - q).sqrMagnitude > 1f;
                if (lotBuilt[i]) AmbientFx.Puff("FX_Dust_Big_01", lotAt[i] + Vector3.up * 0.3f, scale, 1.2f, 4f);
                if (built && (!lotBuilt[i] || demolished)) AmbientFx.Puff("FX_Dust_Big_01", q + Vector3.up * 0.3f, scale, 1.2f, 4f);
            }
            // State is stored after the effects, so the next call compares against this pass.
            lotBuilt[i] = built;
            lotAt[i] = q;
        }

        /// <summary>
        /// Plays a one-shot effect for the change from the previous plot key to the new PlotState.
        /// oldKey holds the seed, then '!' when ready and '~' when watered, then '@', the lot kind
        /// and an optional stage suffix, as Update builds it. A null old key (the case right after
        /// RebuildLot resets it) or a null state plays nothing.
        /// </summary>
        void FarmPlotFx(int i, string oldKey, PlotState ps, string kind)
        {
            if (oldKey == null || ps == null) return;
            int at = oldKey.IndexOf('@');
            string head = at >= 0 ? oldKey.Substring(0, at) : oldKey;
            // The text after '@' must equal the current kind exactly. A key from another building,
            // or one carrying a '%' growth-stage suffix, returns without an effect.
            if (at >= 0 && oldKey.Substring(at + 1) != (kind ?? "")) return;
            bool wasReady = head.IndexOf('!') >= 0;
            bool wasWater = head.IndexOf('~') >= 0;
            // Stripping the ready and watered markers leaves the seed name; an empty result means
            // the plot was empty.
            string was = head.TrimEnd('!', '~');
            string now = ps.Seed ?? "";
            Vector3 c = PlotPos(i, kind);
            c.y = TerrainY(c.x, c.z) + 0.15f;
            // Looks up the crop by the new seed, or by the old one when the plot was just emptied,
            // so a harvested animal is still recognised as an animal.
            bool animal = GameData.Crops.TryGetValue(now != "" ? now : was, out CropDef fc) && fc.Animal;
            // Planting: an empty plot that now holds a seed gets a dirt impact and nothing else.
            if (was == "" && now != "") { AmbientFx.Puff("FX_Impact_Dirt_01", c, 1.6f, 0.35f, 2f); return; }
            // Harvest case: the seed is gone, or a ready plot became not ready with the same seed.
            // Example: old key "x!@k" followed by a state with seed x, not ready, under kind k
            // takes this branch. Animals get no leaf puff.
            if (was != "" && (now == "" || (wasReady && !ps.Ready && now == was)))
            {
                if (animal) return;
                AmbientFx.Puff("FX_Leaves_Green_01", c + Vector3.up * 0.5f,
                          SkillFields.Fit("FX_Leaves_Green_01", 2.2f, 0.15f, 1f), 0.7f, 3.5f);
                return;
            }
            // Watering: the same seed, dry before and watered now, gets a shower 2.4 m above the
            // plot.
            if (!wasWater && ps.Watered && now != "" && now == was)
                AmbientFx.Puff("WaterSimpleShower", c + Vector3.up * 2.4f, 1.6f, 1.5f, 2f);
        }

        void FarmReadyFx(Transform plot, PlotState ps, CropDef crop)
        {
            // Only ready plots get a sparkle, placed 1.1 m up for animals and 0.7 m for crops. It
            // is parented to the plot object, so it is destroyed together with plotVisual when the
            // plot is redrawn.
            if (ps == null || !ps.Ready || !plot) return;
            AmbientFx.Tame(SkillFields.Spawn("SparkleGreen",
                plot.position + Vector3.up * (crop != null && crop.Animal ? 1.1f : 0.7f),
                Quaternion.identity, 1.6f, 0f, true, plot));
        }

        /// <summary>
        /// Chimney smoke is parented to the lot root, so destroying lotVisual in RebuildLot removes
        /// it too. Callers may pass a null model, and the smoke then rises from 1.4 m above the lot
        /// centre.
        /// </summary>
        void FarmStoveFx(Transform lot, GameObject model, Vector3 center)
        {
            // a fumaça sai do topo do modelo, ou de uma altura fixa sem ele
            Vector3 at = center + Vector3.up * 1.4f;
            // With a model at least 5 cm tall, the smoke starts at the top centre of its renderer
            // bounds.
            if (model) { Bounds fb = BoundsOf(model); if (fb.size.y > 0.05f) at = new Vector3(fb.center.x, fb.max.y, fb.center.z); }
            GameObject smoke = SkillFields.Spawn("SmokestackBright", at, Quaternion.identity, 0.45f, 0f, true, lot);
            if (smoke) { AmbientFx.Tame(smoke); SkillFields.Warm(smoke, 2.0f); }
        }

        // pontos aleatórios no terreno, filtrados pela altura relativa e pela planura
        List<Vector3> AmbientPoints(Lcg rng, int count, float yMin, float yMax, float margin = 8f, float minFlat = 0f)
        {
            // Rejection sampling inside the playable limits shrunk by margin. A negative margin
            // reaches past the limits; the beach and swamp passes use -14 to land on open water.
            // yMin and yMax are heights relative to BaseY. minFlat rejects points whose Flatness
            // is below it, which keeps them out of flattened areas. The list can come back shorter
            // than count, and empty without a terrain or when the margins leave no area.
            List<Vector3> pts = new List<Vector3>(count);
            if (!Terrain || count <= 0) return pts;
            float xMin = -limXn + margin, xMax = limXp - margin;
            float zMin = -limZn + margin, zMax = limZp - margin;
            if (xMax <= xMin || zMax <= zMin) return pts;
            // At most 40 tries per wanted point, so count 150 allows 6000 tries. Each try draws
            // two rng values, so the caller's later draws depend on how many tries ran.
            int tries = count * 40;
            while (pts.Count < count && tries-- > 0)
            {
                float x = rng.Range(xMin, xMax), z = rng.Range(zMin, zMax);
                float y = TerrainY(x, z);
                float up = y - BaseY;
                if (up < yMin || up > yMax) continue;
                if (minFlat > 0f && Flatness(x, z) < minFlat) continue;
                pts.Add(new Vector3(x, y, z));
            }
            return pts;
        }

        /// <summary>
        /// Point on the terrain at x,z raised by up metres; without a terrain TerrainY returns
        /// BaseY.
        /// </summary>
        Vector3 OnGround(float x, float z, float up = 0f) { return new Vector3(x, TerrainY(x, z) + up, z); }

        // normal do terreno num ponto
        Vector3 NormalAt(float x, float z)
        {
            // Without a terrain the ground is treated as level. World x,z become 0..1 terrain
            // coordinates, clamped so points outside read the edge normal; for a 600 m terrain
            // placed at -300, x = 0 maps to 0.5.
            if (!Terrain) return Vector3.up;
            Vector3 o = Terrain.transform.position, sz = Terrain.terrainData.size;
            return Terrain.terrainData.GetInterpolatedNormal(
                Mathf.Clamp01((x - o.x) / sz.x), Mathf.Clamp01((z - o.z) / sz.z));
        }

        // pontos de interesse da zona, com um raio cada
        List<(float x, float z, float r)> AmbientPois()
        {
            // Interest points for the open-zone effect passes, each with a radius to spread
            // effects around. The radii are larger than those from Pois, and NPCs, rooms and the
            // farm area are left out, because this list places effects rather than terrain limits.
            // The second spawn is listed only when either of its coordinates is non-zero.
            List<(float, float, float)> p = new List<(float, float, float)>();
            p.Add((Def.SpawnX, Def.SpawnZ, 8f));
            if (Def.SpawnX2 != 0 || Def.SpawnZ2 != 0) p.Add((Def.SpawnX2, Def.SpawnZ2, 8f));
            foreach (PortalDef po in Def.Portals) p.Add((po.X, po.Z, 8f));
            foreach (CampDef c in Def.Camps) p.Add((c.X, c.Z, c.R + 4f));
            foreach (CampSite c in Def.Sites) p.Add((c.X, c.Z, c.R + 6f));
            foreach (NodeCluster c in Def.Nodes) p.Add((c.X, c.Z, c.R));
            foreach (ChestSpot c in Def.Chests) p.Add((c.X, c.Z, 6f));
            foreach (FlagDef c in Def.Flags) p.Add((c.X, c.Z, 14f));
            return p;
        }

        /// <summary>
        /// Tries red fireflies first. If that add fails it tries yellow ones, and Tune with
        /// EmberColor runs only when the yellow add succeeds. If neither can be added, nothing is
        /// placed.
        /// </summary>
        void EmberFx(Vector3 pos, float scale, float range)
        {
            AmbientFx a = Amb;
            if (a.Add("FireFliesRed", pos, Quaternion.identity, scale, range, 1))
                return;
            if (!a.Add("FireFliesYellow", pos, Quaternion.identity, scale, range, 1))
                return;
            a.Tune(1f, null, EmberColor, 1f);
        }

        /// <summary>
        /// Builds one lava crack at x,z. Four points along the yaw direction, 4.8 m end to end and
        /// bent sideways, give three segments. Each segment is a dark slab with a narrower glowing
        /// strip 1.2 cm above it. Every segment runs along its own direction, tilts to the terrain
        /// normal at its midpoint and is lifted by lift along that normal, so cracks follow slopes.
        /// All pieces go under crackRoot, which is created under this transform on the first call.
        /// </summary>
        void LavaFx(float x, float z, float yaw, float lift)
        {
            if (!crackRoot)
            {
                crackRoot = new GameObject("Fendas de lava").transform;
                crackRoot.SetParent(transform, false);
            }
            Material glow = Mats.Glow(new Color(1f, 0.34f, 0.06f), 2.6f);
            Material dark = Mats.Lit(new Color(0.07f, 0.05f, 0.05f));
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Horizontal perpendicular of dir: for yaw 0, dir is (0,0,1) and side is (1,0,0).
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            Vector3 c = new Vector3(x, 0f, z);
            // a fenda entorta — assim não parece uma listra reta pintada no chão
            Vector3[] ps =
            {
                c - dir * 2.4f + side * 0.35f, c - dir * 0.8f - side * 0.30f,
                c + dir * 0.8f + side * 0.40f, c + dir * 2.4f - side * 0.25f,
            };
            // Each point takes the terrain height at its own x,z before the segments are built
            // from them.
            for (int i = 0; i < ps.Length; i++) ps[i].y = TerrainY(ps[i].x, ps[i].z);
            for (int i = 0; i + 1 < ps.Length; i++)
            {
                Vector3 seg = ps[i + 1] - ps[i];
                Vector3 m = (ps[i] + ps[i + 1]) * 0.5f;
                Vector3 n = NormalAt(m.x, m.z);
                float len = seg.magnitude;
                // Guards LookRotation against a zero-length direction.
                if (len < 0.1f) continue;
                Quaternion rot = Quaternion.LookRotation(seg, n);
                GameObject rock = Mats.Prim(PrimitiveType.Cube, crackRoot, m + n * lift,
                                            new Vector3(0.95f, 0.04f, len + 0.5f), dark, false);
                rock.name = "Fenda"; rock.transform.rotation = rot;
                SkillFields.Bare(rock);
                // The glow strip alternates width between 0.3 and 0.38 m by segment index, and is
                // 0.3 m shorter than the dark slab under it.
                GameObject go = Mats.Prim(PrimitiveType.Cube, crackRoot, m + n * (lift + 0.012f),
                                          new Vector3(0.3f + 0.08f * (i % 2), 0.05f, len + 0.2f), glow, false);
                go.name = "Lava"; go.transform.rotation = rot;
                SkillFields.Bare(go);
            }
            // The centre effects use the terrain height at x,z plus lift, unlike the slabs, which
            // were offset along the normal.
            c.y = TerrainY(x, z) + lift;
            AmbientFx amb = Amb;
            amb.Add("BubblesSurfaceLava", c + Vector3.up * 0.06f, Quaternion.identity, 2.2f, 60f, 1);
            amb.Add("FloorTrapMolten", c, Quaternion.Euler(0f, yaw, 0f), 2.2f, 60f, 1, 0, 0f, 7f);
        }

        // zonas abertas: cada bioma espalha seus efeitos pelos pontos de interesse e pelo terreno
        void AmbientOpen()
        {
            // Needs a terrain. All randomness comes from one rng seeded with Def.Seed*131+71, the
            // same formula the room and old-dungeon passes use, so a zone gets the same layout on
            // every load as long as the call order is unchanged.
            if (!Terrain) return;
            AmbientFx amb = Amb;
            Biome b = GetBiome();
            Lcg rng = new Lcg(Def.Seed * 131 + 71);
            List<(float x, float z, float r)> pois = AmbientPois();
            Quaternion up = Quaternion.identity;
            // Water effects sit at BaseY-1.52, which is 8 cm above the sea plane BuildTerrain
            // places at BaseY-SeaLevel (1.6).
            float water = BaseY - 1.52f;

            // Random point around px,pz using two rng draws per call, for angle and distance. The
            // distance range is widened to at least 1 m, and the result is clamped 4 m inside the
            // limits. In water biomes, ground below the water level is raised to that level, so
            // effects float on the surface.
            Vector3 Around(float px, float pz, float dMin, float dMax, float lift)
            {
                float ang = rng.Range(0f, 6.283f);
                float dist = rng.Range(dMin, Mathf.Max(dMin + 1f, dMax));
                float ax = Mathf.Clamp(px + Mathf.Sin(ang) * dist, -limXn + 4f, limXp - 4f);
                float az = Mathf.Clamp(pz + Mathf.Cos(ang) * dist, -limZn + 4f, limZp - 4f);
                float gy = TerrainY(ax, az);
                if (b.Water && gy < water) gy = water;
                return new Vector3(ax, gy + lift, az);
            }

            // Searches rings every 4 m from 6 m out to maxDist, twelve directions 30 degrees
            // (0.5236 rad) apart from a random start angle. It returns the first sample whose
            // ground lies 1.72 to 2.8 m below BaseY, which is 0.12 to 1.2 m under the sea plane.
            // With maxDist 90 that is up to 22 rings of 12 samples. Only one rng value is drawn
            // per call, whatever the outcome.
            bool WaterSpot(float px, float pz, float maxDist, out Vector3 spot)
            {
                float start = rng.Range(0f, 6.283f);
                for (float dist = 6f; dist <= maxDist; dist += 4f)
                    for (int k = 0; k < 12; k++)
                    {
                        float ang = start + k * 0.5236f;
                        float sx = px + Mathf.Sin(ang) * dist, sz = pz + Mathf.Cos(ang) * dist;
                        float depth = TerrainY(sx, sz) - BaseY;
                        if (depth <= -1.72f && depth >= -2.8f)
                        {
                            spot = new Vector3(sx, water, sz);
                            return true;
                        }
                    }
                spot = default(Vector3);
                return false;
            }

            // One yaw derived from the seed is shared by every DustWindy effect in the zone, so
            // they all have the same orientation.
            Quaternion spin = Quaternion.Euler(0f, (Def.Seed * 37) % 360, 0f);
            List<Vector3> trees = new List<Vector3>(), statues = new List<Vector3>();
            // Trees and statues are read back from the Decoração root that BuildDecor created.
            // They are matched by object name prefix against the biome's tree group, glow_tree or
            // statue.
            Transform deco = transform.Find("Decoração");
            if (deco) foreach (Transform t in deco)
            {
                string nm = t.name;
                if ((b.Tree != "" && nm.StartsWith(b.Tree, System.StringComparison.OrdinalIgnoreCase))
                 || nm.StartsWith("glow_tree", System.StringComparison.OrdinalIgnoreCase)) trees.Add(t.position);
                else if (nm.StartsWith("statue", System.StringComparison.OrdinalIgnoreCase)) statues.Add(t.position);
            }

            switch (Def.Biome)
            {
                case "forest":
                {
                    // Every third tree (index mod 3 equal to 2) starts without falling leaves; any
                    // tree closer than r+32 m to an interest point is switched back on. Example:
                    // tree 2 lying 30 m from the spawn, whose radius is 8, is within 40 m and
                    // keeps its leaves.
                    bool[] alive = new bool[trees.Count];
                    for (int i = 0; i < trees.Count; i++) alive[i] = i % 3 != 2;
                    foreach ((float x, float z, float r) in pois)
                        for (int i = 0; i < trees.Count; i++)
                        {
                            float dx = trees[i].x - x, dz = trees[i].z - z;
                            if (dx * dx + dz * dz < (r + 32f) * (r + 32f)) alive[i] = true;
                        }
                    for (int i = 0; i < trees.Count; i++)
                    {
                        // The golden angle in radians spreads successive trees' offsets around the
                        // circle. Leaves sit 1.5 m to one side, and fireflies, on even trees only,
                        // sit 4 m to the opposite side.
                        float a = i * 2.399963f; Vector3 t = trees[i];
                        Vector3 d = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                        // Tune with LeafSpread is applied only when the leaf effect was actually
                        // added.
                        if (alive[i] && amb.Add("LeavesFalling", OnGround(t.x + d.x * 1.5f, t.z + d.z * 1.5f, 4.6f), up, 1.5f, 48f, 1))
                            amb.Tune(8f, LeafSpread, null, 1f);
                        if (i % 2 == 0) amb.Add("FireFliesYellow", OnGround(t.x - d.x * 4f, t.z - d.z * 4f, 1.3f), up, 1.4f, 45f, 1, 1);
                    }
                    foreach ((float x, float z, float r) in pois)
                        amb.Add("FireFliesYellow", Around(x, z, 4f, r + 8f, 1.3f), up, 1.4f, 45f, 1, 1);
                    break;
                }
                case "beach":
                {
                    // Two water searches per interest point, each up to 90 m away; a failed search
                    // adds nothing.
                    foreach ((float x, float z, float r) in pois)
                        for (int i = 0; i < 2; i++)
                            if (WaterSpot(x, z, 90f, out Vector3 w)) amb.Add("BubblesSurfaceWater", w, up, 2.4f, 55f, 1);
                    // Up to 150 more bubble spots on ground 1.72 to 2.6 m below BaseY, with margin
                    // -14 reaching 14 m past the limits. Only x and z are kept; the height is
                    // replaced by the water level.
                    foreach (Vector3 p in AmbientPoints(rng, 150, -2.6f, -1.72f, -14f))
                        amb.Add("BubblesSurfaceWater", new Vector3(p.x, water, p.z), up, 2.4f, 55f, 1);
                    break;
                }
                case "swamp":
                {
                    // Around each interest point: two fly swarms, one poison patch near the
                    // ground, and up to two acid bubble spots on real water within 70 m.
                    foreach ((float x, float z, float r) in pois)
                    {
                        for (int i = 0; i < 2; i++) amb.Add("FliesCircling", Around(x, z, 2f, r + 5f, 1.3f), up, 1.6f, 38f, 1);
                        amb.Add("FX_Poison_Green_01", Around(x, z, 5f, r + 9f, 0.1f), up, 1.6f, 42f, 1);
                        // bolha só onde tem água de verdade
                        for (int i = 0; i < 2; i++) if (WaterSpot(x, z, 70f, out Vector3 w)) amb.Add("BubblesSurfaceAcid", w, up, 2.2f, 50f, 1);
                    }
                    foreach (Vector3 p in AmbientPoints(rng, 150, -2.6f, -1.72f, -14f)) amb.Add("BubblesSurfaceAcid", new Vector3(p.x, water, p.z), up, 2.2f, 50f, 1);
                    // Extra flies go on low ground from 1.4 m below to 0.3 m above BaseY. The
                    // poison patches that follow need ground 0.9 to 1.45 m below BaseY with
                    // Flatness at least 0.3.
                    foreach (Vector3 p in AmbientPoints(rng, 60, -1.4f, 0.3f, 8f))
                        amb.Add("FliesCircling", p + Vector3.up * 1.3f, up, 1.6f, 38f, 1);
                    foreach (Vector3 p in AmbientPoints(rng, 40, -1.45f, -0.9f, 8f, 0.3f))
                        amb.Add("FX_Poison_Green_01", p + Vector3.up * 0.1f, up, 1.6f, 42f, 1);
                    break;
                }
                case "ash":
                {
                    // hot counts interest points so cracks go near the first, third, fifth and so
                    // on. Each crack also needs the ground normal's y above 0.93, a slope under
                    // about 22 degrees.
                    int hot = 0;
                    foreach ((float x, float z, float r) in pois)
                    {
                        // Each interest point gets two ember effects, one windy dust with stronger
                        // Tune settings, one dark smoke column 12 to r+18 m away, and possibly a
                        // crack.
                        for (int i = 0; i < 2; i++) EmberFx(Around(x, z, 3f, r + 8f, 1.6f), 1.8f, 55f);
                        if (amb.Add("DustWindy", Around(x, z, 5f, r + 10f, 0.7f), spin, 3f, 55f, 1))
                            amb.Tune(3f, null, null, 2.5f);
                        amb.Add("SmokeRisingDark", Around(x, z, 12f, r + 18f, 0f), up, 2.5f, 85f, 1, 0, 2f, 0f);
                        // no máximo uma fenda a cada dois pontos, e só em chão plano
                        if (hot++ % 2 == 0)
                        {
                            Vector3 cp = Around(x, z, 8f, r + 12f, 0f);
                            if (NormalAt(cp.x, cp.z).y > 0.93f)
                                LavaFx(cp.x, cp.z, rng.Range(0f, 360f), 0.03f);
                        }
                    }
                    // The -60..60 height band admits practically any ground, so these calls
                    // scatter embers, smoke, dust and cracks across the whole zone. Smoke needs
                    // Flatness 0.6 and cracks 0.5, keeping both off flattened paths and clearings.
                    foreach (Vector3 p in AmbientPoints(rng, 90, -60f, 60f, 10f))
                        EmberFx(p + Vector3.up * 1.6f, 1.8f, 55f);
                    foreach (Vector3 p in AmbientPoints(rng, 50, -60f, 60f, 10f, 0.6f))
                        amb.Add("SmokeRisingDark", p, up, 2.5f, 85f, 1, 0, 2f, 0f);
                    foreach (Vector3 p in AmbientPoints(rng, 70, -60f, 60f, 10f))
                        if (amb.Add("DustWindy", p + Vector3.up * 0.7f, spin, 3f, 55f, 1))
                            amb.Tune(3f, null, null, 2.5f);
                    foreach (Vector3 p in AmbientPoints(rng, 40, -60f, 60f, 12f, 0.5f))
                    {
                        // The yaw is drawn for every point, whether or not the slope test then
                        // places a crack, so the rng sequence does not depend on the terrain
                        // normal.
                        float yaw = rng.Range(0f, 360f);
                        if (NormalAt(p.x, p.z).y > 0.93f) LavaFx(p.x, p.z, yaw, 0.03f);
                    }
                    break;
                }
                case "warfield":
                {
                    // fumaça contínua na borda, fogo junto das estátuas, das bandeiras e dos pontos menores
                    float extent = Mathf.Min(Mathf.Min(limXn, limXp), Mathf.Min(limZn, limZp)) - 16f;
                    // The ten smoke columns stand 36 degrees apart on a circle turned by the seed
                    // in degrees. Its radius, extent, is the smallest limit minus 16 m, so the
                    // circle stays inside every edge; with all limits at 288 the radius is 272 m.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = (i * 36f + Def.Seed) * Mathf.Deg2Rad;
                        amb.Add("FX_Smoke_Black_Large_01", OnGround(Mathf.Sin(a) * extent, Mathf.Cos(a) * extent),
                            up, 1f, 220f, 1);
                    }
                    // Each statue gets one oil fire 1.8 m away, its direction turned by the golden
                    // angle in radians per statue index.
                    for (int i = 0; i < statues.Count; i++)
                    {
                        float a = i * 2.399963f;
                        amb.Add("OilFireRed", OnGround(statues[i].x + Mathf.Sin(a) * 1.8f,
                                                     statues[i].z + Mathf.Cos(a) * 1.8f), up, 2.2f, 80f, 1);
                    }
                    // Three fires 120 degrees apart on a 17 m circle around each flag. The start
                    // angle mixes the seed and the flag's z, so neighbouring flags do not share
                    // one pattern.
                    foreach (FlagDef f in Def.Flags)
                        for (int i = 0; i < 3; i++)
                        {
                            float a = (i * 120f + Def.Seed * 7 + f.Z) * Mathf.Deg2Rad;
                            amb.Add("OilFireRed", OnGround(f.X + Mathf.Sin(a) * 17f, f.Z + Mathf.Cos(a) * 17f), up, 2.2f, 80f, 1);
                        }
                    // Only interest points with radius under 14 m get two fires 10 to 18 m away;
                    // flags are listed with radius 14, so they only get their ring.
                    foreach ((float x, float z, float r) in pois)
                        if (r < 14f) for (int i = 0; i < 2; i++)
                            amb.Add("OilFireRed", Around(x, z, 10f, 18f, 0f), up, 2.2f, 80f, 1);
                    break;
                }
                case "island":
                {
                    // The island adds three firefly groups 5 to 14 m from the spawn, plus up to 14
                    // more on ground from 1 m below to 8 m above BaseY.
                    for (int i = 0; i < 3; i++) amb.Add("FireFliesYellow", Around(Def.SpawnX, Def.SpawnZ, 5f, 14f, 1.3f), up, 1.4f, 45f, 1, 1);
                    foreach (Vector3 p in AmbientPoints(rng, 14, -1f, 8f, 6f))
                        amb.Add("FireFliesYellow", p + Vector3.up * 1.3f, up, 1.4f, 45f, 1, 1);
                    break;
                }
            }
        }

        // masmorra por cômodos: cada efeito só olha o cômodo onde caiu
        void AmbientRooms()
        {
            // The dungeon theme comes from the template and defaults to polygon when there is
            // none. Effects use the room rectangles and the flat floor height BaseY directly. The
            // rng is seeded like the other passes, so placement repeats per zone.
            DungeonTpl tp = GameData.DungeonTplOf(Def);
            string th = tp != null ? tp.Theme : "polygon";
            AmbientFx amb = Amb;
            Lcg rng = new Lcg(Def.Seed * 131 + 71);
            Quaternion up = Quaternion.identity;
            float y = BaseY;
            // nth counts only rooms that are neither halls nor the entry, so the every-second and
            // every-third choices below refer to those chambers.
            int nth = 0;
            foreach (RoomDef r in Def.Rooms)
            {
                float w = r.X1 - r.X0, d = r.Z1 - r.Z0;
                bool hall = r.Kind == "hall", entry = r.Kind == "entry";
                // Ceiling heights match RoofOf in BuildRoomDungeon: 5 m for halls, 15 for boss
                // rooms, 10 otherwise.
                float roof = hall ? 5f : (r.Kind == "boss" ? 15f : 10f);
                // Random points keep a margin from the walls of 30% of the smaller side, at most
                // 3.5 m; a 10 by 20 m room uses 3 m.
                float mx = Mathf.Min(3.5f, Mathf.Min(w, d) * 0.3f);
                Vector3 Inside() { return new Vector3(rng.Range(r.X0 + mx, r.X1 - mx), y, rng.Range(r.Z0 + mx, r.Z1 - mx)); }
                if (!hall && !entry) nth++;
                // Dwarf theme: pebbles fall from 0.4 m under the ceiling in halls and in every
                // second chamber. Every non-hall room gets two dust-light effects at opposite
                // corners, 2.4 m in from the walls and 2.8 m up.
                if (th == "dwarf")
                {
                    // pedrinhas caem rente ao telhado
                    if (hall || nth % 2 == 0)
                        amb.Add("FallingPebbles", Inside() + Vector3.up * (roof - 0.4f), up, 1.5f, 45f,
                                1, 0, 0f, 9f);
                    if (!hall) foreach (int s in new[] { -1, 1 })
                        amb.Add("DustLightSource", new Vector3(r.Cx + s * (w / 2f - 2.4f), y + 2.8f, r.Cz + s * (d / 2f - 2.4f)),
                                up, 3f, 38f, 1);
                    continue;
                }
                // Realms theme: an ember effect at the centre of each non-hall room, sized from
                // the smaller side. A 10 m side gives 10*0.5/2.3, about 2.17, inside the 1.6..3
                // clamp. Every chamber also gets two lava cracks at random points.
                if (th == "realms")
                {
                    if (!hall) EmberFx(new Vector3(r.Cx, y + 1.8f, r.Cz),
                                       Mathf.Clamp(Mathf.Min(w, d) * 0.5f / 2.3f, 1.6f, 3f), 60f);
                    if (!hall && !entry) for (int fi = 0; fi < 2; fi++)
                    {
                        Vector3 at = Inside();
                        LavaFx(at.x, at.z, rng.Range(0f, 360f), 0.07f);
                    }
                    continue;
                }
                // Other themes place a ghost stream in chambers 1, 4, 7 and so on.
                if (!hall && !entry && nth % 3 == 1)
                    amb.Add("GhostStream", Inside(), Quaternion.Euler(0f, rng.Range(0f, 360f), 0f), 1f, 55f, 1);
            }
        }

        // masmorra antiga: efeitos em volta de cada acampamento de monstros
        void AmbientOldDungeon()
        {
            // Walks the monster camps in order. The angle is drawn for every camp, so the random
            // sequence does not depend on the biome. The ring point lies 3 m outside the camp
            // radius.
            AmbientFx amb = Amb;
            Lcg rng = new Lcg(Def.Seed * 131 + 71);
            int n = 0;
            foreach (CampDef c in Def.Camps)
            {
                n++;
                float a = rng.Range(0f, 6.283f);
                float d = c.R + 3f;
                Vector3 on = OnGround(c.X + Mathf.Sin(a) * d, c.Z + Mathf.Cos(a) * d);
                // Crypts get a ghost stream at odd-numbered camps. Fortresses get embers over each
                // camp centre and a lava crack at even-numbered camps. Other biomes place nothing.
                if (Def.Biome == "crypt")
                {
                    if (n % 2 == 1)
                        amb.Add("GhostStream", on, Quaternion.Euler(0f, rng.Range(0f, 360f), 0f), 1f, 55f, 1);
                }
                else if (Def.Biome == "fortress")
                {
                    EmberFx(OnGround(c.X, c.Z, 1.8f), 2f, 60f);
                    if (n % 2 == 0) LavaFx(on.x, on.z, rng.Range(0f, 360f), 0.03f);
                }
            }
        }

        /// <summary>
        /// Orders transforms by x, then z, then y. This gives a sort independent of
        /// FindObjectsByType's unordered result, so the index-based choices in AmbientCity pick the
        /// same objects on every load.
        /// </summary>
        static int ByPlace(Transform a, Transform b)
        {
            Vector3 pa = a.position, pb = b.position;
            int c = pa.x.CompareTo(pb.x);
            if (c == 0) c = pa.z.CompareTo(pb.z);
            if (c == 0) c = pa.y.CompareTo(pb.y);
            return c;
        }

        /// <summary>
        /// Top centre of a bounds, raised by up.
        /// </summary>
        static Vector3 TopOf(Bounds b, float up = 0f)
        {
            return new Vector3(b.center.x, b.max.y + up, b.center.z);
        }

        /// <summary>
        /// Decorates a city scene built from prefabs. Every transform in the loaded scenes whose
        /// name starts with one of the keys is put in that key's group, the groups are sorted, and
        /// each group gets its own effect. The elven and other key lists differ, so a group index
        /// means different things in the two branches.
        /// </summary>
        void AmbientCity()
        {
            // Renderer bounds of a transform, or a zero-size box at its position when it has no
            // renderers.
            Bounds Box(Transform t)
            {
                Bounds b = BoundsOf(t.gameObject);
                return b.size.sqrMagnitude < 0.0001f ? new Bounds(t.position, Vector3.zero) : b;
            }
            AmbientFx amb = Amb;

            bool elven = Def.Biome == "elven";
            Quaternion upright = Quaternion.identity;
            string[] keys = elven
            ? new[] { "SM_Env_Tree_0", "SM_Prop_Flowerbed", "SM_Env_Flowers_", "FX_Candle_Flame" }
            : new[] { "SM_Prop_Chimney", "SM_Prop_BottleTorch", "SM_Prop_Campfire_0",
                      "SM_Item_Bottle_Candle", "SM_Prop_FishRack", "SM_Prop_Fishing_Crate" };

            List<Transform>[] group = new List<Transform>[keys.Length];
            for (int i = 0; i < group.Length; i++) group[i] = new List<Transform>();
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                string nm = t.name;
                // Cheap prefilter: the shortest key has 13 characters and every key starts with SM
                // or FX, so shorter names or other prefixes cannot match.
                if (nm.Length < 12) continue;
                if (!(nm[0] == 'S' && nm[1] == 'M') && !(nm[0] == 'F' && nm[1] == 'X')) continue;
                for (int i = 0; i < keys.Length; i++)
                {
                    if (!nm.StartsWith(keys[i], System.StringComparison.OrdinalIgnoreCase)) continue;
                    // A child whose parent already matches the same key is counted once through
                    // that parent, so it is skipped without testing the remaining keys.
                    if (t.parent && t.parent.name.StartsWith(keys[i], System.StringComparison.OrdinalIgnoreCase)) break;
                    group[i].Add(t);
                    break;
                }
            }
            // ordem estável, independente da ordem da cena
            foreach (List<Transform> g in group) g.Sort(ByPlace);

            if (elven)
            {
                // Trees under 2 m tall are skipped. Of the rest, only indices that are odd and not
                // multiples of 5 (1, 3, 7, 9, 11, 13, 17…) get falling blossom. It is placed at
                // 60% of the tree's height, but no more than 5 m above its base.
                for (int i = 0; i < group[0].Count; i++)
                {
                    Bounds bo = Box(group[0][i]);
                    if (bo.size.y < 2f) continue;
                    if (i % 5 == 0 || i % 2 == 0) continue;
                    if (amb.Add("FX_Leaves_Blossom_01",
                            new Vector3(bo.center.x, bo.min.y + Mathf.Min(bo.size.y * 0.6f, 5f), bo.center.z),
                            upright, 1.3f, 48f, 1))
                        amb.Tune(3f, null, null, 1f);
                }
                // Each flowerbed gets fairies 0.7 m above its top.
                foreach (Transform t in group[1]) amb.Add("FairiesGreen", TopOf(Box(t), 0.7f), upright, 1.6f, 42f, 1);
                // Flowers are thinned to roughly 110 effects by taking every stride-th one. 250
                // flowers give stride 2 and 125 effects; fewer than 220 give stride 1.
                int stride = Mathf.Max(1, group[2].Count / 110);
                for (int i = 0; i < group[2].Count; i += stride)
                    amb.Add("FireFliesYellow", Box(group[2][i]).center + Vector3.up * 0.9f,
                            upright, 1.3f, 45f, 1, 1);
                // Only when the CandleYellow prefab exists, each candle-flame object is replaced.
                // The ambient candle goes at its position, scaled from its absolute world y scale
                // clamped to 0.7..2.5. The original object is destroyed only when that add
                // succeeded.
                if (FxLib.Prefab("CandleYellow"))
                    foreach (Transform t in group[3])
                        if (amb.Add("CandleYellow", t.position, upright,
                                        Mathf.Clamp(Mathf.Abs(t.lossyScale.y), 0.7f, 2.5f), 34f))
                            Destroy(t.gameObject);
            }
            else
            {
                // Chimney smoke sits 5 cm below the chimney top, scaled by 0.75 times its wider
                // horizontal half-size. Half-extents of 0.8 m give 0.6, inside the 0.35..0.9
                // clamp.
                foreach (Transform t in group[0])
                {
                    Bounds bo = Box(t);
                    amb.Add("SmokestackDark", TopOf(bo, -0.05f), upright,
                            Mathf.Clamp(Mathf.Max(bo.extents.x, bo.extents.z) * 0.75f, 0.35f, 0.9f),
                            85f, 1, 0, 2f, 0f);
                }
                // Bottle torches get a flame 3 cm below their top, scaled by 1.5 times their
                // height within 0.5..1.4. Campfires get a larger flame at mid-height, bottle
                // candles a candle flame, and fish racks and crates flies above their tops.
                foreach (Transform t in group[1])
                {
                    Bounds bo = Box(t);
                    amb.Add("TorchYellow", TopOf(bo, -0.03f), upright, Mathf.Clamp(bo.size.y * 1.5f, 0.5f, 1.4f), 50f);
                }
                foreach (Transform t in group[2])
                {
                    Bounds bo = Box(t);
                    amb.Add("TorchYellow", new Vector3(bo.center.x, bo.min.y + bo.size.y * 0.5f, bo.center.z),
                            upright, 2.2f, 60f);
                }
                foreach (Transform t in group[3]) amb.Add("CandleYellow", TopOf(Box(t), -0.02f), upright, 1.2f, 30f);
                foreach (Transform t in group[4]) amb.Add("FliesCircling", TopOf(Box(t), 0.3f), upright, 1.5f, 35f, 1);
                foreach (Transform t in group[5]) amb.Add("FliesCircling", TopOf(Box(t), 0.6f), upright, 1.5f, 35f, 1);
            }
        }

        // cidade élfica: pétalas, fadas e vaga-lumes em volta do spawn, dos portais e dos NPCs
        void AmbientCityPois()
        {
            // Only the elven city gets these. The seed adds 977 instead of 71, so the random
            // pattern differs from the open-zone passes. Each spawn, portal and NPC point gets
            // blossom, fairies and fireflies around it.
            if (Def.Biome != "elven") return;
            AmbientFx amb = Amb;
            Lcg rng = new Lcg(Def.Seed * 131 + 977); // semente própria
            Vector3 Around(Vector3 at, float dMin, float dMax, float up)
            {
                float a = rng.Range(0f, 6.283f);
                float d = rng.Range(dMin, dMax);
                float x = at.x + Mathf.Sin(a) * d, z = at.z + Mathf.Cos(a) * d;
                // Casts from 3 m above the anchor. Any result more than 3 m from the anchor height
                // is replaced by the anchor height, including the fallback GroundY returns on a
                // miss.
                float gy = GroundY(x, z, at.y + 3f);
                if (Mathf.Abs(gy - at.y) > 3f) gy = at.y;
                return new Vector3(x, gy + up, z);
            }
            Quaternion upright = Quaternion.identity;
            List<Vector3> points = new List<Vector3>();
            // The spawn uses PlaceY, which in a city casts down from 3 m above the stored spawn
            // height.
            points.Add(new Vector3(Def.SpawnX, PlaceY(Def.SpawnX, Def.SpawnZ, Def.SpawnY), Def.SpawnZ));
            foreach (Interact it in Interacts)
            {
                // AddPortal and AddNpc stored their interact positions 1.6 m and 2.1 m above the
                // foot; subtracting the same offsets recovers the standing point.
                if (it.Kind == "portal") points.Add(it.Pos - Vector3.up * 1.6f);
                else if (it.Kind == "npc") points.Add(it.Pos - Vector3.up * 2.1f);
            }
            foreach (Vector3 p in points)
            {
                if (amb.Add("FX_Leaves_Blossom_01", Around(p, 3f, 7f, 4.5f), upright, 1.3f, 48f, 1))
                    amb.Tune(3f, null, null, 1f);
                amb.Add("FairiesGreen", Around(p, 2.5f, 6f, 1.6f), upright, 1.6f, 42f, 1);
                amb.Add("FireFliesYellow", Around(p, 3f, 8f, 1.2f), upright, 1.3f, 45f, 1, 1);
            }
        }

        // ---------------- coliseu: arena fechada a partir do mapa do pacote castle ----------------

        Transform ArenaPiece(Transform root, string key, Vector3 at, float yaw,
                             float len, float height, bool uniform = false)
        {
            // Places an art piece and returns its scale node, or null when the key does not spawn,
            // so callers can fall back to primitives. The model is spawned at the origin and
            // stripped of colliders and lights. A pivot at the foot centre of its bounds holds it,
            // inside a separate scale node under root.
            GameObject go = Art.Spawn(key, Vector3.zero, Quaternion.identity, null, true);
            if (!go) return null;
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (Light l in go.GetComponentsInChildren<Light>()) Destroy(l);
            Bounds lb = BoundsOf(go);
            // The model counts as lying along z only when a length is requested and its z size
            // exceeds its x size by more than 15%; the pivot then turns it 90 degrees so scaling x
            // on the outer node stretches its length.
            bool long0z = len > 0f && lb.size.z > lb.size.x * 1.15f;
            // pivô no pé do modelo, dentro de um nó de escala separado
            Transform piv = new GameObject(key).transform;
            piv.position = new Vector3(lb.center.x, lb.min.y, lb.center.z);
            go.transform.SetParent(piv, true);
            Transform sca = new GameObject(key).transform;
            sca.SetParent(root, false);
            piv.SetParent(sca, false);
            piv.localPosition = Vector3.zero;
            piv.localRotation = Quaternion.Euler(0f, long0z ? 90 : 0, 0f);
            float rendLen = long0z ? lb.size.z : lb.size.x;
            float h0 = Mathf.Max(0.01f, lb.size.y);
            // uniform scales all axes by height over the model height. Otherwise x is stretched to
            // len and y to height, each left at 1 when not requested, and z is untouched. Example:
            // a 4 by 3 by 1 m wall with len 9 and height 7 gets x 2.25 and y about 2.33.
            sca.localScale = uniform
                           ? Vector3.one * (height / h0)
                           : new Vector3(len > 0f && rendLen > 0.01f ? len / rendLen : 1f,
                                         height > 0f ? height / h0 : 1f, 1f);
            // Position and yaw are applied to the scale node last, in world space, so at is the
            // foot of the piece.
            sca.position = at;
            sca.rotation = Quaternion.Euler(0f, yaw, 0f);
            return sca;
        }

        /// <summary>
        /// Builds the circular arena around the origin from ArenaMap and Rules: sand floor, wall
        /// ring with gates, corner towers, outer stands, pillars, low walls, two team bases and
        /// three capture points. The base and ring renderers and capture lights are stored on the
        /// ArenaStones component.
        /// </summary>
        void BuildArena()
        {
            Transform root = new GameObject("Coliseu").transform;
            root.SetParent(transform, false);
            float y = BaseY;
            // apaga o Limite do terreno antes de montar a muralha
            foreach (Transform t in transform)
                if (t.name == "Limite") Destroy(t.gameObject);

            Material stone = Mats.Lit(new Color(0.55f, 0.52f, 0.48f));
            Material dark = Mats.Lit(new Color(0.34f, 0.31f, 0.29f));
            Material light = Mats.Lit(new Color(0.78f, 0.68f, 0.5f));

            // piso de areia + centro escuro
            Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(0, y + 0.01f, 0), new Vector3(77.2f, 0.01f, 77.2f), light);
            Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(0, y + 0.02f, 0), new Vector3(2.4f, 0.02f, 2.4f), dark);

            // 28 wall modules on a 38.6 m circle. Each arc is 2*pi*38.6/28, about 8.66 m, and
            // every module is stretched 0.35 m longer so neighbours overlap at the joints.
            float R = ArenaWallR;
            float seg = 2 * Mathf.PI * R / ArenaWallSegs;
            for (int i = 0; i < ArenaWallSegs; i++)
            {
                float a = (i + 0.5f) * 360f / ArenaWallSegs;
                float ar = a * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(ar) * R, y, Mathf.Cos(ar) * R);
                // A module is a gate when its centre lies within half a module (6.43 degrees) plus
                // 0.1 of angle 90 (+x) or 270 (-x). Centres fall at 83.57 and 96.43 and at 263.57
                // and 276.43, so two modules on each side qualify. They use castle_gate when that
                // art exists.
                bool gate = Mathf.Abs(Mathf.DeltaAngle(a, 90)) < 180f / ArenaWallSegs + 0.1f
                         || Mathf.Abs(Mathf.DeltaAngle(a, 270)) < 180f / ArenaWallSegs + 0.1f;
                if (!ArenaPiece(root, gate && Art.Has("castle_gate") ? "castle_gate" : "castle_wall",
                                at, a, seg + 0.35f, ArenaWallH)) // folga de junta entre módulos
                    Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * ArenaWallH / 2f, new Vector3(seg + 0.35f, ArenaWallH, 1.4f), stone).transform.rotation = Quaternion.Euler(0, a, 0);
                // Each module gets its own invisible box collider, 12 m tall, whether the art or
                // the fallback cube was used.
                BoxCollider wc = new GameObject("Muralha").AddComponent<BoxCollider>();
                wc.transform.SetParent(root, false);
                wc.transform.position = at + Vector3.up * 6;
                wc.transform.rotation = Quaternion.Euler(0, a, 0);
                wc.size = new Vector3(seg + 0.6f, 12, 1.6f);

                // Non-gate modules with even index carry a banner 0.85 m inward and 4.4 m up, plus
                // a rod above it. The banner is red on every fourth module and green otherwise.
                if (!gate && i % 2 == 0)
                {
                    Vector3 dir = -at.normalized;
                    Vector3 bp = at + dir * 0.85f + Vector3.up * 4.4f;
                    Mats.Prim(PrimitiveType.Cube, root, bp, new Vector3(1.5f, 3.2f, 0.06f), Mats.Lit(i % 4 == 0 ? new Color(0.77f, 0.26f, 0.22f) : new Color(0.31f, 0.7f, 0.43f))).transform.rotation = Quaternion.Euler(0, a, 0);
                    Mats.Prim(PrimitiveType.Cube, root, bp + Vector3.up * 1.7f, new Vector3(1.8f, 0.12f, 0.12f), dark).transform.rotation = Quaternion.Euler(0, a, 0);
                }
            }

            // torres dos cantos
            foreach (float ang in new[] { 45f, 135f, 225f, 315f })
            {
                // Towers stand at the four diagonals on a 39.8 m radius, just outside the wall
                // circle. Each gets a flame 2.6 m inward and 8.5 m up and a warm point light next
                // to it.
                float ar = ang * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(ar) * 39.8f, y, Mathf.Cos(ar) * 39.8f);
                if (!ArenaPiece(root, "castle_tower_m", at, ang, 0f, 12f, true))
                    Mats.Prim(PrimitiveType.Cylinder, root, at + Vector3.up * 6, new Vector3(4.5f, 6, 4.5f), stone);
                FlameFx(at - at.normalized * 2.6f + Vector3.up * 8.5f, root, 1.6f);
                Light l = new GameObject("Tocha").AddComponent<Light>();
                l.transform.SetParent(root, false);
                l.transform.position = at - at.normalized * 3f + Vector3.up * 8;
                l.color = new Color(1f, 0.7f, 0.4f); l.range = 26; l.intensity = 1.6f; l.shadows = LightShadows.None;
            }

            // arquibancada: 3 degraus em anel por fora da muralha
            for (int i = 0; i < 3; i++)
            {
                // Three stand rings outside the wall at 41.8, 44.4 and 47 m, 2.2, 4.6 and 7 m
                // tall. Each ring has 36 blocks of 10 degrees and alternates stone and dark
                // material.
                float radius = 41.8f + i * 2.6f;
                float step = 2.2f + i * 2.4f;
                Material mat = (i % 2 == 0) ? stone : dark;
                float circ = Mathf.PI * 2 * radius, segLen = circ / 36f;
                for (int k = 0; k < 36; k++)
                {
                    float ang = (k + 0.5f) * 10f;
                    float ar = ang * Mathf.Deg2Rad;
                    Mats.Prim(PrimitiveType.Cube, root,
                              new Vector3(Mathf.Sin(ar) * radius, y + step / 2, Mathf.Cos(ar) * radius),
                              new Vector3(segLen + 0.3f, step, 2.7f), mat).transform.rotation = Quaternion.Euler(0, ang, 0);
                }
            }

            // pilares (ArenaMap.Pillars: pares x,z)
            for (int i = 0; i + 1 < ArenaMap.Pillars.Length; i += 2)
            {
                // ArenaMap.Pillars holds flat x,z pairs. Since i steps by 2, yaw 45*i gives 0, 90,
                // 180 and so on per pillar. Each pillar is fitted to 3 by 3 m and 6.5 m tall, with
                // a dark base disc and its own capsule collider.
                Vector3 at = new Vector3(ArenaMap.Pillars[i], y, ArenaMap.Pillars[i + 1]);
                float d = 3f;
                if (!Piece(root, "castle_battlement_pillar", at, 45 * i, d, d, false, 6.5f))
                    Mats.Prim(PrimitiveType.Cylinder, root, at + Vector3.up * 3.25f, new Vector3(d, 3.25f, d), stone);
                Mats.Prim(PrimitiveType.Cylinder, root, at + Vector3.up * 0.15f, new Vector3(d + 0.7f, 0.15f, d + 0.7f), dark);
                CapsuleCollider pc = new GameObject("Pilar").AddComponent<CapsuleCollider>();
                pc.transform.SetParent(root, false);
                pc.transform.position = at + Vector3.up * 4;
                pc.radius = 1.5f; pc.height = 8f;
            }

            // muretas (ArenaMap.Walls: trios x,z,alongX)
            for (int i = 0; i + 2 < ArenaMap.Walls.Length; i += 3)
            {
                // ArenaMap.Walls holds x, z and an orientation value per wall. A positive third
                // value turns the 6 m ruin 90 degrees, and the box collider follows the same yaw.
                Vector3 at = new Vector3(ArenaMap.Walls[i], y, ArenaMap.Walls[i + 1]);
                float yaw = ArenaMap.Walls[i + 2] > 0 ? 90 : 0;
                if (!ArenaPiece(root, "castle_ruin", at, yaw, 6f, 2.2f, false))
                    Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * 1.1f, new Vector3(6f, 2.2f, 1.2f), stone).transform.rotation = Quaternion.Euler(0, yaw, 0);
                BoxCollider mc = new GameObject("Mureta").AddComponent<BoxCollider>();
                mc.transform.SetParent(root, false);
                mc.transform.position = at + Vector3.up * 1.2f;
                mc.transform.rotation = Quaternion.Euler(0, yaw, 0);
                mc.size = new Vector3(6.0f, 2.4f, 1.5f);
            }

            // bases dos dois times, com anel de pedras e duas tochas cada
            ArenaStones stones = root.gameObject.AddComponent<ArenaStones>();
            // Team 1 fills index 0 of the ArenaStones arrays and team 2 fills index 1. The base
            // disc is a translucent cylinder of diameter 2*ArenaBaseRange, ringed by twelve stones
            // 30 degrees apart at exactly that range.
            for (int team = 1; team <= 2; team++)
            {
                Vector3 pbase = new Vector3(ArenaMap.BaseXOf(team), y, 0);
                stones.Bases[team - 1] = Mats.Prim(PrimitiveType.Cylinder, root, pbase + Vector3.up * 0.04f,
                    new Vector3(2 * Rules.ArenaBaseRange, 0.02f, 2 * Rules.ArenaBaseRange), Mats.Transparent(new Color(1f, 1f, 1f, 0.18f))).GetComponent<Renderer>();
                for (int k = 0; k < 12; k++)
                {
                    float ao = k * 30f * Mathf.Deg2Rad;
                    Vector3 rp = pbase + new Vector3(Mathf.Sin(ao), 0, Mathf.Cos(ao)) * Rules.ArenaBaseRange;
                    Mats.Prim(PrimitiveType.Cube, root, rp + Vector3.up * 0.35f,
                              new Vector3(0.5f, 0.7f, 0.5f), dark);
                }
                // -Sign(pbase.x) puts both torches 3 m from the base on the side facing the arena
                // centre, 5 m to either side in z. The dark cylinders below them are the torch
                // posts.
                FlameFx(pbase + new Vector3(-Mathf.Sign(pbase.x) * 3f, 2.2f, 5f), root, 1.4f);
                FlameFx(pbase + new Vector3(-Mathf.Sign(pbase.x) * 3f, 2.2f, -5f), root, 1.4f);
                Mats.Prim(PrimitiveType.Cylinder, root, pbase + new Vector3(-Mathf.Sign(pbase.x) * 3f, 1f, 5f), new Vector3(0.6f, 1.0f, 0.6f), dark);
                Mats.Prim(PrimitiveType.Cylinder, root, pbase + new Vector3(-Mathf.Sign(pbase.x) * 3f, 1f, -5f), new Vector3(0.6f, 1.0f, 0.6f), dark);
            }

            // pontos de captura: anel, três cristais e uma luz cada
            List<string> crystals = Art.Group("arena_crystal");
            // Capture points lie on the z axis at 22, 0 and -22 m for k = 0, 1, 2, and their rings
            // and lights are stored at the same index.
            for (int k = 0; k < 3; k++)
            {
                Vector3 at = new Vector3(0, y, (1 - k) * 22f);
                stones.Rings[k] = Mats.Prim(PrimitiveType.Cylinder, root, at + Vector3.up * 0.05f,
                    new Vector3(2 * Rules.ArenaCaptureRange, 0.02f, 2 * Rules.ArenaCaptureRange), Mats.Transparent(new Color(1f, 1f, 1f, 0.20f))).GetComponent<Renderer>();
                for (int j = 0; j < 3; j++)
                {
                    float ao = (j * 120f + k * 40f) * Mathf.Deg2Rad;
                    Vector3 cv = at + new Vector3(Mathf.Sin(ao), 0, Mathf.Cos(ao)) * 2.2f;
                    // Crystals cycle through the arena_crystal group, three per point at
                    // 120-degree steps, offset 40 degrees per point, with heights 1.6, 2.1 and 2.6
                    // m. An empty group or failed spawn falls back to a tilted glowing cube.
                    if (!(crystals.Count > 0 && ArenaPiece(root, crystals[(k * 3 + j) % crystals.Count], cv, j * 77f + k * 31f, 0f, 1.6f + 0.5f * j, true)))
                        Mats.Prim(PrimitiveType.Cube, root, cv + Vector3.up * 0.9f, new Vector3(0.6f, 1.8f, 0.6f), Mats.Glow(new Color(0.55f, 0.85f, 1f), 1.6f)).transform.rotation = Quaternion.Euler(12, j * 77f, 8);
                }
                Light g = new GameObject("Brilho da pedra").AddComponent<Light>();
                g.transform.SetParent(root, false);
                g.transform.position = at + Vector3.up * 2.5f;
                g.range = 12; g.intensity = 1.2f; g.shadows = LightShadows.None; g.color = Color.white;
                stones.Lights[k] = g;
            }
        }

        // ---------------- acampamentos com os assets do pacote ----------------

        bool InSite(float x, float z, float pad)
        {
            // True when x,z lies within a camp site's radius plus 3 m plus pad. Scatter uses pad
            // 3, keeping decoration at least 6 m outside every site. Without a Def the answer is
            // false.
            if (Def == null) return false;
            foreach (CampSite s in Def.Sites)
            {
                float dx = x - s.X, dz = z - s.Z;
                float r = s.R + 3f + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// Each site is built inside its own try/catch, so an exception in one camp is logged and
        /// the remaining camps are still built.
        /// </summary>
        void BuildCamps(Transform parent)
        {
            foreach (CampSite s in Def.Sites)
            {
                try { BuildCamp(parent, s); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Returns the key itself when that exact art exists, otherwise a random member of the
        /// group with that name, or null when neither exists. An rng value is drawn only in the
        /// group case, so the available art shifts the rest of the camp's random sequence.
        /// </summary>
        static string CampKey(string key, Lcg rng)
        {
            if (Art.Has(key)) return key;
            List<string> group = Art.Group(key);
            if (group.Count <= 0) return null;
            return group[rng.Int(0, group.Count)];
        }

        GameObject CampPiece(Transform root, string key, Lcg rng, Vector3 pos, float yaw, float scale = 1f)
        {
            string k = CampKey(key, rng);
            if (k == null) return null;
            GameObject go = Art.Spawn(k, pos, Quaternion.Euler(0f, yaw, 0f), root, false);
            if (!go) return null;
            go.transform.localScale *= scale;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            return go;
        }

        /// <summary>
        /// Larger horizontal half-size of the combined non-particle renderer bounds, or 1 when
        /// there is no such renderer.
        /// </summary>
        static float HalfWidth(GameObject go)
        {
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any ? Mathf.Max(b.extents.x, b.extents.z) : 1f;
        }

        /// <summary>
        /// Builds one orc or goblin camp around site s: a palisade ring open at the gate, spikes
        /// outside it, tents, fire, banner, crates and towers. Angles are measured from the site's
        /// Yaw, so the gate is at relative angle 0. The rng is seeded from the site id's hash code.
        /// </summary>
        void BuildCamp(Transform parent, CampSite s)
        {
            // Point at relative angle ang (degrees added to the site yaw) and distance bx from the
            // site centre, set on the terrain.
            Vector3 Pt(float ang, float bx)
            {
                float ar = (s.Yaw + ang) * Mathf.Deg2Rad;
                float lx = s.X + Mathf.Sin(ar) * bx, lz = s.Z + Mathf.Cos(ar) * bx;
                return new Vector3(lx, TerrainY(lx, lz), lz);
            }
            Transform root = new GameObject("Acampamento " + s.Id).transform;
            root.SetParent(parent, false);
            Lcg rng = new Lcg(s.Id.GetHashCode());
            // Any theme other than goblin counts as orc; orcfort is the fortified variant.
            bool orc = s.Theme != "goblin";
            bool fort = s.Theme == "orcfort";
            float pr = s.R + 2.5f;      // raio da paliçada
            float gap = 16f;    // graus arrancados para o portão
            Material wood = Mats.Lit(orc ? new Color(0.28f, 0.2f, 0.14f) : new Color(0.36f, 0.27f, 0.17f));
            Material cloth = Mats.Lit(orc ? new Color(0.45f, 0.12f, 0.08f) : new Color(0.38f, 0.42f, 0.18f));

            // A probe palisade is spawned once to measure the art's width and then destroyed.
            // Segments use 95% of that width, clamped to 1.2..8 m, or 0.55 m when no palisade art
            // exists.
            GameObject probe = CampPiece(root, "camp_palisade", rng, Pt(0f, pr), 0f);
            float seg = probe ? Mathf.Clamp(HalfWidth(probe) * 2f * 0.95f, 1.2f, 8f) : 0.55f;
            if (probe) Destroy(probe);
            // Degrees per segment on the palisade circle. Example: site radius 12 gives pr 14.5,
            // and a 3 m palisade gives seg 2.85, about 11.3 degrees. The loop runs from gap plus
            // half a segment to 360 minus that, leaving a 32-degree opening centred on angle 0.
            float ang60 = seg / pr * Mathf.Rad2Deg;
            for (float a = gap + ang60 / 2f; a < 360f - gap - ang60 / 2f + 0.01f; a += ang60)
            {
                Vector3 pos = Pt(a, pr);
                // Each palisade piece is turned along the ring (yaw plus 90). When art is missing,
                // a tilted stake of random height 2.2..2.9 m stands in its place, without
                // colliders.
                if (CampPiece(root, "camp_palisade", rng, pos, s.Yaw + a + 90f)) continue;
                float h = rng.Range(2.2f, 2.9f);
                GameObject stake = Mats.Prim(PrimitiveType.Cylinder, root, pos + Vector3.up * (h / 2f - 0.3f),
                          new Vector3(0.45f, h / 2f, 0.45f), wood);
                stake.transform.rotation = Quaternion.Euler(rng.Range(-4f, 4f), 0, rng.Range(-4f, 4f));
                foreach (Collider c in stake.GetComponentsInChildren<Collider>()) Destroy(c);
            }
            // With no gate art, two posts without colliders mark the opening at ±gap degrees.
            if (!CampPiece(root, "camp_gate", rng, Pt(0f, pr), s.Yaw))
                for (int side = -1; side <= 1; side += 2)
                    foreach (Collider c in Mats.Prim(PrimitiveType.Cylinder, root,
                             Pt(side * gap, pr) + Vector3.up * 1.8f, new Vector3(0.6f, 1.8f, 0.6f), wood)
                        .GetComponentsInChildren<Collider>()) Destroy(c);

            // Spike groups stand 3 m outside the palisade at -18, -9, 9 and 18 degrees around the
            // gate; side 0 is skipped so the entrance stays open.
            for (int side = -2; side <= 2; side++)
            {
                if (side == 0) continue;
                Vector3 sp = Pt(side * 9f, pr + 3f);
                if (CampPiece(root, "camp_spikes", rng, sp, s.Yaw + side * 9f)) continue;
                for (int k = 0; k < 3; k++)
                {
                    GameObject stake = Mats.Prim(PrimitiveType.Cylinder, root,
                        sp + new Vector3((k - 1) * 0.5f, 0.7f, 0), new Vector3(0.18f, 0.8f, 0.18f), wood);
                    stake.transform.rotation = Quaternion.Euler(-35f, s.Yaw + side * 9f, 0);
                    foreach (Collider c in stake.GetComponentsInChildren<Collider>()) Destroy(c);
                }
            }

            // Forts get 5 tents, orc camps 4 and goblin camps 3, spread evenly from 60 to 300
            // degrees so none stands in the gate. With 4 tents the step is 80, placing them at 60,
            // 140, 220 and 300 degrees, turned to face the centre.
            int tents = fort ? 5 : (orc ? 4 : 3);
            for (int i = 0; i < tents; i++)
            {
                float ang = 60f + i * (240f / Mathf.Max(1, tents - 1));
                Vector3 at = Pt(ang, s.R * 0.72f);
                if (CampPiece(root, "camp_tent", rng, at, s.Yaw + ang + 180f)) continue;
                GameObject t = Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * 0.9f, new Vector3(2.2f, 2.2f, 3f), cloth);
                t.transform.rotation = Quaternion.Euler(0, s.Yaw + ang, 45);
                foreach (Collider c in t.GetComponentsInChildren<Collider>()) Destroy(c);
            }

            // The fire is 3.5 m from the centre toward the gate; the flame effect and light are
            // added whether or not the fire art spawned.
            Vector3 fire = Pt(0f, 3.5f);
            if (!CampPiece(root, "camp_fire", rng, fire, 0f))
                for (int i = 0; i < 4; i++)
                {
                    GameObject log = Mats.Prim(PrimitiveType.Cylinder, root, fire + Vector3.up * 0.2f, new Vector3(0.18f, 0.6f, 0.18f), wood);
                    log.transform.rotation = Quaternion.Euler(80, i * 45, 0);
                    foreach (Collider c in log.GetComponentsInChildren<Collider>()) Destroy(c);
                }
            FlameFx(fire + Vector3.up * 0.4f, root, 1.2f);
            Light l = new GameObject("Fogueira").AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.position = fire + Vector3.up * 1.4f;
            l.color = new Color(1f, 0.6f, 0.3f); l.range = 16; l.intensity = 2.2f;

            // The banner stands 2.5 m behind the centre, at relative angle 180.
            Vector3 bp = Pt(180f, 2.5f);
            if (!CampPiece(root, orc ? "camp_banner_orc" : "camp_banner_goblin", rng, bp, s.Yaw))
            {
                GameObject pole = Mats.Prim(PrimitiveType.Cylinder, root, bp + Vector3.up * 2.5f, new Vector3(0.15f, 2.5f, 0.15f), wood);
                GameObject rag = Mats.Prim(PrimitiveType.Cube, root,
                    bp + Vector3.up * 4.1f + Quaternion.Euler(0, s.Yaw, 0) * Vector3.right * 0.6f,
                    new Vector3(1.2f, 1.4f, 0.05f), cloth);
                rag.transform.rotation = Quaternion.Euler(0, s.Yaw, 0);
                foreach (Collider c in pole.GetComponentsInChildren<Collider>()) Destroy(c);
                foreach (Collider c in rag.GetComponentsInChildren<Collider>()) Destroy(c);
            }

            // Forts get six crates and other camps four, at random angles 40..320 degrees and
            // 35..85% of the radius, so the 80 degrees around the gate stay clear.
            for (int i = 0; i < (fort ? 6 : 4); i++)
            {
                Vector3 cp = Pt(rng.Range(40f, 320f), rng.Range(s.R * 0.35f, s.R * 0.85f));
                if (CampPiece(root, "camp_crate", rng, cp, rng.Range(0f, 360f))) continue;
                GameObject cr = Mats.Prim(PrimitiveType.Cube, root, cp + Vector3.up * 0.4f, Vector3.one * 0.8f, wood);
                cr.transform.rotation = Quaternion.Euler(0, rng.Range(0f, 90f), 0);
                foreach (Collider c in cr.GetComponentsInChildren<Collider>()) Destroy(c);
            }

            // Forts get two towers flanking the gate at ±(gap+8) = ±24 degrees just inside the
            // palisade; orc camps get one at the back; goblin camps none. Each tower gets a flame
            // 6.2 m up even when its art is missing.
            int towers = fort ? 2 : (orc ? 1 : 0);
            for (int i = 0; i < towers; i++)
            {
                Vector3 tp = fort ? Pt(i == 0 ? -gap - 8f : gap + 8f, pr - 1.5f) : Pt(180f, pr - 2f);
                if (!CampPiece(root, "camp_tower", rng, tp, s.Yaw + 180f))
                {
                    foreach (Vector3 leg in new[] { new Vector3(-0.8f, 2.5f, -0.8f), new Vector3(0.8f, 2.5f, -0.8f),
                                                    new Vector3(-0.8f, 2.5f, 0.8f), new Vector3(0.8f, 2.5f, 0.8f) })
                        foreach (Collider c in Mats.Prim(PrimitiveType.Cylinder, root, tp + leg, new Vector3(0.25f, 2.5f, 0.25f), wood).GetComponentsInChildren<Collider>()) Destroy(c);
                    foreach (Collider c in Mats.Prim(PrimitiveType.Cube, root, tp + Vector3.up * 5.1f, new Vector3(2.4f, 0.25f, 2.4f), wood).GetComponentsInChildren<Collider>()) Destroy(c);
                }
                FlameFx(tp + Vector3.up * 6.2f, root, 0.8f);
            }
        }

        // ---------------- abismo: castelo de cerco e posto avançado ----------------

        public GameObject BuildAbyssSite(int kind, float x, float z, string key)
        {
            Transform root = new GameObject("Abismo " + key).transform;
            root.SetParent(transform, false);
            root.position = new Vector3(x, GroundY(x, z, 600), z);
            if (kind == 1) BuildAbyssCastle(root, x, z);
            else BuildAbyssOutpost(root, x, z);
            return root.gameObject;
        }

        /// <summary>
        /// World point on the ground at x,z from GroundY, casting from 600 m when there is no
        /// terrain.
        /// </summary>
        static Vector3 AbGround(float x, float z) { return new Vector3(x, GroundY(x, z, 600), z); }

        /// <summary>
        /// Invisible box collider under root with its base at at, turned by yaw.
        /// </summary>
        static void AbBox(Transform root, Vector3 at, float yaw, Vector3 size)
        {
            BoxCollider b = new GameObject("Colisor").AddComponent<BoxCollider>();
            b.transform.SetParent(root, false);
            b.transform.position = at + Vector3.up * size.y / 2;
            b.transform.rotation = Quaternion.Euler(0, yaw, 0);
            b.size = size;
        }

        /// <summary>
        /// Square castle of side 2*AbyssCastleHalf centred at cx,cz. Each side has eight wall
        /// modules, four on each side of a gate opening of width AbyssGateW, with small towers at
        /// the gate edges. Large corner towers, a keep in one inner corner, siege engines outside
        /// and a floor disc with a courtyard light follow.
        /// </summary>
        void BuildAbyssCastle(Transform root, float cx, float cz)
        {
            Material wall = Mats.Lit(new Color(0.25f, 0.23f, 0.28f)), dark = Mats.Lit(new Color(0.14f, 0.12f, 0.16f));
            const float wh = 9f; // altura da muralha
            float half = Rules.AbyssCastleHalf, gate = Rules.AbyssGateW;
            Vector3 fortress = new Vector3(cx, 0, cz);

            // quatro lados com portão no meio e duas torres pequenas junto dele
            for (int side = 0; side < 4; side++)
            {
                float yaw = side * 90f;
                Quaternion q = Quaternion.Euler(0, yaw, 0);
                // q turns the frame 90 degrees per side. f is the side's outward direction and n
                // runs along the wall, so middle is the centre of that wall.
                Vector3 n = q * Vector3.right, f = q * Vector3.back;
                Vector3 middle = fortress + f * half;
                // Length of each of the four modules between the gate edge and the corner. Example
                // with half 30 and gate 8: span is (60-8)/2/4 = 6.5, and module centres fall 7.25,
                // 13.75, 20.25 and 26.75 m from the middle on each side. The second module (j = 1)
                // uses the arrow-slit wall.
                float span = (2 * half - gate) / 2 / 4f;
                for (int dir = -1; dir <= 1; dir += 2)
                    for (int j = 0; j < 4; j++)
                    {
                        Vector3 at = AbGround(middle.x + n.x * (dir * (gate / 2 + span * (j + 0.5f))),
                                              middle.z + n.z * (dir * (gate / 2 + span * (j + 0.5f))));
                        if (!ArenaPiece(root, j == 1 ? "castle_wall_arrowslit" : "castle_wall", at, yaw, span + 0.3f, wh))
                            Mats.Prim(PrimitiveType.Cube, root, root.InverseTransformPoint(at + Vector3.up * (wh / 2)),
                                      new Vector3(span + 0.3f, wh, 1.6f), wall).transform.rotation = q;
                        AbBox(root, at, yaw, new Vector3(span + 0.6f, 12f, 1.8f));
                    }
                for (int side2 = -1; side2 <= 1; side2 += 2)
                {
                    // Gate towers stand 1.4 m beyond each gate edge. Each gets a capsule collider
                    // and a flame 1.6 m outward and 4.2 m up.
                    Vector3 at = AbGround(middle.x + n.x * (side2 * (gate / 2 + 1.4f)), middle.z + n.z * (side2 * (gate / 2 + 1.4f)));
                    if (!ArenaPiece(root, "castle_tower_s", at, yaw, 0f, 12f, true))
                        Mats.Prim(PrimitiveType.Cylinder, root, root.InverseTransformPoint(at + Vector3.up * 6),
                                  new Vector3(3f, 6f, 3f), wall);
                    CapsuleCollider cc = new GameObject("Colisor").AddComponent<CapsuleCollider>();
                    cc.transform.SetParent(root, false);
                    cc.transform.position = at + Vector3.up * 6;
                    cc.radius = 1.4f; cc.height = 12f;
                    FlameFx(at + f * 1.6f + Vector3.up * 4.2f, root, 1.1f);
                }
            }

            // quatro torres de canto, telhado e fogo no topo
            for (int i = 0; i < 4; i++)
            {
                // dx and dz select the corners (-,-), (+,-), (-,+), (+,+), and the tower yaw turns
                // 90 degrees per corner starting at 45. Without tower art, a cylinder stands in
                // with a roof piece or flat disc at 17 m. The brazier flame on top is added either
                // way.
                float dx = i % 2 == 0 ? -1 : 1, dz = i < 2 ? -1 : 1;
                Vector3 tower = AbGround(cx + dx * half, cz + dz * half);
                if (!ArenaPiece(root, "castle_tower_l", tower, 45f + i * 90f, 0f, 17f, true))
                {
                    Mats.Prim(PrimitiveType.Cylinder, root, root.InverseTransformPoint(tower + Vector3.up * 8.5f), new Vector3(7f, 8.5f, 7f), wall);
                    if (!ArenaPiece(root, "castle_roof_round", tower + Vector3.up * 17f, 0f, 0f, 5f, true))
                        Mats.Prim(PrimitiveType.Cylinder, root, root.InverseTransformPoint(tower + Vector3.up * 17.3f), new Vector3(8f, 0.3f, 8f), dark);
                }
                CapsuleCollider c = new GameObject("Colisor").AddComponent<CapsuleCollider>();
                c.transform.SetParent(root, false);
                c.transform.position = tower + Vector3.up * 8; c.radius = 3.6f; c.height = 16f;
                FlameFx(tower + Vector3.up * 17.5f, root, 1.6f, true);
            }

            // torre de menagem num canto interno
            Vector3 keep = AbGround(cx + half - 11f, cz + half - 11f);
            if (!ArenaPiece(root, "castle_keep", keep, 225f, 0f, 20f, true))
            {
                Mats.Prim(PrimitiveType.Cube, root, root.InverseTransformPoint(keep + Vector3.up * 8f),
                          new Vector3(12f, 16f, 12f), wall);
                Mats.Prim(PrimitiveType.Cylinder, root, root.InverseTransformPoint(keep + Vector3.up * 16.6f),
                          new Vector3(13f, 1.2f, 13f), dark);
            }
            AbBox(root, keep, 225, new Vector3(11, 18, 11));

            // piso do círculo e máquinas de cerco do lado de fora
            Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 0.03f, 0),
                      new Vector3(Rules.AbyssCircleR * 2 + 4, 0.02f, Rules.AbyssCircleR * 2 + 4), dark);
            // The siege yard lies 16 m beyond the -z wall. The engines and rubble are decoration
            // fitted to the given heights, with their colliders stripped by ArenaPiece.
            Vector3 yard = fortress + Vector3.back * (half + 16);
            Deco(root, "siege_ram", AbGround(yard.x - 4, yard.z + 4), 0, 3.6f);
            Deco(root, "siege_trebuchet", AbGround(yard.x + 18, yard.z - 6), 20, 11f);
            Deco(root, "siege_ballista", AbGround(yard.x - 16, yard.z - 2), -15, 3f);
            Deco(root, "castle_rubble", AbGround(cx - half + 6, cz - half - 5), 40, 2.5f);
            Light g = new GameObject("Luz do pátio").AddComponent<Light>();
            g.transform.SetParent(root, false);
            g.transform.localPosition = new Vector3(0, 7, 0);
            g.color = new Color(0.75f, 0.45f, 1f); g.range = 34; g.intensity = 1.4f;
            g.shadows = LightShadows.None;
        }

        /// <summary>
        /// Outpost: a tower 20 m toward +z from the centre with a capsule collider, a low ring wall
        /// of radius 17 m, a mounted ballista, rubble and two braziers 15 m toward -z. Without
        /// tower art, a cylinder with eight merlon cubes at 45-degree steps stands in.
        /// </summary>
        void BuildAbyssOutpost(Transform root, float cx, float cz)
        {
            Material wall = Mats.Lit(new Color(0.30f, 0.28f, 0.32f));
            Vector3 inner = AbGround(cx, cz + 20);
            if (!ArenaPiece(root, "terr_tower", inner, 180f, 0f, 20f, true))
            {
                Mats.Prim(PrimitiveType.Cylinder, root, root.InverseTransformPoint(inner + Vector3.up * 7),
                          new Vector3(8f, 7f, 8f), wall);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    Mats.Prim(PrimitiveType.Cube, root,
                        root.InverseTransformPoint(inner + new Vector3(Mathf.Sin(a) * 4.3f, 14.6f, Mathf.Cos(a) * 4.3f)),
                        new Vector3(1.3f, 1.3f, 1.3f), wall);
                }
            }
            CapsuleCollider cc = new GameObject("Colisor").AddComponent<CapsuleCollider>();
            cc.transform.SetParent(root, false);
            cc.transform.position = inner + Vector3.up * 8; cc.radius = 5.5f; cc.height = 16f;

            // muro baixo em anel, com aberturas nos quatro lados
            const float wr = 17f;
            // 16 arcs of 22.5 degrees, each about 6.68 m long, centred at 11.25, 33.75 and so on.
            float circ = Mathf.PI * 2 * wr, seg = circ / 16f;
            for (int k = 0; k < 16; k++)
            {
                float ang = (k + 0.5f) * 360f / 16f;
                // Arcs whose centre is within 16 degrees of 90, 180 or 270, or within 30 degrees
                // of 0 (the +z side), are left open. That skips the centres at 11.25, 78.75,
                // 101.25, 168.75, 191.25, 258.75, 281.25 and 348.75, leaving eight arcs in four
                // pairs.
                if (Mathf.Abs(Mathf.DeltaAngle(ang, 180)) < 16
                 || Mathf.Abs(Mathf.DeltaAngle(ang, 90)) < 16
                 || Mathf.Abs(Mathf.DeltaAngle(ang, 270)) < 16
                 || Mathf.Abs(Mathf.DeltaAngle(ang, 0)) < 30) continue; // norte é o caminho
                float ar = ang * Mathf.Deg2Rad;
                Vector3 at = AbGround(cx + Mathf.Sin(ar) * wr, cz + Mathf.Cos(ar) * wr);
                if (!ArenaPiece(root, "castle_ruin", at, ang + 90, seg + 0.2f, 2.2f))
                    Mats.Prim(PrimitiveType.Cube, root, root.InverseTransformPoint(at + Vector3.up * 1.1f),
                              new Vector3(seg + 0.2f, 2.2f, 1.2f), wall).transform.rotation = Quaternion.Euler(0, ang + 90, 0);
                AbBox(root, at, ang + 90, new Vector3(seg + 0.4f, 2.4f, 1.4f));
            }

            Deco(root, "siege_ballista_mounted", AbGround(cx + 9, cz + 13), 200, 2.6f);
            Deco(root, "castle_rubble", AbGround(cx - 10, cz + 12), 70, 2.0f);
            FlameFx(AbGround(cx - 5, cz - 15) + Vector3.up * 1.4f, root, 1.2f, true);
            FlameFx(AbGround(cx + 5, cz - 15) + Vector3.up * 1.4f, root, 1.2f, true);
        }

        /// <summary>
        /// Decorative art fitted uniformly to a height, with no fallback when the key does not
        /// spawn.
        /// </summary>
        void Deco(Transform root, string key, Vector3 at, float yaw, float height)
        {
            ArenaPiece(root, key, at, yaw, 0f, height, true);
        }

        // ---------------- ilha/fazenda ----------------

        static int IslandLvOf(SelfState s, int i)
        { return s != null && s.FarmLv != null && i >= 0 && i < s.FarmLv.Count ? s.FarmLv[i] : 0; }
        /// <summary>
        /// Level suffix '#n' for levels above 1; levels 0 and 1 give the same empty text.
        /// IslandLvOf returns 0 when the state, its level list or the index is missing. Update
        /// appends this suffix to the lot key, so an upgrade changes the key and rebuilds the lot.
        /// </summary>
        static string IslandLvKey(SelfState s, int i)
        { int lv = IslandLvOf(s, i); return lv > 1 ? "#" + lv : ""; }

        // fração do ciclo de crescimento já passada (premium cresce em dobro)
        static float BreedProgress(PlotState ps, CropDef crop)
        {
            // Ready plots count as fully grown. Otherwise progress is 1 minus time left over grow
            // time, with grow time halved while premium time remains; Max(1) avoids division by
            // zero. Example: GrowSec 600 with premium gives 300, and 150 s left yields 0.5.
            if (ps.Ready) return 1f;
            bool prem = Net.I && Net.I.Self != null && Net.I.Self.PremiumLeft > 0f;
            return Mathf.Clamp01(1f - ps.Left / Mathf.Max(1f, crop.GrowSec / (prem ? 2f : 1f)));
        }
        /// <summary>
        /// Returns '%0'..'%3', the quarter of growth reached, for growing animals that have a breed
        /// entry. It is empty for ready plots, non-breed seeds and unknown crops. Example: progress
        /// 0.6 gives floor(2.4) = 2, so '%2'. Min(3) keeps a plot with no time left but not yet
        /// ready at '%3'. Update puts this in the plot key, so each new quarter redraws the animal.
        /// </summary>
        static string IslandStage(PlotState ps)
        {
            if (ps == null || ps.Ready || GameData.Breed(ps.Seed) == null || !GameData.Crops.TryGetValue(ps.Seed, out CropDef crop)) return "";
            return "%" + Mathf.Min(3, Mathf.FloorToInt(BreedProgress(ps, crop) * 4f)).ToString();
        }
        // filhote ou adulto, caindo para o outro modelo quando o pacote não tem o certo
        static string IslandAnimalModel(PlotState ps)
        {
            // Ready animals prefer the grown model and growing ones the young model, each falling
            // back to the other. Null, returned when there is no breed, lets Update pick its own
            // default model.
            BreedDef bd = ps != null ? GameData.Breed(ps.Seed) : null;
            if (bd == null) return null;
            if (ps.Ready) return Art.Has(bd.Grown) ? bd.Grown : bd.Art;
            return Art.Has(bd.Art) ? bd.Art : bd.Grown;
        }
        /// <summary>
        /// Scale by growth stage: the quarter index over 3 gives 0, 1/3, 2/3 or 1. The young model
        /// grows from 0.75 to 1.3, while a grown model standing in for a young animal goes from 0.4
        /// to 0.8. Example: stage 2 on the young model gives 0.75 + 0.55*2/3, about 1.12. Ready
        /// animals, and anything without a breed or crop, use 1.
        /// </summary>
        static float IslandAnimalScale(PlotState ps, string model)
        {
            BreedDef bd = ps != null ? GameData.Breed(ps.Seed) : null;
            if (bd == null || ps.Ready || !GameData.Crops.TryGetValue(ps.Seed, out CropDef crop)) return 1f;
            float p = Mathf.Min(3, Mathf.FloorToInt(BreedProgress(ps, crop) * 4f)) / 3f;
            return model != bd.Art ? Mathf.Lerp(0.4f, 0.8f, p) : Mathf.Lerp(0.75f, 1.3f, p);
        }

        /// <summary>
        /// Houses and workshops get their own builders by category. Other buildings use the
        /// production builder when the island bed and fence art exist, and the all-primitive
        /// version otherwise.
        /// </summary>
        void IslandLot(int i, string kind, FarmBuildDef bd)
        {
            if (bd.Cat == "casa") { IslandHouse(i, bd); return; }
            if (bd.Cat == "oficina") { IslandShop(i, kind, bd); return; }
            if (!Art.Has("isl_bed_0") || !Art.Has("isl_fence_wood")) { RebuildLotAntigo(i, kind, bd); return; }
            IslandProd(i, kind, bd);
        }

        /// <summary>
        /// Creates the lot root at its ground position under plotsRoot and records it in
        /// lotVisual[i], which RebuildLot destroys before the next build. The name uses the 1-based
        /// lot number.
        /// </summary>
        Transform IslandRoot(int i, string kind, out Vector3 c)
        {
            c = LotPos(i);
            c.y = TerrainY(c.x, c.z);
            Transform root = new GameObject("Construção " + (i + 1) + " (" + kind + ")").transform;
            root.SetParent(plotsRoot, false);
            root.position = c;
            lotVisual[i] = root.gameObject;
            return root;
        }

        /// <summary>
        /// Places a piece at a root-local point and shrinks it uniformly, never enlarging. First
        /// its wider horizontal side is fitted to maxSide; then, if maxH is set and the piece is
        /// still too tall, its height is fitted to maxH. Example: a house 15 m wide and 14 m tall
        /// with limits 11 and 9 gets 11/15 = 0.73, which leaves it 10.3 m tall, so the factor
        /// becomes 9/14, about 0.64.
        /// </summary>
        Transform IslandModel(Transform root, string key, Vector3 local, float yaw, float maxSide, float maxH = 0f)
        {
            Transform t = Piece(root, key, root.TransformPoint(local), yaw);
            if (!t) return null;
            Bounds b = BoundsOf(t.gameObject);
            float side = Mathf.Max(b.size.x, b.size.z);
            float k = side > maxSide && side > 0.01f ? maxSide / side : 1f;
            if (maxH > 0f && b.size.y * k > maxH && b.size.y > 0.01f) k = maxH / b.size.y;
            t.localScale *= k;
            return t;
        }

        /// <summary>
        /// Stretches one fence piece between root-local points a and b; spans under 10 cm are
        /// ignored. The yaw is the angle of a-&gt;b from +z, and a model longer along x gets 90
        /// degrees more so its long axis follows the span. That axis is then scaled by span length
        /// over model length. Without art, two rails at 0.45 and 0.95 m and a post at a stand in.
        /// </summary>
        void IslandSpan(Transform root, string key, Vector3 a, Vector3 b, Material fallback)
        {
            float len = Vector3.Distance(a, b);
            if (len < 0.1f) return;
            float yaw = Mathf.Atan2(b.x - a.x, b.z - a.z) * Mathf.Rad2Deg;
            Vector3 mid = (a + b) / 2f;
            Transform t = Piece(root, key, root.TransformPoint(mid), 0f);
            if (!t)
            {
                foreach (float h in new[] { 0.45f, 0.95f })
                    Mats.Prim(PrimitiveType.Cube, root, mid + Vector3.up * h, new Vector3(0.1f, 0.1f, len), fallback).transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                Mats.Prim(PrimitiveType.Cube, root, a + Vector3.up * 0.6f, new Vector3(0.16f, 1.2f, 0.16f), fallback);
                return;
            }
            Bounds bb = BoundsOf(t.gameObject);
            bool alongX = bb.size.x >= bb.size.z;
            float size = Mathf.Max(0.01f, alongX ? bb.size.x : bb.size.z);
            t.rotation = Quaternion.Euler(0f, yaw + (alongX ? 90 : 0), 0f);
            Vector3 s = t.localScale;
            if (alongX) s.x *= len / size; else s.z *= len / size;
            t.localScale = s;
        }

        /// <summary>
        /// Signpost at the lot's front-left corner, just outside its half-size, with a plate
        /// coloured by category. When the building can level up, it gets one glowing pip per level.
        /// It registers the 'lot' interact with the lot index, which RebuildLot removes by kind and
        /// index.
        /// </summary>
        void IslandSign(Transform root, Vector3 c, int i, FarmBuildDef bd, float half, string sub)
        {
            int lv = Mathf.Max(1, IslandLvOf(Net.I.Self, i));
            Material wood = Mats.Lit(new Color(0.45f, 0.32f, 0.2f));
            Color plate = bd.Cat == "casa" ? new Color(0.8f, 0.6f, 0.35f)
                        : bd.Cat == "oficina" ? new Color(0.5f, 0.58f, 0.75f) : new Color(0.55f, 0.72f, 0.45f);
            Vector3 sp = new Vector3(-half + 1.2f, 0f, -half - 0.6f);
            Mats.Prim(PrimitiveType.Cube, root, sp + Vector3.up * 0.7f, new Vector3(0.14f, 1.4f, 0.14f), wood);
            Mats.Prim(PrimitiveType.Cube, root, sp + Vector3.up * 1.35f, new Vector3(1.3f, 0.6f, 0.08f), Mats.Lit(plate));
            if (bd.MaxLv > 1)
                for (int k = 0; k < lv; k++)
                    Mats.Prim(PrimitiveType.Cube, root, sp + new Vector3(-0.5f + k * 0.2f, 1.78f, 0f), new Vector3(0.14f, 0.14f, 0.1f), Mats.Glow(new Color(1f, 0.8f, 0.3f), 1.2f));
            Interacts.Add(new Interact
            {
                Kind = "lot", Id = "lot" + i, Index = i,
                Label = bd.Name + (bd.MaxLv > 1 ? " — nível " + lv : ""),
                Sub = sub, Pos = c + sp + Vector3.up * 1.2f, Radius = 2.6f
            });
        }

        /// <summary>
        /// House lot: the level is clamped to 1..3 and picks the model, and faction 2 uses the
        /// elven variant when that art exists. The model is set 1.5 m back, shrunk to 11 m wide and
        /// 9 m tall, and given a box collider over 80% of its footprint; from level 2 it smokes. A
        /// mailbox, a chest and a station interact, whose Id RebuildLot removes, sit about 6 m in
        /// front.
        /// </summary>
        void IslandHouse(int i, FarmBuildDef bd)
        {
            Transform root = IslandRoot(i, bd.Id, out Vector3 c);
            int lv = Mathf.Clamp(IslandLvOf(Net.I.Self, i), 1, 3);
            string model = Net.I.Self != null && Net.I.Self.Faction == 2 && Art.Has("isl_house_elf_" + lv)
                         ? "isl_house_elf_" + lv : "isl_house_" + lv;
            Transform house = IslandModel(root, model, new Vector3(0f, 0f, 1.5f), 180f, 11f, 9f);
            if (house)
            {
                Bounds hb = BoundsOf(house.gameObject);
                BoxCollider wc = new GameObject("Parede da casa").AddComponent<BoxCollider>();
                wc.transform.SetParent(root, false);
                wc.transform.position = new Vector3(hb.center.x, c.y + hb.size.y / 2f, hb.center.z);
                wc.size = new Vector3(hb.size.x * 0.8f, hb.size.y, hb.size.z * 0.8f);
                if (lv >= 2) FarmStoveFx(root, house.gameObject, c);
            }
            else
            {
                float w = 6f + lv * 1.5f;
                Material walls = Mats.Lit(new Color(0.62f, 0.48f, 0.32f));
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 1.6f, 1.5f), new Vector3(w, 3.2f, w * 0.8f), walls, true);
                // The roof is a cube turned 45 degrees about z to form a ridge; its scale is set
                // again right after creation.
                GameObject roof = Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 3.6f, 1.5f), new Vector3(w * 0.78f, w * 0.78f, w * 0.85f), Mats.Lit(new Color(0.55f, 0.22f, 0.16f)));
                roof.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                roof.transform.localScale = new Vector3(w * 0.72f, w * 0.72f, w * 0.85f);
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 1.1f, 1.5f - w * 0.4f - 0.02f), new Vector3(1.2f, 2.2f, 0.1f), Mats.Lit(new Color(0.3f, 0.2f, 0.12f)));
            }
            if (!IslandModel(root, Art.Has("mail_box_farm") ? "mail_box_farm" : "mail_box", new Vector3(-4.2f, 0f, -6.2f), 180f, 1.2f, 1.6f))
            {
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(-4.2f, 0.6f, -6.2f), new Vector3(0.12f, 1.2f, 0.12f), Mats.Lit(new Color(0.4f, 0.3f, 0.2f)));
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(-4.2f, 1.3f, -6.2f), new Vector3(0.5f, 0.35f, 0.7f), Mats.Lit(new Color(0.75f, 0.2f, 0.15f)));
            }
            if (!IslandModel(root, Art.Has("chest_simple") ? "chest_simple" : "chest", new Vector3(4f, 0f, -6.2f), 180f, 1.4f, 1.2f))
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(4f, 0.4f, -6.2f), new Vector3(1.2f, 0.8f, 0.8f), Mats.Lit(new Color(0.5f, 0.34f, 0.18f)));
            NpcDef npc = new NpcDef { Id = "farm_station_" + i, Name = "Casa", Role = "casa", Model = model, X = c.x, Z = c.z };
            Interacts.Add(new Interact
            {
                Kind = "npc", Id = npc.Id, Label = "Casa — nível " + lv, Sub = "Baú, Correio e Mercado Global",
                Pos = c + new Vector3(0f, 1.6f, -6.4f), Radius = 4.2f, Npc = npc
            });
            IslandSign(root, c, i, bd, 8f, "Mover, melhorar ou demolir");
        }

        /// <summary>
        /// Workshop lot: a floor, a shelter and the tools for its kind, smoke for kitchens and hot
        /// workshops, then the station interact and the sign. hot marks forge and foundry, which
        /// get a stone floor and a furnace.
        /// </summary>
        void IslandShop(int i, string kind, FarmBuildDef bd)
        {
            Transform root = IslandRoot(i, kind, out Vector3 c);
            int lv = Mathf.Max(1, IslandLvOf(Net.I.Self, i));
            Material wood = Mats.Lit(new Color(0.45f, 0.32f, 0.2f));
            Material dark = Mats.Lit(new Color(0.22f, 0.22f, 0.25f));
            Material stone = Mats.Lit(new Color(0.46f, 0.45f, 0.44f));
            bool hot = kind == "forja" || kind == "fundicao";
            GameObject main = null;

            // o primeiro modelo posto vira a peça principal (de onde sai a fumaça)
            Transform Model(string key, Vector3 at, float yaw, float side, float h = 0f)
            {
                // The first model that spawns becomes main, the smoke source, unless Furnace has
                // already set it.
                Transform t = IslandModel(root, key, at, yaw, side, h);
                if (t && !main) main = t.gameObject;
                return t;
            }
            // Builds a primitive furnace and assigns it to main unconditionally, so forge and
            // foundry smoke rises from the furnace; the hay placed after it in the foundry does
            // not replace it.
            void Furnace(Vector3 at)
            {
                main = Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * 1f, new Vector3(1.8f, 2f, 1.6f), dark, true);
                Mats.Prim(PrimitiveType.Cube, root, at + new Vector3(0f, 0.7f, -0.81f), new Vector3(0.9f, 0.6f, 0.05f), Mats.Glow(new Color(1f, 0.45f, 0.1f), 2.2f));
                Mats.Prim(PrimitiveType.Cylinder, root, at + new Vector3(0.4f, 2.6f, 0.3f), new Vector3(0.4f, 0.7f, 0.4f), dark);
            }

            Mats.Prim(PrimitiveType.Cube, root, Vector3.up * 0.05f, new Vector3(8.6f, 0.1f, 8.6f), hot ? stone : Mats.Lit(new Color(0.52f, 0.4f, 0.27f)));
            if (!IslandModel(root, "isl_shelter", new Vector3(0f, 0f, 2.2f), 180f, 8f, 4.6f))
                foreach (int s in new[] { -1, 1 })
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(s * 3.6f, 1.6f, 2.6f), new Vector3(0.2f, 3.2f, 0.2f), wood);

            switch (kind)
            {
                case "cozinha":
                    if (!Model("prop_kitchen", new Vector3(0f, 0.1f, 0.6f), 180f, 3f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.6f, 0.6f), new Vector3(1.6f, 1.2f, 1f), dark, true);
                    break;
                case "alquimia":
                    if (!Model("prop_alchemy", new Vector3(0f, 0.1f, 0.6f), 180f, 3f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.6f, 0.6f), new Vector3(1.6f, 1.2f, 1f), dark, true);
                    break;
                case "serraria":
                    if (!Model("isl_deco_farm_5", new Vector3(-2.2f, 0.1f, 1.8f), 90f, 2.6f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(-2.2f, 0.5f, 1.8f), new Vector3(2.4f, 1f, 1.2f), wood, true);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(0.8f, 0.5f, 0.4f), new Vector3(2.8f, 0.2f, 1.1f), wood, true);
                    Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(0.8f, 0.75f, 0.4f), new Vector3(0.9f, 0.02f, 0.9f), Mats.Lit(new Color(0.75f, 0.76f, 0.78f))).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    break;
                case "fundicao":
                    Furnace(new Vector3(0f, 0.1f, 1.4f));
                    Model("isl_hay_4", new Vector3(2.6f, 0.1f, 0.4f), 0f, 1.2f);
                    break;
                case "forja":
                    Furnace(new Vector3(-1.6f, 0.1f, 1.8f));
                    Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(1.2f, 0.35f, 0.2f), new Vector3(0.7f, 0.35f, 0.7f), wood, true);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(1.2f, 0.85f, 0.2f), new Vector3(1f, 0.3f, 0.45f), dark);
                    break;
                case "tear":
                    if (!Model("prop_table", new Vector3(1.8f, 0.1f, 1.6f), 180f, 2.2f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(1.8f, 0.5f, 1.6f), new Vector3(2f, 1f, 1f), wood, true);
                    foreach (int s in new[] { -1, 1 })
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1f + s * 1.1f, 1f, 0.6f), new Vector3(0.14f, 2f, 0.14f), wood);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1f, 1.9f, 0.6f), new Vector3(2.4f, 0.12f, 0.14f), wood);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1f, 1.2f, 0.62f), new Vector3(2f, 1.2f, 0.03f), Mats.Lit(new Color(0.75f, 0.32f, 0.28f)));
                    break;
                case "curtume":
                    Model("isl_deco_pirate_5", new Vector3(2.2f, 0.1f, 1.6f), 0f, 1.2f);
                    Model("isl_deco_pirate_6", new Vector3(2.4f, 0.1f, 0.2f), 0f, 1.1f);
                    foreach (int s in new[] { -1, 1 })
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1.2f + s * 1.2f, 0.9f, 1f), new Vector3(0.14f, 1.8f, 0.14f), wood);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1.2f, 1.7f, 1f), new Vector3(2.6f, 0.12f, 0.14f), wood);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1.2f, 1.1f, 1.02f), new Vector3(1.8f, 1.1f, 0.03f), Mats.Lit(new Color(0.55f, 0.36f, 0.2f)));
                    break;
                case "armaria":
                    if (!Model("prop_table", new Vector3(-1.4f, 0.1f, 1.6f), 180f, 2.2f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1.4f, 0.5f, 1.6f), new Vector3(2f, 1f, 1f), wood, true);
                    Model("isl_deco_pirate_7", new Vector3(2.4f, 0.1f, 1.8f), 20f, 1.2f);
                    Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(1f, 0.9f, 0.4f), new Vector3(0.5f, 0.6f, 0.35f), Mats.Lit(new Color(0.6f, 0.62f, 0.66f)));
                    Mats.Prim(PrimitiveType.Sphere, root, new Vector3(1f, 1.75f, 0.4f), Vector3.one * 0.35f, Mats.Lit(new Color(0.6f, 0.62f, 0.66f)));
                    break;
                case "selaria":
                    if (!Model("isl_hitch", new Vector3(-1.4f, 0.1f, 0.4f), 0f, 2.6f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(-1.4f, 0.6f, 0.4f), new Vector3(2.4f, 0.12f, 0.12f), wood);
                    Model("isl_hay_1", new Vector3(2.4f, 0.1f, 1.8f), 0f, 1.4f);
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(1f, 0.8f, 0.2f), new Vector3(0.9f, 0.3f, 0.6f), Mats.Lit(new Color(0.42f, 0.24f, 0.14f)));
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(1f, 0.4f, 0.2f), new Vector3(0.12f, 0.8f, 0.5f), wood);
                    break;
                default:
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.6f, 0.6f), new Vector3(1.6f, 1.2f, 1f), dark, true);
                    break;
            }
            // A kitchen whose model failed to spawn passes a null main, so its smoke uses the
            // fixed height.
            if (kind == "cozinha" || hot) FarmStoveFx(root, main, c);

            // The station Id ties this interact to the lot for RebuildLot; the tier shown comes
            // from GameData.ShopMaxTier for the level.
            NpcDef npc = new NpcDef { Id = "farm_station_" + i, Name = bd.Name, Role = bd.Station, Model = "", X = c.x, Z = c.z };
            Interacts.Add(new Interact
            {
                Kind = "npc", Id = npc.Id, Label = bd.Name + " — nível " + lv,
                Sub = "Faz até o T" + GameData.ShopMaxTier(lv) + ", sem taxa",
                Pos = c + Vector3.up * 2.1f, Radius = 4.2f, Npc = npc
            });
            IslandSign(root, c, i, bd, 5f, "Mover, melhorar ou demolir");
        }

        /// <summary>
        /// Production lot: corner posts at ±7 m, an animal pen for animal buildings, then bd.Plots
        /// plots. Their interacts carry global plot indices i*4+k, the same indices Update and
        /// PlotPos use.
        /// </summary>
        void IslandProd(int i, string kind, FarmBuildDef bd)
        {
            Transform root = IslandRoot(i, kind, out Vector3 c);
            float half = 7f;
            Material wood = Mats.Lit(new Color(0.45f, 0.32f, 0.2f));
            // Divides a->b into pieces about 2.5 m long, at least one. The 12.6 m pen side gives
            // round(5.04) = 5 spans of 2.52 m.
            void Side(Vector3 a, Vector3 b)
            {
                int n = Mathf.Max(1, Mathf.RoundToInt(Vector3.Distance(a, b) / 2.5f));
                for (int k = 0; k < n; k++)
                    IslandSpan(root, "isl_fence_wood", Vector3.Lerp(a, b, (float)k / n), Vector3.Lerp(a, b, (float)(k + 1) / n), wood);
            }
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    if (!IslandModel(root, "isl_fence_post", new Vector3(sx * half, 0f, sz * half), 0f, 0.5f, 1.2f))
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(sx * half, 0.35f, sz * half), new Vector3(0.28f, 0.7f, 0.28f), wood);

            // The pen is 12.6 by 7.4 m. Its front side (z0) is built as two fence runs leaving
            // -2.5..2.5 open, and a gate piece fills the gap only when that art exists.
            if (bd.Animal)
            {
                Mats.Prim(PrimitiveType.Cube, root, Vector3.up * 0.04f, new Vector3(12.6f, 0.08f, 7.4f), Mats.Lit(new Color(0.62f, 0.54f, 0.32f)));
                float x0 = -6.3f, x1 = 6.3f, z0 = -3.7f, z1 = 3.7f;
                Side(new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1));
                Side(new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1));
                Side(new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1));
                Side(new Vector3(x0, 0f, z0), new Vector3(-2.5f, 0f, z0));
                Side(new Vector3(2.5f, 0f, z0), new Vector3(x1, 0f, z0));
                if (Art.Has("isl_fence_gate"))
                    IslandSpan(root, "isl_fence_gate", new Vector3(-2.5f, 0f, z0), new Vector3(2.5f, 0f, z0), wood);
                if (!IslandModel(root, "isl_trough", new Vector3(0f, 0.05f, 2.9f), 0f, 3.2f))
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.3f, 3f), new Vector3(2.4f, 0.4f, 0.7f), wood);
                IslandModel(root, "isl_hay_0", new Vector3(-5.2f, 0.05f, 2.6f), 0f, 1.6f);
                IslandModel(root, "isl_hay_2", new Vector3(5.3f, 0.05f, 2.7f), 30f, 1.4f);
            }

            for (int k = 0; k < bd.Plots; k++)
            {
                // Plot k of lot i has global index i*4+k. PlotPos returns a world position, so the
                // lot centre is subtracted to get a root-local point.
                int p = i * 4 + k;
                Vector3 q = PlotPos(p, kind) - new Vector3(c.x, 0f, c.z);
                q.y = 0f;
                if (!bd.Animal)
                {
                    float r = 4.8f;
                    // Crop beds are fitted to 4.8 by 4.8 m and turned 90 degrees on alternate
                    // plots. Herb beds use another model and a stone-coloured border.
                    if (!Piece(root, bd.Herb ? "isl_bed_1" : "isl_bed_0", root.TransformPoint(q + Vector3.up * 0.02f), 90 * ((i + k) % 2), r, r))
                        Mats.Prim(PrimitiveType.Cube, root, q + Vector3.up * 0.06f, new Vector3(r, 0.16f, r),
                                  bd.Herb ? Mats.Lit(new Color(0.24f, 0.22f, 0.13f)) : Mats.Lit(new Color(0.3f, 0.2f, 0.12f)));
                    Material edge = bd.Herb ? Mats.Lit(new Color(0.42f, 0.42f, 0.4f)) : wood;
                    for (int t = 0; t < 4; t++)
                    {
                        Vector3 o = t == 0 ? new Vector3(r / 2f, 0f, 0f)
                                  : t == 1 ? new Vector3(-r / 2f, 0f, 0f)
                                  : t == 2 ? new Vector3(0f, 0f, r / 2f) : new Vector3(0f, 0f, -r / 2f);
                        Mats.Prim(PrimitiveType.Cube, root, q + o + Vector3.up * 0.12f,
                                  t < 2 ? new Vector3(0.18f, 0.24f, r) : new Vector3(r, 0.24f, 0.18f), edge);
                    }
                }
                Interacts.Add(new Interact
                {
                    Kind = "plot", Id = "plot" + p, Index = p,
                    Label = (bd.Animal ? "Vaga " : "Canteiro ") + (k + 1),
                    Sub = "", Pos = c + q + Vector3.up * 1f, Radius = bd.Animal ? 3.3f : 3f
                });
            }
            IslandSign(root, c, i, bd, half, "Mover ou demolir");
        }

        // ---------------- lagos ----------------

        void LakeFlats()
        {
            // Each circular lake becomes a zero-length segment with radius R+6, so Flatness is 0
            // over the lake and 2 m past its carve radius, keeping terrain noise out of the basin.
            // These are added after keeps is copied, so lakes do not hold back the edge rim.
            foreach (WaterArea w in Def.Water)
                if (w.Circle)
                    flats.Add((new Vector2(w.X, w.Z), new Vector2(w.X, w.Z), w.R + 4f + 2f));
        }

        /// <summary>
        /// Lowers the height inside R+4 of each circular lake by up to LakeDepth, easing in over
        /// the outer 8 m with SmoothStep. Example with R 10: within 6 m of the centre the full 1.7
        /// m is removed, and at 10 m, (14-10)/8 = 0.5 removes 0.85 m. Overlapping lakes add their
        /// depths.
        /// </summary>
        float LakeCarve(float x, float z, float h)
        {
            foreach (WaterArea w in Def.Water)
            {
                if (!w.Circle) continue;
                float r = w.R + 4f;
                float d = Mathf.Sqrt((x - w.X) * (x - w.X) + (z - w.Z) * (z - w.Z));
                if (d >= r) continue;
                h -= LakeDepth * Mathf.SmoothStep(0f, 1f, (r - d) / 8f);
            }
            return h;
        }

        /// <summary>
        /// Uses the same R+4 circle as LakeCarve; Scatter calls it to keep decoration out of lakes.
        /// </summary>
        bool InLake(float x, float z)
        {
            foreach (WaterArea w in Def.Water)
                if (w.Circle && (x - w.X) * (x - w.X) + (z - w.Z) * (z - w.Z) < (w.R + 4f) * (w.R + 4f)) return true;
            return false;
        }

        /// <summary>
        /// One transparent water disc per circular lake at BaseY-LakeLevel, matching the carve
        /// radius, with shadow casting off.
        /// </summary>
        void BuildLakes()
        {
            foreach (WaterArea w in Def.Water)
            {
                if (!w.Circle) continue;
                float r = w.R + 4f;
                GameObject go = Mats.Prim(PrimitiveType.Cylinder, transform, new Vector3(w.X, BaseY - LakeLevel, w.Z),
                    new Vector3(r * 2f, 0.02f, r * 2f), Mats.Transparent(new Color(0.12f, 0.42f, 0.55f, 0.8f)));
                go.name = "Lago";
                go.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Circular lakes use the lake level; anything else, null included, uses the sea level.
        /// </summary>
        public float WaterY(WaterArea w)
        {
            if (w == null || !w.Circle) return BaseY - SeaLevel;
            return BaseY - LakeLevel;
        }

        /// <summary>
        /// True when x,z lies in a water area and the terrain there is more than 12 cm below that
        /// water's surface. y carries the surface height whenever an area is found, even if the
        /// ground is too high. Without a terrain the result is false.
        /// </summary>
        public bool FishWater(float x, float z, out WaterArea area, out float y)
        {
            area = GameData.WaterAt(Def, x, z);
            y = 0f;
            if (area == null || !Terrain) return false;
            y = WaterY(area);
            return TerrainY(x, z) < y - 0.12f;
        }

        /// <summary>
        /// Checks that the terrain alone does not block the straight line from from to to; other
        /// colliders are ignored. The ray stops 0.4 m short, so a hit on the bank right at the
        /// target does not count. A missing terrain or collider, or a line under 0.5 m, counts as
        /// clear.
        /// </summary>
        public bool ClearToWater(Vector3 from, Vector3 to)
        {
            if (!Terrain) return true;
            TerrainCollider tc = Terrain.GetComponent<TerrainCollider>();
            if (!tc) return true;
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.5f) return true;
            return !tc.Raycast(new Ray(from, d / len), out RaycastHit _, len - 0.4f);
        }

        /// <summary>The loaded zone's walk grid (GameData.Cells, 5 m cells): its radius in cells.</summary>
        public static PackInfo Pack => new PackInfo { RadiusCells = Mathf.CeilToInt((Game.I && Game.I.Zone && Game.I.Zone.Def != null ? Game.I.Zone.Def.Size : 600f) / 2f / 5f) };
        /// <summary>
        /// Holds only the radius from Pack, which rounds half the zone size over 5 m up: Size 512
        /// gives ceil(51.2) = 52. Size 600 is used when no zone is loaded.
        /// </summary>
        public sealed class PackInfo { public int RadiusCells; }

        /// <summary>
        /// When the loaded zone has a terrain, the height is read from it and fromY is ignored.
        /// Otherwise a ray is cast down from fromY for fromY+500 m against Game.GroundMask,
        /// ignoring triggers. With no hit, the zone's BaseY is returned, or 0 without a zone. City
        /// zones have no Terrain, so they take the raycast path.
        /// </summary>
        public static float GroundY(float x, float z, float fromY = 600f)
        {
            ZoneRuntime zone = Game.I ? Game.I.Zone : null;
            if (zone && zone.Terrain)
                return zone.Terrain.SampleHeight(new Vector3(x, 0f, z)) + zone.Terrain.transform.position.y;
            if (Physics.Raycast(new Vector3(x, fromY, z), Vector3.down, out RaycastHit hit, fromY + 500f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            if (!Game.I || !Game.I.Zone) return 0f;
            return Game.I.Zone.BaseY;
        }

        // ---------------- montagem ----------------

        public IEnumerator Build(ZoneDef def)
        {
            // Def must be set first because every builder reads it. Non-city kinds build terrain,
            // wait a frame, then rooms or decoration, the farm root and the arena. Another frame
            // passes and Physics.SyncTransforms pushes moved colliders to physics before portals
            // and NPCs are placed, so the raycasts in Stand and PlaceY see them. Ambient effects
            // come last.
            Def = def;
            if (def.Kind == "city") BuildCity();
            else
            {
                BuildTerrain();
                yield return null;
                if (def.Rooms.Count > 0) BuildRoomDungeon();
                else
                {
                    BuildDecor();
                    if (def.Kind == "dungeon") BuildDungeon();
                }
                if (def.Kind == "farm") BuildFarm();
                if (def.Kind == "arena") BuildArena();
            }
            yield return null;
            Physics.SyncTransforms();
            foreach (PortalDef p in def.Portals) AddPortal(p);
            foreach (NpcDef n in def.Npcs) AddNpc(n);
            foreach (NpcDef n in def.ExtraNpcs) AddNpc(n);
            BuildAmbient();
        }

        /// <summary>
        /// City zones take BaseY from the spawn height. Cameras other than the player's and the
        /// menu camera are destroyed, and so are audio listeners not on the menu camera or under
        /// the player. A failing AmbientCity is logged, and CityTune is still added.
        /// </summary>
        void BuildCity()
        {
            BaseY = Def.SpawnY;
            if (Game.I.Player) Game.I.Player.Cam.clearFlags = CameraClearFlags.Skybox;
            foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (Game.I.Player && cam == Game.I.Player.Cam) continue;
                if (cam == Game.I.MenuCamera) continue;
                Destroy(cam.gameObject);
            }
            foreach (AudioListener al in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
            {
                if (Game.I.MenuCamera && al.gameObject == Game.I.MenuCamera.gameObject) continue;
                if (Game.I.Player && al.transform.IsChildOf(Game.I.Player.transform)) continue;
                Destroy(al);
            }
            try { AmbientCity(); }
            catch (System.Exception e) { Debug.LogException(e); }
            gameObject.AddComponent<CityTune>();
        }

        /// <summary>
        /// A stored height of 0 outside cities means on the ground, cast from 600 m. Otherwise the
        /// cast starts 3 m above the stored height (y 12 casts from 15), so it finds the surface
        /// just below that height rather than one far above.
        /// </summary>
        float PlaceY(float x, float z, float y)
        {
            if (y == 0f && Def.Kind != "city") return GroundY(x, z, 600f);
            return GroundY(x, z, y + 3f);
        }

        /// <summary>
        /// Interest points with radii used when terrain is built: they push the playable limits
        /// outward and widen the old-dungeon walls. The war centre and two farm areas of radius 58
        /// are included, and each room contributes its two opposite corners.
        /// </summary>
        IEnumerable<(float x, float z, float r)> Pois()
        {
            yield return (Def.SpawnX, Def.SpawnZ, 6f);
            if (Def.SpawnX2 != 0f || Def.SpawnZ2 != 0f) yield return (Def.SpawnX2, Def.SpawnZ2, 6f);
            foreach (PortalDef p in Def.Portals) yield return (p.X, p.Z, 7f);
            foreach (NpcDef n in Def.Npcs) yield return (n.X, n.Z, 6f);
            foreach (ChestSpot c in Def.Chests) yield return (c.X, c.Z, 5f);
            foreach (FlagDef f in Def.Flags) yield return (f.X, f.Z, 12f);
            if (Def.Kind == "war") yield return (0f, 0f, 28f);
            foreach (CampDef c in Def.Camps) yield return (c.X, c.Z, c.R + 3f);
            foreach (CampSite s in Def.Sites) yield return (s.X, s.Z, s.R + 6f);
            foreach (NodeCluster n in Def.Nodes) yield return (n.X, n.Z, n.R + 3f);
            if (Def.Kind == "farm")
            {
                float fr = 58f;
                yield return (0f, -10f, fr);
                yield return (0f, 14f, fr);
            }
            foreach (RoomDef r in Def.Rooms)
            {
                yield return (r.X0, r.Z0, 4f);
                yield return (r.X1, r.Z1, 4f);
            }
        }

        /// <summary>
        /// Standing point for portals and NPCs. Cities and terrain-less zones use PlaceY. Otherwise
        /// the point is clamped 3 m inside the limits and set on the terrain. In water biomes a
        /// point below BaseY-1.3 gets a 10 by 10 m pier block whose top is exactly that height
        /// (centre 3 m lower, 6 m tall), 0.3 m above the sea plane.
        /// </summary>
        Vector3 Stand(float x, float z, float y)
        {
            if (Def.Kind == "city" || !Terrain) return new Vector3(x, PlaceY(x, z, y), z);
            x = Mathf.Clamp(x, -limXn + 3f, limXp - 3f);
            z = Mathf.Clamp(z, -limZn + 3f, limZp - 3f);
            y = TerrainY(x, z);
            float pier = BaseY - 1.3f;
            if (GetBiome().Water && y < pier)
            {
                Mats.Prim(PrimitiveType.Cube, transform, new Vector3(x, pier - 3f, z), new Vector3(10f, 6f, 10f), Mats.Lit(new Color(0.4f, 0.34f, 0.26f)), true).name = "Píer";
                y = pier;
            }
            return new Vector3(x, y, z);
        }

        void AddPortal(PortalDef p)
        {
            if (p.Faction != 0 && p.Faction != Net.I.Self.Faction && Net.I.Self.Faction != 0) return;
            Vector3 at = Stand(p.X, p.Z, p.Y);
            ZoneDef to = p.To == "@home" || p.To == "@back" ? null : GameData.Zones[p.To];
            string fx = to == null ? "fx_portal_gold"
                      : to.Pvp ? "fx_portal_evil"
                      : to.Kind == "dungeon" ? "fx_portal_spark"
                      : to.Kind == "farm" || to.Kind == "open" ? "fx_portal_vine" : "fx_portal_ripple";
            GameObject go = new GameObject("Portal " + p.Id);
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            Color col = AmbientFx.PortalColor(to);
            // The portal faces the zone spawn horizontally. A look vector shorter than about 0.32
            // m, as for a portal on the spawn, keeps the default rotation.
            Vector3 look = (Game.I.Zone ? new Vector3(Def.SpawnX, at.y, Def.SpawnZ) : at + Vector3.forward) - at;
            look.y = 0f;
            if (look.sqrMagnitude > 0.1f) go.transform.rotation = Quaternion.LookRotation(look);
            Material stone = Mats.Lit(new Color(0.28f, 0.27f, 0.32f));
            Mats.Prim(PrimitiveType.Cube, go.transform, new Vector3(-1.5f, 1.9f, 0f), new Vector3(0.5f, 3.8f, 0.6f), stone);
            Mats.Prim(PrimitiveType.Cube, go.transform, new Vector3(1.5f, 1.9f, 0f), new Vector3(0.5f, 3.8f, 0.6f), stone);
            Mats.Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 3.95f, 0f), new Vector3(3.9f, 0.5f, 0.7f), stone);
            GameObject veil = Mats.Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 1.9f, 0f), new Vector3(2.5f, 3.6f, 0.06f), Mats.Transparent(new Color(col.r, col.g, col.b, 0.45f)));
            if (Amb.Portal(to, at + Vector3.up * 1.9f, go.transform.rotation)) Destroy(veil);
            else
            {
                GameObject v = Art.Spawn(fx, at + Vector3.up * 1.9f, go.transform.rotation, go.transform, false);
                if (v)
                {
                    v.transform.localScale = Vector3.one * 1.5f;
                    Destroy(veil);
                }
            }
            Light l = new GameObject("Luz").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.transform.localPosition = new Vector3(0f, 2f, 1f);
            l.color = col; l.range = 6f; l.intensity = 1.1f;
            // The interact sits 1.6 m above the foot; AmbientCityPois subtracts that offset again.
            Interacts.Add(new Interact { Kind = "portal", Id = p.Id, Label = p.Label, Sub = "Portal", Pos = at + Vector3.up * 1.6f, Radius = 4.5f, Portal = p });
        }

        /// <summary>
        /// Places an NPC at its standing point. A model that does not spawn becomes a gold capsule,
        /// and prop_ models are enlarged by 1.4. Other models are set to 1.08 with a capsule
        /// collider and, for humanoid rigs, an ActorAnim using melee clips.
        /// </summary>
        void AddNpc(NpcDef n)
        {
            Vector3 at = Stand(n.X, n.Z, n.Y);
            GameObject go = Art.Spawn(n.Model, at, Quaternion.Euler(0f, n.Yaw, 0f), transform, true);
            if (!go)
            {
                go = new GameObject(n.Id);
                go.transform.SetParent(transform, false);
                go.transform.position = at;
                Mats.Prim(PrimitiveType.Capsule, go.transform, Vector3.up, new Vector3(0.7f, 1f, 0.7f), Mats.Lit(Ui.Gold));
            }
            else if (n.Model.StartsWith("prop_")) go.transform.localScale *= 1.4f;
            else
            {
                go.transform.localScale = Vector3.one * 1.08f;
                Animator an = go.GetComponentInChildren<Animator>();
                if (an && an.isHuman) go.AddComponent<ActorAnim>().Init(an, Clips.Humanoid("melee"));
                CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                cc.center = Vector3.up * 0.9f; cc.height = 1.8f; cc.radius = 0.4f;
            }
            // Names with an em dash split into sub (before) and label (after): 'Mercado —
            // Vendedor' gives label 'Vendedor' and sub 'Mercado'. Names without one keep the whole
            // name as label.
            string label = n.Name.Contains("—") ? n.Name.Substring(n.Name.IndexOf('—') + 1).Trim() : n.Name;
            string sub = n.Name.Contains("—") ? n.Name.Substring(0, n.Name.IndexOf('—')).Trim() : "";
            // The interact sits 2.1 m above the foot, the offset AmbientCityPois removes.
            Interacts.Add(new Interact { Kind = "npc", Id = n.Id, Label = label, Sub = sub, Pos = at + Vector3.up * 2.1f, Radius = 4.2f, Npc = n });
        }

        /// <summary>
        /// Returns a fresh struct per call. Beach and island share colours, with island using far
        /// fewer trees, rocks and bushes. Water is set only for beach, island and swamp, and Night
        /// for the dg_ themes, crypt and fortress. Any biome not listed, forest included, uses the
        /// default.
        /// </summary>
        Biome GetBiome()
        {
            switch (Def.Biome)
            {
                case "beach":
                case "island":
                    return new Biome { A = new Color(0.6f, 0.53f, 0.36f), B = new Color(0.25f, 0.38f, 0.18f), Fog = new Color(0.62f, 0.78f, 0.9f), Sun = new Color(1f, 0.95f, 0.84f), Ambient = new Color(0.42f, 0.46f, 0.52f), Sky = new Color(0.4f, 0.62f, 0.9f), FogDensity = 0.0028f, SunIntensity = 1f, Hills = 4f, Tree = "beach_tree", Trees = Def.Biome == "island" ? 26 : 190, Rocks = Def.Biome == "island" ? 10 : 70, Bushes = Def.Biome == "island" ? 20 : 150, Water = true };
                case "swamp":
                    return new Biome { A = new Color(0.24f, 0.33f, 0.2f), B = new Color(0.3f, 0.26f, 0.18f), Fog = new Color(0.36f, 0.46f, 0.4f), Sun = new Color(0.82f, 0.92f, 0.78f), Ambient = new Color(0.36f, 0.42f, 0.4f), Sky = new Color(0.4f, 0.5f, 0.48f), FogDensity = 0.011f, SunIntensity = 0.85f, Hills = 5f, Tree = "swamp_tree", Trees = 230, Rocks = 70, Bushes = 200, Water = true };
                case "ash":
                    return new Biome { A = new Color(0.3f, 0.28f, 0.28f), B = new Color(0.42f, 0.22f, 0.16f), Fog = new Color(0.5f, 0.34f, 0.28f), Sun = new Color(1f, 0.62f, 0.42f), Ambient = new Color(0.42f, 0.34f, 0.32f), Sky = new Color(0.46f, 0.3f, 0.26f), FogDensity = 0.008f, SunIntensity = 1f, Hills = 9f, Tree = "ash_tree", Trees = 120, Rocks = 150, Bushes = 20 };
                case "warfield":
                    return new Biome { A = new Color(0.32f, 0.3f, 0.18f), B = new Color(0.26f, 0.21f, 0.15f), Fog = new Color(0.62f, 0.58f, 0.5f), Sun = new Color(1f, 0.86f, 0.66f), Ambient = new Color(0.4f, 0.38f, 0.36f), Sky = new Color(0.62f, 0.62f, 0.58f), FogDensity = 0.006f, SunIntensity = 1.15f, Hills = 3f, Tree = "ash_tree", Trees = 50, Rocks = 70, Bushes = 60 };
                case "dg_dwarf":
                    return new Biome { A = new Color(0.24f, 0.21f, 0.18f), B = new Color(0.15f, 0.13f, 0.12f), Fog = new Color(0.07f, 0.055f, 0.04f), Sun = new Color(1f, 0.82f, 0.6f), Ambient = new Color(0.4f, 0.35f, 0.3f), Sky = new Color(0.03f, 0.025f, 0.02f), FogDensity = 0.011f, SunIntensity = 0.55f, Hills = 0f, Tree = "", Night = true };
                case "dg_polygon":
                    return new Biome { A = new Color(0.22f, 0.24f, 0.28f), B = new Color(0.13f, 0.15f, 0.18f), Fog = new Color(0.04f, 0.06f, 0.1f), Sun = new Color(0.6f, 0.72f, 1f), Ambient = new Color(0.32f, 0.37f, 0.48f), Sky = new Color(0.02f, 0.03f, 0.06f), FogDensity = 0.012f, SunIntensity = 0.55f, Hills = 0f, Tree = "", Night = true };
                case "dg_realms":
                    return new Biome { A = new Color(0.25f, 0.18f, 0.16f), B = new Color(0.16f, 0.1f, 0.09f), Fog = new Color(0.11f, 0.04f, 0.03f), Sun = new Color(1f, 0.55f, 0.38f), Ambient = new Color(0.44f, 0.3f, 0.27f), Sky = new Color(0.06f, 0.02f, 0.02f), FogDensity = 0.011f, SunIntensity = 0.6f, Hills = 0f, Tree = "", Night = true };
                case "dg_corrupt":
                    return new Biome { A = new Color(0.22f, 0.16f, 0.24f), B = new Color(0.14f, 0.08f, 0.16f), Fog = new Color(0.09f, 0.03f, 0.1f), Sun = new Color(0.95f, 0.45f, 0.75f), Ambient = new Color(0.4f, 0.28f, 0.42f), Sky = new Color(0.05f, 0.02f, 0.06f), FogDensity = 0.012f, SunIntensity = 0.6f, Hills = 0f, Tree = "", Night = true };
                case "crypt":
                    return new Biome { A = new Color(0.3f, 0.33f, 0.38f), B = new Color(0.2f, 0.22f, 0.26f), Fog = new Color(0.05f, 0.08f, 0.13f), Sun = new Color(0.55f, 0.65f, 0.95f), Ambient = new Color(0.34f, 0.38f, 0.5f), Sky = new Color(0.03f, 0.05f, 0.09f), FogDensity = 0.01f, SunIntensity = 0.7f, Hills = 0f, Tree = "", Rocks = 30, Night = true };
                case "arena":
                    return new Biome { A = new Color(0.74f, 0.64f, 0.46f), B = new Color(0.6f, 0.5f, 0.36f), Fog = new Color(0.72f, 0.7f, 0.64f), Sun = new Color(1f, 0.93f, 0.8f), Ambient = new Color(0.48f, 0.46f, 0.44f), Sky = new Color(0.42f, 0.62f, 0.9f), FogDensity = 0.0025f, SunIntensity = 1.1f, Hills = 0f, Tree = "" };
                case "fortress":
                    return new Biome { A = new Color(0.36f, 0.3f, 0.28f), B = new Color(0.24f, 0.18f, 0.17f), Fog = new Color(0.12f, 0.06f, 0.05f), Sun = new Color(1f, 0.6f, 0.45f), Ambient = new Color(0.46f, 0.34f, 0.32f), Sky = new Color(0.08f, 0.03f, 0.03f), FogDensity = 0.009f, SunIntensity = 0.75f, Hills = 0f, Tree = "", Rocks = 40, Night = true };
                default:
                    return new Biome { A = new Color(0.17f, 0.31f, 0.13f), B = new Color(0.28f, 0.23f, 0.15f), Fog = new Color(0.56f, 0.72f, 0.8f), Sun = new Color(1f, 0.94f, 0.82f), Ambient = new Color(0.38f, 0.44f, 0.44f), Sky = new Color(0.38f, 0.6f, 0.88f), FogDensity = 0.0042f, SunIntensity = 1f, Hills = 7f, Tree = "forest_tree", Trees = 260, Rocks = 80, Bushes = 220 };
            }
        }

        // 0 dentro de algum segmento (mais o raio), subindo suavemente até 1 à distância `fall`
        static float Mask(List<(Vector2 a, Vector2 b, float r)> list, float x, float z, float fall)
        {
            // Distance to each segment uses the projection clamped to 0..1, so points past an end
            // measure to that end. Example: r 12 and fall 14 at 19 m gives (19-12)/14 = 0.5, which
            // SmoothStep leaves at 0.5. The minimum over all segments wins, and the loop stops
            // once it reaches 0; an empty list gives 1.
            float m = 1f;
            Vector2 p = new Vector2(x, z);
            foreach ((Vector2 a, Vector2 b, float r) in list)
            {
                Vector2 ab = b - a;
                float len2 = ab.sqrMagnitude;
                float t = len2 < 0.01f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
                m = Mathf.Min(m, Mathf.SmoothStep(0f, 1f, (Vector2.Distance(p, a + ab * t) - r) / fall));
                if (m <= 0f) break;
            }
            return m;
        }

        /// <summary>
        /// 0 inside a flattened area, rising to 1 at 14 m beyond it; heights, textures and scatter
        /// rules all read it.
        /// </summary>
        float Flatness(float x, float z) { return Mask(flats, x, z, 14f); }

        /// <summary>
        /// 64 by 64 mipmapped tile of colour c with per-pixel brightness 1 + (Next-0.5)*contrast.
        /// For Next values in 0..1 that spans 1 ± contrast/2, so 0.14 gives 0.93 to 1.07. The seed
        /// mixes in the red channel, so the two terrain layers get different speckle.
        /// </summary>
        Texture2D NoiseTex(Color c, float contrast)
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGB24, true);
            Lcg rng = new Lcg(Def.Seed + (int)(c.r * 1000f));
            for (int x = 0; x < 64; x++)
                for (int y = 0; y < 64; y++)
                {
                    float k = 1f + (rng.Next() - 0.5f) * contrast;
                    tex.SetPixel(x, y, new Color(c.r * k, c.g * k, c.b * k));
                }
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        /// <summary>
        /// Builds the heightmap terrain, its textures, edge walls, sea plane, lakes, sun, fog and
        /// sky. Limits are fixed first and flat areas second, so the height loop sees their final
        /// values.
        /// </summary>
        void BuildTerrain()
        {
            Biome b = GetBiome();
            float size = Def.Size;
            float height = 60f;
            float half = size / 2f;
            // lim is where the limits start and edge is their cap: a 600 m land zone starts at 288
            // and caps at 298, a water zone at 270 and 292. off is how far inside a limit the rim
            // begins to rise.
            float lim = half - (b.Water ? 30 : 12);
            float edge = half - (b.Water ? 8 : 2);
            float off = b.Water ? 8 : 26;
            // Inner clamps a point to off+4 m inside the limits, with each bound at least 4 m.
            // Every flat area is a segment from its point to this inner point, so a point near the
            // edge gets a flat corridor inward through the rim.
            Vector2 Inner(float px, float pz)
            {
                return new Vector2(Mathf.Clamp(px, -Mathf.Max(4f, limXn - off - 4f), Mathf.Max(4f, limXp - off - 4f)),
                                   Mathf.Clamp(pz, -Mathf.Max(4f, limZn - off - 4f), Mathf.Max(4f, limZp - off - 4f)));
            }
            void Flat(float px, float pz, float pr)
            {
                flats.Add((new Vector2(px, pz), Inner(px, pz), pr));
            }

            // Limits start at lim, grow to cover every interest point plus its radius, and are
            // then capped at edge. Example on a 600 m land zone: a portal at x 295 with radius 7
            // asks for 302 and is capped at 298.
            limXn = limXp = limZn = limZp = lim;
            foreach ((float x, float z, float r) in Pois())
            {
                limXp = Mathf.Max(limXp, x + r);
                limXn = Mathf.Max(limXn, -x + r);
                limZp = Mathf.Max(limZp, z + r);
                limZn = Mathf.Max(limZn, -z + r);
            }
            limXp = Mathf.Min(limXp, edge);
            limXn = Mathf.Min(limXn, edge);
            limZp = Mathf.Min(limZp, edge);
            limZn = Mathf.Min(limZn, edge);

            Flat(Def.SpawnX, Def.SpawnZ, 12f);
            if (Def.SpawnX2 != 0f || Def.SpawnZ2 != 0f) Flat(Def.SpawnX2, Def.SpawnZ2, 12f);
            foreach (PortalDef p in Def.Portals) Flat(p.X, p.Z, 9f);
            foreach (CampDef c in Def.Camps) Flat(c.X, c.Z, c.R + 3f);
            foreach (CampSite s in Def.Sites) Flat(s.X, s.Z, s.R + 5f);
            foreach (ChestSpot c in Def.Chests) Flat(c.X, c.Z, 5f);
            foreach (FlagDef f in Def.Flags) Flat(f.X, f.Z, 15f);
            foreach (NpcDef n in Def.Npcs) Flat(n.X, n.Z, 6f);
            if (Def.Kind == "war") Flat(0f, 0f, 30f);
            // keeps is the flats so far plus resource nodes. The rim is masked by keeps, while the
            // farm area and lakes added afterwards only suppress noise.
            keeps.AddRange(flats);
            foreach (NodeCluster n in Def.Nodes) keeps.Add((new Vector2(n.X, n.Z), Inner(n.X, n.Z), n.R));
            // The farm area is a 50 m capsule along z from -10 to 14.
            if (Def.Kind == "farm") flats.Add((new Vector2(0f, -10f), new Vector2(0f, 14f), 50f));
            LakeFlats();

            float[,] h = new float[257, 257];
            float seed = Def.Seed * 13.7f;
            bool flatWorld = Def.Kind == "dungeon";
            if (Def.Kind == "arena") flatWorld = true;
            for (int zi = 0; zi < 257; zi++)
                for (int xi = 0; xi < 257; xi++)
                {
                    float x = -half + size * xi / 256f;
                    float z = -half + size * zi / 256f;
                    // Two seed-offset Perlin octaves: a broad one centred near 0 and a finer one
                    // at weight 0.45. Their sum, times the biome's Hills and Flatness, is added to
                    // BaseY.
                    float n = (Mathf.PerlinNoise(seed + x * 0.012f, seed + z * 0.012f) - 0.45f) * 1.6f
                            + (Mathf.PerlinNoise(seed * 2f + x * 0.045f, z * 0.045f) - 0.5f) * 0.45f;
                    float y = BaseY + n * b.Hills * Flatness(x, z);
                    // rim is 0 until a point is off metres short of the nearest limit, and reaches
                    // 1 34 m further out. On land it raises the ground up to 34 m times 0.7..1.3
                    // noise; in water biomes it sinks the ground toward BaseY-5. Dungeons and
                    // arenas skip the land lift and the keep mask.
                    float rim = Mathf.InverseLerp(0f, 34f, Mathf.Max(Mathf.Max(x - limXp, -x - limXn), Mathf.Max(z - limZp, -z - limZn)) + off);
                    if (rim > 0f && !flatWorld) rim = Mathf.SmoothStep(0f, 1f, rim) * Mask(keeps, x, z, b.Water ? 10f : 16f);
                    if (b.Water) y = Mathf.Lerp(y, BaseY - 5f, rim);
                    else if (!flatWorld) y += rim * 34f * (0.7f + 0.6f * Mathf.PerlinNoise(x * 0.03f, z * 0.03f));
                    y = LakeCarve(x, z, y);
                    // Heights are normalised by the 60 m terrain height, so BaseY 20 maps to
                    // 0.333; anything outside 0..60 is clamped.
                    h[zi, xi] = Mathf.Clamp01(y / height);
                }

            TerrainData td = new TerrainData { heightmapResolution = 257, alphamapResolution = 256 };
            td.size = new Vector3(size, height, size);
            td.SetHeights(0, 0, h);
            TerrainLayer la = new TerrainLayer { diffuseTexture = NoiseTex(b.A, 0.14f), tileSize = new Vector2(7f, 7f), smoothness = 0f };
            TerrainLayer lb = new TerrainLayer { diffuseTexture = NoiseTex(b.B, 0.18f), tileSize = new Vector2(7f, 7f), smoothness = 0f };
            td.terrainLayers = new[] { la, lb };
            float[,,] mix = new float[256, 256, 2];
            for (int zi = 0; zi < 256; zi++)
                for (int xi = 0; xi < 256; xi++)
                {
                    float x = -half + size * xi / 255f;
                    float z = -half + size * zi / 255f;
                    // The second layer's weight comes from coarse noise. In flattened areas
                    // (Flatness under 0.6) it is at least 0.75*(1-fl), so clearings and paths show
                    // the second texture; Flatness 0 gives 0.75.
                    float t = Mathf.Clamp01((Mathf.PerlinNoise(seed + x * 0.03f, z * 0.03f) - 0.42f) * 3.2f);
                    float fl = Flatness(x, z);
                    if (fl < 0.6f) t = Mathf.Max(t, 0.75f * (1f - fl));
                    mix[zi, xi, 0] = 1f - t;
                    mix[zi, xi, 1] = t;
                }
            td.SetAlphamaps(0, 0, mix);

            GameObject tgo = UnityEngine.Terrain.CreateTerrainGameObject(td);
            tgo.transform.SetParent(transform, false);
            // The terrain is shifted by half its size so the zone centre is the world origin.
            tgo.transform.position = new Vector3(-half, 0f, -half);
            Terrain = tgo.GetComponent<Terrain>();
            Material tmat = Resources.Load<Material>("Mats/Terrain");
            if (tmat) Terrain.materialTemplate = tmat;
            Terrain.heightmapPixelError = 6f;
            Terrain.shadowCastingMode = ShadowCastingMode.On;

            // quatro paredes invisíveis na borda jogável
            for (int k = 0; k < 4; k++)
            {
                // Four invisible walls on the limits, 120 m tall and as long as the whole terrain;
                // BuildArena finds them by the name Limite and removes them.
                BoxCollider bc = new GameObject("Limite").AddComponent<BoxCollider>();
                bc.transform.SetParent(transform, false);
                float px = k == 0 ? limXp : k == 1 ? -limXn : 0f;
                float pz = k == 2 ? limZp : k == 3 ? -limZn : 0f;
                bc.transform.position = new Vector3(px, BaseY + 20f, pz);
                bc.size = k < 2 ? new Vector3(2f, 120f, size) : new Vector3(size, 120f, 2f);
            }

            // Water biomes get a sea plane three times the terrain size at BaseY-SeaLevel.
            if (b.Water)
                Mats.Prim(PrimitiveType.Cube, transform, new Vector3(0f, BaseY - SeaLevel, 0f), new Vector3(size * 3f, 0.1f, size * 3f),
                    Mats.Transparent(Def.Biome == "swamp" ? new Color(0.18f, 0.3f, 0.22f, 0.82f) : new Color(0.1f, 0.45f, 0.62f, 0.78f))).name = "Água";
            BuildLakes();

            Light sun = new GameObject("Sol").AddComponent<Light>();
            sun.transform.SetParent(transform, false);
            sun.type = LightType.Directional;
            sun.color = b.Sun;
            sun.intensity = b.SunIntensity;
            // Night biomes get a steeper sun, 62 degrees instead of 48, and the seed turns its
            // heading.
            sun.transform.rotation = Quaternion.Euler(b.Night ? 62 : 48, 35 + Def.Seed, 0f);
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.75f;
            RenderSettings.sun = sun;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = b.Ambient;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = b.Fog;
            RenderSettings.fogDensity = b.FogDensity;
            Material sky = Resources.Load<Material>("Mats/Sky");
            // Night biomes, or a missing sky material, leave no skybox, and the player camera then
            // clears to the fog colour.
            if (sky && !b.Night)
            {
                Material m = new Material(sky);
                m.SetColor("_SkyTint", b.Sky);
                m.SetColor("_GroundColor", b.Fog);
                m.SetFloat("_Exposure", 1f);
                m.SetFloat("_AtmosphereThickness", 0.9f);
                RenderSettings.skybox = m;
            }
            else RenderSettings.skybox = null;
            if (Game.I.Player)
            {
                Game.I.Player.Cam.clearFlags = RenderSettings.skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                Game.I.Player.Cam.backgroundColor = b.Fog;
            }
            Gfx.ShadowDistance = 130f;
            // Only open, war and farm zones get the day/night cycle.
            if (Def.Kind == "open" || Def.Kind == "war" || Def.Kind == "farm")
                gameObject.AddComponent<DayNight>().Init(sun, RenderSettings.skybox, b.Sun, b.Ambient, b.Fog, b.Sky, b.SunIntensity, 35 + Def.Seed);
        }

        /// <summary>
        /// Terrain surface height at x,z in world units; BaseY before a terrain exists.
        /// </summary>
        float TerrainY(float x, float z)
        {
            if (!Terrain) return BaseY;
            return Terrain.SampleHeight(new Vector3(x, 0f, z)) + Terrain.transform.position.y;
        }

        /// <summary>
        /// Places up to count random pieces of an art group across the zone square (half size minus
        /// 16 m, not the playable limits), with at most 6 tries per piece. A try is rejected when
        /// Flatness is below minFlat, near a camp site, in a lake, inside the farm area, or under
        /// BaseY-1.2 in water biomes. sink lowers the piece into the ground, and the random scale
        /// gets an extra factor of 1.2.
        /// </summary>
        void Scatter(Transform root, string group, int count, Lcg rng, float minScale, float maxScale, bool keepColliders, float minFlat, float sink = 0f)
        {
            List<string> keys = Art.Group(group);
            if (keys.Count == 0 || count <= 0) return;
            float lim = Def.Size / 2f - 16f;
            for (int placed = 0, tries = 0; placed < count && tries < count * 6; tries++)
            {
                float x = rng.Range(-lim, lim);
                float z = rng.Range(-lim, lim);
                if (Flatness(x, z) < minFlat || InSite(x, z, 3f) || InLake(x, z)) continue;
                if (Def.Kind == "farm")
                {
                    // nada dentro da área da fazenda
                    float dz = z - Mathf.Clamp(z, -10f, 14f);
                    // The farm exclusion measures from the z segment -10..14 on the x axis with
                    // radius 62. Example: x 30, z 20 gives dz 6, and 900+36 < 3844, so the try is
                    // rejected.
                    float fr = 62f;
                    if (x * x + dz * dz < fr * fr) continue;
                }
                float y = TerrainY(x, z);
                if (GetBiome().Water && y < BaseY - 1.2f) continue;
                GameObject go = Art.Spawn(keys[rng.Int(0, keys.Count)], new Vector3(x, y - sink, z), Quaternion.Euler(0f, rng.Range(0f, 360f), 0f), root, false);
                if (!go) continue;
                go.transform.localScale *= rng.Range(minScale, maxScale) * 1.2f;
                if (!keepColliders)
                    foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
                placed++;
            }
        }

        /// <summary>
        /// All scatter calls share one rng seeded with Def.Seed*31+5, so the call order fixes each
        /// zone's layout. Flowers and grass appear only in daylight biomes other than ash. Statues
        /// appear only in war zones or ash, where AmbientOpen finds them later by name.
        /// </summary>
        void BuildDecor()
        {
            Biome b = GetBiome();
            Lcg rng = new Lcg(Def.Seed * 31 + 5);
            Transform root = new GameObject("Decoração").transform;
            root.SetParent(transform, false);
            if (b.Tree != "") Scatter(root, b.Tree, b.Trees, rng, 0.9f, 1.5f, true, 0.85f, 0.15f);
            if (Def.Biome == "forest") Scatter(root, "glow_tree", 6, rng, 0.8f, 1.1f, true, 0.9f);
            Scatter(root, "bigrock", b.Rocks / 4, rng, 0.5f, 1.1f, true, 0.95f, 0.6f);
            Scatter(root, "rock", b.Rocks, rng, 0.8f, 1.8f, true, 0.6f, 0.1f);
            Scatter(root, "bush", b.Bushes, rng, 0.9f, 1.5f, false, 0.3f);
            if (!b.Night && Def.Biome != "ash")
            {
                Scatter(root, "flower", b.Bushes / 2, rng, 0.9f, 1.4f, false, 0.2f);
                Scatter(root, "grass", b.Bushes, rng, 1f, 1.8f, false, 0f);
            }
            if (Def.Kind == "war" || Def.Biome == "ash") Scatter(root, "statue", 14, rng, 1.2f, 2.2f, true, 0.7f, 0.2f);

            // tochas em volta dos acampamentos de elite fora das zonas abertas
            foreach (CampDef c in Def.Camps)
            {
                // Camps of non-zero rank outside open zones get four torches at R+4 m, 90 degrees
                // apart starting from 0.6 rad; rank 2 lights are redder.
                MobDef mob = GameData.Mobs[c.Mob];
                if (mob.Rank == 0 || Def.Kind == "open") continue;
                float gy = TerrainY(c.X, c.Z);
                for (int k = 0; k < 4; k++)
                {
                    float a = k * Mathf.PI / 2f + 0.6f;
                    Vector3 at = new Vector3(c.X + Mathf.Sin(a) * (c.R + 4f), gy, c.Z + Mathf.Cos(a) * (c.R + 4f));
                    FlameFx(at + Vector3.up * 2.4f, root, 1.8f);
                    Mats.Prim(PrimitiveType.Cylinder, root, at + Vector3.up * 1.2f, new Vector3(0.25f, 1.2f, 0.25f), Mats.Lit(new Color(0.2f, 0.16f, 0.12f)));
                    Light l = new GameObject("Tocha").AddComponent<Light>();
                    l.transform.SetParent(root, false);
                    l.transform.position = at + Vector3.up * 2.8f;
                    l.color = mob.Rank == 2 ? new Color(1f, 0.35f, 0.2f) : new Color(1f, 0.7f, 0.35f);
                    l.range = 14f; l.intensity = 2.4f;
                }
            }
            if (Def.Sites.Count > 0) BuildCamps(root);
        }

        /// <summary>
        /// Old-style dungeon: four 14 m walls, rows of pillars with torches, and random crates and
        /// statues. xr is at least 36% of the size, widened to enclose every interest point, then
        /// kept 2 m inside the nearer x limit.
        /// </summary>
        void BuildDungeon()
        {
            Transform root = new GameObject("Masmorra").transform;
            root.SetParent(transform, false);
            float half = Def.Size / 2f - 14f;
            Biome bio = GetBiome();
            Material wall = Mats.Lit(bio.B * 1.25f);
            Material pillar = Mats.Lit(bio.A * 1.3f);
            float y = BaseY;
            float xr = Def.Size * 0.36f;
            float zn = limZn - 2f, zp = limZp - 2f;
            foreach ((float x, float z, float r) in Pois()) xr = Mathf.Max(xr, Mathf.Abs(x) + r);
            xr = Mathf.Min(xr, Mathf.Min(limXn, limXp) - 2f);
            // The side walls span z from -zn to zp: centre (zp-zn)/2 and length zn+zp plus 3 m of
            // overlap. With both at 280, the centre is 0 and the length 563.
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(-xr, y + 7f, (zp - zn) / 2f), new Vector3(3f, 14f, zn + zp + 3f), wall, true);
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(xr, y + 7f, (zp - zn) / 2f), new Vector3(3f, 14f, zn + zp + 3f), wall, true);
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, y + 7f, -zn), new Vector3(xr * 2f + 3f, 14f, 3f), wall, true);
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, y + 7f, zp), new Vector3(xr * 2f + 3f, 14f, 3f), wall, true);
            Lcg rng = new Lcg(Def.Seed);
            // Pillar pairs every 16 m along z, 5 m inside the side walls, each with an inward
            // flame and light; crypt light is blue.
            for (float z = -half + 12f; z < half - 6f; z += 16f)
                foreach (float s in new[] { -1f, 1f })
                {
                    Vector3 at = new Vector3(s * (xr - 5f), y, z);
                    Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * 5f, new Vector3(2.2f, 10f, 2.2f), pillar, true);
                    FlameFx(at + new Vector3(-s * 1.4f, 3.4f, 0f), root, 2f);
                    Light l = new GameObject("Tocha").AddComponent<Light>();
                    l.transform.SetParent(root, false);
                    l.transform.position = at + new Vector3(-s * 2f, 3.8f, 0f);
                    l.color = Def.Biome == "crypt" ? new Color(0.5f, 0.8f, 1f) : new Color(1f, 0.55f, 0.3f);
                    l.range = 30f; l.intensity = 3.6f;
                }
            List<string> crates = Art.Group("crate");
            List<string> statues = Art.Group("statue");
            // 46 tries, not 46 pieces: tries on flattened ground (Flatness under 0.5) or with an
            // empty set are skipped. Every fifth try uses statues when any exist.
            for (int i = 0; i < 46; i++)
            {
                float x = rng.Range(-xr + 8f, xr - 8f);
                float z = rng.Range(-half + 10f, half - 10f);
                if (Flatness(x, z) < 0.5f) continue;
                List<string> set = i % 5 == 0 && statues.Count > 0 ? statues : crates;
                if (set.Count == 0) continue;
                GameObject go = Art.Spawn(set[rng.Int(0, set.Count)], new Vector3(x, y, z), Quaternion.Euler(0f, rng.Range(0f, 360f), 0f), root, false);
                if (go) go.transform.localScale *= set == statues ? 1.8f : 1.3f;
            }
        }

        /// <summary>
        /// Uses the player's farm layout when both coordinate lists cover the lot index, otherwise
        /// GameData's default layout. y is 0, and callers set it from the terrain.
        /// </summary>
        public static Vector3 LotPos(int lot)
        {
            SelfState s = Net.I ? Net.I.Self : null;
            if (s != null && s.FarmX != null && s.FarmZ != null && lot < s.FarmX.Count && lot < s.FarmZ.Count)
                return new Vector3(s.FarmX[lot], 0f, s.FarmZ[lot]);
            GameData.FarmLotPos(lot, out float x, out float z);
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Plot p belongs to lot p/4 and is slot p%4 in it; plot 9 is slot 1 of lot 2, offset by a
        /// kind-specific amount.
        /// </summary>
        public static Vector3 PlotPos(int plot, string kind)
        {
            Vector3 lot = LotPos(plot / 4);
            GameData.FarmPlotOffset(plot % 4, kind, out float ox, out float oz);
            return new Vector3(lot.x + ox, 0f, lot.z + oz);
        }

        /// <summary>
        /// Only creates the root; Update builds lots and plots under it once farm state arrives.
        /// </summary>
        void BuildFarm()
        {
            plotsRoot = new GameObject("Fazenda").transform;
            plotsRoot.SetParent(transform, false);
        }

        // redesenha lotes e canteiros quando o estado da fazenda muda
        void Update()
        {
            // Runs only on farm zones with a built root, and only when the state lists at least 23
            // lots.
            if (Def == null || Def.Kind != "farm" || !plotsRoot) return;
            SelfState s = Net.I.Self;
            if (s == null || s.FarmLots == null || s.FarmLots.Count < 23) return;
            for (int i = 0; i < 23; i++)
            {
                Vector3 lp = LotPos(i);
                // A lot's key is kind@x,z plus its level suffix, so a change of building, position
                // or level rebuilds it. FarmLotFx runs before the key is stored, so it can tell a
                // first draw (null key) from a change.
                string key = s.FarmLots[i] + "@" + lp.x + "," + lp.z + IslandLvKey(s, i);
                if (lotKey[i] == key) continue;
                FarmLotFx(i, lotKey[i] == null, s.FarmLots[i]);
                lotKey[i] = key;
                RebuildLot(i, s.FarmLots[i]);
            }
            // Plots are processed after lots. RebuildLot clears the keys of its four plots, so a
            // rebuilt lot's plots are redrawn in this same call, and FarmPlotFx sees a null old
            // key and plays nothing.
            for (int i = 0; i < FarmPlots && i < s.Plots.Count; i++)
            {
                PlotState ps = s.Plots[i];
                string kind = s.FarmLots[i / 4];
                // Plot key: seed, '!' when ready, '~' when watered, '@' and the lot kind, then the
                // growth-stage suffix; FarmPlotFx parses the previous one.
                string key = ps.Seed + (ps.Ready ? "!" : "") + (ps.Watered ? "~" : "") + "@" + kind + IslandStage(ps);
                if (plotKey[i] == key) continue;
                FarmPlotFx(i, plotKey[i], ps, kind);
                plotKey[i] = key;
                if (plotVisual[i]) Destroy(plotVisual[i]);
                // Empty seeds and unknown crops leave the plot bare after its old visual was
                // removed.
                if (ps.Seed == "" || !GameData.Crops.TryGetValue(ps.Seed, out CropDef crop)) continue;
                Vector3 at = PlotPos(i, kind);
                at.y = TerrainY(at.x, at.z) + 0.15f;
                GameObject go = new GameObject("Cultivo " + i);
                go.transform.SetParent(plotsRoot, false);
                go.transform.position = at;
                plotVisual[i] = go;
                if (crop.Animal)
                {
                    // Animals without breed art fall back to fixed models: chicks to hen or chick
                    // by readiness, everything else to a cow. Young calves get an extra 0.55 on
                    // top of the stage scale.
                    string model = IslandAnimalModel(ps) ?? (ps.Seed == "chick" ? (ps.Ready ? "farm_hen" : "farm_chick") : "farm_cow");
                    GameObject a = Art.Spawn(model, at, Quaternion.Euler(0f, 140 + i * 37, 0f), go.transform, true);
                    if (a)
                    {
                        a.transform.localScale *= (ps.Seed == "calf" && !ps.Ready ? 0.55f : 1f) * IslandAnimalScale(ps, model);
                        Animator an = a.GetComponentInChildren<Animator>();
                        if (an) a.AddComponent<ActorAnim>().Init(an, Clips.FromOwn(Art.Clips(model) ?? new AnimationClip[0]));
                    }
                }
                else if (!CropArt(go.transform, crop, ps.Ready, i))
                {
                    // Primitive crop when there is no crop art: a 3 by 3 grid 1.3 m apart of stems
                    // 0.3 m tall. Ready crops have 0.9 m stems with a coloured fruit, and pumpkins
                    // get a larger fruit low on the ground.
                    Color fruit = ps.Seed == "seed_carrot" ? new Color(1f, 0.55f, 0.15f)
                                : ps.Seed == "seed_wheat" ? new Color(0.92f, 0.8f, 0.35f)
                                : ps.Seed == "seed_pumpkin" ? new Color(0.95f, 0.45f, 0.1f)
                                : ps.Seed == "seed_saffron" ? new Color(1f, 0.82f, 0.2f) : new Color(0.55f, 0.75f, 1f);
                    for (int k = 0; k < 9; k++)
                    {
                        Vector3 o = new Vector3((k % 3 - 1) * 1.3f, 0f, (k / 3 - 1) * 1.3f);
                        float h = ps.Ready ? 0.9f : 0.3f;
                        Mats.Prim(PrimitiveType.Cylinder, go.transform, o + Vector3.up * h * 0.5f, new Vector3(0.12f, h * 0.5f, 0.12f), Mats.Lit(new Color(0.25f, 0.6f, 0.2f)));
                        if (ps.Ready)
                            Mats.Prim(PrimitiveType.Sphere, go.transform, o + Vector3.up * (ps.Seed == "seed_pumpkin" ? 0.25f : h),
                                      Vector3.one * (ps.Seed == "seed_pumpkin" ? 0.6f : 0.32f), Mats.Lit(fruit));
                    }
                }
                // Watered crop plots get a dark square of wet soil just under the visual.
                if (ps.Watered && !crop.Animal)
                    Mats.Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, -0.06f, 0f), new Vector3(4.5f, 0.03f, 4.5f), Mats.Lit(new Color(0.16f, 0.11f, 0.08f)));
                FarmReadyFx(go.transform, ps, crop);
            }
        }

        /// <summary>
        /// Uses art named crop_ plus the crop output: the sprout variant while growing when it
        /// exists, otherwise the full model at 0.45. Nine copies fill a 3 by 3 grid, each turned by
        /// (plot*7+k)*53 mod 360 degrees; plot 2, k 0 gives 742 mod 360 = 22. A failed first spawn
        /// returns false so the caller draws primitives, while a later failure keeps the copies
        /// already placed.
        /// </summary>
        static bool CropArt(Transform root, CropDef crop, bool ready, int plot)
        {
            string key = "crop_" + crop.Out;
            if (!Art.Has(key)) return false;
            string use = !ready && Art.Has(key + "_sprout") ? key + "_sprout" : key;
            float scale = !ready && use == key ? 0.45f : 1f;
            for (int k = 0; k < 9; k++)
            {
                Vector3 o = new Vector3((k % 3 - 1) * 1.3f, 0f, (k / 3 - 1) * 1.3f);
                GameObject go = Art.Spawn(use, root.TransformPoint(o), Quaternion.Euler(0f, (plot * 7 + k) * 53 % 360, 0f), root, false);
                if (!go) return k > 0;
                Art.Strip(go, true);
                if (scale != 1f) go.transform.localScale *= scale;
            }
            return true;
        }

        // redesenha um lote e seus canteiros; as plantas são o estado da fazenda
        void RebuildLot(int i, string kind)
        {
            // Removes the lot's visual and every interact tied to it: its sign by index, its four
            // plots (index/4 equal to i) and its station. Its plot keys are reset and plot visuals
            // destroyed, so Update redraws them. An empty or unknown kind leaves the lot empty.
            if (lotVisual[i]) Destroy(lotVisual[i]);
            lotVisual[i] = null;
            Interacts.RemoveAll(x => (x.Kind == "lot" && x.Index == i)
                                  || (x.Kind == "plot" && x.Index / 4 == i)
                                  || (x.Kind == "npc" && x.Id == "farm_station_" + i));
            for (int k = 0; k < 4; k++)
            {
                int p = i * 4 + k;
                plotKey[p] = null;
                if (plotVisual[p]) Destroy(plotVisual[p]);
            }
            if (!GameData.FarmBuilds.TryGetValue(kind ?? "", out FarmBuildDef bd)) return;
            IslandLot(i, kind, bd);
        }

        // versão sem os modelos da ilha: tudo em primitivas
        void RebuildLotAntigo(int i, string kind, FarmBuildDef bd)
        {
            // Primitive-only lot used when the island art is missing: corner posts, sign and lot
            // interact, then either a station, an animal pen or crop beds. Any station other than
            // cozinha uses the alchemy model, and only the kitchen smokes. Station lots return
            // before any plots are built.
            Vector3 c = LotPos(i);
            c.y = TerrainY(c.x, c.z);
            float half = 7f;
            Transform root = new GameObject("Construção " + (i + 1) + " (" + kind + ")").transform;
            root.SetParent(plotsRoot, false);
            root.position = c;
            lotVisual[i] = root.gameObject;
            Material wood = Mats.Lit(new Color(0.45f, 0.32f, 0.2f));
            Material dark = Mats.Lit(new Color(0.28f, 0.27f, 0.3f));
            Material soil = Mats.Lit(new Color(0.3f, 0.2f, 0.12f));
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    Mats.Prim(PrimitiveType.Cube, root, new Vector3(sx * half, 0.35f, sz * half), new Vector3(0.28f, 0.7f, 0.28f), wood);
            Vector3 sp = new Vector3(-half + 1.2f, 0f, -half - 0.6f);
            Mats.Prim(PrimitiveType.Cube, root, sp + Vector3.up * 0.7f, new Vector3(0.14f, 1.4f, 0.14f), wood);
            Mats.Prim(PrimitiveType.Cube, root, sp + Vector3.up * 1.35f, new Vector3(1.3f, 0.6f, 0.08f), Mats.Lit(new Color(0.55f, 0.72f, 0.45f)));
            Interacts.Add(new Interact { Kind = "lot", Id = "lot" + i, Index = i, Label = bd.Name, Sub = "Mover ou demolir", Pos = c + sp + Vector3.up * 1.2f, Radius = 2.6f });

            if (bd.Station != "")
            {
                Mats.Prim(PrimitiveType.Cube, root, Vector3.up * 0.05f, new Vector3(7f, 0.1f, 7f), Mats.Lit(new Color(0.46f, 0.45f, 0.44f)));
                string model = bd.Station == "cozinha" ? "prop_kitchen" : "prop_alchemy";
                GameObject st = Art.Spawn(model, c + Vector3.up * 0.1f, Quaternion.Euler(0f, 180f, 0f), root, true);
                if (st) st.transform.localScale *= 1.4f;
                else Mats.Prim(PrimitiveType.Cube, root, Vector3.up * 0.6f, new Vector3(1.6f, 1.2f, 1f), dark, true);
                if (bd.Station == "cozinha") FarmStoveFx(root, st, c);
                NpcDef npc = new NpcDef { Id = "farm_station_" + i, Name = bd.Name, Role = bd.Station, Model = model, X = c.x, Z = c.z };
                Interacts.Add(new Interact { Kind = "npc", Id = npc.Id, Label = bd.Name, Sub = "", Pos = c + Vector3.up * 2.1f, Radius = 4.2f, Npc = npc });
                return;
            }

            if (bd.Animal)
            {
                Mats.Prim(PrimitiveType.Cube, root, Vector3.up * 0.04f, new Vector3(12.6f, 0.08f, 7.4f), Mats.Lit(new Color(0.62f, 0.54f, 0.32f)));
                // Posts every 2.1 m from -6.3 to 6.3 give seven per side; the 6.31 bound keeps the
                // last post despite float rounding.
                for (float x = -6.3f; x <= 6.31f; x += 2.1f)
                    foreach (int s in new[] { -1, 1 })
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(x, 0.6f, s * 3.7f), new Vector3(0.16f, 1.2f, 0.16f), wood, true);
                // Rails run at 0.45 and 0.95 m. The back is one 12.6 m rail. The front is two 5.2
                // m rails centred at ±3.7, covering -6.3..-1.1 and 1.1..6.3 and leaving a 2.2 m
                // opening.
                foreach (int s in new[] { -1, 1 })
                    foreach (float h in new[] { 0.45f, 0.95f })
                    {
                        if (s == 1)
                            Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, h, 3.7f), new Vector3(12.6f, 0.1f, 0.1f), wood);
                        else
                        {
                            Mats.Prim(PrimitiveType.Cube, root, new Vector3(-3.7f, h, -3.7f), new Vector3(5.2f, 0.1f, 0.1f), wood);
                            Mats.Prim(PrimitiveType.Cube, root, new Vector3(3.7f, h, -3.7f), new Vector3(5.2f, 0.1f, 0.1f), wood);
                        }
                        Mats.Prim(PrimitiveType.Cube, root, new Vector3(s * 6.3f, h, 0f), new Vector3(0.1f, 0.1f, 7.4f), wood);
                    }
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.3f, 3f), new Vector3(2.4f, 0.4f, 0.7f), wood);
            }

            for (int k = 0; k < bd.Plots; k++)
            {
                int p = i * 4 + k;
                Vector3 q = PlotPos(p, kind) - new Vector3(c.x, 0f, c.z);
                q.y = 0f;
                if (!bd.Animal)
                {
                    float r = 4.8f;
                    Material bed = bd.Herb ? Mats.Lit(new Color(0.24f, 0.22f, 0.13f)) : soil;
                    Mats.Prim(PrimitiveType.Cube, root, q + Vector3.up * 0.06f, new Vector3(r, 0.16f, r), bed);
                    for (int t = 0; t < 4; t++)
                    {
                        Vector3 o = t == 0 ? new Vector3(r / 2f, 0f, 0f)
                                  : t == 1 ? new Vector3(-r / 2f, 0f, 0f)
                                  : t == 2 ? new Vector3(0f, 0f, r / 2f) : new Vector3(0f, 0f, -r / 2f);
                        Mats.Prim(PrimitiveType.Cube, root, q + o + Vector3.up * 0.15f,
                                  t < 2 ? new Vector3(0.18f, 0.3f, r) : new Vector3(r, 0.3f, 0.18f),
                                  bd.Herb ? Mats.Lit(new Color(0.42f, 0.42f, 0.4f)) : wood);
                    }
                }
                Interacts.Add(new Interact
                {
                    Kind = "plot", Id = "plot" + p, Index = p,
                    Label = (bd.Animal ? "Vaga " : "Canteiro ") + (k + 1),
                    Sub = "", Pos = c + q + Vector3.up * 1f, Radius = bd.Animal ? 3.3f : 3f
                });
            }
        }

        /// <summary>
        /// World bounds covering every non-particle renderer under the object. With none, a
        /// zero-size box at its position comes back, which callers catch with their minimum-size
        /// checks.
        /// </summary>
        static Bounds BoundsOf(GameObject go)
        {
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// Spawns a piece at the origin, strips colliders and lights, and hangs it under a pivot at
        /// the bottom centre of its bounds. With top set, the pivot is at the top centre instead,
        /// so a floor tile's surface lands at at. The pivot scales x and z to fitX and fitZ and y
        /// to height, each only when given; a 4 by 0.3 by 4 tile fitted to 5 gets 1.25 on x and z.
        /// Null when the key does not spawn.
        /// </summary>
        Transform Piece(Transform root, string key, Vector3 at, float yaw, float fitX = 0f, float fitZ = 0f, bool top = false, float height = 0f)
        {
            GameObject go = Art.Spawn(key, Vector3.zero, Quaternion.identity, null, true);
            if (!go) return null;
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (Light l in go.GetComponentsInChildren<Light>()) Destroy(l);
            Bounds b = BoundsOf(go);
            Transform piv = new GameObject(key).transform;
            piv.position = new Vector3(b.center.x, top ? b.max.y : b.min.y, b.center.z);
            go.transform.SetParent(piv, true);
            piv.SetParent(root, false);
            piv.localScale = new Vector3(fitX > 0f && b.size.x > 0.01f ? fitX / b.size.x : 1f,
                                         height > 0f && b.size.y > 0.01f ? height / b.size.y : 1f,
                                         fitZ > 0f && b.size.z > 0.01f ? fitZ / b.size.z : 1f);
            piv.position = at;
            piv.rotation = Quaternion.Euler(0f, yaw, 0f);
            return piv;
        }

        // masmorra em grade de células de 5 m, com cômodos, paredes, pilares, tetos e tochas
        void BuildRoomDungeon()
        {
            // Builds a room dungeon on a grid of 5 m cells. Each cell gets a floor, plus a wall
            // with collider on every side facing an empty cell, stacked up to the ceiling, and
            // props. Corner pillars follow, then per-room ceilings, underlays, torches and boss
            // decor. Art groups are named per theme and fall back to the polygon theme.
            float RoofOf(string kind) { return kind == "hall" ? 5f : kind == "boss" ? 15f : 10f; }
            DungeonTpl tp = GameData.DungeonTplOf(Def);
            string th = tp != null ? tp.Theme : "polygon";
            Transform root = new GameObject("Masmorra").transform;
            root.SetParent(transform, false);
            HashSet<int> cells = GameData.Cells(Def);
            List<string> G(string part)
            {
                List<string> fs = Art.Group("dgk_" + th + "_" + part);
                return fs.Count > 0 ? fs : Art.Group("dgk_polygon_" + part);
            }
            // Cells are packed as (x+2048)*4096 + z+2048, and the loop below unpacks them with /
            // and % 4096. Example: cell (-3, 5) is 2045*4096 + 2053.
            bool Floor(int ix, int iz) { return cells.Contains((ix + 2048) * 4096 + iz + 2048); }
            // Kind of the first room strictly containing the point, or 'room' for a cell in none.
            string KindAt(float fx, float fz)
            {
                foreach (RoomDef rd in Def.Rooms)
                    if (fx > rd.X0 && fx < rd.X1 && fz > rd.Z0 && fz < rd.Z1) return rd.Kind;
                return "room";
            }

            float cs = 5f;
            float y0 = BaseY;
            Lcg rng = new Lcg(Def.Seed * 17 + 3);
            List<string> floors = G("floor"), floorsB = G("floorb"), walls = G("wall"), pillars = G("pillar");
            List<string> props = G("prop"), bigs = G("big"), lights = G("light");
            List<string> rails = Art.Group("dgk_" + th + "_rail");
            Color glow = th == "dwarf" ? new Color(1f, 0.72f, 0.38f) : th == "realms" ? new Color(1f, 0.42f, 0.22f) : new Color(0.55f, 0.85f, 1f);
            Material wallMat = Mats.Lit(GetBiome().B * 1.2f);
            Material floorMat = Mats.Lit(GetBiome().A);
            Material roofMat = Mats.Lit(GetBiome().B * 0.75f);
            Material under = Mats.Lit(th == "dwarf" ? new Color(0.33f, 0.27f, 0.2f) : th == "realms" ? new Color(0.3f, 0.22f, 0.18f) : new Color(0.2f, 0.22f, 0.27f));
            // The sun set by BuildTerrain is dimmed to 0.16 and its shadows turned off.
            if (RenderSettings.sun)
            {
                RenderSettings.sun.intensity = 0.16f;
                RenderSettings.sun.shadows = LightShadows.None;
            }

            HashSet<long> corners = new HashSet<long>();
            int[] dx = { 1, -1, 0, 0 };
            int[] dz = { 0, 0, 1, -1 };
            foreach (int cell in cells)
            {
                int gx = cell / 4096 - 2048, gz = cell % 4096 - 2048;
                Vector3 ctr = new Vector3((gx + 0.5f) * cs, y0, (gz + 0.5f) * cs);
                string kind = KindAt(ctr.x, ctr.z);
                // Boss rooms use the second floor set on a checkerboard when that set exists.
                List<string> fl = kind == "boss" && floorsB.Count > 0 && (gx + gz) % 2 == 0 ? floorsB : floors;
                if (fl.Count == 0 || !Piece(root, fl[rng.Int(0, fl.Count)], ctr + Vector3.up * 0.04f, 90 * rng.Int(0, 4), cs, cs, true))
                    Mats.Prim(PrimitiveType.Cube, root, ctr + Vector3.up * 0.02f, new Vector3(cs, 0.04f, cs), floorMat);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 dir = new Vector3(dx[k], 0f, dz[k]);
                    if (Floor(gx + dx[k], gz + dz[k]))
                    {
                        // cômodo alto ao lado de corredor: fecha o vão acima do corredor
                        if (kind != "hall" && KindAt(ctr.x + dx[k] * cs, ctr.z + dz[k] * cs) == "hall" && walls.Count > 0)
                            for (float h = 5f; h < RoofOf(kind) - 0.1f; h += 5f)
                                Piece(root, walls[rng.Int(0, walls.Count)], ctr + dir * (cs / 2f + 0.22f) + Vector3.up * h, dx[k] != 0 ? 90 : 0, cs + 0.02f);
                        continue;
                    }
                    // Walls sit 0.22 m beyond the cell edge and are flipped 180 degrees at random.
                    // Above the first layer, more layers stack every 5 m while below the ceiling,
                    // so a 10 m room gets two layers and a 15 m boss room three.
                    Vector3 wp = ctr + dir * (cs / 2f + 0.22f);
                    float yaw = dx[k] != 0 ? 90 : 0;
                    if (walls.Count == 0 || !Piece(root, walls[rng.Int(0, walls.Count)], wp, yaw + (rng.Next() < 0.5f ? 180 : 0), cs + 0.02f))
                        Mats.Prim(PrimitiveType.Cube, root, wp + Vector3.up * 2.5f, dx[k] != 0 ? new Vector3(0.5f, 5f, cs) : new Vector3(cs, 5f, 0.5f), wallMat);
                    for (float h = 5f; h < RoofOf(kind) - 0.1f && walls.Count > 0; h += 5f)
                        Piece(root, walls[rng.Int(0, walls.Count)], wp + Vector3.up * h, yaw + (rng.Next() < 0.5f ? 180 : 0), cs + 0.02f);
                    // Rooms (not halls) get a pillar against the wall on cells with even gx+gz;
                    // the choice is a hash of the cell, not an rng draw.
                    if (kind != "hall" && pillars.Count > 0 && ((gx + gz) & 1) == 0)
                        Piece(root, pillars[((gx * 7 + gz * 3) & 32767) % pillars.Count], ctr + dir * (cs / 2f - 0.35f), 0f, 0f, 0f, false, RoofOf(kind));
                    // Wall collider 8 m tall and 0.9 m thick, added whatever art was used.
                    BoxCollider wc = new GameObject("Parede").AddComponent<BoxCollider>();
                    wc.transform.SetParent(root, false);
                    wc.transform.position = wp + Vector3.up * 4f;
                    wc.size = dx[k] != 0 ? new Vector3(0.9f, 8f, cs + 0.9f) : new Vector3(cs + 0.9f, 8f, 0.9f);
                    // Props go along walls on odd cells, with chance 0.35 in the entry and 0.8
                    // elsewhere. Each sits 1.1 m in from the wall, shifted sideways up to 1.2 m,
                    // and faces into the room within 25 degrees.
                    if (kind != "hall" && props.Count > 0 && ((gx + gz) & 1) != 0 && rng.Next() < (kind == "entry" ? 0.35f : 0.8f))
                    {
                        Vector3 side = new Vector3(-dz[k], 0f, dx[k]);
                        Vector3 pp = ctr + dir * (cs / 2f - 1.1f) + side * rng.Range(-1.2f, 1.2f);
                        string pk = props[rng.Int(0, props.Count)];
                        Transform pt = Piece(root, pk, pp, Mathf.Atan2(-dx[k], -dz[k]) * Mathf.Rad2Deg + rng.Range(-25f, 25f));
                        if (pt)
                        {
                            pt.localScale *= 1.25f;
                            PropFx(pk, pt);
                        }
                    }
                }
                // Records the four grid corners of this cell, x in the high 32 bits and z+100000
                // in the low bits; the set drops duplicates shared with neighbours.
                for (int ox = 0; ox < 2; ox++)
                    for (int oz = 0; oz < 2; oz++)
                        corners.Add((long)(gx + ox) << 32 | (uint)(gz + oz + 100000));
            }

            // pilares nos cantos das paredes (1 ou 3 células vizinhas)
            foreach (long ck in corners)
            {
                // n counts floor cells around the corner: 1 is an outside corner and 3 an inside
                // corner. 2 (a straight wall or a diagonal) and 4 (open floor) get no pillar. The
                // height is the tallest ceiling among the touching cells, plus 0.3 m for art.
                int cx = (int)(ck >> 32);
                int cz = (int)(uint)(ck & 0xFFFFFFFFL) - 100000;
                int n = (Floor(cx - 1, cz - 1) ? 1 : 0) + (Floor(cx, cz - 1) ? 1 : 0) + (Floor(cx - 1, cz) ? 1 : 0) + (Floor(cx, cz) ? 1 : 0);
                if (n != 1 && n != 3) continue;
                Vector3 at = new Vector3(cx * cs, y0, cz * cs);
                float h = 5f;
                foreach (int ox in new[] { -1, 0 })
                    foreach (int oz in new[] { -1, 0 })
                        if (Floor(cx + ox, cz + oz)) h = Mathf.Max(h, RoofOf(KindAt((cx + ox + 0.5f) * cs, (cz + oz + 0.5f) * cs)));
                if (n == 1)
                {
                    // For an outside corner the pillar moves 0.22 m away from its single floor
                    // cell, matching the wall offset.
                    float sx = Floor(cx, cz) || Floor(cx, cz - 1) ? -0.22f : 0.22f;
                    float sz = Floor(cx, cz) || Floor(cx - 1, cz) ? -0.22f : 0.22f;
                    at += new Vector3(sx, 0f, sz);
                }
                if (pillars.Count == 0 || !Piece(root, pillars[rng.Int(0, pillars.Count)], at, 90 * rng.Int(0, 4), 0f, 0f, false, h + 0.3f))
                    Mats.Prim(PrimitiveType.Cube, root, at + Vector3.up * h / 2f, new Vector3(1f, h, 1f), wallMat);
            }

            foreach (RoomDef rm in Def.Rooms)
            {
                float w = rm.X1 - rm.X0, d = rm.Z1 - rm.Z0;
                // Ceilings sit 0.25 m above the room height. Rooms get 1 m of overlap over the
                // walls, while halls are exactly their size. A slab just under the floor fills
                // gaps between tiles.
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(rm.Cx, y0 + RoofOf(rm.Kind) + 0.25f, rm.Cz),
                          rm.Kind == "hall" ? new Vector3(w, 0.5f, d) : new Vector3(w + 1f, 0.5f, d + 1f), roofMat);
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(rm.Cx, y0 - 0.08f, rm.Cz), new Vector3(w, 0.2f, d), under);
                if (rm.Kind == "hall")
                {
                    // Halls get a light at the centre and, when rail art exists, the first rail
                    // piece repeated every 2.5 m along the longer side.
                    AddTorch(root, new Vector3(rm.Cx, y0 + 3.4f, rm.Cz), glow, 16f, null);
                    if (rails.Count > 0)
                    {
                        bool alongX = w > d;
                        float len = alongX ? w : d;
                        for (float t = 1.25f; t < len; t += 2.5f)
                            Piece(root, rails[0], alongX ? new Vector3(rm.X0 + t, y0 + 0.05f, rm.Cz) : new Vector3(rm.Cx, y0 + 0.05f, rm.Z0 + t), alongX ? 90 : 0);
                    }
                    continue;
                }
                // Rooms at least 30 by 30 m add four lit fixtures on the walls, offset 7.5 m from
                // the centre lines in a pinwheel.
                if (w >= 30f && d >= 30f)
                {
                    string lp = lights.Count > 0 ? lights[0] : null;
                    float o = 7.5f;
                    AddTorch(root, new Vector3(rm.X0 + 2f, y0, rm.Cz + o), glow, 20f, lp);
                    AddTorch(root, new Vector3(rm.X1 - 2f, y0, rm.Cz - o), glow, 20f, lp);
                    AddTorch(root, new Vector3(rm.Cx - o, y0, rm.Z0 + 2f), glow, 20f, lp);
                    AddTorch(root, new Vector3(rm.Cx + o, y0, rm.Z1 - 2f), glow, 20f, lp);
                }
                // Every room gets four brazier fixtures 2.4 m in from its corners, with longer
                // range in boss rooms.
                float inset = 2.4f;
                foreach (int sx in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                        AddTorch(root, new Vector3(rm.Cx + sx * (w / 2f - inset), y0, rm.Cz + sz * (d / 2f - inset)), glow,
                                 rm.Kind == "boss" ? 24 : 19, lights.Count > 0 ? lights[0] : null, 2.6f, true);
                if (rm.Kind == "boss")
                {
                    // Boss rooms add a strong light 9 m up and six big pieces, three per side, 3.2
                    // m from the side walls and facing inward. They sit at 1/6, 1/2 and 5/6 of the
                    // span between Z0+7.5 and Z1-7.5.
                    AddTorch(root, new Vector3(rm.Cx, y0 + 9f, rm.Cz), th == "realms" ? new Color(1f, 0.3f, 0.2f) : glow, 40f, null, 3.4f);
                    if (bigs.Count > 0)
                        for (int k = 0; k < 6; k++)
                        {
                            int s = k % 2 == 0 ? -1 : 1;
                            float t = (k / 2 + 0.5f) / 3f;
                            PropFx(bigs[k % bigs.Count], Piece(root, bigs[k % bigs.Count],
                                new Vector3(rm.Cx + s * (w / 2f - 3.2f), y0, Mathf.Lerp(rm.Z0 + 7.5f, rm.Z1 - 7.5f, t)), s < 0 ? 90 : -90));
                        }
                }
            }
        }

        /// <summary>
        /// With a prefab, the light goes 0.5 m above the model top and a flame 15 cm below it. The
        /// flame is sized from the wider half-extent over 0.4, within 1.2..2.4, so 0.6 m gives 1.5.
        /// A prefab that fails to spawn puts the light 2.6 m above pos; without a prefab, the light
        /// sits at pos. Shadows are off.
        /// </summary>
        void AddTorch(Transform root, Vector3 pos, Color color, float range, string prefab, float intensity = 2.6f, bool brazier = false)
        {
            float ly = pos.y;
            if (prefab != null)
            {
                Transform t = Piece(root, prefab, pos, 0f);
                if (t)
                {
                    Bounds b = BoundsOf(t.gameObject);
                    ly = b.max.y + 0.5f;
                    FlameFx(new Vector3(pos.x, b.max.y - 0.15f, pos.z), root, Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) / 0.4f, 1.2f, 2.4f), brazier);
                }
                else ly = pos.y + 2.6f;
            }
            Light l = new GameObject("Luz").AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.position = new Vector3(pos.x, ly, pos.z);
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// Everything the player can use in the zone; builders append to it, and RebuildLot removes
        /// entries by Kind with Index or Id.
        /// </summary>
        public readonly List<Interact> Interacts = new List<Interact>();
        public ZoneDef Def;
        /// <summary>
        /// Reference height for terrain, water, piers and dungeon floors; cities replace it with
        /// the spawn height.
        /// </summary>
        public float BaseY = 20f;
        public Terrain Terrain;
        /// <summary>
        /// Previous ground position and built state per lot, read by FarmLotFx.
        /// </summary>
        readonly Vector3[] lotAt = new Vector3[23];
        readonly bool[] lotBuilt = new bool[23];
        /// <summary>
        /// 23 lots times 4 plot slots.
        /// </summary>
        const int FarmPlots = 92;
        Transform plotsRoot;
        readonly GameObject[] lotVisual = new GameObject[23];
        /// <summary>
        /// Last drawn key per lot and plot; null means never drawn or reset by RebuildLot.
        /// </summary>
        readonly string[] lotKey = new string[23];
        readonly GameObject[] plotVisual = new GameObject[92];
        readonly string[] plotKey = new string[92];
        float limXn, limXp, limZn, limZp; // borda jogável em cada direção (BuildTerrain)
        /// <summary>
        /// flats are segments with a radius where terrain noise is removed; keeps are segments the
        /// edge rim must leave alone.
        /// </summary>
        readonly List<(Vector2 a, Vector2 b, float flat)> flats = new List<(Vector2, Vector2, float)>();
        readonly List<(Vector2 a, Vector2 b, float keep)> keeps = new List<(Vector2, Vector2, float)>();

        // espelho dos lagos abaixo de BaseY
        const float LakeLevel = 0.55f;

        /// <summary>
        /// Shared parent for all lava cracks, created by LavaFx on first use.
        /// </summary>
        UnityEngine.Transform crackRoot;
        /// <summary>
        /// The wall ring radius lies just inside the corner towers at 39.8 m and the first stand
        /// ring at 41.8 m.
        /// </summary>
        const float ArenaWallR = 38.6f;
        const float ArenaWallH = 7f;
        const int ArenaWallSegs = 28;

        /// <summary>
        /// LakeDepth is the carve below the surrounding ground at a lake centre; SeaLevel places
        /// the sea plane, and the water effects float just above it.
        /// </summary>
        const float LakeDepth = 1.7f;
        const float SeaLevel = 1.6f;
        static readonly Color EmberColor = new Color(1f, 0.36f, 0.08f);
        static readonly Vector3 WindSpread = new Vector3(14f, 3f, 1f);
        /// <summary>
        /// Spread passed to Tune for forest leaves.
        /// </summary>
        static readonly Vector3 LeafSpread = new Vector3(5f, 5f, 1.5f);

        /// <summary>
        /// Per-biome look and density. A and B are the two terrain layer colours, and Hills scales
        /// the height noise. Trees, Rocks and Bushes are scatter counts. Water adds the sea plane
        /// and piers, and Night drops the skybox and steepens the sun.
        /// </summary>
        struct Biome
        {
            public Color A, B, Fog, Sun, Ambient, Sky;
            public float FogDensity, SunIntensity, Hills;
            public string Tree;
            public int Trees, Rocks, Bushes;
            public bool Water, Night;
        }
    }
}
