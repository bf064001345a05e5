// Stand-in for RoR2's SceneDef, SceneCollection, SceneCatalog, SceneType and SceneIndex — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu = 0, Stage = 1, Cutscene = 2, Intermission = 3, TimedIntermission = 4, UntimedStage = 5 }

    public enum SceneIndex { Invalid = -1 }

    public partial class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName;
        public SceneType sceneType;
        public bool isOfflineScene;
        public string nameToken;
        public string subtitleToken;
        public string loreToken;
        public string portalSelectionMessageString;
        public Texture previewTexture;
        public int stageOrder;
        public Color environmentColor = Color.white;
        public bool shouldIncludeInLogbook = true;
        public bool validForRandomSelection = true;
        public MusicTrackDef mainTrack;
        public MusicTrackDef bossTrack;
        public SceneCollection destinationsGroup;
        public SceneCollection loopedDestinationsGroup;
        public override string ToString() => cachedName ?? base.ToString();
    }

    public partial class SceneCollection : ScriptableObject
    {
        [Serializable]
        public partial struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        [SerializeField] private SceneEntry[] _sceneEntries = new SceneEntry[0];
        public SceneEntry[] sceneEntries => _sceneEntries;

        public void SetSceneEntries(IList<SceneEntry> entries)
        {
            _sceneEntries = new SceneEntry[entries.Count];
            entries.CopyTo(_sceneEntries, 0);
        }

        // Adds every entry the run may pick (valid for random selection) to the selection.
        public void AddToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            foreach (var e in _sceneEntries)
            {
                if (!e.sceneDef || !e.sceneDef.validForRandomSelection) continue;
                if (canAdd != null && !canAdd(e.sceneDef)) continue;
                dest.AddChoice(e.sceneDef, e.weight);
            }
        }
    }

    public static partial class SceneCatalog
    {
        private static SceneDef[] indexToSceneDef = new SceneDef[0];
        private static readonly Dictionary<string, SceneDef> nameToSceneDef = new Dictionary<string, SceneDef>(StringComparer.Ordinal);

        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static IReadOnlyList<SceneDef> allSceneDefs => indexToSceneDef;
        public static SceneDef mostRecentSceneDef { get; private set; }
        public static event Action<SceneDef> onMostRecentSceneDefChanged;

        // Fills the catalog: each def gets its index in order; later defs with a taken name are skipped.
        public static void SetSceneDefs(IEnumerable<SceneDef> defs)
        {
            var list = new List<SceneDef>();
            nameToSceneDef.Clear();
            foreach (var d in defs)
            {
                if (!d || string.IsNullOrEmpty(d.cachedName) || nameToSceneDef.ContainsKey(d.cachedName)) continue;
                d.sceneDefIndex = (SceneIndex)list.Count;
                list.Add(d);
                nameToSceneDef[d.cachedName] = d;
            }
            indexToSceneDef = list.ToArray();
        }

        public static SceneDef FindSceneDef(string name)
        {
            if (name == null) return null;
            return nameToSceneDef.TryGetValue(name, out var d) ? d : null;
        }

        public static SceneDef GetSceneDefFromSceneName(string sceneName) => FindSceneDef(sceneName);

        public static SceneDef GetSceneDefForCurrentScene() =>
            FindSceneDef(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

        // Called by the scene change: remembers the stage def of the scene that became active.
        public static void OnActiveSceneChanged(string sceneName)
        {
            var d = FindSceneDef(sceneName);
            mostRecentSceneDef = d;
            onMostRecentSceneDefChanged?.Invoke(d);
        }
    }
}
