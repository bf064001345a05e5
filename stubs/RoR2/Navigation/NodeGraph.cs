// Stand-in for RoR2.Navigation's NodeGraph (nodes, links, gates, range/closest queries) and NodeFlags, and RoR2's HullMask — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4,
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
        NoChestSpawn = 8,
        NoShrineSpawn = 16,
        Indoor = 32,
    }

    public partial class NodeGraph : ScriptableObject
    {
        [Serializable]
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public bool Equals(NodeIndex o) => nodeIndex == o.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && Equals(n);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override string ToString() => nodeIndex.ToString();
        }

        [Serializable]
        public struct LinkListIndex
        {
            public int index;
            public uint size;
        }

        /// <summary>
        /// Nodes here carry no line-of-sight data. The game's Node also holds a per-node bit mask
        /// of which other nodes it can see, so no line-of-sight test can be answered from this
        /// graph.
        /// </summary>
        [Serializable]
        public struct Node
        {
            public Vector3 position;
            public LinkListIndex linkListIndex;
            public HullMask forbiddenHulls;
            public byte gateIndex;
            public NodeFlags flags;
        }

        [Serializable]
        public struct Link
        {
            public NodeIndex nodeIndexA;
            public NodeIndex nodeIndexB;
            public float distanceScore;
            public float maxSlope;
            public float minJumpHeight;
            public int hullMask;
            public int jumpHullMask;
            public byte gateIndex;
        }

        public Node[] nodes = new Node[0];
        public Link[] links = new Link[0];
        public List<string> gateNames = new List<string> { "" };

        [NonSerialized] private bool[] openGates;
        [NonSerialized] private Dictionary<long, List<int>> blockMap;
        [NonSerialized] private Node[] blockMapFor;
        private const float BlockSize = 16f;

        public static HullMask HullToMask(HullClassification hull) => (HullMask)(1 << (int)hull);

        // Replaces the whole graph (used by MapNodeGroup.Bake).
        public void SetNodes(Node[] newNodes, Link[] newLinks, List<string> newGateNames)
        {
            nodes = newNodes ?? new Node[0];
            links = newLinks ?? new Link[0];
            gateNames = newGateNames ?? new List<string> { "" };
            if (gateNames.Count == 0) gateNames.Add("");
            OnNodeCountChanged();
            RebuildBlockMap();
        }

        public void OnNodeCountChanged()
        {
            if (gateNames == null || gateNames.Count == 0) gateNames = new List<string> { "" };
            var old = openGates;
            openGates = new bool[Math.Max(256, gateNames.Count)];
            openGates[0] = true;
            if (old != null) Array.Copy(old, openGates, Math.Min(old.Length, openGates.Length));
            openGates[0] = true;
        }

        public void RebuildBlockMap()
        {
            blockMap = new Dictionary<long, List<int>>();
            blockMapFor = nodes;
            if (nodes == null) return;
            for (int i = 0; i < nodes.Length; i++)
            {
                long k = Key(Cell(nodes[i].position.x), Cell(nodes[i].position.z));
                if (!blockMap.TryGetValue(k, out var l)) blockMap[k] = l = new List<int>();
                l.Add(i);
            }
        }

        static int Cell(float v) => (int)Math.Floor(v / BlockSize);
        static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        void EnsureDerived()
        {
            if (openGates == null) OnNodeCountChanged();
            if (blockMap == null || !ReferenceEquals(blockMapFor, nodes)) RebuildBlockMap();
        }

        bool NodeOpen(int i)
        {
            byte g = nodes[i].gateIndex;
            return g == 0 || (g < openGates.Length && openGates[g]);
        }

        bool Valid(NodeIndex i) => nodes != null && i.nodeIndex >= 0 && i.nodeIndex < nodes.Length;

        // Node indices whose x/z cell lies within r of p (candidates only; callers test the real distance).
        IEnumerable<int> Near(Vector3 p, float r)
        {
            EnsureDerived();
            if (float.IsInfinity(r) || r > 4000f)
            {
                for (int i = 0; i < nodes.Length; i++) yield return i;
                yield break;
            }
            int x0 = Cell(p.x - r), x1 = Cell(p.x + r), z0 = Cell(p.z - r), z1 = Cell(p.z + r);
            for (int cx = x0; cx <= x1; cx++)
                for (int cz = z0; cz <= z1; cz++)
                    if (blockMap.TryGetValue(Key(cx, cz), out var l))
                        foreach (int i in l) yield return i;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (Valid(nodeIndex)) { position = nodes[nodeIndex.nodeIndex].position; return true; }
            position = Vector3.zero;
            return false;
        }

        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            var l = new List<NodeIndex>();
            GetActiveNodesForHullMaskWithFlagConditions(hullMask, requiredFlags, forbiddenFlags, l);
            return l;
        }

        public void GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, List<NodeIndex> dest)
        {
            dest.Clear();
            EnsureDerived();
            for (int i = 0; i < nodes.Length; i++)
                if (Fits(i, hullMask, requiredFlags, forbiddenFlags)) dest.Add(new NodeIndex(i));
        }

        bool Fits(int i, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            var n = nodes[i];
            if ((n.forbiddenHulls & hullMask) != 0) return false;
            if ((n.flags & requiredFlags) != requiredFlags) return false;
            if ((n.flags & forbiddenFlags) != 0) return false;
            return NodeOpen(i);
        }

        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
            => FindNodesInRangeWithFlagConditions(position, minRange, maxRange, hullMask, NodeFlags.None, NodeFlags.None, false);

        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask,
            NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            var result = new List<NodeIndex>();
            if (nodes == null) return result;
            float min2 = minRange * minRange, max2 = maxRange * maxRange;
            foreach (int i in Near(position, maxRange))
            {
                float d2 = (nodes[i].position - position).sqrMagnitude;
                if (d2 < min2 || d2 > max2) continue;
                if (!Fits(i, hullMask, requiredFlags, forbiddenFlags)) continue;
                if (preventOverhead && nodes[i].position.y - position.y > 15f) continue;
                result.Add(new NodeIndex(i));
            }
            return result;
        }

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
            => FindClosestNodeWithFlagConditions(position, hullClassification, NodeFlags.None, NodeFlags.None, false, maxDistance);

        public NodeIndex FindClosestNodeWithFlagConditions(Vector3 position, HullClassification hullClassification,
            NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead, float maxDistance = float.PositiveInfinity)
        {
            if (nodes == null || nodes.Length == 0) return NodeIndex.invalid;
            HullMask mask = HullToMask(hullClassification);
            // Widen the searched cells until something is found (or the limit is reached).
            for (float r = Math.Min(BlockSize * 2f, maxDistance); ; r = Math.Min(r * 4f, maxDistance))
            {
                int best = -1;
                float bestD = r * r;
                foreach (int i in Near(position, r))
                {
                    float d2 = (nodes[i].position - position).sqrMagnitude;
                    if (d2 > bestD) continue;
                    if (!Fits(i, mask, requiredFlags, forbiddenFlags)) continue;
                    if (preventOverhead && nodes[i].position.y - position.y > 15f) continue;
                    best = i; bestD = d2;
                }
                if (best >= 0) return new NodeIndex(best);
                if (r >= maxDistance || r > 100000f) return NodeIndex.invalid;
            }
        }

        public bool IsGateOpen(string gateName)
        {
            EnsureDerived();
            int g = gateNames.IndexOf(gateName);
            return g >= 0 && g < openGates.Length && openGates[g];
        }

        public void SetGateState(string gateName, bool open)
        {
            EnsureDerived();
            // a gate is known by its name: one not yet named is registered, then set
            int g = RegisterGateName(gateName);
            if (g <= 0 || g >= openGates.Length) return;
            openGates[g] = open;
        }

        // Registers a gate name (or finds it) and returns its index for nodes and links.
        public byte RegisterGateName(string gateName)
        {
            if (string.IsNullOrEmpty(gateName)) return 0;
            int g = gateNames.IndexOf(gateName);
            if (g < 0) { gateNames.Add(gateName); g = gateNames.Count - 1; OnNodeCountChanged(); openGates[g] = true; }
            return (byte)g;
        }
    }
}
