/*
 * Drives a scripted end-to-end play session as one coroutine. Run first hands some scenarios to
 * their own runs; otherwise it logs in, creates a character, enters the faction capital and then
 * works through market, zones, combat, crafting, farm, biomes and war, recording each outcome
 * through Check and capturing named shots. The faction, names and weapon family follow from
 * whether the scenario ends in "elf", and the "cape" and "perf" prefixes branch into a cape photo
 * set or an fps diagnostic that finish early. Steps act through net.Send messages, Qa commands, Pc
 * control fields and Hud panels, then wait fixed or conditional times before reading net.Self, so
 * the order of sends and the delays before each check matter. Outside the cape and perf branches,
 * only a failed connection or not reaching the world ends the run before its last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>Bot de teste automático: cria personagem, joga os fluxos principais,
    /// tira fotos e marca cada verificação como OK/FALHA.</summary>
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Prefixes are tested in this order and the first match hands the whole run to its own
        /// coroutine; "ui" must match exactly. Any other scenario, such as "perf_elf" or "cape",
        /// falls through to the main flow below.
        /// </summary>
        IEnumerator Run()
        {
            if (scenario.StartsWith("grips")) { yield return GripRun(); yield break; }
            if (scenario.StartsWith("sys")) { yield return SystemsRun(); yield break; }
            if (scenario.StartsWith("looks")) { yield return LooksRun(); yield break; }
            if (scenario.StartsWith("skills")) { yield return SkillsRun(); yield break; }
            if (scenario.StartsWith("fx")) { yield return FxRun(); yield break; }
            if (scenario.StartsWith("caso")) { yield return CasesRun(); yield break; }
            if (scenario == "ui") { yield return UiRun(); yield break; }
            // The suffix "elf" selects faction 2 with the bow family and elf names; anything else
            // plays faction 1 with the pistol. For "perf_elf" both elf and perf are true, so the
            // elf-only stairs check runs before the perf diagnostic.
            bool elf = scenario.EndsWith("elf");
            bool perf = scenario.StartsWith("perf");
            // Integer Random.Range excludes its upper bound, so the account suffix is 1000 to 9998
            // and the name suffix 10 to 98; the random part makes a clash with an account from an
            // earlier run unlikely.
            string account = (elf ? "TElf" : "TPir") + UnityEngine.Random.Range(1000, 9999);
            string charName = (elf ? "Aelin" : "Rackham") + UnityEngine.Random.Range(10, 99);
            string family = elf ? "bow" : "pistol";
            int faction = elf ? 2 : 1;

            // anda até o NPC de um serviço da zona
            IEnumerator ToNpc(string role)
            {
                // First throws InvalidOperationException when the loaded zone has no npc with that
                // role; every caller reaches it after a Go back to the capital.
                var npc = game.Zone.Interacts.First(x => x.Kind == "npc" && x.Npc.Role == role);
                yield return TeleportNear(npc.Pos, 3.5f);
                Face(npc.Pos);
            }

            yield return new WaitForSeconds(2f);
            // fotos de login e criação de personagem
            yield return Shot("login");
            var entry = game.GetComponent<EntryUi>();
            // The check text below treats this call as creating the account and connecting with
            // the fixed password.
            entry.Submit(true, account, "teste123");
            // Until gets a 10 s limit and the condition is read again afterwards, because the wait
            // alone does not prove it held; without a connection Finish ends the run here.
            yield return Until(() => net.Connected, 10);
            Check(net.Connected, "criar conta e conectar");
            if (!net.Connected) { Finish(); yield break; }
            yield return new WaitForSeconds(1f);
            entry.BeginCreate();
            yield return new WaitForSeconds(2.5f);
            yield return Shot("criacao_aparencia");
            // a musculatura muda e o modelo tem de ser o mesmo em todas as poses
            var modelA = entry.PreviewObject;
            // Three yielded frames give the preview time to apply the new body values before the
            // object is compared.
            entry.TestBody(0, 100, 100);
            yield return null;
            yield return null;
            yield return null;
            // The test compares object references: a rebuilt preview would be a different object
            // and make sameA false. The modelA && part uses Unity's object-to-bool, so a missing
            // or destroyed first preview also fails.
            bool sameA = modelA && entry.PreviewObject == modelA;
            yield return Shot("criacao_corpo_musculoso");
            entry.TestBody(0, 100, 0);
            yield return null;
            yield return null;
            yield return null;
            // &= keeps the earlier result, so both the muscular and the soft settings must keep
            // the very same preview object.
            sameA &= entry.PreviewObject == modelA;
            yield return Shot("criacao_corpo_suave");
            Check(sameA, "criação: a musculatura muda ao vivo (o boneco não é reconstruído); não há mais controle de volume do corpo");
            // o painel mostra o personagem fazendo a animação de se inspecionar
            entry.TestBody(0, 100, 50);
            entry.TestInspectNow();
            // inspPose records the flag as soon as Until returns, within 3 s, before the extra 1.2
            // s wait that only serves the shot.
            yield return Until(() => entry.PreviewInspecting, 3);
            var inspPose = entry.PreviewInspecting;
            yield return new WaitForSeconds(1.2f);
            yield return Shot("criacao_inspecionando");
            Check(inspPose, "criação: o personagem faz a animação de se inspecionar");
            modelA = null;
            // AutoCreate uses the faction and family picked above; success is seen only through
            // net.Chars gaining an entry within 8 s.
            entry.AutoCreate(charName, faction, family);
            yield return Until(() => net.Chars.Count > 0, 8);
            Check(net.Chars.Count > 0, "criar personagem com facção e classe");
            yield return new WaitForSeconds(2.5f);
            yield return Shot("lobby");
            net.Send("char_select");
            // Up to 60 s is allowed for State to reach World, and the check also requires the
            // loaded zone to be the capital Fac.Capital returns for this faction.
            yield return Until(() => game.State == Game.St.World, 60);
            Check(game.State == Game.St.World && game.LoadedZone == Fac.Capital(faction),
                "entrar na capital " + Fac.Capital(faction));
            // Not reaching the world ends the run, since everything below needs the player in a
            // zone.
            if (game.State != Game.St.World) { Finish(); yield break; }
            Pc.BotControl = true;            // o roteiro anda o personagem e vira a câmera
            Cursor.lockState = CursorLockMode.None;

            yield return new WaitForSeconds(4f);   // o mundo manda o estado ao entrar: nível 1, arma inicial
            // Ver above 0 shows a state has arrived; the expected weapon id is built as "w_" +
            // family + "_t1", for example w_bow_t1 on an elf run.
            Check(net.Self.Ver > 0 && net.Self.Weapon.Id == "w_" + family + "_t1", "estado inicial com a arma da classe");
            Pc.Pitch = 28;
            yield return new WaitForSeconds(0.5f);
            yield return Shot("bracos");

            // a capital pelos 4 pontos cardeais
            for (int k = 0; k < 4; k++)
            {
                // k runs 0 to 3, so Yaw takes 0, 90, 180 and 270 with a level pitch, and each shot
                // name carries k.
                Pc.Yaw = k * 90;
                Pc.Pitch = 0;
                yield return new WaitForSeconds(0.4f);
                yield return Shot("capital_" + k);
            }
            if (scenario.StartsWith("cape"))
            {
                // todas as capas (tipo × tier) vestidas em bonecos neutros, fotografadas
                // de costas, correndo, de frente e de lado, na zona inicial ao meio-dia
                Qa("/go " + (elf ? "bosque" : "costa"));
                // The wait ends once the loaded zone is anything other than the capital, up to 40
                // s, rather than testing for the target zone by name.
                yield return Until(() => game.State == Game.St.World && game.LoadedZone != Fac.Capital(faction), 40);
                yield return new WaitForSeconds(2.5f);
                Qa("/hour 12");
                yield return new WaitForSeconds(1f);
                Pc.Yaw = 0; Pc.Pitch = 4;
                yield return new WaitForSeconds(0.3f);
                // basePos is read after the view settles at yaw 0; every figure position below is
                // an offset from it along world axes.
                var basePos = Pc.transform.position;

                Vector3 Cell(int i, float depth)
                {
                    // Cell lays out a row: i from 0 to 7 gives x offsets of (i − 3.5) × 1.2, that
                    // is −4.2 to +4.2 m centred on basePos, at the given depth along z. GroundY is
                    // sampled starting 3 m above so the figure stands on the terrain.
                    var c = basePos + new Vector3((i - 3.5f) * 1.2f, 0, depth);
                    c.y = ZoneRuntime.GroundY(c.x, c.z, c.y + 3f);
                    return c;
                }

                Tides.Hud.Hide = true;
                int rawMask = Pc.Cam.cullingMask;
                // Clearing the bit with value 4 removes layer 2 from the camera mask for the cape
                // and halo shots; rawMask keeps the original mask, written back after the halo
                // set.
                Pc.Cam.cullingMask &= ~4;
                var perShot = new List<ItemDef>();
                // perShot holds every cape type with tiers 1 to 8 in order, so entry shotIx × 8 +
                // f is tier f + 1 of the type at shotIx; with five types that is 40 definitions,
                // the same list the resource check walks at the end of this branch.
                foreach (var ct in GameData.Capes)
                    for (int ti = 1; ti <= 8; ti++)
                        perShot.Add(new ItemDef { Id = "cape_" + ct.Id + "_t" + ti, Kind = "cape", Family = ct.Id, Tier = ti });
                // Five rounds, one per cape type, each building eight new figures; the shot names
                // read the type id from GameData.Capes[shotIx], which matches that row of perShot.
                for (int shotIx = 0; shotIx < 5; shotIx++)
                {
                    var figs = new List<GameObject>();
                    var figAnims = new List<ActorAnim>();
                    for (int f = 0; f < 8; f++)
                    {
                        // Every figure is built from the same parsed appearance string and an
                        // empty outfit, so only the cape differs between them.
                        var actor = CharacterBuilder.Build(CharacterBuilder.Parse("1,1,0,0,1,2,0,54,48,0,4,0,0,0,0,0,0"), CharacterBuilder.OutfitFor(""),
                            11, false, false, 0, null);
                        actor.transform.position = Cell(f, 4.4f);
                        var an = actor.AddComponent<ActorAnim>();
                        an.Init(actor.GetComponent<Animator>(), Clips.Humanoid("melee"));
                        // Each figure wears a synthetic ItemDef, not an inventory item: for shotIx
                        // 2 and f 0 it reads perShot[16], tier 1 of the third type.
                        Cape.Attach(actor, perShot[shotIx * 8 + f], 11);
                        figs.Add(actor);
                        figAnims.Add(an);
                    }
                    yield return new WaitForSeconds(2f);
                    yield return Shot("capas_" + GameData.Capes[shotIx].Id + "_costas");
                    // SetSpeed(5, 3.2) switches the animation to a run while the loop below moves
                    // the bodies itself: 4.5 m/s along world +z for 0.55 s is about 2.5 m, with
                    // each frame's step snapped back to the ground.
                    foreach (var anim in figAnims) anim.SetSpeed(5f, 3.2f);
                    // as figuras correm em frente todas juntas
                    float t0 = Time.time;
                    while (Time.time - t0 < 0.55f)
                    {
                        foreach (var actor in figs)
                        {
                            var p = actor.transform.position + Vector3.forward * 4.5f * Time.deltaTime;
                            p.y = ZoneRuntime.GroundY(p.x, p.z, p.y + 3f);
                            actor.transform.position = p;
                        }
                        yield return null;
                    }
                    yield return Shot("capas_" + GameData.Capes[shotIx].Id + "_correndo");
                    // aprumadas e de frente
                    foreach (var anim in figAnims) anim.SetSpeed(0f, 3.2f);
                    for (int i = 0; i < 8; i++) figs[i].transform.SetPositionAndRotation(Cell(i, 4.4f), Quaternion.Euler(0, 180, 0));
                    yield return new WaitForSeconds(1.5f);
                    yield return Shot("capas_" + GameData.Capes[shotIx].Id + "_frente");
                    for (int i = 0; i < 8; i++) figs[i].transform.SetPositionAndRotation(Cell(i, 4.4f), Quaternion.Euler(0, 90, 0));
                    yield return new WaitForSeconds(1.5f);
                    yield return Shot("capas_" + GameData.Capes[shotIx].Id + "_lado");
                    // Each round destroys its figures before the next round builds new ones on the
                    // same cells.
                    foreach (var fig in figs) Destroy(fig);
                }
                // aura por tier: espada e capa de duelo T4 com brilho de tier 0 a 3
                var figs2 = new List<GameObject>();
                for (int i = 0; i < 4; i++)
                {
                    // Four figures sit at x offsets −1.8, −0.6, 0.6 and 1.8 m, 2.9 m ahead; tier
                    // equals the index, so auras go 0 to 3 from left to right.
                    var pos = basePos + new Vector3((i - 1.5f) * 1.2f, 0, 2.9f);
                    pos.y = ZoneRuntime.GroundY(pos.x, pos.z, pos.y + 3f);
                    var actor = CharacterBuilder.Build(CharacterBuilder.Parse("1,1,0,0,1,2,0,54,48,0,4,0,0,0,0,0,0"), CharacterBuilder.OutfitFor(""),
                        11, false, false, 0, null);
                    actor.transform.position = pos;
                    actor.AddComponent<ActorAnim>().Init(actor.GetComponent<Animator>(), Clips.Humanoid("melee"));
                    int tier = i;
                    var held = HeldWeapon.Attach(actor, "sword", 1, 11);
                    // The aura goes on the sword only when the held weapon and its model exist,
                    // and on the cape only when Attach returned one; a missing part just skips its
                    // aura.
                    if (held && held.Model) ItemAura.Apply(held.Model.gameObject, tier, Color.white, false);
                    var capeObj = Cape.Attach(actor, new ItemDef { Id = "cape_duel_t4", Kind = "cape", Family = "duel", Tier = 4 }, 11);
                    if (capeObj) ItemAura.Apply(capeObj.gameObject, tier, Color.white, false);
                    figs2.Add(actor);
                }
                Pc.Pitch = 8;
                yield return new WaitForSeconds(2f);
                yield return Shot("halo_costas");
                foreach (var fig in figs2) fig.transform.rotation = Quaternion.Euler(0, 180, 0);
                yield return new WaitForSeconds(1.5f);
                yield return Shot("halo_frente");
                // Hour 23 gives a night version of the front shot, and hour 12 brings back midday
                // before the figures are removed.
                Qa("/hour 23");
                yield return new WaitForSeconds(1.5f);
                yield return Shot("halo_frente_noite");
                Qa("/hour 12");
                yield return new WaitForSeconds(1f);
                foreach (var fig in figs2) Destroy(fig);
                // Puts back the camera mask saved before the cape shots, so the enchantment and
                // bow shots below see the full set of layers again.
                Pc.Cam.cullingMask = rawMask;
                Pc.Pitch = 0;
                // a arma na mão com cada encantamento (0 volta a limpar)
                for (int ench = 1; ench <= 3; ench++)
                {
                    Qa("/enchant weapon " + ench);
                    yield return new WaitForSeconds(1.6f);
                    yield return Shot("halo_mao_" + ench);
                }
                Qa("/enchant weapon 0");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("arco_solto");
                // DebugCharge 0.5 and then 1 pose the weapon half and fully drawn for the two
                // shots; −1 is written back after them.
                Pc.Weapons.DebugCharge = 0.5f; yield return new WaitForSeconds(0.5f); yield return Shot("arco_meia_puxada");
                Pc.Weapons.DebugCharge = 1f; yield return new WaitForSeconds(0.5f); yield return Shot("arco_puxado");
                Pc.Weapons.DebugCharge = -1;
                // Enchantment 2 stays on for the rest of this branch.
                Qa("/enchant weapon 2");
                yield return new WaitForSeconds(0.5f);
                // capa real vestida no slot próprio
                Tides.Hud.Hide = false;
                Qa("/give cape_travel_t1 1");
                yield return new WaitForSeconds(0.6f);
                // FindIndex gives −1 when the cape did not reach the inventory; then no equip is
                // sent and the check below fails.
                var travelIx = net.Self.Inv.FindIndex(i => i.Id == "cape_travel_t1");
                if (travelIx >= 0) net.Send("equip", null, travelIx, 0);
                yield return new WaitForSeconds(0.8f);
                Check(net.Self.Cape != null && net.Self.Cape.Id == "cape_travel_t1", "capa equipada no slot próprio");
                // cada um dos 40 modelos (T1–T8 × 5 tipos) carrega como malha legível
                Check(perShot.All(d =>
                {
                    // The path is "Capes/" + family + "_" + tier, for example Capes/duel_4; each
                    // must hold a MeshFilter somewhere in its children, inactive ones included,
                    // whose shared mesh is readable, and All stops at the first one that fails.
                    var gm = Resources.Load<GameObject>("Capes/" + d.Family + "_" + d.Tier);
                    var go = gm ? gm.GetComponentInChildren<MeshFilter>(true) : null;
                    return go && go.sharedMesh && go.sharedMesh.isReadable;
                }), "os 40 modelos de capa (T1–T8 dos 5 tipos) carregam");
                // The cape scenario ends here; none of the flow below runs for it.
                Finish();
                yield break;
            }
            // fps por direção na capital, sem limite de quadros
            Application.targetFrameRate = -1;
            yield return new WaitForSeconds(1f);
            string dirs = "";
            for (int k = 0; k < 4; k++)
            {
                Pc.Yaw = k * 90;
                Pc.Pitch = 0;
                yield return new WaitForSeconds(0.5f);
                // fps per direction is frames over real elapsed time: 250 frames in 2.01 s gives
                // about 124. realtimeSinceStartup is not scaled by Time.timeScale, unlike the
                // WaitForSeconds between the two reads.
                int f0 = Time.frameCount;
                float r0 = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(2f);
                // Each direction adds a space and a whole number, so the log ends up like " 124 98
                // 110 131" in yaw order 0, 90, 180 and 270.
                dirs = dirs + " " + ((Time.frameCount - f0) / (Time.realtimeSinceStartup - r0)).ToString("0");
            }
            // The frame cap goes back to 144 before the remaining steps.
            Application.targetFrameRate = 144;
            Debug.Log("[Perf] capital " + game.LoadedZone + " fps por direcao:" + dirs + "  " + CityTune.Report);
            // Collects mesh colliders whose lowercased name starts with the interior-stairs
            // prefix. The check below runs only on elf runs and needs at least one such collider
            // with none of them convex, since a convex collider wraps the whole mesh in its hull.
            var stairs = UnityEngine.Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None)
                .Where(c => c.name.ToLowerInvariant().StartsWith("sm_bld_stairs_interior")).ToList();
            if (elf)
                Check(stairs.Count > 0 && stairs.All(c => !c.convex),
                    "escadas em espiral da cidade com colisão vazada (dá para subir): " + stairs.Count);
            if (perf)
            {
                // diagnóstico: fps com cada parte do custo desligada por vez
                Application.targetFrameRate = -1;
                Pc.Yaw = 180;
                Pc.Pitch = 0;
                yield return new WaitForSeconds(0.5f);
                float fps = 0;
                // Measure writes into the captured local fps, so each diag entry reads it right
                // after the matching Measure finishes; the formula is the same frames over real
                // time across 2 s.
                IEnumerator Measure()
                {
                    int f0 = Time.frameCount;
                    float r0 = Time.realtimeSinceStartup;
                    yield return new WaitForSeconds(2f);
                    fps = (Time.frameCount - f0) / (Time.realtimeSinceStartup - r0);
                }
                // The renderer array is taken once, before any toggling, and also feeds the mesh
                // pass below; the counts record visible out of all, and how many visible ones are
                // skinned or particle renderers.
                var all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                string diag = "visiveis=" + all.Count(r => r.isVisible) + "/" + all.Length
                    + " skinned=" + all.Count(r => r is SkinnedMeshRenderer && r.isVisible)
                    + " particulas=" + all.Count(r => r is ParticleSystemRenderer && r.isVisible);
                yield return Measure();
                diag += " base=" + fps.ToString("0");
                // Each pass turns off one cost, measures and restores it before the next, so every
                // entry compares against base with only that one part missing.
                float shadow = Gfx.ShadowDistance;
                Gfx.ShadowDistance = 0;
                yield return Measure();
                diag += " semSombra=" + fps.ToString("0");
                Gfx.ShadowDistance = shadow;
                int msaa = Gfx.Msaa;
                Gfx.Msaa = 1;
                yield return Measure();
                diag += " semAA=" + fps.ToString("0");
                Gfx.Msaa = msaa;
                // luzes que não são o sol
                var lits = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                    .Where(l => l.type != LightType.Directional && l.enabled).ToList();
                var tune = UnityEngine.Object.FindFirstObjectByType<CityTune>();
                if (tune) tune.enabled = false;
                foreach (var l in lits) l.enabled = false;
                yield return Measure();
                diag += " semLuzes(" + lits.Count + ")=" + fps.ToString("0");
                foreach (var l in lits) l.enabled = true;
                // CityTune returns to the static CityTune.Enabled flag, not to the enabled value
                // it held before the pass.
                if (tune) tune.enabled = CityTune.Enabled;
                var far = Pc.Cam.farClipPlane;
                // The far clip is cut to 150 m for the visao150m entry and the saved value is put
                // back afterwards.
                Pc.Cam.farClipPlane = 150;
                yield return Measure();
                diag += " visao150m=" + fps.ToString("0");
                Pc.Cam.farClipPlane = far;
                var anims = UnityEngine.Object.FindObjectsByType<Animator>(FindObjectsSortMode.None).Where(x => x.enabled).ToList();
                foreach (var x in anims) x.enabled = false;
                yield return Measure();
                diag += " semAnimators(" + anims.Count + ")=" + fps.ToString("0");
                foreach (var x in anims) x.enabled = true;
                // Particle systems are stopped by deactivating their GameObjects, taking only
                // those active in the hierarchy, so reactivation touches the same set.
                var ps = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(x => x.gameObject.activeInHierarchy).ToList();
                foreach (var x in ps) x.gameObject.SetActive(false);
                yield return Measure();
                diag += " semParticulas(" + ps.Count + ")=" + fps.ToString("0");
                foreach (var x in ps) x.gameObject.SetActive(true);
                // Only MeshRenderers that were enabled in the early list are switched, which
                // leaves skinned and particle renderers on.
                var meshes = all.Where(r => r is MeshRenderer && r.enabled).ToList();
                foreach (var r in meshes)
                    r.enabled = false;
                yield return Measure();
                diag += " semMalhas=" + fps.ToString("0");
                foreach (var r in meshes)
                    r.enabled = true;
                Tides.Hud.Hide = true;
                yield return Measure();
                diag += " semHud=" + fps.ToString("0");
                Tides.Hud.Hide = false;
                // sombra, AA e luzes desligados juntos
                Gfx.ShadowDistance = 0;
                Gfx.Msaa = 1;
                foreach (var l in lits) l.enabled = false;
                if (tune) tune.enabled = false;
                yield return Measure();
                diag += " semSombra+AA+luzes=" + fps.ToString("0");
                // Collider and MonoBehaviour counts, screen size, GPU name and Gfx.Describe are
                // appended so one log line holds the whole diagnostic.
                diag += " | tris? cols=" + UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Length
                    + " monos=" + UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Length
                    + " tela=" + Screen.width + "x" + Screen.height + " gpu=" + SystemInfo.graphicsDeviceName
                    + " " + Gfx.Describe();
                Debug.Log("[Perf] diagnostico " + diag);
                Finish();
                yield break;
            }
            // outro jogador e portais
            var other = Nearest(v => v.Type == EType.Player);
            if (other)
            {
                yield return TeleportNear(other.transform.position, 3.5f);
                Face(other.transform.position + Vector3.up * 1.2f);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("outro_jogador");
                Check(other.Visual != null, "outro jogador visível na capital");
            }
            // Requires at least 13 npcs and exactly 7 portals; the npc count goes into the message
            // so the log shows how many services the capital has.
            Check(game.Zone.Interacts.Count(x => x.Kind == "npc") >= 13 && game.Zone.Interacts.Count(x => x.Kind == "portal") == 7,
                "capital com os 13 serviços (mais os que vieram depois: Contrabandista...) e 7 portais (" + game.Zone.Interacts.Count(x => x.Kind == "npc") + " NPCs)");
            // This first portal is used again later to leave the capital.
            var portal = game.Zone.Interacts.First(x => x.Kind == "portal");
            yield return TeleportNear(portal.Pos, 7);
            Face(portal.Pos);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("portal");

            // ferreiro e painel de NPC
            var smith = game.Zone.Interacts.First(x => x.Kind == "npc" && x.Npc.Role == "forja");
            yield return TeleportNear(smith.Pos, 3.5f);
            Face(smith.Pos);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("npc_forja");
            Hud.OpenNpc(smith.Npc);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("painel_forja");
            // An empty Hud.Panel string is written to close the panel before the market step.
            Hud.Panel = "";

            // mercado: anunciar e encomendar um material, cancelar e recuperar pelo Correio
            var market = game.Zone.Interacts.First(x => x.Kind == "npc" && x.Npc.Role == "mercado");
            yield return TeleportNear(market.Pos, 3.5f);
            Qa("/give herb 12");
            Qa("/silver 5000");
            yield return new WaitForSeconds(1.2f);
            Hud.OpenNpc(market.Npc);
            // herb holds the inventory index of the herb stack given above, sent as "inv:" + index
            // to list from that stack.
            int herb = net.Self.Inv.FindIndex(i => i.Id == "herb");
            int mkSilver = net.Self.Silver;
            net.Send("mk_sell", "herb", 5, 40, "inv:" + herb);
            net.Send("mk_order", "herb", 3, 25, "0");
            yield return new WaitForSeconds(1.5f);
            // The listing is 5 herbs at 40, a value of 200, and the buy order 3 at 25, so 75 is
            // held; the exact equality expects silver to fall by MarketFee(200) + 75 +
            // MarketFee(75), and Mine must hold those two entries.
            Check(net.Market.Mine.Count == 2 && net.Self.Silver == mkSilver - Rules.MarketFee(200) - 75 - Rules.MarketFee(75),
                "marketplace: anúncio e ordem de compra criados, com taxa de anúncio e prata retida");
            yield return Shot("mercado_npc");
            // Tabs 0, 1 and 2 of the market panel are opened and shot in turn.
            for (int tab = 0; tab <= 2; tab++)
            {
                Hud.OpenMarket(tab);
                yield return new WaitForSeconds(0.9f);
                yield return Shot("mercado_aba" + tab);
            }
            // ToList copies Mine before each entry is cancelled by Id, so the loop walks a
            // snapshot; mail_take then collects what came back, and the check wants no entries, no
            // mail items and at least the 12 herbs in the inventory.
            foreach (var o in net.Market.Mine.ToList()) net.Send("mk_cancel", null, o.Id);
            yield return new WaitForSeconds(1.2f);
            net.Send("mail_take");
            yield return new WaitForSeconds(1.2f);
            Check(net.Market.Mine.Count == 0 && net.Self.MailItems == 0 && net.Self.Inv.Where(i => i.Id == "herb").Sum(i => i.N) >= 12,
                "marketplace: cancelar devolve os itens pelo Correio (retirados no balcão)");
            Hud.Panel = "";

            // portal para a zona inicial da facção
            yield return TeleportNear(portal.Pos, 2.5f);
            net.Send("portal", portal.Id);
            // farm is the faction's starting zone, bosque for elves and costa otherwise, and up to
            // 40 s is given for it to load.
            string farm = elf ? "bosque" : "costa";
            yield return Until(() => game.LoadedZone == farm, 40);
            Check(game.LoadedZone == farm, "portal leva à zona inicial " + farm);
            yield return new WaitForSeconds(3f);
            Pc.Yaw = 0; Pc.Pitch = 5;
            yield return Shot("zona_inicial");

            // horas do dia pelo /hour
            var hours = new float[] { 12, 17.3f, 23, 6.4f };
            foreach (var hr in hours)
            {
                // The invariant culture keeps 17.3 written as "17.3" under a comma-decimal locale;
                // shot names use the truncated hour, so 17.3 and 6.4 become hora_17 and hora_6.
                Qa("/hour " + hr.ToString(CultureInfo.InvariantCulture));
                yield return new WaitForSeconds(1.2f);
                Pc.Yaw = 40; Pc.Pitch = -6;
                yield return new WaitForSeconds(0.3f);
                yield return Shot("hora_" + (int)hr);
            }
            Check(Game.I.Zone.GetComponent<DayNight>() != null, "zona de farm tem ciclo de dia e noite");
            Qa("/hour 11");
            // matando: moeda e loot do monstro
            int silverBefore = net.Self.Silver;
            net.Self.MasteryOf(family);   // garante a linha de maestria
            yield return Kill("boar", 100, "combate");
            yield return new WaitForSeconds(1.5f);
            var drop = Nearest(v => v.Type == EType.Drop && v.Pickable);
            if (drop)
            {
                // No pickup message is sent; the bot only stands 0.3 m above the drop and waits.
                Pc.Teleport(drop.transform.position + Vector3.up * 0.3f);
                yield return new WaitForSeconds(1.5f);
            }
            Check(net.Self.Silver > silverBefore || net.Self.Inv.Any(i => i.Id == "hide_t1"), "loot do monstro coletado");
            Check(net.Self.Mastery.Any(m => m.Weapon == family && m.Xp > 0), "maestria da arma ganhou XP");
            // armadura: botas de couro com a habilidade de velocidade
            Qa("/give a_leather_boots_t1 1");
            yield return new WaitForSeconds(0.6f);
            int bootsIx = net.Self.Inv.FindIndex(i => i.Id == "a_leather_boots_t1");
            if (bootsIx >= 0) net.Send("equip", null, bootsIx, 0);
            yield return new WaitForSeconds(0.9f);
            // The multiplier is read before FireRequest "a3"; after 0.9 s it must exceed 1.3 times
            // that value, 1.0 needing above 1.3, and ArmorReadyAt[2] must be in the future for the
            // cooldown to count as started.
            float dashSpeed = net.Self.SpeedMul;
            Pc.Weapons.FireRequest = "a3";
            yield return new WaitForSeconds(0.9f);
            Check(net.Self.SpeedMul > dashSpeed * 1.3f && Pc.Weapons.ArmorReadyAt[2] > Time.time,
                "armadura: a habilidade das botas de couro (Disparada, tecla 7) deu +50% de velocidade e entrou em recarga");
            yield return Shot("hud_armaduras");
            // acampamento da zona
            if (game.Zone && game.Zone.Def.Sites.Count > 0)
            {
                var site = game.Zone.Def.Sites[0];
                Qa("/site " + site.Id);
                yield return new WaitForSeconds(2.5f);
                Face(new Vector3(site.X, Pc.transform.position.y + 1, site.Z));
                yield return new WaitForSeconds(0.8f);
                yield return Shot("acampamento_" + site.Theme);
                var member = Nearest(v => v.Type == EType.Monster && v.State != EState.Dead && v.Mob != null && v.Mob.Role != "");
                Check(member != null, "acampamento: membros com papel (" + (member ? member.Mob.Name : "nenhum") + ") perto do acampamento " + site.Name);
                Qa("/heal");
                Qa("/tp boar");
                yield return new WaitForSeconds(1.8f);
            }
            // The class family goes to 30 and the two weapons crafted later to 12: staff and sword
            // for elves, rifle and bomb otherwise, matching second and third below.
            Qa("/mastery " + family + " 30");
            Qa("/mastery " + (elf ? "staff" : "rifle") + " 12");
            Qa("/mastery " + (elf ? "sword" : "bomb") + " 12");
            yield return new WaitForSeconds(0.5f);
            // elite: o salto contra o jogador distante
            Qa("/spawn alpha_wolf");
            yield return new WaitForSeconds(1.6f);
            var wolf = Nearest(v => v.Type == EType.Monster && v.Key == "alpha_wolf" && v.State != EState.Dead);
            // mobSkills is a counter read here and compared in the loop; any increase counts as
            // the jump.
            int skillsBefore = mobSkills;
            if (wolf)
            {
                yield return TeleportNear(wolf.transform.position, 13f);
                Face(wolf.Center);
                Pc.Weapons.FireRequest = "b";   // flecha: distância segura para vigiar
                float t0 = Time.time;
                bool jumped = false;
                // For up to 14 s the bot keeps about 13 m away, teleporting back when the wolf
                // comes within 9 m; once the counter rises it waits 0.35 s for the shot and
                // continue re-tests the loop, which then exits.
                while (Time.time - t0 < 14 && !jumped)
                {
                    jumped = mobSkills > skillsBefore;
                    if (jumped) { yield return new WaitForSeconds(0.35f); yield return Shot("elite_salto"); continue; }
                    if (wolf && Vector3.Distance(wolf.transform.position, Pc.transform.position) < 9f)
                        yield return TeleportNear(wolf.transform.position, 13f);
                    yield return null;
                }
                Check(jumped, "elite usou o salto contra o jogador distante (aviso no chão)");
            }
            // Kill is called whether or not the wolf was found above.
            yield return Kill("alpha_wolf", 90, null);
            // o elite do mundo aberto tem baú comum
            yield return new WaitForSeconds(1.2f);
            var chest = Nearest(v => v.Type == EType.Chest && !v.Opened);
            // Rarity 1 is what the check text calls a common chest.
            Check(chest != null && chest.Rarity == 1, "elite do mundo aberto deixou um baú comum (os melhores ficam nas masmorras)");
            if (chest)
            {
                Qa("/calm");
                yield return TeleportNear(chest.transform.position, 4.2f);
                Face(chest.transform.position + Vector3.up * 0.7f);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("bau_fechado");
                int stackB = net.Self.Inv.Sum(i => i.N);
                // open_start goes first and open follows 2.15 s later for the same chest id; the
                // three shots after it are spaced to follow the opening.
                net.Send("open_start", null, chest.Id);
                yield return new WaitForSeconds(2.15f);
                net.Send("open", null, chest.Id);
                yield return new WaitForSeconds(0.75f);
                yield return Shot("bau_abrindo");
                yield return new WaitForSeconds(0.7f);
                yield return Shot("bau_vfx");
                yield return new WaitForSeconds(1.6f);
                yield return Shot("bau_aberto");
                yield return new WaitForSeconds(1.5f);
                // chestLoot needs the loot panel open and a loot with a nonzero Id and at least
                // one row.
                bool chestLoot = Hud.Panel == "loot" && net.Self.Loot != null && net.Self.Loot.Id != 0 && net.Self.Loot.Items.Count > 0;
                yield return Shot("bau_janela_saque");
                // uma pilha pelo clique na grade, o resto pela tecla de interagir
                bool chestTook = false;
                if (chestLoot)
                {
                    int rows = net.Self.Loot.Items.Count;
                    int invBefore = net.Self.Inv.Sum(i => i.N);
                    var first = net.Self.Loot.Items[0];
                    net.Send("loot_take", first.Id, net.Self.Loot.Id, 0, "0");
                    yield return new WaitForSeconds(1f);
                    // One loot_take for row 0; success needs a larger inventory total and, with
                    // several rows, the loot still open with one row fewer, 3 rows leaving 2. With
                    // a single row only the inventory gain is tested.
                    chestTook = net.Self.Inv.Sum(i => i.N) > invBefore
                        && (rows == 1 || (net.Self.Loot.Id != 0 && net.Self.Loot.Items.Count == rows - 1));
                    if (Hud.Panel == "loot")
                    {
                        // If the panel is still open, TestPress simulates the interact key to take
                        // the rest; the final check wants the panel closed, the chest opened and
                        // more items than before opening.
                        Keys.TestPress = "interact";
                        yield return new WaitForSeconds(1.2f);
                    }
                }
                Check(chestLoot && chestTook && net.Self.Inv.Sum(i => i.N) > stackB && chest.Opened && Hud.Panel != "loot",
                    "baú: janela de saque em grade; clique pegou uma pilha e F pegou o resto");
            }
            // coleta: no nó de madeira T1 da zona
            EntityView node = null;
            // First throws if the zone lists no T1 wood node; the bot lands on the cluster
            // coordinates, on ground sampled from 600 m plus 0.2 m, and Until assigns node inside
            // its lambda so the found view is kept.
            var cluster = game.Zone.Def.Nodes.First(n => n.Tier == 1 && n.Res == "wood");
            var np = new Vector3(cluster.X, 0, cluster.Z); np.y = ZoneRuntime.GroundY(np.x, np.z, 600) + 0.2f;
            Pc.Teleport(np);
            yield return Until(() => (node = Nearest(v => v.Type == EType.Node)) != null, 8);
            if (node)
            {
                yield return TeleportNear(node.transform.position, 2.2f);
                Face(node.transform.position + Vector3.up);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("coleta");
                // Four gather messages 1.1 s apart on the same node; the check only needs any
                // wood_t1 in the inventory afterwards.
                for (int g = 0; g < 4; g++)
                {
                    net.Send("gather", null, node.Id);
                    yield return new WaitForSeconds(1.1f);
                }
            }
            Check(net.Self.Inv.Any(i => i.Id == "wood_t1"), "coleta de madeira");
            // combate com a arma e ultimate
            yield return Kill(elf ? "deer" : "crab", 30, null);
            Qa("/tp boar");
            yield return new WaitForSeconds(1.8f);
            var target = Nearest(v => v.Type == EType.Monster && v.State != EState.Dead);
            if (target)
            {
                // The bot stands 2.4 m off with a melee family and 8 m with any other before
                // facing the target.
                yield return TeleportNear(target.transform.position, Pc.Weapons.Fam.Melee ? 2.4f : 8f);
                Face(target.Center);
                yield return new WaitForSeconds(0.2f);
            }
            Qa("/heal");
            // FireRequest "1" to "4" triggers each skill; Until waits up to 5 s for the request to
            // be cleared, and a heal below 60% of max HP keeps the bot alive between casts.
            for (int s = 0; s < 4; s++)
            {
                if (net.Self.Hp < net.Self.MaxHp * 0.6f) Qa("/heal");
                Pc.Weapons.FireRequest = (s + 1).ToString();
                yield return new WaitForSeconds(0.25f);
                yield return Until(() => string.IsNullOrEmpty(Pc.Weapons.FireRequest), 5);
                yield return new WaitForSeconds(0.7f);
                if (s == 0) yield return Shot("habilidade_1");
                if (s == 3) yield return Shot("ultimate");
            }
            // ReadyAt[0] and ReadyAt[3] are the first and fourth skill; times after now mean both
            // are cooling down.
            Check(Pc.Weapons.ReadyAt[0] > Time.time && Pc.Weapons.ReadyAt[3] > Time.time, "habilidades 1 a 4 (ultimate) entraram em recarga");
            yield return Revive("habilidades");
            // Dodges backward, opposite the facing, then the dodge cooldown must be running.
            Pc.Dodge(-Pc.transform.forward);
            yield return new WaitForSeconds(0.4f);
            Check(Pc.Weapons.DodgeReadyAt > Time.time, "esquiva (C) entrou em recarga");
            yield return Go(Fac.Capital(faction));

            // crafting: refinar matérias-primas e fabricar a 2ª e a 3ª armas
            Qa("/give ore_t1 180");
            Qa("/give wood_t1 180");
            Qa("/give fiber_t1 180");
            Qa("/give hide_t1 180");
            Qa("/silver 5000");
            yield return new WaitForSeconds(0.6f);
            var materials = new (string Tool, string Item)[]
            {
                ("fundicao", "bar_t1"), ("serraria", "plank_t1"), ("tear", "cloth_t1"), ("curtume", "leather_t1"),
            };
            foreach (var mat in materials)
            {
                yield return ToNpc(mat.Tool);
                net.Send("craft", mat.Item, 40);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(0.8f);
            yield return ToNpc("forja");
            string second = elf ? "w_staff_t1" : "w_rifle_t1";
            string third = elf ? "w_sword_t1" : "w_bomb_t1";
            // Both weapons are crafted at the forge; only the second is equipped now, the third
            // waits until the farm zone.
            net.Send("craft", second, 1);
            net.Send("craft", third, 1);
            yield return new WaitForSeconds(1.0f);
            Check(net.Self.Inv.Any(i => i.Id == second), "refino e fabricação de " + second);
            int ix = net.Self.Inv.FindIndex(i => i.Id == second);
            if (ix >= 0) net.Send("equip", null, ix);
            yield return new WaitForSeconds(1.2f);
            // The check expects the equipped weapon id to change to the crafted one within 1.2 s.
            Check(net.Self.Weapon.Id == second, "trocar de arma (classe muda com a arma)");
            Check(net.Self.Quest >= 2, "quests iniciais avançaram (etapa " + net.Self.Quest + ")");
            // mochila: capacidade sobe na hora
            Qa("/give bag_t1 1");
            yield return new WaitForSeconds(0.6f);
            // MaxWeight is read before the equip, so any increase after it counts for the bag.
            float weightBefore = net.Self.MaxWeight;
            int bagIx = net.Self.Inv.FindIndex(i => i.Id == "bag_t1");
            if (bagIx >= 0) net.Send("equip", null, bagIx);
            yield return new WaitForSeconds(0.8f);
            Check(net.Self.Bag.Id == "bag_t1" && net.Self.MaxWeight > weightBefore, "mochila equipada aumenta a carga");
            // capas: equipadas no slot próprio e o bônus aplicado
            Qa("/give cape_duel_t1 1");
            yield return new WaitForSeconds(0.6f);
            int capeIx = net.Self.Inv.FindIndex(i => i.Id == "cape_duel_t1");
            if (capeIx >= 0) net.Send("equip", null, capeIx);
            yield return new WaitForSeconds(0.8f);
            // DmgMul above 1.02 asks the duel cape for more than a 2% damage bonus.
            Check(net.Self.Cape != null && net.Self.Cape.Id == "cape_duel_t1" && net.Self.DmgMul > 1.02f, "capa equipada no slot próprio e bônus aplicado");
            // interface: inventário, maestrias, mapa e opções
            Hud.Panel = "inv";
            yield return new WaitForSeconds(0.5f);
            yield return Shot("inventario");
            Hud.Panel = "mastery";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("maestria");
            Hud.Panel = "map";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("mapa");
            Hud.Panel = "ui";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("interface");
            Hud.Panel = "";
            // poções: a automática usa a que mais cura; a escolhida passa a ser a usada
            Qa("/give potion_t1 3");
            Qa("/give potion_t2 2");
            yield return new WaitForSeconds(0.9f);
            WeaponSystem.PotionPick = "";
            // With PotionPick empty the choice is automatic; after giving three T1 and two T2,
            // PotionIndex must point at a potion_t2 slot. Setting potion_t1 and closing the picker
            // must then make it return a T1 slot.
            int slot = WeaponSystem.PotionIndex(net.Self);
            bool slotSaved = slot >= 0 && net.Self.Inv[slot].Id == "potion_t2";
            Hud.OpenPotionPicker();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("escolha_pocao");
            WeaponSystem.PotionPick = "potion_t1";
            Hud.PotionPicking = false;
            slot = WeaponSystem.PotionIndex(net.Self);
            Check(slotSaved && slot >= 0 && net.Self.Inv[slot].Id == "potion_t1", "poção do Q: automática usa a que mais cura; escolhida (T1) passa a ser a usada");
            yield return new WaitForSeconds(0.3f);
            yield return Shot("pocao_escolhida_na_barra");
            // o mesmo painel em inglês e em espanhol
            WeaponSystem.PotionPick = "";
            // The shots name Lang 2 as English and Lang 1 as Spanish; Lang 0 is set back at the
            // end.
            L.Lang = 2;
            Hud.Panel = "inv";
            yield return new WaitForSeconds(0.5f);
            yield return Shot("ingles_inventario");
            Hud.Panel = "";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("ingles_hud");
            L.Lang = 1;
            Hud.Panel = "ui";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("espanhol_interface");
            Hud.Panel = "mastery";
            yield return new WaitForSeconds(0.4f);
            yield return Shot("espanhol_maestria");
            Hud.Panel = "";
            L.Lang = 0;

            // HUD menor: escala das mensagens do chat e do log da esquerda
            float prevChat = UiPrefs.Chat, prevLeft = UiPrefs.Left;
            UiPrefs.Chat = 0.6f; UiPrefs.Left = 0.7f;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("hud_menor");
            UiPrefs.Chat = prevChat; UiPrefs.Left = prevLeft;

            // NPC da guerra
            yield return ToNpc("guerra");
            // The npc is looked up again by role to open its panel, the same lookup ToNpc used to
            // get there.
            Hud.OpenNpc(game.Zone.Interacts.First(x => x.Kind == "npc" && x.Npc.Role == "guerra").Npc);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("mestre_guerra");
            Hud.Panel = "";

            // montaria: vinda do inventário
            Qa("/give mount_horse 1");
            yield return new WaitForSeconds(0.6f);
            int mIx = net.Self.Inv.FindIndex(i => i.Id == "mount_horse");
            if (mIx >= 0) net.Send("equip", null, mIx);
            yield return new WaitForSeconds(0.8f);
            // ToggleMount is called once here to mount and once after the shots to dismount.
            Pc.ToggleMount();
            yield return new WaitForSeconds(2.2f);
            Pc.Pitch = 8;
            Check(Pc.Mounted, "montaria invocada");
            yield return Shot("montaria");
            // Transform.Find with a bare name searches direct children only; position, scale and
            // each renderer's state go into an INFO line in lines, and a missing child is logged
            // as NAO ENCONTRADA.
            var mountHead = Pc.transform.Find("mount_horse");
            string mInfo = "montaria: " + (mountHead
                ? "pos=" + mountHead.localPosition + " escala=" + mountHead.lossyScale
                : "NAO ENCONTRADA");
            if (mountHead)
                foreach (var r in mountHead.GetComponentsInChildren<Renderer>())
                    mInfo += " | " + r.name + " ativo=" + r.enabled + " visivel=" + r.isVisible + " bounds=" + r.bounds;
            lines.Add("INFO " + mInfo);
            Pc.Pitch = 55;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("montaria_baixo");
            Pc.ToggleMount();
            Pc.Pitch = 0;
            yield return Go(farm);

            yield return Kill("wolf", 60, "combate_arma2");
            // equipar a 3ª arma pelo inventário
            int ix3 = net.Self.Inv.FindIndex(i => i.Id == third);
            // The third weapon is equipped from the inventory and then used in the fight that
            // follows.
            if (ix3 >= 0) net.Send("equip", null, ix3);
            yield return new WaitForSeconds(1.5f);
            Check(net.Self.Weapon.Id == third, "equipar a terceira arma da facção (" + third + ")");
            yield return Kill("boar", 60, "combate_arma3");
            // as 4 habilidades da 3ª arma
            for (int s = 0; s < 4; s++)
            {
                // Each cast faces the nearest living monster if there is one; the shot is taken
                // after the second skill, s equal to 1.
                var now = Nearest(v => v.Type == EType.Monster && v.State != EState.Dead);
                if (now) Face(now.Center);
                Pc.Weapons.FireRequest = (s + 1).ToString();
                yield return new WaitForSeconds(0.25f);
                yield return Until(() => string.IsNullOrEmpty(Pc.Weapons.FireRequest), 5);
                yield return new WaitForSeconds(0.7f);
                if (s == 1) yield return Shot("arma3_habilidade_2");
            }
            // fazenda particular: plantar, cercado com frango, crescer e colher
            yield return Go("ilha");
            Check(game.LoadedZone == "ilha", "fazenda particular");
            net.Send("plant", "seed_carrot");
            // The second carrot goes to slot 1; the planks, bars and silver given just below
            // precede the pen build, and the chick is placed in slot 4.
            net.Send("plant", "seed_carrot", 1);
            Qa("/give chick 1");
            Qa("/give plank_t1 20");
            Qa("/give bar_t1 6");
            Qa("/silver 400");
            yield return new WaitForSeconds(0.6f);
            net.Send("farm_build", "cercado", 1);
            yield return new WaitForSeconds(0.5f);
            net.Send("plant", "chick", 4);
            yield return new WaitForSeconds(1.0f);
            Qa("/grow");
            yield return new WaitForSeconds(1.5f);
            // The camera spot is x 0, z −32 on ground sampled from 600 m plus 0.2, pitched 22
            // degrees for the farm shot.
            Pc.Teleport(new Vector3(0, ZoneRuntime.GroundY(0, -32, 600) + 0.2f, -32));
            Pc.Yaw = 0; Pc.Pitch = 22;
            yield return new WaitForSeconds(1f);
            yield return Shot("fazenda");
            // Carrots are summed over every stack, so a harvest that only adds to an existing
            // stack still counts.
            int carrots = net.Self.Inv.Where(i => i.Id == "carrot").Sum(i => i.N);
            net.Send("harvest");
            yield return new WaitForSeconds(1.0f);
            Check(net.Self.Inv.Where(i => i.Id == "carrot").Sum(i => i.N) > carrots, "plantar e colher");
            // a fazenda tem o portal de saída, alcançável a pé
            var farmPortal = game.Zone.Interacts.FirstOrDefault(x => x.Kind == "portal");
            if (farmPortal != null)
            {
                float gotoT0 = Time.time;
                // Walks by BotMove, flattened to the ground plane and normalised, for up to 25 s
                // or until within 3.2 m; the check allows 4.5 m, so stopping a little past the
                // radius still passes. BotMove is cleared afterwards.
                while (Time.time - gotoT0 < 25f
                       && Vector3.Distance(Pc.transform.position, farmPortal.Pos) > 3.2f)
                {
                    var toP = farmPortal.Pos - Pc.transform.position;
                    toP.y = 0; Pc.BotMove = toP.normalized;
                    Pc.LookAt(farmPortal.Pos + Vector3.up);
                    yield return null;
                }
                Pc.BotMove = Vector3.zero;
                yield return new WaitForSeconds(0.4f);
                yield return Shot("fazenda_portal");
                Check(Vector3.Distance(Pc.transform.position, farmPortal.Pos) <= 4.5f,
                    "portal de saída da fazenda alcançável a pé (" + Vector3.Distance(Pc.transform.position, farmPortal.Pos).ToString("0.0") + " m)");
                net.Send("portal", farmPortal.Id);
                yield return Until(() => game.LoadedZone == Fac.Capital(faction), 40);
                Check(game.LoadedZone == Fac.Capital(faction), "portal da fazenda leva de volta à capital");
                yield return new WaitForSeconds(1.5f);
            }
            else Check(false, "fazenda tem portal de saída");

            // zonas de cada bioma e os monstros dos acampamentos
            var biomes = new[] { "charco", "ermo", "cripta", "fortaleza" };
            foreach (var b in biomes)
            {
                yield return Go(b);
                Check(game.LoadedZone == b, "entrar em " + GameData.Zones[b].Name);
                // charco is shot facing yaw 90, the other biomes facing 0.
                Pc.Yaw = b == "charco" ? 90 : 0;
                Pc.Pitch = 4;
                yield return new WaitForSeconds(1f);
                yield return Shot("zona_" + b);
                var camp = game.Zone.Def.Camps[0];
                // The stand point is 10 m beyond the first camp's radius toward −z: a camp at (50,
                // 80) with R 12 puts the bot at (50, 58), facing the camp centre.
                var standIn = new Vector3(camp.X, 0, camp.Z - camp.R - 10);
                standIn.y = ZoneRuntime.GroundY(standIn.x, standIn.z, 600) + 0.2f;
                Pc.Teleport(standIn);
                Face(new Vector3(camp.X, standIn.y + 1, camp.Z));
                Qa("/heal");
                yield return new WaitForSeconds(2f);
                yield return Shot("zona_" + b + "_mobs");
                if (b == "charco")
                {
                    EntityView th = null;
                    // Until keeps the found troll in th through its lambda, waiting up to 6 s.
                    yield return Until(() => (th = Nearest(v => v.Type == EType.Monster && v.Key == "troll")) != null, 6);
                    Check(th != null, "há trolls arremessadores no acampamento");
                    if (th)
                    {
                        yield return TeleportNear(th.transform.position, 11f);
                        Face(th.Center);
                        int before = mobThrows;
                        float t0 = Time.time;
                        // mobThrows is a counter; the loop waits up to 12 s for it to rise while
                        // keeping the bot facing the troll.
                        while (Time.time - t0 < 12 && mobThrows == before)
                        {
                            if (th) Face(th.Center);
                            yield return null;
                        }
                        Check(mobThrows > before, "troll arremessador arremessa de longe (aviso no chão)");
                        yield return new WaitForSeconds(0.3f);
                        yield return Shot("troll_preparo");
                        yield return new WaitForSeconds(0.3f);
                        if (th) Face(th.Center + Vector3.up);
                        yield return Shot("troll_arremesso");
                        // A living troll is looked up again, since the earlier one may have died,
                        // and the bot moves 9 m from it for the walk and strike shots.
                        var tm = Nearest(v => v.Type == EType.Monster && v.Key == "troll" && v.State != EState.Dead);
                        if (tm)
                        {
                            Qa("/heal");
                            yield return TeleportNear(tm.transform.position, 9f);
                            Face(tm.Center);
                            yield return new WaitForSeconds(1.2f);
                            Face(tm.Center);
                            yield return Shot("troll_andando");
                            yield return new WaitForSeconds(1.6f);
                            if (tm) Face(tm.Center);
                            yield return Shot("troll_golpe");
                        }
                        Qa("/heal");
                    }
                }
                Qa("/heal");
                Qa("/tp boar");
                yield return new WaitForSeconds(1.8f);
            }
            // guerra: titã, dano pontua, participação
            Qa("/war start");
            yield return new WaitForSeconds(1.5f);
            yield return Go("fronte");
            // /war start is followed by Go to fronte, and the check needs the war active at phase
            // 2 once there.
            Check(game.LoadedZone == "fronte" && net.War.Active && net.War.Phase == 2,
                "Guerra da Conquista: titã no campo do Estreito da Discórdia (" + net.War.Titan + ")");
            // The titan area is world x 0, z 20 on the ground; the titan is looked up by the fixed
            // entity id −9000.
            var tituan = new Vector3(0, 0, 20);
            tituan.y = ZoneRuntime.GroundY(tituan.x, tituan.z, 600) + 0.2f;
            Pc.Teleport(tituan);
            yield return new WaitForSeconds(1.5f);
            EntityView titan = null;
            yield return Until(() => (titan = game.Entities.Get(-9000)) != null, 10);
            Check(titan != null, "titã visível no Estreito");
            if (titan)
            {
                Check(titan.Height > 3.2f && titan.Height < 4.8f, "titã com cerca de 4 m de altura (" + titan.Height.ToString("0.0") + " m)");
                // hold is 4.2 m for melee families and 11 m otherwise; the loop teleports back
                // when the titan is more than hold + 6 m away.
                float hold = Pc.Weapons.Fam.Melee ? 4.2f : 11;
                float tShot = 0; bool titanShot = false;
                int titanId = titan.Id;
                yield return TeleportNear(titan.transform.position, hold);
                // tShot sums frame time up to 14 s, with one shot taken once past 3 s; if the view
                // reference is destroyed the titan is fetched again by its saved id.
                while (tShot < 14 && titan && titan.State != EState.Dead)
                {
                    if (Vector3.Distance(titan.transform.position, Pc.transform.position) > hold + 6)
                        yield return TeleportNear(titan.transform.position, hold);
                    Face(titan.Center);
                    Pc.Weapons.FireRequest = "b";
                    if (net.Self.Hp < net.Self.MaxHp * 0.6f) Qa("/heal");
                    if (!titanShot && tShot > 3) { titanShot = true; yield return Shot("guerra_tita"); }
                    tShot += Time.deltaTime;
                    yield return null;
                    if (!titan) titan = game.Entities.Get(titanId);
                }
            }
            // The faction score read follows the run: ScoreE for elves, ScoreP otherwise, and the
            // titan must have lost health.
            Check((elf ? net.War.ScoreE : net.War.ScoreP) > 0 && net.War.TitanHp < net.War.TitanMax,
                "dano no titã pontua para a facção (" + net.War.ScoreP + " × " + net.War.ScoreE + ")");
            Check(net.Self.WarPts > 0, "guerra: ferir o titã soma participação (" + net.Self.WarPts + " pontos)");
            // fim da guerra: volta à capital com a recompensa pela participação
            Qa("/warpts 80");
            yield return new WaitForSeconds(1f);
            Qa("/war end");
            yield return Until(() => game.LoadedZone == Fac.Capital(faction), 40);
            yield return new WaitForSeconds(2f);
            Check(game.LoadedZone == Fac.Capital(faction) && net.Self.Honor > 0 &&
                  net.Self.Inv.Where(i => i.Id == "bloodstone").Sum(i => i.N) >= 3,
                "fim da guerra: retorno à capital com Honra e Pedras de Sangue pela participação");
            yield return Shot("pos_guerra");
            // The block test runs only when the current family has Block; otherwise an INFO line
            // records why it was skipped.
            if (Pc.Weapons.Fam != null && Pc.Weapons.Fam.Block)
            {
                yield return Go(elf ? "bosque" : "costa");
                Qa("/heal");
                Qa("/tp boar");
                yield return new WaitForSeconds(1.8f);
                EntityView boar = null;
                yield return Until(() => (boar = Nearest(v => v.Type == EType.Monster && v.State != EState.Dead)) != null, 8);
                if (boar)
                {
                    yield return TeleportNear(boar.transform.position, 2.2f);
                    Face(boar.Center);
                    Pc.Weapons.FireRequest = "b";
                    yield return new WaitForSeconds(0.6f);
                    Pc.Weapons.DebugBlock = true;
                    // BlockedAt is a timestamp, and any change from the saved value means a block
                    // registered; the loop ends after 15 s of summed frame time, on a block, when
                    // the boar is gone or when the player dies.
                    float hit = game.Hud.BlockedAt, t0 = 0;
                    while (t0 < 15 && game.Hud.BlockedAt == hit && boar && !net.Self.Dead)
                    {   // o javali vai até o bot; se ele se afastar, o bot volta para perto
                        Face(boar.Center);
                        if (Vector3.Distance(boar.transform.position, Pc.transform.position) > 4)
                            yield return TeleportNear(boar.transform.position, 2.2f);
                        t0 += Time.deltaTime;
                        yield return null;
                    }
                    bool ok = game.Hud.BlockedAt != hit;
                    if (ok)
                    {
                        yield return new WaitForSeconds(0.08f);
                        yield return Shot("bloqueio_aparado");
                    }
                    Pc.Weapons.DebugBlock = false;
                    Check(ok, "bloqueio: golpe do javali aparado com aviso na tela");
                    // On failure the blocking flag, death state and boar distance are logged to
                    // help read the result.
                    if (!ok) Info("bloqueio: Blocking=" + Pc.Weapons.Blocking + ", morto=" + net.Self.Dead + ", javali a "
                        + (!boar ? "?" : Vector3.Distance(boar.transform.position, Pc.transform.position).ToString("0.0")) + " m");
                }
            }
            else
                Info("bloqueio: a arma do bot (" + (Pc.Weapons.Fam != null ? Pc.Weapons.Fam.Name : "nenhuma")
                    + ") não bloqueia; foto do aparo fica para outra rodada");
            // Finish is called once the block step ends.
            Finish();
        }
    }
}
