using UnityEngine;

namespace Tides
{
    // Lowers and rolls the first-person camera while the local player is downed.
    // Applied in LateUpdate so it sits on top of the regular camera update, and
    // eased in and out rather than cut.
    public sealed class DownedCam : MonoBehaviour
    {
        const float EyeDown = 0.4f, Roll = 18f;
        static DownedCam cur;

        PlayerController pc;
        float k;

        public static void Ensure(PlayerController pc)
        {
            // Reuses an existing component on the player, so repeated calls never stack instances.
            if (cur && cur.pc == pc) return;
            cur = pc.gameObject.GetComponent<DownedCam>();
            if (!cur) cur = pc.gameObject.AddComponent<DownedCam>();
            cur.pc = pc;
        }

        void LateUpdate()
        {
            if (!pc || !pc.Cam || Net.I == null) return;
            bool down = Net.I.Self != null && Net.I.Self.Down
                        && Game.I.State == Game.St.World;
            // Eases in over 0.4 s and out over 0.25 s.
            k = Mathf.MoveTowards(k, down ? 1f : 0f,
                                  Time.deltaTime * (down ? 2.5f : 4f));
            // Near zero the camera is left untouched for the regular update.
            if (k <= 0.001f) return;
            float s = Mathf.SmoothStep(0f, 1f, k);
            var t = pc.Cam.transform;
            var lp = t.localPosition;
            lp.y = Mathf.Lerp(lp.y, EyeDown, s);
            t.localPosition = lp;
            // Roll grows with the eased weight up to 18 degrees, and local yaw is always set to
            // zero.
            t.localRotation = Quaternion.Euler(pc.Pitch, 0f, Roll * s);
        }
    }
}
