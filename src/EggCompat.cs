/*
 * Sorts character bodies by name into neutral and relaxed-hand sets, and reports which of two
 * named buffs a MightGuyBody holds, resolving their indices lazily from BuffCatalog.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    public static class EggCompat
    {
        public static readonly HashSet<string> Neutral = new HashSet<string>
        {
            "MightGuyBody", "HiruzenBody"
        };

        public static readonly HashSet<string> RelaxHands = new HashSet<string>
        {
            "MightGuyBody"
        };

        public static bool IsNeutral(CharacterBody b) =>
            b && Neutral.Contains(EggNet.BodyName(b));

        public static bool IsRelaxHands(CharacterBody b) =>
            b && RelaxHands.Contains(EggNet.BodyName(b));

        public static bool IsGuy(CharacterBody b) =>
            b && EggNet.BodyName(b) == "MightGuyBody";

        /// <summary>
        /// Both indices stay None until Look resolves them by name.
        /// </summary>
        static BuffIndex seventh = BuffIndex.None, eighth = BuffIndex.None;
        static bool looked;

        public const string GateNote = "close your Inner Gate first";

        static void Look()
        {
            // The lookup repeats on every call until the seventh index resolves, so a name absent
            // from the catalog keeps being searched.
            if (looked && seventh != BuffIndex.None) return;
            looked = true;
            seventh = BuffCatalog.FindBuffIndex("MightGuySeventh");
            eighth  = BuffCatalog.FindBuffIndex("MightGuyEighth");
        }

        public static int GateForm(CharacterBody b)
        {
            if (!IsGuy(b)) return 0;
            Look();
            // The eighth buff is checked first, so a body holding both reports 8. Any other body,
            // or a buff that was not found, gives 0.
            if (eighth != BuffIndex.None && b.HasBuff(eighth)) return 8;
            if (seventh != BuffIndex.None && b.HasBuff(seventh)) return 7;
            return 0;
        }

        public static bool GateOpen(CharacterBody b) => GateForm(b) != 0;
    }
}
