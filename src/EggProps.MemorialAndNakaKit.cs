/*
 * Builds procedural props in code: a parchment scroll texture marked around a set of holes, a
 * granite memorial with an engraved face, box colliders and a leaf gust, and a quad-batching kit
 * for the hall. The NQ family of helpers appends quads to one builder per material in mbByMat, and
 * NFlush turns each builder into a single mesh object and then empties the dictionary, so all quad
 * calls for a batch must come before its flush. BuildMemorial stores the leaf emitter in the
 * static memLeaves, which TickMemorial later plays once per session, keyed through the static
 * voiced set. Granite and leaf textures are built once and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace DorroRa
{
    public static partial class EggProps
    {
        // The scroll: parchment banded near both ends, marked around each hole.
        private static Texture2D TankTex(Hole[] holes, float R, float H, bool chidori, bool rasengan)
        {
            // Each texel's u becomes an angle th once around a circle and its v a distance arc
            // along the height H, so the texture wraps a cylinder of radius R exactly once; Repeat
            // wrap keeps the u=0/1 seam continuous.
            int w = 512, h = 256;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "egg_tanktex" };
            t.wrapMode = TextureWrapMode.Repeat;
            Color[] px = new Color[w * h];
            Color paper = new Color(0.8f, 0.77f, 0.6f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    float th = u * Mathf.PI * 2f;
                    float arc = v * H;
                    // Base parchment: the paper colour scaled by 0.93–1.0 from fine Perlin grain,
                    // then darkened by up to 12% in cubed noise streaks that are strongest at v=0
                    // and vanish at v=1.
                    Color col = paper * (0.93f + 0.07f * Mathf.PerlinNoise(u * 40f, v * 3f)) *
                        (1f - 0.12f * Mathf.Pow(Mathf.PerlinNoise(u * 60f, 0.3f), 3f) * (1f - v));
                    // Two dark bands 0.1 wide in arc units: for H=3 they cover arc 0.30–0.40 and
                    // 2.65–2.75, and texels inside drop to 62% brightness.
                    if (Mathf.Abs(arc - 0.35f) < 0.05f || Mathf.Abs(arc - (H - 0.3f)) < 0.05f)
                        col *= 0.62f;
                    // Holes are applied one after another to the same colour, so where their marks
                    // overlap the darkenings and lerps stack.
                    foreach (Hole ho in holes)
                    {
                        // dx and dy place the texel relative to the hole centre in the same units
                        // as arc; r and p are its polar distance and angle, and bA from Boundary
                        // is the edge distance at that angle, so r - bA measures how far outside
                        // the edge the texel lies.
                        float dx = R * Wrap(th - ho.theta), dy = arc - ho.y;
                        float r = Mathf.Sqrt(dx * dx + dy * dy), p = Mathf.Atan2(dy, dx);
                        float bA = Boundary(ho, p);
                        if (chidori)
                        {
                            // charring: a dark bruised ring around the edge with streaks along the flight track
                            float ch = Mathf.Clamp01(1f - (r - bA) / 0.14f);
                            // At the edge ch is 1 and the lerp weight is 0.85; at 0.07 past the
                            // edge ch is 0.5 and the weight 0.2125; from 0.14 out there is none.
                            // Texels inside the edge clamp to full charring.
                            col = Color.Lerp(col, new Color(0.13f, 0.12f, 0.15f), ch * ch * 0.85f);
                            // st nears zero along nine wavy radial spokes; spokes within 0.28 of
                            // the edge are tinted, most strongly at the edge and fading linearly
                            // to nothing at 0.28.
                            float st = Mathf.Abs(Mathf.Sin(p * 9f + Mathf.Sin(r * 14f) * 1.3f));
                            if (r < bA + 0.28f && st < 0.045f)
                                col = Color.Lerp(col, new Color(0.2f, 0.2f, 0.26f), 0.6f * (1f - (r - bA) / 0.28f));
                            if (dy < 0f && Mathf.Abs(dx) < 0.05f + 0.015f * Mathf.Sin(dy * 9f)) // torn path below the hole
                                col *= 0.8f;
                        }
                        else if (!ho.outward)
                        {
                            // swirls being pulled into the sphere
                            float sw = Mathf.Abs(Mathf.Sin(p * 2f - r * 18f));
                            // Inward holes get two spiral arms, where |sin(2p - 18r)| < 0.25, in a
                            // ring 0.55 wide outside the edge; arm texels darken to 78% at the
                            // edge, easing to 98% at the ring's outer limit.
                            if (r > bA && r < bA + 0.55f && sw < 0.25f)
                                col *= 0.78f + 0.2f * (r - bA) / 0.55f;
                        }
                        else
                        {
                            // scorch ring + crumbling edge around the burst
                            float sc = Mathf.Clamp01(1f - (r - bA) / 0.18f);
                            // Outward holes lerp toward grey with weight 0.8 at the edge, fading
                            // to zero 0.18 out.
                            col = Color.Lerp(col, new Color(0.55f, 0.56f, 0.58f), sc * 0.8f);
                            float crumb = Mathf.Clamp01(1f - (r - bA) / 0.7f);
                            // A wider crumble zone, 0.7 out, darkens by up to 25% at the edge, its
                            // strength varied between half and full by Perlin noise over angle and
                            // radius.
                            col *= 1f - 0.25f * crumb * (0.5f + 0.5f * Mathf.PerlinNoise(p * 3f, r * 4f));
                        }
                    }
                    // Alpha is forced to 1 because the colour arithmetic above also scales alpha.
                    col.a = 1f;
                    px[y * w + x] = col;
                }
            t.SetPixels(px);
            // The texture was created with a mip chain, and Apply(true) rebuilds the mips from the
            // new pixels.
            t.Apply(true);
            return t;
        }

        // ============================================================
        // MEMORIAL. A granite stone with carved names, set on the ground at the event site.
        // Fallen leaves sweep across it in the wind once a player steps in.
        // ============================================================
        private static void BuildMemorial(Transform r, EggDef d)
        {
            // The event position flattened to y=0; gY below supplies the real ground height.
            Vector3 b = new Vector3(d.pos.x, 0f, d.pos.z);
            // The stone is placed by a downward ray from height 40, with 60 used as the ray
            // length. If nothing on the world layer is hit, the ground is taken as y = 0.
            float gY = Physics.Raycast(new Vector3(b.x, 40f, b.z), Vector3.down, out var gh, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? gh.point.y : 0f;
            for (int i = 0; i < d.seats.Count; i++) // seat ground can differ across barrier tiles; project to each head's own floor
            {
                // A seat whose ray misses keeps its old position. The list in d is changed in
                // place, so anything reading d.seats afterwards sees the projected points.
                if (Physics.Raycast(new Vector3(d.seats[i].x, 40f, d.seats[i].z), Vector3.down, out var sg, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    d.seats[i] = sg.point;
            }
            // The stone faces along -d.Forward: q * Vector3.forward equals -d.Forward, which is
            // why the engraving is offset 0.27 along it and then turned 180° about Y.
            Quaternion q = Quaternion.LookRotation(-d.Forward);
            Material st = Lit("memstone", GraniteTex(), Color.white);
            // Stone and base are sunk 0.12 and 0.18 below the ground so their bottoms do not show
            // a gap on uneven ground.
            Part(r, "hl_memstone", StoneMesh(1.15f, 2.1f, 0.42f, 13), st, new Vector3(b.x, gY - 0.12f, b.z), q, true);
            Part(r, "membase", StoneMesh(1.6f, 0.32f, 0.9f, 29), st, new Vector3(b.x, gY - 0.18f, b.z), q, true);
            // carved name-tablets down the face: pale bundles of signs (the dead by name)
            Part(r, "engraving", QuadMesh(0.78f, 1.3f), Unlit("memnames", NamesTex(), new Color(0.58f, 0.58f, 0.56f, 0.85f), 2460), new Vector3(b.x, gY + 1.0f, b.z) + q * Vector3.forward * 0.27f,
                q * Quaternion.Euler(0, 180, 0), false);
            // The collider boxes are set slightly smaller than the stone and base meshes and use
            // the same yaw as q.
            Col(r, "memcol", new Vector3(b.x, gY + 0.9f, b.z), new Vector3(1.0f, 1.9f, 0.45f), q.eulerAngles.y);
            Col(r, "membasecol", new Vector3(b.x, gY + 0.05f, b.z), new Vector3(1.55f, 0.3f, 0.85f), q.eulerAngles.y);
            // ---- the leaf storm
            memLeaves = new GameObject("leaves"); memLeaves.transform.SetParent(r, false);
            // memLeaves is the static emitter that TickMemorial looks up later; calling
            // BuildMemorial again replaces it. The emitter starts 4 units along -d.Right so the
            // wind blows the leaves toward and past the stone.
            memLeaves.transform.position = new Vector3(b.x, gY + 1.2f, b.z) - d.Right * 4f; // upwind of the stone: the leaves sweep across it downwind
            var ps = memLeaves.AddComponent<ParticleSystem>();
            var m1 = ps.main;
            // Each pulse emits at 14 per second for 2.2 s, about 31 leaves, under the cap of 50;
            // the colour of each leaf comes from startColor because LeafTex is white.
            m1.startLifetime = 2.4f; m1.startSpeed = 0f; m1.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f); m1.maxParticles = 50;
            m1.simulationSpace = ParticleSystemSimulationSpace.World; m1.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            m1.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.62f, 0.2f), new Color(0.8f, 0.68f, 0.25f));
            m1.loop = false; m1.duration = 2.2f; // fired in pulses at runtime
            var em = ps.emission; em.rateOverTime = 14f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(0.5f, 2.2f, 5f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            // Leaves move about 4.2 units per second downwind with small jitter and slight lift;
            // over a 2.4 s life they travel about 10 units, so starting 4 units upwind they cross
            // the stone about a second in.
            Vector3 wv = d.Right * 4.2f; // constant downwind velocity
            vel.x = new ParticleSystem.MinMaxCurve(wv.x - 0.4f, wv.x + 0.4f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.3f, 0.6f);
            vel.z = new ParticleSystem.MinMaxCurve(wv.z - 0.6f, wv.z + 0.6f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient gg = new Gradient();
            // Alpha fades in over the first 15% of a leaf's life and out over the last 20%, so
            // leaves neither pop in nor vanish abruptly.
            gg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = gg;
            var rend = memLeaves.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = Unlit("leaf", LeafTex(), Color.white, 3050);
            rend.shadowCastingMode = ShadowCastingMode.Off;
            // The system is stopped and cleared at build time so nothing shows until TickMemorial
            // calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Indexing d.seats[0] here requires at least one seat; with an empty list this line
            // throws.
            EggNet.Log("MEMORIAL stone at " + new Vector3(b.x, gY, b.z).ToString("F2") + " seat " + d.seats[0].ToString("F2"));
        }

        // A stone slab made of five gridded sheets; every cell gets its own four vertices.
        private static Mesh StoneMesh(float w, float h, float dpt, int seed)
        {
            // A fixed seed per call keeps each slab's shape identical across builds.
            var rnd = new System.Random(seed);
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
            // Sheet appends a su×sv grid to the shared lists: first the (su+1)(sv+1) grid points,
            // then for each cell four fresh copies of its corners, so cells share no vertices.
            void Sheet(System.Func<float, float, Vector3> pt, int su, int sv)
            {
                int h0 = v.Count;
                for (int i = 0; i <= su; i++)
                    for (int j = 0; j <= sv; j++)
                    {
                        v.Add(pt(i / (float)su, j / (float)sv));
                        uv.Add(new Vector2(i / (float)su, j / (float)sv));
                    }
                int R = sv + 1;
                for (int i = 0; i < su; i++)
                    for (int j = 0; j < sv; j++)
                    {
                        int a = v.Count;
                        // The copies are read back from the grid block through h0 + i*R + j, with
                        // R = sv+1 points per column.
                        v.Add(v[h0 + i * R + j]); v.Add(v[h0 + (i + 1) * R + j]); v.Add(v[h0 + (i + 1) * R + j + 1]); v.Add(v[h0 + i * R + j + 1]);
                        uv.Add(new Vector2(i / (float)su, j / (float)sv)); uv.Add(new Vector2((i + 1) / (float)su, j / (float)sv));
                        uv.Add(new Vector2((i + 1) / (float)su, (j + 1) / (float)sv)); uv.Add(new Vector2(i / (float)su, (j + 1) / (float)sv));
                        // Each cell is two triangles, (a, a+3, a+2) and (a, a+2, a+1), the same
                        // winding NQ uses.
                        t.Add(a); t.Add(a + 3); t.Add(a + 2); t.Add(a); t.Add(a + 2); t.Add(a + 1);
                    }
            }
            // A 6×8 sheet adds 63 grid points plus 48 cells × 4 = 192 cell vertices and 96
            // triangles.
            Sheet((i, j) => new Vector3((i - 0.5f) * w, (j - 0.5f) * h + 0.06f * seed * 3 % 0.95f, (j - 0.5f) * dpt), 6, 8); // skin first
            Sheet((i, j) => new Vector3((i - 0.5f) * w + (i == 0 ? -1f : i == 1 ? 1f : 0f) * w * 0.06f, (j - 0.5f) * h + 0.11f,
                (j - 0.5f) * dpt + 0.09f + 0.008f * seed * 3 % 0.95f), 6, 8);                                  // cap slab, leaning face
            Sheet((i, j) => new Vector3((i - 0.5f) * w * 0.5f + 0.02f * seed * 3 % 0.95f, (j - 0.5f) * h + 0.205f,
                (j - 0.5f) * dpt * 0.5f + (i == 1 ? 0.015f : 0f) + 0.008f * seed * 3 % 0.95f), 3, 8);          // cap keel
            Sheet((i, j) => new Vector3((i - 0.5f) * w * 0.44f + 0.01f * seed * 3 % 0.95f, (j - 0.5f) * h + 0.235f,
                (j - 0.5f) * dpt * 0.44f + (i == 1 ? 0.005f : 0f) + 0.008f * seed * 3 % 0.95f), 3, 8);
            Sheet((i, j) => new Vector3((-0.5f + i * 0.9f) * w * 0.88f, (-0.5f + j) * h * 0.3f + 0.16f + 0.008f * seed * 3 % 0.95f,
                (-0.5f + (i > 3 ? 0.9f : 0.3f)) * dpt * 0.85f), 6, 3);                                       // crown step
            Mesh m = new Mesh { name = "egg_stone" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            // Because every cell has its own vertices, recalculated normals are per cell, which
            // gives a faceted, chiselled look.
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // The engraving: columns of carved signs, white on a clear background.
        private static Texture2D NamesTex()
        {
            // The texture stays transparent wherever no stroke is drawn, since Color32 defaults to
            // all zeros, so only the strokes show over the stone.
            int w = 128, h = 256;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "egg_names" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[w * h];
            System.Random rnd = new System.Random(41);
            for (int c = 0; c < 7; c++)
            {
                // Seven columns 16 pixels apart, at x = 10, 26, …, 106.
                int cx = 10 + c * 16;
                for (int y = h - 14; y > 14; y -= 10)
                {
                    // Each pass draws a group of 3–6 signs; each sign is 9–11 pixels tall and is
                    // followed by a 2-pixel gap, and after each group the outer loop drops a
                    // further 10 pixels.
                    int n = 3 + rnd.Next(4);
                    for (int s = 0; s < n && y > 14; s++)
                    {
                        int len = 9 + rnd.Next(3);
                        for (int j = 0; j < 3; j++)
                        {
                            bool vert = rnd.NextDouble() < 0.5;
                            int sx = cx + rnd.Next(6), sy = y - rnd.Next(len);
                            int L = 3 + rnd.Next(5);
                            for (int k = 0; k < L; k++)
                                for (int wth = 0; wth < 2; wth++)
                                {
                                    // A stroke is 2 pixels thick and 3–7 long, vertical or
                                    // horizontal at random, with its start shifted up to 5 pixels
                                    // right and up to len-1 down; pixels outside the texture are
                                    // skipped.
                                    int x = vert ? sx + k - 2 : sx + wth;
                                    int yy = vert ? sy + wth : sy - k + 2;
                                    if (x >= 0 && x < w && yy >= 0 && yy < h)
                                        px[yy * w + x] = new Color32(255, 255, 255, 255);
                                }
                        }
                        y -= len + 2;
                    }
                }
            }
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Built once; later calls return the cached graniteTex. The cache is set before the fill,
        /// but the fill completes within the same call.
        /// </summary>
        private static Texture2D GraniteTex()
        {
            if (graniteTex) return graniteTex;
            int w = 256; Texture2D t = new Texture2D(w, w, TextureFormat.RGBA32, true) { name = "egg_granite", wrapMode = TextureWrapMode.Repeat };
            graniteTex = t;
            Color[] px = new Color[w * w];
            System.Random rnd = new System.Random(77);
            for (int y = 0; y < w; y++)
                for (int x = 0; x < w; x++)
                {
                    // Brightness n ranges about 0.36–0.46 from two Perlin octaves; blue is
                    // weighted up and red down for a cool tint.
                    float n = 0.36f + 0.06f * Mathf.PerlinNoise(x * 0.04f, y * 0.04f) + 0.04f * Mathf.PerlinNoise(x * 0.2f, y * 0.2f);
                    px[y * w + x] = new Color(n * 0.96f, n * 0.98f, n * 1.04f); // granite: slightly cool cut stone
                }
            for (int i = 0; i < 2600; i++) // mineral flecks: a few pale, a few dark
            {
                int x = rnd.Next(w), y = rnd.Next(w);
                // Each of the 2600 picks is equally likely to brighten by 1.45× or darken to 0.6×;
                // a pixel picked twice compounds both.
                float l = rnd.NextDouble() < 0.5 ? 1.45f : 0.6f;
                px[y * w + x] *= l;
            }
            t.SetPixels(px);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Built once and cached in leafTex.
        /// </summary>
        private static Texture2D LeafTex()
        {
            if (leafTex) return leafTex;
            int w = 32; leafTex = new Texture2D(w, w, TextureFormat.RGBA32, true);
            Color32[] px = new Color32[w * w];
            for (int y = 0; y < w; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / w * 2f - 1f;
                    float d = u * u / 0.25f + v * v / 0.9f; // narrow leaf ellipse
                    // Alpha is either 0 or 255, a hard-edged cutout; the ellipse spans half the
                    // width and nearly the full height of the 32×32 image.
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(d < 1f ? 255 : 0));
                }
            leafTex.SetPixels32(px);
            leafTex.Apply(true);
            return leafTex;
        }

        // One leaf gust and wind sound per session, once the active event passes 0.9.
        private static void TickMemorial(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody bd, EggRig rg, float t, float w, bool active)
        {
            // voiced.Add returns false for a key already present, so each session serial fires at
            // most once; serial*31+13 wraps silently on uint overflow.
            if (active && t > 0.9f && voiced.Add(s.serial * 31u + 13u))
            {
                // If memLeaves was never built or has been destroyed, Unity's null check makes ps
                // null and only the sound plays; bd must not be null.
                ParticleSystem ps = memLeaves ? memLeaves.GetComponent<ParticleSystem>() : null;
                if (ps) ps.Play();
                uint id = Util.PlaySound("Play_env_desert_wind_gust", bd.gameObject);
                EggNet.Log("MEMORIAL gust id=" + id);
            }
        }

        /// <summary>
        /// Gets this material's batch builder from mbByMat, creating an empty one on first use.
        /// </summary>
        private static Recon.MB NB(Material m)
        {
            Recon.MB b;
            if (!mbByMat.TryGetValue(m, out b)) mbByMat[m] = b = new Recon.MB();
            return b;
        }

        /// <summary>
        /// Appends one quad to the material's batch, with UVs scaled so the texture repeats every
        /// tile units along its edges.
        /// </summary>
        private static void NQ(Material m, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, float tile)
        {
            // Swapping p0↔p1 and p3↔p2 mirrors the corner order so the first triangle (p0, p3, p2)
            // faces along normal; callers may list corners in either direction.
            if (Vector3.Dot(Vector3.Cross(p3 - p0, p2 - p0), normal) < 0)
            { Vector3 z = p0; p0 = p1; p1 = z; z = p3; p3 = p2; p2 = z; } // normalize to the authored normal
            Recon.MB b = NB(m);
            int o = b.v.Count;
            b.v.Add(p0); b.v.Add(p1); b.v.Add(p2); b.v.Add(p3);
            // For a 4×2 wall with tile 2, u=2 and vv=1: the texture repeats twice across and once
            // up.
            float u = Vector3.Distance(p0, p1) / tile, vv = Vector3.Distance(p0, p3) / tile;
            // The u offset depends on the corner's world position so neighbouring quads do not
            // start the texture at the same place.
            float off = (p0.x + p0.z) * 0.37f % 1f;
            b.uv.Add(new Vector2(off, 0f)); b.uv.Add(new Vector2(off + u, 0f));
            b.uv.Add(new Vector2(off + u, vv)); b.uv.Add(new Vector2(off, vv));
            b.t.Add(o); b.t.Add(o + 3); b.t.Add(o + 2); b.t.Add(o); b.t.Add(o + 2); b.t.Add(o + 1);
        }

        /// <summary>
        /// Same winding fix as NQ, but hands the rect to the builder's Quad instead of computing
        /// tiled UVs.
        /// </summary>
        private static void NQR(Material m, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector4 rect)
        {
            if (Vector3.Dot(Vector3.Cross(p3 - p0, p2 - p0), normal) < 0)
            { Vector3 z = p0; p0 = p1; p1 = z; z = p3; p3 = p2; p2 = z; } // normalize to the authored normal
            NB(m).Quad(p0, p1, p2, p3, rect, 1f, 1f);
        }

        /// <summary>
        /// Adds five faces of an oriented box, or six with bottom; P maps unit-cube corners through
        /// the half size, then q, then c.
        /// </summary>
        private static void NBoxQ(Material m, Vector3 c, Vector3 size, Quaternion q, float tile, bool bottom = false)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) { return c + q * new Vector3(x * h.x, y * h.y, z * h.z); }
            NQ(m, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), q * Vector3.back, tile);
            NQ(m, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), q * Vector3.forward, tile);
            NQ(m, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), q * Vector3.left, tile);
            NQ(m, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), q * Vector3.right, tile);
            NQ(m, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), q * Vector3.up, tile);
            // The bottom face is left out by default.
            if (bottom) NQ(m, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), q * Vector3.down, tile);
        }

        private static void NBox(Material m, Vector3 c, Vector3 size, float tile, bool bottom = false)
        {
            NBoxQ(m, c, size, Quaternion.identity, tile, bottom);
        }

        /// <summary>
        /// Converts min/max bounds to centre and size: x0=2, x1=6 gives centre 4, size 4.
        /// </summary>
        private static void NBoxMM(Material m, float x0, float x1, float y0, float y1, float z0, float z1, float tile, bool bottom = false)
        {
            NBox(m, new Vector3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2), new Vector3(x1 - x0, y1 - y0, z1 - z0), tile, bottom);
        }

        /// <summary>
        /// down flips the face to point downward.
        /// </summary>
        private static void NFloor(Material m, float x0, float x1, float z0, float z1, float y, float tile, bool down = false)
        {
            NQ(m, new Vector3(x0, y, z0), new Vector3(x1, y, z0), new Vector3(x1, y, z1), new Vector3(x0, y, z1), down ? Vector3.down : Vector3.up, tile);
        }

        /// <summary>
        /// faceSouth makes the wall face -Z, otherwise +Z; NWallX likewise faces -X when faceWest.
        /// </summary>
        private static void NWallZ(Material m, float x0, float x1, float y0, float y1, float z, bool faceSouth, float tile)
        {
            NQ(m, new Vector3(x0, y0, z), new Vector3(x1, y0, z), new Vector3(x1, y1, z), new Vector3(x0, y1, z), faceSouth ? Vector3.back : Vector3.forward, tile);
        }

        private static void NWallX(Material m, float z0, float z1, float y0, float y1, float x, bool faceWest, float tile)
        {
            NQ(m, new Vector3(x, y0, z0), new Vector3(x, y0, z1), new Vector3(x, y1, z1), new Vector3(x, y1, z0), faceWest ? Vector3.left : Vector3.right, tile);
        }

        /// <summary>
        /// Turns each non-empty batch into one world-layer GameObject with its own mesh and
        /// renderer; no collider is added here.
        /// </summary>
        private static void NFlush(Transform parent, string name, bool shadows)
        {
            foreach (KeyValuePair<Material, Recon.MB> kv in mbByMat)
            {
                if (kv.Value.v.Count == 0) continue;
                GameObject go = new GameObject(name + "_" + kv.Key.name) { layer = LayerIndex.world.intVal };
                go.transform.SetParent(parent, false);
                Mesh mesh = new Mesh { name = go.name };
                // Past 65000 vertices, 32-bit indices are used because 16-bit indices cannot
                // address more than 65535.
                if (kv.Value.v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(kv.Value.v);
                mesh.SetUVs(0, kv.Value.uv);
                mesh.SetTriangles(kv.Value.t, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = kv.Key;
                mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                // Adds each flushed mesh to StageBuilder's running triangle and draw counts.
                DorroRa.StageBuilder.Tris += kv.Value.t.Count / 3;
                DorroRa.StageBuilder.Draws++;
            }
            // Clearing drops every builder, so the next batch starts empty even for materials
            // reused.
            mbByMat.Clear();
        }

        /// <summary>
        /// position and rotation are set after SetParent, so center and rot are world values.
        /// </summary>
        private static GameObject ColQ(Transform parent, string name, Vector3 center, Vector3 size, Quaternion rot)
        {
            GameObject g = new GameObject(name) { layer = LayerIndex.world.intVal };
            g.transform.SetParent(parent, false);
            g.transform.position = center;
            g.transform.rotation = rot;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        /// <summary>
        /// Axis-aligned collider from min/max bounds, converted as in NBoxMM.
        /// </summary>
        private static GameObject ColMM(Transform parent, string name, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            return ColQ(parent, name, new Vector3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2), new Vector3(x1 - x0, y1 - y0, z1 - z0), Quaternion.identity);
        }

        // A walkable slab over [x0,x1]: from (z,y)=a to (z,y)=b along Z; below ? hangs under the line : sits on top of it.
        private static GameObject ColSlope(Transform parent, string name, float x0, float x1, Vector2 a, Vector2 b, float thick, bool below)
        {
            // a and b are (z, y) pairs. For a=(0,0) and b=(4,3) the box is 5 long, pitched about
            // 36.9° up toward b, and its centre is moved half of thick along the slab's own up or
            // down.
            Vector3 pa = new Vector3((x0 + x1) / 2, a.y, a.x), pb = new Vector3((x0 + x1) / 2, b.y, b.x);
            Vector3 d = pb - pa;
            Quaternion rot = Quaternion.LookRotation(d.normalized, Vector3.up);
            return ColQ(parent, name, (pa + pb) / 2 + rot * Vector3.up * (below ? -thick / 2 : thick / 2),
                new Vector3(x1 - x0, thick, d.magnitude), rot);
        }

        // a box with one face (top, or the back when !top) mapped to the full texture; the others use the plain rect
        private static Mesh FaceBox(Vector3 size, bool top, Vector4 plain)
        {
            // Builds a standalone box centred on the origin into its own builder rather than the
            // shared mbByMat batches.
            Recon.MB m = new Recon.MB();
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) { return new Vector3(x * h.x, y * h.y, z * h.z); }
            Vector4 full = new Vector4(0, 0, 1, 1);
            void F(Vector3 a, Vector3 bb, Vector3 c, Vector3 d, Vector3 n, Vector4 r)
            {
                // Same winding fix as NQ, so every face points along its given normal.
                if (Vector3.Dot(Vector3.Cross(d - a, c - a), n) < 0)
                { Vector3 z = a; a = bb; bb = z; z = d; d = c; c = z; }
                m.Quad(a, bb, c, d, r, 1f, 1f);
            }
            // The -Z face gets the full texture when top is false; otherwise the +Y face does, and
            // the rest use plain.
            F(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), Vector3.back, top ? plain : full);
            F(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), Vector3.forward, plain);
            F(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), Vector3.left, plain);
            F(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), Vector3.right, plain);
            F(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), Vector3.up, top ? full : plain);
            F(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), Vector3.down, plain);
            return Finish(m, "egg_facebox");
        }

        /// <summary>
        /// Clears the hall's lists and nulls its static references, then resets NakaEnv and
        /// EggItachi; objects the fields pointed to are only dropped here, not destroyed.
        /// </summary>
        private static void ResetNaka()
        {
            nakaFlames.Clear(); nakaGlows.Clear();
            NakaTabletLayers.Clear();
            NakaHallLight = null; NakaStairLight = null; NakaFill = null; NakaBrazierR = null; NakaBrazierL = null;
            NakaChamberRoot = null;
            NakaRoot = null; NakaTabletSlab = null;
            nDust = null; nCover = null;
            nGlow = null; nSeal = null; nHalfS = null; nHalfN = null; nMat7 = null;
            nakaFinal = false; nakaSfx = 0;
            NakaEnv.Reset();
            EggItachi.ResetStage();
        }

        // The hall's materials.
        private static void NakaMats()
        {
            // Reassigns every hall material field on each call; some come from Lit/Unlit with prop
            // textures, some from Recon.Mat, and several Lit materials use a null texture and rely
            // on colour alone.
            Texture2D wood = PropTex("naka_wood.png", false);
            mWoodF = Lit("naka_woodfloor", wood, new Color(0.80f, 0.68f, 0.54f));
            mWoodD = Lit("naka_wooddark", wood, new Color(0.34f, 0.25f, 0.20f));
            mWoodP = Lit("naka_woodpanel", wood, new Color(0.62f, 0.50f, 0.40f));
            mWoodR = Lit("naka_woodred", wood, new Color(0.66f, 0.20f, 0.14f));
            mPlasterN = Recon.Mat("plaster", Recon.Tex("sa00zflo013_0.png"), new Color(1f, 0.98f, 0.94f), false);
            mStoneN = Recon.Mat("stone", Recon.Tex("sa00zflo009_0.png"), new Color(0.85f, 0.84f, 0.82f), false);
            mTilesN = Recon.Mat("uchiha_tiles", Recon.Tex("sa00zobj103_0.png"), new Color(0.46f, 0.48f, 0.56f), false);
            mShutterN = Recon.Mat("shutter", Recon.Tex("sa00zobj101_0.png"), new Color(0.70f, 0.62f, 0.55f), false);
            mCrestN = Recon.Mat("crest", Districts.CrestTex, Color.white, true);
            mBannerN = Recon.Mat("banner", Districts.BannerTex, Color.white, false);
            mPavingN = Recon.Mat("paving", Recon.Tex("sa00zflo003_0.png"), new Color(0.70f, 0.78f, 0.86f), false);
            mTatami = Lit("naka_tatami", PropTex("naka_tatami.png", true), Color.white);
            mWallS = Lit("naka_stonewall", PropTex("naka_stone.png", false), new Color(0.56f, 0.55f, 0.57f));
            mFlag = Lit("naka_flag", PropTex("naka_flag.png", false), new Color(0.50f, 0.49f, 0.48f));
            mIron = Lit("naka_iron", null, new Color(0.11f, 0.11f, 0.12f));
            mBrass = Lit("naka_brass", null, new Color(0.86f, 0.70f, 0.34f));
            mCush = Lit("naka_cushion", null, new Color(0.25f, 0.17f, 0.32f));
            mRope = Lit("naka_rope", null, new Color(0.8f, 0.7f, 0.44f));
            mPaperLit = Lit("naka_paper", null, new Color(0.96f, 0.95f, 0.9f));
            mPaperGlow = Unlit("naka_paperglow", Texture2D.whiteTexture, new Color(1f, 0.86f, 0.6f), 2450);
            mBlack = Unlit("naka_black", Texture2D.whiteTexture, new Color(0.02f, 0.02f, 0.025f), 2450);
            mWater = Unlit("naka_water", Texture2D.whiteTexture, new Color(0.16f, 0.30f, 0.36f), 2450);
            mFlameN = Unlit("naka_flame", PropTex("naka_flame.png", true), Color.white, 3100);
            mEmber = Unlit("naka_ember", Texture2D.whiteTexture, new Color(1f, 0.42f, 0.10f), 2450);
        }
    }
}
