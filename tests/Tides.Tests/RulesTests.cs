/*
 * Checks client-side rules that don't need gameplay: validating and masking the account form's
 * fields, looking up loadout slots, the order of the game-data builders, how a tick reply travels
 * from JSON through a server session into Net.I, rift zone naming, layout and gates, gold fees and
 * premium discounts, and water lookup. Tests that read GameData first call Built, which starts the
 * build and polls until it looks finished. GameData is shared with other tests. The tick test runs
 * a real Server, signs a player in, replaces that session's views and waits until the client's
 * copies change.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Tides.Tests
{
    /// <summary>The rules the client's own helper and view classes carry. In the engine collection: one
    /// test boots the client, and GameData is shared state.</summary>
    [Collection("Engine")]
    public class RulesTests
    {
        /// <summary>GameData built to its last builder (another test's server may be building it on its thread).</summary>
        static void Built()
        {
            // Polls for up to 60000 ms, taking the "reputacao" system as the sign that building is
            // done. An InvalidOperationException while reading Systems counts as not yet built, so
            // the loop keeps polling instead of failing.
            GameData.Build();
            Assert.True(SpinWait.SpinUntil(() => { try { return GameData.Systems.Contains("reputacao"); } catch (InvalidOperationException) { return false; } }, 60000));
        }

        [Fact]
        public void AccountFormChecksEmailAndName()
        {
            Assert.Equal("ana@porto.com", Proto.CleanEmail("  Ana@Porto.COM "));
            Assert.True(Proto.ValidEmail("  Ana@Porto.COM "));
            Assert.True(Proto.ValidEmail("ana.maria@mail.porto.com.br"));
            // A domain with no dot is rejected, as are a space in the local part, a doubled @ and
            // null.
            Assert.False(Proto.ValidEmail("ana@porto"));
            Assert.False(Proto.ValidEmail("ana maria@porto.com"));
            Assert.False(Proto.ValidEmail("ana@@porto.com"));
            Assert.False(Proto.ValidEmail(null));

            // Outer spaces are trimmed and the run of inner spaces collapses to one.
            Assert.Equal("Ana Maria", Proto.CleanName("  Ana    Maria "));
            Assert.True(Proto.ValidFullName("  Ana    Maria "));
            // Accented letters, apostrophes and hyphens are accepted; a single letter, a digit and
            // a 41-letter name are not.
            Assert.True(Proto.ValidFullName("José d'Ávila-Neto"));
            Assert.False(Proto.ValidFullName("A"));
            Assert.False(Proto.ValidFullName("Ana2"));
            Assert.False(Proto.ValidFullName(new string('a', 41)));

            // Only the first letter of the local part stays, with three stars after it ("joao"
            // becomes "j***"), and the domain is kept. Null masks to an empty string.
            Assert.Equal("j***@x.com", Proto.MaskEmail("joao@x.com"));
            Assert.Equal("", Proto.MaskEmail(null));
        }

        [Fact]
        public void LoadoutNamesTheItemSavedInEachSlot()
        {
            // A new loadout has no slots, and a lookup of any slot then yields "" rather than
            // null.
            var lo = new Loadout();
            Assert.True(lo.Empty);
            Assert.Equal("", lo.IdOf("weapon"));
            lo.Slots.Add(new LoadoutSlot { Slot = "weapon", Id = "w_bow_t3", Q = 2 });
            // A slot entry with a null Id still makes the loadout non-empty, but its lookup reads
            // as "".
            lo.Slots.Add(new LoadoutSlot { Slot = "head", Id = null });
            Assert.False(lo.Empty);
            Assert.Equal("w_bow_t3", lo.IdOf("weapon"));
            Assert.Equal("", lo.IdOf("offhand"));
            Assert.Equal("", lo.IdOf("head"));
        }

        [Fact]
        public void GameBuildersRunInTheirOrder()
        {
            // Without the full build, the titles added by the later builders (orders 75 to 85)
            // could be missing.
            Built();
            // BuildRoutine (Order 60) starts Titles and Agenda afresh; what the later builders add stays.
            Assert.Equal("Campeão de Cristal", GameData.Titles["league_1"]);          // BuildLiga, 75
            Assert.Equal("Infame da Temporada", GameData.Titles["board_fenda"]);      // BuildRifts, 80
            Assert.Equal("Honrado", GameData.Titles[GameData.HonoredTitle]);         // BuildReputacao, 85
            Assert.Contains(GameData.Agenda, a => a.Id == "rift_hour");
        }

        [Fact]
        public void TickViewsReachNetAsTheServerSendsThem()
        {
            // A tick reply as the server writes it: JsonUtility's field names, nested rows and lists.
            const string json = @"{""Ok"":true,""Seq"":3,""Stage"":0,
              ""Chars"":[{""Name"":""Ana"",""Faction"":2,""Weapon"":""w_bow_t3"",""Power"":812,""Fame"":5000000000,""Zone"":""elarion"",""Appearance"":""""}],
              ""Market"":{""Ver"":4,""AtDesk"":true,""Item"":""ore_t4"",""Last"":120,""Avg7"":118,
                ""Buys"":[{""Price"":118,""Amount"":40,""Orders"":3}],""Sells"":[{""Price"":125,""Amount"":7,""Orders"":1}],
                ""Hist"":[{""Ago"":1,""Avg"":119,""Min"":110,""Max"":130,""Vol"":900}],
                ""Mine"":[{""Id"":77,""Buy"":true,""Price"":118,""Amount"":10,""Hours"":48,""Remote"":false,""Item"":{""Id"":""ore_t4"",""N"":10,""Q"":1}}],
                ""Holds"":[{""Item"":""ore_t4"",""Silver"":300,""Hours"":2}]},
              ""Mail"":{""Ver"":2,""Max"":50,""SendCost"":25,""Rows"":[{""Id"":5,""Kind"":""sale"",""From"":""Mercado"",""Title"":""Venda"",""Read"":false,
                ""Silver"":300,""Items"":[{""Id"":""ore_t4"",""N"":2}],""AgeMin"":3,""Hours"":-1}]},
              ""GoldMkt"":{""Ver"":0,""Last"":999},
              ""Self"":{""Ver"":3,""Name"":""Ana"",
                ""Loadouts"":[{""Name"":""Caçada"",""Pick"":""abab-"",""PickFam"":""bow"",""Slots"":[{""Slot"":""weapon"",""Id"":""w_bow_t3"",""Q"":2}],""Extra"":[{""Id"":""potion_hp_t2"",""N"":5}]}],
                ""Rift"":{""In"":true,""Size"":2,""Tier"":4,""Hall"":1,""Kills"":[18,3,0],""Need"":[11,11,11],""Mates"":[{""Name"":""Ana"",""St"":1}],""Result"":{""Seq"":1,""Lethal"":true,""Silver"":7000000000}},
                ""Trail"":{""On"":true,""Prey"":""stag"",""Dir"":90.5,""Far"":2}}}";
            // Fame is 5000000000, which is past int's range, so this checks that the field parses
            // as a long.
            var reply = JsonUtility.FromJson<TickReply>(json);
            Assert.Equal(5000000000L, reply.Chars[0].Fame);
            Assert.Equal(812, reply.Chars[0].Power);

            // The using declaration disposes the server when the test ends.
            using var srv = new Server();
            RulesBoot.SignIn(srv, "json_1");
            var s = srv.Game.SessionOf("json_1");
            // The session's views are swapped while holding the lock on srv.Game. The server then
            // delivers them to the signed-in client.
            lock (srv.Game) s.Views = reply;
            // Waits for the market view's Ver of 4 to reach Net.I; the other views are read only
            // after that.
            RulesBoot.Until(() => Net.I.Market.Ver == 4, 10);

            var m = Net.I.Market;
            Assert.Equal(("ore_t4", 120, 118), (m.Item, m.Last, m.Avg7));
            Assert.Equal((118, 40, 3), (m.Buys[0].Price, m.Buys[0].Amount, m.Buys[0].Orders));
            Assert.Equal(125, m.Sells[0].Price);
            Assert.Equal(130, m.Hist[0].Max);
            Assert.Equal((77, true, 48, "ore_t4", 10), (m.Mine[0].Id, m.Mine[0].Buy, m.Mine[0].Hours, m.Mine[0].Item.Id, m.Mine[0].Item.N));
            Assert.Equal(300, m.Holds[0].Silver);
            var mail = Net.I.Mail;
            Assert.Equal((2, 50, 25), (mail.Ver, mail.Max, mail.SendCost));
            Assert.Equal(("sale", 300, -1, "ore_t4"), (mail.Rows[0].Kind, mail.Rows[0].Silver, mail.Rows[0].Hours, mail.Rows[0].Items[0].Id));
            // A view with Ver 0 leaves the client's copy alone.
            Assert.Equal(0, Net.I.GoldMkt.Last);

            var me = Net.I.Self;
            Assert.Equal("Ana", me.Name);
            Assert.Equal("w_bow_t3", me.Loadouts[0].IdOf("weapon"));
            Assert.Equal(5, me.Loadouts[0].Extra[0].N);
            Assert.Equal((18, 1), (me.Rift.Kills[0], me.Rift.Mates[0].St));
            Assert.True(me.Rift.Result.Lethal);
            Assert.Equal(7000000000L, me.Rift.Result.Silver);
            // 90.5 is exact in a float, so the direction can be compared without a tolerance.
            Assert.Equal(("stag", 90.5f, 2), (me.Trail.Prey, me.Trail.Dir, me.Trail.Far));
        }

        [Fact]
        public void RiftZonesQueuesLayoutAndGates()
        {
            Built();
            // The zone id combines size and tier: size 5, tier 6 gives "hg5_t6".
            string id = RiftProto.Zone(5, 6);
            Assert.Equal("hg5_t6", id);
            Assert.True(RiftProto.IsZone(id));
            Assert.False(RiftProto.IsZone(GameData.RiftMapId(5, 6)));   // the map item, not the zone
            Assert.False(RiftProto.IsZone("porto"));
            var z = GameData.Zones[id];
            // Size and tier are read back from the zone data itself, not from the id.
            Assert.Equal((5, 6), (GameData.RiftSizeOf(z), GameData.RiftTierOf(z)));

            // Queue names "rift2" and "rift5" give team sizes 2 and 5; a queue that isn't a rift
            // gives 0.
            Assert.Equal((2, 5, 0), (RiftProto.QueueSize("rift2"), RiftProto.QueueSize("rift5"), RiftProto.QueueSize("arena")));
            Assert.Equal("Fenda Infernal 5v5", ArenaProto.ModeName("rift5"));
            Assert.Equal(("não letal", "letal", "letal total"), (RiftProto.LethalName(0), RiftProto.LethalName(1), RiftProto.LethalName(2)));

            // South to north: antechamber, hall, gate, hall, gate, hall, gate, arena, gate, antechamber.
            var lay = RiftLayout.Of(5);
            // Players spawn at the southern edge of the layout.
            Assert.Equal(lay.SouthZ, z.SpawnZ);
            // Starting 10 units north of SouthZ makes hall 0 begin past the southern antechamber.
            float last = lay.SouthZ + 10f;
            for (int g = 0; g < 3; g++)
            {
                var h = lay.Halls[g];
                // Each hall must lie strictly between the previous gate and its own gate, with Z0
                // < Z1.
                Assert.True(last < h.Z0 && h.Z0 < h.Z1 && h.Z1 < lay.GateZ[g], "hall " + g);
                last = lay.GateZ[g];
            }
            // The arena sits between gate 2 and gate 3, and gate 3 stays more than 10 units short
            // of NorthZ, which leaves room for the northern antechamber.
            Assert.True(last < lay.Arena.Z0 && lay.Arena.Z1 < lay.GateZ[3] && lay.GateZ[3] < lay.NorthZ - 10f);
            // The layout is centred on z = 0: SouthZ equals -NorthZ to three decimals.
            Assert.Equal(0f, lay.SouthZ + lay.NorthZ, 3);
            // The northern end, plus its 10-unit margin, must fit inside half the zone's size.
            Assert.True(lay.NorthZ + 10f < z.Size / 2f);
            // The 5v5 arena reaches further east than the 2v2 one.
            Assert.True(RiftLayout.Of(5).Arena.X1 > RiftLayout.Of(2).Arena.X1);

            // Hall 1 under way: gate 0 is open, 1 and 2 closed; the north door opens at the end.
            var rf = new RiftState { In = true, Hall = 1 };
            // With Hall = 1, gate 0 is open, gates 1 and 2 are closed, and gate 3 stays closed
            // until Over is set.
            Assert.Equal((true, false, false, false), (rf.GateOpen(0), rf.GateOpen(1), rf.GateOpen(2), rf.GateOpen(3)));
            rf.Over = true;
            Assert.True(rf.GateOpen(3));
        }

        [Fact]
        public void GoldFeeAndPremiumPacks()
        {
            // The gold market fee: 3% of the silver, nothing on no trade.
            Assert.Equal(300, GoldRules.Fee(10_000));
            // 3% of 1,000,000,000 silver is 30,000,000, which also checks that the fee takes a
            // long.
            Assert.Equal(30_000_000, GoldRules.Fee(1_000_000_000L));
            Assert.Equal(0, GoldRules.Fee(0));
            // 3% of 10 silver is 0.3, yet the fee must still be at least 1.
            Assert.True(GoldRules.Fee(10) >= 1);

            // The smallest pack has no discount; each bigger pack costs less per day.
            Assert.Equal(GoldRules.PremiumDays.Length, GoldRules.PremiumGold.Length);
            Assert.Equal(0f, GoldRules.PremiumDiscount(GoldRules.PremiumDays[0]));
            // A 5-day pack also gets no discount.
            Assert.Equal(0f, GoldRules.PremiumDiscount(5));
            // Each longer pack must give a strictly larger discount than the one before it.
            for (int i = 1; i < GoldRules.PremiumDays.Length; i++)
                Assert.True(GoldRules.PremiumDiscount(GoldRules.PremiumDays[i]) > GoldRules.PremiumDiscount(GoldRules.PremiumDays[i - 1]));
        }

        [Fact]
        public void FishingWaterOfAPoint()
        {
            Built();
            var bosque = GameData.Zones["bosque"];
            // The point at LakeX, z = -10 lies inside the lake in the "bosque" zone.
            Assert.Equal("lake", GameData.WaterAt(bosque, GameData.LakeX, -10f)?.Kind);
            // A point 0.5 inside the lake's radius still counts as lake.
            Assert.Equal("lake", GameData.WaterAt(bosque, GameData.LakeX, -10f + GameData.LakeR - 0.5f)?.Kind);
            Assert.Null(GameData.WaterAt(bosque, GameData.LakeX + 15f, 5f));   // 21 m from the centre: dry
            // Takes the first rectangular (non-circle) water found in any zone.
            var sea = GameData.Zones.Values.SelectMany(zd => zd.Water).First(w => !w.Circle);
            // Has includes the rectangle's edges: the corner at X1, Z0 is inside, but 0.1 past X1
            // is not.
            Assert.True(sea.Has(sea.X1, sea.Z0));
            Assert.False(sea.Has(sea.X1 + 0.1f, sea.Z0));
        }
    }
}
