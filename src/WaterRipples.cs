/*
 * Spawns short-lived ripple rings at random water points and grows them until they expire. Each
 * Tick, while Enabled, first ages every live ring and removes the expired ones. Then, once the
 * random spawn delay has passed and fewer than MaxLive rings exist, it asks Water.RandomPoint for
 * a spot and places a new ring there. The list live pairs each ring with its spawn time, and the
 * mesh and material are built on the first spawn and shared by every ring.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// Occasional small air-bubble ripples on the rivers: now and then a thin ring rises at a random
    /// point of the water surface, widens and is gone. Stepped by Water.Tick.
    /// </summary>
    public static class WaterRipples
    {
        public static bool Enabled;

        const float Life = 1.5f, Radius = 0.6f;
        const int MaxLive = 6;
        static readonly System.Random rng = new System.Random(7);
        static readonly List<KeyValuePair<GameObject, float>> live = new List<KeyValuePair<GameObject, float>>();
        static Mesh ring;
        static Material mat;
        static float next;

        public static int Live => live.Count;

        public static void Tick()
        {
            if (!Enabled) return;
            float now = Time.time;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var go = live[i].Key;
                float age = (now - live[i].Value) / Life;
                // A ring already destroyed elsewhere tests false and is only dropped from the
                // list.
                if (!go || age >= 1f) { if (go) Object.Destroy(go); live.RemoveAt(i); continue; }
                // Scale grows linearly with age: a ring 0.75 s old has age 0.5 and scale 0.575.
                go.transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 1f, age);
            }
            if (now < next || live.Count >= MaxLive) return;
            // The next spawn comes 0.4 to 2.0 s later. It is set before the point is picked, so a
            // failed pick still waits out the delay.
            next = now + 0.4f + (float)rng.NextDouble() * 1.6f;
            if (!Water.RandomPoint(rng, out var p)) return;
            if (!ring) ring = Ring();
            if (!mat) mat = new Material(StageBuilder.HG) { name = "pelvitia_ripple", color = new Color(1f, 1f, 1f, 0.45f) };
            var r = new GameObject("PelvitiaRipple");
            r.transform.position = p + Vector3.up * 0.03f;
            r.transform.localScale = Vector3.one * 0.15f;
            r.AddComponent<MeshFilter>().sharedMesh = ring;
            var mr = r.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            live.Add(new KeyValuePair<GameObject, float>(r, now));
        }

        /// <summary>A flat ring facing up, Radius wide and a tenth of it thick.</summary>
        static Mesh Ring()
        {
            // 16 segments give 32 vertices, inner at even indices and outer at odd ones, and 96
            // triangle indices.
            const int n = 16;
            var v = new Vector3[n * 2];
            var idx = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[i * 2] = d * Radius * 0.9f; v[i * 2 + 1] = d * Radius;
                int j = (i + 1) % n;
                idx[i * 6] = i * 2; idx[i * 6 + 1] = j * 2; idx[i * 6 + 2] = i * 2 + 1;
                idx[i * 6 + 3] = i * 2 + 1; idx[i * 6 + 4] = j * 2; idx[i * 6 + 5] = j * 2 + 1;
            }
            var m = new Mesh { name = "pelvitia_ripple", vertices = v, triangles = idx };
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
