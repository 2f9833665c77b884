using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tides.Server;
using Xunit;

namespace Tides.Tests
{
    public class PanelTests
    {
        static ItemStack It(string id, int n = 1, int q = 0) => new ItemStack(id, n, q);

        // I opens the bag and the paper doll; a tap on an item offers its actions; the bin asks first.
        [Fact]
        public void InventoryEquipsUsesAndTrashesAfterAsking()
        {
            using var d = new World("inv_f1", s => { s.Silver = 1200; s.Inv.AddRange(new[] { It("a_leather_chest_t2", 1, 1), It("potion_t1", 5), It("wood_t1", 30) }); });
            d.C.Do("key I");
            var s = d.C.WaitFor("Mochila  3/48");
            Assert.Contains("Pistola Rústico", s);
            Assert.Contains("Prata 1.200", s);
            s = d.Tap("PEI");
            Assert.Contains("Gibão de Couro Reforçado", s);
            d.C.Do("click Equipar");
            Assert.Equal(0, d.Take("equip").A);
            d.Tap("POÇ");
            d.C.Do("click Usar");
            Assert.Equal(1, d.Take("use").A);
            d.Tap("POÇ");
            d.C.Do("click Lixeira");
            d.C.WaitFor("Destruir Poção de Vida Rústico (você tem 5)?");
            d.C.Do("click Tudo");
            d.C.Do("click Destruir 5");
            var t = d.Take("trash");
            Assert.Equal(("potion_t1", 1, 5), (t.Id, t.A, t.B));
        }

        // Dragging arranges the bag, equips on the item's own slot (another slot only says where it
        // goes), takes gear off into the bag and asks before the bin destroys.
        [Fact]
        public void InventoryDragsBetweenBagSlotsEquipmentAndTheBin()
        {
            using var d = new World("inv_drag", s => s.Inv.AddRange(new[] { It("a_leather_chest_t2", 1, 1), It("potion_t1", 5), It("wood_t1", 30) }));
            d.C.Do("key I");
            var s = d.C.WaitFor("Mochila  3/48");
            var (chest, pot, wood, gun) = (World.Spot(s, "PEI"), World.Spot(s, "POÇ"), World.Spot(s, "MAD"), World.Spot(s, "PIS"));
            float row = World.Spot(s, "Label \"Peito\"").y - World.Spot(s, "Label \"Arma\"").y;
            void Drag((float x, float y) from, float x, float y)
            {
                d.C.Do(FormattableString.Invariant($"mouse {from.x} {from.y}"));
                d.C.Do(FormattableString.Invariant($"drag {x} {y} 0.3"));
                d.C.Do("wait 0.4");
            }
            Drag(pot, wood.x, wood.y);
            var m = d.Take("inv_move");
            Assert.Equal((1, 2), (m.A, m.B));
            Drag(chest, gun.x, gun.y);
            d.C.WaitFor("Esse item vai no espaço Peito.");
            Drag(chest, gun.x, gun.y + row);
            Assert.Equal(0, d.Take("equip").A);
            Drag(gun, wood.x + 3 * (wood.x - pot.x), wood.y);
            var u = d.Take("unequip");
            Assert.Equal(("weapon", "5"), (u.Id, u.S));
            Drag(chest, World.Spot(s, "LIXEIRA").x, World.Spot(s, "LIXEIRA").y);
            d.C.WaitFor("Destruir Gibão de Couro Reforçado");
        }

        // A saved set shows its pieces, a click or its key wears it, a right click saves the next one
        // (with the bag's potions and food), and a wear that came up short offers to buy what was missing.
        [Fact]
        public void LoadoutsWearSaveAndOfferWhatWasMissing()
        {
            using var d = new World("lo_f2", s =>
            {
                s.LoadoutMax = 3; s.Chest = It("a_leather_chest_t2", 1, 2);
                s.Loadouts.Add(new Loadout { Name = "Caça", Slots = { new LoadoutSlot { Slot = "weapon", Id = "w_pistol_t1" }, new LoadoutSlot { Slot = "chest", Id = "a_leather_chest_t2", Q = 1 } }, Extra = { It("potion_t1", 5) } });
                s.Inv.AddRange(new[] { It("potion_t1", 5), It("food_soup_t1", 2), It("potion_t1", 3) });
            });
            d.C.Do("key I");
            var (x, y) = World.Spot(d.C.WaitFor("Conjuntos"), "Conjuntos");
            d.C.Do(FormattableString.Invariant($"mouse {x + 59} {y}"));
            var s = d.C.WaitFor("Clique: vestir (F1)");
            Assert.Contains("Gibão de Couro Reforçado (Bom ou melhor)", s);
            d.C.Do("key Mouse0");
            Assert.Equal(0, d.Take("lo_equip").A);
            d.C.Do("key F2");
            Assert.Equal(1, d.Take("lo_equip").A);

            d.C.Do(FormattableString.Invariant($"mouse {x + 91} {y}"));
            d.C.Do("key Mouse1");
            d.C.WaitFor("Conjunto 2  (vazio)");
            d.Type("TextField \"\"", "Mergulho");
            d.C.Do("click Salvar");
            var save = d.Take("lo_save");
            Assert.Equal((1, 0, "Mergulho", "potion_t1:8,food_soup_t1:2"), (save.A, save.B, save.S, save.S2));

            d.S.Push(new Ev { K = "loadout", B = 1, S = "a_plate_head_t2" });
            d.C.WaitFor("Faltou no conjunto");
            d.Forget();
            d.C.Do("click Comprar");
            Assert.Equal(2, d.Take("mk_list", m => m.S == "Elmo de Placas").A);
        }

