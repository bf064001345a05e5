// Stand-in for RoR2's RoR2Content static holders, EquipmentDef and EquipmentIndex — not the game's code.
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex { None = -1 }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
    }

    public partial class RoR2Content
    {
        public static partial class Equipment
        {
            static int next;
            static EquipmentDef Make(string name, string token)
            {
                var d = ScriptableObject.CreateInstance<EquipmentDef>();
                d.name = name;
                d.nameToken = token;
                // Indices here follow the order in which the fields below are declared, starting
                // at 0; in the game the equipment catalog assigns them when content loads.
                d.equipmentIndex = (EquipmentIndex)next++;
                return d;
            }

            public static readonly EquipmentDef AffixRed = Make("AffixRed", "EQUIPMENT_AFFIXRED_NAME");
            public static readonly EquipmentDef AffixBlue = Make("AffixBlue", "EQUIPMENT_AFFIXBLUE_NAME");
            public static readonly EquipmentDef AffixWhite = Make("AffixWhite", "EQUIPMENT_AFFIXWHITE_NAME");
            public static readonly EquipmentDef AffixPoison = Make("AffixPoison", "EQUIPMENT_AFFIXPOISON_NAME");
            public static readonly EquipmentDef AffixHaunted = Make("AffixHaunted", "EQUIPMENT_AFFIXHAUNTED_NAME");
            public static readonly EquipmentDef Fruit = Make("Fruit", "EQUIPMENT_FRUIT_NAME");
            public static readonly EquipmentDef Blackhole = Make("Blackhole", "EQUIPMENT_BLACKHOLE_NAME");
        }
    }
}
