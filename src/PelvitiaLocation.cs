using System.Collections.Generic;
using UnityEngine;

namespace DorroRa {
/// <summary>
/// A named place in the village. While enabled it is registered by id in
/// <see cref="All"/>, so consumers can look it up with <see cref="Find"/>.
/// </summary>
public sealed class PelvitiaLocation : MonoBehaviour {
    public string id;
    public string displayName;      // player-facing name
    public float radius;            // arrival radius
    public bool reconstructed;      // true where the Storm 1 data had no such place
    public string source;           // where the data came from

    /// <summary>
    /// Re-enabling re-registers, so the most recently enabled instance with an id wins the slot.
    /// </summary>
    void OnEnable() { if (!string.IsNullOrEmpty(id)) All[id] = this; }
    void OnDisable() {
        // Only removes the entry if it still points at this instance, so disabling an older
        // duplicate does not unregister the newer one.
        if (!string.IsNullOrEmpty(id) && All.TryGetValue(id, out var c) && c == this)
            All.Remove(id);
    }

    /// <summary>
    /// Shared across all scenes; entries for destroyed objects stay only until their OnDisable
    /// runs.
    /// </summary>
    public static readonly Dictionary<string, PelvitiaLocation> All = new Dictionary<string, PelvitiaLocation>();
    public static PelvitiaLocation Find(string id) => All.TryGetValue(id, out var c) ? c : null;

    /// <summary>
    /// The built-in location list. Entries that have not been placed yet
    /// simply stay unresolved until they appear in All.
    /// </summary>
    public static readonly List<Def> Defs = new List<Def> {
        // --- Storm 1 village places ---
        new Def { id = "main_gate",         name = "Main Gate (A-Un Gate)",         x =  27.5f, z = -416f, r = 25f,  source = "sa00ff + sa00z wall" },
        new Def { id = "main_street",       name = "Main Street",                   x =  27.5f, z = -340f, r = 40f,  source = "sa00tt / ff" },
        new Def { id = "hokage_residence",  name = "Hokage Residence",              x =   0f,   z =   44f, r = 45f,  source = "sa00c" },
        new Def { id = "hokage_rock",       name = "Hokage Rock (Hokage Monument)", x =  16.5f, z =  143f, r = 120f, y = 130f, source = "sa00z rock00-03, fri/sec/hkg/fou" },
        new Def { id = "ichiraku",          name = "Ichiraku Ramen",                x = -34f,   z = -174f, r = 12f,  source = "sa00w (sa00wart00 menu, ramen ichiraku sign)" },
        // Identified by layout (school complex beside the Hokage Residence);
        // the data has no sign text for it.
        new Def { id = "academy",           name = "Ninja Academy",                 x = -112f,  z =   40f, r = 55f,  source = "sa00b (identified by layout: school complex beside the Hokage Residence; no sign text in data)" },
        new Def { id = "chunin_arena",      name = "Chunin Exams Arena (village exterior)", x = -323f, z = -110f, r = 60f, source = "sa00h" },

        // --- Reconstructed places (Storm 1 had the land, not the content) ---
        new Def { id = "yamanaka_flowers",  name = "Yamanaka Flowers",              x = -160f,  z = -192f, r = 12f,  source = "sa00ll (sa00llart120-137)" },
        new Def { id = "uchiha_district",   name = "Uchiha District (reconstructed)", x = 253f, z = 69f, r = 60f, rec = true,
                  source = "reconstructed: clan compound of traditional houses built from Storm 1 textures (no Uchiha district found in the Storm 1 village data; visual survey)" },
        new Def { id = "intelligence_division", name = "Intelligence Division (interpretation)", x = 74f, z = -5f, r = 35f, rec = true,
                  source = "interpretation: secure walled compound + gatehouse around a free-standing block east of the Hokage Residence (sector e)" },
    };

    /// <summary>
    /// Plain value carrier for the built-in list; y is the only field with a special value.
    /// </summary>
    public struct Def {
        public string id, name, source;
        public float x, z, r;
        public bool rec;
        public float y;     // 0 = ground it with a raycast
    }

    /// <summary>
    /// Place the given locations under <paramref name="parent"/> at their world
    /// x/z. Height comes from a downward raycast onto world geometry, except
    /// where a def pins y explicitly (the Hokage Rock, whose top cap would
    /// otherwise catch the ray).
    /// </summary>
    public static void Place(Transform parent, IEnumerable<Def> defs) {
        foreach (var d in defs) {
            var pos = new Vector3(d.x, d.y, d.z);
            // The ray starts at height 300 and runs 600 down, so ground between +300 and -300 is
            // found; on a miss the location stays at y 0.
            if (d.y == 0f && Physics.Raycast(new Vector3(d.x, 300f, d.z), Vector3.down,
                    out RaycastHit hit, 600f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            var go = new GameObject("Location_" + d.id);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var loc = go.AddComponent<PelvitiaLocation>();
            loc.id = d.id; loc.displayName = d.name; loc.radius = d.r;
            loc.reconstructed = d.rec; loc.source = d.source;
            // Registers at once rather than waiting for OnEnable, so Find works even when the
            // parent is inactive.
            if (!string.IsNullOrEmpty(loc.id)) All[loc.id] = loc;
            // F1 formats each coordinate with one decimal, for example (27.5, 12.0, -416.0).
            PelvitiaPlugin.Log("LOCATION " + d.id + " at " + pos.ToString("F1") + (d.rec ? " (reconstructed)" : ""));
        }
    }
}
}