        // K shows the weapon tree with each family's mastery; a level far enough along is finished
        // with learning points after a second tap.
        [Fact]
        public void MasteryTreeLearnsALevelWithPoints()
        {
            using var d = new World("ms_f3", s =>
            {
                s.Learn = 1500; s.LearnMax = 5000; s.Fame = 120000;
                s.Mastery.Add(new MasteryEntry { Id = "pistol", Lv = 12, Xp = 400 });
                s.Mastery.Add(new MasteryEntry { Id = "sabre", Lv = 4, Xp = 50 });
            });
            d.C.Do("key K");
            var s = d.C.WaitFor("Árvore de armas");
            Assert.Contains("Pontos de Aprendizado 1.500 / 5.000", s);
            Assert.Contains("Maestria 12  •  400 / 1663", s);
            Assert.Contains("Maestria 4  •  50 / 320", s);
            d.C.Do("click Aprender Maestria (4 pontos)");
            d.C.Do("click Confirmar: 4 pontos");
            var c = d.Take("learn");
            Assert.Equal(("pistol", 0), (c.Id, c.A));
        }

        // In the weapon's detail a tap on another option of a slot sends the new pick string, and a
        // locked option only says when it opens.
        [Fact]
        public void SkillPickEditorSendsThePickString()
        {
            using var d = new World("pk_f4", s => s.Mastery.Add(new MasteryEntry { Id = "pistol", Lv = 12, Xp = 300, Pick = "abab-" }));
            d.C.Do("key K");
            d.C.WaitFor("Bala de Sal  M12");
            d.Tap("Tiro Explosivo");
            var c = d.Take("pick");
            Assert.Equal(("pistol", "aaab-"), (c.Id, c.S));
            d.Tap("Coronhada");
            d.C.WaitFor("Coronhada libera na maestria 25 de Pistola.");
        }

        // G shows the worn outfit and takes it off; the plain outfit is always offered.
        [Fact]
        public void WardrobeShowsTheWornSkinAndTakesItOff()
        {
            using var d = new World("wd_f9", s => { s.Skin = "fk_king"; s.Skins.AddRange(new[] { "fk_king", "fk_queen" }); s.Silver = 7000; });
            d.C.Do("key G");
            var s = d.C.WaitFor("Guarda-Roupa");
            Assert.Contains("Coleção Reino", s);
            Assert.Contains("✔ Vestindo agora", s);
            Assert.Contains("Roupa de Camponês", s);
            Assert.Contains("Prata: 7.000", s);
            d.C.Do("click Tirar a skin");
            Assert.Equal("", d.Take("skin").Id);
        }

        // J lists the season's reward cards; a reached level is claimed, a claimed one says so.
        [Fact]
        public void BattlePassClaimsAReachedLevel()
        {
            using var d = new World("bp_f10", s => { s.PassXp = 2600; s.PassClaimed.Add(1); });
            d.C.Do("key J");
            var s = d.C.WaitFor("Temporada 1 — nível 2 de 20");
            Assert.Contains("✔ Retirado", s);
            Assert.Contains("5× Poção de Vida Reforçado", s);
            Assert.Contains("Button \"Bloqueado\"", s);
            d.C.Do("click Retirar");
            Assert.Equal(2, d.Take("pass_claim").A);
        }

        // Island workshops: the lot of the given kind built three metres ahead of the island's spawn.
        static void Workshop(SelfState s, string kind)
        {
            var z = GameData.Zones["ilha"];
            for (int i = 0; i < Rules.FarmMaxLots; i++) { s.FarmLots.Add(i == 12 ? kind : ""); s.FarmX.Add(z.SpawnX); s.FarmZ.Add(z.SpawnZ + 3f); s.FarmLv.Add(1); }
        }

        // F at a station lists its recipes; a recipe shows what the bag holds of each ingredient,
        // the focus cost, and crafts a count with focus.
        [Fact]
        public void StationCraftsWithFocus()
        {
            using var d = new World("cr_f5", s => { Workshop(s, "serraria"); s.Focus = 3000; s.FocusMax = 30000; s.Inv.AddRange(new[] { It("wood_t1", 30), It("plank_t1", 4) }); }, "ilha");
            d.C.WaitFor("Serraria — nível 1");
            d.C.Do("key F");
            var s = d.C.WaitFor("Tábua Etérea");
            Assert.Contains("Vara de Pesca Régio", s);
            d.C.Do("click Tábua Bruta");
            s = d.C.WaitFor("30 / 3   Madeira Bruta");
            Assert.Contains("18 de Foco por refino (você tem 3000)", s);
            d.C.Do("click Usar Foco");
            d.C.Do("click Fabricar x5");
            var c = d.Take("craft");
            Assert.Equal(("plank_t1", 5, 1), (c.Id, c.A, c.B));
        }

