using System;
using UnityEngine;

namespace Tides {
  // Janela de pilhagem: mostra o que há no corpo ou baú, com valor e peso de cada pilha, e deixa
  // pegar tudo, uma pilha ou só parte dela; a mochila fica ao lado.
  public sealed partial class Hud {

    /// <summary>Abre a janela de pilhagem do corpo ou baú <paramref name="id"/>.</summary>
    public void OpenLoot(int id) {
      // Without an entity list, or with an unknown id, e is null and the distance check is
      // skipped, so the window still opens.
      EntityView e = Game.I.Entities ? Game.I.Entities.Get(id) : null;
      PlayerController me = Game.I.Player;
      // Opening needs the body within 8, while StepLoot closes the window only past 8.5.
      if (e && me && Vector3.Distance(e.transform.position, me.transform.position) > 8f) return;            // longe demais: não abre
      if (Panel != "" && Panel != "loot") return;                                                         // outra janela aberta
      // lootOpenFrame lets StepLoot ignore the same key press that opened the window.
      lootId = id; lootSeen = false; lootT0 = Time.time; lootScroll = Vector2.zero; lootAsk = -1; lootOpenFrame = Time.frameCount;
      Panel = "loot"; npc = null;
    }

    // Fechar no X ou afastar: avisa o servidor para ele não segurar a pilha para sempre quando o
    // jogador saiu sem fechar direito.
    void StepLoot() {
      // lootId 0 means no loot window is tracked.
      if (lootId == 0) return;
      LootView l = Net.I.Self.Loot;
      // The panel was closed or replaced, so the server is told and the tracking is cleared.
      if (Panel != "loot") { Net.I.Send("loot_close"); lootId = 0; lootAsk = -1; return; }
      // Interagir pega tudo, fora do chat e só 2 frames depois da abertura (a mesma tecla pode ter
      // aberto a pilha).
      if (!Chatting && Time.frameCount > lootOpenFrame + 1 && Keys.Act("interact") && l != null && l.Id == lootId) {
        Net.I.Send("pickup", null, lootId);
        Sfx.Play("pick", 0.7f); lootAsk = -1;
      }
      if (l != null && l.Id == lootId) lootSeen = true;
      // Pilha que já chegou fecha quando some ou quando o corpo fica longe; a que ainda não
      // chegou espera até 3 s.
      bool gone = lootSeen ? (l == null || l.Id != lootId) : Time.time - lootT0 > 3f;
      EntityView e = Game.I.Entities ? Game.I.Entities.Get(lootId) : null;
      PlayerController me = Game.I.Player;
      if (gone || (lootSeen && (!e || (me && Vector3.Distance(e.transform.position, me.transform.position) > 8.5f))))
        { Panel = ""; Net.I.Send("loot_close"); lootId = 0; lootAsk = -1; }
    }

    static string Silver(long v) => Routine.Num(v);

