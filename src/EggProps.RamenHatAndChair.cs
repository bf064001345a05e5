/*
 * Builds the props for several egg setups: a walled booth with colliders, five hanging cloth
 * strips, ramen bowls with chopsticks for each seat, a hat on a stand, a chair with a pipe table
 * and a ramp collider, and a scroll stand. It also animates these props every frame. The Build
 * methods create the meshes and GameObjects and store them in shared static fields (noren, bowls,
 * standHat, chairRoot, pipe, pipeSmoke), which the Tick methods later read. TickNoren bends each
 * strip with a spring pushed by nearby player bodies. TickRamen, TickChair and TickHat take a
 * session time t in seconds and move props between their resting places and a rig's hand or head.
 * Each Tick method returns early when its Build method has not created its prop.
 */
using System.Collections.Generic;
using System;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using static DorroRa.Recon;
using BepInEx.Logging;

namespace DorroRa
{
    public static partial class EggProps
    {
        private static void BuildIchiraku(Transform r, EggDef d)
        {
            // The two side walls are 7.02 apart in x, centred on x = -35.055, and the other four
            // boxes share that centre.
            Col(r, "ich_wallL", new Vector3(-38.565f, 8.265f, -186.345f), new Vector3(0.33f, 3.45f, 8.95f));
            Col(r, "ich_wallR", new Vector3(-31.545f, 8.265f, -186.345f), new Vector3(0.33f, 3.45f, 8.95f));
            Col(r, "ich_back", new Vector3(-35.055f, 8.265f, -182.06f), new Vector3(7.35f, 3.45f, 0.38f));
            Col(r, "ich_counter", new Vector3(-35.055f, 7.145f, -188.475f), new Vector3(6.69f, 1.21f, 0.95f));
            Col(r, "ich_kitchen", new Vector3(-35.055f, 8.265f, -185.125f), new Vector3(6.69f, 3.45f, 5.75f));
            Col(r, "ich_ceiling", new Vector3(-35.055f, 10.15f, -186.345f), new Vector3(7.35f, 0.30f, 8.95f));

            var norenTex = PropTex("noren.png", true);
            var norenMat = Unlit("noren", norenTex, new Color(0.97f, 0.97f, 0.97f), -1);
            // uL and uR are the outer edges of all five strips, so each strip's U values are a
            // slice of one texture stretched across the whole curtain.
            float uL = NorenX[0], uR = NorenX[5];
            for (int i = 0; i < 5; i++)
            {
                // Each strip is inset 0.012 on both sides to leave a gap between neighbours.
                // Vertices are made relative to mid, so the strip's object sits at mid and its top
                // edge is the hinge.
                float x0 = NorenX[i] + 0.012f, x1 = NorenX[i + 1] - 0.012f, mid = (x0 + x1) / 2;
                var vs = new List<Vector3>();
                var uv = new List<Vector2>();
                var tris = new List<int>();
                // Eight rows of two vertices run from y = 0 down to y = -1.67 in steps of about
                // 0.239, with V going from 1 at the top to 0 at the bottom. TickNoren keeps the y
                // = 0 row fixed.
                for (int row = 0; row <= 7; row++)
                {
                    float f = row / 7f, y = -f * 1.6700001f;
                    vs.Add(new Vector3(x0 - mid, y, 0)); vs.Add(new Vector3(x1 - mid, y, 0));
                    uv.Add(new Vector2((x0 - uL) / (uR - uL), 1f - f)); uv.Add(new Vector2((x1 - uL) / (uR - uL), 1f - f));
                }
                for (int row = 0; row < 7; row++)
                {
                    // Vertex pair k is joined to pair k+2 by two triangles, giving 7 bands, 14
                    // triangles and 42 indices per strip.
                    int k = row * 2;
                    tris.Add(k); tris.Add(k + 1); tris.Add(k + 2);
                    tris.Add(k + 1); tris.Add(k + 3); tris.Add(k + 2);
                }
                var mesh = new Mesh { name = "egg_noren" + i };
                mesh.SetVertices(vs);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(tris, 0);
                // MarkDynamic suits this mesh because TickNoren rewrites its vertices on every
                // frame the strip moves.
                mesh.RecalculateBounds(); mesh.MarkDynamic();
                // The middle strip (i == 2) takes the "hl_" name. baseV keeps the rest pose, which
                // TickNoren bends from and restores.
                var go = Part(r, i == 2 ? "hl_noren" : "noren" + i, mesh, norenMat, new Vector3(mid, NorenTop, NorenZ), Quaternion.identity, false);
                noren.Add(new Noren { t = go.transform, mesh = mesh, baseV = vs.ToArray(), x0 = x0, x1 = x1 });
            }

            var bowlTex = Recon.Tex("sa00wart00_0.png");
            var bowlMat = Lit("bowl", bowlTex, new Color(1f, 1f, 1f));
            var noodleMat = Lit("noodles", NoodleTex(), Color.white);
            var chopMat = Lit("sticks", null, new Color(0.78f, 0.62f, 0.40f));
            // The profile goes out from (0,0) to the rim at (0.170, 0.142), then back inward to
            // (0, 0.024), so the lathed shape has both an outer and an inner wall.
            var ramen = Lathe(new Vector2[] { new Vector2(0, 0), new Vector2(0.068f, 0), new Vector2(0.078f, 0.016f), new Vector2(0.142f, 0.084f), new Vector2(0.170f, 0.142f), new Vector2(0.160f, 0.142f), new Vector2(0.136f, 0.092f), new Vector2(0.068f, 0.027f), new Vector2(0, 0.024f) }, 28, 3.0f, new Vector4(0, 3 / 16f, 0.248f, 0.24609375f));
            var noodMesh = Disc(0.152f, 24);
            var stick = BoxMesh(new Vector3(0.008f, 0.008f, 0.23f), new Vector4(0, 0, 1, 1));
            // One bowl is made per entry in d.seats and keyed by seat index. The chopsticks are
            // parented to r rather than to the bowl because TickRamen places them in world space
            // at a hand. Both start inactive.
            for (int i = 0; i < d.seats.Count; i++)
            {
                var bw = new Bowl { seat = i };
                bw.go = new GameObject("bowl" + i);
                bw.go.transform.SetParent(r, false);
                Part(bw.go.transform, "bowl", ramen, bowlMat, Vector3.zero).transform.localPosition = Vector3.zero;
                bw.noodles = Part(bw.go.transform, "noodles", noodMesh, noodleMat, Vector3.zero, Quaternion.identity, false).transform;
                // 0.118 is the full-bowl height. TickRamen lowers the noodles toward 0.03 as fill
                // drops.
                bw.noodles.localPosition = new Vector3(0, 0.118f, 0);
                bw.steam = Steam(bw.go.transform, new Vector3(0, 0.1f, 0), 0.12f, new Color(1f, 1f, 1f, 0.35f), 9f);
                bw.sticks = new GameObject("chopsticks");
                bw.sticks.transform.SetParent(r, false);
                // The sticks sit 0.02 apart and are pushed 0.1 forward. TickRamen places the
                // group's origin midway between hand and fingertip.
                Part(bw.sticks.transform, "s1", stick, chopMat, Vector3.zero, Quaternion.identity, false).transform.localPosition = new Vector3(-0.010f, 0, 0.1f);
                Part(bw.sticks.transform, "s2", stick, chopMat, Vector3.zero, Quaternion.identity, false).transform.localPosition = new Vector3(0.010f, 0, 0.1f);
                bw.sticks.SetActive(false);
                bw.go.SetActive(false);
                bowls[i] = bw;
            }
        }
        /// <summary>
        /// Builds the texture once and caches it in noodleTex, so later calls return the same
        /// object. The fixed seed 7 makes the pattern identical on every run.
        /// </summary>
        private static Texture2D NoodleTex()
        {
            if (noodleTex) return noodleTex;
            const int n = 256;
            noodleTex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            var px = new Color[n * n];
            // Blob fills a disc of radius ry around (cx, cy), clipped to the texture. p gets the
            // offset divided by ry, so its values lie inside the unit disc, and it may return null
            // to leave a pixel unchanged. Pixels are stored row-major at y*n+x.
            void Blob(float cx, float cy, float ry, Func<float, float, Color?> p)
            {
                for (int y = (int)(cy - ry); y <= cy + ry; y++) for (int x = (int)(cx - ry); x <= cx + ry; x++)
                {
                    if (x < 0 || y < 0 || x >= n || y >= n) continue;
                    float dx = x - cx, dy = y - cy;
                    if (dx * dx + dy * dy > ry * ry) continue;
                    var c = p(dx / ry, dy / ry);
                    if (c.HasValue) px[y * n + x] = c.Value;
                }
            }
            var r = new System.Random(7);
            Color broth = new Color(0.72f, 0.48f, 0.24f);
            for (int i = 0; i < px.Length; i++) px[i] = broth;
            // noodles: thick gold wavy strands
            for (int s = 0; s < 70; s++)
            {
                // Each of the 70 strands starts at a random point within 90 pixels of the centre
                // (128, 128) and takes a random heading of up to about one full turn.
                double a = r.NextDouble() * 6.28, rad = r.NextDouble() * 90;
                float sx = n / 2 + (float)(Math.Cos(a) * rad), sy = n / 2 + (float)(Math.Sin(a) * rad);
                float ang = (float)(r.NextDouble() * 6.28);
                Color c = new Color(0.96f, 0.85f, 0.50f) * (0.85f + 0.15f * (float)r.NextDouble());
                for (int t = 0; t < 120; t++)
                {
                    // 120 samples run along a 110-pixel line centred on the start point, wiggled
                    // with amplitude 5. Adding s shifts the phase so that strands differ. Each
                    // sample stamps the 13 pixels with dx²+dy² ≤ 4, and later strands and toppings
                    // paint over earlier ones.
                    float u = t / 120f;
                    float x = sx + Mathf.Cos(ang) * (u - 0.5f) * 110f + Mathf.Sin(u * 18f + s) * 5f;
                    float y = sy + Mathf.Sin(ang) * (u - 0.5f) * 110f + Mathf.Cos(u * 15f + s) * 5f;
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
                    {
                        int X = (int)x + dx, Y = (int)y + dy;
                        if (X < 0 || Y < 0 || X >= n || Y >= n) continue;
                        if (dx * dx + dy * dy > 4) continue;
                        px[Y * n + X] = c;
                    }
                }
            }
            // narutomaki, menma, spring onion, nori
            Blob(170, 160, 30, (x, y) => new Color(0.55f, 0.32f, 0.20f) * (0.8f + 0.2f * Mathf.Abs(Mathf.Sin((x * x + y * y) * 9f))));
            // A pixel turns pink when the angle fraction plus 2.2 times the normalised distance,
            // wrapped into [0,1), is below 0.22 and the pixel lies within 0.85 of the radius. This
            // traces a spiral on an off-white disc.
            Blob(95, 175, 24, (x, y) => { float d = Mathf.Sqrt(x * x + y * y); return Mathf.Repeat(Mathf.Atan2(y, x) / 6.283f + d * 2.2f, 1f) < 0.22f && d < 0.85f ? new Color(0.92f, 0.40f, 0.55f) : new Color(0.97f, 0.95f, 0.92f); });
            // 24 radius-4 dots are scattered over the square x 120–160, y 80–120. Each has a
            // darker rim where the normalised squared radius exceeds 0.3, around a lighter centre.
            for (int i = 0; i < 24; i++)
            {
                float ox = 120 + (float)r.NextDouble() * 40, oy = 80 + (float)r.NextDouble() * 40;
                Blob(ox, oy, 4, (x, y) => x * x + y * y > 0.3f ? new Color(0.35f, 0.65f, 0.25f) : new Color(0.75f, 0.90f, 0.55f));
            }
            Blob(80, 95, 18, (x, y) => new Color(0.13f, 0.20f, 0.12f));
            noodleTex.SetPixels(px);
            // Apply(true) also rebuilds mipmaps, matching the mipmapped texture created above.
            noodleTex.Apply(true);
            return noodleTex;
        }
        /// <summary>
        /// Each frame, finds the strongest push on each strip from any player body, moves a damped
        /// spring toward it, and rebuilds the strip mesh by swinging its vertices about the top
        /// edge.
        /// </summary>
        private static void TickNoren()
        {
            if (noren.Count == 0) return;
            // reactive clacking: players passing through bump the front noren forward with decaying spring
            var bodies = new List<CharacterBody>();
            // Masters without a master or a body are skipped.
            foreach (var m in PlayerCharacterMasterController.instances) { var b = m && m.master ? m.master.GetBody() : null; if (b) bodies.Add(b); }
            foreach (var n in noren)
            {
                if (!n.t) continue;
                float target = 0;
                foreach (var b in bodies)
                {
                    var p = b.corePosition;
                    // A body counts only if its core is within 0.6 of the strip's x span and
                    // within 1.15 of the curtain plane in z.
                    if (p.x < n.x0 - 0.6f || p.x > n.x1 + 0.6f) continue;
                    float depth = p.z - NorenZ; // negative = outside, positive = inside
                    if (Mathf.Abs(depth) > 1.15f) continue;
                    // Estimates the body's top as foot y plus max(1.2, twice the core's height
                    // above the foot), and skips bodies whose top stays below 8.28. Example: foot
                    // 6.8, core 7.5 gives 6.8 + 1.4 = 8.2, so the body is skipped.
                    if (b.footPosition.y + Mathf.Max(1.2f, (p.y - b.footPosition.y) * 2f) < 8.28f) continue;
                    // The angle goes from 28° at distance 1.15 to 72° at the plane. Example: depth
                    // 0.575 gives closeness 0.5 and 50°, signed by side. The body with the largest
                    // angle wins.
                    float closeness = 1f - Mathf.Abs(depth) / 1.15f;
                    float dir = depth > 0 ? 1f : -1f;
                    float ang = Mathf.Lerp(28f, 72f, closeness) * dir;
                    if (Mathf.Abs(ang) > Mathf.Abs(target)) target = ang;
                }
                // The spring has stiffness 70 and damping 6. Velocity is updated first, and the
                // angle then uses the new velocity.
                n.vel += ((target - n.ang) * 70f - n.vel * 6f) * Time.deltaTime;
                n.ang += n.vel * Time.deltaTime;
                // Once the strip is almost still and nothing pushes it, the angle snaps to 0 and
                // baseV is written back once. Later frames skip the mesh work.
                if (Mathf.Abs(n.ang) < 0.05f && Mathf.Abs(n.vel) < 0.05f && target == 0) { if (n.ang != 0) { n.ang = 0; n.mesh.vertices = n.baseV; } continue; }
                var vs = new Vector3[n.baseV.Length];
                const float H = 1.6700001f;
                for (int i = 0; i < vs.Length; i++)
                {
                    var v = n.baseV[i];
                    // frac is 0 at the hinge and 1 at the bottom edge. Raising it to 0.85 bends
                    // the upper rows more than linear. Example: with ang 50°, the bottom vertex
                    // (rr 1.67) moves to y -1.07, z -1.28 in local space.
                    float frac = -v.y / H;
                    float a = n.ang * Mathf.Deg2Rad * Mathf.Pow(frac, 0.85f);
                    float rr = -v.y;
                    vs[i] = new Vector3(v.x, -Mathf.Cos(a) * rr, -Mathf.Sin(a) * rr);
                }
                n.mesh.vertices = vs;
                n.mesh.RecalculateBounds();
            }
        }
        /// <summary>
        /// t is the session time in seconds. Example at t = 4.3: eat = 0.5 and fill = 0.54, so the
        /// noodles sit at y 0.0775 with scale 0.793 and the steam rate is 5.78.
        /// </summary>
        private static void TickRamen(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            // one bowl per seat; every client renders all. Bowl is delivered 1.3s in, eaten over ~4s.
            if (!bowls.TryGetValue(s.seat, out Bowl bw) || !bw.go) return;
            float x = e.Def.seats[s.seat].x;
            const float serv = 7.752f;
            Vector3 from = new Vector3(x, serv, -187.82f), to = new Vector3(x, serv, -188.65f);
            // Whether the bowl is active doubles as the "served" flag. Hiding and the reset on the
            // next line each run only once per change.
            if (t < 1.25f) { if (bw.go.activeSelf) Hide(bw); return; }
            if (!bw.go.activeSelf) { bw.go.SetActive(true); bw.fill = 1f; bw.steam.Play(); bw.noodles.localScale = Vector3.one; EggNet.Log("BOWL served seat " + s.seat + " at " + to.ToString("F2")); }
            // The bowl slides 0.83 in z and turns 40° between t = 1.3 and 1.9, eased with
            // SmoothStep. Eating runs from t = 2.2 to 6.4 and leaves fill at 0.08.
            float arrive = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - 1.3f) / 0.6f));
            bw.go.transform.position = Vector3.Lerp(from, to, arrive);
            bw.go.transform.rotation = Quaternion.Euler(0, arrive * 40f, 0);
            float eat = Mathf.Clamp01((t - 2.2f) / 4.2f);
            bw.fill = 1f - eat * 0.92f;
            bw.noodles.localPosition = new Vector3(0, Mathf.Lerp(0.03f, 0.118f, bw.fill), 0);
            bw.noodles.localScale = Vector3.one * Mathf.Lerp(0.55f, 1f, bw.fill);
            var em = bw.steam.emission; em.rateOverTime = Mathf.Lerp(2f, 9f, bw.fill);
            // active diners hold chopsticks; spectators see an empty bowl
            bool holding = active && rig != null && rig.Kind == 0 && rig.handR && t > 2.0f && t < 6.6f;
            if (bw.sticks.activeSelf != holding) bw.sticks.SetActive(holding);
            if (holding)
            {
                // Example: a rig height of 1.2 gives a scale of 0.667, clamped to 0.6–1.6.
                var hand = rig.handR; float scale = Mathf.Clamp(rig.height / 1.8f, 0.6f, 1.6f);
                // The tip is the hand's first child, or else a point 0.08 past the hand along the
                // forearm-to-hand direction.
                var tip = hand.childCount > 0 ? hand.GetChild(0).position : hand.position + (hand.position - rig.foreR.position).normalized * 0.08f;
                if (EggCompat.IsRelaxHands(b))
                {
                    // Relax moves the fingers off-pose — aim the sticks at the finger centroid instead
                    var c = Vector3.zero; int n = 0;
                    for (int i = 0; i < hand.childCount; i++)
                    {
                        var f = hand.GetChild(i); var fn = f.name.ToLowerInvariant();
                        // Averages the first joint of each child whose lowercase name contains
                        // "finger", does not end in "finger0" and has a child. The tip is then
                        // pushed 1.6 times that distance from the hand.
                        if (fn.Contains("finger") && !fn.EndsWith("finger0") && f.childCount > 0) { c += f.GetChild(0).position; n++; }
                    }
                    if (n > 0) tip = hand.position + (c / n - hand.position) * 1.6f;
                }
                var dir = bw.noodles.position - hand.position;
                // The sticks point halfway between the hand-to-tip and hand-to-noodles directions,
                // centred midway between hand and tip.
                var aim = Vector3.Slerp((tip - hand.position).normalized, dir.normalized, 0.5f);
                bw.sticks.transform.position = Vector3.Lerp(hand.position, tip, 0.5f);
                bw.sticks.transform.rotation = Quaternion.LookRotation(aim, Vector3.up);
                bw.sticks.transform.localScale = Vector3.one * scale;
            }
        }
        /// <summary>
        /// Clears live steam particles at once. sticks is null-checked here but steam is not.
        /// </summary>
        private static void Hide(Bowl bw)
        {
            bw.go.SetActive(false);
            if (bw.sticks) bw.sticks.SetActive(false);
            bw.steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// The stand is placed at d.pos in x and z at the first seat's height. The 0.86 tall
        /// cylinder carries its top disc at 0.861, so Cyl grows upward from its base. The hat
        /// starts at scale 0.46, which TickHat also uses as its starting size.
        /// </summary>
        private static void BuildHatStand(Transform r, EggDef d)
        {
            float top = d.seats[0].y;
            var p = new Vector3(d.pos.x, top, d.pos.z);
            var mat = Lit("lacquer", Wood, new Color(0.42f, 0.20f, 0.14f));
            var stand = Cyl(0.19f, 0.86f, 16);
            Part(r, "stand", stand, mat, p);
            Part(r, "standtop", Disc(0.26f, 20), mat, p + Vector3.up * 0.861f);
            standHat = Part(r, "hl_hat", EggHat.Mesh, EggHat.Mat, p + Vector3.up * 0.87f, Quaternion.Euler(0, d.yaw + 180f, 0));
            standHat.transform.localScale = Vector3.one * 0.46f;
        }
        private static void BuildChair(Transform r, EggDef d)
        {
            // Every piece is rotated by d.yaw and placed from the seat point c using the right,
            // fwd and up axes.
            var c = d.seats[0]; var rot = Quaternion.Euler(0, d.yaw, 0);
            var fwd = d.Forward; var right = d.Right; var up = Vector3.up;
            var mat = Lit("lacquer", Wood, new Color(0.42f, 0.20f, 0.14f));
            var cush = Lit("cushion", null, new Color(0.62f, 0.12f, 0.10f));
            var sym = Unlit("emblem", PropTex("emblem_hi.png", true), Color.white, 2460);
            chairRoot = new GameObject("chair"); chairRoot.transform.SetParent(r, false);
            var wr = WoodRect;
            void BoxL(string n, Vector3 pos, Vector3 size, Material m, Vector4 rect) { Part(chairRoot.transform, n, BoxMesh(size, rect), m, pos, rot); }
            const float w = 0.78f, dep = 0.70f, legH = 0.46f;
            BoxL("hl_seat", c + up * (legH - 0.04f), new Vector3(w, 0.08f, dep), mat, wr);
            BoxL("cushion", c + up * (legH + 0.025f), new Vector3(w - 0.1f, 0.05f, dep - 0.1f), cush, wr);
            // Each leg is inset 0.05 from a corner: ±0.34 sideways and ±0.30 front to back, 0.38
            // tall and centred 0.19 up.
            foreach (var s in new (float, float)[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                BoxL("leg", c + right * (s.Item1 * (w / 2 - 0.05f)) + fwd * (s.Item2 * (dep / 2 - 0.05f)) + up * (legH - 0.08f) / 2, new Vector3(0.07f, legH - 0.08f, 0.07f), mat, wr);
            // tall back carrying the hat emblem
            var back = c - fwd * (dep / 2 - 0.04f) + up * (legH + 0.72f);
            // The back's centre is 1.18 up and it is 1.44 tall, so it spans from 0.46, the leg
            // height, to 1.90. The cap sits at 1.93.
            BoxL("back", back, new Vector3(w, 1.44f, 0.07f), mat, wr);
            BoxL("backcap", back + up * 0.75f, new Vector3(w + 0.16f, 0.07f, 0.12f), mat, wr);
            foreach (var s in new float[] { -1, 1 }) { BoxL("arm", c + right * (s * w / 2) + up * (legH + 0.24f), new Vector3(0.07f, 0.06f, dep), mat, wr); BoxL("armpost", c + right * (s * w / 2) + fwd * (dep / 2 - 0.05f) + up * (legH + 0.12f), new Vector3(0.06f, 0.24f, 0.06f), mat, wr); }
            // the hat emblem on both faces of the back
            Part(chairRoot.transform, "emblem", QuadMesh(0.34f, 0.34f), sym, back + fwd * 0.04f + up * 0.50f, Quaternion.LookRotation(-fwd), false);
            Part(chairRoot.transform, "emblemback", QuadMesh(0.34f, 0.34f), sym, back - fwd * 0.04f + up * 0.50f, Quaternion.LookRotation(fwd), false);
            // walkable ramp collider between two fixed world points
            var ramp = new GameObject("hat_ramp") {
                layer = LayerIndex.world.intVal
            };
            ramp.transform.SetParent(r, false);
            {
                // The ramp's ends are fixed world points that do not depend on d.
                var lo = new Vector3(-313.6f, 18.62f, -38f);
                var hi = new Vector3(-333.2f, 23.12f, -38f);
                var seg = hi - lo;
                var dir = seg.normalized;
                ramp.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                // The span is about 20.11 long (19.6 in x, 4.5 in y). Lowering the 0.2-thick box
                // by 0.10 along its own up puts its top surface on the line from lo to hi.
                ramp.transform.position = (lo + hi) * 0.5f - ramp.transform.rotation * Vector3.up * 0.10f;
                ramp.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.2f, seg.magnitude);
            }
            // kiseru pipe on a small table at his side
            var tab = c - right * 0.95f;
            Part(chairRoot.transform, "table", Cyl(0.2f, 0.5f, 14), mat, tab);
            Part(chairRoot.transform, "tabletop", Disc(0.24f, 16), mat, tab + up * 0.501f);
            // The pipe rests 0.52 up on the table top, turned relative to the chair's yaw. The
            // smoke emitter sits at local z 0.13, just past the pipe bowl at 0.12.
            pipe = BuildPipe(chairRoot.transform);
            pipe.transform.position = tab + up * 0.52f;
            pipe.transform.rotation = rot * Quaternion.Euler(0, 70f, 90f);
            pipeSmoke = Steam(pipe.transform, new Vector3(0, 0, 0.13f), 0.07f, new Color(0.85f, 0.85f, 0.85f, 0.4f), 5f);
        }
        // unlit upright quad, centre on the anchor
        private static Mesh QuadMesh(float w, float h)
        {
            var mb = new MB();
            mb.Quad(new Vector3(-w / 2, -h / 2, 0), new Vector3(w / 2, -h / 2, 0), new Vector3(w / 2, h / 2, 0), new Vector3(-w / 2, h / 2, 0), new Vector4(0, 0, 1, 1), 1, 1);
            return Finish(mb, "egg_quad");
        }
        /// <summary>
        /// Each Cyl is turned 90° about x so it grows along +z. The stem spans z -0.12 to 0.12, the
        /// mouthpiece -0.16 to -0.12, and the bowl sits at +0.12.
        /// </summary>
        private static GameObject BuildPipe(Transform parent)
        {
            var p = new GameObject("kiseru"); p.transform.SetParent(parent, false);
            var stem = Lit("pipestem", null, new Color(0.18f, 0.10f, 0.06f));
            var brass = Lit("brass", null, new Color(0.78f, 0.60f, 0.25f));
            var m = Part(p.transform, "stem", Cyl(0.007f, 0.24f, 8), stem, Vector3.zero, Quaternion.identity, false);
            m.transform.localPosition = new Vector3(0, 0, -0.12f); m.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var mo = Part(p.transform, "mouth", Cyl(0.008f, 0.04f, 8), brass, Vector3.zero, Quaternion.identity, false);
            mo.transform.localPosition = new Vector3(0, 0, -0.16f); mo.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var bowlB = Lathe(new Vector2[] { new Vector2(0.004f, 0), new Vector2(0.012f, 0.004f), new Vector2(0.016f, 0.022f), new Vector2(0.012f, 0.024f), new Vector2(0, 0.020f) }, 10, 1f, new Vector4(0, 0, 1, 1));
            var b = Part(p.transform, "bowl", bowlB, brass, Vector3.zero, Quaternion.identity, false);
            b.transform.localPosition = new Vector3(0, 0, 0.12f);
            return p;
        }
        // the pipe on its own little table at his side; lit and taken up when he calls out
        private static void TickChair(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            // Vector3.zero marks pipeHome as unset, so the home pose is taken from the pipe's pose
            // on the first tick.
            if (!pipe) return;
            if (pipeHome == Vector3.zero) { pipeHome = pipe.transform.position; pipeHomeRot = pipe.transform.rotation; }
            // The pipe is held only when the session is active, EggRig.IsHiruzen(b) is true, the
            // rig has Kind 0 with a right hand, and t > 1.
            bool holding = active && EggRig.IsHiruzen(b) && rig != null && rig.Kind == 0 && rig.handR && t > 1f;
            if (holding)
            {
                var hand = rig.handR;
                var tip = hand.childCount > 0 ? hand.GetChild(0).position : hand.position + (hand.position - rig.foreR.position).normalized * 0.1f;
                var along = (tip - hand.position).normalized;
                var toHead = ((rig.head ? rig.head.position : hand.position + Vector3.up * 0.3f) - hand.position).normalized;
                pipe.transform.position = Vector3.Lerp(hand.position, tip, 0.6f);
                // Points the pipe 40% of the way from "away from the head" toward the hand-to-tip
                // direction.
                pipe.transform.rotation = Quaternion.LookRotation(Vector3.Slerp(-toHead, along, 0.4f), Vector3.up);
                pipe.transform.localScale = Vector3.one * Mathf.Clamp(rig.height / 1.6f, 0.8f, 1.5f);
                if (!pipeSmoke.isPlaying) pipeSmoke.Play();
                // HashSet.Add returns true only the first time, so the line plays once per session
                // key serial*31+7. Give is called on every tick after t = 3 while the pipe is
                // held.
                if (t > 1.6f && voiced.Add(s.serial * 31u + 7u)) EggVoice.Play("HiruzenChair", b);
                if (t > 3f) PelvitiaPipe.Give(b);
            }
            else
            {
                pipe.transform.position = pipeHome;
                pipe.transform.rotation = pipeHomeRot;
                pipe.transform.localScale = Vector3.one;
                // StopEmitting lets existing smoke fade out instead of clearing it.
                if (pipeSmoke.isPlaying) pipeSmoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        // the hat leaves its stand and flies onto the wearer's head
        private static void TickHat(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            // The stand hat is hidden from t = 0.25 on. hatBackAt is pushed to 2.5 s past the
            // current time on every tick. flyHat is cloned once and then reused.
            if (!standHat) return;
            if (t < 0.25f) return;
            if (standHat.activeSelf) standHat.SetActive(false);
            hatBackAt = Time.time + 2.5f;
            if (!flyHat)
            {
                flyHat = UnityEngine.Object.Instantiate(standHat, standHat.transform.parent);
                flyHat.name = "flyhat";
            }
            // The flying hat hides during the last 0.05 s of the egg's duration.
            flyHat.SetActive(t < e.Def.duration - 0.05f);
            // Aims 0.08 times the rig height above the head bone, or else 1.6 body radii above the
            // core.
            var head = rig != null && rig.head ? rig.head.position + Vector3.up * rig.height * 0.08f : b.corePosition + Vector3.up * EggRig.Radius(b) * 1.6f;
            // The flight runs from t = 0.25 to 1.35 along an arc that peaks 0.45 high at k = 0.5,
            // for example at t = 0.8.
            float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - 0.25f) / 1.1f));
            var from = standHat.transform.position;
            flyHat.transform.position = Vector3.Lerp(from, head, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.45f;
            flyHat.transform.rotation = Quaternion.Slerp(standHat.transform.rotation, Quaternion.LookRotation(e.Def.Forward), k);
            // Scales from the stand's 0.46 to the rig height times EggHat.SizeOnHead.
            flyHat.transform.localScale = Vector3.one * Mathf.Lerp(0.46f, rig != null ? rig.height * EggHat.SizeOnHead : 0.46f, k);
        }
        // a survey: a scroll on a stand
        private static void BuildSurvey(Transform r, EggDef d)
        {
            // The stand top is 0.62 up. Each leg is 0.6 tall and centred at 0.30, placed ±0.28
            // along the stand's local x.
            float top = d.seats[0].y;
            var p = new Vector3(d.pos.x, top, d.pos.z);
            var rot = Quaternion.Euler(0, d.yaw, 0);
            var mat = Lit("lacquer", Wood, new Color(0.42f, 0.20f, 0.14f));
            var pap = Lit("scrollpaper", null, new Color(0.92f, 0.88f, 0.78f));
            var cord = Lit("scrollcord", null, new Color(0.6f, 0.10f, 0.08f));
            Part(r, "stand", BoxMesh(new Vector3(0.7f, 0.08f, 0.4f), WoodRect), mat, p + Vector3.up * 0.62f, rot);
            foreach (float s in new float[] { -0.28f, 0.28f })
                Part(r, "standleg", BoxMesh(new Vector3(0.06f, 0.6f, 0.34f), WoodRect), mat, p + rot * new Vector3(s, 0.30f, 0), rot);
            // the rolled scroll and its cord, lying along the stand
            Part(r, "hl_scroll", Cyl(0.055f, 0.58f, 14), pap, p + rot * new Vector3(-0.29f, 0.72f, 0), rot * Quaternion.Euler(0, 0, -90));
            Part(r, "scrollcord", Cyl(0.058f, 0.04f, 14), cord, p + rot * new Vector3(-0.02f, 0.72f, 0), rot * Quaternion.Euler(0, 0, -90));
        }
    }
}