        // The forge's tabs: salvage marked gear after a confirmation, enchant the weapon with runes,
        // convert runes to souls, meld fragments into an artifact piece.
        [Fact]
        public void ForgeSalvagesEnchantsConvertsAndMelds()
        {
            Action<SelfState> forge = s =>
            {
                Workshop(s, "forja"); s.Silver = 25000; s.Weapon = It("w_pistol_t2", 1, 1);
                s.Inv.AddRange(new[] { It("a_leather_chest_t2", 1, 1), It("w_sabre_t2", 1, 2), It("rune_t2", 32), It("artfrag_t2", 10) });
            };
            using var d = new World("fg_f6", forge, "ilha");
            d.C.WaitFor("Forja — nível 1");
            d.C.Do("key F");
            d.C.WaitFor("Desmanchar");
            d.C.Do("click Desmanchar");
            d.Tap("SAB");
            d.C.Do("click Desmanchar 1 (52 prata)");
            d.C.Do("click Confirmar: desmanchar 1 por 52 prata");
            Assert.Equal("1", d.Take("salvage").S);
            // a mark is a place in the grid: when the bag's gear changes order, the marks go
            Assert.Contains("Desmanchar 1 (52 prata)", d.Tap("SAB"));
            d.Self(x => { forge(x); x.Inv.Reverse(); });
            Assert.DoesNotContain("Desmanchar 1", d.C.Do("screen"));
            d.C.Do("click Encantar");
            var s = d.C.WaitFor("30× Runa Entalhada (você tem 32)   •   600 prata");
            Assert.Contains("Próximo nível: .1  — +5% de dano", s);
            d.C.Do("click Encantar para .1");
            Assert.Equal("weapon", d.Take("enchant").Id);
            d.C.Do("click Converter");
            d.C.Do("click → Alma (6)");
            var c = d.Take("rune_conv");
            Assert.Equal(("rune_t2", 6, 0), (c.Id, c.A, c.B));
            d.C.Do("click Fundir artefato");
            d.C.Do("click Sortear peça (10)");
            d.C.Do("click Confirmar: sortear peça");
            c = d.Take("art_meld");
            Assert.Equal(("", 2), (c.Id, c.A));
        }

        // The capital's vendor sells from its list and buys from the bag at half the value.
        [Fact]
        public void VendorBuysAndSells()
        {
            using var d = new World("vd_f7", s => { s.Silver = 900; s.Inv.AddRange(new[] { It("a_leather_chest_t2", 1, 1), It("wood_t1", 30) }); });
            var s = d.Talk("mercado");
            Assert.Contains("Poção de Vida Rústico\\n48 prata", s);
            Assert.Contains("Vender — selecione um item da mochila (50% do valor)", s);
            d.Tap("Button \"x10\"", 1);
            var c = d.Take("buy");
            Assert.Equal(("potion_t1", 10), (c.Id, c.A));
            d.Tap("MAD");
            d.C.Do("click Vender tudo");
            c = d.Take("sell");
            Assert.Equal((1, 30), (c.A, c.B));
        }

        // The bank shows its tabs and the bag; a tap moves an item either way, a new tab is bought
        // and a tab renamed.
        [Fact]
        public void BankStoresTakesAndNamesTabs()
        {
            using var d = new World("bk_f8", s =>
            {
                s.Silver = 9000; s.Inv.AddRange(new[] { It("potion_t1", 5), It("wood_t1", 30) });
                s.Tabs.Add(new BankTab { Name = "Geral", Items = { It("ore_t1", 9), It("bar_t1", 2) } }); s.Tabs.Add(new BankTab());
            });
            var s = d.Talk("banco");
            Assert.Contains("Cofre  2/96 no total  •  2/6 abas", s);
            Assert.Contains("+ Aba 3", s);
            d.Tap("MAD");
            var c = d.Take("bank_put");
            Assert.Equal((1, 0), (c.A, c.B));
            d.Tap("MIN");
            c = d.Take("bank_take");
            Assert.Equal((0, 0), (c.A, c.B));
            d.Type("TextField \"Geral\"", "Minas");
            d.C.Do("click Renomear");
            c = d.Take("bank_name");
            Assert.Equal((0, "Minas"), (c.B, c.S));
            var (x, y) = World.Spot(d.C.Do("screen"), "+ Aba 3");
            d.C.Do(FormattableString.Invariant($"mouse {x} {y}"));
            d.C.Do("key Mouse0");
            d.C.Do("key Mouse0");
            Assert.NotNull(d.Take("bank_buy"));
        }

        // The black market asks for its list on opening, shows what it wants at the day's prices and
        // buys loot from the bag, paying more for a better quality.
        [Fact]
        public void BlackMarketShowsPricesAndBuysLoot()
        {
            using var d = new World("bm_g3", s =>
            {
                s.Inv.AddRange(new[] { It("a_leather_chest_t2", 1, 1), It("w_sabre_t2", 1, 2), It("wood_t1", 30) });
                s.Black = new BlackView { Ver = 1, AtNpc = true, Rows = { new BlackRow { Id = "w_sabre_t2", Price = 180, Want = 3 }, new BlackRow { Id = "a_leather_chest_t2", E = 1, Price = 260, Want = 2 } } };
            });
            var s = d.Talk("mercado_negro");
            Assert.Equal(1, d.Take("bm_view").A);
            Assert.Contains("2 de 2 itens procurados", s);
            Assert.Contains("quer 3  •  você tem 1", s);
            Assert.Contains("Gibão de Couro Reforçado .1", s);
            Assert.Contains("260\\nprata (Normal)", s);
            d.C.Do("click Vender Excelente (~198)");
            d.C.Do("click Confirmar");
            var c = d.Take("bm_sell");
            Assert.Equal(("w_sabre_t2", 1), (c.Id, c.A));
        }

