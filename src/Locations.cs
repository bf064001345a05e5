using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DorroRa {

/// <summary>One entry of Locations.json.</summary>
[Serializable]
public sealed class Loc {
    public string id, name, kind, district, note, card;
    public float x, y, z, r;
    public float tx, ty, tz;    // pad target
    /// <summary>
    /// An apex of 0 or below gets the default of 5 when pads are built.
    /// </summary>
    public float apex;          // pad apex height (0 = default)
    public float d, o, oh, b, cy;
    public bool safe, hidden;
}

/// <summary>Map grid: column letters from x0 eastwards, row numbers from z0 southwards.</summary>
[Serializable]
public sealed class LocGrid {
    /// <summary>
    /// Defaults apply whenever the file has no grid, or there is no file at all.
    /// </summary>
    public float x0 = -560f;
    public float z0 = 400f;
    public float cell = 100f;
    public int cols = 12;
    public int rows = 12;
}

[Serializable]
public sealed class LocFile {
    public LocGrid grid = new LocGrid();
    public List<Loc> locations = new List<Loc>();
}

/// <summary>
/// Location list loaded from Locations.json in the asset folder. When present
/// it replaces the built-in jump pads and teleporter plazas.
/// </summary>
public static class Locations {
    public static LocFile Data;
    public static string Source = "none";

    public static IEnumerable<Loc> Kind(string k) =>
        Data == null ? Enumerable.Empty<Loc>() : Data.locations.Where(l => l.kind == k);

    public static void Load() {
        string path = Path.Combine(PelvitiaPlugin.AssetDir, "Locations.json");
        try {
            if (File.Exists(path)) {
                Data = JsonUtility.FromJson<LocFile>(File.ReadAllText(path));
                Source = path;
            }
        } catch (Exception e) {
            PelvitiaPlugin.Log("LOCATIONS load failed " + e.Message);
            // A parse failure leaves the built-in pad and plaza lists untouched.
            Data = null;
        }
        // An empty location list counts as no file, so nothing built in gets cleared.
        if (Data == null || Data.locations == null || Data.locations.Count == 0) {
            Data = null;
            PelvitiaPlugin.Log("LOCATIONS none (built-in lists used)");
            return;
        }
        PelvitiaPlugin.Log("LOCATIONS " + Data.locations.Count + " from " + path + " kinds="
                         + string.Join(",", Data.locations.GroupBy(l => l.kind).Select(g => g.Key + ":" + g.Count())));

        var pads = Kind("pad").ToList();
        if (pads.Count > 0) {
            // Built-in pads are replaced only when the file defines at least one pad; other kinds
            // never clear them.
            Traversal.Pads.Clear();
            foreach (var l in pads)
                Traversal.Pads.Add(new Traversal.PadDef {
                    id = l.id, note = l.name,
                    at = new Vector3(l.x, l.y, l.z), target = new Vector3(l.tx, l.ty, l.tz),
                    apexAbove = l.apex > 0f ? l.apex : 5f, safe = l.safe, hidden = l.hidden
                });
        }
        var plazas = Kind("teleporter").ToList();
        if (plazas.Count > 0) {
            NavBake.TeleporterPlazas.Clear();
            // The Vector3 packs x, z and radius, not a world position.
            foreach (var l in plazas) NavBake.TeleporterPlazas.Add(new Vector3(l.x, l.z, l.r));   // (x, z, radius)
        }
    }

    /// <summary>Grid cell name ("C4") of a world x/z position.</summary>
    public static string GridCell(float x, float z) {
        var g = Data != null ? Data.grid : new LocGrid();
        int col = Mathf.FloorToInt((x - g.x0) / g.cell);
        // Rows count from 1 going south; with defaults, z 400 to 300.01 is row 1 and x -560 to
        // -460.01 is column A.
        int row = Mathf.FloorToInt((g.z0 - z) / g.cell) + 1;
        // Columns beyond letter Z, or west of x0, print as "?".
        return (col >= 0 && col < 26 ? ((char)('A' + col)).ToString() : "?") + row;
    }

    /// <summary>The n locations nearest to p on the ground plane, with their distances.</summary>
    public static List<KeyValuePair<Loc, float>> Nearest(Vector3 p, int n) {
        if (Data == null) return new List<KeyValuePair<Loc, float>>();
        // Grid entries are excluded; distance ignores height, and fewer than n come back when the
        // list is shorter.
        return Data.locations
            .Where(l => l.kind != "grid")
            .Select(l => new KeyValuePair<Loc, float>(l, Mathf.Sqrt((l.x - p.x) * (l.x - p.x) + (l.z - p.z) * (l.z - p.z))))
            .OrderBy(k => k.Value)
            .Take(n)
            .ToList();
    }
}
}
