// Stand-in for small RoR2 types of the UI, Skills, Stats, Projectile, CharacterSpeech, CameraModes, Audio and Artifacts namespaces — not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
    public partial class HGTextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
    }
}

namespace RoR2.UI.MainMenu
{
    public partial class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance;
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public Sprite icon;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public EntityStates.InterruptPriority interruptPriority = EntityStates.InterruptPriority.Any;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
    }
}

namespace RoR2.Stats
{
    public partial class StatDef
    {
        public readonly string name;
        public StatDef() { name = ""; }
        public StatDef(string name) { this.name = name; }
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
    }
}

namespace RoR2.CharacterSpeech
{
    public partial class CharacterSpeechController : MonoBehaviour
    {
        public CharacterBody currentCharacterBody { get; set; }
    }
}

namespace RoR2.CameraModes
{
    public abstract partial class CameraModeBase
    {
        public class InstanceData
        {
            public PitchYawPair currentPitchYaw;
            public PitchYawPair pitchYawVelocity;
            public Vector3 idealLocalCameraPos;
        }
        // Per-rig data, keyed by the CameraRigController (the game keeps its per-instance data in a dictionary).
        protected readonly Dictionary<object, InstanceData> instanceDataDictionary = new Dictionary<object, InstanceData>();
        public InstanceData GetInstanceData(object key)
        {
            if (!instanceDataDictionary.TryGetValue(key, out var d)) instanceDataDictionary[key] = d = new InstanceData();
            return d;
        }
    }

    public partial class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();
    }
}

namespace RoR2.Audio
{
    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName = "";
        public uint akId;
    }
}

namespace RoR2.Artifacts
{
    public static partial class DoppelgangerInvasionManager
    {
        public static bool enabled;
    }
}
