/*
 * Drives client-side lighting and camera framing around an underground chamber. Tick stops early
 * without a camera or EggProps.NakaRoot; otherwise it eases a depth factor from camera height,
 * blends the captured ambient and sun toward chamber values, restores them at zero depth, then
 * calls TickCamera. TickCamera pulls the local player's camera closer in the cavern and hands off
 * to TickReaderCamera, which builds a framed shot while EggItachi.ReaderBody is that body or ExtOn
 * is set. The shot reaches the screen only through hooked pre-cull and post-render handlers that
 * move the render camera and put it back.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HG;
using HG.BlendableTypes;
using RoR2;
using RoR2.CameraModes;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DorroRa
{
    // When the camera is down in the cavern, the ambient light is pulled toward the chamber tint and the
    // directional sun is faded out. Visual only; everything is client-side.
    public static class NakaEnv
    {
        public static float Depth { get { return k; } }   // 0 on the surface, 1 deep in the cavern. Exposed for other screens.
        public static Color ChamberAmbient = new Color(0.20f, 0.19f, 0.215f);   // chamber ambient at rest
        public static Color GenAmbient = new Color(0.4f, 0.03f, 0.04f);      // hue pushed toward red as EggItachi.Gen rises

        /// <summary>
        /// amb0 and sun0 hold the scene values captured on the first frame depth rises above zero;
        /// have marks that they are held and must be written back.
        /// </summary>
        private static Light sun; private static bool have; private static Color amb0;
        private static float sun0;
        /// <summary>
        /// Current depth blend, moved toward its target at 2.2 per second, so a full change from 0
        /// to 1 takes about 0.45 s.
        /// </summary>
        private static float k;
        private static float turnT0 = -1f;

        /// <summary>
        /// The params object currently carrying camHandle's override, kept so the override can be
        /// taken off it when the local body changes.
        /// </summary>
        private static CameraTargetParams camCtp;
        private static CameraTargetParams.CameraParamsOverrideHandle camHandle;
        private static CameraTargetParams.CameraParamsOverrideHandle readHandle;
        private static CameraTargetParams readCtp;

        /// <summary>
        /// Clears the capture flags without writing ambient or sun back, so the next Tick with
        /// depth above zero captures the scene values again. hooked is left set, so the render
        /// handlers are never added twice.
        /// </summary>
        public static void Reset() { have = false; sun = null; k = 0f; camCtp = null; camHandle = default; shotW = 0f; shotOn = false; ExtOn = false; }

        public static Camera MainCam()
        {
            // The game renders through RoR2.CameraRigController.sceneCam; Camera.main is only the fallback.
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.sceneCam) return rig.sceneCam;
            return Camera.main;
        }

        public static void Tick()
        {
            Camera cam = MainCam();
            if (!cam || !EggProps.NakaRoot) return;
            Vector3 p = cam.transform.position;
            // Height maps to depth: y 0.3 gives 0 and y -2.4 gives 1, then smoothstepped; at y
            // -1.05 the inverse lerp is 0.5 and smoothstep keeps it 0.5. Outside Naka.Underground
            // the target is 0.
            float target = Naka.Underground(p) ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, -2.4f, p.y))
                                               : 0f;
            k = Mathf.MoveTowards(k, target, Time.deltaTime * 2.2f);
            if (k <= 0f) { if (have) Restore(); }
            else
            {
                if (!have)
                {
                    amb0 = RenderSettings.ambientLight;
                    // Takes the first enabled directional light found; with none, sun stays null
                    // and only ambient is blended.
                    sun = Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.type == LightType.Directional && l.enabled);
                    sun0 = sun ? sun.intensity : 0f;
                    have = true;
                    EggNet.Log("NAKA env on (ambient " + amb0 + ", sun " + sun0 + ")");
                }
                // The chamber tint itself shifts toward GenAmbient as EggItachi.Gen rises, and
                // depth blends from the captured ambient toward that tint.
                RenderSettings.ambientLight = Color.Lerp(amb0, Color.Lerp(ChamberAmbient, GenAmbient, EggItachi.Gen), k);
                if (sun) sun.intensity = Mathf.Lerp(sun0, 0f, k);
            }
            TickCamera();
        }

        private static void Restore()
        {
            RenderSettings.ambientLight = amb0;
            if (sun) sun.intensity = sun0;
            have = false;
            EggNet.Log("NAKA env off");
        }

        private static readonly FieldInfo unusedGuard = null;

        /// <summary>
        /// Looked up once; if the rig has no such field this is null and every fade toggle below is
        /// skipped.
        /// </summary>
        public static readonly System.Reflection.FieldInfo fadeField = typeof(CameraRigController)
            .GetField("enableFading", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static CameraRigController fadeRig;

        private static bool turned;
        private static Light keyLight;

        // Body and feet are captured while the framing holds, so the hold only ever freezes where the player already was.
        private static CharacterBody holdBody;
        /// <summary>
        /// Where the body stood and how long the hold may last; holdUntil is pushed 30 s past the
        /// latest framing frame.
        /// </summary>
        private static Vector3 holdFoot;
        private static float holdUntil;
        public static Bounds ExtHoldZone;
        private static Bounds holdZone;

        /// <summary>
        /// Lets other code supply a shot pose in ExtPos and ExtRot; it frames only when no reader
        /// shot is active and suppresses the key light.
        /// </summary>
        public static bool ExtOn;
        public static Vector3 ExtPos;
        public static Quaternion ExtRot;

        private static bool shotOn;
        private static bool hooked;
        private static float shotW;
        private static Vector3 shotPos;
        private static Quaternion shotRot;
        private static Camera shotCam;
        private static bool saved;
        private static Vector3 savedPos;
        private static Quaternion savedRot;

        private static void TickReaderCamera(CharacterBody b, CameraTargetParams ctp, LocalUser lu)
        {
            bool reading = b && EggItachi.ReaderBody == b;

            CameraRigController rig = null;
            foreach (CameraRigController r in CameraRigController.readOnlyInstancesList)
                if (r && (r.localUserViewer == lu || rig == null)) rig = r;

            if (reading)
            {
                Vector3 core = b.corePosition;
                // The camera sits 3.5 units to one side of the body, on the +x side when the body
                // is at or below x 292.7 and on the -x side otherwise, raised 0.55 and shifted 0.3
                // along z.
                float side = core.x <= 292.7f ? 1f : -1f;
                Vector3 cam = new Vector3(core.x + side * 3.5f, core.y + 0.55f, core.z + 0.3f);
                Vector3 toBody = (core + Vector3.up * 0.15f - cam).normalized;
                Vector3 toAnchor = (new Vector3(Naka.SX, -3.6f, Naka.ChZ0) - cam).normalized;
                shotPos = cam;
                // Looks along a blend weighted 1.2 toward the body and 1 toward the fixed chamber
                // anchor, keeping the body near the centre with the anchor in view.
                shotRot = Quaternion.LookRotation((toBody * 1.2f + toAnchor).normalized);
                if (!shotOn) { shotOn = true; EggNet.Log("NAKA reader shot on: cam " + cam.ToString("F2")); }
            }
            else if (shotOn)
            {
                shotOn = false;
                EggNet.Log("NAKA reader shot off");
            }
            if (!reading && ExtOn) { shotPos = ExtPos; shotRot = ExtRot; }

            bool framing = reading || ExtOn;
            if (framing && b)
            {
                holdBody = b;
                holdFoot = b.footPosition;
                holdUntil = Time.time + 30f;
            }
            if (framing && ExtOn) holdZone = ExtHoldZone;
            else if (framing) holdZone = default;

            // After the framing ends, keep holding while the same body stands still and presses nothing.
            bool held = !framing && b && holdBody == b
                && Time.time < holdUntil
                && (b.footPosition - holdFoot).sqrMagnitude < 0.09f
                && (!b.inputBank || (b.inputBank.moveVector.sqrMagnitude < 0.04f && !b.inputBank.jump.down
                    && !b.inputBank.skill1.down && !b.inputBank.skill2.down && !b.inputBank.skill3.down && !b.inputBank.skill4.down));
            // The hold needs feet within 0.3 units of the last framed spot, move input under 0.2
            // and no jump or skill press; once any of these fails, holdBody is dropped and the
            // hold cannot resume until framing starts again.
            if (!held && !framing) holdBody = null;

            // Shot weight ramps between 0 and 1 over 0.3 s; PreCull smoothsteps it before blending
            // the pose.
            shotW = Mathf.MoveTowards(shotW, framing || held ? 1f : 0f, Time.deltaTime / 0.3f);
            shotCam = rig ? rig.sceneCam : null;
            // The render handlers are added once and stay attached; they do nothing while shotW is
            // zero.
            if (!hooked)
            {
                hooked = true;
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
            }

            // Rig fading is switched off only while reading and only if it was on; fadeRig
            // remembers which rig to switch back on once the shot has fully faded out.
            if (reading && rig && fadeField != null && (bool)fadeField.GetValue(rig))
            {
                fadeField.SetValue(rig, false);
                fadeRig = rig;
            }
            else if (!reading && shotW <= 0f && fadeRig)
            {
                if (fadeField != null) fadeField.SetValue(fadeRig, true);
                fadeRig = null;
            }

            // Eases the rig's own view toward EggItachi.LookAt as seen from 1 unit above the body
            // core.
            if (reading && rig) EaseView(rig, EggItachi.LookAt - (b.corePosition + Vector3.up * 1f), 0f);

            if (shotW > 0f && !ExtOn && EggProps.Root)
            {
                if (!keyLight)
                {
                    GameObject go = new GameObject("naka_reader_key");
                    go.transform.SetParent(EggProps.Root, false);
                    keyLight = go.AddComponent<Light>();
                    keyLight.type = LightType.Point;
                    keyLight.range = 6f;
                    keyLight.shadows = LightShadows.None;
                }
                keyLight.enabled = true;
                // Placed half a unit above the shot position and 35% of the way toward the body
                // core; brightness follows the smoothed shot weight and the colour reddens with up
                // to 80% of EggItachi.Gen.
                keyLight.transform.position = shotPos + Vector3.up * 0.5f + (b ? (b.corePosition - shotPos) * 0.35f : Vector3.zero);
                keyLight.intensity = 1.3f * Mathf.SmoothStep(0f, 1f, shotW);
                keyLight.color = Color.Lerp(new Color(1f, 0.93f, 0.85f), new Color(1f, 0.45f, 0.4f), EggItachi.Gen * 0.8f);
                return;
            }
            if (keyLight && keyLight.enabled) keyLight.enabled = false;
        }

        private static void PreCull(Camera c)
        {
            // Only the current rig's scene camera is moved, and only while shotW is above zero.
            if (shotW <= 0f || !c || c != shotCam) return;
            float s = Mathf.SmoothStep(0f, 1f, shotW);
            Transform t = c.transform;
            savedPos = t.position;
            savedRot = t.rotation;
            saved = true;
            // Blends from the pose the rig set this frame toward the shot. The rig's pose is saved
            // first so PostRender can restore it, and the rig sees its own pose again on its next
            // update.
            t.SetPositionAndRotation(Vector3.Lerp(t.position, shotPos, s), Quaternion.Slerp(t.rotation, shotRot, s));
        }

        private static void PostRender(Camera c)
        {
            if (!saved || !c || c != shotCam) return;
            saved = false;
            c.transform.SetPositionAndRotation(savedPos, savedRot);
        }

        /// <summary>
        /// Eases the pitch/yaw pairs held by the rig's active camera mode toward the given direction.
        /// Reflection into the rig is deliberate and the failure mode is a no-op, not a crash.
        /// </summary>
        private static System.Reflection.FieldInfo modeField, dictField;
        public static void EaseView(CameraRigController rig, Vector3 dir, float k)
        {
            try
            {
                // Caches the first rig field whose type derives from CameraModeBase, then below it
                // the first IDictionary field on CameraModeBase. The PitchYawPair fields of each
                // dictionary value are what get eased.
                if (modeField == null) modeField = typeof(CameraRigController).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(f => typeof(CameraModeBase).IsAssignableFrom(f.FieldType));
                var mode = modeField != null ? modeField.GetValue(rig) : null; if (mode == null) return;
                if (dictField == null) dictField = typeof(CameraModeBase).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(f => typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType));
                var dict = dictField != null ? dictField.GetValue(mode) as System.Collections.IDictionary : null; if (dict == null) return;
                Vector3 e = Quaternion.LookRotation(dir).eulerAngles;
                // Euler pitch arrives in 0 to 360; values above 180 are folded to negative, so 350
                // becomes -10.
                float yaw = e.y, pitch = e.x > 180f ? e.x - 360f : e.x;
                foreach (System.Collections.DictionaryEntry kv in dict)
                {
                    object pd = kv.Value; if (pd == null) continue;
                    foreach (var f in pd.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (f.FieldType == typeof(PitchYawPair))
                        {
                            var p = (PitchYawPair)f.GetValue(pd);
                            // Frame-rate independent.
                            float a = 1f - Mathf.Exp(-Time.deltaTime * 5f);
                            // At 60 fps the step is 1 - exp(-5/60), about 0.08 of the remaining
                            // angle per frame.
                            f.SetValue(pd, new PitchYawPair(Mathf.LerpAngle(p.pitch, pitch, Mathf.Clamp01(a)), Mathf.LerpAngle(p.yaw, yaw, Mathf.Clamp01(a))));
                        }
                }
            }
            catch (System.Exception ex) { EggNet.Log("NAKA view ease failed " + ex.Message); }
        }

        private static void TickCamera()
        {
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody b = lu != null ? lu.cachedBody : null;
            CameraTargetParams ctp = b ? b.GetComponent<CameraTargetParams>() : null;
            // When the local body changes, the override is removed from the old params with a 0.3
            // s blend, and tracking then moves to the new params with an empty handle.
            if (camCtp && camCtp != ctp && camHandle.isValid) camHandle = camCtp.RemoveParamsOverride(camHandle, 0.3f);
            if (ctp != camCtp) { camCtp = ctp; camHandle = default; }
            if (!ctp) return;

            Vector3 feet = b.footPosition + Vector3.up * 0.4f;
            // Feet are lifted 0.4 units before the checks; either the hall or the underground area
            // counts as the cavern.
            bool inCavern = Naka.InHall(feet) || Naka.Underground(feet);

            // Pull the camera in closer while in the cavern.
            if (inCavern && !camHandle.isValid)
            {
                // Starts from the body's own params data, or the basic preset when it has none,
                // and changes only the pivot height and a camera position 6 units straight behind.
                CharacterCameraParamsData d = ctp.cameraParams ? ctp.cameraParams.data : CharacterCameraParamsData.basic;
                d.pivotVerticalOffset = 0.5f;
                d.idealLocalCameraPos = (BlendableVector3)new Vector3(0f, 0f, -6f);
                // Blends in over 0.4 s at priority 0.6; leaving the cavern removes it over 0.5 s.
                camHandle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = d, priority = 0.6f }, 0.4f);
            }
            else if (!inCavern && camHandle.isValid)
            {
                camHandle = ctp.RemoveParamsOverride(camHandle, 0.5f);
            }

            TickReaderCamera(b, ctp, lu);
        }
    }
}
