// Stand-in for the Unity engine (UnityEngine): ParticleSystem keeps its module settings; no particles are simulated; not the real engine.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    /// <summary>
    /// This holds only some of Unity's shape types, each with the same number Unity gives it.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool playing;
        private float duration = 5f;
        private bool loop = true;
        private MinMaxCurve startLifetime = 5f;
        private MinMaxCurve startSpeed = 5f;
        private MinMaxCurve startSize = 1f;
        private MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private MinMaxCurve rateOverTime = 10f;
        private Burst[] bursts = new Burst[0];
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float radius = 1f;
        private float arc = 360f;
        private float randomDirectionAmount;
        private bool velocityEnabled;
        private ParticleSystemSimulationSpace velocitySpace;
        private MinMaxCurve velocityX;
        private MinMaxCurve velocityY;
        private MinMaxCurve velocityZ;
        private bool colorEnabled;
        private MinMaxGradient colorOverLifetimeColor = new Color(1f, 1f, 1f, 1f);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.playing = true;
            }
        }

        /// <summary>
        /// stopBehavior is ignored, because there are no particles to clear, while in Unity
        /// StopEmittingAndClear also removes the particles that are still alive.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.playing = false;
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// Only constant minimum and maximum values are kept; unlike Unity's MinMaxCurve, there is
        /// no mode, curve or multiplier, so a curve is never evaluated.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Unlike Unity's MinMaxGradient, this has no mode; a gradient passed in leaves both
        /// colours at their default, and the gradient is stored as given.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = default;
                colorMax = default;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>
        /// Only the time and count are kept, while Unity's Burst also has a cycle count, a repeat
        /// interval and a probability.
        /// </summary>
        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem system) => ps = system;
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem system) => ps = system;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem system) => ps = system;
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
            public float arc { get => ps.arc; set => ps.arc = value; }
            public float randomDirectionAmount { get => ps.randomDirectionAmount; set => ps.randomDirectionAmount = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem system) => ps = system;
            public bool enabled { get => ps.velocityEnabled; set => ps.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocitySpace; set => ps.velocitySpace = value; }
            public MinMaxCurve x { get => ps.velocityX; set => ps.velocityX = value; }
            public MinMaxCurve y { get => ps.velocityY; set => ps.velocityY = value; }
            public MinMaxCurve z { get => ps.velocityZ; set => ps.velocityZ = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem system) => ps = system;
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }
    }
}
