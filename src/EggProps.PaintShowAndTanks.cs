/*
 * Drives two client-side set pieces: a timed paint show and a pair of holed metal tanks. Each
 * frame TickPaintShow reads the PAINT-EGG's shared start time, moves the bucket along a
 * pre-sampled track, grows a splat under its landing point, and calls SetPaint to rewrite the
 * shared vertex buffer pv before pushing it into paintMesh. paintFinal, paintShown, landT and
 * groundSplat carry the show's state between frames, and the QA methods shift or clear the egg's
 * start so the next tick redraws at a chosen age or restores the idle scene. BuildTanks builds
 * both tanks once through BuildTank, which punches holes into a cylindrical hull and adds both
 * wall faces, fittings, one mesh collider and per-tank extras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorroRa
{
    public static partial class EggProps
    {
        // ----------------------------------------------------- paint opening (client)
        static void SetPaint(float t)
        {
            // Rewrites pv for every stroke at show time t; a stroke's vertices start at s.v0, as
            // n+1 slots for a cover (centre then rim) or 2n slots for a ribbon (an L/R pair per
            // sample).
            foreach (var s in paintStrokes)
            {
                // c is the stroke's completion: 0 before s.t0, rising linearly over s.dur, held at
                // 1 afterwards; e.g. t0 = 2, dur = 4, t = 3 gives 0.25, and easeOut turns that
                // into 1 - 0.75² = 0.4375.
                float c = t < s.t0 ? 0f : Mathf.Clamp01((t - s.t0) / s.dur);
                if (s.easeOut) c = 1f - (1f - c) * (1f - c);
                if (s.kind == 1)
                {
                    // cover: a disc skin swelling out from the stroke's centre
                    float e = Mathf.SmoothStep(0f, 1f, c);
                    // The centre slot stays fixed while each rim slot slides from the centre to
                    // its final L[k], so at e = 0 the whole disc is collapsed to one point.
                    pv[s.v0] = s.center;
                    for (int k = 0; k < s.n; k++)
                        pv[s.v0 + 1 + k] = Vector3.Lerp(s.center, s.L[k], e);
                    continue;
                }
                // Ribbon case: arc holds cumulative length along the stroke, so d is how far the
                // tip has travelled, and j ends as the last sample already passed (arc[j] <= d).
                float d = c * s.arc[s.n - 1];
                int j = 0; while (j + 1 < s.n && s.arc[j + 1] <= d) j++;
                Vector3 tip = s.L[j], tipR = s.R[j];
                // Between samples the tip is interpolated along the current segment; a segment
                // shorter than 1e-4 uses a = 0 rather than dividing by its length.
                if (j + 1 < s.n)
                {
                    float seg = s.arc[j + 1] - s.arc[j];
                    float a = seg > 1e-4f ? (d - s.arc[j]) / seg : 0f;
                    tip = Vector3.Lerp(s.L[j], s.L[j + 1], a);
                    tipR = Vector3.Lerp(s.R[j], s.R[j + 1], a);
                }
                // The widened band behind the tip reaches at most 2.2 units, or 30% of a short
                // stroke: a 5-unit stroke gets lag 1.5.
                float lag = Mathf.Min(2.2f, s.arc[s.n - 1] * 0.3f);
                for (int k = 0; k < s.n; k++)
                {
                    // Samples already passed take their true L/R positions; every later sample is
                    // folded onto the tip so the ribbon shows no unpainted geometry.
                    if (k <= j && c > 0f)
                    {
                        var l = s.L[k]; var r = s.R[k];
                        float behind = d - s.arc[k];
                        // an un-finished stroke's painted part reaches WITH the band: inflate the
                        // cross-section around its midline as the tip approaches, so the stroke
                        // has one continuous leading edge instead of one vertex at a time
                        if (c < 1f && behind < lag)
                        {
                            // k2 widens the cross-section by 38% right at the tip (behind = 0
                            // gives 1.38) and eases back to 1 when behind reaches lag; e.g. lag
                            // 1.5, behind 0.75 gives 1 + 0.38·sin(π/4) ≈ 1.27.
                            float k2 = 1f + 0.38f * Mathf.Sin(Mathf.Clamp01(1f - behind / lag) * Mathf.PI * 0.5f);
                            var mid = (l + r) * 0.5f;
                            l = mid + (l - mid) * k2;
                            r = mid + (r - mid) * k2;
                        }
                        pv[s.v0 + 2 * k] = l;
                        pv[s.v0 + 2 * k + 1] = r;
                    }
                    else
                    {
                        // Samples not yet reached: before the stroke starts they all sit on L[0],
                        // a zero-area ribbon; mid-stroke they collapse onto the tip edge widened
                        // by 1.3 about its midpoint, close to the 1.38 the leading sample gets, so
                        // the front reads as one edge.
                        Vector3 speck = (tip + tipR) * 0.5f;
                        pv[s.v0 + 2 * k] = c <= 0f ? s.L[0] : (c >= 1f ? tip : speck + (tip - speck) * 1.3f);
                        pv[s.v0 + 2 * k + 1] = c <= 0f ? s.L[0] : (c >= 1f ? tipR : speck + (tipR - speck) * 1.3f);
                    }
                }
            }
        }

        /// <summary>
        /// Every step is timed from the egg's SharedLocal; nothing happens unless the egg,
        /// paintMesh and bucket all exist.
        /// </summary>
        static void TickPaintShow()
        {
            var e = EggNet.Egg("PAINT-EGG");
            if (!e || paintMesh == null || bucket == null) return;
            // Show not started: paintShown >= 0 means a show was drawn, so the bucket goes home,
            // paint and splat are hidden, and paintShown returns to -1 so this restore runs once.
            if (!e.SharedStarted)
            {
                if (bucketShadow && !bucketShadow.activeSelf) bucketShadow.SetActive(true);
                if (paintShown >= 0f) { paintShown = -1f; paintFinal = false; paintGo.SetActive(false);
                    bucket.transform.position = bucketHome; bucket.transform.rotation = bucketHomeRot;
                    if (groundSplat) groundSplat.SetActive(false); }
                return;
            }
            float t = Time.time - e.SharedLocal;
            // After the final frame is drawn nothing more is written until paintFinal is cleared
            // by QaPaintAge or QaPaintReset.
            if (paintFinal) return;
            if (!paintGo.activeSelf) { paintGo.SetActive(true); EggNet.Log("PAINT show begins (age " + t.ToString("0.0") + " s)"); }
            // The bucket plays back a track sampled at TrackHz; if TrackHz were 30, t = 0.5 would
            // read sample 15, and times past the end hold the last sample.
            int k = Mathf.Clamp(Mathf.FloorToInt(t * TrackHz), 0, bucketTrack.Length - 1);
            bucket.transform.position = bucketTrack[k];
            bucket.transform.rotation = bucketRot[k];
            // The bucket's shadow shows only while the track index is below 8.
            if (bucketShadow) { bool want = k < 8; if (bucketShadow.activeSelf != want) bucketShadow.SetActive(want); }
            // After 1.2 s the splat is created once at the track's final point; the groundSplat
            // check prevents repeats.
            if (t > 1.2f && !groundSplat && bucketTrack.Length > 0) GroundSplat(bucketTrack[bucketTrack.Length - 1]);
            // The splat stays hidden before touchdown, then grows in x and z from nothing to full
            // size over 0.4 s; 0.2 s after touchdown it is at half scale.
            if (groundSplat) { float g = Mathf.Clamp01((t - LandTime()) / 0.4f); groundSplat.SetActive(g > 0f);
                groundSplat.transform.localScale = new Vector3(g, 1f, g); }
            // Paint time is capped at ShowEnd so the last frame drawn is the finished state, after
            // which paintFinal stops further uploads.
            float w = Mathf.Min(t, ShowEnd);
            SetPaint(w);
            paintMesh.SetVertices(pv);
            paintShown = w;
            if (t >= ShowEnd) { paintFinal = true; EggNet.Log("PAINT show finished"); }
        }

        // the bucket's touchdown second (first track sample near its last waypoint)
        static float LandTime()
        {
            // landT caches the result; a negative value means it has not been found yet.
            if (landT >= 0f) return landT;
            var last = bucketTrack[bucketTrack.Length - 1];
            // The first sample within 0.5 units (squared distance 0.25) of the final point counts
            // as touchdown; the final sample always qualifies, so a non-empty track always sets
            // landT.
            for (int i = 0; i < bucketTrack.Length; i++)
                if ((bucketTrack[i] - last).sqrMagnitude < 0.25f) { landT = i / TrackHz; break; }
            return landT;
        }

        static void GroundSplat(Vector3 at)
        {
            // TickPaintShow calls this just before LandTime, so clearing the cache here makes
            // touchdown recompute for the current track.
            landT = -1f; // the next show re-finds its own touchdown second
            // a persistent orange flat where the thing hit
            var pts = new List<Vector3> { Vector3.zero };
            var uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var idx = new List<int>();
            // Fixed seed 5: the splat outline is identical every show.
            var rnd = new System.Random(5);
            const int k = 20; const float norm = 1.7f;
            for (int i = 0; i < k; i++)
            {
                // 20 rim points at even angles with radius 1.7 × (0.7..1.3), i.e. 1.19 to 2.21
                // units from the landing point.
                float a = i * Mathf.PI * 2f / k, rr = norm * (0.7f + 0.6f * (float)rnd.NextDouble());
                var wp = at + new Vector3(Mathf.Cos(a) * rr, 3f, Mathf.Sin(a) * rr);
                // Each rim point drops onto the world floor from 3 units above (ray length 8) and
                // keeps the landing height on a miss; the 0.04 lift sits it above the floor, and
                // positions are relative to at, where the part is placed.
                float fy = Physics.Raycast(wp, Vector3.down, out var hh, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hh.point.y : at.y;
                pts.Add(new Vector3(wp.x - at.x, fy - at.y + 0.04f, wp.z - at.z));
                uvs.Add(new Vector2(0.5f, 0.02f));
            }
            // Triangle fan around centre vertex 0; (i + 1) % k closes the last wedge back to rim
            // vertex 1.
            for (int i = 0; i < k; i++) { idx.Add(0); idx.Add(1 + (i + 1) % k); idx.Add(1 + i); }
            var m = new Mesh { name = "egg_puddle" };
            m.SetVertices(pts); m.SetUVs(0, uvs);
            // Every vertex gets the same orange colour; the splat is drawn with the paint mesh's
            // own material under the same parent.
            m.SetColors(Enumerable.Repeat((Color)new Color32(245, 120, 28, 255), pts.Count).ToList());
            m.SetTriangles(idx, 0);
            m.RecalculateBounds();
            groundSplat = Part(paintGo.transform.parent, "puddle", m,
                paintGo.GetComponent<MeshRenderer>().sharedMaterial, at, Quaternion.identity, false);
        }

        /// <summary>
        /// Turns the egg on and back-dates both its local and fixed-time starts by age seconds, so
        /// the next TickPaintShow draws that moment of the show.
        /// </summary>
        public static void QaPaintAge(float age)
        {
            var e = EggNet.Egg("PAINT-EGG");
            if (!e) return;
            e.SharedOn = true;
            e.SharedLocal = Time.time - age; e.SharedT0 = Time.fixedTime - age;
            paintFinal = false; // re-run SetPaint next frame at this age
            EggNet.Log("QA paint age " + age.ToString());
        }

        public static void QaPaintReset()
        {
            var e = EggNet.Egg("PAINT-EGG");
            if (!e) return;
            // Clears the egg's shared start times and its Done set, then marks it dirty so the
            // change is picked up.
            e.SharedOn = false; e.SharedT0 = -1f; e.SharedLocal = -1f; e.Done.Clear(); e.MarkDirty();
            // The Unity bool test turns a destroyed splat into a plain null reference while a live
            // one is kept.
            paintFinal = false; groundSplat = groundSplat ? groundSplat : null;
            EggNet.Log("QA paint reset");
        }

        // ---- madara guest voice: one line per session ----
        static void TickMadara(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            // The line plays only for an active session older than 2.6 s with MadaraLine on, and
            // only when voiced.Add returns true for the key serial·31 + 17.
            if (active && EggVoice.MadaraLine && t > 2.6f && voiced.Add(s.serial * 31u + 17u))
                EggVoice.Play("MadaraVillage", b);
        }

        // ----------------------------------------------------- the two madara tanks
        static void BuildTanks(Transform root)
        {
            // Both tanks hang under one TANK-EGG root registered in eggRoots.
            var tnk = new GameObject("TANK-EGG").transform; tnk.SetParent(root, false);
            eggRoots["TANK-EGG"] = tnk;
            // Pushes pending transform changes to physics so the floor raycasts in BuildTank see
            // the current scene.
            Physics.SyncTransforms();
            // First tank: radius 1, height 2.9, one small jagged hole bent slightly inward (bend
            // -0.11) facing direction (-0.35, -1).
            BuildTank(tnk, new Vector2(-205.45f, -84.35f), 1f, 2.9f,
                new[] { new Hole { theta = Ang(-0.35f, -1f), y = 1.55f, r = 0.12f,
                    jag = 0.4f, bendW = 0.16f, bend = -0.11f, petals = 7, seed = 3 } },
                chidori: true, rasengan: false, name: "chidori");
            // Second tank, 3.2 units further along -x: a small inward dent at ta + π and, on the
            // opposite side facing ta, a large hole (r 1.02) whose rim bends out and peels back.
            float ta = Ang(-.75f, -.66f);
            BuildTank(tnk, new Vector2(-208.65f, -84.35f), 1f, 2.9f, new[] {
                new Hole { theta = ta + Mathf.PI, y = 1.50f, r = 0.30f, jag = 0.35f,
                    bendW = 0.26f, bend = -0.11f, petals = 6, seed = 5 },
                new Hole { theta = ta, y = 1.45f, r = 1.02f, jag = 0.42f, bendW = 0.62f,
                    bend = .55f, peel = 0.38f, petals = 7, seed = 9, outward = true }
            }, chidori: false, rasengan: true, name: "rasengan");
            EggNet.Log("TANKS built at " + tnk.childCount + " parts");
        }

        /// <summary>
        /// Heading of direction (x, z) in the XZ plane, matching how the hull maps phi to (cos,
        /// sin).
        /// </summary>
        static float Ang(float x, float z) { return Mathf.Atan2(z, x); }

        /// <summary>
        /// Brings an angle into [-π, π], so angular distances across the seam are taken the short
        /// way.
        /// </summary>
        static float Wrap(float a)
        {
            while (a > Mathf.PI) a -= Mathf.PI * 2f;
            while (a < -Mathf.PI) a += Mathf.PI * 2f;
            return a;
        }

        // a hole's jagged edge radius along the direction phi
        static float Boundary(Hole h, float phi)
        {
            // Three sines weighted 0.5, 0.3 and 0.2 keep n within [-1, 1]; seed shifts their
            // phases so holes differ.
            float n = Mathf.Sin(phi * 3f + h.seed) * .5f + Mathf.Sin(phi * 7f + h.seed * 2.1f) * .3f
                    + Mathf.Sin(phi * 13f + h.seed * .7f) * .2f;
            // Radius swings by ±jag; e.g. r 1.02, jag 0.42 gives about 0.59 to 1.45.
            float r = h.r * (1f + h.jag * n);
            // For outward holes the rim stretches by up to 18% where sin(phi) < 0; with phi from
            // Atan2(dy, du) in BuildTank that is the half below the hole centre.
            if (h.outward) r *= 1f + .18f * Mathf.Clamp01(-Mathf.Sin(phi)); // cheek bulges to the side
            // Never less than 35% of r, so the noise cannot pinch the hole shut.
            return Mathf.Max(h.r * .35f, r);
        }

        // one shard of the tank: a small curled plate, its far edge ragged
        static Mesh Shard(float w, float h, float curl, System.Random rnd)
        {
            var pts = new List<Vector3>(); var uvs = new List<Vector2>(); var idx = new List<int>();
            // A grid of 4 rows by 5 columns; the last row (i == L) is narrowed to a random 60–100%
            // width, giving the ragged far edge.
            const int L = 3, Wn = 4;
            for (int i = 0; i <= L; i++) for (int j = 0; j <= Wn; j++)
            {
                float x = (j / (float)Wn - .5f) * w * (i == L ? .6f + .4f * (float)rnd.NextDouble() : 1f);
                float y = i / (float)L * h;
                // The plate curls up across its width: height is curl·4x²/w², reaching curl at the
                // side edges, plus a 0.15 rise along its length.
                pts.Add(new Vector3(x, curl * (x * x) / (w * w) * 4f + y * .15f, y));
                // UVs sample only a small patch around (0.3, 0.4) of the tank texture.
                uvs.Add(new Vector2(.3f + j * .02f, .4f + i * .02f));
            }
            for (int i = 0; i < L; i++) for (int j = 0; j < Wn; j++)
            {
                int p = i * (Wn + 1) + j;
                idx.Add(p); idx.Add(p + Wn + 1); idx.Add(p + 1);
                idx.Add(p + 1); idx.Add(p + Wn + 1); idx.Add(p + Wn + 2);
                // the reverse winding too, so the shard shows from both sides
                idx.Add(p); idx.Add(p + 1); idx.Add(p + Wn + 1);
                idx.Add(p + 1); idx.Add(p + Wn + 2); idx.Add(p + Wn + 1);
            }
            var m = new Mesh { name = "egg_shard" };
            m.SetVertices(pts); m.SetUVs(0, uvs); m.SetTriangles(idx, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // a wet puddle laid on the floor below the given point
        static void Puddle(Transform parent, Vector3 at, float r, float y)
        {
            var pts = new List<Vector3> { Vector3.zero };
            var uvs = new List<Vector2> { new Vector2(.5f, .5f) };
            var idx = new List<int>();
            // The seed comes from the x position, so the same spot always gives the same outline.
            var rnd = new System.Random((int)(at.x * 10f));
            const int k = 18;
            for (int i = 0; i < k; i++)
            {
                // 18 rim points with radius 0.65 to 1.2 times r.
                float a = i * Mathf.PI * 2f / k, rr = r * (.65f + .55f * (float)rnd.NextDouble());
                pts.Add(new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
                uvs.Add(new Vector2(.5f + Mathf.Cos(a) * .5f, .5f + Mathf.Sin(a) * .5f));
            }
            for (int i = 0; i < k; i++) { idx.Add(0); idx.Add(1 + (i + 1) % k); idx.Add(1 + i); }
            var m = new Mesh { name = "egg_wet" };
            m.SetVertices(pts); m.SetUVs(0, uvs); m.SetTriangles(idx, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            const int clear = 2480;
            // Drops onto the world floor from 2 units above (reach 5), falls back to the caller's
            // y on a miss, and sits the mesh 2.5 cm up.
            float fy = Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var g, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? g.point.y : y;
            Part(parent, "wet", m, Unlit("wet", SoftDot(), new Color(.16f, .22f, .28f, .55f), clear),
                new Vector3(at.x, fy + .025f, at.z), Quaternion.identity, false);
        }

        /// <summary>
        /// Builds one tank of radius R and height H at ground point c (x, z); each hole is placed
        /// on the unrolled wall by theta, its angle around the axis, and y, its height above the
        /// hull base.
        /// </summary>
        static void BuildTank(Transform parent, Vector2 c, float R, float H, Hole[] holes,
            bool chidori, bool rasengan, string name)
        {
            // rests on the floor
            float y0 = Physics.Raycast(new Vector3(c.x, 30f, c.y), Vector3.down, out var h,
                20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point.y : 17.1f;
            // The root sits on the floor hit by a ray from y 30 reaching 20 units down; without a
            // hit it uses 17.1.
            var root = new GameObject("tank_" + name); root.transform.SetParent(parent, false);
            root.transform.position = new Vector3(c.x, y0, c.y);
            const float lift = 0.42f;                 // vent gap below the bottom disc
            // mid is the centre of the hull's base, lift above the floor; hull, cap, ring, bottom
            // and collider are all placed from it.
            Vector3 mid = new Vector3(c.x, y0 + lift, c.y);

            // Both faces share TankTex's texture; the inner material only darkens it.
            var tex = TankTex(holes, R, H, chidori, rasengan);
            var man = Lit("tank_" + name, tex, Color.white);
            var inner = Lit("tankin_" + name, tex,
                new Color(.42f, .42f, .4f)); // interior: dim, same texture
            var bolt = Lit("tanksteel", null, new Color(.3f, .31f, .3f));

            // hull -------------------------------------------------- punched wall
            var vs = new Vector3[(168 + 1) * (80 + 1)]; var uvp = new Vector2[vs.Length];
            // 168 × 80 cells around and up the hull; vertices are 169 × 81 because column 168
            // repeats column 0 at angle 2π so U can reach 1, indexed k·169 + i.
            bool[,] keep = new bool[168, 80];
            for (int k = 0; k <= 80; k++) for (int i = 0; i <= 168; i++)
            {
                float phi = i * Mathf.PI * 2f / 168f, yy = k * H / 80f;
                Vector3 dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                Vector3 p = dir * R + Vector3.up * yy;
                foreach (var ho in holes)
                {
                    // Distance from the hole centre on the unrolled wall: du is arc length around
                    // the tank (R times the wrapped angle) and dy the height difference.
                    float du = R * Wrap(phi - ho.theta), dy = yy - ho.y;
                    float rr = Mathf.Sqrt(du * du + dy * dy), phase = Mathf.Atan2(dy, du);
                    float edge = Boundary(ho, phase);
                    // Only vertices in the band from the jagged edge out to edge + bendW move;
                    // vertices inside the hole stay put and their cells are dropped through keep.
                    if (rr < edge || rr > edge + ho.bendW) continue;
                    float u = 1f - (rr - edge) / ho.bendW; u *= u; // quadratic in: the crease lifts steeply
                    // flower runs 0..1 in petals lobes around the hole, so bend and peel come in
                    // petals.
                    float flower = .5f + .5f * Mathf.Cos(ho.petals * phase + ho.seed);
                    Vector3 ox = new Vector3(-Mathf.Sin(phi), 0f, Mathf.Cos(phi)); // unit: around the tank
                    // ur is the unit direction away from the hole centre within the wall surface.
                    Vector3 ur = (ox * (du / Mathf.Max(1e-4f, rr)) + Vector3.up * (dy / Mathf.Max(1e-4f, rr))).normalized;
                    // At the rim, bend alone moves a vertex by bend·(0.45..1); the large hole's
                    // bend 0.55 pushes its edge out 0.25 to 0.55 units, fading to nothing at
                    // bendW.
                    p += dir * (ho.bend * u * (.45f + .55f * flower)); // bent in or out along the radius
                    if (ho.peel > 0f) p += ur * (ho.peel * u * flower) // the petals peel away from the hole...
                        + dir * (ho.peel * .6f * u * u * flower); // ...and outward
                }
                // Positions are stored relative to the root, which sits lift below mid, so a
                // vertex is p raised by lift.
                vs[k * 169 + i] = mid + p - root.transform.position;
                uvp[k * 169 + i] = new Vector2(i / 168f, k / 80f);
            }
            // A cell is removed when its centre lies inside any hole's jagged boundary, so the cut
            // follows whole cells.
            for (int k = 0; k < 80; k++) for (int i = 0; i < 168; i++)
            {
                float phi = (i + .5f) * Mathf.PI * 2f / 168f, yy = (k + .5f) * H / 80f;
                bool alive = true;
                foreach (var ho in holes)
                {
                    float du = R * Wrap(phi - ho.theta), dy = yy - ho.y;
                    if (Mathf.Sqrt(du * du + dy * dy) < Boundary(ho, Mathf.Atan2(dy, du)))
                    { alive = false; break; }
                }
                keep[i, k] = alive;
            }
            var idxO = new List<int>(); var idxI = new List<int>();
            for (int k = 0; k < 80; k++) for (int i = 0; i < 168; i++)
            {
                if (!keep[i, k]) continue;
                // b0 is the next column, c0 the row above, d0 the diagonal; the inner list uses
                // the opposite winding so its faces point toward the axis.
                int a0 = k * 169 + i, b0 = a0 + 1, c0 = a0 + 168 + 1, d0 = c0 + 1;
                idxO.AddRange(new[] { a0, c0, b0, b0, c0, d0 });   // outward: CCW from outside
                idxI.AddRange(new[] { a0, b0, c0, b0, d0, c0 });
            }
            var wall = new Mesh { name = "egg_tank_out" };
            wall.SetVertices(vs); wall.SetUVs(0, uvp); wall.SetTriangles(idxO, 0);
            wall.RecalculateNormals(); wall.RecalculateBounds();
            var inVs = vs.Select(v => v
                - new Vector3(v.x - (mid.x - root.transform.position.x), 0f,
                    v.z - (mid.z - root.transform.position.z)).normalized * 0f).ToArray();
            // Every copied vertex, peeled petals included, moves 3 cm toward the tank axis
            // horizontally, so the inner face does not coincide with the outer one.
            for (int n = 0; n < inVs.Length; n++) // pull the inside surface 3 cm in (radially)
            {
                // o is the axis in root-local space; its x and z are zero because mid and the root
                // share x and z.
                Vector3 o = new Vector3(mid.x, 0f, mid.z) - root.transform.position;
                Vector3 rv = new Vector3(inVs[n].x - o.x, 0f, inVs[n].z - o.z);
                inVs[n] -= rv.normalized * 0.03f;
            }
            var wallIn = new Mesh { name = "egg_tank_in" };
            wallIn.SetVertices(inVs); wallIn.SetUVs(0, uvp); wallIn.SetTriangles(idxI, 0);
            wallIn.RecalculateNormals(); wallIn.RecalculateBounds();

            // The outer shell uses the full-brightness material, the inner shell the dimmed one.
            Part(root.transform, "shell", wall, man, root.transform.position,
                Quaternion.identity, true);
            Part(root.transform, "shellin", wallIn, inner, root.transform.position,
                Quaternion.identity, false);
            // top: a tapered cap with a hatch
            var cap = Lathe(new[] { new Vector2(R + .04f, 0f), new Vector2(R * .55f, .32f),
                new Vector2(.24f, .40f), new Vector2(0f, .41f) }, 40, 1f,
                new Vector4(.02f, .9f, .1f, .98f));
            // The cap profile runs from just outside the wall (R + 0.04) up to an apex 0.41 above
            // the hull top; the hatch sits 0.38 up, near that apex.
            Part(root.transform, "lid", cap, man, mid + Vector3.up * H, Quaternion.identity, true);
            Part(root.transform, "hatch", Cyl(.22f, .12f, 14), bolt,
                mid + Vector3.up * (H + .38f), Quaternion.identity, true);
            // The bottom disc sits 2 cm above the hull base and uses the dimmed interior material.
            Part(root.transform, "bottom", Disc(R, 40), inner,
                mid + Vector3.up * .02f, Quaternion.identity, false);
            // A band 0.07 wide and 0.1 tall wraps the hull base.
            Part(root.transform, "ring", Lathe(new[] { new Vector2(R - .02f, 0f),
                new Vector2(R + .05f, 0f), new Vector2(R + .05f, .1f), new Vector2(R - .02f, .1f) },
                40, 1f, new Vector4(0f, 0f, 1f, 1f)), bolt, mid, Quaternion.identity, true);
            // legs + frame (four stubby boxes, drum braced across)
            foreach (var (s, t) in new[] { (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f) })
            {
                // Legs stand at ±0.62R on both axes and are centred at half the lift, filling the
                // vent gap below the hull; each gets its own collider.
                var leg = new Vector3(c.x + s * R * .62f, y0 + lift / 2f, c.y + t * R * .62f);
                Part(root.transform, "leg", BoxMesh(new Vector3(.12f, lift, .12f), new Vector4(0f, 0f, 1f, 1f)),
                    bolt, leg, Quaternion.identity, true);
                Col(root.transform, "legcol", leg, new Vector3(.12f, lift, .12f), 0f);
            }
            // Two crossing bars, each 1.5R long, run just under the hull's base.
            Part(root.transform, "frameA", BoxMesh(new Vector3(R * 1.5f, .08f, .1f), new Vector4(0f, 0f, 1f, 1f)),
                bolt, new Vector3(c.x, y0 + lift - .04f, c.y), Quaternion.identity, true);
            Part(root.transform, "frameB", BoxMesh(new Vector3(.1f, .08f, R * 1.5f), new Vector4(0f, 0f, 1f, 1f)),
                bolt, new Vector3(c.x, y0 + lift - .04f, c.y), Quaternion.identity, true);

            // one collider: wall (both faces) + top cap + bottom
            var col = new Mesh { name = "egg_tank_col" };
            // One collider mesh: outer and inner wall triangles (inner indices shifted by
            // vs.Length), then 24-sided fans for top and bottom; it reuses the cut index lists, so
            // the holes stay open to collision.
            var cpts = new List<Vector3>(vs); cpts.AddRange(inVs);
            var cidx = new List<int>(idxO); cidx.AddRange(idxI.Select(x => x + vs.Length));
            // The top fan rises to H + 0.41, the cap's apex height, from a rim of radius R at the
            // hull top.
            int tr = cpts.Count; cpts.Add(mid + Vector3.up * (H + .41f) - root.transform.position);
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI * 2f / 24f;
                cpts.Add(mid + new Vector3(Mathf.Cos(a) * R, H, Mathf.Sin(a) * R) - root.transform.position);
            }
            for (int i = 0; i < 24; i++) { cidx.Add(tr); cidx.Add(tr + 1 + (i + 1) % 24); cidx.Add(tr + 1 + i); }
            // The bottom fan lies 2 cm up, matching the bottom disc.
            int bc = cpts.Count; cpts.Add(mid + Vector3.up * .02f - root.transform.position);
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI * 2f / 24f;
                cpts.Add(mid + new Vector3(Mathf.Cos(a) * R, .02f, Mathf.Sin(a) * R) - root.transform.position);
            }
            for (int i = 0; i < 24; i++) { cidx.Add(bc); cidx.Add(bc + 1 + (i + 1) % 24); cidx.Add(bc + 1 + i); }
            col.SetVertices(cpts); col.SetTriangles(cidx, 0); col.RecalculateBounds();
            // On the world layer, so later raycasts using the world mask can hit it.
            var colGo = new GameObject("tankcol_" + name) { layer = LayerIndex.world.intVal };
            colGo.transform.SetParent(root.transform, false); colGo.transform.position = root.transform.position;
            colGo.AddComponent<MeshCollider>().sharedMesh = col;

            // ---- the opening effects (chidori: spark trickle out of the hole) ----
            if (chidori)
            {
                // Only the first hole gets the spark trickle; um points out of the wall through
                // its centre.
                var hh = holes[0];
                var um = new Vector3(Mathf.Cos(hh.theta), 0f, Mathf.Sin(hh.theta));
                // just outside the hole, a little below its centre
                var sparkAt = mid + um * (R + .02f) + Vector3.up * (hh.y - .05f);
                var go = new GameObject("trickle"); go.transform.SetParent(root.transform, false);
                go.transform.position = sparkAt;
                // Aimed outward and a quarter downward; world simulation space lets emitted sparks
                // fall freely under the 0.75 gravity modifier.
                go.transform.rotation = Quaternion.LookRotation(um + Vector3.down * .25f);
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main; main.startLifetime = .6f; main.startSpeed = new ParticleSystem.MinMaxCurve(.55f, .8f);
                main.startSize = new ParticleSystem.MinMaxCurve(.018f, .03f); main.gravityModifier = .75f;
                main.startColor = new Color(.82f, .9f, 1f, .7f);
                main.maxParticles = 80; main.simulationSpace = ParticleSystemSimulationSpace.World;
                // About 55 × 0.6 ≈ 33 sparks are alive at a time, under the 80 cap.
                var em = ps.emission; em.rateOverTime = 55f;
                var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 4f; sh.radius = .008f;
                var r = go.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = .06f; r.lengthScale = 2.2f;
                r.sharedMaterial = Unlit("trickle", SoftDot(), Color.white, 3100);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // the little wet mark the sparks run to
                Puddle(root.transform, sparkAt + um * .5f, .55f, y0);
            }
            if (rasengan)
            {
                // Only the second hole, the large outward one, gets debris; seed 17 repeats the
                // layout on every build, and Shard draws from the same generator, so changing its
                // random calls shifts every later shard.
                var hh = holes[1];
                var um = new Vector3(Mathf.Cos(hh.theta), 0f, Mathf.Sin(hh.theta));
                var rnd = new System.Random(17);
                for (int i = 0; i < 9; i++)                 // the blast's shards where it landed outside
                {
                    // Each of nine tries lands within ±0.8 rad (about ±46°) of the hole's facing
                    // and 0.6 to 3.0 units beyond the wall.
                    float a = ((float)rnd.NextDouble() - .5f) * 1.6f;
                    var dir = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f) * um;
                    float rr = R + .6f + (float)rnd.NextDouble() * 2.4f;
                    var p = new Vector3(c.x, 30f, c.y) + dir * rr;
                    float sy = Physics.Raycast(p, Vector3.down, out var sg, 20f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? sg.point.y : y0;
                    // A shard whose floor lies more than 0.3 below the tank's floor is skipped, so
                    // fewer than nine may appear.
                    if (sy < y0 - .3f) continue;
                    float w = .18f + (float)rnd.NextDouble() * .32f, hh2 = .12f + (float)rnd.NextDouble() * .22f;
                    Part(root.transform, "shard", Shard(w, hh2, (float)rnd.NextDouble() * .12f + .04f, rnd),
                        man, new Vector3(p.x, sy + .03f, p.z),
                        Quaternion.Euler((float)rnd.NextDouble() * 50f - 25f,
                            (float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 40f - 20f), true);
                }
                // A wet patch of radius 1.5 lies 1.1 units out from the wall in front of the large
                // hole.
                Puddle(root.transform, new Vector3(c.x, y0, c.y) + um * (R + 1.1f), 1.5f, y0);
            }
        }
    }
}
