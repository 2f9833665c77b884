/*
 * Registers up to 1000 named particle-effect spots for one zone and, on timers driven by Update,
 * spawns, wakes, sleeps and destroys their objects based on distance to the player, the day/night
 * profile and per-group caps taken from the quality level. Update does nothing until Bind has
 * supplied the zone, the game is in world state and the player is in that zone. It then scans
 * entity views every 0.2 s and refreshes spots every 0.5 s, or after 0.1 s when new spawns had to
 * wait. Entity scanning gives gates a portal effect and flags a coloured ring and a white glow. It
 * also flashes other players who appear or vanish near a door. The war check starts the victory
 * celebration when a war ends with the local faction as winner.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Cenário vivo: fontes perpétuas nos pontos do mapa e os sinais do mundo ligados às entidades
    /// (portais, estandartes, chegadas perto das portas e a comemoração da vitória na guerra).
    ///
    /// Cada ponto tem um perfil de horário: sempre, só à noite ou só de dia.
    ///
    /// Orçamento: os pontos hibernam longe do jogador, no máximo seis fontes novas nascem por
    /// verificação, e o nível de qualidade limita quantas ficam acesas por grupo. Fonte que não
    /// cabe na verificação fica para a próxima, que vem mais cedo.
    /// </summary>
    public sealed class AmbientFx : MonoBehaviour
    {
        /// <summary>
        /// Set by Bind; OnDestroy clears it only while it still points at this instance, so
        /// destroying an older instance leaves a newer one registered.
        /// </summary>
        public static AmbientFx I;

        /// <summary>Fontes fixas do mapa.</summary>
        public const int GroupFixed = 0;
        /// <summary>Decoração ambiente; na cidade o teto é menor.</summary>
        public const int GroupAmbient = 1;

        /// <summary>
        /// Refresh shows Always spots at any hour and Night spots only while DayNight.IsNight; any
        /// other value, Day included, shows only while it is not night.
        /// </summary>
        public const int Always = 0;
        public const int Night = 1;
        public const int Day = 2;

        /// <summary>
        /// Add refuses new spots past this count. Spots are never taken out of the list, including
        /// ones marked Dead.
        /// </summary>
        const int MaxSpots = 1000;
        /// <summary>
        /// Only new instantiations use this budget; reactivating a sleeping instance is free.
        /// </summary>
        const int SpawnsPerCheck = 6;
        const float CheckEvery = 0.5f;
        const float EntEvery = 0.2f;
        /// <summary>
        /// Hysteresis factor: a lit spot with range 40 stays in range until 44.8, so standing near
        /// the edge does not make it flicker.
        /// </summary>
        const float Hold = 1.12f;

        /// <summary>
        /// Portal registers a spot at PortalRange and sizes it through SkillFields.Fit toward
        /// PortalRadius; Gate uses the same radius for open gates.
        /// </summary>
        public const float PortalRadius = 1.25f;
        public const float PortalRange = 160f;
        public const float FlagRing = 5f;
        public const float FlagGlow = 4f;
        /// <summary>
        /// Horizontal radius used by IsNearDoor, compared squared (49) against distances with y
        /// zeroed.
        /// </summary>
        public const float DoorReach = 7f;

        /// <summary>
        /// Entity type codes matched against EntityView.Type; ScanEntities ignores every other
        /// type.
        /// </summary>
        const int TypePlayer = 0;
        const int TypeFlag = 5;
        const int TypeGate = 6;

        /// <summary>Teto de fontes fixas acesas por nível de qualidade.</summary>
        static readonly int[] FixedCap = { 12, 20, 28 };
        /// <summary>Teto da decoração ambiente por nível de qualidade.</summary>
        static readonly int[] AmbientCap = { 0, 8, 16 };
        /// <summary>O mesmo, dentro da cidade.</summary>
        static readonly int[] CityAmbientCap = { 0, 7, 14 };

        /// <summary>
        /// -1 means not loaded yet; the getter reads PlayerPrefs once, with a default of 2. Refresh
        /// reads Level on every pass, so a new value applies at the next check.
        /// </summary>
        static int level = -1;
        public static int Level
        {
            get
            {
                if (level < 0) level = Mathf.Clamp(PlayerPrefs.GetInt("tides.fx.ambient", 2), 0, 2);
                return level;
            }
            set
            {
                level = Mathf.Clamp(value, 0, 2);
                PlayerPrefs.SetInt("tides.fx.ambient", level);
            }
        }

        public static readonly string[] LevelNames = { "Baixo", "Médio", "Alto" };

        readonly List<Spot> spots = new List<Spot>();
        /// <summary>
        /// Scratch lists, one per group, rebuilt on every Refresh and indexed by Spot.Group, which
        /// Add restricts to 0 or 1.
        /// </summary>
        readonly List<Spot>[] near = { new List<Spot>(), new List<Spot>() };
        /// <summary>
        /// Keyed by entity id; an entry is replaced when the id maps to a different view object.
        /// </summary>
        readonly Dictionary<int, EntFx> ents = new Dictionary<int, EntFx>();
        /// <summary>
        /// Holds ids to drop after the enumeration of ents, because removing from a dictionary
        /// while enumerating it throws.
        /// </summary>
        readonly List<int> gone = new List<int>();
        ZoneRuntime zone;
        Transform root;
        bool city;
        /// <summary>
        /// Goes true on the first qualifying Update, which plays the player's own arrival flash and
        /// records born.
        /// </summary>
        bool arrived;
        float nextSpots;
        float nextEnts;
        /// <summary>
        /// ScanEntities treats the first 2.5 s after arrival as unsettled and shows no arrival
        /// flashes for other players during that time.
        /// </summary>
        float born;
        /// <summary>
        /// Most recent spot Add accepted; Tune changes only this spot.
        /// </summary>
        Spot last;
        /// <summary>
        /// Static, so the active-to-inactive transition is still detected when instances change
        /// between zones.
        /// </summary>
        static bool warWasActive;
        const float VictorySec = 12f;
        const int Fireworks = 8;
        static readonly System.Comparison<Spot> byDistance = (a, b) => a.D.CompareTo(b.D);
        static readonly Color PvpRed = new Color(1f, 0.1f, 0.07f);

        sealed class Spot
        {
            public string Name;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Scale;
            public float Range;
            /// <summary>
            /// Seconds handed to SkillFields.Warm every time the spot is turned on.
            /// </summary>
            public float Warm;
            /// <summary>
            /// When above zero, Refresh restarts the effect about every Repeat seconds using
            /// NextAt, which is measured in scaled Time.time.
            /// </summary>
            public float Repeat;
            public float NextAt;
            /// <summary>
            /// Squared distance from the last Refresh, multiplied by 0.7 for lit spots so they win
            /// ties against unlit ones in byDistance.
            /// </summary>
            public float D;
            // Ajustes de Tune, aplicados quando a fonte é criada.
            public float Boost = 1f;
            public float Size = 1f;
            public Vector3 Spread = Vector3.one;
            public Color Tint;
            public bool HasTint;
            public int Group;
            public int When;
            /// <summary>
            /// Kept while the spot sleeps so waking it only needs SetActive; Refresh destroys it
            /// once the player is beyond three times the range.
            /// </summary>
            public GameObject Go;
            public bool On;
            /// <summary>
            /// Set when spawning fails; Refresh then skips the spot for good.
            /// </summary>
            public bool Dead;
        }

        sealed class EntFx
        {
            public EntityView View;
            public int Type;
            /// <summary>
            /// -99 matches no real state, so the first Flag call always builds the ring.
            /// </summary>
            public int State = -99;
            public int Hp;
            public GameObject Owner;
            public GameObject Glow;
            public Renderer[] GlowR;
            /// <summary>
            /// -99 makes the hit window start false.
            /// </summary>
            public float ChangedAt = -99f;
            /// <summary>
            /// Mirrors the enabled state of the glow renderers, so they are only toggled when it
            /// changes.
            /// </summary>
            public bool Shown = true;
            /// <summary>
            /// Last door check for a player entity, used to flash its exit after its view is gone.
            /// </summary>
            public bool NearDoor;
            public Vector3 Pos;
        }

        public Transform Root => root;

        public int SpotCount => spots.Count;

        /// <summary>Quantos pontos a última verificação deixou acesos.</summary>
        public int ActiveCount { get; private set; }

        /// <summary>Quantos pontos registrados usam essa fonte.</summary>
        public int Count(string name)
        {
            var n = 0;
            foreach (var s in spots) if (s.Name == name) n++;
            return n;
        }

        public int Active(string name)
        {
            var n = 0;
            foreach (var s in spots) if (s.On && s.Name == name) n++;
            return n;
        }

        /// <summary>Ponto registrado com essa fonte mais perto de <paramref name="from"/>; false se não há nenhum.</summary>
        public bool Nearest(string name, Vector3 from, out Vector3 pos)
        {
            pos = from;
            var best = float.MaxValue;
            var ok = false;
            foreach (var s in spots)
            {
                if (s.Name != name) continue;
                var d = (s.Pos - from).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                pos = s.Pos;
                ok = true;
            }
            return ok;
        }

        /// <summary>Resumo de uma linha, para o log e para conferência humana.</summary>
        public string Describe()
        {
            var kinds = new Dictionary<string, int>();
            foreach (var s in spots)
            {
                // TryGetValue leaves n at 0 for a new name, so the first spot counts 1. The result
                // reads like "pontos=3 ligados=2 nivel=1 TorchRedx2 TorchBluex1".
                kinds.TryGetValue(s.Name, out var n);
                kinds[s.Name] = n + 1;
            }
            var b = new System.Text.StringBuilder();
            b.Append("pontos=").Append(spots.Count).Append(" ligados=").Append(ActiveCount).Append(" nivel=").Append(Level);
            foreach (var kv in kinds) b.Append(' ').Append(kv.Key).Append('x').Append(kv.Value);
            return b.ToString();
        }

        public void Bind(ZoneRuntime z)
        {
            zone = z;
            // A zone counts as city only when its Def has Kind "city"; that swaps in
            // CityAmbientCap for group 1.
            city = z.Def != null && z.Def.Kind == "city";
            I = this;
            // Every spawned spot instance is parented to this root, which sits on layer 12.
            root = new GameObject("Ambiente") { layer = 12 }.transform;
            root.SetParent(transform, false);
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        /// <summary>Registra uma fonte no ponto. Ela ainda não existe no mundo: nasce quando o
        /// jogador chega perto e volta a dormir quando ele vai embora.</summary>
        public bool Add(string name, Vector3 pos, Quaternion rot, float scale, float range, int group = GroupFixed, int when = Always, float warm = 0f, float repeat = 0f)
        {
            // Rejects the spot when the list is full or FxLib.Prefab finds no prefab; last is not
            // updated then.
            if (spots.Count >= MaxSpots) return false;
            if (!FxLib.Prefab(name)) return false;
            // Any group other than GroupAmbient is stored as GroupFixed.
            spots.Add(last = new Spot { Name = name, Pos = pos, Rot = rot, Scale = scale, Range = range, Group = group == GroupAmbient ? GroupAmbient : GroupFixed, When = when, Warm = warm, Repeat = repeat });
            return true;
        }

        /// <summary>
        /// Boost and size are always overwritten; spread and tint only when given. The values are
        /// used only when On creates the instance, so tuning a spot that is already spawned has no
        /// effect until it is destroyed and spawned again.
        /// </summary>
        public void Tune(float boost = 1f, Vector3? spread = null, Color? tint = null, float size = 1f)
        {
            if (last == null) return;
            last.Boost = boost;
            last.Size = size;
            if (spread != null) last.Spread = spread.Value;
            if (tint != null) { last.HasTint = true; last.Tint = tint.Value; }
        }

        /// <summary>Aplica os ajustes de Tune na instância recém-criada.</summary>
        static void Tuned(Spot s)
        {
            // The particle loop is skipped entirely when all three values are defaults; the tint
            // is applied separately.
            if (s.Boost != 1f || s.Size != 1f || s.Spread != Vector3.one)
                foreach (var ps in s.Go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var em = ps.emission;
                    // Systems that have emission turned off or a zero rate are left alone.
                    if (!em.enabled || em.rateOverTimeMultiplier <= 0f) continue;
                    var main = ps.main;
                    em.rateOverTimeMultiplier *= s.Boost;
                    if (s.Size != 1f) main.startSizeMultiplier *= s.Size;
                    // Raises the particle limit only for boosts above 1, capped at 4000: 1000
                    // particles with boost 1.5 become 1500.
                    if (s.Boost > 1f) main.maxParticles = Mathf.Min(4000, Mathf.CeilToInt(main.maxParticles * s.Boost));
                    var sh = ps.shape;
                    if (sh.enabled && s.Spread != Vector3.one) sh.scale = Vector3.Scale(sh.scale, s.Spread);
                }
            if (s.HasTint) Fx.Tint(s.Go, s.Tint);
        }

        // Cor do portal pelo destino: vermelho no JxJ, roxo na masmorra, verde no campo aberto,
        // azul no resto e amarelo sem destino.

        public static string PortalName(ZoneDef to)
        {
            // Checked in order, so a PvP zone is red whatever its Kind, and a null destination is
            // yellow.
            if (to == null) return "VortexPortalYellow";
            if (to.Pvp) return "VortexPortalRed";
            if (to.Kind == "dungeon") return "VortexPortalPurple";
            if (to.Kind == "farm" || to.Kind == "open") return "VortexPortalGreen";
            return "VortexPortalBlue";
        }

        /// <summary>
        /// Follows the same order as PortalName so the UI colour matches the portal effect.
        /// </summary>
        public static Color PortalColor(ZoneDef to = null)
        {
            if (to == null) return Ui.Gold;
            if (to.Pvp) return Ui.Red;
            if (to.Kind == "dungeon") return Ui.Purple;
            if (to.Kind == "farm" || to.Kind == "open") return Ui.Green;
            return Ui.Blue;
        }

        public bool Portal(ZoneDef to, Vector3 center, Quaternion rot)
        {
            var name = PortalName(to);
            // Warm is 1 s. The return value tells the caller whether the spot was registered.
            if (!Add(name, center, rot, SkillFields.Fit(name, AmbientFx.PortalRadius, 1f, 4f), AmbientFx.PortalRange, warm: 1f))
                return false;
            // Tune runs only after a successful Add, so it reaches this portal's own spot.
            if (name == "VortexPortalRed") Tune(tint: PvpRed);
            return true;
        }

        /// <summary>Tocha pelo tema da masmorra ou, sem ele, pelo bioma da zona.</summary>
        public static string TorchName(ZoneDef def, bool brazier = false)
        {
            // A dungeon template's theme wins. Without one, biome "crypt" maps to polygon and
            // "fortress" to realms, so a fortress zone with brazier true gets "FireBigSpikyRed".
            var tpl = GameData.DungeonTplOf(def);
            var theme = tpl != null ? tpl.Theme
                : def == null ? ""
                : def.Biome == "crypt" ? "polygon"
                : def.Biome == "fortress" ? "realms"
                : "";
            if (theme == "realms") return brazier ? "FireBigSpikyRed" : "TorchRed";
            if (theme == "polygon") return "TorchBlue";
            return "TorchYellow";
        }

        /// <summary>
        /// Applied to every spawned effect here. It includes inactive children and turns off
        /// particle lights.
        /// </summary>
        internal static void Tame(GameObject go)
        {
            if (!go) return;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var lights = ps.lights;
                if (lights.enabled) lights.enabled = false;
                var c = ps.collision;
                // Systems that do not collide with the world keep their collision settings.
                if (!c.enabled || c.type != ParticleSystemCollisionType.World) continue;
                // Colisão com o mundo só contra o chão, na qualidade mais barata.
                c.quality = ParticleSystemCollisionQuality.Low;
                c.collidesWith = Game.GroundMask;
            }
        }

        /// <summary>Rajada curta no ponto, que some aos <paramref name="tail"/> s. Longe do jogador não nasce.</summary>
        internal static GameObject Puff(string name, Vector3 pos, float scale, float emit, float tail)
        {
            // The timer out value is not used. On success the holder is returned rather than the
            // effect, so callers own the object that is destroyed when it runs out.
            if (!FxLib.Prefab(name) || SkillFields.FarFromPlayer(pos, 75f)) return null;
            SkillFxTimer timer;
            var holder = SkillFields.Holder(name, pos, emit, tail, out timer);
            var go = SkillFields.Spawn(name, pos, Quaternion.identity, scale, 0f, track: true, parent: holder.transform);
            if (!go)
            {
                // Without an effect the holder is destroyed so no empty object lingers.
                Object.Destroy(holder);
                return null;
            }
            Tame(go);
            return holder;
        }

        /// <summary>Clarão de chegada. O do próprio jogador sempre aparece; o dos outros só perto.</summary>
        public static void Cross(Vector3 pos, bool self)
        {
            if (!self && SkillFields.FarFromPlayer(pos, 75f)) return;
            var o = pos + Vector3.up * 0.5f;
            // Spawned half a unit above pos and placed on the ground through SkillFields.Ground.
            // Flashes for other players are drawn at 1.3 scale, the player's own at 1.
            Tame(SkillFields.Spawn("BeamupCloudBlue", SkillFields.Ground(o, 1.5f) + Vector3.up * 0.05f, Quaternion.identity, self ? 1f : 1.3f, 6f, track: true));
        }

        void CheckWar()
        {
            var net = Net.I;
            if (!net || net.War == null) return;
            var active = net.War.Active;
            // Fires only on the step from active to inactive, and only when the recorded winner is
            // nonzero and equals the local player's faction.
            if (warWasActive && !active && net.War.LastWinner != 0 && net.Self != null && net.War.LastWinner == net.Self.Faction)
                Victory();
            warWasActive = active;
        }

        /// <summary>Confete acompanhando o jogador e uma sequência de fogos ao redor dele.</summary>
        public static void Victory()
        {
            var player = Game.I ? Game.I.Player : null;
            if (!player) return;
            var lift = Vector3.up * 3.4f;
            SkillFxTimer timer;
            // The holder follows the player at a 3.4 lift for VictorySec seconds.
            var holder = SkillFields.Holder("Vitória na guerra", player.transform.position + lift, VictorySec, 4f, out timer);
            timer.Follow = player.transform;
            timer.Following = true;
            timer.Offset = lift;
            Tame(SkillFields.Spawn("FX_Confetti_Falling_01", holder.transform.position, Quaternion.identity, 2f, 0f, track: true, parent: holder.transform));
            var surge = holder.AddComponent<SkillSurgeFx>();
            for (var i = 0; i < Fireworks; i++)
            {
                // Copied so each callback keeps its own index instead of the shared loop variable.
                var k = i;
                // Launches at 0.2 s plus 1.1 s per index, so the eighth goes off at 7.9 s, inside
                // the 12 s window.
                surge.At(0.2f + i * 1.1f, () =>
                {
                    // The player is read again when each launch fires, so fireworks surround the
                    // current position and are skipped if the player is gone.
                    var t = Game.I && Game.I.Player ? Game.I.Player.transform : null;
                    if (!t) return;
                    // Yaw alternates sides and widens every second launch: +15, -15, +37, -37, and
                    // so on up to -81 for k = 7.
                    var yaw = (k % 2 == 0 ? 1f : -1f) * (15f + 22f * (k / 2));
                    var dir = Quaternion.Euler(0f, yaw, 0f) * new Vector3(t.forward.x, 0f, t.forward.z).normalized;
                    // Distance cycles through 12, 14 and 16 and height alternates between 9 and
                    // 11.
                    var at = t.position + dir * (12f + 2f * (k % 3)) + Vector3.up * (9f + 2f * (k % 2));
                    Tame(SkillFields.Spawn("FireworksRainbow", at, Quaternion.identity, 3f, 7f, track: true));
                });
            }
        }

        void Update()
        {
            var game = Game.I;
            // The bound zone must also be the game's current zone, so an instance left over from
            // another zone stays idle.
            if (!zone || !game || game.State != Game.St.World || !game.Player || game.Zone != zone) return;
            // Scheduling uses unscaled time, so checks keep running when the time scale changes.
            var now = Time.unscaledTime;
            var pos = game.Player.transform.position;
            if (!arrived)
            {
                arrived = true;
                born = now;
                Cross(pos, true);
            }
            if (now >= nextEnts)
            {
                nextEnts = now + EntEvery;
                ScanEntities(now);
            }
            if (now >= nextSpots)
            {
                // After a pass with deferred spawns the next check comes after 0.1 s instead of
                // 0.5 s, which spreads a burst of spawns over several frames.
                nextSpots = now + (Refresh(pos) ? 0.1f : CheckEvery);
                CheckWar();
            }
        }

        /// <summary>Liga os pontos mais perto dentro do teto de cada grupo e desliga o resto.
        /// True quando ficou fonte por nascer para a próxima verificação.</summary>
        bool Refresh(Vector3 player)
        {
            var night = DayNight.IsNight;
            var pending = false;
            var lvl = Level;
            var spawned = 0;
            var lit = 0;
            // Repeat timing uses scaled time, unlike the scheduling in Update.
            var now = Time.time;
            near[0].Clear();
            near[1].Clear();
            for (var i = 0; i < spots.Count; i++)
            {
                var s = spots[i];
                if (s.Dead) continue;
                // Lit spots test against the larger held range, so the entry and exit thresholds
                // differ.
                var range = s.On ? s.Range * Hold : s.Range;
                var d = (s.Pos - player).sqrMagnitude;
                if (d < range * range && (s.When == Always || (s.When == Night) == night))
                {
                    s.D = s.On ? d * 0.7f : d;
                    near[s.Group].Add(s);
                    continue;
                }
                // Out of range or outside its hours: turned off but kept. Compared squared,
                // destroyed only past three times the range (range 40 means beyond 120).
                if (s.On) Off(s);
                if (s.Go && d > range * range * 9f)
                {
                    Object.Destroy(s.Go);
                    s.Go = null;
                }
            }
            for (var g = 0; g < 2; g++)
            {
                var list = near[g];
                var cap = g == GroupFixed ? FixedCap[lvl] : city ? CityAmbientCap[lvl] : AmbientCap[lvl];
                // Sorting is needed only when the group exceeds its cap, since otherwise every
                // candidate is lit.
                if (list.Count > cap) list.Sort(byDistance);
                for (var i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    // Candidates past the cap go dark. With the 0.7 discount, a lit spot at 10 (D
                    // 70) keeps its place against an unlit one at 9 (D 81).
                    if (i >= cap)
                    {
                        if (s.On) Off(s);
                        continue;
                    }
                    if (!s.On)
                    {
                        if (!s.Go)
                        {
                            // Once six new instances have been made, the remaining spots wait and
                            // the caller schedules a sooner check.
                            if (spawned >= SpawnsPerCheck)
                            {
                                pending = true;
                                continue;
                            }
                            spawned++;
                        }
                        On(s, now);
                        // On may have failed to spawn and marked the spot Dead, so it is not
                        // counted as lit.
                        if (!s.On) continue;
                    }
                    lit++;
                    if (s.Repeat > 0f && now >= s.NextAt) Replay(s, now);
                }
            }
            ActiveCount = lit;
            return pending;
        }

        void On(Spot s, float now)
        {
            if (!s.Go)
            {
                // Spawned under root; Tame and then Tuned are applied to the new instance only.
                s.Go = SkillFields.Spawn(s.Name, s.Pos, s.Rot, s.Scale, 0f, track: true, parent: root);
                if (!s.Go)
                {
                    s.Dead = true;
                    return;
                }
                Tame(s.Go);
                Tuned(s);
            }
            else s.Go.SetActive(true);
            if (s.Warm > 0f) SkillFields.Warm(s.Go, s.Warm);
            s.On = true;
            // The first replay is randomized to 0.5–1.2 of the period so repeating spots do not
            // fire in sync.
            if (s.Repeat > 0f) s.NextAt = now + s.Repeat * Random.Range(0.5f, 1.2f);
        }

        static void Off(Spot s)
        {
            // Deactivates without destroying, so Refresh can wake the spot without spending spawn
            // budget.
            if (s.Go) s.Go.SetActive(false);
            s.On = false;
        }

        static void Replay(Spot s, float now)
        {
            // The next time is rescheduled even when there is no instance.
            s.NextAt = now + s.Repeat * Random.Range(0.8f, 1.3f);
            if (!s.Go) return;
            // Toggling the object off and on restarts its effects before playing them again.
            s.Go.SetActive(false);
            s.Go.SetActive(true);
            var top = s.Go.GetComponent<ParticleSystem>();
            if (top)
            {
                top.Play(true);
                return;
            }
            foreach (var ps in s.Go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(false);
        }

        void ScanEntities(float now)
        {
            var entities = Game.I.Entities;
            if (!entities) return;
            var settled = now - born > 2.5f;
            var me = Net.I ? Net.I.MyId : 0;
            foreach (var kv in entities.Views)
            {
                var v = kv.Value;
                if (!v) continue;
                if (v.Type != TypePlayer && v.Type != TypeFlag && v.Type != TypeGate) continue;
                // A new entry is made when the id is unseen or its view object was replaced.
                if (!ents.TryGetValue(kv.Key, out var e) || e.View != v)
                {
                    e = new EntFx { View = v, Type = v.Type, Hp = v.Hp };
                    ents[kv.Key] = e;
                    // Gate runs only when the entry is made, so the effect reflects the gate's
                    // state at that moment.
                    if (v.Type == TypeGate) Gate(v);
                    else if (v.Type == TypePlayer && settled && v.Id != me && IsNearDoor(v.transform.position))
                        Cross(v.transform.position, false);
                }
                if (v.Type == TypeFlag) Flag(e, v, now);
                else
                {
                    e.Pos = v.transform.position;
                    if (v.Type == TypePlayer) e.NearDoor = IsNearDoor(e.Pos);
                }
            }
            gone.Clear();
            foreach (var kv in ents)
                if (!kv.Value.View) gone.Add(kv.Key);
            foreach (var id in gone)
            {
                var e = ents[id];
                ents.Remove(id);
                // A player whose last check was near a door gets a departure flash at its last
                // recorded position.
                if (e.Type == TypePlayer && e.NearDoor && settled) Cross(e.Pos, false);
            }
        }

        bool IsNearDoor(Vector3 p)
        {
            var reach = DoorReach * DoorReach;
            // Portal interacts and live gate entities both count as doors, measured horizontally
            // with y zeroed.
            foreach (var it in zone.Interacts)
            {
                if (it.Kind != "portal") continue;
                var d = it.Pos - p;
                d.y = 0f;
                if (d.sqrMagnitude < reach) return true;
            }
            foreach (var e in ents.Values)
            {
                // Gates use the Pos stored by ScanEntities on earlier scans.
                if (e.Type != TypeGate || !e.View) continue;
                var d = e.Pos - p;
                d.y = 0f;
                if (d.sqrMagnitude < reach) return true;
            }
            return false;
        }

        /// <summary>Estandarte: aro da cor do dono e brilho branco enquanto neutro ou sob ataque,
        /// piscando logo depois de levar dano.</summary>
        void Flag(EntFx e, EntityView v, float now)
        {
            if (v.Hp != e.Hp)
            {
                e.Hp = v.Hp;
                e.ChangedAt = now;
            }
            // A hit lasts 1.5 s after the last Hp change.
            var hit = now - e.ChangedAt < 1.5f;
            var pos = v.transform.position;
            // The ring is rebuilt only when the state changes: state 1 gets red, state 2 green,
            // and others none. It is parented to the flag.
            if (v.State != e.State)
            {
                e.State = v.State;
                if (e.Owner) Object.Destroy(e.Owner);
                e.Owner = null;
                var ring = v.State == 1 ? "CheckpointRed" : v.State == 2 ? "CheckpointGreen" : null;
                if (ring != null)
                {
                    e.Owner = SkillFields.Spawn(ring, pos + Vector3.up * 0.12f, Quaternion.identity, SkillFields.Fit(ring, FlagRing, 1f, 8f), 0f, track: true, parent: v.transform);
                    Tame(e.Owner);
                }
            }
            // The glow is created when first needed and destroyed when no longer needed, rather
            // than hidden.
            var glow = hit || v.State == 0;
            if (glow && !e.Glow)
            {
                e.Glow = SkillFields.Spawn("GlowZoneWhite", pos + Vector3.up * 0.1f, Quaternion.identity, SkillFields.Fit("GlowZoneWhite", FlagGlow, 0.3f, 6f), 0f, track: true, parent: v.transform);
                if (e.Glow)
                {
                    Tame(e.Glow);
                    SkillFields.Warm(e.Glow, 1f);
                    e.GlowR = e.Glow.GetComponentsInChildren<Renderer>(true);
                    e.Shown = true;
                }
            }
            else if (!glow && e.Glow)
            {
                Object.Destroy(e.Glow);
                e.Glow = null;
                e.GlowR = null;
            }
            if (e.GlowR == null) return;
            // While hit, renderers are shown when time mod 0.9 is below 0.55: at 10.3 s the
            // remainder is 0.4, so shown; at 10.7 s it is 0.8, so hidden.
            var show = !hit || Mathf.Repeat(now, 0.9f) < 0.55f;
            if (show == e.Shown) return;
            e.Shown = show;
            foreach (var r in e.GlowR)
                if (r) r.enabled = show;
        }

        /// <summary>Efeito do portal pelo estado e remoção das peças antigas do modelo.</summary>
        static void Gate(EntityView v)
        {
            var open = v.State == 2;
            // State 2 uses the yellow vortex that PortalName gives a null destination; state 1
            // uses a yellow glow and any other state a purple spiky portal.
            var name = open ? PortalName(null) : v.State == 1 ? "GlowPortalYellow" : "PortalSpikyPurple";
            var t = v.transform;
            var go = open
                ? SkillFields.Spawn(name, t.position + Vector3.up * 1.9f, t.rotation, SkillFields.Fit(name, PortalRadius, 1f, 4f), 0f, track: true, parent: t)
                : SkillFields.Spawn(name, t.position + Vector3.up * 2.2f, t.rotation, SkillFields.Fit(name, 1.35f, 1f, 4f), 0f, track: true, parent: t);
            // When spawning fails the gate's existing children are left untouched.
            if (!go) return;
            Tame(go);
            SkillFields.Warm(go, 1f);
            // Walks backwards over children and skips the new effect. It removes pieces named
            // fx_portal_gold or fx_portal_evil and any "Cube" thinner than 0.1 in z and taller
            // than 3 in y.
            for (var i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i);
                if (child == go.transform) continue;
                var n = child.name;
                if (n == "fx_portal_gold" || n == "fx_portal_evil" || (n == "Cube" && child.localScale.z < 0.1f && child.localScale.y > 3f))
                    Object.Destroy(child.gameObject);
            }
        }
    }
}
