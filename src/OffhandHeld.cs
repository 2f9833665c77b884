using UnityEngine;

namespace Tides
{
    // Mão secundária: avisa o HeldWeapon se há escudo e prende o item de offhand
    // na mão esquerda quando a arma é de uma mão.
    public static class OffhandHeld
    {
        /// <summary>
        /// Nothing attaches without a humanoid Animator that has a left-hand bone. The enchant
        /// string only adds an aura when it parses to a number above zero.
        /// </summary>
        public static void Attach(GameObject character, string id, string ench, ItemDef weapon, int layer)
        {
            if (!character) return;
            var item = GameData.Item(id);
            var wf = GameData.WeaponOf(weapon);
            var held = character.GetComponent<HeldWeapon>();

            // An off-hand item counts only beside a one-handed weapon or no weapon at all. Any
            // other case also turns the shield flag off.
            bool pela = item != null && item.Kind == "offhand" && (wf == null || wf.Hands == 1);
            bool shield = pela && GameData.IsShield(item);
            if (held) held.ShowShield(shield);

            if (!pela) return;
            // A shield next to a sword returns after ShowShield(true), so nothing is spawned in
            // the left hand.
            if (shield && wf != null && wf.Arch == "sword") return;

            var anim = character.GetComponent<Animator>();
            var hand = anim && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.LeftHand) : null;
            if (!hand) return;
            var obj = OffhandLook.Spawn(item, hand, OffhandLook.SizeOf(item.Family), layer);
            if (!obj) return;
            // Encantamento do item vira aura.
            if (int.TryParse(ench, out int lv) && lv > 0) ItemAura.Apply(obj, lv);
        }
    }
}
