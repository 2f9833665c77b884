/*
 * End-to-end tests run the client program as a child process against an in-process GameServer
 * through World, Client and Flows. Each test seeds its own login, so each has its own session on
 * its own server. A test drives the client with typed keys, mouse moves and clicks. It then checks
 * two things: the screen text the client returns, and the commands that reached the session's
 * Received list. Some tests feed the client through the server's side instead, by writing a newer
 * Self, placing entities or pushing events. The last two classes call the client's rule code
 * directly: chat parsing and cleaning, key rebinding stored in PlayerPrefs, and the quick-potion
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tides.Server;
using Xunit;

namespace Tides.Tests
{
    /// <summary>
    /// Every test builds its World with a login unused by the other tests and disposes it with
    /// using, which kills the child process and stops the server.
    /// </summary>
    public class WorldTests
    {
        [Fact]
        public void WalkLookAndJumpStayOnTheGround()
        {
            // The costa zone is chosen here instead of the default capital, and the test reads the
            // session's X, Y and Z as the client reported them.
            using var w = new World("d1_a", zone: "costa");
            float x0 = w.S.X, y0 = w.S.Y, z0 = w.S.Z;
            // Holding W for one second is expected to move more than 3 m, so walking runs faster
            // than 3 m/s; the 0.3 s wait gives the next tick time to carry the position to the
            // server.
            w.C.Do("key W 1");
            w.C.Do("wait 0.3");
            Assert.True(w.S.Z > z0 + 3f, "forward (yaw 0 is +Z): " + z0 + " -> " + w.S.Z);
            Assert.InRange(w.S.Y, y0 - 1f, y0 + 1f);
            // sprint: the same second with Shift held goes farther
            float walked = w.S.Z - z0, z1 = w.S.Z;
            // Holding LeftShift and W together for the same second must cover more than 1.2 times
            // the walked distance; for example, 3.5 m walked requires more than 4.2 m sprinted.
            w.C.Do("key LeftShift+W 1");
            w.C.Do("wait 0.3");
            Assert.True(w.S.Z - z1 > walked * 1.2f, "sprint: " + walked + " then " + (w.S.Z - z1));
            // The first move only sets a reference point, so the yaw read after it is the baseline
            // for the 200 px turn that follows.
            w.C.Do("mouse 960 540");
            w.C.Do("wait 0.3");
            float yaw = w.S.Yaw;
            w.C.Do("mouse 1160 540");
            w.C.Do("wait 0.3");
            // 200 px right at the default sensitivity (2.2 x 0.1 a pixel) turns 44° right
            Assert.InRange(w.S.Yaw - yaw, 43f, 45f);
            // The jump loop samples Y eight times, 0.05 s apart, after each Space press and keeps
            // the highest value. It stops after three presses or as soon as the peak is more than
            // 0.5 m above the ground.
            float ground = w.S.Y, top = ground;
            // a press in a frame where the controller isn't grounded (a slope) doesn't jump: press again
            for (int k = 0; k < 3 && top <= ground + 0.5f; k++)
            {
                w.C.Do("key Space");
                for (int i = 0; i < 8; i++) { w.C.Do("wait 0.05"); top = Math.Max(top, w.S.Y); }
            }
            Assert.True(top > ground + 0.5f, "the jump is sent: " + ground + " -> " + top);
            // After one more second the player must be back within 0.3 m of the height where the
            // jump started, so the fall is expected to land on the same ground.
            w.C.Do("wait 1");
            Assert.InRange(w.S.Y, ground - 0.3f, ground + 0.3f);
        }

        /// <summary>
        /// The dodge runs backwards (Z falls from the start point), starts a cooldown shown as 4 s
        /// or 5 s, and ignores a second press during that cooldown.
        /// </summary>
        [Fact]
        public void DodgeDashesBackAndWaitsItsCooldown()
        {
            using var w = new World("d2_a", zone: "costa");
            float z0 = w.S.Z;
            w.C.Do("key C");
            w.WaitSent("dodge");
            // The cooldown label is read right after the dodge is sent, and it may already show
            // one second less, which is why the pattern accepts 4 or 5.
            Assert.Matches("Label \"[45]s\"", w.C.Do("screen"));
            // the dash lasts a moment and the position reaches the server with the next ticks
            for (int i = 0; i < 30 && z0 - w.S.Z < 5f; i++) w.C.Do("wait 0.1");
            w.C.Do("wait 0.3");
            // The dash must end between 5 m and 7 m behind the start; it is measured only after
            // the loop ends and one more tick has passed.
            Assert.InRange(z0 - w.S.Z, 5f, 7f);
            w.C.Do("key C");
            w.C.Do("wait 0.5");
            // Only one dodge reached the server, so the second C, pressed within the cooldown, is
            // never sent.
            Assert.Single(w.Sent("dodge"));
        }

        /// <summary>
        /// A melee hit, a skill cast, a reload, server-side damage numbers, a death and a charged
        /// bow shot are all checked against one placed wolf.
        /// </summary>
        [Fact]
        public void AttacksReachTheServerAndHitsShowTheirNumbers()
        {
            using var w = new World("d3_a", zone: "costa");
            // look 10° down (the view stops at 85° up) at a wolf 6 m ahead
            w.C.Do("mouse 960 1080");
            w.C.Do("mouse 960 0");
            w.C.Do("mouse 960 432");
            w.C.Do("wait 0.3");
            // The wolf is placed 6 m straight ahead along the current yaw: at yaw 0 that is dx 0
            // and dz 6, and at 90° it is dx 6 and dz 0.
            float yaw = w.S.Yaw * MathF.PI / 180f;
            var wolf = w.Place(5001, 1, "wolf", 6f * MathF.Sin(yaw), 6f * MathF.Cos(yaw));
            w.C.Do("key Mouse0");
            var atk = w.WaitSent("atk");
            // An attack on an entity is expected to carry Id "b" and the target's id in A. Its X
            // and Z must land within 2 m (summed over both axes) of the wolf.
            Assert.Equal(("b", 5001), (atk.Id, atk.A));
            Assert.InRange(Math.Abs(atk.X - wolf.X) + Math.Abs(atk.Z - wolf.Z), 0f, 2f);
            w.C.Do("key Alpha1");
            var cast = w.WaitSent("cast");
            Assert.Equal("1", cast.Id);
            w.C.Do("key R");
            Assert.Contains("Recarregando...", w.C.Do("screen"));
            // The dmg event names the wolf as target, with 123 in B and the player in C. The crit
            // and heal events point at the same wolf, and the screen must show 123, the critical
            // text and +45.
            w.Push(new Ev { K = "dmg", A = 5001, B = 123, C = w.S.Id }, new Ev { K = "crit", A = 5001 }, new Ev { K = "heal", A = 5001, B = 45 });
            var s = w.C.Do("screen");
            Assert.Contains("\"123\"", s);
            Assert.Contains("CRÍTICO!", s);
            Assert.Contains("\"+45\"", s);
            Assert.Contains("Lobo", s);
            // The server-side entity is changed under the game lock before the die event, so the
            // next tick no longer carries a live wolf and its name leaves the screen.
            lock (w.Srv.Game) { wolf.S = 4; wolf.Hp = 0; }
            w.Push(new Ev { K = "die", A = 5001 });
            w.C.Do("wait 1.5");
            Assert.DoesNotContain("Lobo", w.C.Do("screen"));
            // a bow: holding the attack charges the shot
            w.Self(s => s.Weapon = new ItemStack("w_bow_t1", 1));
            // With a bow equipped, holding Mouse0 for 1.2 s must send an attack whose B is 100,
            // which the test takes as the charged shot.
            w.C.Do("key Mouse0 1.2");
            w.C.Do("wait 0.3");
            Assert.Equal(("b", 100), (w.Sent("atk")[^1].Id, w.Sent("atk")[^1].B));
        }

        /// <summary>
        /// Armour pieces give skills on keys 5, 6 and 7: the chest one goes out with A 0 and a
        /// 29–30 s cooldown. A missing head piece and zero-durability boots each only show a
        /// message.
        /// </summary>
        [Fact]
        public void ArmourSkillsGoOutAndCoolDown()
        {
            using var w = new World("d4_a", zone: "costa");
            // The boots get D 0, which the client treats as broken: key 7 later shows the repair
            // message instead of sending anything.
            w.Self(s => { s.Chest = new ItemStack("a_leather_chest_t1", 1); s.Boots = new ItemStack("a_cloth_boots_t1", 1) { D = 0 }; });
            w.C.Do("key Alpha5");
            Assert.Equal(0, w.WaitSent("armor").A);
            w.C.Do("wait 0.3");
            Assert.Matches("Label \"(29|30)s\"", w.C.Do("screen"));
            w.C.Do("key Alpha6");
            Assert.Contains("Sem peça de armadura na cabeça.", w.C.Do("screen"));
            w.C.Do("key Alpha7");
            Assert.Contains("Peça quebrada: repare na Forja para usar Passo Arcano.", w.C.Do("screen"));
            w.C.Do("key Alpha5");
            w.C.Do("wait 0.3");
            // The second press of key 5, made during the cooldown, is not sent, so only one armor
            // command exists.
            Assert.Single(w.Sent("armor"));
        }

        /// <summary>
        /// The use command carries the inventory index of the item. With food at index 0 and the
        /// potion at index 1, Q sends 1 and E sends 0.
        /// </summary>
        [Fact]
        public void PotionAndFood()
        {
            using var w = new World("d5_a", zone: "costa");
            // With an empty inventory, both keys only show a message and send nothing.
            w.C.Do("key Q");
            Assert.Contains("Você não tem poções.", w.C.Do("screen"));
            w.C.Do("key E");
            Assert.Contains("Você não tem comida.", w.C.Do("screen"));
            w.Self(s => { s.Inv.Add(new ItemStack("food_soup_t1", 1)); s.Inv.Add(new ItemStack("potion_t1", 3)); });
            w.C.Do("key Q");
            Assert.Equal(1, w.WaitSent("use").A);
            w.C.Do("key Q");
            // A second Q during the potion cooldown is refused on the client with a message; the
            // later assertion on two uses proves it was not sent.
            Assert.Contains("Poção em recarga.", w.C.Do("screen"));
            w.C.Do("key E");
            w.C.Do("wait 0.3");
            Assert.Equal(new[] { 1, 0 }, w.Sent("use").Select(c => c.A));
            // holding Q opens the picker of the potion that Q drinks
            w.C.Do("key Q 0.7");
            var s = w.C.Do("screen");
            Assert.Contains("Qual poção o Q usa?", s);
            Assert.Contains("Automática (a que mais cura)", s);
            w.C.Do("click " + GameData.Item("potion_t1").Name);
            Assert.DoesNotContain("Qual poção o Q usa?", w.C.Do("screen"));
            Assert.Equal(2, w.Sent("use").Count);
        }

        /// <summary>
        /// The rhino mount is refused in the safe starting zone and refused while wounded. It rides
        /// only in the contested zone when whole, and there its first skill aims 15–21 m ahead.
        /// </summary>
        [Fact]
        public void BattleMountChecksZoneAndWoundsThenRides()
        {
            using var w = new World("d6_a", zone: "costa");
            w.C.Do("key Z");
            Assert.Contains("Equipe uma montaria no inventário.", w.C.Do("screen"));
            // The mount's D 0 marks it as wounded, but in costa the zone rule is checked and
            // reported instead.
            w.Self(s => { s.Mount = new ItemStack("mount_rhino", 1) { D = 0 }; s.MountHp = s.MountMax = 6000; });
            w.C.Do("key Z");
            Assert.Contains("Rinoceronte de Cerco só entra nos mapas vermelhos e no preto.", w.C.Do("screen"));
            // A gate entity 3 m ahead, used with F, moves the player into the charco zone, whose
            // HUD shows the contested-zone label.
            w.Place(7001, 6, "charco", 0f, 3f);
            w.C.Do("key F");
            w.C.WaitFor("Zona disputada T3", 30);
            // The Self is written again after the zone change, while the mount still has D 0, so
            // this time the wound message is expected.
            w.Self(s => { s.Mount = new ItemStack("mount_rhino", 1) { D = 0 }; s.MountHp = s.MountMax = 6000; });
            w.C.Do("key Z");
            Assert.Contains("Rinoceronte de Cerco está ferida: conserte no Estábulo.", w.C.Do("screen"));
            w.Self(s => { s.Mount = new ItemStack("mount_rhino", 1); s.MountHp = s.MountMax = 6000; });
            w.C.Do("key Z");
            w.WaitSent("mount_up");
            // The mount's health shows with a dot as the thousands mark, so 6000 appears as 6.000.
            w.C.WaitFor("6.000 / 6.000", 10);
            // riding, the hotbar holds the mount's skills and key 1 casts the first at the aim point
            w.C.WaitFor("Investida", 10);
            w.C.Do("key Alpha1");
            var m = w.WaitSent("mount_skill");
            Assert.Equal(0, m.A);
            // The skill's target point must lie 15–21 m from the player on the ground plane,
            // measured with X and Z only; its cooldown label then reads 18 s.
            Assert.InRange(MathF.Sqrt((m.X - w.S.X) * (m.X - w.S.X) + (m.Z - w.S.Z) * (m.Z - w.S.Z)), 15f, 21f);
            Assert.Contains("\"18s\"", w.C.Do("screen"));
        }

        /// <summary>
        /// The recall key is a toggle: the first B sends A 1 and shows the channel, the second
        /// sends A 0 and hides it, and a third run left alone ends in the faction capital.
        /// </summary>
        [Fact]
        public void RecallChannelsCancelsAndArrivesInTheCapital()
        {
            using var w = new World("d7_a", zone: "costa");
            w.C.Do("key B");
            Assert.Equal(1, w.WaitSent("recall").A);
            // The text is matched with its two trailing spaces, so only the channel line matches,
            // not any other text that starts with the same words.
            w.C.WaitFor("Retorno à Cidade  ", 5);
            w.C.Do("key B");
            w.C.Do("wait 0.5");
            Assert.Equal(new[] { 1, 0 }, w.Sent("recall").Select(c => c.A));
            Assert.DoesNotContain("Retorno à Cidade  ", w.C.Do("screen"));
            w.C.Do("key B");
            w.C.WaitFor("Retorno à Cidade  ", 5);
            // The capital's title must show and the session must end in zone porto, so the recall
            // finished on the server too.
            w.C.WaitFor("Capital da Irmandade da Maré Negra", 30);
            Assert.Equal("porto", w.S.Zone);
        }

        /// <summary>
        /// A gate entity takes the player out of costa and a scene portal brings them back. A later
        /// gate event pushed by the server leaves the world map panel on the screen.
        /// </summary>
        [Fact]
        public void PortalAndGateChangeTheZone()
        {
            using var w = new World("d8_a", zone: "costa");
            // a gate (entity type 6) that the server placed in front of the player, to the Charco
            w.Place(7002, 6, "charco", 0f, 3f);
            w.C.Do("key F");
            Assert.Equal(7002, w.WaitSent("gate").A);
            w.C.WaitFor("Zona disputada T3", 30);
            // the way back to the Costa is a portal 25 m to the west of the spawn: walk to it and use it
            for (int i = 0; i < 80 && !w.C.Do("screen").Contains("Atravessar: Costa dos Náufragos"); i++) w.C.Do("key A 0.15");
            Assert.Contains("Atravessar: Costa dos Náufragos", w.C.Do("screen"));
            w.C.Do("key F");
            // A portal sends its own id in Id (p_costa), whereas the gate sent the entity id in A.
            Assert.Equal("p_costa", w.WaitSent("portal").Id);
            w.C.WaitFor("Zona inicial pirata", 30);
            Assert.Equal("costa", w.S.Zone);
            // This gate event carries a name and a position; the assertion expects the world map
            // panel's title afterwards.
            w.Push(new Ev { K = "gate", S = "Cripta Submersa", X = 40f, Z = 80f });
            Assert.Contains("Mundo e controles", w.C.Do("screen"));
        }

        /// <summary>
        /// One F press starts a gather that repeats on its own while the node lasts. Once the
        /// node's state is 1, the gathers stop.
        /// </summary>
        [Fact]
        public void GatherKeepsHittingTheNodeUntilItIsEmpty()
        {
            using var w = new World("d9_a", zone: "costa");
            var node = w.Place(6001, 2, "wood_t1", 0f, 2f);
            w.C.Do("key F");
            Assert.Equal(6001, w.WaitSent("gather").A);
            w.C.Do("wait 1.5");
            // Within 1.5 s at least two gather commands must arrive from a single tap.
            Assert.True(w.Sent("gather").Count >= 2, "a tap keeps gathering the node");
            // State 1 on the node, set under the game lock, is what stops further gathers; the
            // count taken below must not grow over the next 1.5 s.
            lock (w.Srv.Game) node.S = 1;
            // A loot event with item id and amount shows "+3" and the item's name. A lvl event
            // shows the gathering line's title and its new mastery level.
            w.Push(new Ev { K = "loot", S = "wood_t1", A = 3 }, new Ev { K = "lvl", S = "g_wood", A = 2 });
            var s = w.C.Do("screen");
            Assert.Contains("+3 " + GameData.Item("wood_t1").Name, s);
            Assert.Contains("Lenhador — Maestria 2", s);
            int n = w.Sent("gather").Count;
            w.C.Do("wait 1.5");
            Assert.Equal(n, w.Sent("gather").Count);
        }

        /// <summary>
        /// Chests open by holding a key, and bags open a loot window by F. A placed bag in state 1
        /// is picked up with no key pressed.
        /// </summary>
        [Fact]
        public void ChestHoldLootWindowAndBags()
        {
            using var w = new World("d10_a", zone: "costa");
            var chest = w.Place(6101, 3, "chest", 0f, 2f, 1);
            // E is held for 2.4 s to open the chest. E is also the food key, and the empty use
            // list proves the hold opened the chest without eating.
            w.C.Do("key E 2.4");
            Assert.Equal(6101, w.WaitSent("open_start").A);
            Assert.Equal(6101, w.WaitSent("open").A);
            Assert.Empty(w.Sent("use"));
            lock (w.Srv.Game) chest.S = 11;
            w.Place(6102, 4, "bag", 1.5f, 2.5f, 2);
            w.C.Do("key F");
            Assert.Equal(6102, w.WaitSent("loot_open").A);
            // The estimated value is the sum of count times price: 5 wood at 4 each gives 20.
            w.Self(s => s.Loot = new LootView { Id = 6102, Title = "Corpo do Lobo", Items = { new ItemStack("wood_t1", 5) }, Price = { 4 } });
            var screen = w.C.Do("screen");
            Assert.Contains("Corpo do Lobo", screen);
            Assert.Contains("Valor estimado 20", screen);
            w.C.Do("click Pegar tudo");
            Assert.Equal(6102, w.WaitSent("pickup").A);
            w.C.Do("click Fechar");
            w.WaitSent("loot_close");
            w.Place(6103, 4, "bag", -1f, 1f, 1);
            w.C.Do("wait 0.5");
            // The bag in state 1 is placed within reach and never pressed for, yet a pickup for
            // its id must be among the sent commands.
            Assert.Contains(w.Sent("pickup"), c => c.A == 6103);
        }

        [Fact]
        public void NpcOpensItsPanel()
        {
            // the island's Mestre de Obras stands 9 m east and 5 m north of its spawn
            using var w = new World("d11_a", zone: "ilha");
            // The player walks east in 0.2 s steps until X reaches 8.6. Then they walk north until
            // Z is no longer below -42.3, which puts them in the NPC's talk range.
            for (int i = 0; i < 20 && w.S.X < 8.6f; i++) w.C.Do("key D 0.2");
            for (int i = 0; i < 10 && w.S.Z < -42.3f; i++) w.C.Do("key W 0.2");
            var s = w.C.Do("screen");
            Assert.Contains("Falar: Mestre de Obras", s);
            // The NPC's name label is counted before and after F. Opening the panel adds one more
            // label with that name, which is how the panel is recognised.
            int named = s.Split('\n').Count(l => l.StartsWith("Label \"Mestre de Obras\""));
            w.C.Do("key F");
            s = w.C.Do("screen");
            Assert.True(s.Split('\n').Count(l => l.StartsWith("Label \"Mestre de Obras\"")) > named, "a panel titled with the NPC's name");
            Assert.Contains("Button \"✕\"", s);
            Assert.DoesNotContain("Enter para falar", s);
        }

        /// <summary>
        /// A Self marked dead shows the death screen. Both the R key and the Renascer button send a
        /// respawn, and a plain Self afterwards removes the screen.
        /// </summary>
        [Fact]
        public void DeathScreenAndRespawn()
        {
            using var w = new World("d12_a", zone: "costa");
            w.Self(s => { s.Dead = true; s.Hp = 0; });
            var screen = w.C.Do("screen");
            Assert.Contains("VOCÊ MORREU", screen);
            Assert.Contains("Seu equipamento perdeu durabilidade.", screen);
            w.C.Do("key R");
            w.WaitSent("respawn");
            w.C.Do("click Renascer");
            w.C.Do("wait 0.3");
            Assert.Equal(2, w.Sent("respawn").Count);
            // An empty edit still sends a newer Self rebuilt from the character, where Dead is
            // false, so the death screen goes away.
            w.Self(s => { });
            Assert.DoesNotContain("VOCÊ MORREU", w.C.Do("screen"));
        }

        /// <summary>
        /// When downed, giving up needs R twice. When up, holding F near a downed ally sends
        /// revive_start, then revive once the echoed channel ends, and releasing F sends
        /// revive_start with no target.
        /// </summary>
        [Fact]
        public void DownedGiveUpAndReviveAnAlly()
        {
            using var w = new World("d13_a", zone: "costa");
            var ally = new Ent { Id = 8001, T = 0, N = "Aliada", F = Fac.Pirates, S = 5, Hp = 0, Mx = 1000, X = w.S.X, Y = w.S.Y, Z = w.S.Z + 1.5f };
            // The zone's entity list is replaced with only the ally, so no other entity competes
            // for the F target.
            lock (w.Srv.Game) w.Srv.Game.ZoneEnts["costa"] = new List<Ent> { ally };
            w.Self(s => { s.Dead = s.Down = s.DownFinish = true; s.DownLeft = s.DownMax = 30f; });
            // A chan event from the ally (A 8001) aimed at the player (C) with S revive makes the
            // downed screen name who is raising them.
            w.Push(new Ev { K = "chan", A = 8001, B = 5000, C = w.S.Id, S = "revive" });
            var screen = w.C.Do("screen");
            Assert.Contains("DERRUBADO", screen);
            Assert.Contains("Aliada está levantando você", screen);
            w.C.Do("key R");
            Assert.Contains("Aperte R de novo para confirmar.", w.C.Do("screen"));
            Assert.Empty(w.Sent("giveup"));
            w.C.Do("key R");
            w.WaitSent("giveup");
            // up again, with the ally downed beside: holding F revives her
            w.Self(s => { });
            // the server echoes the channel (1 s); once it is done the client sends the revive
            w.S.Push(new Ev { K = "chan", A = w.S.Id, B = 1000, C = 8001, S = "revive" });
            // The echoed channel lasts 1000 ms, so the 1.8 s hold outlasts it and the client sends
            // the finished revive before F is released.
            w.C.Do("key F 1.8");
            Assert.Equal(8001, w.Sent("revive_start")[0].A);
            Assert.Equal(8001, w.WaitSent("revive").A);
            // letting go of F cancels the channel (a revive_start with no target)
            for (int i = 0; i < 30 && w.Sent("revive_start")[^1].A != 0; i++) w.C.Do("wait 0.1");
            Assert.Equal(0, w.Sent("revive_start")[^1].A);
        }

        /// <summary>
        /// V toggles hostile mode: the first press sends A 1. Clicking its HUD timer opens the
        /// reputation panel, and the panel's cancel button sends A 0.
        /// </summary>
        [Fact]
        public void HostileModeAndTheReputationPanel()
        {
            using var w = new World("d14_a", zone: "costa");
            w.C.Do("key V");
            Assert.Equal(1, w.WaitSent("hostile").A);
            // The Self reports hostile mode switching on with 10 s left. The HUD line reads "Modo
            // Hostil em 1", and clicking it opens the panel.
            w.Self(s => { s.HostileTo = 1; s.HostileIn = 10f; s.Rep = -40; s.RepBand = 3; });
            w.C.Do("click Modo Hostil em 1");
            var s = w.C.Do("screen");
            Assert.Contains("Reputação", s);
            Assert.Contains("Modo Hostil ligando em", s);
            Assert.Contains("Fiança", s);
            w.C.Do("click Cancelar Modo Hostil [V]");
            w.C.Do("wait 0.3");
            Assert.Equal(new[] { 1, 0 }, w.Sent("hostile").Select(c => c.A));
        }

        [Fact]
        public void TheHudShowsStatusZoneAndServerNews()
        {
            using var w = new World("e1_a", zone: "costa");
            // The wait ends once the online count line shows 1, so the HUD has had its first
            // server status before the other texts are checked.
            var s = w.C.WaitFor("Online 1  •  ");
            foreach (var t in new[] { "Pe1_a", "1000 / 1000", "Costa dos Náufragos", "ZONA SEGURA", "MISSÃO 1 / 11", "Leque de Chumbo", "Label \"NE\"", " FPS" })
                Assert.Contains(t, s);
            // The clock is only checked to read 09 and some minute, so any minute inside that hour
            // passes.
            Assert.Matches("Label \"09:[0-5][0-9]\"", s);
            // Each event kind has its own place on the HUD: announce, kill feed, quest reward (A
            // is the silver shown as +50) and a plain server message.
            w.Push(new Ev { K = "announce", S = "O chefe despertou!" }, new Ev { K = "kill", S = "Ana derrotou Bia" },
                new Ev { K = "quest", S = "Missão cumprida", A = 50 }, new Ev { K = "msg", S = "Mensagem do servidor" });
            s = w.C.Do("screen");
            foreach (var t in new[] { "O chefe despertou!", "Ana derrotou Bia", "Missão cumprida   +50 prata", "Mensagem do servidor" })
                Assert.Contains(t, s);
        }

        [Fact]
        public void WorldMapSetsAndClearsAWaypoint()
        {
            using var w = new World("e2_a", zone: "costa");
            w.C.Do("key M");
            var s = w.C.Do("screen");
            Assert.Contains("Mundo e controles", s);
            Assert.Contains("Como progredir", s);
            var hint = World.At(s, "Clique no mapa para marcar um destino");
            // The test takes the map as a square whose side is the hint's width plus 8, ending at
            // the hint's top edge. It clicks three quarters across and halfway up that square.
            float side = hint[2] + 8f, x = hint[0] + side * 0.75f, y = hint[1] - side / 2f;
            w.C.Do($"mouse {x} {y}");
            w.C.Do("key Mouse0");
            s = w.C.Do("screen");
            Assert.Contains("botão direito apaga", s);
            // A left click sets a waypoint and shows its distance in metres; a right click clears
            // it, and a second M closes the map.
            Assert.Matches("Destino  •  [0-9]+ m", s);
            w.C.Do("key Mouse1");
            Assert.DoesNotContain("Destino  •", w.C.Do("screen"));
            w.C.Do("key M");
            Assert.DoesNotContain("Mundo e controles", w.C.Do("screen"));
        }

        [Fact]
        public void ChatTabsShortcutsLimitAndGlobalCooldown()
        {
            using var w = new World("e3_a", zone: "costa");
            // A second account in the same zone, run by a second client, is what receives the
            // local and global messages.
            Flows.Seed(w.Srv.Game, "e3_b").Chars[0].Zone = "costa";
            using var b = new Client("-server", w.Srv.Url);
            Flows.EnterWorld(b, "e3_b");
            // Return opens the chat field, the text is typed, and a second Return sends it.
            void Say(string text) { w.C.Do("key Return"); w.C.Do("type " + text); w.C.Do("key Return"); }
            Say("Olá pessoal");
            // A plain message goes out on channel 0 (local). The other client shows it with a
            // channel tag and author, and its Local tab counts one unread message.
            Assert.Equal(0, w.WaitSent("chat").A);
            var s = b.WaitFor("Olá pessoal", 10);
            Assert.Contains("[Local] Pe3_a: Olá pessoal", s);
            Assert.Contains("Button \"Local  1\"", s);
            // The /g prefix sends on channel 4 with the prefix removed. The second global message,
            // typed within 5 s, is held back with a cooldown message and stays in the field.
            Say("/g Bom dia a todos");
            Say("/g de novo");
            var sent = w.Sent("chat");
            Assert.Equal(2, sent.Count);
            Assert.Equal((4, "Bom dia a todos"), (sent[1].A, sent[1].S));
            s = w.C.Do("screen");
            Assert.Contains("Global: aguarde 5 s (1 mensagem a cada 5 s).", s);
            Assert.Contains("TextField \"de novo\"", s);
            s = b.WaitFor("Bom dia a todos", 10);
            Assert.Contains("Button \"Global  1\"", s);
            b.Do("click Global  1");
            s = b.Do("screen");
            Assert.Contains("[Global] Pe3_a: Bom dia a todos", s);
            Assert.DoesNotContain("Olá pessoal", s);
            // the field takes 160 characters at most
            w.C.Do("key Escape");
            w.C.Do("click Local");
            Say(new string('x', 170));
            for (int i = 0; i < 50 && w.Sent("chat").Count < 3; i++) w.C.Do("wait 0.1");
            // The 170-character line reaches the server cut to 160.
            Assert.Equal(160, w.Sent("chat")[^1].S.Length);
        }

        [Fact]
        public void SlashCommandsGoOutUnchanged()
        {
            using var w = new World("e4_a", zone: "costa");
            void Say(string text) { w.C.Do("key Return"); w.C.Do("type " + text); w.C.Do("key Return"); }
            // A bare channel shortcut only switches the sending channel and sends nothing. Other
            // slash commands go out on channel 0 with their text unchanged.
            Say("/g");
            Assert.Contains("Canal de envio: Global", w.C.Do("screen"));
            Assert.Empty(w.Sent("chat"));
            w.C.Do("key Escape");
            Say("/hp 500");
            Say("/spawn wolf");
            for (int i = 0; i < 50 && w.Sent("chat").Count < 2; i++) w.C.Do("wait 0.1");
            Assert.Equal(new[] { (0, "/hp 500"), (0, "/spawn wolf") }, w.Sent("chat").Select(c => (c.A, c.S)));
            w.Push(new Ev { K = "msg", S = "Vida ajustada para 500." });
            Assert.Contains("Vida ajustada para 500.", w.C.Do("screen"));
        }

        [Fact]
        public void MenuSensitivityVolumeAndQuit()
        {
            using var w = new World("e5_a", zone: "costa");
            w.C.Do("key Escape");
            var s = w.C.Do("screen");
            Assert.Contains("Continuar", s);
            Assert.Contains("Sensibilidade do mouse: 2,2", s);
            // the sliders in drawing order: sensitivity, then general, music and effects volume
            var sliders = s.Split('\n').Where(l => l.StartsWith("Slider")).Select(l => World.At(l, "Slider")).ToList();
            Assert.Equal(4, sliders.Count);
            // Clicking at half of the first slider moves the sensitivity from 2,2 to 3,3. The
            // click lands 15 px below each slider's top.
            w.C.Do($"mouse {sliders[0][0] + sliders[0][2] * 0.5f} {sliders[0][1] + 15}");
            w.C.Do("key Mouse0");
            // Clicking a quarter of the way along the general volume slider sets it to 25%.
            w.C.Do($"mouse {sliders[1][0] + sliders[1][2] * 0.25f} {sliders[1][1] + 15}");
            w.C.Do("key Mouse0");
            s = w.C.Do("screen");
            Assert.Contains("Sensibilidade do mouse: 3,3", s);
            Assert.Contains("Volume geral: 25%", s);
            w.C.Do("click Sair do jogo");
            // Quitting from the menu ends the client process with exit code 0.
            Assert.Equal(0, w.C.WaitExit());
        }

        [Fact]
        public void InterfaceScaleIsKeptAcrossARestart()
        {
            using var w = new World("e6_a", zone: "costa");
            w.C.Do("key Escape");
            w.C.Do("click Interface");
            var s = w.C.Do("screen");
            Assert.Contains("Tamanho da interface", s);
            Assert.Contains("Barra de habilidades:  100%", s);
            // Only the text after the skill bar label is searched, so the slider found is the one
            // under that label rather than an earlier one.
            var bar = World.At(s.Substring(s.IndexOf("Barra de habilidades:")), "Slider");
            w.C.Do($"mouse {bar[0] + bar[2] * 0.75f} {bar[1] + bar[3] / 2}");
            w.C.Do("key Mouse0");
            w.C.Do("click Mostrar bússola");
            s = w.C.Do("screen");
            Assert.Contains("Barra de habilidades:  125%", s);
            Assert.DoesNotContain("✓ Mostrar bússola", s);
            w.C.Do("click Voltar ao menu");
            w.C.Do("click Sair do jogo");
            Assert.Equal(0, w.C.WaitExit());
            // a restart with the same data folder keeps the choices (and the last login)
            using var again = new Client(w.C.Data, new[] { "-server", w.Srv.Url });
            s = again.WaitFor("Entrar");
            Assert.Contains("TextField \"e6_a\"", s);
            Flows.Fill(again, s, "Senha", Flows.Pass);
            again.Do("click Entrar");
            again.WaitFor("Trocar de conta");
            again.Do("click ENTRAR NO MUNDO");
            s = again.WaitFor("Enter para falar", 120);
            Assert.DoesNotContain("Label \"NE\"", s);
            // The skill's control on the new world screen must be more than 1.2 times as wide as
            // on the first session's screen, which was kept in w.Screen. The missing NE label
            // shows the compass stayed off.
            Assert.True(World.At(s, "Leque de Chumbo")[2] > World.At(w.Screen, "Leque de Chumbo")[2] * 1.2f, "the skill bar is drawn larger");
            again.Do("key Escape");
            again.Do("click Interface");
            Assert.Contains("Barra de habilidades:  125%", again.Do("screen"));
        }

        // The language chosen in the Interface panel turns the menu, the Interface and
        // Controles panels and the HUD's labels whole; -semTraducao reports none of their texts.
        [Fact]
        public void LanguageChosenInTheWorldTranslatesMenuPanelsAndHud()
        {
            // This test builds its own Server and Client because it needs the extra -semTraducao
            // argument, which World does not pass.
            using var srv = new Server();
            Flows.Seed(srv.Game, "e6_l");
            using var c = new Client("-server", srv.Url, "-semTraducao");
            Flows.EnterWorld(c, "e6_l");
            c.Do("key Escape");
            c.Do("click Interface");
            c.Do("click English");
            var s = c.Do("screen");
            Assert.Contains("Button \"Reset to default\"", s);
            Assert.Contains("Label \"Skill bar:  100%\"", s);
            c.Do("click Back to menu");
            s = c.Do("screen");
            Assert.Contains("Button \"Quit the game\"", s);
            Assert.Contains("Label \"Master volume: 100%\"", s);
            c.Do("click Controls");
            s = c.Do("screen");
            Assert.Contains("Label \"Move forward\"", s);
            Assert.Contains("Button \"Left mouse\"", s);
            c.Do("key Escape");
            s = c.WaitFor("Channel: Local   Enter to talk");
            foreach (var t in new[] { "\"Dodge\"", "\"Potion\"", "\"SAFE ZONE\"", "\"Focus 0 / 0\"", "QUEST 1 / ", "War of Conquest: the titan rises in" })
                Assert.Contains(t, s);
            c.Do("key Escape");
            c.Do("click Interface");
            c.Do("click Español");
            Assert.Contains("Button \"Volver al menú\"", c.Do("screen"));
            c.Do("key Escape");
            Assert.Contains("Canal: Local   Enter para hablar", c.WaitFor("\"Poción\""));
            // Lines starting with "[semtrad] " are taken from everything the client printed. The
            // text after " | " is each reported untranslated source text, and none may start with
            // the listed Portuguese texts.
            var miss = c.Log.ToString().Split('\n').Where(l => l.StartsWith("[semtrad] ")).Select(l => l.Substring(l.IndexOf(" | ") + 3)).ToArray();
            foreach (var pt in new[] { "Sair do jogo", "Voltar ao", "Interface", "Controles", "Andar para frente", "Esquiva", "Poção", "ZONA SEGURA", "Foco 0", "Canal:", "Guerra da Conquista" })
                Assert.DoesNotContain(miss, m => m.StartsWith(pt));
        }

        [Fact]
        public void RebindSwapsATakenKeyAndTheNewKeyWorks()
        {
            using var w = new World("e7_a", zone: "costa");
            w.C.Do("key Escape");
            w.C.Do("click Controles");
            var s = w.C.Do("screen");
            // the action's button is the one on the row of its name
            var name = World.At(s, "Esquiva (dash)");
            // The action's button is the first Button whose left edge lies right of the name's
            // box, with a vertical centre within 6 px of the name's centre.
            var btn = s.Split('\n').Where(l => l.StartsWith("Button")).Select(l => World.At(l, "Button"))
                .First(r => r[0] > name[0] + name[2] && Math.Abs(r[1] + r[3] / 2 - (name[1] + name[3] / 2)) < 6);
            w.C.Do($"mouse {btn[0] + btn[2] / 2} {btn[1] + btn[3] / 2}");
            w.C.Do("key Mouse0");
            Assert.Contains("aperte...", w.C.Do("screen"));
            w.C.Do("key X");
            s = w.C.Do("screen");
            // The backslash before the quote comes from how the screen line escapes a quote inside
            // a control's text.
            Assert.Contains("Fendas Infernais (Infâmia, Hora da Fenda)\\\" usava X e passou para C.", s);
            Assert.Contains("Button \"X •\"", s);
            Assert.Contains("Button \"C •\"", s);
            w.C.Do("click Voltar");
            w.C.Do("click Continuar");
            // After the swap, C no longer dodges and X does.
            w.C.Do("key C");
            w.C.Do("wait 0.3");
            Assert.Empty(w.Sent("dodge"));
            w.C.Do("key Escape");
            w.C.Do("key X");
            w.WaitSent("dodge");
        }
    }

    /// <summary>The rules the world jobs rest on that the client computes itself.</summary>
    public class WorldRules
    {
        /// <summary>
        /// ParseChannel returns -1 for any token that is not a known shortcut: an unknown slash
        /// command, a word without a slash, or null.
        /// </summary>
        [Theory]
        [InlineData("/l", Social.Local)] [InlineData("/S", Social.Local)] [InlineData("/local", Social.Local)]
        [InlineData("/p", Social.Party)] [InlineData("/gr", Social.Party)] [InlineData("/party", Social.Party)]
        [InlineData("/gu", Social.Guild)] [InlineData("/guilda", Social.Guild)]
        [InlineData("/g", Social.Global)] [InlineData("/GLOBAL", Social.Global)]
        [InlineData("/f", Social.Faction)] [InlineData("/facção", Social.Faction)]
        [InlineData("/hp", -1)] [InlineData("l", -1)] [InlineData(null, -1)]
        public void ChatShortcutsNameTheirChannel(string token, int channel) => Assert.Equal(channel, Social.ParseChannel(token));

        /// <summary>
        /// Cleaning collapses runs of whitespace into one space and trims the ends. It turns
        /// control characters into a space, swaps &lt; and &gt; for single angle quotes, and turns
        /// null into an empty string.
        /// </summary>
        [Theory]
        [InlineData("  olá \t\n  mundo  ", "olá mundo")]
        [InlineData("a\u0001b", "a b")]
        [InlineData("<color=red>x</color>", "‹color=red›x‹/color›")]
        [InlineData("", "")]
        [InlineData(null, "")]
        public void ChatTextIsCleaned(string text, string clean) => Assert.Equal(clean, Social.CleanChat(text));

        [Fact]
        public void ChatKeeps160CharactersAndNoHalfEmoji()
        {
            Assert.Equal(new string('a', 160), Social.CleanChat(new string('a', 200)));
            // 159 letters plus an emoji, which is two UTF-16 chars, would make 161; the whole
            // emoji is dropped rather than cut to 160 with half of it.
            Assert.Equal(new string('a', 159), Social.CleanChat(new string('a', 159) + "😀"));
            Assert.Equal(5f, Social.ChatCooldown(Social.Global));
            Assert.Equal(3f, Social.ChatCooldown(Social.Faction));
            Assert.Equal(1f, Social.ChatCooldown(Social.Local));
            Assert.Equal(0.5f, Social.ChatCooldown(Social.Guild));
            Assert.False(Social.IsChannel(Social.Sys));
            Assert.Equal("Sistema", Social.ChannelName(Social.Sys));
        }
    }

    [Collection("Engine")]
    public class WorldPrefRules
    {
        // PlayerPrefs live under TIDES_DATA: a folder of the test's own, never the user's
        public WorldPrefRules()
        {
            // The variable is set only when it is empty, so a value already set for the run is
            // kept.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TIDES_DATA")))
                Environment.SetEnvironmentVariable("TIDES_DATA", System.IO.Directory.CreateTempSubdirectory("tides-world").FullName);
        }

        [Fact]
        public void RebindSwapsTheTakenKeyExceptFoodAndChest()
        {
            Binds.ResetAll();
            Binds.Set("dash", UnityEngine.KeyCode.X);
            // Giving dash the X key moves the action that held X, fendas, onto dash's old C.
            Assert.Equal((UnityEngine.KeyCode.X, UnityEngine.KeyCode.C), (Binds.Get("dash"), Binds.Get("fendas")));
            Assert.Equal((int)UnityEngine.KeyCode.X, UnityEngine.PlayerPrefs.GetInt("tides.bind.dash"));
            // food and chest may keep one key; what had the new key gets none while food still holds the old one
            Binds.Set("chest", UnityEngine.KeyCode.G);
            // Giving chest G leaves skins, which held G, with no key, while food keeps E. Setting
            // chest back to E then lets chest and food share E.
            Assert.Equal((UnityEngine.KeyCode.None, UnityEngine.KeyCode.E), (Binds.Get("skins"), Binds.Get("food")));
            Binds.Set("chest", UnityEngine.KeyCode.E);
            Assert.Equal((UnityEngine.KeyCode.E, UnityEngine.KeyCode.E, UnityEngine.KeyCode.None), (Binds.Get("chest"), Binds.Get("food"), Binds.Get("skins")));
            Assert.True(Binds.Changed);
            Binds.ResetAll();
            Assert.False(Binds.Changed);
            Assert.Equal(UnityEngine.KeyCode.None, Binds.Get("nada"));
            Assert.Equal(("5", "Num 3", "Mouse esq.", "Shift"), (Binds.Name(UnityEngine.KeyCode.Alpha5), Binds.Name(UnityEngine.KeyCode.Keypad3),
                Binds.Name(UnityEngine.KeyCode.Mouse0), Binds.Short(UnityEngine.KeyCode.RightShift)));
            Assert.True(Binds.Reserved(UnityEngine.KeyCode.Return) && !Binds.Reserved(UnityEngine.KeyCode.F));
        }

        /// <summary>
        /// With no choice set, PotionIndex returns the first of the strongest potions (index 2 of
        /// food, t1, t3, t3). A chosen potion that is held wins, one that is not held falls back to
        /// the strongest, and no potion gives -1.
        /// </summary>
        [Fact]
        public void QuickPotionDrinksTheChosenOrTheStrongest()
        {
            GameData.Build();
            var self = new SelfState();
            foreach (var id in new[] { "food_soup_t1", "potion_t1", "potion_t3", "potion_t3" }) self.Inv.Add(new ItemStack(id, 1));
            WeaponSystem.PotionPick = "";
            Assert.Equal(2, WeaponSystem.PotionIndex(self));
            WeaponSystem.PotionPick = "potion_t1";
            Assert.Equal(1, WeaponSystem.PotionIndex(self));
            WeaponSystem.PotionPick = "potion_t2";
            Assert.Equal(2, WeaponSystem.PotionIndex(self));
            self.Inv.RemoveRange(1, 3);
            Assert.Equal(-1, WeaponSystem.PotionIndex(self));
            // PotionPick is static, so it is set back to empty for the other tests in the process.
            WeaponSystem.PotionPick = "";
        }
    }
}
