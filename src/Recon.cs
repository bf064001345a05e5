/*
 * Builds extra stage geometry at load time, and answers position queries against fixed outlines
 * and cut lists. Build runs each district and boundary stage in turn, each inside its own try
 * block. A stage pushes render quads into per-material MB builders obtained through B, and roof
 * and log collision quads into the shared collide builder. It then calls Flush, which turns every
 * non-empty builder into one mesh object under that stage's parent and empties them all. Box and
 * capsule colliders are instead created at once as child objects. The Playable, BeyondGateForest
 * and cut queries read only the static outlines, lists and the cut file, so they work without
 * Build having run.
 */
namespace DorroRa;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;
using RoR2.Navigation;

public static class Recon
{
    /// <summary>
    /// TrainingLink gives this name to the grass skirt object it creates; it is public, so code
    /// outside this class can refer to the same name.
    /// </summary>
    public const string SkirtName = "TrainingSkirt_reconstructed";

    /// <summary>
    /// Incremented by CutTriangle each time a triangle is removed through the BoundaryCuts.txt
    /// list; nothing in this class resets it, so it accumulates across calls.
    /// </summary>
    public static int BoundaryCutCount;

    /// <summary>
    /// Filled on the first SouthPoly call and then reused. The readonly arrays it is built from can
    /// still have their elements written, and such a change would not reach this cache.
    /// </summary>
    private static Vector2[] southPoly;
    /// <summary>
    /// Shader for every material Mat creates; Build and Mat copy it from StageBuilder.HG.
    /// </summary>
    private static Shader hg;
    /// <summary>
    /// Material fields assigned by Mats. The stage methods read them directly, so Mats has to run
    /// before any stage, which Build does first.
    /// </summary>
    private static Material mPlanks;
    private static Material mShutter;
    private static Material mTiles;
    private static Material mPlaster;
    private static Material mStone;
    private static Material mDarkWood;
    private static Material mCrest;
    private static Material mBanner;
    private static Material mGrass;
    private static Material mDirt;
    private static Material mIntelPlaster;
    private static Material mIntelStone;
    private static Material mPlaque;
    private static Material mPaving;
    private static Material mDirt2;
    private static Material mTree;
    private static Material mForest;
    private static Material mBush;
    /// <summary>
    /// Set of packed decimetre keys read from BoundaryCuts.txt on the first InBoundaryCuts call; it
    /// stays null until then.
    /// </summary>
    private static HashSet<long> boundaryCuts;

    /// <summary>
    /// Outline of the walled area in the XZ plane, with Vector2.y holding world z, listed as an
    /// open chain from the north-west corner round the south to the north-east. InPoly closes it
    /// with an implicit edge from the last point back to the first, while WallRingForest walks only
    /// the listed edges.
    /// </summary>
    public static readonly Vector2[] WallPoly = new Vector2[]
    {
        new Vector2(-345f, 380f), new Vector2(-350f, 295f), new Vector2(-369f, 204f), new Vector2(-376f, 115f),
        new Vector2(-376f, 33f), new Vector2(-375f, -35f), new Vector2(-357f, -102f), new Vector2(-342f, -164f),
        new Vector2(-309f, -215f), new Vector2(-280f, -266f), new Vector2(-203f, -342f), new Vector2(-108f, -392f),
        new Vector2(-95f, -404f), new Vector2(-4f, -420f), new Vector2(40f, -427f), new Vector2(60f, -423f),
        new Vector2(131f, -396f), new Vector2(159f, -370f), new Vector2(216f, -331f), new Vector2(271f, -259f),
        new Vector2(289f, -243f), new Vector2(323f, -158f), new Vector2(335f, -101f), new Vector2(347f, -41f),
        new Vector2(346f, 23f), new Vector2(341f, 93f), new Vector2(328f, 171f), new Vector2(309f, 263f),
        new Vector2(295f, 380f)
    };

    /// <summary>
    /// World XZ polylines built with V, so every y is 0. ForestEdge, InvisibleWall and SouthPoly
    /// read them as paths, with the berm and trees placed on the side away from the playable area.
    /// </summary>
    public static readonly Vector3[] TrailNorth = new Vector3[]
    {
        V(62f, -421f), V(64f, -470f), V(62f, -510f), V(108f, -546f), V(158f, -574f), V(200f, -578f), V(240f, -569f), V(272f, -550f)
    };

    public static readonly Vector3[] TrailSouth = new Vector3[]
    {
        V(27.5f, -575f), V(40f, -552f), V(92f, -574f), V(142f, -602f), V(130f, -630f), V(128f, -665f), V(138f, -696f)
    };

    /// <summary>
    /// Starts beside TrailNorth's last point and ends exactly on TrailSouth's last point (138,
    /// -696); SouthPoly depends on that shared end when it drops the duplicate.
    /// </summary>
    public static readonly Vector3[] TrainingFence = new Vector3[]
    {
        V(270f, -552f), V(276f, -564f), V(282f, -594f), V(288f, -618f), V(294f, -642f), V(294f, -648f), V(282f, -654f),
        V(264f, -666f), V(240f, -672f), V(222f, -672f), V(204f, -678f), V(174f, -690f), V(138f, -696f)
    };

    /// <summary>
    /// Caches keyed by file name and by material key. An entry is reused only while its Unity
    /// object still exists, so a destroyed texture or material is rebuilt on the next request.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Material> matCache = new Dictionary<string, Material>();

    /// <summary>
    /// Atlas rectangles for MB.Quad, stored as (u min, top edge, u max, bottom edge) with both
    /// edges measured down from the top of the image. Quad flips them into UV space, so RectPlanks
    /// maps to u 0.525 to 0.73 and v 0.81 to 0.995.
    /// </summary>
    public static readonly Vector4 RectPlanks = new Vector4(0.525f, 0.005f, 0.73f, 0.19f);
    public static readonly Vector4 RectShutter = new Vector4(0.41f, 0.215f, 0.585f, 0.395f);
    public static readonly Vector4 RectTiles = new Vector4(0.76f, 0.13f, 0.99f, 0.42f);
    /// <summary>
    /// The whole texture: Quad turns it into u 0 to 1 and v 0 to 1.
    /// </summary>
    public static readonly Vector4 Full = new Vector4(0f, 0f, 1f, 1f);

    /// <summary>
    /// One open builder per material, shared by every stage. B adds entries and Flush emits and
    /// clears them, so whatever is pushed between two Flush calls ends up in the same meshes.
    /// </summary>
    private static readonly Dictionary<Material, MB> builders = new Dictionary<Material, MB>();
    /// <summary>
    /// Collision-only geometry from Gable and Log8. Flush turns it into a MeshCollider object and
    /// then replaces it with a fresh builder.
    /// </summary>
    private static MB collide = new MB();

    /// <summary>
    /// The two rope points the swing frame is built over: their midpoint is the frame centre and
    /// their horizontal difference sets the beam direction.
    /// </summary>
    public static readonly Vector3 SwingRopeA = new Vector3(-75.88f, 12.3f, 2.85f);
    public static readonly Vector3 SwingRopeB = new Vector3(-75.48f, 12.3f, 2.08f);
    /// <summary>
    /// Swing frame settings read by AcademySwing: beam height, half beam length, how far the legs
    /// splay from the beam line, and log radius. They are mutable statics, so a change made before
    /// Build reshapes the frame.
    /// </summary>
    public static float SwingBeamY = 12.26f;
    public static float SwingHalf = 1.5f;
    public static float SwingSplay = 1.35f;
    public static float SwingR = 0.11f;

    /// <summary>
    /// Compound corners in XZ, with y unused: x 210 to 306 and z 34 to 104, a 96 by 70 m rectangle.
    /// UchihaStreetZ is the z of the west gate and the main lane, and UchihaSouthGateX is the x of
    /// the gap in the south wall.
    /// </summary>
    public static readonly Vector3 UchihaMin = new Vector3(210f, 0f, 34f);
    public static readonly Vector3 UchihaMax = new Vector3(306f, 0f, 104f);
    public static readonly float UchihaStreetZ = 69f;
    public static readonly float UchihaSouthGateX = 262f;

    /// <summary>
    /// Rectangles in XZ checked by CutTriangle for near-vertical triangles whose group matches
    /// exactly. A triangle is removed when its centroid lies inside, its height span is at least
    /// minSpan, and its centroid is no higher than maxY, which is unbounded unless set, as on the
    /// third entry.
    /// </summary>
    public static readonly List<Cut> CollisionCuts = new List<Cut>
    {
        new Cut { group = "sa00z", x0 = 160f, z0 = 25f, x1 = 250f, z1 = 112f, minSpan = 30f, why = "Storm invisible tall walls inside the north-east lot (Uchiha District)" },
        new Cut { group = "sa00z", x0 = 182f, z0 = 63.5f, x1 = 194f, z1 = 74.5f, minSpan = 0f, why = "retaining wall opening for the Uchiha stairs" },
        new Cut { group = "sa00z", x0 = 13f, z0 = -415f, x1 = 47f, z1 = -410f, minSpan = 0f, maxY = 26f, why = "one-sided closed-gate plane in the Main Gate opening" }
    };

    /// <summary>
    /// Rectangles checked by RenderCut. Here group is a prefix of the material name, so "ki"
    /// matches every material whose name starts with those letters. There is no orientation, span
    /// or height test, unlike the collision list.
    /// </summary>
    public static readonly List<Cut> RenderCuts = new List<Cut>
    {
        new Cut { group = "ki", x0 = 182f, z0 = 58f, x1 = 214f, z1 = 80f, why = "tree cards on the Uchiha stairs and gate road" },
        new Cut { group = "ki", x0 = 186f, z0 = 28f, x1 = 320f, z1 = 109f, why = "Storm tree cards inside the Uchiha lot" },
        new Cut { group = "ha", x0 = 200f, z0 = 28f, x1 = 320f, z1 = 109f, why = "Storm bush cards inside the Uchiha compound" },
        new Cut { group = "sa00zflo007", x0 = 185f, z0 = 63.5f, x1 = 192f, z1 = 74.5f, why = "retaining-wall rim at the stairs opening" },
        new Cut { group = "sa00zback00", x0 = 236f, z0 = 40f, x1 = 330f, z1 = 128f, why = "Storm backdrop canopy over the Uchiha back corner and the Naka Shrine" }
    };

    /// <summary>
    /// Points at y 0 added by Hint and HintLine while the Uchiha stage runs; Build clears both
    /// lists first, so they hold only the latest build's points.
    /// </summary>
    public static readonly List<Vector3> NavHints = new List<Vector3>();
    public static readonly List<Vector3> NavHintsExact = new List<Vector3>();

    /// <summary>
    /// Line used by GateTrailForest for its berm and trees and by BeyondGateForest for its side
    /// test. SouthPoly uses only the points with z at least -575 and x at most 27.5.
    /// </summary>
    public static readonly Vector3[] ForestLine = new Vector3[]
    {
        new Vector3(-30f, 0f, -434f), new Vector3(-34f, 0f, -480f), new Vector3(-32f, 0f, -530f), new Vector3(-12f, 0f, -560f),
        new Vector3(10f, 0f, -571f), new Vector3(27.5f, 0f, -575f), new Vector3(52f, 0f, -581f), new Vector3(78f, 0f, -590f)
    };

    /// <summary>
    /// Centre of the Intelligence compound's south gate gap. Only its x is read there, and it
    /// equals the compound's local south z.
    /// </summary>
    public static readonly Vector3 IntelGate = new Vector3(74f, 0f, -34f);

    /// <summary>
    /// Centre line of the dirt road TrainingLink lays; each segment is sampled every 3 m or less.
    /// </summary>
    public static readonly Vector3[] RoadPts = new Vector3[]
    {
        new Vector3(27.5f, 0f, -428f), new Vector3(27.5f, 0f, -500f), new Vector3(52f, 0f, -532f), new Vector3(100f, 0f, -560f), new Vector3(150f, 0f, -588f)
    };

    /// <summary>
    /// Lifts an XZ pair to a Vector3 at y 0, for the polylines above and the compound wall corners.
    /// </summary>
    private static Vector3 V(float x, float z)
    {
        return new Vector3(x, 0f, z);
    }

    /// <summary>
    /// Builds the outline of the area south of the main wall once and caches it. It starts at (-30,
    /// -420), follows TrailNorth east, TrainingFence south and west, and TrailSouth back north. It
    /// then closes along the ForestLine points at or west of x 27.5 and at or north of z -575,
    /// which gives 1 + 8 + 13 + 6 + 6 = 34 vertices.
    /// </summary>
    private static Vector2[] SouthPoly()
    {
        if (southPoly != null)
        {
            return southPoly;
        }
        List<Vector2> points = new List<Vector2> { new Vector2(-30f, -420f) };
        points.AddRange(TrailNorth.Select(p => new Vector2(p.x, p.z)));
        points.AddRange(TrainingFence.Select(p => new Vector2(p.x, p.z)));
        // TrailSouth reversed, without its own last point (138, -696), which the fence has already
        // added as its final vertex.
        points.AddRange(Enumerable.Reverse(TrailSouth).Skip(1).Select(p => new Vector2(p.x, p.z)));
        // Adds (27.5, -575) back to (-30, -434). The first of these repeats the end of the
        // reversed trail, and that zero-length edge never toggles InPoly because its two ends are
        // never on opposite sides of a given z.
        points.AddRange(ForestLine.Where(p => p.z >= -575f && p.x <= 27.5f).Reverse().Select(p => new Vector2(p.x, p.z)));
        return southPoly = points.ToArray();
    }

    /// <summary>
    /// Even-odd crossing test: a ray from (x, z) toward +x flips the result at each edge it
    /// crosses. j trails i, so the first edge joins the last vertex to the first. For a 10 m square
    /// from (0,0) to (10,10) and the point (5,5), only the edges at x 0 and x 10 straddle z 5, and
    /// only the one at x 10 lies right of x 5, so one crossing means inside.
    /// </summary>
    private static bool InPoly(Vector2[] poly, float x, float z)
    {
        bool inside = false;
        int i = 0;
        int j = poly.Length - 1;
        while (i < poly.Length)
        {
            // The straddle test rules out horizontal edges before the division runs, so the
            // denominator is never zero there. A point lying exactly on an edge may count as
            // either side.
            if (poly[i].y > z != poly[j].y > z && x < (poly[j].x - poly[i].x) * (z - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
            {
                inside = !inside;
            }
            j = i++;
        }
        return inside;
    }

    /// <summary>
    /// True inside the wall outline or the southern area. This union decides which side is outward
    /// for forest edges and invisible walls, and which nav nodes FlagOutside restricts.
    /// </summary>
    public static bool Playable(float x, float z)
    {
        return InPoly(WallPoly, x, z) || InPoly(SouthPoly(), x, z);
    }

    public static bool InsideWall(float x, float z)
    {
        return InPoly(WallPoly, x, z);
    }

    /// <summary>
    /// Casts down from fromY for fromY + 20 m against the world layer and keeps the lowest hit
    /// whose normal is under 60 degrees from up. A deck or roof above the terrain therefore loses
    /// to the ground beneath it, and walls are ignored. With hits at y 8 and y 2 it returns 2; with
    /// no qualifying hit it returns 0.
    /// </summary>
    private static float GroundLow(float x, float z, float fromY = 40f)
    {
        float lowest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(x, fromY, z), Vector3.down, fromY + 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.normal.y > 0.5f)
            {
                lowest = Mathf.Min(lowest, hit.point.y);
            }
        }
        if (lowest != float.MaxValue)
        {
            return lowest;
        }
        return 0f;
    }