        static MarketView Book() => new MarketView
        {
            Ver = 4, TaxPermille = 80, TaxDesk = 80, TaxRemote = 120, FeePermille = 25, MaxOrders = 10, Days = 30, Pages = 2, Total = 25,
            Item = "potion_t1", Last = 29, Avg7 = 25, Vol24 = 100,
            Items = { new MkItemRow { Id = "potion_t1", MinSell = 30, MaxBuy = 20, SellQty = 40, Avg7 = 25, Vol24 = 100 },
                      new MkItemRow { Id = "wood_t1", MinSell = 3, MaxBuy = 2, SellQty = 900, Avg7 = 3, Vol24 = 5000 } },
            Sells = { new MkLevel { Price = 30, Amount = 12, Orders = 2 }, new MkLevel { Price = 32, Amount = 28, Orders = 3 } },
            Buys = { new MkLevel { Price = 20, Amount = 50, Orders = 4 }, new MkLevel { Price = 18, Amount = 10, Orders = 1 } },
            Hist = { new MkDay { Ago = 1, Avg = 26, Min = 24, Max = 30, Vol = 80 }, new MkDay { Ago = 2, Avg = 24, Min = 22, Max = 27, Vol = 60 } },
            Mine = { new MkOrder { Id = 77, Price = 28, Amount = 10, Hours = 20, Buy = true, Item = It("potion_t1", 10) } }
        };

        // N lists the catalogue; an item's page shows its book and history, and buying now walks the
        // cheapest sells up to the price typed.
        [Fact]
        public void MarketBuysNowAcrossTheBook()
        {
            using var d = new World("mk_g1", s => s.Silver = 5000);
            d.C.Do("key N");
            Assert.Equal("name,0", d.Take("mk_list").S2);
            d.Views(r => { r.Market = Book(); r.Market.Item = ""; });
            var s = d.C.WaitFor("Madeira Bruta");
            Assert.Contains("Página 1 de 2  •  25 itens", s);
            Assert.Contains("Minhas ordens (1)", s);
            d.Tap("Poção de Vida Rústico");
            Assert.Equal("potion_t1", d.Take("mk_item").Id);
            d.Views(r => r.Market = Book());
            s = d.C.WaitFor("Vendendo (compre destes)");
            Assert.Contains("32  •  28 un. (3)", s);
            Assert.Contains("20  •  50 un. (4)", s);
            Assert.Contains("COMPRA 10 un. a 28", s);
            d.Type("TextField \"1\"", "20");
            d.Type("TextField \"30\"", "32");
            d.C.WaitFor("Agora: 20 un. por 616 de prata");
            d.C.Do("click Comprar agora (20 un.)");
            d.C.Do("click Confirmar a compra?");
            var c = d.Take("mk_buy");
            Assert.Equal(("potion_t1", 20, 32), (c.Id, c.A, c.B));
        }

        // U shows the inbox by kind; a letter needs a name and some text (an empty text can't go),
        // then goes after a second tap.
        [Fact]
        public void MailShowsTheInboxAndSendsALetter()
        {
            using var d = new World("ml_g2", s => { s.MailUnread = 1; s.MailItems = 1; s.Silver = 500; });
            d.Views(r => r.Mail = new MailView
            {
                Ver = 2, Max = 50, SendCost = 20, Rows =
                {
                    new MailRow { Id = 11, AgeMin = 30, Hours = 48, Kind = "buy", From = "Mercado", Title = "Compra: Poção de Vida", Text = "Você comprou 5 poções.", Items = { It("potion_t1", 5) } },
                    new MailRow { Id = 12, AgeMin = 90, Hours = -1, Kind = "player", From = "Bia", Title = "Oi", Text = "Vamos caçar amanhã?", Read = true }
                }
            });
            d.C.Do("key U");
            Assert.NotNull(d.Take("mail_view"));
            var s = d.C.WaitFor("Caixa de entrada  2 de 50  •  1 não lida");
            Assert.Contains("COMPRA", s);
            Assert.Contains("há 1 h  •  de Bia", s);
            Assert.Contains("Você comprou 5 poções.", s);
            d.Tap("Escrever carta");
            d.Type("TextField \"\"", "Bia");
            d.C.WaitFor("Enviar custa 20 de prata");
            Assert.DoesNotContain("Confirmar o envio?", d.Tap("Enviar carta"));
            d.Type("TextArea \"\"", "Amanha cedo");
            d.Tap("Enviar carta");
            d.Tap("Confirmar o envio?");
            var c = d.Take("mail_send");
            Assert.Equal(("Bia", "Amanha cedo"), (c.S, c.S2));
        }

        static string Png(int w, int h)
        {
            var t = new UnityEngine.Texture2D(w, h);
            var px = new UnityEngine.Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = (i / w + i % w) % 2 == 0 ? new UnityEngine.Color32(0, 0, 0, 255) : new UnityEngine.Color32(255, 255, 255, 255);
            t.SetPixels32(px);
            return Convert.ToBase64String(t.EncodeToPNG());
        }

        static ShopView Shop(params ShopOrder[] orders)
        {
            var v = new ShopView { Ver = 1, Packs = { new ShopPack { Id = "p100", Name = "Bolsa de ouro", Gold = 100, Cents = 990 }, new ShopPack { Id = "p550", Name = "Baú de ouro", Gold = 550, Bonus = 10, Cents = 4990 } } };
            v.Orders.AddRange(orders);
            return v;
        }

