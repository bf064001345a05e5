/*
 * Writes a visitor's name into an egg's guest ledger and announces the visit in chat. LineFor
 * resolves a display name for a body and picks either a fixed line keyed by body name or a generic
 * line. Sign does nothing off the server; on the server it calls LineFor, appends the name to the
 * egg's ledger and trims it to the newest MaxLines entries. It then marks the egg dirty, refreshes
 * its props, broadcasts the line and logs it.
 */
using System.Collections.Generic;
using HG;
using RoR2;
using UnityEngine.Networking;

namespace DorroRa
{
    public static class EggRegistry
    {
        /// <summary>
        /// Ledger cap. With 8 entries already present, signing a ninth drops the entry at index 0,
        /// the oldest.
        /// </summary>
        public const int MaxLines = 8;

        /// <summary>
        /// Keyed by the value EggNet.BodyName returns, not by display name; a body with no entry
        /// gets the generic line built in LineFor.
        /// </summary>
        static readonly Dictionary<string, string> special = new Dictionary<string, string>
        {
            { "HiruzenBody", "Lord Third Hokage, Hiruzen Sarutobi. Both gate guards bow; one of them hides his comic book." },
            { "MadaraBody", "Madara Uchiha. The guards look at the name, then at each other, then very carefully stamp it." },
            { "ReanimatedMadaraBody", "Madara Uchiha. The ink is still wet when the guard quietly reaches for the alarm bell." },
            { "YoungSasukeBody", "Sasuke Uchiha, of the Uchiha clan. Residence: the Uchiha District. Welcome home." },
            { "HenryTobiramaBody", "Tobirama Senju, Second Hokage. He corrects the registry's column layout while signing." },
            { "HenryAsumaBody", "Asuma Sarutobi. Signed one-handed; the other hand is busy with a lighter." },
            { "HenryJiraiyaBody", "Jiraiya, the Toad Sage. Purpose of visit: \"research\"." },
            { "HenryYoungNejiBody", "Neji Hyuga, of the Hyuga clan. Perfect handwriting, every stroke exact." },
            { "ItachiBody", "Itachi Uchiha. The ink is already dry, and neither guard remembers him walking in." },
            { "GaaraBody", "Gaara of the Sand. Received with full honours as an allied Kage." },
            { "MightGuyBody", "Might Guy, the Sublime Green Beast of the Leaf. He signs with a thumbs-up, and his smile makes both guards squint." },
            { "ShikamaruBody", "Shikamaru Nara, of the Nara clan. The entry takes three minutes; two of them are the sigh beforehand." },
            { "PainBody", "Name given: Pain. Village of origin: the Rain. The guards write it down and do not ask anything else." },
            { "DeidaraBody", "Deidara. Signed in clay. The guards have moved the guest book outside, just in case." },
            { "CrocoBody", "Unfamiliar visitor. Signed with a claw mark. The guards step back." },
            { "ToolbotBody", "Unfamiliar visitor. Stamped with a barcode. It asked where the scrap is." },
            { "TreebotBody", "Unfamiliar visitor. Signed with a leaf. The guards are unsure it counts." },
        };

        public static string LineFor(CharacterBody b, out string name)
        {
            name = b ? Language.GetString(b.baseNameToken) : "Someone";
            // When the lookup comes back empty or equal to the raw token, the body name with
            // "Body" removed is used instead.
            if (b && (string.IsNullOrEmpty(name) || name == b.baseNameToken)) name = EggNet.BodyName(b).Replace("Body", "");
            string line;
            // The out name is already set before this return, so callers get a name even when the
            // fixed line never mentions it.
            if (b && special.TryGetValue(EggNet.BodyName(b), out line)) return line;
            return name + ": unfamiliar visitor. Village of origin: unknown. The guards will keep an eye on them.";
        }

        public static void Sign(PelvitiaEgg e, CharacterBody b)
        {
            // A null or destroyed body signs nothing.
            if (!NetworkServer.active || !b) return;
            string name, line = LineFor(b, out name);
            e.Ledger.Add(name);
            while (e.Ledger.Count > MaxLines) e.Ledger.RemoveAt(0);
            e.MarkDirty(); EggProps.OnState(e);
            var msg = new Chat.SimpleChatMessage
            {
                baseToken = "<color=#e8c070>Pelvitia visitor registry:</color> {0}",
                paramTokens = new[] { line },
            };
            Chat.SendBroadcastChat(msg);
            EggNet.Log("REGISTRY " + name + " | " + line);
        }
    }
}