    /// <summary>
    /// Plants six rows of bush, tree and forest cards along the side of a polyline away from the
    /// playable area, and can add an earth berm and box walls. Segments under 0.5 m are skipped.
    /// The cards go into the shared builders through B and appear only when the caller flushes,
    /// while the berm is emitted here as its own mesh. Returns the number of cards placed.
    /// </summary>
    private static int ForestEdge(Transform t, Vector3[] line, bool berm, string name, bool collide = true)
    {
        bool Dry(Vector3 pos)
        {
            return !Water.Over(pos.x, pos.z);
        }
        // The seed depends only on the point count and the first point's x, so a given line gets
        // the same layout on every build; TrailNorth seeds with 8 * 31 + 62 = 310. Each R call
        // advances this sequence, so adding or reordering calls moves every later placement.
        System.Random rnd = new System.Random(line.Length * 31 + (int)line[0].x);
        int cards = 0;
        MB bermMesh = new MB();
        float bermW = 10f;
        // With no berm, bermH is 0 and BermY reduces to the ground height.
        float bermH = berm ? 2.5f : 0f;
        float R(float lo, float hi)
        {
            return lo + (float)rnd.NextDouble() * (hi - lo);
        }
        // Height of the berm top at a given depth from the line: ground plus bermH times depth /
        // bermW, clamped to 0..1. A card 5 m out on a 2.5 m berm sits 1.25 m above the ground, and
        // anything beyond 10 m sits at the full 2.5 m.
        float BermY(Vector3 pos, float depth)
        {
            return GroundLow(pos.x, pos.z, 40f) + bermH * Mathf.Clamp01(depth / bermW);
        }
        for (int seg = 0; seg < line.Length - 1; seg++)
        {
            Vector3 a = line[seg];
            Vector3 b = line[seg + 1];
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.5f)
            {
                continue;
            }
            dir /= len;
            // Cross(dir, up) points to the left of the segment as seen from above.
            Vector3 outward = Vector3.Cross(dir, Vector3.up);
            Vector3 mid = (a + b) / 2f;
            // Flips outward when the probe 12 m along it is playable and the probe 12 m against it
            // is not. If both probes or neither are playable, the left side is kept.
            if (Playable((mid + outward * 12f).x, (mid + outward * 12f).z) && !Playable((mid - outward * 12f).x, (mid - outward * 12f).z))
            {
                outward = -outward;
            }
            // Splits the segment into pieces of at most 4 m so the berm and the walls follow the
            // ground; a 10 m segment gives ceil(2.5) = 3 pieces of 3.33 m.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
            for (int s = 0; s < steps; s++)
            {
                Vector3 p0 = a + dir * (len * s / steps);
                Vector3 p1 = a + dir * (len * (s + 1) / steps);
                float y0 = GroundLow(p0.x, p0.z, 40f);
                float y1 = GroundLow(p1.x, p1.z, 40f);
                // A berm piece is added only when neither of its ends is over water.
                if (berm && !Water.Over(p0.x, p0.z) && !Water.Over(p1.x, p1.z))
                {
                    // The near edge sits 2 cm above the sampled ground so it does not sink into
                    // the terrain; the far edge is 10 m outward and 2.5 m higher.
                    Vector3 near0 = new Vector3(p0.x, y0 + 0.02f, p0.z);
                    Vector3 near1 = new Vector3(p1.x, y1 + 0.02f, p1.z);
                    Vector3 far0 = near0 + outward * bermW + Vector3.up * bermH;
                    Vector3 far1 = near1 + outward * bermW + Vector3.up * bermH;
                    int baseIndex = bermMesh.v.Count;
                    bermMesh.v.Add(near0);
                    bermMesh.v.Add(near1);
                    bermMesh.v.Add(far1);
                    bermMesh.v.Add(far0);
                    foreach (Vector3 corner in new Vector3[] { near0, near1, far1, far0 })
                    {
                        // UVs come from world position, so the grass repeats every 9 m and lines
                        // up across pieces and segments.
                        bermMesh.uv.Add(new Vector2(corner.x / 9f, corner.z / 9f));
                    }
                    bermMesh.t.Add(baseIndex);
                    bermMesh.t.Add(baseIndex + 1);
                    bermMesh.t.Add(baseIndex + 2);
                    bermMesh.t.Add(baseIndex);
                    bermMesh.t.Add(baseIndex + 2);
                    bermMesh.t.Add(baseIndex + 3);
                }
                if (collide)
                {
                    // Each wall piece sits 3 m outward and is 1.2 m thick and 16 m tall, centred 7
                    // m above the mean ground, so it spans from 1 m below to 15 m above. It is 0.6
                    // m longer than its piece so neighbours overlap at bends.
                    Vector3 wallPos = (p0 + p1) / 2f + outward * 3f;
                    BoxCollider(t, name + "Edge", new Vector3(wallPos.x, (y0 + y1) / 2f + 7f, wallPos.z), new Vector3(1.2f, 16f, len / steps + 0.6f), Quaternion.LookRotation(dir).eulerAngles.y);
                }
            }

            // Rows at increasing depth: bushes at 0.5–2 m and 2.5–3.5 m, single trees at 3–5 m and
            // 6–8 m, and forest cards at 9–12 m and 15–21 m. Each row moves on by its base step
            // times a random factor, and only the four near rows skip positions over water.
            float at = 0f;
            while (at < len)
            {
                float depth = R(0.5f, 2f);
                float scale = R(0.7f, 1.3f);
                Vector3 pos = a + dir * at + outward * depth;
                if (Dry(pos))
                {
                    // Sunk 0.15 m into the berm surface so the base of the card does not float.
                    pos.y = BermY(pos, depth) - 0.15f;
                    TreeCard(B(mBush), pos, R(4f, 6f) * scale, R(2.6f, 3.6f) * scale, R(0f, 180f), 2);
                    cards++;
                }
                at += 3.6f * R(0.6f, 1.4f);
            }

            float at2 = 1.8f;
            while (at2 < len)
            {
                float depth = R(2.5f, 3.5f);
                float scale = R(0.7f, 1.3f);
                Vector3 pos = a + dir * at2 + outward * depth;
                if (Dry(pos))
                {
                    pos.y = BermY(pos, depth) - 0.15f;
                    TreeCard(B(mBush), pos, R(4f, 6f) * scale, R(2.8f, 3.8f) * scale, R(0f, 180f), 2);
                    cards++;
                }
                at2 += 4.2f * R(0.6f, 1.4f);
            }

            float at3 = 0f;
            while (at3 < len)
            {
                float depth = R(3f, 5f);
                Vector3 pos = a + dir * at3 + outward * depth;
                if (Dry(pos))
                {
                    // Tree cards sink deeper than bushes, 0.6 and 0.8 m, and use three crossed
                    // planes instead of two.
                    pos.y = BermY(pos, depth) - 0.6f;
                    TreeCard(B(mTree), pos, R(8f, 11f), R(10f, 14f), R(0f, 180f), 3);
                    cards++;
                }
                at3 += 5f * R(0.75f, 1.25f);
            }

            float at4 = 2.5f;
            while (at4 < len)
            {
                float depth = R(6f, 8f);
                Vector3 pos = a + dir * at4 + outward * depth;
                if (Dry(pos))
                {
                    pos.y = BermY(pos, depth) - 0.8f;
                    TreeCard(B(mTree), pos, R(9f, 12f), R(11f, 15f), R(0f, 180f), 3);
                    cards++;
                }
                at4 += 6f * R(0.75f, 1.25f);
            }

            float at5 = 0f;
            while (at5 < len)
            {
                float depth = R(9f, 12f);
                Vector3 pos = a + dir * at5 + outward * depth;
                pos.y = BermY(pos, depth) - 3.5f;
                // Forest cards sink 3.5 m and face along the segment with up to 15 degrees of
                // random yaw, rather than turning to a random direction like the nearer rows.
                TreeCard(B(mForest), pos, R(18f, 24f), R(17f, 21f), Quaternion.LookRotation(dir).eulerAngles.y + R(-15f, 15f), 2);
                cards++;
                at5 += 8f * R(0.8f, 1.2f);
            }

            float at6 = 0f;
            while (at6 < len)
            {
                float depth = R(15f, 21f);
                Vector3 pos = a + dir * at6 + outward * depth;
                pos.y = BermY(pos, depth) - 3.5f;
                // The outermost row is larger, more widely spaced and turned by up to 20 degrees.
                TreeCard(B(mForest), pos, R(20f, 26f), R(19f, 23f), Quaternion.LookRotation(dir).eulerAngles.y + R(-20f, 20f), 2);
                cards++;
                at6 += 10f * R(0.8f, 1.2f);
            }
        }
        // The berm mesh is built only when berm pieces were added; it is never merged into the
        // shared builders.
        if (berm && bermMesh.v.Count > 0)
        {
            GameObject go = new GameObject(name + "Berm_reconstructed");
            go.layer = World;
            go.transform.SetParent(t, false);
            Mesh mesh = new Mesh { name = name + "_berm" };
            mesh.SetVertices(bermMesh.v);
            mesh.SetUVs(0, bermMesh.uv);
            mesh.SetTriangles(bermMesh.t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Which way the berm triangles face depends on which way outward points. If the first
            // normal faces down, every triangle's last two indices are swapped and the normals
            // recomputed.
            if (mesh.normals.Length != 0 && mesh.normals[0].y < 0f)
            {
                for (int i = 0; i < bermMesh.t.Count; i += 3)
                {
                    int swap = bermMesh.t[i + 1];
                    bermMesh.t[i + 1] = bermMesh.t[i + 2];
                    bermMesh.t[i + 2] = swap;
                }
                mesh.SetTriangles(bermMesh.t, 0);
                mesh.RecalculateNormals();
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Grass material and a MeshCollider share the mesh, so the berm is both seen and stood
            // on.
            go.AddComponent<MeshRenderer>().sharedMaterial = mGrass;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Adds to StageBuilder's triangle and draw counters, as every emitted mesh in this
            // class does.
            StageBuilder.Tris += bermMesh.t.Count / 3;
            StageBuilder.Draws++;
        }
        return cards;
    }

    /// <summary>
    /// One box collider per segment, placed off metres to the side away from the play area, with
    /// outward chosen by 6 m probes as in ForestEdge. Each box is 1 m thick and 20 m tall, spanning
    /// from 2 m below the ground sample to 18 m above, and 1.2 m longer than its segment so
    /// neighbours overlap. Segments under 0.5 m are skipped; returns the number of boxes.
    /// </summary>
    private static int InvisibleWall(Transform t, Vector3[] line, float off, string name)
    {
        int count = 0;
        for (int seg = 0; seg < line.Length - 1; seg++)
        {
            Vector3 a = line[seg];
            Vector3 b = line[seg + 1];
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.5f)
            {
                continue;
            }
            dir /= len;
            Vector3 outward = Vector3.Cross(dir, Vector3.up);
            Vector3 mid = (a + b) / 2f;
            if (Playable((mid + outward * 6f).x, (mid + outward * 6f).z) && !Playable((mid - outward * 6f).x, (mid - outward * 6f).z))
            {
                outward = -outward;
            }
            Vector3 pos = mid + outward * off;
            float ground = GroundLow(pos.x, pos.z, 40f);
            BoxCollider(t, name, new Vector3(pos.x, ground + 8f, pos.z), new Vector3(1f, 20f, len + 1.2f), Quaternion.LookRotation(dir).eulerAngles.y);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Rings the outside of WallPoly with one tree row and three forest rows, at depths of 9–13,
    /// 16–22, 26–34 and 38–48 m. Points inside the southern area or over water are skipped. Outward
    /// is chosen as the side facing away from (0, -40) instead of using playable probes. The seed
    /// 1103 fixes the layout; returns the card count.
    /// </summary>
    private static int WallRingForest(Transform t)
    {
        System.Random rnd = new System.Random(1103);
        float R(float lo, float hi)
        {
            return lo + (float)rnd.NextDouble() * (hi - lo);
        }
        int cards = 0;
        Vector2 centre = new Vector2(0f, -40f);
        (float d0, float d1, float step, bool forest)[] rows = new (float, float, float, bool)[]
        {
            (9f, 13f, 7f, false), (16f, 22f, 9f, true), (26f, 34f, 10f, true), (38f, 48f, 12f, true)
        };
        for (int seg = 0; seg < WallPoly.Length - 1; seg++)
        {
            Vector2 p0 = WallPoly[seg];
            Vector2 p1 = WallPoly[seg + 1];
            // Segments with both ends north of z 330 get no trees.
            if (p0.y > 330f && p1.y > 330f)
            {
                continue;
            }
            Vector3 a = new Vector3(p0.x, 0f, p0.y);
            Vector3 b = new Vector3(p1.x, 0f, p1.y);
            Vector3 dir = b - a;
            float len = dir.magnitude;
            dir /= len;
            Vector3 outward = Vector3.Cross(dir, Vector3.up);
            Vector3 mid = (a + b) / 2f;
            // Dot product with the vector from the centre: a negative value means outward points
            // inward, so it is reversed.
            if (Vector3.Dot(outward, new Vector3(mid.x - centre.x, 0f, mid.z - centre.y)) < 0f)
            {
                outward = -outward;
            }
            foreach (var row in rows)
            {
                // Each row starts at a random offset within its step, so the rows do not line up
                // at segment starts.
                float at = R(0f, row.step);
                while (at < len)
                {
                    float depth = R(row.d0, row.d1);
                    Vector3 pos = a + dir * at + outward * depth;
                    if (!InPoly(SouthPoly(), pos.x, pos.z) && !Water.Over(pos.x, pos.z))
                    {
                        float ground = GroundLow(pos.x, pos.z, 40f);
                        // Forest cards sink 3 m and tree cards 0.6 m below the lowest ground.
                        pos.y = ground - (row.forest ? 3f : 0.6f);
                        if (row.forest)
                        {
                            TreeCard(B(mForest), pos, R(20f, 27f), R(19f, 24f), Quaternion.LookRotation(dir).eulerAngles.y + R(-25f, 25f), 2);
                        }
                        else
                        {
                            TreeCard(B(mTree), pos, R(9f, 12f), R(11f, 15f), R(0f, 180f), 3);
                        }
                        cards++;
                    }
                    at += row.step * R(0.7f, 1.3f);
                }
            }
        }
        return cards;
    }

    /// <summary>
    /// Finds the rim of the high ground north of the walls and fences it with tall boxes, with
    /// forest cards behind. It then lays a flat grass plane further north and fills it with forest
    /// rows that thin out with distance. Seed 4242; returns the total number of cards from both
    /// parts.
    /// </summary>
    private static int RockBack(Transform t)
    {
        System.Random rnd = new System.Random(4242);
        float R(float lo, float hi)
        {
            return lo + (float)rnd.NextDouble() * (hi - lo);
        }
        List<Vector3> rim = new List<Vector3>();
        // Scans 86 columns from x -300 to 380 every 8 m; each column casts from y 400 at every 1.5
        // m of z between 110 and 240.
        for (float x = -300f; x <= 380f; x += 8f)
        {
            float top = -1f;
            List<Vector3> hits = new List<Vector3>();
            for (float z = 110f; z <= 240f; z += 1.5f)
            {
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(x, 400f, z), Vector3.down, out hit, 500f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    hits.Add(hit.point);
                    top = Mathf.Max(top, hit.point.y);
                }
            }
            // Columns whose highest hit is below 60 m have no rim and are left out, so
            // neighbouring rim points can be 16 m or more apart; the box between them then bridges
            // that gap.
            if (top < 60f)
            {
                continue;
            }
            // The rim point is the hit with the largest z whose height is within 10 m of the
            // column's top. Hits are visited in increasing z and each qualifying one overwrites
            // the last.
            Vector3 edge = Vector3.zero;
            foreach (Vector3 h in hits)
            {
                if (h.y >= top - 10f)
                {
                    edge = h;
                }
            }
            rim.Add(edge);
        }
        int segments = 0;
        int cards = 0;
        for (int s = 0; s < rim.Count - 1; s++)
        {
            Vector3 a = rim[s];
            Vector3 b = rim[s + 1];
            Vector3 mid = (a + b) / 2f;
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            // Turns the wall normal to positive z whatever way the segment runs, so boxes and
            // cards go north of the rim.
            Vector3 back = Vector3.Cross(dir.normalized, Vector3.up);
            if (back.z < 0f)
            {
                back = -back;
            }
            // Boxes are 320 m tall centred at y 120, so they span -40 to 280. They sit 2 m north
            // of the rim and are 1.5 m longer than the gap between rim points.
            BoxCollider(t, "RockBackWall", new Vector3(mid.x, 120f, mid.z) + back * 2f, new Vector3(1f, 320f, len + 1.5f), Quaternion.LookRotation(dir).eulerAngles.y);
            segments++;
            float at = 3f;
            while (at < len)
            {
                Vector3 pos = Vector3.Lerp(a, b, at / len) + back * R(14f, 22f);
                // Cards stand 14–22 m behind the rim and 24 m below its lower point.
                pos.y = Mathf.Min(a.y, b.y) - 24f;
                TreeCard(B(mForest), pos, R(18f, 24f), R(17f, 21f), R(-15f, 15f), 2);
                cards++;
                at += 11f * R(0.8f, 1.3f);
            }
        }
        // Ten by five tiles of 250 m at y -6.5, covering x -1200 to 1300 and z 600 to 1850.
        MB groundMesh = new MB();
        float groundY = -6.5f;
        float tile = 9f;
        for (float x = -1200f; x < 1300f; x += 250f)
        {
            for (float z = 600f; z < 1700f; z += 250f)
            {
                groundMesh.QuadTiled(new Vector3(x, groundY, z), new Vector3(x + 250f, groundY, z), new Vector3(x + 250f, groundY, z + 250f), new Vector3(x, groundY, z + 250f), tile);
            }
        }
        // QuadTiled takes u from x + z and v from y, which leaves a horizontal quad with a
        // constant v. The UVs are therefore rewritten from world x and z so the grass repeats
        // every 9 m.
        for (int i = 0; i < groundMesh.v.Count; i++)
        {
            groundMesh.uv[i] = new Vector2(groundMesh.v[i].x / tile, groundMesh.v[i].z / tile);
        }
        GameObject go = new GameObject("RockBackGround_reconstructed");
        go.layer = World;
        go.transform.SetParent(t, false);
        Mesh mesh = new Mesh { name = "rock_back_ground" };
        mesh.SetVertices(groundMesh.v);
        mesh.SetUVs(0, groundMesh.uv);
        mesh.SetTriangles(groundMesh.t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Same first-normal check and winding swap as the berm.
        if (mesh.normals.Length != 0 && mesh.normals[0].y < 0f)
        {
            for (int i = 0; i < groundMesh.t.Count; i += 3)
            {
                int swap = groundMesh.t[i + 1];
                groundMesh.t[i + 1] = groundMesh.t[i + 2];
                groundMesh.t[i + 2] = swap;
            }
            mesh.SetTriangles(groundMesh.t, 0);
            mesh.RecalculateNormals();
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mGrass;
        // Shadow casting is turned off for this large plane.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Rows start at z 215. Spacing, card scale and row step grow with distance: 18 m, 1x and
        // 20 m before z 600; 28 m, 1.4x and 30 m before 1000; then 40 m, 1.9x and 45 m.
        float rowZ = 215f;
        while (rowZ < 1600f)
        {
            float spacing = rowZ < 600f ? 18f : rowZ < 1000f ? 28f : 40f;
            float scale = rowZ < 600f ? 1f : rowZ < 1000f ? 1.4f : 1.9f;
            float x = -1150f + R(0f, spacing);
            while (x < 1250f)
            {
                RaycastHit hit;
                // Near the rim (z under 330, x between -310 and 390), a position is skipped when
                // the first surface below it is higher than 30 m, so no card stands on the high
                // ground.
                bool onCliff = rowZ < 330f && x > -310f && x < 390f
                    && Physics.Raycast(new Vector3(x, 400f, rowZ), Vector3.down, out hit, 500f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hit.point.y > 30f;
                if (!onCliff)
                {
                    // Ground is sampled at the row's z before up to 6 m of z jitter is added.
                    // Ground returns 0 on a miss, so such cards stand at -2.5.
                    Vector3 pos = new Vector3(x, Ground(x, rowZ, 40f) - 2.5f, rowZ + R(-6f, 6f));
                    // A card that would sink more than 3 m below the plane is raised to 2.5 m
                    // below it, y -9.
                    if (pos.y < groundY - 3f)
                    {
                        pos.y = groundY - 2.5f;
                    }
                    TreeCard(B(mForest), pos, R(20f, 27f) * scale, R(19f, 24f) * scale, R(-25f, 25f), 2);
                    cards++;
                }
                x += spacing * R(0.7f, 1.3f);
            }
            rowZ += (rowZ < 600f ? 20f : rowZ < 1000f ? 30f : 45f) * R(0.85f, 1.15f);
        }
        PelvitiaPlugin.Log("BOUNDARY rock back: rim points=" + rim.Count + " (z " + (rim.Count > 0 ? rim.Min(r => r.z).ToString("0") + ".." + rim.Max(r => r.z).ToString("0") : "-") + ") wall segments=" + segments + " tree cards=" + cards);
        return cards;
    }

    /// <summary>
    /// Fills x -1200 to 1300, z -1350 to 215 with forest cards, leaving out positions within about
    /// 10 m of the playable area and positions over water. Seed 9157; returns the card count.
    /// </summary>
    private static int OuterForest(Transform t)
    {
        bool NearPlay(float x, float z)
        {
            // Tests the point and four neighbours 10 m away along x and z; a card is dropped if
            // any of the five is playable.
            return Playable(x, z) || Playable(x + 10f, z) || Playable(x - 10f, z) || Playable(x, z + 10f) || Playable(x, z - 10f);
        }
        System.Random rnd = new System.Random(9157);
        float R(float lo, float hi)
        {
            return lo + (float)rnd.NextDouble() * (hi - lo);
        }
        int cards = 0;
        Vector2 centre = new Vector2(0f, -150f);
        float z = -1350f;
        while (z < 215f)
        {
            float rowStep = 15f;
            float x = -1200f + R(0f, 15f);
            while (x < 1300f)
            {
                float dist = Vector2.Distance(new Vector2(x, z), centre);
                // Spacing grows with distance from (0, -150): 15 m within 650 m, 22 m within 1000
                // m, and 32 m beyond.
                float spacing = dist < 650f ? 15f : dist < 1000f ? 22f : 32f;
                // Each card is jittered by up to 35% of the spacing on both axes.
                float px = x + R(-0.35f, 0.35f) * spacing;
                float pz = z + R(-0.35f, 0.35f) * spacing;
                x += spacing * R(0.8f, 1.2f);
                // The step to the next row uses the spacing of the last position visited in the
                // row.
                rowStep = spacing;
                if (!NearPlay(px, pz) && !Water.Over(px, pz))
                {
                    // Inside the box around the built terrain the ground is raycast; outside it,
                    // the flat -6.5 of the outer ground planes is assumed.
                    float ground = px > -462f && px < 418f && pz > -535f && pz < 335f ? GroundLow(px, pz, 40f) : -6.5f;
                    // Width scales fully with spacing, while height goes only 60% of the way. At
                    // 22 m spacing the scale is 1.47, giving 1.47x width and 1.28x height.
                    float scale = spacing / 15f;
                    TreeCard(B(mForest), new Vector3(px, ground - 2.5f, pz), R(19f, 26f) * scale, R(18f, 23f) * Mathf.Lerp(1f, scale, 0.6f), R(0f, 180f), 2);
                    cards++;
                }
            }
            z += rowStep * R(0.85f, 1.1f);
        }
        PelvitiaPlugin.Log("BOUNDARY outer forest cards=" + cards);
        return cards;
    }

    /// <summary>
    /// Builds every boundary piece under one parent and flushes their cards together at the end.
    /// RockBack and OuterForest each have their own try, so a failure in either loses only that
    /// part. The later calls are covered only by the try in Build. The final log samples Playable
    /// at fixed points.
    /// </summary>
    private static void Boundaries(Transform root)
    {
        Transform parent = new GameObject("Boundaries_reconstructed").transform;
        parent.SetParent(root, false);
        try
        {
            RockBack(parent);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("BOUNDARY rock back failed " + ex);
        }
        try
        {
            OuterForest(parent);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("BOUNDARY outer forest failed " + ex);
        }
        int north = ForestEdge(parent, TrailNorth, true, "TrailNorth", true);
        int south = ForestEdge(parent, TrailSouth, true, "TrailSouth", true);
        // The fence gets box walls 1.2 m outside its line from InvisibleWall. The following
        // ForestEdge call adds trees only, with no berm and no boxes.
        int fenceWall = InvisibleWall(parent, TrainingFence, 1.2f, "TrainingFenceWall");
        int fenceTrees = ForestEdge(parent, TrainingFence.ToArray(), false, "TrainingFenceTrees", false);
        int ring = WallRingForest(parent);
        Flush(parent, "Boundaries");
        PelvitiaPlugin.Log("BOUNDARY trail north trees=" + north + " south trees=" + south + " training fence wall segments=" + fenceWall + " fence trees=" + fenceTrees + " wall-ring forest cards=" + ring
            + " playable(27.5,-495)=" + Playable(27.5f, -495f) + " (72.7,-428.6)=" + Playable(72.7f, -428.6f) + " (-11.9,-421)=" + Playable(-11.9f, -421f)
            + " (209,-643)=" + Playable(209f, -643f) + " (120,-567)=" + Playable(120f, -567f) + " (0,-100)=" + Playable(0f, -100f));
    }

    /// <summary>
    /// Edits a NodeGraph's nodes through reflection on fields named nodes, flags and position.
    /// Nodes within 30 m horizontally of Districts.ArenaCenter with y between 1.9 and 2.6 are
    /// lowered by 1.39 m, so y 2.2 becomes 0.81. Nodes outside Playable get the no-character,
    /// no-chest and no-shrine flags and lose TeleporterOK. A null graph or a null array returns 0;
    /// otherwise returns the outside count.
    /// </summary>
    public static int FlagOutside(NodeGraph g)
    {
        if (!g)
        {
            return 0;
        }
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        Array nodes = typeof(NodeGraph).GetField("nodes", flags).GetValue(g) as Array;
        if (nodes == null)
        {
            return 0;
        }
        Type nodeType = nodes.GetType().GetElementType();
        FieldInfo flagsField = nodeType.GetField("flags", flags);
        FieldInfo positionField = nodeType.GetField("position", flags);
        int outside = 0;
        int lowered = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            // GetValue returns the element boxed; after the edits SetValue stores it back, so the
            // change reaches the array even when the element type is a value type.
            object node = nodes.GetValue(i);
            Vector3 pos = (Vector3)positionField.GetValue(node);
            bool changed = false;
            float dx = pos.x - Districts.ArenaCenter.x;
            float dz = pos.z - Districts.ArenaCenter.z;
            // 900 is 30 squared, so this tests a horizontal distance under 30 m.
            if (dx * dx + dz * dz < 900f && pos.y > 1.9f && pos.y < 2.6f)
            {
                pos.y -= 1.39f;
                positionField.SetValue(node, pos);
                changed = true;
                lowered++;
            }
            // Tests the position after any lowering; only x and z matter for Playable.
            if (!Playable(pos.x, pos.z))
            {
                NodeFlags nodeFlags = (NodeFlags)flagsField.GetValue(node);
                nodeFlags |= NodeFlags.NoCharacterSpawn | NodeFlags.NoChestSpawn | NodeFlags.NoShrineSpawn;
                nodeFlags &= ~NodeFlags.TeleporterOK;
                flagsField.SetValue(node, nodeFlags);
                changed = true;
                outside++;
            }
            if (changed)
            {
                nodes.SetValue(node, i);
            }
        }
        PelvitiaPlugin.Log("NAV outside the playable area (no interactables/monsters/teleporter): " + outside + " of " + nodes.Length + " nodes; arena floor nodes lowered to the real floor: " + lowered);
        return outside;
    }

    /// <summary>
    /// Layer index of the world layer, given to every object this class creates so world-layer
    /// raycasts can hit them.
    /// </summary>
    private static int World
    {
        get { return LayerIndex.world.intVal; }
    }

    /// <summary>
    /// Returns the cached texture if it still exists, otherwise one found by StageBuilder.FindTex,
    /// otherwise one loaded from the Textures folder under PelvitiaPlugin.AssetDir. When the file
    /// is missing this is logged, and an unloaded 2x2 texture is still cached and returned. Callers
    /// therefore always get a texture, and the file is not looked up again.
    /// </summary>
    public static Texture2D Tex(string file)
    {
        Texture2D tex;
        if (texCache.TryGetValue(file, out tex) && tex)
        {
            return tex;
        }
        tex = StageBuilder.FindTex(file);
        if (tex)
        {
            texCache[file] = tex;
            return tex;
        }
        string path = System.IO.Path.Combine(System.IO.Path.Combine(PelvitiaPlugin.AssetDir, "Textures"), file);
        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "recon_" + file };
        if (System.IO.File.Exists(path))
        {
            // LoadImage replaces the texture's size and contents with the image. Apply(true, true)
            // then updates mipmaps and releases the CPU copy, so the texture can no longer be read
            // or written from script.
            ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path), false);
            tex.Compress(true);
            tex.Apply(true, true);
        }
        else
        {
            PelvitiaPlugin.Log("RECON texture missing " + path);
        }
        // Repeat wrap, trilinear filtering and anisotropy 4 are set only on textures created here;
        // ones returned by FindTex keep their own settings.
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        texCache[file] = tex;
        return tex;
    }

