/*
 * Two scripted test cases drive a live client session through slash commands passed to Qa, network
 * messages and HUD calls, pausing between steps and asserting each milestone with Check next to a
 * named Shot. The reputation case temporarily changes the "charco" zone definition's color. It
 * then covers hostile mode, the criminal mark, guards, reputation bands, bail, several mounts and
 * mount repair, and a finally block puts the original color back. The routine case pins the server
 * clock and challenge slots, then covers the agenda, daily and weekly challenges, achievements,
 * titles and the day rollover. Each step relies on state left by the steps before it, so
 * reordering steps changes what the later Checks see.
 */
using System.Linq;

namespace Tides
{
	public sealed partial class AutoTest : UnityEngine.MonoBehaviour
	{
		/// <summary>
		/// Walks reputation and mount features in one long sequence, restoring the zone color it
		/// borrows from shared GameData.
		/// </summary>
		[AutoCase("reputacao")]
		private System.Collections.IEnumerator CasoReputacao()
		{
			// One WaitForSeconds instance is reused for every short pause, which Unity coroutines
			// allow, instead of allocating a new one each time.
			UnityEngine.WaitForSeconds w = new UnityEngine.WaitForSeconds(0.8f);
			string zone = "charco";
			// Remembers the zone's original color, or -1 when the zone is not defined, so it can
			// be restored later.
			int cor0 = (GameData.Zones.TryGetValue(zone, out var z0) ? z0.Color : (-1));
			try
			{
				Qa("/rep 0");
				Qa("/crime 0");
				Qa("/hostil 0");
				yield return Go(zone);
				if (GameData.Zones.TryGetValue(zone, out var z1))
				{
					// This mutates the shared zone definition, which is why the whole body sits in
					// try/finally so the color is undone even if a step throws.
					z1.Color = 1;
				}
				Qa("/amarela");
				yield return w;
				Check((bool)Game.I.Zone && ZoneColor.Of(Game.I.Zone.Def) == 1, "reputação: o Charco vira zona amarela para o teste (cliente e servidor)");
				yield return Shot("rep_amarela_protegido");
				// The toggle only requests hostile mode, so two seconds later HostileTo is
				// expected to be 1 while Hostile is still false; the Until below then allows up to
				// 12 s for the switch.
				Hud.ToggleHostile();
				yield return new UnityEngine.WaitForSeconds(2f);
				Check(net.Self.HostileTo == 1 && !net.Self.Hostile, "Modo Hostil: a tecla pede para ligar e a contagem de 10 s aparece");
				yield return Shot("rep_hostil_ligando");
				yield return Until(() => net.Self.Hostile, 12f);
				yield return w;
				Check(net.Self.Hostile, "Modo Hostil: ligado depois de 10 s");
				yield return Shot("rep_hostil_ligado_aviso_amarela");
				Qa("/crime 300");
				yield return Until(() => net.Self.CrimeLeft > 0f, 3f);
				yield return w;
				// The mark is set to 300 s, and the threshold of 290 leaves room for the time
				// spent waiting: at most 3 s of Until plus 0.8 s, so roughly 296 s should remain.
				Check(net.Self.CrimeLeft > 290f, "marca de Criminoso: o selo mostra CRIMINOSO com o tempo");
				yield return Shot("rep_marca_criminoso");
				Pc.Yaw = 0f;
				Qa("/fortim");
				yield return new UnityEngine.WaitForSeconds(2.5f);
				// Looks for the nearest type 1 entity whose Mob is flagged as a guard.
				EntityView guard = Nearest((EntityView v) => v.Type == 1 && v.Mob != null && v.Mob.Guard);
				Check((bool)guard, "fortim (QA): os guardas aparecem");
				// Turning toward the guard happens only when one was found; the Shot below is
				// taken either way.
				if ((bool)guard)
				{
					Face(guard.transform.position);
					yield return new UnityEngine.WaitForSeconds(2f);
				}
				yield return Shot("rep_fortim_guardas_atacam_marcado");
				// Crime, aggro and health are reset before Alive so the guards spawned at the fort
				// stop pressing the player.
				Qa("/crime 0");
				Qa("/calm");
				Qa("/heal");
				yield return new UnityEngine.WaitForSeconds(0.5f);
				yield return Alive("fortim");
				yield return w;
				Qa("/rep -2500");
				yield return Until(() => net.Self.Rep == -2500, 5f);
				yield return w;
				Hud.ShowPanel("rep");
				yield return w;
				yield return Shot("rep_janela_faixa_criminoso");
				Check(net.Self.RepBand == 4, "reputação: a janela mostra a faixa Criminoso (−2.500)");
				Hud.Panel = "";
				Qa("/hostil 0");
				Qa("/amarela off");
				// The color is restored here already so later zone visits in this case see the
				// real color; the finally block repeats it harmlessly.
				if (GameData.Zones.TryGetValue(zone, out var z2))
				{
					z2.Color = cor0;
				}
				yield return Alive("fortim");
				// Travels to one of two home cities depending on the player's faction value.
				yield return Go((net.Self.Faction == 2) ? "elarion" : "porto");
				yield return RepNpc("guerra");
				Qa("/silver 20000");
				yield return w;
				// Captured after the silver grant, so only the bail changes reputation; starting
				// from −2500 the expected result is −2450.
				int rep0 = net.Self.Rep;
				Hud.ShowPanel("rep");
				yield return w;
				yield return Shot("rep_janela_fianca");
				// Sends 1000 silver as the bail amount, which the Check below expects to buy
				// exactly +50 reputation.
				net.Send("rep_bail", null, 1000);
				yield return Until(() => net.Self.Rep > rep0, 3f);
				Check(net.Self.Rep == rep0 + 50, $"fiança: 1.000 de prata no Mestre de Guerra = +50 de reputação ({rep0} → {net.Self.Rep})");
				Hud.Panel = "";
				Qa("/rep 0");
				yield return Go("costa");
				yield return RepEquip("mount_buffalo");
				Pc.ToggleMount();
				// Waits 2.4 s for a 2 s mount-up, and the Check also confirms MountUpSec equals 2
				// within 0.01.
				yield return new UnityEngine.WaitForSeconds(2.4f);
				Pc.Pitch = 15f;
				Check(Pc.Mounted && UnityEngine.Mathf.Abs(Pc.MountUpSec - 2f) < 0.01f, "Búfalo Cargueiro: sobe em 2 s como o boi");
				yield return Shot("montaria_bufalo");
				yield return RepEquip("mount_rhino");
				Pc.ToggleMount();
				yield return new UnityEngine.WaitForSeconds(0.8f);
				// In "costa" the rhino must be refused: not mounted and MountCast below zero after
				// 0.8 s.
				Check(!Pc.Mounted && Pc.MountCast < 0f, "Rinoceronte de Cerco: na zona azul não sobe (o aviso aparece)");
				yield return Shot("montaria_rinoceronte_recusado_azul");
				yield return Go("charco");
				Qa("/calm");
				Qa("/heal");
				yield return w;
				Pc.ToggleMount();
				// The two waits total 4.6 s for a 4 s stationary mount-up, with a Shot taken in
				// the middle to show the cast in progress.
				yield return new UnityEngine.WaitForSeconds(2f);
				yield return Shot("montaria_rinoceronte_subindo");
				yield return new UnityEngine.WaitForSeconds(2.6f);
				Pc.Pitch = 12f;
				Check(Pc.Mounted, "Rinoceronte de Cerco: na vermelha sobe em 4 s parado");
				yield return Shot("montaria_rinoceronte_montado_barra");
				MountLook.Key(0);
				yield return new UnityEngine.WaitForSeconds(0.9f);
				// With an 18 s cooldown, about 17 s should remain 0.9 s after using the skill, so
				// more than 10 is a loose bound.
				Check(Pc.Mounted && MountLook.Left(0) > 10f, "Investida: a tecla 1 usa a habilidade da montaria (recarga de 18 s) e o cavaleiro continua montado");
				yield return Shot("montaria_rinoceronte_investida");
				Pc.Pitch = 55f;
				yield return new UnityEngine.WaitForSeconds(0.4f);
				yield return Shot("montaria_rinoceronte_de_cima");
				Pc.Pitch = 0f;
				yield return RepEquip("mount_war_elephant");
				Qa("/calm");
				Qa("/heal");
				Pc.ToggleMount();
				// Waits 6.6 s for the elephant's 6 s mount-up.
				yield return new UnityEngine.WaitForSeconds(6.6f);
				Pc.Pitch = 10f;
				Check(Pc.Mounted, "Elefante de Guerra: sobe em 6 s");
				yield return Shot("montaria_elefante_camera_alta");
				MountLook.Key(1);
				yield return new UnityEngine.WaitForSeconds(0.8f);
				Check(net.Self.Buffs.Any((BuffState b) => b.Id == "mbanner"), "Estandarte de Guerra: quem usou recebe −20% de dano por 8 s");
				yield return Shot("montaria_elefante_estandarte");
				Qa("/montaria ferir");
				// Waits up to 3 s for Mount.D to reach 0 after the damage command.
				yield return Until(() => net.Self.Mount.D == 0, 3f);
				yield return w;
				Check(!Pc.Mounted && net.Self.Mount.D == 0, "montaria ferida: a vida zerada derruba e deixa a montaria ferida (aviso na tela)");
				yield return Shot("montaria_ferida_aviso");
				yield return Go((net.Self.Faction == 2) ? "elarion" : "porto");
				yield return RepNpc("estabulo");
				// The stable panel is only opened for the Shot when the NPC exists, but the repair
				// message is sent regardless.
				Interact ner = game.Zone.Interacts.FirstOrDefault((Interact x) => x.Kind == "npc" && x.Npc != null && x.Npc.Role == "estabulo");
				if (ner != null)
				{
					Hud.OpenNpc(ner.Npc);
					yield return w;
					yield return Shot("estabulo_consertar_montaria");
				}
				// A large silver grant comes before the repair so its cost cannot make the repair
				// fail.
				Qa("/silver 300000");
				yield return w;
				net.Send("mount_repair");
				yield return Until(() => net.Self.Mount.D == 100, 3f);
				Check(net.Self.Mount.D == 100, "conserto: o Estábulo conserta a montaria ferida (20% do valor)");
				Hud.Panel = "";
			}
			finally
			{
				// Runs on normal completion and on exceptions, restoring the color captured before
				// any change.
				if (GameData.Zones.TryGetValue(zone, out var z3))
				{
					z3.Color = cor0;
				}
			}
		}

