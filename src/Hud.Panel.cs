/*
 * Draws the gold waypoint marks for the HUD (a pip that slides along the compass strip, a
 * dark-rimmed diamond and a dashed trail) and holds the HUD's shared state: panel text, timestamps
 * and selections, lookup caches, palettes, parallel label tables and the small record types the
 * panels fill. The three drawing helpers share WpColor and the same Rotate, draw, then reassign
 * GUI.matrix pattern for diamonds. MakeLabel, IconStat and FieldOrBurst are small builders: a
 * padding-free rich-text style, an icon-plus-text stat cell that advances a cursor, and a field
 * effect with a particle fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // A gold waypoint pip ON the compass strip — it slides with the heading and is clamped to the
        // strip's edge when the waypoint lies outside it, with the distance printed below.
        private void WaypointOnCompass(PlayerController pc, float cx, float y, float half, float k)
        {
            // Nothing is drawn without an active waypoint, or when the player controller is
            // missing or destroyed, since Unity's bool conversion treats a destroyed object as
            // false.
            if (!WpActive || !pc) return;
            var to = wp - PlayerXZ(pc);
            // Atan2 takes x first, so the angle is measured from the +Z axis turning toward +X: a
            // waypoint due +X gives 90, and one due -Z gives 180 or -180.
            var brg = Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg; // world bearing: 0 = north
            // DeltaAngle wraps into -180..180, so a yaw of 350 and a bearing of 10 give 20, not
            // -340, and the pip always takes the short way round.
            var rel = Mathf.DeltaAngle(pc.Yaw, brg);
            // k converts degrees to pixels, and the clamp keeps the pip 14 px inside either end of
            // the strip. With half 200 and k 2, a waypoint 120 degrees to the right asks for 240
            // px and is held at 186, pinned to the right edge.
            var cxp = cx + Mathf.Clamp(rel * k, -(half - 14f), half - 14f);
            // Only the two squares drawn between this call and the GUI.matrix assignment fall
            // under the transform Rotate sets up around y + 30, which is the middle of the 12 px
            // square that starts at y + 24.
            var m = Rotate(45f, new Vector2(cxp, y + 30f)); // a diamond
            Ui.Fill(new Rect(cxp - 6, y + 24f, 12, 12), WpColor);
            Ui.Frame(new Rect(cxp - 6, y + 24f, 12, 12), new Color(0, 0, 0, 0.7f), 1);
            GUI.matrix = m;
            // The distance label is drawn after GUI.matrix is reassigned from Rotate's return
            // value, and the int cast truncates, so 37.9 units prints as 37 m.
            Ui.Shadow(new Rect(cxp - 60, y + 38, 120, 18), "<size=13><b>" + (int)to.magnitude + " m</b></size>",
                Ui.Center, WpColor);
        }

        private static void Marker(Vector2 p, float size) // waypoint diamond, dark-rimmed
        {
            var m = Rotate(45f, p);
            // A dark square of the given size with a gold square inset 3 px on every side, both
            // under the rotation about p; size 16 gives a 10 px gold core inside a 3 px rim.
            Ui.Fill(new Rect(p.x - size / 2, p.y - size / 2, size, size), new Color(0, 0, 0, 0.55f));
            Ui.Fill(new Rect(p.x - size / 2 + 3, p.y - size / 2 + 3, size - 6, size - 6), WpColor);
            GUI.matrix = m;
        }

        // Dashes every `dash` px between a and b, except where keep() says otherwise.
        private static void Dashes(Vector2 a, Vector2 b, float dash, float w, Func<Vector2, bool> keep)
        {
            var len = Vector2.Distance(a, b);
            // Segments shorter than 1 px draw nothing, which also keeps the division by len on the
            // next line well away from zero.
            if (len < 1f) return;
            // step is the unit direction from a to b, so a + step * d is the point d pixels along
            // the segment.
            var step = (b - a) / len;
            // Dashes sit at dash, 3·dash, 5·dash and so on, leaving a gap one dash long before
            // each one; for len 50 and dash 8 they land at 8, 24 and 40, and none is placed at or
            // past b.
            for (var d = dash; d < len; d += dash * 2f)
            {
                var p = a + step * d;
                // keep receives the dash centre, so the caller decides dash by dash which points
                // are skipped without changing the spacing of the rest.
                if (!keep(p)) continue;
                Ui.Fill(new Rect(p.x - w / 2, p.y - w / 2, w, w), new Color(0, 0, 0, 0.55f));
                // Each dash is a w-sized dark square with a gold square 0.5 px smaller on every
                // side drawn over it, the same rim-and-core look as Marker.
                Ui.Fill(new Rect(p.x - w / 2 + .5f, p.y - w / 2 + .5f, w - 1f, w - 1f), WpColor);
            }
        }

        public string Panel = "";
        private readonly List<Float> floats = new List<Float>();
        private readonly List<Line> feed = new List<Line>();
        private readonly Queue<ItemStack> cascade = new Queue<ItemStack>();
        private string toastTitle = "";
        private string toastSub = "";
        private string message = "";
        private string announce = "";
        private string levelText = "";
        private string chatText = "";
        private float toastT0 = -99f;
        private float messageT0 = -99f;
        private float announceT0 = -99f;
        private float levelT0 = -99f;
        private float hurtT0 = -99f;
        private float hitT0 = -99f;
        private float xpT0 = -99f;
        private string xpId = "";
        private string exitNote = "";
        private float exitNoteT0 = -99f;
        private string annZone = "";
        public string Station = "";
        private float questT0 = -99f;
        private string questText = "";
        private float blockedT0 = -9f;
        private float arAsk = -99f;
        private float arBigT0 = -99f;
        private string arBig = "";
        private Color arBigCol = Color.white;
        private float abyssAsk = -99f;
        private readonly Dictionary<int, GameObject> abyssArt = new Dictionary<int, GameObject>();
        private string bindMsg = "";
        private float bindMsgT = -99f;
        private float corrResultAt = -99f;
        private float corrBigT0 = -99f;
        private string corrBig = "";
        private string raidName = "";
        private Color corrBigCol = Color.white;
        private readonly Dictionary<int, DownChan> downChans = new Dictionary<int, DownChan>();
        private float downGiveAskT = -99f;
        private float mountHitT0 = -99f;
        private int downVer = -1;
        private string downHoldKind = "";
        private string downRuleZone = "";
        private readonly List<DropZone> zones = new List<DropZone>();
        private readonly Dictionary<string, float> gridScroll = new Dictionary<string, float>();
        private string tipText = "";
        private int loMenu = -1;
        private string loName = "";
        private float loArmedAt = -99f;
        private readonly List<string> loMissing = new List<string>();
        private float loMissT = -99f;
        private float rfAskT = -99f;
        private float rfBigT0 = -99f;
        private float rfViewAsk = -99f;
        private string rfBig = "";
        private Color rfBigCol = Color.white;
        private readonly Dictionary<int, GameObject> rfBars = new Dictionary<int, GameObject>();
        private int premArmed = -1;
        private float premArmedAt = -99f;
        private float gxArmedAt = -99f;
        private float gxAsked = -99f;
        private float shopAsked = -99f;
        private float copiedAt = -99f;
        private bool gxBuy = true;
        private string gxQty = "10";
        private string gxPrice = "";
        private string qrFor = "";
        private int gxSpan = 7;
        private float gxAsk = -99f;
        private string gxAmount = "1000";
        private string rankBoard = "guild";
        private float rankAsk = -99f;
        private string terrSeen = "";
        private float terrBannerT0 = -99f;
        private float taxT0 = -99f;
        private string taxText = "";
        private int towerFac = -1;
        private int ilhaTab = 1;
        private string lgName = "";
        private float lgAsk = -99f;
        private int lootAsk = -1;
        private int lootQty = 1;
        private int mailFrame = -99;
        private float mailAsked = -99f;
        private float mailArmedAt = -99f;
        private string mailTo = "";
        private string mailText = "";
        private int mkItemQ = -1;
        private int mkItemE = -1;
        private int mkHist = 7;
        private int mkFrame = -99;
        private int mkSrc = -1;
        private int mkSel = -1;
        private string mkSearch = "";
        private string mkSearchSent = "";
        private string mkCat = "";
        private string mkSort = "name";
        private string mkItem = "";
        private string mkPrice = "";
        private string mkQty = "1";
        private string mkSelId = "";
        private string mkPriceFor = "";
        private float mkAsked = -99f;
        private float mkArmedAt = -99f;
        private float mkTypedAt = -99f;
        private readonly List<TrapMark> trapMarks = new List<TrapMark>();
        private readonly Dictionary<string, float> burstSeen = new Dictionary<string, float>();
        private readonly List<string> burstDrop = new List<string>();
        private float mechSelfWarnT = -9f;
        private readonly Dictionary<int, StealthGhost> ghosts = new Dictionary<int, StealthGhost>();
        private readonly List<int> ghostDrop = new List<int>();
        private readonly List<Turret> turrets = new List<Turret>();
        private readonly Dictionary<int, GUIStyle> wevLine = new Dictionary<int, GUIStyle>();
        private int selected = -1;
        private string recipeSel = "";
        private string inviteName = "";
        private int trashIx = -1;
        private int trashQty = 1;
        private string trashId = "";
        private string masterySel = "";
        private int treeFac = -1;
        private readonly List<WeaponFamily> treeRoots = new List<WeaponFamily>();
        private readonly Dictionary<string, List<WeaponFamily>> treeKids = new Dictionary<string, List<WeaponFamily>>();
        private int bankNameTab = -1;
        private string bankNameEdit = "";
        private float bankBuyAsk = -99f;
        private float pasFlashT = -9f;
        private string pasSeenFam = "";
        private string pasSeenId = "";
        private int trailVer = -1;
        private string fishZone = "";
        private string aimNote = "";
        private float fishHookT = -9f;
        private float fishGotT0 = -99f;
        private float trailNoteT0 = -99f;
        private float rodCastT0 = -9f;
        private float nibbleT0 = -9f;
        private float liftT0 = -99f;
        private string trailNote = "";
        private int fanSlot = -1;
        private string pickWantFam = "";
        private string pickWant = "";
        private string pickFlashFam = "";
        private float pickFlashT = -9f;
        private readonly List<string> pickIds = new List<string>();
        private string learnArm = "";
        private float learnArmT0 = -99f;
        private string learnHintSig = "";
        private readonly List<string> craftSpecList = new List<string>();
        private int craftSpecFac = -1;
        private readonly Queue<RtToast> rtToasts = new Queue<RtToast>();
        private float rtToastT0 = -99f;
        private readonly Dictionary<int, GUIStyle> paraStyles = new Dictionary<int, GUIStyle>();
        private readonly Dictionary<string, string> fitCache = new Dictionary<string, string>();
        /// <summary>
        /// chalSeen and chalFlash are parallel eight-slot arrays, read and written at the same
        /// index.
        /// </summary>
        private readonly int[] chalSeen = new int[8];
        private readonly float[] chalFlash = new float[8];
        private int chalSeenDay = -1;
        private int actTab = 1;
        private string achCat = "combat";
        private float achAsk = -99f;
        private float agendaAsk = -99f;
        private string routineFor = "";
        private readonly HashSet<int> salvageSel = new HashSet<int>();
        private string saqueTab = "";
        private string enchSel = "";
        private float saqueArmedAt = -99f;
        private string saqueArmed = "";
        private int bmFrame = -99;
        private string bmSel = "";
        private float bmAsked = -99f;
        private string blackStallZone = "";
        private readonly List<ChatLine> chatLog = new List<ChatLine>();
        private readonly List<ChatLine> chatView = new List<ChatLine>();
        private float chatHistFit = 230f;
        /// <summary>
        /// One unread counter per ChatTabs entry, five in all, so index i counts for tab name i.
        /// </summary>
        private readonly int[] chatUnread = new int[5];
        private bool chatExpanded = true;
        private float lastGlobalSend = -99f;
        private string dragId = "";
        private readonly Queue<Mp> mpQueue = new Queue<Mp>();
        private string guildNewName = "";
        private string guildNewTag = "";
        private string guildInviteName = "";
        private string guildConfirm = "";
        private float guildAsk = -99f;
        private string sonsPanel = "";
        private float digT0 = -1f;
        private readonly Dictionary<int, float> diggers = new Dictionary<int, float>();
        private bool wardGear = true;
        private string wardListFor = "";
        private string wpZone = "";
        private string wpLabel = "";

        /// <summary>
        /// Five league colours, so any index used with this table must stay within 0..4 or the
        /// lookup throws IndexOutOfRangeException.
        /// </summary>
        private static readonly Color[] ArLeagueCol =
        {
            new Color(0.62f, 0.62f, 0.66f), new Color(0.80f, 0.55f, 0.32f), new Color(0.79f, 0.83f, 0.87f),
            new Color(0.95f, 0.78f, 0.36f), new Color(0.72f, 0.92f, 0.98f),
        };

        private static readonly string[] ArStoneGlyph = { "A", "B", "C" };

        // The Arena palette uses the shared HUD shades (Ivory/Amber/Dim).
        private static readonly Color Ivory = new Color(0.957f, 0.922f, 0.835f);
        private static readonly Color Amber = new Color(0.98f, 0.66f, 0.22f);
        private static readonly Color Dim = new Color(0.72f, 0.76f, 0.80f);

        /// <summary>
        /// Brazilian Portuguese number formatting: a period groups thousands and a comma marks
        /// decimals, so 1234.5 formatted with N1 reads 1.234,5.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br = new System.Globalization.CultureInfo("pt-BR");

        /// <summary>
        /// AbyssNow and AbyssData are public static fields, so every Hud instance shares the same
        /// objects and outside code can replace them; NoAbyss is a separate private instance that
        /// cannot be reassigned.
        /// </summary>
        public static AbyssHud AbyssNow = new AbyssHud(); // HUD for your active delve
        public static AbyssView AbyssData = new AbyssView();
        private static readonly AbyssHud NoAbyss = new AbyssHud();

        private static readonly Color DownGreen = new Color(0.45f, 0.95f, 0.55f);
        private static readonly Color DownRed = new Color(1f, 0.36f, 0.30f);
        private static readonly Color DownGray = new Color(0.85f, 0.85f, 0.85f);

        /// <summary>
        /// A single shared empty list; List is mutable, so anything added to it would be seen by
        /// every reader.
        /// </summary>
        private static readonly List<ItemStack> NoItems = new List<ItemStack>();

        private static readonly Color RfRed = new Color(1f, 0.34f, 0.22f);
        private static readonly Color RfDim = new Color(0.62f, 0.66f, 0.72f);

        private static readonly Color GoldInk = new Color(1f, 0.84f, 0.4f);
        private static readonly Color CoinTint = new Color(1f, 0.8f, 0.3f);
        private static readonly Color OkInk = new Color(0.55f, 0.92f, 0.55f);
        private static readonly Color BadInk = new Color(1f, 0.52f, 0.45f);

        /// <summary>
        /// Like the abyss views, these data holders are public static and not readonly, shared by
        /// all Hud instances and replaceable from outside the class.
        /// </summary>
        public static GuildPlus GuildXData = new GuildPlus();
        public static TerrHud TerrNow = new TerrHud(); // per-zone band for the board

        public static TerrView TerrData = new TerrView();

        public static SeasonView SeasonData = new SeasonView(); // season scoreboard

        public static RankView RankData = new RankView(); // server ladders

        private static readonly TerrHud NoTerr = new TerrHud();

        /// <summary>
        /// GuildTabNames and GuildTabIcons are parallel by index, five entries each, so tab i pairs
        /// name i with icon i.
        /// </summary>
        private static readonly string[] GuildTabNames = { "Membros", "Cofre", "Armazém", "Territórios", "Temporada" };

        private static readonly string[] GuildTabIcons =
            { "", "ic_guild_vault", "ic_guild_store", "ic_terr", "ic_season" };

        private static readonly string[] IlhaCats = { "casa", "prod", "oficina" };

        public static LeagueView LeagueData = new LeagueView();

        /// <summary>
        /// Static, so its entries persist across Hud instances, unlike the per-instance fitCache.
        /// </summary>
        private static readonly Dictionary<string, string> mkEllip = new Dictionary<string, string>();
        private static readonly Color MountGold = new Color(1f, 0.78f, 0.30f);
        private static readonly Color MountRed = new Color(1f, 0.36f, 0.30f);

        /// <summary>
        /// These wev fields are static but not readonly, so their values are shared by every Hud
        /// and can change at run time; WevResultBottom starts at 342.
        /// </summary>
        private static float wevAt = -99f;
        private static float wevResultAt = -99f;
        private static float WevResultBottom = 342f;
        private static string wevResultZone = "";

        /// <summary>
        /// SlotNames and SlotLabels are parallel, eight entries each: index 1 pairs offhand with
        /// Mão secundária, the same name OffhandLook gives the spawned offhand mesh.
        /// </summary>
        private static readonly string[] SlotNames =
            { "weapon", "offhand", "head", "chest", "boots", "cape", "bag", "mount" };
        private static readonly string[] SlotLabels =
            { "Arma", "Mão secundária", "Cabeça", "Peito", "Botas", "Capa", "Mochila", "Montaria" };

        /// <summary>
        /// The three armour keys followed by the seven GeneralMasteries keys, in the same order.
        /// </summary>
        private static readonly string[] OtherMasteries =
            { "a_cloth", "a_leather", "a_plate", "g_wood", "g_ore", "g_fiber", "g_forage", "g_hide", "crafting", "farming" };

        private static readonly Color SpecCol = new Color(0.62f, 0.42f, 0.86f);

        private static readonly string[] MasteryTabs = { "Armas", "Armaduras", "Ofícios" };

        private static readonly string[] GeneralMasteries = { "g_wood", "g_ore", "g_fiber", "g_forage", "g_hide", "crafting", "farming" };

        private static readonly Color RepOrange = new Color(1f, 0.62f, 0.22f);
        private static readonly Color RepRed = new Color(1f, 0.28f, 0.24f);
        private static readonly Color RepGold = new Color(1f, 0.82f, 0.35f);
        private static readonly Color RepGreen = new Color(0.50f, 0.92f, 0.55f);

        private static readonly int[] BailSteps = { 50, 250, 1000 };

        public static AchView AchData = new AchView(); // achievements

        private static readonly Dictionary<int, string> entG = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> entTag = new Dictionary<int, string>();

        private static readonly Dictionary<int, string> entTitle = new Dictionary<int, string>();

        private static readonly HashSet<int> entGlow = new HashSet<int>();

        public static AgendaView AgendaData = new AgendaView(); // the day's agenda

        private static readonly string[] ActTabs = { "Agenda", "Desafios", "Conquistas" };

        /// <summary>
        /// GroupGlyph and GroupColor are parallel, four entries each, so index 0 pairs C with the
        /// first colour and index 3 pairs P with the last.
        /// </summary>
        private static readonly string[] GroupGlyph = { "C", "O", "V", "P" };

        private static readonly Color[] GroupColor =
        {
            new Color(1f, 0.55f, 0.42f), new Color(0.55f, 0.85f, 0.55f),
            new Color(0.55f, 0.75f, 1f), new Color(0.95f, 0.45f, 0.75f),
        };

        /// <summary>
        /// Both smithing lists use keys from SlotNames: this one holds only the weapon slot, and
        /// the next holds five of the other slots, leaving out offhand and mount.
        /// </summary>
        private static readonly string[] SmithSlotsForja = { "weapon" };

        private static readonly string[] SmithSlotsArmaria = { "cape", "head", "chest", "boots", "bag" };

        private static readonly Dictionary<string, int> bmSeen = new Dictionary<string, int>();

        private static readonly string[] ChatTabs = { "Todos", "Local", "Grupo", "Guilda", "Global" };

        private static readonly int[] ChatPickOrder = { 0, 2, 3, 4, 1 };

        private static readonly Color TreasureGold = new Color(1f, 0.82f, 0.3f);
        /// <summary>
        /// The gold shared by WaypointOnCompass, Marker and Dashes.
        /// </summary>
        private static readonly Color WpColor = new Color(1f, 0.78f, 0.25f);

        // A rich-text label style with no padding and no clipping.
        internal static GUIStyle MakeLabel(int size, FontStyle fs, TextAnchor a, Color c, bool serif = false, bool wrap = false)
        {
            // Copying GUI.skin.label means this can only run inside OnGUI, where Unity allows
            // GUI.skin access; each call allocates a new style.
            var st = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = fs, alignment = a, wordWrap = wrap, richText = true,
                clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0),
            };
            st.normal.textColor = c;
            // The serif font is applied only when it is asked for and Art2D.Serif is loaded;
            // otherwise the skin's font stays.
            if (serif && Art2D.Serif) st.font = Art2D.Serif;
            return st;
        }

        // A stat row cell with a fixed-size icon before the text; hovering it shows the tip. Advances sx.
        private void IconStat(ref float sx, float sy, string icon, string text, float w, string tip,
            Color? col = null, Color? iconTint = null)
        {
            // The 26 px icon is offset 2 px down so it sits centred in the 30 px row; the text
            // starts 6 px past the icon and gets the remaining w - 34 px.
            Art2D.DrawFit(new Rect(sx, sy + 2f, 26f, 26f), icon, iconTint);
            Ui.Shadow(new Rect(sx + 32f, sy, w - 34f, 30f), text, sStat, col ?? Ivory);
            // The hover area is the whole w by 30 cell, not just the icon; when cells overlap, the
            // later call's tip replaces the earlier one.
            if (new Rect(sx, sy, w, 30f).Contains(Ui.Mouse)) Ui.Tooltip = tip;
            // Advancing sx by w lets consecutive calls lay stats out left to right: three calls
            // with w 120 starting at sx 10 draw at 10, 130 and 250 and leave sx at 370.
            sx += w;
        }

        // A skill field effect, or the fallback particle burst when the field can't spawn.
        internal static void FieldOrBurst(string name, Vector3 p, float scale, float life, string fallback = "fx_dust")
        {
            // Spawn's boolean result decides the fallback; the burst is lifted 0.4 units above p
            // and plays fx_dust unless the caller names another effect.
            if (!SkillFields.Spawn(name, p, Quaternion.identity, scale, life, true, null))
                Fx.Play(fallback, p + Vector3.up * 0.4f, Quaternion.identity, life, scale, null);
        }

        private class Float
        {
            public Vector3 Pos;
            public string Text;
            public Color Col;
            public float T0;
            public float Scale;
        }

        private class Line
        {
            public string Text;
            public Color Col;
            public float T0;
        }

        private sealed class DownChan
        {
            public int Target;
            public string Kind;
            public float T0;
            public float Dur;
        }

        /// <summary>
        /// One entry of zones describing a drop target: the key and slot it accepts, its DragKind,
        /// its tab and grid layout, its visible rect and its scroll state.
        /// </summary>
        private sealed class DropZone
        {
            public string Key;
            public string Slot;
            public DragKind Kind;
            public int Tab;
            public int Cols;
            public int Count;
            public int Total;
            public bool TabBtn;
            public Rect View;
            public float Step;
            public float Cell;
            public float Scroll;
            public float Max;
            public float Content;
        }

        /// <summary>
        /// Holds the spawned effect, disc and Telegraph for one placed trap, together with its
        /// owner, skill, position and end time.
        /// </summary>
        private sealed class TrapMark
        {
            public int Owner;
            public string SkId;
            public Vector3 Pos;
            public float Until;
            public bool Enemy;
            public GameObject Fx;
            public GameObject Disc;
            public Telegraph Ring;
        }

        private sealed class Turret
        {
            public int Owner;
            public string SkId;
            public GameObject Go;
            public Transform Barrel;
            public Vector3 Pos;
            public float Until;
        }

        private class RtToast
        {
            public string Head;
            public string Title;
            public string Sub;
            public int Grade;
        }

        private sealed class EnchItem
        {
            public string Key;
            public string Slot;
            public ItemStack St;
            public ItemDef D;
            public int Ix = -1;
        }

        private sealed class ChatLine
        {
            public int Ch;
            public string Text;
            public float T0;
            public float H;
            public float HW;
            public bool Player;
            public bool Bump;
        }

        private sealed class Mp
        {
            public string Name;
            public string Tag;
            public string Zone;
            public int Faction;
            public ItemStack Item;
        }

        /// <summary>
        /// The explicit values keep None at 0, so a default DragKind is None.
        /// </summary>
        public enum DragKind
        {
            None = 0,
            Inv = 1,
            Bank = 2,
            Equip = 3,
            Trash = 4,
        }
    }

}
