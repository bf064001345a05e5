// Stand-in for UnityEngine's ParticleSystem (a plain holder of its modules' settings plus play/stop/emit state; no simulation) — not the engine's code.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemEmitterVelocityMode { Transform, Rigidbody, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; constantMax = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : curveMultiplier;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return (a + (b - a) * lerpFactor) * curveMultiplier;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : colorMax;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : colorMin, b = gradientMax != null ? gradientMax.Evaluate(time) : colorMax;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, count.constantMax); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(count.constantMin, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float time, float count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount)) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        // Module data lives in the system; the module structs are views onto it, as in Unity.
        internal sealed class MainData
        {
            public float duration = 5f, startDelay, simulationSpeed = 1f, gravityModifierMultiplier = 1f, startSizeMultiplier = 1f, startLifetimeMultiplier = 1f, startSpeedMultiplier = 1f;
            public bool loop = true, prewarm, playOnAwake = true, startSize3D, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f, startDelayCurve = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
            public float flipRotation;
            public MainData Clone() => (MainData)MemberwiseClone();
        }
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public EmissionData Clone() { var c = (EmissionData)MemberwiseClone(); c.bursts = (Burst[])bursts.Clone(); return c; }
        }
        internal sealed class ShapeData
        {
            public bool enabled = true, alignToDirection;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f, donutRadius = 0.2f, randomDirectionAmount, sphericalDirectionAmount, randomPositionAmount, normalOffset;
            public Vector3 position, rotation, scale = new Vector3(1f, 1f, 1f), boxThickness;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public Sprite sprite;
            public Texture2D texture;
            public ShapeData Clone() => (ShapeData)MemberwiseClone();
        }
        internal sealed class CurveModuleData
        {
            public bool enabled, separateAxes;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, speedModifier = 1f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, size = 1f;
            public float xMultiplier = 1f, yMultiplier = 1f, zMultiplier = 1f, sizeMultiplier = 1f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxGradient color = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public CurveModuleData Clone() => (CurveModuleData)MemberwiseClone();
        }

        MainData _main = new MainData();
        EmissionData _emission = new EmissionData();
        ShapeData _shape = new ShapeData();
        CurveModuleData _vel = new CurveModuleData(), _limit = new CurveModuleData(), _rot = new CurveModuleData(), _col = new CurveModuleData(), _size = new CurveModuleData(), _force = new CurveModuleData(), _noise = new CurveModuleData();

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
                _vel = _vel.Clone(); _limit = _limit.Clone(); _rot = _rot.Clone(); _col = _col.Clone(); _size = _size.Clone(); _force = _force.Clone(); _noise = _noise.Clone();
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
        public NoiseModule noise { get { Own(); return new NoiseModule(_noise); } }

        public struct MainModule
        {
            readonly MainData d;
            internal MainModule(MainData d) { this.d = d; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startDelay { get => d.startDelayCurve; set => d.startDelayCurve = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public float startLifetimeMultiplier { get => d.startLifetimeMultiplier; set => d.startLifetimeMultiplier = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeedMultiplier; set => d.startSpeedMultiplier = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public float startSizeMultiplier { get => d.startSizeMultiplier; set => d.startSizeMultiplier = value; }
            public MinMaxCurve startSizeX { get => d.startSizeX; set => d.startSizeX = value; }
            public MinMaxCurve startSizeY { get => d.startSizeY; set => d.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => d.startSizeZ; set => d.startSizeZ = value; }
            public bool startRotation3D { get => d.startRotation3D; set => d.startRotation3D = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve startRotationX { get => d.startRotationX; set => d.startRotationX = value; }
            public MinMaxCurve startRotationY { get => d.startRotationY; set => d.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => d.startRotationZ; set => d.startRotationZ = value; }
            public float flipRotation { get => d.flipRotation; set => d.flipRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public float gravityModifierMultiplier { get => d.gravityModifierMultiplier; set => d.gravityModifierMultiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => d.emitterVelocityMode; set => d.emitterVelocityMode = value; }
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => d.cullingMode; set => d.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionData d;
            internal EmissionModule(EmissionData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            public void SetBursts(Burst[] bursts, int size) { d.bursts = new Burst[size]; Array.Copy(bursts, d.bursts, Math.Min(size, bursts.Length)); }
        }

        public struct ShapeModule
        {
            readonly ShapeData d;
            internal ShapeModule(ShapeData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float arc { get => d.arc; set => d.arc = value; }
            public float length { get => d.length; set => d.length = value; }
            public float donutRadius { get => d.donutRadius; set => d.donutRadius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public Vector3 boxThickness { get => d.boxThickness; set => d.boxThickness = value; }
            public bool alignToDirection { get => d.alignToDirection; set => d.alignToDirection = value; }
            public float randomDirectionAmount { get => d.randomDirectionAmount; set => d.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => d.sphericalDirectionAmount; set => d.sphericalDirectionAmount = value; }
            public float randomPositionAmount { get => d.randomPositionAmount; set => d.randomPositionAmount = value; }
            public float normalOffset { get => d.normalOffset; set => d.normalOffset = value; }
            public Mesh mesh { get => d.mesh; set => d.mesh = value; }
            public MeshRenderer meshRenderer { get => d.meshRenderer; set => d.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => d.skinnedMeshRenderer; set => d.skinnedMeshRenderer = value; }
            public Sprite sprite { get => d.sprite; set => d.sprite = value; }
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
            public float xMultiplier { get => d.xMultiplier; set => d.xMultiplier = value; }
            public float yMultiplier { get => d.yMultiplier; set => d.yMultiplier = value; }
            public float zMultiplier { get => d.zMultiplier; set => d.zMultiplier = value; }
            public MinMaxCurve orbitalX { get => d.orbitalX; set => d.orbitalX = value; }
            public MinMaxCurve orbitalY { get => d.orbitalY; set => d.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => d.orbitalZ; set => d.orbitalZ = value; }
            public MinMaxCurve radial { get => d.radial; set => d.radial = value; }
            public MinMaxCurve speedModifier { get => d.speedModifier; set => d.speedModifier = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal LimitVelocityOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve limit { get => d.size; set => d.size = value; }
            public MinMaxCurve drag { get => d.x; set => d.x = value; }
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal RotationOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public float zMultiplier { get => d.zMultiplier; set => d.zMultiplier = value; }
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
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
            public float sizeMultiplier { get => d.sizeMultiplier; set => d.sizeMultiplier = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly CurveModuleData d;
            internal ForceOverLifetimeModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct NoiseModule
        {
            readonly CurveModuleData d;
            internal NoiseModule(CurveModuleData d) { this.d = d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.size; set => d.size = value; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        // Play state and an emitted-particle counter (particles are counted, not simulated).
        bool _playing, _paused, _emitting;
        int _count;
        public bool isPlaying => _playing;
        public int TotalEmitted { get; private set; }
        public float time { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playing = true; _paused = false; _emitting = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            if (_playing) { _paused = true; _playing = false; }
            if (withChildren) foreach (var c in Children()) c.Pause(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false; _paused = false; _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _count = 0; time = 0f; }
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            _count = 0;
            if (withChildren) foreach (var c in Children()) c.Clear(false);
        }
        public void Emit(int count)
        {
            if (count <= 0) return;
            Own();
            _count = Math.Min(_main.maxParticles, _count + count);
            TotalEmitted += count;
        }
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren, bool restart = true, bool fixedTimeStep = true) { time = restart ? t : time + t; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => _playing || _count > 0;

        System.Collections.Generic.IEnumerable<ParticleSystem> Children()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                if (!ReferenceEquals(ps, this)) yield return ps;
        }
    }
}
