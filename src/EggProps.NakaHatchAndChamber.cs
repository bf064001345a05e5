/*
 * Builds an underground shrine under a root transform: a two-part stone hatch in the floor, a
 * stairwell below it, a furnished chamber and a tilted stone tablet. It also animates the hatch
 * opening. The build methods store the moving parts, lights and tablet layers in shared static
 * fields and in the nakaFlames and nakaGlows lists, which TickNakaShow and NakaPose read later.
 * TickNakaShow does nothing until BuildNakaHatch has set nMat7. Each frame it measures how long
 * the "NAKA-EGG" egg has been shared and passes that time to NakaPose, which sets every part from
 * that single number. When the egg is no longer shared, NakaPose(-1) snaps everything back to the
 * closed hatch.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorroRa
{
    public static partial class EggProps
    {
        /// <summary>
        /// Makes a flame from two unit quads crossed at 0 and 90 degrees of yaw under a new "flame"
        /// pivot at basePos. It scales the pivot to (w, h, w) and records it in nakaFlames with its
        /// base scale, a seed and the chamber flag, so animation code can work from those values.
        /// </summary>
        static void AddFlame(Transform parent, Vector3 basePos, float w, float h, bool chamber)
        {
            GameObject gameObject = new GameObject("flame");
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = basePos;
            for (int i = 0; i < 2; i++)
            {
                // The 0.5 local offset is set before the pivot is scaled, so after scaling the
                // quads sit half of h above the pivot; for example, h = 0.82 lifts them by 0.41.
                Part(gameObject.transform, "f" + i, QuadMesh(1f, 1f), mFlameN, basePos, Quaternion.Euler(0f, i * 90f, 0f), false).transform.localPosition = new Vector3(0f, 0.5f, 0f);
            }
            gameObject.transform.localScale = new Vector3(w, h, w);
            // The seed grows by 1.7 for each recorded flame (the first gets 0, the third 3.4), so
            // each flame gets a different value.
            nakaFlames.Add(new Flame
            {
                t = gameObject.transform,
                s = gameObject.transform.localScale,
                seed = nakaFlames.Count * 1.7f,
                chamber = chamber
            });
        }

        /// <summary>
        /// Adds a soft-dot quad at p, scaled uniformly to size, and tracks its transform in
        /// nakaGlows.
        /// </summary>
        static void AddGlow(Transform parent, Vector3 p, float size, Color c)
        {
            // glowMat is created once and then shared, so only the colour passed on the first call
            // is used; c from later calls has no effect.
            if (!glowMat)
            {
                glowMat = Unlit("naka_fireglow", SoftDot(), c, 3090);
            }
            GameObject gameObject = Part(parent, "fireglow", QuadMesh(1f, 1f), glowMat, p, Quaternion.identity, false);
            gameObject.transform.localScale = Vector3.one * size;
            nakaGlows.Add(gameObject.transform);
        }

        /// <summary>Emits the six oriented faces of an axis-aligned box.</summary>
        static void MBBox(Recon.MB mb, Vector3 c, Vector3 size, Vector4 rect)
        {
            // h holds the half extents, and P turns corner signs of ±1 into points around the
            // centre c.
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) => c + new Vector3(x * h.x, y * h.y, z * h.z);
            // Worked check for the back face with unit half size: d - a = (0,2,0) and cc - a =
            // (2,2,0), whose cross product is (0,0,-4). Its dot with Vector3.back is 4, so no swap
            // happens.
            void F(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector3 n)
            {
                // force winding so the quad normal matches n
                if (Vector3.Dot(Vector3.Cross(d - a, cc - a), n) < 0f)
                {
                    // Swapping a with b and d with cc mirrors the corner order, which reverses the
                    // winding while keeping the same four points.
                    Vector3 t = a; a = b; b = t;
                    t = d; d = cc; cc = t;
                }
                mb.Quad(a, b, cc, d, rect, 1f, 1f);
            }
            // F corrects the winding, so each face here only needs its corners listed around the
            // rectangle, in either direction.
            F(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), Vector3.back);
            F(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), Vector3.forward);
            F(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), Vector3.left);
            F(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), Vector3.right);
            F(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), Vector3.up);
            F(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), Vector3.down);
        }
        /// <summary>
        /// Places one tatami mat centred in a 1.2 by 2.4 cell whose low-x, low-z corner is (ax,
        /// az). The mesh is 1.188 by 2.388, which leaves a 0.012 gap between neighbouring mats.
        /// </summary>
        static GameObject MatObj(Transform parent, string name, float ax, float az)
        {
            // The mat mesh is built on first use and shared by every mat after that.
            if (!matMesh)
            {
                matMesh = FaceBox(new Vector3(1.188f, 0.06f, 2.388f), top: true, new Vector4(0.01f, 0.40f, 0.07f, 0.60f));
            }
            return Part(parent, name, matMesh, mTatami, new Vector3(ax + 0.6f, 0.8f - 0.0260f, az + 1.2f), Quaternion.identity, false);
        }

        /// <summary>
        /// Builds the closed hatch: two stone halves, five mats fixed to them, a loose mat 7, a
        /// seal glyph, a hidden seam glow and a dust emitter. These are the same closed positions
        /// that NakaPose(-1) restores.
        /// </summary>
        static void BuildNakaHatch(Transform r)
        {
            float floorY = 0.8f;
            float az = 96.8f;
            float bz = 94.4f;
            float mx0 = 289.6f;
            // X(8) = 290.8, X(7) = 292.0 and X(6) = 293.2, so the three mat columns span 290.8 to
            // 294.4, the width of a 3.6 panel centred at 292.6.
            float X(int k) => mx0 + (9 - k) * 1.2f;
            Mesh panelMesh = FaceBox(new Vector3(3.6f, 0.18f, 2.4f), top: true, new Vector4(0.1f, 0.1f, 0.4f, 0.4f));
            Material slabMat = Lit("naka_slab", PropTex("naka_stone.png", false), new Color(0.4f, 0.39f, 0.4f));
            // The north half is centred at z 98.0 and covers 96.8 to 99.2. The south half is
            // centred at 95.6 and covers 94.4 to 96.8, so the halves meet at az. NakaPose moves
            // them from these same centres.
            nHalfN = Part(r, "naka_halfN", panelMesh, slabMat, new Vector3(292.6f, floorY - 0.15f, az + 1.2f), Quaternion.identity, false);
            nHalfS = Part(r, "naka_halfS", panelMesh, slabMat, new Vector3(292.6f, floorY - 0.15f, bz + 1.2f), Quaternion.identity, false);
            // These mats are children of the halves, so they move with the halves when the halves
            // sink and slide.
            MatObj(nHalfN.transform, "mat_A8", X(8), az);
            MatObj(nHalfN.transform, "mat_A6", X(6), az);
            MatObj(nHalfS.transform, "mat_B8", X(8), bz);
            MatObj(nHalfS.transform, "mat_B7", X(7), bz);
            MatObj(nHalfS.transform, "mat_B6", X(6), bz);
            // mat 7: loose, animated separately while the hatch opens
            nMat7 = MatObj(r, "hl_mat7", X(7), az);
            // nMat7Home is the world point that NakaPose offsets mat 7 from. The starting yaw of
            // 0.9 matches NakaPose's yaw at slide 0, so the first animated frame does not jump.
            nMat7Home = nMat7.transform.position;
            nMat7.transform.rotation = Quaternion.Euler(0f, 0.9f, 0f);
            nSealMat = Unlit("naka_seal", PropTex("naka_seal.png", true), new Color(0.05f, 0.05f, 0.055f, 0.85f), 2470);
            // The seal is pitched 90 degrees so it lies flat, sits at the centre of the north half
            // and is parented to it, so it moves with that half.
            nSeal = Part(nHalfN.transform, "naka_seal", QuadMesh(1.08f, 1.08f), nSealMat, new Vector3(292.6f, floorY - 0.0585f, az + 1.2f), Quaternion.Euler(90f, 0f, 0f), false);
            // The glow colour starts at zero alpha; NakaPose writes the alpha while the seam glow
            // is active.
            nGlowMat = Unlit("naka_glow", SoftDot(), new Color(1f, 0.32f, 0.08f, 0.0f), 2480);
            // floor seam glow: 5 strips around the hatch edges and the centre gap
            Recon.MB gm = new Recon.MB();
            // gy lifts the strips 0.012 above the floor. Each strip is 2 × o = 0.22 wide and
            // centred on an edge line.
            float gy = floorY + 0.012f;
            float o = 0.11f;
            void Strip(float xa, float xb, float za, float zb) => gm.Quad(new Vector3(xa, gy, za), new Vector3(xb, gy, za), new Vector3(xb, gy, zb), new Vector3(xa, gy, zb), new Vector4(0.3f, 0.3f, 0.7f, 0.7f), 1f, 1f);
            Strip(290.8f - o, 294.4f + o, bz - o, bz + o);      // south
            Strip(290.8f - o, 294.4f + o, 99.2f - o, 99.2f + o); // north
            // The end strips span only bz to 99.2 because the south and north strips, padded by o,
            // already cover the corners.
            Strip(290.8f - o, 290.8f + o, bz, 99.2f);           // west end
            Strip(294.4f - o, 294.4f + o, bz, 99.2f);           // east end
            Strip(290.8f, 294.4f, az - o, az + o);              // gap line
            // The strip vertices use the same absolute coordinates as the other placements, so the
            // object is placed at Vector3.zero with no rotation. It starts inactive until NakaPose
            // turns it on.
            nGlow = Part(r, "naka_seamglow", Finish(gm, "naka_seamglow"), nGlowMat, Vector3.zero, Quaternion.identity, false);
            nGlow.SetActive(false);
            // stone dust from the edges during the slide
            nDust = new GameObject("naka_dust");
            nDust.transform.SetParent(r, false);
            // The emitter sits on the gap line between the halves at z = az, just above the floor.
            nDust.transform.position = new Vector3(292.6f, floorY + 0.05f, az);
            ParticleSystem ps = Steam(nDust.transform, Vector3.zero, 0.5f, new Color(0.8f, 0.76f, 0.68f, 0.35f), 0f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is 3.6 wide in x, the width of the hatch, and thin across the seam.
            shape.scale = new Vector3(3.6f, 0.1f, 0.3f);
            ParticleSystem.MainModule main = ps.main;
            main.maxParticles = 60;
            main.startLifetime = 1.4f;
        }

        /// <summary>
        /// Builds the stairwell from the hatch edge at z 94.4 down to the chamber entrance at
        /// 102.6: visual steps and walls, a sloped ceiling, colliders, and a bracket lamp with a
        /// point light.
        /// </summary>
        static void BuildNakaStair(Transform r)
        {
            float floorY = 0.8f;
            Material slopeMat = mWallS;
            // 16 steps down to the chamber floor, each with a riser on its seam
            float stepLen = (102.6f - 94.4f) / 16f;
            for (int i = 0; i < 16; i++)
            {
                float z0 = 94.4f + i * stepLen;
                float z1 = z0 + stepLen;
                // Each step is 0.4 lower than the last: step 0 has its top at 0.4 and step 15 at
                // -5.6, the chamber floor height used in BuildNakaChamber.
                float top = floorY - (i + 1) * 0.4f;
                NFloor(mFlag, 290.8f, 294.4f, z0, z1, top, 2.4f, false);
                // The riser fills the 0.4 between this step's top and the step above, at this
                // step's south edge z0.
                NWallZ(mFlag, 290.8f, 294.4f, top, top + 0.4f, z0, false, 2.4f);
            }
            float bottom = -5.6f;
            NWallX(slopeMat, 94.4f, 102.6f, bottom, floorY - 0.02f, 290.8f, faceWest: false, 2.6f);
            NWallX(slopeMat, 94.4f, 102.6f, bottom, floorY - 0.02f, 294.4f, faceWest: true, 2.6f);
            // The sloped ceiling runs from the hatch's north edge at z 99.2, just under the floor,
            // down to y -1.3 at z 102.6. That is the underside of the chamber's entrance lintel
            // (ceily - 0.4).
            NQ(slopeMat, new Vector3(290.8f, floorY - 0.08f, 99.2f), new Vector3(294.4f, floorY - 0.08f, 99.2f), new Vector3(294.4f, -1.3f, 102.6f), new Vector3(290.8f, -1.3f, 102.6f), Vector3.down, 2.6f);
            // These thin black strips sit at 99.22 and 94.38, exactly where the far edges of the
            // hatch halves stop once NakaPose has slid them fully open.
            NWallZ(mBlack, 290.8f, 294.4f, floorY - 0.08f, floorY - 0.02f, 99.22f, true, 1f);
            NWallZ(mBlack, 290.8f, 294.4f, floorY - 0.28f, floorY - 0.02f, 94.38f, false, 1f);
            // One ramp collider stands in for the steps during movement. Its slope of 6.634 / 8.5
            // ≈ 0.780 equals the step rise over run, 0.4 / 0.5125. It extends 0.3 past the last
            // step to z 102.9, where the line reaches -5.834.
            ColSlope(r, "naka_stair_ramp", 290.8f, 294.4f, new Vector2(94.4f, floorY), new Vector2(102.9f, -5.8341465f), 0.6f, below: true);
            // The side and south colliders are 1 m thick slabs just outside the stairwell's edges,
            // reaching from y -6.6 up to 0.
            ColMM(r, "naka_stair_wallW", 289.8f, 290.8f, -6.6f, 0f, 93.4f, 102.6f);
            ColMM(r, "naka_stair_wallE", 294.4f, 295.4f, -6.6f, 0f, 93.4f, 102.6f);
            ColMM(r, "naka_stair_wallS", 289.8f, 295.4f, -6.6f, 0f, 93.4f, 94.4f);
            // ceiling follows the slope
            Vector2 ceil0 = new Vector2(99.2f, floorY - 0.08f), ceil1 = new Vector2(102.6f, -1.3f);
            // cn is the unit direction down the slope. Adding it to both ends shifts the collider
            // along its own line (0.16 at the top, 0.3 at the bottom) without changing its angle.
            Vector2 cn = (ceil1 - ceil0).normalized;
            ColSlope(r, "naka_stair_ceiling", 290.8f, 294.4f, ceil0 + cn * 0.16f, ceil1 + cn * 0.3f, 0.2f, below: false);
            // wall bracket with a small flame
            Vector3 lamp = new Vector3(294.28f, -1.1f, 99.6f);
            // The bracket sits just inside the east wall at 294.4. The vertical rod's top is 0.27
            // above lamp, and the flame base is set at 0.26.
            NBox(mIron, lamp, new Vector3(0.2f, 0.07f, 0.07f), 1f, false);
            NBox(mIron, lamp + new Vector3(-0.1f, 0.12f, 0f), new Vector3(0.07f, 0.30f, 0.07f), 1f, false);
            AddFlame(r, lamp + new Vector3(-0.1f, 0.26f, 0f), 0.2f, 0.42f, chamber: true);
            // amber point light down the stairwell
            GameObject lightObj = new GameObject("naka_stair_light");
            lightObj.transform.SetParent(r, false);
            // The light is 0.7 m west of the bracket, toward the middle of the stairwell, and 0.5
            // m higher. It is kept in NakaStairLight, and its intensity comes from StairI.
            lightObj.transform.position = lamp + new Vector3(-0.7f, 0.5f, 0f);
            NakaStairLight = lightObj.AddComponent<Light>();
            NakaStairLight.type = LightType.Point;
            NakaStairLight.range = 11f;
            NakaStairLight.intensity = StairI;
            NakaStairLight.color = new Color(1f, 0.7f, 0.42f);
            NakaStairLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates a named, shadowless point light at p under parent and returns it so the caller
        /// can keep a reference.
        /// </summary>
        static Light PointLight(Transform parent, string name, Vector3 p, float range, float intensity, Color c)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = p;
            Light light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.color = c;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Builds the chamber: a 10 by 18 m room whose floor at fy = -5.6 matches the bottom step.
        /// Its entrance is a gap in the south wall from 290.8 to 294.4, the same x span as the
        /// stairwell.
        /// </summary>
        static void BuildNakaChamber(Transform r)
        {
            float fy = -5.6f;          // inner floor
            float ceily = -0.8f - 0.1f; // ceiling
            float cw = 287.6f;         // west x
            float ce = 297.6f;         // east x
            float cs = 102.6f;         // south wall z
            float cn = 120.6f;         // north wall z
            float tx = 292.6f;         // room centre x
            Vector3 up = Vector3.up;
            // The flagstone floor stops at cn - 4 = 116.6, where the dais begins.
            NFloor(mFlag, cw, ce, cs, cn - 4f, fy, 2.4f, false);
            NFloor(mWoodD, cw, ce, cs, cn, ceily, 1.6f, down: true);
            NWallX(mWallS, cs, cn, fy, ceily, cw, faceWest: false, 2.6f);
            NWallX(mWallS, cs, cn, fy, ceily, ce, faceWest: true, 2.6f);
            NWallZ(mWallS, cw, ce, fy, ceily, cn, faceSouth: true, 2.6f);
            // The south wall is built in two pieces on either side of the entrance, plus a lintel.
            // This leaves an opening from -5.6 up to -1.3, where the stair ceiling ends.
            NWallZ(mWallS, cw, 290.8f, fy, ceily, cs, faceSouth: false, 2.6f);
            NWallZ(mWallS, 294.4f, ce, fy, ceily, cs, faceSouth: false, 2.6f);
            NWallZ(mWallS, 290.8f, 294.4f, ceily - 0.4f, ceily, cs, faceSouth: false, 2.6f); // lintel 40 cm over the 3.6 m span
            // posts either side of the entrance, with a beam over it
            foreach (float x in new float[] { 290.6f, 294.6f })
            {
                // The posts stand 0.2 m outside the opening edges and run from the floor to the
                // lintel's underside; y is the midpoint of that span.
                NBox(mWoodD, new Vector3(x, (fy + ceily - 0.4f) * 0.5f, cs + 0.12f), new Vector3(0.4f, ceily - 0.4f - fy, 0.3f), 1.4f, false);
            }
            NBox(mWoodD, new Vector3(tx, ceily - 0.23f, cs + 0.12f), new Vector3(4.6f, 0.34f, 0.32f), 1.4f, bottom: true);
            // wall posts and ceiling rafters
            foreach (float gz in new float[] { 104.4f, 108.0f, 111.6f, 115.2f, 118.8f })
            {
                // Posts stand against the west and east walls at five z positions spaced 3.6
                // apart, each paired with a rafter across the full 10 m width.
                NBox(mWoodD, new Vector3(cw + 0.14f, (fy + ceily) * 0.5f, gz), new Vector3(0.28f, ceily - fy, 0.4f), 1.4f, false);
                NBox(mWoodD, new Vector3(ce - 0.14f, (fy + ceily) * 0.5f, gz), new Vector3(0.28f, ceily - fy, 0.4f), 1.4f, false);
                NBox(mWoodD, new Vector3((cw + ce) * 0.5f, ceily - 0.22f, gz), new Vector3(ce - cw, 0.44f, 0.4f), 1.4f, bottom: true);
            }
            // pillars with stone footings and colliders
            foreach (float pz in new float[] { 106.2f, 109.8f, 113.4f })
            {
                foreach (float px in new float[] { tx - 2.95f, tx + 2.95f })
                {
                    // The pillars are at x 289.65 and 295.55. Their collider is 0.56 wide, a
                    // little wider than the 0.5 visual, and each pillar has a 0.4 tall stone
                    // footing.
                    NBox(mWoodD, new Vector3(px, (fy + ceily) * 0.5f, pz), new Vector3(0.5f, ceily - fy, 0.5f), 1.4f, false);
                    NBox(mWallS, new Vector3(px, fy + 0.2f, pz), new Vector3(0.8f, 0.4f, 0.8f), 2.6f, false);
                    Col(r, "naka_pillar", new Vector3(px, (fy + ceily) * 0.5f, pz), new Vector3(0.56f, ceily - fy, 0.56f), 0f);
                }
            }
            // dais along the north wall, with a ramp on its south side
            float daisY = fy + 0.3f;
            // tabCZ = 116.6. A 0.15 tall step runs from 116.15 to 116.6, then the 0.3 tall dais
            // runs from there to the north wall.
            float tabCZ = cn - 4f;
            NBoxMM(mFlag, cw, ce, fy, fy + 0.15f, tabCZ - 0.45f, tabCZ, 2.4f, false);
            NBoxMM(mFlag, cw, ce, fy, daisY, tabCZ, cn, 2.4f, false);
            // The dais collider extends 0.5 below the floor, so it overlaps the floor collider
            // with no gap.
            ColMM(r, "naka_ch_dais", cw, ce, fy - 0.5f, daisY, tabCZ, cn);
            // This ramp collider rises from the floor at z 115.85 to the dais top at 116.62, so
            // movement goes up the front of the dais as a slope.
            ColSlope(r, "naka_ch_daisramp", cw, ce, new Vector2(tabCZ - 0.75f, fy), new Vector2(tabCZ + 0.02f, daisY), 0.25f, below: true);
            // tablet base
            NBoxMM(mWallS, tx - 1.65f, tx + 1.65f, daisY, daisY + 0.8f, 118.87f, 119.67f, 2.6f, false);
            // The collider reaches 2.9 above the dais and back to z 119.75, covering both the base
            // and the tilted slab above it.
            ColMM(r, "naka_tablet_col", tx - 1.65f, tx + 1.65f, daisY, daisY + 2.9f, 118.87f, 119.75f);
            // The lathe profile is (radius, height) pairs turned through 16 segments. The outside
            // rises to a 0.36 rim at 0.26, then the inside returns to radius 0 at height 0.10.
            Mesh bowlMesh = Lathe(new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(0.12f, 0f), new Vector2(0.30f, 0.12f),
                new Vector2(0.36f, 0.26f), new Vector2(0.33f, 0.26f), new Vector2(0.26f, 0.14f), new Vector2(0f, 0.10f)
            }, 16, 1f, new Vector4(0f, 0f, 1f, 1f));
            // sx = -1 builds the west side and +1 the east side; everything in this loop is made
            // once per side, mirrored.
            foreach (float sx in new float[] { -1f, 1f })
            {
                // The braziers stand on the dais at x 290.15 and 295.05, at z 118.3 in front of
                // the tablet base. The footing is 0.8 tall and the bowl sits on top of it.
                Vector3 p = new Vector3(tx + sx * 2.45f, daisY, 118.3f);
                NBox(mWallS, p + up * 0.4f, new Vector3(0.5f, 0.8f, 0.5f), 2.6f, false); // stone footing
                Part(r, "brazier", bowlMesh, mIron, p + up * 0.8f, Quaternion.identity, false);
                Part(r, "coals", Disc(0.29f, 14), mEmber, p + up * 1.0f, Quaternion.identity, false);
                // Three flames of different sizes sit just under the coal disc's height; the
                // second and third are offset a little so they do not overlap exactly.
                AddFlame(r, p + up * 0.98f, 0.55f, 0.82f, chamber: true);
                AddFlame(r, p + up * 0.98f + new Vector3(0.13f, 0f, 0.06f), 0.4f, 0.56f, chamber: true);
                AddFlame(r, p + up * 0.98f + new Vector3(-0.12f, 0f, -0.09f), 0.42f, 0.64f, chamber: true);
                AddGlow(r, p + up * 1.25f, 1.5f, new Color(1f, 0.5f, 0.14f, 0.3f));
                Col(r, "naka_brazier", p + up * 0.55f, new Vector3(0.7f, 1.1f, 0.7f), 0f);
                // -sx moves the light 0.3 toward the room centre, 1.75 above the dais and 0.5
                // south. The west light is stored in NakaBrazierL and the east one in
                // NakaBrazierR.
                Light braz = PointLight(r, "naka_brazier_light", p + new Vector3(-sx * 0.3f, 1.75f, -0.5f), 14f, BrazierI, WarmC);
                if (sx < 0f)
                {
                    NakaBrazierL = braz;
                }
                else
                {
                    NakaBrazierR = braz;
                }
                // banner on the north wall beside the tablet
                float bx = tx + sx * 3.55f;
                // The banners are centred at x = tx ± 3.55, 0.02 off the north wall, and span fy +
                // 1.1 to fy + 4.2, facing back into the room.
                NQR(mBannerN, new Vector3(bx - 0.65f, fy + 1.1f, cn - 0.02f), new Vector3(bx + 0.65f, fy + 1.1f, cn - 0.02f),
                    new Vector3(bx + 0.65f, fy + 4.2f, cn - 0.02f), new Vector3(bx - 0.65f, fy + 4.2f, cn - 0.02f), Vector3.back, Recon.Full);
                // crests on the side wall
                float wx = sx < 0f ? cw + 0.02f : ce - 0.02f;
                // wx is 0.02 inside the side wall, and wn points from that wall into the room.
                // Crest, hook and candle positions are pushed along wn.
                Vector3 wn = sx < 0f ? Vector3.right : Vector3.left;
                foreach (float nzv in new float[] { 109.8f, 113.4f })
                {
                    // The crests line up with the two northern pillar rows, at z 109.8 and 113.4.
                    NQR(mCrestN, new Vector3(wx, fy + 2.1f, nzv - 0.6f), new Vector3(wx, fy + 2.1f, nzv + 0.6f),
                        new Vector3(wx, fy + 3.3f, nzv + 0.6f), new Vector3(wx, fy + 3.3f, nzv - 0.6f), wn, Recon.Full);
                }
                // iron wall hooks with small candles
                foreach (float nzv in new float[] { 106.2f, 111.6f, 116.2f })
                {
                    // Each hook sticks 0.16 out from the wall. The candle box sits 0.08 farther in
                    // and 0.11 up, and its flame is 0.2 above the hook.
                    Vector3 hk = new Vector3(wx + wn.x * 0.16f, fy + 2.2f, nzv);
                    NBox(mIron, hk, new Vector3(0.3f, 0.05f, 0.14f), 1f, false);
                    NBox(mPaperLit, hk + up * 0.11f + wn * 0.08f, new Vector3(0.05f, 0.18f, 0.05f), 1f, false);
                    AddFlame(r, hk + up * 0.2f + wn * 0.08f, 0.08f, 0.18f, chamber: true);
                }
                // sleeping platforms with tatami and cushions
                foreach (float bz0 in new float[] { 105.6f, 110.2f })
                {
                    // z0 and z1 here are passed as the platform's x bounds: 290.15 to 291.85 on
                    // the west side and 293.35 to 295.05 on the east. Each platform runs 3.6 along
                    // z from bz0.
                    float z0 = tx + (sx < 0f ? -2.45f : 0.75f);
                    float z1 = z0 + 1.7f;
                    NBoxMM(mWoodD, z0, z1, fy, fy + 0.1f, bz0, bz0 + 3.6f, 1.4f, false);
                    // The tatami is inset 0.04 on every edge and lies 0.004 above the platform's
                    // 0.1 top.
                    NQR(mTatami, new Vector3(z0 + 0.04f, fy + 0.104f, bz0 + 0.04f), new Vector3(z1 - 0.04f, fy + 0.104f, bz0 + 0.04f), new Vector3(z1 - 0.04f, fy + 0.104f, bz0 + 3.56f), new Vector3(z0 + 0.04f, fy + 0.104f, bz0 + 3.56f), up, Recon.Full);
                    for (int c = 0; c < 3; c++)
                    {
                        // The three cushions sit at 0.6, 1.8 and 3.0 along the 3.6 length, centred
                        // in x.
                        NBox(mCush, new Vector3((z0 + z1) * 0.5f, fy + 0.16f, bz0 + 0.6f + c * 1.2f), new Vector3(0.66f, 0.11f, 0.66f), 1f, false);
                    }
                    ColMM(r, "naka_platform", z0, z1, fy - 0.3f, fy + 0.1f, bz0, bz0 + 3.6f);
                }
            }
            // The central crest above the tablet is 0.03 off the north wall, slightly in front of
            // the banners at 0.02.
            NQR(mCrestN, new Vector3(tx - 1.3f, fy + 2.85f, cn - 0.03f), new Vector3(tx + 1.3f, fy + 2.85f, cn - 0.03f), new Vector3(tx + 1.3f, fy + 4.55f, cn - 0.03f), new Vector3(tx - 1.3f, fy + 4.55f, cn - 0.03f), Vector3.back, Recon.Full);
            // stacked wooden crates in the west and east corners
            NBox(mWoodP, new Vector3(cw + 0.9f, fy + 0.45f, cs + 0.8f), new Vector3(1.2f, 0.9f, 1f), 1.2f, false);
            // The second crate sits on the first, which is 0.9 tall. The next collider covers
            // both, from the floor up to fy + 1.5, the top of the upper crate.
            NBox(mWoodP, new Vector3(cw + 0.8f, fy + 1.2f, cs + 0.75f), new Vector3(0.9f, 0.6f, 0.8f), 1.2f, false);
            Col(r, "naka_crates", new Vector3(cw + 0.9f, fy + 0.75f, cs + 0.8f), new Vector3(1.2f, 1.5f, 1f), 0f);
            NBox(mWoodP, new Vector3(ce - 0.8f, fy + 0.4f, cs + 0.9f), new Vector3(1f, 0.8f, 1.2f), 1.2f, false);
            Col(r, "naka_crate2", new Vector3(ce - 0.8f, fy + 0.4f, cs + 0.9f), new Vector3(1f, 0.8f, 1.2f), 0f);
            // room fill light
            NakaFill = PointLight(r, "naka_fill_light", new Vector3(tx, fy + 3.6f, 110.4f), 17f, FillI, FillC);
            // collider
            ColMM(r, "naka_ch_floor", cw - 1f, ce + 1f, fy - 1f, fy, cs - 0.5f, cn + 1f);
            ColMM(r, "naka_ch_ceil", cw - 1f, ce + 1f, ceily, ceily + 0.8f, cs, cn + 1f);
            ColMM(r, "naka_ch_wallW", cw - 1f, cw, fy - 1f, ceily + 0.8f, cs, cn + 1f);
            ColMM(r, "naka_ch_wallE", ce, ce + 1f, fy - 1f, ceily + 0.8f, cs, cn + 1f);
            ColMM(r, "naka_ch_wallN", cw - 1f, ce + 1f, fy - 1f, ceily + 0.8f, cn, cn + 1f);
            ColMM(r, "naka_ch_wallSW", cw - 1f, 290.8f, fy - 1f, ceily + 0.8f, cs - 1f, cs);
            ColMM(r, "naka_ch_wallSE", 294.4f, ce + 1f, fy - 1f, ceily + 0.8f, cs - 1f, cs);
            ColMM(r, "naka_ch_lintel", 290.8f, 294.4f, ceily - 0.4f, ceily + 0.8f, cs - 0.12f, cs);
        }

        /// <summary>
        /// Builds the tablet: a stone slab tilted back on its base, an iron frame in the slab's
        /// local space, and three hidden overlay layers stored in NakaTabletLayers.
        /// </summary>
        static void BuildNakaTablet(Transform r, EggDef d)
        {
            if (!mWallS)
            {
                // NakaMats is called when mWallS has not been created yet, so the shared materials
                // exist before they are used.
                NakaMats();
            }
            Material stoneTablet = Lit("naka_tablet", PropTex("naka_tablet_base.png", true), new Color(0.86f, 0.86f, 0.88f));
            float tw = 2.85f;
            float th = 1.9f;
            Quaternion tabTilt = Quaternion.Euler(8f, 0f, 0f);
            // y = -4.5 + 0.95 × cos 8° - 0.02 ≈ -3.579, which puts the tilted slab's bottom edge
            // on the base top, sunk 0.02. An 8 degree pitch about x tips the top toward +z, the
            // north wall.
            Vector3 tabPos = new Vector3(292.6f, -4.5f + th * 0.5f * Mathf.Cos(8f * Mathf.Deg2Rad) - 0.02f, 119.37f);
            NakaTabletSlab = Part(r, "tablet", FaceBox(new Vector3(tw, th, 0.30f), top: false, new Vector4(0.02f, 0.02f, 0.1f, 0.1f)), stoneTablet, tabPos, tabTilt, false);
            // iron frame around the slab, built in the slab's local space
            Recon.MB fmb = new Recon.MB();
            Vector4 frame = new Vector4(0.1f, 0.1f, 0.4f, 0.4f);
            float t2 = 0.09f;
            // The top and bottom bars are tw + 2 × t2 = 3.03 wide so they cover the corners, while
            // the side bars are th tall. The frame is 0.36 deep against the slab's 0.30, so it
            // stands 0.03 proud of each face.
            MBBox(fmb, new Vector3(0f, th * 0.5f + t2 * 0.5f, 0f), new Vector3(tw + 2f * t2, t2, 0.36f), frame);
            MBBox(fmb, new Vector3(0f, -th * 0.5f - t2 * 0.5f, 0f), new Vector3(tw + 2f * t2, t2, 0.36f), frame);
            MBBox(fmb, new Vector3(-tw * 0.5f - t2 * 0.5f, 0f, 0f), new Vector3(t2, th, 0.36f), frame);
            MBBox(fmb, new Vector3(tw * 0.5f + t2 * 0.5f, 0f, 0f), new Vector3(t2, th, 0.36f), frame);

            GameObject rim = Part(NakaTabletSlab.transform, "hl_tablet_rim", Finish(fmb, "naka_tablet_rim"), Lit("naka_slab", PropTex("naka_stone.png", false), new Color(0.4f, 0.39f, 0.4f)), tabPos, tabTilt, false);
            // Part places the rim with the slab's world pose. Resetting its local pose to identity
            // makes the frame follow the slab's local space, where MBBox built it.
            rim.transform.localPosition = Vector3.zero;
            rim.transform.localRotation = Quaternion.identity;
            string[] rt = { "naka_tablet_l1.png", "naka_tablet_l2.png", "naka_tablet_l3.png" };
            for (int li = 0; li < 3; li++)
            {
                // Each layer starts as transparent white, and the last argument is 2480 plus the
                // layer index, so it rises by one per layer.
                Material m = Unlit("naka_tablet_l" + (li + 1), PropTex(rt[li], true), new Color(1f, 1f, 1f, 0f), 2480 + li);
                GameObject quad = Part(NakaTabletSlab.transform, "layer" + (li + 1), QuadMesh(tw, th), m, tabPos, tabTilt, false);
                // The slab's -z face is at local -0.15. The layers sit at -0.152, -0.155 and
                // -0.158, stacked in order in front of that face.
                quad.transform.localPosition = new Vector3(0f, 0f, -0.152f - 0.003f * li);
                quad.transform.localRotation = Quaternion.identity;
                // The layers start hidden, and their renderers are kept in NakaTabletLayers for
                // other code to show.
                quad.SetActive(false);
                NakaTabletLayers.Add(quad.GetComponent<Renderer>());
            }
        }

        /// <summary>
        /// Runs once per frame to drive the hatch from the shrine egg's shared state. It resets
        /// when the egg is unshared and stops posing once the opening has finished.
        /// </summary>
        static void TickNakaShow()
        {
            if (!nMat7)
            {
                return;
            }
            // The egg is looked up by id on every tick; nothing happens if it is not found.
            PelvitiaEgg shrine = EggNet.Egg("NAKA-EGG");
            if (!shrine)
            {
                return;
            }
            if (!shrine.SharedOn)
            {
                // Only reposes if an opening had started, so a hatch that is already closed and
                // idle is not rewritten every frame.
                if (nakaFinal || nakaSfx != 0)
                {
                    // egg no longer shared: settle every part on the closed hatch
                    NakaPose(-1f);
                }
                nakaFinal = false;
                nakaSfx = 0;
                return;
            }
            if (nakaFinal)
            {
                return;
            }
            // age counts from the egg's SharedLocal time, so a late start or skipped frames still
            // produce the pose for the real elapsed time.
            float age = Time.time - shrine.SharedLocal;
            NakaPose(age);
            if (age < 6f)
            {
                // nakaSfx records which of the three cues has passed. Each cue plays only if it is
                // reached inside its window: mat before 1 s, seal before SeamOn, stone before 4.2
                // s. For example, a first tick at age 5 marks all three as passed without any
                // sound.
                if (nakaSfx < 1 && age >= 0.05f)
                {
                    nakaSfx = 1;
                    if (age < 1f)
                    {
                        EggItachi.Sfx("NakaMat", nMat7.transform.position);
                    }
                }
                if (nakaSfx < 2 && age >= SealOn)
                {
                    nakaSfx = 2;
                    if (age < SeamOn)
                    {
                        EggItachi.Sfx("NakaSeal", nSeal.transform.position);
                    }
                }
                if (nakaSfx < 3 && age >= DropAt)
                {
                    nakaSfx = 3;
                    if (age < 4.2f)
                    {
                        EggItachi.Sfx("NakaStone", new Vector3(292.6f, 0.8f, 96.8f));
                    }
                }
            }
            // Past 7.8 s the opening is marked final, and later ticks return early; the NakaPose
            // call just above has already set the end pose.
            if (age > 7.8f)
            {
                nakaFinal = true;
                EggNet.Log("NAKA entrance open (final)");
            }
        }

        /// <summary>
        /// Sets every moving part of the hatch from the time t since the opening started. Any
        /// negative t snaps every part to the closed state.
        /// </summary>
        static void NakaPose(float t)
        {
            // SM is 0 before a and 1 after b, with a smooth curve in between; with (0.05, 0.5), t
            // = 0.275 gives 0.5.
            float SM(float a, float b) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
            float floorY = 0.8f;
            bool reset = t < 0f; // snap shut
            // mat 7 lifts, then slides with a slight yaw
            float lift = reset ? 0f : SM(0.05f, 0.5f);
            float slide = reset ? 0f : SM(0.5f, 1.25f);
            // mat 7 drops onto the panel
            float drop = reset ? 0f : SM(1.2f, MatLiftEnd);
            // At full slide, mat 7 moves 1.2 × 0.94 = 1.128 west. It rises 0.2 while lifted, then
            // settles 0.064 up once dropped. From its home centre of 292.6 it ends at 291.472,
            // over mat A8's centre at 291.4 and about one 0.06 mat thickness higher.
            Vector3 mp = nMat7Home + new Vector3(slide * -1.2f * 0.94f, lift * 0.2f * (1f - drop) + drop * 0.064f, 0f);
            // After an earlier run, mat 7 can still be a child of the north half. On reset it is
            // moved back under NakaRoot with its world pose kept, so it no longer moves with that
            // half.
            if (nMat7.transform.parent != NakaRoot & reset)
            {
                nMat7.transform.SetParent(NakaRoot, true);
            }
            // The pitch peaks at 9 degrees while mat 7 is lifted and returns to 0 by the end of
            // the drop.
            float tilt = lift * (1f - drop) * 9f;
            // seal glyph heat-up and edge glow
            float heat = reset ? 0f : SM(SealOn, 2.5f);
            float glowIn = reset ? 0f : SM(SeamOn, DropAt);
            float glowOut = reset ? 0f : 1f - SM(SlideEnd, GlowOff);
            // pulse swings between 0.7 and 1.0 at 7 radians per second.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 7f);
            // The seal's heat is scaled by max(0.25, glowOut), so after the seam glow fades the
            // seal keeps a quarter of its heat, still pulsing.
            nSealMat.color = Color.Lerp(new Color(0.05f, 0.05f, 0.055f, 0.85f), new Color(1.0f, 0.3f, 0.07f, 1.0f), heat * Mathf.Max(0.25f, glowOut) * pulse);
            // The seam glow is active only while it has faded in and not yet fully faded out.
            // SetActive is called only when that state changes.
            bool gOn = glowIn > 0f && glowOut > 0f;
            if (nGlow.activeSelf != gOn)
            {
                nGlow.SetActive(gOn);
            }
            if (gOn)
            {
                nGlowMat.color = new Color(1f, 0.34f, 0.08f, glowIn * glowOut * 0.9f * pulse);
            }
            // panels drop, then slide apart north and south
            float step = reset ? 0f : SM(DropAt, SlideAt);
            // move reaches 2.42. The north half goes from 98 to 100.42 (covering 99.22 to 101.62)
            // and the south half from 95.6 to 93.18 (covering 91.98 to 94.38). Each clears the
            // 94.4 to 99.2 opening by 0.02.
            float move = (reset ? 0f : SM(SlideAt, SlideEnd)) * 2.42f;
            // step lowers both halves 0.14 before they slide apart.
            nHalfN.transform.position = new Vector3(292.6f, floorY - 0.15f - step * 0.14f, 98f + move);
            nHalfS.transform.position = new Vector3(292.6f, floorY - 0.15f - step * 0.14f, 95.6f - move);
            // mat 7: driven until 1.4, then attached to the north half so it rides along
            if (!reset && t >= MatLiftEnd)
            {
                // This runs once: mat 7 is snapped to its exact end pose (the mp offset at full
                // drop and slide, with yaw 0.9 + 1.6 = 2.5). It is then parented to the north half
                // with its world pose kept, so it moves with that half.
                if (nMat7.transform.parent != nHalfN.transform)
                {
                    nMat7.transform.position = nMat7Home + new Vector3(-1.128f, 0.064f, 0f);
                    nMat7.transform.rotation = Quaternion.Euler(0f, 2.5f, 0f);
                    nMat7.transform.SetParent(nHalfN.transform, true);
                }
            }
            else
            {
                // This branch covers both reset and t < MatLiftEnd; on reset it gives the home
                // position and a yaw of 0.9.
                nMat7.transform.position = mp;
                nMat7.transform.rotation = Quaternion.Euler(tilt, 0.9f + slide * 1.6f, 0f);
            }
            // cover kept until the entrance is open; the server mirrors it in the navigation gate
            bool coverOn = reset || t < OpenAt;
            // The cover is toggled only when its state changes. The navigation gate is opened
            // while the cover is off, but only when this instance is the server and SceneInfo
            // exists. A gate failure is logged, and the cover change still stands.
            if (nCover.activeSelf != coverOn)
            {
                nCover.SetActive(coverOn);
                try
                {
                    if (NetworkServer.active && SceneInfo.instance)
                    {
                        SceneInfo.instance.SetGateState("NakaHatch", !coverOn);
                        EggNet.Log("NAKA nav gate " + (!coverOn ? "open" : "closed"));
                    }
                }
                catch (Exception ex)
                {
                    EggNet.Log("NAKA nav gate failed " + ex.Message);
                }
            }
            // stone dust from the edges during the slides
            ParticleSystem ps = nDust.GetComponentInChildren<ParticleSystem>();
            // Dust is emitted only between DropAt and SlideEnd. Outside that window the rate drops
            // to 0 instead of stopping the system, so live particles finish their 1.4 s lifetime.
            bool dust = !reset && t > DropAt && t < SlideEnd;
            if (ps)
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = dust ? 26f : 0f;
                if (dust && !ps.isPlaying)
                {
                    ps.Play();
                }
            }
        }
    }
}
