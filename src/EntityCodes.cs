namespace Tides
{
    /// <summary>
    /// Entity codes of the protocol: Ent.T / EntityView.Type and Ent.S / EntityView.State (see
    /// Entities.Apply). The other names the code uses for the same codes derive from this class
    /// and only repeat its constants.
    /// </summary>
    public abstract class EntityType
    {
        // Tipo (Ent.T)
        public const int Player = 0, Monster = 1, Node = 2, Chest = 3, Loot = 4, Flag = 5, Portal = 6, Shoal = 7;
        public const int Mob = Monster, Drop = Loot, Bag = Loot, Stone = Flag, NpcNode = Flag, Ghost = Player;   // bonecos de treino são jogadores
        public const int TPlayer = Player, TMob = Monster, TResource = Node, TChest = Chest, TDrop = Loot, TBoss = Flag, TypeMonster = Monster;
        // Estado (Ent.S; jogadores sem o +10): 0 parado, 1 andando, 2 correndo, 3 sentado, 4 morto, 5 derrubado
        public const int Sitting = 3, Dead = 4, Downed = 5, Working = 5;   // monstro em 5: preparando habilidade
        public const int EntDead = Dead, EntDowned = Downed;
    }

    public abstract class EType : EntityType { }
    public abstract class EntKind : EntityType { }
    public abstract class EntityKind : EntityType { }
    public abstract class E : EntityType { }
    public abstract class Tavern : EntityType { }
    public abstract class EntityState : EntityType { }
    public abstract class EState : EntityType { }
    public abstract class Mobs : EntityType { }
    public abstract class PolygonView : EntityType { }
    public abstract class Protocol : EntityType { }
}
