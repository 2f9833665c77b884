/*
 * Draws a themed IMGUI interface from named textures: text styles built on first use, three- and
 * nine-slice panels, a window, a button, text fields and links, each falling back to the plain Ui
 * helpers when Art2D.Tex has no texture for it. The slicers draw only during Repaint but still
 * report true on other events, so callers stay on the art path for the whole frame. The login
 * backdrop stacks layers back to front inside a 1536x1024 frame scaled to cover the screen. It is
 * animated from unscaled time, and its particles take their positions from a deterministic hash,
 * so they stay put between frames.
 */
using UnityEngine;

namespace Tides {
public static class EntryArt {
    public static readonly Color Brown = new Color32 (0x3C, 0x30, 0x23, 0xFF);
    public static readonly Color Parch = new Color32 (0xE8, 0xD8, 0xB8, 0xFF);
    public static readonly Color Petrol = new Color32 (0x17, 0x3D, 0x46, 0xFF);
    public static readonly Color Bronze = new Color32 (0x96, 0x76, 0x48, 0xFF);
    public static readonly Color Amber = new Color32 (0xF2, 0xA3, 0x1B, 0xFF);

    /// <summary>
    /// Cached styles, null until Init runs. field, btnDark, btnLight, link and linkOn have no
    /// public getter and are used only inside this class.
    /// </summary>
    static GUIStyle label, small, msg, field, title, btnDark, btnLight, cardName, cardInfo, link, linkOn, caption;
    /// <summary>
    /// Each getter calls Init first so styles are built lazily inside an OnGUI call, where GUI.skin
    /// is usable.
    /// </summary>
    public static GUIStyle Label { get { Init (); return label; } }
    public static GUIStyle Small { get { Init (); return small; } }
    public static GUIStyle Msg { get { Init (); return msg; } }
    public static GUIStyle Title { get { Init (); return title; } }
    public static GUIStyle CardName { get { Init (); return cardName; } }
    public static GUIStyle CardInfo { get { Init (); return cardInfo; } }
    public static GUIStyle Caption { get { Init (); return caption; } }

    /// <summary>
    /// Clones the skin's label style so unset properties inherit from it; rich text is on for every
    /// style built here, so markup in strings is interpreted.
    /// </summary>
    internal static GUIStyle zw (int size, FontStyle fs, TextAnchor a, Color c, bool wrap = false) {
        return new GUIStyle (GUI.skin.label) {
            fontSize = size, fontStyle = fs, alignment = a, wordWrap = wrap, richText = true,
            normal = { textColor = c }
        };
    }

    static void Init () {
        // label is assigned on the next line, so every later call returns here immediately.
        if (label != null) return;
        label = zw (19, FontStyle.Bold, TextAnchor.MiddleLeft, Brown);
        small = zw (16, FontStyle.Normal, TextAnchor.UpperLeft, new Color (Brown.r, Brown.g, Brown.b, 0.85f), true);
        msg = zw (17, FontStyle.Bold, TextAnchor.UpperCenter, new Color32 (0x8A, 0x2B, 0x1C, 255), true);
        title = zw (34, FontStyle.Normal, TextAnchor.MiddleCenter, Parch);
        btnDark = zw (24, FontStyle.Bold, TextAnchor.MiddleCenter, Brown);
        btnLight = zw (22, FontStyle.Bold, TextAnchor.MiddleCenter, Parch);
        cardName = zw (30, FontStyle.Normal, TextAnchor.MiddleLeft, Brown);
        cardInfo = zw (18, FontStyle.Normal, TextAnchor.MiddleLeft, Brown);
        link = zw (20, FontStyle.Normal, TextAnchor.MiddleCenter, Parch);
        linkOn = zw (20, FontStyle.Bold, TextAnchor.MiddleCenter, Amber);
        caption = zw (18, FontStyle.Normal, TextAnchor.MiddleCenter, Parch);

        // Wide horizontal padding and clipping keep long input inside the sliced frame art drawn
        // beneath it.
        field = new GUIStyle (GUI.skin.textField) {
            fontSize = 22, alignment = TextAnchor.MiddleLeft, padding = new RectOffset (20, 20, 4, 4),
            clipping = TextClipping.Clip
        };
        field.normal.background = field.focused.background = field.hover.background = field.active.background = null; //nunca um retangulo cinza
        field.normal.textColor = field.focused.textColor = field.hover.textColor = field.active.textColor = Brown;
        // With a serif font, title, dark-text button and card-name styles switch to it without
        // bold. Button recomputes its font size each call and also uses 26 when Serif is set.
        if (Art2D.Serif) {
            foreach (var st in new [] { title, btnDark, cardName }) { st.font = Art2D.Serif; st.fontStyle = FontStyle.Normal; }
            btnDark.fontSize = 26;
        }
        // Reasserts the colors zw already gave: Amber for linkOn, Parch for the other three.
        foreach (var s in new [] { link, linkOn, caption, btnLight }) s.normal.textColor = (s == linkOn) ? Amber : Parch;
    }

