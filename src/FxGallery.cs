/*
 * Loads a '|'-separated effect plan from Resources into rows and shows them as a grid of cells
 * under a tilted orthographic camera, one section per page. Page 0 holds one cell per distinct
 * effect name. Each cell holds a scaled copy of the effect prefab over a floor tile whose squares
 * equal 1 m of effect space. Show tears down and rebuilds the whole stage whenever the page, the
 * solo selection, the screen size or the background mode changes. BuildCells then spawns the
 * prefabs a few per frame, and `built` tells Update and OnGUI how many cells are ready. With a
 * -fxshots folder argument, Shots walks the pages, saves screenshots and a log, and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tides
{
    // Lê Resources/FxPlano.txt: todos os efeitos que escolhemos, como usar e onde entram no jogo
    public sealed class FxGallery : MonoBehaviour
    {
        /// <summary>
        /// Every plan line, in file order, including repeated effect names.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Section names in order of first appearance; page p (p ≥ 1) shows sections[p - 1].
        /// </summary>
        readonly List<string> sections = new List<string>();
        readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// The first row seen for each effect name; this is the list behind page 0.
        /// </summary>
        readonly List<Row> distinct = new List<Row>();
        /// <summary>
        /// Effect name to every plan row that uses it; the solo panel and hover tooltips list
        /// these.
        /// </summary>
        readonly Dictionary<string, List<Row>> uses = new Dictionary<string, List<Row>>();
        Camera cam;
        Transform stage;
        int page;
        /// <summary>
        /// Number of cells whose effect BuildCells has spawned so far; Update and OnGUI's progress
        /// label use it so unspawned cells are left alone.
        /// </summary>
        int built;
        /// <summary>
        /// When not null, only this row is shown, at full size; when null, the page grid is shown.
        /// </summary>
        Row solo;
        bool sound;
        bool paused;
        /// <summary>
        /// Light floor and background for every cell; F toggles it and rebuilds the stage.
        /// </summary>
        bool lightAll;
        Material gridLight;
        string shotsDir;
        /// <summary>
        /// Screen size at the last Show, compared every frame to rebuild after a resize.
        /// </summary>
        int lastW, lastH;
        /// <summary>
        /// The running BuildCells coroutine, or null once it has finished; Show stops it and Shots
        /// waits for it to clear.
        /// </summary>
        Coroutine building;
        GUIStyle title, help, tab, tabOn, label, small, tip, num;
        Texture2D white;
        Texture2D gridTex;
        Material gridMat;
        float fps, fpsT;
        int frames;
        /// <summary>
        /// Appearance string handed to CharacterBuilder.Parse for every doll.
        /// </summary>
        const string Look = "4,1,0,0,1,2,0,100,50,0,4,0,0,0,0,0,0";

        sealed class Row
        {
            /// <summary>
            /// The first five '|' fields of a plan line, in this order.
            /// </summary>
            public string Section, Label, Pack, Name, Kind;
            /// <summary>
            /// Filled from the raio=, alt= and y= options; 0 means the option was absent, and Size
            /// then falls back to the library entry or defaults.
            /// </summary>
            public float Radius, High, Y;
            /// <summary>
            /// Set by the bare options claro, cai and frente.
            /// </summary>
            public bool Light, Falls, Forward;
        }

        sealed class Cell
        {
            /// <summary>
            /// R, H and Lift are in effect metres before Zoom; Root's scale turns them into world
            /// units.
            /// </summary>
            public Row Row;
            public List<Row> Uses;
            /// <summary>
            /// Position of Root on the stage, shifted from the grid slot's middle toward the near
            /// edge by a tenth of the cell depth.
            /// </summary>
            public Vector3 Center;
            public Transform Root;
            public GameObject Fx, Doll;
            public ParticleSystem[] Roots;
            public float Zoom = 1f;
            /// <summary>
            /// Timer counts from each spawn (negative at first), Period is the time after which the
            /// effect is restarted, and Idle accumulates time with no live particles or no
            /// instance.
            /// </summary>
            public float Timer, Period, Idle;
            public float R, H, Lift;
            public bool Loops, Continuous, Missing;
            /// <summary>
            /// Cell bounds in GUI coordinates (origin top-left), used for labels, hover and clicks.
            /// </summary>
            public Rect Screen;
            public string Problem;
        }

        /// <summary>
        /// Depth of one grid cell in world units; Show recomputes it from the row count.
        /// </summary>
        float cellD = 7f;
        float headerPx = 84f;
        readonly List<string> problems = new List<string>();
        /// <summary>
        /// CellW is the cell width in world units, and Pitch is the camera tilt in degrees. Moving
        /// effects run along X from -ProjHalf to +ProjHalf at ProjSpeed m/s.
        /// </summary>
        const float CellW = 7f, Pitch = 38f, ProjSpeed = 6f, ProjHalf = 1.8f;

        void Awake()
        {
            // Game data is built first, before the prefab library or character builder are used
            // below.
            GameData.Build();
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            Application.runInBackground = true;
            Gfx.Defaults();
            Gfx.MaxLights = 4;
            // Invariant culture makes the float formatting in Meters produce '.', which it then
            // swaps for ','.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            string[] a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so a[i + 1] always exists; if the flag repeats,
            // the last folder wins.
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == "-fxshots") shotsDir = a[i + 1];

            // Every camera and light already in the scene is removed so the view and lighting come
            // only from the objects made below; the new ones are created after the search, so they
            // are not caught by it.
            foreach (Camera other in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) Destroy(other.gameObject);
            foreach (Light other in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) Destroy(other.gameObject);

            var camera = new GameObject("Câmera da galeria");
            cam = camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.055f, 0.065f, 0.085f);
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 900f;
            // Looking down at the floor at Pitch degrees; sinP and cosP in Show come from this
            // angle.
            cam.transform.rotation = Quaternion.Euler(Pitch, 0f, 0f);

            // Uma luz neutra que o jogo não tem: a galeria tem que mostrar a luz da partícula, não a do jogo.
            var luz = new GameObject("Luz da galeria");
            Light l = luz.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 0.95f;
            l.color = new Color(1f, 0.97f, 0.92f);
            luz.transform.rotation = Quaternion.Euler(52f, -32f, 0f);
            l.shadows = LightShadows.None;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientLight = new Color(0.34f, 0.36f, 0.4f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            AudioListener.volume = 1f;
            // Muted until a solo view with sound toggled on.
            FxSound.Volume = 0f;

            // Load must run before Show, because Show and Pages read the sections filled here.
            Load();
            Show(0, null);
            if (shotsDir != null) StartCoroutine(Shots());
        }

        void Load()
        {
            // Resources.Load takes the path without the .txt extension.
            TextAsset t = Resources.Load<TextAsset>("FxPlano");
            if (t == null) { Debug.LogError("[FxGaleria] Resources/FxPlano.txt não existe"); return; }
            foreach (string l in t.text.Split('\n'))
            {
                // Trim also drops a trailing '\r' from Windows line endings; the five leading
                // fields are not trimmed further.
                string t2 = l.Trim();
                if (t2 == "" || t2[0] == '#') continue;
                string[] f = t2.Split('|');
                // Lines with fewer than Section, Label, Pack, Name and Kind are skipped without a
                // message.
                if (f.Length < 5) continue;
                var r = new Row { Section = f[0], Label = f[1], Pack = f[2], Name = f[3], Kind = f[4] };
                for (int i = 5; i < f.Length; i++)
                {
                    string x = f[i].Trim();
                    int eq = x.IndexOf('=');
                    float v = 0f;
                    // A value that fails to parse leaves v at 0, so for example "raio=x" behaves
                    // like a missing radius; "raio=2.5" gives Radius 2.5.
                    if (eq > 0) float.TryParse(x.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                    // Unknown options are ignored, and a repeated option overwrites the earlier
                    // one.
                    if (x.StartsWith("raio=")) r.Radius = v;
                    else if (x.StartsWith("alt=")) r.High = v;
                    else if (x.StartsWith("y=")) r.Y = v;
                    else if (x == "claro") r.Light = true;
                    else if (x == "cai") r.Falls = true;
                    else if (x == "frente") r.Forward = true;
                }
                rows.Add(r);
                if (!sections.Contains(r.Section)) sections.Add(r.Section);
                List<Row> list;
                // The first row with a new name opens its use list and becomes that name's entry
                // on page 0.
                if (!uses.TryGetValue(r.Name, out list)) { uses[r.Name] = list = new List<Row>(); distinct.Add(r); }
                list.Add(r);
            }
        }

        int Pages { get { return sections.Count + 1; } }
        string PageName(int p) { return p == 0 ? "Todos" : sections[p - 1]; }

        List<Row> PageList(int p)
        {
            // Builds a new filtered list on each call for section pages; page 0 returns the shared
            // distinct list itself.
            return p == 0 ? distinct : rows.Where(r => r.Section == sections[p - 1]).ToList();
        }

        // ---------- montagem ----------
        void Show(int p, Row one)
        {
            // Wraps both ways: with 4 pages, p = -1 gives ((-1 % 4) + 4) % 4 = 3, and p = 4 gives
            // 0.
            page = ((p % Pages) + Pages) % Pages;
            solo = one;
            // The old build coroutine must stop before the stage is destroyed, or it would keep
            // spawning into the removed roots.
            if (building != null) StopCoroutine(building);
            if (stage != null) Destroy(stage.gameObject);
            cells.Clear();
            // Resetting built hides the new cells from Update and from the labels until BuildCells
            // spawns them.
            built = 0;
            lastW = Screen.width; lastH = Screen.height;
            FxSound.Volume = (solo != null && sound) ? 1f : 0f;
            stage = new GameObject("Palco").transform;

            float asp = (float)Screen.width / Mathf.Max(1, Screen.height);
            // The header band is 92 px at 1080 px screen height and scales with height, for
            // example 61 px at 720.
            headerPx = Mathf.Round(92f * Screen.height / 1080f);
            float topFrac = 1f - (headerPx + 6f) / Screen.height;          // quanto do quadro sobra abaixo da faixa
            // At the 38° pitch, sinP ≈ 0.616 and cosP ≈ 0.788. Ground depth appears on screen
            // scaled by sinP, and height by cosP.
            float sinP = Mathf.Sin(Pitch * Mathf.Deg2Rad), cosP = Mathf.Cos(Pitch * Mathf.Deg2Rad);
            float botFrac = (headerPx - 6f) / Screen.height;               // e a que altura do meio fica

            if (gridTex == null) MakeGrid();
            var floor = Mats.Prim(PrimitiveType.Cube, stage, new Vector3(0f, -0.5f, 0f),
                new Vector3(900f, 1f, 900f), Mats.Lit(lightAll ? new Color(0.62f, 0.64f, 0.67f) : new Color(0.15f, 0.16f, 0.18f)));
            floor.name = "Chão";
            cam.backgroundColor = lightAll ? new Color(0.5f, 0.53f, 0.57f) : new Color(0.055f, 0.065f, 0.085f);

            if (solo != null)
            {
                var c = new Cell { Row = solo, Uses = uses[solo.Name], Center = Vector3.zero };
                Size(c);
                // cabe o personagem e o efeito com folga
                const float Outside = 0.9f;
                // The orthographic size is the largest of three needs: at least 1.5, the projected
                // height plus depth fitted under the header, and the radius plus room for the doll
                // fitted across the width. For H = 2, R = 1 and a 16:9 screen at 1080 px, these
                // give 2.81 / 1.64 ≈ 1.72 and 2.7 / 1.6 ≈ 1.69, so the size is about 1.72.
                float size = Mathf.Max(1.5f, (c.H * cosP + 2f * c.R * sinP) / (ProjHalf * topFrac),
                    (c.R + 1.7f) / (Outside * asp));
                cam.orthographicSize = size;
                // The camera is pulled 300 units back along its view, inside the 1 to 900 clip
                // range, and raised along its up axis so the effect's middle sits below the
                // header.
                cam.transform.position = cam.transform.up * (c.H * cosP * 0.5f + botFrac * size) - cam.transform.forward * 300f;
                c.Root = new GameObject(solo.Name).transform;
                c.Root.SetParent(stage, false);
                c.Screen = new Rect(0f, headerPx, Screen.width, Screen.height - headerPx);
                // o quadrado é 1 m; o chão cobre a tela com folga
                float half = Mathf.Ceil(size * asp * 2f + 6f);
                Tile(Vector3.zero, half, half * 2f, 1f, 0.5f, 0.5f, solo.Light);
                // Body effects get their doll in BuildCells at the cell root; every other kind
                // gets a doll beside the effect, kept within 82% of the half-width of the view.
                if (solo.Kind != "corpo") Doll(stage, new Vector3(Mathf.Min(c.R + Outside, size * asp * 0.82f), 0f, 0f));
                cells.Add(c);
                cellD = CellW;
            }
            else
            {
                List<Row> rs = PageList(page);
                // Inside this branch, the local int rows hides the rows field.
                int n = Mathf.Max(1, rs.Count);
                // Columns follow the screen aspect ratio: 20 cells at 16:9 give ceil(sqrt(35.6)) =
                // 6 columns and ceil(20 / 6) = 4 rows.
                int cols = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(n * asp)), 1, n);
                int rows = Mathf.CeilToInt((float)n / cols);
                // Half the view height is chosen so the full view width, 2 · size · asp, equals
                // cols · CellW; 6 columns give 42 units and a size of about 11.8.
                float size = cols * CellW / asp / 2f;
                cam.orthographicSize = size;
                // The screen height left below the header is split among the rows and divided by
                // sinP to turn it into ground depth, then clamped to 3 to 40. For the example
                // above: 2 · 11.8 · 0.909 / 4 / 0.616 ≈ 8.7.
                cellD = Mathf.Clamp(2f * size * topFrac / rows / sinP, 3f, 40f);
                cam.transform.position = cam.transform.up * (botFrac * size) - cam.transform.forward * 300f;
                float bw = cols * CellW, bd = rows * cellD;

                // as bordas de cada quadro
                var matBorda = Mats.Unlit(new Color(0.36f, 0.4f, 0.46f));
                // cols + 1 vertical and rows + 1 horizontal border strips, raised 0.01 above the
                // floor.
                for (int i = 0; i <= cols; i++)
                    Mats.Prim(PrimitiveType.Cube, stage, new Vector3(-bw / 2f + i * CellW, 0.01f, 0f),
                        new Vector3(0.06f, 0.01f, bd), matBorda, false);
                for (int j = 0; j <= rows; j++)
                    Mats.Prim(PrimitiveType.Cube, stage, new Vector3(0f, 0.01f, bd / 2f - j * cellD),
                        new Vector3(bw, 0.01f, 0.06f), matBorda, false);

                for (int i = 0; i < rs.Count; i++)
                {
                    // Cells are filled row by row, with row 0 on the far side (+z), which is the
                    // top of the screen.
                    int col = i % cols, row = i / cols;
                    Vector3 mid = new Vector3(-bw / 2f + (col + 0.5f) * CellW, 0f, bd / 2f - (row + 0.5f) * cellD);
                    var c = new Cell { Row = rs[i], Uses = uses[rs[i].Name], Center = mid + new Vector3(0f, 0f, -0.1f * cellD) };
                    Size(c);
                    // Zoom is capped by the radius against the cell width (3.15 is 45% of 7), by
                    // the radius against 36% of the cell depth, and by the projected height
                    // against 58% of the cell depth, and never goes above 6. With R = 1, H = 2 and
                    // cellD = 8.7, the third cap wins at about 1.42.
                    float maxZoom = Mathf.Min(3.15f / c.R,                 // cabe no sentido da profundidade
                        0.36f * cellD / c.R);                              // e no sentido do lado
                    c.Zoom = Mathf.Min(Mathf.Min(maxZoom, 0.58f * cellD * sinP / (c.H * cosP + c.R * sinP)), 6f);

                    c.Root = new GameObject(rs[i].Name).transform;
                    c.Root.SetParent(stage, false);
                    c.Root.localPosition = c.Center;
                    c.Root.localScale = Vector3.one * c.Zoom;
                    // Grid lines cross at 0.5 of the width and 0.4 of the depth, which is exactly
                    // Center, so the effect's origin sits on a line crossing.
                    Tile(mid, CellW, cellD, c.Zoom, 0.5f, 0.4f, c.Row.Light);

                    // The far-left and near-right floor corners of the slot are projected to
                    // screen space. Flipping y with Screen.height turns them into a GUI rect whose
                    // top is the far edge.
                    Vector3 p0 = cam.WorldToScreenPoint(mid + new Vector3(-CellW / 2f, 0f, cellD / 2f));
                    Vector3 p1 = cam.WorldToScreenPoint(mid + new Vector3(CellW / 2f, 0f, -cellD / 2f));
                    c.Screen = Rect.MinMaxRect(p0.x, Screen.height - p0.y, p1.x, Screen.height - p1.y);
                    cells.Add(c);
                }
            }
            building = StartCoroutine(BuildCells());
        }

        // ---------- quadrado de tamanho real e altura da fonte ----------
        void Size(Cell c)
        {
            FxLibrary.Entry e = FxLib.Entry(c.Row.Name);
            string k = c.Row.Kind;
            // A radius or height from the plan wins over the library entry; without either, the
            // value is 0.
            float r = c.Row.Radius > 0f ? c.Row.Radius : (e != null ? e.Radius : 0f);
            float h = c.Row.High > 0f ? c.Row.High : (e != null ? e.High : 0f);
            float low = e != null ? e.Low : 0f;
            // With no usable radius, the kind picks a default: 0.6 at hand height or for
            // projectiles, 1 on the body, 2 otherwise. The height is raised to at least that
            // radius.
            if (r < 0.05f)
            {
                r = (k == "alto" || k == "proj") ? 0.6f : (k == "corpo" ? 1f : 2f);
                h = Mathf.Max(h, r);
            }
            // Low is the effect's lowest point relative to its origin, so the lift raises the
            // origin by about -Low plus 0.15. For example, Low = -0.5 at hand height gives a lift
            // of 0.65, within 0.15 to 1.5; projectiles stay between 0.5 and 1.5.
            c.Lift = k == "alto"
                ? Mathf.Clamp(0.15f - low, 0.15f, 1.5f)                    // na altura da mão
                : (k == "proj" ? Mathf.Clamp(0.15f - low, 0.5f, 1.5f) : 0f); // projétil: mais alto, andando
            if (c.Row.Y > 0f) c.Lift = c.Row.Y;                            // altura pedida no plano
            // Falling effects start 3 to 6 m up, and their radius is at least 2.
            if (c.Row.Falls) { c.Lift = Mathf.Clamp(-low, 3f, 6f); h = 0f; r = Mathf.Max(r, 2f); }
            c.R = Mathf.Max(r, 0.35f);
            c.H = c.Lift + Mathf.Max(h, 0.3f);
            if (k == "corpo") { c.R = Mathf.Max(c.R, 0.9f); c.H = Mathf.Max(c.H, 2.05f); }
            // Moving kinds travel ProjHalf to each side, so that distance is added to the radius
            // the cell must fit.
            if (Moves(k)) c.R = Mathf.Max(c.R, 0.4f) + ProjHalf;
            if (c.Row.Y > 0f) c.H = Mathf.Max(c.H, c.Row.Y + Mathf.Max(h, 0.3f));
        }


        // A grade: linhas de 1 m, numa textura escura e noutra clara.
        void MakeGrid()
        {
            // Each 64-pixel repeat draws a 2-pixel line on its left and bottom edges, so one
            // repeat makes one square. Mipmaps with trilinear and anisotropic filtering soften the
            // lines when seen at the camera's slant.
            const int n = 64;
            gridTex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            gridTex.wrapMode = TextureWrapMode.Repeat;
            gridTex.filterMode = FilterMode.Trilinear;
            gridTex.anisoLevel = 4;
            var dark = new Color(0.15f, 0.16f, 0.18f);
            var line = new Color(0.235f, 0.25f, 0.285f);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = (x < 2 || y < 2) ? line : dark;
            gridTex.SetPixels(px);
            gridTex.Apply(true);
            // The dark and light materials are only templates; Tile copies one for each floor
            // tile.
            gridMat = new Material(Mats.Unlit(Color.white)) { mainTexture = gridTex };
            var gridTexL = new Texture2D(n, n, TextureFormat.RGBA32, true);
            gridTexL.wrapMode = TextureWrapMode.Repeat;
            gridTexL.filterMode = FilterMode.Trilinear;
            gridTexL.anisoLevel = 4;
            var darkL = new Color(0.62f, 0.64f, 0.67f);       // o chão claro
            var lineL = new Color(0.5f, 0.52f, 0.56f);
            // The pixel array is reused for the light texture, with every pixel overwritten.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = (x < 2 || y < 2) ? lineL : darkL;
            gridTexL.SetPixels(px);
            gridTexL.Apply(true);
            gridLight = new Material(Mats.Unlit(Color.white)) { mainTexture = gridTexL };
        }

        // Um efeito que se desloca anda no eixo X
        static bool Moves(string k) { return k == "proj" || k == "rastro"; }

        void Tile(Vector3 mid, float w, float d, float zoom, float ax, float az, bool light = false)
        {
            // A tile is light if its own row asks for it or the global light mode is on.
            Material mat = light || lightAll ? gridLight : gridMat;
            var tile = Mats.Prim(PrimitiveType.Quad, stage, mid + new Vector3(0f, 0.004f, 0f), new Vector3(w, d, 1f), mat, false);
            // A 90° turn about X lays the quad flat facing up, so its scaled local y becomes depth
            // along +z.
            tile.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Each tile gets its own material copy because the texture scale and offset differ per
            // tile.
            var m = new Material(mat);
            // 1 unidade = 1 m, igual ao jogo e à partícula
            float su = w / zoom, sv = d / zoom;
            m.mainTextureScale = new Vector2(su, sv);
            // The offset turns the UV at fraction (ax, az) of the tile into whole numbers, so a
            // line passes through that point. With ax = 0.5, u = 0.5 · su − frac(0.5 · su).
            m.mainTextureOffset = new Vector2(-Mathf.Repeat(ax * su, 1f), -Mathf.Repeat(az * sv, 1f));
            var r = tile.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        GameObject Doll(Transform parent, Vector3 at)
        {
            try
            {
                GameObject doll = CharacterBuilder.Build(CharacterBuilder.Parse(Look), CharacterBuilder.OutfitFor(""), 0,
                    false, false, 0, null);
                doll.transform.SetParent(parent, false);
                doll.transform.localPosition = at;
                // Turned 180° about Y to face the camera.
                doll.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                Animator anim = doll.GetComponent<Animator>();
                if (anim != null) doll.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid("melee"));
                return doll;
            }
            catch (Exception e) { Debug.LogWarning("[FxGaleria] boneco: " + e.Message); return null; }
        }

        IEnumerator BuildCells()
        {
            // Waits one frame so the empty stage and header render before any prefab is spawned.
            yield return null; // deixa o quadro aparecer antes de montar
            for (int i = 0; i < cells.Count; i++)
            {
                Cell c = cells[i];
                if (c.Row.Kind == "corpo") c.Doll = Doll(c.Root, Vector3.zero);
                Spawn(c, true);
                // built is updated only after the spawn, so Update never touches a cell without
                // its first setup.
                built = i + 1;
                // Yields after every eighth cell (i = 7, 15, …), spreading the instantiation over
                // frames.
                if (i % 8 == 7) yield return null;
            }
            building = null;
        }

        void Spawn(Cell c, bool first)
        {
            if (c.Fx != null) Destroy(c.Fx);
            GameObject prefab = FxLib.Prefab(c.Row.Name);
            // A name missing from the library is recorded as a problem only on the first spawn;
            // Update then skips the cell.
            if (prefab == null) { c.Missing = true; c.Problem = "não está na biblioteca"; if (first) problems.Add(c.Row.Name + ": " + c.Problem); return; }

            string k = c.Row.Kind;
            bool mv = Moves(k);
            bool side = k == "alto" || mv;
            c.Fx = Instantiate(prefab, c.Root);
            // Moving effects start at the left end of the track; the rest sit at the origin,
            // raised by Lift.
            c.Fx.transform.localPosition = new Vector3(mv ? -ProjHalf : 0f, c.Lift, 0f);
            // projétil e clarão de cano apontam no eixo X; o que sai da mão ou anda fica de lado
            bool dir = (k == "proj" && !c.Row.Forward) || (k == "alto" && c.Row.Name.Contains("Muzzle"));
            // Because * binds tighter than ?:, the prefab's own rotation is applied only in the
            // side and identity cases; the pointed case uses LookRotation alone.
            c.Fx.transform.localRotation = dir
                ? Quaternion.LookRotation(Vector3.right)
                : (side ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity)
                * prefab.transform.localRotation;
            c.Fx.transform.localScale = prefab.transform.localScale;
            // Kinematic bodies keep physics from moving or dropping parts of the effect.
            foreach (Rigidbody z in c.Fx.GetComponentsInChildren<Rigidbody>(true)) z.isKinematic = true;

            ParticleSystem[] roots = c.Fx.GetComponentsInChildren<ParticleSystem>(true);
            float life = 0f;
            c.Loops = false;
            float zoom = c.Zoom;
            bool scales = !Mathf.Approximately(zoom, 1f);
            foreach (ParticleSystem ps in roots)
            {
                var m = ps.main;
                // Only systems that are active count toward looping, so disabled children cannot
                // mark the cell as looping.
                if (m.loop && ps.gameObject.activeInHierarchy) c.Loops = true;
                // An estimate of how long one cycle is visible: duration plus the largest start
                // delay plus the largest lifetime, with the lifetime capped at 4 s.
                life = Mathf.Max(life, m.duration + m.startDelay.constantMax + Mathf.Min(m.startLifetime.constantMax, 4f));
                if (scales)
                {
                    // With hierarchy scaling, Root's localScale (the cell zoom) also scales
                    // shapes, speeds and particle sizes; gravity is multiplied by the zoom so
                    // falls keep the same proportion.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;    // escala toda a hierarquia, tamanho da partícula incluso
                    m.gravityModifierMultiplier *= zoom;
                }
            }
            if (scales)
            {
                // luz, rastro e linha não seguem a escala da hierarquia
                foreach (Light z in c.Fx.GetComponentsInChildren<Light>(true))
                    z.range *= zoom;
                foreach (TrailRenderer z in c.Fx.GetComponentsInChildren<TrailRenderer>(true))
                    z.widthMultiplier *= zoom;
                foreach (LineRenderer z in c.Fx.GetComponentsInChildren<LineRenderer>(true))
                    z.widthMultiplier *= zoom;
            }
            // Keeps only top-level systems, with no ParticleSystem above them, so Play, Stop and
            // Simulate with children reach each nested system once.
            c.Roots = roots.Where(ps => ps.transform.parent == null
                || ps.transform.parent.GetComponentInParent<ParticleSystem>() == null).ToArray();

            // Only looping body or area effects are continuous: they are started once and Update
            // never restarts them.
            c.Continuous = c.Loops && (k == "corpo" || k == "area");
            if (mv)
            {
                c.Continuous = false;
                // atravessa o trilho e espera um pouco; o rastro espera mais
                c.Period = 2f * ProjHalf / ProjSpeed + (k == "rastro" ? 1.2f : 0.55f);
            }
            else
            {
                // Looping effects restart after their estimated cycle, clamped to 2 to 5 s;
                // one-shot effects wait at most 8 s, unless Update sees them die sooner.
                c.Period = c.Loops ? Mathf.Clamp(life, 2f, 5f) : 8f;
            }
            if (c.Continuous && first)
                // já adiantado: o efeito contínuo aparece pronto, não crescendo do zero
                foreach (ParticleSystem ps in c.Roots) { ps.Simulate(2.5f, true, true); ps.Play(true); }
            // sem isso começam todos juntos
            c.Timer = first ? -UnityEngine.Random.Range(0f, 0.5f) : 0f;
            // Idle is reset on every spawn so the next instance gets its own 0.35 s grace period.
            c.Idle = 0f;

            // Respawns skip the material check, so each cell's problems are gathered once.
            if (!first) return;
            // Primeira vez: confere material e shader de cada renderer
            var seen = new List<string>();
            if (roots.Length == 0 && c.Fx.GetComponentsInChildren<Renderer>(true).Length == 0) seen.Add("sem partículas nem malha");
            foreach (Renderer r in c.Fx.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                var psr = r as ParticleSystemRenderer;
                Material[] mats = r.sharedMaterials;
                var mats2 = new List<Material>();
                bool has = false;
                if (psr != null)
                {
                    var ps = r.GetComponent<ParticleSystem>();
                    // A particle renderer needs its first material only when it draws something,
                    // and a trail material only when the trails module is on.
                    if (psr.renderMode != ParticleSystemRenderMode.None)
                    { if (mats.Length == 0 || mats[0] == null) has = true; else mats2.Add(mats[0]); }
                    if (ps != null && ps.trails.enabled)
                    { if (psr.trailMaterial == null) has = true; else mats2.Add(psr.trailMaterial); }
                }
                else foreach (Material z in mats) { if (z == null) has = true; else mats2.Add(z); }
                if (has) seen.Add("sem material em " + r.name);
                foreach (Material z in mats2)
                    if (z.shader == null || z.shader.name == "Hidden/InternalErrorShader" || !z.shader.isSupported)
                        seen.Add("shader quebrado em " + z.name);
            }
            // Repeated findings, such as several renderers sharing one bad material, are listed
            // once.
            if (seen.Count > 0) { c.Problem = string.Join("; ", seen.Distinct()); problems.Add(c.Row.Name + ": " + c.Problem); }
        }

        // ---------- tempo ----------
        void Update()
        {
            // A resize rebuilds the same page and solo, because the layout and cell screen rects
            // depend on the screen size.
            if (Screen.width != lastW || Screen.height != lastH) Show(page, solo);

            // Going back only does something in solo view; in the grid these keys do nothing.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace) || Input.GetMouseButtonDown(1))
            {
                if (solo != null) Show(page, null);
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.PageDown))
                Step(1);
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.PageUp))
                Step(-1);
            else if (Input.GetKeyDown(KeyCode.Home)) Show(0, null);

            if (Input.GetKeyDown(KeyCode.M)) { sound = !sound; FxSound.Volume = (solo != null && sound) ? 1f : 0f; }
            // Pausing sets the time scale to 0, so deltaTime below is 0 and every cell timer
            // freezes. The fps counter uses unscaled time and keeps running.
            if (Input.GetKeyDown(KeyCode.Space)) { paused = !paused; Time.timeScale = paused ? 0f : 1f; }
            // The floor and background materials are chosen inside Show, so toggling needs a full
            // rebuild.
            if (Input.GetKeyDown(KeyCode.F)) { lightAll = !lightAll; Show(page, solo); }

            float dt = Time.deltaTime;
            frames++;
            fpsT += Time.unscaledDeltaTime;
            // fps is averaged over windows of at least one second.
            if (fpsT >= 1f) { fps = frames / fpsT; frames = 0; fpsT = 0f; }
            for (int i = 0; i < built && i < cells.Count; i++)
            {
                Cell c = cells[i];
                if (c.Missing || c.Continuous) continue;
                c.Timer += dt;
                // The random negative start delays the cell's first cycle by up to 0.5 s.
                if (c.Timer < 0f) continue;
                // The instance is gone, for example because the effect destroyed itself; a new one
                // is spawned after 0.35 s.
                if (c.Fx == null)
                {
                    c.Idle += dt;
                    if (c.Idle > 0.35f) Spawn(c, false);
                    continue;
                }
                if (Moves(c.Row.Kind))
                {
                    Vector3 p = c.Fx.transform.localPosition;
                    if (p.x < ProjHalf)
                    {
                        // Moves at 6 m/s and stops exactly at +ProjHalf, 0.6 s after starting;
                        // only emission stops there, so live particles fade out.
                        p.x = Mathf.Min(ProjHalf, p.x + ProjSpeed * dt);
                        c.Fx.transform.localPosition = p;
                        if (p.x >= ProjHalf) foreach (ParticleSystem ps in c.Roots) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                    if (c.Timer > c.Period) Spawn(c, false);
                    continue;
                }
                if (c.Loops)
                {
                    if (c.Timer > c.Period) Spawn(c, false);
                    continue;
                }
                // One-shot effects restart once no root system has live particles for 0.35 s and
                // at least 0.5 s have passed, or at Period. A burst that dies after 1.2 s restarts
                // at about 1.55 s.
                bool alive = false;
                foreach (ParticleSystem ps in c.Roots) if (ps != null && ps.IsAlive(true)) { alive = true; break; }
                c.Idle = alive ? 0f : c.Idle + dt;
                if ((c.Idle > 0.35f && c.Timer > 0.5f) || c.Timer > c.Period) Spawn(c, false);
            }
        }

        void Step(int d)
        {
            // In the grid, Step changes page; in solo view, it moves to the neighbouring effect on
            // the current page.
            if (solo == null) { Show(page + d, null); return; }
            List<Row> rs = PageList(page);
            int i = rs.FindIndex(r => r.Name == solo.Name);
            // Wraps around the page list: from index 0 with d = -1 in a list of 5, ((−1 % 5) + 5)
            // % 5 = 4.
            Show(page, rs[((i + d) % rs.Count + rs.Count) % rs.Count]);
        }

        // ---------- desenho ----------
        void Styles()
        {
            // Styles are built once, on the first OnGUI call, because GUI.skin is only usable
            // inside OnGUI; their font sizes stay fixed at the screen height of that call.
            if (title != null) return;
            white = new Texture2D(1, 1);
            white.SetPixel(0, 0, Color.white);
            white.Apply();
            title = S(22, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.72f));
            help = S(13, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.78f, 0.82f, 0.88f));
            tab = S(12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.82f, 0.86f, 0.92f));
            tabOn = S(12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.08f, 0.09f, 0.11f));
            label = S(13, FontStyle.Bold, TextAnchor.LowerCenter, Color.white, true);
            small = S(11, FontStyle.Normal, TextAnchor.LowerCenter, new Color(0.72f, 0.8f, 0.92f), true);
            tip = S(14, FontStyle.Normal, TextAnchor.UpperLeft, Color.white, true);
            num = S(10, FontStyle.Normal, TextAnchor.LowerCenter, new Color(0.62f, 0.68f, 0.76f));
        }

        void Fill(Rect r, Color c)
        {
            // The 1×1 white texture is drawn tinted, and GUI.color is restored so later drawing is
            // not tinted.
            Color was = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = was;
        }

        void Outlined(Rect r, string text, GUIStyle st)
        {
            Color c = st.normal.textColor;
            // The style's text color is borrowed for the four black copies and restored before the
            // real label is drawn over them.
            st.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            Vector2[] off = { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };
            foreach (Vector2 o in off) GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, st);
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }

        GUIStyle S(int size, FontStyle fs, TextAnchor a, Color c, bool wrap = false)
        {
            // Sizes are designed for 1080 px screens and shrink with height, never below 60%: at
            // 540 px the factor is 0.6, not 0.5.
            float k = Mathf.Max(0.6f, Screen.height / 1080f);
            return new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(size * k), fontStyle = fs, alignment = a,
                wordWrap = wrap, richText = true, normal = { textColor = c }, padding = new RectOffset(0, 0, 0, 0) };
        }

        /// <summary>
        /// Values of 10 m and above are rounded to whole metres, for example 12.3 gives "12 m";
        /// smaller values keep one decimal with a comma, so 4.93 gives "4,9 m".
        /// </summary>
        static string Meters(float m) { return (m >= 10f ? m.ToString("0") : m.ToString("0.0").Replace('.', ',')) + " m"; }
        /// <summary>
        /// Any kind not listed, including area, gets the always-on area description.
        /// </summary>
        static string Kind(string k)
        {
            switch (k)
            {
                case "chao": return "no chão";
                case "alto": return "na altura da mão";
                case "proj": return "projétil ou rastro de lâmina (em movimento)";
                case "rastro": return "rastro no chão (em movimento)";
                case "corpo": return "preso ao corpo";
                default: return "área, fica ligado";
            }
        }
        /// <summary>
        /// "A" maps to one pack name; every other code maps to the second.
        /// </summary>
        static string Pack(string p) { return p == "A" ? "Polygon Arsenal" : "Polygon Particle FX"; }

        void OnGUI()
        {
            Styles();
            float k = Mathf.Max(0.6f, Screen.height / 1080f);
            float W = Screen.width;
            Fill(new Rect(0, 0, W, headerPx), new Color(0.03f, 0.035f, 0.05f, 0.92f));
            string note = solo != null ? PageName(page) + "  ›  " + solo.Name : PageName(page);
            GUI.Label(new Rect(14 * k, 2 * k, W * 0.45f, 30 * k), "Efeitos escolhidos  ·  " + note
                + (solo == null ? "  (" + cells.Count + ")" : ""), title);
            GUI.Label(new Rect(W * 0.36f, 2 * k, W * 0.64f - 14 * k, 30 * k), solo != null
                ? "Esc volta  ·  ← → efeito anterior / próximo  ·  M som " + (sound ? "LIGADO" : "desligado") + "  ·  F fundo claro/escuro  ·  Espaço pausa"
                : "← → muda a página  ·  clique num quadro para ver o efeito sozinho no tamanho real  ·  F fundo claro/escuro  ·  Espaço pausa", help);

            // abas em duas linhas, inteiras e legíveis
            int cols = Mathf.CeilToInt(Pages / 2f);
            float bw = (W - 16 * k) / cols, bh = 26 * k;
            for (int i = 0; i < Pages; i++)
            {
                Rect b = new Rect(8 * k + (i % cols) * bw, 34 * k + (i / cols) * (bh + 2 * k), bw - 3 * k, bh);
                bool on = i == page;
                Fill(b, on ? new Color(1f, 0.82f, 0.36f) : new Color(0.16f, 0.18f, 0.22f));
                GUI.Label(b, PageName(i), on ? tabOn : tab);
                Event ev = Event.current;
                if (ev.type == EventType.MouseDown && ev.button == 0 && b.Contains(ev.mousePosition))
                {
                    // Returns right after the rebuild, since the old cells were just replaced.
                    ev.Use(); Show(i, null); return;
                }
            }

            if (built < cells.Count)
                GUI.Label(new Rect(14 * k, headerPx + 4 * k, 400 * k, 22 * k), "montando " + built + " de " + cells.Count + "...", tip);

            if (solo != null)
            {
                Cell c = cells.Count > 0 ? cells[0] : null;
                if (c == null) return;
                Rect box = new Rect(18 * k, headerPx + 16 * k, 480 * k, 0);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<size=" + Mathf.RoundToInt(20 * k) + "><b>" + solo.Name + "</b></size>");
                sb.AppendLine("<color=#9fb4d0>" + Pack(solo.Pack) + "  ·  " + Kind(solo.Kind) + (c.Continuous ? "  ·  contínuo" : "  ·  em loop") + "</color>");
                sb.AppendLine("<color=#9fb4d0>tamanho real  ·  cada quadrado do chão = 1 m  ·  boneco de 1,80 m" + (solo.Kind == "corpo" ? "" : " ao lado") + "</color>");
                if (c.Problem != null) sb.AppendLine("<color=#ff7060>PROBLEMA: " + c.Problem + "</color>");
                sb.AppendLine();
                sb.AppendLine("<b>Onde entra no jogo:</b>");
                // Lists every plan row that uses this effect name, not only the row being shown.
                foreach (Row u in c.Uses) sb.AppendLine("•  " + u.Section + "  —  " + u.Label);
                string txt = sb.ToString();
                // The panel height is measured from the rich text at the panel's inner width, so
                // long use lists grow the panel.
                box.height = tip.CalcHeight(new GUIContent(txt), box.width - 24 * k) + 20 * k;
                Fill(box, new Color(0.03f, 0.035f, 0.05f, 0.86f));
                GUI.Label(new Rect(box.x + 12 * k, box.y + 10 * k, box.width - 24 * k, box.height - 20 * k), txt, tip);
                return;
            }

            // With more than 60 cells, only each cell's number is drawn, and the name and uses
            // move into the hover tooltip.
            bool dense = cells.Count > 60;
            Cell hover = null;
            Vector2 m = Event.current.mousePosition;
            for (int i = 0; i < cells.Count; i++)
            {
                Cell c = cells[i];
                Rect r = c.Screen;
                // The header band covers the top row's rects, so hovering counts only below it.
                if (m.y > headerPx && r.Contains(m)) hover = c;
                if (c.Missing || c.Problem != null)
                    Fill(new Rect(r.x + 2f, r.yMax - 5f * k, r.width - 4f, 4f * k), new Color(1f, 0.25f, 0.2f, 0.9f));
                if (dense)
                {
                    Outlined(new Rect(r.x, r.yMax - 16 * k, r.width, 14 * k), (i + 1).ToString(), num);
                    continue;
                }
                float tw = r.width - 8f * k;
                // CellW / Zoom is the cell width in effect metres: at zoom 1.42 a 7-unit cell
                // reads "4,9 m".
                string desc = c.Row.Name + "  ·  quadro de " + Meters(CellW / c.Zoom);
                float hd = small.CalcHeight(new GUIContent(desc), tw);
                float ho = label.CalcHeight(new GUIContent(c.Row.Label), tw);
                Outlined(new Rect(r.x + 4 * k, r.yMax - hd - 3 * k, tw, hd), desc, small);
                // The label sits directly above the description line, both measured to wrap within
                // the cell width.
                Outlined(new Rect(r.x + 4 * k, r.yMax - hd - ho - 3 * k, tw, ho), c.Row.Label, label);
            }

            if (hover != null)
            {
                Rect r = hover.Screen;
                Color line = new Color(1f, 0.82f, 0.36f);
                Fill(new Rect(r.x, r.y, r.width, 2f), line);
                Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), line);
                Fill(new Rect(r.x, r.y, 2f, r.height), line);
                Fill(new Rect(r.xMax - 2f, r.y, 2f, r.height), line);
                if (dense)
                {
                    string t = "<b>" + hover.Row.Name + "</b>  <color=#9fb4d0>(quadro de " + Meters(CellW / hover.Zoom) + ")</color>\n"
                        + string.Join("\n", hover.Uses.Select(u => u.Section + " — " + u.Label))
                        + (hover.Problem != null ? "\n<color=#ff7060>" + hover.Problem + "</color>" : "");
                    float w = 400f * k;
                    float hh = tip.CalcHeight(new GUIContent(t), w - 16 * k) + 14 * k;
                    // The tooltip follows the mouse but is pushed back inside the right and bottom
                    // edges of the screen.
                    float x = Mathf.Min(m.x + 18f, W - w - 6f), y = Mathf.Min(m.y + 18f, Screen.height - hh - 6f);
                    Fill(new Rect(x, y, w, hh), new Color(0.03f, 0.035f, 0.05f, 0.94f));
                    GUI.Label(new Rect(x + 8 * k, y + 7 * k, w - 16 * k, hh - 14 * k), t, tip);
                }
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    // Clicking opens the hovered effect alone while keeping the current page, so
                    // Esc returns to it and the arrows walk this page's list.
                    Event.current.Use(); Show(page, hover.Row);
                }
            }
        }

        // ---------- cada aba inteira + cada efeito sozinho ----------
        IEnumerator Shots()
        {
            System.IO.Directory.CreateDirectory(shotsDir);
            string only = Environment.GetEnvironmentVariable("TIDES_FX_PAGES") ?? "";
            var speed = new List<string>();
            for (int p = 0; p < Pages; p++)
            {
                // TIDES_FX_PAGES holds comma-separated page indices. Wrapping both sides in commas
                // makes page 1 match only ",1," and not inside ",10,".
                if (only != "" && !("," + only + ",").Contains("," + p + ",")) continue;
                Show(p, null);
                while (building != null) yield return null;
                // After the build finishes, the page settles for 0.4 s. The fps counters are then
                // reset so the 1.25 s wait contains one full measuring window.
                yield return new WaitForSeconds(0.4f);
                frames = 0;
                fpsT = 0f;
                yield return new WaitForSeconds(1.25f);
                speed.Add("fps " + PageName(p) + ": " + fps.ToString("0"));

                int n = 0;
                foreach (float at in new[] { 0.3f, 0.9f, 1.3f })
                {
                    // The waits add up, so the three captures come about 0.3, 1.2 and 2.5 s after
                    // the fps reading.
                    yield return new WaitForSeconds(at);
                    // Captures are taken at the end of the frame, once it has rendered, and two
                    // more frames pass before the scene changes again.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotsDir, "p" + p.ToString("00") + "_" + (n++) + ".png"));
                    yield return null;
                    yield return null;
                }
                // e logo depois de renascer: o começo de cada efeito, 2 e 6 quadros depois
                foreach (int after in new[] { 2, 6 })
                {
                    // Every restartable cell is respawned at once to capture the first frames of
                    // the effects; continuous and missing cells are left as they are.
                    foreach (Cell c in cells) if (!c.Continuous && !c.Missing) Spawn(c, false);
                    for (int i = 0; i < after; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotsDir, "p" + p.ToString("00") + "_" + (n++) + ".png"));
                    yield return null;
                    yield return null;
                }
            }
            // um por um, em tamanho cheio, para enxergar os que se escondem na pilha da página
            string solos = Environment.GetEnvironmentVariable("TIDES_FX_SOLO") ?? "";
            // TIDES_FX_SOLO names effects to show alone; names not in the plan are skipped. Each
            // one is opened from page 0, so its lookups use the distinct list.
            foreach (string name in solos.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Row r = distinct.FirstOrDefault(x => x.Name == name);
                if (r == null) continue;
                Show(0, r);
                while (building != null) yield return null;
                int k = 0;
                foreach (float at in new[] { 0.35f, 0.5f, 0.8f })
                {
                    yield return new WaitForSeconds(at);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotsDir, "solo_" + name + "_" + (k++) + ".png"));
                    yield return null;
                    yield return null;
                }
                foreach (int after in new[] { 2, 6 })
                {
                    foreach (Cell c in cells) if (!c.Continuous && !c.Missing) Spawn(c, false);
                    for (int i = 0; i < after; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(shotsDir, "solo_" + name + "_" + (k++) + ".png"));
                    yield return null;
                    yield return null;
                }
            }
            string[] log = { "efeitos na biblioteca: " + FxLib.Count + " | linhas do plano: " + rows.Count
                + " | efeitos distintos: " + distinct.Count, "problemas: " + problems.Distinct().Count() };
            // The log holds the counts first, then each distinct problem, then the fps line of
            // each captured page.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(shotsDir, "galeria.log"), log.Concat(problems.Distinct()).Concat(speed));
            Application.Quit();
        }
    }
}
