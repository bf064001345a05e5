// Stand-in for Unity's Post-processing Stack v2 (PostProcessVolume, PostProcessProfile, effect settings and parameter overrides — stored values, no image effects) — not the package's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract object Boxed { get; }
        internal abstract void CopyFrom(ParameterOverride other);
    }
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default(T), false) { }
        public ParameterOverride(T value) : this(value, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override object Boxed => value;
        internal override void CopyFrom(ParameterOverride other) { if (other is ParameterOverride<T> o) { value = o.value; overrideState = o.overrideState; } }
        public static implicit operator T(ParameterOverride<T> p) => p.value;
        public override string ToString() => (overrideState ? "" : "(off) ") + value;
    }
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    [Serializable] public sealed class SplineParameter : ParameterOverride<Spline> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    [Serializable]
    public sealed class Spline
    {
        public AnimationCurve curve;
        public float zeroValue, range;
        public Spline(AnimationCurve curve, float zeroValue, bool loop, Vector2 bounds) { this.curve = curve; this.zeroValue = zeroValue; range = bounds.y - bounds.x; }
    }

    public enum Tonemapper { None, Neutral, ACES, Custom }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };
        // Every ParameterOverride field of the effect, in declaration order.
        public IEnumerable<ParameterOverride> parameters =>
            GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => typeof(ParameterOverride).IsAssignableFrom(f.FieldType))
                .Select(f => (ParameterOverride)f.GetValue(this));
        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var p in parameters) if (p != null && !(excludeEnabled && ReferenceEquals(p, enabled))) p.overrideState = state;
        }

        // A separate copy with its own parameter objects (what instantiating the asset gives).
        public PostProcessEffectSettings Copy()
        {
            var c = (PostProcessEffectSettings)CreateInstance(GetType());
            c.name = name; c.active = active;
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (!typeof(ParameterOverride).IsAssignableFrom(f.FieldType)) continue;
                var src = (ParameterOverride)f.GetValue(this);
                if (src == null) continue;
                var dst = (ParameterOverride)Activator.CreateInstance(f.FieldType);
                dst.CopyFrom(src);
                f.SetValue(c, dst);
            }
            return c;
        }
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter toneCurveToeStrength = new FloatParameter(), toneCurveToeLength = new FloatParameter { value = 0.5f },
            toneCurveShoulderStrength = new FloatParameter(), toneCurveShoulderLength = new FloatParameter { value = 0.5f },
            toneCurveShoulderAngle = new FloatParameter(), toneCurveGamma = new FloatParameter { value = 1f };
        public FloatParameter temperature = new FloatParameter(), tint = new FloatParameter();
        public FloatParameter hueShift = new FloatParameter(), saturation = new FloatParameter(), brightness = new FloatParameter(),
            postExposure = new FloatParameter(), contrast = new FloatParameter();
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), threshold = new FloatParameter { value = 1f }, softKnee = new FloatParameter { value = 0.5f },
            clamp = new FloatParameter { value = 65472f }, diffusion = new FloatParameter { value = 7f }, anamorphicRatio = new FloatParameter();
        public ColorParameter color = new ColorParameter { value = new Color(1f, 1f, 1f, 1f) };
    }
    public sealed class Vignette : PostProcessEffectSettings
    {
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        public FloatParameter intensity = new FloatParameter(), smoothness = new FloatParameter { value = 0.2f }, roundness = new FloatParameter { value = 1f };
        public BoolParameter rounded = new BoolParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;

        public T AddSettings<T>() where T : PostProcessEffectSettings => (T)AddSettings(typeof(T));
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("Effect already exists in the stack");
            var effect = (PostProcessEffectSettings)CreateInstance(type);
            effect.name = type.Name;
            effect.hideFlags = HideFlags.HideInInspector | HideFlags.HideInHierarchy;
            effect.enabled.value = true;
            settings.Add(effect);
            isDirty = true;
            return effect;
        }
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            isDirty = true;
            return effect;
        }
        public void RemoveSettings<T>() where T : PostProcessEffectSettings => RemoveSettings(typeof(T));
        public void RemoveSettings(Type type)
        {
            int i = settings.FindIndex(s => s != null && s.GetType() == type);
            if (i < 0) throw new InvalidOperationException("Effect doesn't exist in the profile");
            settings.RemoveAt(i);
            isDirty = true;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings => HasSettings(typeof(T));
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => (T)settings.FirstOrDefault(s => s is T);
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = GetSetting<T>();
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        // Enabled volumes, registered in OnEnable and removed in OnDisable.
        static List<PostProcessVolume> localVolumes = new List<PostProcessVolume>();

        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;
        PostProcessProfile m_Internal;

        // Reading `profile` gives this volume its own copy of the shared profile, as in the package.
        public PostProcessProfile profile
        {
            get
            {
                if (m_Internal == null)
                {
                    m_Internal = ScriptableObject.CreateInstance<PostProcessProfile>();
                    if (sharedProfile != null)
                        foreach (var s in sharedProfile.settings)
                            if (s != null) m_Internal.settings.Add(s.Copy());
                }
                return m_Internal;
            }
            set => m_Internal = value;
        }
        internal PostProcessProfile profileRef => m_Internal ?? sharedProfile;

        void OnEnable() { if (!localVolumes.Contains(this)) localVolumes.Add(this); }
        void OnDisable() => localVolumes.Remove(this);

        // The value a camera at `position` would see for one setting: the enabled volumes in priority order, each blended in by weight.
        public static T Evaluate<T, TS>(Vector3 position, int layerMask, Func<TS, ParameterOverride<T>> pick, T baseValue, Func<T, T, float, T> lerp) where TS : PostProcessEffectSettings
        {
            T v = baseValue;
            foreach (var vol in localVolumes.Where(x => x && x.isActiveAndEnabled && (layerMask & (1 << x.gameObject.layer)) != 0).OrderBy(x => x.priority))
            {
                var prof = vol.profileRef;
                if (prof == null || !prof.TryGetSettings<TS>(out var s) || !s.active || !s.enabled.value) continue;
                var p = pick(s);
                if (p == null || !p.overrideState) continue;
                float w = Mathf.Clamp01(vol.weight);
                if (!vol.isGlobal)
                {
                    // Local volumes are measured from the volume's position (no collider shapes here).
                    float d = (vol.transform.position - position).magnitude;
                    if (d > vol.blendDistance) continue;
                    if (vol.blendDistance > 0f) w *= 1f - d / vol.blendDistance;
                }
                v = lerp(v, p.value, w);
            }
            return v;
        }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
    }
}