    /// <summary>
    /// Returns the cached material for key if it still exists, so a later call with the same key
    /// ignores its texture, tint and cutout arguments. Otherwise it creates one on hg with the
    /// tint, the texture if given, zero smoothness and specular, and _Cull set to 0, the value of
    /// Unity's CullMode.Off. Cutout enables the CUTOUT keyword with a 0.5 alpha threshold.
    /// </summary>
    public static Material Mat(string key, Texture2D t, Color tint, bool cutout = false)
    {
        Material mat;
        if (matCache.TryGetValue(key, out mat) && mat)
        {
            return mat;
        }
        if (!hg)
        {
            hg = StageBuilder.HG;
        }
        mat = new Material(hg) { name = "recon_" + key };
        mat.SetColor("_Color", tint);
        if (t)
        {
            mat.SetTexture("_MainTex", t);
        }
        mat.SetFloat("_Smoothness", 0f);
        mat.SetFloat("_SpecularStrength", 0f);
        mat.SetFloat("_Cull", 0f);
        if (cutout)
        {
            mat.SetFloat("_EnableCutout", 1f);
            mat.EnableKeyword("CUTOUT");
            mat.SetFloat("_Cutoff", 0.5f);
        }
        matCache[key] = mat;
        return mat;
    }

    /// <summary>
    /// Returns the open builder for a material, creating it on first use.
    /// </summary>
    private static MB B(Material m)
    {
        MB builder;
        if (!builders.TryGetValue(m, out builder))
        {
            builders[m] = builder = new MB();
        }
        return builder;
    }