        // The gold shop lists its packs in reais; a pack asks for a Pix; the order's QR is decoded from
        // its PNG (a broken one keeps "Carregando o QR..."); the order stays unpaid until the test's own
        // view says it was paid.
        [Fact]
        public void GoldShopShowsTheOrdersQrAndStaysUnpaid()
        {
            using var d = new World("gs_g4", s => s.Gold = 40);
            d.C.Do("key L");
            d.C.WaitFor("Loja de Ouro (Pix)");
            d.C.Do("click Loja de Ouro (Pix)");
            Assert.Equal(0, d.Take("shop_view").A);
            d.Views(r => r.Shop = Shop());
            var s = d.C.WaitFor("Baú de ouro  +10% bônus");
            Assert.Contains("Escolha um pacote para gerar o Pix.", s);
            d.C.Do("click R$ 9,90");
            Assert.Equal("p100", d.Take("shop_buy").Id);

            var order = new ShopOrder { Id = "PX-1", Pack = "p100", Status = "pendente", Qr = "00020126pix", QrPng = "bm90IGEgcG5n", Gold = 100, Cents = 990, Left = 300 };
            d.Views(r => r.Shop = Shop(order));
            s = d.C.WaitFor("Aguardando pagamento...");
            Assert.Contains("Carregando o QR...", s);
            order.Id = "PX-2"; order.QrPng = Png(33, 33);
            d.Views(r => r.Shop = Shop(order));
            s = d.C.WaitFor("pedido PX-2");
            Assert.DoesNotContain("Carregando o QR...", s);
            Assert.Matches("Vence em [45]:[0-5][0-9]", s);
            Assert.Contains("PX-2  •  100 ouro  •  R$ 9,90  •  Aguardando pagamento...", s);
            d.C.Do("click Copiar código Pix");
            d.C.WaitFor("Copiado!");
            d.C.Do("wait 3.5");
            Assert.Contains("Aguardando pagamento...", d.C.Do("screen"));

            order.Status = "aprovado";
            d.Views(r => r.Shop = Shop(order));
            s = d.C.WaitFor("Pago! +100 ouro");
            Assert.True(World.Off(s, "Copiar código Pix"));
        }

        // An order made in test mode shows the shop's red banner and a locally drawn code.
        [Fact]
        public void TestOrderShowsTheBannerAndItsDrawnCode()
        {
            using var d = new World("gt_g4", s => s.Gold = 0);
            d.C.Do("key L");
            d.C.Do("click Loja de Ouro (Pix)");
            var v = Shop(new ShopOrder { Id = "T-9", Pack = "p550", Status = "pendente", Gold = 605, Cents = 4990, Left = 600, Test = true });
            v.Test = true; v.Note = "MODO DE TESTE — nenhum valor é cobrado. Pedidos de teste vencem em 10 min.";
            d.Views(r => r.Shop = v);
            var s = d.C.WaitFor("MODO DE TESTE — nenhum valor é cobrado");
            Assert.Contains("Pedidos de teste vencem em 10 min.", s);
            Assert.Contains("Label \"TESTE\"", s);
            Assert.DoesNotContain("Carregando o QR...", s);
            d.C.Do("click Cancelar");
            Assert.Equal("T-9", d.Take("shop_cancel").Id);
        }

        // The exchange shows both ladders; selling gold shows the 3% fee and sells now into the bids.
        [Fact]
        public void GoldExchangeSellsNowIntoTheBids()
        {
            using var d = new World("gx_g5", s => { s.Gold = 300; s.Silver = 25000; });
            d.Views(r => r.GoldMkt = new GoldMarketView
            {
                Ver = 1, Last = 120, MaxOrders = 5, Volume24 = 3000, Chart = { 110, 115, 120 },
                Buys = { new MkLevel { Price = 118, Amount = 40, Orders = 2 }, new MkLevel { Price = 115, Amount = 100, Orders = 3 } },
                Sells = { new MkLevel { Price = 122, Amount = 30, Orders = 1 }, new MkLevel { Price = 125, Amount = 60, Orders = 2 } },
                Mine = { new GoldOrder { Id = 5, Price = 110, Amount = 20, Left = 20, Buy = true, Owner = "Pgx_g5" } }
            });
            d.C.Do("key L");
            d.C.Do("click Câmbio: ouro ↔ prata");
            var s = d.C.WaitFor("Último preço: 120 prata por 1 ouro");
            Assert.Contains("125  •  60 ouro (2)", s);
            Assert.Contains("115  •  100 ouro (3)", s);
            Assert.Contains("Minhas ordens (1 de 5)", s);
            d.C.Do("click Vender ouro");
            d.C.Do("click Melhor");
            s = d.C.WaitFor("Você recebe até 1.144 de prata (taxa 36)");
            Assert.Contains("Agora: 10 ouro rendem 1.144 de prata (taxa 36)", s);
            d.C.Do("click Vender agora (10 ouro)");
            d.C.Do("click Confirmar?");
            var c = d.Take("gx_order");
            Assert.Equal((10, 118, "sell", 1f), (c.A, c.B, c.S, c.X));
            d.C.Do("click Cancelar");
            Assert.Equal(5, d.Take("gx_cancel").A);
        }