    /// <summary>
    /// Converts a pixel rectangle measured from the texture's top-left into normalized coordinates,
    /// whose origin is bottom-left, hence the vertical flip; e.g. a 100px-high texture with y 0 and
    /// h 70 gives v 0.3, height 0.7.
    /// </summary>
    static Rect UV (Texture t, float x, float y, float w, float h) =>
        new Rect (x / t.width, 1f - (y + h) / t.height, w / t.width, h / t.height);

    // cabecalho de painel em 3 fatias (so o meio estica)
    public static bool Slice3 (Rect r, string name, float capPx, Color? tint = null) {
        // Returns false only when the texture is missing, so the caller can draw a fallback.
        Texture2D t = Art2D.Tex (name);
        if (!t) return false;
        if (Event.current.type != EventType.Repaint) return true;
        // The whole texture is scaled to the rect height; caps keep that scale while the middle
        // stretches. E.g. a 70px texture in a 35px rect with capPx 70 gives s 0.5 and 35px caps,
        // clamped to half the width on narrow rects.
        float s = r.height / t.height;
        float cap = Mathf.Min (capPx * s, r.width / 2f);
        Color old = GUI.color;
        // The tint's alpha multiplies the current alpha so an outer fade still applies.
        if (tint.HasValue) GUI.color = new Color (tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * old.a);
        // The middle is drawn first and widened 1px on each side so the caps drawn after it cover
        // the seams.
        GUI.DrawTextureWithTexCoords (new Rect (r.x + cap - 1, r.y, r.width - 2 * cap + 2, r.height), t, UV (t, capPx, 0, t.width - 2 * capPx, t.height));
        GUI.DrawTextureWithTexCoords (new Rect (r.x, r.y, cap, r.height), t, UV (t, 0, 0, capPx, t.height));
        GUI.DrawTextureWithTexCoords (new Rect (r.xMax - cap, r.y, cap, r.height), t, UV (t, t.width - capPx, 0, capPx, t.height));
        GUI.color = old;
        return true;
    }

    // caixa/botao em 9 fatias: cantos com tamanho fixo pela escala
    public static bool Slice9 (Rect r, string name, float bPx, float scale, Color? tint = null) {
        Texture2D t = Art2D.Tex (name);
        if (!t) return false;
        if (Event.current.type != EventType.Repaint) return true;
        // On screen, the corner size is the texture border times scale, capped at half the smaller
        // side so opposite corners cannot overlap.
        float b = Mathf.Min (bPx * scale, Mathf.Min (r.width, r.height) / 2f);
        float tw = t.width, th = t.height;
        // Four screen edges and four matching texture edges split both into a 3x3 grid; index 1 on
        // each axis is the stretched band.
        float[] sx = { r.x, r.x + b, r.xMax - b, r.xMax };
        float[] sy = { r.y, r.y + b, r.yMax - b, r.yMax };
        float[] su = { 0, bPx, tw - bPx, tw };
        float[] sv = { 0, bPx, th - bPx, th };
        Color old = GUI.color;
        if (tint.HasValue) GUI.color = new Color (tint.Value.r, tint.Value.g, tint.Value.b, tint.Value.a * old.a);
        // Pass 0 draws the centre and four edge pieces, pass 1 the four corners on top.
        foreach (int fill in new [] { 0, 1 })
            for (int ci = 0; ci < 3; ci++)
                for (int ri = 0; ri < 3; ri++) {
                    bool isCorner = ci != 1 && ri != 1;
                    if ((fill == 1) != isCorner) continue;  // centro/bordas primeiro, cantos por cima
                    float ov = isCorner ? 0 : 1; // sobreposicao de 1px: nao deixa fio de fundo entre pecas
                    // Non-corner pieces grow by ov only on interior sides, so nothing extends past
                    // the outer rect.
                    float x1 = sx[ci] - (ci > 0 ? ov : 0), x2 = sx[ci + 1] + (ci < 2 ? ov : 0);
                    float y1 = sy[ri] - (ri > 0 ? ov : 0), y2 = sy[ri + 1] + (ri < 2 ? ov : 0);
                    GUI.DrawTextureWithTexCoords (Rect.MinMaxRect (x1, y1, x2, y2), t,
                        UV (t, su[ci], sv[ri], su[ci + 1] - su[ci], sv[ri + 1] - sv[ri]));
                }
        GUI.color = old;
        return true;
    }

