using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// Closes the gaps behind and between the Hokage heads: a wall of the pack's rock along the
    /// back of the monument, from its foot to its top.
    /// </summary>
    public static class RockFill
    {
        public static bool Enabled;

        public static void Build(Transform render, Material[] packMats)
        {
            var pack = StageBuilder.Pack;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            Material rock = null;
            foreach (var g in pack.groups)
            {
                if (!pack.materials[g.mat].name.Contains("rock")) continue;
                if (!rock) rock = packMats[g.mat];
                for (int i = 0; i + 2 < g.pos.Length; i += 3)
                {
                    var p = new Vector3(g.pos[i], g.pos[i + 1], g.pos[i + 2]);
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
            }
            if (!rock) { PelvitiaPlugin.Log("ROCKFILL no rock in the packs"); return; }
            // The wall stands just behind the heads, 2 m past their back, as wide and tall as they are.
            float z = hi.z + 2f;
            var v = new List<Vector3> { new Vector3(lo.x, lo.y, z), new Vector3(hi.x, lo.y, z), new Vector3(hi.x, hi.y, z), new Vector3(lo.x, hi.y, z) };
            var uv = new List<Vector2> { Vector2.zero, new Vector2((hi.x - lo.x) / 8f, 0f), new Vector2((hi.x - lo.x) / 8f, (hi.y - lo.y) / 8f), new Vector2(0f, (hi.y - lo.y) / 8f) };
            var mesh = new Mesh { name = "rock_backfill" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv);
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("RockBackFill_reconstructed") { layer = LayerIndex.world.intVal };
            go.transform.SetParent(render.parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = rock;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            StageBuilder.Tris += 2; StageBuilder.Draws++;
            PelvitiaPlugin.Log("ROCKFILL wall x " + lo.x.ToString("F0") + ".." + hi.x.ToString("F0") + " y " + lo.y.ToString("F0") + ".." + hi.y.ToString("F0") + " at z " + z.ToString("F0") + " mat " + rock.name);
        }
    }
}