        // L shows Premium's state and prices (with the longer packs' discount); a seal is bought with
        // gold after a second tap, and a seal in the bag is activated from here.
        [Fact]
        public void PremiumBuysASealAndActivatesOne()
        {
            using var d = new World("pr_g6", s => { s.Gold = 400; s.Focus = 5000; s.FocusMax = 10000; s.Inv.AddRange(new[] { It("wood_t1", 3), It("premium_7") }); });
            d.C.Do("key L");
            var s = d.C.WaitFor("Premium inativo");
            Assert.Contains("45 por dia • −10%", s);
            Assert.Contains("Selo Premium (7 dias)", s);
            Assert.Contains("5.000 / 10.000", s);
            d.C.Do("click Receber Selo");
            d.C.Do("click 7 dias");
            d.C.Do("click Confirmar?");
            var c = d.Take("gold_premium");
            Assert.Equal((7, 1), (c.A, c.B));
            d.Tap("Button \"Ativar\"");
            Assert.Equal(1, d.Take("use").A);
        }

        // P lists the party; a name is invited, an invite is accepted, and the party is left.
        [Fact]
        public void PartyInvitesAcceptsAndLeaves()
        {
            using var d = new World("pt_g7", s => { s.Party.AddRange(new[] { "Ppt_g7", "Bia", "Caio" }); s.PartyInvite = "Duda"; });
            d.C.Do("key P");
            var s = d.C.WaitFor("Ppt_g7  (líder)");
            Assert.Contains("• Caio", s);
            Assert.Contains("Convite de Duda", s);
            d.C.Do("click Aceitar");
            Assert.NotNull(d.Take("party_accept"));
            d.Type("TextField \"\"", " Eli ");
            d.Tap("Button \"Convidar\"");
            Assert.Equal("Eli", d.Take("party_invite").S);
            d.C.Do("click Sair do grupo");
            Assert.NotNull(d.Take("party_leave"));
        }

        // F6 opens the raid panel: the leader asks another party's leader to link; once linked the
        // total shows and the link is undone.
        [Fact]
        public void RaidLinksTwoPartiesAndUndoes()
        {
            using var d = new World("rd_g8", s => s.Party.AddRange(new[] { "Prd_g8", "Bia" }));
            d.C.Do("key F6");
            d.C.WaitFor("Seu grupo (2): Prd_g8, Bia");
            d.Type("TextField \"\"", "Duda");
            d.C.Do("click Pedir ligação");
            Assert.Equal("Duda", d.Take("raid_link").S);
            d.Self(s => { s.Party.AddRange(new[] { "Prd_g8", "Bia" }); s.Raid.LinkWith = "Duda"; s.Raid.Linked.AddRange(new[] { "Duda", "Eli", "Fabi" }); });
            d.C.WaitFor("Ligado com o grupo de Duda (3): Duda, Eli, Fabi");
            Assert.Contains("Total: 5 de 10", d.C.Do("screen"));
            d.C.Do("click Desfazer o grupo de ataque");
            Assert.NotNull(d.Take("raid_unlink"));
        }

        // O without a guild offers founding with its checks (a name with digits is refused, the tag is
        // upper-cased, 10 000 silver); in a guild the roster, officers, vault, territories and season show.
        [Fact]
        public void GuildFoundsWithItsChecksThenRunsItsTabs()
        {
            using var d = new World("gd_g9", s => s.Silver = 25000);
            d.C.Do("key O");
            d.C.WaitFor("Fundar uma guilda");
            d.Type("TextField \"\"", "M4r Azul");
            d.Type("TextField \"\"", "ma");
            var s = d.C.WaitFor("TAG válida");
            Assert.Contains("• Nome: só letras e espaços entre palavras, 3–20 caracteres", s);
            Assert.Contains("Como fica: [MA] Pgd_g9", s);
            Assert.True(World.Off(s, "Fundar guilda (10.000)"));
            d.Type("TextField \"M4r Azul\"", "Mar  Azul");
            d.C.WaitFor("Nome válido");
            d.C.Do("click Fundar guilda");
            var c = d.Take("guild_create");
            Assert.Equal(("Mar Azul", "MA"), (c.S, c.S2));

            d.Self(x => { x.Silver = 25000; x.Guild = "Mar Azul"; x.GuildTag = "MA"; x.GuildLeader = true; x.GuildRank = 2; });
            d.Views(r =>
            {
                r.Guild = new GuildView { Ver = 1, Faction = 1, Max = 50, Name = "Mar Azul", Tag = "MA", Leader = "Pgd_g9", Members = {
                    new GuildMemberView { Online = true, Leader = true, Name = "Pgd_g9", Zone = "Porto Tormenta" },
                    new GuildMemberView { Online = true, Name = "Bia", Zone = "Costa" }, new GuildMemberView { Name = "Caio" } } };
                r.GuildX = new GuildPlus { Ver = 1, Rank = 2, Silver = 54000, OffLeft = -1, Officers = { "Bia" }, Log = { "Bia depositou 4.000", "Caio sacou 1.000" } };
                r.Terr = new TerrView { Ver = 1, Mine = 1, Max = 3, Rows = {
                    new TerrRow { Zone = "costa", Name = "Costa dos Náufragos", Owner = "Mar Azul", OwnerTag = "MA", Tier = 1, OwnerFac = 1, Tax = 5, TaxNext = 5, Upkeep = 2000, Days = 3, Mine = true },
                    new TerrRow { Zone = "charco", Name = "Charco Disputado", Owner = "Lobos", OwnerTag = "LOB", Tier = 3, OwnerFac = 2, Tax = 8, TaxNext = 8, Upkeep = 6000, Days = 10, DeclareCost = 20000 } } };
                r.Season = new SeasonView { Ver = 1, N = 2, Weeks = 6, Pts = 1250, Band = 1, Pos = 4, Guilds = 20, Guild = "Mar Azul", Tag = "MA",
                    Members = { new SeasonMember { Name = "Pgd_g9", Pts = 800, Days = 5 }, new SeasonMember { Name = "Bia", Pts = 450, Days = 3 } }, Sources = { "terr|600", "castle|650" } };
            });
            s = d.C.WaitFor("Líder: Pgd_g9   •   Membros 3 / 50   •   Conectados 2");
            Assert.Contains("Bia  (oficial)", s);
            Assert.Contains("Caio\\ndesconectado", s);
            d.C.Do("click Fazer oficial");
            c = d.Take("guild_rank");
            Assert.Equal((1, "Caio"), (c.A, c.S));

            d.C.Do("click Cofre");
            s = d.C.WaitFor("Cofre da guilda");
            Assert.Contains("54.000", s);
            Assert.Contains("Caio sacou 1.000", s);
            d.Type("TextField \"1000\"", "3000");
            d.C.Do("click Depositar");
            Assert.Equal(3000, d.Take("guild_deposit").A);

            d.C.Do("click Territórios");
            s = d.C.WaitFor("Charco Disputado");
            Assert.Contains("Costa dos Náufragos", s);
            // a reply without its cap counts the rules' cap, for the header and for declaring alike
            d.Views(r => r.Terr = new TerrView { Ver = 2, Mine = 1, Rows = { new TerrRow { Zone = "charco", Name = "Charco Disputado", Owner = "Lobos", Tier = 3, DeclareCost = 20000 } } });
            s = d.C.WaitFor("Territórios da guilda: 1 de 2");
            Assert.Contains("Sem janela marcada.", s);
            d.C.Do("click Temporada");
            s = d.C.WaitFor("Temporada 2");
            Assert.Contains("1.250", s);
        }

