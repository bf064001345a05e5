// Stand-in for RoR2's InputBank (move/aim vectors and button states a player or the host pushes) — not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class InputBank : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }

        public Vector3 moveVector;
        public Vector3 aimOrigin;
        public ButtonState jump, interact, sprint, activateEquipment, skill1, skill2, skill3, skill4, ping;

        // Host side: buttons held down, and buttons tapped for one push.
        HashSet<string> held = new HashSet<string>();
        HashSet<string> tapped = new HashSet<string>();
        // Copies of a prefab get their own sets (a copy only shares what Unity would copy).
        void Awake() { held = new HashSet<string>(); tapped = new HashSet<string>(); }

        bool Want(string n) => held.Contains(n) || tapped.Contains(n);

        void Update()
        {
            var b = GetComponent<CharacterBody>();
            aimOrigin = b ? b.corePosition : transform.position;
        }

        // Pushed once a frame after every Update, so each reader sees a press for exactly one frame.
        void LateUpdate()
        {
            jump.PushState(Want("jump")); interact.PushState(Want("interact")); sprint.PushState(Want("sprint"));
            activateEquipment.PushState(Want("activateEquipment")); skill1.PushState(Want("skill1")); skill2.PushState(Want("skill2"));
            skill3.PushState(Want("skill3")); skill4.PushState(Want("skill4")); ping.PushState(Want("ping"));
            tapped.Clear();
        }
    }
}
