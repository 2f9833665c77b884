/*
 * Runs the city test case: it moves to the player faction's capital and checks the counts of
 * service NPCs and portals on the client and in the CityPlan table. It then flood-fills walkable
 * cells outward from the arrival point, logs an ASCII map of the reached area, and takes
 * screenshots from the arrival point, from a temporary overhead camera and in front of each plan
 * spot. After that it checks each spot for problems and opens the bank panel. The flood fill
 * writes the shared cidReach and cidY grids, so it must finish before the map, the arrival height
 * or the per-spot checks read them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
namespace Tides
{
	public sealed partial class AutoTest : MonoBehaviour
	{
		private IEnumerator CidCase()
		{
			string cap = Fac.Capital(net.Self.Faction);
			// Travel is yielded so that game.Zone already holds the capital when it is read next.
			if (game.LoadedZone != cap)
			{
				yield return Go(cap);
			}
			cidZone = game.Zone;
			ZoneDef def = cidZone ? cidZone.Def : null;
			Check(def != null && def.Id == cap && def.Kind == "city", "cidades: o personagem está na capital da facção (" + cap + ")");
			// A wrong Kind only fails the check, but a missing zone or a different zone ends the
			// case, because the rest depends on def.
			if (def == null || def.Id != cap)
			{
				yield break;
			}
			string name = def.Name;
			string prefix = "cid_" + cap + "_";
			Qa("/hour 11");
			yield return new WaitForSeconds(0.6f);

			int num = cidZone.Interacts.Count((Interact it) => it.Service == "npc");
			int num2 = cidZone.Interacts.Count((Interact it) => it.Service == "portal");
			Check(num == 14 && num2 == 7, "cidades: " + name + " tem 13 serviços + o Contrabandista e 7 portais no cliente (" + num + " e " + num2 + ")");
			Check(CityPlan.Of(cap, "npc").Count() == 14 && CityPlan.Of(cap, "portal").Count() == 7 && CityPlan.Of(cap, "livre").Count() == 3, "cidades: a tabela do plano tem 13 serviços + o Contrabandista, 7 portais e 3 lugares reservados em " + name);
			Physics.SyncTransforms();
			// Seeds the flood at the arrival cell; false means there is no ground there, so
			// nothing after it can run.
			bool flag = CidFloodStart(def, out var queue);
			Check(flag, "cidades: há chão no ponto de chegada de " + name);
			if (!flag)
			{
				yield break;
			}
			// Expands at most 300 cells per frame until the queue is empty, spreading the search
			// across frames.
			while (queue.Count > 0)
			{
				CidFloodStep(def, queue, 300);
				yield return null;
			}

			int num4 = 0;
			foreach (bool reached in cidReach)
			{
				if (reached)
				{
					num4++;
				}
			}
			// Area is cells × CidCell²; for example, 400 cells of 1.5 m give 900 m².
			Info("cidades: " + name + " — " + num4 + " células de 1,5 m alcançáveis a pé desde a chegada (" + CidF(num4 * CidCell * CidCell) + " m² de chão livre)");
			Check(num4 >= 400, "cidades: o ponto de chegada de " + name + " não está cercado (pelo menos 400 células alcançáveis; " + num4 + ")");
			StringBuilder stringBuilder = new StringBuilder("[Cidades] mapa " + cap + ": células de 1,5 m alcançáveis a pé ('#'), norte em cima; C = chegada (" + CidF(def.SpawnX) + " ; " + CidF(def.SpawnZ) + "); coluna da esquerda = x " + CidF(def.SpawnX - 60f) + "; cada linha começa pelo z dela\n");
			// Rows run from the highest z index down so north is at the top; row CidHalf is
			// labelled with SpawnZ itself.
			for (int num5 = CidN - 1; num5 >= 0; num5--)
			{
				stringBuilder.Append(CidF(def.SpawnZ + (num5 - CidHalf) * CidCell).PadLeft(7)).Append(' ');
				for (int i = 0; i < CidN; i++)
				{
					stringBuilder.Append((i == CidHalf && num5 == CidHalf) ? 'C' : (cidReach[i, num5] ? '#' : '.'));
				}
				stringBuilder.Append('\n');
			}
			Debug.Log(stringBuilder.ToString());

			GameObject marks = new GameObject("Marcas do caso cidades");
			Material material = Mats.Unlit(new Color(0.25f, 0.95f, 1f));
			foreach (CityPlan.Spot current in CityPlan.Of(cap, "livre"))
			{
				// Casts from 3 m above the planned height over a 12 m range and falls back to the
				// plan's Y when nothing is hit.
				float num6 = CidGround(current.X, current.Z, current.Y + 3f, 12f, out var playerHit) ? playerHit.point.y : current.Y;
				Mats.Prim(PrimitiveType.Cylinder, marks.transform, new Vector3(current.X, num6 + 1f, current.Z), new Vector3(0.18f, 1f, 0.18f), material, castShadow: false);
				// The small cube sits 0.35 m along the spot's yaw, so the marker shows which way
				// the spot faces.
				Mats.Prim(PrimitiveType.Cube, marks.transform, new Vector3(current.X, num6 + 1.9f, current.Z) + CidDir(current.Yaw) * 0.35f, new Vector3(0.14f, 0.14f, 0.7f), material, castShadow: false).transform.rotation = Quaternion.Euler(0f, current.Yaw, 0f);
			}
			// Uses the height the flood found at the centre cell, plus 0.2, rather than
			// def.SpawnY.
			Vector3 arrival = new Vector3(def.SpawnX, cidY[CidHalf, CidHalf] + 0.2f, def.SpawnZ);
			Pc.Teleport(arrival);
			yield return new WaitForSeconds(0.8f);

			string[] dirs = new string[4] { "N", "L", "S", "O" };
			for (int d = 0; d < 4; d++)
			{
				// Yaws 0, 90, 180 and 270 match the labels N, L, S, O in order.
				Pc.Yaw = d * 90f;
				Pc.Pitch = 3f;
				yield return new WaitForSeconds(0.5f);
				yield return Shot(prefix + "chegada_" + dirs[d]);
			}

			List<string> list = new List<string>();
			Vector3 a = arrival + Vector3.up * 1.62f;
			foreach (CityPlan.Spot current3 in CityPlan.Of(cap).Where((CityPlan.Spot s) => s.Kind == "npc" || s.Kind == "portal"))
			{
				// Sight runs from eye height (1.62 m) to 1.4 m above the spot; a null result from
				// CidLine counts as a clear line.
				if (CidLine(a, new Vector3(current3.X, current3.Y + 1.4f, current3.Z)) == null)
				{
					list.Add(current3.Key);
				}
			}
			Info("cidades: " + name + " — com linha de visão livre desde a chegada: " + ((list.Count <= 0) ? "nenhum" : string.Join(", ", list)));

			GameObject camObject = new GameObject("Câmera do caso cidades");
			Camera cam = camObject.AddComponent<Camera>();
			CidLabels rot = camObject.AddComponent<CidLabels>();
			rot.Cam = cam;
			cam.orthographic = true;
			cam.orthographicSize = 37f;
			cam.nearClipPlane = 0.05f;
			cam.farClipPlane = 140f;
			// A high depth draws this camera after the cameras with lower depth values.
			cam.depth = 80f;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0.08f, 0.09f, 0.11f);
			cam.cullingMask = -536870945;
			GameObject bolas = new GameObject("Bolas");
			bolas.transform.SetParent(marks.transform, worldPositionStays: false);
			CidBall(def.SpawnX, arrival.y, def.SpawnZ, 1.6f, Color.white, "CHEGADA", rot, bolas);
			foreach (CityPlan.Spot current5 in CityPlan.Of(cap))
			{
				float h = ((current5.Kind == "portal") ? 2.2f : 1.3f);
				Color color = ((current5.Kind == "npc") ? new Color(1f, 0.9f, 0.2f) : ((current5.Kind == "portal") ? new Color(1f, 0.35f, 1f) : new Color(0.25f, 0.95f, 1f)));
				CidBall(current5.X, current5.Y, current5.Z, h, color, (current5.Kind == "livre") ? ("(" + current5.Key + ")") : current5.Key, rot, bolas);
			}
			Tides.Hud.Hide = true;
			cam.transform.SetPositionAndRotation(new Vector3(def.SpawnX, def.SpawnY + 35f, def.SpawnZ), Quaternion.Euler(90f, 0f, 0f));
			yield return new WaitForSeconds(0.5f);
			// The first overhead shot is 35 m above the spawn; the second, 7 m above it, shows a
			// closer view for cima_corte.
			yield return Shot(prefix + "cima");
			cam.transform.position = new Vector3(def.SpawnX, def.SpawnY + 7f, def.SpawnZ);
			yield return new WaitForSeconds(0.5f);
			yield return Shot(prefix + "cima_corte");
			// The HUD, the camera and the balls are cleared before the spot photos, while the
			// marks stay until the end.
			Tides.Hud.Hide = false;
			Object.Destroy(camObject);
			Object.Destroy(bolas);
			yield return null;

			int problems = 0;
			foreach (CityPlan.Spot spot in CityPlan.Of(cap))
			{
				bool portal = spot.Kind == "portal";
				string text = CidSpotName(cap, spot);
				// An empty result means the spot passed; text3 carries extra notes that are logged
				// without failing the check.
				string text2 = CidProblems(def, spot, out var text3);
				Check(text2 == "", "cidades: " + name + " — " + text + " [" + spot.District + "]: chão firme, corpo livre, frente livre e caminho a pé desde a chegada" + ((text2 != "") ? (" — PROBLEMA: " + text2) : ""));
				if (text2 != "")
				{
					problems++;
				}
				if (text3 != "")
				{
					Info("cidades: " + name + " — " + text + ": " + text3);
				}
				float num7 = CidGround(spot.X, spot.Z, spot.Y + 3f, 12f, out var playerHit2) ? playerHit2.point.y : spot.Y;
				Vector3 foot = new Vector3(spot.X, num7, spot.Z);
				// Portals are shot from the side facing the arrival and non-portals along their
				// planned yaw, at 7 m and 3.8 m respectively.
				float yaw = (portal ? CidYawTo(spot.X, spot.Z, def.SpawnX, def.SpawnZ) : spot.Yaw);
				Vector3 a2 = CidStand(foot, yaw, portal ? 7f : 3.8f, out var free);
				if (!free)
				{
					Info("cidades: " + name + " — " + text + ": a foto não é de frente (o lugar à frente dele está ocupado ou sem visão)");
				}
				Pc.Teleport(a2);
				yield return new WaitForSeconds(0.35f);
				Face(foot + Vector3.up * (portal ? 1.9f : 1.3f));
				yield return new WaitForSeconds(0.55f);
				// For a portal with key "p_x", the file name becomes prefix + "portal_x".
				yield return Shot(prefix + ((spot.Kind == "npc") ? "npc_" : (portal ? "portal_" : "livre_")) + spot.Key.Replace("p_", ""));
			}
			Check(problems == 0, "cidades: nenhum serviço, portal ou lugar reservado de " + name + " está preso (" + problems + " com problema)");

			Interact bank = cidZone.Interacts.FirstOrDefault((Interact it) => it.Service == "bank");
			if (bank != null)
			{
				// Lands within 2.5 m of a point 2.1 m below the bank's position, so the check
				// tests whether the panel stays open at that distance.
				yield return TeleportNear(bank.Pos + Vector3.down * 2.1f, 2.5f);
				Face(bank.Pos + Vector3.down * 0.8f);
				Hud.OpenNpc(bank.Npc);
				yield return new WaitForSeconds(0.7f);
				yield return Shot(prefix + "banco_aberto");
				Check(Hud.Panel == "bank", "cidades: a janela do Banco de " + name + " continua aberta a 2,5 m dele no lugar novo");
				// Clearing the panel closes the window before cleanup.
				Hud.Panel = "";
			}
			else
			{
				Check(false, "cidades: achar o Banco de " + name);
			}
			// Removes the spot markers and returns the player to the arrival point for whatever
			// runs next.
			Object.Destroy(marks);
			Pc.Teleport(arrival);
			yield return new WaitForSeconds(0.5f);
		}
	}
}
