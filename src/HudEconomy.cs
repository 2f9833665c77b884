/*
 * Draws two economy tabs and reacts to the artifact-meld event. DrawConvTab shows tiers 1–4 for
 * three rune kinds, with buttons that send "rune_conv" for the largest count both the stock and
 * the silver allow. While RuneSwapLeft is positive it also shows an essence-to-rune swap that
 * sends "rune_swap". DrawMeldTab shows tiers 2–4 of fragments, with a random-piece button and one
 * button per faction artifact. Each of those uses the shared saqueArmed two-click confirmation
 * before sending "art_meld". OnMeld answers the server's meld event with a sound, a toast and an
 * enchant effect.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class Hud
    {
        /// <summary>Aba "Conversor": runas → alma → relíquia (mesmo tier) e subida de tier, com taxa em prata; e a troca de Essência → Runa (1:1) enquanto durar. Cada botão mostra o máximo convertível (mochila e prata).</summary>
        private void DrawConvTab(Rect b)
        {
            var self = Net.I.Self;
            Ui.Label(new Rect(b.x, b.y, b.width, 30), "<b>Converter</b>  <size=15><color=#bbbbbb>" + Rules.RuneConvKind
                + " runas → 1 alma, " + Rules.RuneConvKind + " almas → 1 relíquia (mesmo tier); "
                + Rules.RuneConvTier + " de um tier → 1 do tier de cima. Taxa: " + Rules.RuneConvSilver + " × tier² de prata por conversão.</color></size>", Ui.Body);
            float y = b.y + 44f;
            string[] kindLabel = { "Runas", "Almas", "Relíquias" };
            for (int tier = 1; tier <= 4; tier++)
            {
                Ui.Label(new Rect(b.x, y + 18f, 50, 30), "<b><color=#" + Hex(Ui.TierColor[tier]) + ">T" + tier + "</color></b>", Ui.Body);
                for (int k = 0; k < 3; k++)
                {
                    var id = GameData.RuneKinds[k] + "_t" + tier;
                    int have = Count(self, id);
                    float cx = b.x + 56f + k * 400f;
                    Ui.ItemSlot(new Rect(cx, y, 56f, 56f), new ItemStack(id, Mathf.Max(1, have), 0), false);
                    Ui.Label(new Rect(cx + 64f, y, 140f, 26f), "<size=15>" + kindLabel[k] + ": <b>" + have + "</b></size>", MkMid);
                    // Relics (k = 2) have no higher kind, so only runes and souls get this button.
                    if (k < 2) // subir de categoria: o botão converte tudo a PARTIR do que tem
                    {
                        // Count is limited by stock and by silver for this tier's fee, with a zero
                        // fee capped at 999. For example, with RuneConvKind 5, 23 runes and silver
                        // for 3 fees give min(4, 3) = 3. The last message argument, 0 here and 1
                        // below, separates the kind step from the tier step.
                        int outs = Mathf.Min(have / Rules.RuneConvKind, Rules.RuneConvFee(tier) > 0 ? self.Silver / Rules.RuneConvFee(tier) : 999);
                        if (Ui.Button(new Rect(cx + 64f, y + 28f, 150f, 32f),
                            "<size=13>→ " + (k == 0 ? "Alma" : "Relíquia") + (outs > 0 ? " (" + outs + ")" : "") + "</size>", false, outs > 0))
                        { Net.I.Send("rune_conv", id, outs, 0); Sfx.Play("pick", 0.6f); }
                    }
                    // The tier-up fee is taken at tier + 1, and tier 4 has no higher tier.
                    if (tier < 4) // subir de tier: o custo é calculado sobre os produtos (o recebido)
                    {
                        int fee = Rules.RuneConvFee(tier + 1);
                        int outs = Mathf.Min(have / Rules.RuneConvTier, fee > 0 ? self.Silver / fee : 999);
                        if (Ui.Button(new Rect(cx + 64f + 158f, y + 28f, 150f, 32f),
                            "<size=13>→ T" + (tier + 1) + (outs > 0 ? " (" + outs + ")" : "") + "</size>", false, outs > 0))
                        { Net.I.Send("rune_conv", id, outs, 1); Sfx.Play("pick", 0.6f); }
                    }
                }
                y += 72f;
            }
            Ui.Label(new Rect(b.x, y, b.width, 26), "<size=14><color=#9aa6b5>Cada botão converte tudo o que dá (o número entre parênteses). Nenhuma conversão cria valor: o que entra vale pelo menos o que sai.</color></size>", Ui.Small);
            y += 36f;

            Ui.Fill(new Rect(b.x, y, b.width, 1), Ui.Line);
            y += 10f;
            // --- Troca de Essência por Runa: 1:1 ---
            if (self.RuneSwapLeft <= 0)
            {
                Ui.Label(new Rect(b.x, y, b.width, 30), "<size=15><color=#9aa6b5>A troca de Essência por Runa acabou. A Essência continua valendo nas receitas.</color></size>", Ui.Body);
                return;
            }
            // Remaining seconds split into days and hours: 190000 s shows 2 dias, while 7200 s
            // gives 0 days and shows 2 h.
            long d = self.RuneSwapLeft / 86400, h = (self.RuneSwapLeft % 86400) / 3600;
            Ui.Label(new Rect(b.x, y, b.width, 30), "<b>Essência → Runa</b>  <size=15><color=#ffd27a>1 por 1, sem limite — ainda "
                + (d > 0 ? d + (d == 1 ? " dia" : " dias") : h + " h") + ".</color> O encantamento não usa mais Essência; ela continua valendo nas receitas.</size>", Ui.Body);
            y += 38f;
            for (int tier = 1; tier <= 4; tier++)
            {
                var id = "essence_t" + tier;
                int have = Count(self, id);
                float cx = b.x + (tier - 1) * 300f;
                Ui.ItemSlot(new Rect(cx, y, 56f, 56f), new ItemStack(id, Mathf.Max(1, have), 0), false);
                // Disabled with no essence; the message carries only the tier, not a count.
                if (Ui.Button(new Rect(cx + 64f, y + 8f, 220f, 42f), "<size=14>Trocar " + have + " por runas</size>", false, have > 0))
                { Net.I.Send("rune_swap", null, tier); Sfx.Play("pick", 0.6f); }
            }
        }

        /// <summary>Aba "Fundir artefato": a peça do tier (sorteada da facção, ou escolhida por mais Fragmentos), gastando Fragmentos do mesmo tier + a taxa em prata.</summary>
        private void DrawMeldTab(Rect b)
        {
            var self = Net.I.Self;
            // Artifacts with faction 0 are offered alongside the player's own faction's.
            var arts = GameData.Artifacts.Where(a => a.Faction == 0 || a.Faction == self.Faction).ToList();
            Ui.Label(new Rect(b.x, b.y, b.width, 30), "<b>Fundir Peça de Artefato</b>  <size=15><color=#bbbbbb>" + Rules.ArtMeldFrags
                + " Fragmentos do tier + " + Rules.ArtMeldSilver + " × tier² de prata = peça sorteada da sua facção; " + Rules.ArtMeldPick
                + " fragmentos = você escolhe a peça.</color></size>", Ui.Body);
            float y = b.y + 44f;
            const float cell = 62f;
            for (int tier = 2; tier <= 4; tier++)
            {
                string fragId = "artfrag_t" + tier;
                int frags = Count(self, fragId);
                int fee = Rules.ArtMeldFee(tier);
                // Silver gates both the random and the chosen meld, each also needing its own
                // fragment threshold.
                bool hasSilver = self.Silver >= fee;
                Ui.ItemSlot(new Rect(b.x, y, 56f, 56f), new ItemStack(fragId, Mathf.Max(1, frags), 0), false);
                Ui.Label(new Rect(b.x + 66, y, 340, 28), "<size=15><color=#" + Hex(Ui.TierColor[tier]) + "><b>T" + tier + "</b></color>  fragmentos: <b>" + frags
                    + "</b>   <color=#" + (hasSilver ? "9be29b" : "ff8070") + ">" + Num(fee) + " prata</color></size>", MkMid);
                // The keys "meld"+tier and "meld"+tier+artifact id are distinct, and all share
                // saqueArmed, so arming any button disarms whichever was armed before.
                string rnd = "meld" + tier;
                bool rndArmed = saqueArmed == rnd;
                if (Ui.Button(new Rect(b.x + 66, y + 28, 250, 34), "<size=14>" + (rndArmed ? "Confirmar: sortear peça" : "Sortear peça (" + Rules.ArtMeldFrags + ")") + "</size>",
                    rndArmed, frags >= Rules.ArtMeldFrags && hasSilver))
                {
                    if (!rndArmed) { saqueArmed = rnd; saqueArmedAt = Time.unscaledTime; }
                    else { Net.I.Send("art_meld", "", tier); saqueArmed = ""; Sfx.Play("pick", 0.6f); }
                }
                // Escolha da peça: uma de cada vez, dois armados não coexistem
                float px = b.x + 420f;
                foreach (var art in arts)
                {
                    var pieceId = GameData.ArtPieceId(art, tier);
                    int have = Count(self, pieceId);
                    string choice = "meld" + tier + art.Id;
                    bool armed = saqueArmed == choice;
                    var card = new Rect(px, y, 270f, cell);
                    Ui.Fill(card, new Color(1f, 1f, 1f, 0.04f));
                    Ui.ItemSlot(new Rect(card.x + 3f, card.y + 3f, 56f, 56f), new ItemStack(pieceId, Mathf.Max(1, have), 0), false);
                    Ui.Label(new Rect(card.x + 64f, card.y + 2f, 204f, 26f), "<size=13>" + art.Piece + (have > 0 ? "  <color=#9be29b>(" + have + ")</color>" : "") + "</size>", MkMid);
                    if (Ui.Button(new Rect(card.x + 64f, card.y + 28f, 200f, 30f), "<size=12>" + (armed ? "Confirmar (" + Rules.ArtMeldPick + ")" : "Escolher esta (" + Rules.ArtMeldPick + ")") + "</size>",
                        armed, frags >= Rules.ArtMeldPick && hasSilver))
                    {
                        if (!armed) { saqueArmed = choice; saqueArmedAt = Time.unscaledTime; }
                        else { Net.I.Send("art_meld", art.Id, tier); saqueArmed = ""; Sfx.Play("pick", 0.6f); }
                    }
                    // Artifact cards run left to right in 280 px steps without wrapping.
                    px += 280f;
                }
                y += 76f;
            }
            Ui.Fill(new Rect(b.x, y, b.width, 1), Ui.Line);
            y += 10f;
            Ui.Label(new Rect(b.x, y, b.width, 28), "<b>Artefatos da sua facção</b>  <size=14><color=#9aa6b5>(fabrique na aba Fabricar: a receita é a da arma-base + 1 peça do tier; a peça nunca volta no retorno de materiais)</color></size>", Ui.Body);
            y += 34f;
            foreach (var art in arts)
            {
                // Looked up by indexer, so each artifact's Base must exist in GameData.Weapons.
                var fam = GameData.Weapons[art.Base];
                // The tier-2 artifact weapon stands in as the icon for each artifact.
                Ui.ItemSlot(new Rect(b.x, y, 52f, 52f), new ItemStack(GameData.ArtWeaponId(art, 2), 1, 0), false);
                Ui.Label(new Rect(b.x + 62, y, b.width - 62, 54), "<size=15><b><color=#ffb347>" + art.Name + "</color></b>  <color=#9aa6b5>(" + fam.Name + ", +"
                    + Rules.ArtifactPower[1] + " de Poder)</color>\n[3] <b>" + art.Skill.Name + "</b> — " + art.Skill.Desc + "</size>", Ui.Small);
                y += 60f;
            }
        }

        [HudEv("meld")]
        void OnMeld(Ev e)
        {
            var d = GameData.Item(e.S);
            if (d == null) return;
            Sfx.Play("level", 0.7f);
            Toast("Peça de Artefato", d.Name);
            // The enchant effect is played on npc, using an event built locally with weapon as its
            // text.
            EntFx.Enchant(new Ev { K = "enchant", A = 1, S = "weapon" }, npc, false);
        }
    }
}
