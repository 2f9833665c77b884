using UnityEngine;

namespace Tides {
  public sealed partial class Hud {
    // Estilos derivados, refeitos quando o estilo base do tema muda.
    static GUIStyle MailArea {
      get {
        // The base style is compared by reference, so a new theme object rebuilds the copy;
        // otherwise the cached style is reused.
        if (mailArea == null || mailAreaBase != Ui.Field) {
          mailAreaBase = Ui.Field;
          mailArea = new GUIStyle(Ui.Field) { wordWrap = true, alignment = TextAnchor.UpperLeft };
        }
        return mailArea;
      }
    }
    static GUIStyle MsgLow {
      get {
        if (msgLow == null || msgLowBase != Ui.Center) {
          // This uses the same rebuild rule as MailArea, keyed on Ui.Center.
          msgLowBase = Ui.Center;
          msgLow = new GUIStyle(Ui.Center) { alignment = TextAnchor.LowerCenter };
        }
        return msgLow;
      }
    }
    public void OpenMail() {
      Panel = "mail"; npc = null; mailWrite = false; selected = -1; mailArmed = 0; mailFrame = -99;
      GUIUtility.keyboardControl = 0;                                                                        // solta o foco de teclado de qualquer campo
    }
  }
}
