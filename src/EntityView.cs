using UnityEngine;

namespace Tides
{
    public sealed class EntityView : MonoBehaviour
    {
        public int Id, Type, Faction, Hp, MaxHp, State, Tier, Rarity;
        public string Key = "", Name = "", BuiltKey = "", Tag = "", StatesB = "";
        public Vector3 TargetPos;
        public float TargetYaw;
        public float GroundedY;
        public bool HasGround;
        public float Height = 1.8f;
        public bool Opened, Pickable, LootWindow;
        public ActorAnim Anim;
        public MobDef Mob;
        public Transform Lid;
        public GameObject Visual, MountGo, Stump;
        public Renderer Banner;

        /// <summary>
        /// Starts far in the past, so the time elapsed since a hit begins large.
        /// </summary>
        public float LastHit = -99f;
        public float LastSeen;

        public Vector3 LeapFrom, LeapTo;
        /// <summary>
        /// LeapT0 starts in the past for the same reason.
        /// </summary>
        public float LeapT0 = -9f, LeapDur, LeapHop = 3.2f;

        public float MoveSpeed;

        public bool Human;

        public StatusFx Status;

        // Not dead, and either a monster or a hostile that isn't downed.
        public bool Attackable => State != Protocol.EntDead
            && (Type == Protocol.TypeMonster || (State != Protocol.EntDowned && Hud.HostileTo(this)));

        /// <summary>
        /// At the default 1.8 m height, Center is 0.99 m and Top is 2.15 m above the pivot.
        /// </summary>
        public Vector3 Center => transform.position + Vector3.up * (Height * 0.55f);
        public Vector3 Top => transform.position + Vector3.up * (Height + 0.35f);

        // Outros nomes para o que a vista já tem (lidos pelos casos do AutoTest).
        public Vector3 Pos => transform.position;
        public int Lvl => Tier;                                    // nível do monstro = seu tier
        public string Server => Key;                               // chave que o servidor manda (Ent.K)
        public string Behavior => Mob != null ? Mob.Role : "";     // papel do monstro ("prop", "prey", ...)
        public int Back => Mob != null ? Mob.Rank : 0;             // 0 comum, 1 elite, 2 chefe
        public int Mark => Hud.HostileTo(this) ? 1 : 0;            // 0 aliado, 1 inimigo
        /// <summary>Type and key as a definition pair: Def.Id is the key (mob, node or chest id).</summary>
        public DefRef Def => new DefRef { Type = Type, Id = Key };
        public sealed class DefRef { public int Type; public string Id; }
        /// <summary>Marks the view as a target for <paramref name="seconds"/>: the HUD shows its bar as if just hit.</summary>
        public void Target(int seconds) { LastHit = Time.time + seconds; }
    }
}
