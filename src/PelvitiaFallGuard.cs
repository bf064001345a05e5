using System.Collections.Generic;
using System.Reflection;
using HG;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace DorroRa;

// while airborne from a pad, the fall damage is off. Released on landing or after 15 s - so
// a pad thrown into a void still kills.
public sealed class PelvitiaFallGuard : MonoBehaviour
{
    private CharacterBody body;
    private float t0, groundedFor;
    private bool wasAir, released;
    public static int Released, LandedSafe;
    private static bool hooked;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        t0 = Time.time;
        // The flag is set on Awake, so adding the component is what turns fall damage off.
        if (body) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
    }

    public void Release(string why)
    {
        // Release can be reached from the landing hook, the grounded check and the timeout in one
        // frame; this keeps it to one.
        if (released) return;
        released = true;
        Released++;
        if (body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
        PelvitiaPlugin.Log("PAD fall guard off " + (body ? body.name : "?") + " (" + why + ") after " + (Time.time - t0).ToString("0.00") + " s");
        Destroy(this);
    }

    private void FixedUpdate()
    {
        if (!body) { Destroy(this); return; }
        CharacterMotor m = body.characterMotor;
        // Any airborne tick resets the grounded timer, so only 0.75 s of continuous ground after
        // flight counts.
        if (!(m && m.isGrounded)) { wasAir = true; groundedFor = 0f; }
        else if (wasAir) groundedFor += Time.fixedDeltaTime;
        // standing on a surface long enough after being airborne counts as a landing too
        if (wasAir && groundedFor > 0.75f) { Release("grounded, no landing event"); return; }
        if (Time.time - t0 > 15f) Release("timeout");
    }

    public static void Install()
    {
        // The hook is added once per session; a second Install would release twice per landing.
        if (hooked) return;
        hooked = true;
        On.RoR2.GlobalEventManager.OnCharacterHitGroundServer += (orig, self, b, info) =>
        {
            // The guard is read before orig, which may destroy or alter the body.
            PelvitiaFallGuard g = b ? b.GetComponent<PelvitiaFallGuard>() : null;
            orig(self, b, info);
            // Landings within 0.3 s of the launch are ignored, so leaving the pad's own floor does
            // not release the guard.
            if (g && !g.released && Time.time - g.t0 > 0.3f) { LandedSafe++; g.Release("landed"); }
        };
    }
}

// a trigger volume that flings anything that walks into it to its target
public sealed class PelvitiaLaunchPad : MonoBehaviour
{
    public Vector3 target;
    public float flightTime = 3.4f;
    /// <summary>
    /// False by default; the pads built here never set it, so they add no fall guard.
    /// </summary>
    public bool safeLanding;    // true only where there is a floor in the target's shadow
    private readonly Dictionary<CharacterBody, float> last = new Dictionary<CharacterBody, float>();

    private void OnTriggerStay(Collider other)
    {
        CharacterBody b = other.GetComponent<CharacterBody>();
        // the fall guard is only added where a floor catches the landing
        if (safeLanding && b && NetworkServer.active && !b.GetComponent<PelvitiaFallGuard>() && (b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
            b.gameObject.AddComponent<PelvitiaFallGuard>();
        // Only the client with authority moves the body; others ignore the touch.
        if (!b || !b.hasEffectiveAuthority || !b.characterMotor) return;
        // Staying in the trigger would relaunch every physics tick; entries within 1 s are
        // ignored. Entries are never removed.
        if (last.TryGetValue(b, out float t) && Time.time - t < 1f) return;  // one launch per entry
        last[b] = Time.time;

        Vector3 d = target - b.footPosition;
        float g = Physics.gravity.y;
        float T = flightTime;
        // Solves d = v*T + 0.5*g*T^2 per axis; e.g. d.y 0, g -9.81, T 3.4 gives v.y about 16.7.
        Vector3 v = new Vector3(d.x / T, (d.y - 0.5f * g * T * T) / T, d.z / T);
        b.characterMotor.velocity = v;
        // keep the arc: air control stays off until the body hits something
        System.Reflection.FieldInfo nac = typeof(CharacterMotor).GetField("disableAirControlUntilCollision",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        if (nac != null) nac.SetValue(b.characterMotor, true);
        // Ungrounding keeps the motor from snapping back to the floor and cancelling the upward
        // speed.
        b.characterMotor.Motor.ForceUnground(0.1f);
        PelvitiaPlugin.Log("PAD launch " + name + " v=" + v.ToString("F1") + " gravity=" + Physics.gravity.y + " from=" + b.footPosition.ToString("F1") + " to=" + target.ToString("F1"));
        Util.PlaySound("Play_item_proc_feather", b.gameObject);
    }
}
