/*
 * Gives block feedback for the local player: a sound and a weapon kick on every call, plus a
 * visual effect limited to one per 0.12 seconds.
 */
using UnityEngine;

namespace Tides
{
    // Bloqueio: som + recuo da arma + efeito na frente da câmera, com limite de frequência.
    public static class BlockFx
    {
        private static float lastFx = -9f;

        public static void Self()
        {
            Sfx.Play("block");
            PlayerController p = Game.I != null ? Game.I.Player : null;
            if (p != null && p.Weapons != null)
            {
                // Max never weakens a stronger kick already in progress.
                p.Weapons.Kick = Mathf.Max(p.Weapons.Kick, 1.1f);
            }
            // lastFx starts at -9, so the first call always passes; throttled calls still get the
            // sound and kick.
            if (Time.time - lastFx < 0.12f)
            {
                return;
            }
            lastFx = Time.time;
            Camera cam = (p != null && p.Cam) ? p.Cam : Camera.main;
            if (cam == null)
            {
                return;
            }
            Transform t = cam.transform;
            // The effect sits 0.75 ahead, slightly left of and below center, and faces the camera;
            // a gold ring replaces it if Spawn returns null.
            Vector3 at = t.position + t.forward * 0.75f - t.right * 0.08f - t.up * 0.12f;
            if (SkillFields.Spawn("SwordBlock", at, Quaternion.LookRotation(-t.forward), 0.22f, 0.9f, true, t) == null)
            {
                Fx.Ring(at, new Color(1f, 0.85f, 0.4f), 0.35f, 0.25f);
            }
        }
    }
}
