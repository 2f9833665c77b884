/*
 * Scripted end-to-end test runner that drives the game client with no user input, started by the
 * -autotest and -shots command-line flags. Start reads the scenario name and output folder, hooks
 * the Unity log and network events as failure and activity counters, then hands control to the Run
 * coroutine. Scenario coroutines chain small helpers: Go and TeleportNear move the bot, Alive and
 * Revive keep it standing, Until waits on conditions, and Shot and Sheet write numbered
 * screenshots. Each Check adds to pass or fail and to the report lines. Finish writes report.txt
 * and quits with an exit code derived from the failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Tides {
/// <summary>
/// Roteiro automático de cobertura. Só roda com -autotest nome -shots pasta.
/// Roda os cenários de ponta a ponta sem ninguém clicar, tira uma foto de
/// cada coisa e diz PASS ou FAIL.
/// </summary>
public sealed partial class AutoTest : MonoBehaviour {
	Net net;
	Game game;
	/// <summary>
	/// Running tallies shared by every scenario: pass and fail come from Check, errors from the log
	/// hook, shot numbers the screenshot files, and mobSkills and mobThrows come from network
	/// events.
	/// </summary>
	int pass, fail, errors, shot, mobSkills, mobThrows;
	const float CidCell = 1.5f;
	/// <summary>
	/// CidN is 2 * CidHalf + 1, so a grid of 81 cells has a centre cell with 40 cells on each side,
	/// about 121.5 units across at CidCell 1.5.
	/// </summary>
	const int CidN = 81;
	const int CidHalf = 40;
	bool[,] cidReach;
	float[,] cidY;
	ZoneRuntime cidZone;
	static readonly RaycastHit[] cidHits;
	static readonly Collider[] cidCols;
	static readonly Dictionary<string, string> CidFuturo;
	static readonly string[] FxPirate;
	static readonly string[] FxElf;
	static readonly Dictionary<string, string> FxTag;
	static readonly string[] FxMobStates;
	static readonly string[] FxSelfStates;
	static readonly string[] FxWorldNames;
	static readonly HashSet<string> FxWorldSet;
	static readonly string[] FxWeatherNames;
	int fxFaction, fxSkillsRan, fxStatesApplied, fxStatesSeen, fxAmbientTaken;
	bool fxAlive, fxHold, fxDied, fxOnPurpose, fxDollWarned, fxHuntDead;
	Vector3 fxHuntCorpse;
	EntityView fxMob;
	const string LookMale = "4,1,0,0,1,2,0,100,50,0,4,0,0,0,0,0,0";
	const string LookFemale = "4,2,0,0,0,2,100,100,50,0,6,0,0,0,0,0,0";
	EntityView skTarget, skA, skB;
	GameObject skDoll;
	bool skAlive, skDied, skFired;
	float skFireT;
	Vector3 skFirePos, skFireDir, skAim, skAnchor;
	int skAnchorId;
	static readonly Dictionary<string, string[]> SkKinds;
	static readonly Dictionary<string, string[]> SkTags;
	const string SkSurgeBuff = "frostsurge";
	const string SkFreezeBuff = "snowfreeze";
	const float SkSurgeRange = 18f;
	const float SkSurgeWidth = 4f;
	static readonly string[] SkSolo;
	static readonly string[] SkCamps;
	static readonly string[] SkCalm;
	static readonly string[] TextPanels;
	/// <summary>
	/// Both shortcuts read through game on each access, so they follow whatever player and HUD the
	/// game currently holds.
	/// </summary>
	PlayerController Pc => game.Player;
	Hud Hud => game.Hud;

	void Start() {
		var args = Environment.GetCommandLineArgs();
		// Stops one short of the end so args[i + 1] always exists; a flag given as the very last
		// argument is ignored.
		for (int i = 0; i < args.Length - 1; i++) {
			if (args[i] == "-autotest") scenario = args[i + 1];
			if (args[i] == "-shots") dir = args[i + 1];
		}
		Directory.CreateDirectory(dir);
		net = Net.I; game = Game.I;
		// Every Error or Exception logged anywhere raises errors, but only the first 25 are kept
		// as text, each with just the first line of its stack trace.
		Application.logMessageReceived += (msg, stack, type) => {
			if (type == LogType.Error || type == LogType.Exception) {
				errors++;
				if (errorLines.Count < 25) errorLines.Add(type + ": " + msg + " | " + (stack ?? "").Split('\n').FirstOrDefault());
			}
		};
		// Each "mskill" event is counted, and those whose S is "throw" are also counted as throws.
		Net.I.OnEvent += (Ev e) => {
			if (e.K == "mskill") { mobSkills++; if (e.S == "throw") mobThrows++; }
		};
		StartCoroutine(Run());
	}

	void Info(string what) { lines.Add("INFO " + what); Debug.Log("[AutoTest] INFO " + what); }

	void Check(bool ok, string what) {
		if (ok) pass++; else fail++;
		lines.Add((ok ? "PASS " : "FAIL ") + what);
		Debug.Log("[AutoTest] " + (ok ? "PASS " : "FAIL ") + what);
	}

	IEnumerator Shot(string name) {
		yield return new WaitForEndOfFrame();
		// The counter is incremented before formatting, so the first file is 01_name.png and names
		// sort in capture order up to 99.
		ScreenCapture.CaptureScreenshot(Path.Combine(dir, (++shot).ToString("00") + "_" + name + ".png"));
		yield return null; yield return null;	// dá tempo de gravar
	}

	/// <summary>
	/// Returns quietly on timeout without reporting it, so callers must check the condition again
	/// afterwards. Unscaled time keeps the timeout real even if timeScale changes.
	/// </summary>
	IEnumerator Until(Func<bool> cond, float timeout = 5f) {
		float t = 0;
		while (!cond() && t < timeout) { t += Time.unscaledDeltaTime; yield return null; }
	}

	/// <summary>
	/// QA commands are sent as ordinary chat lines starting with a slash.
	/// </summary>
	void Qa(string cmd) => net.Send("chat", null, 0, 0, cmd);

	IEnumerator Go(string zone) {
		Qa("/go " + zone);
		// Waits up to 40 s for both the zone name and the World state, then always waits 2.5 s
		// more so the zone can settle, even after a timeout.
		yield return Until(() => game.LoadedZone == zone && game.State == Game.St.World, 40);
		yield return new WaitForSeconds(2.5f);
	}

	/// <summary>Entidade mais perto do personagem entre as que passam no filtro.</summary>
	EntityView Nearest(Func<EntityView, bool> f) =>
		game.Entities.Views.Values.Where(v => v && f(v)).OrderBy(v =>
			Vector3.Distance(v.transform.position, Pc.transform.position)).FirstOrDefault();

	void Face(Vector3 p) { Pc.LookAt(p); }

	/// <summary>
	/// Põe o bot a <paramref name="dist"/> do alvo, do lado em que ele já
	/// está, um pouco acima do chão.
	/// </summary>
	IEnumerator TeleportNear(Vector3 target, float dist = 3.5f) {
		// Horizontal direction from the target to the bot, so the bot stays on the side it is
		// already on. Within about 0.32 units (squared length under 0.1) the direction is too
		// short to normalize, so it falls back to Vector3.back.
		var away = Pc.transform.position - target; away.y = 0;
		if (away.sqrMagnitude < 0.1f) away = Vector3.back;
		away.Normalize();
		// Example: bot at (10,0,0), target at the origin, dist 3.5 gives p = (3.5, ground, 0).
		var p = target + away * dist;
		// Ground is probed from 1.5 above the target's height and the bot is placed 0.2 above it.
		p.y = ZoneRuntime.GroundY(p.x, p.z, target.y + 1.5f) + 0.2f;
		Pc.Teleport(p);
		yield return new WaitForSeconds(0.4f);
	}

	/// <summary>
	/// Garante um personagem de pé: desiste se ele caiu, renasce se morreu
	/// e no fim cura.
	/// </summary>
	IEnumerator Alive(string where) {
		if (net.Self == null) yield break;
		// A downed bot first gives up, and the wait of up to 5 s lets the server move it out of
		// that state before the dead check in Revive runs.
		if (net.Self.Down) {
			Info("o bot caiu em: " + where + " (desistindo)");
			net.Send("giveup");
			yield return Until(() => !net.Self.Down, 5f);
		}
		yield return Revive(where);
		// Heals on every path. On the death path Revive has already healed once.
		Qa("/heal");
	}

	/// <summary>
	/// Só o ramo morto de <see cref="Alive"/>: renasce e cura.
	/// </summary>
	IEnumerator Revive(string where) {
		if (net.Self == null || !net.Self.Dead) yield break;
		Info("o bot morreu em: " + where + " (renascendo)");
		net.Send("respawn");
		// Waits up to 20 s for both the respawn and the return to World, because a respawn can
		// pass through a zone load.
		yield return Until(() => !net.Self.Dead && game.State == Game.St.World, 20f);
		yield return new WaitForSeconds(2.5f);
		Qa("/heal");
	}

	/// <summary>
	/// Seis câmaras em volta do alvo, alinhadas a <paramref name="frame"/>,
	/// numa única foto com o HUD escondido.
	/// </summary>
	IEnumerator Sheet(string name, Vector3 target, Transform frame, float dist, int mask) {
		var root = new GameObject("Folha");
		// In frame's local space these are the front, right, left, top, bottom and one diagonal
		// view. All six are later flipped so that each camera looks back at the target.
		var dirs = new[] {
			new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
			new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f), new Vector3(0.6f, 0.5f, 0.62f)
		};
		dist *= Grip.F("sheet.dist", 1f);
		for (int i = 0; i < 6; i++) {
			var cam = new GameObject("vista" + i).AddComponent<Camera>();
			cam.transform.SetParent(root.transform, false);
			// Lays the views out in a 3x2 grid: i % 3 picks the column, and i < 3 puts the view in
			// the top half. Example: i = 4 gives x = 1/3, y = 0, the middle of the bottom row.
			cam.rect = new Rect(i % 3 / 3f, i < 3 ? 0.5f : 0f, 1f / 3f, 0.5f);
			// Depths 60 to 65 make these cameras draw after any camera with a lower depth.
			cam.depth = 60 + i;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0.3f, 0.33f, 0.38f);
			cam.fieldOfView = 26f;
			cam.nearClipPlane = 0.02f;
			cam.farClipPlane = 20f;
			cam.cullingMask = mask;
			var d = frame.TransformDirection(dirs[i]);
			cam.transform.position = target + d * dist;
			// The top and bottom views look along frame.up, which would make that up vector
			// degenerate, so they use frame.forward as up instead.
			cam.transform.rotation = Quaternion.LookRotation(-d, i == 3 || i == 4 ? frame.forward : frame.up);
		}
		Tides.Hud.Hide = true;
		// Two frames pass after hiding the HUD so that neither the HUD nor a half-built camera
		// shows up in the capture.
		yield return null; yield return null;
		yield return Shot(name);
		Tides.Hud.Hide = false;
		Destroy(root);
	}

	/// <summary>
	/// Cria uma conta e três personagens, fotografa as armas no lobby e em
	/// primeira pessoa (e as famílias extras de TIDES_FAMS) e encerra.
	/// </summary>
	IEnumerator GripRun() {
		// A scenario name ending in "elf" selects faction 2 and the bow, sword and staff families.
		// Any other name selects faction 1 with pistol, rifle and bomb.
		bool elf = scenario.EndsWith("elf");
		int faction = elf ? 2 : 1;
		var fams = elf ? new[] { "bow", "sword", "staff" } : new[] { "pistol", "rifle", "bomb" };
		EntryUi.AutoAppearance = Environment.GetEnvironmentVariable("TIDES_APPEARANCE");
		int tier = 1;
		// If TIDES_TIER is not a number, TryParse leaves 0 and the clamp turns it into 1. "9"
		// becomes 4.
		int.TryParse(Environment.GetEnvironmentVariable("TIDES_TIER") ?? "1", out tier);
		tier = Mathf.Clamp(tier, 1, 4);
		var user = "TGrip" + UnityEngine.Random.Range(1000, 9999);
		var entry = game.GetComponent<EntryUi>();
		yield return new WaitForSeconds(1.5f);
		entry.Submit(true, user, "teste123", null, null);
		yield return Until(() => net.Connected, 10f);
		for (int i = 0; i < 3; i++) {
			entry.AutoCreate("G" + fams[i] + UnityEngine.Random.Range(100, 999), faction, fams[i]);
			int want = i;
			// Waits for the character count to pass i before the next create, so each character is
			// on the list before the next one is made.
			yield return Until(() => net.Chars.Count > want, 8f);
			yield return new WaitForSeconds(0.4f);
		}
		// Lobby captures are taken only at tier 1. Sheets use culling layer 29 alone (1 << 29).
		if (tier == 1) {
			for (int i = 0; i < 3; i++) {
				entry.Select(i);
				yield return new WaitForSeconds(1.8f);
				entry.PreviewYaw = 160f;
				yield return new WaitForSeconds(0.3f);
				yield return Shot("lobby_" + fams[i]);
				var hw = FindObjectOfType<HeldWeapon>();
				if (hw && hw.Right != null && hw.Right.Ok) {
					yield return Sheet("lobby_" + fams[i] + "_dir", hw.Right.Center, hw.transform, 0.62f, 1 << 29);
					if (fams[i] == "rifle" || fams[i] == "bow" || fams[i] == "sword")
						yield return Sheet("lobby_" + fams[i] + "_esq", hw.Left.Center, hw.transform, 0.62f, 1 << 29);
				}
			}
		}
		net.Send("char_select");
		yield return Until(() => game.State == Game.St.World, 60f);
		yield return new WaitForSeconds(3f);
		Pc.BotControl = true;
		Cursor.lockState = CursorLockMode.None;
		var farm = elf ? "bosque" : "costa";
		Qa("/go " + farm);
		yield return Until(() => game.LoadedZone == farm && game.State == Game.St.World, 40f);
		yield return new WaitForSeconds(2.5f);
		Qa("/hour 11");
		foreach (var e in fams) {
			Qa("/mastery " + e + " 60");
			Qa("/give w_" + e + "_t" + tier + " 1");
			// Chest armour follows the family: sword gets plate, staff and bomb get cloth, and the
			// rest get leather. The loop below rebuilds the same id.
			Qa("/give a_" + (e == "sword" ? "plate" : e == "staff" || e == "bomb" ? "cloth" : "leather") + "_chest_t1 1");
		}
		yield return new WaitForSeconds(1f);
		foreach (var f in fams) {
			var chest = "a_" + (f == "sword" ? "plate" : f == "staff" || f == "bomb" ? "cloth" : "leather") + "_chest_t1";
			int g = net.Self.Inv.FindIndex(k => k.Id == chest);
			// The chest is equipped only if it is in the inventory and not already worn, and the
			// weapon afterwards, so both show in the capture.
			if (g >= 0 && net.Self.Chest.Id != chest) {
				net.Send("equip", null, g, 0);
				yield return new WaitForSeconds(0.7f);
			}
			int h = net.Self.Inv.FindIndex(k => k.Id == "w_" + f + "_t" + tier);
			if (h >= 0) net.Send("equip", null, h, 0);
			yield return new WaitForSeconds(1.6f);
			// Zero yaw and pitch give every first-person shot the same straight-ahead view.
			Pc.Yaw = 0f; Pc.Pitch = 0f;
			yield return new WaitForSeconds(0.6f);
			yield return Shot("fp_" + f);
			var arms = FindObjectOfType<FirstPersonArms>();
			// The mask 4 is layer 2 only (1 << 2), the layer the first-person sheets render.
			int mask = 4;
			float dist = 0.8f;
			if (arms && arms.Right != null && arms.Right.Ok) {
				if (f != "bow")
					yield return Sheet("fp_" + f + "_dir", arms.Right.Center, Pc.Cam.transform, dist, mask);
				if (f != "pistol" && f != "bomb")
					yield return Sheet("fp_" + f + "_esq", arms.Left.Center, Pc.Cam.transform, dist, mask);
				if (f == "bow") {
					// Holds the bow at full draw for the drawn-bow shots, then sets -1 afterwards.
					Pc.Weapons.DebugCharge = 1f;
					yield return new WaitForSeconds(0.5f);
					yield return Shot("fp_bow_puxado");
					yield return Sheet("fp_bow_puxado_dir", arms.Right.Center, Pc.Cam.transform, dist, mask);
					Pc.Weapons.DebugCharge = -1f;
				}
				if (GameData.Weapons[f].Block) {
					Pc.Weapons.DebugBlock = true;
					yield return new WaitForSeconds(0.6f);
					yield return Shot("fp_" + f + "_bloqueio");
					Pc.Weapons.DebugBlock = false;
				}
			}
		}
		// TIDES_FAMS is a comma-separated list. Empty entries are dropped, and families that are
		// unknown or belong to the other faction are skipped.
		var extra = (Environment.GetEnvironmentVariable("TIDES_FAMS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (var f in extra) {
			if (!GameData.Weapons.TryGetValue(f, out WeaponFamily wf) || wf.Faction != faction) continue;
			// A family with a Req also gets that required family's mastery raised to 60 before its
			// own.
			if (wf.Req != null) Qa("/mastery " + wf.Req + " 60");
			Qa("/mastery " + f + " 60");
			Qa("/give w_" + f + "_t" + tier + " 1");
			yield return new WaitForSeconds(1f);
			int c = net.Self.Inv.FindIndex(k => k.Id == "w_" + f + "_t" + tier);
			if (c >= 0) net.Send("equip", null, c, 0);
			yield return new WaitForSeconds(1.8f);
			Pc.Yaw = 0f; Pc.Pitch = 0f;
			yield return new WaitForSeconds(0.6f);
			yield return Shot("fp_" + f);
			var arms = FindObjectOfType<FirstPersonArms>();
			if (arms && arms.Right != null && arms.Right.Ok) {
				yield return Sheet("fp_" + f + "_dir", arms.Right.Center, Pc.Cam.transform, 0.8f, 4);
				if (wf.Arch != "melee1h" && wf.Arch != "bomb")
					yield return Sheet("fp_" + f + "_esq", arms.Left.Center, Pc.Cam.transform, 0.8f, 4);
			}
			// Fires the "b" request and then skills 1 to 4. Each skill is shot while casting, once
			// Casting and Channeling end (or after 5 s), and again 0.35 s later.
			Pc.Weapons.FireRequest = "b";
			yield return new WaitForSeconds(0.22f);
			yield return Shot("fp_" + f + "_golpe");
			yield return new WaitForSeconds(0.8f);
			for (int k = 1; k <= 4; k++) {
				Pc.Weapons.FireRequest = k.ToString();
				yield return new WaitForSeconds(0.45f);
				yield return Shot("fp_" + f + "_conjurando_" + k);
				yield return Until(() => !Pc.Weapons.Casting && !Pc.Weapons.Channeling, 5f);
				yield return new WaitForSeconds(0.25f);
				yield return Shot("fp_" + f + "_habilidade_" + k);
				yield return new WaitForSeconds(0.35f);
				yield return Shot("fp_" + f + "_habilidade_" + k + "b");
				yield return new WaitForSeconds(0.8f);
			}
		}
		// Reaching this point is the only check this run records.
		lines.Add("PASS capturas de empunhadura");
		pass++;
		Finish();
	}

	/// <summary>Grava o relatório na pasta das fotos e fecha com 0 se nada falhou, senão 2.</summary>
	void Finish() {
		var sb = new StringBuilder();
		sb.AppendLine("Cenário: " + scenario + "   PASS=" + pass + " FAIL=" + fail + " erros_de_log=" + errors);
		foreach (var l in lines) sb.AppendLine(l);
		foreach (var l in errorLines) sb.AppendLine("LOG " + l);
		if (Ui.CutCheck) {
			var s = Ui.CutSummary();
			sb.AppendLine(s);
			Debug.Log("[cortado] resumo " + s);
		}
		if (L.MissCheck) {
			var s = L.MissSummary();
			sb.AppendLine(s);
			Debug.Log("[semtrad] resumo " + s);
		}
		File.WriteAllText(Path.Combine(dir, "report.txt"), sb.ToString());
		// Exit code 0 means no Check failed, and 2 means at least one did. Logged errors appear in
		// the report but do not change the code.
		Application.Quit(fail == 0 ? 0 : 2);
	}

	[AutoCase("apagar")]
	IEnumerator CasoApagar() {
		var entry = game.GetComponent<EntryUi>();
		// The name of the first character is kept so the deletions below can be checked against
		// it. An empty account keeps an empty string.
		var first = net.Chars.Count > 0 ? net.Chars[0].Name : "";
		net.Send("lobby");
		yield return Until(() => game.State == Game.St.Lobby, 15f);
		yield return new WaitForSeconds(1.5f);
		Check(game.State == Game.St.Lobby && net.Chars.Count == 1, "apagar: de volta à tela de personagens com 1 personagem (" + net.Chars.Count + ")");
		// Later steps need the lobby and exactly two characters, so the case stops early if either
		// is missing.
		if (game.State != Game.St.Lobby) yield break;
		var second = "Apg" + UnityEngine.Random.Range(1000, 9999);
		entry.AutoCreate(second, 1, "rifle");
		yield return Until(() => net.Chars.Count >= 2, 8f);
		yield return new WaitForSeconds(1f);
		Check(net.Chars.Count == 2, "apagar: segundo personagem criado (" + second + ")");
		if (net.Chars.Count != 2) yield break;
		entry.Select(1);
		yield return new WaitForSeconds(1.5f);
		yield return Shot("apagar_lobby_dois");
		entry.TestAskDelete(1);
		yield return new WaitForSeconds(0.4f);
		yield return Shot("apagar_confirmacao");
		Check(entry.DeleteOpen, "apagar: o botão abre a confirmação");
		entry.TestTypeDelete("Errado");
		yield return new WaitForSeconds(0.2f);
		Check(!entry.TestConfirmDelete(), "apagar: com o nome errado não apaga");
		yield return Shot("apagar_nome_errado");
		// Typing the name in lower case checks that the confirmation ignores letter case.
		entry.TestTypeDelete(second.ToLowerInvariant());
		yield return new WaitForSeconds(0.2f);
		yield return Shot("apagar_nome_certo");
		Check(entry.TestConfirmDelete(), "apagar: com o nome digitado (maiúsculas não importam) apaga");
		yield return Until(() => !entry.DeleteOpen, 6f);
		yield return new WaitForSeconds(1f);
		Check(net.Chars.Count == 1 && net.Chars[0].Name == first && !entry.DeleteOpen,
			"apagar: o personagem some da lista e o outro continua (" + string.Join(", ", net.Chars.ConvertAll(c => c.Name)) + ")");
		yield return Shot("apagar_depois");
		// Switches to language 2 only for the shot tagged _en, then restores language 0 before
		// cancelling.
		L.Lang = 2;
		entry.TestAskDelete(0);
		entry.TestTypeDelete("");
		yield return new WaitForSeconds(0.4f);
		yield return Shot("apagar_confirmacao_en");
		L.Lang = 0;
		entry.TestCancelDelete();
		yield return new WaitForSeconds(1f);
		Check(!entry.DeleteOpen && net.Chars.Count == 1, "apagar: cancelar fecha a confirmação sem apagar");
		entry.TestAskDelete(0);
		entry.TestTypeDelete(first);
		Check(entry.TestConfirmDelete(), "apagar: confirmar o último personagem");
		yield return Until(() => net.Chars.Count == 0 && !entry.DeleteOpen, 6f);
		yield return new WaitForSeconds(1f);
		// Deleting the last character must also clear the account's faction (0). That is what lets
		// the next create use faction 2.
		Check(net.Chars.Count == 0 && net.AccountFaction == 0, "apagar: sem personagens a conta fica sem facção (facção " + net.AccountFaction + ")");
		yield return Shot("apagar_conta_vazia");
		var elf = "Apge" + UnityEngine.Random.Range(1000, 9999);
		entry.AutoCreate(elf, 2, "bow");
		yield return Until(() => net.Chars.Count >= 1, 8f);
		yield return new WaitForSeconds(1.5f);
		Check(net.Chars.Count == 1 && net.Chars[0].Faction == 2, "apagar: depois de apagar todos, a conta cria personagem na outra facção (" + elf + ")");
		yield return Shot("apagar_outra_faccao");
	}

	/// <summary>
	/// The v &amp;&amp; test skips views whose Unity objects have been destroyed. The method
	/// returns the first view with Type 5 and the given Key, or null.
	/// </summary>
	EntityView ArenaStoneView(string id) =>
		game.Entities.Views.Values.FirstOrDefault(v => v && v.Type == 5 && v.Key == id);

	/// <summary>
	/// Counts live views whose Type is 0.
	/// </summary>
	int ArenaPlayersSeen() =>
		game.Entities.Views.Values.Count(v => v && v.Type == 0);
}
}
