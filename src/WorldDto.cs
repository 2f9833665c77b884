/*
 * Holds the black market list and view, treasure hunt state, and weapon passive definitions. All
 * three are data only.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    [Serializable] public class BlackRow { public string Id = ""; public int E, Price, Want; }

    [Serializable] public class BlackView { public int Ver; public int Fallback; public bool AtNpc; public List<BlackRow> Rows = new List<BlackRow>(); }

    [Serializable] public class TreasureState { public float Cx, Cz, R, X, Z; public int Tier; public string Zone = ""; public bool Near, Spot; }

    public sealed class PassiveDef
    {
        public string Id, Name, Desc;
        public string Icon = "";
        /// <summary>
        /// The letter is derived from Slot as an offset from 'A', so 0, 1 and 2 give "A", "B" and
        /// "C".
        /// </summary>
        public int Unlock, Slot;  // Slot 0..2 → letra A/B/C
        public float Leech;
        public int EveryN;
        public string ProcTarget, ProcSelf;
        public string OnSkillBuff; public bool OnSkillReload;
        public float LowHpAt, Icd; public string LowHpBuff;
        public string OnKillBuff;

        /// <summary>
        /// Every multiplier defaults to 1, so a passive that does not set one leaves that stat
        /// unchanged.
        /// </summary>
        public float DmgMul = 1f, TakenMul = 1f, SpeedMul = 1f, CdMul = 1f, AtkMul = 1f, MaxHpMul = 1f, HealOut = 1f, ProcMult = 1f;

        public float VsControl;
        public float HeadMul;
        public float AtkSelfHeal;
        public string Letter { get { return ((char)('A' + Slot)).ToString(); } }
    }
}
