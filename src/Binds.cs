/*
 * Keeps the current key for each rebindable action. All defines the actions and their defaults,
 * and the static constructor indexes them and loads saved keys from PlayerPrefs. Get, Set and
 * ResetAll read or change bindings, updating memory and PlayerPrefs together. Set keeps keys
 * distinct across actions, except for the one shareable pair, by moving a displaced action onto
 * the changed action's previous key. Name and Short turn keys into labels, and Pressed reads the
 * key pressed during capture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // "Preferências > Teclas": todo botão do movimento e da habilidade é rebindável.
    public static class Binds
    {
        public sealed class Act
        {
            /// <summary>
            /// Id is the lookup key and the suffix of the PlayerPrefs key, so renaming an id loses
            /// that action's saved binding.
            /// </summary>
            public string Id, Name, Group;
            public UnityEngine.KeyCode Def;
        }

        private static Act A(string id, string name, string group, UnityEngine.KeyCode def)
        {
            return new Act { Id = id, Name = name, Group = group, Def = def };
        }

        // ordem = a ordem da tela de preferências
        public static readonly List<Act> All = new List<Act>
        {
            A("up", "Andar para frente", "Movimento", KeyCode.W),
            A("down", "Andar para trás", "Movimento", KeyCode.S),
            A("left", "Andar para a esquerda", "Movimento", KeyCode.A),
            A("right", "Andar para a direita", "Movimento", KeyCode.D),
            A("sprint", "Correr", "Movimento", KeyCode.LeftShift),
            A("jump", "Pular", "Movimento", KeyCode.Space),
            A("dash", "Esquiva (dash)", "Movimento", KeyCode.C),
            A("mount", "Montaria", "Movimento", KeyCode.Z),
            A("recall", "Retorno à Cidade", "Movimento", KeyCode.B),
            A("attack", "Ataque básico", "Combate", KeyCode.Mouse0),
            A("alt", "Defender / mirar", "Combate", KeyCode.Mouse1),
            A("skill1", "Habilidade 1", "Combate", KeyCode.Alpha1),
            A("skill2", "Habilidade 2", "Combate", KeyCode.Alpha2),
            A("skill3", "Habilidade 3", "Combate", KeyCode.Alpha3),
            A("skill4", "Habilidade 4 (ultimate)", "Combate", KeyCode.Alpha4),
            A("armor1", "Habilidade do peitoral", "Combate", KeyCode.Alpha5),
            A("armor2", "Habilidade do capacete", "Combate", KeyCode.Alpha6),
            A("armor3", "Habilidade das botas", "Combate", KeyCode.Alpha7),
            A("potion", "Poção (segure para escolher)", "Combate", KeyCode.Q),
            A("food", "Comida", "Combate", KeyCode.E),
            A("reload", "Recarregar", "Combate", KeyCode.R),
            A("interact", "Interagir / coletar", "Interação", KeyCode.F),
            A("chest", "Abrir baú (segure)", "Interação", KeyCode.E),
            A("inv", "Inventário", "Janelas", KeyCode.I),
            A("map", "Mapa", "Janelas", KeyCode.M),
            A("mastery", "Maestria", "Janelas", KeyCode.K),
            A("party", "Grupo", "Janelas", KeyCode.P),
            A("guild", "Guilda", "Janelas", KeyCode.O),
            A("skins", "Guarda-Roupa", "Janelas", KeyCode.G),
            A("pass", "Passe de Temporada", "Janelas", KeyCode.J),
            A("premium", "Premium", "Janelas", KeyCode.L),
            A("market", "Mercado Global", "Janelas", KeyCode.N),
            A("mail", "Correio", "Janelas", KeyCode.U),
            A("activities", "Atividades (agenda, desafios, conquistas)", "Janelas", KeyCode.T),
            A("pesca", "Pesca e Caça (diários, isca, kits)", "Janelas", KeyCode.H),
            A("loadout1", "Vestir conjunto 1", "Janelas", KeyCode.F1),
            A("loadout2", "Vestir conjunto 2", "Janelas", KeyCode.F2),
            A("loadout3", "Vestir conjunto 3", "Janelas", KeyCode.F3),
            A("loadout4", "Vestir conjunto 4", "Janelas", KeyCode.F4),
            A("loadout5", "Vestir conjunto 5", "Janelas", KeyCode.F5),
            A("arena", "Arena (fila; aceitar a partida pronta)", "Janelas", KeyCode.Y),
            A("hostile", "Modo Hostil (ligar / desligar)", "Combate", KeyCode.V),
            A("fendas", "Fendas Infernais (Infâmia, Hora da Fenda)", "Janelas", KeyCode.X),
            A("raid", "Grupo de ataque (ligar dois grupos)", "Janelas", KeyCode.F6)
        };

        /// <summary>
        /// byId maps each id to its action, and cur holds the live key of every action once Load
        /// has run.
        /// </summary>
        private static readonly Dictionary<string, Act> byId = new Dictionary<string, Act>();
        private static readonly Dictionary<string, KeyCode> cur = new Dictionary<string, KeyCode>();

        // estado da captura de tecla
        public static bool Capturing;
        public static int CaptureEndFrame = -9;

        // pares que podem dividir o mesmo botão. Tudo o mais: remapear move o botão de uma ação.
        static bool Shareable(string a, string b)
        {
            // The test is symmetric: only food and chest, which both default to E, may hold the
            // same key.
            return a == "food" && b == "chest" || a == "chest" && b == "food";
        }

        static Binds()
        {
            foreach (Act a in All)
            {
                // A duplicate id would leave only the later action in byId.
                byId[a.Id] = a;
            }
            Load();
        }

        private static void Load()
        {
            cur.Clear();
            foreach (Act a in All)
            {
                int v = -1;
                try
                {
                    // A missing entry returns -1; if PlayerPrefs throws, the value stays -1 and
                    // the default is used.
                    v = PlayerPrefs.GetInt("tides.bind." + a.Id, -1);
                }
                catch
                {
                }
                // A stored 0 is KeyCode.None, which is defined, so an action cleared by Set stays
                // unbound after a restart; negative or undefined numbers fall back to the default.
                cur[a.Id] = v >= 0 && System.Enum.IsDefined(typeof(UnityEngine.KeyCode), v)
                    ? (KeyCode)v
                    : a.Def;
            }
        }

        public static KeyCode Get(string id)
        {
            KeyCode k;
            // Load puts every known id in cur, so only an unknown id reaches the fallbacks, and it
            // gets KeyCode.None.
            return cur.TryGetValue(id, out k) ? k : (byId.TryGetValue(id, out Act a) ? a.Def : KeyCode.None);
        }

        public static KeyCode Def(string id)
        {
            Act a;
            return byId.TryGetValue(id, out a) ? a.Def : KeyCode.None;
        }

        public static void Set(string id, KeyCode k)
        {
            if (!byId.ContainsKey(id))
            {
                return;
            }
            // remapear move o botão: a ação que tinha essa tecla recebe a tecla antiga
            KeyCode old = Get(id);
            foreach (Act a in All)
            {
                // Every other action holding k gets the old key, or no key when another action it
                // cannot share with still holds the old key, so a key stays on at most one action
                // except the shareable pair. Setting the key an action already has changes nothing.
                if (a.Id != id && Get(a.Id) == k && !Shareable(id, a.Id))
                {
                    // Get reads cur, which Save updates inside this loop, so earlier moves count
                    // for later actions. Example: with up=W and down=S, Set("up", S) finds down on
                    // S and no one else on W, so down gets W, a swap. If food and chest hold E and
                    // inv (I) is set to E, food gets I, then chest also gets I, since food is the
                    // only other holder and they may share.
                    bool oldTaken = All.Exists(b => b.Id != id && b.Id != a.Id && Get(b.Id) == old && !Shareable(a.Id, b.Id));
                    Save(a.Id, oldTaken ? KeyCode.None : old);
                }
            }
            // The changed action is saved last, so during the loop it still holds old and is left
            // out only by the b.Id != id test.
            Save(id, k);
        }

        private static void Save(string id, KeyCode k)
        {
            // cur is updated first, so the new key works this session even if PlayerPrefs throws;
            // each call also flushes PlayerPrefs.
            cur[id] = k;
            try
            {
                PlayerPrefs.SetInt("tides.bind." + id, (int)k);
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }

        public static void ResetAll()
        {
            foreach (Act a in All)
            {
                // Defaults are written directly without Set's displacement, so food and chest go
                // back to sharing E.
                Save(a.Id, a.Def);
            }
        }

        public static bool Changed
        {
            // True when any action's key differs from its default, including one cleared to None.
            get { return All.Exists(a => Get(a.Id) != a.Def); }
        }

        // nome legível da tecla (rótulos da interface e da tela de captura)
        public static string Name(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "Mouse esq.";
                case KeyCode.Mouse1: return "Mouse dir.";
                case KeyCode.Mouse2: return "Mouse meio";
                case KeyCode.Mouse3: return "Mouse 4";
                case KeyCode.Mouse4: return "Mouse 5";
                case KeyCode.Mouse5: return "Mouse 6";
                case KeyCode.Mouse6: return "Mouse 7";
                case KeyCode.Space: return "Espaço";
                case KeyCode.LeftShift: return "Shift esq.";
                case KeyCode.RightShift: return "Shift dir.";
                case KeyCode.LeftControl: return "Ctrl esq.";
                case KeyCode.RightControl: return "Ctrl dir.";
                case KeyCode.LeftAlt: return "Alt esq.";
                case KeyCode.RightAlt: return "Alt dir.";
                case KeyCode.Tab: return "Tab";
                case KeyCode.CapsLock: return "Caps Lock";
                case KeyCode.BackQuote: return "´ / `";
                case KeyCode.None: return "—";
                default:
                    if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                    {
                        // Alpha1 gives "1"; keypad digits give "Num 0" to "Num 9"; other keys use
                        // their enum name.
                        return ((int)k - (int)KeyCode.Alpha0).ToString();
                    }
                    if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
                    {
                        return "Num " + ((int)k - (int)KeyCode.Keypad0);
                    }
                    return k.ToString();
            }
        }

        // versão curta para as dicas dos botões da barra (ex.: "M1", "F", "Q", "Esp", "Shift")
        public static string Short(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "M1";
                case KeyCode.Mouse1: return "M2";
                case KeyCode.Mouse2: return "M3";
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.Mouse5: return "M6";
                case KeyCode.Mouse6: return "M7";
                case KeyCode.Space: return "Esp";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                // Left and right modifiers merge into one label; anything else uses Name, so the
                // default "interact" shows "F".
                default: return Name(k);
            }
        }

        public static string ShortOf(string id)
        {
            return Short(Get(id));
        }

        // teclas reservadas para o sistema: nunca viram botão de ação
        public static bool Reserved(KeyCode k)
        {
            return k == KeyCode.Escape || k == KeyCode.Return || k == KeyCode.KeypadEnter || k == KeyCode.None;
        }

        // na captura, a primeira tecla pressionada no mesmo quadro (mouse antes do teclado)
        public static KeyCode Pressed()
        {
            // anyKeyDown is true only on the frame a key or mouse button goes down.
            if (!Input.anyKeyDown)
            {
                return KeyCode.None;
            }
            // Mouse buttons are scanned first, so a click beats a key pressed in the same frame.
            for (KeyCode k = KeyCode.Mouse0; k <= KeyCode.Mouse6; k++)
            {
                if (Input.GetKeyDown(k))
                {
                    return k;
                }
            }
            foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
            {
                // This skips Mouse6 and every higher code, and the next test skips Mouse0–Mouse5,
                // so only codes below the mouse range are checked, in enum value order.
                if ((int)k >= (int)KeyCode.Mouse6)
                {
                    continue;
                }
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                {
                    continue;
                }
                if (Input.GetKeyDown(k))
                {
                    return k;
                }
            }
            // Reached when the pressed input is one of the skipped codes.
            return KeyCode.None;
        }
    }
}
