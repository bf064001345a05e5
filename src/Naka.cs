/*
 * Holds the fixed world coordinates of the hall, the underground chamber and the stair between
 * them. Its box tests tell whether a position is in the hall, underground or in the chamber.
 */
using UnityEngine;

namespace DorroRa
{
    public static class Naka
    {
        public const float CX = 295f, FY = 0.8f;
        public const float SX = 292.6f;                // hall center-line x
        public const float HW = 3.6f;
        public const float HallX0 = 289f, HallX1 = 301f;
        public const float HallZ0 = 90.2f, HallZ1 = 101.6f;
        public const float WallTop = 5f;
        public const float PlX0 = 288.2f, PlX1 = 301.8f;
        public const float PlZ0 = 88.6f, PlZ1 = 102.2f;
        public const float MatW = 1.2f, MatL = 2.4f;
        public const float MatX0 = 289.6f;
        public const float RowBZ = 94.4f, RowAZ = 96.8f;
        public const float HX0 = 290.80002f, HX1 = 294.4f;
        public const float HZ0 = 94.4f, HZ1 = 99.2f;
        public const float ChY = -5.6f;
        public const float ChCeil = -0.9f;
        public const float ChX0 = 287.6f, ChX1 = 297.6f;
        public const float ChZ0 = 102.6f, ChZ1 = 120.6f;
        public const int Steps = 16;
        /// <summary>
        /// Tan equals Rise / Run (0.4 / 0.5125), so 16 treads cover 8.2 of z and drop 6.4, from FY
        /// 0.8 to ChY -5.6.
        /// </summary>
        public const float Run = 0.5124998f, Rise = 0.4f;   // per tread
        public const float Tan = 0.78048813f;
        public const float NoseY = 0.72f;
        public const float MouthTop = -1.2999997f;
        public const float DaisZ = 116.6f, DaisY = -5.2999997f;
        public const float TabletZ = 119.25f;

        /// <summary>
        /// Floor height on the stair: flat at FY before HZ0, then falling by Tan per unit of z
        /// until clamped at 8.2; z 98.4 gives 0.8 - 4·0.7805 ≈ -2.32.
        /// </summary>
        public static float StairY(float z) => FY - Mathf.Clamp(z - HZ0, 0f, 8.199997f) * Tan;

        public static bool InHall(Vector3 p) =>
            p.x > HallX0 && p.x < HallX1 && p.z > HallZ0 && p.z < HallZ1 && p.y > 0.2f && p.y < 5.5f;

        public static bool Underground(Vector3 p) =>
            p.y < 0.35f && p.x > 286.4f && p.x < 298.80002f && p.z > 93.8f && p.z < 121.799995f;

        /// <summary>
        /// The bounds are the chamber's edges widened by 0.3 to 0.5, and y below -0.7 lies under
        /// ChCeil.
        /// </summary>
        public static bool InChamber(Vector3 p) =>
            p.y < -0.7f && p.x > 287.1f && p.x < 298.1f && p.z > 102.299995f && p.z < 121.1f;

        /// <summary>
        /// TabletSeat stands 1.5 in front of the tablet at dais height.
        /// </summary>
        public static readonly Vector3 TabletSeat = new Vector3(SX, DaisY, TabletZ - 1.5f), MatSeat = new Vector3(SX, FY, 96.2f),
            ItachiSpot = new Vector3(SX, ChY, 113f);
    }
}
