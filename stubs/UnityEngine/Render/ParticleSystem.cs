// Stand-in for the engine (UnityEngine): ParticleSystem, its modules and ParticleSystemRenderer. The
// system holds its settings and a list of particles: Play/Emit/bursts/rate add particles, and each
// time the system is looked at it catches up with the game clock, so particles move, age and die as
// frames step. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---- value types ----
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            internal AnimationCurve curveMin, curveMax;
            internal float curveMultiplier;

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public float Evaluate(float time) { return Evaluate(time, 1f); }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            internal Color colorMin, colorMax;
            internal Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get { return colorMax; } set { colorMax = value; } }

            public Color Evaluate(float time) { return Evaluate(time, 1f); }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(lerpFactor) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        // A number of particles let out at once, `time` seconds into each cycle of the system.
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, short count) : this(time, (MinMaxCurve)count) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startLifetime;
            public float remainingLifetime;
            public float startSize;
            public Color32 startColor;
            public float rotation;
            public float angularVelocity;
            public uint randomSeed;

            // The fraction of its life the particle has lived, 0 to 1.
            internal float Age01 { get { return startLifetime > 0f ? Mathf.Clamp01(1f - remainingLifetime / startLifetime) : 1f; } }
            internal float Lerp { get { return (randomSeed % 1000) / 1000f; } }
        }

        // ---- modules: structs whose setters write through to the owning system ----
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            /// <summary>
            /// Settable at any time here; Unity refuses to change duration while the system is
            /// still playing and logs an error instead.
            /// </summary>
            public float duration { get { return s.m_Duration; } set { s.m_Duration = Mathf.Max(0.05f, value); } }
            public bool loop { get { return s.m_Loop; } set { s.m_Loop = value; } }
            public MinMaxCurve startLifetime { get { return s.m_StartLifetime; } set { s.m_StartLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.m_StartSpeed; } set { s.m_StartSpeed = value; } }
            public MinMaxCurve startSize { get { return s.m_StartSize; } set { s.m_StartSize = value; } }
            public MinMaxCurve startRotation { get { return s.m_StartRotation; } set { s.m_StartRotation = value; } }
            public MinMaxGradient startColor { get { return s.m_StartColor; } set { s.m_StartColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.m_GravityModifier; } set { s.m_GravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.m_SimulationSpace; } set { s.m_SimulationSpace = value; } }
            public float simulationSpeed { get { return s.m_SimulationSpeed; } set { s.m_SimulationSpeed = value; } }
            /// <summary>
            /// Stored only: spawn positions and velocities here never take the transform's scale,
            /// which Unity applies according to this mode.
            /// </summary>
            public ParticleSystemScalingMode scalingMode { get { return s.m_ScalingMode; } set { s.m_ScalingMode = value; } }
            /// <summary>
            /// Stored only: every system here starts playing on creation, while in Unity a system
            /// with playOnAwake off stays stopped until Play is called.
            /// </summary>
            public bool playOnAwake { get { return s.m_PlayOnAwake; } set { s.m_PlayOnAwake = value; } }
            public int maxParticles { get { return s.m_MaxParticles; } set { s.m_MaxParticles = Math.Max(0, value); } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_EmissionEnabled; } set { s.m_EmissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.m_RateOverTime; } set { s.m_RateOverTime = value; } }
            /// <summary>
            /// Stored only: moving the transform never emits particles here, unlike Unity, where
            /// this rate emits per unit of distance travelled.
            /// </summary>
            public MinMaxCurve rateOverDistance { get { return s.m_RateOverDistance; } set { s.m_RateOverDistance = value; } }

            public void SetBursts(Burst[] bursts) { SetBursts(bursts, bursts != null ? bursts.Length : 0); }

            public void SetBursts(Burst[] bursts, int size)
            {
                s.m_Bursts = new Burst[size];
                if (bursts != null) Array.Copy(bursts, s.m_Bursts, Math.Min(size, bursts.Length));
                s.m_BurstsFired = new bool[size];
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_ShapeEnabled; } set { s.m_ShapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.m_ShapeType; } set { s.m_ShapeType = value; } }
            public float radius { get { return s.m_ShapeRadius; } set { s.m_ShapeRadius = value; } }
            public float radiusThickness { get { return s.m_ShapeRadiusThickness; } set { s.m_ShapeRadiusThickness = Mathf.Clamp01(value); } }
            public float angle { get { return s.m_ShapeAngle; } set { s.m_ShapeAngle = Mathf.Clamp(value, 0f, 90f); } }
            public Vector3 position { get { return s.m_ShapePosition; } set { s.m_ShapePosition = value; } }
            public Vector3 rotation { get { return s.m_ShapeRotation; } set { s.m_ShapeRotation = value; } }
            public Vector3 scale { get { return s.m_ShapeScale; } set { s.m_ShapeScale = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_ColorOverLifetimeEnabled; } set { s.m_ColorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return s.m_ColorOverLifetime; } set { s.m_ColorOverLifetime = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_SizeOverLifetimeEnabled; } set { s.m_SizeOverLifetimeEnabled = value; } }
            public MinMaxCurve size { get { return s.m_SizeOverLifetime; } set { s.m_SizeOverLifetime = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_VelocityEnabled; } set { s.m_VelocityEnabled = value; } }
            /// <summary>
            /// Ignored by Step, which adds x, y and z in the particles' own simulation space; Unity
            /// applies them in the space chosen here.
            /// </summary>
            public ParticleSystemSimulationSpace space { get { return s.m_VelocitySpace; } set { s.m_VelocitySpace = value; } }
            public MinMaxCurve x { get { return s.m_VelocityX; } set { s.m_VelocityX = value; } }
            public MinMaxCurve y { get { return s.m_VelocityY; } set { s.m_VelocityY = value; } }
            public MinMaxCurve z { get { return s.m_VelocityZ; } set { s.m_VelocityZ = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_LimitEnabled; } set { s.m_LimitEnabled = value; } }
            public MinMaxCurve limit { get { return s.m_Limit; } set { s.m_Limit = value; } }
            public float dampen { get { return s.m_Dampen; } set { s.m_Dampen = Mathf.Clamp01(value); } }
        }

        /// <summary>
        /// Settings only: Step never reads them, so particles get no turbulence here, while Unity's
        /// noise module moves them.
        /// </summary>
        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }

            public bool enabled { get { return s.m_NoiseEnabled; } set { s.m_NoiseEnabled = value; } }
            public MinMaxCurve strength { get { return s.m_NoiseStrength; } set { s.m_NoiseStrength = value; } }
            public float frequency { get { return s.m_NoiseFrequency; } set { s.m_NoiseFrequency = value; } }
            public MinMaxCurve scrollSpeed { get { return s.m_NoiseScroll; } set { s.m_NoiseScroll = value; } }
        }

        // ---- settings (plain fields, so Object.Instantiate copies them) ----
        float m_Duration = 5f;
        bool m_Loop = true, m_PlayOnAwake = true;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_GravityModifier = 0f;
        MinMaxGradient m_StartColor = Color.white;
        ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        float m_SimulationSpeed = 1f;
        ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        int m_MaxParticles = 1000;

        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance = 0f;
        Burst[] m_Bursts = new Burst[0];
        bool[] m_BurstsFired = new bool[0];

        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_ShapeRadius = 1f, m_ShapeRadiusThickness = 1f, m_ShapeAngle = 25f;
        Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;

        bool m_ColorOverLifetimeEnabled;
        MinMaxGradient m_ColorOverLifetime = Color.white;
        bool m_SizeOverLifetimeEnabled;
        MinMaxCurve m_SizeOverLifetime = 1f;
        bool m_VelocityEnabled;
        ParticleSystemSimulationSpace m_VelocitySpace = ParticleSystemSimulationSpace.Local;
        MinMaxCurve m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f;
        bool m_LimitEnabled;
        MinMaxCurve m_Limit = 1f;
        float m_Dampen;
        bool m_NoiseEnabled;
        MinMaxCurve m_NoiseStrength = 1f, m_NoiseScroll = 0f;
        float m_NoiseFrequency = 0.5f;

        // ---- state ----
        List<Particle> m_Particles = new List<Particle>();
        bool m_Playing = true, m_Paused, m_Emitting = true;
        float m_Time, m_EmitCarry, m_LastClock = Time.time;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
        public NoiseModule noise { get { return new NoiseModule(this); } }

        // Playing from creation (as with playOnAwake) until stopped, or until a system that does not loop has
        // run its duration and its last particle has died. Particles already out keep moving either way.
        public bool isPlaying { get { CatchUp(); return m_Playing && !m_Paused; } }
        public bool isPaused { get { return m_Paused; } }
        public int particleCount { get { CatchUp(); return m_Particles.Count; } }

        // ---- control ----
        List<ParticleSystem> Family(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren && gameObject != null) list.AddRange(gameObject.GetComponentsInChildren<ParticleSystem>(true));
            else list.Add(this);
            return list;
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.CatchUp();
                if (!ps.m_Playing || !ps.m_Emitting) ps.Restart();
                ps.m_Playing = true;
                ps.m_Emitting = true;
                ps.m_Paused = false;
            }
        }

        void Restart()
        {
            m_Time = 0f;
            m_EmitCarry = 0f;
            m_BurstsFired = new bool[m_Bursts.Length];
        }

        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.CatchUp();
                ps.m_Emitting = false;
                ps.m_Paused = false;
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Particles.Clear();
            }
        }

        public void Pause() { Pause(true); }

        public void Pause(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.CatchUp();
                ps.m_Paused = true;
            }
        }

        public void Clear() { Clear(true); }

        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.CatchUp();
                ps.m_Particles.Clear();
            }
        }

        // Emitting by hand works whether or not the system is playing.
        public void Emit(int count)
        {
            CatchUp();
            for (int i = 0; i < count; i++) Spawn();
        }

        public int GetParticles(Particle[] particles) { return GetParticles(particles, particles.Length); }

        public int GetParticles(Particle[] particles, int size)
        {
            CatchUp();
            int n = Math.Min(Math.Min(size, particles.Length), m_Particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[i];
            return n;
        }

        public void SetParticles(Particle[] particles) { SetParticles(particles, particles.Length); }

        // Replaces the live particles with the given ones; those with no life left are dropped.
        public void SetParticles(Particle[] particles, int size)
        {
            CatchUp();
            m_Particles.Clear();
            int n = Math.Min(size, particles.Length);
            for (int i = 0; i < n && m_Particles.Count < m_MaxParticles; i++)
                if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }

        // ---- simulation ----
        // Brings the system up to the game clock: the time since it was last looked at is simulated now.
        void CatchUp()
        {
            float clock = Time.time;
            if (clock < m_LastClock) { m_LastClock = clock; return; }   // the clock was reset
            float dt = clock - m_LastClock;
            m_LastClock = clock;
            if (dt <= 0f || m_Paused || m_Destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            dt *= m_SimulationSpeed;
            // in steps no longer than a frame, so that bursts and deaths fall in order
            while (dt > 0f)
            {
                float step = Math.Min(dt, 1f / 30f);
                Step(step);
                dt -= step;
            }
        }

        void Step(float dt)
        {
            Vector3 gravity = Physics.gravity;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                float age = p.Age01, lerp = p.Lerp;
                p.velocity += gravity * (m_GravityModifier.Evaluate(age, lerp) * dt);
                if (m_LimitEnabled)
                {
                    float limit = m_Limit.Evaluate(age, lerp), speed = p.velocity.magnitude;
                    if (speed > limit && speed > 0f) p.velocity *= Mathf.Lerp(1f, limit / speed, m_Dampen);
                }
                Vector3 extra = Vector3.zero;
                if (m_VelocityEnabled)
                    extra = new Vector3(m_VelocityX.Evaluate(age, lerp), m_VelocityY.Evaluate(age, lerp), m_VelocityZ.Evaluate(age, lerp));
                p.position += (p.velocity + extra) * dt;
                p.rotation += p.angularVelocity * dt;
                m_Particles[i] = p;
            }

            if (!m_Playing) return;
            if (m_Emitting)
            {
                float before = m_Time;
                m_Time += dt;
                if (m_EmissionEnabled)
                {
                    float norm = m_Duration > 0f ? Mathf.Clamp01(before / m_Duration) : 0f;
                    m_EmitCarry += m_RateOverTime.Evaluate(norm, Random.value) * dt;
                    int whole = (int)m_EmitCarry;
                    m_EmitCarry -= whole;
                    for (int i = 0; i < whole; i++) Spawn();
                    FireBursts(m_Time);
                }
                if (m_Time >= m_Duration)
                {
                    if (m_Loop) { m_Time -= m_Duration; m_BurstsFired = new bool[m_Bursts.Length]; }
                    else m_Emitting = false;
                }
            }
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        void FireBursts(float now)
        {
            if (m_BurstsFired.Length != m_Bursts.Length) m_BurstsFired = new bool[m_Bursts.Length];
            for (int b = 0; b < m_Bursts.Length; b++)
            {
                if (m_BurstsFired[b] || now < m_Bursts[b].time) continue;
                m_BurstsFired[b] = true;
                int count = Mathf.RoundToInt(m_Bursts[b].count.Evaluate(0f, Random.value));
                for (int i = 0; i < count; i++) Spawn();
            }
        }

        void Spawn()
        {
            if (m_Particles.Count >= m_MaxParticles) return;
            float norm = m_Duration > 0f ? Mathf.Clamp01(m_Time / m_Duration) : 0f;
            var p = new Particle { randomSeed = (uint)Random.Range(0, int.MaxValue) };
            Vector3 pos, dir;
            ShapePoint(out pos, out dir);
            p.velocity = dir * m_StartSpeed.Evaluate(norm, Random.value);
            p.startLifetime = p.remainingLifetime = m_StartLifetime.Evaluate(norm, Random.value);
            p.startSize = m_StartSize.Evaluate(norm, Random.value);
            p.rotation = m_StartRotation.Evaluate(norm, Random.value) * Mathf.Rad2Deg;
            p.startColor = m_StartColor.Evaluate(norm, Random.value);
            if (m_SimulationSpace == ParticleSystemSimulationSpace.World && transform != null)
            {
                pos = transform.TransformPoint(pos);
                p.velocity = transform.TransformDirection(p.velocity);
            }
            p.position = pos;
            if (p.remainingLifetime > 0f) m_Particles.Add(p);
        }

        // A start point and direction in the system's own space, from the shape module.
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero;
            dir = Vector3.forward;
            if (!m_ShapeEnabled) return;
            float r = m_ShapeRadius * Mathf.Lerp(1f, Random.value, m_ShapeRadiusThickness);
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = Random.onUnitSphere;
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    pos = dir * r;
                    break;
                case ParticleSystemShapeType.Box:
                // BoxShell and BoxEdge fall through to a point inside the box volume here; Unity
                // emits from the box's surface or its edges.
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                    pos = new Vector3((Random.value - 0.5f) * m_ShapeScale.x, (Random.value - 0.5f) * m_ShapeScale.y, (Random.value - 0.5f) * m_ShapeScale.z);
                    break;
                case ParticleSystemShapeType.Circle:
                // Donut is treated as a flat ring of radius r here, while Unity's donut emits from
                // a torus whose tube thickness is donutRadius.
                case ParticleSystemShapeType.Donut:
                {
                    float a = Random.value * 2f * Mathf.PI;
                    dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    pos = dir * r;
                    break;
                }
                case ParticleSystemShapeType.Cone:
                // ConeVolume starts particles on the base ring just as Cone does, while Unity
                // spreads them through the cone's volume along its length.
                case ParticleSystemShapeType.ConeVolume:
                {
                    float a = Random.value * 2f * Mathf.PI;
                    var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    float f = r / Mathf.Max(0.0001f, m_ShapeRadius);
                    pos = ring * r;
                    dir = (Vector3.forward + ring * (Mathf.Tan(m_ShapeAngle * Mathf.Deg2Rad) * f)).normalized;
                    break;
                }
                // Mesh, renderer, sprite, rectangle and edge shapes all land here: particles start
                // at the shape's origin with a random direction, where Unity would use that
                // shape's geometry.
                default:
                    dir = Random.onUnitSphere;
                    break;
            }
            var rot = Quaternion.Euler(m_ShapeRotation);
            pos = rot * pos + m_ShapePosition;
            dir = rot * dir;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;

        internal override Bounds WorldBounds()
        {
            var ps = GetComponent<ParticleSystem>();
            var b = new Bounds(transform.position, Vector3.zero);
            if (ps == null) return b;
            var arr = new ParticleSystem.Particle[ps.particleCount];
            int n = ps.GetParticles(arr);
            bool world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < n; i++)
            {
                var at = world ? arr[i].position : transform.TransformPoint(arr[i].position);
                b.Encapsulate(new Bounds(at, Vector3.one * arr[i].startSize));
            }
            return b;
        }
    }
}
