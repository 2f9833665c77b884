/*
 * Boots one persistent root object after the first scene loads, then steers the client's screens
 * from network state polled every frame. No connection means the login menu, stage 0 means the
 * lobby or character creation, and a zone id that differs from the loaded one starts a zone load.
 * Entering a menu tears down the player, the entities and the zone, and rebuilds a menu camera two
 * frames later. Loading a zone is a coroutine: it loads the zone's scene, builds the zone, creates
 * or reactivates the player and places them at a spawn point. A "zone" event can supply that point
 * before or after the load.
 */
using System.Collections;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tides
{
    /// <summary>The root of the client: owns the connection, the player, the world, and the UI.</summary>
    public sealed class Game : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; Boot checks it so a second root is never created.
        /// </summary>
        public static Game I;
        public enum St { Login, Lobby, Create, Loading, World }

        public St State = St.Login;
        public PlayerController Player;
        public ZoneRuntime Zone;
        public Hud Hud;
        public Entities Entities;
        public Camera MenuCamera;

        public string LoadedZone = "";
        public string LoadingText = "";
        public string LoadingZone = "";

        public SelfState Self => Net.I != null ? Net.I.Self : null;
        /// <summary>The weapon family (class) by id, or null.</summary>
        public WeaponFamily Family(string id) => id != null && GameData.Weapons.TryGetValue(id, out var f) ? f : null;
        /// <summary>Skill effects still alive in the scene (SkillFxTimer roots).</summary>
        public FxLive Fx { get; } = new FxLive();
        public sealed class FxLive { public System.Collections.Generic.List<SkillFxTimer> Live => SkillFxTimer.Live; }

        public const int LayerPlayer = 2, LayerActor = 11, LayerFx = 12, LayerPreview = 29;
        /// <summary>
        /// Every layer except 1, 5 and the player, actor, fx and preview layers is kept in the
        /// mask.
        /// </summary>
        public static int GroundMask => ~((1 << 1) | (1 << LayerPlayer) | (1 << 5) | (1 << LayerActor) | (1 << LayerFx) | (1 << LayerPreview));

        /// <summary>
        /// pendingSpawn is meaningful only while hasSpawn is true; loading stops Update from
        /// starting a second LoadZone while one is running.
        /// </summary>
        Vector3 pendingSpawn;
        bool hasSpawn;
        bool loading;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (I) return;
            // With -fxgallery no Game is added at all, so none of the systems set up in Awake
            // start.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fxgallery") >= 0)
            {
                // Same boot path, but only the effect gallery appears.
                var g0 = new GameObject("Galeria de efeitos");
                DontDestroyOnLoad(g0);
                g0.AddComponent<FxGallery>();
                return;
            }
            var go = new GameObject("Tidefall");
            DontDestroyOnLoad(go);
            go.AddComponent<Game>();
        }

        void Awake()
        {
            I = this;
            GameData.Build();
            Application.targetFrameRate = 144;
            QualitySettings.vSyncCount = 0;
            Application.runInBackground = true;
            if (Application.isMobilePlatform)
            {
                Application.targetFrameRate = 60;
                Screen.sleepTimeout = SleepTimeout.NeverSleep;   // a phone screen would otherwise dim mid-duel
            }
            Gfx.Defaults();
            // The invariant culture is set both as the default for new threads and on the current
            // thread, so number formatting and parsing do not follow the device locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            gameObject.AddComponent<UrpLights>();
            gameObject.AddComponent<Net>();
            Entities = gameObject.AddComponent<Entities>();
            Hud = gameObject.AddComponent<Hud>();
            gameObject.AddComponent<EntryUi>();
            if (TouchUi.On) gameObject.AddComponent<TouchUi>();
            gameObject.AddComponent<Sfx>();
            gameObject.AddComponent<Music>();
            // This relies on Net having been added above, so Net.I is available by this line.
            Net.I.OnEvent += OnEvent;

            SetupMenuCamera();

            // `-autotest` adds the automated test driver.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autotest") >= 0)
                gameObject.AddComponent<AutoTest>();
        }

        void SetupMenuCamera()
        {
            // A hand-placed camera in the scene would otherwise stand in for ours.
            if (MenuCamera) return;
            // Reached only when no menu camera exists; every scene camera except the player's is
            // destroyed before the new one is built.
            foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (!(Player && c == Player.Cam)) Destroy(c.gameObject);

            var go = new GameObject("Câmera do menu");
            DontDestroyOnLoad(go);
            MenuCamera = go.AddComponent<Camera>();
            MenuCamera.clearFlags = CameraClearFlags.SolidColor;
            MenuCamera.backgroundColor = new Color(0.04f, 0.06f, 0.10f);
            go.transform.position = new Vector3(0f, -998.6f, -3.2f);
            go.transform.rotation = Quaternion.Euler(4f, 0f, 0f);
            MenuCamera.fieldOfView = 38f;
            MenuCamera.farClipPlane = 60f;
            go.AddComponent<AudioListener>();

            var lgo = new GameObject("Luz do menu");
            lgo.transform.SetParent(go.transform, false);
            var dl = lgo.AddComponent<Light>();
            dl.type = LightType.Directional;
            lgo.transform.rotation = Quaternion.Euler(30f, -30f, 0f);
            dl.intensity = 1.25f;

            // Camera and light both see only the preview layer, so the menu shows only objects on
            // that layer and the light touches nothing else.
            dl.cullingMask = 1 << LayerPreview;
            MenuCamera.cullingMask = 1 << LayerPreview;
        }

        /// <summary>
        /// The checks are ordered: a lost connection wins over the stage, and a zone load starts
        /// only when connected and past stage 0. EnterMenu runs only when the state actually
        /// changes, not every frame.
        /// </summary>
        void Update()
        {
            var net = Net.I;
            if (!net.Connected)
            {
                if (State != St.Login) EnterMenu(St.Login);
                return;
            }
            if (net.Stage == 0)
            {
                if (State != St.Lobby && State != St.Create) EnterMenu(St.Lobby);
                return;
            }
            // An empty zone means none is assigned yet. For example, with LoadedZone "a" and
            // net.Zone "b", one load starts and loading blocks any repeat until it finishes.
            if (!loading && net.Zone != "" && net.Zone != LoadedZone)
                StartCoroutine(LoadZone(net.Zone));
        }

        // ----- screens ---------------------------------------------------------------------

        void EnterMenu(St st)
        {
            State = st;
            // Clearing these means a later return to play reloads the zone and ignores any spawn
            // left from before.
            LoadedZone = "";
            hasSpawn = false;
            if (Player) { Destroy(Player.gameObject); Player = null; }
            Entities.Clear();
            if (Zone) { Destroy(Zone.gameObject); Zone = null; }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var cur = Art2D.Tex("cursor");
            if (cur) Cursor.SetCursor(cur, new Vector2(4, 3), CursorMode.Auto);
            // Scene 0 is reloaded only when another scene is active.
            if (SceneManager.GetActiveScene().buildIndex != 0) SceneManager.LoadScene(0);
            StartCoroutine(MenuCameraNextFrame());
        }

        // The scene's own camera is not gone until the scene has come up, so ours is rebuilt
        // a couple of frames later.
        IEnumerator MenuCameraNextFrame()
        {
            yield return null;
            yield return null;
            if (State != St.World && State != St.Loading)   // the game's scene is underway already
            {
                // MenuCamera is cleared first so SetupMenuCamera does not return early; it removes
                // any leftover scene cameras and builds a fresh one.
                MenuCamera = null;
                SetupMenuCamera();
            }
        }

        public void OnDisconnected(string reason)
        {
            // Whatever the reason, this tears the world down and returns to the login menu.
            EnterMenu(St.Login);
        }

        void OnEvent(Ev e)
        {
            // A "zone" event carries the spawn point in X/Y/Z and the zone id in S. If that zone
            // is already loaded with a player and no load is running, the player moves at once;
            // otherwise the point waits for LoadZone.
            if (e.K == "zone")
            {
                pendingSpawn = new Vector3(e.X, e.Y, e.Z);
                hasSpawn = true;
                if (e.S == LoadedZone && Player && !loading) PlacePlayer();
            }
        }

        // ----- world loading ---------------------------------------------------------------

        IEnumerator LoadZone(string zoneId)
        {
            loading = true;
            State = St.Loading;
            var def = GameData.Zones[zoneId];
            LoadingText = "Viajando para " + def.Name + "...";
            LoadingZone = zoneId;
            Cursor.lockState = CursorLockMode.None;

            Entities.Clear();
            if (Zone) { Destroy(Zone.gameObject); Zone = null; }
            // The player is only deactivated, not destroyed, so it carries across zones.
            if (Player) Player.gameObject.SetActive(false);
            yield return null;   // let the previous zone be destroyed before building the next

            // An empty scene name falls back to "Boot". A null operation skips the wait, and one
            // further frame follows either way.
            var op = SceneManager.LoadSceneAsync(def.Scene != "" ? def.Scene : "Boot");
            while (op != null && !op.isDone) yield return null;
            yield return null;

            Zone = new GameObject("Zona " + def.Id).AddComponent<ZoneRuntime>();
            yield return Zone.Build(def);
            // The minimap is captured while the loading screen still covers everything.
            MapCapture.Begin(Zone);

            // From here the player's camera takes over from the menu camera.
            if (MenuCamera) { Destroy(MenuCamera.gameObject); MenuCamera = null; }
            if (!Player)
            {
                Player = PlayerController.Create();
                DontDestroyOnLoad(Player.gameObject);
            }
            Player.gameObject.SetActive(true);

            LoadedZone = zoneId;
            // Without an event-supplied spawn, the zone's default is used with y 0, which
            // PlacePlayer reads as an unknown height.
            if (!hasSpawn)
            {
                pendingSpawn = new Vector3(def.SpawnX, 0f, def.SpawnZ);
                hasSpawn = true;
            }
            PlacePlayer();

            // State becomes World only a frame after placement; loading stays true until then, so
            // a "zone" event in between is held for later.
            yield return null;
            State = St.World;
            loading = false;
            Hud.Toast(def.Name, def.Desc);
        }

        void PlacePlayer()
        {
            // Clearing hasSpawn means each spawn point is used once.
            hasSpawn = false;
            // The ground probe starts 3 above a known spawn height, or at 600 when y is 0. For
            // example, a spawn y of 10 probes from 13, and the player lands 0.1 above the ground
            // found.
            float y = ZoneRuntime.GroundY(pendingSpawn.x, pendingSpawn.z,
                pendingSpawn.y != 0 ? pendingSpawn.y + 3f : 600f);
            Player.Teleport(new Vector3(pendingSpawn.x, y + 0.1f, pendingSpawn.z));
        }
    }
}
