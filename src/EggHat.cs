/*
 * Puts a hat prop on the bodies named by a live egg object with Id "HAT-EGG" and keeps it attached
 * on every Tick. Tick turns the egg's network ids into living bodies, removes hats from bodies no
 * longer listed, then calls Keep for each body. Keep builds the hat from an OBJ mesh and texture,
 * re-anchors it at most once a second, and hides it when the body is unseen or the camera is
 * close. Anchor tries an equipment display rule slot first, then a head-rest fit from a per-body
 * table, then an offset from a head bone. The worn dictionary holds the per-body state that all of
 * these steps share, and Clear destroys every hat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace DorroRa {
  public static class EggHat {
    private static Mesh mesh;
    private static Material mat;

    /// <summary>
    /// True only when the body is alive as a Unity object, has an entry, and that entry's hat
    /// object still exists.
    /// </summary>
    public static bool HasHat(CharacterBody b) {
      Worn w;
      return b && worn.TryGetValue(b, out w) && w.go;
    }

    public static Mesh Mesh {
      get { Load(); return mesh; }
    }

    public static Material Mat {
      get { Load(); return mat; }
    }

    /// <summary>
    /// Load runs once, because Obj returns a non-null mesh even when the file is missing. If the
    /// PNG is absent, the material gets the blank 2x2 texture.
    /// </summary>
    private static void Load() {
      if (mesh) return;
      string dir = Path.Combine(PelvitiaPlugin.AssetDir, "Props");
      mesh = Obj(Path.Combine(dir, "kasa.obj"));
      var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
      string png = Path.Combine(dir, "Storm_ohkgkasa_0.png");
      if (File.Exists(png)) ImageConversion.LoadImage(tex, File.ReadAllBytes(png));
      tex.wrapMode = TextureWrapMode.Clamp;
      mat = Recon.Mat("egg_kasa", tex, new Color(0.92f, 0.9f, 0.88f), false);
    }

    /// <summary>
    /// Reads only "v", "vt" and "f" lines of an OBJ file. Normals are not read; they are recomputed
    /// from the triangles. A missing file is logged and gives an empty named mesh.
    /// </summary>
    public static Mesh Obj(string path) {
      float F(string x) { return float.Parse(x, CultureInfo.InvariantCulture); }
      var result = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
      if (!File.Exists(path)) {
        EggNet.Log("PROP missing " + path);
        return result;
      }
      var positions = new List<Vector3>();
      var uvs = new List<Vector2>();
      var verts = new List<Vector3>();
      var vertUvs = new List<Vector2>();
      var tris = new List<int>();
      // Maps each exact face reference string to one output vertex. "3/5" used twice shares a
      // vertex, but "3/5" and "3/6" become two vertices, because Unity stores one UV per vertex.
      var seen = new Dictionary<string, int>();
      foreach (string line in File.ReadLines(path)) {
        string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) continue;
        if (parts[0] == "v") {
          positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
        } else if (parts[0] == "vt") {
          uvs.Add(new Vector2(F(parts[1]), F(parts[2])));
        } else if (parts[0] == "f") {
          var face = new List<int>();
          for (int k = 1; k < parts.Length; k++) {
            int index;
            if (!seen.TryGetValue(parts[k], out index)) {
              // OBJ indices are 1-based. "7//2" splits into ["7","","2"], so the UV index is -1
              // and the vertex gets UV zero. The third field is ignored.
              string[] refs = parts[k].Split('/', StringSplitOptions.None);
              int pi = int.Parse(refs[0]) - 1;
              int ti = refs.Length > 1 && refs[1].Length > 0 ? int.Parse(refs[1]) - 1 : -1;
              index = verts.Count;
              verts.Add(positions[pi]);
              vertUvs.Add(ti >= 0 ? uvs[ti] : Vector2.zero);
              seen[parts[k]] = index;
            }
            face.Add(index);
          }
          // Fans each polygon from its first vertex and emits every triangle in the reverse of the
          // file's order. A quad a,b,c,d gives (a,c,b) and (a,d,c); a face with fewer than three
          // references adds nothing.
          for (int p = 1; p + 1 < face.Count; p++) {
            tris.Add(face[0]);
            tris.Add(face[p + 1]);
            tris.Add(face[p]);
          }
        }
      }
      result.SetVertices(verts);
      result.SetUVs(0, vertUvs);
      result.SetTriangles(tris, 0);
      result.RecalculateNormals();
      result.RecalculateBounds();
      return result;
    }

    /// <summary>
    /// Uses only the first live egg with the matching Id. With none, want stays empty and every
    /// worn hat is destroyed below.
    /// </summary>
    public static void Tick() {
      PelvitiaEgg egg = null;
      List<PelvitiaEgg> live = PelvitiaEgg.Live;
      for (int i = 0; i < live.Count; i++) {
        PelvitiaEgg e = live[i];
        if (e && e.Id == "HAT-EGG") { egg = e; break; }
      }
      want.Clear();
      if (egg) {
        foreach (uint id in egg.Done) {
          // The Done ids name CharacterMaster objects. They are looked up in the server's table on
          // a host and in the client scene otherwise; dead or missing bodies are skipped.
          GameObject go = NetworkServer.active ? NetworkServer.FindLocalObject(new NetworkInstanceId(id)) : ClientScene.FindLocalObject(new NetworkInstanceId(id));
          CharacterMaster master = go ? go.GetComponent<CharacterMaster>() : null;
          CharacterBody body = master ? master.GetBody() : null;
          if (body && body.healthComponent && body.healthComponent.alive) want.Add(body);
        }
      }
      if (worn.Count > 0) {
        // Entries are collected first and removed afterwards, since the dictionary cannot change
        // while it is being enumerated. A destroyed body key also counts as gone.
        drop.Clear();
        foreach (KeyValuePair<CharacterBody, Worn> kv in worn) {
          if (!kv.Key || !want.Contains(kv.Key)) drop.Add(kv.Key);
        }
        foreach (CharacterBody gone in drop) {
          Worn w;
          if (worn.TryGetValue(gone, out w) && w.go) UnityEngine.Object.Destroy(w.go);
          worn.Remove(gone);
        }
      }
      foreach (CharacterBody wearer in want) Keep(wearer);
    }

    /// <summary>
    /// Looks only at active children, skips particle renderers, and clears the shared list so the
    /// next call starts empty.
    /// </summary>
    private static bool AnyVisibleRenderer(Transform model) {
      model.GetComponentsInChildren(false, rends);
      bool any = false;
      for (int i = 0; i < rends.Count; i++) {
        Renderer r = rends[i];
        if (r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)) { any = true; break; }
      }
      rends.Clear();
      return any;
    }

    private static void Keep(CharacterBody b) {
      Transform model = b.modelLocator ? b.modelLocator.modelTransform : null;
      Worn w;
      worn.TryGetValue(b, out w);
      if (w == null) {
        w = new Worn();
        worn[b] = w;
      }
      bool visible = model && model.gameObject.activeInHierarchy && AnyVisibleRenderer(model);
      if (!w.go) {
        w.go = new GameObject("PelvitiaHokageHat");
        w.go.AddComponent<MeshFilter>().sharedMesh = Mesh;
        MeshRenderer created = w.go.AddComponent<MeshRenderer>();
        created.sharedMaterial = Mat;
        created.shadowCastingMode = ShadowCastingMode.On;
        w.mr = created;
      }
      bool skinChanged = false;
      // The skin is compared only for hats placed on a head bone, whose how string starts with
      // "head". Rule and rest-fit hats never re-anchor for a skin swap alone.
      if (Time.time >= w.nextTry && w.how != null && w.how.StartsWith("head")) {
        skinChanged = EggRig.For(b).skin != w.skin;
      }
      // A re-anchor happens when the model was replaced, when the anchor was lost or made
      // inactive, or when the skin changed, and then at most once per second. Logging happens on
      // the first anchor, while nextTry is still 0, or on a model change.
      if (((w.model != model || !w.anchor || !w.anchor.gameObject.activeInHierarchy) | skinChanged) && Time.time >= w.nextTry) {
        bool modelChanged = w.model != model;
        w.model = model;
        Anchor(b, w, modelChanged || w.nextTry == 0f);
        w.nextTry = Time.time + 1f;
      }
      // Without an anchor, or while the model has no visible renderer, the hat object is inactive.
      w.go.SetActive(visible && w.anchor);
      if (w.rest != null && w.go.activeSelf) ApplyRest(b, w);
      if (w.go.activeSelf) {
        Camera cam = NakaEnv.MainCam();
        if (!w.mr) w.mr = w.go.GetComponent<MeshRenderer>();
        MeshRenderer hatRenderer = w.mr;
        if (hatRenderer) {
          // 2.25 is 1.5 squared, so the hat stops drawing when the camera is within 1.5 m of it.
          // With no camera, it stays drawn.
          hatRenderer.enabled = !cam || (cam.transform.position - w.go.transform.position).sqrMagnitude > 2.25f;
        }
      }
    }

    private static void Anchor(CharacterBody b, Worn w, bool log) {
      // The anchor is cleared first so that a path which fails leaves the hat inactive in Keep.
      w.anchor = null;
      Transform model = w.model;
      if (!model) return;
      CharacterModel charModel = model.GetComponent<CharacterModel>();
      ChildLocator locator = model.GetComponent<ChildLocator>();
      try {
        if (charModel && charModel.itemDisplayRuleSet && locator) {
          // Borrows the display slot of one specific equipment and uses only its first rule's
          // child name and local pose.
          DisplayRuleGroup group = charModel.itemDisplayRuleSet.GetEquipmentDisplayRuleGroup(RoR2Content.Equipment.AffixWhite.equipmentIndex);
          if (group.rules != null && group.rules.Length != 0) {
            ItemDisplayRule rule = group.rules[0];
            Transform slot = locator.FindChild(rule.childName);
            if (slot) {
              float crown = 0.35f;
              // crown is the widest horizontal extent of the rule's prefab meshes and appears only
              // in the log line.
              if (rule.followerPrefab) {
                float widest = 0f;
                foreach (MeshFilter mf in rule.followerPrefab.GetComponentsInChildren<MeshFilter>(true)) {
                  if (mf.sharedMesh) {
                    Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                    widest = Mathf.Max(widest, Mathf.Max(size.x, size.z));
                  }
                }
                foreach (SkinnedMeshRenderer smr in rule.followerPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                  if (smr.sharedMesh) {
                    Vector3 size = Vector3.Scale(smr.sharedMesh.bounds.size, smr.transform.lossyScale);
                    widest = Mathf.Max(widest, Mathf.Max(size.x, size.z));
                  }
                }
                if (widest > 0.01f) crown = widest;
              }
              w.anchor = slot;
              w.go.transform.SetParent(slot, false);
              w.go.transform.localPosition = rule.localPos;
              w.go.transform.localRotation = Quaternion.Euler(rule.localAngles);
              Vector3 up = b.gameObject.transform.up;
              Vector3 fwd = b.characterDirection ? b.characterDirection.forward : b.gameObject.transform.forward;
              // The rule's local rotation is replaced by a world rotation facing the body's
              // forward direction, flattened onto the plane of the body's up axis.
              w.go.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, up).normalized, up);
              float dia = Mathf.Clamp(EggRig.For(b).height * SizeOnHead, 0.18f, 1.6f);
              Vector3 ls = slot.lossyScale;
              // Dividing by the slot's lossy scale makes the world width equal dia. For example,
              // height 2 × 0.24 gives 0.48 m, and a slot scale of 0.5 gives localScale 0.96.
              w.go.transform.localScale = new Vector3(dia / Mathf.Max(0.0001f, Mathf.Abs(ls.x)), dia / Mathf.Max(0.0001f, Mathf.Abs(ls.y)), dia / Mathf.Max(0.0001f, Mathf.Abs(ls.z)));
              w.dia = dia;
              w.how = "crown rule " + rule.childName;
              if (log) EggNet.Log("HAT " + EggNet.BodyName(b) + " on " + w.how + " brim=" + w.dia.ToString("0.00") + "m crown=" + crown.ToString("0.00"));
              return;
            }
          }
        }
      } catch (Exception ex) {
        EggNet.Log("HAT rule failed " + ex.Message);
      }
      EggRig rig = EggRig.For(b);
      Transform head = rig.head;
      w.skin = rig.skin;
      if (!head && rig.skin) {
        // When the rig has no head, the search order is: a skin bone whose name contains "head",
        // then the same on any enabled skinned renderer with at least 120 bones, then "spine.006",
        // then a bone containing "neck".
        Transform found = rig.skin.bones.Where(x => x).FirstOrDefault(x => x.name.ToLowerInvariant().Contains("head"));
        if ((object)found == null) {
          found = rig.model.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .Where(s => s.enabled && s.bones != null && s.bones.Length >= 120)
                    .SelectMany(s => s.bones)
                    .Where(x => x)
                    .FirstOrDefault(x => x.name.ToLowerInvariant().Contains("head"))
                  ?? rig.skin.bones.Where(x => x).FirstOrDefault(x => x.name == "spine.006")
                  ?? rig.skin.bones.Where(x => x).FirstOrDefault(x => x.name.ToLowerInvariant().Contains("neck"));
        }
        head = found;
      }
      w.rest = null;
      // The rest fit applies only when the found head is the rig's own head and the body name has
      // an entry in RestFits. fitKey is reset to null so that ApplyRest always recomputes the
      // pose.
      if (head && rig.hasHeadRest && rig.head == head && rig.restRoot && RestFits.ContainsKey(EggNet.BodyName(b))) {
        w.anchor = head;
        w.go.transform.SetParent(head, false);
        w.rest = rig;
        w.fitKey = null;
        ApplyRest(b, w);
        w.how = "rest fit on " + head.name;
        if (log) EggNet.Log("HAT " + EggNet.BodyName(b) + " " + w.how + " brim=" + w.dia.ToString("0.00") + "m " + w.fitKey);
        return;
      }
      if (head) {
        float height = rig.height;
        // Rigs with 120 or more bones use fixed factors. Otherwise the hat uses SizeOnHead and
        // HeadTop; with height 1.8 this is dia 0.432 and lift 0.207 m above the head.
        bool bigRig = rig.skin && rig.skin.bones.Length >= 120;
        float dia = height * (bigRig ? 0.27f : SizeOnHead);
        float lift = height * (bigRig ? 0.135f : HeadTop);
        if (EggNet.BodyName(b) == "ItachiBody") {
          lift = height * ItachiLift;
          dia = height * ItachiDia;
        }
        w.anchor = head;
        w.go.transform.SetParent(head, false);
        Vector3 up = b.gameObject.transform.up;
        Vector3 fwd = b.characterDirection ? b.characterDirection.forward : b.gameObject.transform.forward;
        w.go.transform.position = head.position + up * lift;
        w.go.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, up), up);
        Vector3 ls = head.lossyScale;
        // Unlike the rule path, this scale is not clamped, and it does not guard against a zero
        // lossy scale.
        w.go.transform.localScale = new Vector3(dia / Mathf.Abs(ls.x), dia / Mathf.Abs(ls.y), dia / Mathf.Abs(ls.z));
        w.dia = dia;
        w.how = "head bone " + head.name;
        if (log) EggNet.Log("HAT " + EggNet.BodyName(b) + " on " + w.how + " brim=" + dia.ToString("0.00") + "m");
        return;
      }
      w.how = "none";
      if (log) EggNet.Log("HAT " + EggNet.BodyName(b) + " no anchor");
    }

    private static void ApplyRest(CharacterBody b, Worn w) {
      EggRig rig = w.rest;
      Fit fit;
      // Without a table entry, a rest root or an anchor, the hat keeps its current pose.
      if (rig == null || !rig.restRoot || !w.anchor || !RestFits.TryGetValue(EggNet.BodyName(b), out fit)) return;
      int form = EggCompat.GateForm(b);
      float lift = form == 8 ? fit.lift8 : fit.lift;
      float dia = form == 8 ? fit.dia8 : fit.dia;
      float fwd = fit.fwd;
      // The Qa fields override the table only past their sentinels: lift ≥ 0, dia > 0 and fwd >
      // -5. The defaults of -1, -1 and -9 leave the table values in effect.
      if (QaLift >= 0f) lift = QaLift;
      if (QaDia > 0f) dia = QaDia;
      if (QaFwd > -5f) fwd = QaFwd;
      string key = form.ToString() + "|" + lift.ToString() + "|" + dia.ToString() + "|" + fwd.ToString();
      // The pose and the log line are redone only when form, lift, dia or fwd change.
      if (key == w.fitKey) return;
      w.fitKey = key;
      float height = rig.height;
      float scaleY = Mathf.Max(0.0001f, Mathf.Abs(rig.restRoot.lossyScale.y));
      // Offsets are fractions of rig height, converted to rest-root units by that root's Y scale.
      // Lift 0.1 with height 2 and scale 0.01 gives 20 units upward from the head-rest
      // translation.
      Vector3 pos = (Vector3)rig.headRest.GetColumn(3) + new Vector3(0f, lift * height / scaleY, fwd * height / scaleY);
      // Multiplying by the inverse head-rest matrix expresses the target point in the head bone's
      // rest frame, so the child's local pose follows the head as it moves.
      Matrix4x4 local = rig.headRest.inverse * Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one);
      w.go.transform.localPosition = (Vector3)local.GetColumn(3);
      w.go.transform.localRotation = local.rotation;
      Vector3 ls = w.anchor.lossyScale;
      w.dia = Mathf.Clamp(height * dia, 0.18f, 1.6f);
      w.go.transform.localScale = new Vector3(w.dia / Mathf.Abs(ls.x), w.dia / Mathf.Abs(ls.y), w.dia / Mathf.Abs(ls.z));
      EggNet.Log("HAT rest fit " + EggNet.BodyName(b) + " form=" + form.ToString() + " lift=" + lift.ToString("0.000") + " fwd=" + fwd.ToString("0.000") + " dia=" + dia.ToString("0.000") + " (x h " + height.ToString("0.00") + ")");
    }

    public static void Clear() {
      foreach (Worn w in worn.Values) {
        if (w.go) UnityEngine.Object.Destroy(w.go);
      }
      worn.Clear();
    }

    /// <summary>
    /// Holds per-body hat state. An entry is removed only by Tick or Clear.
    /// </summary>
    private static readonly Dictionary<CharacterBody, Worn> worn = new Dictionary<CharacterBody, Worn>();

    /// <summary>
    /// Holds per-body rest-fit values as fractions of rig height; the lift8 and dia8 values are
    /// used when EggCompat.GateForm returns 8.
    /// </summary>
    public static readonly Dictionary<string, Fit> RestFits = new Dictionary<string, Fit> {
      { "MightGuyBody", new Fit { lift = 0.11f, fwd = -0.012f, dia = 0.3f, lift8 = 0.155f, dia8 = 0.32f } },
      { "HiruzenBody", new Fit { lift = 0.1f, fwd = 0f, dia = 0.29f, lift8 = 0.1f, dia8 = 0.29f } },
      { "HenryYoungNejiBody", new Fit { lift = 0.1f, fwd = 0f, dia = 0.29f, lift8 = 0.1f, dia8 = 0.29f } }
    };

    public static float QaLift = -1f;
    public static float QaFwd = -9f;
    public static float QaDia = -1f;
    public static float SizeOnCrown = 1.55f;
    public static float SizeOnHead = 0.24f;
    public static float HeadTop = 0.115f;
    public static float ItachiLift = 0.072f;
    public static float ItachiDia = 0.37f;

    /// <summary>
    /// These are scratch collections reused across calls and cleared before each use.
    /// </summary>
    private static readonly HashSet<CharacterBody> want = new HashSet<CharacterBody>();
    private static readonly List<CharacterBody> drop = new List<CharacterBody>();
    private static readonly List<Renderer> rends = new List<Renderer>();

    private sealed class Worn {
      public GameObject go;
      public Transform anchor;
      public Transform model;
      /// <summary>
      /// how records which anchor path won. Keep reads its "head" prefix to decide whether to watch
      /// for skin changes.
      /// </summary>
      public string how;
      public float dia;
      /// <summary>
      /// nextTry is the Time.time before which no re-anchor is tried. A value of 0 means the hat
      /// has never been anchored.
      /// </summary>
      public float nextTry;
      public SkinnedMeshRenderer skin;
      public EggRig rest;
      public string fitKey;
      public MeshRenderer mr;
    }

    public sealed class Fit {
      public float lift;
      public float fwd;
      public float dia;
      public float lift8;
      public float dia8;
    }
  }
}
