/*
 * Holds the data for each egg and builds the fixed set of them. EggDef stores an id, prompt text,
 * kind, position with yaw and box size, timing, the oncePerPlayer and shared flags, an optional
 * body-name string and seat points; Forward and Right turn the yaw into direction vectors.
 * EggDefs.Load rebuilds the list from coded values, then moves every egg that has an "egg"
 * placement in Locations, shifting its seats by the same offset. Get finds a def by id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorroRa
{
    public sealed class EggDef
    {
        public string id;
        public string prompt;
        public string name;
        public EggKind kind;
        public Vector3 pos;
        public float yaw;
        /// <summary>
        /// This default box and these timings apply to any def that does not set its own.
        /// </summary>
        public Vector3 box = new Vector3(1.6f, 2f, 1.6f);
        public float duration = 5f;
        public float approach = 1.4f;
        public bool oncePerPlayer;
        public bool shared;
        /// <summary>
        /// Body names in a single comma-separated string, as in the Madara def. It is null when
        /// unset.
        /// </summary>
        public string onlyBodies;
        /// <summary>
        /// It stays 0 unless set; only the Ramen and Chair defs set it.
        /// </summary>
        public float seatTop;
        public readonly List<Vector3> seats = new List<Vector3>();

        /// <summary>
        /// Yaw is in degrees about world Y: at yaw 90, Forward is (1, 0, 0) and Right is (0, 0,
        /// −1).
        /// </summary>
        public Vector3 Forward => Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        public Vector3 Right => Quaternion.Euler(0, yaw, 0) * Vector3.right;
    }

    public static class EggDefs
    {
        public static readonly List<EggDef> All = new List<EggDef>();

        /// <summary>
        /// This is a linear scan: the first def with a matching id wins, and an unknown id gives
        /// null.
        /// </summary>
        public static EggDef Get(string id)
        {
            foreach (var d in All) if (d.id == id) return d;
            return null;
        }

        public static void Load()
        {
            // Clearing first lets Load run again without duplicating defs.
            All.Clear();

            var ich = new EggDef
            {
                id = "ICH-EGG", kind = EggKind.Ramen, name = "Ichiraku Ramen",
                prompt = "Enter Ichiraku Ramen", pos = new Vector3(-35.05f, 7.60f, -190.90f),
                yaw = 0f, box = new Vector3(6.6f, 2.2f, 1.6f), duration = 7.5f,
                approach = 1.6f, oncePerPlayer = true, seatTop = 0.81f
            };
            // Six seats sit in a row along X at one height and depth, about 0.98 apart.
            foreach (var x in new[] { -37.51f, -36.52f, -35.55f, -34.57f, -33.59f, -32.60f })
                ich.seats.Add(new Vector3(x, 6.54f, -189.45f));
            All.Add(ich);

            // The hat and seat are placed from a chair point 0.8 along the 135° forward. Here fwd
            // ≈ (0.707, 0, −0.707) and right ≈ (−0.707, 0, −0.707), so chair ≈ (−334.13, 22.77,
            // −36.97).
            var fwd = Quaternion.Euler(0, 135, 0) * Vector3.forward;
            var right = Quaternion.Euler(0, 135, 0) * Vector3.right;
            var chair = new Vector3(-334.7f, 22.77f, -36.40f) + fwd * 0.80f;

            var hat = new EggDef
            {
                id = "HAT-EGG", kind = EggKind.Hat, name = "Hokage hat",
                prompt = "Assume the Hokage's Duties",
                pos = chair + right * 1.5f + Vector3.up * 0.9f, yaw = 135f,
                box = new Vector3(1.2f, 1.6f, 1.2f), duration = 1.6f, approach = 1.0f,
                oncePerPlayer = true
            };
            // The hat sits 1.5 to the chair's right and 0.9 up, and its seat is 1.5 right and 0.9
            // back from the chair.
            hat.seats.Add(chair + right * 1.5f - fwd * 0.9f);
            All.Add(hat);

            var sit = new EggDef
            {
                id = "HAT-CHAIR", kind = EggKind.Chair, name = "Hokage's seat",
                prompt = "Sit in the Hokage's Seat", pos = chair + Vector3.up * 0.60f,
                yaw = 135f, box = new Vector3(1.4f, 1.8f, 1.4f), duration = 9f, approach = 1.4f,
                seatTop = 0.50f
            };
            sit.seats.Add(chair);
            All.Add(sit);

            var surv = new EggDef
            {
                id = "SURVEY-EGG", kind = EggKind.Survey, name = "Survey the Hidden Leaf",
                prompt = "Survey the Hidden Leaf", pos = new Vector3(-4.36f, 38.60f, -6.23f),
                yaw = 215f, box = new Vector3(1.4f, 1.8f, 1.4f), duration = 6f, approach = 1.4f,
                oncePerPlayer = true
            };
            surv.seats.Add(new Vector3(-5.28f, 37.80f, -7.54f));
            All.Add(surv);

            var reg = new EggDef
            {
                id = "REG-EGG", kind = EggKind.Registry, name = "Village registry",
                prompt = "Sign Village Registry",
                pos = new Vector3(57.40f, 1.05f, -404.00f), yaw = 90f,
                box = new Vector3(2.2f, 1.8f, 1.4f), duration = 3.2f, approach = 1.4f,
                oncePerPlayer = true
            };
            reg.seats.Add(new Vector3(55.90f, 0f, -404.00f));
            All.Add(reg);

            var paint = new EggDef
            {
                id = "PAINT-EGG", kind = EggKind.Paint, name = "Paint bucket",
                prompt = "Kick the Paint Bucket",
                pos = new Vector3(15.40f, 170.60f, 140.65f), yaw = 180f,
                box = new Vector3(1.3f, 1.4f, 1.3f), duration = 1.0f, approach = 1.4f,
                shared = true
            };
            paint.seats.Add(new Vector3(15.40f, 170f, 141.80f));
            All.Add(paint);

            var mad = new EggDef
            {
                id = "MAD-EGG", kind = EggKind.Madara, name = "Hashirama's face",
                prompt = "Look over the village",
                pos = new Vector3(-62.00f, 152.20f, 131.00f), yaw = 180f,
                box = new Vector3(3.0f, 2.2f, 3.0f), duration = 9f, approach = 1.8f,
                oncePerPlayer = true, onlyBodies = "MadaraBody,ReanimatedMadaraBody"
            };
            mad.seats.Add(new Vector3(-62.00f, 151.20f, 131.00f));
            All.Add(mad);

            var mem = new EggDef
            {
                id = "MEM-EGG", kind = EggKind.Memorial, name = "Memorial Stone",
                prompt = "Pay Respects", pos = new Vector3(222.00f, 1.00f, -653f), yaw = 90f,
                box = new Vector3(1.6f, 2.2f, 1.6f), duration = 5.5f, approach = 1.6f,
                oncePerPlayer = true
            };
            mem.seats.Add(new Vector3(220.40f, 0f, -653f));
            All.Add(mem);

            var naka = new EggDef
            {
                id = "NAKA-EGG", kind = EggKind.NakaMat, name = "Tatami mat",
                prompt = "Lift the Tatami Mat",
                pos = new Vector3(292.60f, 1.10f, 98.00f), yaw = 0f,
                box = new Vector3(1.2f, 1.0f, 2.4f), duration = 1.5f, approach = 1.8f,
                shared = true
            };
            // Both Naka seats come from Naka's fields, so they follow whatever values those hold.
            naka.seats.Add(Naka.MatSeat);
            All.Add(naka);

            var tablet = new EggDef
            {
                id = "NAKA-TABLET", kind = EggKind.NakaTablet, name = "Stone Tablet",
                prompt = "Examine Stone Tablet",
                pos = new Vector3(292.60f, -3.7999997f, 118.95f), yaw = 0f,
                box = new Vector3(3.2f, 2.6f, 1.2f), duration = 15.3f, approach = 1.8f,
                oncePerPlayer = true
            };
            tablet.seats.Add(Naka.TabletSeat);
            // The side seats are offset 1.2 along world X (Vector3.left is −X), not along the
            // def's yaw.
            tablet.seats.Add(Naka.TabletSeat + Vector3.left * 1.2f);
            tablet.seats.Add(Naka.TabletSeat + Vector3.right * 1.2f);
            All.Add(tablet);

            // The editor's placements; the seats move with their egg.
            foreach (var loc in Locations.Kind("egg"))
            {
                var d = Get(loc.id);
                // A placement whose id matches no def is ignored.
                if (d == null) continue;
                // For example, a placement that puts REG-EGG at (58.40, 1.05, −404) gives a shift
                // of (1, 0, 0), so its seat moves from (55.90, 0, −404) to (56.90, 0, −404). Yaw
                // and box keep their coded values.
                var shift = new Vector3(loc.x, loc.y, loc.z) - d.pos;
                d.pos += shift;
                for (int i = 0; i < d.seats.Count; i++) d.seats[i] += shift;
            }

            PelvitiaPlugin.Log($"EGGS defs={All.Count} {string.Join(",", System.Linq.Enumerable.Select(All, d => d.id))}");
        }
    }
}
