/*
 * Serializable state objects for items, bank tabs, mastery, buffs, farm plots, loot, war and
 * guilds. They have public fields with defaults, so a missing list or string starts empty rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    // ====== Itens e sacos ======
    [Serializable] public class ItemStack { public string Id = ""; public int N, Q; public int D = 100, E; public ItemStack() { } public ItemStack(string id, int n = 1, int q = 0) { Id = id; N = n; Q = q; } public bool Empty { get { return string.IsNullOrEmpty(Id) || N <= 0; } }  }

    [Serializable] public class BankTab { public string Name = ""; public List<ItemStack> Items = new List<ItemStack>(); }

    /// <summary>
    /// Lv starts at 1, and Weapon is only another name for Id.
    /// </summary>
    [Serializable] public class MasteryEntry { public string Id, Pick = ""; public int Xp, Lv = 1; public string Weapon => Id; }   // maestria de arma: Id = família

    // Buffs do personagem (poção, alimento): pra atravessar de mapa
    // e morte - tempo corrente + pra mostrar na faixa da HUD
    [Serializable] public class BuffState { public string Id; public float Left; }

    // Estado do meu lote
    [Serializable] public class PlotState { public float Left; public bool Ready, Watered; public string Seed = ""; }

    [Serializable] public class LootView { public int Id; public string Title = ""; public List<ItemStack> Items = new List<ItemStack>(); public List<int> Price = new List<int>(); }

    [Serializable] public class WarState { public bool Active; public int Phase, ScoreP, ScoreE, LastWinner, TitanHp, TitanMax; public float Left, NextIn; public string Flags = "", Titan = "", Times = "", Mvp = ""; }
    [Serializable] public class GuildMemberView { public bool Online, Leader; public string Name = "", Zone = ""; }

    [Serializable] public class GuildView { public int Ver, Faction, Max; public string Name = "", Tag = "", Leader = ""; public List<GuildMemberView> Members = new List<GuildMemberView>(); }
}
