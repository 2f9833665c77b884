/*
 * Drives three HUD features: digging up treasure, the skin wardrobe panel and map waypoints. Each
 * update, StepTreasure builds or removes the ground X marker, times the local player's held
 * interact key (sending "dig_start" and then "dig"), and loops dig animations for other players
 * that OnTreasureEv records in diggers. The wardrobe keeps its preview state in wardSel, wardYaw,
 * wardZoom and wardGear; DrawSkins pushes that state into the shared stage every frame, and buying
 * or wearing goes through WardrobeAct. Each waypoint is tied to the zone loaded when it was set,
 * so WpActive hides it in other zones; WaypointTick clears it on arrival.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PolygonFantasyKingdom;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------------- treasure maps ----------------
        [HudUpdate] void StepTreasure()
        {
            var m = ActiveTreasure();
            // temporary X marker
            bool show = TreasureHere(m) && m.Spot;
            // The null checks make building and destroying happen only when show changes, so the
            // marker is created once per visit rather than every frame.
            if (show && !treasureX) treasureX = BuildTreasureX(new Vector3(m.X, 0, m.Z));
            if (!show && treasureX) { Destroy(treasureX); treasureX = null; }
            // treasureRingAt holds the time of the next pulse, so a gold ring is spawned about
            // every 1.6 seconds while the marker exists.
            if (treasureX && Time.time >= treasureRingAt)
            {
                treasureRingAt = Time.time + 1.6f;
                Fx.Ring(treasureX.transform.position + Vector3.up * 0.05f, TreasureGold, 1.4f, 0.9f);
            }
            // digging
            var self = Net.I.Self;
            // Digging needs all of these together: standing on the spot, alive, no panel open, not
            // chatting, the current entity not of type 3, and either the test flag or the interact
            // key held with nothing current.
            bool digging = show && !self.Dead && Panel == "" && !Chatting
                && !(CurrentEnt && CurrentEnt.Type == 3)
                && (DigHoldForTest || (Current == null && Keys.ActHeld("interact")));
            if (!digging)
            {
                // let go: the next dig starts from zero
                if (!DigHoldForTest && !Keys.ActHeld("interact")) digSent = false;
                // -1 means no dig is being timed; the checks below test digT0 < 0 and digT0 >= 0
                // against it.
                digT0 = -1;
            }
            else if (!digSent)
            {
                // On the first held frame the start time is recorded and digDustAt is reset to 0,
                // so dust plays at once. For example, with Rules.DigSec of 3 and a hold that
                // starts at t=10, "dig" is sent once on the first frame at or after t=13.
                if (digT0 < 0) { digT0 = Time.time; digDustAt = 0; Net.I.Send("dig_start"); }
                else if (Time.time - digT0 >= Rules.DigSec) { Net.I.Send("dig"); digSent = true; digT0 = -1; }
                // digT0 >= 0 skips the frame on which "dig" was just sent, because that branch
                // sets digT0 back to -1.
                if (digT0 >= 0 && Time.time >= digDustAt && treasureX)   // while digging: dirt flying
                {
                    digDustAt = Time.time + 0.7f;
                    var dp = treasureX.transform.position;
                    // When SkillFields.Spawn returns false, the generic dust effect is played
                    // instead.
                    if (!SkillFields.Spawn("FX_Dust_Small_01", dp, Quaternion.identity, 0.8f, 1.5f)) Fx.Play("fx_dust", dp, Quaternion.identity, 1.2f);
                    Sfx.Play("hit", 0.35f);
                }
            }
            // Leaving the spot clears digSent, so coming back starts a new dig even if the key is
            // still held.
            if (!show) digSent = false;
            // other players digging: loop the gather/dig animation until the time runs out
            if (diggers.Count > 0 && Time.time >= diggersAnimAt)
            {
                diggersAnimAt = Time.time + 1.2f;
                // Expired ids are gathered here and removed after the loop, because a dictionary
                // cannot be changed while it is being enumerated.
                var curDiggers = new List<int>();
                foreach (var kv in diggers)
                {
                    var ev = Game.I.Entities ? Game.I.Entities.Get(kv.Key) : null;
                    // An entry is dropped when its entity can no longer be found or its end time
                    // has passed.
                    if (!ev || Time.time > kv.Value) { curDiggers.Add(kv.Key); continue; }
                    // A "dig" animation is used when the model has one; otherwise "gather" is
                    // used.
                    if (ev.Anim) ev.Anim.Play(ev.Anim.Has("dig") ? "dig" : "gather");
                    if (!SkillFields.Spawn("FX_Dust_Small_01", ev.transform.position + ev.transform.forward * 0.8f, Quaternion.identity, 0.8f, 1.5f)) Fx.Play("fx_dust", ev.transform.position + ev.transform.forward * 0.8f, Quaternion.identity, 1.2f);
                }
                foreach (var id in curDiggers) diggers.Remove(id);
            }
        }

        /// <summary>
        /// Builds the marker under the zone, keeping its world position, and sets it on the ground
        /// just above terrain height. The X is two thin red cubes turned by +45 and -45 degrees,
        /// with a shovel model beside it.
        /// </summary>
        GameObject BuildTreasureX(Vector3 at)
        {
            var go = new GameObject("TesouroX");
            if (Game.I.Zone) go.transform.SetParent(Game.I.Zone.transform, true);
            // The third argument is the player's height plus 6, or 6 when there is no player; the
            // extra 0.03 lifts the marker off the ground surface.
            at.y = ZoneRuntime.GroundY(at.x, at.z, (Game.I.Player ? Game.I.Player.transform.position.y : 0f) + 6f) + 0.03f;
            go.transform.position = at;
            var red = Mats.Lit(new Color(0.85f, 0.12f, 0.08f));   // drawn by hand
            foreach (float a in new[] { 45f, -45f })
            {
                var bar = Mats.Prim(PrimitiveType.Cube, go.transform, Vector3.zero, new Vector3(0.32f, 0.04f, 1.9f), red);
                bar.transform.localPosition = Vector3.up * 0.02f;
                bar.transform.localRotation = Quaternion.Euler(0, a, 0);
            }
            var shovel = Art.Spawn("tmap_shovel", at + new Vector3(1.1f, 0, 0.3f), Quaternion.Euler(8f, 30f, 0), go.transform);
            // The shovel and all its children, inactive ones included, are moved to layer 0.
            if (shovel) foreach (Transform t in shovel.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;
            return go;
        }

        // ---------------- drawing ----------------
        [HudDraw(Order = 40)] void DrawTreasureHint()
        {
            var m = ActiveTreasure();
            // The hint is hidden whenever any panel is open.
            if (!TreasureHere(m) || Panel != "") return;
            float y = Ui.H * 0.64f;
            if (m.Spot)
            {
                string k = Binds.ShortOf("interact");
                Ui.Shadow(new Rect(Ui.W / 2f - 300, y, 600, 30), $"<size=20><b>Segure {k} para cavar</b></size>", Ui.Center, TreasureGold);
                // A negative Dig01 means no dig is running. Otherwise the fill is (width - 4) * f,
                // so f = 0.5 gives 158 px of the 316 px inner bar.
                float f = Dig01;
                if (f >= 0)
                {
                    var bar = new Rect(Ui.W / 2f - 160f, y + 36, 320f, 14f);
                    Ui.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
                    Ui.Fill(new Rect(bar.x + 2, bar.y + 2, (bar.width - 4) * f, bar.height - 4), TreasureGold);
                    Ui.Shadow(new Rect(bar.x, bar.yMax + 2, bar.width, 22f), "<size=14>Cavando…</size>", Ui.Center);
                }
            }
            else if (m.Near)
                Ui.Shadow(new Rect(Ui.W / 2f - 300, y, 600, 30), "<size=18>O tesouro está perto… procure o X no chão.</size>", Ui.Center, TreasureGold);
        }

        [HudEv("treasure")] void OnTreasureEv(Ev e)
        {
            // e.S selects the kind of treasure event; kinds not listed are ignored.
            switch (e.S)
            {
                case "map":
                    Sfx.Play("magic", 0.8f);
                    SetWaypoint(new Vector2(e.X, e.Z), "Tesouro");
                    // Opening the map panel also replaces whatever panel was open.
                    Panel = "map";   // open the big map so the new waypoint is seen
                    break;
                case "dig":
                    // e.A is the digging entity and e.B the dig length in milliseconds, plus 0.3 s
                    // of slack; e.B = 3000 keeps the animation looping for 3.3 s. An id of 0 is
                    // ignored.
                    if (e.A != 0) diggers[e.A] = Time.time + e.B / 1000f + 0.3f;
                    break;
                case "stop":
                    diggers.Remove(e.A);
                    break;
                case "found":
                    // Every remote dig animation stops, since the spot has been dug out.
                    diggers.Clear();
                    digT0 = -1;                // the local client stops the dig bar
                    var gp = new Vector3(e.X, 0, e.Z);
                    gp.y = ZoneRuntime.GroundY(gp.x, gp.z, (Game.I.Player ? Game.I.Player.transform.position.y : 0f) + 6f);
                    var dirt = Mats.Prim(PrimitiveType.Sphere, Game.I.Zone ? Game.I.Zone.transform : null, gp + Vector3.up * 0.05f, new Vector3(1.7f, 0.35f, 1.7f), Mats.Lit(new Color(0.36f, 0.25f, 0.15f)));
                    // The mound is created near the hole, then moved 1.4 to the side and 0.6 back,
                    // and destroyed after 90 seconds.
                    if (dirt) { dirt.transform.position = gp + new Vector3(1.4f, 0.05f, -0.6f); Destroy(dirt, 90f); }
                    // The chest tier is clamped to 1..4 before it indexes ChestOpen and ChestName;
                    // e.B = 7 uses 4 and e.B = 0 uses 1. A null ChestOpen entry falls back to the
                    // named effect.
                    int ix = Mathf.Clamp(e.B, 1, 4);
                    if (!EntFx.Burst(EntFx.ChestOpen[ix] ?? "TreasureGrabWhite", gp + Vector3.up * 0.4f, 1.2f, 0.4f, 1.6f, 4f))
                        Fx.Play("fx_buff", gp, Quaternion.identity, TipStick, 1.5f);
                    if (!SkillFields.Spawn("FX_Dust_Small_01", gp, Quaternion.identity, 1.4f, 2f)) Fx.Play("fx_dust", gp, Quaternion.identity, 1.5f);
                    Sfx.Play("treasure", 0.9f);
                    // Only players within 20 units of the hole get the toast.
                    if (Game.I.Player && Vector3.Distance(Game.I.Player.transform.position, gp) < 20f)
                        Toast("Tesouro desenterrado!", "Baú " + Rules.ChestName[ix] + " — cuidado com os guardiões");
                    break;
                case "drop":
                    // Only a waypoint labelled as the treasure is cleared; a waypoint the player
                    // set by hand stays.
                    if (wpOn && wpLabel == "Tesouro") ClearWaypoint();   // the buried spot is gone
                    break;
            }
        }

        // HUD buttons go through here so "touch mode" (mobile) can drive the whole game.
        public void TouchOpen(string what)
        {
            // Touch input is ignored while dead or placing, and an open chat is closed before
            // another panel is opened.
            if (Net.I.Self.Dead || Placing) return;
            if (Chatting) CloseChat();
            switch (what)
            {
                case "chat": Panel = ""; OpenChat(); break;
                case "guild": OpenGuild(true); break;
                case "skins": Panel = "skins"; wardSel = null; break;   // fresh preview (starts on what's worn)
                case "activities": ShowActivities(actTab); break;
                // Any other name becomes the panel directly, and the selection is reset to -1.
                default: Panel = what; selected = -1; break;
            }
        }

        // ---------------- wardrobe ----------------
        public WardrobeStage Wardrobe => stage;

        /// <summary>
        /// The list is cached under a key built from appearance and faction, and is rebuilt only
        /// when either one changes. A skin is kept only if it matches the body's sex from the
        /// appearance, is allowed for the faction and has art.
        /// </summary>
        List<SkinDef> WardrobeList(SelfState self)
        {
            string key = self.Appearance + "|" + self.Faction;
            if (wardList != null && wardListFor == key) return wardList;
            bool female = PolygonBody.IsFemale(CharacterBuilder.Parse(self.Appearance));
            wardListFor = key;
            // skins without art don't show up
            wardList = GameData.SkinList.Where(d => d.Female == female && GameData.SkinAllowed(d, self.Faction) && PolygonBody.HasSkinArt(d.Id)).ToList();
            return wardList;
        }

        /// <summary>
        /// An empty id names the plain outfit. A known skin uses its Name when that Name is
        /// non-empty; otherwise the raw id is shown.
        /// </summary>
        static string SkinName(string id) => string.IsNullOrEmpty(id) ? "Roupa de Camponês"
            : (GameData.Skin(id) is { Name: { Length: > 0 } n } ? n : id);

        /// <summary>Ids of the skins offered to this character.</summary>
        public List<string> WardrobeItems()
        {
            var self = Net.I.Self;
            var list = new List<string>();
            // A new list is built on each call, so callers may change it without touching the
            // cache.
            foreach (var d in WardrobeList(self)) list.Add(d.Id);
            return list;
        }

        /// <summary>Point the preview at an item. Purely visual: buying/wearing goes through WardrobeAct.</summary>
        public void WardrobeSelect(string id) => wardSel = id ?? "";

        /// <summary>Drag / zoom. <paramref name="zoom"/> is 0 (body) to 1 (face).</summary>
        public void WardrobeView(float yaw, float zoom, bool gear = true)
        {
            wardYaw = yaw;
            // Zoom is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            wardZoom = Mathf.Clamp01(zoom);
            wardGear = gear;
        }

        /// <summary>Wears the highlighted skin, or buys it if it isn't owned yet.</summary>
        public void WardrobeAct()
        {
            var self = Net.I.Self;
            string w = wardSel ?? "";
            // Nothing happens when the highlighted skin is already worn.
            if (w == (self.Skin ?? "")) return;
            // The plain outfit and owned skins are worn at once. Anything else is bought only if
            // it is listed and affordable; otherwise the call does nothing.
            if (w == "" || self.Skins.Contains(w)) { Net.I.Send("skin", w); Sfx.Play("pick", 1f); return; }
            var d = GameData.Skin(w);
            if (d != null && d.Listed && self.Silver >= GameData.SkinPrice(d)) Net.I.Send("skin_buy", w);
        }

        /// <summary>
        /// Draws the rotatable preview, the details and action for the highlighted skin on the
        /// left, and the tabbed, scrollable grid of skins on the right.
        /// </summary>
        void DrawSkins(Rect b)
        {
            const float GAP = 20f;
            var self = Net.I.Self;
            var list = WardrobeList(self);
            string cur = self.Skin ?? "";
            // A null selection marks a freshly opened panel, so the preview starts on the outfit
            // being worn.
            if (wardSel == null) wardSel = cur;
            // The stage is created once and then refreshed each draw with the current preview
            // state.
            if (!stage) stage = WardrobeStage.Create();
            stage.Skin = wardSel; stage.Yaw = wardYaw; stage.Zoom = wardZoom; stage.Gear = wardGear;

            // -------- inbuilt preview of the character, rotatable --------
            var ev = Event.current;
            var view = new Rect(b.x, b.y, 430, 516);                  // aspect of the stage viewport
            Ui.Fill(view, new Color(0.05f, 0.07f, 0.10f, 1f));
            if (stage.View && stage.View.IsCreated()) GUI.DrawTexture(view, stage.View, ScaleMode.StretchToFill, false);
            Ui.Frame(view, new Color(1f, 1f, 1f, 0.16f), 2f);
            // A drag starts only below the top 46 px, where the buttons are, so clicking a button
            // does not rotate the model.
            if (ev.type == EventType.MouseDown && view.Contains(ev.mousePosition) && ev.mousePosition.y > view.y + 46f) wardDrag = true;
            // rawType is checked so that a release outside the view, or one already used by
            // another control, still ends the drag.
            if (ev.rawType == EventType.MouseUp) wardDrag = false;
            // Each pixel of horizontal drag turns the yaw by 0.7, the opposite way to the mouse
            // movement.
            if (wardDrag && ev.type == EventType.MouseDrag) { wardYaw -= ev.delta.x * 0.7f; ev.Use(); }
            // Each scroll step changes zoom by delta.y * 0.05, clamped to 0..1.
            if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition)) { wardZoom = Mathf.Clamp01(wardZoom - ev.delta.y * 0.05f); ev.Use(); }
            // The two buttons snap zoom to 0 or 1, and each is highlighted according to which half
            // of the range zoom is in.
            if (Ui.Button(new Rect(view.x + 8f, view.y + 8f, 92f, 34f), "<size=15>Corpo</size>", wardZoom < 0.5f)) wardZoom = 0f;
            if (Ui.Button(new Rect(view.x + 104f, view.y + 8f, 92f, 34f), "<size=15>Rosto</size>", wardZoom >= 0.5f)) wardZoom = 1f;
            if (Ui.Button(new Rect(view.xMax - 178f, view.y + 8f, 170f, 34f), "<size=15>Arma e capa: " + (wardGear ? "sim" : "não") + "</size>", false)) wardGear = !wardGear;
            Ui.Shadow(new Rect(view.x, view.yMax - 28f, view.width, 22f), "<size=13>arraste para girar  •  roda do mouse aproxima</size>", Ui.Center, new Color(1, 1, 1, 0.55f));

            // -------- the highlighted skin (or the plain outfit) and its action --------
            var sel = GameData.Skin(wardSel);
            // The plain outfit counts as always owned.
            bool got = wardSel == "" || self.Skins.Contains(wardSel);
            bool wearing = wardSel == cur;
            float fy = view.yMax + 10f;
            Ui.Label(new Rect(b.x, fy, 430, 32), "<b>" + SkinName(wardSel) + "</b>", Ui.H2);
            string info = wardSel == "" ? "A roupa de sempre do seu personagem."
                : sel == null ? "Roupa fora da lista do jogo."
                : "Coleção " + sel.Pack + (sel.Faction != 0 ? "  •  exclusiva de " + Fac.Name(sel.Faction) : "");
            // The notes are checked in order: a head-covering skin first, then one whose hat is
            // fused, then the general note.
            string note = sel != null && sel.CoversHead ? "Cobre a cabeça: o cabelo fica guardado por baixo."
                : sel != null && PolygonBody.SkinFused(sel.Id) ? "<color=#ffb070>O chapéu deste traje ainda não aparece no jogo.</color>" : wardSel == "" ? "As outras roupas são skins: mudam a aparência, não os atributos." : "Skin: muda a aparência, não os atributos.";
            Ui.Label(new Rect(b.x, fy + 32f, 430, 24), "<size=15><color=#cccccc>" + info + "</color></size>", Ui.Body);
            Ui.Label(new Rect(b.x, fy + 56f, 430, 44), "<size=14><color=#aaaaaa>" + note + "</color></size>", Ui.Body);
            var act = new Rect(b.x, b.yMax - 58f, 430, 54);
            // The action area shows one of four states: worn (with a remove button unless this is
            // the plain outfit), owned, listed for sale, or unavailable.
            if (wearing)
            {
                Ui.Label(wardSel == "" ? act : new Rect(act.x, act.y, 200f, act.height), "<color=#9be29b>✔ Vestindo agora</color>", Ui.Center);
                if (wardSel != "" && Ui.Button(new Rect(act.x + 210f, act.y, 220f, act.height), "Tirar a skin", false))
                { Net.I.Send("skin", ""); wardSel = ""; Sfx.Play("pick", 1f); }
            }
            else if (got) { if (Ui.Button(act, "<size=22>Vestir</size>", true)) WardrobeAct(); }
            else if (sel != null && sel.Listed) { int price = GameData.SkinPrice(sel); bool can = self.Silver >= price;
                if (Ui.Button(act, "<size=20>Comprar e vestir — <color=#" + (can ? "f2c75c" : "ff8070") + ">" + Num(price) + " prata</color></size>", false, can)) WardrobeAct();
                // The shortfall is price minus silver; a price of 500 with 320 silver shows 180.
                if (!can) Ui.Label(new Rect(act.x, act.y - 26f, act.width, 22f), "<size=13><color=#ff8070>Faltam " + Num(price - self.Silver) + " de prata.</color></size>", Ui.Center); }
            else Ui.Label(act, "<color=#ff9080>Indisponível</color>", Ui.Center);

            // -------- the grid of clothes and the tabs --------
            float gx = b.x + view.width + GAP, gw = b.width - view.width - GAP;
            int mine = list.Count(d => self.Skins.Contains(d.Id));
            if (Ui.Button(new Rect(gx, b.y, 190, TreeGap), "<size=16>Todas (" + list.Count + ")</size>", wardTab == 0)) { wardTab = 0; wardScroll = Vector2.zero; }
            if (Ui.Button(new Rect(gx + 198f, b.y, 190, TreeGap), "<size=16>Minhas (" + mine + ")</size>", wardTab == 1)) { wardTab = 1; wardScroll = Vector2.zero; }
            Ui.Label(new Rect(gx + gw - 330f, b.y, 330, TreeGap), "Prata: <color=#f2c75c><b>" + Num(self.Silver) + "</b></color>", Ui.Right);
            // The plain outfit "" is always the first cell on both tabs.
            var items = new List<string> { "" }; foreach (var d in list) if (wardTab == 0 || self.Skins.Contains(d.Id)) items.Add(d.Id);
            var grid = new Rect(gx, b.y + ChatRowH, gw, b.height - ChatRowH);
            // Rows use ceiling division over 5 columns, so 11 items give 3 rows and 723 px of
            // content, but never less than the grid height.
            int rows = (items.Count + 5 - 1) / 5;
            wardScroll = GUI.BeginScrollView(grid, wardScroll, new Rect(0, 0, gw - 24f, Mathf.Max(grid.height, rows * 241f)));
            for (int i = 0; i < items.Count; i++)
            {
                string id = items[i];
                // Cells sit every 159 px across and 241 px down; item 7 lands in column 2, row 1,
                // at (318, 241).
                var cell = new Rect(i % 5 * 159f, i / 5 * 241f, 150f, 232f);
                // Cells more than 10 px outside the scrolled window are skipped, so thumbnails are
                // only requested for rows that can be seen.
                if (cell.yMax < wardScroll.y - 10f || cell.y > wardScroll.y + grid.height + 10f) continue;   // only the visible rows
                var d = GameData.Skin(id);
                bool mineI = id == "" || self.Skins.Contains(id), wornI = id == cur, selI = id == wardSel;
                // Skins that are not owned are drawn on a tinted panel and a greyed thumbnail.
                Art2D.Panel(cell, "hud_panel_soft", 14, mineI ? (Color?)null : new Color(1, 1, 1, 0.82f));
                // preview of the skin
                var img = new Rect(cell.x + 3f, cell.y + 3f, 144f, 188f);
                var thumb = stage.Thumb(id);
                if (thumb)
                {
                    var cc = GUI.color; if (!mineI) GUI.color = new Color(.78f, .78f, .82f, 1f);
                    GUI.DrawTexture(img, thumb, ScaleMode.ScaleAndCrop, false); GUI.color = cc;
                }
                else { Ui.Fill(img, new Color(0.05f, 0.07f, 0.10f, 1f)); Ui.Label(img, "<color=#666666>...</color>", Ui.Center); }
                if (wornI) { Ui.Fill(new Rect(img.x, img.y, img.width, ChatX), new Color(0, 0, 0, .62f)); Ui.Label(new Rect(img.x, img.y, img.width, ChatX), "<size=13><color=#f2c75c><b>VESTINDO</b></color></size>", Ui.Center); }
                else if (mineI && id != "") { Ui.Fill(new Rect(img.x, img.y, 30, ChatX), new Color(0, 0, 0, .62f)); Ui.Label(new Rect(img.x, img.y, 30, ChatX), "<size=14><color=#9be29b>✔</color></size>", Ui.Center); }
                if (!mineI && d != null) { Ui.Fill(new Rect(img.x, img.yMax - ChatX, img.width, ChatX), new Color(0, 0, 0, .62f)); Ui.Label(new Rect(img.x, img.yMax - ChatX, img.width, ChatX), "<size=13><color=#" + (self.Silver >= GameData.SkinPrice(d) ? "f2c75c" : "ff8070") + ">" + Num(GameData.SkinPrice(d)) + " prata</color></size>", Ui.Center); }
                Ui.Label(new Rect(cell.x + 4f, cell.y + 191f, 142f, 39f), "<size=14>" + SkinName(id) + "</size>", Ui.Center);
                if (selI) Ui.Frame(cell, Color.white, 3f);
                else if (wornI) Ui.Frame(cell, Ui.Gold, 2f);
                // An invisible button over the whole cell selects it; the sound plays only when
                // the selection changes.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) { if (wardSel != id) Sfx.Play("pick", 0.5f); wardSel = id; }
            }
            GUI.EndScrollView();
            if (wardTab == 1 && mine == 0) Ui.Label(new Rect(gx + 170f, b.y + 120f, gw - 190f, 60f), "<color=#bbbbbb>Você ainda não comprou nenhuma skin. Veja todas na aba ao lado.</color>", Ui.Body);
        }

        // ----------------------- waypoint -----------------------
        public void SetWaypoint(Vector2 p, string label)
        {
            wpOn = true;
            // The zone is stored so that the waypoint is shown only while that same zone is
            // loaded.
            wpZone = Game.I.LoadedZone ?? "";
            wp = p;
            wpLabel = string.IsNullOrEmpty(label) ? "Destino" : label;
            Sfx.Play("pick", 0.6f);
        }

        /// <summary>
        /// Only the flag is cleared; the position and label are kept.
        /// </summary>
        void ClearWaypoint() => wpOn = false;

        public bool WaypointAt(out Vector2 p)
        {
            // p is always filled from wp, even when the waypoint is inactive.
            p = wp;
            return WpActive;
        }

        public void AskTrashForTest(int ix, int qty)
        {
            // A negative index cancels the prompt, and the quantity is at least 1.
            if (ix < 0) { trashIx = -1; return; }
            AskTrash(ix);
            trashQty = Mathf.Max(1, qty);
        }

        public void SelectForTest(int ix) => selected = ix;

        public void SelectMasteryForTest(string fam) => masterySel = fam;

        /// <summary>
        /// The waypoint also needs a loaded zone, so it stays hidden while no zone is present.
        /// </summary>
        bool WpActive => wpOn && Game.I.Zone && wpZone == (Game.I.LoadedZone ?? "");

        Vector2 PlayerXZ(PlayerController pc) => new Vector2(pc.transform.position.x, pc.transform.position.z);

        void WaypointTick(PlayerController pc)
        {
            if (!WpActive || !pc) return;
            // Arrival means coming within 8 units on the ground plane; the message adds the label
            // unless it is the default one.
            if (Vector2.Distance(PlayerXZ(pc), wp) < 8f)
            {
                wpOn = false;
                Message("Você chegou ao destino" + (wpLabel != "Destino" ? ": " + wpLabel : "") + ".");
                Sfx.Play("pick", 0.8f);
            }
        }

        void WaypointOnBigMap(Rect area, Vector2 center, float span, PlayerController pc)
        {
            var ev = Event.current;
            // The give-up button is drawn first so that it takes its own click.
            TreasureOnMap(area, center, span, true);
            if (ev.type == EventType.MouseDown && area.Contains(ev.mousePosition))
            {
                if (ev.button == 0)
                {
                    var pos = ev.mousePosition;
                    // Turns the click into world coordinates. The offset from the area's center,
                    // as a fraction of the area's size, is scaled by span; y is flipped because
                    // GUI y grows downward. On a 400 px area with span 200, a click 100 px right
                    // of center gives center.x + 50.
                    var world = new Vector2(center.x + (pos.x - area.center.x) / area.width * span,
                                             center.y - (pos.y - area.center.y) / area.height * span);
                    SetWaypoint(world, "Destino");
                    ev.Use();
                }
                else if (ev.button == 1 && wpOn) { ClearWaypoint(); ev.Use(); }
            }
            // Dvl is the inverse mapping, turning world positions back into screen points inside
            // the area.
            Vector2 Dvl(Vector2 w) => new Vector2(area.center.x + (w.x - center.x) / span * area.width,
                                                   area.center.y - (w.y - center.y) / span * area.height);
            // The dashes stay inside the map square.
            bool InSquare(Vector2 p) => area.Contains(p);
            if (WpActive)
            {
                Vector2 d = Dvl(wp);
                // Dashes run from the player to the waypoint, and only those inside the map square
                // are drawn.
                if (pc) Dashes(Dvl(PlayerXZ(pc)), d, 7f, 5f, p => InSquare(p));
                if (area.Contains(d)) Marker(d, 26f);
                if (pc)
                {
                    string tag = $"<size=14><b>{wpLabel}</b>  •  {(int)Vector2.Distance(PlayerXZ(pc), wp)} m</size>";
                    float w = Ui.Center.CalcSize(new GUIContent(tag)).x + 16f;
                    // The tag is kept inside the area horizontally and sits 46 px above the
                    // marker, but never above the area's top.
                    var tipR = new Rect(Mathf.Clamp(d.x - w / 2f, area.x + 2, area.xMax - w - 2), Mathf.Max(area.y + 2, d.y - 46f), w, ChatX);
                    Ui.Fill(tipR, new Color(0.03f, 0.03f, 0.05f, 0.88f));
                    Ui.Frame(tipR, WpColor, 1f);
                    Ui.Shadow(tipR, tag, Ui.Center, WpColor);
                }
            }
            Ui.Shadow(new Rect(area.x, area.yMax - ChatX, area.width - 8f, 20f),
                $"<size=13>Clique no mapa para marcar um destino{(wpOn ? "  •  botão direito apaga" : "")}</size>",
                new GUIStyle(Ui.Center) { alignment = TextAnchor.MiddleRight },
                new Color(1f, 0.92f, 0.7f));
        }

        void WaypointOnMiniMap(Rect area, Vector2 center, float span, PlayerController pc)
        {
            // Unlike the big map, the minimap takes no clicks; it only draws.
            TreasureOnMap(area, center, span, false);
            if (!WpActive || !pc) return;
            Vector2 d = new Vector2(area.center.x + (wp.x - center.x) / span * area.width,
                                     area.center.y - (wp.y - center.y) / span * area.height);
            // The marker uses a 10 px octagon margin and the dashes use 8 px, so a marker near the
            // edge is treated as outside.
            bool insideD = InOctagon(area, d.x, d.y, 10f);
            Vector2 last = area.center;
            // last records the final dash point still inside the octagon, which is where the edge
            // arrow is drawn.
            Dashes(area.center, d, 6f, 5f, p => { bool ok = InOctagon(area, p.x, p.y, 8f); if (ok) last = p; return ok; });
            if (insideD)
                Marker(d, 20f);
            else
            {
                Vector2 v = (d - area.center).normalized;
                // Atan2(v.x, -v.y) gives 0 degrees when the waypoint is straight up on screen and
                // grows clockwise, pivoting on last.
                var rot = Rotate(Mathf.Atan2(v.x, -v.y) * Mathf.Rad2Deg, last);
                // Three stacked fills, 14, 8 and 3 px wide, narrow upward to form the arrow before
                // GUI.matrix is set back.
                Ui.Fill(new Rect(last.x - 7, last.y - 2, 14, 4), WpColor);
                Ui.Fill(new Rect(last.x - 4, last.y - 6, 8, 4), WpColor);
                Ui.Fill(new Rect(last.x - 1.5f, last.y - 9, 3, 3), WpColor);
                GUI.matrix = rot;
            }
            // The distance is shown in whole units, truncated toward zero.
            Ui.Shadow(new Rect(area.x, area.yMax - 40f, area.width, 18f),
                $"<size=13><b>◆ {(int)Vector2.Distance(PlayerXZ(pc), wp)} m</b></size>", Ui.Center, WpColor);
        }
    }
}
