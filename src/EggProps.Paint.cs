using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    public static partial class EggProps
    {
        // ---- PAINT: the bucket on the Third's head, kicked over the brow ----------------------
        // Built once: the ledge, the bucket, its whole flight as a 60 Hz track, and every stroke
        // of the show laid onto the monument faces with its start time. TickPaintShow only
        // replays it at the show's age, so QA ages and resets land on the same frames.
        private const float BucketHalf = 0.19f;   // bucket centre above its base

        static void BuildPaint(Transform r, EggDef d)
        {
            // The ledge raises d.pos onto the head; the bucket stands on it, under the egg.
            BuildShelf(r, d);
            int world = LayerIndex.world.mask;
            RaycastHit h;
            Vector3 F = d.Forward, R = d.Right;
            Vector3 foot = Physics.Raycast(d.pos + Vector3.up, Vector3.down, out h, 4f, world, QueryTriggerInteraction.Ignore) ? h.point : d.pos;
            bucketHome = foot + Vector3.up * BucketHalf;
            bucketHomeRot = Quaternion.Euler(0f, d.yaw, 0f);

            Mesh bm = Lathe(new[] { new Vector2(0f, -0.19f), new Vector2(0.16f, -0.19f), new Vector2(0.2f, 0.19f),
                new Vector2(0.185f, 0.19f), new Vector2(0.148f, -0.16f), new Vector2(0f, -0.16f) }, 20, 1f, new Vector4(0f, 0f, 1f, 1f));
            bucket = Part(r, "hl_bucket", bm, Lit("paint_bucket", null, new Color(0.55f, 0.57f, 0.6f)), bucketHome, bucketHomeRot);
            Part(bucket.transform, "paint_in", Disc(0.17f, 16), Lit("paint_in", null, cOrange), bucketHome + Vector3.up * 0.12f, bucketHomeRot, false);
            bucketShadow = Part(r, "bucket_shadow", Disc(0.34f, 16), Unlit("bucket_shadow", SoftDot(), new Color(0f, 0f, 0f, 0.45f)),
                foot + Vector3.up * 0.02f, Quaternion.identity, false);

            // The kick rolls it along the head's top to the brow: the path follows the surface in
            // 0.5 m steps until the next step falls away by more than 1.2 m.
            var path = new List<Vector3> { foot };
            for (float s = 0.5f; s < 60f; s += 0.5f)
            {
                Vector3 q = foot + F * s; q.y = path[path.Count - 1].y + 2f;
                if (!Physics.Raycast(q, Vector3.down, out h, 3.2f, world, QueryTriggerInteraction.Ignore)) break;
                path.Add(h.point);
            }
            // 9 m/s off the foot, slowing evenly to 3 m/s at the brow.
            const float v0 = 9f, vE = 3f;
            float L = (path.Count - 1) * 0.5f, tRoll = 2f * L / (v0 + vE), dec = tRoll > 0f ? (v0 - vE) / tRoll : 0f;
            var track = new List<Vector3>(); var rots = new List<Quaternion>();
            float spin = 0f, sPrev = 0f;
            for (int i = 0; i / TrackHz <= tRoll; i++)
            {
                float t = i / TrackHz, s = v0 * t - 0.5f * dec * t * t;
                int j = Mathf.Min(Mathf.FloorToInt(s / 0.5f), path.Count - 1);
                Vector3 p = j + 1 < path.Count ? Vector3.Lerp(path[j], path[j + 1], s / 0.5f - j) : path[j];
                // the kick's hop: half a metre up over the first 0.45 s
                p.y += BucketHalf + (t < 0.45f ? Mathf.Sin(t / 0.45f * Mathf.PI) * 0.5f : 0f);
                spin += (s - sPrev) / BucketHalf * Mathf.Rad2Deg; sPrev = s;
                track.Add(p); rots.Add(Quaternion.AngleAxis(spin, R) * bucketHomeRot);
            }

            // Over the brow it flies under gravity; each contact takes most of the speed into the
            // surface away, and it rests once a floor leaves it too slow to hop.
            trail.Clear(); trailT.Clear(); bounces.Clear();
            Vector3 brow = track[track.Count - 1], pos = brow, v = F * vE, g = Physics.gravity;
            float tt = (track.Count - 1) / TrackHz, tE = tt;
            bool grounded = false, rest = false;
            trail.Add(new Vector2(pos.x, pos.y)); trailT.Add(tt);
            while (!rest && tt < ShowEnd)
            {
                float dt = 1f / TrackHz;
                tt += dt;
                Vector3 np = pos + v * dt + g * (0.5f * dt * dt);
                v += g * dt;
                if (Physics.Linecast(pos, np, out h, world, QueryTriggerInteraction.Ignore))
                {
                    float vn = Vector3.Dot(v, h.normal);
                    v = (v - h.normal * vn) * 0.6f - h.normal * vn * 0.12f;
                    np = h.point + h.normal * BucketHalf;
                    if (h.normal.y > 0.6f) { grounded = true; rest = -vn * 0.12f < 1.5f; }
                    else bounces.Add((new Vector2(h.point.x, h.point.y), tt));
                }
                spin += (np - pos).magnitude / BucketHalf * Mathf.Rad2Deg;
                pos = np;
                track.Add(pos); rots.Add(Quaternion.AngleAxis(spin, R) * bucketHomeRot);
                // the paint pours out while it falls, until it first meets a floor
                if (!grounded && tt - trailT[trailT.Count - 1] >= 0.1f) { trail.Add(new Vector2(pos.x, pos.y)); trailT.Add(tt); }
            }
            bucketTrack = track.ToArray();
            bucketRot = rots.ToArray();

            // The spill: the trail in half-second ribbons, each drawn at the bucket's own pace and
            // thinning as the bucket empties, with drips off the first ones.
            float fall = Mathf.Max(0.01f, trailT[trailT.Count - 1] - tE);
            for (int i = 0; i + 1 < trail.Count; i += 5)
            {
                int j = Mathf.Min(i + 5, trail.Count - 1);
                var seg = trail.GetRange(i, j - i + 1);
                float len = 0f; for (int k = 1; k < seg.Count; k++) len += Vector2.Distance(seg[k - 1], seg[k]);
                float w = Mathf.Lerp(1.7f, 0.8f, (trailT[i] - tE) / fall);
                var s = Ribbon(seg, w, cOrange, trailT[i], Mathf.Max(0.01f, len) / Mathf.Max(0.01f, trailT[j] - trailT[i]), false);
                if (i < 15) Drips(s, w, 40 + i, 0.6f);
            }
            // where it goes over the brow, and where it strikes the face on the way down
            Blob(new Vector2(brow.x, brow.y - 1.5f), 1.6f, cOrange, tE + 0.1f, 1);
            for (int i = 0; i < bounces.Count; i++) Blob(bounces[i].w, 1.4f, cOrange, bounces[i].t, 10 + i);

            // The rest of the prank appears face by face while it falls.
            Ribbon(Smooth(Spiral(First.P(-0.55f, -0.15f), 0.3f, 2.6f, 2.2f, 14)), 0.8f, cRed, 2.5f, 9f);
            Ribbon(Smooth(Spiral(First.P(0.55f, -0.15f), 0.3f, 2.6f, 2.2f, 14, Mathf.PI)), 0.8f, cRed, 3.6f, 9f);
            Drips(Ribbon(Smooth(Pts(First, -0.7f, -0.3f, -0.35f, -0.45f, 0f, -0.35f, 0.35f, -0.45f, 0.7f, -0.3f)), 1.1f, cBlack, 4.8f, 10f), 1.1f, 11);
            Ribbon(Circle(Second.P(-0.38f, 0.25f), 2.4f, 28), 0.7f, cBlue, 5.8f, 11f);
            Ribbon(Circle(Second.P(0.38f, 0.25f), 2.4f, 28, Mathf.PI), 0.7f, cBlue, 6.8f, 11f);
            Ribbon(Pts(Second, -0.17f, 0.28f, 0.17f, 0.28f), 0.6f, cBlue, 7.7f, 6f);
            Blob(Second.P(0f, -0.12f), 1.1f, cRed, 8.2f, 7);
            Drips(Ribbon(Pts(Second, -0.05f, -0.2f, -0.06f, -0.55f), 0.6f, cRed, 8.4f, 3f), 0.6f, 12, 0.9f);
            Drips(Ribbon(Smooth(Pts(Fourth, -0.7f, -0.3f, -0.5f, -0.8f, -0.25f, -0.45f, 0f, -0.95f, 0.25f, -0.45f, 0.5f, -0.8f, 0.7f, -0.3f), 4),
                1.2f, cGreen, 8.0f, 9f), 1.2f, 13);
            Ribbon(Smooth(Pts(Fourth, -0.6f, 0.45f, -0.35f, 0.6f, -0.1f, 0.45f)), 0.9f, cBrown, 11.5f, 7f);
            Ribbon(Smooth(Pts(Fourth, 0.1f, 0.45f, 0.35f, 0.6f, 0.6f, 0.45f)), 0.9f, cBrown, 12.2f, 7f);
            Blob(Third.P(-0.55f, -0.2f), 1.8f, cPink, 12.8f, 3);
            Blob(Third.P(0.55f, -0.2f), 1.8f, cPink, 13.2f, 4);
            Ribbon(Circle(Third.P(-0.35f, 0.25f), 1.3f, 20), 0.6f, cWhite, 13.8f, 8f);
            Ribbon(Circle(Third.P(0.35f, 0.25f), 1.3f, 20), 0.6f, cWhite, 14.4f, 8f);
            Ribbon(Smooth(Spiral(Third.P(0f, 0.7f), 0.3f, 2.8f, 2.5f, 16)), 0.9f, cOrange, 15.2f, 10f);

            // One mesh holds every stroke: a ribbon is n left/right pairs, a blob its centre and
            // n rim points; only spans whose points all landed get triangles.
            int nv = 0;
            foreach (var s in paintStrokes) { s.v0 = nv; nv += s.kind == 1 ? s.n + 1 : s.n * 2; }
            pv = new Vector3[nv]; pc = new Color32[nv];
            var tri = new List<int>();
            foreach (var s in paintStrokes)
            {
                for (int k = s.v0; k < s.v0 + (s.kind == 1 ? s.n + 1 : s.n * 2); k++) pc[k] = s.col;
                if (s.kind == 1)
                {
                    for (int k = 0; k < s.n; k++)
                        if (s.ok[k] && s.ok[(k + 1) % s.n]) { tri.Add(s.v0); tri.Add(s.v0 + 1 + (k + 1) % s.n); tri.Add(s.v0 + 1 + k); }
                    continue;
                }
                for (int k = 0; k + 1 < s.n; k++)
                {
                    if (!s.ok[k] || !s.ok[k + 1]) continue;
                    int a = s.v0 + 2 * k;
                    tri.Add(a); tri.Add(a + 2); tri.Add(a + 1);
                    tri.Add(a + 1); tri.Add(a + 2); tri.Add(a + 3);
                }
            }
            SetPaint(0f);
            var mesh = new Mesh { name = "paint_strokes" };
            mesh.SetVertices(pv); mesh.SetColors(pc); mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            paintGo = Part(r, "paint", mesh, Unlit("paint", null, Color.white), Vector3.zero, Quaternion.identity, false);
            paintGo.SetActive(false);
            paintMesh = mesh;
            float end = 0f;
            foreach (var s in paintStrokes) end = Mathf.Max(end, s.t0 + s.dur);
            EggNet.Log("PAINT show built: " + paintStrokes.Count + " strokes, " + nv + " verts, " + tri.Count / 3 + " tris, painted by "
                + end.ToString("0.0") + " s; bucket track " + bucketTrack.Length + " samples, brow at " + tE.ToString("0.0") + " s, "
                + bounces.Count + " face bounces, rests at " + bucketTrack[bucketTrack.Length - 1].ToString("F1"));
        }
    }
}