    /// <summary>
    /// Turns each non-empty material builder into a child object named name_material_reconstructed
    /// with one mesh and renderer, then clears all builders. It does the same for collide as a
    /// collider-only object and starts a new collide builder. Each stage has to call it at its end;
    /// otherwise its geometry is emitted by the next stage's Flush, under that stage's parent and
    /// name.
    /// </summary>
    private static void Flush(Transform parent, string name)
    {
        foreach (KeyValuePair<Material, MB> entry in builders)
        {
            if (entry.Value.v.Count == 0)
            {
                continue;
            }
            GameObject go = new GameObject(name + "_" + entry.Key.name + "_reconstructed");
            go.layer = World;
            go.transform.SetParent(parent, false);
            Mesh mesh = new Mesh { name = go.name };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65535.
            if (entry.Value.v.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(entry.Value.v);
            mesh.SetUVs(0, entry.Value.uv);
            mesh.SetTriangles(entry.Value.t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = entry.Key;
            StageBuilder.Tris += entry.Value.t.Count / 3;
            StageBuilder.Draws++;
        }
        builders.Clear();
        if (collide.v.Count > 0)
        {
            GameObject go = new GameObject(name + "_collision_reconstructed");
            go.layer = World;
            go.transform.SetParent(parent, false);
            Mesh mesh = new Mesh { name = go.name };
            if (collide.v.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(collide.v);
            mesh.SetTriangles(collide.t, 0);
            // The collision mesh gets no renderer and no UVs; it exists for physics only.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        collide = new MB();
    }

    /// <summary>
    /// Creates a child object on the world layer that carries a box collider rotated only about y.
    /// The position is set after parenting, so center is in world space.
    /// </summary>
    private static void BoxCollider(Transform p, string name, Vector3 center, Vector3 size, float yaw)
    {
        GameObject go = new GameObject(name + "_reconstructed") { layer = World };
        go.transform.SetParent(p, false);
        go.transform.position = center;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.AddComponent<UnityEngine.BoxCollider>().size = size;
    }

    /// <summary>
    /// Returns the height of the first world-layer surface within 400 m below fromY, whatever its
    /// slope, or 0 on a miss. Unlike GroundLow it keeps the highest surface, so a deck or roof
    /// above the terrain wins.
    /// </summary>
    public static float Ground(float x, float z, float fromY = 200f)
    {
        RaycastHit hit;
        if (!Physics.Raycast(new Vector3(x, fromY, z), Vector3.down, out hit, 400f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return 0f;
        }
        return hit.point.y;
    }

    /// <summary>
    /// Splits a to b into pieces about segLen long and maps the whole atlas rectangle r onto each,
    /// between y0 and y1, after shifting by push. A 10 m wall with segLen 2.6 gives round(3.85) = 4
    /// pieces of 2.5 m.
    /// </summary>
    private static void WallAtlas(MB m, Vector3 a, Vector3 b, float y0, float y1, Vector4 r, float segLen, Vector3 push)
    {
        float len = Vector3.Distance(a, b);
        int segs = Mathf.Max(1, Mathf.RoundToInt(len / segLen));
        for (int i = 0; i < segs; i++)
        {
            Vector3 p0 = Vector3.Lerp(a, b, (float)i / segs) + push;
            Vector3 p1 = Vector3.Lerp(a, b, (float)(i + 1) / segs) + push;
            m.Quad(new Vector3(p0.x, y0, p0.z), new Vector3(p1.x, y0, p1.z), new Vector3(p1.x, y1, p1.z), new Vector3(p0.x, y1, p0.z), r, 1f, 1f);
        }
    }

    /// <summary>
    /// One quad from a to b between y0 and y1, textured in world units by QuadTiled. It faces right
    /// of a to b as seen from above, so callers swap the ends to get the opposite face.
    /// </summary>
    private static void WallTiled(MB m, Vector3 a, Vector3 b, float y0, float y1, float tile, Vector3 push)
    {
        a += push;
        b += push;
        m.QuadTiled(new Vector3(a.x, y0, a.z), new Vector3(b.x, y0, b.z), new Vector3(b.x, y1, b.z), new Vector3(a.x, y1, a.z), tile);
    }

    /// <summary>
    /// Four side walls facing outward and, unless top is false, a top quad, all tiled in world
    /// units; there is no bottom face. c is the centre, size the full extent, and yaw turns the
    /// footprint about y.
    /// </summary>
    private static void BoxTiled(MB m, Vector3 c, Vector3 size, float yaw, float tile, bool top = true)
    {
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        Vector3 P(float x, float z)
        {
            return c + q * new Vector3(x, 0f, z);
        }
        float hx = size.x / 2f;
        float hz = size.z / 2f;
        float bottomY = c.y - size.y / 2f;
        float topY = c.y + size.y / 2f;
        Vector3 c0 = P(-hx, -hz);
        Vector3 c1 = P(hx, -hz);
        Vector3 c2 = P(hx, hz);
        Vector3 c3 = P(-hx, hz);
        WallTiled(m, c0, c1, bottomY, topY, tile, Vector3.zero);
        WallTiled(m, c1, c2, bottomY, topY, tile, Vector3.zero);
        WallTiled(m, c2, c3, bottomY, topY, tile, Vector3.zero);
        WallTiled(m, c3, c0, bottomY, topY, tile, Vector3.zero);
        if (top)
        {
            m.QuadTiled(new Vector3(c3.x, topY, c3.z), new Vector3(c2.x, topY, c2.z), new Vector3(c1.x, topY, c1.z), new Vector3(c0.x, topY, c0.z), tile);
        }
    }

    /// <summary>
    /// Builds a tiled roof whose ridge runs along local x at the centre line and rises h above y,
    /// with an overhang o past the half sizes hx and hz. onWalls makes the slopes continue down
    /// past the wall tops and closes the ends with plain triangles. Otherwise the eaves stay at y
    /// and each end gets a lip strip plus triangle, as for a wall cap. collideRoof adds both slopes
    /// to collide; c.y is ignored because all heights are absolute.
    /// </summary>
    private static void Gable(MB tiles, MB gableFace, Vector3 c, float yaw, float hx, float hz, float y, float o, float h, bool collideRoof, bool onWalls = false)
    {
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        Vector3 P(float x, float yy, float z)
        {
            return c + q * new Vector3(x, 0f, z) + Vector3.up * yy;
        }
        float ox = hx + o;
        float oz = hz + o;
        // On walls, the slope from the ridge down to the wall top continues for the extra o
        // metres, dropping h * o / hz. For a house with hz 4.5, o 1 and h 2.6, the eave is 0.58 m
        // below the wall top.
        float eave = onWalls ? y - h * o / Mathf.Max(hz, 0.05f) : y;
        float ridge = y + h;
        // Each slope is cut into pieces about 3 m wide so every piece maps the tile rectangle
        // once; ox 6 gives round(4) = 4 pieces.
        int segs = Mathf.Max(1, Mathf.RoundToInt(2f * ox / 3f));
        for (int i = 0; i < segs; i++)
        {
            float x0 = -ox + 2f * ox * i / segs;
            float x1 = -ox + 2f * ox * (i + 1) / segs;
            tiles.Quad(P(x0, eave, -oz), P(x1, eave, -oz), P(x1, ridge, 0f), P(x0, ridge, 0f), RectTiles, 1f, 1f);
            tiles.Quad(P(x1, eave, oz), P(x0, eave, oz), P(x0, ridge, 0f), P(x1, ridge, 0f), RectTiles, 1f, 1f);
        }
        if (onWalls)
        {
            foreach (float side in new float[] { -1f, 1f })
            {
                float gx = side * hx;
                float near = side < 0f ? -hz : hz;
                float far = -near;
                gableFace.Tri(P(gx, y - 0.02f, near), P(gx, y - 0.02f, far), P(gx, ridge, 0f), new Vector2(0f, 0f), new Vector2(2f, 0f), new Vector2(1f, 1f));
            }
        }
        else
        {
            float faceX = hx + 0.02f;
            // lipY is where the roof slope passes over the wall face, o metres in from the eave. A
            // wall cap with hz 0.45, o 0.35 and h 0.55 gives oz 0.8 and a lip 0.24 m above y.
            float lipY = y + h * o / oz;
            foreach (float side in new float[] { -1f, 1f })
            {
                float near = side < 0f ? -hz : hz;
                float far = -near;
                float gx = side * faceX;
                gableFace.Tri(P(gx, y, near), P(gx, y, far), P(gx, lipY, far), new Vector2(0f, 0f), new Vector2(2f, 0f), new Vector2(2f, 0.15f));
                gableFace.Tri(P(gx, y, near), P(gx, lipY, far), P(gx, lipY, near), new Vector2(0f, 0f), new Vector2(2f, 0.15f), new Vector2(0f, 0.15f));
                gableFace.Tri(P(gx, lipY, near), P(gx, lipY, far), P(gx, y + h, 0f), new Vector2(0f, 0.15f), new Vector2(2f, 0.15f), new Vector2(1f, 1f));
            }
        }
        // Adds each slope again 3 cm lower with the opposite vertex order, so the underside has
        // its own face with reversed normals.
        for (int i = 0; i < segs; i++)
        {
            float x0 = -ox + 2f * ox * i / segs;
            float x1 = -ox + 2f * ox * (i + 1) / segs;
            Vector3 down = Vector3.down * 0.03f;
            tiles.Quad(P(x1, eave, -oz) + down, P(x0, eave, -oz) + down, P(x0, ridge, 0f) + down, P(x1, ridge, 0f) + down, RectTiles, 1f, 1f);
            tiles.Quad(P(x0, eave, oz) + down, P(x1, eave, oz) + down, P(x1, ridge, 0f) + down, P(x0, ridge, 0f) + down, RectTiles, 1f, 1f);
        }
        if (collideRoof)
        {
            collide.Quad(P(-ox, eave, -oz), P(ox, eave, -oz), P(ox, ridge, 0f), P(-ox, ridge, 0f), Full, 1f, 1f);
            collide.Quad(P(ox, eave, oz), P(-ox, eave, oz), P(-ox, ridge, 0f), P(ox, ridge, 0f), Full, 1f, 1f);
        }
    }

    /// <summary>
    /// Creates or fetches the shared materials into the static fields. Some texture files back two
    /// keys with different tints, so those become two materials that share one cached texture.
    /// </summary>
    private static void Mats()
    {
        Texture2D wood = Tex("sa00zobj101_0.png");
        Texture2D crestSheet = Tex("sa00zobj103_0.png");
        mPlanks = Mat("planks", wood, new Color(0.82f, 0.74f, 0.66f), false);
        mShutter = Mat("shutter", wood, new Color(0.7f, 0.62f, 0.55f), false);
        mDarkWood = Mat("darkwood", wood, new Color(0.42f, 0.33f, 0.27f), false);
        mTiles = Mat("uchiha_tiles", crestSheet, new Color(0.46f, 0.48f, 0.56f), false);
        mPlaster = Mat("plaster", Tex("sa00zflo013_0.png"), new Color(1f, 0.98f, 0.94f), false);
        mStone = Mat("stone", Tex("sa00zflo009_0.png"), new Color(0.85f, 0.84f, 0.82f), false);
        mIntelPlaster = Mat("intel_plaster", Tex("sa00zflo004_0.png"), new Color(0.82f, 0.86f, 0.9f), false);
        mIntelStone = Mat("intel_stone", Tex("sa00zflo009_0.png"), new Color(0.62f, 0.64f, 0.68f), false);
        mGrass = Mat("skirt_grass", Tex("sd00aflo005_0.png"), new Color(0.66f, 0.74f, 0.6f), false);
        mDirt = Mat("road_dirt", Tex("sd00aflo008_0.png"), Color.white, false);
        mCrest = Mat("crest", Districts.CrestTex, Color.white, true);
        mBanner = Mat("banner", Districts.BannerTex, Color.white, false);
        mPlaque = Mat("plaque", Districts.PlaqueTex, Color.white, false);
        mPaving = Mat("paving", Tex("sa00zflo003_0.png"), new Color(0.7f, 0.78f, 0.86f), false);
        mDirt2 = Mat("lane_dirt", Tex("sd00aflo008_0.png"), new Color(0.92f, 0.86f, 0.78f), false);
        mTree = Mat("tree_single", Tex("ki008_0.png"), Color.white, true);
        mForest = Mat("tree_forest", Tex("ki006_0.png"), Color.white, true);
        mBush = Mat("tree_bush", Tex("ki009_0.png"), Color.white, true);
    }

    public static void Build(Transform root)
    {
        // hg is refreshed from StageBuilder.HG on each build before Mats runs. Materials created
        // for the first time use the current shader, while cached ones keep the shader they were
        // made with.
        hg = StageBuilder.HG;
        Mats();
        // Cleared here so the Uchiha stage's hints are not added to those of an earlier build.
        NavHints.Clear();
        NavHintsExact.Clear();
        // Each stage has its own try, so one failure is logged and the rest still run. Because the
        // builders and collide are shared, geometry a failed stage had already pushed stays in
        // them until the next Flush.
        try
        {
            GateTrailForest(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON gate forest failed " + ex);
        }
        try
        {
            Uchiha(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON uchiha failed " + ex);
        }
        try
        {
            Intelligence(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON intelligence failed " + ex);
        }
        try
        {
            TrainingLink(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON training link failed " + ex);
        }
        try
        {
            OuterGround(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON outer ground failed " + ex);
        }
        try
        {
            // Runs after TrainingLink, so its ground probes can hit the skirt collider that
            // TrainingLink synced into the physics scene.
            Boundaries(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON boundaries failed " + ex);
        }
        try
        {
            AcademySwing(root);
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("RECON academy swing failed " + ex);
        }
        try
        {
            // The three door materials are made through Mat, so their keys join the shared cache;
            // Doors.Build gets no other input from this class.
            Doors.Build(root,
                Mat("door_wall", Tex("sa00zflo013_0.png"), new Color(0.56f, 0.5f, 0.44f), false),
                Mat("door_floor", Tex("sa00zflo009_0.png"), new Color(0.55f, 0.5f, 0.45f), false),
                Mat("door_ceiling", Tex("sa00zflo013_0.png"), new Color(0.42f, 0.38f, 0.34f), false));
        }
        catch (Exception ex)
        {
            PelvitiaPlugin.Log("DOORS rooms failed " + ex);
        }
    }

    /// <summary>
    /// Builds a log frame over the swing ropes: a horizontal beam along the rope direction and, at
    /// each end, two legs splayed to either side of the beam line, joined by a brace. Only the legs
    /// are added to collide.
    /// </summary>
    private static void AcademySwing(Transform root)
    {
        MB trunk = B(Mat("tree_trunk", Tex("ki004_0.png"), new Color(0.55f, 0.47f, 0.4f), false));
        Vector3 mid = (SwingRopeA + SwingRopeB) * 0.5f;
        Vector3 along = SwingRopeA - SwingRopeB;
        along.y = 0f;
        along.Normalize();
        // across is horizontal and perpendicular to the beam, the direction in which the legs
        // splay.
        Vector3 across = Vector3.Cross(Vector3.up, along);
        // The yard height is cast from 1.5 m under the beam height; results outside 3 to 10 fall
        // back to 6.6.
        float yardY = Ground(mid.x, mid.z, SwingBeamY - 1.5f);
        if (yardY < 3f || yardY > 10f)
        {
            yardY = 6.6f;
        }
        // The beam reaches 0.25 m past each leg pair, so it is 2 * (1.5 + 0.25) = 3.5 m long with
        // the default settings.
        Vector3 beamA = new Vector3(mid.x, SwingBeamY, mid.z) - along * (SwingHalf + 0.25f);
        Vector3 beamB = new Vector3(mid.x, SwingBeamY, mid.z) + along * (SwingHalf + 0.25f);
        Log8(trunk, beamA, beamB, SwingR, false);
        foreach (float side in new float[] { -1f, 1f })
        {
            Vector3 top = new Vector3(mid.x, SwingBeamY + 0.02f, mid.z) + along * (side * SwingHalf);
            Vector3 footA = top + across * SwingSplay;
            footA.y = Ground(footA.x, footA.z, SwingBeamY - 1.5f);
            // A foot whose sampled ground is more than 1.2 m away from the yard height is snapped
            // to it, and every foot then sinks 0.15 m.
            if (Mathf.Abs(footA.y - yardY) > 1.2f)
            {
                footA.y = yardY;
            }
            footA.y -= 0.15f;
            Vector3 footB = top - across * SwingSplay;
            footB.y = Ground(footB.x, footB.z, SwingBeamY - 1.5f);
            if (Mathf.Abs(footB.y - yardY) > 1.2f)
            {
                footB.y = yardY;
            }
            footB.y -= 0.15f;
            Log8(trunk, footA, top + Vector3.up * 0.08f, SwingR * 1.05f, true);
            Log8(trunk, footB, top + Vector3.up * 0.08f, SwingR * 1.05f, true);
            float brace = 0.38f;
            // The brace joins the two legs 38% of the way up from their feet, reaching 5 cm past
            // each leg.
            Log8(trunk, Vector3.Lerp(footA, top, brace) - across * 0.05f, Vector3.Lerp(footB, top, brace) + across * 0.05f, SwingR * 0.7f, false);
        }
        Flush(root, "AcademySwing");
        PelvitiaPlugin.Log("RECON academy swing frame: beam y=" + SwingBeamY + " over ropes " + SwingRopeA.ToString("F2") + " / " + SwingRopeB.ToString("F2") + ", yard y=" + yardY.ToString("0.00") + ", legs splay " + SwingSplay + " m");
    }

    /// <summary>
    /// Adds an octagonal log from a to b with radius r: eight side quads tiled every 1.1 m and a
    /// triangle fan cap at each end. With collideIt, the side quads are also added to collide.
    /// </summary>
    private static void Log8(MB m, Vector3 a, Vector3 b, float r, bool collideIt = false)
    {
        Vector3 dir = (b - a).normalized;
        // Uses world right as the reference when the log is within about 25 degrees of vertical,
        // so the cross product never collapses; p and q then form a unit basis across the log.
        Vector3 p = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 q = Vector3.Cross(dir, p);
        Vector3 O(int k)
        {
            // Corner k lies at k * 45 degrees, so O(8) equals O(0) and the last side closes the
            // ring.
            float angle = k * Mathf.PI / 4f;
            return (p * Mathf.Cos(angle) + q * Mathf.Sin(angle)) * r;
        }
        for (int i = 0; i < 8; i++)
        {
            Vector3 o0 = O(i);
            Vector3 o1 = O(i + 1);
            m.QuadTiled(a + o1, a + o0, b + o0, b + o1, 1.1f);
            if (collideIt)
            {
                collide.Quad(a + o1, a + o0, b + o0, b + o1, Full, 1f, 1f);
            }
        }
        for (int i = 0; i < 8; i++)
        {
            m.Tri(a, a + O(i), a + O(i + 1), Vector2.zero, new Vector2(0.1f, 0f), new Vector2(0f, 0.1f));
            m.Tri(b, b + O(i + 1), b + O(i), Vector2.zero, new Vector2(0.1f, 0f), new Vector2(0f, 0.1f));
        }
    }

    /// <summary>
    /// Lays an 8 by 8 grid of flat grass cells at y -6.5 over x -760 to 840 and z -900 to 600, so
    /// each cell is 200 by 187.5 m. It has no collider and casts no shadows.
    /// </summary>
    private static void OuterGround(Transform root)
    {
        MB groundMesh = new MB();
        float groundY = -6.5f;
        float tile = 9f;
        int cells = 8;
        float minX = -760f;
        float maxX = 840f;
        float minZ = -900f;
        float maxZ = 600f;
        for (int i = 0; i < cells; i++)
        {
            for (int j = 0; j < cells; j++)
            {
                float x0 = Mathf.Lerp(minX, maxX, (float)i / cells);
                float x1 = Mathf.Lerp(minX, maxX, (float)(i + 1) / cells);
                float z0 = Mathf.Lerp(minZ, maxZ, (float)j / cells);
                float z1 = Mathf.Lerp(minZ, maxZ, (float)(j + 1) / cells);
                Ground2D(groundMesh, x0, z0, x1, z1, groundY, tile);
            }
        }
        GameObject go = new GameObject("OuterGround_reconstructed") { layer = World };
        go.transform.SetParent(root, false);
        Mesh mesh = new Mesh { name = "outer_ground" };
        mesh.SetVertices(groundMesh.v);
        mesh.SetUVs(0, groundMesh.uv);
        mesh.SetTriangles(groundMesh.t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mGrass;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        StageBuilder.Tris += groundMesh.t.Count / 3;
        StageBuilder.Draws++;
    }

    /// <summary>
    /// West gate position: the compound's west edge at the street's z.
    /// </summary>
    public static Vector3 UchihaGate
    {
        get { return new Vector3(UchihaMin.x, 0f, UchihaStreetZ); }
    }

    public static Vector3 UchihaCenter
    {
        get { return new Vector3(250f, 0f, UchihaStreetZ); }
    }

    /// <summary>
    /// True when the triangle's centroid lies inside a RenderCuts rectangle whose group is a prefix
    /// of mat. Only x and z are compared, so the triangle's height and facing play no part.
    /// </summary>
    public static bool RenderCut(string mat, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 centroid = (a + b + c) / 3f;
        foreach (Cut cut in RenderCuts)
        {
            if (mat.StartsWith(cut.group) && centroid.x >= cut.x0 && centroid.x <= cut.x1 && centroid.z >= cut.z0 && centroid.z <= cut.z1)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Packs three coordinates into 20 bits each: x in bits 40–59, y in 20–39, z in 0–19. Negative
    /// values keep only their low 20 bits, so -45 becomes 1048531. Values 2^20 apart share a key.
    /// </summary>
    private static long CutKey(int x, int y, int z)
    {
        return (long)(x & 1048575) << 40 | (long)(y & 1048575) << 20 | (long)(z & 1048575);
    }

    /// <summary>
    /// On first use, loads BoundaryCuts.txt: lines starting with # are skipped, the rest are split
    /// on single spaces, and the first three fields are parsed with the invariant culture and
    /// stored as decimetre keys. A missing file leaves the set empty and is not read again. A point
    /// matches if any of the 27 keys within one decimetre on each axis is listed, which allows
    /// about 0.15 m of error per axis.
    /// </summary>
    private static bool InBoundaryCuts(Vector3 m)
    {
        if (boundaryCuts == null)
        {
            boundaryCuts = new HashSet<long>();
            string path = System.IO.Path.Combine(PelvitiaPlugin.AssetDir, "BoundaryCuts.txt");
            if (System.IO.File.Exists(path))
            {
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] parts = line.Split(' ', StringSplitOptions.None);
                    // Lines with fewer than three fields, blank lines included, are ignored.
                    if (parts.Length >= 3)
                    {
                        CultureInfo inv = CultureInfo.InvariantCulture;
                        boundaryCuts.Add(CutKey(
                            Mathf.RoundToInt(float.Parse(parts[0], inv) * 10f),
                            Mathf.RoundToInt(float.Parse(parts[1], inv) * 10f),
                            Mathf.RoundToInt(float.Parse(parts[2], inv) * 10f)));
                    }
                }
            }
            PelvitiaPlugin.Log("RECON boundary cuts loaded=" + boundaryCuts.Count);
        }
        int kx = Mathf.RoundToInt(m.x * 10f);
        int ky = Mathf.RoundToInt(m.y * 10f);
        int kz = Mathf.RoundToInt(m.z * 10f);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (boundaryCuts.Contains(CutKey(kx + dx, ky + dy, kz + dz)))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Decides whether a source triangle of the named group is dropped. Only faces tilted less than
    /// about 17.5 degrees from vertical are considered, because |normal.y| / |normal| must be under
    /// 0.3; degenerate triangles are kept. Tall sa00z triangles whose centroid matches the cut file
    /// come first and are counted. Then CollisionCuts is checked with exact group matching, a
    /// minimum span and a maximum centroid height.
    /// </summary>
    public static bool CutTriangle(string group, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 normal = Vector3.Cross(b - a, c - a);
        float mag = normal.magnitude;
        if (mag < 1e-06f || Mathf.Abs(normal.y) / mag >= 0.3f)
        {
            return false;
        }
        Vector3 centroid = (a + b + c) / 3f;
        // Span is the triangle's vertical extent; a wall piece rising from y 2 to y 40 has span 38
        // and passes the 30 m threshold.
        float span = Mathf.Max(a.y, Mathf.Max(b.y, c.y)) - Mathf.Min(a.y, Mathf.Min(b.y, c.y));
        if (group == "sa00z" && span >= 30f && InBoundaryCuts(centroid))
        {
            BoundaryCutCount++;
            return true;
        }
        if (CollisionCuts.Count == 0)
        {
            return false;
        }
        foreach (Cut cut in CollisionCuts)
        {
            if (cut.group == group && centroid.x >= cut.x0 && centroid.x <= cut.x1 && centroid.z >= cut.z0 && centroid.z <= cut.z1 && span >= cut.minSpan && centroid.y <= cut.maxY)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Records a nav hint at y 0; callers pass world x and z.
    /// </summary>
    private static void Hint(float x, float z)
    {
        NavHints.Add(new Vector3(x, 0f, z));
    }

    /// <summary>
    /// Adds evenly spaced hints from one end to the other, both ends included, with about step
    /// metres between them. From x 176 to 186.5 with step 3, len is 10.5 and round(3.5) = 4, giving
    /// 5 hints 2.625 m apart.
    /// </summary>
    private static void HintLine(float x0, float z0, float x1, float z1, float step)
    {
        float len = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
        int steps = Mathf.Max(1, Mathf.RoundToInt(len / step));
        for (int i = 0; i <= steps; i++)
        {
            Hint(Mathf.Lerp(x0, x1, (float)i / steps), Mathf.Lerp(z0, z1, (float)i / steps));
        }
    }

    /// <summary>
    /// Adds planes vertical quads crossing at p's vertical axis, each w wide and h tall with the
    /// whole texture. The planes are turned 180 / planes degrees apart, so 2 planes cross at 90
    /// degrees and 3 at 60.
    /// </summary>
    private static void TreeCard(MB m, Vector3 p, float w, float h, float yaw, int planes)
    {
        for (int i = 0; i < planes; i++)
        {
            Vector3 half = Quaternion.Euler(0f, yaw + 180f * i / planes, 0f) * Vector3.right * (w / 2f);
            m.Quad(p - half, p + half, p + half + Vector3.up * h, p - half + Vector3.up * h, Full, 1f, 1f);
        }
    }

    /// <summary>
    /// Adds a flat quad 2 * halfW wide from a to b at height y, facing up, with UVs from world x
    /// and z so the texture repeats every tile metres.
    /// </summary>
    private static void GroundStrip(MB m, Vector3 a, Vector3 b, float halfW, float y, float tile)
    {
        Vector3 dir = b - a;
        dir.y = 0f;
        dir.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, dir) * halfW;
        Vector3 c0 = a - side;
        Vector3 c1 = a + side;
        Vector3 c2 = b + side;
        Vector3 c3 = b - side;
        c0.y = c1.y = c2.y = c3.y = y;
        int baseIndex = m.v.Count;
        foreach (Vector3 corner in new Vector3[] { c0, c1, c2, c3 })
        {
            m.v.Add(corner);
            m.uv.Add(new Vector2(corner.x / tile, corner.z / tile));
        }
        m.t.Add(baseIndex + 1);
        m.t.Add(baseIndex + 3);
        m.t.Add(baseIndex + 2);
        m.t.Add(baseIndex + 1);
        m.t.Add(baseIndex);
        m.t.Add(baseIndex + 3);
    }

    /// <summary>
    /// Adds four dark-wood beams ringing a footprint w by d at atY above c, each set 0.12 m outside
    /// the walls and 0.3 m longer than its side so the corners overlap. They have no top faces and
    /// no colliders.
    /// </summary>
    private static void TwoStoreyBeam(Transform p, Vector3 c, float yaw, float w, float d, float atY)
    {
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        BoxTiled(B(mDarkWood), c + q * new Vector3(0f, 0f, -d / 2f - 0.12f) + Vector3.up * atY, new Vector3(w + 0.3f, 0.32f, 0.3f), yaw, 1.5f, false);
        BoxTiled(B(mDarkWood), c + q * new Vector3(0f, 0f, d / 2f + 0.12f) + Vector3.up * atY, new Vector3(w + 0.3f, 0.32f, 0.3f), yaw, 1.5f, false);
        BoxTiled(B(mDarkWood), c + q * new Vector3(-w / 2f - 0.12f, 0f, 0f) + Vector3.up * atY, new Vector3(0.3f, 0.32f, d + 0.3f), yaw, 1.5f, false);
        BoxTiled(B(mDarkWood), c + q * new Vector3(w / 2f + 0.12f, 0f, 0f) + Vector3.up * atY, new Vector3(0.3f, 0.32f, d + 0.3f), yaw, 1.5f, false);
    }

    /// <summary>
    /// Adds an axis-aligned flat rectangle at height y, with UVs from world x and z. The vertex
    /// order makes it face up only when x0 &lt; x1 and z0 &lt; z1, as every call here passes.
    /// </summary>
    private static void Ground2D(MB m, float x0, float z0, float x1, float z1, float y, float tile)
    {
        int baseIndex = m.v.Count;
        m.v.Add(new Vector3(x0, y, z0));
        m.v.Add(new Vector3(x1, y, z0));
        m.v.Add(new Vector3(x1, y, z1));
        m.v.Add(new Vector3(x0, y, z1));
        m.uv.Add(new Vector2(x0 / tile, z0 / tile));
        m.uv.Add(new Vector2(x1 / tile, z0 / tile));
        m.uv.Add(new Vector2(x1 / tile, z1 / tile));
        m.uv.Add(new Vector2(x0 / tile, z1 / tile));
        m.t.Add(baseIndex);
        m.t.Add(baseIndex + 2);
        m.t.Add(baseIndex + 1);
        m.t.Add(baseIndex);
        m.t.Add(baseIndex + 3);
        m.t.Add(baseIndex + 2);
    }

    /// <summary>
    /// A dark-wood box with a matching box collider.
    /// </summary>
    private static void Crate(Transform p, Vector3 c, Vector3 size, float yaw)
    {
        BoxTiled(B(mDarkWood), c, size, yaw, 1.2f, true);
        BoxCollider(p, "UchihaCrate", c, size, yaw);
    }

    /// <summary>
    /// Adds only an invisible capsule collider, of radius r and height h, standing on at; the
    /// visible tree is a card added separately.
    /// </summary>
    private static void Trunk(Transform p, Vector3 at, float r, float h)
    {
        GameObject go = new GameObject("TreeTrunk_reconstructed") { layer = World };
        go.transform.SetParent(p, false);
        go.transform.position = at + Vector3.up * (h / 2f);
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = r;
        capsule.height = h;
    }

    /// <summary>
    /// Builds one house on a stone plinth 0.6 m high: plank walls up to 42% of the wall height and
    /// plaster above, front shutters, corner posts, eave beams, a tiled roof that collides, and a
    /// body box collider. big adds a smaller upper storey with its own roof, which does not
    /// collide. crestFront places a crest on the front plaster band. The front is local -z, turned
    /// by yaw.
    /// </summary>
    private static void House(Transform p, Vector3 c, float yaw, float w, float d, float wallH, bool crestFront, bool big)
    {
        float plinth = 0.6f;
        float floorY = c.y + plinth;
        float eaveY = floorY + wallH;
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        Vector3 P(float x, float z)
        {
            return c + q * new Vector3(x, 0f, z);
        }
        float hw = w / 2f;
        float hd = d / 2f;
        BoxTiled(B(mStone), c + Vector3.up * (plinth / 2f), new Vector3(w + 0.8f, plinth, d + 0.8f), yaw, 2.5f, true);
        Vector3 c0 = P(-hw, -hd);
        Vector3 c1 = P(hw, -hd);
        Vector3 c2 = P(hw, hd);
        Vector3 c3 = P(-hw, hd);
        float splitY = floorY + wallH * 0.42f;
        foreach ((Vector3 from, Vector3 to) in new (Vector3, Vector3)[] { (c0, c1), (c1, c2), (c2, c3), (c3, c0) })
        {
            WallAtlas(B(mPlanks), from, to, floorY, splitY, RectPlanks, 2.6f, Vector3.zero);
            WallTiled(B(mPlaster), from, to, splitY, eaveY, 3f, Vector3.zero);
        }
        // Shutters are placed on the local -z face with a 3 cm offset, so they face out from that
        // wall.
        Vector3 front = q * Vector3.back;
        float shutterW = big ? 3.2f : 2.4f;
        // A big house gets three shutters at -1/4, 0 and +1/4 of the width; a small one gets two,
        // at -1/4 and +1/4.
        for (int x = -1; x <= 1; x += big ? 1 : 2)
        {
            Vector3 centre = P(x * w * 0.25f, -hd) + front * 0.03f;
            Vector3 half = q * Vector3.right * (shutterW / 2f);
            B(mShutter).Quad(
                new Vector3((centre - half).x, floorY, (centre - half).z),
                new Vector3((centre + half).x, floorY, (centre + half).z),
                new Vector3((centre + half).x, floorY + 2.4f, (centre + half).z),
                new Vector3((centre - half).x, floorY + 2.4f, (centre - half).z),
                RectShutter, 1f, 1f);
        }
        foreach (Vector3 corner in new Vector3[] { c0, c1, c2, c3 })
        {
            BoxTiled(B(mDarkWood), new Vector3(corner.x, (floorY + eaveY) / 2f, corner.z), new Vector3(0.35f, wallH, 0.35f), yaw, 1.5f, true);
        }
        // P already includes c.y, so the height offset subtracts c.y to put the beam at eaveY -
        // 0.15 in world terms.
        BoxTiled(B(mDarkWood), P(0f, -hd) + Vector3.up * (eaveY - 0.15f - c.y), new Vector3(w + 0.2f, 0.3f, 0.3f), yaw, 1.5f, false);
        BoxTiled(B(mDarkWood), P(0f, hd) + Vector3.up * (eaveY - 0.15f - c.y), new Vector3(w + 0.2f, 0.3f, 0.3f), yaw, 1.5f, false);
        float roofH = big ? 3.6f : 2.6f;
        // Gable takes absolute heights, so its centre is passed with y 0.
        Vector3 flat = new Vector3(c.x, 0f, c.z);
        Gable(B(mTiles), B(mPlaster), flat, yaw, hw, hd, eaveY, big ? 1.4f : 1f, roofH, true, true);
        if (big)
        {
            float ux = hw * 0.55f;
            float uz = hd * 0.55f;
            float upperTop = eaveY + 2.2f;
            // Height of the lower roof where it passes the upper storey's walls, since the roof
            // rises linearly from the wall line to the ridge, minus 0.25 m so the walls start
            // inside it. For the clan house, roofH 3.6 gives eaveY + 3.6 * 0.45 - 0.25 = eaveY +
            // 1.37.
            float upperBase = eaveY + roofH * (1f - uz / hd) - 0.25f;
            Vector3 u0 = P(-ux, -uz);
            Vector3 u1 = P(ux, -uz);
            Vector3 u2 = P(ux, uz);
            Vector3 u3 = P(-ux, uz);
            foreach ((Vector3 from, Vector3 to) in new (Vector3, Vector3)[] { (u0, u1), (u1, u2), (u2, u3), (u3, u0) })
            {
                WallTiled(B(mPlaster), from, to, upperBase, upperTop, 3f, Vector3.zero);
            }
            foreach (Vector3 corner in new Vector3[] { u0, u1, u2, u3 })
            {
                BoxTiled(B(mDarkWood), new Vector3(corner.x, (upperBase + upperTop) / 2f, corner.z), new Vector3(0.28f, upperTop - upperBase, 0.28f), yaw, 1.5f, true);
            }
            Gable(B(mTiles), B(mPlaster), flat, yaw, ux, uz, upperTop, 0.8f, 2.2f, false, true);
        }
        if (crestFront)
        {
            Vector3 centre = P(0f, -hd) + front * 0.05f + Vector3.up * (splitY + (eaveY - splitY) * 0.5f - c.y);
            Vector3 half = q * Vector3.right * 0.9f;
            B(mCrest).Quad(
                new Vector3((centre - half).x, centre.y - 0.9f, (centre - half).z),
                new Vector3((centre + half).x, centre.y - 0.9f, (centre + half).z),
                new Vector3((centre + half).x, centre.y + 0.9f, (centre + half).z),
                new Vector3((centre - half).x, centre.y + 0.9f, (centre - half).z),
                Full, 1f, 1f);
        }
        // The box runs from c.y to the eave, the full footprint without the plinth's extra 0.4 m
        // per side.
        BoxCollider(p, "UchihaHouseBody", c + Vector3.up * ((plinth + wallH) / 2f), new Vector3(w, plinth + wallH, d), yaw);
    }

    /// <summary>
    /// Builds a 0.9 m thick wall from a to b: a stone band 0.9 m high and plaster up to h on both
    /// faces, a tiled cap along the top, optional crests, and one box collider. The second face
    /// reverses its ends, so each face points away from the wall's centre line.
    /// </summary>
    private static void CompoundWall(MB face, Vector3 a, Vector3 b, float gy, float h, bool crests, Transform p, string name)
    {
        Vector3 dir = (b - a).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        float halfT = 0.45f;
        float len = Vector3.Distance(a, b);
        Vector3 mid = (a + b) / 2f;
        foreach (float sign in new float[] { 1f, -1f })
        {
            Vector3 push = side * halfT * sign;
            Vector3 from = sign > 0f ? a : b;
            Vector3 to = sign > 0f ? b : a;
            WallTiled(B(mStone), from, to, gy, gy + 0.9f, 2.5f, push);
            WallTiled(B(mPlaster), from, to, gy + 0.9f, gy + h, 3f, push);
        }
        // The cap's ridge must run along the wall, so the yaw is the wall's heading plus 90
        // degrees; hx covers the whole length and hz the half thickness.
        Gable(B(mTiles), B(mPlaster), new Vector3(mid.x, 0f, mid.z), Quaternion.LookRotation(dir).eulerAngles.y + 90f, len / 2f, halfT, gy + h, 0.35f, 0.55f, false, false);
        if (crests)
        {
            // One crest per full 13 m of wall, centred in equal slots, only on the face to the
            // right of a to b.
            int count = Mathf.FloorToInt(len / 13f);
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = Vector3.Lerp(a, b, (i + 0.5f) / count) + side * (halfT + 0.04f);
                pos.y = gy + h * 0.6f;
                Vector3 half = dir * 0.85f;
                B(mCrest).Quad(
                    new Vector3((pos - half).x, pos.y - 0.85f, (pos - half).z),
                    new Vector3((pos + half).x, pos.y - 0.85f, (pos + half).z),
                    new Vector3((pos + half).x, pos.y + 0.85f, (pos + half).z),
                    new Vector3((pos - half).x, pos.y + 0.85f, (pos - half).z),
                    Full, 1f, 1f);
            }
        }
        BoxCollider(p, name, new Vector3(mid.x, gy + h / 2f, mid.z), new Vector3(halfT * 2f, h, len), Quaternion.LookRotation(dir).eulerAngles.y);
    }

    /// <summary>
    /// Adds a banner quad of w by h centred 6 cm off the wall along normal, with its width
    /// perpendicular to normal.
    /// </summary>
    private static void BannerOn(Vector3 wallPoint, Vector3 normal, float w, float h)
    {
        Vector3 centre = wallPoint + normal * 0.06f;
        Vector3 half = Vector3.Cross(Vector3.up, normal).normalized * (w / 2f);
        B(mBanner).Quad(centre - half - Vector3.up * h / 2f, centre + half - Vector3.up * h / 2f, centre + half + Vector3.up * h / 2f, centre - half + Vector3.up * h / 2f, Full, 1f, 1f);
    }

    /// <summary>
    /// Builds the compound: walls with a 10 m west gate on the street line and a 7 m south gate,
    /// gate posts, lintels and roofs, and a 12-step stair down to the west gate. It adds paved
    /// lanes, houses, trees, lanterns, crates, a well and banners, then flushes and records nav
    /// hints along the lanes and open areas. The floor height gy is taken once at the middle of the
    /// street, so everything inside the walls shares one level.
    /// </summary>
    private static void Uchiha(Transform root)
    {
        Transform d = new GameObject("UchihaDistrict_reconstructed").transform;
        d.SetParent(root, false);
        float west = UchihaMin.x;
        float east = UchihaMax.x;
        float south = UchihaMin.z;
        float north = UchihaMax.z;
        float street = UchihaStreetZ;
        float southGate = UchihaSouthGateX;
        float gateHalf = 5f;
        float southGateHalf = 3.5f;
        float wallH = 3.4f;
        float gy = Ground((west + east) / 2f, street, 60f);
        // Six wall runs leave the two gate gaps: x 258.5 to 265.5 on the south side and z 64 to 74
        // on the west.
        CompoundWall(null, V(southGate + southGateHalf, south), V(east, south), gy, wallH, true, d, "UchihaWallSE");
        CompoundWall(null, V(west, south), V(southGate - southGateHalf, south), gy, wallH, true, d, "UchihaWallSW");
        CompoundWall(null, V(east, south), V(east, north), gy, wallH, true, d, "UchihaWallE");
        CompoundWall(null, V(east, north), V(west, north), gy, wallH, true, d, "UchihaWallN");
        CompoundWall(null, V(west, north), V(west, street + gateHalf), gy, wallH, true, d, "UchihaWallWN");
        CompoundWall(null, V(west, street - gateHalf), V(west, south), gy, wallH, true, d, "UchihaWallWS");
        foreach (float side in new float[] { -1f, 1f })
        {
            BoxTiled(B(mDarkWood), new Vector3(west, gy + 2.6f, street + side * (gateHalf - 0.2f)), new Vector3(1f, 5.2f, 1f), 0f, 1.5f, true);
            BoxCollider(d, "UchihaGatePost", new Vector3(west, gy + 2.6f, street + side * (gateHalf - 0.2f)), new Vector3(1f, 5.2f, 1f), 0f);
            // Banners hang on both faces of the west wall, 9 m either side of the gate centre,
            // just beyond the wall's 0.45 m half thickness.
            BannerOn(new Vector3(west - 0.46f, gy + 2f, street + side * (gateHalf + 4f)), Vector3.left, 2.2f, 3.4f);
            BannerOn(new Vector3(west + 0.46f, gy + 2f, street + side * (gateHalf + 4f)), Vector3.right, 2.2f, 3.4f);
        }
        BoxTiled(B(mDarkWood), new Vector3(west, gy + 5f, street), new Vector3(1.2f, 0.6f, 2f * gateHalf + 1.2f), 0f, 1.5f, true);
        Gable(B(mTiles), B(mPlaster), new Vector3(west, 0f, street), 90f, gateHalf + 0.4f, 0.8f, gy + 5.3f, 0.6f, 1.4f, false, false);
        foreach (float side in new float[] { -1f, 1f })
        {
            BoxTiled(B(mDarkWood), new Vector3(west + side * 0.62f, gy + 4.25f, street), new Vector3(0.12f, 0.8f, 1.6f), 0f, 1.2f, true);
        }
        foreach (float side in new float[] { -1f, 1f })
        {
            BoxTiled(B(mDarkWood), new Vector3(southGate + side * (southGateHalf - 0.2f), gy + 2.2f, south), new Vector3(0.8f, 4.4f, 0.8f), 0f, 1.5f, true);
            BoxCollider(d, "UchihaSouthGatePost", new Vector3(southGate + side * (southGateHalf - 0.2f), gy + 2.2f, south), new Vector3(0.8f, 4.4f, 0.8f), 0f);
        }
        BoxTiled(B(mDarkWood), new Vector3(southGate, gy + 4.3f, south), new Vector3(2f * southGateHalf + 0.8f, 0.5f, 1f), 0f, 1.5f, true);
        Gable(B(mTiles), B(mPlaster), new Vector3(southGate, 0f, south), 0f, southGateHalf + 0.3f, 0.7f, gy + 4.55f, 0.5f, 1.1f, false, false);

        // topY is the ground height west of the compound at x 178; the stairs descend from there
        // to gy over x 186.5 to 203.5.
        float topY = Ground(178f, street, 30f);
        float stairX0 = 186.5f;
        float stairX1 = 203.5f;
        float stairHalfW = 4.5f;
        int steps = 12;
        for (int i = 0; i < steps; i++)
        {
            float sx0 = stairX0 + (stairX1 - stairX0) * i / steps;
            float sx1 = stairX0 + (stairX1 - stairX0) * (i + 1) / steps;
            // Step i's top is topY lowered by (i + 1) / 12 of the rise, so the last step ends at
            // gy. A 6 m rise gives 0.5 m per step.
            float sy = topY - (topY - gy) * (i + 1) / steps;
            // Each step is a stone box from gy up to its top, at least 0.2 m tall; the steps
            // themselves have no colliders.
            BoxTiled(B(mStone), new Vector3((sx0 + sx1) / 2f, (gy + sy) / 2f, street), new Vector3(sx1 - sx0 + 0.02f, Mathf.Max(0.2f, sy - gy + 0.001f), 2f * stairHalfW), 0f, 2.5f, true);
        }
        Vector3 rampCentre = new Vector3((stairX0 + stairX1) / 2f, (topY + gy) / 2f, street);
        float run = stairX1 - stairX0;
        float rise = topY - gy;
        float angle = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
        GameObject ramp = new GameObject("UchihaStairsRamp_reconstructed") { layer = World };
        ramp.transform.SetParent(d, false);
        ramp.transform.position = rampCentre - new Vector3(0f, 0.25f, 0f);
        // A single sloped box does the walking. Rotating by -angle about z lowers its +x end, and
        // the 0.25 m drop with 0.5 m thickness puts its upper face roughly on the line from the
        // stair top to gy. With a 6 m rise over the 17 m run, the angle is atan2(6, 17) = 19.4
        // degrees and the box is 18.03 + 0.4 m long.
        ramp.transform.rotation = Quaternion.Euler(0f, 0f, -angle);
        ramp.AddComponent<UnityEngine.BoxCollider>().size = new Vector3(Mathf.Sqrt(run * run + rise * rise) + 0.4f, 0.5f, 2f * stairHalfW);
        foreach (float side in new float[] { -1f, 1f })
        {
            // Side walls 0.4 m outside each edge of the 9 m stair, 1 m taller than the rise, with
            // colliders.
            Vector3 pos = new Vector3((stairX0 + stairX1) / 2f, gy + (topY - gy) / 2f + 0.5f, street + side * (stairHalfW + 0.4f));
            BoxTiled(B(mStone), pos, new Vector3(run, topY - gy + 1f, 0.8f), 0f, 2.5f, true);
            BoxCollider(d, "UchihaStairsWall", pos, new Vector3(run, topY - gy + 1f, 0.8f), 0f);
        }
        HintLine(176f, street, stairX0, street, 3f);
        HintLine(stairX0, street, stairX1, street, 2.5f);
        HintLine(stairX1, street, west, street, 3f);
        PelvitiaPlugin.Log("RECON uchiha stairs top y=" + topY.ToString("0.0") + " -> " + gy.ToString("0.0") + " over " + run + " m (" + angle.ToString("0") + " deg)");

        Ground2D(B(mPaving), west - 8f, street - 4.5f, 241f, street + 4.5f, gy + 0.04f, 3f);
        Ground2D(B(mPaving), 240f, street - 4.5f, 272f, street + 10.5f, gy + 0.042f, 3f);
        Ground2D(B(mPaving), 236f, 50f, 256f, 88f, gy + 0.035f, 3f);
        Ground2D(B(mPaving), 270f, street - 13f, 287f, street + 13f, gy + 0.035f, 3f);
        Ground2D(B(mDirt2), southGate - 3f, south - 8f, southGate + 3f, street - 4.5f, gy + 0.03f, 4f);
        Ground2D(B(mDirt2), west + 2f, 85f, 284f, 89f, gy + 0.03f, 4f);
        Ground2D(B(mDirt2), west + 2f, 49f, 284f, 53f, gy + 0.03f, 4f);

        int houses = 0;
        // Adds a single-storey house at floor height gy and counts it.
        void H(float x, float z, float yaw, float w, float dep, float houseWallH, bool crest)
        {
            House(d, new Vector3(x, gy, z), yaw, w, dep, houseWallH, crest, false);
            houses++;
        }
        H(225.5f, 82f, -9f, 10f, 9f, 3.3f, true);
        H(221.5f, 97.5f, 7f, 9f, 7.5f, 3.1f, true);
        H(262.5f, 96f, -13f, 11f, 8f, 5.4f, false);
        // The two taller houses get a beam ring 3.3 and 3.2 m above the ground, below their 5.4
        // and 5.2 m eaves.
        TwoStoreyBeam(d, new Vector3(262.5f, gy, 96f), -13f, 11f, 8f, 3.3000002f);
        H(279.5f, 97f, 5f, 9.5f, 8.5f, 3f, true);
        H(228f, 57f, 171f, 11f, 9f, 3.3f, true);
        H(276.5f, 59.5f, 188f, 10f, 8f, 5.2f, false);
        TwoStoreyBeam(d, new Vector3(276.5f, gy, 59.5f), 188f, 10f, 8f, 3.1999998f);
        H(222.5f, 42f, 189f, 10f, 7.5f, 3.1f, false);
        H(229.8f, 44.8f, 279f, 6f, 5.5f, 2.7f, false);
        H(249f, 41f, 174f, 11.5f, 7.5f, 3f, false);
        H(279f, 43.5f, 183f, 10f, 8f, 3f, true);
        H(286f, 40.5f, 93f, 5.5f, 5f, 2.7f, false);

        foreach (Vector3 spot in new Vector3[] { new Vector3(259f, 0f, 85f), new Vector3(267.5f, 0f, 90.5f), new Vector3(244f, 0f, 95f) })
        {
            Vector3 pos = new Vector3(spot.x, gy, spot.z);
            // Yaw comes from the spot's x, so the cards keep their turn across builds without
            // drawing from a random sequence.
            TreeCard(B(mTree), pos, 8.5f, 10.5f, spot.x * 11f, 3);
            Trunk(d, pos, 0.6f, 4f);
        }
        BoxTiled(B(mStone), new Vector3(251f, gy + 0.45f, 90.5f), new Vector3(9f, 0.9f, 0.7f), 8f, 2.5f, true);
        BoxCollider(d, "UchihaLowWall", new Vector3(251f, gy + 0.45f, 90.5f), new Vector3(9f, 0.9f, 0.7f), 8f);
        Crate(d, new Vector3(263.5f, gy + 0.5f, 80.5f), new Vector3(1.4f, 1f, 1.4f), 14f);
        Crate(d, new Vector3(265.2f, gy + 0.45f, 81.4f), new Vector3(1.2f, 0.9f, 1.2f), -9f);
        Crate(d, new Vector3(233.5f, gy + 0.45f, 63.4f), new Vector3(1.2f, 0.9f, 1.2f), 21f);
        foreach (Vector3 spot in new Vector3[] { new Vector3(256f, 0f, 79.5f), new Vector3(270.5f, 0f, 84.5f), new Vector3(236.5f, 0f, 63.5f) })
        {
            Vector3 pos = new Vector3(spot.x, gy + 0.8f, spot.z);
            BoxTiled(B(mStone), pos, new Vector3(0.7f, 1.6f, 0.7f), 0f, 1.2f, true);
            BoxTiled(B(mStone), pos + Vector3.up * 1f, new Vector3(1.2f, 0.35f, 1.2f), 0f, 1.2f, true);
            // One 1 by 2 m box covers both the post and the cap of the lantern.
            BoxCollider(d, "UchihaLantern", pos + Vector3.up * 0.2f, new Vector3(1f, 2f, 1f), 0f);
        }

        // The clan house stands on a 1 m stone platform; its c.y of gy + 1 puts its plinth on top
        // of the platform.
        Vector3 clanHouse = new Vector3(295f, gy + 1f, street);
        BoxTiled(B(mStone), new Vector3(295f, gy + 0.5f, street), new Vector3(17f, 1f, 28f), 0f, 2.5f, true);
        BoxCollider(d, "UchihaClanPlatform", new Vector3(295f, gy + 0.5f, street), new Vector3(17f, 1f, 28f), 0f);
        for (int i = 0; i < 2; i++)
        {
            Vector3 pos = new Vector3(285.9f - i * 0.6f, gy + 0.25f + i * 0.25f, street);
            BoxTiled(B(mStone), pos, new Vector3(1.2f, 0.5f, 8f), 0f, 2.5f, true);
        }
        // One box collider covers both visual steps up to the platform.
        BoxCollider(d, "UchihaClanSteps", new Vector3(285.6f, gy + 0.33f, street), new Vector3(1.8f, 0.66f, 8f), 0f);
        House(d, clanHouse, 90f, 22f, 12f, 4f, true, true);
        houses++;

        BoxTiled(B(mStone), new Vector3(246f, gy + 0.45f, 76f), new Vector3(3.2f, 0.9f, 3.2f), 45f, 1.5f, true);
        BoxCollider(d, "UchihaWell", new Vector3(246f, gy + 0.45f, 76f), new Vector3(3.2f, 0.9f, 3.2f), 45f);
        BoxTiled(B(mDarkWood), new Vector3(246f, gy + 2.4f, 76f), new Vector3(3.6f, 0.25f, 0.3f), 45f, 1.2f, true);
        Vector3 wellAxis = Quaternion.Euler(0f, 45f, 0f) * Vector3.right;
        foreach (float side in new float[] { -1f, 1f })
        {
            Vector3 pos = new Vector3(246f, gy + 1.62f, 76f) + wellAxis * (1.55f * side);
            BoxTiled(B(mDarkWood), pos, new Vector3(0.26f, 1.65f, 0.26f), 45f, 1.2f, true);
        }
        foreach (Vector3 spot in new Vector3[] { new Vector3(239.5f, 0f, 84f), new Vector3(253f, 0f, 54f), new Vector3(273f, 0f, street + 10.5f), new Vector3(273f, 0f, street - 10.5f) })
        {
            Vector3 pos = new Vector3(spot.x, gy, spot.z);
            TreeCard(B(mTree), pos, 9f, 11f, spot.x * 7f, 3);
            Trunk(d, pos, 0.6f, 4f);
        }
        foreach (float z in new float[] { street + 6f, street - 6f })
        {
            Vector3 pos = new Vector3(280.5f, gy + 0.8f, z);
            BoxTiled(B(mStone), pos, new Vector3(0.7f, 1.6f, 0.7f), 0f, 1.2f, true);
            BoxTiled(B(mStone), pos + Vector3.up * 1f, new Vector3(1.2f, 0.35f, 1.2f), 0f, 1.2f, true);
            BoxCollider(d, "UchihaLantern", pos + Vector3.up * 0.2f, new Vector3(1f, 2f, 1f), 0f);
        }
        // x runs 216, 239, 262 and 285, so each wall gets four bushes, with the south row shifted
        // 9 m east.
        for (float x = west + 6f; x < east - 20f; x += 23f)
        {
            TreeCard(B(mBush), new Vector3(x, gy, north - 1.6f), 4.5f, 2.8f, 0f, 2);
            TreeCard(B(mBush), new Vector3(x + 9f, gy, south + 1.6f), 4.5f, 2.8f, 0f, 2);
        }
        Crate(d, new Vector3(231.6f, gy + 0.55f, 75.6f), new Vector3(1.6f, 1.1f, 1.6f), 8f);
        Crate(d, new Vector3(230.4f, gy + 1.1f, 77.3f), new Vector3(1.7f, 2.2f, 1.7f), -6f);
        for (int i = 0; i < 3; i++)
        {
            BannerOn(new Vector3(west + 22f + i * 24f, gy + 2f, north - 0.46f), Vector3.back, 1.8f, 2.8f);
        }
        BannerOn(new Vector3(east - 0.46f, gy + 2f, street + 18f), Vector3.left, 1.8f, 2.8f);
        BannerOn(new Vector3(east - 0.46f, gy + 2f, street - 18f), Vector3.left, 1.8f, 2.8f);
        // Flushes everything from this stage under the district object; the nav hints added after
        // it do not use the builders.
        Flush(d, "Uchiha");

        HintLine(west - 14f, street, 240f, street, 4.5f);
        HintLine(240f, street, 258f, street + 6f, 4f);
        HintLine(258f, street + 6f, 272f, street + 2f, 4f);
        HintLine(272f, street + 2f, 284f, street, 4f);
        // A 7 by 4 grid at 5 m spacing over the open area north of the street, 28 points.
        for (float x = 240f; x <= 272f; x += 5f)
        {
            for (float z = 77f; z <= 92f; z += 5f)
            {
                Hint(x, z);
            }
        }
        HintLine(west - 14f, street - 3f, west - 2f, street - 3f, 4f);
        HintLine(west - 14f, street + 3f, west - 2f, street + 3f, 4f);
        HintLine(southGate, south - 9f, southGate, street, 4.5f);
        HintLine(west + 4f, 87f, 284f, 87f, 5f);
        HintLine(west + 4f, 51f, 284f, 51f, 5f);
        for (float x = 238f; x <= 254f; x += 5f)
        {
            for (float z = 52f; z <= 86f; z += 5.5f)
            {
                Hint(x, z);
            }
        }
        for (float x = 272f; x <= 284f; x += 4f)
        {
            for (float z = street - 11f; z <= street + 11f; z += 5.5f)
            {
                Hint(x, z);
            }
        }
        HintLine(west + 3f, 51f, west + 3f, 87f, 5f);
        HintLine(east - 3f, 39f, east - 3f, 99f, 5f);
        HintLine(west + 3f, 37f, east - 3f, 37f, 6f);
        HintLine(west + 3f, 101f, east - 3f, 101f, 6f);
        PelvitiaPlugin.Log("RECON uchiha compound " + (east - west) + "x" + (north - south) + " m, houses=" + houses + " gates west=" + UchihaGate + " south=(" + southGate + "," + south + ") navHints=" + NavHints.Count);
    }

    /// <summary>
    /// True for points on the far side of ForestLine from the gate. Anything north of z -430 or
    /// outside x -120 to 82 is false at once. The first segment whose z range (for steep segments)
    /// or x range (for flat ones) covers the point decides, using the sign of the 2D cross product.
    /// (-60, -500) falls on the segment from (-34, -480) to (-32, -530), and 2 * (-20) - (-50) *
    /// (-26) = -1340 is negative, so it is true; (0, -500) gives 1660 and is false.
    /// </summary>
    public static bool BeyondGateForest(float x, float z)
    {
        if (z > -430f || x > 82f || x < -120f)
        {
            return false;
        }
        for (int i = 0; i < ForestLine.Length - 1; i++)
        {
            Vector3 a = ForestLine[i];
            Vector3 b = ForestLine[i + 1];
            bool covers = Mathf.Abs(b.z - a.z) > Mathf.Abs(b.x - a.x)
                ? z <= Mathf.Max(a.z, b.z) && z >= Mathf.Min(a.z, b.z)
                : x <= Mathf.Max(a.x, b.x) && x >= Mathf.Min(a.x, b.x);
            if (covers)
            {
                return (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x) < 0f;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the forest along ForestLine facing away from the gate: a berm on every piece, box
    /// walls 3 m outward from ground level to 12 m above, and five rows of bushes, trees and forest
    /// cards. Unlike ForestEdge there is no water check and no skipping of short segments. Seed 7;
    /// the berm is emitted here and the cards by the Flush at the end.
    /// </summary>
    private static void GateTrailForest(Transform root)
    {
        Transform parent = new GameObject("GateTrailForest_reconstructed").transform;
        parent.SetParent(root, false);
        System.Random rnd = new System.Random(7);
        int cards = 0;
        MB bermMesh = new MB();
        float bermW = 10f;
        float bermH = 2.5f;
        float R(float lo, float hi)
        {
            return lo + (float)rnd.NextDouble() * (hi - lo);
        }
        float BermY(Vector3 pos, float depth)
        {
            return GroundLow(pos.x, pos.z, 40f) + bermH * Mathf.Clamp01(depth / bermW);
        }
        for (int seg = 0; seg < ForestLine.Length - 1; seg++)
        {
            Vector3 a = ForestLine[seg];
            Vector3 b = ForestLine[seg + 1];
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            dir /= len;
            Vector3 outward = Vector3.Cross(dir, Vector3.up);
            // The probe 20 m against outward decides: if it is beyond the forest, outward is
            // reversed to point into that side.
            if (BeyondGateForest(((a + b) / 2f - outward * 20f).x, ((a + b) / 2f - outward * 20f).z))
            {
                outward = -outward;
            }
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
            for (int s = 0; s < steps; s++)
            {
                Vector3 p0 = a + dir * (len * s / steps);
                Vector3 p1 = a + dir * (len * (s + 1) / steps);
                float y0 = GroundLow(p0.x, p0.z, 40f);
                float y1 = GroundLow(p1.x, p1.z, 40f);
                Vector3 near0 = new Vector3(p0.x, y0 + 0.02f, p0.z);
                Vector3 near1 = new Vector3(p1.x, y1 + 0.02f, p1.z);
                Vector3 far0 = near0 + outward * bermW + Vector3.up * bermH;
                Vector3 far1 = near1 + outward * bermW + Vector3.up * bermH;
                int baseIndex = bermMesh.v.Count;
                bermMesh.v.Add(near0);
                bermMesh.v.Add(near1);
                bermMesh.v.Add(far1);
                bermMesh.v.Add(far0);
                bermMesh.uv.Add(new Vector2(near0.x / 9f, near0.z / 9f));
                bermMesh.uv.Add(new Vector2(near1.x / 9f, near1.z / 9f));
                bermMesh.uv.Add(new Vector2(far1.x / 9f, far1.z / 9f));
                bermMesh.uv.Add(new Vector2(far0.x / 9f, far0.z / 9f));
                bermMesh.t.Add(baseIndex);
                bermMesh.t.Add(baseIndex + 1);
                bermMesh.t.Add(baseIndex + 2);
                bermMesh.t.Add(baseIndex);
                bermMesh.t.Add(baseIndex + 2);
                bermMesh.t.Add(baseIndex + 3);
                Vector3 wallPos = (near0 + near1) / 2f + outward * 3f;
                BoxCollider(parent, "ForestEdge", new Vector3(wallPos.x, (y0 + y1) / 2f + 6f, wallPos.z), new Vector3(1.2f, 12f, len / steps + 0.6f), Quaternion.LookRotation(dir).eulerAngles.y);
            }

            float at = 0f;
            while (at < len)
            {
                float depth = R(0.5f, 2f);
                float scale = R(0.7f, 1.3f);
                Vector3 pos = a + dir * at + outward * depth;
                pos.y = BermY(pos, depth) - 0.15f;
                TreeCard(B(mBush), pos, R(4f, 6f) * scale, R(2.6f, 3.6f) * scale, R(0f, 180f), 2);
                cards++;
                at += 4.2f * R(0.6f, 1.4f);
            }

            float at2 = 2.1f;
            while (at2 < len)
            {
                float depth = R(2.5f, 3.5f);
                float scale = R(0.7f, 1.3f);
                Vector3 pos = a + dir * at2 + outward * depth;
                pos.y = BermY(pos, depth) - 0.15f;
                TreeCard(B(mBush), pos, R(4f, 6f) * scale, R(2.8f, 3.8f) * scale, R(0f, 180f), 2);
                cards++;
                at2 += 5f * R(0.6f, 1.4f);
            }

            float at3 = 0f;
            while (at3 < len)
            {
                float depth = R(3f, 5f);
                Vector3 pos = a + dir * at3 + outward * depth;
                pos.y = BermY(pos, depth) - 0.6f;
                TreeCard(B(mTree), pos, R(8f, 11f), R(10f, 14f), R(0f, 180f), 3);
                cards++;
                at3 += 6.5f * R(0.75f, 1.25f);
            }

            float at4 = 0f;
            while (at4 < len)
            {
                float depth = R(6f, 9f);
                Vector3 pos = a + dir * at4 + outward * depth;
                pos.y = BermY(pos, depth) - 3.5f;
                TreeCard(B(mForest), pos, R(18f, 24f), R(17f, 21f), Quaternion.LookRotation(dir).eulerAngles.y + R(-15f, 15f), 2);
                cards++;
                at4 += 9f * R(0.8f, 1.2f);
            }

            float at5 = 0f;
            while (at5 < len)
            {
                float depth = R(13f, 18f);
                Vector3 pos = a + dir * at5 + outward * depth;
                pos.y = BermY(pos, depth) - 3.5f;
                TreeCard(B(mForest), pos, R(20f, 26f), R(19f, 23f), Quaternion.LookRotation(dir).eulerAngles.y + R(-20f, 20f), 2);
                cards++;
                at5 += 11f * R(0.8f, 1.2f);
            }
        }
        GameObject go = new GameObject("GateForestBerm_reconstructed");
        go.layer = World;
        go.transform.SetParent(parent, false);
        Mesh mesh = new Mesh { name = "gate_forest_berm" };
        mesh.SetVertices(bermMesh.v);
        mesh.SetUVs(0, bermMesh.uv);
        mesh.SetTriangles(bermMesh.t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Same first-normal check and winding swap as the other berms.
        if (mesh.normals.Length != 0 && mesh.normals[0].y < 0f)
        {
            for (int i = 0; i < bermMesh.t.Count; i += 3)
            {
                int swap = bermMesh.t[i + 1];
                bermMesh.t[i + 1] = bermMesh.t[i + 2];
                bermMesh.t[i + 2] = swap;
            }
            mesh.SetTriangles(bermMesh.t, 0);
            mesh.RecalculateNormals();
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mGrass;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        StageBuilder.Tris += bermMesh.t.Count / 3;
        StageBuilder.Draws++;
        Flush(parent, "GateForest");
        PelvitiaPlugin.Log("RECON gate-trail forest: " + ForestLine.Length + " points, " + cards + " tree cards, berm " + bermH + " m; beyond test (27.5,-600)=" + BeyondGateForest(27.5f, -600f)
            + " (27.5,-540)=" + BeyondGateForest(27.5f, -540f) + " (-60,-500)=" + BeyondGateForest(-60f, -500f) + " (0,-500)=" + BeyondGateForest(0f, -500f) + " (100,-600)=" + BeyondGateForest(100f, -600f));
    }

    /// <summary>
    /// Walls a 35.5 by 57 m compound from x 56.5 to 92 and z -34 to 23, leaving a 9 m gate gap
    /// centred on IntelGate's x in the south wall, then adds gate pillars, a lintel with a roof,
    /// and two plaques.
    /// </summary>
    private static void Intelligence(Transform root)
    {
        Transform t = new GameObject("IntelligenceDivision_reconstructed").transform;
        t.SetParent(root, false);
        float west = 56.5f;
        float east = 92f;
        float south = -34f;
        float north = 23f;
        float h = 4.6f;
        // Builds one wall run in pieces of at most 8 m. Each piece samples its own ground height
        // at its middle, so the wall steps with the terrain; the 57 m west side gives ceil(7.125)
        // = 8 pieces. The stone band starts 0.5 m below ground, and the collider covers gy - 0.5
        // to gy + h.
        void Wall(Vector3 from, Vector3 to, string name)
        {
            Vector3 dir = (to - from).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float len = Vector3.Distance(from, to);
            int segs = Mathf.Max(1, Mathf.CeilToInt(len / 8f));
            for (int i = 0; i < segs; i++)
            {
                Vector3 s0 = Vector3.Lerp(from, to, (float)i / segs);
                Vector3 s1 = Vector3.Lerp(from, to, (float)(i + 1) / segs);
                Vector3 mid = (s0 + s1) / 2f;
                float gy = Ground(mid.x, mid.z, 60f);
                foreach (float sign in new float[] { 1f, -1f })
                {
                    Vector3 push = side * 0.5f * sign;
                    Vector3 a = sign > 0f ? s0 : s1;
                    Vector3 b = sign > 0f ? s1 : s0;
                    WallTiled(B(mIntelStone), a, b, gy - 0.5f, gy + 1.4f, 2.5f, push);
                    WallTiled(B(mIntelPlaster), a, b, gy + 1.4f, gy + h, 3f, push);
                }
                // The cap is 2 cm longer than its piece on each end, so neighbouring caps overlap
                // at the height steps.
                Gable(B(mTiles), B(mIntelPlaster), new Vector3(mid.x, 0f, mid.z), Quaternion.LookRotation(dir).eulerAngles.y + 90f, Vector3.Distance(s0, s1) / 2f + 0.02f, 0.5f, gy + h, 0.35f, 0.5f, false, false);
                BoxCollider(t, name, new Vector3(mid.x, gy + h / 2f - 0.25f, mid.z), new Vector3(1f, h + 0.5f, Vector3.Distance(s0, s1)), Quaternion.LookRotation(dir).eulerAngles.y);
            }
        }
        float gateHalf = 4.5f;
        float gateX = IntelGate.x;
        Wall(new Vector3(west, 0f, south), new Vector3(gateX - gateHalf, 0f, south), "IntelWallSW");
        Wall(new Vector3(gateX + gateHalf, 0f, south), new Vector3(east, 0f, south), "IntelWallSE");
        Wall(new Vector3(east, 0f, south), new Vector3(east, 0f, north), "IntelWallE");
        Wall(new Vector3(east, 0f, north), new Vector3(west, 0f, north), "IntelWallN");
        Wall(new Vector3(west, 0f, north), new Vector3(west, 0f, south), "IntelWallW");
        float gateY = Ground(gateX, south, 60f);
        foreach (float side in new float[] { -1f, 1f })
        {
            BoxTiled(B(mIntelStone), new Vector3(gateX + side * (gateHalf + 0.3f), gateY + 3.2f, south), new Vector3(1.8f, 6.4f, 1.8f), 0f, 2.5f, true);
            BoxCollider(t, "IntelGatePillar", new Vector3(gateX + side * (gateHalf + 0.3f), gateY + 3.2f, south), new Vector3(1.8f, 6.4f, 1.8f), 0f);
        }
        BoxTiled(B(mDarkWood), new Vector3(gateX, gateY + 6.1f, south), new Vector3(2f * gateHalf + 2.6f, 0.7f, 1.4f), 0f, 1.5f, true);
        Gable(B(mTiles), B(mIntelPlaster), new Vector3(gateX, 0f, south), 0f, gateHalf + 1.4f, 1.2f, gateY + 6.45f, 0.7f, 1.6f, false, false);
        foreach (float side in new float[] { -1f, 1f })
        {
            Vector3 centre = new Vector3(gateX, gateY + 5f, south + side * 0.72f);
            // The width vector flips with the side, so each plaque faces away from the lintel and
            // its texture runs left to right when seen from that side.
            Vector3 half = Vector3.right * 1.6f * -side;
            B(mPlaque).Quad(centre - half - Vector3.up * 0.6f, centre + half - Vector3.up * 0.6f, centre + half + Vector3.up * 0.6f, centre - half + Vector3.up * 0.6f, Full, 1f, 1f);
        }
        Flush(t, "Intel");
        PelvitiaPlugin.Log("RECON intelligence compound walls " + (east - west) + "x" + (north - south) + " m, gate at " + IntelGate);
    }

    /// <summary>
    /// Lays a flat grass skirt with a collider over the training area, then a dirt road along
    /// RoadPts that follows the ground, skirt included, and gets its own collider. The skirt's
    /// physics sync has to come before the road, whose vertex heights are raycast.
    /// </summary>
    private static void TrainingLink(Transform root)
    {
        Transform parent = new GameObject("TrainingLink_reconstructed").transform;
        parent.SetParent(root, false);
        float minX = -40f;
        float maxX = 370f;
        float minZ = -810f;
        float maxZ = -470f;
        float skirtY = -0.6f;
        GameObject skirt = new GameObject(SkirtName);
        skirt.layer = World;
        skirt.transform.SetParent(parent, false);
        MB skirtMesh = new MB();
        float cell = 30f;
        // Cells of 30 m start at the minimum corner while their start is below the maximum. That
        // gives 14 by 12 cells, reaching x 380 and z -450, past maxX and maxZ.
        for (float x = minX; x < maxX; x += cell)
        {
            for (float z = minZ; z < maxZ; z += cell)
            {
                skirtMesh.QuadTiled(new Vector3(x, skirtY, z), new Vector3(x + cell, skirtY, z), new Vector3(x + cell, skirtY, z + cell), new Vector3(x, skirtY, z + cell), 9f);
            }
        }
        // QuadTiled's UVs suit walls, so the skirt's UVs are replaced with world x and z over 9 m.
        for (int i = 0; i < skirtMesh.v.Count; i++)
        {
            skirtMesh.uv[i] = new Vector2(skirtMesh.v[i].x / 9f, skirtMesh.v[i].z / 9f);
        }
        Mesh mesh = new Mesh { name = "skirt", indexFormat = IndexFormat.UInt32 };
        mesh.SetVertices(skirtMesh.v);
        mesh.SetUVs(0, skirtMesh.uv);
        mesh.SetTriangles(skirtMesh.t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        skirt.AddComponent<MeshFilter>().sharedMesh = mesh;
        skirt.AddComponent<MeshRenderer>().sharedMaterial = mGrass;
        skirt.AddComponent<MeshCollider>().sharedMesh = mesh;
        // Pushes the new skirt into the physics scene so the road's Ground raycasts below can hit
        // it.
        Physics.SyncTransforms();

        MB road = new MB();
        float halfW = 3.6f;
        float dist = 0f;
        GameObject roadGo = new GameObject("TrainingRoad_reconstructed");
        roadGo.layer = World;
        roadGo.transform.SetParent(parent, false);
        Vector3 prevLeft = Vector3.zero;
        Vector3 prevRight = Vector3.zero;
        bool hasPrev = false;
        for (int i = 0; i < RoadPts.Length - 1; i++)
        {
            Vector3 a = RoadPts[i];
            Vector3 b = RoadPts[i + 1];
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            dir /= len;
            Vector3 side = Vector3.Cross(Vector3.up, dir) * halfW;
            int steps = Mathf.CeilToInt(len / 3f);
            // Every segment after the first starts at s = 1, because its first sample is the
            // previous segment's last. A 72 m segment gives 24 samples 3 m apart.
            for (int s = i != 0 ? 1 : 0; s <= steps; s++)
            {
                Vector3 centre = Vector3.Lerp(a, b, (float)s / steps);
                Vector3 left = centre + side;
                Vector3 right = centre - side;
                // Both edges sit 6 cm above the first surface below y 30, which can be the skirt
                // at -0.6.
                left.y = Ground(left.x, left.z, 30f) + 0.06f;
                right.y = Ground(right.x, right.z, 30f) + 0.06f;
                if (hasPrev)
                {
                    int baseIndex = road.v.Count;
                    road.v.Add(prevLeft);
                    road.v.Add(prevRight);
                    road.v.Add(right);
                    road.v.Add(left);
                    // v follows the distance along one edge, so the dirt texture repeats every 7 m
                    // down the road while u spans its width.
                    float v0 = dist / 7f;
                    dist += Vector3.Distance(prevLeft, left);
                    float v1 = dist / 7f;
                    road.uv.Add(new Vector2(0f, v0));
                    road.uv.Add(new Vector2(1f, v0));
                    road.uv.Add(new Vector2(1f, v1));
                    road.uv.Add(new Vector2(0f, v1));
                    road.t.Add(baseIndex);
                    road.t.Add(baseIndex + 2);
                    road.t.Add(baseIndex + 1);
                    road.t.Add(baseIndex);
                    road.t.Add(baseIndex + 3);
                    road.t.Add(baseIndex + 2);
                }
                prevLeft = left;
                prevRight = right;
                hasPrev = true;
            }
        }
        Mesh roadMesh = new Mesh { name = "road" };
        roadMesh.SetVertices(road.v);
        roadMesh.SetUVs(0, road.uv);
        roadMesh.SetTriangles(road.t, 0);
        roadMesh.RecalculateNormals();
        roadMesh.RecalculateBounds();
        // The vertex order decides which way the strip faces; if the first normal points down,
        // every triangle is reversed.
        if (roadMesh.normals.Length != 0 && roadMesh.normals[0].y < 0f)
        {
            for (int i = 0; i < road.t.Count; i += 3)
            {
                int swap = road.t[i + 1];
                road.t[i + 1] = road.t[i + 2];
                road.t[i + 2] = swap;
            }
            roadMesh.SetTriangles(road.t, 0);
            roadMesh.RecalculateNormals();
        }
        roadGo.AddComponent<MeshFilter>().sharedMesh = roadMesh;
        roadGo.AddComponent<MeshRenderer>().sharedMaterial = mDirt;
        roadGo.AddComponent<MeshCollider>().sharedMesh = roadMesh;
        StageBuilder.Tris += (skirtMesh.t.Count + road.t.Count) / 3;
        StageBuilder.Draws += 2;
        PelvitiaPlugin.Log("RECON training link skirt " + (maxX - minX) + "x" + (maxZ - minZ) + " m at y=" + skirtY + ", road " + dist.ToString("0") + " m");
    }

    /// <summary>
    /// Mesh builder with parallel vertex and UV lists and a triangle index list; every Add keeps v
    /// and uv the same length, which SetUVs needs.
    /// </summary>
    public sealed class MB
    {
        public readonly List<Vector3> v = new List<Vector3>();
        public readonly List<Vector2> uv = new List<Vector2>();
        public readonly List<int> t = new List<int>();

        /// <summary>
        /// Adds a quad a, b, c, d and maps the atlas rectangle r onto it, repeated su times across
        /// and sv times up. For an upright quad with a to b along the bottom and d, c above, the
        /// face points right of a to b as seen from above. RectPlanks gives u 0.525 to 0.73 and v 1
        /// - 0.19 = 0.81 to 1 - 0.005 = 0.995.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 r, float su = 1f, float sv = 1f)
        {
            int baseIndex = v.Count;
            v.Add(a);
            v.Add(b);
            v.Add(c);
            v.Add(d);
            float u0 = r.x;
            float u1 = r.x + (r.z - r.x) * su;
            float v0 = 1f - r.w;
            float v1 = 1f - r.w + (r.w - r.y) * sv;
            uv.Add(new Vector2(u0, v0));
            uv.Add(new Vector2(u1, v0));
            uv.Add(new Vector2(u1, v1));
            uv.Add(new Vector2(u0, v1));
            t.Add(baseIndex);
            t.Add(baseIndex + 3);
            t.Add(baseIndex + 2);
            t.Add(baseIndex);
            t.Add(baseIndex + 2);
            t.Add(baseIndex + 1);
        }

        /// <summary>
        /// Adds a quad with UVs in world units: u starts at (a.x + a.z) / tile and spans |ab| /
        /// tile, v starts at a.y / tile and spans |ad| / tile. For a wall from (10,2,5) to (13,2,9)
        /// rising 3 m with tile 3, u runs 5 to 6.67 and v 0.67 to 1.67. A horizontal quad gets a
        /// constant v, which is why ground planes rewrite their UVs.
        /// </summary>
        public void QuadTiled(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float tile)
        {
            int baseIndex = v.Count;
            v.Add(a);
            v.Add(b);
            v.Add(c);
            v.Add(d);
            float width = Vector3.Distance(a, b) / tile;
            float height = Vector3.Distance(a, d) / tile;
            float u0 = (a.x + a.z) / tile;
            uv.Add(new Vector2(u0, a.y / tile));
            uv.Add(new Vector2(u0 + width, a.y / tile));
            uv.Add(new Vector2(u0 + width, a.y / tile + height));
            uv.Add(new Vector2(u0, a.y / tile + height));
            t.Add(baseIndex);
            t.Add(baseIndex + 3);
            t.Add(baseIndex + 2);
            t.Add(baseIndex);
            t.Add(baseIndex + 2);
            t.Add(baseIndex + 1);
        }

        /// <summary>
        /// Adds one triangle with explicit UVs, stored in the order a, c, b.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            int baseIndex = v.Count;
            v.Add(a);
            v.Add(b);
            v.Add(c);
            uv.Add(ua);
            uv.Add(ub);
            uv.Add(uc);
            t.Add(baseIndex);
            t.Add(baseIndex + 2);
            t.Add(baseIndex + 1);
        }
    }

    /// <summary>
    /// Rectangle in world XZ tested against triangle centroids. x0..x1 and z0..z1 are inclusive
    /// bounds, and minSpan and maxY are read only by CutTriangle.
    /// </summary>
    public sealed class Cut
    {
        public string group;
        public string why;
        public float x0;
        public float z0;
        public float x1;
        public float z1;
        public float minSpan;
        /// <summary>
        /// The default is large enough that the height limit has no effect unless a cut sets it.
        /// </summary>
        public float maxY = 1e+09f;
    }
}
