// Stand-in for the Unity engine (UnityEngine): GUIUtility, the GUI's mouse capture, keyboard focus and GUI-to-screen points; only the members the client calls.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class GUIUtility
    {
        /// <summary>The control holding the mouse (pressed and not yet released), 0 for none.</summary>
        public static int hotControl { get; set; }
        /// <summary>The control with keyboard focus (a text field), 0 for none.</summary>
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiHost.GuiToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiHost.ScreenToGui(screenPoint);

        /// <summary>Rotates what is drawn next by angle degrees around the pivot (a point in GUI space).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GuiHost.GuiToScreen(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(new Vector3(p.x, p.y, 0f)) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
                * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0f)) * GUI.matrix;
        }
    }
}
