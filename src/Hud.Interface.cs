using UnityEngine;

namespace Tides {
  // "Tamanho da interface": um controle por bloco (esquerda, barra, mapa, chat) e um geral; vale na hora.
  public sealed partial class Hud {

    static bool PcLayout => !TouchUi.On;

    // Escala em volta de um ponto; devolve a matriz anterior para quem chamou restaurar.
    static Matrix4x4 ScaleAround(float s, Vector2 pivot) {
      var old = GUI.matrix;
      // Within 0.001 of scale 1 the matrix is left untouched. The old matrix is still returned, so
      // the caller's restore works either way.
      if (Mathf.Abs(s - 1f) < 1e-3f) return old;
      // The steps are: move the pivot to the origin, scale, then move back, so the pivot stays
      // fixed on screen. With s = 2 and pivot (100,100), the point (110,100) lands on (120,100).
      GUI.matrix = old * Matrix4x4.Translate(new Vector3(pivot.x, pivot.y, 0)) * Matrix4x4.Scale(new Vector3(s, s, 1)) * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0));
      return old;
    }

    // Posição de um retângulo escalado em volta de um ponto.
    static Rect Scaled(Rect r, float s, Vector2 pivot) => new Rect(pivot.x + (r.x - pivot.x) * s, pivot.y + (r.y - pivot.y) * s, r.width * s, r.height * s);

    // Coluna da esquerda: status, Foco, buffs, missão e grupo empilham conforme o que aparece.
    // No celular as posições são fixas.
    void LayoutColumns(SelfState self) {
      // On touch, statusTop keeps whatever value it already has, the other positions hang off it,
      // and the chat history always gets its maximum.
      if (!PcLayout) {
        focusY = statusTop - 30;
        buffY = statusTop - 52;
        questY = 32;
        partyY = 240;
        chatBottom = statusTop - 118 + 52;
        chatHistFit = ChatHistMax;
        return;
      }
      statusTop = 24;
      focusY = statusTop + 178;
      buffY = focusY + 30;
      // The quest moves down 52 only when there are buffs. The party moves down 206 only when the
      // quest is shown and its index is inside the quest list.
      questY = buffY + (self.Buffs.Count > 0 ? 52 : 0);
      partyY = questY + (UiPrefs.Quest && self.Quest < GameData.Quests.Count ? 206 : 0);
      chatBottom = Ui.H - 16;
      // Se a barra de habilidades encosta no chat (os dois escalam), a barra desliza para a
      // direita; se não couber, o chat termina acima dela.
      float chatLeft = ChatX + ChatW * UiPrefs.Chat + 16;
      float barHalf = 886 * UiPrefs.Bar;
      // This is the bar's left edge for the current Bar scale. At Bar = 1 it is barX − 239; at Bar
      // = 0.5 it is barX + 197 − 119.5 = barX + 77.5.
      float barEdge = barX + 394 * (1 - UiPrefs.Bar) - 239 * UiPrefs.Bar;
      if (barEdge < chatLeft) {
        float slide = chatLeft - barEdge;
        if (barX + slide + barHalf <= Ui.W - ChatX) barX += slide;                                   // desloca a barra para a direita (cabe inteira)
        else chatBottom = barY - 70 * UiPrefs.Bar;                                                   // não cabe: o chat sobe
      }
      // O histórico do chat ocupa o que sobra entre o fim da coluna da esquerda (já escalada) e o
      // pé do chat, medido a cada frame.
      float leftBottom = Mathf.Max((partyY + self.Party.Count * 26 + (self.PartyInvite != "" ? 26 : 0)) * UiPrefs.Left, chalBottom);
      // The gap is divided by the Chat scale, with a floor of 0.1 so it never divides by zero,
      // then 110 is taken off and the result is clamped to 0..ChatHistMax. A 600 gap at Chat 1.5
      // gives 600 / 1.5 − 110 = 290.
      chatHistFit = Mathf.Clamp((chatBottom - leftBottom - 10) / Mathf.Max(0.1f, UiPrefs.Chat) - 110, 0, ChatHistMax);
    }

    void DrawUiPrefs(Rect b) {
      float x = b.x + 40, w = 560;
      float y = b.y + 6;
      // Each row draws at the current y and then advances y by 76, so rows stack in call order.
      float Row(string label, float v, float min, float max, string hint) {
        Ui.Label(new Rect(x, y, 320, 30), label + ":  <b>" + Mathf.RoundToInt(v * 100f) + "%</b>", Ui.Body);
        if (hint != null) Ui.Label(new Rect(x + w + 40, y + 4, 520, 50), "<size=14><color=#9aa6b5>" + hint + "</color></size>", Ui.Body);
        float nv = Ui.Slider(new Rect(x, y + 30, w, 30), v, min, max);
        y += 76;
        // For example, 0.87 becomes 17.4, rounds to 17, and ends as 0.85.
        return Mathf.Round(nv * 20f) / 20f;                                          // arredonda em passos de 5%
      }
      Ui.Label(new Rect(x, y, 900, 30), "<b>Tamanho da interface</b>  <size=15><color=#9aa6b5>(fica salvo neste computador; vale na hora)</color></size>", Ui.H2);
      y += 48;
      float g = Row("Tudo (inclusive janelas)", UiPrefs.General, 0.6f, 1.3f, "Escala geral de todo o jogo.");
      // The setter runs only when the slider has moved to another 5% step, not on every frame.
      if (g != UiPrefs.General) UiPrefs.General = g;
      float left = Row("Vida, Foco e missão", UiPrefs.Left, 0.5f, 1.5f, "Canto superior esquerdo.");
      if (left != UiPrefs.Left) UiPrefs.Left = left;
      float bar = Row("Barra de habilidades", UiPrefs.Bar, 0.5f, 1.5f, "Embaixo, no centro.");
      if (bar != UiPrefs.Bar) UiPrefs.Bar = bar;
      float map = Row("Minimapa e zona", UiPrefs.Map, 0.5f, 1.5f, "Canto superior direito.");
      if (map != UiPrefs.Map) UiPrefs.Map = map;
      float chat = Row("Chat", UiPrefs.Chat, 0.5f, 1.5f, "Canto inferior esquerdo.");
      if (chat != UiPrefs.Chat) UiPrefs.Chat = chat;
      // Só o fundo: o texto continua opaco.
      float a = Row("Fundo do chat (opacidade)", UiPrefs.ChatAlpha, 0, 1, "0% = só o texto.");
      if (a != UiPrefs.ChatAlpha) UiPrefs.ChatAlpha = a;

      y += 6;
      // Idioma: troca na hora.
      Ui.Label(new Rect(x + w + 40, y + 12, 200, 30), "Idioma", Ui.Body);
      for (int k = 0; k < L.Names.Length; k++)
        if (GUI.Button(new Rect(x + w + 130 + k * 150, y, 140, 50), L.Names[k], L.Lang == k ? Ui.BtnSel : Ui.Btn))
          L.Lang = k;
      if (Ui.Button(new Rect(x, y, 270, 50), (UiPrefs.Quest ? "✓ " : "") + "Mostrar missão", UiPrefs.Quest, true)) UiPrefs.Quest = !UiPrefs.Quest;
      if (Ui.Button(new Rect(x + 290, y, 270, 50), (UiPrefs.Compass ? "✓ " : "") + "Mostrar bússola", UiPrefs.Compass, true)) UiPrefs.Compass = !UiPrefs.Compass;
      y += 70;
      if (Ui.Button(new Rect(x, y, 270, 50), "Voltar ao padrão", false, true)) UiPrefs.Reset();
      if (Ui.Button(new Rect(x + 290, y, 270, 50), "Voltar ao menu", false, true)) Panel = "menu";
    }
  }
}