    void DrawLoot(Rect b) {
      SelfState s = Net.I.Self;
      LootView l = s.Loot;
      if (l == null || l.Id != lootId || l.Items.Count == 0) { Ui.Label(new Rect(b.x, b.y, b.width, 40), "Abrindo...", Ui.Body); return; }
      // A pending quantity choice that points past the current item list is dropped.
      if (lootAsk >= l.Items.Count) lootAsk = -1;
      // Valor estimado (preço × quantidade) e peso total: ajuda a decidir o que levar quando a
      // carga está perto do limite.
      const float lootW = 568, lootStep = 82;
      long estValue = 0; float totalW = 0;
      // Items with no definition count toward neither total. A missing price counts as 0, and the
      // cast to long keeps price × quantity from overflowing int.
      for (int i = 0; i < l.Items.Count; i++) { ItemDef pd = GameData.Item(l.Items[i].Id); if (pd == null) continue; estValue += (long)(i < l.Price.Count ? l.Price[i] : 0) * l.Items[i].N; totalW += pd.Weight * l.Items[i].N; }
      Ui.Label(new Rect(b.x, b.y, lootW + 40, 32), "<b>" + l.Title + "</b>", Ui.H2);
      Ui.Label(new Rect(b.x, b.y + 32, lootW + 40, 24), "<size=14><color=#9aa6b5>Valor estimado</color> <color=#ffd666>" + Silver(estValue) + "</color>   <color=#9aa6b5>•   Peso</color> " + totalW.ToString("0.#").Replace('.', ',') + " kg</size>", Ui.Small);
      // A grade rolável termina acima dos botões do rodapé.
      Rect loot = new Rect(b.x, b.y + 64, lootW + 18, b.yMax - 140 - (b.y + 64));
      // The grid has 7 columns at 82 each, so 15 items make 3 rows and a height of 246.
      int rows = Mathf.CeilToInt(l.Items.Count / 7f);
      Rect view = new Rect(0, 0, lootW, Mathf.Max(rows, 1) * lootStep);
      lootScroll = GUI.BeginScrollView(loot, lootScroll, view);
      for (int i = 0; i < l.Items.Count; i++) {
        ItemStack st = l.Items[i];
        Rect cell = new Rect(i % 7 * lootStep, i / 7 * lootStep, 76, 76);
        int priced = i < l.Price.Count ? l.Price[i] : 0;
        // Botão direito: pilha de mais de um pergunta quantos (metade como ponto de partida);
        // pilha de um pega direto.
        Event e = Event.current;
        if (e.type == EventType.MouseDown && e.button == 1 && cell.Contains(e.mousePosition)) {
          // The picker starts at half the stack, never less than 1; a stack of 5 starts at 2.
          if (st.N > 1) { lootAsk = i; lootQty = Mathf.Max(1, st.N / 2); }
          else Net.I.Send("loot_take", st.Id, l.Id, i, "0");
          // The click is consumed so the slot below does not also treat it as a take.
          e.Use();
        }
        if (lootAsk == i) Ui.Frame(new Rect(cell.x - 3, cell.y - 3, cell.width + 6, cell.height + 6), Ui.Gold, 2);
        if (Ui.ItemSlot(cell, st, true)) {
          Net.I.Send("loot_take", st.Id, l.Id, i, "0");
          Sfx.Play("pick", 0.5f);
          if (lootAsk == i) lootAsk = -1;
        }
        if (cell.Contains(Event.current.mousePosition) && Ui.Tooltip != null) {
          ItemDef d = GameData.Item(st.Id);
          Ui.Tooltip += "\n<size=14><color=#ffd666>Valor estimado: " + Silver(priced) + " prata" + (st.N > 1 ? " cada • " + Silver(priced * (long)st.N) + " a pilha" : "") + "</color>" + (d != null ? "\nPeso da pilha: " + (d.Weight * st.N).ToString("0.##").Replace('.', ',') + " kg" : "") + "\n<color=#9aa6b5>Clique: pegar • Botão direito: escolher quantos</color></size>";
        }
      }
      GUI.EndScrollView();
      float lootBottom = b.yMax - 66;                                                                          // linha dos botões
      if (lootAsk >= 0) {
        ItemStack st = l.Items[lootAsk];
        ItemDef def = GameData.Item(st.Id);
        // The stack can shrink while the picker is open, so the quantity is clamped to what
        // remains.
        lootQty = Mathf.Clamp(lootQty, 1, st.N);
        float qx = b.x;
        Ui.Label(new Rect(qx, lootBottom - 40, lootW, 30), "<size=15>Pegar quantos <b>" + (def != null ? def.Name : st.Id) + "</b>? (tem " + st.N + ")</size>", Ui.Body);
        if (Ui.Button(new Rect(qx, lootBottom, 60, 50), "−10", false, true)) lootQty = Mathf.Max(1, lootQty - 10);
        qx += 64;
        if (Ui.Button(new Rect(qx, lootBottom, 44, 50), "−", false, true)) lootQty = Mathf.Max(1, lootQty - 1);
        qx += 48;
        Ui.Fill(new Rect(qx, lootBottom, 70, 50), new Color(0.02f, 0.03f, 0.05f, 0.95f));
        Ui.Label(new Rect(qx, lootBottom, 70, 50), "<b>" + lootQty + "</b>", Ui.Center);
        qx += 74;
        if (Ui.Button(new Rect(qx, lootBottom, 44, 50), "+", false, true)) lootQty = Mathf.Min(st.N, lootQty + 1);
        qx += 48;
        if (Ui.Button(new Rect(qx, lootBottom, 60, 50), "+10", false, true)) lootQty = Mathf.Min(st.N, lootQty + 10);
        qx += 68;
        if (Ui.Button(new Rect(qx, lootBottom, 130, 50), "Pegar " + lootQty, true, true)) { Net.I.Send("loot_take", st.Id, l.Id, lootAsk, lootQty.ToString()); Sfx.Play("pick", 0.5f); lootAsk = -1; }
        qx += 136;
        if (Ui.Button(new Rect(qx, lootBottom, 46, 50), "✕", false, true)) lootAsk = -1;
      } else {
        // This sends the same "pickup" message as the interact key in StepLoot.
        if (Ui.Button(new Rect(b.x, lootBottom, 260, 54), "Pegar tudo  <size=14>(" + Binds.ShortOf("interact") + ")</size>", true, true)) Net.I.Send("pickup", null, l.Id);
        if (Ui.Button(new Rect(b.x + 272, lootBottom, 160, 54), "Fechar", false, true)) Panel = "";
      }
      // Mochila ao lado, com a carga atual.
      float rx = b.x + lootW + 60, rw = b.xMax - rx;
      // The backpack grid always has at least 4 columns.
      int cols = Mathf.Max(4, (int)((rw + 4) / EqCell));
      // A floor of 1 on capacity keeps load / cap from dividing by zero.
      float load = s.Weight, cap = Mathf.Max(1, s.MaxWeight);
      Ui.Label(new Rect(rx, b.y, rw, 32), "<b>Mochila</b>  <size=14><color=#9aa6b5>" + s.Inv.Count + "/" + InvMaxOf(s) + "</color></size>", Ui.H2);
      // The warning compares the current load plus the weight of the whole loot against the
      // capacity.
      Ui.Label(new Rect(rx, b.y + 32, rw, 24), "<size=14>Carga " + load.ToString("0.#").Replace('.', ',') + " / " + cap.ToString("0") + " kg" + (load + totalW > cap ? "  <color=#ff8a78>(pegando tudo passa do limite)</color>" : "") + "</size>", Ui.Small);
      Ui.Bar(new Rect(rx, b.y + 58, rw - 10, 8), Mathf.Clamp01(load / cap), load > cap ? Ui.Red : Ui.Green, null);
      Grid(new Rect(rx, b.y + 74, rw, b.yMax - 80 - (b.y + 74)), s.Inv, cols, -1, 58);
    }
  }
}
