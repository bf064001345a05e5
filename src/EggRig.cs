/*
 * Works out which bones of a character's model act as thighs, calves, feet, arms, hands, head and
 * hip root, and classifies the rig as humanoid, armless or non-humanoid. For looks up the model
 * through the body's model locator and returns a cached rig while its chosen skinned mesh is still
 * enabled and active; otherwise it runs Analyse and stores the result. Analyse picks the main
 * skinned mesh, prefers the bones that mesh weights, matches bone names through the token helpers,
 * walks child chains down each limb, and measures leg length and height. Full rigs also get finger
 * and head rest poses from the bind poses. SeatFor is separate: it pushes an egg's seat back or
 * forward by body radius and egg kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    /// What the interaction actually acts on. Analysis per modelTransform, cached, so a late-spawning mesh
    /// still gets picked up.
    public sealed class EggRig
    {
        /// <summary>
        /// Analyse only moves Kind off NonHumanoid after legs, hip root, leg angle and leg length
        /// all pass.
        /// </summary>
        public enum RigKind
        {
            Humanoid,      //seat on the legs, keep the arms
            NoArms,        //seat on the legs, hide the arms
            NonHumanoid    //door only
        }

        private static readonly Dictionary<Transform, EggRig> cache = new Dictionary<Transform, EggRig>();

        public RigKind Kind = RigKind.NonHumanoid;
        /// <summary>
        /// Holds the reason behind the classification for Describe; empty means no reason was
        /// recorded.
        /// </summary>
        public string Why = "";

        public string Body;
        public Transform model;        //the root we parent the chair to
        public Transform top;          //spine/hips/pelvis, the seat copies it, never the charge

        public Transform thighL, thighR, calfL, calfR, footL, footR;
        public Transform upL, upR, foreL, foreR, handL, handR, head, spine;
        /// <summary>
        /// These defaults stay in place when neither legs nor any enabled skinned mesh can be
        /// measured.
        /// </summary>
        public float legLen = 1f, height = 1.8f;

        /// <summary>
        /// Time.time when Analyse built this rig; For uses it to rebuild a skinless rig at most
        /// once every two seconds.
        /// </summary>
        public float made;
        public SkinnedMeshRenderer skin;

        /// <summary>
        /// fingers and fingerRest are parallel lists, where index i of one matches index i of the
        /// other; RestData fills them only for full rigs.
        /// </summary>
        public readonly List<Transform> fingers = new List<Transform>();
        public readonly List<Quaternion> fingerRest = new List<Quaternion>();
        /// <summary>
        /// Inverse bind pose of the head bone; only meaningful while hasHeadRest is true.
        /// </summary>
        public Matrix4x4 headRest = Matrix4x4.identity;
        public bool hasHeadRest;
        public Transform restRoot;
        public static readonly HashSet<string> NonHumanoidBodies = new HashSet<string>
        {
            "CrocoBody", "ToolbotBody", "TreebotBody", "HereticBody", "DroneTechBody"
        };

        public static readonly HashSet<string> NoArmBodies = new HashSet<string> { "LoaderBody", "ChefBody", "FalseSonBody" };
        /// <summary>
        /// Distance a neutral body is moved toward the registry, added after any radius push-back.
        /// </summary>
        public static float RegistryStepIn = 0.85f;

        public static bool IsHiruzen(CharacterBody b) => b && EggNet.BodyName(b) == "HiruzenBody";

        public static bool IsBigOrOdd(CharacterBody b)
            => b && (NonHumanoidBodies.Contains(EggNet.BodyName(b)) || Radius(b) > 0.75f);

        /// <summary>
        /// Capsule radius times the larger horizontal scale, for example 0.6 at scale (1.5, 1, 1)
        /// gives 0.9; with no body or no capsule it falls back to 0.5.
        /// </summary>
        public static float Radius(CharacterBody b)
        {
            CapsuleCollider c = b ? b.GetComponent<CapsuleCollider>() : null;
            return c ? c.radius * Mathf.Max(b.gameObject.transform.lossyScale.x,
                                            b.gameObject.transform.lossyScale.z) : 0.5f;
        }

        public static Vector3 SeatFor(EggDef d, int seat, CharacterBody b)
        {
            Vector3 p = d.seats[Mathf.Clamp(seat, 0, d.seats.Count - 1)];
            if (d.kind == EggKind.Ramen)
            {
                //large bodies stand further back from the counter
                float r = Radius(b);
                // Big bodies go back by at least 0.35, for example r 0.9 gives max(0.35, 0.55) =
                // 0.55; a normal r 0.5 gives max(0, -0.05) = 0, so it keeps the exact seat.
                float depth = IsBigOrOdd(b) ? Mathf.Max(0.35f, r - 0.35f) : Mathf.Max(0f, r - 0.55f);
                p -= d.Forward * depth;
            }
            else if (d.kind == EggKind.Chair && IsBigOrOdd(b))
            {
                // A big body at a chair goes back by its radius, and by at least 0.6.
                p -= d.Forward * Mathf.Max(0.6f, Radius(b));
            }
            else if (d.kind == EggKind.Registry || d.kind == EggKind.Survey || d.kind == EggKind.Hat)
            {
                // Only radius beyond 0.5 counts here, so r 0.8 moves back 0.3 and r 0.5 does not
                // move.
                p -= d.Forward * Mathf.Max(0f, Radius(b) - 0.5f);
            }
            // Runs after the radius push-back, so a wide neutral body at a registry gets both
            // offsets.
            if (d.kind == EggKind.Registry && EggCompat.IsNeutral(b))
            {
                p += d.Forward * RegistryStepIn;
            }
            return p;
        }

        public static EggRig For(CharacterBody b)
        {
            Transform m = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            // A body without a model gets a fresh NonHumanoid rig that is not cached.
            if (!m) return new EggRig { Body = EggNet.BodyName(b), Why = "no model" };
            // A cached rig is reused only while its mesh is still enabled and active; otherwise it
            // is analysed again, which picks up a mesh that spawned late or was swapped.
            if (cache.TryGetValue(m, out EggRig cached)
                && cached.model && cached.skin && cached.skin.enabled && cached.skin.gameObject.activeInHierarchy)
                return cached;
            //a rig without a skin is not rebuilt more than once every two seconds
            if (cached != null && cached.model && !cached.skin && Time.time - cached.made < 2f) return cached;
            if (cache.Count > 64) cache.Clear();
            cached = Analyse(b, m);
            // Rigs without a skin are stored as well, which is what lets the two-second throttle
            // above apply.
            cache[m] = cached;
            EggNet.Log("RIG " + cached.Describe());
            return cached;
        }

        public string Describe()
            => Body + " " + Kind + (skin ? " skin=" + skin.name : "") + (Why.Length > 0 ? " (" + Why + ")" : "")
               + " leg=" + legLen.ToString("0.00") + " h=" + height.ToString("0.00")
               + (thighL ? " thigh=" + thighL.name : "") + (upL ? " arm=" + upL.name : "")
               + (top ? " top=" + top.name : "") + (fingers.Count > 0 ? " fingers=" + fingers.Count : "")
               + (hasHeadRest ? " headRest" : "");

        //"mixamorig:LeftUpLeg" -> mixamorig leftupleg ; "mixamorig1_LeftArm" likewise.
        //A trailing L/R after a lowercase letter is also added as a token of its own.
        private static string[] Tokens(string n)
        {
            // Splits on spaces, dots, underscores, hyphens, colons, pipes and slashes, so "Bip01 L
            // Thigh" gives bip01, l, thigh.
            List<string> t = Regex.Split(n.ToLowerInvariant(), "[ ._\\-:|/]+").Where(x => x.Length > 0).ToList();
            // Matches on the original case, so "UpperArmL" also adds upperarm and l, while the
            // split alone only gives upperarml.
            Match roblox = Regex.Match(n, @"^(.*[a-z])([LR])$");
            if (roblox.Success) { t.Add(roblox.Groups[1].Value.ToLowerInvariant()); t.Add(roblox.Groups[2].Value.ToLowerInvariant()); }
            return t.ToArray();
        }

        private static int Side(string[] t)
        {
            // Left is tested first, so a name with both left and right tokens counts as left; a
            // name with neither gives 0.
            if (t.Contains("l") || t.Contains("left")) return -1;
            if (t.Contains("r") || t.Contains("right")) return 1;
            return 0;
        }

        //exact words, or a tail of at least five letters
        private static bool Has(string[] t, params string[] keys)
            => t.Any(x => keys.Any(k => x == k || (x.EndsWith(k) && k.Length >= 5)));

        //the limb we keep descending is the one holding the most bones, not an accessory hanging off it
        private static Transform MainChild(Transform t)
        {
            // Counts each child's whole subtree including the child; on a tie the first child
            // wins, and a leaf returns null.
            Transform best = null; int bc = -1;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform ch = t.GetChild(i);
                int c = ch.GetComponentsInChildren<Transform>(true).Length;
                if (c > bc) { bc = c; best = ch; }
            }
            return best;
        }

        private static EggRig Analyse(CharacterBody b, Transform m)
        {
            EggRig r = new EggRig { model = m, Body = EggNet.BodyName(b), made = Time.time };

            // Meshes with 8 bones or fewer are ignored; those with 120 or more bones rank first,
            // then the one with the most vertices.
            SkinnedMeshRenderer skin = m.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(x => x.enabled && x.gameObject.activeInHierarchy && x.sharedMesh && x.bones != null && x.bones.Length > 8)
                .OrderByDescending(x => x.bones.Length >= 120 ? 1 : 0)   //a full rig beats a smaller mesh
                .ThenByDescending(x => x.sharedMesh.vertexCount)
                .FirstOrDefault();

            Transform proot = m;
            IEnumerable<Transform> all = m.GetComponentsInChildren<Transform>(true);

            if (skin)
            {
                r.skin = skin;
                proot = skin.transform.parent ? skin.transform.parent : m;
                Transform[] bones = skin.bones;
                //only the bones the mesh actually weights
                HashSet<int> seen = new HashSet<int>();
                // Reading weights can fail; clearing seen then makes the code below treat every
                // bone as weighted.
                try
                {
                    if (skin.sharedMesh.isReadable)
                        foreach (BoneWeight w in skin.sharedMesh.boneWeights)
                        {
                            if (w.weight0 > 0) seen.Add(w.boneIndex0);
                            if (w.weight1 > 0) seen.Add(w.boneIndex1);
                            if (w.weight2 > 0) seen.Add(w.boneIndex2);
                            if (w.weight3 > 0) seen.Add(w.boneIndex3);
                        }
                }
                catch { seen.Clear(); }

                //unreadable mesh: every bone counts
                List<Transform> weighted = seen.Count > 0
                    ? seen.Where(i => i >= 0 && i < bones.Length && bones[i]).Select(i => bones[i]).ToList()
                    : bones.Where(x => x).ToList();

                //head and hand bones count even when nothing is weighted to them
                foreach (Transform bt in bones)
                    if (bt && !weighted.Contains(bt))
                    {
                        string[] tk = Tokens(bt.name);
                        if (tk.Contains("head") || tk.Contains("hand")) weighted.Add(bt);
                    }
                // Weighted bones come first, so Find's first match prefers a bone that actually
                // moves the mesh over an unweighted one with the same name.
                all = weighted.Concat(bones.Where(x => x && !weighted.Contains(x))).ToList();
                r.Why = "weighted bones " + weighted.Count + "/" + bones.Length;
            }

            // Materialised once because Find scans it again for each limb and side.
            Transform[] all2 = all.ToArray();

            // Returns the first transform whose tokens pass the test and whose side matches
            // exactly, so names with no side token are never picked for a limb.
            Transform Find(System.Func<string[], bool> pred, int side)
                => all2.FirstOrDefault(x => { string[] t = Tokens(x.name); return pred(t) && Side(t) == side; });

            foreach (int side in new[] { -1, +1 })
            {
                // "Thigh_L" gives thigh and l and is taken as the left thigh; twist and end bones
                // are skipped.
                Transform th = Find(t => Has(t, "thigh", "upperleg", "upleg", "uppperleg") && !Has(t, "twist", "end"), side);
                // Also accepts names that split into separate "upper" and "arm" tokens.
                Transform up = Find(t => (Has(t, "upperarm", "uparm") || (t.Contains("upper") && t.Contains("arm"))) && !Has(t, "twist", "end"), side);
                if (side < 0) { r.thighL = th; r.upL = up; }
                else { r.thighR = th; r.upR = up; }
            }
            // Head takes no side, and head bones were added to the weighted list, so a real head
            // bone comes before other matches.
            r.head = all2.FirstOrDefault(x => Tokens(x.name).Contains("head"));

            //calves, feet, forearms and hands follow the child chain that holds the most rig bones
            HashSet<Transform> set = new HashSet<Transform>(all2);
            // Picks the child that has the most rig bones under it; if no child is a rig bone it
            // falls back to MainChild, and a null input gives null, so a missing thigh leaves its
            // calf and foot empty.
            Transform Next(Transform t)
            {
                if (!t) return null;
                Transform best = null; int bc = -1;
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform ch = t.GetChild(i);
                    if (!set.Contains(ch)) continue;
                    int c = ch.GetComponentsInChildren<Transform>(true).Count(set.Contains);
                    if (c > bc) { bc = c; best = ch; }
                }
                return best ?? MainChild(t);
            }
            r.calfL = Next(r.thighL); r.calfR = Next(r.thighR);
            r.footL = Next(r.calfL);  r.footR = Next(r.calfR);
            r.foreL = Next(r.upL);    r.foreR = Next(r.upR);
            r.handL = Next(r.foreL);  r.handR = Next(r.foreR);

            //shared ancestry of the two legs
            if (r.thighL && r.thighR)
            {
                // Collects the right thigh's ancestors below the model, then climbs from the left
                // thigh to the first shared one, the hips; x stays null when there is none.
                Transform x = r.thighL; HashSet<Transform> aset = new HashSet<Transform>();
                for (Transform p = r.thighR; p && p != m; p = p.parent) aset.Add(p);
                while (x && !aset.Contains(x)) x = x.parent;
                Transform anc = x;
                //climb to the highest bone still below the model, the mesh's parent and the body
                while (anc && anc.parent && anc.parent != m && anc.parent != proot && anc.parent != b.gameObject.transform) anc = anc.parent;
                r.top = anc;
                r.spine = x;          //hips
            }

            //height from the head down to the lower foot, otherwise from the skinned meshes' bounds
            if (r.head && r.footL && r.footR)
                r.height = Mathf.Max(0.4f, (r.head.position.y - Mathf.Min(r.footL.position.y, r.footR.position.y)) * 1.12f);  //skull to soles + ear/hair room
            else
            {
                // Fallback height is the combined bounds of all enabled skinned meshes, clamped to
                // 0.4 through 12; with no such mesh the 1.8 default stays.
                SkinnedMeshRenderer[] rs = m.GetComponentsInChildren<SkinnedMeshRenderer>().Where(x => x.enabled).ToArray();
                if (rs.Length > 0)
                {
                    Bounds bd = rs[0].bounds;
                    foreach (SkinnedMeshRenderer rd in rs) bd.Encapsulate(rd.bounds);
                    r.height = Mathf.Clamp(bd.size.y, 0.4f, 12f);
                }
            }

            //listed bodies are never humanoid
            if (NonHumanoidBodies.Contains(r.Body)) { r.Why = "listed non-humanoid"; return r; }
            // Clears the earlier weighted-bone note so that each failing check below writes its
            // own reason.
            r.Why = "";

            // All six leg bones and the hip root are needed; otherwise the rig stays NonHumanoid.
            if (!r.thighL || !r.thighR || !r.calfL || !r.calfR || !r.footL || !r.footR || !r.top)
            {
                r.Why = "legs not found: " + (r.thighL ? "" : "thighL ") + (r.thighR ? "" : "thighR ") + (r.calfL ? "" : "calfL ")
                      + (r.calfR ? "" : "calfR ") + (r.footL ? "" : "footL ") + (r.footR ? "" : "footR ") + (r.top ? "" : "top");
                return r;
            }

            Vector3 worldUp = Vector3.up;
            // Cosine of the angle between thigh-to-calf and straight down: 1 for a hanging leg, 0
            // for a horizontal one.
            float dropL = Vector3.Dot((r.calfL.position - r.thighL.position).normalized, -worldUp);
            float dropR = Vector3.Dot((r.calfR.position - r.thighR.position).normalized, -worldUp);
            // Average of the two legs' thigh-calf-foot lengths, for example 0.45 + 0.45 per leg
            // gives 0.9.
            r.legLen = (Vector3.Distance(r.thighL.position, r.calfL.position) + Vector3.Distance(r.calfL.position, r.footL.position)
                      + Vector3.Distance(r.thighR.position, r.calfR.position) + Vector3.Distance(r.calfR.position, r.footR.position)) / 2f;

            bool fullRig = skin && skin.bones.Length >= 120;
            // legLen 0.9 gives a height of 1.935, which replaces any head-to-foot or bounds value.
            if (fullRig) r.height = r.legLen * 2.15f;  //thigh+calf+foot ≈ 47% of standing height here

            if (!fullRig)
            {
                // Full rigs skip this angle test.
                if (dropL < 0.45f || dropR < 0.45f)     //more than about 63° from straight down
                {
                    r.Why = "legs not hanging (" + dropL.ToString("0.0") + "," + dropR.ToString("0.0") + ")";
                    return r;
                }
            }
            // For full rigs the height is 2.15 × legLen, so this 15% test cannot fail for them;
            // for other rigs a leg length of 0.2 against a height of 1.8 (limit 0.27) is rejected.
            if (r.legLen < 0.15f * r.height) { r.Why = "legs too short"; return r; }

            // All six arm bones are needed and the body must not be listed; otherwise the legs are
            // still used and the rig becomes NoArms.
            bool armsOk = r.upL && r.upR && r.foreL && r.foreR && r.handL && r.handR && !NoArmBodies.Contains(r.Body);
            r.Kind = armsOk ? RigKind.Humanoid : RigKind.NoArms;
            if (!armsOk) r.Why = NoArmBodies.Contains(r.Body) ? "arms kept (listed)" : "arms not found";
            if (fullRig) RestData(r);
            return r;
        }

        private static void RestData(EggRig r)
        {
            try
            {
                Transform[] bones = r.skin.bones;
                // Linear search through the skin's bone array; -1 when the transform is not a skin
                // bone.
                int Idx(Transform t) { for (int i = 0; i < bones.Length; i++) if (bones[i] == t) return i; return -1; }
                Matrix4x4[] bind = r.skin.sharedMesh.bindposes;
                // Rest data needs one bind pose per bone; otherwise nothing is recorded.
                if (bind == null || bind.Length != bones.Length) return;
                foreach (Transform hand in new[] { r.handL, r.handR })
                    if (hand) foreach (Transform fg in hand.GetComponentsInChildren<Transform>(true))
                        if (fg != hand && fg.parent && fg.name.ToLowerInvariant().Contains("finger"))
                        {
                            int bi = Idx(fg), pi = Idx(fg.parent);
                            // Skipped when the finger or its parent has no bind pose.
                            if (bi < 0 || pi < 0) continue;
                            Matrix4x4 local = bind[pi] * bind[bi].inverse;   //the finger's rest pose relative to its parent
                            r.fingers.Add(fg); r.fingerRest.Add(local.rotation);
                        }
                int hi = r.head ? Idx(r.head) : -1;
                // The first bone's parent serves as the root that the head rest pose is relative
                // to.
                r.restRoot = bones.Length > 0 && bones[0] ? bones[0].parent : null;
                if (hi >= 0 && r.restRoot) { r.headRest = bind[hi].inverse; r.hasHeadRest = true; }
            }
            catch (System.Exception e) { r.fingers.Clear(); r.fingerRest.Clear(); r.hasHeadRest = false; EggNet.Log("RIG rest data failed " + e.Message); }
        }
    }
}
