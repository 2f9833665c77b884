/*
 * Runs the screens between the main menu and the world with immediate-mode GUI: sign-in and
 * sign-up, password recovery, the character lobby with its delete and account dialogs, and the
 * three-step character creator. OnGUI picks a screen from Game.I.State on every GUI event. Update
 * keeps a 3D preview of the edited or selected character standing on a backdrop quad locked to the
 * menu camera. Auth and Conta requests go through Net.I with callbacks that clear the busy flags
 * and fill the message fields. char_create and char_delete are plain sends, so coroutines watch
 * the size of Net.I.Chars to learn whether they worked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
	/// <summary>
	/// Telas entre o menu e o jogo: login, criação de personagem e personagens.
	/// </summary>
public sealed partial class EntryUi : MonoBehaviour
	{
		/// <summary>
		/// True while a sign-in, sign-up, recovery or reset request is waiting for its callback; it
		/// disables those buttons and blocks Enter-key resubmits.
		/// </summary>
		private bool busy;
		/// <summary>Usuário aceito pela regra do servidor: A-Z 0-9 _, 3 a 16.</summary>
		private static readonly System.Text.RegularExpressions.Regex userRx =
			new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_]{3,16}$");
		private static readonly Color OkGreen = new Color(0.5f, 0.88f, 0.54f);
		/// <summary>
		/// Advances 0 to 1 to 2 with Continue; step 1 is skipped in both directions when the
		/// account already has a faction.
		/// </summary>
		private int step; // 0 aparência, 1 facção, 2 classe
		/// <summary>
		/// Index into the three appearance tabs; DrawAppearance resets it to 0 when out of range.
		/// </summary>
		private int tab;
		/// <summary>
		/// 0 means no faction picked yet; Continue on step 1 stays disabled until it is nonzero.
		/// </summary>
		private int faction;
		/// <summary>
		/// DrawAppearance forces this to 0, so the appearance step always previews outfit 0.
		/// </summary>
		private int outfit; // 0 casual, 1 guerreiro, 2 viajante, 3 mago
		/// <summary>
		/// Look being edited; the appearance controls change it in place, and ToCsv of it feeds
		/// both the preview key and the char_create payload.
		/// </summary>
		private AvatarData avatar;
		private GameObject preview;
		/// <summary>
		/// Starts at -10 so the 1.5 second cooldown on the create button cannot block the first
		/// click.
		/// </summary>
		private float createSentAt = -10f;
		private ActorAnim previewAnim;
		/// <summary>
		/// Unscaled time at which the current preview key first appeared; a rebuild waits until the
		/// key has stayed the same for a moment.
		/// </summary>
		private float wantAt;
		/// <summary>
		/// Unscaled time before which no idle inspect clip starts; 0 makes the next eligible frame
		/// play one.
		/// </summary>
		private float nextInspect;
		private GameObject backdrop; // imagem de fundo do lobby e da criação
		private GameObject contact;  // sombrinha que ancora os pés do personagem
		/// <summary>
		/// Material owned by the backdrop quad; its texture, scale and offset are rewritten as the
		/// screen aspect changes.
		/// </summary>
		private Material backdropMat;
		/// <summary>
		/// Texture name now on backdropMat; cleared when the quad is recreated so the texture is
		/// assigned again.
		/// </summary>
		private string backdropTex = "";
		private bool backdropOn;
		/// <summary>
		/// Viewport point of the floor circle in the backdrop art; this default holds until the
		/// first backdrop layout.
		/// </summary>
		private Vector2 circleVp = new Vector2(0.62f, 0.12f);
		/// <summary>
		/// Lobby selection; deletions can leave it past the end of Net.I.Chars, so every read
		/// clamps it.
		/// </summary>
		private int selected;

		private string user = "";
		private string pass = "";
		private string message = "";
		private string charName = "";
		private string family = "";
		/// <summary>
		/// Key of the preview now built; an empty string forces a rebuild on the next Update.
		/// </summary>
		private string previewKey = "";
		/// <summary>
		/// Y rotation of the preview in degrees, changed by dragging the mouse.
		/// </summary>
		private float previewYaw = 160f;
		/// <summary>O preview espera o ajuste do scroll antes de virar o boneco — na criação o slider dispara várias vezes por segundo.</summary>
		private string wantKey = "";
		/// <summary>Chave do preview sem a forma do corpo — se só a forma mudou, ajusta o corpo em vez de remontar.</summary>
		private string previewStruct = "";
		/// <summary>
		/// Body type, size and muscles last applied to the preview, as a comma-separated string.
		/// </summary>
		private string previewShape = "";

		// Login / criação de conta / recuperação
		private string mode = "login"; // login | create | recover | reset
		private const bool EmailCodes = false;
		private string email = "";
		private string pass2 = "";
		private string fullName = "";
		/// <summary>
		/// Shared by every instance and built once, on first use of Wrap.
		/// </summary>
		private static GUIStyle wrapStyle;

		/// <summary>
		/// Built on first access, so Ui.Body is read only when a wrapped label is first drawn.
		/// </summary>
		private static GUIStyle Wrap => wrapStyle ??= new GUIStyle(Ui.Body) { wordWrap = true };
		/// <summary>
		/// Login typed on the recovery screen; the reset request reuses it, and a successful reset
		/// copies it into the sign-in field.
		/// </summary>
		private string recLogin = "";
		private string recCode = "";
		private string newPass = "";
		private string newPass2 = "";

		// Apagar personagem
		private int delIdx = -1;
		/// <summary>
		/// Name captured when the delete dialog opens; it is compared with the list later to catch
		/// an index that now points at someone else.
		/// </summary>
		private string delName = "";
		private string delTyped = "";
		private string delMsg = "";

		// Conta
		private string confCode = "";
		/// <summary>
		/// Status line of the e-mail confirmation banner, kept apart from the lobby message.
		/// </summary>
		private string confMsg = "";
		private string lobbyMsg = "";
		/// <summary>
		/// Unscaled time until which lobbyMsg stays visible; DoConfirm sets it 6 seconds ahead.
		/// </summary>
		private float lobbyMsgUntil;
		/// <summary>
		/// Pending flag for account requests, kept apart from busy; EntryBusy reports either one.
		/// </summary>
		private bool contaBusy;
		private bool acctOpen;
		private string curPass = "";
		private string acPass = "";
		private string acPass2 = "";
		private string acEmailPw = "";
		private string acEmail = "";
		private string acCode = "";
		private string acMsgPw = "";
		private string acMsgEmail = "";

		/// <summary>
		/// When set to a non-empty appearance string, AutoCreate uses it instead of the default
		/// look.
		/// </summary>
		public static string AutoAppearance;

		private void Start()
		{
			// Brings back the login that Submit saves after a successful sign-in.
			user = PlayerPrefs.GetString("tides.user", "");
		}

		public GameObject PreviewObject => preview;

		/// <summary>
		/// Edits the current creator avatar in place; the next Update sees a new shape string with
		/// the same structure key and reshapes the preview instead of rebuilding it.
		/// </summary>
		public void TestBody(int type, int size, int muscles)
		{
			AvatarCustomization c = avatar.Customization;
			if (c == null) return;
			c.BodyType = type;
			c.BodySize = 100;
			c.Muscles = muscles;
		}

		/// <summary>
		/// True while the preview animator is playing a clip, such as an inspect animation.
		/// </summary>
		public bool PreviewInspecting => previewAnim && previewAnim.Busy;

		/// <summary>
		/// Makes the next Update eligible to start an idle inspect clip, if the preview holds no
		/// weapon and is not busy.
		/// </summary>
		public void TestInspectNow() { nextInspect = 0f; }

		/// <summary>
		/// Resets the creator to a default appearance string and empty name and class, and preloads
		/// the account faction so a sworn account skips the faction step. Switching to Create makes
		/// Update build the preview.
		/// </summary>
		public void BeginCreate()
		{
			avatar = CharacterBuilder.Parse("1,1,0,0,1,2,0,100,0,0,1,0,0,0,0,0,0");
			step = 0;
			tab = 0;
			outfit = 0;
			charName = "";
			message = "";
			faction = Net.I.AccountFaction;
			family = "";
			Game.I.State = Game.St.Create;
		}

		public string BackdropTexture => backdropOn ? backdropTex : "";

		public Vector2 CircleViewport => circleVp;

		/// <summary>
		/// Called from every Update with want true in Create and Lobby. It picks the art, turns
		/// both quads off when there is none, and otherwise sizes the camera-parented quad to fill
		/// the view at distance 40. It then crops the 3:2 art to the screen, moves circleVp to
		/// match, and builds the contact shadow once.
		/// </summary>
		private void UpdateBackdrop(bool want)
		{
			Camera cam = Game.I.MenuCamera;
			string tex = "";
			if (want)
			{
				// In the lobby the art follows the selected character's faction, or the account
				// faction with no characters; in creation fac is always 0, so creation art is
				// used.
				int fac = Game.I.State == Game.St.Lobby
					? (Net.I.Chars.Count > 0 ? Net.I.Chars[Mathf.Clamp(selected, 0, Net.I.Chars.Count - 1)].Faction : Net.I.AccountFaction)
					: 0;
				// Faction 2 and 1 have their own lobby art; anything else falls back to the
				// creation art.
				tex = fac == 2 ? "lobby_bg_sylvaris" : fac == 1 ? "lobby_bg_mare_negra" : "criacao_bg";
				// A texture Art2D cannot supply turns the backdrop off instead of showing an empty
				// quad.
				if (!Art2D.Tex(tex)) tex = "";
			}
			backdropOn = want && cam && tex != "";
			if (!backdropOn)
			{
				if (backdrop) backdrop.SetActive(false);
				if (contact) contact.SetActive(false);
				return;
			}

			// If the menu camera object has changed, the old quad is destroyed and a new one is
			// parented to the current camera.
			if (!backdrop || backdrop.transform.parent != cam.transform)
			{
				if (backdrop) Destroy(backdrop);
				backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
				// Primitive quads come with a collider; removing it leaves the backdrop with none.
				Destroy(backdrop.GetComponent<Collider>());
				backdrop.name = "Cenário do menu";
				backdrop.layer = 29;
				backdrop.transform.SetParent(cam.transform, false);
				// A new material per quad, so the texture scale and offset set below affect only
				// this backdrop.
				backdropMat = new Material(Mats.Unlit(Color.white));
				backdropTex = "";
				Renderer r = backdrop.GetComponent<Renderer>();
				r.sharedMaterial = backdropMat;
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
			}
			backdrop.SetActive(true);

			// Quadro preso à câmera, cobrindo toda a vista.
			cam.fieldOfView = 41.6f;
			// Field of view and tilt are set every frame so the frustum size computed below always
			// matches the camera.
			cam.transform.rotation = Quaternion.Euler(7.5f, 0f, 0f);
			float dist = 40f;
			// Frustum height at 40 units: 2 × 40 × tan(20.8°) ≈ 30.39; at 16:9 the width is ≈
			// 54.03, so the quad exactly fills the view.
			float height = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float width = height * cam.aspect;
			backdrop.transform.localPosition = new Vector3(0f, 0f, dist);
			backdrop.transform.localRotation = Quaternion.identity;
			backdrop.transform.localScale = new Vector3(width, height, 1f);
			// Texture is reassigned only when the chosen name changes.
			if (tex != backdropTex)
			{
				backdropTex = tex;
				backdropMat.mainTexture = Art2D.Tex(tex);
			}

			// A arte é 3:2: corta as sobras para cobrir a tela sem esticar.
			float artAspect = 1.5f;
			// Crop example at 16:9 (1.778): scale.y = 1.5 / 1.778 ≈ 0.844, offset.y ≈ 0.078, so
			// about 7.8% of the art is cut at top and bottom. At 4:3 (1.333): scale.x ≈ 0.889,
			// offset.x ≈ 0.056, cutting the sides.
			float aspect = cam.aspect;
			Vector2 scale, offset;
			if (aspect >= artAspect)
			{
				scale = new Vector2(1f, artAspect / aspect);
				offset = new Vector2(0f, (1f - scale.y) * 0.5f);
			}
			else
			{
				scale = new Vector2(aspect / artAspect, 1f);
				offset = new Vector2((1f - scale.x) * 0.5f, 0f);
			}
			backdropMat.mainTextureScale = scale;
			backdropMat.mainTextureOffset = offset;
			// Centro do círculo do chão na arte, levado para a viewport.
			circleVp = new Vector2((0.6197917f - offset.x) / scale.x, (0.1796875f - offset.y) / scale.y);

			// Maps art UV to viewport as (uv − offset) / scale; at 16:9 the y becomes (0.1797 −
			// 0.0781) / 0.8438 ≈ 0.120, while x stays 0.6198.
			if (!contact)
			{
				Texture2D shadow = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
				Color32[] px = new Color32[64 * 64];
				for (int row = 0; row < 64; row++)
				{
					for (int col = 0; col < 64; col++)
					{
						float u = (col + 0.5f) / 64f * 2f - 1f;
						float v = (row + 0.5f) / 64f * 2f - 1f;
						// Radial falloff squared: a pixel at distance r from the centre gets alpha
						// 255 × (1 − r)², so the centre is near opaque and the corners (r > 1) are
						// fully clear.
						float fade = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
						px[row * 64 + col] = new Color32(0, 0, 0, (byte)(255f * fade * fade));
					}
				}
				shadow.SetPixels32(px);
				shadow.Apply(false);
				contact = GameObject.CreatePrimitive(PrimitiveType.Quad);
				Destroy(contact.GetComponent<Collider>());
				contact.name = "Sombra do personagem";
				contact.layer = 29;
				// Kept across scene loads and not parented to the camera; Update moves it under
				// the preview every frame.
				DontDestroyOnLoad(contact);
				Material mat = new Material(Mats.Transparent(new Color(0f, 0f, 0f, 0.6f))) { mainTexture = shadow };
				Renderer cr = contact.GetComponent<Renderer>();
				cr.sharedMaterial = mat;
				cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				// Turned 90° about X to lie flat, then squashed to a 1.25 by 0.7 ellipse under the
				// feet.
				contact.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
				contact.transform.localScale = new Vector3(1.25f, 0.7f, 1f);
			}
			// The shadow shows only while a preview exists.
			contact.SetActive(preview != null);
		}

		/// <summary>Ponto do chão do preview sob o círculo da arte de fundo.</summary>
		private Vector3 PreviewSpot()
		{
			// Casts a ray from the camera through circleVp and hits the horizontal plane at y =
			// −1000. When the backdrop is off or the ray is almost level, it returns a fixed point
			// on that plane.
			Camera cam = Game.I.MenuCamera;
			if (!backdropOn || !cam) return new Vector3(0.75f, -1000f, 0f);
			Ray ray = cam.ViewportPointToRay(new Vector3(circleVp.x, circleVp.y, 0f));
			if (Mathf.Abs(ray.direction.y) < 0.001f) return new Vector3(0.75f, -1000f, 0f);
			// Plane hit: t = (−1000 − origin.y) / direction.y; a downward ray from y = −995 with
			// direction.y = −0.5 gives t = 10.
			float t = (-1000f - ray.origin.y) / ray.direction.y;
			return ray.origin + ray.direction * t;
		}

		/// <summary>
		/// Each frame: refresh the backdrop, decide whether a preview is wanted, gather look,
		/// outfit, weapon, tier and faction into a key, and reshape or rebuild the model when the
		/// key changes. It then plays idle inspect clips and applies rotation and placement.
		/// </summary>
		private void Update()
		{
			Game.St st = Game.I.State;
			UpdateBackdrop(st == Game.St.Create || st == Game.St.Lobby);
			// The lobby with no characters shows the backdrop but no figure.
			bool show = st == Game.St.Create || (st == Game.St.Lobby && Net.I.Chars.Count > 0);
			if (!show)
			{
				// Destroying the figure and clearing the key makes the next visible frame build a
				// fresh one.
				if (preview)
				{
					Destroy(preview);
					preview = null;
					previewKey = "";
				}
				return;
			}

			AvatarData look;
			int dress;
			string weapon = null;
			int tier = 1;
			if (st == Game.St.Create)
			{
				look = avatar;
				// Until a class is picked, or on the appearance step, the chosen outfit is worn;
				// after that the outfit follows the weapon family. The weapon is held only on the
				// class step.
				dress = step == 0 || family == "" ? outfit : OutfitForWeapon(family);
				if (step == 2 && family != "") weapon = family;
			}
			else
			{
				CharInfo ch = Net.I.Chars[Mathf.Clamp(selected, 0, Net.I.Chars.Count - 1)];
				look = CharacterBuilder.Parse(ch.Appearance);
				// Outfit 2 is the lobby default, kept when the character's weapon is not a weapon
				// item.
				dress = 2;
				ItemDef item = GameData.Item(ch.Weapon);
				if (item != null && item.Kind == "weapon")
				{
					weapon = item.Family;
					// Tier is held to 1–4 for the held weapon model.
					tier = Mathf.Clamp(item.Tier, 1, 4);
					dress = OutfitForWeapon(item.Family);
				}
			}
			int fac = st == Game.St.Create
				? (faction != 0 ? faction : Net.I.AccountFaction)
				: Net.I.Chars[Mathf.Clamp(selected, 0, Net.I.Chars.Count - 1)].Faction;

			// Every input that changes the model is in the key, so any difference leads to a
			// rebuild; Grip.Version is added after Grip.Poll so a new version also forces one.
			string key = CharacterBuilder.ToCsv(look) + "|" + dress + "|" + weapon + "|" + tier + "|f" + fac;
			Grip.Poll();
			key = key + "|" + Grip.Version;
			string shape = "";
			string structKey = key;
			AvatarCustomization body = look.Customization;
			// Body shaping applies only in the creator; lobby figures are always rebuilt whole.
			bool shaped = st == Game.St.Create && body != null;
			if (shaped)
			{
				shape = body.BodyType + "," + body.BodySize + "," + body.Muscles;
				int type = body.BodyType;
				int size = body.BodySize;
				int muscles = body.Muscles;
				// Body fields are set to neutral values to build a key without slider detail, then
				// restored, because body is the live avatar the UI edits. Type 30 with muscles 80
				// and type 45 with muscles 10 give the same structKey, so only a reshape follows.
				// Moving type from 49 to 50 changes it and forces a rebuild.
				body.BodyType = type >= 50 ? 100 : 0;
				body.BodySize = 100;
				body.Muscles = 50;
				structKey = CharacterBuilder.ToCsv(look) + "|" + dress + "|" + weapon + "|" + tier + "|f" + fac + "|" + Grip.Version;
				body.BodyType = type;
				body.BodySize = size;
				body.Muscles = muscles;
			}

			// Só a forma do corpo mudou: ajusta o boneco que já está na tela.
			if (shaped && preview && structKey == previewStruct && shape != previewShape)
			{
				// Reshape path: also stamps previewKey and wantKey so the rebuild branch below
				// sees nothing to do, and plays the torso inspect clip if the animator is idle.
				CharacterBuilder.ApplyBody(preview, body);
				previewShape = shape;
				previewKey = key;
				wantKey = key;
				if (previewAnim && !previewAnim.Busy && previewAnim.Has("inspect_torso"))
				{
					previewAnim.Play("inspect_torso", 1f);
					nextInspect = Time.unscaledTime + previewAnim.Length("inspect_torso") + 3f;
				}
			}

			// Restarts the settle timer whenever the key changes.
			if (key != wantKey)
			{
				wantKey = key;
				wantAt = Time.unscaledTime;
			}
			if (key != previewKey && Game.I.MenuCamera)
			{
				// The first figure builds at once; later rebuilds wait until the key has held for
				// more than 0.04 s. A key set at 10.00 is skipped at 10.02 and built at 10.05 if
				// it has not changed again.
				if (!preview || Time.unscaledTime - wantAt > 0.04f)
				{
					previewKey = key;
					previewStruct = structKey;
					previewShape = shape;
					if (preview) Destroy(preview);
					// Model, shaping, animator and held weapon all use layer 29, the same layer as
					// the backdrop quads.
					preview = CharacterBuilder.Build(look, dress, 29, false, shaped, fac, null);
					if (shaped) CharacterBuilder.ApplyBody(preview, body);
					preview.transform.position = PreviewSpot();
					previewAnim = preview.AddComponent<ActorAnim>();
					previewAnim.Init(preview.GetComponent<Animator>(), Clips.Creator(look.Gender == AvatarGender.Female));
					if (weapon != null) HeldWeapon.Attach(preview, weapon, tier, 29);
					// Delays the first idle inspect until at least 2.5 seconds after a rebuild.
					if (nextInspect < Time.unscaledTime + 1.5f) nextInspect = Time.unscaledTime + 2.5f;
				}
			}

			// Sem arma na mão, o boneco se olha de vez em quando.
			if (preview && previewAnim && weapon == null && Time.unscaledTime >= nextInspect && !previewAnim.Busy)
			{
				// Picks a random inspect clip; if the animator lacks it, another try comes 4
				// seconds later, otherwise the next one comes 2.5–5 seconds after the clip ends.
				string clip = "inspect_" + Clips.InspectKeys[Random.Range(0, Clips.InspectKeys.Length)];
				if (previewAnim.Has(clip))
				{
					previewAnim.Play(clip, 1f);
					nextInspect = Time.unscaledTime + previewAnim.Length(clip) + Random.Range(2.5f, 5f);
				}
				else nextInspect = Time.unscaledTime + 4f;
			}

			if (preview)
			{
				// Right button drags anywhere; the left button drags only to the right of 42% of
				// the screen width (806 px on a 1920 screen), leaving the left panel to the GUI.
				// Each Mouse X unit turns the figure 6°.
				if (Input.GetMouseButton(1) || (Input.GetMouseButton(0) && Input.mousePosition.x > Screen.width * 0.42f))
					previewYaw -= Input.GetAxis("Mouse X") * 6f;
				preview.transform.rotation = Quaternion.Euler(0f, previewYaw, 0f);
				// Placed again every frame because circleVp moves when the screen aspect changes.
				Vector3 spot = PreviewSpot();
				preview.transform.position = spot;
				// Shadow is lifted 0.01 units so it sits just above the point the feet stand on.
				if (contact && contact.activeSelf) contact.transform.position = spot + Vector3.up * 0.01f;
			}
		}

		private static int OutfitForWeapon(string fam)
		{
			// Looks up the family's arch; an unknown id is used as the arch itself. Sword, melee2h
			// and dual map to outfit 1, staff and bomb to 3, and anything else, null included, to
			// 2.
			string arch = fam != null && GameData.Weapons.TryGetValue(fam, out WeaponFamily wf) ? wf.Arch : fam;
			if (arch == "sword" || arch == "melee2h" || arch == "dual") return 1;
			if (arch == "staff" || arch == "bomb") return 3;
			return 2;
		}

		public float PreviewYaw
		{
			get => previewYaw;
			set => previewYaw = value;
		}

		public void Select(int i)
		{
			// Clearing previewKey makes the next Update rebuild even when the new selection has
			// the same key.
			selected = i;
			previewKey = "";
		}

		private void OnGUI()
		{
			// Draws nothing while Hud.Hide is set or in the world state; Ui.Tela is given a screen
			// id built from the state name.
			if (Hud.Hide) return;
			Game.St st = Game.I.State;
			if (st == Game.St.World) return;
			Ui.Begin();
			Ui.Tela = "entrada-" + st.ToString().ToLowerInvariant();

			if (st == Game.St.Loading)
			{
				Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.03f, 0.04f, 0.07f, 1f));
				string zone = Game.I.LoadingZone ?? "";
				// Zone id picks the loading art; an unknown zone tries "loading_" plus its id, and
				// empty falls back to the title art. If neither cover draws, plain text is shown.
				string art = zone == "ilha" ? "loading_fazenda" : zone == "fronte" ? "loading_estreito" : zone != "" ? "loading_" + zone : "title_background";
				if (Art2D.Cover(art, null) || Art2D.Cover("title_background", null))
				{
					Ui.Fill(new Rect(0, Ui.H - 190f, Ui.W, 190f), new Color(0.02f, 0.03f, 0.05f, 0.72f));
					if (!Art2D.DrawFit(new Rect(40f, Ui.H - 178f, 330f, 150f), "logo_tidefall", null))
						Ui.Label(new Rect(40f, Ui.H - 150f, 400f, 80f), "TIDEFALL", Ui.Title);
					Ui.Label(new Rect(380f, Ui.H - 140f, Ui.W - 420f, 60f), Game.I.LoadingText, new GUIStyle(Ui.Big) { alignment = TextAnchor.MiddleLeft });
					return;
				}
				Ui.Label(new Rect(0, 440f, Ui.W, 80f), "TIDEFALL", Ui.Title);
				Ui.Label(new Rect(0, 540f, Ui.W, 50f), Game.I.LoadingText, Ui.Big);
				return;
			}

			// Any state other than Loading, Login and Lobby draws the creator; the tooltip comes
			// last so it sits on top.
			if (st == Game.St.Login) DrawLogin();
			else if (st == Game.St.Lobby) DrawLobby();
			else DrawCreate();
			Ui.DrawTooltip();
		}

		private void DrawLogin()
		{
			// The darkening overlay goes on only when the login background is absent and the title
			// art was drawn instead.
			if (!EntryArt.LoginBackground() && Art2D.Cover("title_background", null))
				Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.02f, 0.03f, 0.05f, 0.28f));
			if (!Art2D.DrawFit(new Rect(Ui.W / 2 - 320, 20, 640, 223), "logo_tidefall", null))
				Ui.Label(new Rect(0, 100, Ui.W, 90), "TIDEFALL", Ui.Title);

			if (mode == "create") DrawSignUp();
			else DrawSignIn();

			Ui.Shadow(new Rect(Ui.W - 220, Ui.H - 44, 196, 30), "v0.9.1", new GUIStyle(EntryArt.Caption) { alignment = TextAnchor.MiddleRight }, null);
			if (EntryArt.Button(new Rect(24, Ui.H - 80, 170, 56), "Sair", "escuro", true)) Application.Quit();
			// Language links are right-aligned at a 140 px pitch; with three names the first
			// starts at W − 24 − 420.
			for (int i = 0; i < L.Names.Length; i++)
				if (EntryArt.Link(new Rect(Ui.W - 24 - (L.Names.Length - i) * 140, 14, 132, 40), L.Names[i], L.Lang == i))
					L.Lang = i;
		}

		public void Submit(bool create, string u = null, string p = null, string mail = null, string full = null)
		{
			// A non-null u is the test path: it replaces user and password and makes up e-mail and
			// name; the form path takes the cleaned form fields.
			if (u != null) { user = u; pass = p; }
			if (create && mail == null) mail = u != null ? u.ToLowerInvariant() + "@teste.tidefall.test" : Proto.CleanEmail(email);
			if (create && full == null) full = u != null ? "Jogador de Teste" : Proto.CleanName(fullName);
			busy = true;
			message = "Conectando...";
			// On success the callback saves the trimmed login, enters the lobby at the first
			// character and clears the sign-up fields; on failure the server text stays in
			// message.
			Net.I.Auth(user.Trim(), pass, create, mail ?? "", full ?? "", (ok, msg) =>
			{
				busy = false;
				message = msg;
				if (ok)
				{
					PlayerPrefs.SetString("tides.user", user.Trim());
					Game.I.State = Game.St.Lobby;
					selected = 0;
					mode = "login";
					pass2 = "";
					email = "";
					fullName = "";
					message = "";
				}
			});
		}

/// <summary>
/// Switching screens clears the message and drops keyboard focus from the previous form's field.
/// </summary>
private void Go(string m) { mode = m; message = ""; GUI.FocusControl(null); }

		/// <summary>
		/// Matches only a KeyDown of Return or keypad Enter in the current GUI event and does not
		/// consume it, so every form drawn in that event sees it.
		/// </summary>
		private static bool Enter() => UnityEngine.Event.current.type == EventType.KeyDown
			&& (UnityEngine.Event.current.keyCode == KeyCode.Return || UnityEngine.Event.current.keyCode == KeyCode.KeypadEnter);

		/// <summary>
		/// Label above, 46 px field 30 px below, then y moves 86 px; a null value is edited as an
		/// empty string.
		/// </summary>
		private static void Field(string label, ref string v, int max, float x, ref float y, float w, bool secret)
		{
			Ui.Label(new Rect(x, y, w, 28f), label, Ui.Body);
			Rect f = new Rect(x, y + 30f, w, 46f);
			v = secret ? GUI.PasswordField(f, v ?? "", '•', max, Ui.Field) : GUI.TextField(f, v ?? "", max, Ui.Field);
			y += 86f;
		}

		private string ResendLabel(out bool can)
		{
			// Seconds left are rounded up: 12.3 shows as 13 s; the button re-enables at zero or
			// less.
			float wait = Net.I.CodeWaitUntil - Time.realtimeSinceStartup;
			can = wait <= 0f;
			return can ? "Reenviar código" : "Reenviar código (" + Mathf.CeilToInt(wait) + " s)";
		}

		private void DrawSignIn()
		{
			Rect box = EntryArt.Window(new Rect(Ui.W / 2 - 250, 258, 500, 500), "Bem-vindo");
			float fx = box.x + 4, fw = box.width - 8;
			float y = box.y + 4;
			user = EntryArt.LabeledField("Login ou e-mail", "entrar-login", user, 254, fx, ref y, fw, false);
			pass = EntryArt.LabeledField("Senha", "entrar-senha", pass, 80, fx, ref y, fw, true);
			// The inner !busy check matters because Enter reaches Submit even when the button is
			// disabled.
			if (EntryArt.Button(new Rect(fx, y + 6f, fw, 64f), "Entrar", "principal", !busy) || Enter()) { if (!busy) Submit(false); }
			// An e-mail typed in the login field moves into the sign-up e-mail field.
			if (EntryArt.Button(new Rect(fx + 50, y + 82f, fw - 100, 54f), "Criar conta", "secundario", !busy)) { Go("create"); if (user.Contains("@")) { email = user.Trim(); user = ""; } }
			float my = y + 144f;
			// Local message wins over the network status line.
			string shown = message != "" ? message : Net.I.Status;
			if (shown != "") Ui.Label(new Rect(fx, my, fw, 48f), shown, EntryArt.Msg);
		}

		private void DrawSignUp()
		{
			Rect box = EntryArt.Window(new Rect(Ui.W / 2 - 260, 250, 520, 720), "Criar conta");
			float fx = box.x + 4, fw = box.width - 8;
			float y = box.y;
			user = EntryArt.LabeledField("Login", "criar-login", user, 16, fx, ref y, fw, false);
			fullName = EntryArt.LabeledField("Nome", "criar-nome", fullName, 40, fx, ref y, fw, false);
			email = EntryArt.LabeledField("E-mail", "criar-email", email, 254, fx, ref y, fw, false);
			pass = EntryArt.LabeledField("Senha", "criar-senha", pass, 80, fx, ref y, fw, true);
			pass2 = EntryArt.LabeledField("Repita a senha", "criar-senha2", pass2, 80, fx, ref y, fw, true);
			Ui.Label(new Rect(fx + 4f, y - 6f, fw, 26f), "Senha com 8 ou mais caracteres.", EntryArt.Small);
			y += 26f;
			float half = (fw - 14f) / 2f;
			// Enter also reaches DoCreate here; the inner !busy check keeps a pending request from
			// being sent twice.
			if (EntryArt.Button(new Rect(fx, y, half, 62f), "Criar conta", "principal", !busy) || Enter()) { if (!busy) DoCreate(); }
			if (EntryArt.Button(new Rect(fx + half + 14f, y + 4f, half, 54f), "Voltar", "secundario", !busy)) Go("login");
			if (message != "") Ui.Label(new Rect(fx, y + 70f, fw, 48f), message, EntryArt.Msg);
		}

		private bool DoCreate()
		{
			// Checks run in order and stop at the first failure, which sets message and returns
			// false; only then is the trimmed login stored and Submit called with the cleaned
			// e-mail and name.
			string u = user.Trim();
			string mail = Proto.CleanEmail(email);
			string full = Proto.CleanName(fullName);
			if (!userRx.IsMatch(u)) { message = "Usuário inválido: 3 a 16 letras, números ou _."; return false; }
			if (!Proto.ValidFullName(full)) { message = "Nome inválido: de 2 a 40 letras."; return false; }
			if (!Proto.ValidEmail(mail)) { message = "E-mail inválido."; return false; }
			if (pass.Length < 8 || pass.Length > 80) { message = "A senha precisa ter de 8 a 80 caracteres."; return false; }
			if (pass != pass2) { message = "As senhas não são iguais."; return false; }
			user = u;
			Submit(true, null, null, mail, full);
			return true;
		}

		private void DrawRecover()
		{
			// Recovery form: a single login-or-e-mail field; DoRecover moves it to the reset
			// screen on success.
			Rect box = new Rect(Ui.W / 2 - 280, 360, 560, 400);
			Ui.Panel(box, "Recuperar conta");
			float x = box.x + 40f, w = 480f;
			float y = box.y + 68f;
			Ui.Label(new Rect(x, y, w, 56f), "Digite seu usuário ou e-mail. Enviaremos um código para o e-mail da conta.", Wrap);
			y += 66f;
			Field("Usuário ou e-mail", ref recLogin, 254, x, ref y, w, false);
			if (Ui.Button(new Rect(x, y + 4f, 232f, 54f), "Enviar código", false, !busy) || Enter()) { if (!busy) DoRecover(); }
			if (Ui.Button(new Rect(x + 248f, y + 4f, 232f, 54f), "Voltar", false, !busy)) Go("login");
			Ui.Label(new Rect(x, y + 66f, w, 52f), message, Ui.Small);
		}

		private bool DoRecover()
		{
			// Needs at least three characters after trimming; the request keeps busy set until the
			// answer.
			if (recLogin.Trim().Length < 3) { message = "Digite seu usuário ou e-mail."; return false; }
			busy = true;
			message = "Enviando...";
			Net.I.Conta("recuperar", new ContaReq { Login = recLogin.Trim() }, r =>
			{
				busy = false;
				message = r.Message;
				// Only the first success switches to reset and clears its fields, so a resend from
				// the reset screen keeps the code and passwords already typed.
				if (r.Ok && mode != "reset")
				{
					recCode = "";
					newPass = newPass2 = "";
					mode = "reset";
				}
			});
			return true;
		}

		private void DrawReset()
		{
			Rect box = new Rect(Ui.W / 2 - 280, 352, 560, 640);
			Ui.Panel(box, "Nova senha");
			float x = box.x + 40f, w = 480f;
			float y = box.y + 66f;
			Ui.Label(new Rect(x, y, w, 56f), "Digite o código de 6 dígitos que chegou no e-mail e escolha a senha nova.", Wrap);
			y += 64f;
			Field("Código", ref recCode, 6, x, ref y, w, false);
			// Field caps the code at 6 characters and Digits then drops anything that is not 0–9.
			recCode = Digits(recCode);
			Field("Nova senha", ref newPass, 80, x, ref y, w, true);
			Field("Confirmar senha", ref newPass2, 80, x, ref y, w, true);
			if (Ui.Button(new Rect(x, y + 2f, 232f, 54f), "Trocar senha", false, !busy) || Enter()) { if (!busy) DoReset(); }
			if (Ui.Button(new Rect(x + 248f, y + 2f, 232f, 54f), "Voltar", false, !busy)) Go("login");
			string resend = ResendLabel(out bool can);
			// Resend repeats the recovery request with the same recLogin, gated by the server
			// cooldown.
			if (Ui.Button(new Rect(x + 90f, y + 64f, 300f, 38f), resend, false, can && !busy)) DoRecover();
			Ui.Label(new Rect(x, y + 108f, w, 52f), message, Ui.Small);
		}

		private bool DoReset()
		{
			// Same 8–80 password rule as sign-up; on success the sign-in field is prefilled with
			// recLogin and the form returns to login.
			if (recCode.Length != 6) { message = "Digite o código de 6 dígitos."; return false; }
			if (newPass.Length < 8 || newPass.Length > 80) { message = "A senha precisa ter de 8 a 80 caracteres."; return false; }
			if (newPass != newPass2) { message = "As senhas não são iguais."; return false; }
			busy = true;
			message = "Trocando a senha...";
			Net.I.Conta("redefinir", new ContaReq { Login = recLogin.Trim(), Code = recCode, NewSecret = newPass }, r =>
			{
				busy = false;
				message = r.Message;
				if (r.Ok)
				{
					user = recLogin.Trim();
					pass = "";
					newPass = newPass2 = recCode = "";
					mode = "login";
				}
			});
			return true;
		}

		public string EntryMode => mode;
		public string EntryMessage => message;
		/// <summary>
		/// True while either a sign-in or an account request is pending.
		/// </summary>
		public bool EntryBusy => busy || contaBusy;

		public void TestGo(string m) { Go(m); }

		public void TestFillCreate(string u, string e, string p, string p2, string n = "Jogador de Teste")
		{
			user = u;
			email = e;
			pass = p;
			pass2 = p2;
			fullName = n;
		}

		public bool TestCreate() => DoCreate();

		public void TestLogin(string u, string p)
		{
			user = u;
			pass = p;
			Submit(false);
		}

		public bool TestRecover(string login)
		{
			recLogin = login;
			return DoRecover();
		}

		public bool TestReset(string code, string p, string p2)
		{
			recCode = code;
			newPass = p;
			newPass2 = p2;
			return DoReset();
		}

		/// <summary>
		/// delIdx is −1 when the dialog is closed, otherwise the index of the character being
		/// deleted; it also makes the lobby modal.
		/// </summary>
		public bool DeleteOpen => delIdx >= 0;
		public string DeleteMsg => delMsg;

		public void TestAskDelete(int i) { AskDelete(i); }
		public void TestTypeDelete(string s) { delTyped = s ?? ""; }
		public bool TestConfirmDelete() => ConfirmDelete();
		/// <summary>
		/// Like Cancel and Escape, this cannot close the dialog while a deletion is in flight.
		/// </summary>
		public void TestCancelDelete() { if (!deleting) delIdx = -1; }

		/// <summary>
		/// Confirmação de apagar personagem: só apaga depois de digitar o nome dele.
		/// </summary>
		private bool deleting;
		/// <summary>
		/// One-shot flag that puts keyboard focus on the name field the first time the dialog
		/// draws.
		/// </summary>
		private bool delFocus;

		private void AskDelete(int i)
		{
			Net net = Net.I;
			// Ignored for an index outside the list or while another deletion runs; the
			// character's name is captured for later checks.
			if (i < 0 || i >= net.Chars.Count || deleting) return;
			delIdx = i;
			delName = net.Chars[i].Name;
			delTyped = "";
			delMsg = "";
			delFocus = true;
		}

		/// <summary>
		/// Trimmed and case-insensitive: "  ana " matches "Ana".
		/// </summary>
		private bool DeleteMatch => delTyped.Trim().Equals(delName, System.StringComparison.OrdinalIgnoreCase);

		private bool ConfirmDelete()
		{
			Net net = Net.I;
			// The name check refuses when the list has shifted under the stored index, so a
			// different character is never sent for deletion.
			if (delIdx < 0 || deleting || !DeleteMatch || delIdx >= net.Chars.Count || net.Chars[delIdx].Name != delName) return false;
			deleting = true;
			int before = net.Chars.Count;
			// Sends index and name, then a coroutine compares the list size against the count
			// before sending.
			net.Send("char_delete", null, delIdx, 0, delName, null, default(Vector3));
			StartCoroutine(WaitDeleted(before));
			return true;
		}

		/// <summary>
		/// Polls for up to 5 unscaled seconds until the character count drops, then reports success
		/// or a failure message.
		/// </summary>
		private IEnumerator WaitDeleted(int before)
		{
			delMsg = "Apagando...";
			float t = 0f;
			while (t < 5f && Net.I.Chars.Count >= before)
			{
				t += Time.unscaledDeltaTime;
				yield return null;
			}
			deleting = false;
			if (Net.I.Chars.Count < before)
			{
				// Keeps the same slot so the next character slides into view: deleting index 2 of
				// 3 leaves 2, and Clamp(2, 0, 1) selects 1. With no characters left the account
				// faction returns to 0, so the next creation offers the faction step.
				selected = Mathf.Clamp(delIdx, 0, Mathf.Max(0, Net.I.Chars.Count - 1));
				previewKey = "";
				if (Net.I.Chars.Count == 0) Net.I.AccountFaction = 0;
				delIdx = -1;
				delTyped = "";
				delMsg = "";
			}
			else delMsg = "O servidor não apagou o personagem. Tente de novo.";
		}

		private void DrawDeleteConfirm()
		{
			Net net = Net.I;
			// If the captured name no longer sits at that index, the dialog closes, but not while
			// a deletion is running.
			if (!deleting && (delIdx >= net.Chars.Count || net.Chars[delIdx].Name != delName)) { delIdx = -1; return; }

			Event ev = Event.current;
			// Escape is consumed so the lobby beneath does not also react.
			if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape && !deleting) { delIdx = -1; ev.Use(); return; }
			// Enter is consumed only when it actually started the deletion.
			if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
				if (ConfirmDelete()) ev.Use();

			// Véu escuro, mas o jogo continua visível.
			Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0f, 0f, 0f, 0.6f));
			Rect box = EntryArt.Window(new Rect(Ui.W / 2 - 390, Ui.H / 2 - 320, 780, 640), "Apagar personagem");
			float bx = box.x + 4, bw = box.width - 8;
			float ty = box.y;

			// The list can shrink during deletion, so the info line is skipped when the index no
			// longer exists.
			CharInfo who = delIdx < net.Chars.Count ? net.Chars[delIdx] : null;
			var fam = GameData.WeaponOf(who != null ? GameData.Item(who.Weapon) : null);
			Ui.Label(new Rect(bx, ty, bw, 42f), delName, EntryArt.CardName); ty += 42f;
			if (who != null) Ui.Label(new Rect(bx, ty, bw, 28f), (fam != null ? fam.ClassName + " • " : "") + "Poder " + who.Power, EntryArt.CardInfo);
			ty += 40f;
			var warn = new GUIStyle(EntryArt.Label) { normal = { textColor = new Color32(138, 43, 28, 0xFF) } };
			Ui.Label(new Rect(bx, ty, bw, 30f), "Apagar este personagem para sempre?", warn); ty += 36f;
			Ui.Label(new Rect(bx, ty, bw, 76f), "Tudo o que é dele some e não volta: itens, equipamento, prata, banco, Correio, ilha, ordens no Mercado e o Premium dele. O ouro fica na conta.", new GUIStyle(EntryArt.Small) { fontSize = 18 });
			ty += 84f;
			Ui.Label(new Rect(bx, ty, bw, 28f), "Para confirmar, digite o nome do personagem:", EntryArt.Label); ty += 32f;
			// Name field is locked while deleting; the previous GUI.enabled is restored right
			// after.
			bool prev = GUI.enabled; GUI.enabled = prev && !deleting;
			delTyped = EntryArt.Field(new Rect(bx, ty, bw, 54f), "apagar-nome", delTyped, 16);
			if (delFocus) { GUI.FocusControl("apagar-nome"); delFocus = false; }
			GUI.enabled = prev;
			ty += 64f;
			if (delMsg != "") Ui.Label(new Rect(bx, ty, bw, 30f), delMsg, EntryArt.Msg);

			if (EntryArt.Button(new Rect(bx, box.yMax - 62f, 230f, 58f), "Cancelar", "secundario", !deleting)) delIdx = -1;
			if (EntryArt.Button(new Rect(box.xMax - 4f - 330f, box.yMax - 66f, 330f, 64f), "Apagar para sempre", "principal", !deleting && DeleteMatch))
				ConfirmDelete();
		}

		private void DrawLobby()
		{
			Net net = Net.I;
			// With a dialog open the lobby controls draw disabled; GUI.enabled is restored before
			// the dialog draws so it stays usable. The delete dialog wins over the account dialog.
			bool modal = delIdx >= 0 || acctOpen;
			bool wasEnabled = GUI.enabled;
			if (modal) GUI.enabled = false;

			Rect panel = new Rect(36, 36, 600, Ui.H - 72);
			Rect inner = EntryArt.Window(panel, "Seus personagens");
			float x = inner.x - 6f, w = inner.width + 12f;
			float y = inner.y - 4f;
			if (net.AccountFaction != 0 || net.Chars.Count > 0)
			{
				// Crest uses the first character's faction, or the account faction; faction 2 gets
				// its own crest and anything else the other one.
				int fac = net.Chars.Count > 0 ? net.Chars[0].Faction : net.AccountFaction;
				string crest = fac == 2 ? "brasao_sylvaris" : "brasao_mare_negra";
				bool drawn = Art2D.DrawFit(new Rect(x + 6f, y, 38f, 52f), crest, null);
				Ui.Label(new Rect(x + (drawn ? 54 : 6), y + 2f, w - 60f, 48f), "Conta jurada à <b>" + Fac.Name(fac) + "</b>", EntryArt.Label);
				y += 60f;
			}

			for (int i = 0; i < net.Chars.Count; i++)
			{
				CharInfo ch = net.Chars[i];
				// Cards are 118 px tall on a 128 px pitch.
				Rect card = new Rect(x, y + i * 128, w, 118f);
				if (!EntryArt.Slice9(card, i == selected ? "ui_cartao_selecionado" : "ui_cartao_normal", 56f, 0.62f, null))
				{
					Ui.Fill(card, i == selected ? new Color(0.3f, 0.24f, 0.1f, 0.95f) : Ui.Panel2);
					Ui.Frame(card, i == selected ? Ui.Gold : new Color(1f, 1f, 1f, 0.15f), 2f);
				}
				ItemDef item = GameData.Item(ch.Weapon);
				WeaponFamily fam = GameData.WeaponOf(item);
				Ui.Label(new Rect(card.x + 28f, card.y + 10f, card.width - 90f, 40f), ch.Name, EntryArt.CardName);
				Ui.Label(new Rect(card.x + 28f, card.y + 50f, card.width - 56f, 28f),
					(fam != null ? fam.ClassName + " • " + item.Name : "Sem arma") + "  •  Poder " + ch.Power + Hud.FameSuffix(ch.Fame), EntryArt.CardInfo);
				Ui.Label(new Rect(card.x + 28f, card.y + 78f, card.width - 56f, 26f),
					GameData.Zones.TryGetValue(ch.Zone ?? "", out ZoneDef zone) ? zone.Name : "Capital", EntryArt.Small);
				// Invisible button over the whole card selects it; the new selection changes the
				// preview key, which brings a rebuild.
				if (GUI.Button(card, GUIContent.none, GUIStyle.none)) selected = i;
			}
			y += net.Chars.Count * 128;

			// New characters can be added only while fewer than three exist.
			if (net.Chars.Count < 3 && EntryArt.Button(new Rect(x + 40f, y + 4f, w - 80f, 54f), "+ Criar novo personagem", "secundario", true, 22))
				BeginCreate();
			if (net.Chars.Count > 0 && EntryArt.Button(new Rect(x, inner.yMax - 136f, w, 72f), "ENTRAR NO MUNDO", "principal", true, 30))
			{
				// Sends the clamped selection and sets the loading text; this code does not change
				// state here.
				net.Send("char_select", null, Mathf.Clamp(selected, 0, net.Chars.Count - 1), 0, null, null, default(Vector3));
				Game.I.LoadingText = "Entrando no mundo...";
			}
			float half = (w - 12f) / 2f;
			if (EntryArt.Button(new Rect(x, inner.yMax - 54f, half, 54f), "Trocar de conta", "secundario", true, 20))
				net.Disconnect("");
			if (net.Chars.Count > 0 && EntryArt.Button(new Rect(x + half + 12f, inner.yMax - 54f, half, 54f), "Apagar personagem", "secundario", true, 20))
				AskDelete(Mathf.Clamp(selected, 0, net.Chars.Count - 1));
			if (EntryArt.Button(new Rect(Ui.W - 224, 24, 200, 56), "Conta", "escuro", true))
				OpenAccount();

			if (net.Chars.Count == 0)
			{
				Ui.Shadow(new Rect(panel.xMax + 40f, Ui.H * 0.42f, Ui.W - panel.xMax - 80f, 80f), "Crie seu primeiro personagem para escolher a facção e a classe.",
					new GUIStyle(EntryArt.Title) { fontSize = 32, wordWrap = true }, null);
			}
			else
			{
				CharInfo cur = net.Chars[Mathf.Clamp(selected, 0, net.Chars.Count - 1)];
				string where = GameData.Zones.TryGetValue(cur.Zone ?? "", out ZoneDef z) ? z.Name : "Capital";
				Rect tag = new Rect(Ui.W - 404, Ui.H - 82, 380, 54);
				Ui.Fill(tag, new Color(EntryArt.Petrol.r, EntryArt.Petrol.g, EntryArt.Petrol.b, 0.88f));
				Ui.Frame(tag, EntryArt.Bronze, 2f);
				Ui.Label(tag, where, new GUIStyle(EntryArt.Caption) { fontSize = 20 });
				Ui.Shadow(new Rect(panel.xMax, Ui.H - 70f, Ui.W - panel.xMax - 420f, 34f), "Arraste com o mouse para girar o personagem.", EntryArt.Caption, null);
			}

			// Lobby messages sit above the enter button and show until lobbyMsgUntil.
			Rect msgArea = new Rect(x, inner.yMax - 136f - 222f, w, 206f);
			if (lobbyMsg != "" && Time.unscaledTime < lobbyMsgUntil)
				Ui.Label(new Rect(msgArea.x, msgArea.y + 150f, msgArea.width, 40f), lobbyMsg, EntryArt.Msg);

			GUI.enabled = wasEnabled;
			if (delIdx >= 0) { DrawDeleteConfirm(); return; }
			if (acctOpen) DrawAccount();
		}

		private void DrawConfirmBanner(Rect b)
		{
			Net net = Net.I;
			Ui.Fill(b, new Color(0.13f, 0.1f, 0.05f, 0.95f));
			Ui.Frame(b, Ui.Gold, 1f);
			float x = b.x + 18f, w = b.width - 36f;
			float y = b.y + 10f;
			Ui.Label(new Rect(x, y, w, 34f), "Confirme seu e-mail", Ui.H2);
			y += 38f;
			Ui.Label(new Rect(x, y, w, 28f), "Enviamos um código para " + Proto.MaskEmail(net.AccountEmail) + ".", Ui.Body);
			y += 30f;
			Ui.Label(new Rect(x, y, w, 26f), "Confirme para poder recuperar a conta se esquecer a senha.", Ui.Small);
			y += 32f;
			GUI.SetNextControlName("confirmar-codigo");
			confCode = Digits(GUI.TextField(new Rect(x, y, 150f, 48f), confCode, 6, Ui.Field));
			bool enter = Enter() && GUI.GetNameOfFocusedControl() == "confirmar-codigo";
			// The button needs six digits, but Enter skips that check, which is why DoConfirm
			// checks the length again.
			if ((Ui.Button(new Rect(x + 160f, y, 150f, 48f), "Confirmar", false, !contaBusy && confCode.Length == 6) | enter) && !contaBusy)
				DoConfirm();
			string resend = ResendLabel(out bool can);
			if (Ui.Button(new Rect(x + 320f, y, w - 320f, 48f), resend, false, can && !contaBusy))
				DoResend(m => confMsg = m);
			if (confMsg != "") Ui.Label(new Rect(x, y + 52f, w, 26f), confMsg, Ui.Small);
		}

		private void DoConfirm()
		{
			// On success the code is cleared and the server text moves to the lobby for 6 seconds;
			// on failure it stays in the banner.
			if (confCode.Length != 6) { confMsg = "Digite o código de 6 dígitos."; return; }
			contaBusy = true;
			confMsg = "Confirmando...";
			Net.I.Conta("confirmar", new ContaReq { Code = confCode }, r =>
			{
				contaBusy = false;
				confMsg = r.Ok ? "" : r.Message;
				if (r.Ok)
				{
					confCode = "";
					lobbyMsg = r.Message;
					lobbyMsgUntil = Time.unscaledTime + 6f;
				}
			});
		}

		private void DoResend(System.Action<string> show)
		{
			// The show callback sends both the waiting text and the answer to the caller's message
			// field.
			contaBusy = true;
			show("Enviando...");
			Net.I.Conta("reenviar", new ContaReq(), r =>
			{
				contaBusy = false;
				show(r.Message);
			});
		}

		private void OpenAccount()
		{
			// All dialog fields and messages are cleared, and an "estado" request goes out with no
			// callback, so nothing here waits for it.
			acctOpen = true;
			curPass = acPass = acPass2 = acEmailPw = acEmail = acCode = acMsgPw = acMsgEmail = "";
			Net.I.Conta("estado", new ContaReq(), null);
		}

		private void DrawAccount()
		{
			Net net = Net.I;
			Event ev = Event.current;
			// Escape closes the dialog unless a request is pending, and is consumed.
			if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape && !contaBusy) { acctOpen = false; ev.Use(); return; }

			Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0f, 0f, 0f, 0.6f));
			Rect box = EntryArt.Window(new Rect(Ui.W / 2 - 520, Ui.H / 2 - 390, 1040, 780), "Conta");
			float rowX = box.x + 4f;
			float rowY = box.y;

			// Local helper drawing a label and value pair and moving rowY down 32 px each call.
			void Row(string k, string v)
			{
				Ui.Label(new Rect(rowX, rowY, 150f, 30f), k, EntryArt.Label);
				Ui.Label(new Rect(rowX + 160f, rowY, 560f, 30f), v, EntryArt.CardInfo);
				rowY += 32f;
			}

			Row("Login", net.AccountName);
			Row("Nome", net.AccountFullName != "" ? net.AccountFullName : "—");
			Row("E-mail", net.AccountEmail != "" ? net.AccountEmail : "—");
			rowY += 10f;
			if (!EntryArt.Slice3(new Rect(box.x, rowY, box.width, 14f), "ui_divisor", 120f, null))
				Ui.Fill(new Rect(box.x, rowY + 6f, box.width, 1f), EntryArt.Bronze);
			rowY += 24f;

			// Two columns split the box width minus 60 px; the left one holds the password form
			// and the right one the e-mail notice.
			float colW = (box.width - 60f) / 2f;
			float leftX = box.x + 4f;
			float rightX = box.x + colW + 56f;
			float leftY = rowY;
			float rightY = rowY;
			GUIStyle head = new GUIStyle(EntryArt.CardName) { fontSize = 26 };

			Ui.Label(new Rect(leftX, leftY, colW, 34f), "Trocar senha", head);
			leftY += 42f;
			curPass = EntryArt.LabeledField("Senha atual", "conta-atual", curPass, 80, leftX, ref leftY, colW, true);
			acPass = EntryArt.LabeledField("Nova senha", "conta-nova", acPass, 80, leftX, ref leftY, colW, true);
			acPass2 = EntryArt.LabeledField("Repita a senha", "conta-nova2", acPass2, 80, leftX, ref leftY, colW, true);
			if (EntryArt.Button(new Rect(leftX, leftY + 4f, colW, 60f), "Trocar senha", "principal", !contaBusy, 24)) DoChangePw();
			if (acMsgPw != "") Ui.Label(new Rect(leftX, leftY + 70f, colW, 48f), acMsgPw, EntryArt.Msg);

			Ui.Label(new Rect(rightX, rightY, colW, 34f), "E-mail", head);
			rightY += 42f;
			Ui.Label(new Rect(rightX, rightY, colW, 150f), "O e-mail fica guardado na conta. Confirmar o e-mail, trocá-lo e recuperar a senha por e-mail chegam numa próxima versão.",
				new GUIStyle(EntryArt.Small) { fontSize = 18 });

			if (EntryArt.Button(new Rect(box.center.x - 130f, box.yMax - 58f, 260f, 58f), "Fechar", "secundario", !contaBusy)) acctOpen = false;
		}

		private void DoChangePw()
		{
			// Current password must be non-empty and the new one 8–80 characters and repeated; the
			// server text is always shown, and the fields clear only on success.
			if (curPass == "") { acMsgPw = "Digite a senha atual."; return; }
			if (acPass.Length < 8 || acPass.Length > 80) { acMsgPw = "A senha nova precisa ter de 8 a 80 caracteres."; return; }
			if (acPass != acPass2) { acMsgPw = "As senhas não são iguais."; return; }
			contaBusy = true;
			acMsgPw = "Trocando a senha...";
			Net.I.Conta("senha", new ContaReq { Secret = curPass, NewSecret = acPass }, r =>
			{
				contaBusy = false;
				acMsgPw = r.Message;
				if (r.Ok) curPass = acPass = acPass2 = "";
			});
		}

		// Só os dígitos do texto (códigos de e-mail); nulo vira "".
		private static string Digits(string s) => new string((s ?? "").Where(c => c >= '0' && c <= '9').ToArray());

		private void DoChangeEmail()
		{
			// Validity is checked on the raw text, but the cleaned e-mail is what gets sent; on
			// success the fields and message are cleared.
			if (acEmailPw == "") { acMsgEmail = "Digite a senha da conta."; return; }
			if (!Proto.ValidEmail(acEmail)) { acMsgEmail = "E-mail inválido."; return; }
			contaBusy = true;
			acMsgEmail = "Enviando...";
			Net.I.Conta("email", new ContaReq { Secret = acEmailPw, Email = Proto.CleanEmail(acEmail) }, r =>
			{
				contaBusy = false;
				acMsgEmail = r.Ok ? "" : r.Message;
				if (r.Ok) acEmailPw = acEmail = acCode = "";
			});
		}

		private void DoConfirmChange()
		{
			// Sends the same "confirmar" action as the lobby banner, carrying the dialog's code.
			contaBusy = true;
			acMsgEmail = "Confirmando...";
			Net.I.Conta("confirmar", new ContaReq { Code = acCode }, r =>
			{
				contaBusy = false;
				acMsgEmail = r.Message;
				if (r.Ok) acCode = "";
			});
		}

		private void DoCancelChange()
		{
			// Code is cleared whatever the answer; only the message shows the result.
			contaBusy = true;
			Net.I.Conta("cancelar", new ContaReq(), r =>
			{
				contaBusy = false;
				acMsgEmail = r.Message;
				acCode = "";
			});
		}

		public string ConfirmMsg => confMsg;
		public string AccountPwMsg => acMsgPw;
		public string AccountEmailMsg => acMsgEmail;
		public bool AccountOpen => acctOpen;

		public void TestConfirmEmail(string code)
		{
			confCode = code;
			DoConfirm();
		}

		public void TestOpenAccount(bool open)
		{
			if (open) { OpenAccount(); return; }
			acctOpen = false;
		}

		public void TestChangePassword(string cur, string n, string n2)
		{
			curPass = cur;
			acPass = n;
			acPass2 = n2;
			DoChangePw();
		}

		public void TestChangeEmail(string pw, string e)
		{
			acEmailPw = pw;
			acEmail = e;
			DoChangeEmail();
		}

		public void TestConfirmChange(string code)
		{
			acCode = code;
			DoConfirmChange();
		}

		private void DrawCreate()
		{
			Net net = Net.I;
			// Panel title follows the step; the step draws its form, then the shared Back,
			// Continue and Create buttons run.
			Rect panel = new Rect(60, 60, 660, 960);
			string[] titles = { "1. Aparência", "2. Facção", "3. Classe inicial" };
			Ui.Panel(panel, "Novo personagem — " + titles[step]);
			float x = panel.x + 30f, y = panel.y + 76f, w = panel.width - 60f;

			if (step == 0) DrawAppearance(x, y, w);
			else if (step == 1) DrawFaction(x, y, w);
			else DrawClass(x, y, w);

			if (Ui.Button(new Rect(x, panel.yMax - 70f, 180f, 50f), step == 0 ? "Cancelar" : "Voltar", false, true))
			{
				// Back on step 0 leaves to the lobby; from step 2 it goes to 1 and then on to 0
				// when the account is already sworn.
				if (step == 0) Game.I.State = Game.St.Lobby;
				else step--;
				// Conta já jurada: a escolha de facção é pulada também na volta.
				if (step == 1 && net.AccountFaction != 0) step = 0;
			}
			if (step < 2)
			{
				if (Ui.Button(new Rect(panel.xMax - 250f, panel.yMax - 70f, 220f, 50f), "Continuar", false, step != 1 || faction != 0))
				{
					step++;
					// A sworn account jumps from appearance straight to class, taking the account
					// faction.
					if (step == 1 && net.AccountFaction != 0)
					{
						faction = net.AccountFaction;
						step = 2;
					}
				}
			}
			else
			{
				// Create needs a class, a name of at least three trimmed characters, and 1.5
				// scaled seconds since the last send: clicked at 20.0, it re-enables after 21.5.
				bool ready = family != "" && charName.Trim().Length >= 3 && Time.time - createSentAt > 1.5f;
				if (Ui.Button(new Rect(panel.xMax - 290f, panel.yMax - 70f, 260f, 50f), "Criar personagem", false, ready))
				{
					createSentAt = Time.time;
					int before = net.Chars.Count;
					// Sends the avatar string, faction, trimmed name and class family; WaitCreated
					// learns the result from the list size.
					net.Send("char_create", CharacterBuilder.ToCsv(avatar), faction, 0, charName.Trim(), family, default(Vector3));
					StartCoroutine(WaitCreated(before));
				}
			}
			if (message != "") Ui.Label(new Rect(x, panel.yMax - 110f, w, 30f), message, Ui.Small);
		}

		private IEnumerator WaitCreated(int before)
		{
			message = "Criando...";
			float t = 0f;
			// While waiting, "msg" events from the server are shown as the message, so a refusal
			// appears in the creator.
			System.Action<Ev> onEv = e => { if (e.K == "msg") message = e.S; };
			Net.I.OnEvent += onEv;
			// Waits up to 4 scaled seconds for the count to rise and unsubscribes before deciding;
			// on timeout the creator stays open with the last message.
			while (t < 4f && Net.I.Chars.Count <= before)
			{
				t += Time.deltaTime;
				yield return null;
			}
			Net.I.OnEvent -= onEv;
			if (Net.I.Chars.Count > before)
			{
				// Selects the newest character, records the faction on the account and returns to
				// the lobby.
				selected = Net.I.Chars.Count - 1;
				Net.I.AccountFaction = faction;
				Game.I.State = Game.St.Lobby;
				message = "";
			}
		}

		private void DrawAppearance(float x, float y, float w)
		{
			// Gender buttons set BodyType to an end of the slider, but the slider then decides:
			// gender is derived from BodyType every frame, and BodySize stays at 100.
			AvatarCustomization c = avatar.Customization;
			string[] tabs = { "Corpo", "Rosto", "Cabelo" };
			if (tab >= tabs.Length) tab = 0;
			outfit = 0;
			for (int i = 0; i < tabs.Length; i++)
				if (Ui.Button(new Rect(x + i * (w / 3f), y, w / 3f - 6f, 42f), tabs[i], tab == i, true)) tab = i;
			float top = y + 66f;

			if (tab == 0)
			{
				if (Ui.Button(new Rect(x, top, w / 2f - 4f, 44f), "Masculino", avatar.Gender == AvatarGender.Male, true))
				{
					avatar.Gender = AvatarGender.Male;
					c.BodyType = 0;
				}
				if (Ui.Button(new Rect(x + w / 2f + 4f, top, w / 2f - 4f, 44f), "Feminino", avatar.Gender == AvatarGender.Female, true))
				{
					avatar.Gender = AvatarGender.Female;
					c.BodyType = 100;
				}
				c.BodyType = Slider(x, top + 66f, w, "Tipo de corpo", c.BodyType, 0, 100, "Masculino", "Feminino");
				// Slider at 49 gives Male, 50 gives Female.
				avatar.Gender = c.BodyType >= 50 ? AvatarGender.Female : AvatarGender.Male;
				c.BodySize = 100;
				c.Muscles = Slider(x, top + 146f, w, "Musculatura", c.Muscles, 0, 100, "Suave", "Musculoso");
				Ui.Label(new Rect(x, top + 230f, w, 28f), "Tom de pele", Ui.Body);
				for (int i = 0; i < AvatarCatalog.SkinTones.Count; i++)
				{
					AvatarTone tone = AvatarCatalog.SkinTones[i];
					if (Swatch(new Rect(x + i * 62, top + 264f, 52f, 40f), new Color(tone.R, tone.G, tone.B), avatar.SkinTone == i))
						avatar.SkinTone = i;
				}
				return;
			}

			if (tab == 1)
			{
				c.Head = Part(x, top, w, "Cabeça", c.Head, 2);
				c.Brows = Part(x, top + 58f, w, "Sobrancelhas", c.Brows, 10);
				c.Ears = Part(x, top + 116f, w, "Orelhas", c.Ears, 10);
				c.Nose = Part(x, top + 174f, w, "Nariz", c.Nose, 11);
				c.Teeth = Part(x, top + 232f, w, "Dentes", c.Teeth, 10);
				Ui.Label(new Rect(x, top + 300f, w, 28f), "Cor dos olhos", Ui.Body);
				for (int i = 0; i < SidekickCharacterFactory.EyeColors.Length; i++)
					if (Swatch(new Rect(x + i * 62, top + 334f, 52f, 40f), SidekickCharacterFactory.EyeColors[i], c.Eyes == i))
						c.Eyes = i;
				return;
			}

			c.Hair = Part(x, top, w, "Penteado", c.Hair, 12, true);
			Ui.Label(new Rect(x, top + 72f, w, 28f), "Cor do cabelo e da barba", Ui.Body);
			for (int i = 0; i < AvatarCatalog.HairColors.Count; i++)
			{
				AvatarTone tone = AvatarCatalog.HairColors[i];
				if (Swatch(new Rect(x + i * 62, top + 106f, 52f, 40f), new Color(tone.R, tone.G, tone.B), avatar.HairColor == i))
					avatar.HairColor = i;
			}
			c.Beard = Part(x, top + 176f, w, "Barba", c.Beard, 11, true);
		}

		private int Slider(float x, float y, float w, string label, int value, int min, int max, string left, string right)
		{
			Ui.Label(new Rect(x, y, w, 26f), label, Ui.Body);
			// Slider value is rounded to the nearest whole number.
			int v = Mathf.RoundToInt(Ui.Slider(new Rect(x, y + 27f, w, 30f), value, min, max));
			Ui.Label(new Rect(x, y + 56f, w / 2f, 22f), left, Ui.Small);
			Ui.Label(new Rect(x + w / 2f, y + 56f, w / 2f, 22f), right, new GUIStyle(Ui.Small) { alignment = TextAnchor.UpperRight });
			return v;
		}

		/// <summary>Seletor ‹ › de peça. Com empty, o 0 é "Sem".</summary>
		private int Part(float x, float y, float w, string label, int value, int count, bool empty = false)
		{
			Ui.Label(new Rect(x, y + 8f, 200f, 32f), label, Ui.Body);
			// Wraps around: with count 10, ‹ from 0 gives 9 and › from 9 gives 0. With empty, 0
			// shows "Sem" and others their raw number ("03"); without it, the label is value + 1,
			// so 0 shows "01".
			if (Ui.Button(new Rect(x + 220f, y, 46f, 44f), "‹", false, true)) value = (value + count - 1) % count;
			Ui.Label(new Rect(x + 270f, y, w - 320f, 44f), empty && value == 0 ? "Sem" : (empty ? value : value + 1).ToString("00"), Ui.Center);
			if (Ui.Button(new Rect(x + w - 46f, y, 46f, 44f), "›", false, true)) value = (value + 1) % count;
			return value;
		}

		private bool Swatch(Rect r, Color c, bool sel)
		{
			// Filled rect with an invisible button on top; selection draws a 3 px gold frame
			// instead of a 1 px dark one.
			Ui.Fill(r, c);
			Ui.Frame(r, sel ? Ui.Gold : new Color(0f, 0f, 0f, 0.6f), sel ? 3 : 1);
			return GUI.Button(r, GUIContent.none, GUIStyle.none);
		}

		private void DrawFaction(float x, float y, float w)
		{
			// Cards for factions 1 and 2 list base weapons (no Req, bold) and mastery branches
			// (with Req) taken from GameData.Weapons.
			Ui.Label(new Rect(x, y, w, 60f), "A facção vale para toda a conta e define suas armas, sua capital e de que lado você luta na Guerra da Conquista.", Ui.Small);
			int[] fs = { 1, 2 };
			string[] blurbs =
			{
				"Corsários de Porto Tormenta: pólvora e aço de abordagem.",
				"Guardiões de Elarion: aço élfico e magia dos elementos."
			};
			string[] mounts = { "Urso Corsário", "Cervo Ancestral" };
			for (int i = 0; i < 2; i++)
			{
				int fac = fs[i];
				string[] starters = GameData.Weapons.Values.Where(f => f.Faction == fac && f.Req == null).Select(f => "<b>" + f.Name + "</b>").ToArray();
				string[] branches = GameData.Weapons.Values.Where(f => f.Faction == fac && f.Req != null).Select(f => f.Name).ToArray();
				string text = blurbs[i]
					+ "\nArmas iniciais: " + string.Join(", ", starters) + "."
					+ (branches.Length != 0 ? "\n<size=16>Ramos da árvore de maestria: " + string.Join(", ", branches) + ".</size>" : "")
					+ "\nMontaria exclusiva: " + mounts[i] + ".";

				Rect card = new Rect(x, y + 80f + i * 300, w, 280f);
				bool on = faction == fac;
				Color col = Ui.FactionColor(fac);
				Ui.Fill(card, on ? new Color(col.r * 0.3f, col.g * 0.3f, col.b * 0.3f, 0.95f) : Ui.Panel2);
				Ui.Frame(card, on ? col : new Color(1f, 1f, 1f, 0.15f), on ? 3 : 1);
				Ui.Label(new Rect(card.x + 20f, card.y + 14f, w - 40f, 44f), "<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + Fac.Name(fac) + "</color>", Ui.H1);
				Ui.Label(new Rect(card.x + 20f, card.y + 66f, w - 40f, 30f), "Capital: " + GameData.Zones[Fac.Capital(fac)].Name, Ui.Body);
				Ui.Label(new Rect(card.x + 20f, card.y + 104f, w - 40f, 160f), text, Ui.Body);
				// Picking a faction clears the class, since classes belong to one faction.
				if (GUI.Button(card, GUIContent.none, GUIStyle.none))
				{
					faction = fac;
					family = "";
				}
			}
		}

		private void DrawClass(float x, float y, float w)
		{
			Ui.Label(new Rect(x, y, w, 50f), "A classe é só a arma inicial: as habilidades vêm da arma equipada e a maestria é por arma. Com maestria na arma-base você libera os ramos dela (tecla K).", Ui.Small);
			// Only base families of the chosen faction are offered; a class from another faction
			// is cleared.
			List<WeaponFamily> list = GameData.Weapons.Values.Where(f => f.Faction == faction && f.Req == null).ToList();
			float cy = y + 64f;
			if (family != "" && !list.Any(f => f.Id == family)) family = "";
			// Cards share 636 px: three give min(204, 204) = 204, four give 636 / 4 − 8 = 151; an
			// empty list is treated as one.
			float cardH = Mathf.Min(204f, 636f / Mathf.Max(1, list.Count) - 8f);
			foreach (WeaponFamily fam in list)
			{
				Rect card = new Rect(x, cy, w, cardH);
				bool on = family == fam.Id;
				Ui.Fill(card, on ? new Color(0.3f, 0.24f, 0.1f, 0.95f) : Ui.Panel2);
				Ui.Frame(card, on ? Ui.Gold : new Color(1f, 1f, 1f, 0.15f), on ? 3 : 1);
				Ui.Label(new Rect(card.x + 16f, card.y + 8f, w - 32f, 38f), fam.ClassName + "  <size=20><color=#cccccc>— " + fam.Name + "</color></size>", Ui.H1);
				Ui.Label(new Rect(card.x + 16f, card.y + 48f, w - 32f, 26f),
					fam.Role + "  •  Dano " + fam.Dmg + " / " + fam.Interval.ToString("0.0#") + "s  •  Alcance " + fam.Range.ToString("0") + "m", Ui.Body);
				string skills = "";
				// A family without skills lists none instead of failing.
				SkillDef[] sk = fam.Skills ?? new SkillDef[0];
				for (int k = 0; k < sk.Length; k++)
					skills += "<b>" + (k + 1) + (sk[k].Ult ? " ULT" : "") + "</b> " + sk[k].Name + ": " + sk[k].Desc + "\n";
				Ui.Label(new Rect(card.x + 16f, card.y + 78f, w - 32f, cardH - 82f), "<size=13>" + skills + "<b>Mouse2</b> " + fam.AltDesc + "   <b>C</b> esquiva</size>", Ui.Small);
				if (GUI.Button(card, GUIContent.none, GUIStyle.none)) family = fam.Id;
				cy += cardH + 8f;
			}
			Ui.Label(new Rect(x, cy + 6f, 250f, 30f), "Nome do personagem", Ui.Body);
			// Name is capped at 16 characters, the same limit as the delete confirmation field.
			charName = GUI.TextField(new Rect(x + 250f, cy, w - 250f, 46f), charName, 16, Ui.Field);
		}

		public void AutoCreate(string name, int fac, string fam)
		{
			BeginCreate();
			if (!string.IsNullOrEmpty(AutoAppearance)) avatar = CharacterBuilder.Parse(AutoAppearance);
			faction = fac;
			family = fam;
			charName = name;
			step = 2;
			Net.I.Send("char_create", CharacterBuilder.ToCsv(avatar), fac, 0, name, fam, default(Vector3));
			Game.I.State = Game.St.Lobby;
		}
	}
}
