/*
 * Runs two scripted visual checks as coroutine iterators that are driven by hand.
 * LatTargetIterator picks an entity for the test to aim at. If the entity it is given is missing,
 * dead, working or low on health, it spawns a replacement golem, waits for one to appear, and
 * passes the result to a callback. LooksRunIterator creates a new account and character, enters
 * the world, and builds a separate stage 400 m up on layer 11 with its own camera and light. On
 * that stage it runs the skin, head and grip sections chosen by TIDES_LOOKS, taking shots and
 * logging INFO and FAIL lines, then destroys the stage and calls Finish. Each iterator keeps its
 * resume point in state and the object to wait on in current, and shares run data with predicate
 * methods through a closure object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Callers set cur, owner and got and construct it with state 0. A single pass either ends
        /// at once or yields twice (a one-second wait, then the Until wait) before reporting the
        /// chosen entity.
        /// </summary>
        private sealed class LatTargetIterator : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// 0 starts the pass, and 1 and 2 resume after the two yields. It is set to -1 while a
            /// step runs and after the pass ends, so any later MoveNext falls to the default case
            /// and returns false.
            /// </summary>
            private int state;
            /// <summary>
            /// Whatever MoveNext last yielded: a WaitForSeconds or the object returned by Until.
            /// The coroutine runner reads it through both Current properties.
            /// </summary>
            private object current;
            /// <summary>
            /// The candidate entity supplied by the caller. It is copied into scope at the start,
            /// and from then on only scope.cur matters.
            /// </summary>
            public EntityView cur;
            public AutoTest owner;
            /// <summary>
            /// A closure built fresh on each start, holding cur, old and owner so that the
            /// FindFreshGolem predicate polled by Until works on the same values as this iterator.
            /// </summary>
            private AutoTest.LatTargetClosure scope;
            /// <summary>
            /// Called exactly once per pass that reaches the end, with scope.cur as it stands then.
            /// After a respawn that value is null unless the closure's code has filled it during
            /// the wait.
            /// </summary>
            public System.Action<EntityView> got;
            [System.Diagnostics.DebuggerHiddenAttribute]
            public LatTargetIterator(int state) { this.state = state; }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose() { }
            bool System.Collections.IEnumerator.MoveNext()
            {
                // The resume point is read into a local before state is overwritten with -1, so
                // the switch still branches on the step the last call left.
                int step = this.state;
                AutoTest test = this.owner;
                switch (step)
                {
                    default: return false;
                    case 0:
                        this.state = -1;
                        this.scope = new LatTargetClosure();
                        this.scope.cur = this.cur;
                        this.scope.owner = this.owner;
                        // The unary ! also treats a destroyed Unity object as missing. Example
                        // with MaxHp 200: the threshold is 30, so Hp 29 triggers a respawn and Hp
                        // 30 keeps the entity.
                        if (!this.scope.cur || this.scope.cur.State == PolygonView.Dead || this.scope.cur.State == PolygonView.Working
                            || this.scope.cur.Hp < this.scope.cur.MaxHp * 0.15f)
                        {
                            // The rejected entity is kept in the closure as old, and cur is
                            // cleared, so only the closure's code can set the new target.
                            this.scope.old = this.scope.cur;
                            this.scope.cur = null;
                            // Setting -99 makes the 15-second check after the switch true whatever
                            // Time.time is, so "/calm" follows straight after a respawn.
                            test.latCalmAt = -99f;
                            test.Qa("/spawn golem");
                            // One second passes before polling starts, which gives the "/spawn
                            // golem" line time to take effect.
                            this.current = new WaitForSeconds(1f);
                            this.state = 1;
                            return true;
                        }
                        break;
                    case 1:
                        this.state = -1;
                        // The yielded object bounds the search to 4 seconds. When the runner
                        // resumes the iterator, the pass goes on whether or not a golem was found.
                        this.current = test.Until(new System.Func<bool>(this.scope.FindFreshGolem), 4f);
                        this.state = 2;
                        return true;
                    case 2:
                        // Arriving here means both yields are done. The break joins the path of a
                        // target that was fine from the start.
                        this.state = -1;
                        break;
                }
                // Throttles "/calm" to at most once per 15 s of game time. Example: latCalmAt 100
                // and Time.time 112 skips it; at 116 it is sent and latCalmAt becomes 116.
                if (Time.time - test.latCalmAt > 15f) { test.latCalmAt = Time.time; test.Qa("/calm"); }
                // The callback runs before false is returned, so the caller has its target by the
                // time the coroutine finishes.
                this.got(this.scope.cur);
                return false;
            }
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute] get { return this.current; }
            }
            /// <summary>
            /// Reset is unsupported, so a new LatTargetIterator is needed for each pick.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute] get { return this.current; }
            }
        }

        /// <summary>
        /// Resume points after a yield are the small numbers 0 to 27 stored in state. The named
        /// constants 100 to 107 are never stored: they are only assigned to the local step and
        /// reached through continue within the same call. Run data lives in fields so it survives
        /// between yields.
        /// </summary>
        private sealed class LooksRunIterator : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private const int RowCheck = 100;
            private const int HeadSection = 101;
            private const int HeadCheck = 102;
            private const int GripSection = 103;
            private const int GripCheck = 104;
            private const int HandsDone = 105;
            private const int GripClear = 106;
            private const int Done = 107;

            /// <summary>
            /// The same protocol as the target iterator: it is -1 while a step runs, and any
            /// unlisted value ends the run.
            /// </summary>
            private int state;
            private object current;
            public AutoTest owner;
            /// <summary>
            /// The closure shared with the IsConnected, HasCharacters and IsInWorld predicates. It
            /// also holds the stage transform, the camera and AimCamera.
            /// </summary>
            private AutoTest.LooksRunClosure scope;
            private bool elf;
            private int faction;
            private string weapon;
            private string account;
            private EntryUi entry;
            private string looks;
            private List<string> skins;
            /// <summary>
            /// Reused as a counter in each section: the number of problem skins, then the index
            /// into genders, then the index into the weapon list.
            /// </summary>
            private int tally;
            /// <summary>
            /// Index of the current skin row. Each row holds up to six skins starting at row*6.
            /// </summary>
            private int row;
            /// <summary>
            /// The figures of the current skin row or weapon. They are destroyed before the next
            /// row or weapon is built.
            /// </summary>
            private List<GameObject> figures;
            private bool[] genders;
            private bool female;
            private GameObject[] heads;
            /// <summary>
            /// Reused for two things: the labels of the three head figures, then the weapon id list
            /// of the grip section.
            /// </summary>
            private string[] names;
            /// <summary>
            /// The camera angle before the head close-ups, put back once the head shots are done.
            /// </summary>
            private float savedFov;
            private string gripSkin;
            private string weaponId;
            private WeaponFamily family;
            private HeldWeapon held;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public LooksRunIterator(int state) { this.state = state; }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose() { }
            /// <summary>
            /// The while loop with the local step lets steps that don't wait chain straight into
            /// each other through continue. Only a return true hands control back to the runner.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // Filled by reference through AddToHeadBox and reset for each head figure before
                // measuring.
                AutoTest.HeadBox box = default;
                int step = this.state;
                AutoTest test = this.owner;
                while (true)
                {
                    switch (step)
                    {
                        default: return false;
                        case 0:
                            this.state = -1;
                            this.scope = new AutoTest.LooksRunClosure(); this.scope.owner = this.owner;
                            // A scenario name ending in "elf" selects faction 2 with a bow, and
                            // any other selects faction 1 with a pistol.
                            this.elf = test.scenario.EndsWith("elf");
                            this.faction = this.elf ? 2 : 1; this.weapon = this.elf ? "bow" : "pistol";
                            // Random.Range with ints excludes the upper bound, so names run from
                            // TLook1000 to TLook9998, and two runs can pick the same one.
                            this.account = "TLook" + UnityEngine.Random.Range(1000, 9999);
                            // The entry UI is expected on the same GameObject as test.game.
                            this.entry = ((Component)test.game).GetComponent<EntryUi>();
                            this.current = new WaitForSeconds(CidCell);
                            this.state = 1;
                            return true;
                        case 1:
                            this.state = -1;
                            this.entry.Submit(true, this.account, "teste123", null, null);
                            // Waits up to 10 seconds for IsConnected before the connection is
                            // checked.
                            this.current = test.Until(new System.Func<bool>(this.scope.IsConnected), 10f);
                            this.state = 2;
                            return true;
                        case 2:
                            this.state = -1;
                            test.Check(test.net.Connected, "criar conta e conectar");
                            // Without a connection the run ends here through Finish, and no stage
                            // is built.
                            if (!test.net.Connected) { test.Finish(); return false; }
                            // The character name is Look followed by a number from 100 to 998.
                            this.entry.AutoCreate("Look" + UnityEngine.Random.Range(100, 999), this.faction, this.weapon);
                            // Waits up to 8 seconds for the new character to be listed, then
                            // pauses another half second before selecting.
                            this.current = test.Until(new System.Func<bool>(this.scope.HasCharacters), 8f);
                            this.state = 3;
                            return true;
                        case 3:
                            this.state = -1;
                            this.current = new WaitForSeconds(0.5f);
                            this.state = 4;
                            return true;
                        case 4:
                            this.state = -1;
                            test.net.Send("char_select");
                            // Entering the world gets up to 60 seconds, followed by a 3-second
                            // pause.
                            this.current = test.Until(new System.Func<bool>(this.scope.IsInWorld), 60f);
                            this.state = 5;
                            return true;
                        case 5:
                            this.state = -1;
                            this.current = new WaitForSeconds(3f);
                            this.state = 6;
                            return true;
                        case 6:
                            this.state = -1;
                            // Bot control and a free cursor are set before travelling, and nothing
                            // in this run sets them back.
                            test.Pc.BotControl = true;
                            Cursor.lockState = CursorLockMode.None;
                            test.Qa("/hour 11");
                            // The destination follows the same "elf" suffix test as the faction:
                            // "bosque" for elf scenarios, "costa" otherwise.
                            this.current = test.Go(test.scenario.EndsWith("elf") ? "bosque" : "costa");
                            this.state = 7;
                            return true;
                        case 7:
                            this.state = -1;
                            // "/hour 11" is passed to Qa again once the travel coroutine returns,
                            // not only before it.
                            test.Qa("/hour 11");
                            this.current = new WaitForSeconds(1f);
                            this.state = 8;
                            return true;
                        case 8:
                            this.state = -1;
                            // Filtrar uma seção: TIDES_LOOKS=grips|skins|head
                            this.looks = System.Environment.GetEnvironmentVariable("TIDES_LOOKS") ?? "";
                            // The HUD stays hidden for the whole run, is set hidden again after
                            // each grip close-up, and is shown again only at Done.
                            Tides.Hud.Hide = true;
                            // Palco próprio, distante de tudo: nenhuma cena enterra o cenário de
                            // conferência no chão de casa, e as luzes, a névoa e a câmera do jogo
                            // ficam fora do enquadramento, que veem só as camadas da conferência
                            this.scope.stage = new GameObject("Palco de conferência").transform;
                            // Everything built later is parented here, so destroying this one
                            // object at Done removes the floor, camera, light and any leftover
                            // figures.
                            this.scope.stage.position = new Vector3(0, 400, 0);
                            // The floor cube is 0.1 m tall and centred at -0.05, so its top lies
                            // at local y 0, where every figure is placed.
                            Mats.Prim(PrimitiveType.Cube, this.scope.stage, new Vector3(0, -0.05f, 0), new Vector3(14, 0.1f, 5),
                                Mats.Lit(new Color(0.34f, 0.36f, 0.40f))).layer = 11;
                            GameObject camObj = new GameObject("Câmera de conferência");
                            camObj.transform.SetParent(this.scope.stage, false);
                            this.scope.cam = camObj.AddComponent<Camera>();
                            this.scope.cam.clearFlags = CameraClearFlags.SolidColor;
                            this.scope.cam.backgroundColor = new Color(0.22f, 0.25f, 0.30f);
                            this.scope.cam.fieldOfView = 26;
                            this.scope.cam.nearClipPlane = 0.1f;
                            this.scope.cam.farClipPlane = 60;
                            this.scope.cam.depth = 80;
                            // Only layer 11 is drawn, which is why the floor, the figures and
                            // every child of the reference heads are put on that layer. Depth 80
                            // draws this camera after any camera with a lower depth.
                            this.scope.cam.cullingMask = 1 << 11;
                            GameObject lightObj = new GameObject("Luz de conferência");
                            lightObj.transform.SetParent(this.scope.stage, false);
                            Light stageLight = lightObj.AddComponent<Light>();
                            stageLight.type = LightType.Directional;
                            stageLight.intensity = 0.9f;
                            stageLight.shadows = LightShadows.None;
                            stageLight.transform.rotation = Quaternion.LookRotation(new Vector3(0.25f, -0.35f, 1));
                            if (this.looks == "" || this.looks.Contains("skins"))
                            {
                                // Only skins for which PolygonBody reports art are kept. The check
                                // below compares this count with the full list.
                                List<SkinDef> todasSkins = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(GameData.SkinList,
                                    s => PolygonBody.HasSkinArt(s.Id)));
                                // The empty id comes first as the baseline with no skin, and it is
                                // logged as "(camponês)".
                                this.skins = new List<string> { "" };
                                this.skins.AddRange(System.Linq.Enumerable.Select(todasSkins, s => s.Id));
                                string de = System.Environment.GetEnvironmentVariable("TIDES_LOOK_FROM") ?? "";
                                // FindIndex returns the first id that starts with the prefix.
                                // Example: for ["", "a1", "b1", "b2"] and TIDES_LOOK_FROM=b the
                                // index is 2, so the list becomes ["b1", "b2"] and the baseline is
                                // dropped. An index of -1 or 0 leaves the list whole.
                                int ateDe = this.skins.FindIndex(x => x.StartsWith(de));
                                if (de != "" && ateDe > 0) this.skins = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(this.skins, ateDe));
                                test.Check(todasSkins.Count == GameData.SkinList.Count,
                                    "todas as skins da lista têm arte no catálogo (" + todasSkins.Count + " de " + GameData.SkinList.Count + ")");
                                // Counts skins that fail to build or look wrong, and the summary
                                // check reads it.
                                this.tally = 0;
                                this.scope.AimCamera(7.7f, 1.02f);
                                this.row = 0;
                                // Jumps straight to building the first row, without yielding.
                                step = RowCheck;
                            }
                            else step = HeadSection;
                            continue;
                        case 9:
                            this.state = -1;
                            // The row number is 1-based with two digits: row 0 gives
                            // "skins_01_frente".
                            this.current = test.Shot("skins_" + (this.row + 1).ToString("00") + "_frente");
                            this.state = 10;
                            return true;
                        case 10:
                            this.state = -1;
                            // The figures were built at yaw 180 facing the camera, so resetting
                            // them to identity turns their backs to it for the next shot.
                            foreach (GameObject fig in this.figures) fig.transform.localRotation = Quaternion.identity;
                            this.current = new WaitForSeconds(0.5f);
                            this.state = 11;
                            return true;
                        case 11:
                            this.state = -1;
                            this.current = test.Shot("skins_" + (this.row + 1).ToString("00") + "_costas");
                            this.state = 12;
                            return true;
                        case 12:
                            this.state = -1;
                            foreach (GameObject fig in this.figures) Object.Destroy(fig);
                            // Destroy takes effect at the end of the frame, so one frame passes
                            // before the next row is built in the same spots.
                            this.current = null;
                            this.state = 13;
                            return true;
                        case 13:
                            this.state = -1;
                            this.figures = null;
                            this.row++;
                            step = RowCheck;
                            continue;
                        case RowCheck:
                            // Example with 14 skins: rows 0, 1 and 2 cover indexes 0–5, 6–11 and
                            // 12–13. Row 3 gives 18 ≥ 14 and ends the section.
                            if (this.row * 6 < this.skins.Count)
                            {
                                this.figures = new List<GameObject>();
                                List<string> shown = new List<string>();
                                for (int j = 0; j < 6 && this.row * 6 + j < this.skins.Count; j++)
                                {
                                    string skin = this.skins[this.row * 6 + j];
                                    SkinDef s = GameData.Skin(skin);
                                    // An unknown skin or the empty baseline uses the male look.
                                    bool fem = s != null && s.Female;
                                    GameObject go = null;
                                    try
                                    {
                                        go = CharacterBuilder.Build(CharacterBuilder.Parse(fem ? AutoTest.LookFemale : AutoTest.LookMale),
                                            CharacterBuilder.OutfitFor(""), 11, false, false, this.faction, skin);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // A build error counts as a problem and skips the figure,
                                        // leaving its slot empty and its name out of the row
                                        // summary.
                                        test.Check(false, "skin " + skin + ": erro ao montar (" + ex.Message + ")");
                                        this.tally++;
                                        continue;
                                    }
                                    go.transform.SetParent(this.scope.stage, false);
                                    // Places six slots centred on the stage: j=0 at -3.125 m up to
                                    // j=5 at 3.125 m, 1.25 m apart.
                                    go.transform.localPosition = new Vector3((j - 2.5f) * 1.25f, 0, 0);
                                    // De frente para a câmera
                                    go.transform.localRotation = Quaternion.Euler(0, 180, 0);
                                    Animator anim = go.GetComponent<Animator>();
                                    // Figures with an Animator get an ActorAnim playing the
                                    // humanoid "melee" clips, so they are posed rather than in a
                                    // bind pose.
                                    if (anim) go.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid("melee"));
                                    this.figures.Add(go);
                                    shown.Add(skin == "" ? "(camponês)" : skin);
                                    PolygonBodyModel body = go.GetComponent<PolygonBodyModel>();
                                    List<string> parts = new List<string>(); int maiorHead = 0;
                                    foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                                    {
                                        // Only renderers that are enabled and active in the
                                        // hierarchy are listed, and anything under the head model
                                        // is left out.
                                        if (!rend.enabled || !rend.gameObject.activeInHierarchy) continue;
                                        if (body && body.HeadModel && rend.transform.IsChildOf(body.HeadModel.transform)) continue;
                                        SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
                                        Mesh mesh = smr != null ? smr.sharedMesh : rend.GetComponent<MeshFilter>() ? rend.GetComponent<MeshFilter>().sharedMesh : null;
                                        int vertexCount = mesh ? mesh.vertexCount : 0;
                                        // maiorHead holds the largest vertex count among body
                                        // skinned meshes. Static meshes are listed in parts but
                                        // don't count toward it.
                                        if (rend is SkinnedMeshRenderer) maiorHead = Mathf.Max(maiorHead, vertexCount);
                                        // Each part is logged as name, a "*" when skinned, and its
                                        // vertex count (0 when no mesh is found).
                                        parts.Add(rend.name + (rend is SkinnedMeshRenderer ? "*" : "") + ":" + vertexCount);
                                    }
                                    // A pass needs a PolygonBodyModel and at least one skinned
                                    // body mesh of 600 vertices or more. Example: skinned parts of
                                    // 450 and 1200 pass; a figure with only MeshFilter parts gets
                                    // 0 and fails.
                                    bool ok = body && maiorHead >= 600;
                                    if (!ok) this.tally++;
                                    test.lines.Add((ok ? "INFO" : "FAIL") + " skin " + (skin == "" ? "(camponês)" : skin) + (body && body.Bald ? " [careca]" : "") + " peças ligadas: " + string.Join(", ", parts));
                                    // A failure is written as its own FAIL line and increments
                                    // fail directly instead of going through Check.
                                    if (!ok) test.fail++;
                                }
                                test.lines.Add("INFO fileira " + (this.row + 1).ToString("00") + " (da esquerda para a direita): " + string.Join(" | ", shown));
                                // The figures get 0.9 s to animate before the front shot.
                                this.current = new WaitForSeconds(0.9f);
                                this.state = 9;
                                return true;
                            }
                            // One summary check covers the whole section, with the number of skins
                            // counted as problems.
                            test.Check(this.tally == 0, "skins: todas com o corpo visível (" + this.tally + " com problema)");
                            this.skins = null;
                            step = HeadSection;
                            continue;
                        case HeadSection:
                            if (this.looks == "" || this.looks.Contains("head"))
                            {
                                // A fileira: Polygon de referência, personagem e personagem careca,
                                // de frente e de lado, com altura e largura em metros na conferência
                                this.genders = new bool[] { false, true };
                                this.tally = 0;
                                step = HeadCheck;
                            }
                            else step = GripSection;
                            continue;
                        case HeadCheck:
                            if (this.tally < this.genders.Length)
                            {
                                this.female = this.genders[this.tally];
                                string fem = this.female ? "1,2,0,0,0,2,100,100,50,0,6,0,0,0,0,0,0" : "1,1,0,0,1,2,0,100,50,0,4,0,0,0,0,0,0";
                                // O mesmo personagem sem o cabelo
                                string car = this.female ? "1,2,0,0,0,2,100,100,50,0,0,0,0,0,0,0,0" : "1,1,0,0,1,2,0,100,50,0,0,0,0,0,0,0,0";
                                // The third figure is the reference body spawned from art by
                                // gender, unlike the other two, which are built by
                                // CharacterBuilder.
                                GameObject ogo = Art.Spawn(this.female ? "body_peasant_f" : "body_peasant_m", Vector3.zero, Quaternion.identity, null, true);
                                GameObject pgo = CharacterBuilder.Build(CharacterBuilder.Parse(fem), CharacterBuilder.OutfitFor(""),
                                    11, false, false, this.faction, null);
                                GameObject cgo = CharacterBuilder.Build(CharacterBuilder.Parse(car), CharacterBuilder.OutfitFor(""),
                                    11, false, false, this.faction, null);
                                this.heads = new GameObject[] { ogo, pgo, cgo };
                                this.names = new string[] { "Polygon original", "personagem", "personagem careca" };
                                for (int fi = 0; fi < 3; fi++)
                                {
                                    GameObject fig = this.heads[fi];
                                    foreach (Transform t in fig.GetComponentsInChildren<Transform>(true))
                                        t.gameObject.layer = 11;
                                    fig.transform.SetParent(this.scope.stage, false);
                                    // Three slots 0.62 m apart: reference at -0.62, character at 0
                                    // and bald character at 0.62, all facing the camera.
                                    fig.transform.localPosition = new Vector3((fi - 1) * 0.62f, 0, 0);
                                    fig.transform.localRotation = Quaternion.Euler(0, 180, 0);
                                }
                                // Two frames are yielded before the measurement step runs.
                                this.current = null;
                                this.state = 14;
                                return true;
                            }
                            this.genders = null;
                            step = GripSection;
                            continue;
                        case 14:
                            this.state = -1;
                            this.current = null;
                            this.state = 15;
                            return true;
                        case 15:
                            this.state = -1;
                            for (int i = 0; i < 3; i++)
                            {
                                box.figure = this.heads[i];
                                Animator anim = box.figure.GetComponentInChildren<Animator>();
                                Transform head = anim ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
                                PolygonBodyModel body = box.figure.GetComponent<PolygonBodyModel>();
                                // The bounds are reset and marked as first for each figure, so one
                                // figure's vertices never widen another's box.
                                box.bb = new Bounds(); box.first = true;
                                Mesh baked = new Mesh();
                                // With a head model, every vertex of its skinned meshes counts.
                                // Otherwise only vertices bound mainly to the head bone or its
                                // children are used.
                                if (body && body.HeadModel)
                                {
                                    foreach (SkinnedMeshRenderer smr in body.HeadModel.GetComponentsInChildren<SkinnedMeshRenderer>())
                                    {
                                        // Each mesh is baked in its current pose, then turned into
                                        // world points with TransformPoint before being added to
                                        // the box.
                                        smr.BakeMesh(baked, true);
                                        Vector3[] verts = baked.vertices;
                                        foreach (Vector3 v in verts) Tides.AutoTest.AddToHeadBox(smr.transform.TransformPoint(v), ref box);
                                    }
                                }
                                else
                                {
                                    // Pelo osso da cabeça
                                    foreach (SkinnedMeshRenderer smr in box.figure.GetComponentsInChildren<SkinnedMeshRenderer>())
                                    {
                                        if (!smr.enabled || !smr.sharedMesh) continue;
                                        BoneWeight[] weights = smr.sharedMesh.boneWeights; Transform[] bones = smr.bones;
                                        smr.BakeMesh(baked, true);
                                        Vector3[] verts = baked.vertices;
                                        // The loop stops at the shorter of the baked vertex array
                                        // and the bone weight array.
                                        for (int vi = 0; vi < verts.Length && vi < weights.Length; vi++)
                                        {
                                            // A primary bone index outside the bone array counts
                                            // as no bone, and the vertex is skipped.
                                            Transform bone = weights[vi].boneIndex0 < bones.Length ? bones[weights[vi].boneIndex0] : null;
                                            if (!bone || !head) continue;
                                            bool boca = bone == head || bone.IsChildOf(head);
                                            // A vertex counts only when its primary bone is the
                                            // head or lies under it and that bone carries more
                                            // than half its weight.
                                            if (boca && weights[vi].weight0 > 0.5f)
                                                Tides.AutoTest.AddToHeadBox(smr.transform.TransformPoint(verts[vi]), ref box);
                                        }
                                    }
                                }
                                // For the reference figure only, static mesh parts under the head
                                // bone are also logged, with mesh size times world scale.
                                if (i == 0)
                                    foreach (MeshFilter filter in box.figure.GetComponentsInChildren<MeshFilter>())
                                    {
                                        Renderer rend = filter.GetComponent<Renderer>();
                                        if (rend && rend.enabled && head && filter.transform.IsChildOf(head) && filter.sharedMesh)
                                            test.lines.Add("INFO    peça solta na cabeça do original: " + filter.name + " tamanho "
                                                + Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale).ToString("0.000"));
                                    }
                                // The head bone height is measured relative to the figure, and it
                                // is 0 when there is no Animator.
                                float headY = head ? box.figure.transform.InverseTransformPoint(head.position).y : 0;
                                // The box is built from world points, so base y and top y include
                                // the stage's 400 m height, while the bone y is relative to the
                                // figure.
                                test.lines.Add("INFO cabeça " + (this.female ? "F " : "M ") + this.names[i] +
                                    ": largura " + box.bb.size.x.ToString("0.000") + " altura " + box.bb.size.y.ToString("0.000")
                                    + " fundo " + box.bb.size.z.ToString("0.000") + " | base y " + box.bb.min.y.ToString("0.000")
                                    + " topo y " + box.bb.max.y.ToString("0.000") + " | osso da cabeça y " + headY.ToString("0.000"));
                            }
                            // Foco só na cabeça
                            this.savedFov = this.scope.cam.fieldOfView;
                            // A 9-degree angle from 7.2 m back at a height of 1.58 m frames only
                            // the heads.
                            this.scope.cam.fieldOfView = 9;
                            this.scope.cam.transform.localPosition = new Vector3(0, 1.58f, -7.2f);
                            this.scope.cam.transform.LookAt(this.scope.stage.position + Vector3.up * 1.58f);
                            this.current = new WaitForSeconds(0.3f);
                            this.state = 16;
                            return true;

                        case 16:
                            this.state = -1;
                            this.current = test.Shot("cabeca_" + (this.female ? "f" : "m") + "_frente");
                            this.state = 17;
                            return true;

                        case 17:
                            this.state = -1;
                            // Turning all three to yaw 90 gives the profile shot.
                            foreach (GameObject fig in this.heads) fig.transform.localRotation = Quaternion.Euler(0, 90, 0);
                            this.current = new WaitForSeconds(0.3f);
                            this.state = 18;
                            return true;

                        case 18:
                            this.state = -1;
                            this.current = test.Shot("cabeca_" + (this.female ? "f" : "m") + "_perfil");
                            this.state = 19;
                            return true;

                        case 19:
                            this.state = -1;
                            // The camera pulls back to 14 m at a height of 0.95 m and the figures
                            // face it again, for the full-body shot.
                            this.scope.cam.transform.localPosition = new Vector3(0, 0.95f, -14f);
                            this.scope.cam.transform.LookAt(this.scope.stage.position + Vector3.up * 0.95f);
                            foreach (GameObject fig in this.heads) fig.transform.localRotation = Quaternion.Euler(0, 180, 0);
                            this.current = new WaitForSeconds(0.3f);
                            this.state = 20;
                            return true;

                        case 20:
                            this.state = -1;
                            this.current = test.Shot("cabeca_" + (this.female ? "f" : "m") + "_corpo");
                            this.state = 21;
                            return true;

                        case 21:
                            this.state = -1;
                            // The angle is restored, but the camera keeps the 14 m position. The
                            // grips section calls AimCamera again before its own shots.
                            this.scope.cam.fieldOfView = this.savedFov;
                            // The destroyed figures are gone one frame later, before the next
                            // gender is spawned in the same slots.
                            foreach (GameObject fig in this.heads) Object.Destroy(fig);
                            this.current = null;
                            this.state = 22;
                            return true;

                        case 22:
                            this.state = -1;
                            this.heads = null;
                            this.names = null;
                            // Moves on to the next gender, and the section ends once both are
                            // done.
                            this.tally++;
                            step = HeadCheck;
                            continue;
                        case GripSection:
                            if (this.looks == "" || this.looks.Contains("grips"))
                            {
                                // One skin for every grip figure. Unset means the empty id, the
                                // baseline with no skin.
                                this.gripSkin = System.Environment.GetEnvironmentVariable("TIDES_LOOK_SKIN") ?? "";
                                this.scope.AimCamera(8f, 1.0f);
                                // Ids missing from GameData.Weapons are skipped without yielding
                                // and without any log line.
                                string[] weaponIds = new string[] { "pistol", "rifle", "bomb", "flask", "sabre", "boardaxe", "bow", "sword", "hammer", "axes", "staff", "life" };
                                this.names = weaponIds;
                                this.tally = 0;
                                step = GripCheck;
                            }
                            else step = Done;
                            continue;
                        case GripCheck:
                            // A while loop rather than an if, so skipped ids move on in the same
                            // call. Ending the list clears the fields and goes to Done.
                            while (this.tally < this.names.Length)
                            {
                                this.weaponId = this.names[this.tally];
                                if (!GameData.Weapons.TryGetValue(this.weaponId, out this.family)) { this.tally++; continue; }
                                this.figures = new List<GameObject>();
                                // Four copies at yaws 180, 270, 360 and 450 show the grip from the
                                // front, the side, the back and the other side.
                                for (int k = 0; k < 4; k++)
                                {
                                    GameObject go = CharacterBuilder.Build(CharacterBuilder.Parse(AutoTest.LookMale),
                                        CharacterBuilder.OutfitFor(""), 11, false, false, this.family.Faction, this.gripSkin);
                                    go.transform.SetParent(this.scope.stage, false);
                                    go.transform.localPosition = new Vector3((k - CidCell) * 1.9f, 0, 0);
                                    go.transform.localRotation = Quaternion.Euler(0, 180 + k * 90, 0);
                                    Animator anim = go.GetComponent<Animator>();
                                    // The animation style comes from the weapon id, so each weapon
                                    // is posed with its own clips.
                                    if (anim) go.AddComponent<ActorAnim>().Init(anim, Clips.Humanoid(Clips.StyleFor(this.weaponId)));
                                    HeldWeapon attached = HeldWeapon.Attach(go, this.weaponId, 1, 11);
                                    this.figures.Add(go);
                                    // The grip result is logged once per weapon, from the first
                                    // figure only.
                                    if (k == 0)
                                        test.lines.Add("INFO pega " + this.weaponId + " (" + this.family.Arch + "): mão direita "
                                            + (attached && attached.Right != null && attached.Right.Ok ? "ok" : "SEM OSSOS")
                                            + ", esquerda " + (attached && attached.Left != null && attached.Left.Ok ? "ok" : "SEM OSSOS"));
                                }
                                // The figures get 1.2 s to settle into their pose before the group
                                // shot.
                                this.current = new WaitForSeconds(1.2f);
                                this.state = 23;
                                return true;
                            }
                            this.names = null;
                            this.gripSkin = null;
                            step = Done;
                            continue;
                        case 23:
                            this.state = -1;
                            this.current = test.Shot("pega_" + this.weaponId);
                            this.state = 24;
                            return true;

                        case 24:
                            this.state = -1;
                            // Close-ups are taken only when the first figure's HeldWeapon reports
                            // both hands Ok. Otherwise the figures are cleared straight away.
                            this.held = this.figures[0].GetComponent<HeldWeapon>();
                            if (this.held && this.held.Right != null && this.held.Right.Ok && this.held.Left != null && this.held.Left.Ok)
                            {
                                // Câmera desligada a partir daqui: só a chapa monta a foto das pegas
                                this.scope.cam.enabled = false;
                                // The right-hand sheet is centred on that hand's Center, relative
                                // to the first figure, and draws only layer 11.
                                this.current = test.Sheet("mao_" + this.weaponId + "_dir", this.held.Right.Center, this.figures[0].transform, 0.62f, 1 << 11);
                                this.state = 25;
                                return true;
                            }
                            step = GripClear;
                            continue;
                        case 25:
                            this.state = -1;
                            // A mão esquerda também
                            if (this.family.Arch != "pistol" && this.family.Arch != "bomb" && this.family.Arch != "melee1h")
                            {
                                this.current = test.Sheet("mao_" + this.weaponId + "_esq", this.held.Left.Center, this.figures[0].transform, 0.62f, 1 << 11);
                                this.state = 26;
                                return true;
                            }
                            step = HandsDone;
                            continue;
                        case 26:
                            this.state = -1;
                            step = HandsDone;
                            continue;
                        case HandsDone:
                            // The stage camera is turned back on for the next weapon's group shot,
                            // and the HUD is hidden again.
                            this.scope.cam.enabled = true;
                            Tides.Hud.Hide = true;
                            step = GripClear;
                            continue;
                        case GripClear:
                            this.held = null;
                            // The figures are destroyed, and one frame passes before the next
                            // weapon is built.
                            foreach (GameObject fig in this.figures) Object.Destroy(fig);
                            this.current = null;
                            this.state = 27;
                            return true;
                        case 27:
                            this.state = -1;
                            this.family = null;
                            this.figures = null;
                            this.weaponId = null;
                            // Clears the per-weapon fields and moves to the next weapon id.
                            this.tally++;
                            step = GripCheck;
                            continue;
                        case Done:
                            // Destroying the stage takes its camera, light, floor and any
                            // remaining figures with it. The HUD is then shown again and the test
                            // is finished.
                            Object.Destroy(this.scope.stage.gameObject);
                            Tides.Hud.Hide = false;
                            test.Finish();
                            return false;
                    }
                }
            }
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute] get { return this.current; }
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute] get { return this.current; }
            }
        }
    }
}
