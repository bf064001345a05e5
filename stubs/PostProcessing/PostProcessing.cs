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
    }
    /// <summary>
    /// Unlike Post-processing Stack v2, parameters here hold only a value and overrideState, with
    /// no interpolation between blending volumes.
    /// </summary>
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default(T), false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => (overrideState ? "" : "(off) ") + value;
    }
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    public enum Tonemapper { None, Neutral, ACES, Custom }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter temperature = new FloatParameter(), tint = new FloatParameter();
        public FloatParameter saturation = new FloatParameter(), postExposure = new FloatParameter(), contrast = new FloatParameter();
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
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => (T)settings.FirstOrDefault(s => s is T);
    }

    /// <summary>
    /// Here enabled volumes only go into a private list that nothing reads; the package registers
    /// them with its PostProcessManager, which blends their profiles by weight, priority and
    /// blendDistance.
    /// </summary>
    public sealed class PostProcessVolume : MonoBehaviour
    {
        // Enabled volumes, registered in OnEnable and removed in OnDisable.
        static List<PostProcessVolume> localVolumes = new List<PostProcessVolume>();

        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;

        void OnEnable() { if (!localVolumes.Contains(this)) localVolumes.Add(this); }
        void OnDisable() => localVolumes.Remove(this);
    }
}
