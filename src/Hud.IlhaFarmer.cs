/*
 * Draws the Farmer page. The left column is a buy list of seeds, chicks, calves and breeds. The
 * right column explains the personal island, shows its level and farming mastery, and has a button
 * that asks the server to travel there.
 */
using System.Linq;
using UnityEngine;

namespace Tides {
  // Página do Fazendeiro: sementes e filhotes à venda e a viagem para a ilha pessoal.
  public sealed partial class Hud {

    bool IlhaFarmer(Rect b) {
      SelfState s = Net.I.Self;
      Ui.Label(new Rect(b.x, b.y, 500, 30), "<b>Sementes e filhotes</b>", Ui.H2);
      // The list keeps a vendor key only if it starts with "seed", is exactly "chick" or "calf",
      // or is a key of GameData.Breeds. Items appear in the order VendorPrices yields its keys.
      // The list starts 40 px lower to leave room for the heading, so it is 40 px shorter.
      BuyList(new Rect(b.x, b.y + 40, 500, b.height - 40), GameData.VendorPrices.Keys.Where(k => k.StartsWith("seed") || k == "chick" || k == "calf" || GameData.Breeds.ContainsKey(k)));
      Ui.Label(new Rect(b.x + 580, b.y, 660, 34), "<b>Barqueiro da Ilha</b>", Ui.H2);
      Ui.Label(new Rect(b.x + 580, b.y + 40, 660, 330),
        "<b>Sua Ilha Pessoal</b>\nUma ilha só sua, que você monta aos poucos (a antiga Fazenda Particular: tudo o que você tinha continua lá). Ela tem uma <b>Casa</b> com baú, Correio e balcão do Mercado Global, lotes de <b>produção</b> (horta, herbário, cercado) e <b>oficinas</b> com nível, onde você refina e fabrica sem pagar a taxa de prata.\n\nNa ilha, fale com o Mestre de Obras, escolha o que construir e aponte o lugar vendo a ilha de cima. Plante, espere crescer (o tempo corre mesmo desconectado) e colha.\n\n<b>Criação de montarias</b>\nO Burrico e o Potro crescem no Cercado. Adulto, o animal é recolhido (ele come na hora de sair) e pode deixar uma cria. A Selaria da ilha ou o Estábulo transformam o adulto em montaria.", Ui.Body);
      // The top level is the literal 6 joined into the text, so level 3 reads "nível 3 de 6".
      // Mastery comes from MasteryOf("farming").
      Ui.Label(new Rect(b.x + 580, b.y + 384, 660, 28), "<size=15>Sua ilha: <b>nível " + s.FarmLevel + " de " + 6 + "</b>  •  Agricultura " + s.MasteryOf("farming") + "</size>", Ui.Body);
      // One click sends "farm_go" once and clears Panel, so the HUD closes without waiting for the
      // server to answer.
      if (Ui.Button(new Rect(b.x + 580, b.y + 424, 360, 60), "Viajar para a Ilha Pessoal", false, true)) { Net.I.Send("farm_go"); Panel = ""; }
      // The only path through this method ends here, returning true.
      return true;
    }
  }
}
