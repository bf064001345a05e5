using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorroRa {

/// <summary>
/// A KSK1 model in the scene: a root object, one transform per bone at the bind pose and one
/// SkinnedMeshRenderer per mesh part, posed from the clips by <see cref="Sample"/>.
/// </summary>
public sealed class KskRig {
    public GameObject root;
    public Transform[] bones;
    public readonly List<SkinnedMeshRenderer> smrs = new List<SkinnedMeshRenderer>();
    KskData data;

    /// <summary>
    /// The root is made under <paramref name="parent"/> with local identity; root bones and the
    /// renderers sit directly under it, so the bind poses are relative to the root.
    /// </summary>
    public static KskRig Build(KskData data, Transform parent, string name, Func<KskData.Part, Material> material) {
        var rig = new KskRig { data = data, root = new GameObject(name), bones = new Transform[data.Bones] };
        var rt = rig.root.transform;
        rt.SetParent(parent, false);
        Transform rootBone = null;
        for (int i = 0; i < rig.bones.Length; i++) {
            var b = data.bones[i];
            var t = new GameObject(b.name).transform;
            t.SetParent(b.parent < 0 ? rt : rig.bones[b.parent], false);
            t.localPosition = b.pos; t.localRotation = b.rot; t.localScale = b.scale;
            rig.bones[i] = t;
            if (b.parent < 0 && rootBone == null) rootBone = t;
        }
        var bind = data.BindPoses();
        foreach (var part in data.meshes) {
            var go = new GameObject(part.name);
            go.transform.SetParent(rt, false);
            var mesh = part.NewMesh("ksk_" + name + "_" + part.name);
            mesh.boneWeights = part.Weights();
            mesh.bindposes = bind;
            mesh.RecalculateBounds();
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = rig.bones;
            smr.rootBone = rootBone;
            // The rig is small and animated from code, so the bounds follow the pose.
            smr.updateWhenOffscreen = true;
            smr.sharedMaterial = material != null ? material(part) : null;
            rig.smrs.Add(smr);
        }
        return rig;
    }

    /// <summary>The bone transform with exactly this name (names may start with a space), or null.</summary>
    public Transform Bone(string name) {
        if (bones != null) foreach (var t in bones) if (t && t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Pose the bones at clip time <paramref name="t"/> seconds: frame t*fps, positions lerped
    /// and rotations slerped between neighbouring frames. A loop wraps (the last frame blends
    /// back into the first); otherwise time is clamped to the first and last frames.
    /// </summary>
    public void Sample(KskData.Clip clip, float t, bool loop) {
        if (clip == null || clip.frames <= 0 || bones == null) return;
        int n = clip.frames;
        if (clip.pose == null || clip.pose.Length < n * data.Bones * 7) return;   // a clip of another model
        float f = t * clip.fps;
        if (loop) { f %= n; if (f < 0f) f += n; } else f = Mathf.Clamp(f, 0f, n - 1);
        int a = Mathf.Min((int)f, n - 1), b = loop ? (a + 1) % n : Mathf.Min(a + 1, n - 1);
        float k = f - a;
        for (int i = 0; i < bones.Length; i++) {
            if (!bones[i]) continue;
            data.Pose(clip, a, i, out var pa, out var qa);
            data.Pose(clip, b, i, out var pb, out var qb);
            bones[i].localPosition = Vector3.Lerp(pa, pb, k);
            bones[i].localRotation = Quaternion.Slerp(qa.normalized, qb.normalized, k);
        }
    }
}
}