		/// <summary>
		/// Exercises the activities screen: agenda, challenges, achievements, titles and the daily
		/// rollover, in dependent order.
		/// </summary>
		[AutoCase("rotina")]
		private System.Collections.IEnumerator CasoRotina()
		{
			UnityEngine.WaitForSeconds w = new UnityEngine.WaitForSeconds(0.8f);
			UnityEngine.WaitForSeconds w2 = new UnityEngine.WaitForSeconds(1.3f);
			Qa("/dia");
			yield return w;
			// The clock is pinned so the Check can compare the agenda's Clock with the exact
			// string "12:40".
			Qa("/relogio 12:40");
			yield return w;
			Hud.ShowActivities();
			yield return w2;
			yield return Shot("rotina_agenda");
			AgendaView ag = Hud.AgendaData;
			Check(Hud.Panel == "activities" && ag.Ver > 0 && ag.Clock == "12:40" && ag.Today.Any((AgendaItem x) => x.Id == "reset_day") && ag.Today.Count((AgendaItem x) => x.Id == "war") == 2, $"agenda: a aba mostra a hora do servidor, a virada do dia e as duas Guerras de hoje ({ag.Today.Count} entradas)");
			// Six systems are switched on to fill the agenda, then each is switched off by
			// appending " 0", so later steps start without them.
			string[] areas = new string[6] { "eventos", "territorio", "abismo", "tesouro", "arena", "liga" };
			foreach (string id in areas)
			{
				Qa("/sistema " + id);
			}
			yield return w2;
			Hud.ShowActivities();
			yield return w2;
			yield return Shot("rotina_agenda_cheia");
			Check(Hud.AgendaData.Today.Count > 10, $"agenda: com os sistemas futuros ligados a lista de hoje cresce ({Hud.AgendaData.Today.Count} entradas) e rola");
			string[] array = areas;
			foreach (string id2 in array)
			{
				Qa("/sistema " + id2 + " 0");
			}
			yield return w;
			// Pins known challenges into fixed slots, 0 to 2 for daily and 0 to 4 for weekly, so
			// the Checks can address Items by index.
			Qa("/desafio d_kill 0");
			Qa("/desafio d_gather 1");
			Qa("/desafio d_chest 2");
			Qa("/desafio w_daily 0");
			Qa("/desafio w_kill 1");
			Qa("/desafio w_gather 2");
			Qa("/desafio w_camp 3");
			Qa("/desafio w_craft 4");
			yield return w;
			// 37 kills against a goal of 90 gives the partial progress asserted below.
			Qa("/stat kill 37");
			Qa("/stat gather 61");
			yield return w;
			Hud.ShowActivities(1);
			yield return w2;
			yield return Shot("rotina_desafios");
			ChalState d = net.Self.Daily;
			Check(d.Items.Count == 3 && d.Tier == 4 && d.Items[0].Id == "d_kill" && d.Items[0].Goal == 90 && d.Items[0].Prog == 37 && d.Rerolls == 1 && net.Self.Weekly.Items.Count == 5, "desafios: 3 cartões do dia na faixa T4 (abater 90, 37 feitos), troca disponível e 5 semanais");
			// Rerolls daily slot 2 (d_chest); the Check expects a different id there and Rerolls
			// dropping from 1 to 0.
			net.Send("chal_reroll", null, 0, 2);
			yield return w;
			yield return Shot("rotina_desafio_trocado");
			Check(net.Self.Daily.Items[2].Id != "d_chest" && net.Self.Daily.Rerolls == 0, "desafios: trocar põe outro desafio variado no lugar (" + net.Self.Daily.Items[2].Id + ") e gasta a troca do dia");
			Hud.Panel = "";
			yield return new UnityEngine.WaitForSeconds(0.4f);
			// 90 kills reaches the goal exactly, completing slot 0 without claiming it.
			Qa("/stat kill 90");
			yield return w;
			yield return Shot("rotina_hud_desafio_concluido");
			Check(net.Self.Daily.Items[0].Done && !net.Self.Daily.Items[0].Claimed, "desafios: ao chegar na quantidade o desafio fica concluído, esperando a retirada");
			int silver0 = net.Self.Silver;
			int pass0 = net.Self.PassXp;
			Hud.ShowActivities(1);
			net.Send("chal_claim");
			yield return w;
			yield return Shot("rotina_desafio_retirado");
			// The reward scales with tier 4: ChalDailySilver × 4 silver plus ChalDailyPass pass
			// XP.
			Check(net.Self.Daily.Items[0].Claimed && net.Self.Silver == silver0 + Rules.ChalDailySilver * 4 && net.Self.PassXp == pass0 + Rules.ChalDailyPass, "desafios: retirar paga 150 × tier de prata e 200 de Passe");
			// d_chest is pinned back into slot 2 after the reroll so the chest stat below
			// completes it and all three dailies are done.
			Qa("/desafio d_chest 2");
			yield return w;
			Qa("/stat gather 600");
			Qa("/stat chest 5");
			yield return w;
			yield return Shot("rotina_bau_diario_pronto");
			int essence0 = Have("essence_t4");
			// A slot of -1 claims the daily chest instead of a single card.
			net.Send("chal_claim", null, 0, -1);
			yield return w2;
			yield return Shot("rotina_bau_diario_aberto");
			Check(net.Self.Daily.Chest && Have("essence_t4") == essence0 + Rules.ChalChestEssence, "desafios: com os 3 concluídos o Baú Diário abre e dá as essências do tier");
			net.Send("chal_claim", null, 0, 1);
			net.Send("chal_claim", null, 0, 2);
			yield return w;
			Qa("/stat kill 400");
			Qa("/stat gather 1000");
			Qa("/stat camp 5");
			Qa("/stat craft 15");
			yield return w;
			yield return Shot("rotina_semana_pronta");
			// The leading 1 selects the weekly list: slot 1 first, then the weekly chest with -1.
			net.Send("chal_claim", null, 1, 1);
			net.Send("chal_claim", null, 1, -1);
			yield return w2;
			yield return Shot("rotina_bau_semanal_aberto");
			Check(net.Self.Weekly.Chest && net.Self.Weekly.Items[1].Claimed && Have("bloodstone") >= Rules.ChalWeekStones, "desafios: com 4 de 5 o Baú Semanal abre (Pedras de Sangue, Mapa de Masmorra e o baú raro)");
			// Claims the remaining weekly slots 2 to 4 one message at a time.
			for (int i = 2; i <= 4; i++)
			{
				net.Send("chal_claim", null, 1, i);
			}
			net.Send("chal_pvp", null, 1);
			yield return w;
			Check(net.Self.PvpChal, "desafios: o botão de aceitar desafios de PvP fica marcado");
			yield return Shot("rotina_desafios_pvp_aceito");
			net.Send("chal_pvp");
			Hud.ShowActivities(2);
			yield return w2;
			yield return Shot("rotina_conquistas_combate");
			AchView a = Hud.AchData;
			Check(a.Ver > 0 && a.Items.Count >= 45 && a.Items.Any((AchItem x) => x.Id == "kill" && x.Tier >= 1) && a.Items.Any((AchItem x) => x.Id == "fish"), $"conquistas: a aba lista as conquistas ({a.Items.Count}), com o bronze dos abates já fechado e com as de pesca (P3-3 ligou o sistema \"fish\")");
			Hud.Panel = "";
			yield return new UnityEngine.WaitForSeconds(0.4f);
			// 10000 kills should push the "kill" achievement to tier 3 and unlock its title.
			Qa("/stat kill 10000");
			yield return new UnityEngine.WaitForSeconds(1.2f);
			yield return Shot("rotina_aviso_conquista");
			Hud.ShowActivities(2);
			yield return w2;
			Check(Hud.AchData.Items.First((AchItem x) => x.Id == "kill").Tier == 3 && Hud.AchData.Titles.Contains("kill"), "conquistas: 10.000 abates fecham o ouro e liberam o título Matador de Feras");
			net.Send("title_set", null, 0, 0, "kill");
			yield return w2;
			yield return Shot("rotina_titulo_escolhido");
			Check(net.Self.Title == "Matador de Feras" && Hud.AchData.Title == "kill", "títulos: o título escolhido vira o título ativo do personagem");
			// Extra gather and craft stats raise achievement points so the 100-point milestone can
			// be claimed for 1000 silver.
			Qa("/stat gather 50000");
			Qa("/stat craft 1000");
			yield return w2;
			int silver = net.Self.Silver;
			net.Send("ach_claim", null, 100);
			yield return w2;
			yield return Shot("rotina_marco_retirado");
			Check(Hud.AchData.Marks.Contains(100) && net.Self.Silver == silver + 1000 && Hud.AchData.Titles.Contains("mark100"), "conquistas: o marco de 100 pontos paga 1.000 de prata e libera o título Aventureiro");
			string[] cats = new string[7] { "dungeon", "gather", "craft", "pvp", "explore", "social", "economy" };
			foreach (string cat in cats)
			{
				Hud.SelectAchCat(cat);
				yield return new UnityEngine.WaitForSeconds(0.4f);
				yield return Shot("rotina_conquistas_" + cat);
			}
			Hud.Panel = "";
			// Each negative id has its own "TAG|Title|flag" string, covering tag and title, tag
			// only, and a blank tag with a title.
			Check(Hud.SplitTitle(-7, "RTT|Matador de Feras|1") == "RTT" && Hud.TitleOf(-7) == "Matador de Feras" && Hud.SplitTitle(-8, "RTT") == "RTT" && Hud.TitleOf(-8) == "" && Hud.SplitTitle(-9, "|Andarilho") == "" && Hud.TitleOf(-9) == "Andarilho", "títulos: o cliente separa \"TAG|Título|brilho\" do Ent.G (com e sem guilda, com e sem título)");
			Hud.ShowPanel("pass");
			yield return new UnityEngine.WaitForSeconds(0.5f);
			yield return Shot("rotina_passe_com_botao_desafios");
			Hud.Panel = "";
			Hud.ShowPanel("menu");
			yield return new UnityEngine.WaitForSeconds(0.5f);
			yield return Shot("rotina_menu_atividades");
			Hud.Panel = "";
			// Slot 0 is re-pinned and completed but left unclaimed, so the rollover below must pay
			// ChalDailySilver × 4 automatically.
			Qa("/desafio d_kill 0");
			yield return w;
			Qa("/stat kill 10200");
			yield return w;
			int silver2 = net.Self.Silver;
			int per = net.Self.Daily.Period;
			// This rollover should increase Daily.Period by one, clear Done on every card and the
			// chest, and reset Rerolls to 1.
			Qa("/dia");
			yield return w2;
			yield return Shot("rotina_virada_hud");
			Check(net.Self.Daily.Period == per + 1 && net.Self.Daily.Items.All((ChalItem x) => !x.Done) && !net.Self.Daily.Chest && net.Self.Daily.Rerolls == 1 && net.Self.Silver == silver2 + Rules.ChalDailySilver * 4, "virada: o dia novo traz 3 desafios novos e o prêmio não retirado de ontem é entregue");
			Hud.ShowActivities();
			yield return w2;
			yield return Shot("rotina_caixa_de_premios");
			Check(Hud.AgendaData.Prizes.Count > 0 && Hud.AgendaData.Prizes[0].Contains("Desafios diários não retirados"), "caixa de prêmios: o registro mostra a entrega da virada");
			Hud.ShowActivities(1);
			yield return w;
			yield return Shot("rotina_desafios_dia_novo");
			Hud.Panel = "";
		}

		private Interact SqNpc(string role)
		{
			// Without a loaded zone there is nothing to search, so null is returned.
			if (!(bool)game.Zone)
			{
				return null;
			}
			// Returns the first NPC interact with the given role, or null when none matches.
			return game.Zone.Interacts.FirstOrDefault((Interact x) => x.Kind == "npc" && x.Npc != null && x.Npc.Role == role);
		}

		private int SqHave(string id)
		{
			// Adds up N over every inventory stack with this id; with no matching stack the sum is
			// 0.
			return net.Self.Inv.Where((ItemStack i) => i.Id == id).Sum((ItemStack i) => i.N);
		}
	}
}