    // Janela em 9 fatias; sem a arte cai no painel simples.
    // Com titulo devolve a area de conteudo, abaixo do cabecalho; sem titulo, a folha toda.
    public static Rect Window (Rect r, string titleText) {
        Init ();
        // A scale of 0.62 turns the 104px texture border into corners about 64px wide on screen.
        if (!Slice9 (r, "ui_janela", 104, 0.62f)) {
            Ui.Panel (r, titleText);
            return new Rect (r.x + 24, r.y + 64, r.width - 48, r.height - 80);
        }
        // A null title means no header, so the whole sheet inside the border is returned.
        if (titleText == null) return new Rect (r.x + 34, r.y + 30, r.width - 68, r.height - 60);
        Rect hd = new Rect (r.x + 4, r.y + 8, r.width - 8, 70);
        Slice3 (hd, "ui_cabecalho", 70);
        Ui.Label (new Rect (hd.x + 40, hd.y, hd.width - 80, hd.height), titleText, EntryArt.Title);
        // Content starts 14px below the header and ends 30px above the window's bottom edge.
        return new Rect (r.x + 36, hd.yMax + 14, r.width - 72, r.yMax - hd.yMax - 44);
    }

    // Botao em 3 fatias, com hover/pressionado/indisponivel.
    public static bool Button (Rect r, string text, string kind, bool enabled = true, int fontSize = 0) {
        Init ();
        // A globally disabled GUI also disables this button.
        enabled &= GUI.enabled;
        Event e = Event.current;
        bool hover = enabled && r.Contains (e.mousePosition);
        // Pressed comes from Input.GetMouseButton, the live mouse state, not the current IMGUI
        // event; the state picks the texture suffix.
        string state = !enabled ? "indisponivel" : hover && Input.GetMouseButton (0) ? "pressionado" : hover ? "hover" : "normal";
        // Only the normal texture is probed to choose the art path; kind "principal" maps to the
        // fallback's primary flag.
        if (!Art2D.Tex ("ui_botao_" + kind + "_normal")) return Ui.Button (r, text, kind == "principal", enabled);
        Slice3 (r, "ui_botao_" + kind + "_" + state, 30);
        // Dark buttons get light text and the rest dark text. The shared style's fontSize is reset
        // on every call, so an override affects only this draw.
        GUIStyle s = (kind == "escuro") ? btnLight : btnDark;
        s.fontSize = fontSize > 0 ? fontSize : (kind == "escuro") ? 22 : Art2D.Serif ? 26 : 22;
        Color old = GUI.color;
        if (!enabled) GUI.color = new Color (old.r, old.g, old.b, old.a * 0.65f);
        // Text shifts down 2px while pressed.
        Ui.Label (new Rect (r.x + 14, r.y + (state == "pressionado" ? 2 : 0), r.width - 28, r.height), text, s);
        GUI.color = old;
        // An invisible button over the rect handles clicks; GUI.enabled is set to this button's
        // state so a disabled one returns false, then restored.
        bool prev = GUI.enabled; GUI.enabled = enabled;
        bool click = GUI.Button (r, GUIContent.none, GUIStyle.none);
        GUI.enabled = prev;
        return click;
    }

