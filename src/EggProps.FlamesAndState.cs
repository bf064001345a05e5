/*
 * Animates the flames, glows and lights of the Naka area each tick and holds the shared state for
 * the egg props. Two QA hooks shift or clear the shared clock on the NAKA-EGG egg. The flame tick
 * reads EggItachi's Dim, Void and Gen levels to shrink flames and to fade or redden lights. The
 * nested Block class builds jittered, tapered box meshes by writing sheet grids into shared
 * vertex, UV and index lists.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorroRa
{
    public static partial class EggProps
    {
        /// <summary>QA: fast-forward the shared clock by age seconds.</summary>
        public static void QaNakaAge(float age)
        {
            var egg = EggNet.Egg("NAKA-EGG"); if (!egg) return;
            // Backdates both the frame clock and the fixed-step clock by age, so a reader of
            // either start time sees the clock as already age seconds old; with age 30 and
            // Time.time 100, SharedLocal becomes 70.
            egg.SharedOn = true; egg.SharedLocal = Time.time - age;
            egg.SharedT0 = Time.fixedTime - age;
            nakaFinal = false; nakaSfx = 9;
            egg.MarkDirty();
            EggNet.Log("QA naka age " + age);
        }

        /// <summary>QA: rewind the clock to zero.</summary>
        public static void QaNakaReset()
        {
            var egg = EggNet.Egg("NAKA-EGG"); if (!egg) return;
            // With the clock switched off, both start times go back to the -1 marker and the Done
            // collection is emptied.
            egg.SharedOn = false; egg.SharedT0 = -1f; egg.SharedLocal = -1f;
            egg.Done.Clear();
            egg.MarkDirty();
            EggNet.Log("QA naka reset");
        }

        static void TickNakaFlames()
        {
            if (nakaFlames.Count == 0) return;
            var cam = NakaEnv.MainCam();
            // Skips all animation when the camera is more than 70 units (4900 squared) from a
            // point on the hall center line at z 104; comparing squared distance avoids a square
            // root.
            if (!cam || (cam.transform.position - new Vector3(Naka.SX, 0f, 104f)).sqrMagnitude > 4900f) return;
            float now = Time.time, dim = EggItachi.Dim;
            // live eases from 1 down to 0 as Void rises from 0 to 1, and it scales the glows, the
            // chamber flames and the lights.
            float live = 1f - Mathf.SmoothStep(0f, 1f, EggItachi.Void);
            foreach (var glow in nakaGlows)
            {
                if (!glow) continue;
                // Turns each glow's forward axis away from the camera so the glow faces the
                // viewer.
                glow.rotation = Quaternion.LookRotation(glow.position - cam.transform.position);
                // Glow size is 1.5, down to 55% at full Dim, times live, times a noise flicker
                // between 0.92 and 1.08; at Void 1 the glow collapses to zero scale.
                glow.localScale = Vector3.one * 1.5f * Mathf.Lerp(1f, 0.55f, dim) * live
                    * (0.92f + 0.16f * Mathf.PerlinNoise(now * 5f, glow.position.x));
            }
            foreach (var flame in nakaFlames)
            {
                if (!flame.t) continue;
                float tall = Mathf.PerlinNoise(now * 3.1f + flame.seed, flame.seed * 2.3f);
                float wide = Mathf.PerlinNoise(now * 7.3f + flame.seed * 3f, 0.4f);
                // Only chamber flames react to Dim and Void, and k drops to 0.28 at full Dim; the
                // 0.001 floor keeps k above zero. With dim 0.5 and live 1, k is 0.64, so height
                // scales by 0.64 and width by Lerp(1, 0.7, 0.36) = 0.892.
                float k = flame.chamber ? Mathf.Lerp(1f, 0.28f, dim) * Mathf.Max(0.001f, live) : 1f;
                // Height and width flicker separately from two noise channels offset by each
                // flame's seed, around the stored base scale s.
                flame.t.localScale = new Vector3(
                    flame.s.x * (0.85f + 0.3f * wide) * Mathf.Lerp(1f, 0.7f, 1f - k),
                    flame.s.y * (0.78f + 0.44f * tall) * k,
                    flame.s.z * (0.85f + 0.3f * wide));
            }
            // The two braziers use different noise speeds and offsets so they don't pulse in step;
            // each factor ranges from 0.88 to 1.12.
            float flickL = 0.88f + 0.24f * Mathf.PerlinNoise(now * 4.3f, 0.7f);
            float flickR = 0.88f + 0.24f * Mathf.PerlinNoise(now * 4.9f, 5.1f);
            if (NakaBrazierL)
            {
                // At live 0 the lights dim to 45% rather than going dark.
                float fade = Mathf.Lerp(1f, 0.45f, 1f - live);
                NakaBrazierL.intensity = BrazierI * flickL * Mathf.Lerp(1f, 0.4f, dim) * fade;
                NakaBrazierR.intensity = BrazierI * flickR * Mathf.Lerp(1f, 0.4f, dim) * fade;
                NakaFill.intensity = FillI * Mathf.Lerp(1f, 0.35f, dim) * fade;
            }
            // The stair light has its own flicker and drops to 10% as Gen reaches 1.
            if (NakaStairLight)
                NakaStairLight.intensity = StairI * (0.9f + 0.2f * Mathf.PerlinNoise(now * 5.1f, 9.3f)) * Mathf.Lerp(1f, 0.1f, EggItachi.Gen);
            // Gen blends the brazier and fill colors from warm tones toward deep red.
            var warm = Color.Lerp(WarmC, new Color(1f, 0.07f, 0.05f), EggItachi.Gen);
            if (NakaBrazierL)
            {
                NakaBrazierL.color = warm;
                NakaBrazierR.color = warm;
                NakaFill.color = Color.Lerp(FillC, new Color(0.9f, 0.05f, 0.05f), EggItachi.Gen);
            }
        }

        static int lastTick = -1;
        static readonly Dictionary<string, Texture2D> texs = new Dictionary<string, Texture2D>();
        static readonly Vector4 WoodRect = new Vector4(0.01f, 0.27f, 0.48f, 0.73f);
        static readonly Dictionary<string, Transform> eggRoots = new Dictionary<string, Transform>();

        class Noren { public Transform t; public Mesh mesh; public Vector3[] baseV; public float x0, x1, ang, vel; }
        static readonly List<Noren> noren = new List<Noren>();

        class Bowl { public GameObject go; public Transform noodles; public ParticleSystem steam; public GameObject sticks; public int seat; public float fill = 1f; }
        static readonly Dictionary<int, Bowl> bowls = new Dictionary<int, Bowl>();

        /// <summary>
        /// Six fixed x positions along the noren row.
        /// </summary>
        static readonly float[] NorenX = { -38.04f, -37.03f, -35.79f, -34.51f, -33.27f, -32.08f };
        static readonly Dictionary<int, float> bowlLinger = new Dictionary<int, float>();
        static readonly HashSet<uint> voiced = new HashSet<uint>();
        class PStroke { public int kind; public float t0, dur; public bool easeOut;
            public Vector3[] L, R; public bool[] ok; public float[] arc; public int v0, n;
            public Vector3 center; public Color32 col; }
        static readonly List<PStroke> paintStrokes = new List<PStroke>();
        static float paintShown = -1f;
        static readonly Color32 cOrange = new Color32(240, 98, 6, 255), cRed = new Color32(205, 16, 18, 255),
            cBlue = new Color32(18, 64, 205, 255), cBlack = new Color32(12, 10, 14, 255),
            cPink = new Color32(222, 30, 92, 255);
        /// <summary>
        /// P maps unit coordinates into a square of side s at (x, y); for example, First.P(0.5, 1)
        /// = (-56.5, 135.5).
        /// </summary>
        struct Face { public float x, y, s; public Face(float x, float y, float s) { this.x = x; this.y = y; this.s = s; }
            public Vector2 P(float u, float v) { return new Vector2(x + u * s, y + v * s); } }
        static readonly Face First  = new Face(-62.25f, 124f, 11.5f);
        static readonly Face Second = new Face(-19.25f, 115f, 11.5f);
        static readonly Face Third  = new Face(15.80f, 143.5f, 12f);
        static readonly Face Fourth = new Face(49.50f, 99.5f, 11f);
        class HeadTris { public Vector3[] p; public Vector2[] u0, u1; public MeshRenderer mr; }

        static readonly List<Vector2> trail = new List<Vector2>();
        static readonly List<float> trailT = new List<float>();
        static readonly List<(Vector2 w, float t)> bounces = new List<(Vector2, float)>();
        static readonly Color32 cGreen = new Color32(16, 132, 42, 255), cWhite = new Color32(236, 234, 222, 255),
            cBrown = new Color32(150, 74, 30, 255);

        static float landT = -1f;
        struct TimeMark { public float t; }
        static readonly Dictionary<Material, Recon.MB> mbByMat = new Dictionary<Material, Recon.MB>();
        struct PixelBlock { public int n; public Color[] px; }

        static readonly List<Flame> nakaFlames = new List<Flame>();
        public static readonly List<Renderer> NakaTabletLayers = new List<Renderer>();
        static readonly List<Transform> nakaGlows = new List<Transform>();
        public static float BrazierI = 4.6f;
        public static float FillI = 1.7f;
        public static float StairI = 2.6f;
        static readonly Color WarmC = new Color(1f, 0.72f, 0.46f);
        static readonly Color FillC = new Color(1f, 0.8f, 0.6f);

        struct MeshBuf { public List<Vector3> v; public List<Vector2> uv, uvl; public Vector2 cuv, cuv1; }

        static void AddVert(Vector3 q, Vector2 at, ref MeshBuf a)
        {
            a.v.Add(q);
            // Keeps v, uv and uvl the same length. Each vertex gets its UVs from SampleHead when
            // that succeeds, otherwise the buffer's fallback cuv and cuv1.
            if (SampleHead(at, out _, out var u, out var ul, out _)) { a.uv.Add(u); a.uvl.Add(ul); }
            else { a.uv.Add(a.cuv); a.uvl.Add(a.cuv1); }
        }

        class Hole
        {
            public float theta, y, r, jag, bendW, bend, peel;
            public int petals, seed;
            public bool outward;
        }

        class Flame { public Transform t; public Vector3 s; public float seed; public bool chamber; }

        class Block
        {
            public float h;
            public int seed;
            public float w, dpt;
            public List<Vector3> v;
            public List<Vector2> uv;
            public List<int> t;

            internal Vector3 Point(float fx, float fy, float fz)
            {
                // Width narrows linearly to 82% at the top (fy 1).
                float taper = 1f - 0.18f * fy;
                // Only the top face gets a crown, which peaks at fx 0.35 with 0.28·h; at fx 0 it
                // adds about 0.17·h and at fx 1 about 0.08·h.
                float crown = fy >= 1f ? (1f - Mathf.Abs(fx - 0.35f) * 1.1f) * 0.28f * h : 0f;
                // Noise jitter shifts x by up to ±6% of w, and depth varies between 90% and 110%
                // of dpt.
                float jitter = (Mathf.PerlinNoise(fx * 3f + seed, fy * 3f) - 0.5f) * 0.12f;
                return new Vector3((fx - 0.5f) * w * taper + jitter * w,
                    fy * h + crown,
                    (fz - 0.5f) * dpt * (0.9f + 0.2f * Mathf.PerlinNoise(fx * 4f, fy * 4f + seed)));
            }

            internal void Sheet(Func<float, float, Vector3> f, int nu, int nv)
            {
                // Indices are offset by start so several sheets can append into the same lists.
                int start = v.Count;
                // Emits a grid of (nu+1) by (nv+1) vertices, with UVs squeezed into the 0–0.4 by
                // 0–0.6 region.
                for (int j = 0; j <= nv; j++)
                    for (int i = 0; i <= nu; i++)
                    {
                        float fu = (float)i / nu, fv = (float)j / nv;
                        v.Add(f(fu, fv));
                        uv.Add(new Vector2(fu * 0.4f, fv * 0.6f));
                    }
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        // Each cell makes two triangles with a row stride of nu+1; with nu 2 the
                        // first cell uses k, k+3, k+1 and k+1, k+3, k+4.
                        int k = start + j * (nu + 1) + i;
                        t.AddRange(new[] { k, k + nu + 1, k + 1, k + 1, k + nu + 1, k + nu + 2 });
                    }
            }

            internal Vector3 Front(float a, float b) => Point(a, b, 1f);
            /// <summary>
            /// Back runs a from 1 to 0, so the opposite face is swept mirrored. Left and Right fix
            /// x and sweep z in opposite directions, and Top fixes fy at 1, which also adds the
            /// crown.
            /// </summary>
            internal Vector3 Back(float a, float b) => Point(1f - a, b, 0f);
            internal Vector3 Left(float a, float b) => Point(0f, b, a);
            internal Vector3 Right(float a, float b) => Point(1f, b, 1f - a);
            internal Vector3 Top(float a, float b) => Point(a, 1f, 1f - b);
        }
    }
}
