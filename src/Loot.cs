/*
 * Preloads the reward spawn cards named by loot locations, then spawns one interactable per
 * location on the server each time the director finishes populating this stage. Install must run
 * once to register both handlers. The teleporter handler reserves the ground nodes around the
 * teleporter, and the post-populate handler calls Spawn. The shared cards dictionary maps each
 * card address to its loaded asset, or to null while that load is still pending. Spawn therefore
 * depends on the loads started in Preload having completed.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DorroRa {
    // Rooftop reward interactables: spawn cards named by the scene's loot locations are
    // preloaded by address, then placed directly at each marker after a downward world
    // raycast finds the surface below it.
    public static class Loot {
        public static void Preload() {
            if (Locations.Data == null) Locations.Load();
            foreach (var l in Locations.Kind("loot")) {
                var key = l.card;
                // Locations without a card address are skipped. A later location with the same
                // address reuses the load that was already started.
                if (string.IsNullOrEmpty(key) || cards.ContainsKey(key)) continue;
                // Reserving the key with null at once keeps duplicates out while the asynchronous
                // load is pending. Spawn treats a null entry as a missing card.
                cards[key] = null;
                Addressables.LoadAssetAsync<InteractableSpawnCard>(key).Completed +=
                    h => { cards[key] = h.Result; PelvitiaPlugin.Log($"LOOT preload {key}={(h.Result ? h.Result.name : "null")}"); };
            }
        }

        public static void Install() {
            // Mark every ground node within 10 m of the teleporter as occupied, before the
            // scene is populated, so the director places no interactables on its platform.
            On.RoR2.SceneDirector.PlaceTeleporter += (orig, self) => {
                orig(self);
                try {
                    // The hook continues if either the stage's scene definition matches the
                    // plugin's or the active scene has that name, and returns otherwise.
                    if (!(Stage.instance && Stage.instance.sceneDef == PelvitiaPlugin.Def) && SceneManager.GetActiveScene().name != "pelvitia") return;
                    // The teleporter instance is read by reflection from the director. If the
                    // field is absent or unset, tp is null and the next check returns.
                    var tp = typeof(SceneDirector).GetField("teleporterInstance", System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.GetValue(self) as GameObject;
                    var grounds = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                    if (!tp || !grounds || !DirectorCore.instance) return;
                    var occ = grounds.FindNodesInRange(tp.transform.position, 0f, 10f, HullMask.None);
                    int n = 0;
                    foreach (var ni in occ) { DirectorCore.instance.AddOccupiedNode(grounds, ni); n++; }
                    PelvitiaPlugin.Log($"TELEPORTER at {tp.transform.position:F0}: {n} nodes within 10 m marked occupied (no interactables on the platform)");
                } catch (Exception e) { PelvitiaPlugin.Log($"TELEPORTER occupy failed {e.Message}"); }
            };
            SceneDirector.onPostPopulateSceneServer += sd => {
                try { if ((Stage.instance && Stage.instance.sceneDef == PelvitiaPlugin.Def) || SceneManager.GetActiveScene().name == "pelvitia") Spawn(); }
                catch (Exception e) { PelvitiaPlugin.Log($"LOOT failed {e}"); }
            };
        }

        /// <summary>
        /// Keyed by card address and filled by the completion callbacks in Preload. Entries are
        /// never removed.
        /// </summary>
        static readonly Dictionary<string, InteractableSpawnCard> cards = new Dictionary<string, InteractableSpawnCard>();

        static void Spawn() {
            if (!DirectorCore.instance) return;
            int placed = 0;
            // The seed comes from the stage RNG when a run exists, so placements follow the run
            // seed. Outside a run the seed is the constant 1.
            var rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 1);
            // A single anchor object is moved to each location in turn and destroyed after the
            // loop.
            var anchorObj = new GameObject("PelvitiaLootAnchor");
            foreach (var l in Locations.Kind("loot")) {
                if (string.IsNullOrEmpty(l.card) || !cards.TryGetValue(l.card, out var card) || !card) {
                    PelvitiaPlugin.Log($"LOOT missing card {l.card}");
                    continue;
                }
                // The ray starts 6 m above the marker and reaches 30 m, so it finds world geometry
                // from 6 m above to 24 m below it. For a marker at y=50 it searches from 56 down
                // to 26, and on a miss the height 50 is kept.
                var pos = new Vector3(l.x, l.y + 6f, l.z);
                if (Physics.Raycast(pos, Vector3.down, out var hit, 30f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore)) {
                    pos = hit.point;
                }
                else pos.y = l.y;
                anchorObj.transform.position = pos;
                anchorObj.transform.rotation = Quaternion.Euler(0, l.r, 0);
                var rule = new DirectorPlacementRule() {
                    placementMode = DirectorPlacementRule.PlacementMode.Direct,
                    spawnOnTarget = anchorObj.transform
                };
                var req = new DirectorSpawnRequest(card, rule, rng);

                GameObject go = DirectorCore.instance.TrySpawnObject(req);
                if (go) {
                    // Yaw is set again on the spawned object so it ends up facing the marker's
                    // direction whatever orientation the spawn produced.
                    go.transform.rotation = Quaternion.Euler(0, l.r, 0);
                    placed++;
                    PelvitiaPlugin.Log($"LOOT {l.id} {card.name} at {pos:F1}");
                } else {
                    PelvitiaPlugin.Log($"LOOT failed to place {l.id} {card.name} at {pos:F1}");
                }
            }
            UnityEngine.Object.Destroy(anchorObj);
            PelvitiaPlugin.Log($"LOOT rooftop rewards placed={placed}");
        }
    }
}
