/*
 * Runs a top-down building mode on the farm zone. Begin creates the component and Setup swaps the
 * player's camera for an orthographic sky camera, turns fog off, and builds a translucent ghost of
 * the chosen building, the outline of the buildable area and the keep-out squares. Each frame,
 * Update pans and zooms the camera and projects the mouse onto the ground to pick a whole-unit
 * Point, unless SetPoint chose one and the mouse has not moved. Check then asks
 * GameData.FarmPlaceError for an error and recolours the ghost. Update also redraws occupied lots
 * when the player's lot lists change, and ends the mode once the player leaves the farm, dies, or
 * the HUD holds another placer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    // Vista de cima para construir: uma câmera ortográfica do céu;
    // a planta segue o mouse e muda de cor conforme o lugar é válido.
    public sealed class FarmPlacer : MonoBehaviour
    {
        public string Kind = "";
        /// <summary>
        /// At -1 a new building is placed; a lot index moves that lot, is passed to FarmPlaceError
        /// and has its occupied square drawn yellow instead of blue.
        /// </summary>
        public int MoveLot = -1; // >= 0: é uma mudança de lugar
        public Vector3 Point;
        /// <summary>
        /// Null means the spot is valid; Check rewrites it every frame.
        /// </summary>
        public string Error;
        /// <summary>
        /// Target orthographic half-height, changed by the scroll wheel within 22 to 62; the camera
        /// eases toward it instead of jumping.
        /// </summary>
        private float size = 60f;
        /// <summary>
        /// Camera position on x/z, clamped in Update to -45..45 and -50..55.
        /// </summary>
        private Vector3 center = new Vector3(0, 0, 2);
        private Camera cam, playerCam;
        /// <summary>
        /// Fog setting from before the mode, put back by End or OnDestroy.
        /// </summary>
        private bool fog;
        /// <summary>
        /// Set by SetPoint so the mouse projection leaves that point alone until the mouse moves.
        /// </summary>
        private bool manual;
        private float groundY;
        private Transform ghost;
        private Material okMat, badMat, okIn, badIn;
        /// <summary>
        /// Index 0 is the outer footprint and the rest are inner marks; Check picks materials by
        /// this order.
        /// </summary>
        private readonly List<Renderer> ghostR = new List<Renderer>();
        private readonly List<GameObject> taken = new List<GameObject>();
        /// <summary>
        /// Signature of the lots last drawn, so the occupied squares are rebuilt only when it
        /// changes.
        /// </summary>
        private string takenKey = "";

        public bool Valid => Error == null;
        public Camera Cam => cam;

        public static FarmPlacer Begin(string kind, int moveLot)
        {
            var go = new GameObject("Obra (vista de cima)");
            var p = go.AddComponent<FarmPlacer>();
            p.Kind = kind ?? "";
            p.MoveLot = moveLot;
            p.Setup();
            return p;
        }

        void Setup()
        {
            // Sampled once; the ghost, outline, cursor projection and camera height all use this
            // single flat ground plane.
            groundY = ZoneRuntime.GroundY(0, 2, 600);
            var camGo = new GameObject("Câmera de obra");
            camGo.transform.SetParent(transform, false);
            cam = camGo.AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = size;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 400f;
            // A higher depth than other cameras makes this view draw on top.
            cam.depth = 40f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.34f, 0.46f); // céu atrás do mapa
            // Hides layers 2 and 29 from the sky view.
            cam.cullingMask = ~((1 << 2) | (1 << 29));
            // Pitch 90° looks straight down, so world x/z map directly onto the screen.
            cam.transform.rotation = Quaternion.Euler(90f, 0, 0);
            playerCam = Game.I.Player ? Game.I.Player.Cam : null;
            // Re-enabled by End or OnDestroy.
            if (playerCam) playerCam.enabled = false;
            fog = RenderSettings.fog;
            RenderSettings.fog = false;
            okMat = Mats.Transparent(new Color(0.25f, 0.95f, 0.35f, 0.42f));
            badMat = Mats.Transparent(new Color(1f, 0.22f, 0.18f, 0.48f));
            okIn = Mats.Transparent(new Color(0.85f, 1f, 0.85f, 0.75f));
            badIn = Mats.Transparent(new Color(1f, 0.75f, 0.7f, 0.75f));
            ghost = new GameObject("Contorno").transform;
            ghost.SetParent(transform, false);
            float w = GameData.FarmSize(Kind);
            // The first Add is the outer footprint, FarmSize wide on both axes, and becomes
            // ghostR[0]; the inner marks below depend on the building's category.
            Add(ghost, Vector3.zero, new Vector3(w, .2f, w), false);
            if (GameData.FarmBuilds.TryGetValue(Kind, out var fb))
            {
                if (fb.Cat == "casa")
                    Add(ghost, new Vector3(0, .2f, 1.5f), new Vector3(10, .2f, 9), true);
                else if (fb.Station != "")
                    Add(ghost, Vector3.up * .2f, new Vector3(5, .2f, 5), true);
                else if (fb.Animal)
                    Add(ghost, Vector3.up * .2f, new Vector3(12.6f, .2f, 7.4f), true);
                else for (int i = 0; i < fb.Plots; i++)
                    {
                        // Each plot gets a 4.8-unit square at the offset GameData gives for its
                        // index.
                        GameData.FarmPlotOffset(i, Kind, out float ox, out float oz);
                        Add(ghost, new Vector3(ox, .2f, oz), new Vector3(4.8f, .2f, 4.8f), true);
                    }
            }
            BuildArea();
            if (MoveLot >= 0) // mudar de lugar: a planta já chega na cara
            {
                var mp = ZoneRuntime.LotPos(MoveLot);
                Point = new Vector3(mp.x, groundY, mp.z);
            }
        }

        void Add(Transform parent, Vector3 pos, Vector3 scale, bool inner)
        {
            var g = Mats.Prim(PrimitiveType.Cube, parent, pos, scale,
                inner ? okIn : okMat);
            g.name = inner ? "dentro" : "terreno";
            var r = g.GetComponent<Renderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The recorded order is what lets Check tell the outer footprint from the inner marks.
            ghostR.Add(r);
        }

        // o contorno da área construível e os quadrados proibidos
        void BuildArea()
        {
            var root = new GameObject("Área construível").transform;
            root.SetParent(transform, false);
            var line = Mats.Unlit(new Color(1f, 1f, 1f, 1f));
            // The outline is a stadium shape: straight sides at x = ±48 from z = -10 to 14, closed
            // by semicircles of radius 48 centred on z = 14 and z = -10.
            float R = 48f;
            float y = groundY + 0.35f;
            const float tw = 0.5f;
            void Seg(Vector3 a, Vector3 b)
            {
                var g = Mats.Prim(PrimitiveType.Cube, root, (a + b) / 2, new Vector3(tw, 0.1f,
                    Vector3.Distance(a, b) + tw * 0.5f), line);
                g.transform.rotation = Quaternion.LookRotation(b - a);
                g.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
            Seg(new Vector3(R, y, -10), new Vector3(R, y, 14));
            Seg(new Vector3(-R, y, -10), new Vector3(-R, y, 14));
            // Each semicircle has 28 steps of π/28; i = 0 starts at (48, 14) and the last step
            // ends at (-48, 14), meeting the straight sides.
            const int N = 28;
            for (int i = 0; i < N; i++)
            {
                float a0 = Mathf.PI * i / N, a1 = Mathf.PI * (i + 1) / N;
                Seg(new Vector3(Mathf.Cos(a0) * R, y, 14 + Mathf.Sin(a0) * R),
                    new Vector3(Mathf.Cos(a1) * R, y, 14 + Mathf.Sin(a1) * R));
                Seg(new Vector3(Mathf.Cos(a0) * R, y, -10 - Mathf.Sin(a0) * R),
                    new Vector3(Mathf.Cos(a1) * R, y, -10 - Mathf.Sin(a1) * R));
            }
            // quadrados onde não se constrói
            var hatch = Mats.Transparent(new Color(1f, .25f, .2f, 0.30f));
            // FarmKeepOut holds x,z pairs; a trailing odd value is skipped, and each pair gets a
            // 6×6 square just below the outline.
            for (int i = 0; i + 1 < GameData.FarmKeepOut.Length; i += 2)
            {
                var q = Mats.Prim(PrimitiveType.Cube, root,
                    new Vector3(GameData.FarmKeepOut[i], y - 0.1f, GameData.FarmKeepOut[i + 1]),
                    new Vector3(6, 0.1f, 6), hatch);
                q.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        public void SetPoint(float x, float z)
        {
            manual = true;
            // Rounded to whole units like the mouse path, so both give the same grid.
            Point = new Vector3(Mathf.Round(x), groundY, Mathf.Round(z));
            Check();
        }

        void Check()
        {
            var s = Net.I.Self;
            // Until the player's data arrives, the error text keeps the spot invalid.
            Error = s == null || s.FarmLots == null ? "Carregando..." :
                GameData.FarmPlaceError(s.FarmLots, s.FarmX, s.FarmZ,
                    MoveLot, Point.x, Point.z, Kind);
            if (ghost)
            {
                // Lifted half a unit so the ghost sits above the ground and the lot squares.
                ghost.position = new Vector3(Point.x, groundY + 0.5f, Point.z);
                for (int i = 0; i < ghostR.Count; i++)
                    if (ghostR[i])
                        ghostR[i].sharedMaterial = i == 0 ? (Valid ? okMat : badMat)
                            : (Valid ? okIn : badIn);
            }
        }

        void Update()
        {
            var g = Game.I;
            var s = Net.I ? Net.I.Self : null;
            // Leaving the farm world state, death, a missing HUD or a replaced placer all end the
            // mode.
            if (g == null || g.State != Game.St.World || g.Zone == null
                || g.Zone.Def == null || g.Zone.Def.Kind != "farm"
                || s == null || s.Dead || !g.Hud || g.Hud.Placer != this)
            {
                End();
                return;
            }
            // panorâmica do mapa: WASD / setas
            float dt = Time.unscaledDeltaTime, palm = size * 0.9f * dt;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) center.z += palm;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) center.z -= palm;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) center.x += palm;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) center.x -= palm;
            center.x = Mathf.Clamp(center.x, -45, 45);
            center.z = Mathf.Clamp(center.z, -50, 55);
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f) size = Mathf.Clamp(size - scroll * 5f, 22f, 62f);
            cam.orthographicSize = Mathf.Lerp(cam.orthographicSize, size, dt * 12f);
            cam.transform.position = new Vector3(center.x, groundY + 160f, center.z);
            // Either no manual point is held or the mouse moved, so the cursor takes over again
            // and clears manual.
            if (!manual || Input.GetAxisRaw("Mouse X") != 0 || Input.GetAxisRaw("Mouse Y") != 0)
            {
                var ray = cam.ScreenPointToRay(Input.mousePosition);
                if (Mathf.Abs(ray.direction.y) > 0.0001f)
                {
                    // Ray–plane intersection: t is the distance along the ray to y = groundY; the
                    // guard above avoids dividing by zero.
                    float t = (groundY - ray.origin.y) / ray.direction.y;
                    var hit = ray.origin + ray.direction * t;
                    Point = new Vector3(Mathf.Round(hit.x), groundY, Mathf.Round(hit.z));
                    manual = false;
                }
            }
            Check();
            if (s.FarmLots == null || s.FarmX == null || s.FarmZ == null) return;
            // os lotes já ocupados na tela de cima
            string key = "";
            // One "kind@x,z|" entry per lot, over the shortest of the three lists, so any change
            // in kind or position alters the key.
            for (int i = 0; i < s.FarmLots.Count && i < s.FarmX.Count && i < s.FarmZ.Count; i++)
                key += s.FarmLots[i] + "@" + s.FarmX[i] + "," + s.FarmZ[i] + "|";
            if (key != takenKey)
            {
                takenKey = key;
                // Old squares are destroyed before the new set is built.
                foreach (var t in taken) if (t) Destroy(t);
                taken.Clear();
                var mine = Mats.Transparent(new Color(0.25f, 0.55f, 1f, 0.28f));
                var ed = Mats.Transparent(new Color(1f, 0.85f, 0.3f, 0.30f));
                for (int i = 0; i < s.FarmLots.Count && i < s.FarmX.Count && i < s.FarmZ.Count; i++)
                {
                    // Empty kinds mark free slots and are not drawn.
                    if (s.FarmLots[i] == "") continue;
                    float lw = GameData.FarmSize(s.FarmLots[i]);
                    var q = Mats.Prim(PrimitiveType.Cube, transform,
                        new Vector3(s.FarmX[i], groundY + .3f, s.FarmZ[i]),
                        new Vector3(lw, 0.1f, lw), i == MoveLot ? ed : mine);
                    q.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                    taken.Add(q);
                }
            }
        }

        public void End()
        {
            // End destroys the object, which runs OnDestroy; the flag makes camera and fog be
            // restored only once, and OnDestroy alone restores them if the object is destroyed
            // without End.
            if (ended) return;
            ended = true;
            if (playerCam) playerCam.enabled = true;
            RenderSettings.fog = fog;
            Destroy(gameObject);
        }
        void OnDestroy()
        {
            if (ended) return;
            ended = true;
            if (playerCam) playerCam.enabled = true;
            RenderSettings.fog = fog;
        }
        bool ended;
    }
}
