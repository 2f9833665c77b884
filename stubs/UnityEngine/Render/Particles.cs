// Stand-in for the Unity engine (UnityEngine): ParticleSystem (settings held; its modules are structs writing through to the owning system, as in Unity), its renderer and enums; nothing is simulated or drawn. Only the members the client calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds a particle system's settings as fields on the system itself, and each module property
    /// returns a fresh struct that carries only the system reference, so writes through any copy
    /// land on the owner. Play, Stop and Simulate only move timestamps on the system and, when
    /// asked, on its child systems. IsAlive is then worked out from those times and from lifetime,
    /// duration and speed, because no particles are ever spawned.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, MeshRenderer = 13 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    // Trail is named by the client (StatusFx) though Unity's documented list stops at None.
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5, Trail = 6 }

    public sealed partial class ParticleSystem : Component
    {
        // main
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, gravityModifier = 0f, startDelay = 0f;
        internal bool loop = true, startSize3D, playOnAwake = true, prewarm;
        internal float duration = 5f, simulationSpeed = 1f;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemStopAction stopAction;
        // emission
        internal bool emissionOn = true;
        internal MinMaxCurve rateOverTime = 10f;
        internal Burst[] bursts = Array.Empty<Burst>();
        // shape
        internal bool shapeOn = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapeScale = Vector3.one;
        internal MeshRenderer shapeMeshRenderer;
        internal ParticleSystemMeshShapeType meshShapeType;
        internal float normalOffset;
        // collision
        internal bool collisionOn;
        internal ParticleSystemCollisionType collisionType = ParticleSystemCollisionType.Planes;
        internal ParticleSystemCollisionQuality collisionQuality;
        internal int collidesWith = -1;
        // trails
        internal bool trailsOn, trailWorldSpace, inheritParticleColor = true;
        internal MinMaxCurve widthOverTrail = 1f;
        internal MinMaxGradient colorOverTrail = new MinMaxGradient(Color.white);
        // the other modules
        internal bool lightsOn, velocityOn, colorOverLifetimeOn, sizeOverLifetimeOn, subEmittersOn;
        internal ParticleSystemSimulationSpace velocitySpace;
        internal MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f, sizeOverLife = 1f;
        internal MinMaxGradient colorOverLife = new MinMaxGradient(Color.white);

        // Nothing is simulated: a system is alive while it plays (a non-looping one for its duration and the
        // particles' lifetime), and after it stops emitting for as long as its last particles would live.
        bool playing;
        float playStart, aliveUntil = float.NegativeInfinity;

        internal override void OnAttached()
        {
            base.OnAttached();
            // Unity adds the renderer with the system.
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            playing = false; aliveUntil = float.NegativeInfinity;
            if (playOnAwake) { playing = true; playStart = Time.time; }
        }

        internal override void OnCloned() { base.OnCloned(); bursts = (Burst[])bursts.Clone(); }

        float Now => Time.time;
        float Lifetime => Math.Max(startLifetime.constantMax, startLifetime.mode is ParticleSystemCurveMode.Curve or ParticleSystemCurveMode.TwoCurves ? startLifetime.curveMultiplier : 0f);

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TrailModule trails => new TrailModule(this);
        public LightsModule lights => new LightsModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren))
                if (!p.playing) { p.playing = true; p.playStart = Now; }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                // Unity keeps a stopped system alive while its particles exist. Here StopEmitting
                // sets a deadline of lifetime divided by speed instead, taking lifetime as the
                // upper constant or the larger curve multiplier, so lifetime 5 at speed 2 gives
                // 2.5 seconds, and clearing ends it at once.
                if (p.playing) p.aliveUntil = stopBehavior == ParticleSystemStopBehavior.StopEmitting ? p.Now + p.Lifetime / Math.Max(0.0001f, p.simulationSpeed) : float.NegativeInfinity;
                else if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.aliveUntil = float.NegativeInfinity;
                p.playing = false;
            }
        }

        /// <summary>Moves the systems on by t seconds (from the start when restart), as if they had played that long.</summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (var p in Family(withChildren))
            {
                // Unity leaves a simulated system paused, but here it is marked playing and
                // playStart moves back by t over speed. Simulate(3) at speed 1 on a non-looping
                // system with duration 5 and lifetime 5 therefore leaves 7 seconds of life.
                if (restart || !p.playing) { p.playing = true; p.playStart = p.Now; }
                p.playStart -= t / Math.Max(0.0001f, p.simulationSpeed);
            }
        }

        public bool IsAlive(bool withChildren)
        {
            foreach (var p in Family(withChildren)) if (p.Alive()) return true;
            return false;
        }

        bool Alive()
        {
            if (!playing) return Now < aliveUntil;
            // Unity counts live particles, but here a playing looping system is always alive. A
            // non-looping one stays alive until its speed-scaled play time reaches duration plus
            // lifetime, which is 10 seconds for the defaults of 5 and 5.
            return loop || (Now - playStart) * simulationSpeed < duration + Lifetime;
        }

        // Multipliers of a curve as Unity exposes them: the constant (the upper one of two, scaling both when set) or the curve's multiplier.
        internal static float Mul(MinMaxCurve c) => c.mode switch
        {
            ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants => c.constantMax,
            _ => c.curveMultiplier,
        };

        internal static MinMaxCurve WithMul(MinMaxCurve c, float v)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: c.constantMax = v; break;
                case ParticleSystemCurveMode.TwoConstants:
                    c.constantMin = c.constantMax != 0f ? c.constantMin * v / c.constantMax : v;
                    c.constantMax = v; break;
                default: c.curveMultiplier = v; break;
            }
            return c;
        }

        public partial struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = 0f; m_ConstantMax = constant; m_CurveMultiplier = 0f; m_CurveMin = m_CurveMax = null; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 0f; m_CurveMin = m_CurveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; m_CurveMin = null; m_ConstantMin = m_ConstantMax = 0f; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
        }

        public partial struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Color m_ColorMin, m_ColorMax;
            Gradient m_GradientMax;

            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = default; m_ColorMax = color; m_GradientMax = null; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; m_GradientMax = null; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; m_ColorMin = m_ColorMax = default; m_GradientMax = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
        }

        public partial struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scalingMode; set => ps.scalingMode = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public bool prewarm { get => ps.prewarm; set => ps.prewarm = value; }
            public ParticleSystemStopAction stopAction { get => ps.stopAction; set => ps.stopAction = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public float startLifetimeMultiplier { get => Mul(ps.startLifetime); set => ps.startLifetime = WithMul(ps.startLifetime, value); }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public float gravityModifierMultiplier { get => Mul(ps.gravityModifier); set => ps.gravityModifier = WithMul(ps.gravityModifier, value); }
            public bool startSize3D { get => ps.startSize3D; set => ps.startSize3D = value; }
            // Unity's startSize is the X size of a 3-D start size.
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = ps.startSizeX = value; }
            public float startSizeMultiplier { get => Mul(ps.startSize); set => ps.startSize = ps.startSizeX = WithMul(ps.startSize, value); }
            public MinMaxCurve startSizeX { get => ps.startSizeX; set => ps.startSize = ps.startSizeX = value; }
            public float startSizeXMultiplier { get => Mul(ps.startSizeX); set => ps.startSize = ps.startSizeX = WithMul(ps.startSizeX, value); }
            public MinMaxCurve startSizeY { get => ps.startSizeY; set => ps.startSizeY = value; }
            public float startSizeYMultiplier { get => Mul(ps.startSizeY); set => ps.startSizeY = WithMul(ps.startSizeY, value); }
            public MinMaxCurve startSizeZ { get => ps.startSizeZ; set => ps.startSizeZ = value; }
            public float startSizeZMultiplier { get => Mul(ps.startSizeZ); set => ps.startSizeZ = WithMul(ps.startSizeZ, value); }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => Mul(ps.rateOverTime); set => ps.rateOverTime = WithMul(ps.rateOverTime, value); }
            public int burstCount => ps.bursts.Length;

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, ps.bursts.Length);
                Array.Copy(ps.bursts, bursts, n);
                return n;
            }

            public void SetBursts(Burst[] bursts) => ps.bursts = bursts == null ? Array.Empty<Burst>() : (Burst[])bursts.Clone();
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
            public MeshRenderer meshRenderer { get => ps.shapeMeshRenderer; set => ps.shapeMeshRenderer = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => ps.meshShapeType; set => ps.meshShapeType = value; }
            public float normalOffset { get => ps.normalOffset; set => ps.normalOffset = value; }
        }

        public partial struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.collisionOn; set => ps.collisionOn = value; }
            public ParticleSystemCollisionType type { get => ps.collisionType; set => ps.collisionType = value; }
            public ParticleSystemCollisionQuality quality { get => ps.collisionQuality; set => ps.collisionQuality = value; }
            public LayerMask collidesWith { get => ps.collidesWith; set => ps.collidesWith = value; }
        }

        public partial struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
            public bool worldSpace { get => ps.trailWorldSpace; set => ps.trailWorldSpace = value; }
            public bool inheritParticleColor { get => ps.inheritParticleColor; set => ps.inheritParticleColor = value; }
            public MinMaxCurve widthOverTrail { get => ps.widthOverTrail; set => ps.widthOverTrail = value; }
            public float widthOverTrailMultiplier { get => Mul(ps.widthOverTrail); set => ps.widthOverTrail = WithMul(ps.widthOverTrail, value); }
            public MinMaxGradient colorOverTrail { get => ps.colorOverTrail; set => ps.colorOverTrail = value; }
        }

        public partial struct LightsModule
        {
            readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.lightsOn; set => ps.lightsOn = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.velocityOn; set => ps.velocityOn = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocitySpace; set => ps.velocitySpace = value; }
            public MinMaxCurve x { get => ps.velocityX; set => ps.velocityX = value; }
            public MinMaxCurve y { get => ps.velocityY; set => ps.velocityY = value; }
            public MinMaxCurve z { get => ps.velocityZ; set => ps.velocityZ = value; }
            public float xMultiplier { get => Mul(ps.velocityX); set => ps.velocityX = WithMul(ps.velocityX, value); }
            public float yMultiplier { get => Mul(ps.velocityY); set => ps.velocityY = WithMul(ps.velocityY, value); }
            public float zMultiplier { get => Mul(ps.velocityZ); set => ps.velocityZ = WithMul(ps.velocityZ, value); }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.colorOverLifetimeOn; set => ps.colorOverLifetimeOn = value; }
            public MinMaxGradient color { get => ps.colorOverLife; set => ps.colorOverLife = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.sizeOverLifetimeOn; set => ps.sizeOverLifetimeOn = value; }
            public MinMaxCurve size { get => ps.sizeOverLife; set => ps.sizeOverLife = value; }
        }

        public partial struct SubEmittersModule
        {
            readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.subEmittersOn; set => ps.subEmittersOn = value; }
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }

        /// <summary>Mesh particles' meshes; none are kept here.</summary>
        public int GetMeshes(Mesh[] meshes) => 0;
    }
}
