// Stand-in for small RoR2 types of the UI, Skills, Stats, Projectile, CharacterSpeech, CameraModes, Audio and Artifacts namespaces — not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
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
    }
}

namespace RoR2.Stats
{
    public partial class StatDef
    {
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
    }
}

namespace RoR2.CharacterSpeech
{
    public partial class CharacterSpeechController : MonoBehaviour
    {
    }
}

namespace RoR2.CameraModes
{
    public abstract partial class CameraModeBase
    {
        public class InstanceData
        {
            public PitchYawPair currentPitchYaw;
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
    }
}

namespace RoR2.Artifacts
{
    public static partial class DoppelgangerInvasionManager
    {
        public static bool enabled;
    }
}
