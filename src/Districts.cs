/*
 * Builds scenery at runtime from Unity primitives and textures painted pixel by pixel. Build
 * records the shader, hangs a container under the given root and makes the shared textures and
 * materials. When Locations.Data is null it places the arena launch pads, logging instead of
 * throwing if that fails. Helpers seat pieces with downward raycasts on the world layer and create
 * cubes and quads with the shared materials. Pad pairs a glowing disc with a trigger holding a
 * PelvitiaLaunchPad aimed at a target.
 */
using System;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace DorroRa;

public static class Districts
{
    // Uchiha district
    public static readonly Vector3 UchihaCenter = new Vector3(264f, 0f, 49.5f);
    // Arena launch pads
    public static readonly Vector3 ArenaCenter = new Vector3(-297.6f, 0f, -72.6f);
    // Intelligence Division perimeter
    public static readonly Vector3 IntelCenter = new Vector3(86f, 0f, 0f);

    private static Shader hg;
    private static Texture2D crestTex, bannerTex, plaqueTex;
    /// <summary>
    /// bannerMat doubles as the flag that Materials has already run.
    /// </summary>
    private static Material bannerMat, woodMat, stoneMat, padMat;

    /// <summary>
    /// Reading a texture builds the materials first, so these work even before Build.
    /// </summary>
    public static Texture2D CrestTex { get { Materials(); return crestTex; } }
    public static Texture2D BannerTex { get { Materials(); return bannerTex; } }
    public static Texture2D PlaqueTex { get { Materials(); return plaqueTex; } }

    private static int World => RoR2.LayerIndex.world.intVal;

    public static void Build(Transform root, Shader shader)
    {
        // Set before Materials so new materials use this shader; materials made earlier keep the
        // shader they were made with.
        hg = shader;
        GameObject go = new GameObject("Districts_reconstructed");
        go.transform.SetParent(root, false);
        Materials();
        if (Locations.Data == null)
        {
            try { Arena(go.transform); }
            catch (Exception e) { PelvitiaPlugin.Log("DISTRICT arena failed " + e); }
        }
    }

    private static Material Mat(Color c, Texture t = null, bool emissive = false)
    {
        Material m = new Material(hg);
        m.SetColor("_Color", c);
        if (t) m.SetTexture("_MainTex", t);
        m.SetFloat("_Smoothness", 0f);
        m.SetFloat("_SpecularStrength", 0f);
        if (emissive)
        {
            m.SetColor("_EmColor", c);
            m.SetFloat("_EmPower", 2f);
        }
        return m;
    }

    private static void Materials()
    {
        if (bannerMat) return;
        if (!hg) hg = StageBuilder.HG;

        crestTex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        bannerTex = new Texture2D(256, 512, TextureFormat.RGBA32, true);
        Color field = new Color(0.08f, 0.09f, 0.16f), red = new Color(0.55f, 0.08f, 0.07f);
        // One pass fills both textures: every pixel of the 256x512 banner, and, for the lower 256
        // rows, the matching crest pixel.
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 256; x++)
            {
                float u = x / 255f, v = y / 511f;
                Color c = field;
                if (v < 0.04f || v > 0.96f || u < 0.03f || u > 0.97f) c = red;
                // Maps banner v 0.22..0.72 onto crest v 0..1, so banner v 0.52 lands on the crest
                // centre at 0.6 and the disc spans banner v 0.36..0.68.
                Color icon = Crest(u, (v - 0.22f) / 0.5f);
                if (icon.a > 0f) c = icon;
                bannerTex.SetPixel(x, y, c);
                if (y < 256)
                {
                    Color k = Crest(x / 255f, y / 255f);
                    crestTex.SetPixel(x, y, k.a > 0f ? k : new Color(0, 0, 0, 0));
                }
            }
        bannerTex.Apply(true); crestTex.Apply(true);

