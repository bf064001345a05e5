// Stand-in for RoR2.Navigation's MapNodeGroup (node list, ceiling/teleporter masks, Bake into a NodeGraph) — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Navigation
{
    public partial class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground = 0, Air = 1, Rail = 2 }

        public NodeGraph nodeGraph;
        public GraphType graphType;

        // Hull sizes the bake tests for clearance (radius, height), indexed by HullClassification.
        public static readonly float[] HullRadius = { 0.5f, 1f, 5f };
        public static readonly float[] HullHeight = { 2f, 5f, 10f };
        public const float GroundLinkDistance = 15f;
        public const float AirLinkDistance = 40f;

        private struct PendingNode { public Vector3 position; public NodeFlags flags; public string gateName; }
        private readonly List<PendingNode> pending = new List<PendingNode>();

        static int WorldMask => LayerIndex.world.mask;

        /// <summary>
        /// Here a node is only appended to a private list that Bake reads. The game's AddNode
        /// creates a child GameObject carrying a MapNode component under the group, so nothing
        /// appears in the scene or hierarchy in this stub.
        /// </summary>
        public void AddNode(Vector3 position)
        {
            pending.Add(new PendingNode { position = position });
        }

        // A node with nothing above it (on the world layer) gets NoCeiling.
        public void UpdateNoCeilingMasks()
        {
            int mask = WorldMask;
            for (int i = 0; i < pending.Count; i++)
            {
                var p = pending[i];
                bool open = !Physics.Raycast(p.position + Vector3.up * 0.5f, Vector3.up, 1000f, mask, QueryTriggerInteraction.Ignore);
                p.flags = open ? p.flags | NodeFlags.NoCeiling : p.flags & ~NodeFlags.NoCeiling;
                pending[i] = p;
            }
        }

        // TeleporterOK: open sky, a free cylinder of the teleporter's size and level ground around it.
        public void UpdateTeleporterMasks()
        {
            int mask = WorldMask;
            const float r = 3f;
            for (int i = 0; i < pending.Count; i++)
            {
                var p = pending[i];
                Vector3 c = p.position;
                bool ok = !Physics.Raycast(c + Vector3.up * 0.5f, Vector3.up, 1000f, mask, QueryTriggerInteraction.Ignore)
                    && !Physics.CheckCapsule(c + Vector3.up * (r + 0.6f), c + Vector3.up * 6f, r, mask, QueryTriggerInteraction.Ignore);
                for (int k = 0; ok && k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    var q = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    ok = Physics.Raycast(q + Vector3.up * 2f, Vector3.down, out var hit, 4f, mask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.point.y - c.y) < 1.5f;
                }
                p.flags = ok ? p.flags | NodeFlags.TeleporterOK : p.flags & ~NodeFlags.TeleporterOK;
                pending[i] = p;
            }
        }

        // Builds the graph: per-node hull clearance, then links between nodes within reach that see each other.
        public void Bake(NodeGraph nodeGraph)
        {
            if (nodeGraph == null) nodeGraph = this.nodeGraph;
            if (nodeGraph == null) return;
            int mask = WorldMask;
            bool ground = graphType != GraphType.Air;
            int n = pending.Count;
            var gateNames = new List<string> { "" };
            var nodes = new NodeGraph.Node[n];
            for (int i = 0; i < n; i++)
            {
                var p = pending[i];
                HullMask forbidden = HullMask.None;
                for (int h = 0; h < HullRadius.Length; h++)
                {
                    float rad = HullRadius[h], height = HullHeight[h];
                    bool blocked = ground
                        ? Physics.CheckCapsule(p.position + Vector3.up * (rad + 0.35f), p.position + Vector3.up * Math.Max(rad + 0.35f, height - rad), rad, mask, QueryTriggerInteraction.Ignore)
                        : Physics.CheckSphere(p.position, rad, mask, QueryTriggerInteraction.Ignore);
                    if (blocked) forbidden |= (HullMask)(1 << h);
                }
                byte gate = 0;
                if (!string.IsNullOrEmpty(p.gateName))
                {
                    int g = gateNames.IndexOf(p.gateName);
                    if (g < 0) { gateNames.Add(p.gateName); g = gateNames.Count - 1; }
                    gate = (byte)g;
                }
                nodes[i] = new NodeGraph.Node { position = p.position, flags = p.flags, forbiddenHulls = forbidden, gateIndex = gate };
            }

            float reach = ground ? GroundLinkDistance : AirLinkDistance;
            var grid = new Dictionary<long, List<int>>();
            long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;
            int Cell(float v) => (int)Math.Floor(v / reach);
            for (int i = 0; i < n; i++)
            {
                long k = Key(Cell(nodes[i].position.x), Cell(nodes[i].position.z));
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                l.Add(i);
            }

            var perNode = new List<NodeGraph.Link>[n];
            for (int i = 0; i < n; i++) perNode[i] = new List<NodeGraph.Link>();
            Vector3 lift = ground ? Vector3.up * 1f : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                var a = nodes[i].position;
                int cx = Cell(a.x), cz = Cell(a.z);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue(Key(cx + dx, cz + dz), out var cell)) continue;
                        foreach (int j in cell)
                        {
                            if (j <= i) continue;
                            var b = nodes[j].position;
                            float dist = Vector3.Distance(a, b);
                            if (dist > reach || dist < 0.01f) continue;
                            float horiz = new Vector2(b.x - a.x, b.z - a.z).magnitude;
                            float rise = b.y - a.y;
                            if (ground && Math.Abs(rise) > horiz * 1.5f + 2f) continue;
                            if (Physics.Linecast(a + lift, b + lift, mask, QueryTriggerInteraction.Ignore)) continue;
                            if (Physics.Linecast(b + lift, a + lift, mask, QueryTriggerInteraction.Ignore)) continue;
                            if (ground)
                            {
                                // the ground must carry the link: something solid under its midpoint
                                var mid = (a + b) * 0.5f;
                                if (!Physics.Raycast(mid + Vector3.up * 1f, Vector3.down, Math.Abs(rise) * 0.5f + 3f, mask, QueryTriggerInteraction.Ignore)) continue;
                            }
                            int hulls = 7 & ~(int)(nodes[i].forbiddenHulls | nodes[j].forbiddenHulls);
                            byte gate = nodes[i].gateIndex != 0 ? nodes[i].gateIndex : nodes[j].gateIndex;
                            float slope = horiz > 0.01f ? Mathf.Atan2(Math.Abs(rise), horiz) * Mathf.Rad2Deg : 90f;
                            float jumpUp = ground ? Math.Max(0f, rise - 1f) : 0f;
                            float jumpDown = ground ? Math.Max(0f, -rise - 1f) : 0f;
                            perNode[i].Add(new NodeGraph.Link
                            {
                                nodeIndexA = new NodeGraph.NodeIndex(i), nodeIndexB = new NodeGraph.NodeIndex(j),
                                distanceScore = dist, maxSlope = slope, minJumpHeight = jumpUp,
                                hullMask = hulls, jumpHullMask = jumpUp > 0f ? hulls : 0, gateIndex = gate,
                            });
                            perNode[j].Add(new NodeGraph.Link
                            {
                                nodeIndexA = new NodeGraph.NodeIndex(j), nodeIndexB = new NodeGraph.NodeIndex(i),
                                distanceScore = dist, maxSlope = slope, minJumpHeight = jumpDown,
                                hullMask = hulls, jumpHullMask = jumpDown > 0f ? hulls : 0, gateIndex = gate,
                            });
                        }
                    }
            }

            var links = new List<NodeGraph.Link>();
            for (int i = 0; i < n; i++)
            {
                nodes[i].linkListIndex = new NodeGraph.LinkListIndex { index = links.Count, size = (uint)perNode[i].Count };
                links.AddRange(perNode[i]);
            }
            nodeGraph.SetNodes(nodes, links.ToArray(), gateNames);
            this.nodeGraph = nodeGraph;
        }
    }
}
