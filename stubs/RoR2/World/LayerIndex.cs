// Stand-in for RoR2's LayerIndex (named layers with their int value and mask, CommonMasks) — not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        private LayerIndex(string name, int fallback)
        {
            int l = LayerMask.NameToLayer(name);
            // An unknown layer name takes a fixed fallback number and is registered under that
            // name in this stub; the game's version has no such fallback.
            if (l < 0) { l = fallback; LayerMask.SetLayerName(l, name); }
            intVal = l;
        }

        public static readonly LayerIndex defaultLayer = new LayerIndex("Default", 0);
        public static readonly LayerIndex water = new LayerIndex("Water", 4);
        public static readonly LayerIndex world = new LayerIndex("World", 11);
        public static readonly LayerIndex pickups = new LayerIndex("Pickups", 12);
        public static readonly LayerIndex interactable = new LayerIndex("Interactable", 19);
        public static readonly LayerIndex postProcess = new LayerIndex("PostProcess", 20);
        public static readonly LayerIndex playerBody = new LayerIndex("PlayerBody", 22);
        public static readonly LayerIndex enemyBody = new LayerIndex("EnemyBody", 23);

        public static LayerIndex GetAppropriateLayerForTeam(TeamIndex team) => team == TeamIndex.Player ? playerBody : enemyBody;

        public static class CommonMasks
        {
            public static readonly LayerMask interactable = defaultLayer.mask | world.mask | pickups.mask | LayerIndex.interactable.mask;
        }
    }
}
