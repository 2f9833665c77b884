/*
 * Draws the fishing and hunting parts of the HUD: minimap dots for schools, fishing marks and
 * prey, the trail arrow and countdown, and a two-column panel with mastery, rod, bait, kits and
 * catch diaries. It also holds the skill-picker text and box helpers, and a handler that leaps the
 * player to a point sent by the server. Drawing methods that change GUI.matrix take a value from
 * ScaleAround or Rotate and assign it back to GUI.matrix when done. Picks work in three steps:
 * SendPick records the wanted family and pick string, StepPicks polls until the server's pick
 * matches and then starts a flash, and PickBox fades that flash out.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Tides {
  public sealed partial class Hud : MonoBehaviour {
    /// Minimap dots for fishing and hunting: schools, fishing spots and prey (not in cities).
    private void DrawPescaMini(PlayerController pc) {
      // Leaves before ScaleAround is called, so on this path GUI.matrix is never touched. It also
      // skips cities and the case where no zone or entity registry exists yet.
      var z = Game.I.Zone; if (!z || z.Def.Kind == "city" || !Game.I.Entities) return;
      // The value ScaleAround returns is put back into GUI.matrix at the end, so the minimap scale
      // only applies to these dots.
      var vg = ScaleAround(UiPrefs.Map, new Vector2(Ui.W, 0f));
      // The 250×250 box sits in the top-right corner, 32 px from the right edge. All dots are
      // placed relative to the player's XZ position, using the current span setting.
      float span = UiPrefs.MiniSpan; var box = new Rect(Ui.W - 282f, 32f, 250f, 250f);
      var me = new Vector2(pc.transform.position.x, pc.transform.position.z);
      // Schools from the zone definition are drawn first, so live markers are drawn on top of
      // them.
      foreach (var s in z.Def.Schools) MiniDot(box, new Vector2(s.X, s.Z), me, span, new Color(0.45f, 0.75f, 0.95f, 0.55f), 7f, true);
      foreach (var ev in Game.I.Entities.Views.Values) {
        if (!ev) continue;
        var p = new Vector2(ev.transform.position.x, ev.transform.position.z);
        if (ev.Type == 7) {
          var mk = ev.GetComponent<PescaMark>(); if (!mk) continue;
          // A school mark is only drawn while its Hp is above zero. Other marks use bright orange
          // at size 9 when State is 0, and a dimmer, smaller dot otherwise.
          if (mk.School) { if (ev.Hp > 0) MiniDot(box, p, me, span, new Color(0.55f, 0.92f, 1f), 9); }
          else MiniDot(box, p, me, span, mk.State == 0 ? new Color(1f, 0.75f, 0.3f) : new Color(0.6f, 0.5f, 0.35f), mk.State == 0 ? 9 : 6, mk.State != 0);
        } else if (ev.Type == 1 && ev.State != 4 && ev.Mob != null && ev.Mob.Prey != "")
          MiniDot(box, p, me, span, Ui.Gold, 14f);
      }
      GUI.matrix = vg;
    }

    /// Trail / hunt HUD: direction arrow, prey marker + countdown, step counter.
    private void DrawTrailHud(PlayerController pc, SelfState self, float now) {
      // The panel drops to 196 px from the top while a war is active, so it does not overlap the
      // higher HUD.
      var tr = self.Trail; float cx = Ui.W / 2f;
      float hudTop = Net.I.War.Active ? 196f : 112f;
      // The note can show for up to 4 seconds after trailNoteT0 even if no trail is active,
      // because it is drawn before the early return.
      if (now - trailNoteT0 < 4f && trailNote != "")  // the get-ready beat
        Ui.Shadow(new Rect(0, hudTop + 86f, Ui.W, 34f), $"<size=24><b>{trailNote}</b></size>", Ui.Center, Ui.Gold);
      if (tr == null || !tr.On) return;
      var box = new Rect(cx - 215f, hudTop, 430f, 74f);
      Art2D.Panel(box, "hud_panel_soft", 16);
      // An unknown or null prey key falls back to the generic "Presa" label.
      string pname = GameData.Mobs.TryGetValue(tr.Prey ?? "", out var md) ? md.Name : "Presa";
      // Time left is the server's Left minus the seconds since trailAt, clamped at zero. For
      // example, Left 90 with 10 s elapsed gives 80, shown as 01:20.
      float left = Mathf.Max(0f, tr.Left - (now - trailAt));
      Ui.Label(new Rect(box.x + 86f, box.y + 6f, box.width - 96f, 26f),
        $"<b>{(tr.Hunt ? "Caçada" : "Rastro")}: {pname} T{tr.Tier}</b>", new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip });
      var pivot = new Vector2(box.x + 44f, box.y + 37f);

      // dark square behind the arrow so it stays visible over bright skies
      Ui.Fill(new Rect(pivot.x - 30f, pivot.y - 30f, 60f, 60f), new Color(0, 0, 0, 0.35f));
      // ang of -1 means no direction is known; in that case the arrow is replaced with a "?".
      string txt; float ang = -1f; bool sheet = false;
      if (tr.PreyUp) {
        var p = new Vector2(tr.PreyX, tr.PreyZ);
        // The live view of the prey, if one exists and is not in State 4, replaces the stored
        // PreyX/PreyZ, so the arrow follows the moving animal.
        foreach (var v0 in Game.I.Entities.Views.Values) if (v0 && v0.Type == 1 && v0.Key == tr.Prey && v0.State != 4) { p = new Vector2(v0.transform.position.x, v0.transform.position.z); break; }
        var d = p - new Vector2(pc.transform.position.x, pc.transform.position.z);
        // Atan2(x, z) measures the angle from +Z toward +X, so prey straight along +Z is 0° and
        // prey along +X is 90°.
        ang = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        txt = $"<color=#ffd666><b>Presa à vista</b></color>  •  {(int)d.magnitude} m  •  some em {Ui.Mmss(left)}";
      } else if (tr.Step == 0) {
        // At step 0 no direction has been given yet, so only the prompt to examine the first
        // footprint is shown.
        txt = $"Pegada 1/{tr.Steps}: examine (segure {Binds.ShortOf("interact")})  •  {Ui.Mmss(left)}";
      } else {
        ang = tr.Dir; sheet = true;
        txt = $"Rastro {tr.Step}/{tr.Steps}  •  {(tr.Far == 2 ? "longe" : "perto")} ({Rules.Compass8(tr.Dir)})  •  {Ui.Mmss(left)}";
      }
      Ui.Label(new Rect(box.x + 86f, box.y + 36f, box.width - 96f, 26f), $"<size=16>{txt}</size>",
        new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip });

      // Atan2 can return angles below -0.5, so PreyUp is tested separately to keep the arrow for
      // prey at negative bearings.
      if (ang >= -0.5f || tr.PreyUp) {
        // DeltaAngle turns the world bearing into an angle relative to where the player is facing,
        // in -180..180. A value of 0 draws the arrow straight up.
        float rel = Mathf.DeltaAngle(pc.Yaw, ang);
        var col = tr.PreyUp ? Ui.Gold : new Color(1f, 0.75f, 0.3f);
        // Each tick is drawn under its own rotation, and the Rotate result is assigned back to
        // GUI.matrix after each one.
        if (sheet) {      // faint ticks at half the hint slack on each side of the arrow
          float near = Rules.TrailHintSlack / 2f;
          foreach (var sgn in new[] { -near, near }) {
            var vgL = Rotate(rel + sgn, pivot);
            Ui.Fill(new Rect(pivot.x - 1f, pivot.y - 27f, 2f, 20f), new Color(col.r, col.g, col.b, 0.45f));
            GUI.matrix = vgL;
          }
        }
        var vg = Rotate(rel, pivot);
        // The shaft plus three bars of width 18, 12 and 6, stacked toward negative y, form an
        // arrowhead that points up before rotation.
        Ui.Fill(new Rect(pivot.x - 3f, pivot.y - 14f, 6f, 30f), col);
        Ui.Fill(new Rect(pivot.x - 9f, pivot.y - 16f, 18f, 5f), col);
        Ui.Fill(new Rect(pivot.x - 6f, pivot.y - 21f, 12f, 5f), col);
        Ui.Fill(new Rect(pivot.x - 3f, pivot.y - 26f, 6f, 5f), col);
        GUI.matrix = vg;
      } else Ui.Label(new Rect(pivot.x - 30f, pivot.y - 30f, 60f, 60f), "<size=30>?</size>", Ui.Center);
    }

    // ============================================================
    // FISHING + HUNTING PANEL
    // ============================================================
    [HudPanel("pesca", "Pesca e Caça")]
    private void DrawPescaPanel(Rect b) {
      var s = Net.I.Self;
      LineStyles();
      // The two columns share the width minus a 30 px gap. For example, a 930 px panel gives two
      // 450 px columns.
      float colW = (b.width - 30f) / 2f;  // two diary columns, one row
      var L = new Rect(b.x, b.y, colW, b.height);
      float y = L.y;
      var m = MasteryEntryOf(s, "g_fish");
      Ui.Label(new Rect(L.x, y, colW, 30f), $"<b>Pesca</b>   <size=15><color=#aab4c4>peixe até T{Rules.MaxGatherTier(m.Lv)}</color></size>", Ui.H2);
      y += 34f;
      Ui.Bar(new Rect(L.x, y, colW, 20f), MasteryPct(m), Ui.Blue * 0.8f, $"<size=12>Maestria {m.Lv}  •  {MasteryXp(m)}</size>");
      y += 28f;
      // equipped rod
      int ri = GameData.BestRod(s.Inv); var rod = ri >= 0 ? GameData.Item(s.Inv[ri].Id) : null;
      Ui.Label(new Rect(L.x, y, colW, 44f), rod != null
        ? $"Vara: <b>{rod.Name}</b>  <size=14>(durabilidade {s.Inv[ri].D}%)</size>\n<size=14><color=#aab4c4>Mire a água a 4–18 m e aperte {Binds.ShortOf("interact")}. Nos cardumes o peixe morde na metade do tempo.</color></size>"
        : "<color=#ff9a7a>Sem vara.</color> <size=15>Fabrique uma Vara de Pesca na Serraria (8 tábuas + 4 tecidos do tier).</size>", Ui.Body);
      y += 50f;
      // bait mode + quick bait making
      int mode = PlayerPrefs.GetInt(BaitPref, 0);
      int baitC = CountInv(s, "bait_common"), baitS = CountInv(s, "bait_special");
      string[] modes = { "Isca: automática", "Sem isca", $"Simples ({baitC})", $"Fina ({baitS})" };
      for (int i = 0; i < 4; i++)
        if (Ui.Button(new Rect(L.x + i * (colW / 4f), y, colW / 4f - 6f, 40f), $"<size=15>{modes[i]}</size>", mode == i, true)) { PlayerPrefs.SetInt(BaitPref, i); Sfx.Play("pick", 0.5f); }
      y += 48f;
      Ui.Label(new Rect(L.x, y, colW, 22f), "<size=13><color=#aab4c4>Isca Simples: 1 minhoca → 5 (−30% de espera). Isca Fina: 2 minhocas + 1 alga → 5 (−50% e +25% de raro). Na Cozinha.</color></size>", lineSmall);
      y += 26f;
      // fish diary, left column (many rows: scroll)
      int caught = 0; foreach (var f in GameData.Fish) if (s.FishLog.Contains(f.Id)) caught++;
      Ui.Label(new Rect(L.x, y, colW, 28f), $"<b>Diário de Pesca</b>   <size=15>{caught} / {GameData.Fish.Length} espécies</size>", Ui.H2);
      y += 32f;
      var flist = new Rect(0, 0, colW - 22f, GameData.Fish.Length * 56f);
      // The scroll content is 56 px per species; each row is 52 px high, leaving a 4 px gap.
      pescaScroll = GUI.BeginScrollView(new Rect(L.x, y, colW, L.yMax - y), pescaScroll, flist);
      for (int i = 0; i < GameData.Fish.Length; i++) {
        var f = GameData.Fish[i]; bool got = s.FishLog.Contains(f.Id);
        float ry = i * 56f;
        Ui.Fill(new Rect(0, ry, flist.width, 52f), new Color(1, 1, 1, i % 2 == 0 ? 0.04f : 0.02f));
        var td = GameData.Item(f.Id);
        // Undiscovered fish are drawn at 35% alpha. GUI.color is restored right after the slot so
        // the labels keep full colour.
        var fvg = GUI.color; if (!got) GUI.color = new Color(1, 1, 1, 0.35f);
        Ui.ItemSlot(new Rect(4, ry + 3, 46, 46), new ItemStack(f.Id));
        GUI.color = fvg;
        // The tier is clamped to 1..6 before indexing TierColor, and rare fish use gold instead.
        Ui.Label(new Rect(60, ry + 2, flist.width - 56f - 90f, 26f), got ? $"<color=#{ColorUtility.ToHtmlStringRGB(f.Rare ? Ui.Gold : Ui.TierColor[Mathf.Clamp(f.Tier, 1, 6)])}><b>{td.Name}</b></color>" : "<color=#7f8794>???</color>", lineBody);
        Ui.Label(new Rect(60, ry + 28, flist.width - 56f - 10f, 22f), $"<size=13><color=#aab4c4>{(f.Rare ? "Raro" : "T" + f.Tier)}  •  {f.Where}</color></size>", lineSmall);
        Ui.Label(new Rect(flist.width - 90f, ry + 2, 84f, 26f), got ? "<color=#70e080>pescado</color>" : "<color=#7f8794>—</color>", Ui.Right);
      }
      GUI.EndScrollView();

      // RIGHT column: hunting (mastery + kits + prey diary)
      var R = new Rect(b.x + colW + 30f, b.y, colW, b.height);
      y = R.y;
      var hm = MasteryEntryOf(s, "g_track");
      Ui.Label(new Rect(R.x, y, colW, 30f),
        $"<b>Rastreamento</b>   <size=15><color=#aab4c4>kits até T{Mathf.Min(4, Rules.TrackMaxTier(hm.Lv))}</color></size>", Ui.H2);
      y += 34f;
      Ui.Bar(new Rect(R.x, y, colW, 20f), MasteryPct(hm), Ui.Blue * 0.8f, $"<size=12>Maestria {hm.Lv}  •  {MasteryXp(hm)}</size>");
      y += 28f;
      var zH = Game.I.Zone ? Game.I.Zone.Def : null;
      // With no zone, zH is null, so fam is null. The status line and every kit button then fall
      // into the "not available" branches.
      int trT = GameData.TrackTier(zH); var fam = zH != null ? GameData.FamilyOf(zH.Biome) : null;
      var tr = s.Trail;
      // The shown footprint is Step+1 capped at Steps, so the last step never reads past the
      // total.
      Ui.Label(new Rect(R.x, y, colW, 44f), tr != null && tr.On
        ? $"<color=#ffd666>Trilha ativa:</color> {(GameData.Mobs.TryGetValue(tr.Prey ?? "", out var mdd) ? mdd.Name : "presa")} T{tr.Tier} — pegada {Mathf.Min(tr.Step + 1, tr.Steps)}/{tr.Steps}{(tr.PreyUp ? " (presa à vista)" : "")}"
        : (trT <= 0 || fam == null ? "<size=15><color=#aab4c4>O Kit de Rastreio só funciona em mapa aberto (fora da cidade e das masmorras).</color></size>"
          : $"Neste mapa (T{trT}): rastros de <b>{fam.RareName}</b>.\n<size=14><color=#aab4c4>Use um kit: siga as pegadas (segure {Binds.ShortOf("interact")} para examinar) até a presa.</color></size>"), Ui.Body);
      y += 50f;
      bool anyKit = false;
      // Kits stop listing once y passes 250 px below the panel top, which keeps room for the prey
      // diary below.
      for (int i = 0; i < s.Inv.Count && y < L.y + 250f; i++) {
        var d = GameData.Item(s.Inv[i].Id);
        if (d == null || d.Kind != "trackkit") continue;
        anyKit = true;
        // A kit is usable only when the map tier and the tracking mastery both reach the kit's
        // tier, the map has a prey family, and no trail is running.
        bool can = trT >= d.Tier && fam != null && (tr == null || !tr.On)
          && Rules.TrackMaxTier(hm.Lv) >= d.Tier;
        Ui.ItemSlot(new Rect(R.x, y, 42, 42), s.Inv[i]);
        if (Ui.Button(new Rect(R.x + 50, y, colW - 50f, 42f), $"<size=16>Usar {d.Name}  (x{s.Inv[i].N})</size>", false, can)) {
          // Sends the inventory index, not the item id, and closes the panel.
          Net.I.Send("use", a: i); Panel = ""; Sfx.Play("pick", 1f);
        }
        // The tooltip checks map tier first. If mastery would allow the kit, the only remaining
        // reason shown is an active trail.
        if (!can && new Rect(R.x + 50, y, colW - 50f, 42f).Contains(Ui.Mouse))
          Ui.Tooltip = trT < d.Tier ? $"Este kit é T{d.Tier}: precisa de um mapa aberto T{d.Tier} ou maior." : (Rules.TrackMaxTier(hm.Lv) >= d.Tier ? "Você já está seguindo uma trilha." : $"Exige maestria de Rastreio {Rules.TrackMastery(d.Tier)}.");
        y += 46f;
      }
      if (!anyKit) { Ui.Label(new Rect(R.x, y, colW, 44f), "<size=15><color=#aab4c4>Nenhum kit no inventário. O Curtume fabrica 3 Kits de Rastreio com 4 couros + 2 barras do tier.</color></size>", Ui.Body); y += 48f; }
      // prey diary: for each family T2/T3/T4 + the rare
      int total = 0, seen = 0;
      // Each family counts three normal tiers (2 to 4) and one rare at tier 4, so 5 families give
      // a total of 20.
      foreach (var fm in GameData.PreyFamilies) { for (int t = 2; t <= 4; t++) { total++; if (s.PreyLog.Contains(GameData.PreyId(fm, t, false))) seen++; } for (int t = 4; t <= 4; t++) { total++; if (s.PreyLog.Contains(GameData.PreyId(fm, t, true))) seen++; } }
      Ui.Label(new Rect(R.x, y, colW, 28f), $"<b>Diário de Caça</b>   <size=15>{seen} / {total} presas</size>", Ui.H2);
      y += 32f;
      var clist = new Rect(0, 0, colW - 22f, GameData.PreyFamilies.Length * 62f);
      cacaScroll = GUI.BeginScrollView(new Rect(R.x, y, colW, R.yMax - y), cacaScroll, clist);
      for (int i = 0; i < GameData.PreyFamilies.Length; i++) {
        var fm = GameData.PreyFamilies[i];
        float ry = i * 62f;
        Ui.Fill(new Rect(0, ry, clist.width, 58f), new Color(1, 1, 1, i % 2 == 0 ? 0.04f : 0.02f));
        string tiers = ""; bool any = false;
        for (int t = 2; t <= 4; t++) { bool got = s.PreyLog.Contains(GameData.PreyId(fm, t, false)); any |= got; tiers += $"{(got ? "<color=#70e080>" : "<color=#59606c>")}T{t}{(got ? " ✓" : "")}</color>  "; }
        bool rare = false; for (int t = 4; t <= 4; t++) rare |= s.PreyLog.Contains(GameData.PreyId(fm, t, true));
        Ui.ItemSlot(new Rect(4, ry + 5, 48, 48), new ItemStack(fm.Mat));
        // The family's rare name stays hidden as "???" until at least one of its normal tiers has
        // been logged.
        Ui.Label(new Rect(62, ry + 2, clist.width - 62f - 150f, 26f), $"<b>{(any ? fm.RareName : "???")}</b>  <size=13><color=#aab4c4>{fm.Name}</color></size>", lineBody);
        Ui.Label(new Rect(clist.width - 150f, ry + 2, 146f, 26f), $"<size=14>{tiers}</size>", Ui.Right);
        Ui.Label(new Rect(62, ry + 30f, clist.width - 62f - 10f, 22f), $"<size=13><color=#aab4c4>Chefe Oculto: {(rare ? $"<color=#ffd666>{fm.HiddenName} ✓</color>" : "???")}  •  material: {fm.MatName} → {fm.ElixirName}</color></size>", lineSmall);
      }
      GUI.EndScrollView();
    }

    // ============================================================
    // SKILL PICKER helpers
    // ============================================================
    private static string PickTags(SkillDef sk) {
      string r = "";
      // TagNames is indexed with TagIds' positions, so the two arrays must line up. A skill with
      // no tags returns "".
      for (int i = 0; i < GameData.TagIds.Length; i++) if (sk.Tag(GameData.TagIds[i])) r += (r == "" ? "" : "  •  ") + GameData.TagNames[i];
      return r;
    }
    /// <summary>
    /// Rounds to a whole percent, so 1.25 becomes "125%".
    /// </summary>
    private static string PickPct(float m) { return (m * 100f).ToString("0") + "%"; }
    /// <summary>
    /// Only positive values are added after the cooldown and cast text. Range and radius keep one
    /// decimal with a comma, so 2.5 becomes "2,5" and 3.0 becomes "3".
    /// </summary>
    private static string PickNumbers(SkillDef sk) {
      string n = SkillStats(sk);                       // cooldown + cast
      if (sk.Mult > 0f) n += "  •  Dano " + PickPct(sk.Mult);
      if (sk.TickMult > 0f) n += "  •  " + PickPct(sk.TickMult) + " por pulso";
      if (sk.Range > 0f) n += "  •  Alcance " + sk.Range.ToString("0.#").Replace('.', ',') + " m";
      if (sk.Radius > 0f) n += "  •  Raio " + sk.Radius.ToString("0.#").Replace('.', ',') + " m";
      return n;
    }
    /// Signed delta for the compare line: green when the value is better.
    private static string PickDelta(string label, float a, float b, bool lowerBetter, string unit) {
      // Differences under 0.005 count as equal and add nothing to the line.
      if (Mathf.Abs(a - b) < 0.005f) return "";
      bool good = lowerBetter ? a < b : a > b;
      float d = a - b;
      // Uses a true minus sign for drops. For example, a cooldown of 8 s against 10 s with
      // lowerBetter gives a green "Recarga −2s".
      return "  <color=#" + (good ? "70e080" : "ff8a78") + ">" + label + " " + (d > 0f ? "+" : "−") + Mathf.Abs(d).ToString("0.#").Replace('.', ',') + unit + "</color>";
    }
    /// Comparison of an option against the slot's current pick.
    private static string PickCompare(SkillDef k, SkillDef cur) {
      // There is nothing to compare when either skill is missing or the option is the current pick
      // itself.
      if (k == null || cur == null || ReferenceEquals(k, cur)) return "";
      // Damage compares the total of Mult plus TickMult times the pulse count. For example, 1.2 +
      // 0.3 × 4 gives 240%.
      string d = PickDelta("Recarga", k.Cd, cur.Cd, true, "s")
               + PickDelta("Dano", (k.Mult + k.TickMult * GameData.SkillPulses(k)) * 100f, (cur.Mult + cur.TickMult * GameData.SkillPulses(cur)) * 100f, false, "%")
               + PickDelta("Alcance", k.Range, cur.Range, false, " m")
               + PickDelta("Conjuração", k.Cast, cur.Cast, true, "s");
      // When every delta is empty, the heading is dropped as well.
      return d == "" ? "" : "\n<size=14>Comparada com <b>" + cur.Name + "</b>:" + d + "</size>";
    }
    /// <summary>
    /// The unlock warning appears only while mastery is below k.Unlock, and the option letter
    /// appears only when the slot has more than one option.
    /// </summary>
    private static string PickTip(SkillDef k, SkillDef cur, int mastery, int n) {
      return $"<b>{k.Name}</b>{(k.Ult ? "  <size=13><color=#ffd060>ULTIMATE</color></size>" : "")}\n{k.Desc}\n"
        + $"<size=14><color=#aab4c4>{PickNumbers(k)}</color></size>\n<size=14><color=#9fc8ff>{PickTags(k)}</color></size>{PickCompare(k, cur)}"
        + (mastery < k.Unlock ? $"\n<color=#ff9080>Libera na maestria {k.Unlock}</color>" : "")
        + (n > 1 ? $"\n<size=13><color=#aaaaaa>Opção {k.Letter} de {n}</color></size>" : "");
    }
    /// One selectable skill box of the picker (reuses the slot art).
    private void PickBox(Rect q, SkillDef k, bool chosen, bool unlocked, bool flash) {
      Art2D.Panel(q, "hud_slot", 8, k.Ult ? new Color(1f, 0.92f, 0.75f) : null);
      var ir = new Rect(q.x + 4f, q.y + 4f, q.width - 8f, q.height - 8f);
      // When Draw returns false (no icon art), the skill name is written in the box instead.
      if (!Art2D.Draw(ir, WeaponSystem.SkillIconOf(k), unlocked ? Color.white : new Color(0.45f, 0.48f, 0.52f, 0.8f)))
        Ui.Label(ir, "<size=12>" + k.Name + "</size>", Ui.Center);
      if (WeaponSystem.IconReserve(k)) {      // reserve marker in the corner
        Ui.Fill(new Rect(ir.xMax - 12f, ir.y + 2f, 10f, 10f), new Color(0f, 0f, 0f, 0.8f));
        Ui.Fill(new Rect(ir.xMax - 10f, ir.y + 4f, 6f, 6f), new Color(0.45f, 0.85f, 1f));
      }
      // The style is built once and cached in pickTinyL, then reused on every later call.
      if (pickTinyL == null) { pickTinyL = new GUIStyle(Ui.Tiny) { alignment = TextAnchor.LowerLeft }; }
      Ui.Shadow(new Rect(ir.x + 3f, ir.yMax - 18f, 20f, 18f), k.Letter, pickTinyL, chosen ? Ui.Gold : new Color(1f, 1f, 1f, 0.75f));
      if (!unlocked) {      // dim + padlock + the mastery it asks for
        Ui.Fill(ir, new Color(0.02f, 0.03f, 0.05f, 0.6f));
        LockIcon(new Rect(ir.center.x - 7f, ir.y + 6f, 14f, 16f), new Color(0.85f, 0.85f, 0.9f));
        Ui.Shadow(new Rect(ir.x, ir.yMax - 18f, ir.width - 3f, 18f), "M" + k.Unlock, Ui.Tiny, new Color(1f, 0.6f, 0.5f));
      }
      if (chosen) Ui.Frame(new Rect(q.x - 1f, q.y - 1f, q.width + 2f, q.height + 2f), Ui.Gold, 3f);
      // The flash fades linearly from 0.55 alpha to zero over 0.7 s after pickFlashT. For example,
      // at 0.35 s it is 0.275.
      if (flash) Ui.Fill(ir, new Color(1f, 0.95f, 0.7f, 0.55f * Mathf.Clamp01(1f - (Time.time - pickFlashT) / 0.7f)));
    }
    private void SendPick(WeaponFamily w, int slot, SkillDef k) {
      var s = Net.I.Self;
      // A locked skill is rejected locally with a message, and nothing is sent to the server.
      if (s.MasteryOf(w.Id) < k.Unlock) {
        Message($"{k.Name} libera na maestria {k.Unlock} de {w.Name}.");
        return;
      }
      // Only the character at the chosen slot changes; the rest of the current pick string is
      // kept.
      string want = GameData.WithPick(WeaponSystem.PickOf(s, w.Id), slot, k.Letter[0]);
      Net.I.Send("pick", w.Id, s: want);
      // StepPicks compares against these two fields to detect when the server has applied the
      // pick.
      pickWantFam = w.Id; pickWant = want == "aaaa-" ? "" : want;  // "" = back to the family default
      Sfx.Play("pick", 0.4f);
    }

    [HudUpdate]
    private void StepPicks() {
      var s = Net.I.Self;
      // Both sides are normalised, so equivalent pick strings still match. On a match the pending
      // family is cleared, so the flash and sound fire only once.
      if (pickWantFam != "" && GameData.NormPick(WeaponSystem.PickOf(s, pickWantFam)) == GameData.NormPick(pickWant)) {
        pickFlashFam = pickWantFam; pickFlashT = Time.time; pickFlashMask = 0xF; pickWantFam = ""; Sfx.Play("level", 0.25f);
      }
      // An open fan slot is closed on Escape, on death, or when there is no player or weapon
      // family.
      if (fanSlot >= 0 && (Input.GetKeyDown(KeyCode.Escape) || s.Dead || Game.I.Player == null || Game.I.Player.Weapons.Fam == null)) fanSlot = -1;
    }

    [HudEv("pullself")]
    private void OnPullSelf(Ev e) {                  // Puxar Alma arrived
      var pc = Game.I.Player; if (!pc) return;
      var goal = new Vector3(e.X, 0f, e.Z);
      // Ground height is sampled starting 3 m above the player's current height, and the goal is
      // raised 0.1 m above it.
      goal.y = ZoneRuntime.GroundY(goal.x, goal.z, pc.transform.position.y + 3f) + 0.1f;
      pc.Leap(goal, 0.28f, 0.5f);
      Sfx.Play("swing", 1f);
    }
  }
}
