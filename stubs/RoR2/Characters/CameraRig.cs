// Stand-in for RoR2's camera types: CameraRigController, CameraTargetParams (override requests/handles), CharacterCameraParams(Data), PitchYawPair — not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using UnityEngine;
using RoR2.CameraModes;

namespace RoR2
{
    public partial struct PitchYawPair
    {
        public float pitch;
        public float yaw;
        public PitchYawPair(float pitch, float yaw) { this.pitch = pitch; this.yaw = yaw; }
        public static readonly PitchYawPair zero = new PitchYawPair(0f, 0f);
        public override string ToString() => "(pitch " + pitch + ", yaw " + yaw + ")";
    }

    public partial struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableBool isFirstPerson;
        public BlendableFloat overrideFirstPersonFadeDuration;

        // The game's default third-person camera.
        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f,
            maxPitch = 70f,
            wallCushion = 0.1f,
            pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -10f),
            fov = 60f,
            isFirstPerson = false,
            overrideFirstPersonFadeDuration = 0f,
        };

        public override string ToString()
            => "pivot " + pivotVerticalOffset.value + " pos " + idealLocalCameraPos.value + " pitch " + minPitch.value + ".." + maxPitch.value;
    }

    public partial class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    // Keeps the override requests by priority; currentCameraParamsData is the highest-priority one (or the body's own params).
    public partial class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideHandle
        {
            internal int id;
            internal CameraTargetParams target;
            public bool isValid { get { int me = id; return me != 0 && target && target.overrides.Exists(o => o.id == me); } }
        }

        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        internal sealed class Override
        {
            public int id;
            public CameraParamsOverrideRequest request;
            public float transitionDuration;
            public float addedTime;
        }

        static int nextId;
        internal readonly List<Override> overrides = new List<Override>();

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;

        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                Override top = null;
                // Only the highest-priority override counts and nothing is blended, so
                // transitionDuration is stored but never used; the game fades between overrides
                // over that time.
                foreach (var o in overrides) if (top == null || o.request.priority >= top.request.priority) top = o;
                if (top != null) return top.request.cameraParamsData;
                return cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
            }
        }

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0f)
        {
            var o = new Override { id = ++nextId, request = request, transitionDuration = transitionDuration, addedTime = Time.time };
            overrides.Add(o);
            return new CameraParamsOverrideHandle { id = o.id, target = this };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0f)
        {
            // The transition duration is ignored and the override drops out at once, where the
            // game blends back over transitionDuration.
            overrides.RemoveAll(o => o.id == handle.id);
            return default;
        }
    }

    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(instances);

        public Camera sceneCam;
        public GameObject target;
        public CameraModeBase cameraMode = CameraModePlayerBasic.playerBasic;
        public bool enableFading = true;
        public LocalUser localUserViewer { get; set; }
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        public CameraTargetParams targetParams => target ? target.GetComponent<CameraTargetParams>() : null;

        void Awake()
        {
            if (!sceneCam) sceneCam = GetComponentInChildren<Camera>();
        }

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        // Follows the target from its current camera params (pivot height and local offset), turned by the mode's yaw/pitch.
        void LateUpdate()
        {
            if (!target && localUserViewer != null && localUserViewer.cachedBody) target = localUserViewer.cachedBody.gameObject;
            if (!target || !sceneCam) return;
            var tp = targetParams;
            var data = tp ? tp.currentCameraParamsData : CharacterCameraParamsData.basic;
            var body = targetBody;
            Vector3 pivot = (body ? body.corePosition : target.transform.position) + Vector3.up * data.pivotVerticalOffset.value;
            var py = cameraMode != null ? cameraMode.GetInstanceData(this).currentPitchYaw : PitchYawPair.zero;
            Quaternion rot = Quaternion.Euler(py.pitch, py.yaw, 0f);
            // The camera is placed straight from pivot, rotation and offset, so minPitch,
            // maxPitch, wallCushion, fov and isFirstPerson have no effect here; the game's rig
            // clamps the pitch, pulls the camera in from walls and sets the field of view from
            // these params.
            sceneCam.transform.SetPositionAndRotation(pivot + rot * data.idealLocalCameraPos.value, rot);
        }

        // Makes a rig with its scene camera for a local user (kept across scenes).
        public static CameraRigController CreateFor(LocalUser user)
        {
            var go = new GameObject("CameraRig");
            Object.DontDestroyOnLoad(go);
            var camGo = new GameObject("Scene Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(go.transform, false);
            var cam = camGo.AddComponent<Camera>();
            var rig = go.AddComponent<CameraRigController>();
            rig.sceneCam = cam;
            rig.localUserViewer = user;
            if (user != null) user.cameraRigController = rig;
            return rig;
        }
    }
}
