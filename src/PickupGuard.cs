/*
 * On a server, hooks the droplet and pickup creation paths so that, on the stage IsPelvitia
 * matches, a spawn point is tested with Fix and moved to an open ground node when it would rest
 * below the village or in an enclosed spot. The collision hook records the first contact's normal
 * in hitDroplet and hitNormal, which the InitializePickup hook then uses for that same droplet.
 * inDroplet is set around the original InitializePickup and around Recreate so the CreatePickup
 * hook skips points already handled. Start hooks fill Drops and Watch, which Backstop polls every
 * half second. Fix, Stuck and Safe turn on backface hits and restore the previous setting in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DorroRa
{
    // Keeps pickups on the village stage where a player can reach them.
    // Droplets and pickups are checked where they would come to rest and
    // moved to open ground when that spot is below the village or enclosed.
    // A backstop re-checks them and catches any that still fall out.
    public static class PickupGuard
    {
        /// <summary>
        /// Each hook reads this when it fires, so clearing it stops new checks and new entries in
        /// Watch and Drops, but entries already listed are still polled by Backstop.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Checked counts Fix calls; Moved counts moves made by Fix, the droplet backstop and
        /// Recreate; Last describes the most recent of those moves.
        /// </summary>
        public static int Checked;
        public static int Moved;
        public static string Last = "";
        /// <summary>
        /// Radius in metres for the ground nodes Stuck tests for line of sight; it is also printed
        /// in the reason text.
        /// </summary>
        private const float NodeSearch = 18f;
        /// <summary>
        /// Stuck and the pickup backstop use this height directly; the droplet backstop waits until
        /// -17.5, ten metres lower.
        /// </summary>
        private const float BelowY = -7.5f;

        /// <summary>
        /// Pickups created on the stage while this is a server; Backstop drops destroyed entries
        /// and the ones it re-creates.
        /// </summary>
        private static readonly List<GenericPickupController> Watch = new List<GenericPickupController>();
        /// <summary>
        /// Fixed time before which Backstop does nothing, giving the half-second spacing.
        /// </summary>
        private static float nextScan;
        public static void Install()
        {
            On.RoR2.PickupDropletController.OnCollisionEnter += (orig, self, col) =>
            {
                try
                {
                    // Cleared first so a skipped or failed collision leaves no stale droplet for
                    // InitializePickup to match.
                    hitDroplet = null;
                    if (Enabled && NetworkServer.active && self && col != null && col.contactCount > 0)
                    {
                        var c = col.GetContact(0);
                        var n = c.normal;
                        // Flips the normal so it points from the contact toward the droplet; a
                        // normal pointing into the surface gives a negative dot and is reversed.
                        if (Vector3.Dot(n, self.transform.position - c.point) < 0f) n = -n;
                        hitDroplet = self;
                        // A near-zero normal falls back to straight up, which makes Fix use a
                        // single downward cast.
                        hitNormal = n.sqrMagnitude > 0.01f ? n.normalized : Vector3.up;
                    }
                }
                catch (Exception) { hitDroplet = null; }
                // Recorded before orig runs, so InitializePickup finds the value if it is reached
                // for this droplet.
                orig(self, col);
            };
            On.RoR2.PickupDropletController.InitializePickup += (orig, self) =>
            {
                try
                {
                    if (Enabled && NetworkServer.active && self && IsPelvitia())
                    {
                        var p = self.transform.position;
                        // Only the droplet whose collision was recorded last gets its surface
                        // normal; any other is treated as resting on flat ground.
                        var n = self == hitDroplet ? hitNormal : Vector3.up;
                        if (Fix(ref p, "droplet", n))
                        {
                            self.transform.position = p;
                        }
                    }
                }
                catch (Exception e) { PelvitiaPlugin.Log("PICKUPGUARD droplet failed " + e.Message); }
                // While the original initializes, the CreatePickup hook skips this point, which
                // was already checked here.
                inDroplet = true;
                try { orig(self); } finally { inDroplet = false; }
            };
            On.RoR2.GenericPickupController.Start += (orig, self) =>
            {
                // The original runs first; the pickup is then registered for Backstop.
                orig(self);
                try
                {
                    if (Enabled && NetworkServer.active && self && IsPelvitia()) Watch.Add(self);
                }
                catch (Exception) { }
            };
            On.RoR2.PickupDropletController.Start += (orig, self) =>
            {
                orig(self);
                try
                {
                    if (Enabled && NetworkServer.active && self && IsPelvitia()) Drops.Add(self);
                }
                catch (Exception) { }
            };
            // Each Install call adds another set of hooks and another Backstop subscription, so it
            // is meant to run once.
            RoR2Application.onFixedUpdate += Backstop;
            On.RoR2.GenericPickupController.CreatePickup += (On.RoR2.GenericPickupController.orig_CreatePickup orig, ref GenericPickupController.CreatePickupInfo info) =>
            {
                try
                {
                    // inDroplet is true while a droplet or Recreate is creating this pickup; those
                    // positions were already handled.
                    if (Enabled && !inDroplet && NetworkServer.active && IsPelvitia())
                    {
                        var p = info.position;
                        if (Fix(ref p, "pickup", Vector3.up)) info.position = p;
                    }
                }
                catch (Exception e) { PelvitiaPlugin.Log("PICKUPGUARD pickup failed " + e.Message); }
                // The original runs even if the check throws, so a pickup is never lost to a
                // failed check.
                return orig(ref info);
            };
        }

        /// <summary>
        /// True when the current stage's scene definition is PelvitiaPlugin.Def or the active scene
        /// has that name.
        /// </summary>
        private static bool IsPelvitia()
        {
            return (RoR2.Stage.instance && RoR2.Stage.instance.sceneDef == PelvitiaPlugin.Def) ||
                   SceneManager.GetActiveScene().name == "pelvitia";
        }

        /// <summary>
        /// Lets Recreate read and write both public and non-public instance members.
        /// </summary>
        private static readonly BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // Twice a second: droplets that fall well below the village are put
        // back over open ground, and pickups that have fallen below it are
        // re-created there.
        private static void Backstop()
        {
            if (Watch.Count + Drops.Count == 0) return;
            if (Time.fixedTime < nextScan) return;
            nextScan = Time.fixedTime + 0.5f;
            // Off the server, both lists are emptied and nothing is moved.
            if (!NetworkServer.active) { Watch.Clear(); Drops.Clear(); return; }
            for (int i = Drops.Count - 1; i >= 0; i--)
            {
                var d = Drops[i];
                if (!d) { Drops.RemoveAt(i); continue; }
                var p = d.transform.position;
                // A droplet at y -12 is left falling; at y -20 outside PlayerSpace it is caught.
                if (p.y >= BelowY - 10f || PlayerSpace(p)) continue;
                // Removed before moving, so each droplet is handled at most once, and one with no
                // node found is dropped from the list as well.
                Drops.RemoveAt(i);
                try
                {
                    // The search starts at height 5 above the fall point rather than at its depth.
                    if (Safe(new Vector3(p.x, 5f, p.z), out var sp))
                    {
                        var rb = d.GetComponent<Rigidbody>();
                        // Velocity is cleared and both the body and transform are placed 1.5 above
                        // sp, which is already 0.6 above the node.
                        if (rb) { rb.velocity = Vector3.zero; rb.position = sp + Vector3.up * 1.5f; }
                        d.transform.position = sp + Vector3.up * 1.5f;
                        Moved++;
                        Last = "falling droplet " + p.ToString("F1") + " -> " + sp.ToString("F1");
                        PelvitiaPlugin.Log("PICKUPGUARD caught " + Last + " (it fell out of the village)");
                    }
                }
                catch (Exception e) { PelvitiaPlugin.Log("PICKUPGUARD droplet backstop failed " + e.Message); }
            }
            for (int i = Watch.Count - 1; i >= 0; i--)
            {
                var g = Watch[i];
                if (!g) { Watch.RemoveAt(i); continue; }
                var p = g.transform.position;
                // Pickups use BelowY itself, and are re-created instead of moved.
                if (p.y >= BelowY || PlayerSpace(p)) continue;
                // Removed first; the new pickup joins Watch again through the Start hook when the
                // same conditions hold.
                Watch.RemoveAt(i);
                try
                {
                    Recreate(g, p);
                }
                catch (Exception e) { PelvitiaPlugin.Log("PICKUPGUARD backstop failed " + e.Message); }
            }
        }

        private static void Recreate(GenericPickupController g, Vector3 p)
        {
            // With no node found the old pickup is left in place and is no longer watched.
            if (!Safe(new Vector3(p.x, 5f, p.z), out var npos)) return;
            // The old pickup's pickup and flags are copied onto the new
            // create info by reflection.
            var t = typeof(GenericPickupController);
            var info = new GenericPickupController.CreatePickupInfo
            {
                position = npos,
                rotation = Quaternion.identity,
            };
            // CreatePickupInfo is a struct, so it is boxed once for reflection to write into that
            // copy, then unboxed back into info.
            object bx = info;
            var ti = typeof(GenericPickupController.CreatePickupInfo);
            var gp = t.GetProperty("pickup", BF);
            var ip = ti.GetProperty("pickup", BF);
            // If either pickup property is absent, nothing is destroyed or created.
            if (gp == null || ip == null) return;
            ip.SetValue(bx, gp.GetValue(g, null), null);
            // Each pair names the old pickup's field and the matching create-info field; a pair
            // with either field absent is skipped.
            foreach (var pair in new[] { new[] { "Recycled", "recycled" }, new[] { "Duplicated", "duplicated" },
                                         new[] { "chestGeneratedFrom", "chest" } })
            {
                var a = t.GetField(pair[0], BF);
                var b = ti.GetField(pair[1], BF);
                if (a != null && b != null) b.SetValue(bx, a.GetValue(g));
            }
            info = (GenericPickupController.CreatePickupInfo)bx;
            // The old pickup is destroyed before the new one is created, and inDroplet keeps the
            // CreatePickup hook from checking npos again.
            NetworkServer.Destroy(g.gameObject);
            inDroplet = true;
            try
            {
                GenericPickupController.CreatePickup(ref info);
            }
            finally
            {
                inDroplet = false;
            }
            Moved++;
            Last = "fallen pickup " + p.ToString("F1") + " -> " + npos.ToString("F1");
            PelvitiaPlugin.Log("PICKUPGUARD re-created " + Last + " (it fell below the village)");
        }

        // Moves a point to open ground when it would come to rest below the
        // village or in an enclosed spot. Raycasts here hit backfaces, so a
        // point inside geometry still finds it.
        private static bool Fix(ref Vector3 p, string what, Vector3 nrm)
        {
            Checked++;
            // p0 keeps the original point for the log; rest and lift default to it when a cast
            // finds nothing.
            var p0 = p;
            var rest = p;
            var lift = p;
            bool unsupAt; bool unsupOut;
            var backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                // Sphere of radius 0.15 cast 2000 m down on the world layer, starting 0.3 along
                // the surface normal and 0.2 up, to find where the item settles after leaving that
                // surface.
                unsupAt = !Physics.SphereCast(p + nrm * 0.3f + Vector3.up * 0.2f, 0.15f, Vector3.down,
                    out var h0, 2000f, LayerIndex.world.mask);
                if (!unsupAt) rest = h0.point + Vector3.up * 0.3f;
                // With an upward normal the second cast would repeat the first, so its results are
                // reused.
                if (nrm == Vector3.up)
                {
                    unsupOut = unsupAt;
                    lift = rest;
                }
                else
                {
                    // Second cast straight down from the point itself, without the normal offset;
                    // lift is where that lands.
                    unsupOut = !Physics.SphereCast(p + Vector3.up * 0.2f, 0.15f, Vector3.down,
                        out var h1, 2000f, LayerIndex.world.mask);
                    if (!unsupOut) lift = h1.point + Vector3.up * 0.3f;
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
            // The first matching test gives the reason: no floor, then the resting point, then the
            // straight-drop point, then the nudged point itself.
            string why;
            if (unsupAt)
            {
                why = "nothing below it: would fall out of the village";
            }
            else if (Stuck(rest, out why))
            {
                why = "would come to rest at " + rest.ToString("F1") + ": " + why;
            }
            else if (nrm != Vector3.up && !unsupOut && Stuck(lift, out why))
            {
                why = "would come to rest at " + lift.ToString("F1") + ": " + why;
            }
            else if (nrm != Vector3.up && Stuck(p + nrm * 0.3f, out why))
            {
                why = "hit an enclosed spot: " + why;
            }
            else
            {
                // Nothing wrong was found, so p is left unchanged.
                return false;
            }
            // Searching from rest, which equals p when nothing was hit below.
            if (!Safe(rest, out var q))
            {
                PelvitiaPlugin.Log("PICKUPGUARD " + what + " stuck at " + p0.ToString("F1") + " (" + why + ") but no outdoor node found");
                // No node was found, so the caller keeps its original position.
                return false;
            }
            Moved++;
            Last = what + " " + p0.ToString("F1") + " -> " + q.ToString("F1") + " (" + why + ")";
            PelvitiaPlugin.Log("PICKUPGUARD moved " + Last);
            p = q;
            return true;
        }

        // A point outside the player space is stuck when it is below the
        // village, or when it is roofed, little of the sky is open from it
        // and none of the nearest ground nodes is in sight.
        public static bool Stuck(Vector3 p, out string why)
        {
            why = "";
            // Points inside PlayerSpace are never stuck.
            if (PlayerSpace(p))
            {
                return false;
            }
            if (p.y < BelowY)
            {
                why = "below the village";
                return true;
            }
            var gr = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            // Without a ground graph only the below-the-village test applies.
            if (!gr) return false;
            var backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                // No roof within 80 m means the point is open.
                if (!Physics.Raycast(p + Vector3.up * 0.3f, Vector3.up, out var roof, 80f, LayerIndex.world.mask))
                {
                    return false;
                }
                int sky = Escapes(p, 3);
                // Three open-sky rays are enough to count the point as open, so Escapes stops
                // there.
                if (sky >= 3) return false;
                var nodes = Nodes(gr, p, NodeSearch);
                int looked = 0;
                foreach (var n in nodes)
                {
                    // At most the 24 nearest nodes are tested; the first one in sight clears the
                    // point.
                    if (looked++ >= 24) break;
                    if (Sees(p, n)) return false;
                }
                why = "enclosed: covered " + roof.distance.ToString("0.0") + " m (" + (roof.collider ? roof.collider.name : "?") + "), " +
                      sky + " of 48 rays reach the sky, no ground node in sight within " + NodeSearch + " m (" + nodes.Count + " nodes)";
                return true;
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
        }

        // Whether a node is in line of sight from a point, at two heights.
        private static bool Sees(Vector3 p, Vector3 np)
        {
            // One line goes from 1 m above the point to 1.2 m above the node, the other runs level
            // at 2 m; either one being clear counts as sight.
            return !Physics.Linecast(p + Vector3.up, np + Vector3.up * 1.2f, LayerIndex.world.mask) ||
                   !Physics.Linecast(p + Vector3.up * 2, np + Vector3.up * 2, LayerIndex.world.mask);
        }

        // Counts the rays from just above a point that reach open sky:
        // sixteen headings at each of three altitudes, stopping once enough
        // have been found.
        public static int Escapes(Vector3 p, int enough)
        {
            int n = 0;
            var o = p + Vector3.up * 0.6f;
            foreach (float alt in new[] { 60f, 30f, 0f })
            {
                float ca = Mathf.Cos(alt * Mathf.Deg2Rad);
                float sa = Mathf.Sin(alt * Mathf.Deg2Rad);
                for (int i = 0; i < 16; i++)
                {
                    // Headings step by pi/8 (22.5 degrees); raised rings shift half a step, so at
                    // 60 degrees the first heading is 11.25 degrees and they sit between the
                    // horizon rays.
                    float h = (i + (alt != 0.0f ? 0.5f : 0.0f)) * Mathf.PI / 8f;
                    // Unit direction: cos of the altitude spread over the horizontal heading, sin
                    // of it as height; altitude 0 gives a level ray.
                    var d = new Vector3(Mathf.Cos(h) * ca, sa, Mathf.Sin(h) * ca);
                    // A ray counts as reaching the sky when it hits no world geometry within 70 m.
                    if (!Physics.Raycast(o, d, 70f, LayerIndex.world.mask))
                    {
                        if (++n >= enough) return n;
                    }
                }
            }
            return n;
        }

        // The nearest ground node outside the player space with open sky
        // above it, searched in growing radii; false when there is none.
        private static bool Safe(Vector3 p, out Vector3 q)
        {
            q = p;
            var gr = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!gr) return false;
            var backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                // Radii 40, 120 and 400 m; the node lists come nearest first, so the first node
                // that passes within the smallest radius wins.
                foreach (float r in new[] { 40f, 120f, 400f })
                {
                    foreach (var n in Nodes(gr, p, r))
                    {
                        if (PlayerSpace(n)) continue;
                        // A node needs 60 m of clear space above it.
                        if (Physics.Raycast(n + Vector3.up * 0.3f, Vector3.up, 60f, LayerIndex.world.mask)) continue;
                        // The point returned is 0.6 m above the node.
                        q = n + Vector3.up * 0.6f;
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
        }

        // Graph nodes within a radius of a position, nearest to it first.
        private static List<Vector3> Nodes(NodeGraph gr, Vector3 p, float r)
        {
            var list = new List<Vector3>();
            // Nodes for the human hull, from distance 0 up to r.
            foreach (var idx in gr.FindNodesInRange(p, 0f, r, HullMask.Human))
            {
                if (gr.GetNodePosition(idx, out var np)) list.Add(np);
            }
            // Sorted by squared distance, which orders the same way as distance.
            list.Sort((a, b) => (a - p).sqrMagnitude.CompareTo((b - p).sqrMagnitude));
            return list;
        }

        // The space a character walks through: inside a door's room or
        // under the gallery's roof.
        private static bool PlayerSpace(Vector3 p)
        {
            foreach (var d in Doors.List)
            {
                // Doors flagged renderOnly, hitOnly or cutOnly add no room.
                if (d.renderOnly || d.hitOnly || d.cutOnly) continue;
                var l = d.Local(p);
                // Inside when |l.x| is within half of roomW plus 0.5, l.z is between 1 and -(cutIn
                // + depth) - 0.5, and l.y is between -1.5 and roomH + 0.5.
                if (Mathf.Abs(l.x) < d.roomW / 2f + 0.5f &&
                    l.z < 1.0f && l.z > -(d.cutIn + d.depth) - 0.5f &&
                    l.y > -1.5f && l.y < d.roomH + 0.5f)
                {
                    return true;
                }
            }
            // Inside this box, only heights from -7 up to 0 count as player space.
            if (p.x > 287f && p.x < 298.2f && p.z > 102f && p.z < 121.2f && p.y > -7)
            {
                return p.y < 0f;
            }
            return false;
        }
        /// <summary>
        /// hitNormal and hitDroplet pass the last collision from the collision hook to the
        /// InitializePickup hook.
        /// </summary>
        private static Vector3 hitNormal = Vector3.up;
        private static PickupDropletController hitDroplet;
        /// <summary>
        /// True while a droplet initializes or Recreate creates a pickup, so the CreatePickup hook
        /// skips those points.
        /// </summary>
        private static bool inDroplet;
        /// <summary>
        /// Droplets started on the stage while this is a server, polled by Backstop until they are
        /// destroyed or caught.
        /// </summary>
        private static readonly List<PickupDropletController> Drops = new List<PickupDropletController>();
    }
}
