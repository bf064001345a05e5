/*
 * When both this class and Doors are enabled, appends two fixed door entries to the shared Doors
 * list. Their ids are the NAKA-EGG and ICH-EGG egg ids with suffixes.
 */
using UnityEngine;

namespace DorroRa
{
    public static class EggCuts
    {
        public static bool Enabled = true;

        public static void Add()
        {
            // Each call appends both entries again, because List.Add does not check ids.
            if (!Enabled || !Doors.Enabled) return;

            Doors.List.Add(new Doors.Door
            {
                id = "NAKA-EGG_stairwell", name = "Naka Shrine stairwell through the ground",
                c = new Vector3(292.6f, -0.6f, 97.8f), yaw = 0f, w = 3.8999999f, h = 1.2f,
                below = 0f, cutIn = 2.8f, cutOut = 2.8f, renderOut = 2.8f, depth = 0f, roomW = 0f,
                cutOnly = true
            });

            Doors.List.Add(new Doors.Door
            {
                id = "ICH-EGG_stallbox", name = "Ichiraku stall collision",
                c = new Vector3(-35.05f, 6.62f, -186.35f), yaw = 0f, w = 7.6f, h = 3.88f,
                below = 0f, cutIn = 4.6f, cutOut = 4.6f, renderOut = 0f, depth = 0f, roomW = 0f,
                hitOnly = true
            });
        }
    }
}
