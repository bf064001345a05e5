/*
 * Walks a character body over flat ground to a seat point and then pins it there until the player
 * leaves, the session ends or the body drifts away. It goes straight to the seat, or first to an
 * entry point when world geometry lies between body and seat. Begin reuses or adds the component
 * and resets its state. FixedUpdate steers and pins, LateUpdate reads the input bank to cancel,
 * and Update runs the scripted view at ramen seats. Chair and ramen seats get a camera override on
 * arrival, and CameraOut takes it away on cancel, disable or destroy.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DorroRa
{
    // ======================================================================
    // Walks the body to its seat, holds it there and reads its input bank
    // to let it stand up again.
    // ======================================================================
    [DefaultExecutionOrder(-250)]
    public sealed class EggDriver : MonoBehaviour
    {
        public CharacterBody body;
        public PelvitiaEgg egg;
        public PelvitiaEgg.Session s;
        /// <summary>
        /// Public state flags. Only Begin resets them, and once cancelled is set FixedUpdate does
        /// nothing and LateUpdate only releases the camera.
        /// </summary>
        public bool arrived;
        public bool cancelled;
        public string cancelWhy = "";

        Vector3 seat;
        float arriveTime;
        /// <summary>
        /// True when the stick was already pushed as the walk began. It is cleared the first frame
        /// the move vector drops under 0.01 squared, so a stick still held from walking up is not
        /// taken as a wish to leave.
        /// </summary>
        bool heldAtStart = true;
        float bestDist = float.MaxValue;
        float lastProgressT;
        bool viaEntry;
        Vector3 entry;
        CameraTargetParams.CameraParamsOverrideHandle camHandle;
        CameraTargetParams camCtp;
        RoR2.CameraRigController fadeRig;
        /// <summary>
        /// A negative value means no view easing is pending.
        /// </summary>
        float easeUntil = -1f;
        Vector3 ramenDir;
        bool ramenShot;

        public static EggDriver Begin(CharacterBody b, PelvitiaEgg e, PelvitiaEgg.Session s)
        {
            // Reuses a driver already on the body so repeated calls do not stack components, and
            // every field the walk depends on is reset below.
            var d = b.GetComponent<EggDriver>() ?? b.gameObject.AddComponent<EggDriver>();
            d.body = b;
            d.egg = e;
            d.s = s;
            d.arrived = d.cancelled = false;
            d.cancelWhy = "";
            d.seat = EggRig.SeatFor(e.Def, s.seat, b);
            // A squared length of 0.04 means the stick is pushed past 0.2.
            d.heldAtStart = b.inputBank && b.inputBank.moveVector.sqrMagnitude > 0.04f;
            d.bestDist = float.MaxValue;
            d.lastProgressT = Time.time;
            // The entry point is 2.2 m from the seat against Def.Forward, the direction the sitter
            // faces once seated.
            d.entry = d.seat - e.Def.Forward * 2.2f;
            // World geometry between feet and seat at 0.6 m height starts the walk by way of the
            // entry point.
            d.viaEntry = Physics.Linecast(b.footPosition + Vector3.up * 0.6f, d.seat + Vector3.up * 0.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            d.enabled = true;
            return d;
        }

        // ------------------------------------------------------------------
        void FixedUpdate()
        {
            // There is nothing to drive once the body is gone, the session has ended or the walk
            // was cancelled.
            if (!body || s == null || s.ended || cancelled)
            {
                return;
            }

            var ib = body.inputBank;
            var motor = body.characterMotor;
            var dir = body.characterDirection;
            var foot = body.footPosition;

            var toTarget = (viaEntry ? entry : seat) - foot;
            // Only horizontal distance counts, so steps and slopes do not stop arrival.
            toTarget.y = 0;
            float dist = toTarget.magnitude;

            if (!arrived)
            {
                // Within 0.3 m of the entry point the target switches to the seat, and this tick
                // ends there.
                if (viaEntry && dist < 0.3f)
                {
                    viaEntry = false;
                    return;
                }
                // Expected travel this tick. At moveSpeed 7 and a 0.02 s tick it is 0.14 m, or
                // 0.203 m sprinting, so arrival triggers under 0.154 m, and never under 0.06 m.
                float step = (body.moveSpeed > 0.1f ? body.moveSpeed : 7f) * Time.fixedDeltaTime * (body.isSprinting ? 1.45f : 1f);
                if (!viaEntry && dist < Mathf.Max(0.06f, step * 1.1f))
                {
                    Arrive();
                    return;
                }
                // Past the approach time plus 0.6 s from the session's localStart, being within
                // 0.6 m of the seat still counts as arriving, and anything else cancels.
                if (Time.time - s.localStart > egg.Def.approach + 0.6f)
                {
                    if (!viaEntry && dist < 0.6f)
                    {
                        Arrive();
                        return;
                    }
                    cancelled = true;
                    cancelWhy = "could not reach the seat";
                    EggNet.Log("LEAVE " + egg.Id + " (could not reach the seat)");
                    return;
                }

                // Max keeps the division finite when the body stands on the target.
                Vector3 dirv = toTarget / Mathf.Max(dist, 0.0001f);
                // The probe step is capped at 3.2 m/s, for example 0.064 m at a 0.02 s tick.
                float reach = Mathf.Min(dist, 3.2f * Time.fixedDeltaTime);
                Vector3 next = foot + dirv * reach;
                next.y = foot.y;

                // a wall in the way: go round by the entry point in front of
                // the seat once, otherwise the path counts as blocked.
                if (Physics.Linecast(foot + Vector3.up * 0.5f, next + Vector3.up * 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The detour is taken once, and only when the body is more than 0.4 m from the
                    // entry point. A second block, or a block near the entry, cancels.
                    if (!viaEntry && Vector2.Distance(new Vector2(foot.x, foot.z),
                        new Vector2(entry.x, entry.z)) > 0.4f)
                    {
                        viaEntry = true;
                        return;
                    }
                    cancelled = true;
                    cancelWhy = "path blocked";
                    EggNet.Log("LEAVE " + egg.Id + " (path blocked)");
                    return;
                }

                // With a motor, its Motor and an input bank, the walk only sets moveVector and
                // lets the motor move the body at its own speed.
                bool kin = motor && motor.Motor && ib;

                if (kin)
                {
                    ib.moveVector = dirv;
                    // Upward velocity is clamped while grounded so steering cannot make him hop.
                    if (motor.isGrounded) motor.velocity = new Vector3(motor.velocity.x, Mathf.Min(0f, motor.velocity.y), motor.velocity.z);
                }
                else
                {
                    // non-kinematic: we drive the transform ourselves. drop
                    // moveVector so it cant add its own travel, and zero the
                    // velocity so gravity doesnt compound the drift.
                    if (ib) ib.moveVector = Vector3.zero;
                    Place(body.gameObject.transform.position + (next - foot));
                    if (motor) motor.velocity = Vector3.zero;
                }
                if (dir)
                {
                    dir.moveVector = dirv;
                    // face along the way until we are there
                    dir.forward = Vector3.Slerp(dir.forward, dirv, 0.35f);
                }
                return;
            }

            // arrived: pin him, nothing in his hands moves him except himself
            var hold = foot - seat;
            float hd = new Vector2(hold.x, hold.z).magnitude;
            // The leash is 0.8 m horizontally or 1.6 m vertically from the seat. Beyond either,
            // the session ends as moved away.
            if (hd > 0.8f || Mathf.Abs(hold.y) > 1.6f)
            {
                cancelled = true;
                cancelWhy = "moved away";
                EggNet.Log("LEAVE " + egg.Id + " (moved away " + hold.magnitude.ToString("0.0") + " m)");
                return;
            }

            // at the tablet he slowly turns round once he has sat for a while
            var face = egg.Def.Forward;
            if (egg.Def.kind == EggKind.NakaTablet && EggItachi.Enabled && !s.spent
                && (Time.time - arriveTime) > 3.3f)
            {
                // Turns at most 2.6 rad per second from the current facing toward the reverse of
                // Def.Forward. The small Right term keeps the target from being exactly opposite,
                // so the turn has one side to go.
                face = Vector3.RotateTowards(dir ? dir.forward : face, -egg.Def.Forward + egg.Def.Right * 0.02f, 2.6f * Time.fixedDeltaTime, 0);
            }

            if (ib)
            {
                ib.moveVector = Vector3.zero;
            }
            if (dir)
            {
                dir.moveVector = face;
                dir.forward = face;
            }
            if (motor)
            {
                // Horizontal velocity is dropped and downward velocity kept, so gravity still
                // presses him onto the seat.
                motor.velocity = new Vector3(0f, Mathf.Min(0f, motor.velocity.y), 0f);
                // Drift over 3 cm horizontally is pulled back onto the seat each tick.
                if (hd > 0.03f)
                {
                    Place(body.gameObject.transform.position - new Vector3(hold.x, 0f, hold.z));
                }
            }
        }

        // move one body without the moveVector machinery: the motor when there
        // is one, the transform otherwise. SetPosition on a motor whose Motor
        // getter is null throws, do not call it unguarded.
        void Place(Vector3 p)
        {
            var motor = body.characterMotor;
            if (motor && motor.Motor)
            {
                motor.Motor.SetPosition(p, false);
            }
            else
            {
                body.gameObject.transform.position = p;
            }
        }

        void Arrive()
        {
            arrived = true;
            arriveTime = Time.time;
            var motor = body.characterMotor;
            var foot = body.footPosition;

            // snap to the exact seat. it is walkable ground by construction.
            Place(body.gameObject.transform.position + new Vector3(seat.x - foot.x, 0f, seat.z - foot.z));
            if (motor) motor.velocity = Vector3.zero;
            var dir = body.characterDirection;
            if (dir) dir.forward = egg.Def.Forward;

            // Only chair and ramen seats change the camera.
            if (egg.Def.kind == EggKind.Chair || egg.Def.kind == EggKind.Ramen)
            {
                CameraIn();
            }
        }

        void CameraIn()
        {
            try
            {
                var ctp = body.GetComponent<CameraTargetParams>();
                // The isValid guard keeps a second arrival from stacking a second override.
                if (!ctp || camHandle.isValid)
                {
                    return;
                }
                camCtp = ctp;

                // Starts from the body's current camera parameters, or the basic set when it has
                // none.
                var d = ctp.cameraParams ? ctp.cameraParams.data : CharacterCameraParamsData.basic;
                if (egg.Def.kind == EggKind.Ramen)
                {
                    // a close shot from the side of the counter he sits on;
                    // the rig's fade latch is switched off until he stands up.
                    float centre = egg.Def.pos.x;
                    // A seat left of the counter's centre x gives side 1, so the view looks along
                    // -Right, across the counter from his side.
                    float side = seat.x < centre ? 1f : -1f;
                    Vector3 fwd = egg.Def.Forward;
                    Vector3 right = egg.Def.Right;
                    Vector3 look = -right * side * 0.96f - fwd * 0.22f + Vector3.down * 0.08f;
                    ramenDir = look.normalized;
                    d.pivotVerticalOffset = 0.25f;
                    d.idealLocalCameraPos = new Vector3(0f, 0f, -2.35f);
                    d.minPitch = -10f;
                    d.maxPitch = 50f;
                    d.wallCushion = 0.1f;
                    var rig = Rig();
                    // The fade flag is set through NakaEnv.fadeField, and the rig is kept in
                    // fadeRig so CameraOut can turn it back on.
                    if (rig && NakaEnv.fadeField != null)
                    {
                        NakaEnv.fadeField.SetValue(rig, false);
                        fadeRig = rig;
                    }
                    // Update eases the view toward ramenDir for the next 1.4 s.
                    easeUntil = Time.time + 1.4f;
                }
                else
                {
                    d.pivotVerticalOffset = 0.1f;
                    d.idealLocalCameraPos = new Vector3(0f, 0f, -6f);
                    d.minPitch = -8f;
                    d.maxPitch = 7f;
                }
                // The override blends in over 0.4 s, and the handle is kept so CameraOut can
                // remove exactly this request.
                camHandle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = d,
                    priority = 0.7f,
                }, 0.4f);
                EggNet.Log("CAMERA seated override on");
            }
            catch (System.Exception e)
            {
                EggNet.Log("CAMERA override failed " + e.Message);
            }
        }

        void CameraOut()
        {
            // The scripted shot is switched off first, outside the try, so a failing removal
            // cannot leave it on.
            if (ramenShot)
            {
                ramenShot = false;
                NakaEnv.ExtOn = false;
            }
            try
            {
                if (camCtp && camHandle.isValid)
                {
                    // Blends out over 0.5 s. The returned handle replaces the stored one, so the
                    // isValid check stops a second removal.
                    camHandle = camCtp.RemoveParamsOverride(camHandle, 0.5f);
                    EggNet.Log("CAMERA seated override off");
                }
                if (fadeRig && NakaEnv.fadeField != null)
                {
                    NakaEnv.fadeField.SetValue(fadeRig, true);
                    fadeRig = null;
                }
            }
            catch
            {
            }
        }

        RoR2.CameraRigController Rig()
        {
            // Returns the rig viewed by the first local user, or failing that the first live rig
            // in the list.
            var u = LocalUserManager.GetFirstLocalUser();
            RoR2.CameraRigController fb = null;
            foreach (RoR2.CameraRigController r in RoR2.CameraRigController.readOnlyInstancesList)
            {
                if (!r) continue;
                if (r.localUserViewer == u || fb == null) fb = r;
            }
            return fb;
        }

        void Update()
        {
            if (easeUntil > 0f && Time.time < easeUntil && body && egg)
            {
                var rig = Rig();
                // Without a ramen direction the view eases toward Def.Forward tipped down by 0.55.
                if (rig) NakaEnv.EaseView(rig, ramenDir.sqrMagnitude > 0.1f ? ramenDir : egg.Def.Forward + Vector3.down * 0.55f, 0f);
            }
            if (egg && egg.Def.kind == EggKind.Ramen
                && arrived && !cancelled && body && ramenDir.sqrMagnitude > 0.1f)
            {
                // The scripted shot is only for the local player's own body, and drivers on other
                // bodies leave it alone.
                if (LocalUserManager.GetFirstLocalUser()?.cachedBody == body)
                {
                    // The camera sits 2.2 m back along ramenDir from a point 0.3 m above the core
                    // and 0.3 m forward, looking along ramenDir.
                    NakaEnv.ExtPos = body.corePosition + Vector3.up * 0.3f + egg.Def.Forward * 0.3f - ramenDir * 2.2f;
                    NakaEnv.ExtRot = Quaternion.LookRotation(ramenDir);
                    NakaEnv.ExtHoldZone = new Bounds(new Vector3(-35.05f, 8f, -186.4f), new Vector3(6.7f, 4f, 9f));
                    NakaEnv.ExtOn = true;
                    ramenShot = true;
                    return;
                }
            }
            // Whenever the ramen conditions fail, a shot this driver started is switched off.
            if (ramenShot)
            {
                ramenShot = false;
                NakaEnv.ExtOn = false;
            }
        }

        void OnDestroy()
        {
            // CameraOut may run from both OnDisable and OnDestroy, and the repeat does nothing
            // because each step checks its own flag or handle.
            CameraOut();
        }

        void OnDisable()
        {
            CameraOut();
        }

        void LateUpdate()
        {
            // The driver removes itself once its body or session is gone.
            if (!body || s == null || s.ended)
            {
                Destroy(this);
                return;
            }
            if (cancelled)
            {
                CameraOut();
                return;
            }
            var ib = body.inputBank;
            if (!ib)
            {
                return;
            }
            float mv = ib.moveVector.sqrMagnitude;

            // During the walk only the release of the stick is tracked, and leaving is never
            // triggered.
            if (!arrived)
            {
                if (mv < 0.01f)
                {
                    heldAtStart = false;
                }
                return;
            }

            if (mv < 0.01f)
            {
                heldAtStart = false;
            }
            bool input = ib.jump.justPressed || ib.skill1.justPressed || ib.skill2.justPressed || ib.skill3.justPressed || ib.skill4.justPressed || ib.activateEquipment.justPressed;
            // If the stick was held at the start, leaving needs a push past 0.5 length (0.25
            // squared) and more than 0.9 s seated. Once it has been released, any push past 0.5
            // leaves at once, and so does any listed button.
            if ((!heldAtStart && mv > 0.25f) || (heldAtStart && mv > 0.25f && Time.time - arriveTime > 0.9f) || input)
            {
                cancelled = true;
                cancelWhy = "player input";
                EggNet.Log("LEAVE " + egg.Id + " (player input)");
            }
            if (cancelled)
            {
                CameraOut();
            }
        }

        /// <summary>
        /// Marks the walk cancelled and removes the driver.
        /// </summary>
        public void Stop()
        {
            cancelled = true;
            // CameraOut runs on the way out (OnDestroy/OnDisable).
            Destroy(this);
        }
    }
}
