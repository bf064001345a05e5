// Stand-in for UnityEngine's Input (keys pressed by the host for one frame step; no devices) — not the engine's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_Pending = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Prev = new HashSet<KeyCode>();

        // Host-facing: the key is held down during the next frame step only (GetKeyDown and GetKey true then).
        public static void Press(KeyCode key) { lock (s_Pending) s_Pending.Add(key); }

        // Called by Engine.Step at the start of a frame.
        internal static void BeginFrame()
        {
            s_Prev = s_Held;
            lock (s_Pending) { s_Held = new HashSet<KeyCode>(s_Pending); s_Pending.Clear(); }
        }

        public static bool GetKeyDown(KeyCode key) => s_Held.Contains(key) && !s_Prev.Contains(key);
    }
}
