// Stand-in for RoR2's Chat (chat log printed as `[Chat] text`), ChatMessageBase, Language (token lookup) and Util helpers — not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public abstract partial class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static partial class Chat
    {
        private static readonly List<string> log = new List<string>();
        public static event Action onChatChanged;

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString()
            {
                string fmt = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return fmt;
                try { return string.Format(fmt, Array.ConvertAll(paramTokens, p => (object)p)); }
                catch (FormatException) { return fmt + " " + string.Join(" ", paramTokens); }
            }
        }

        // Adds a line to the local chat; the host prints it.
        public static void AddMessage(string message)
        {
            if (message == null) return;
            log.Add(message);
            Console.WriteLine("[Chat] " + message);
            onChatChanged?.Invoke();
        }

        public static void AddMessage(ChatMessageBase message) { if (message != null) AddMessage(message.ConstructChatString()); }

        // Server to every client; this host is the only client.
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
    }

    public partial class Language
    {
        public string name;

        // English strings of the vanilla tokens the stand-in game shows.
        private static readonly Dictionary<string, string> english = new Dictionary<string, string>
        {
            { "MAP_GOLEMPLAINS_TITLE", "Titanic Plains" }, { "MAP_BLACKBEACH_TITLE", "Distant Roost" },
            { "MAP_GOOLAKE_TITLE", "Abandoned Aqueduct" }, { "MAP_FOGGYSWAMP_TITLE", "Wetland Aspect" },
            { "MAP_FROZENWALL_TITLE", "Rallypoint Delta" }, { "MAP_WISPGRAVEYARD_TITLE", "Scorched Acres" },
            { "MAP_DAMPCAVE_TITLE", "Abyssal Depths" }, { "MAP_SHIPGRAVEYARD_TITLE", "Siren's Call" },
            { "MAP_SKYMEADOW_TITLE", "Sky Meadow" }, { "MAP_HELMINTHROOST_TITLE", "Helminth Hatchery" },
            { "ITEM_SYRINGE_NAME", "Soldier's Syringe" }, { "ITEM_HOOF_NAME", "Paul's Goat Hoof" },
            { "ITEM_CROWBAR_NAME", "Crowbar" }, { "ITEM_MEDKIT_NAME", "Medkit" }, { "ITEM_MUSHROOM_NAME", "Bustling Fungus" },
            { "ITEM_TOOTH_NAME", "Monster Tooth" }, { "ITEM_FEATHER_NAME", "Hopoo Feather" }, { "ITEM_BANDOLIER_NAME", "Bandolier" },
            { "ITEM_BEHEMOTH_NAME", "Brilliant Behemoth" }, { "EQUIPMENT_FRUIT_NAME", "Foreign Fruit" },
            { "CHEST1_NAME", "Chest" }, { "CHEST1_CONTEXT", "Open chest" }, { "CHEST2_NAME", "Large Chest" }, { "CHEST2_CONTEXT", "Open chest" },
            { "BARREL1_NAME", "Barrel" }, { "BARREL1_CONTEXT", "Open barrel" },
            { "SHRINE_CHANCE_NAME", "Shrine of Chance" }, { "SHRINE_CHANCE_CONTEXT", "Offer to the Shrine of Chance" },
            { "EQUIPMENTBARREL_NAME", "Equipment Barrel" }, { "EQUIPMENTBARREL_CONTEXT", "Open equipment barrel" },
            { "TELEPORTER_BEGIN_CONTEXT", "Activate Teleporter..?" }, { "TELEPORTER_EXIT_CONTEXT", "Enter Teleporter" },
            { "PLAYER_ACTIVATED_TELEPORTER", "The Teleporter has been activated." }, { "TELEPORTER_CHARGED", "The Teleporter is charged." },
            { "COMMANDO_BODY_NAME", "Commando" }, { "LEMURIAN_BODY_NAME", "Lemurian" }, { "BEETLE_BODY_NAME", "Beetle" },
            { "GOLEM_BODY_NAME", "Stone Golem" }, { "WISP_BODY_NAME", "Lesser Wisp" },
        };

        // Token text: the plug-ins' added strings first (R2API's language layer), then the game's; the token itself when unknown.
        public static string GetString(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? "";
            string added = R2API.LanguageAPI.Lookup(token);
            if (!string.IsNullOrEmpty(added) && added != token) return added;
            return english.TryGetValue(token, out var s) ? s : token;
        }

    }

    public static partial class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            return AkSoundEngine.PostEvent(soundString, gameObject);
        }

        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject) return "???";
            var body = bodyObject.GetComponent<CharacterBody>();
            // Only the base name token is used here; the game's version also puts elite modifier
            // words in front of an elite body's name.
            if (body && !string.IsNullOrEmpty(body.baseNameToken))
            {
                string s = Language.GetString(body.baseNameToken);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            string n = bodyObject.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(0, i) : n;
        }

    }

    public static partial class TeleportHelper
    {
        public static event Action<CharacterBody, Vector3> onTeleportedGlobal;

        // Moves the body so that its feet stand at the target; its motion stops.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            Vector3 offset = body.transform.position - body.footPosition;
            TeleportGameObject(body.gameObject, targetFootPosition + offset);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            onTeleportedGlobal?.Invoke(body, targetFootPosition);
        }

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            gameObject.transform.position = newPosition;
            var rb = gameObject.GetComponent<Rigidbody>();
            if (rb) { rb.position = newPosition; rb.velocity = Vector3.zero; }
        }

        // The nearest open ground node (for the body's hull) to the foot position; null without one.
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng)
        {
            var g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!g) return null;
            var hull = characterBodyOrPrefabComponent ? characterBodyOrPrefabComponent.hullClassification : HullClassification.Human;
            var n = g.FindClosestNodeWithFlagConditions(characterFootPosition, hull, Navigation.NodeFlags.None, Navigation.NodeFlags.None, false);
            if (g.GetNodePosition(n, out var p)) return p;
            return null;
        }
    }
}
