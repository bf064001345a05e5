// Stand-in for UnityEngine's ParticleSystem (a plain holder of its modules' settings plus play/stop/emit state; no simulation) — not the engine's code.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Module data lives in the system; the module structs are views onto it, as in Unity.
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public MainData Clone() => (MainData)MemberwiseClone();
        }
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public EmissionData Clone() { var c = (EmissionData)MemberwiseClone(); return c; }
        }
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 position, scale = new Vector3(1f, 1f, 1f);
            public Texture2D texture;
            public ShapeData Clone() => (ShapeData)MemberwiseClone();
        }
        internal sealed class CurveModuleData
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, size = 1f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxGradient color = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public CurveModuleData Clone() => (CurveModuleData)MemberwiseClone();
        }

        MainData _main = new MainData();
        EmissionData _emission = new EmissionData();
        ShapeData _shape = new ShapeData();
        CurveModuleData _vel = new CurveModuleData(), _rot = new CurveModuleData(), _col = new CurveModuleData(), _size = new CurveModuleData();

        // A copied (instantiated) system gets its own module data the first time it is used.
        sealed class OwnerTag { public readonly ParticleSystem ps; public OwnerTag(ParticleSystem ps) { this.ps = ps; } }
        OwnerTag _owner;
        public ParticleSystem() { _owner = new OwnerTag(this); }
        void Own()
        {
            if (_owner != null && ReferenceEquals(_owner.ps, this)) return;
            if (_owner != null)
            {
                _main = _main.Clone(); _emission = _emission.Clone(); _shape = _shape.Clone();
                _vel = _vel.Clone(); _rot = _rot.Clone(); _col = _col.Clone(); _size = _size.Clone();
            }
            _owner = new OwnerTag(this);
        }

        public MainModule main { get { Own(); return new MainModule(_main); } }
        public EmissionModule emission { get { Own(); return new EmissionModule(_emission); } }
        public ShapeModule shape { get { Own(); return new ShapeModule(_shape); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { Own(); return new VelocityOverLifetimeModule(_vel); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { Own(); return new RotationOverLifetimeModule(_rot); } }
        public ColorOverLifetimeModule colorOverLifetime { get { Own(); return new ColorOverLifetimeModule(_col); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Own(); return new SizeOverLifetimeModule(_size); } }

        public struct MainModule
        {
            readonly MainData d;
            internal MainModule(MainData d) { this.d = d; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionData d;
            internal EmissionModule(EmissionData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ShapeData d;
            internal ShapeModule(ShapeData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public Texture2D texture { get => d.texture; set => d.texture = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal VelocityOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal RotationOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal ColorOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal SizeOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        // Play state and an emitted-particle counter (particles are counted, not simulated).
        bool _playing, _paused, _emitting;
        int _count;
        public bool isPlaying => _playing;
        /// <summary>
        /// Not a Unity member. It counts every requested particle, including those that Emit drops
        /// at the maxParticles cap.
        /// </summary>
        public int TotalEmitted { get; private set; }
        /// <summary>
        /// Never advances by itself, since nothing is simulated; in Unity it moves forward during
        /// playback.
        /// </summary>
        public float time { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playing = true; _paused = false; _emitting = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false; _paused = false; _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _count = 0; time = 0f; }
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Emit(int count)
        {
            if (count <= 0) return;
            Own();
            _count = Math.Min(_main.maxParticles, _count + count);
            TotalEmitted += count;
        }

        System.Collections.Generic.IEnumerable<ParticleSystem> Children()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                if (!ReferenceEquals(ps, this)) yield return ps;
        }
    }
}
