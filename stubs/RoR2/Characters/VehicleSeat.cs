// Stand-in for RoR2's VehicleSeat (a seat that holds a passenger body, e.g. the drop pod) — not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class VehicleSeat : UnityEngine.Networking.NetworkBehaviour
    {
        public Transform seatPosition;
        public Transform exitPosition;
        public CharacterBody currentPassengerBody { get; private set; }
        public event System.Action<GameObject> onPassengerExit;

        public void EjectPassenger()
        {
            var b = currentPassengerBody;
            currentPassengerBody = null;
            if (!b) return;
            Transform exit = exitPosition ? exitPosition : transform;
            b.SetFootPosition(exit.position);
            onPassengerExit?.Invoke(b.gameObject);
        }

        // The passenger stays at the seat until ejected.
        void Hold()
        {
            var b = currentPassengerBody;
            if (!b) return;
            Transform seat = seatPosition ? seatPosition : transform;
            b.SetFootPosition(seat.position);
            if (b.characterMotor) b.characterMotor.velocity = Vector3.zero;
        }

        void FixedUpdate() { Hold(); }
        void OnDestroy() { if (currentPassengerBody) EjectPassenger(); }
    }
}
