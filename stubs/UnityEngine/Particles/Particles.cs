// Stand-in of the engine's ParticleSystem. Nothing is simulated or drawn: the system keeps its module
// settings, its particles (added by Emit) and whether it plays. Modules are structs that read and
// write the system they came from, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, Sprite = 19, SpriteRenderer = 20 }

    public sealed class ParticleSystem : Component
    {
        private bool m_Playing;
        private readonly List<Particle> m_Particles = new List<Particle>();
        // main
        private float m_SimulationSpeed = 1f, m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f;
        private bool m_Loop = true, m_PlayOnAwake = true;
        private int m_MaxParticles = 1000;
        private MinMaxGradient m_StartColor = Color.white;
        /// <summary>
        /// Stored only: no code here acts on it, whereas Unity disables, destroys or calls back
        /// once the system finishes.
        /// </summary>
        private ParticleSystemStopAction m_StopAction;
        // other modules
        private bool m_EmissionEnabled = true, m_ShapeEnabled = true, m_CollisionEnabled, m_TriggerEnabled, m_SubEmittersEnabled, m_TrailsEnabled;
        private float m_RateOverTime = 10f, m_TrailRatio = 1f, m_TrailLifetime = 1f;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private Mesh m_ShapeMesh;
        private MeshRenderer m_ShapeMeshRenderer;
        private SkinnedMeshRenderer m_ShapeSkinnedMeshRenderer;
        private SpriteRenderer m_ShapeSpriteRenderer;
        private Sprite m_ShapeSprite;
        private MinMaxGradient m_LifetimeColor = Color.white, m_SpeedColor = Color.white;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public CollisionModule collision { get { return new CollisionModule(this); } }
        public TriggerModule trigger { get { return new TriggerModule(this); } }
        public SubEmittersModule subEmitters { get { return new SubEmittersModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule(this); } }

        public bool isPlaying { get { return m_Playing; } }
        /// <summary>
        /// Particles never age or die here, so after Stop with StopEmitting this stays false until
        /// Clear or StopEmittingAndClear empties the list; in Unity it turns true once the last
        /// particle dies.
        /// </summary>
        public bool isStopped { get { return !m_Playing && m_Particles.Count == 0; } }
        public int particleCount { get { return m_Particles.Count; } }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() { Play(true); }
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) p.m_Playing = true; }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear();
            }
        }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) p.m_Particles.Clear(); }
        /// <summary>
        /// Each particle starts at the transform's position with zero velocity, ignoring the shape
        /// module and start speed that Unity applies. Its color is startColor's color field, which
        /// only the single-color constructor sets, so a two-color or gradient start color gives
        /// default transparent-black particles rather than a sampled color.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
                m_Particles.Add(new Particle
                {
                    position = transform.position, startColor = m_StartColor.color, startLifetime = m_StartLifetime,
                    remainingLifetime = m_StartLifetime, startSize = m_StartSize
                });
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++) m_Particles.Add(particles[i]);
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startLifetime, remainingLifetime, startSize;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float simulationSpeed { get { return s.m_SimulationSpeed; } set { s.m_SimulationSpeed = value; } }
            public float startLifetimeMultiplier { get { return s.m_StartLifetime; } set { s.m_StartLifetime = value; } }
            public float startSpeedMultiplier { get { return s.m_StartSpeed; } set { s.m_StartSpeed = value; } }
            public float startSizeMultiplier { get { return s.m_StartSize; } set { s.m_StartSize = value; } }
            public bool loop { get { return s.m_Loop; } set { s.m_Loop = value; } }
            public bool playOnAwake { get { return s.m_PlayOnAwake; } set { s.m_PlayOnAwake = value; } }
            public int maxParticles { get { return s.m_MaxParticles; } set { s.m_MaxParticles = value; } }
            public MinMaxGradient startColor { get { return s.m_StartColor; } set { s.m_StartColor = value; } }
            public ParticleSystemStopAction stopAction { get { return s.m_StopAction; } set { s.m_StopAction = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_EmissionEnabled; } set { s.m_EmissionEnabled = value; } }
            public float rateOverTimeMultiplier { get { return s.m_RateOverTime; } set { s.m_RateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_ShapeEnabled; } set { s.m_ShapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.m_ShapeType; } set { s.m_ShapeType = value; } }
            public Mesh mesh { get { return s.m_ShapeMesh; } set { s.m_ShapeMesh = value; } }
            public MeshRenderer meshRenderer { get { return s.m_ShapeMeshRenderer; } set { s.m_ShapeMeshRenderer = value; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return s.m_ShapeSkinnedMeshRenderer; } set { s.m_ShapeSkinnedMeshRenderer = value; } }
            public SpriteRenderer spriteRenderer { get { return s.m_ShapeSpriteRenderer; } set { s.m_ShapeSpriteRenderer = value; } }
            public Sprite sprite { get { return s.m_ShapeSprite; } set { s.m_ShapeSprite = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_CollisionEnabled; } set { s.m_CollisionEnabled = value; } }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_TriggerEnabled; } set { s.m_TriggerEnabled = value; } }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_SubEmittersEnabled; } set { s.m_SubEmittersEnabled = value; } }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_TrailsEnabled; } set { s.m_TrailsEnabled = value; } }
            public float ratio { get { return s.m_TrailRatio; } set { s.m_TrailRatio = value; } }
            public float lifetimeMultiplier { get { return s.m_TrailLifetime; } set { s.m_TrailLifetime = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public MinMaxGradient color { get { return s.m_LifetimeColor; } set { s.m_LifetimeColor = value; } }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem system) { s = system; }
            public MinMaxGradient color { get { return s.m_SpeedColor; } set { s.m_SpeedColor = value; } }
        }
    }

    /// <summary>
    /// Has no members here, unlike Unity's renderer with its render mode, mesh and material
    /// settings.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer { }
}