        // The season's rankings open from the guild's Season tab; a board shows its rows and your
        // place, and another board or faction is asked for.
        [Fact]
        public void RankingsShowABoardAndAskForAnother()
        {
            using var d = new World("rk_g10", s => { s.Guild = "Mar Azul"; s.GuildTag = "MA"; });
            d.Views(r =>
            {
                r.Guild = new GuildView { Ver = 1, Faction = 1, Name = "Mar Azul", Tag = "MA", Leader = "Bia", Members = { new GuildMemberView { Name = "Bia", Leader = true } } };
                r.Season = new SeasonView { Ver = 1, N = 2, Weeks = 6, Pts = 1250, Guild = "Mar Azul", Tag = "MA" };
            });
            d.C.Do("key O");
            d.C.Do("click Temporada");
            d.C.Do("click Rankings");
            var c = d.Take("rank_view");
            Assert.Equal(("guild", 0), (c.Id, c.A));
            d.Views(r => r.Rank = new RankView { Ver = 1, Board = "guild", Fac = 0, N = 2, MePos = 2, MePts = 1250, Rows = {
                new RankRow { Pos = 1, Faction = 2, Pts = 9000, Name = "Lobos", Tag = "LOB" },
                new RankRow { Pos = 2, Faction = 1, Pts = 1250, Name = "Mar Azul", Tag = "MA" },
                new RankRow { Pos = 3, Faction = 1, Pts = 700, Name = "Corsários", Tag = "COR" } } });
            var s = d.C.WaitFor("Sua guilda: 2º com 1.250 pontos");
            Assert.Contains("Mar Azul  (você)", s);
            Assert.Contains("Corsários", s);
            Assert.Contains("9.000", s);
            d.C.Do("click Minha facção");
            Assert.Equal(1, d.Take("rank_view", x => x.A == 1).A);
            d.C.Do("click Honra");
            Assert.Equal("honor", d.Take("rank_view", x => x.Id == "honor").Id);
        }
    }
}

namespace Tides.Tests
{
    /// <summary>The rules the panels compute on their own: prices, taxes and fees, the guild's checks,
    /// loadout matching, crafting counts, the order book and the skill picks.</summary>
    public class PanelRulesTests
    {
        static object Hud(string name, params object[] args)
            => typeof(Hud).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void MarketAndGoldFeesRoundUpAndPremiumIsCheaperPerDay()
        {
            Assert.Equal(80, Rules.MarketTaxOf(1000, false, false));      // at the desk 8%
            Assert.Equal(40, Rules.MarketTaxOf(1000, true, false));       // Premium halves it
            Assert.Equal(120, Rules.MarketTaxOf(1000, false, true));      // away from a desk 12%
            Assert.Equal(60, Rules.MarketTaxOf(1000, true, true));
            Assert.Equal(1, Rules.MarketTaxOf(5, false, false));          // never less than 1 on a sale
            Assert.Equal(0, Rules.MarketTaxOf(0, false, false));
            Assert.Equal(3, Rules.MarketFee(100));                        // 2.5% listing fee, rounded up
            Assert.Equal(36, GoldRules.Fee(1180));                        // 3% of 1 180 silver is 35.4
            Assert.Equal(1, GoldRules.Fee(10));
            Assert.Equal(0, GoldRules.Fee(0));
            Assert.Equal(0f, GoldRules.PremiumDiscount(3));
            Assert.Equal(0.1f, GoldRules.PremiumDiscount(7), 3);
            Assert.Equal(0.2f, GoldRules.PremiumDiscount(30), 3);
            Assert.Equal(0f, GoldRules.PremiumDiscount(5));
        }

