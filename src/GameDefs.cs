using System;
using UnityEngine;

namespace Tides
{
    // ====== Definições de jogo que o GameData monta (pesca, caça, territórios, criação) ======

    // Um peixe: água (sea/lake/swamp), T e onde achar; raro = ingrediente dos pratos especiais.
    public sealed class FishDef
    {
        public string Id = "", Name = "", Water = "", Where = "";
        public int Tier;
        public bool Rare;
    }

    /// <summary>
    /// A fishing water of a zone: a rectangle X0..X1 × Z0..Z1 (sea strips) or, when Circle, a lake
    /// of radius R around X, Z. Kind is the water (sea, lake, swamp) and Tier the best fish tier.
    /// </summary>
    public sealed class WaterArea
    {
        public string Kind = "";
        public int Tier;
        public bool Circle;
        public float X0, Z0, X1, Z1;
        public float X, Z, R;
        public bool Has(float x, float z)
            => Circle ? (x - X) * (x - X) + (z - Z) * (z - Z) <= R * R
                      : x >= X0 && x <= X1 && z >= Z0 && z <= Z1;
    }

    // Cardume: ponto de pesca melhor dentro de uma água.
    public sealed class SchoolDef
    {
        public string Water = "";
        public int Tier;
        public float X, Z;
    }

    // Família de presas de um bioma: a Fera Rara, o Chefe Oculto, o material e o elixir.
    public sealed class PreyFamily
    {
        public string Id = "", Name = "";
        public string[] Biomes = new string[0];
        public string RareName = "", RareModel = "", RareFallback = "", RareTrack = "";
        public float RareScale = 1f, RareSpeed;
        public string HiddenName = "", HiddenModel = "", HiddenFallback = "", HiddenTrack = "";
        public string Mat = "", MatName = "", Elixir = "", ElixirName = "", ElixirText = "";
        public Action<BuffDef> ElixirSet = b => { };
    }

    // Território de guilda: a torre de domínio de uma zona e a janela de cerco.
    public sealed class TerrDef
    {
        public string Zone = "", Name = "", Window = "";
        public int Tier;
        public float X, Z;
    }

    // Criação na ilha: semente (filhote) -> adulto -> montaria.
    public sealed class BreedDef
    {
        public string Seed = "", Adult = "", Art = "", Grown = "";
        public float Baby, BabyFocus;
        public int Faction;
        public string[] DropMobs = new string[0];
    }

    // Habilidade de montaria de batalha: uma SkillDef com o multiplicador contra guardas e portões.
    public sealed class MountSkillDef : SkillDef
    {
        public float GuardMul = 1f;
    }

    // Encaixe de uma zona (ponto marcado por papel, relativo à origem da zona).
    public sealed class SocDef
    {
        public string Role = "";
        public Vector3 Offset;
    }
}