    //campo de texto estilizado
    public static string Field (Rect r, string ctrl, string value, int max, bool secret = false) {
        Init ();
        // Focus read here chooses the focused or normal frame art.
        bool focused = GUI.GetNameOfFocusedControl () == ctrl;
        bool slice = Slice3 (r, focused ? "ui_campo_foco" : "ui_campo_normal", 24);
        // Without art, the plain Ui.Field style is used; a null value becomes empty.
        if (!slice) {
            GUI.SetNextControlName (ctrl);
            return secret ? GUI.PasswordField (r, value ?? "", '•', max, Ui.Field) : GUI.TextField (r, value ?? "", max, Ui.Field);
        }
        Color oldCur = GUI.skin.settings.cursorColor; //cursor do campo no tom da arte
        GUI.skin.settings.cursorColor = Brown;
        // The name must be set right before the control so GetNameOfFocusedControl can match ctrl
        // on later calls.
        GUI.SetNextControlName (ctrl);
        value = secret ? GUI.PasswordField (r, value ?? "", '•', max, field) : GUI.TextField (r, value ?? "", max, field);
        GUI.skin.settings.cursorColor = oldCur;
        return value;
    }

    // rotulo + campo estilizado; avanca y para o proximo
    public static string LabeledField (string labelText, string ctrl, string value, int max, float x, ref float y, float w, bool secret) {
        // Layout: a 26px label, the field 28px below its top and 52px tall, then y advances 88px,
        // leaving 8px before the next row.
        Ui.Label (new Rect (x + 4, y, w, 26), labelText, Label);
        value = Field (new Rect (x, y + 28, w, 52), ctrl, value, max, secret);
        y += 88;
        return value;
    }

    // link de texto com sombra; amber quando ligado. Devolve o clique.
    public static bool Link (Rect r, string text, bool on) {
        Init ();
        // Text is drawn with Ui.Shadow, then an invisible button over the same rect reports the
        // click.
        Ui.Shadow (r, text, on ? linkOn : link);
        return GUI.Button (r, GUIContent.none, GUIStyle.none);
    }

