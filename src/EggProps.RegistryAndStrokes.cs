/*
 * Builds a reception booth with a writable ledger, moves the camera for a player seated near the
 * "HAT-CHAIR" seat, and records paint strokes. Paint strokes are made by casting 2D points along
 * +Z onto world geometry. Ribbon and Blob append PStroke records to the shared paintStrokes list,
 * which ResetPaint empties. The path helpers produce the point lists that Ribbon consumes, and
 * Drips adds more hanging ribbons under an existing one. The head lookup works in a fixed order:
 * CollectHead fills headCands, SampleHead reads it, and BuildShelf runs both, lays a ledge mesh on
 * the result and then clears headCands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DorroRa
{
    public static partial class EggProps
    {
        /// <summary>
        /// Builds every booth piece under r, sized relative to ctr, which sits 0.35 units ahead of
        /// the egg along Forward. It reads d.seats[0], so the def needs at least one seat.
        /// </summary>
        static void BuildRegistry(Transform r, EggDef d)
        {
            Quaternion yaw = Quaternion.Euler(0f, d.yaw, 0f);
            Vector3 fd = d.Forward, rt = d.Right, up = Vector3.up;
            // The booth stands on the seat's height rather than the egg's, so its base meets the
            // ground where the seat is.
            float floor = d.seats[0].y;
            Vector3 ctr = new Vector3(d.pos.x, floor, d.pos.z) + fd * 0.35f;
            // Counter booth built from wood-textured boxes.
            var wood = Lit("boothwood", Wood, new Color(0.72f, 0.62f, 0.5f));
            var dark = Lit("boothdark", Wood, new Color(0.38f, 0.28f, 0.2f));
            var roofMat = Lit("boothroof", Recon.Tex("sa00zobj103_0.png"),
                new Color(0.85f, 0.85f, 0.85f));
            // The desk spans 0 to 1.0 above the floor. Its 0.75 by 2.0 footprint turned by yaw-90
            // matches the booth_desk collider below, which swaps X and Z and adds the 90 degrees
            // back.
            Part(r, "hl_desk", BoxMesh(new Vector3(0.75f, 1.0f, 2.0f), WoodRect), wood, ctr + up * 0.5f,
                Quaternion.Euler(0f, d.yaw - 90f, 0f), true);
            // Centred at 1.025 with 0.05 thickness, the top fills 1.0 to 1.05, directly on the
            // desk, and overhangs it by 0.05 on each side.
            Part(r, "desktop", BoxMesh(new Vector3(0.85f, 0.05f, 2.1f), WoodRect), dark,
                ctr + up * 1.025f, Quaternion.Euler(0f, d.yaw - 90f, 0f), true);
            // A 2.6-high wall centred at 1.3 rests on the floor, 1.4 units ahead of the counter.
            Vector3 backPos = ctr + fd * 1.4f;
            Part(r, "backwall", BoxMesh(new Vector3(0.12f, 2.6f, 2.6f), WoodRect), wood,
                backPos + up * 1.3f, Quaternion.Euler(0f, d.yaw - 90f, 0f), true);
            // Two posts, mirrored 1.25 units to each side and 0.45 behind ctr; their 2.7 height
            // centred at 1.35 starts at the floor.
            foreach (float side in new float[] { -1f, 1f })
                Part(r, "post", BoxMesh(new Vector3(0.14f, 2.7f, 0.14f), WoodRect), dark,
                    ctr - fd * 0.45f + rt * (side * 1.25f) + up * 1.35f, yaw, true);
            // The UV rectangle maps only part of the roof texture, and the extra -12 degree turn
            // about the local X axis tilts the slab.
            Part(r, "roof", BoxMesh(new Vector3(3f, 0.08f, 2.4f), new Vector4(0.76f, 0.13f, 0.99f, 0.42f)),
                roofMat, ctr + fd * 0.45f + up * 2.78f, yaw * Quaternion.Euler(-12f, 0f, 0f), true);
            Part(r, "sign", QuadMesh(0.9f, 0.45f), Unlit("uketsuke",
                    PropTex("sign_uketsuke.png", true), Color.white, 2460),
                ctr - fd * 0.53f + up * 2.38f, Quaternion.LookRotation(fd), false);
            // Ledger: a sheet of paper lying on the desk, with a header and a TMP text line.
            var paperMat = Lit("ledgerpaper", null, new Color(0.93f, 0.90f, 0.80f));
            // Paper layers stack upward: the desktop ends at 1.05, the paper spans 1.05 to 1.08,
            // the header sits at 1.083 and the text at 1.084, so no two layers share a height.
            Part(r, "ledger", BoxMesh(new Vector3(0.62f, 0.03f, 0.44f), new Vector4(0f, 0f, 1f, 1f)), paperMat,
                ctr + up * 1.065f - fd * 0.05f, Quaternion.Euler(0f, d.yaw - 90f, 0f), true);
            Part(r, "ledgerheader", QuadMesh(0.36f, 0.09f), Unlit("ledgerhdr", PropTex("ledger_header.png", true), Color.white, 2460),
                ctr + up * 1.083f + fd * 0.1f, Quaternion.LookRotation(-up, fd), false);
            // If creating the text fails, the error is logged and the rest of the booth is still
            // built; ledgerText keeps whatever object was made before the failure.
            try
            {
                ledgerText = new GameObject("ledgertext");
                ledgerText.transform.SetParent(r, false);
                ledgerText.transform.position = ctr + up * 1.084f - fd * 0.1f;
                // Forward points down and up points along Forward, so the text lies flat, readable
                // from above, with its top toward the back wall.
                ledgerText.transform.rotation = Quaternion.LookRotation(-up, fd);
                var tmp = ledgerText.AddComponent<TextMeshPro>();
                // OrderByDescending is a stable sort, so fonts without "Bomb" keep their discovery
                // order. If no font is loaded at all, the component's own font is left in place.
                var ourFont = TMP_Settings.defaultFontAsset;
                // Without a default font asset, fall back to any loaded font, preferring one named "Bomb".
                if (ourFont is null)
                    ourFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                        .OrderByDescending(x => x.name.Contains("Bomb") ? 1 : 0)
                        .FirstOrDefault();
                if (ourFont) tmp.font = ourFont;
                EggNet.Log("LEDGER font " + (ourFont ? ourFont.name : "none"));
                tmp.fontSize = 0.32f;
                tmp.color = new Color(0.12f, 0.1f, 0.08f);
                tmp.alignment = TextAlignmentOptions.Top;
                // The text box is 0.36 wide, the same width as the header quad. With wrapping off,
                // a long line runs past the box instead of breaking.
                tmp.rectTransform.sizeDelta = new Vector2(0.36f, 0.24f);
                tmp.text = "";
                tmp.enableWordWrapping = false;
            }
            catch (Exception ex) { EggNet.Log("LEDGER text unavailable " + ex.Message); }
            // Collider heights (1.1 for the desk, 2.6 for the wall) cover the desktop top at 1.05
            // and the full wall.
            Col(r, "booth_desk", ctr + up * 0.55f, new Vector3(2f, 1.1f, 0.75f), d.yaw - 90f + 90f);
            Col(r, "booth_back", backPos + up * 1.3f, new Vector3(2.6f, 2.6f, 0.12f), d.yaw);
        }

        // Seated at the desk: look forward over the desktop at the hat,
        // and restore the normal camera when leaving the seat.
        static void TickGalleryCamera()
        {
            var lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody b = lu?.cachedBody;
            var ctp = b ? b.GetComponent<CameraTargetParams>() : null;
            // When the body or its CameraTargetParams changes, the override is taken off the old
            // component first. The Unity truth test skips an old component that has already been
            // destroyed.
            if (galCtp && galCtp != ctp && galHandle.isValid)
                galHandle = galCtp.RemoveParamsOverride(galHandle, 0.3f);
            // The handle is reset to default so isValid reads false for the new component, and the
            // next seated check adds a fresh override.
            if (ctp != galCtp) { galCtp = ctp; galHandle = default; }
            if (!ctp) return;
            var def = EggDefs.Get("HAT-CHAIR");
            if (def == null) return;
            Vector3 fp = b.footPosition, seat = def.seats[0];
            // Seated means within 10 units of the seat horizontally and between 0.5 below and 2.5
            // above it. For example, a foot offset of (3, 0, 4) is 5 away, so it counts as seated.
            bool seated = new Vector2(fp.x - seat.x, fp.z - seat.z).magnitude < 10f
                          && fp.y > seat.y - 0.5f && fp.y < seat.y + 2.5f;
            if (seated && !galHandle.isValid)
            {
                // Starts from the body's own camera data, or basic when it has none. It then sets
                // the camera 6 units behind the pivot and narrows the pitch to -8..7.
                var data = ctp.cameraParams ? ctp.cameraParams.data : CharacterCameraParamsData.basic;
                data.pivotVerticalOffset = 0.1f;
                data.idealLocalCameraPos = new Vector3(0f, 0f, -6.0f);
                data.minPitch = -8f; data.maxPitch = 7f;
                var req = new CameraTargetParams.CameraParamsOverrideRequest
                    { cameraParamsData = data, priority = 0.55f };
                galHandle = ctp.AddParamsOverride(req, 0.4f);
            }
            else if (!seated && galHandle.isValid)
                galHandle = ctp.RemoveParamsOverride(galHandle, 0.5f);
        }

        /// <summary>
        /// Only empties the stroke list and drops the references; nothing here destroys the
        /// GameObjects.
        /// </summary>
        static void ResetPaint()
        {
            paintStrokes.Clear();
            paintMesh = null;
            paintGo = null;
            bucket = null;
            bucketShadow = null;
            bucketTrack = null;
            paintShown = -1f;
            paintFinal = false;
            groundSplat = null;
        }

        // Project an XY point onto the world along +Z; hits nearer than z = 95 are rejected.
        static bool Proj(Vector2 xy, out Vector3 p)
        {
            // Callers get the zero vector when the cast misses or is rejected.
            p = default;
            RaycastHit hit;
            // The ray starts at z = 60 and travels 260 units, so it reaches z = 320. It tests only
            // the world layer and ignores triggers.
            if (!Physics.Raycast(new Vector3(xy.x, xy.y, 60f), Vector3.forward, out hit, 260f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            if (hit.point.z < 95f) return false;
            // Paint lifts 0.16 along the surface normal and 0.06 back toward the viewer. For a hit
            // at z = 100 with normal (0,0,-1), the result is z = 99.78.
            p = hit.point + hit.normal * 0.16f - Vector3.forward * 0.06f;
            return true;
        }

        /// <summary>
        /// Turns a 2D path into a ribbon of left and right edge points cast onto the world. On
        /// success it registers the stroke in paintStrokes; it returns null when fewer than two
        /// points remain.
        /// </summary>
        static PStroke Ribbon(List<Vector2> path, float width, Color32 col, float t0, float speed,
            bool easeOut = true, float taper = 0f, float bulb = 0f)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i + 1 < path.Count; i++)
            {
                float len = Vector2.Distance(path[i], path[i + 1]);
                // Resamples each segment to a spacing of at most 0.35. A 1.0-long segment gets
                // ceil(2.86) = 3 points at t = 0, 1/3 and 2/3, and the final path point is added
                // once after the loop.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.35f));
                for (int j = 0; j < steps; j++) pts.Add(Vector2.Lerp(path[i], path[i + 1], (float)j / steps));
            }
            pts.Add(path[path.Count - 1]);
            int count = pts.Count;
            if (count < 2) return null;
            var s = new PStroke
            {
                kind = 0, L = new Vector3[count], R = new Vector3[count], ok = new bool[count],
                arc = new float[count], n = count, col = col, t0 = t0, easeOut = easeOut
            };
            float total = 0f;
            for (int i = 0; i < count; i++)
            {
                if (i > 0) total += Vector2.Distance(pts[i], pts[i - 1]);
                // arc holds the distance along the path up to each point, and Drips later uses it
                // to place drips in time.
                s.arc[i] = total;
                // The direction is a central difference of the neighbouring points, one-sided at
                // the ends, and nrm is its left-hand perpendicular.
                Vector2 dir = (pts[Mathf.Min(count - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
                Vector2 nrm = new Vector2(-dir.y, dir.x);
                float f = (float)i / (count - 1);
                // Taper narrows the ribbon linearly to width*(1-taper) at the end. Bulb swells the
                // last 12 percent with a sine that peaks at f = 0.94. With width 1, taper 0.3 and
                // bulb 0.7, f = 0.94 gives 0.718 * 1.7 = 1.22.
                float w = width * (1f - taper * f)
                          * (bulb > 0f && f > 0.88f ? 1f + bulb * Mathf.Sin((f - 0.88f) / 0.12f * Mathf.PI) : 1f);
                // Perlin noise varies the width by roughly 0.92 to 1.08 at each position.
                w *= 0.92f + 0.16f * Mathf.PerlinNoise(pts[i].x * 0.37f, pts[i].y * 0.37f);
                bool okL = Proj(pts[i] + nrm * w * 0.5f, out s.L[i]);
                bool okR = Proj(pts[i] - nrm * w * 0.5f, out s.R[i]);
                // A point is usable only if both edges hit and their depths differ by less than
                // max(2.5, 1.6w). This drops points whose edges land on surfaces at very different
                // depths.
                s.ok[i] = okL & okR && Mathf.Abs(s.L[i].z - s.R[i].z) < Mathf.Max(2.5f, w * 1.6f);
            }
            // Duration is length divided by speed, with a floor of 0.25; for example, 10 units at
            // speed 4 gives 2.5.
            s.dur = Mathf.Max(0.25f, total / speed);
            paintStrokes.Add(s);
            return s;
        }

        /// <summary>
        /// An 18-point splat with a fixed 0.18 duration. Each rim radius is jittered to
        /// 0.75r..1.25r by the seeded generator, so the same seed always gives the same shape.
        /// </summary>
        static PStroke Blob(Vector2 c, float r, Color32 col, float t0, int seed)
        {
            var s = new PStroke { kind = 1, n = 18, col = col, t0 = t0, dur = 0.18f, L = new Vector3[18], ok = new bool[18] };
            // When the centre misses, nothing is registered and null is returned.
            if (!Proj(c, out s.center)) return null;
            var rng = new System.Random(seed);
            for (int i = 0; i < 18; i++)
            {
                float a = i * Mathf.PI * 2f / 18f;
                float rr = r * (0.75f + 0.5f * (float)rng.NextDouble());
                s.ok[i] = Proj(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr, out s.L[i]);
                // A rim point that misses collapses onto the centre, so the outline stays closed.
                if (!s.ok[i]) s.L[i] = s.center;
            }
            paintStrokes.Add(s);
            return s;
        }

        /// <summary>
        /// Returns seg+1 points, so with turns = 1 the last point repeats the first and closes the
        /// loop.
        /// </summary>
        static List<Vector2> Circle(Vector2 c, float r, int seg, float a0 = 0f, float turns = 1f)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= seg; i++)
            {
                float a = a0 + i * Mathf.PI * 2f * turns / seg;
                p.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            return p;
        }
        static List<Vector2> Spiral(Vector2 c, float r0, float r1, float turns, int seg, float a0 = 0f)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= seg; i++)
            {
                // The radius moves linearly from r0 to r1 while the angle covers the given number
                // of turns.
                float f = (float)i / seg, a = a0 + f * turns * Mathf.PI * 2f, r = Mathf.Lerp(r0, r1, f);
                p.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            return p;
        }
        static List<Vector2> Pts(Face f, params float[] uv)
        {
            var p = new List<Vector2>();
            // Maps each (u, v) pair through f.P; an odd trailing value is ignored.
            for (int i = 0; i + 1 < uv.Length; i += 2) p.Add(f.P(uv[i], uv[i + 1]));
            return p;
        }
        // Catmull-Rom through waypoints.
        static List<Vector2> Smooth(List<Vector2> p, int sub = 6)
        {
            var o = new List<Vector2>();
            for (int i = 0; i + 1 < p.Count; i++)
            {
                // At the ends, the neighbouring control points are clamped to the first and last
                // waypoints.
                Vector2 p0 = p[Mathf.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Mathf.Min(p.Count - 1, i + 2)];
                for (int j = 0; j < sub; j++)
                {
                    // t runs from 0 to (sub-1)/sub, and at t = 0 the formula returns p1 exactly.
                    // The output has (n-1)*sub+1 points; 4 waypoints with sub 6 give 19.
                    float t = (float)j / sub, t2 = t * t, t3 = t2 * t;
                    o.Add(0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                                  + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            o.Add(p[p.Count - 1]);
            return o;
        }
        /// <summary>
        /// Hangs drip ribbons below the lower edge of a ribbon stroke; blobs and null strokes are
        /// ignored.
        /// </summary>
        static void Drips(PStroke s, float width, int seed, float chance = 0.5f)
        {
            if (s == null || s.kind != 0) return;
            var rng = new System.Random(seed);
            // The first drip can appear after 1.5 to 3.5 units of arc.
            float next = 1.5f + (float)rng.NextDouble() * 2f;
            for (int i = 0; i < s.n; i++)
            {
                if (s.arc[i] < next || !s.ok[i]) continue;
                // The next spacing of max(2.6, 1.2*width) plus up to 3.2 is set before the chance
                // roll, so a skipped drip still uses up its slot.
                next = s.arc[i] + Mathf.Max(2.6f, width * 1.2f) + (float)rng.NextDouble() * 3.2f;
                if (rng.NextDouble() > chance) continue;
                // The drip starts from whichever edge is lower in Y, 0.4 above it, and runs 2.6 to
                // 8.6 units straight down with a wobble of up to 0.12.
                Vector3 edge = s.L[i].y < s.R[i].y ? s.L[i] : s.R[i];
                Vector2 e = new Vector2(edge.x, edge.y + 0.4f);
                float len = 2.6f + (float)rng.NextDouble() * 6f;
                var path = new List<Vector2>();
                for (int k = 0; k <= 8; k++)
                {
                    float f = k / 8f;
                    path.Add(e + new Vector2(Mathf.Sin(f * 5f + seed) * 0.12f, -len * f));
                }
                // The drip starts 0.25 after the parent stroke's reveal reaches this point. With
                // t0 = 1, dur = 4 and arc 5 of 20, that is 1 + 1 + 0.25 = 2.25.
                float t0 = s.t0 + s.dur * (s.arc[i] / Mathf.Max(0.01f, s.arc[s.n - 1])) + 0.25f;
                // Speed 1, taper 0.3 and bulb 0.7 make the drip thin toward a swollen tip. The
                // duration computed by Ribbon is then replaced with 2.8 to 6.2.
                var d = Ribbon(path, Mathf.Clamp(width * 0.4f, 0.55f, 1.5f), s.col, t0, 1f, true, 0.3f, 0.7f);
                if (d != null) d.dur = 2.8f + (float)rng.NextDouble() * 3.4f;
            }
        }
        // ---- Head surface lookup ---------------------------------------------------------
        // Highest point of the collected head triangles under an XZ position, with its UVs and renderer.
        static bool SampleHead(Vector2 xz, out float y, out Vector2 uv, out Vector2 uv1, out MeshRenderer mr)
        {
            // Reads headCands, so CollectHead must run first. y stays at float.MinValue when
            // nothing is hit.
            y = float.MinValue; uv = uv1 = Vector2.zero; mr = null;
            if (headCands == null) return false;
            foreach (var cand in headCands)
            {
                var p = cand.p;
                for (int i = 0; i + 2 < p.Length; i += 3)
                {
                    var a = p[i]; var b = p[i + 1]; var c = p[i + 2];
                    // A cheap XZ bounding-box test before the barycentric solve.
                    if (xz.x < Mathf.Min(a.x, b.x, c.x) || xz.x > Mathf.Max(a.x, b.x, c.x)) continue;
                    if (xz.y < Mathf.Min(a.z, b.z, c.z) || xz.y > Mathf.Max(a.z, b.z, c.z)) continue;
                    float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    // Triangles that collapse to a line in XZ, such as vertical walls, are
                    // skipped.
                    if (Mathf.Abs(d) < 1e-7f) continue;
                    float u = ((b.z - c.z) * (xz.x - c.x) + (c.x - b.x) * (xz.y - c.z)) / d;
                    float v = ((c.z - a.z) * (xz.x - c.x) + (a.x - c.x) * (xz.y - c.z)) / d;
                    float w = 1f - u - v;
                    // The small negative tolerance lets points exactly on shared edges count. The
                    // weights u, v and w belong to corners a, b and c.
                    if (u < -1e-4f || v < -1e-4f || w < -1e-4f) continue;
                    float yy = u * a.y + v * b.y + w * c.y;
                    if (yy <= y) continue;
                    y = yy;
                    // Both UV sets are interpolated with the same weights as the height.
                    uv = u * cand.u0[i] + v * cand.u0[i + 1] + w * cand.u0[i + 2];
                    uv1 = u * cand.u1[i] + v * cand.u1[i + 1] + w * cand.u1[i + 2];
                    mr = cand.mr;
                }
            }
            return mr != null;
        }
        // Gathers the opaque world triangles of the stage pack's render groups near C (XZ).
        static void CollectHead(Vector3 C, float rad)
        {
            // Always replaces the list, even when no pack exists, which leaves an empty list.
            headCands = new List<HeadTris>();
            var pack = StageBuilder.Pack;
            if (pack == null) return;
            foreach (var mr in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (!mr || !mr.enabled || mr.gameObject.layer != LayerIndex.world.intVal) continue;
                string nm = mr.gameObject.name;
                int u2 = nm.LastIndexOf('_');
                // Renderer names must end in an underscore and a group index that is valid for the
                // pack.
                if (u2 < 0 || nm.StartsWith("sky")) continue;
                int g;
                if (!int.TryParse(nm.Substring(u2 + 1), out g) || g < 0 || g >= pack.groups.Count) continue;
                if (!mr.transform.parent || mr.transform.parent.name != "Render") continue;
                Bounds bb = mr.bounds;
                // Skips renderers whose XZ bounds, grown by rad, do not reach C.
                if (C.x < bb.min.x - rad || C.x > bb.max.x + rad || C.z < bb.min.z - rad || C.z > bb.max.z + rad) continue;
                var grp = pack.groups[g];
                // Groups whose material has alpha set are left out.
                if (pack.materials[grp.mat].alpha) continue;
                var vv = new List<Vector3>(); var u0 = new List<Vector2>(); var u1 = new List<Vector2>();
                // Pack positions are flat arrays (three floats per vertex, two per UV) and are
                // compared with C directly, as world coordinates.
                for (int i = 0; i + 2 < grp.idx.Length; i += 3)
                {
                    // keep triangles with any corner within rad+4 of C in XZ
                    bool near = false;
                    for (int c = 0; c < 3; c++)
                    {
                        int j = grp.idx[i + c];
                        float dx = grp.pos[j * 3] - C.x, dz = grp.pos[j * 3 + 2] - C.z;
                        // With rad 1.55, a corner counts within 5.55 units, a squared distance of
                        // about 30.8.
                        if (dx * dx + dz * dz < (rad + 4f) * (rad + 4f)) near = true;
                    }
                    if (!near) continue;
                    for (int c = 0; c < 3; c++)
                    {
                        int j = grp.idx[i + c];
                        vv.Add(new Vector3(grp.pos[j * 3], grp.pos[j * 3 + 1], grp.pos[j * 3 + 2]));
                        u0.Add(new Vector2(grp.uv0[j * 2], grp.uv0[j * 2 + 1]));
                        u1.Add(new Vector2(grp.uv1[j * 2], grp.uv1[j * 2 + 1]));
                    }
                }
                if (vv.Count > 0)
                    headCands.Add(new HeadTris { p = vv.ToArray(), u0 = u0.ToArray(), u1 = u1.ToArray(), mr = mr });
            }
        }
        // ---- Shelf: a 10-sided ledge laid onto the head mesh at the egg position -----------
        // The egg is raised onto the ledge top and the seat is dropped to the ground in front of it.
        static void BuildShelf(Transform r, EggDef d)
        {
            // The fixed seed 606 gives the same ledge outline every time it is built.
            MeshBuf k = default;
            Vector3 fd = d.Forward;
            Vector3 C = new Vector3(d.pos.x, 0f, d.pos.z);
            double t0 = PelvitiaTime.Now;
            CollectHead(C, 1.55f);
            MeshRenderer mr;
            float yC;
            // The centre's two UV sets go into k before any vertices are added. If there is no
            // surface under the centre, the build stops and the lookup is cleared.
            if (!SampleHead(new Vector2(C.x, C.z), out yC, out k.cuv, out k.cuv1, out mr))
            { EggNet.Log("PAINT shelf: no head mesh under it"); headCands = null; return; }
            var rng = new System.Random(606);
            float eaveY = float.MinValue, groundY = float.MaxValue;
            var tr = new Vector2[10]; var outp = new Vector2[10];
            // Ten inner points sit at 0.62 times 0.88..1.0, and ten outer points at 1.05 times
            // 0.9..1.1, starting 0.2 radians around.
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f + 0.2f;
                var ud = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float jit = 0.88f + 0.12f * (float)rng.NextDouble();
                tr[i] = new Vector2(C.x, C.z) + ud * 0.62f * jit;
                outp[i] = new Vector2(C.x, C.z) + ud * 1.05f * (0.9f + 0.2f * (float)rng.NextDouble());
            }
            float y; Vector2 a_, b_; MeshRenderer m_;
            // The top goes 0.04 above the highest surface under the inner ring and centre. groundY
            // is used only in the log.
            foreach (var wp in tr.Concat(new[] { new Vector2(C.x, C.z) }))
                if (SampleHead(wp, out y, out a_, out b_, out m_)) { eaveY = Mathf.Max(eaveY, y); groundY = Mathf.Min(groundY, y); }
            eaveY += 0.04f;
            k.v = new List<Vector3>(); k.uv = new List<Vector2>(); k.uvl = new List<Vector2>();
            var cap = new List<int>();
            int cBase = k.v.Count;
            AddVert(new Vector3(C.x, eaveY, C.z), new Vector2(C.x, C.z), ref k);
            for (int i = 0; i < 10; i++) AddVert(new Vector3(tr[i].x, eaveY, tr[i].y), tr[i], ref k);
            // The top is a fan from the centre vertex to the 10 rim vertices.
            for (int i = 0; i < 10; i++) { cap.Add(cBase); cap.Add(cBase + 1 + (i + 1) % 10); cap.Add(cBase + 1 + i); }
            int skirt = k.v.Count;
            for (int i = 0; i < 10; i++)
            {
                float edgeY, yy;
                // The outer edge follows the surface 0.04 below it but never rises within 0.03 of
                // the top. Where the surface is missing, the edge drops 0.30 below the top.
                if (SampleHead(outp[i], out yy, out a_, out b_, out m_)) edgeY = Mathf.Min(yy - 0.04f, eaveY - 0.03f);
                else edgeY = eaveY - 0.30f;
                AddVert(new Vector3(tr[i].x, eaveY, tr[i].y), tr[i], ref k);
                AddVert(new Vector3(outp[i].x, edgeY, outp[i].y), outp[i], ref k);
                // A lip 0.35 lower, pushed 10 percent farther from C, tucks the skirt under the
                // surface.
                AddVert(new Vector3(outp[i].x + (outp[i].x - C.x) * 0.1f, edgeY - 0.35f, outp[i].y + (outp[i].y - C.z) * 0.1f), outp[i], ref k);
            }
            for (int i = 0; i < 10; i++)
            {
                // Each rim column has 3 vertices; two bands of quads link it to the next column,
                // wrapping from 9 back to 0.
                int a = skirt + i * 3, b = skirt + ((i + 1) % 10) * 3;
                cap.Add(a); cap.Add(b); cap.Add(a + 1);
                cap.Add(b); cap.Add(b + 1); cap.Add(a + 1);
                cap.Add(a + 1); cap.Add(b + 1); cap.Add(a + 2);
                cap.Add(b + 1); cap.Add(b + 2); cap.Add(a + 2);
            }
            Mesh me = new Mesh { name = "paint_ledge" };
            me.SetVertices(k.v); me.SetUVs(0, k.uv); me.SetUVs(1, k.uvl); me.SetTriangles(cap, 0);
            me.RecalculateNormals(); me.RecalculateBounds();
            // If the centre's computed normal points down, every triangle's winding is reversed so
            // the ledge faces up.
            if (me.normals.Length > 0 && me.normals[0].y < 0f)
            {
                for (int i = 0; i < cap.Count; i += 3) { int s = cap[i + 1]; cap[i + 1] = cap[i + 2]; cap[i + 2] = s; }
                me.SetTriangles(cap, 0); me.RecalculateNormals();
            }
            // All 11 top vertices get a straight-up normal, so the flat top shades evenly.
            var normals = me.normals; for (int i = cBase; i <= cBase + 10; i++) normals[i] = Vector3.up; me.normals = normals;
            var go = Part(r, "paint_ledge", me, mr.sharedMaterials[0], Vector3.zero, Quaternion.identity, true);
            go.transform.position = Vector3.zero; go.transform.rotation = Quaternion.identity;
            go.layer = LayerIndex.world.intVal;
            // Borrowing the head renderer's materials, together with the sampled UVs, makes the
            // ledge look like the surface beneath it. The MeshCollider lets players stand on it.
            go.GetComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            go.AddComponent<MeshCollider>().sharedMesh = me;
            // The egg floats 0.62 above the ledge top. The seat moves 1.39 behind it and drops to
            // the ground there, or to 0.6 below the top if the ray finds nothing.
            d.pos = new Vector3(C.x, eaveY + 0.62f, C.z);
            Vector3 chairXZ = C - fd * 1.39f;
            if (d.seats.Count > 0)
            {
                RaycastHit gh;
                d.seats[0] = Physics.Raycast(new Vector3(chairXZ.x, eaveY + 3f, chairXZ.z), Vector3.down, out gh, 8f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? gh.point : new Vector3(chairXZ.x, eaveY - 0.6f, chairXZ.z);
            }
            // Pushes the new collider's transform to the physics engine so later queries see it
            // straight away.
            Physics.SyncTransforms();
            EggNet.Log("PAINT ledge at " + C.ToString("F2") + " top " + eaveY.ToString("F2") + " head " + groundY.ToString("F2") + ".." + (eaveY - 0.04f).ToString("F2") + " mat " + mr.sharedMaterials[0].name + "/" + mr.sharedMaterials.Length + " cands " + (headCands == null ? 0 : headCands.Count) + " " + ((PelvitiaTime.Now - t0) * 1000.0).ToString("0") + " ms");
            // The triangle copies are needed only during this build.
            headCands = null;
        }
    }
}