        plaqueTex = new Texture2D(128, 64, TextureFormat.RGBA32, true);
        Color wood = new Color(0.55f, 0.42f, 0.24f), edge = new Color(0.16f, 0.1f, 0.07f);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 128; x++)
            {
                bool border = x < 6 || x > 121 || y < 6 || y > 57;
                // Noise is sampled eight times faster along y than along x, so the grain streaks
                // along x; it is added to red and green only.
                float grain = Mathf.PerlinNoise(x * 0.05f, y * 0.4f) * 0.06f;
                plaqueTex.SetPixel(x, y, border ? new Color(wood.r + grain, wood.g + grain, wood.b) : new Color(edge.r + grain, edge.g + grain, edge.b));
            }
        plaqueTex.Apply(true);

        bannerMat = Mat(Color.white, bannerTex);
        // A cull value of 0 turns back-face culling off, so banners show from both sides.
        bannerMat.SetFloat("_Cull", 0f);
        woodMat = Mat(new Color(0.32f, 0.20f, 0.13f));
        stoneMat = Mat(new Color(0.48f, 0.47f, 0.44f));
        padMat = Mat(new Color(0.25f, 0.85f, 1f), null, true);
    }

    // the crest: a red-over-white disc with a dark rim, on a white stem
    private static Color Crest(float u, float v)
    {
        // Disc centred at (0.5, 0.6) with radius 0.32: its outer 0.02 is the dark rim, white below
        // dy = -0.04 (v < 0.56), red above.
        float cx = 0.5f, cy = 0.6f, r = 0.32f;
        float dx = u - cx, dy = v - cy;
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        if (d <= r)
        {
            if (d > r - 0.02f) return new Color(0.1f, 0.05f, 0.05f);
            return dy <= -0.04f ? new Color(0.96f, 0.95f, 0.92f) : new Color(0.78f, 0.1f, 0.08f);
        }
        // The stem runs from v 0.08 to 0.29, overlapping the disc's bottom at 0.28 by 0.01.
        if (Mathf.Abs(dx) < 0.045f && v > 0.08f && v < cy - r + 0.01f) return new Color(0.96f, 0.95f, 0.92f);
        return new Color(0, 0, 0, 0);
    }

    /// <summary>
    /// Position and rotation are set in world space after parenting, but scale is local, so a
    /// scaled parent changes the size.
    /// </summary>
    private static GameObject Box(Transform p, string name, Vector3 pos, Vector3 size, Quaternion rot, Material m, bool collide = true)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name + "_reconstructed";
        go.layer = World;
        go.transform.SetParent(p, false);
        go.transform.position = pos;
        go.transform.rotation = rot;
        go.transform.localScale = size;
        go.GetComponent<MeshRenderer>().sharedMaterial = m;
        if (!collide) UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        return go;
    }

    /// <summary>
    /// Casts down 400 m from fromY, ignoring triggers; a lower start such as 40 skips surfaces
    /// above that height, and a miss returns 0.
    /// </summary>
    private static float Ground(float x, float z, float fromY = 200f)
    {
        if (Physics.Raycast(new Vector3(x, fromY, z), Vector3.down, out RaycastHit hit, 400f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return 0f;
    }

    // a banner quad laid against a surface, facing out along its normal
    private static void Banner(Transform p, Vector3 pos, Vector3 normal, float w, float h)
    {
        GameObject icon = GameObject.CreatePrimitive(PrimitiveType.Quad);
        icon.name = "UchihaBanner_reconstructed";
        UnityEngine.Object.Destroy(icon.GetComponent<Collider>());
        icon.transform.SetParent(p, false);
        icon.transform.position = pos + normal * 0.08f;
        // A Unity quad's visible face points along its -z, so looking along -normal turns that
        // face outward.
        icon.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
        icon.transform.localScale = new Vector3(w, h, 1f);
        icon.GetComponent<MeshRenderer>().sharedMaterial = bannerMat;
    }

    // A wooden gate with a banner on each face, then crest banners on the walls around the courtyard.
    private static void Uchiha(Transform root)
    {
        Transform d = new GameObject("UchihaDistrict_reconstructed").transform;
        d.SetParent(root, false);

        float gx = 196f, gz = UchihaCenter.z;
        // Pillars are 10 tall and centred, so +5 stands them on the ground; the gate is 68 m
        // toward -x from the centre.
        float gy = Ground(gx, gz) + 5f;
        Quaternion east = Quaternion.Euler(0f, 90f, 0f);
        Box(d, "UchihaGatePillarN", new Vector3(gx, gy, gz + 6f), new Vector3(1.4f, 10f, 1.4f), east, woodMat);
        Box(d, "UchihaGatePillarS", new Vector3(gx, gy, gz - 6f), new Vector3(1.4f, 10f, 1.4f), east, woodMat);
        // The two 90-degree turns add to 180, so the lintel's 15 m length runs along world z
        // across both pillars, which are 12 m apart, its top just above theirs.
        Box(d, "UchihaGateLintel", new Vector3(gx, gy + 5.4f, gz), new Vector3(1.6f, 1.2f, 15f), east * Quaternion.Euler(0f, 90f, 0f), woodMat);
        // a banner on each face of the gate
        Banner(d, new Vector3(gx - 0.9f, gy + 2f, gz), Vector3.left, 4f, 6f);
        Banner(d, new Vector3(gx + 0.9f, gy + 2f, gz), Vector3.right, 4f, 6f);

        // The perimeter ring: rays cast inward from 75 m out at evenly spaced angles; where
        // one hits a near-vertical wall, a banner is hung on it.
        int made = 0;
        for (int i = 0; i < 28; i++)
        {
            // Angles step by 360/28, about 12.9 degrees; i = 7 gives 90 degrees and a start 75 m
            // along +z, at (264, 124.5).
            float ang = i / 28f * Mathf.PI * 2f;
            Vector3 outside = UchihaCenter + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 75f;
            float floor = Ground(outside.x, outside.z) + 6f;
            outside.y = floor;
            // The ray stays level, 6 m above the ground found at its start, and can reach no
            // further than the centre.
            Vector3 towards = (new Vector3(UchihaCenter.x, floor, UchihaCenter.z) - outside).normalized;
            // A normal y under 0.2 keeps only near-vertical faces, and a distance over 4 m skips
            // surfaces right at the start.
            if (Physics.Raycast(outside, towards, out RaycastHit hit, 75f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < 0.2f && hit.distance > 4f)
            {
                Banner(d, hit.point, hit.normal, 2.6f, 4.6f);
                made++;
            }
        }
        PelvitiaPlugin.Log("DISTRICT uchiha gate + " + made + " crest banners");
    }

    // Two launch pads: In throws the player to the arena, Out throws them back.
    private static void Arena(Transform root)
    {
        Transform d = new GameObject("ArenaLaunchPads_reconstructed").transform;
        d.SetParent(root, false);

        Vector3 inAt = new Vector3(-263.6f, 0f, -106.6f);
        inAt.y = Ground(inAt.x, inAt.z);
        Vector3 outAt = new Vector3(-280f, 0f, -72.6f);
        // The out pad and the arena landing search down from 40 m; the other two spots use the 200
        // m default.
        outAt.y = Ground(outAt.x, outAt.z, 40f);
        Vector3 inTo = ArenaCenter + new Vector3(-8f, 0f, 6f);
        inTo.y = Ground(inTo.x, inTo.z, 40f);
        Vector3 outTo = new Vector3(-238f, 0f, -72.6f);
        outTo.y = Ground(outTo.x, outTo.z);

        Pad(d, inAt, inTo, "ArenaPadIn");
        Pad(d, outAt, outTo, "ArenaPadOut");
        PelvitiaPlugin.Log("DISTRICT arena pads in " + inAt.ToString("F1") + "->" + inTo.ToString("F1") + " out " + outAt.ToString("F1") + "->" + outTo.ToString("F1"));
    }

    // a flat glowing disc with a trigger volume above it that launches toward the target
    private static void Pad(Transform p, Vector3 at, Vector3 target, string name)
    {
        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        disc.name = name + "_reconstructed";
        // The disc's collider is removed so it is visual only; the separate trigger does the
        // launching.
        UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(p, false);
        disc.transform.position = at + Vector3.up * 0.05f;
        // The cylinder primitive is 1 wide and 2 tall, so this gives a disc 5 m across and 0.16 m
        // thick.
        disc.transform.localScale = new Vector3(5f, 0.08f, 5f);
        disc.GetComponent<MeshRenderer>().sharedMaterial = padMat;

        GameObject trigger = new GameObject(name + "Trigger_reconstructed") { layer = 15 };
        trigger.transform.SetParent(p, false);
        // The 2.4 m box centred 1.2 m up spans from the pad to 2.4 m above it, over a 5 m square
        // covering the disc.
        trigger.transform.position = at + Vector3.up * 1.2f;
        BoxCollider box = trigger.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(5f, 2.4f, 5f);
        // Only the target is set; flight time stays 3.4 s and safeLanding stays false, so this pad
        // adds no fall guard.
        trigger.AddComponent<PelvitiaLaunchPad>().target = target;
    }

    // A stone wall around the division with a gated opening on its west side.
    private static void Intelligence(Transform root)
    {
        Transform d = new GameObject("IntelligenceDivision_reconstructed").transform;
        d.SetParent(root, false);

        // A 60 by 74 m rectangle centred on IntelCenter, with z -6..6 left open on the west side
        // as the gate.
        float west = 56f, east = 116f, south = -37f, north = 37f;
        float height = 3.2f;

        void Wall(Vector3 from, Vector3 to)
        {
            float length = Vector3.Distance(from, to);
            // Each side is cut into equal pieces of at most 6 m, each standing on the ground at
            // its own midpoint, so the wall steps with the terrain: the 60 m south side gives 10
            // pieces of 6 m, and the 74 m east side gives 13 of about 5.7 m.
            int count = Mathf.Max(1, Mathf.CeilToInt(length / 6f));
            for (int i = 0; i < count; i++)
            {
                Vector3 s = Vector3.Lerp(from, to, (float)i / count);
                Vector3 e = Vector3.Lerp(from, to, (float)(i + 1) / count);
                Vector3 mid = (s + e) * 0.5f;
                mid.y = Ground(mid.x, mid.z, 60f) + height * 0.5f;
                // LookRotation lays each piece's z, its length plus 0.05 of overlap, along the
                // side.
                Box(d, "IntelWall", mid, new Vector3(0.7f, height, Vector3.Distance(s, e) + 0.05f), Quaternion.LookRotation(to - from), stoneMat);
            }
        }

        Wall(new Vector3(west, 0f, south), new Vector3(east, 0f, south));
        Wall(new Vector3(east, 0f, south), new Vector3(east, 0f, north));
        Wall(new Vector3(east, 0f, north), new Vector3(west, 0f, north));
        Wall(new Vector3(west, 0f, north), new Vector3(west, 0f, 6f));
        Wall(new Vector3(west, 0f, -6f), new Vector3(west, 0f, south));

        float gy = Ground(west, 0f, 60f);
        // Posts stand at z ±6.5, just outside the 12 m opening, on the ground found at its middle.
        Box(d, "IntelGatePostN", new Vector3(west, gy + 3f, 6.5f), new Vector3(1.2f, 6f, 1.2f), Quaternion.identity, woodMat);
        Box(d, "IntelGatePostS", new Vector3(west, gy + 3f, -6.5f), new Vector3(1.2f, 6f, 1.2f), Quaternion.identity, woodMat);
        PelvitiaPlugin.Log("DISTRICT intelligence perimeter around sector e");
    }
}
