using System;

namespace Tides
{
    //<summary>Arma comprável/equipável. Id é o item; Arch é o arquétipo do modelo (Base, ou o próprio Id). Mag > 0 dá carregador; Charge é golpe pesado que segue mirando; Arc é leque mirado; Support solta efeito na área. Reload é o que o carregador precisa de recarga além de seu intervalo mínimo.</summary>
    public sealed class WeaponFamily
    {
        public string Id, Name, ClassName, Role, Base, Req;
        public int ReqLv, Faction;
        public float Dmg, Interval, Range, Radius, ProjSpeed, Reload;
        public float DmgForca = 1f, ThreatMul = 1f, HpMul = 1f; public int TauntSkill = -1;
        public int Mag; public bool Melee, Charge, Arc; public float BonusHp; public bool Block, Support, Magic;
        public float AtkHeal;
        public float PvpDmg = 1f, PvpTaken = 1f, PveDmg = 1f, PveTaken = 1f;
        public float BlockTaken;
        public PassiveDef[] Passives = new PassiveDef[0];
        public string AltDesc;   // efeito da escolha B, também pro jogador
        public SkillDef[] Skills;
        public string[] In1, In2;   // materiais do craft (único/duas mãos)
        public int N1, N2;
        public SkillDef[][] Options; // escolhas A/B/C, uma por árvore do atributo (forca, destreza, inteligencia, resistencia, vontade)

        public string Arch { get { return Base ?? Id; } }
        /// <summary>
        /// One-handed only if Id is in GameData.OneHand, otherwise two.
        /// </summary>
        public int Hands { get { return Array.IndexOf(GameData.OneHand, Id) < 0 ? 2 : 1; } }
        /// <summary>
        /// A magazine fires Mag shots over (Mag-1) intervals plus the longer of Interval and
        /// Reload. Mag 6, Dmg 10, Interval 0.5, Reload 2 gives 60/4.5 = 13.3. Interval must be
        /// above 0.
        /// </summary>
        public float Dps { get { return Mag > 0 ? Mag * Dmg / ((Mag - 1) * Interval + Math.Max(Interval, Reload)) : Dmg / Interval; } }
        /// <summary>
        /// A BlockTaken of 0 or less falls back to 0.5.
        /// </summary>
        public float BlockMul { get { return BlockTaken > 0f ? BlockTaken : 0.5f; } }
    }
}
