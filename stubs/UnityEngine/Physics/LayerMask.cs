// Stand-in for UnityEngine's LayerMask (mask value, int conversions, layer name table) — not the engine's code.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Layer names as the game's project defines them (slots the plug-in names or numbers).
        private static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast";
            names[4] = "Water"; names[5] = "UI";
            names[11] = "World"; names[12] = "Pickups"; names[13] = "CollideWithCharacterHullOnly";
            names[14] = "Entity"; names[19] = "Interactable"; names[20] = "PostProcess";
        }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (names[i] != null && names[i] == layerName) return i;
            return -1;
        }
        // Lets a host or another stand-in name a layer slot.
        public static void SetLayerName(int layer, string name) { if (layer >= 0 && layer < 32) names[layer] = name; }
        public override string ToString() => m_Mask.ToString();
    }
}
