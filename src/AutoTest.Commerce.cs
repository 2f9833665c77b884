/*
 * Automated in-game checks for a city zone and its commerce. A grid flood from the zone spawn
 * records which cells can be walked and at what height. Per-spot checks combine that grid with
 * ground, sphere and ray probes to report problems for each entry of a city table. CidFloodStep
 * fills cidReach and cidY, which CidReached and CidProblems then read, so the flood has to run
 * before spots are judged. Two test coroutines, mail and market, drive the game through QA
 * commands, key presses, HUD calls and network messages, then wait on client state and record
 * checks and screenshots.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Breadth-first expansion of the walkable grid that dequeues at most budget cells.
        /// Frontier cells it has not yet processed stay in the queue, so a later call with the same
        /// queue carries on from here. A neighbour is accepted when a ground probe from 2.2 above
        /// the current cell's height finds level ground (normal.y at least 0.9) within a 0.55 step,
        /// not water, with nothing blocking a 0.45 radius. Its height then becomes the base for its
        /// own neighbours.
        /// </summary>
        private void CidFloodStep(ZoneDef def, Queue<(int, int)> queue, int budget)
        {
            // The post-decrement makes the loop run exactly budget times when the queue holds
            // enough cells. With budget 3 the tests are 3, 2, 1 (true) and then 0 (false). With
            // budget 0 nothing is dequeued.
            while (queue.Count > 0 && budget-- > 0)
            {
                var (i, j) = queue.Dequeue();
                foreach (var (di, dj) in new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int ni = i + di, nj = j + dj;
                    // Cells already marked are skipped, so each cell is enqueued at most once.
                    if (ni < 0 || nj < 0 || ni >= CidN || nj >= CidN || cidReach[ni, nj]) continue;
                    // Cell index CidHalf maps to the spawn point, so cell (CidHalf + 2, CidHalf)
                    // lies two cell widths along +X from the spawn.
                    float x = def.SpawnX + (ni - CidHalf) * CidCell, z = def.SpawnZ + (nj - CidHalf) * CidCell;
                    // The probe starts relative to the source cell's height, not a fixed height.
                    // This lets the flood climb stairs and ramps in steps of up to 0.55, while a
                    // ledge or a wall face is rejected.
                    if (!CidGround(x, z, cidY[i, j] + 2.2f, 4.5f, out var hit) || hit.normal.y < 0.9f
                        || Mathf.Abs(hit.point.y - cidY[i, j]) > 0.55f || CidWater(hit.collider) || CidBlock(hit.point, 0.45f))
                        continue;
                    cidReach[ni, nj] = true;
                    cidY[ni, nj] = hit.point.y;
                    queue.Enqueue((ni, nj));
                }
            }
        }

        /// <summary>A célula em que cai (x, z), se andou ali.</summary>
        private bool CidReached(ZoneDef def, float x, float z, float y, int di = 0, int dj = 0)
        {
            // Rounding picks the nearest cell centre: an offset of 2.6 cell widths rounds to 3,
            // giving i = CidHalf + 3 + di. Unity's RoundToInt rounds exact halves to the even
            // integer.
            int i = Mathf.RoundToInt((x - def.SpawnX) / CidCell) + CidHalf + di;
            int j = Mathf.RoundToInt((z - def.SpawnZ) / CidCell) + CidHalf + dj;
            // Cells outside the grid count as unreached. The 0.8 height tolerance stops a spot on
            // an upper level from matching a reached cell below it.
            return i >= 0 && j >= 0 && i < CidN && j < CidN && cidReach[i, j] && Mathf.Abs(cidY[i, j] - y) <= 0.8f;
        }

        /// <summary>
        /// Converts a yaw in degrees to a flat unit vector: 0 points along +Z, 90 along +X.
        /// </summary>
        private static Vector3 CidDir(float yaw)
        {
            float rad = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }
        /// <summary>
        /// Inverse of CidDir: a target straight along +X from (x, z) gives 90, and one straight
        /// along +Z gives 0.
        /// </summary>
        private static float CidYawTo(float x, float z, float tx, float tz) =>
            Mathf.Atan2(tx - x, tz - z) * Mathf.Rad2Deg;
        /// <summary>Número com uma casa e ponto decimal, o mesmo em qualquer cultura.</summary>
        private static string CidF(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>Os problemas de um ponto da tabela.</summary>
        private string CidProblems(ZoneDef def, CityPlan.Spot s, out string notes)
        {
            // issues collects failures and is the return value, while aviso collects softer
            // warnings returned through notes. Both are joined with "; ", so an empty list yields
            // an empty string.
            var issues = new List<string>();
            var aviso = new List<string>();
            bool portal = s.Kind == "portal";
            // Portals are checked facing the zone spawn; every other spot uses the yaw from the
            // table.
            var dir = CidDir(portal ? CidYawTo(s.X, s.Z, def.SpawnX, def.SpawnZ) : s.Yaw);
            // Starts at the table's coordinates and is moved to the actual ground hit when one is
            // found, so the later probes sit on real ground.
            var pe = new Vector3(s.X, s.Y, s.Z);
            if (s.Kind != "livre")
            {
                // Portals are matched by their bare key, every other kind by the zone id, an
                // underscore and the key.
                var chave = portal ? s.Key : def.Id + "_" + s.Key;
                var vivo = cidZone.Interacts.FirstOrDefault(x => x.Kind == s.Kind && x.Id == chave);
                if (vivo == null) issues.Add("não apareceu no cliente");
                else
                {
                    // Only x and z are compared here, within 5 cm; height is checked separately
                    // below.
                    if (Mathf.Abs(vivo.Pos.x - s.X) > 0.05f || Mathf.Abs(vivo.Pos.z - s.Z) > 0.05f)
                        issues.Add("o cliente pôs em " + CidF(vivo.Pos.x) + ", " + CidF(vivo.Pos.z) + " (tabela: " + CidF(s.X) + ", " + CidF(s.Z) + ")");
                    // The client's y sits 1.6 above the base for portals and 2.1 above it
                    // otherwise. Subtracting that offset gives the base to compare with the table:
                    // a portal at y 11.7 has base 10.1, which passes against a table height of
                    // 10.4 because the gap of 0.3 is under 0.6.
                    float afundado = vivo.Pos.y - (portal ? 1.6f : 2.1f);
                    if (Mathf.Abs(afundado - s.Y) > 0.6f)
                        issues.Add("o cliente pôs na altura " + CidF(afundado) + " (tabela: " + CidF(s.Y) + "): em cima ou embaixo de alguma coisa");
                }
            }
            // Ground probe starting 3 above the table height. When it misses, pe keeps the table
            // height for the reach tests.
            if (!CidGround(s.X, s.Z, s.Y + 3f, 12f, out var hit)) issues.Add("sem chão embaixo");
            else
            {
                pe = hit.point;
                if (Mathf.Abs(hit.point.y - s.Y) > 0.6f) issues.Add("o chão está em " + CidF(hit.point.y) + " (tabela: " + CidF(s.Y) + "; objeto: " + CidName(hit.collider) + ")");
                if (hit.normal.y < 0.9f) issues.Add("chão inclinado (" + CidName(hit.collider) + ")");
                if (CidWater(hit.collider)) issues.Add("dentro d'água (" + CidName(hit.collider) + ")");
                // CidBlock is called twice, once as the test and once to name what is there.
                if (CidBlock(hit.point, 0.45f)) issues.Add("dentro de " + CidName(CidBlock(hit.point, 0.45f)));
            }
            // The empty branch means only a failed reach test adds an issue.
            if (CidReached(def, s.X, s.Z, pe.y)) { }
            else issues.Add("sem caminho a pé desde o ponto de chegada");
            // Portals inspect a 5 by 5 block of cells around the spot (25 cells), other spots a 3
            // by 3 block (9 cells). The centre cell is counted in both.
            int raio = (portal) ? 2 : 1, livre = 0, total = 0;
            for (int di = -raio; di <= raio; di++)
                for (int dj = -raio; dj <= raio; dj++)
                {
                    total++;
                    if (CidReached(def, s.X, s.Z, pe.y, di, dj)) livre++;
                }
            if (livre < total) {
                var grade = new List<string>();
                // Rows run from dj = +raio down to -raio and columns from di = -raio to +raio,
                // with # for a reached cell. For a 3 by 3 block missing only its west-centre cell,
                // the rows read ### / .## / ###.
                for (int dj = raio; dj >= -raio; dj--) { var linha = ""; for (int di = -raio; di <= raio; di++) linha += (CidReached(def, s.X, s.Z, pe.y, di, dj) ? '#' : '.'); grade.Add(linha); }
                aviso.Add(livre + " de " + total + " células livres em volta (de norte para sul: " + string.Join(" / ", grade) + ")");
            }
            if (portal)
            {
                // The arch opening must be clear in a 1.2 sphere centred 1.7 up, and a hit here is
                // an issue. The wider 1.9 sphere at 2.4 below only warns, and only when this
                // tighter test passed, so one obstruction is not reported twice.
                if (CidSphere(pe + Vector3.up * 1.7f, 1.2f)) issues.Add("o vão do arco bate em " + CidName(CidSphere(pe + Vector3.up * 1.7f, 1.2f)));
                // A 3 m ray from 1 m up, along the facing toward the spawn, must not hit anything.
                if (CidRay(pe + Vector3.up * 1.0f, dir, 3f, out var frente)) issues.Add("frente do arco tapada a " + CidF(frente.distance) + " m por " + CidName(frente.collider));
                if (CidSphere(pe + Vector3.up * 2.4f, 1.9f) && !CidSphere(pe + Vector3.up * 1.7f, 1.2f)) aviso.Add("arco apertado (" + CidName(CidSphere(pe + Vector3.up * 2.4f, 1.9f)) + " a menos de 2 m)");
            }
            else if (CidRay(pe + Vector3.up * 1.2f, dir, 2f, out var parede))
                issues.Add("de cara para " + CidName(parede.collider) + " a " + CidF(parede.distance) + " m (não está virado para a rua)");
            // The ray starts 2 m above the ground point, so adding 2 to the hit distance reports
            // the cover height from the ground. A roof hit 3.5 m along the ray is shown as 5.5.
            if (CidRay(pe + Vector3.up * 2.0f, Vector3.up, 14f, out var cima))
                aviso.Add("coberto por " + CidName(cima.collider) + " a " + CidF(cima.distance + 2f) + " m do chão");
            notes = string.Join("; ", aviso);
            return string.Join("; ", issues);
        }

        /// <summary>Onde ficar para mexer num alvo conhecendo sua posição.</summary>
        private Vector3 CidStand(Vector3 target, float yaw, float dist, out bool frontal)
        {
            // Candidates sweep outward from the target's facing, alternating sides and ending
            // directly behind it. Each angle is tried first at full distance, then at 70%. With
            // yaw 90 and dist 2, the first candidate is 2 m along +X and the second is 1.4 m along
            // +X.
            foreach (float a in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f })
                foreach (float rec in new[] { 1f, 0.7f })
                {
                    var pos = target + CidDir(yaw + a) * dist * rec;
                    if (!CidGround(pos.x, pos.z, target.y + 2.2f, 5f, out var hit)) continue;
                    // The stand point must lie within one cell height of the target.
                    if (Mathf.Abs(hit.point.y - target.y) > CidCell) continue;
                    if (CidBlock(hit.point, 0.35f)) continue;
                    // The line runs from eye height, 1.62 above the stand point, to 1.3 above the
                    // target.
                    if (CidLine(hit.point + Vector3.up * 1.62f, target + Vector3.up * 1.3f)) continue; // parede no meio da linha
                    // frontal is true only for the straight-ahead angle.
                    frontal = a == 0f;
                    return hit.point + Vector3.up * 0.2f;
                }
            // When every candidate fails, the point straight ahead at full distance is returned
            // without any ground or line test, and frontal is false.
            frontal = false;
            return target + CidDir(yaw) * dist + Vector3.up * 0.2f;
        }

        /// <summary>O interativo da zona mais longe dos balcões do Mercado e do Banco.</summary>
        private Vector3 ComercioLonge()
        {
            // Positions of the market and bank NPC desks.
            var desks = game.Zone.Interacts
                .Where(x => x.Kind == "npc" && x.Npc != null && (x.Npc.Role == "mercado" || x.Npc.Role == "banco"))
                .Select(x => x.Pos).ToList();
            // With no desks in the zone, the player's current position is used instead.
            if (desks.Count == 0) return Pc.transform.position;
            // Scores each interact by its distance to the nearest desk and takes the highest
            // score, so the desks themselves score 0. The list cannot be empty here because the
            // desks came from it.
            return game.Zone.Interacts.OrderByDescending(x => desks.Min(d => Vector3.Distance(d, x.Pos))).First().Pos;
        }

        /// <summary>
        /// First NPC interact with the given role, or null when there is none.
        /// </summary>
        private Interact ComercioNpc(string role) =>
            game.Zone.Interacts.FirstOrDefault(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == role);

        /// <summary>
        /// Total count across every inventory stack with that id; 0 when the id is absent.
        /// </summary>
        private int ComercioTem(string id) => net.Self.Inv.Where(i => i.Id == id).Sum(i => i.N);

        /// <summary>
        /// Mail test. It seeds mail far from any desk, checks that reading works there but taking
        /// is refused, then takes the attachments at the bank NPC and finally empties the mailbox.
        /// Each Check after an Until re-tests the same condition, so a timeout shows up as a failed
        /// check.
        /// </summary>
        [AutoCase("correio")]
        IEnumerator CasoCorreio()
        {
            var banco = ComercioNpc("banco");
            Check(banco != null, "correio: a capital tem banqueiro (balcão)");
            if (banco == null) yield break;
            // Clears the mailbox first so the counts below start from zero.
            Qa("/mail limpar");
            yield return TeleportNear(ComercioLonge(), 4f);
            yield return new WaitForSeconds(0.6f);
            Qa("/mail teste");
            yield return Until(() => net.Self.MailUnread >= 3, 5f);
            // The expected counts are what the test mail command is assumed to seed: three unread
            // messages carrying four attachments in total.
            Check(net.Self.MailUnread == 3 && net.Self.MailItems == 4,
                "correio: três cartas novas; o envelope do HUD conta as não lidas e os anexos (" + net.Self.MailUnread + " / " + net.Self.MailItems + ")");
            Hud.Panel = "";
            yield return new WaitForSeconds(0.6f);
            yield return Shot("correio_hud_envelope");
            Keys.TestPress = "mail";
            yield return new WaitForSeconds(0.4f);
            Check(Hud.Panel == "mail", "correio: a tecla U abre a janela");
            yield return Until(() => net.Mail.Ver > 0 && net.Mail.Rows.Count >= 3, 5f);
            var comAnexo = net.Mail.Rows.FirstOrDefault(r => r.Items.Count > 0);
            var carta = net.Mail.Rows.FirstOrDefault(r => r.Kind == "player");
            // AtDesk must be false here because the player was moved away from both desks.
            Check(comAnexo != null && carta != null && !net.Mail.AtDesk, "correio: a caixa chega com as três mensagens e, longe do balcão, não deixa retirar");
            if (comAnexo == null || carta == null) yield break;

            // Longe do balcão: lê, mas a retirada é recusada.
            Hud.MailShow(comAnexo.Id, false, "", "");
            net.Send("mail_read", null, comAnexo.Id, 0, null, null, default);
            yield return new WaitForSeconds(0.9f);
            yield return Shot("correio_longe_com_anexo");
            // A refused take is detected by the attachment count staying the same after the wait.
            int itens0 = net.Self.MailItems;
            net.Send("mail_take", null, 0, 0, null, null, default);
            yield return new WaitForSeconds(1f);
            Check(net.Self.MailItems == itens0, "correio: longe do balcão o servidor recusa a retirada");
            Hud.MailShow(carta.Id, false, "", "");
            net.Send("mail_read", null, carta.Id, 0, null, null, default);
            yield return new WaitForSeconds(0.9f);
            yield return Shot("correio_carta_de_jogador");
            // Two of the three messages have now been opened, so one unread remains.
            Check(net.Self.MailUnread == 1, "correio: abrir a mensagem marca como lida (sobrou " + net.Self.MailUnread + " não lida)");
            // Shows the compose view with sample text for the screenshot only; nothing is sent.
            Hud.MailShow(0, true, "Anne", "Tenho 200 tábuas T2 no Banco. Anuncio hoje à noite no Mercado, a 9 de prata cada.");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("correio_escrever_carta");
            int s0 = net.Self.Silver;
            // Sending to a name that matches no character must not charge any silver.
            net.Send("mail_send", null, 0, 0, "NinguemComEsseNome", "oi", default);
            yield return new WaitForSeconds(0.9f);
            Check(net.Self.Silver == s0, "correio: carta para personagem que não existe não cobra");

            // No banqueiro a retirada entrega itens e prata.
            yield return TeleportNear(banco.Pos, 2.5f);
            Hud.OpenNpc(banco.Npc);
            yield return new WaitForSeconds(0.7f);
            yield return Shot("banco_botoes_correio_mercado");
            Hud.OpenMail();
            Hud.MailShow(comAnexo.Id, false, "", "");
            // The server has to report the desk before the take is attempted.
            yield return Until(() => net.Mail.AtDesk, 4f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("correio_no_balcao");
            Check(net.Mail.AtDesk && net.Mail.Block == "", "correio: no banqueiro dá para retirar");
            s0 = net.Self.Silver;
            int pocoes0 = ComercioTem("potion_t2");
            net.Send("mail_take", null, 0, 0, null, null, default);
            yield return Until(() => net.Self.MailItems == 0, 4f);
            // Expects 2500 silver and five potion_t2 from the attachments, with no attachments
            // left.
            Check(net.Self.MailItems == 0 && net.Self.Silver == s0 + 2500 && ComercioTem("potion_t2") == pocoes0 + 5,
                "correio: retirar tudo entrega os itens e a prata anexada");
            Hud.ShowPanel("inv", 0);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("correio_inventario_depois");

            // Every row is marked read before the delete.
            foreach (var c in net.Mail.Rows.ToList())
                net.Send("mail_read", null, c.Id, 0, null, null, default);
            yield return new WaitForSeconds(0.8f);
            // Deletes with id -1; because every row was read first, the check below expects an
            // empty box.
            net.Send("mail_del", null, -1, 0, null, null, default);
            yield return new WaitForSeconds(0.9f);
            Hud.OpenMail();
            yield return new WaitForSeconds(0.8f);
            yield return Shot("correio_vazio");
            Check(net.Mail.Rows.Count == 0, "correio: apagar os avisos lidos esvazia a caixa (sobraram " + net.Mail.Rows.Count + ")");
            Hud.ShowPanel("menu", 0);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("menu_comercio");
            Hud.Panel = "";
        }

        /// <summary>
        /// Market test. It seeds listings and funds and banks the herbs. From far away it searches,
        /// buys, places a buy order and sells from the bank. At the market desk it sells from the
        /// backpack and compares tax rates, then takes English screenshots, cancels everything and
        /// collects the returns by mail.
        /// </summary>
        [AutoCase("mercado")]
        IEnumerator CasoMercado()
        {
            var mk = ComercioNpc("mercado");
            var banco = ComercioNpc("banco");
            Check(mk != null && banco != null, "mercado: a capital tem Mercado e banqueiro");
            if (mk == null || banco == null) yield break;
            Qa("/mail limpar");
            Qa("/mk semear");
            // The silver, the 30 herbs and the single pistol are the inputs for the later buy,
            // order and sell steps.
            Qa("/silver 60000");
            Qa("/give herb 30");
            Qa("/give w_pistol_t2 1");
            yield return new WaitForSeconds(1.2f);
            yield return TeleportNear(banco.Pos, 2.5f);
            yield return new WaitForSeconds(0.5f);
            // Moves the herb stack into the bank; the stack index is looked up when the message is
            // built.
            net.Send("bank_put", "", net.Self.Inv.FindIndex(i => i.Id == "herb"), 0, null, null, default);
            yield return new WaitForSeconds(0.9f);
            // Slot of the herbs in the first bank tab, or -1 when there are no tabs. The later
            // bank sell uses this slot.
            int noBanco = net.Self.Tabs.Count > 0 ? net.Self.Tabs[0].Items.FindIndex(i => i.Id == "herb") : -1;
            Check(noBanco >= 0, "mercado: as ervas foram para a aba 1 do Banco");

            // Longe dos balcões: busca, filtros e a página do item.
            yield return TeleportNear(ComercioLonge(), 4f);
            yield return new WaitForSeconds(0.6f);
            // Baselines are taken after the herbs were banked and the pistol was given, so the
            // final checks measure only what the market moves.
            int tabuas0 = ComercioTem("plank_t2"), ervas0 = ComercioTem("herb"), pistolas0 = ComercioTem("w_pistol_t2");
            Keys.TestPress = "market";
            yield return new WaitForSeconds(0.4f);
            Check(Hud.Panel == "market", "mercado: a tecla N abre o Mercado Global de qualquer lugar");
            yield return Until(() => net.Market.Ver > 0 && net.Market.Items.Count > 0, 6f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("mercado_comprar_lista");
            // The seeded market must return more than 60 items spread over more than one page.
            Check(net.Market.Items.Count > 0 && net.Market.Total > 60 && net.Market.Pages > 1 && !net.Market.AtDesk,
                "mercado: a busca vem do servidor em páginas (" + net.Market.Total + " itens, " + net.Market.Pages + " páginas) e marca \"à distância\"");
            Hud.MarketSearch("", "refined", 2, true);
            yield return new WaitForSeconds(1.3f);
            yield return Shot("mercado_comprar_filtros");
            // Every result must have a sell offer and be tier 2, matching the filters just sent.
            Check(net.Market.Items.Count > 0 && net.Market.Items.All(r => r.SellQty > 0 && GameData.Item(r.Id).Tier == 2),
                "mercado: filtros de categoria, tier e \"só com oferta\" (" + net.Market.Items.Count + " itens)");
            Hud.MarketSearch("tábua", "", 0, false);
            yield return new WaitForSeconds(1.3f);
            yield return Shot("mercado_comprar_busca_texto");
            Hud.MarketOpenItem("plank_t2");
            yield return Until(() => net.Market.Item == "plank_t2", 5f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("mercado_item_livro_e_grafico");
            Check(net.Market.Item == "plank_t2" && net.Market.Sells.Count >= 2 && net.Market.Buys.Count >= 1 && net.Market.Hist.Count >= 5 && net.Market.Avg7 > 0,
                "mercado: a página do item traz o livro em degraus, o histórico e a média de 7 dias");
            // Stops when the book has no sell offers, because the purchase below reads Sells[0].
            if (net.Market.Sells.Count == 0) yield break;

            // Compra pelo menor preço e ordem de compra.
            int s0 = net.Self.Silver;
            int preco = net.Market.Sells[0].Price;
            int itens0 = net.Self.MailItems;
            // Buys 5 at the lowest ask. At a price of 12, the check expects silver down by 60 and
            // one new mail attachment, because bought goods arrive by mail rather than in the
            // backpack.
            net.Send("mk_buy", "plank_t2", 5, preco, "", null, default);
            yield return Until(() => net.Self.Silver != s0 && net.Self.MailItems != itens0, 4f);
            Check(net.Self.Silver == s0 - 5 * preco && net.Self.MailItems == itens0 + 1 && ComercioTem("plank_t2") == tabuas0,
                "mercado: comprar 5 pelo menor preço custa " + (5 * preco) + " e a compra chega pelo Correio, não na mochila (prata " + (net.Self.Silver - s0)
                + ", anexos " + (net.Self.MailItems - itens0) + ", tábuas na mochila " + (ComercioTem("plank_t2") - tabuas0) + ")");
            // The buy order is priced at half the best bid, or at a third of the lowest ask when
            // there are no bids, and never below 1. A best bid of 17 gives 8.
            int baixo = Mathf.Max(1, net.Market.Buys.Count > 0 ? net.Market.Buys[0].Price / 2 : preco / 3);
            s0 = net.Self.Silver;
            net.Send("mk_order", "plank_t2", 10, baixo, "0", null, default);
            yield return Until(() => net.Market.Mine.Count == 1, 4f);
            // With a price of 8, the check expects silver down by 80 plus the listing fee on 80.
            // The 10L keeps the fee argument in long arithmetic.
            Check(net.Market.Mine.Count == 1 && net.Market.Mine[0].Buy && net.Self.Silver == s0 - 10 * baixo - Rules.MarketFee(10L * baixo),
                "mercado: ordem de compra retém a prata e cobra a taxa de anúncio");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("mercado_item_com_minha_ordem");

            // Venda: da mochila só no balcão, do Banco à distância.
            Hud.MarketOpenItem("w_pistol_t2");
            yield return Until(() => net.Market.Item == "w_pistol_t2", 5f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("mercado_item_equipamento");
            Hud.MarketSellPick(-1, net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t2"), 0, 1);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("mercado_vender_mochila_longe");
            int ordens0 = net.Market.Mine.Count;
            // The source is given as inv:slot. Far from a desk the server must refuse, so the
            // order count and the pistol stay unchanged.
            net.Send("mk_sell", "w_pistol_t2", 1, 500, "inv:" + net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t2"), null, default);
            yield return new WaitForSeconds(1f);
            Check(net.Market.Mine.Count == ordens0 && ComercioTem("w_pistol_t2") >= 1, "mercado: longe do balcão o servidor recusa vender da mochila");
            // Sell prices are at least 45 for herbs and 900 for the pistol, or three times the
            // item value when that is larger.
            int pErva = Mathf.Max(45, GameData.Item("herb").Value * 3);
            int pArma = Mathf.Max(900, GameData.Item("w_pistol_t2").Value * 3);
            Hud.MarketSellPick(0, noBanco, pErva, 20);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("mercado_vender_banco_distancia");
            // The bank source is bank:tab:slot; this lists 20 of the 30 banked herbs remotely.
            net.Send("mk_sell", "herb", 20, pErva, "bank:0:" + noBanco, null, default);
            yield return Until(() => net.Market.Mine.Count == ordens0 + 1, 4f);
            var anuncio = net.Market.Mine.FirstOrDefault(o => !o.Buy && o.Item.Id == "herb");
            // After listing 20, 10 herbs must remain in the first bank tab, and the order must be
            // marked remote.
            Check(anuncio != null && anuncio.Remote && anuncio.Item.N == 20 && net.Self.Tabs[0].Items.Where(i => i.Id == "herb").Sum(i => i.N) == 10,
                "mercado: do Banco vende à distância (a ordem fica marcada \"à distância\": imposto maior)");
            Hud.OpenMarket(2);
            yield return new WaitForSeconds(0.9f);
            yield return Shot("mercado_minhas_ordens");

            yield return TeleportNear(mk.Pos, 2.5f);
            Hud.OpenNpc(mk.Npc);
            yield return new WaitForSeconds(0.7f);
            yield return Shot("mercado_npc_balcao");
            Hud.MarketSellPick(-1, net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t2"), pArma, 1);
            yield return Until(() => net.Market.AtDesk, 4f);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("mercado_vender_mochila_balcao");
            // Tax values are per mille and divided by 10 for display, so 25 shows as 2.5%.
            Check(net.Market.AtDesk && net.Market.TaxPermille == net.Market.TaxDesk && net.Market.TaxDesk < net.Market.TaxRemote,
                "mercado: no balcão o imposto é o menor (" + (net.Market.TaxDesk / 10f) + "% contra " + (net.Market.TaxRemote / 10f) + "%)");
            net.Send("mk_sell", "w_pistol_t2", 1, pArma, "inv:" + net.Self.Inv.FindIndex(i => i.Id == "w_pistol_t2"), null, default);
            yield return Until(() => net.Market.Mine.Count == ordens0 + 2, 4f);
            // The backpack sell at the desk must produce an order that is not remote.
            Check(net.Market.Mine.Any(o => !o.Buy && o.Item.Id == "w_pistol_t2" && !o.Remote), "mercado: no balcão a mochila vende (anúncio marcado \"balcão\")");
            Hud.OpenMarket(3);
            yield return new WaitForSeconds(1f);
            yield return Shot("mercado_aba_correio");
            Hud.OpenMarket(4);
            yield return new WaitForSeconds(1f);
            yield return Shot("mercado_aba_ouro");

            // Language index 2 is used for the English screenshots and is reset to 0 afterwards.
            L.Lang = 2;
            Hud.MarketOpenItem("plank_t2");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("en_mercado_item");
            Hud.OpenMarket(1);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("en_mercado_vender");
            L.Lang = 0;

            // Cancela tudo e retira o que voltou pelo Correio.
            foreach (var o in net.Market.Mine.ToList())
                net.Send("mk_cancel", null, o.Id, 0, null, null, default);
            // Waits for the cancels sent above to empty the order list; cancelled sell orders send
            // their items back by mail.
            yield return Until(() => net.Market.Mine.Count == 0, 5f);
            net.Send("mail_take", null, 0, 0, null, null, default);
            yield return Until(() => net.Self.MailItems == 0, 5f);
            // Waits for the returned 20 herbs and the 5 bought planks to reach the backpack, since
            // the take happened at the desk.
            yield return Until(() => ComercioTem("plank_t2") == tabuas0 + 5 && ComercioTem("herb") == ervas0 + 20, 3f);
            // The pistol count must be back at its baseline because its sell order was cancelled.
            Check(net.Market.Mine.Count == 0 && net.Self.MailItems == 0 && ComercioTem("herb") == ervas0 + 20 && ComercioTem("plank_t2") == tabuas0 + 5 && ComercioTem("w_pistol_t2") == pistolas0,
                "mercado: cancelar devolve os itens pelo Correio e no balcão tudo volta para a mochila (com as 5 tábuas compradas) (ordens " + net.Market.Mine.Count
                + ", anexos " + net.Self.MailItems + ", ervas +" + (ComercioTem("herb") - ervas0) + ", tábuas +" + (ComercioTem("plank_t2") - tabuas0)
                + ", pistolas " + ComercioTem("w_pistol_t2") + "/" + pistolas0 + ")");
            Hud.OpenMail();
            yield return new WaitForSeconds(0.9f);
            yield return Shot("mercado_correio_avisos");
            Hud.Panel = "";
        }
    }
}