        // The founding form cleans what was typed, then checks it; an empty or too-long name is refused.
        [Theory]
        [InlineData("  Mar   Azul ", "Mar Azul", true)]
        [InlineData("Ondas de Prata", "Ondas de Prata", true)]
        [InlineData("Maré", "Maré", true)]
        [InlineData("", "", false)]
        [InlineData("Ma", "Ma", false)]
        [InlineData("Irmandade do Mar Azul", "Irmandade do Mar Azul", false)]
        [InlineData("M4r Azul", "M4r Azul", false)]
        [InlineData("Mar-Azul", "Mar-Azul", false)]
        public void GuildNamesAreCleanedThenChecked(string typed, string clean, bool ok)
        {
            Assert.Equal(clean, Social.CleanGuildName(typed));
            Assert.Equal(ok, Social.ValidGuildName(Social.CleanGuildName(typed)));
        }

        [Theory]
        [InlineData(" ma ", "MA", true)]
        [InlineData("abcd", "ABCD", true)]
        [InlineData("", "", false)]
        [InlineData("m", "M", false)]
        [InlineData("abcde", "ABCDE", false)]
        [InlineData("m4", "M4", false)]
        public void GuildTagsAreUpperCasedThenChecked(string typed, string clean, bool ok)
        {
            Assert.Equal(clean, Social.CleanTag(typed));
            Assert.Equal(ok, Social.ValidTag(Social.CleanTag(typed)));
        }

        // A set counts as worn when every saved piece is on with at least the saved quality, and an
        // off-hand is on only if the set has one; saving takes the bag's potions and food.
        [Fact]
        public void LoadoutIsWornOnIdAndQualityAndSavesTheBagsConsumables()
        {
            var self = new SelfState { Weapon = new ItemStack("w_pistol_t1"), Chest = new ItemStack("a_leather_chest_t2", 1, 2) };
            var lo = new Loadout { Slots = { new LoadoutSlot { Slot = "weapon", Id = "w_pistol_t1" }, new LoadoutSlot { Slot = "chest", Id = "a_leather_chest_t2", Q = 1 } } };
            bool Worn() => (bool)Hud("LoadoutWorn", self, lo);
            Assert.True(Worn());
            self.Chest.Q = 0;
            Assert.False(Worn());                                          // worse than the saved quality
            self.Chest.Q = 3;
            self.Offhand = new ItemStack("oh_torch_t1");
            Assert.False(Worn());                                          // an off-hand the set doesn't have
            self.Offhand = new ItemStack();
            self.Weapon = new ItemStack("w_pistol_t2");
            Assert.False(Worn());
            Assert.False((bool)Hud("LoadoutWorn", self, new Loadout()));

            self.Inv.AddRange(new[] { new ItemStack("potion_t1", 5), new ItemStack("a_plate_head_t1"), new ItemStack("food_soup_t1", 2), new ItemStack("potion_t1", 998) });
            Assert.Equal("potion_t1:999,food_soup_t1:2", Hud("LoadoutAutoExtras", self));
            Assert.Equal("", Hud("LoadoutAutoExtras", new SelfState()));
        }

        // A station counts what the bag holds, and the bank's too only with Premium.
        [Fact]
        public void CraftingCountsTheBankOnlyWithPremium()
        {
            var s = new SelfState();
            s.Inv.AddRange(new[] { new ItemStack("plank_t1", 4), new ItemStack("bar_t1", 2), new ItemStack("plank_t1", 3) });
            s.Tabs.Add(new BankTab { Items = { new ItemStack("plank_t1", 10) } });
            s.Tabs.Add(new BankTab { Items = { new ItemStack("plank_t1", 5) } });
            Assert.Equal(7, Hud("CraftHave", s, "plank_t1"));
            s.PremiumLeft = 3600f;
            Assert.Equal(22, Hud("CraftHave", s, "plank_t1"));
            Assert.Equal(0, Hud("CraftHave", s, "cloth_t1"));
        }

        // Buying now walks the sells from the cheapest up to the price typed; 0 is no limit.
        [Theory]
        [InlineData(20, 32, 20, 616, 32)]
        [InlineData(20, 30, 12, 360, 30)]
        [InlineData(50, 0, 40, 1256, 32)]
        [InlineData(5, 29, 0, 0, 0)]
        public void BookWalkFillsFromTheBestLevel(int qty, int limit, int got, long cost, int worst)
        {
            var levels = new List<MkLevel> { new MkLevel { Price = 30, Amount = 12 }, new MkLevel { Price = 32, Amount = 28 } };
            var a = new object[] { levels, qty, limit, true, 0, 0L, 0 };
            typeof(Hud).GetMethod("BookWalk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, a);
            Assert.Equal((got, cost, worst), ((int)a[4], (long)a[5], (int)a[6]));
        }

        // A pick string holds one letter a slot and the passive last; an option above the mastery gives
        // the base skill back.
        [Fact]
        public void PickStringsChangeOneSlotAndLockedOptionsFallBack()
        {
            Assert.Equal("aaab-", GameData.WithPick("abab-", 1, 'a'));
            Assert.Equal("abab-", GameData.WithPick("abab-", 7, 'c'));
            Assert.Equal("aaaab", GameData.WithPick(null, 4, 'b'));
            Assert.Equal("aaaa-", GameData.NormPick("ab"));
            var w = GameData.Weapons["pistol"];
            Assert.Equal("Bala de Sal", GameData.Picked(w, "abaa-", 12, 1).Name);
            Assert.Equal("Tiro Explosivo", GameData.Picked(w, "acaa-", 12, 1).Name);
            Assert.Equal("Coronhada", GameData.Picked(w, "acaa-", 25, 1).Name);
        }
    }
}
