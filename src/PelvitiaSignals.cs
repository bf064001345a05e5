using RoR2;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// The cue an egg gives the local player: its outline lights up while the player is in reach
    /// and could use it now.
    /// </summary>
    public static class PelvitiaSignals
    {
        public static void Tick(PelvitiaEgg egg)
        {
            var hl = egg.GetComponent<Highlight>();
            if (!hl) return;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            var interactor = body ? body.GetComponent<Interactor>() : null;
            // Reach is the interactor's own distance plus half the egg's trigger box, so a wide
            // spot such as the ramen counter lights up from any stool.
            bool on = interactor && egg.Def != null && egg.ShouldProximityHighlight()
                && (egg.transform.position - body.corePosition).magnitude <= interactor.maxInteractionDistance + egg.Def.box.magnitude * 0.5f
                && egg.GetInteractability(interactor) == Interactability.Available;
            if (hl.isOn != on) hl.isOn = on;
        }
    }
}
