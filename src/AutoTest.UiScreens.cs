/*
 * Screenshot and text checks of the game's UI windows in several languages, resolutions and
 * interface scales. The "textos" case gives the character resources through Qa chat commands. It
 * then calls Telas once per language and size: Telas hovers skill-bar hints and option fans
 * through Ui.FakeMouse, opens panels, market tabs, mastery pages and city NPC windows, and takes
 * shots. The case ends with a gathering prompt in the Ermo zone. UiRun starts from the login
 * screen, creates an account and character, and photographs NPC, mastery, panel, translated and
 * weapon-tier views. L.Lang, UiPrefs.General, Hud.Panel and Ui.FakeMouse are global UI state, so
 * each flow puts them back once its pass is done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        private string dir = "autotest";
        private string scenario = "pirate";

        /// <summary>
        /// Readonly only fixes the list instance; its contents can still change.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly List<string> errorLines = new List<string>();

        private int fxSelfVer = -1;
        private string fxZone = "";
        private string fxBase = "";
        /// <summary>
        /// Not readonly, unlike the fields around it, so the whole list can be replaced as well as
        /// refilled.
        /// </summary>
        private List<string> fxSolo = new List<string>();
        private readonly List<string> fxStatesMissing = new List<string>();
        private readonly Dictionary<string, float> fxSeenB = new Dictionary<string, float>();
        private readonly Dictionary<string, float> fxSelfBuff = new Dictionary<string, float>();
        private readonly Dictionary<string, List<Transform>> fxFound = new Dictionary<string, List<Transform>>();
        private readonly Dictionary<string, List<Transform>> fxProps = new Dictionary<string, List<Transform>>();
        private readonly HashSet<string> fxPortalSeen = new HashSet<string>();
        private float latCalmAt = -99f;
        private readonly List<SkEv> skEvs = new List<SkEv>();
        private readonly List<EntityView> skGroup = new List<EntityView>();

        /// <summary>
        /// Fills the static lookup tables once, before the type is first used.
        /// </summary>
        static AutoTest()
        {
            // Buffers with a fixed size of 48, so any query written into them can hold at most 48
            // results.
            cidHits = new RaycastHit[48];
            cidCols = new Collider[48];
            CidFuturo = new Dictionary<string, string>
            {
                { "correio", "Correio" },
                { "mural", "Mural de Atividades" },
                { "arena", "Mestre da Arena" },
                { "mercado_negro", "Mercado Negro" },
            };
            // Every weapon id in FxPirate and FxElf has a key in FxTag, which also covers "staff"
            // and "frost".
            FxPirate = new[] { "pistol", "rifle", "bomb", "sabre", "boardaxe", "flask", "dualpistol", "rapier", "blunderbuss", "spear", "coral" };
            FxElf = new[] { "bow", "sword", "hammer", "axes", "occult", "life" };
            FxTag = new Dictionary<string, string>
            {
                { "pistol", "pistola" },
                { "rifle", "mosquete" },
                { "bomb", "bomba" },
                { "sabre", "sabre" },
                { "boardaxe", "machado" },
                { "flask", "frasco" },
                { "dualpistol", "duplas" },
                { "rapier", "rapieira" },
                { "blunderbuss", "bacamarte" },
                { "spear", "lanca" },
                { "coral", "coral" },
                { "bow", "arco" },
                { "sword", "espada" },
                { "hammer", "martelo" },
                { "axes", "machados" },
                { "occult", "oculto" },
                { "life", "vida" },
                { "staff", "fogo" },
                { "frost", "gelo" },
            };
            // SkFreezeBuff is a constant placed among the literal state names.
            FxMobStates = new[] { "curse", "miasma", "decay", "bleed_deep", "burn_deep", "smoke", "bleed", "burn", "chill", "rooted", SkFreezeBuff, "stun" };
            FxSelfStates = new[] { "ironhide", "icearmor", "haste", "barkskin", "eagle", "frenzy", "elixir" };
            FxWorldNames = new[]
            {
                "SmokestackDark", "SmokestackBright", "TorchYellow", "TorchBlue", "TorchRed", "CandleYellow", "FireBigSpikyRed",
                "FliesCircling", "FairiesGreen", "FireFliesYellow", "FX_Leaves_Blossom_01", "LeavesFalling", "FX_Wind_Soft_01",
                "BubblesSurfaceWater", "BubblesSurfaceSlime", "FX_Poison_Green_01", "FX_Embers_01", "SmokeRisingDark", "DustWindy",
                "FloorTrapMolten", "FX_Smoke_Black_Large_01", "OilFireRed", "DustLightSource", "FallingPebbles", "SparkFountainNormal",
                "GhostStream", "RainLight", "RainHard", "Snow", "FX_Wind_01", "VortexPortalBlue", "VortexPortalPurple", "VortexPortalRed",
                "VortexPortalGreen", "VortexPortalYellow", "PortalSpikyPurple", "GlowPortalYellow", "CheckpointRed", "CheckpointGreen",
                "GlowZoneWhite", "SparkleGreen"
            };
            // Must be built after FxWorldNames is assigned; the set gives constant-time name
            // lookups over the same names.
            FxWorldSet = new HashSet<string>(FxWorldNames);
            // Each weather name is also listed in FxWorldNames.
            FxWeatherNames = new[] { "RainLight", "RainHard", "Snow", "FX_Wind_01" };
            // SkKinds and SkTags share the keys "staff" and "frost" and hold four entries each,
            // matched by index; for example, staff index 2 is kind "bolt" with tag "fogo3_clarao".
            SkKinds = new Dictionary<string, string[]>
            {
                { "staff", new[] { "bolt", "field", "bolt", "field" } },
                { "frost", new[] { "line", "field", "volley", "roll" } },
            };
            SkTags = new Dictionary<string, string[]>
            {
                { "staff", new[] { "fogo1_seta", "fogo2_campo", "fogo3_clarao", "fogo4_tornado" } },
                { "frost", new[] { "gelo1_surto", "gelo2_bomba", "gelo3_rajada", "gelo4_bola" } },
            };
            // SkCalm is a subset of SkCamps, while SkSolo adds "skeleton_captain" and
            // "alpha_wolf".
            SkSolo = new[] { "skeleton_captain", "alpha_wolf", "skeleton", "bear", "spider", "goblin", "wolf", "boar" };
            SkCamps = new[] { "skeleton", "goblin", "wolf", "boar", "spider", "bear" };
            SkCalm = new[] { "skeleton", "goblin", "boar" };
            // Panel ids that Telas opens in this order on each pass, one shot per panel on full
            // passes.
            TextPanels = new[] { "menu", "inv", "map", "party", "pass", "premium", "skins", "guild", "gold", "ui", "controls", "mail", "market", "activities", "rep", "rankings", "liga", "arena", "fendas", "exp", "corr", "raid", "abismo", "house", "pesca" };
        }

        public AutoTest()
        {
        }

        /// <summary>
        /// Runs in three stages: all screens at the starting size in three languages, six more
        /// resolution and scale pairs, and finally gathering prompts. Shared UI state is restored
        /// at the end.
        /// </summary>
        [AutoCase("textos")]
        private IEnumerator CasoTextos()
        {
            // Turns on the cut-text check; its counts are read back through Ui.CutSummary and
            // Ui.CutLogged at the end.
            Ui.CutCheck = true;
            // Holds the player's interface scale, which is restored after every pass has run.
            float g0 = UiPrefs.General;
            var fam = Pc.Weapons.Fam;

            // Ids of the player's own-faction weapons; each one gets mastery 60 so the mastery
            // pages have content.
            var meus = GameData.Weapons.Values.Where(w => w.Faction == net.Self.Faction).Select(w => w.Id).ToList();
            Qa("/premium 7"); Qa("/focus 9000");
            foreach (var a in meus) { Qa("/mastery " + a + " 60"); }
            foreach (var mid in new[] { "bar_t4", "plank_t4", "leather_t4", "cloth_t4", "essence_t4" })
                Qa("/give " + mid + " 40");
            Qa("/give potion_t1 5"); Qa("/give food_t1 3");
            // Gives a weapon of the other faction: faction 1 gets the t4 pistol, any other faction
            // gets the t4 bow. Telas later hovers this item for its hint.
            Qa("/give " + (net.Self.Faction == 1 ? "w_bow_t4" : "w_pistol_t4") + " 1");
            yield return new WaitForSeconds(1.5f);
            // Two lo_save sends, slots 0 and 1, with names of different lengths; the pauses space
            // the requests out.
            net.Send("lo_save", null, 0, 0, "Caçada", "", default(Vector3));  yield return new WaitForSeconds(0.5f);
            net.Send("lo_save", null, 1, 0, "Coleta longa de recursos", "", default(Vector3));  yield return new WaitForSeconds(0.8f);

            // 1) Todas as telas, com fotos, nos 3 idiomas e na resolução inicial.
            Info("resolução inicial " + Screen.width + "x" + Screen.height + ", interface " + Mathf.RoundToInt(UiPrefs.General * 100) + "%");
            UiPrefs.General = 0.85f;
            // Each language gets a full pass at scale 0.85, tagged with its code plus "_1600";
            // Telas reads the "pt" prefix from this tag.
            for (int lang = 0; lang < 3; lang++)
            {
                L.Lang = lang; yield return Telas(true, L.Codes[lang] + "_1600");
            }
            L.Lang = 0; Hud.Panel = "";

            // 2) As outras resoluções e tamanhos de interface.
            var testas = new[] { (1280, 720, 0.85f), (1920, 1080, 0.6f), (1920, 1080, 0.85f), (1920, 1080, 1.3f), (2560, 1440, 0.85f), (1600, 900, 1.3f) };
            // Each tuple is width, height and scale; for example, (1920, 1080, 0.6f) gives tags
            // like "<code>_1920_60". These passes use full = false, so only the pt pass takes
            // shots.
            foreach (var (w, h, g) in testas)
            {
                // The 1.5 s wait gives the new size time to apply; Info logs both sizes because
                // the applied size can differ from the request.
                Screen.SetResolution(w, h, FullScreenMode.Windowed); UiPrefs.General = g;
                yield return new WaitForSeconds(1.5f);
                Info("resolução pedida " + w + "x" + h + ", ficou " + Screen.width + "x" + Screen.height + ", interface " + Mathf.RoundToInt(g * 100) + "%");
                for (int l = 0; l < 3; l++)
                {
                    L.Lang = l;
                    yield return Telas(false, L.Codes[l] + "_" + w + "_" + Mathf.RoundToInt(g * 100));
                }
                L.Lang = 0;
            }
            // Goes back to the 1600x900 window used by the first stage.
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed); UiPrefs.General = 0.85f;
            yield return new WaitForSeconds(1.5f);

            // 3) Coleta no Ermo: o recurso de nome mais longo em cada idioma.
            yield return Go("ermo"); Qa("/calm"); Qa("/heal");
            yield return new WaitForSeconds(1f);
            for (int lang = 0; lang < 3; lang++)
            {
                L.Lang = lang;
                string tag = L.Codes[lang];
                // Picks a live, idle node (Type 2, State 0, Hp above 0) whose name is longest in
                // the current language, with the nearest one winning ties. For example, translated
                // names of 12 and 18 characters give the 18-character node.
                var node = game.Entities.Views.Values
                    .Where(v => v && v.Type == 2 && v.State == 0 && v.Hp > 0)
                    .OrderByDescending(v => L.T(v.Name).Length)
                    .ThenBy(v => Vector3.Distance(v.transform.position, Pc.transform.position))
                    .FirstOrDefault();
                // With no node, break ends the whole language loop, not just this language.
                if (!node) { Info("coleta: nenhum recurso no Ermo"); break; }
                Info("coleta (" + tag + "): " + node.Name + " T" + node.Tier);
                // Stands 2.2 units away facing the node so the prompt shows; Hud.Interact then
                // starts gathering for the second shot.
                yield return TeleportNear(node.transform.position, 2.2f);
                Face(node.transform.position + Vector3.up);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("textos_coleta_aviso_" + tag);
                Hud.Interact();
                yield return new WaitForSeconds(0.9f);
                yield return Shot("textos_coleta_coletando_" + tag);
                // Moves 12 units off and calms the area before checking that the character is
                // still alive.
                yield return TeleportNear(node.transform.position, 12f);
                Qa("/calm");
                yield return Alive("coleta");
                yield return new WaitForSeconds(0.5f);
            }
            L.Lang = 0;

            UiPrefs.General = g0;
            Ui.FakeMouse = null;
            Hud.Panel = "";
            Info(Ui.CutSummary());
            Info(L.MissSummary());
            // Passes unconditionally; the real result is the cut and leak counts written into the
            // message.
            Check(true, "textos: janelas, barra, leques, conjuntos e coleta conferidos em 3 idiomas, 4 resoluções e 3 tamanhos (" + Ui.CutLogged + " cortados, " + Ui.LeakLogged + " vazando)");
        }

        /// <summary>
        /// One screen pass. full turns on most shots, and a tag starting with "pt" keeps a reduced
        /// set when full is false. Expects the character to be in the world with the items given by
        /// the caller.
        /// </summary>
        private IEnumerator Telas(bool full, string tag)
        {
            bool pt = tag.StartsWith("pt");
            // The backpack and other-faction hint shots are taken on full passes and on every pt
            // pass.
            bool shots = full || pt;
            var fam = Pc.Weapons.Fam;
            Hud.Panel = "";
            yield return Frames(2);

            // Dicas da barra de habilidades.
            for (int n = -3; n <= 7; n++)
            {
                // Hovers bar positions -3 through 7, eleven in all. Since && binds before ||, full
                // passes photograph slots 1, 2 and 4, and reduced pt passes only slot 2.
                Ui.FakeMouse = Hud.SkillSlotScreenForTest(n);
                yield return Frames(3);
                if (full && (n == 1 || n == 2 || n == 4) || !full && pt && n == 2)
                    yield return Shot("textos_" + tag + "_dica_barra_" + n);
            }

            // Leques de opções de cada tecla.
            if (fam != null)
            {
                for (int n = 0; n < 4; n++)
                {
                    // Keys with fewer than two options have no fan and are skipped.
                    int cnt = GameData.OptionsOf(fam, n).Count;
                    if (cnt < 2) continue;
                    // Opens the fan for key n and hovers each option. A full pass shoots on the
                    // last option of keys 0 and 1, named "tecla1" and "tecla2". DebugPickFan(-1)
                    // closes the fan.
                    Hud.DebugPickFan(n);
                    yield return Frames(2);
                    for (int i = 0; i < cnt; i++)
                    {
                        Ui.FakeMouse = Hud.FanOptionScreenForTest(i, cnt);
                        yield return Frames(3);
                        if (full && i == cnt - 1 && n < 2)
                            yield return Shot("textos_" + tag + "_leque_tecla" + (n + 1));
                    }
                    Hud.DebugPickFan(-1);
                }
            }
            Ui.FakeMouse = null;

            foreach (var p in TextPanels)
            {
                Hud.ShowPanel(p, 0);
                yield return new WaitForSeconds(0.3f);
                if (full) yield return Shot("textos_" + tag + "_janela_" + p);
            }

            for (int n = 1; n <= 4; n++)
            {
                Hud.OpenMarket(n);
                yield return new WaitForSeconds(0.3f);
                // Market tabs are photographed only when the pass is both full and pt.
                if (full && pt) yield return Shot("textos_" + tag + "_mercado_aba" + n);
            }

            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.3f);
            if (shots) yield return Shot("textos_" + tag + "_mochila");

            // Dica de uma arma da outra facção na mochila.
            string other = net.Self.Faction == 1 ? "w_bow_t4" : "w_pistol_t4";
            // Only the first 50 slots are hovered, a grid ten slots wide; a missing item (index
            // -1) skips the hint.
            int e = net.Self.Inv.FindIndex(x => x.Id == other);
            if (e >= 0 && e < 50)
            {
                Rect f = Hud.PanelScreenForTest();
                float k = f.width / 1320f;
                // Slot centers in a 1320-wide layout, scaled by k: origin (394,110), 82 per slot,
                // plus 38 to reach the center. For example, e = 13 is column 3, row 1, giving
                // (678, 230); with a panel 990 wide, k = 0.75 and the offsets are (508.5, 172.5).
                Ui.FakeMouse = new Vector2(f.x + (394 + e % 10 * 82 + 38) * k, f.y + (110 + e / 10 * 82 + 38) * k);
                yield return Frames(3);
                if (shots) yield return Shot("textos_" + tag + "_dica_outra_faccao");
                Ui.FakeMouse = null;
            }
            if (full) yield return Sweep(Hud.PanelScreenForTest(), 26f);

            Hud.ShowPanel("mastery", 0);
            for (int n = 1; n <= 2; n++)
            {
                Hud.SetMasteryTabForTest(n);
                yield return new WaitForSeconds(0.3f);
                if (full) yield return Shot("textos_" + tag + "_maestria_aba" + n);
            }
            // Tab 0 is set back so later selections start from the default tab.
            Hud.SetMasteryTabForTest(0);

            foreach (var w in GameData.Weapons.Values.Where(x => x.Faction == net.Self.Faction))
            {
                Hud.SelectMasteryForTest(w.Id);
                yield return new WaitForSeconds(0.25f);
                // Every own-faction weapon is selected, but only the current family gets shots;
                // with fam null no id matches, so none are taken.
                if (w.Id != fam?.Id) continue;
                if (full)
                {
                    yield return Shot("textos_" + tag + "_maestria_" + w.Id);
                    Rect r = Hud.PanelScreenForTest();
                    // The region starts at 64% of the width and 25% of the height, covering the
                    // right 36% and 72% of the height.
                    yield return Sweep(new Rect(r.x + r.width * 0.64f, r.y + r.height * 0.25f, r.width * 0.36f, r.height * 0.72f), 22f);
                }
                else if (pt)
                {
                    yield return Shot("textos_" + tag + "_maestria_" + w.Id);
                }
            }
            Hud.Panel = "";

            // Janelas dos npcs da cidade.
            if (full && game.Zone && game.Zone.Def.Kind == "city")
            {
                foreach (var it in game.Zone.Interacts.Where(x => x.Kind == "npc" && x.Npc != null).ToList())
                {
                    var npc = it.Npc;
                    yield return TeleportNear(it.Pos, 2.5f);
                    Hud.OpenNpc(npc);
                    yield return new WaitForSeconds(0.35f);
                    if (Hud.Panel == "craft")
                    {
                        // Picks the recipe usable by the player's faction with the most inputs,
                        // then the highest output tier. For example, of two three-input recipes,
                        // the tier 4 output wins over the tier 3.
                        var rec = GameData.RecipesFor(npc.Role)
                            .Where(r => GameData.CanUse(GameData.Item(r.Out), net.Self.Faction))
                            .OrderByDescending(r => r.In.Count)
                            .ThenByDescending(r => GameData.Item(r.Out).Tier)
                            .FirstOrDefault();
                        if (rec != null)
                        {
                            Hud.ShowCraft(rec.Id, false);
                            yield return new WaitForSeconds(0.3f);
                        }
                    }
                    // Forge and market windows are photographed in every language; other NPCs only
                    // in pt.
                    if (pt || npc.Role == "forja" || npc.Role == "mercado")
                        yield return Shot("textos_" + tag + "_npc_" + npc.Role);
                    Hud.Panel = "";
                    yield return Frames(2);
                }
            }
        }

        /// <summary>
        /// Full flow from the login screen: new account, new character, world entry, then
        /// photographs. Any failure to connect ends the run early.
        /// </summary>
        private IEnumerator UiRun()
        {
            // Random.Range with ints excludes the maximum, so names run from TUi1000 to TUi9998.
            string user = "TUi" + Random.Range(1000, 9999);
            var entry = game.GetComponent<EntryUi>();
            yield return new WaitForSeconds(1.5f);
            entry.Submit(true, user, "teste123", null, null);
            yield return Until(() => net.Connected, 10f);
            Check(net.Connected, "criar conta e conectar");
            // Without a connection nothing after this can work, so the run is finished and the
            // coroutine stops.
            if (!net.Connected) { Finish(); yield break; }

            entry.AutoCreate("Rui" + Random.Range(100, 999), 1, "pistol");
            yield return Until(() => net.Chars.Count > 0, 8f);
            yield return new WaitForSeconds(0.5f);
            // Selects the first character, index 0, then waits up to 60 s for the world state.
            net.Send("char_select", null, 0, 0, null, null, default(Vector3));
            yield return Until(() => game.State == Game.St.World, 60f);
            yield return new WaitForSeconds(3f);
            Pc.BotControl = true;
            Cursor.lockState = CursorLockMode.None;

            Qa("/silver 90000"); Qa("/mastery pistol 30"); Qa("/mastery rifle 12");
            Qa("/premium 7"); Qa("/focus 9000");
            foreach (var mid in new[] { "bar_t4", "plank_t4", "leather_t4", "cloth_t4", "essence_t4", "bar_t3", "ore_t4" })
                Qa("/give " + mid + " 40");
            yield return new WaitForSeconds(1.2f);

            // Same recipe choice as Telas, but every NPC window is photographed with no language
            // filter.
            foreach (var it in game.Zone.Interacts.Where(x => x.Kind == "npc" && x.Npc != null).ToList())
            {
                var npc = it.Npc;
                yield return TeleportNear(it.Pos, 2.5f);
                Hud.OpenNpc(npc);
                yield return new WaitForSeconds(0.4f);
                if (Hud.Panel == "craft")
                {
                    var rec = GameData.RecipesFor(npc.Role)
                        .Where(r => GameData.CanUse(GameData.Item(r.Out), net.Self.Faction))
                        .OrderByDescending(r => r.In.Count)
                        .ThenByDescending(r => GameData.Item(r.Out).Tier)
                        .FirstOrDefault();
                    if (rec != null)
                    {
                        Hud.ShowCraft(rec.Id, false);
                        yield return new WaitForSeconds(0.4f);
                    }
                }
                yield return Shot("npc_" + npc.Role);
                Hud.Panel = "";
                yield return new WaitForSeconds(0.2f);
            }

            foreach (var f in new[] { "pistol", "rapier", "blunderbuss", "coral" })
            {
                Hud.ShowPanel("mastery", 0);
                Hud.SelectMasteryForTest(f);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("maestria_" + f);
            }
            Hud.Panel = "";

            foreach (var p in new[] { "inv", "map", "pass", "premium", "gold", "skins", "party", "guild", "ui", "controls", "menu" })
            {
                Hud.ShowPanel(p, 0);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("janela_" + p);
            }
            Hud.Panel = "";

            // If no forge NPC exists, forge is null and only the mastery shots are taken in each
            // language.
            var forge = game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == "forja");
            for (int o = 1; o <= 2; o++)
            {
                L.Lang = o;
                // Language 1 is filed as "es" and language 2 as "en"; L.Lang is reset to 0 after
                // the loop.
                string code = o == 1 ? "es" : "en";
                if (forge != null)
                {
                    yield return TeleportNear(forge.Pos, 2.5f);
                    Hud.OpenNpc(forge.Npc);
                    Hud.ShowCraft("w_coral_t4", false);
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot(code + "_forja");
                }
                Hud.ShowPanel("mastery", 0);
                Hud.SelectMasteryForTest("spear");
                yield return new WaitForSeconds(0.4f);
                yield return Shot(code + "_maestria");
                Hud.Panel = "";
            }
            L.Lang = 0;

            // The large-scale shots use 1.3, and the saved scale is restored afterward.
            float g0 = UiPrefs.General;
            UiPrefs.General = 1.3f;
            yield return new WaitForSeconds(0.3f);
            Hud.ShowPanel("mastery", 0);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("grande_maestria");
            if (forge != null)
            {
                yield return TeleportNear(forge.Pos, 2.5f);
                Hud.OpenNpc(forge.Npc);
                Hud.ShowCraft("w_pistol_t4", false);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("grande_forja");
            }
            Hud.Panel = "";
            UiPrefs.General = g0;

            Qa("/mastery bomb 10");
            foreach (var a in new[] { "spear", "coral", "blunderbuss", "rapier", "dualpistol" })
                Qa("/mastery " + a + " 45");
            yield return new WaitForSeconds(0.8f);
            foreach (var f in new[] { "spear", "coral", "blunderbuss", "rapier", "dualpistol" })
            {
                for (int t = 1; t <= 4; t++)
                {
                    // Builds ids like "w_spear_t3". The given item is looked up by id and equipped
                    // by inventory index, producing shots such as "arma_spear_3". An id not found
                    // after 0.5 s is skipped without a shot.
                    string id = "w_" + f + "_t" + t;
                    Qa("/give " + id + " 1");
                    yield return new WaitForSeconds(0.5f);
                    int idx = net.Self.Inv.FindIndex(x => x.Id == id);
                    if (idx >= 0)
                    {
                        net.Send("equip", null, idx, 0, null, null, default(Vector3));
                        yield return new WaitForSeconds(0.9f);
                        yield return Shot("arma_" + f + "_" + t);
                    }
                }
            }
            // Passes unconditionally; review is done on the shots, and Finish ends the run.
            Check(true, "revisão visual das janelas fotografada");
            Finish();
        }
    }
}
