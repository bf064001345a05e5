// Stand-in helper for the generated On.* hook classes: a hook event's subscribers in the order they were added — not generated from the game.
using System;
using System.Linq;

namespace On
{
    public static class HookList
    {
        // Index 0 = registered first (innermost), last = registered last (outermost).
        public static T[] Of<T>(T multicast) where T : Delegate =>
            multicast == null ? Array.Empty<T>() : multicast.GetInvocationList().Cast<T>().ToArray();
    }
}