    // ---- Plano de fundo do login -------------------------------------------
    // Tudo vive numa moldura centrada de 1536x1024 que cobre a tela inteira;
    // coordenadas de arte multiplicam pela escala da moldura.
    public static Rect Frame () {
        // The larger ratio makes the frame cover the screen and crops the overflowing axis evenly;
        // e.g. 1920x1080 gives scale max(1.25, 1.055)=1.25, a 1920x1280 frame at y -100.
        float scale = Mathf.Max (Ui.W / 1536f, Ui.H / 1024f);
        return new Rect ((Ui.W - 1536f * scale) / 2f, (Ui.H - 1024f * scale) / 2f, 1536f * scale, 1024f * scale);
    }
    static Rect InFrame (Rect f, float x, float y, float w, float h) {
        // k is the frame's scale from art pixels to screen pixels.
        float k = f.width / 1536f;
        return new Rect (f.x + x * k, f.y + y * k, w * k, h * k);
    }
    /// <summary>
    /// Deterministic hash of index and seed mapped to 0..1. Each particle attribute uses its own
    /// seed, so positions, sizes and speeds stay the same every frame.
    /// </summary>
    static float Hash (int i, int s) {
        uint h = (uint) (i * 374761393 + s * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }

    // Cena do login em camadas: ceu, nuvens, mar, fundo, navios, frente e efeitos.
    public static bool LoginBackground () {
        // The sky texture gates the whole scene: false only when it is missing, true without
        // drawing on non-repaint events.
        Texture2D ceu = Art2D.Tex ("login_bg_ceu");
        if (!ceu) return false;
        if (Event.current.type != EventType.Repaint) return true;
        float t = Time.unscaledTime;                //tempo real: anima mesmo com o jogo pausado
        // Layers are drawn back to front; each later draw covers the earlier ones.
        Rect f = Frame ();
        GUI.DrawTexture (f, ceu);
        Scroll (f, "login_bg_nuvens", t * 0.0045f, 1f);
        Scroll (f, "login_bg_mar", t * 0.0035f, 1f);
        Scroll (f, "login_bg_mar", 0.37f - t * 0.0024f, 0.3f); // segunda ondulacao, mais lenta e no sentido contrario
        Plain (f, "login_bg_fundo");
        Ship (f, "login_bg_veleiro_elfico", 275, 461, 202, 187, t, 0);
        Ship (f, "login_bg_galeao_pirata", 1034, 390, 270, 258, t, 1.9f);
        Sparkles (f, t);                // cintilancia na agua entre os navios
        Plain (f, "login_bg_frente");   // agua da frente, por cima dos navios
        Color oldLz = GUI.color; //pulso suave da luz, nunca liga/desliga
        // Alpha swings between 0.44 and 1.0.
        GUI.color = new Color (1, 1, 1, 0.72f + 0.28f * Mathf.Sin (t * 0.45f));
        Plain (f, "login_fx_luz"); GUI.color = oldLz;
        Scroll (f, "login_fx_nevoa", t * 0.011f, 1f);
        Fireflies (f, t);
        Leaves (f, t);
        Gulls (f, t);
        return true;
    }

    // Plain = textura esticada na moldura inteira.
    // Scroll = textura em loop horizontal por deslocamento de UV.
    static void Plain (Rect f, string name) {
        Texture2D t = Art2D.Tex (name);
        if (t) GUI.DrawTexture (f, t);
    }
    static void Scroll (Rect f, string name, float u, float alpha) {
        Texture2D t = Art2D.Tex (name);
        if (!t) return;
        // Repeat on U lets an ever-growing u offset keep tiling horizontally; V is clamped.
        t.wrapModeU = TextureWrapMode.Repeat; t.wrapModeV = TextureWrapMode.Clamp;
        Color old = GUI.color;
        GUI.color = new Color (1, 1, 1, alpha * old.a);
        // A UV width of 1 shows exactly one texture width, shifted by u.
        GUI.DrawTextureWithTexCoords (f, t, new Rect (u, 0, 1, 1));
        GUI.color = old;
    }
    // Rotacao em torno de um pivo; GUI.matrix e cor sao restauradas
    static void Rotated (Rect r, Texture tx, float deg, Vector2 pivot, Color c) {
        Matrix4x4 old = GUI.matrix;
        // Translate to pivot, rotate, translate back, all on top of the current matrix, so the
        // rotation turns about pivot in GUI space.
        GUI.matrix = old
            * Matrix4x4.TRS (pivot, Quaternion.Euler (0, 0, deg), Vector3.one)
            * Matrix4x4.TRS (-pivot, Quaternion.identity, Vector3.one);
        Color oc = GUI.color; GUI.color = c;
        GUI.DrawTexture (r, tx);
        GUI.color = oc;
        GUI.matrix = old;
    }
    // Navio balanca: sobe-desce devagar e inclina em torno da base do casco
    static void Ship (Rect f, string name, float x, float y, float w, float h, float t, float ph) {
        Texture2D tx = Art2D.Tex (name);
        if (!tx) return;
        // Bobs 2.4 art pixels up and down; ph offsets the phase so the two ships move out of step.
        Rect r = InFrame (f, x, y + Mathf.Sin (t * 1.05f + ph) * 2.4f, w, h);
        // Tilts up to 1.5 degrees around the bottom centre of the hull rect.
        Rotated (r, tx, Mathf.Sin (t * 0.8f + ph) * 1.5f, new Vector2 (r.center.x, r.yMax), Color.white);
    }

    // Brilhos na agua entre os navios: nascem e morrem em pontos fixos
    static void Sparkles (Rect f, float t) {
        Texture2D tx = Art2D.Tex ("login_fx_particula_2");
        if (!tx) return;
        float k = f.width / 1536f;
        for (int i = 0; i < 22; i++) {
            // A sparkle shows only while its sine exceeds 0.2; the rest is rescaled to 0..1 and
            // cubed so the flash peaks sharply. E.g. 0.6 becomes 0.5, then 0.125, drawn at alpha
            // about 0.11.
            float p = Mathf.Sin (t * (1.3f + Hash (i, 3)) + i * 2.17f);
            if (p <= 0.2f) continue;
            p = Mathf.Pow ((p - 0.2f) / 0.8f, 3);
            // In art pixels x spans 330..1230, y 630..800 and size 14..30, all then scaled by k.
            float cx = 330 + Hash (i, 1) * 900, cy = 630 + Hash (i, 2) * 170, size = (14 + 16 * Hash (i, 4)) * k;
            Color oc = GUI.color; GUI.color = new Color (1, 1, 1, p * 0.9f);
            GUI.DrawTexture (new Rect (f.x + cx * k - size / 2f, f.y + cy * k - size / 2f, size, size), tx);
            GUI.color = oc;
        }
    }

    // Vaga-lumes: deriva suave em torno de um ponto base, brilho pulsando
    static void Fireflies (Rect f, float t) {
        Texture2D tx = Art2D.Tex ("login_fx_particula_1");
        if (!tx) return;
        float k = f.width / 1536f;
        for (int i = 0; i < 16; i++) {
            // The first 10 are based around x 40..460 and the other 6 around x 1180..1510, with y
            // 560..920.
            float bx = i < 10 ? 40 + Hash (i, 5) * 420 : 1180 + Hash (i, 5) * 330, by = 560 + Hash (i, 6) * 360;
            float x = bx + Mathf.Sin (t * (0.35f + 0.3f * Hash (i, 7)) + i) * 46; //sem ritmo comum
            float y = by + Mathf.Sin (t * (0.5f + 0.3f * Hash (i, 8)) + i * 1.7f) * 30;
            // An alpha floor of 0.35 keeps each firefly visible even while its sine is negative.
            float a = 0.35f + 0.65f * Mathf.Max (0, Mathf.Sin (t * (1.1f + Hash (i, 9)) + i * 3.1f));
            float s = (18f + 12f * Hash (i, 10)) * k;
            Color oc = GUI.color; GUI.color = new Color (1, 1, 1, a);
            GUI.DrawTexture (new Rect (f.x + x * k - s / 2f, f.y + y * k - s / 2f, s, s), tx);
            GUI.color = oc;
        }
    }

    // Folhas caindo girando, com fade no fim da queda
    static void Leaves (Rect f, float t) {
        Texture2D tx = Art2D.Tex ("login_fx_particula_3");
        if (!tx) return;
        float k = f.width / 1536f;
        for (int i = 0; i < 4; i++) {
            // Each leaf loops every 11 to 15 seconds; p is its progress through the fall, and it
            // is hidden for the last 15%.
            float period = 11 + 4 * Hash (i, 11);
            float p = ((t + i * 3.7f) % period) / period;
            if (p <= 0.85f) {
                float x = 60 + Hash (i, 12) * 420 + Mathf.Sin (p * 9 + i) * 40 + p * 160;
                float y = 40 + p * 900;
                float s = 30f * k;
                Rect r = new Rect (f.x + x * k - s / 2f, f.y + y * k - s / 2f, s, s);
                // Swings up to 70 degrees. Alpha stays 1 until p is about 0.683 and then fades to
                // 0 at 0.85.
                Rotated (r, tx, Mathf.Sin (p * 12 + i) * 70, r.center,
                    new Color (1, 1, 1, Mathf.Clamp01 ((0.85f - p) * 6)));
            }
        }
    }

    // 2 gaivotas cruzando a tela, cada uma com seu periodo
    static void Gulls (Rect f, float t) {
        Texture2D tx = Art2D.Tex ("login_fx_particula_4");
        if (!tx) return;
        float k = f.width / 1536f;
        for (int i = 0; i < 2; i++) {
            // Periods are 46 and 60 seconds, and the second gull starts 23 seconds ahead.
            float period = 46 + 14 * i;
            float p = ((t + i * 23) % period) / period;
            // x runs from -100 to 1636 art pixels, so each gull enters and leaves beyond the frame
            // edges.
            float x = -100 + p * 1736, y = 150 + i * 70 + Mathf.Sin (p * 10 + i) * 18;
            float flap = 0.55f + 0.45f * Mathf.Abs (Mathf.Sin (t * 5.5f + i)); //bater de asas pelo achatamento
            float s = (46 - i * 10) * k;
            // Only the height shrinks with flap (0.55 to 1), centred vertically, which reads as
            // wingbeats.
            Rect r = new Rect (f.x + x * k - s / 2f, f.y + y * k - s * flap / 2f, s, s * flap);
            Color oc = GUI.color; GUI.color = new Color (1, 1, 1, 0.85f);
            GUI.DrawTexture (r, tx);
            GUI.color = oc;
        }
    }
}

} //namespace Tides
