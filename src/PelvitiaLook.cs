/*
 * Sets the custom stage's look from a set of static tunables. It builds a global post-process
 * volume with ramp fog and colour grading, sets the sun and flat ambient light, tints materials,
 * reshapes a toon shadow ramp, and bakes the sky plates into a cubemap skybox. The Apply methods
 * reread the public fields each time they run, so a changed value takes effect on the next
 * ApplyAll or matching Apply call. Preload must finish loading the base skybox material before
 * BuildSkybox, which otherwise skips. The volume is created and destroyed per stage, while the
 * baked cubemap and skybox material are kept and reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace DorroRa {
    public static class PelvitiaLook {
        public static PostProcessProfile Profile;
        public static GameObject Volume;
        public static Material SkyboxMat;
        public static Cubemap SkyCube; // baked once, reused while face size and capture height are unchanged
        private static Material skyBase;   // matSkyboxFoggy, preloaded at boot
        public static void Preload() {
            var h = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/Skyboxes/matSkyboxFoggy.mat");
            h.Completed += op => {
                skyBase = op.Result;
                PelvitiaPlugin.Log($"PRELOAD skybox base={(skyBase ? skyBase.name + "/" + skyBase.shader.name : "null")}");
            };
        }
        private static FieldInfo fLocal;     // PostProcessVolume.localVolumes
        /// <summary>
        /// Face size and capture height of the cached bake, compared in BuildSkybox to decide
        /// whether it can be reused.
        /// </summary>
        private static int skyCubeFace;      // cubemap resolution
        private static float skyCubeY;
        public static bool PostProcessOn = true;
        public static bool SkyboxOn = true;
        public static bool TwoSided = true;
        public static float Albedo = 0.72f;
        public static float AlbedoCards = 0.68f;
        public static Color SurfaceHue = Color.white; // runtime-only floor/platform tint
        public static float ShadowBoost = 1.2f;       // brightens dark toon-ramp shadows

        public static float SunIntensity = 1f, Ambient = 0.84f;
        public static Color SunColor = new Color(1f, 0.94f, 0.84f);
        public static Color AmbientTint = new Color(1f, 0.97f, 0.93f);
        public static float FogIntensity = 0.55f, FogPower = 0.9f, FogZero = 0f, FogOne = 0.32f,
            FogHeightStart = 0f, FogHeightEnd = 100f, FogHeightIntensity = 0f, FogSkybox = 0.25f;
        public static Color FogStart = new Color(0.56f, 0.68f, 0.78f, 0f);
        public static Color FogMid = new Color(0.52f, 0.64f, 0.75f, 0.2f);
        public static Color FogEnd = new Color(0.56f, 0.68f, 0.8f, 0.6f);
        public static bool GradeOn = true;
        public static float Saturation = 16f, Contrast = 6f, PostExposure = 0f, Temperature = 6f, Tint = 16f;
        public static Color SkyTint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public static float SkyExposure = 1f;
        public static float SkyCaptureY = 40f;
        public static int SkyFace = 1024;       // cubemap resolution, baked once at entry
        public static float PPPriority = 1f;

        // ---------- post-process volume: sky fog + colour grade ----------
        public static void CreateVolume(GameObject root) {
            // Returns early if a volume already exists, keeping its current profile. A new profile
            // is built only when a volume is created.
            if (Volume) return;
            Profile = BuildProfile();
            // Create inactive, configure, then activate, so OnEnable sees the final layer
            // and profile.
            var go = new GameObject("PelvitiaPP");
            go.SetActive(false);
            go.layer = LayerIndex.postProcess.intVal;
            go.transform.SetParent(root.transform, false);
            var v = go.AddComponent<PostProcessVolume>();
            v.isGlobal = true;
            v.priority = PPPriority;
            v.weight = 1f;
            v.blendDistance = 0f;
            v.sharedProfile = Profile;
            go.SetActive(true);          // OnEnable registers it in localVolumes
            Volume = go;
            PelvitiaPlugin.Log($"PP volume created (inactive-then-active) layer={go.layer} priority={PPPriority} settings={Profile.settings.Count} localVolumes={LocalCount()}");
        }
        public static void DestroyVolume() {
            if (Volume) { UnityEngine.Object.Destroy(Volume); PelvitiaPlugin.Log("PP volume removed (stage exit)"); }
            Volume = null;
            // The next stage entry builds a new profile, so this one and its effect settings go.
            if (Profile) { foreach (var s in Profile.settings) UnityEngine.Object.Destroy(s); UnityEngine.Object.Destroy(Profile); }
            // Clears entries in the static volume list whose volumes are null or destroyed.
            PurgeLocalVolumes("exit");
        }
        // PostProcessVolume.localVolumes is a static list; destroyed entries are purged from
        // it by reflection.
        private static IList Local() {
            // The field is cached after it is first found. Until then the lookup is retried on
            // every call, and Local returns null if the field is missing.
            if (fLocal == null) fLocal = typeof(PostProcessVolume).GetField("localVolumes",
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            return fLocal?.GetValue(null) as IList;
        }
        /// <summary>
        /// -1 means the list could not be reached, which keeps that case apart from an empty list's
        /// 0.
        /// </summary>
        private static int LocalCount() { var l = Local(); return l == null ? -1 : l.Count; }
        public static void PurgeLocalVolumes(string why) {
            try {
                var l = Local(); if (l == null) return;
                int n = 0;
                // Walks from the end so RemoveAt never shifts an entry that has not been checked
                // yet.
                for (int i = l.Count - 1; i >= 0; i--)
                    if (!(l[i] as UnityEngine.Object)) { l.RemoveAt(i); n++; }
                if (n > 0) PelvitiaPlugin.Log($"PP purged {n} destroyed volume(s) from PostProcessVolume.localVolumes ({why})");
            } catch (Exception e) { PelvitiaPlugin.Log($"PP purge failed {e.Message}"); }
        }
        /// <summary>
        /// Reuses the profile's existing setting of type T. Repeated ApplyProfile calls on one
        /// profile therefore update it in place instead of adding a second copy.
        /// </summary>
        private static T Add<T>(PostProcessProfile p) where T : PostProcessEffectSettings {
            var s = p.GetSetting<T>();
            if (s == null) s = p.AddSettings<T>();
            s.active = true; s.enabled.Override(true); return s;
        }
        private static PostProcessProfile BuildProfile() {
            var p = ScriptableObject.CreateInstance<PostProcessProfile>(); p.name = "pelvitiaPP"; ApplyProfile(p); return p;
        }
        public static void ApplyProfile(PostProcessProfile p = null) {
            // With no argument, the current Profile is updated. If that is null, nothing happens.
            p = p ?? Profile; if (!p) return;
            var fog = Add<RampFog>(p);
            fog.fogIntensity.Override(FogIntensity); fog.fogPower.Override(FogPower);
            fog.fogZero.Override(FogZero); fog.fogOne.Override(FogOne);
            fog.fogHeightStart.Override(FogHeightStart); fog.fogHeightEnd.Override(FogHeightEnd);
            fog.fogHeightIntensity.Override(FogHeightIntensity);
            fog.fogColorStart.Override(FogStart); fog.fogColorMid.Override(FogMid); fog.fogColorEnd.Override(FogEnd);
            fog.skyboxStrength.Override(FogSkybox);
            var cg = Add<ColorGrading>(p);
            cg.enabled.Override(GradeOn);   // the toggle turns the COLOUR GRADE on/off
            cg.gradingMode.Override(GradingMode.HighDefinitionRange);
            cg.tonemapper.Override(Tonemapper.None);
            cg.saturation.Override(Saturation); cg.contrast.Override(Contrast);
            cg.postExposure.Override(PostExposure); cg.temperature.Override(Temperature); cg.tint.Override(Tint);
            // This also runs on the first build from BuildProfile, before any volume holds the
            // profile.
            p.isDirty = true;
            NotifyPP();
        }
        /// Fires PostProcessVolume's static change events, where present, so the profile
        /// change is picked up.
        public static void NotifyPP() {
            try {
                // Each event is looked up by name. A missing field or unassigned delegate yields
                // null and is skipped, and any exception thrown by a handler is caught and logged.
                foreach (var ev in new[] { "OnVolumeSettingsChanged", "OnGlobalVolumesDirty" }) {
                    var f = typeof(PostProcessVolume).GetField(ev, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                    (f?.GetValue(null) as Delegate)?.DynamicInvoke();
                }
            } catch (Exception e) { PelvitiaPlugin.Log($"PP notify failed {e.Message}"); }
        }

        // ---------- cell shading + lights ----------
        public static void ApplyLights() {
            var sun = StageBuilder.Sun;
            // The sun is left unchanged when the stage builder has none.
            if (sun) { sun.intensity = SunIntensity; sun.color = SunColor; }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Ambient scales the tint per channel: 0.84 times (1, 0.97, 0.93) gives about (0.84,
            // 0.81, 0.78). The tint's alpha is not used.
            RenderSettings.ambientLight = new Color(Ambient * AmbientTint.r, Ambient * AmbientTint.g, Ambient * AmbientTint.b);
        }
        public static void ApplyMaterials() {
            // BaseColor is the material's original colour; cards and surfaces use separate
            // albedo multipliers, water and sky are left alone.
            int n = 0;
            foreach (var kv in StageBuilder.MaterialsForLook()) {
                var m = kv.Key; var cls = kv.Value;
                // Null materials and those classed water or sky are skipped and keep their colour.
                if (!m || cls == "water" || cls == "sky") continue;
                float a = cls == "card" ? AlbedoCards : Albedo;
                var c0 = StageBuilder.BaseColor(m);
                var hue = cls == "surface" ? SurfaceHue : Color.white;
                // The colour is computed from the base colour, not the current _Color, so repeated
                // calls give the same result. For example, a surface base of (1, 0.5, 0.2) with
                // albedo 0.72 and a white hue becomes (0.72, 0.36, 0.144), with alpha unchanged.
                m.SetColor("_Color", new Color(c0.r * a * hue.r, c0.g * a * hue.g, c0.b * a * hue.b, c0.a));
                n++;
                // Surfaces get _Cull 0 (no culling, both faces drawn) when TwoSided is on,
                // otherwise 2 (back faces culled).
                if (cls == "surface") { m.SetFloat("_Cull", TwoSided ? 0 : 2); }
            }
            PelvitiaPlugin.Log($"LOOK03 materials={n} albedo={Albedo} cards={AlbedoCards}");
        }
        public static void ApplyShadowRamp(Texture2D ramp) {
            if (!ramp) return;
            for (int x = 0; x < ramp.width; x++) {
                // Each column's position from 0 to 1 is raised to 1/2.2, the dark part (1 - lit)
                // is scaled by ShadowBoost, and the result is clamped and raised back to 2.2. With
                // boost 1.2, position 0.5 gives lit 0.73, then 1 - 0.27 × 1.2 = 0.68, and output
                // about 0.42. Positions below about 0.02 give 0, and position 1 stays 1.
                float lit = Mathf.Pow((float)x / (ramp.width - 1), 1f / 2.2f);
                float out01 = Mathf.Pow(Mathf.Clamp01(1f - (1f - lit) * ShadowBoost), 2.2f);
                // Every row of a column gets the same grey, so the ramp varies only along x.
                for (int y = 0; y < ramp.height; y++) ramp.SetPixel(x, y, new Color(out01, out01, out01));
            }
            // Uploads the pixels without mipmaps and keeps the texture readable so later calls can
            // rewrite it.
            ramp.Apply(false, false);
        }
        public static void ApplyAll() {
            // Runs in this order: lights, material tints, shadow ramp, post-process profile, then
            // sky parameters.
            ApplyLights(); ApplyMaterials(); StageBuilder.RefreshShadowRamp(); ApplyProfile();
            ApplySky();
            PelvitiaPlugin.Log($"LOOK03 applied sun={SunIntensity} ambient={Ambient} shadowBoost={ShadowBoost} fog={FogIntensity}/{FogOne} sat={Saturation} contrast={Contrast} exposure={PostExposure}");
        }

        // ---------- outdoor sky: foggy backdrop at the sky plates + active skybox ----------
        public static void BuildSkybox(Transform render) {
            if (!SkyboxOn) return;
            // Sky plates are the renderers, inactive ones included, whose shared material name
            // starts with the sky prefix.
            var plates = render.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r && r.sharedMaterial && r.sharedMaterial.name.StartsWith("pelvitia_sa00zsky")).ToList();
            // Nothing is baked when no plate is found or the base skybox material has not finished
            // loading.
            if (plates.Count == 0 || !skyBase) { PelvitiaPlugin.Log($"SKYBOX skipped domes={plates.Count} base={skyBase != null}"); return; }
            // The baked cubemap is reused while face size and capture height are unchanged.
            if (SkyCube && SkyboxMat && skyCubeFace == SkyFace && skyCubeY == SkyCaptureY) {
                // Reuse the cached bake and hide the dome renderers.
                double m0 = PelvitiaTime.Now;
                foreach (var r in plates) r.enabled = false;
                ApplySky();
                RenderSettings.skybox = SkyboxMat;
                PelvitiaPlugin.Log($"SKYBOX dome -> cubemap {SkyFace} reused ({plates.Count} dome renderers off) {(PelvitiaTime.Now - m0) * 1000:0} ms shader={SkyboxMat.shader.name}");
                return;
            }
            // Reaching here means nothing was cached or the face size or capture height changed.
            // The old bake and material are destroyed before the rebake.
            if (SkyCube) UnityEngine.Object.Destroy(SkyCube);
            if (SkyboxMat) UnityEngine.Object.Destroy(SkyboxMat);
            double t0 = PelvitiaTime.Now;
            // Original layers are saved by index so each plate gets its own layer back after the
            // bake.
            var layers = plates.Select(d => d.gameObject.layer).ToList();
            foreach (var d in plates) { d.gameObject.layer = 31; d.enabled = true; } // off-camera bake-only layer
            var capObj = new GameObject("PelvitiaSkyCapture");
            var cam = capObj.AddComponent<Camera>();
            cam.enabled = false;                 // rendered manually per face
            cam.cullingMask = int.MinValue;      // layer 31 only
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.62f, 0.72f, 0.8f, 1f);
            cam.fieldOfView = 90f; cam.aspect = 1f;
            cam.nearClipPlane = 1f; cam.farClipPlane = 20000f;
            cam.allowHDR = false; cam.allowMSAA = false;
            int faceSize = SkyFace;
            var rt = new RenderTexture(faceSize, faceSize, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            var cube = new Cubemap(faceSize, TextureFormat.RGBA32, false) { name = "pelvitia_sky_cube" };
            cube.wrapMode = TextureWrapMode.Clamp; cube.filterMode = FilterMode.Bilinear;
            var tex = new Texture2D(faceSize, faceSize, TextureFormat.RGBA32, false);
            // The capture point sits above the world origin at SkyCaptureY, which is 40 by
            // default.
            capObj.transform.position = new Vector3(0f, SkyCaptureY, 0f);
            var faces = new[] { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY,
                CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ };
            // Each rotation aims the square 90° camera at one cube face, in the same order as
            // faces. The top and bottom faces use back and forward as up, because the up vector
            // cannot be parallel to the view direction.
            var rots = new[] {
                Quaternion.LookRotation(Vector3.right, Vector3.up),
                Quaternion.LookRotation(Vector3.left, Vector3.up),
                Quaternion.LookRotation(Vector3.up, Vector3.back),
                Quaternion.LookRotation(Vector3.down, Vector3.forward),
                Quaternion.LookRotation(Vector3.forward, Vector3.up),
                Quaternion.LookRotation(Vector3.back, Vector3.up)
            };
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored after the loop.
            var prevRT = RenderTexture.active;
            for (int i = 0; i < 6; i++) {
                capObj.transform.rotation = rots[i];
                cam.Render();
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, faceSize, faceSize), 0, 0, false);
                tex.Apply(false, false);
                var px = tex.GetPixels(); var flip = new Color[px.Length];
                // Reverses the row order to match the cubemap face. With face size 1024, read-back
                // row 0 goes to row 1023 and row 1023 goes to row 0.
                for (int y = 0; y < faceSize; y++) Array.Copy(px, y * faceSize, flip, (faceSize - 1 - y) * faceSize, faceSize);
                cube.SetPixels(flip, faces[i]);
            }
            RenderTexture.active = prevRT;
            cube.Apply(false, true); // baked into a static cubemap, tex released below
            cam.targetTexture = null; rt.Release(); UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(capObj);
            // Plates return to their saved layers but stay disabled, since the skybox now draws
            // the sky.
            for (int i = 0; i < plates.Count; i++) { plates[i].gameObject.layer = layers[i]; plates[i].enabled = false; }
            SkyCube = cube;
            // Recorded so the next BuildSkybox can reuse this bake.
            skyCubeFace = faceSize; skyCubeY = SkyCaptureY;
            // Uses a copy of the base material so the cubemap and sky settings leave the shared
            // asset unchanged.
            SkyboxMat = new Material(skyBase) { name = "pelvitia_skybox" };
            SkyboxMat.SetTexture("_Tex", cube);
            ApplySky();
            RenderSettings.skybox = SkyboxMat;
            PelvitiaPlugin.Log($"SKYBOX dome -> cubemap {faceSize} ({plates.Count} dome renderers off) {(PelvitiaTime.Now - t0) * 1000:0} ms shader={SkyboxMat.shader.name}");
        }
        public static void ApplySky() {
            if (!SkyboxMat) return;
            SkyboxMat.SetColor("_Tint", SkyTint);
            SkyboxMat.SetFloat("_Exposure", SkyExposure);
            // Rotation is held at 0 so the cubemap faces keep the world directions they were
            // captured in.
            SkyboxMat.SetFloat("_Rotation", 0f);
            RenderSettings.skybox = SkyboxMat;
        }
        public static void OnStageExit() {
            // Only the volume is torn down here. The cubemap and skybox material stay cached for
            // the next entry.
            DestroyVolume();
        }
    }
}
