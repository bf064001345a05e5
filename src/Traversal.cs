/*
 * Places jump pads from the Pads table, and flat bases under loot that rests on slopes, all under
 * one new child of the given root. Build grounds and seats each pad's start and snaps zero-height
 * targets to the ground. It then calls Make, which builds the plinth, ring and trigger, gives the
 * launch component its target and a ballistic flight time, and records the pair in PadRegistry.
 * The plinth and ring materials are static and are made on the first Build, with MakeRingMat
 * drawing the ring texture procedurally; hidden-pad materials are made on the first hidden pad. A
 * second pass over loot locations adds the bases.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Path = System.IO.Path;
namespace DorroRa
{
public static class Traversal
{
    /// <summary>
    /// Shared by every pad and loot base. Make reads these but never creates them, so Build has to
    /// run before a direct non-hidden Make call if that pad is to get materials.
    /// </summary>
    static Material plinthMat, ringMat;
    static Texture2D ringTex;
    /// <summary>
    /// Public and mutable; Build reads it when called. Every entry here has at.y 0, so each is
    /// probed from 60 m, and only ROCK-PAD-1 and TRN-PAD-1 override the 5 m apex.
    /// </summary>
    public static readonly List<PadDef> Pads = new List<PadDef>
    {
        new PadDef { id = "GATE-PAD-1", note = "gate plaza -> village wall walk", at = new Vector3(84,0,-396), target = new Vector3(93,24.9f,-406) },
        new PadDef { id = "MKT-PAD-1", note = "main street market -> market roofs", at = new Vector3(75,0,-180), target = new Vector3(66,25.8f,-192) },
        new PadDef { id = "NCEN-PAD-1", note = "centre north -> roof by the Residence road", at = new Vector3(-24,0,-81), target = new Vector3(-15,23.1f,-72) },
        new PadDef { id = "HOK-PAD-1", note = "Hokage Residence plaza -> Residence tower roof", at = new Vector3(-6,0,31), target = new Vector3(-8,32.2f,3) },
        new PadDef { id = "ACA-PAD-1", note = "Academy yard -> Academy roof", at = new Vector3(-96,0,45), target = new Vector3(-82,33.6f,40) },
        new PadDef { id = "EXAM-PAD-3", note = "arena north approach -> top of the stands (drop into the arena)", at = new Vector3(-312,0,-18), target = new Vector3(-298,27.6f,-28) },
        new PadDef { id = "WEST-PAD-1", note = "west street -> long west roof (arena approach)", at = new Vector3(-222,0,-72), target = new Vector3(-209,16.0f,-63) },
        new PadDef { id = "EAST-PAD-1", note = "east street -> east roof by the Uchiha stairs", at = new Vector3(165,0,36), target = new Vector3(153,27.2f,44) },
        new PadDef { id = "ROCK-PAD-1", note = "Uchiha back lot -> Hokage Rock top (east end)", at = new Vector3(318,0,108), target = new Vector3(341,75.9f,194), apexAbove = 8 },
        new PadDef { id = "TRN-PAD-1", note = "gate road junction -> Training Ground (long jump)", at = new Vector3(40,0,-515), target = new Vector3(185,0,-628), apexAbove = 60 },
    };
    /// <summary>
    /// A nonzero at.y marks an authored height, and a target.y at or below 0.01 asks for ground
    /// snapping. apexAbove is the extra rise above the higher of start and target, in metres.
    /// </summary>
    [Serializable] public sealed class PadDef { public string id, note; public Vector3 at, target; public bool safe, hidden; public float apexAbove = 5f; }
    public static int Built;
    static string floorLog = "";
    public static void Build(Transform root)
    {
        var go = new GameObject("TraversalPads_reconstructed").transform; go.SetParent(root, false);
        if (!plinthMat) { plinthMat = Recon.Mat("pad_stone", Recon.Tex("sa00zflo009_0.png"), new Color(0.80f, 0.78f, 0.74f)); ringMat = MakeRingMat(); }
        // Resetting keeps the count and the floor log from piling up across rebuilds. PadRegistry
        // is keyed by id, so rebuilt pads overwrite their old entries.
        Built = 0; floorLog = "";
        foreach (var p in Pads)
        {
            // A pad with an authored height probes from just above it; otherwise from high up.
            var at = p.at;
            at.y = Recon.Ground(at.x, at.z, p.at.y > 0.01f || p.at.y < -0.01f ? p.at.y + 3 : 60f);
            at = SeatOnFloor(p.id, at);
            // Zero-lift destinations snap to ground; raised destinations keep their height.
            var to = p.target;
            if (to.y <= 0.01f) to.y = Recon.Ground(to.x, to.z, 60f);
            Make(go, p.id, at, to, p.apexAbove, p.safe, p.hidden); Built++;
        }
        PelvitiaPlugin.Log("TRAVERSAL pads=" + Built + " floors(centre/ring median, lower of 8)=" + floorLog);
        // Loot resting on a sloped surface gets a flat base: a centre probe plus four corner
        // probes, the highest surface wins, clamped to 0.6 m above the centre hit. Loot on
        // flat ground gets no base.
        int slopedLoot = 0;
        foreach (var L in Locations.Kind("loot"))
        {
            var o = new Vector3(L.x, L.y + 6f, L.z);
            // A normal.y above 0.9 means a slope under about 25.8 degrees, which counts as flat
            // and gets no base; a missed centre probe also skips the spot. The ray starts 6 m
            // above the loot and reaches 30 m down.
            if (!Physics.Raycast(o, Vector3.down, out var ch, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || ch.normal.y > 0.9f) continue;
            float surf = ch.point.y, cap = ch.point.y + 0.6f;
            // Worked case: a centre hit of 10.0 and corner hits of 10.3, 10.9 and 9.8 give surf
            // 10.3, then 10.6 (the cap), then 10.6. A missed corner changes nothing.
            foreach (var c in new[] { new Vector3(1.2f, 0, 1.2f), new Vector3(-1.2f, 0, 1.2f), new Vector3(1.2f, 0, -1.2f), new Vector3(-1.2f, 0, -1.2f) })
                if (Physics.Raycast(o + c, Vector3.down, out var h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    surf = Mathf.Min(cap, Mathf.Max(surf, h.point.y));
            var ped = GameObject.CreatePrimitive(PrimitiveType.Cube); ped.name = "LootBase_" + L.id;
            ped.layer = LayerIndex.world.intVal; ped.transform.SetParent(go, false);
            // The 0.7 m cube is centred 0.15 m below surf, so its top sits 0.2 m above the chosen
            // surface and its bottom 0.5 m below it. At 3 m wide it covers the ±1.2 m probe
            // square.
            ped.transform.position = new Vector3(L.x, surf - 0.35f + 0.2f, L.z);
            ped.transform.localScale = new Vector3(3.0f, 0.7f, 3.0f);
            ped.GetComponent<MeshRenderer>().sharedMaterial = plinthMat;
            slopedLoot++;
        }
        if (slopedLoot > 0) PelvitiaPlugin.Log("TRAVERSAL flat bases under sloped rooftop rewards=" + slopedLoot);
    }
    // Probes eight points on a 4.4 m ring around the pad. When at least six of them find a
    // floor 0.25-1.5 m below the pad, the pad is seated on the median ring height;
    // otherwise it stays where it is.
    static Vector3 SeatOnFloor(string id, Vector3 at)
    {
        var ys = new List<float>();
        int flat = 0;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            // Angles step by 45 degrees. Each ray starts 2.5 m above the pad and is 6 m long, so
            // it sees surfaces down to 3.5 m below the pad.
            if (!Physics.Raycast(new Vector3(at.x + Mathf.Cos(a) * 4.4f, at.y + 2.5f, at.z + Mathf.Sin(a) * 4.4f), Vector3.down, out var h, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            if (h.point.y > at.y + 0.1f) continue; // ceiling / beam overhead, not a floor
            ys.Add(h.point.y);
            // With at least six of at most eight hits inside this band, at most two lie outside it
            // on either side, so the sorted middle value also falls in the band. A seated pad
            // therefore drops by 0.25 to 1.5 m.
            if (at.y - h.point.y > 0.25f && at.y - h.point.y < 1.5f) flat++;
        }
        ys.Sort();
        // ys[Count/2] is the upper median when the count is even. With no hits it is NaN, which
        // only reaches the log because the six-probe check below returns first.
        float ring = ys.Count > 0 ? ys[ys.Count / 2] : float.NaN;
        // Each entry reads id:padY/ringMedian(inBandCount) and is appended in pad order for
        // Build's summary log.
        floorLog += " " + id + ":" + at.y.ToString("F2") + "/" + ring.ToString("F2") + "(" + flat + ")";
        if (flat < 6 || ys.Count < 6) return at;
        // The centre collider name is used only in the log line.
        string centre = Physics.Raycast(new Vector3(at.x, at.y + 3f, at.z), Vector3.down, out var ch, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? ch.collider.name : "?";
        PelvitiaPlugin.Log("TRAVERSAL pad " + id + " seated on the floor around it: y " + at.y.ToString("F2") + " -> " + ring.ToString("F2") + " (centre surface " + centre + ")");
        at.y = ring; return at;
    }
    public static readonly Dictionary<string, KeyValuePair<Vector3, Vector3>> PadRegistry = new Dictionary<string, KeyValuePair<Vector3, Vector3>>();
    static Material hiddenStoneMat, hiddenRingMat;
    public static void Make(Transform parent, string id, Vector3 at, Vector3 target, float apexAbove, bool safe = false, bool hidden = false)
    {
        // Each pad gets its own parent at the seated start, so the children below use local
        // offsets from it.
        var go = new GameObject(id + "_reconstructed"); go.transform.SetParent(parent, false); go.transform.position = at;
        // Hidden variant: a dark stone plinth and a dim ring.
        if (hidden && !hiddenStoneMat)
        {
            // Made once, on the first hidden pad, and shared by later hidden pads.
            hiddenStoneMat = Recon.Mat("pad_stone_hidden", Recon.Tex("sa00zflo009_0.png"), new Color(0.50f, 0.46f, 0.38f));
            // ringTex is set only by MakeRingMat. The ringMat texture is the fallback, and with
            // neither set the material gets no texture.
            hiddenRingMat = Recon.Mat("pad_ring_hidden", ringTex ? ringTex : (ringMat ? ringMat.mainTexture as Texture2D : null), new Color(0.22f, 0.24f, 0.18f), true);
        }
        var plinth = GameObject.CreatePrimitive(PrimitiveType.Cylinder); plinth.name = "Plinth"; plinth.layer = LayerIndex.world.intVal; plinth.transform.SetParent(go.transform, false);
        // Hidden plinths are flatter and sit nearly flush with the ground.
        plinth.transform.localPosition = new Vector3(0, hidden ? -0.07f : 0.15f, 0); plinth.transform.localScale = hidden ? new Vector3(5.6f, 0.15f, 5.6f) : new Vector3(6.4f, 0.3f, 6.4f);
        plinth.GetComponent<MeshRenderer>().sharedMaterial = hidden ? hiddenStoneMat : plinthMat;
        UnityEngine.Object.Destroy(plinth.GetComponent<Collider>());
        // This box replaces the cylinder's default collider. A 0.72 square has a half-diagonal of
        // about 0.51, close to the 0.5 radius, so its corners reach the rim: about 4.6 m square on
        // a normal plinth.
        var pc = plinth.AddComponent<BoxCollider>(); pc.size = new Vector3(0.72f, 1, 0.72f);

        // Ring quad lying on top of the plinth.
        var ring = GameObject.CreatePrimitive(PrimitiveType.Quad); ring.name = "LeafRing";
        UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
        ring.transform.SetParent(go.transform, false);
        // The ring sits 0.02 m above the normal plinth top (0.45) and 0.005 m above the hidden one
        // (0.08), so it does not z-fight with the plinth.
        ring.transform.localPosition = new Vector3(0, hidden ? 0.085f : 0.47f, 0);
        // A quad lies in its XY plane facing -Z; a 90 degree turn about X lays it flat, facing up.
        ring.transform.localRotation = Quaternion.Euler(90, 0, 0);
        ring.transform.localScale = hidden ? new Vector3(4.6f, 4.6f, 1) : new Vector3(5.8f, 5.8f, 1);
        var rrend = ring.GetComponent<MeshRenderer>(); rrend.sharedMaterial = hidden ? hiddenRingMat : ringMat; rrend.shadowCastingMode = ShadowCastingMode.Off;

        // Convex MeshCollider trigger built from the cylinder mesh, 1 m above the pad.
        var tg = new GameObject("Trigger") { layer = 15 }; tg.transform.SetParent(go.transform, false);
        tg.transform.localPosition = new Vector3(0, 1f, 0);
        // Unity needs a trigger MeshCollider to be convex. The cylinder mesh is 1 unit wide and 2
        // tall, so the scale below makes a volume 6.2 m wide and 2.8 m tall, spanning -0.4 to 2.4
        // m around the pad origin.
        var mc = tg.AddComponent<MeshCollider>(); mc.sharedMesh = plinth.GetComponent<MeshFilter>().sharedMesh; mc.convex = true; mc.isTrigger = true;
        tg.transform.localScale = new Vector3(6.2f, 1.4f, 6.2f);
        var lp = tg.AddComponent<PelvitiaLaunchPad>(); lp.target = target; lp.safeLanding = true;
        float g = Mathf.Abs(Physics.gravity.y);
        // Apex height above the start: the climb to the higher end plus apexAbove. A lower target
        // gives just apexAbove.
        float arcH = Mathf.Max(target.y - at.y, 0f) + apexAbove;
        float tRise = Mathf.Sqrt(2f * g * arcH) / g;
        float dy = target.y - at.y;
        // tRise equals sqrt(2*arcH/g), and the fall covers arcH - dy, floored at 0.5 m. With g
        // 9.81, start 0, target 24.9 and apexAbove 5: arcH is 29.9, tRise is 2.47 s, the 5 m fall
        // takes 1.01 s, and the flight time is about 3.48 s.
        float tFall = Mathf.Sqrt(2f * Mathf.Max(0.5f, arcH - dy) / g);
        lp.flightTime = tRise + tFall;
        // Stores the seated start and the target. The indexer overwrites an existing id instead of
        // throwing.
        PadRegistry[id] = new KeyValuePair<Vector3, Vector3>(at, target);
    }
    static Material MakeRingMat()
    {
        // Procedural pad glyph: an outer rim, a three-turn spiral stroke and a bright core,
        // rendered as a pale-green emissive texture.
        int W = 256; var tex = new Texture2D(W, W, TextureFormat.RGBA32, true) { name = "pelvitia_pad_ring" };
        tex.wrapMode = TextureWrapMode.Clamp; ringTex = tex;
        var pix = new Color32[W * W];
        for (int y = 0; y < W; y++) for (int x = 0; x < W; x++)
        {
            // Pixel centres map onto -1..1 across the texture, so r is 0 at the middle and 1 at
            // the edge midpoints.
            float nx = (x + 0.5f) / W * 2f - 1f, ny = (y + 0.5f) / W * 2f - 1f;
            float r = Mathf.Sqrt(nx * nx + ny * ny), a = Mathf.Atan2(ny, nx);
            float rim = Mathf.Clamp01(1f - Mathf.Abs(r - 0.88f) / 0.06f); // mark edge
            // Spiral stroke: distance to r = 0.10 + 0.105 * t over three turns.
            float sd = 1f;
            // Atan2 gives a in -pi..pi, and negative t is skipped, so the stroke starts at angle 0
            // and runs to t of about 5pi. At a = 0 with k = 1, t is 2pi and the stroke radius is
            // 0.76.
            for (int k = 0; k < 3; k++) { float t = a + Mathf.PI * 2 * k; if (t < 0) continue;
                float d = Mathf.Abs(r - (0.10f + 0.105f * t)); sd = Mathf.Min(sd, d); }
            // The stroke fades to nothing 0.035 from its centre line and is cut at r 0.82, so it
            // stays inside the rim.
            float stroke = r < 0.82f ? Mathf.Clamp01(1f - sd / 0.035f) : 0f;
            float core = Mathf.Clamp01(1f - r / 0.08f);
            float v = Mathf.Max(rim, Mathf.Max(stroke, core));
            // v = 0 gives a transparent (40,0,90) pixel and v = 1 an opaque (180,255,210) one.
            // Alpha switches on at v 0.35 rather than blending.
            pix[y * W + x] = new Color32((byte)(40 + 140 * v), (byte)(255 * v), (byte)(90 + 120 * v), (byte)(v > 0.35f ? 255 : 0));
        }
        // Apply(true, true) rebuilds the mipmaps and drops the CPU copy, so the pixels cannot be
        // read or rewritten afterward.
        ringTex.SetPixels32(pix); ringTex.Apply(true, true);
        var m = Recon.Mat("pad_ring", ringTex, Color.black, true); // emission-only light
        m.SetTexture("_EmTex", ringTex); m.SetColor("_EmColor", new Color(0.25f, 0.90f, 0.45f)); m.SetFloat("_EmPower", 1.6f);
        return m;
    }
}
}
