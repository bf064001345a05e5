/*
 * Poses a character's bones each frame while it takes part in a session at an egg object. Present
 * attaches or rebinds one instance per live session, and End marks it as ending. In LateUpdate
 * each instance works out a 0–1 blend weight from whether the body stands alive near its seat,
 * then flags itself for applying. The static Step runs once per frame after LateUpdate and before
 * skinned meshes update, undoes the previous frame's writes and calls the pose routine for the
 * egg's kind. Every bone write goes through Mark into touched, so Guard and Restore can put back
 * the animated values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.LowLevel;

namespace DorroRa;

[DefaultExecutionOrder(32000)]
public sealed partial class EggPose : MonoBehaviour{public CharacterBody body; public PelvitiaEgg egg; public PelvitiaEgg.Session s; public EggRig rig;
    /// <summary>
    /// Key is the bone written; the tuple holds the local rotation left there, the rotation it had
    /// before the first write this frame, and the same pair for local position. If the animator
    /// changes a bone after us, its value no longer matches the target, so the baseline is not
    /// forced back onto it.
    /// </summary>
    readonly Dictionary<Transform,(Quaternion target,Quaternion baseline,Vector3 pt,Vector3 bp)> touched=new();
    /// <summary>
    /// w is the blend weight, moved toward 0 or 1 in LateUpdate. startT is the zero point for pose
    /// timelines. ending is set by End so the weight fades out.
    /// </summary>
    float w,startT; bool ending;
    /// <summary>
    /// When set, BehindBack points both arms straight up and the left thigh forward in place of its
    /// usual pose.
    /// </summary>
    public static bool DebugArmsUp;
    /// Puts back last frame's writes that nothing else has overwritten, so each pose starts from the animated rig.
    void Guard(){
        // Iterates a copy of the keys because destroyed transforms are removed from the dictionary
        // inside the loop.
        foreach(var t in touched.Keys.ToList()){
            if(!t){touched.Remove(t);continue;}
            var (tg,bl,pt,bp)=touched[t];
            if(t.localRotation==tg)t.localRotation=bl;
            // A squared distance under 1e-10 means the bone sits within 1e-5 units of where it was
            // left.
            if((t.localPosition-pt).sqrMagnitude<1e-10f)t.localPosition=bp;
        }
    }
    /// <summary>
    /// Dbg is refreshed every 32nd applied frame and Dbg2 holds the hip and chest twist angles;
    /// both only feed Describe. arrivedT stays -1 until the feet first come within 0.45
    /// horizontally of the seat.
    /// </summary>
    public string Dbg = ""; float arrivedT = -1;
    public string Dbg2 = "";
    /// <summary>
    /// Every enabled instance. Step poses each of them, so an instance must be enabled to be posed.
    /// </summary>
    static readonly List<EggPose> live = new();
    public string Describe() => (egg ? egg.Def.kind.ToString() : "?") + " w=" + w.ToString("0.00") + " rig=" + (rig!=null?rig.Kind.ToString():"?") + (ending?" ending":"") + " " + Dbg + (Dbg2.Length>0?" "+Dbg2:"");

    /// <summary>
    /// Skips ended sessions and bodies that cannot be found. A pose is added if missing, or
    /// re-initialised if it belongs to another session. A driver is started only where this side
    /// has effective authority over the body, ForceRemote is off, and no driver for this session
    /// exists yet.
    /// </summary>
    public static void Present(PelvitiaEgg e){
        foreach(var s in e.Sessions){ if(s.ended)continue; var b=EggNet.FindBody(s.body); if(!b)continue;
            var p=b.GetComponent<EggPose>();
            if(!p||p.s!=s){if(!p)p=b.gameObject.AddComponent<EggPose>();p.Init(b,e,s);}
            if(b.hasEffectiveAuthority&&!EggNet.ForceRemote){var d=b.GetComponent<EggDriver>(); if(!d||d.s!=s)EggDriver.Begin(b,e,s);}
        }
    }
    /// <summary>
    /// Does not destroy the pose. With ending set, LateUpdate fades w to zero over 0.3 s and then
    /// calls Finish. Both components are touched only if they belong to this session.
    /// </summary>
    public static void End(PelvitiaEgg.Session s,PelvitiaEgg e){
        var b=EggNet.FindBody(s.body); if(!b)return;
        var p=b.GetComponent<EggPose>(); if(p&&p.s==s)p.ending=true;
        var d=b.GetComponent<EggDriver>(); if(d&&d.s==s)d.Stop();
    }
    /// <summary>
    /// Seconds since first arrival at the seat, or -1 before arrival.
    /// </summary>
    public float SinceArrival => arrivedT<0?-1f:Time.time-arrivedT;
    /// <summary>
    /// The time origin prefers the session's own start, so t lines up with the session when it was
    /// started before this component existed. A non-positive localStart falls back to now. An
    /// earlier session still held here has its bones restored and its props ended first.
    /// </summary>
    void Init(CharacterBody b,PelvitiaEgg e,PelvitiaEgg.Session ss){Restore();if(egg&&s!=null)EggProps.SessionEnd(egg,s,body);body=b;egg=e;s=ss;rig=EggRig.For(b);w=0;ending=false;arrivedT=-1;startT=s.localStart>0?s.localStart:Time.time;
        // Called after the rig is resolved, so the props get the same rig the pose will use.
        // Because w was reset to 0, the new pose fades in rather than snapping.
        EggProps.SessionBegin(e,ss,b,rig);}
    /// <summary>
    /// The static hooked flag makes the player-loop hook install once, when the first instance is
    /// enabled.
    /// </summary>
    void OnEnable(){if(!live.Contains(this))live.Add(this);if(!hooked){hooked=true;Hook();}}
    void OnDisable()=>live.Remove(this);
    /// <summary>
    /// appliedFrame makes Step run at most once per frame. This matters for the onPreCull fallback,
    /// which fires once per camera.
    /// </summary>
    static bool hooked; static int appliedFrame=-1;
    /// <summary>
    /// The step goes after LateUpdate, so it runs after animation and after every instance's
    /// LateUpdate. It goes before skinning, so the bone edits show up in the rendered mesh.
    /// PelvitiaEggPoseStep serves only as the step's type tag.
    /// </summary>
    static void Hook(){
        // Preferred: player-loop step inserted into PostLateUpdate before UpdateAllSkinnedMeshes.
        try{
            var loop=PlayerLoop.GetCurrentPlayerLoop();
            for(int i=0;i<loop.subSystemList.Length;i++) if(loop.subSystemList[i].type==typeof(UnityEngine.PlayerLoop.PostLateUpdate)){
                var subs=new List<PlayerLoopSystem>(loop.subSystemList[i].subSystemList);
                // Inserting at the index of UpdateAllSkinnedMeshes puts the step just before it.
                // If that system is absent, the step goes first in PostLateUpdate.
                int at=subs.FindIndex(s=>s.type==typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllSkinnedMeshes));if(at<0)at=0;
                subs.Insert(at,new PlayerLoopSystem{type=typeof(PelvitiaEggPoseStep),updateDelegate=Step});
                loop.subSystemList[i].subSystemList=subs.ToArray();PlayerLoop.SetPlayerLoop(loop);
                // After the insert, subs[at+1] is the system that now follows the step.
                EggNet.Log("POSE step inserted before "+(at<subs.Count-1?subs[at+1].type.Name:"?"));return;
            }
        }catch(Exception e){EggNet.Log("POSE player loop failed "+e.Message+"; using Camera.onPreCull");
            // Fallback: apply before the camera culls.
            Camera.onPreCull+=_=>Step();
        }
    }
    /// <summary>
    /// HandCurlKeep is the share of current finger curl that RelaxHands keeps, with a larger share
    /// for Ramen. ArmOut and ArmFwd are the sideways and forward parts of the neutral upper-arm
    /// direction, and ElbowBend is the forward part of the neutral forearm direction.
    /// </summary>
    public static float HandCurlKeep=0.15f; public static float HandCurlKeepRamen=0.55f;public static float ArmOut=0.12f,ArmFwd=0.06f,ElbowBend=0.22f;
    /// <summary>
    /// Degree limits for the roll in ForearmThumb and ThumbForward respectively.
    /// </summary>
    public static float ForearmRollMax=75f,RollMax=120f;
    static void Step(){
        if(appliedFrame==Time.frameCount)return;appliedFrame=Time.frameCount;
        // Walks backward so removing destroyed entries skips nothing. An exception in one instance
        // is logged and clears only its applyNow, so the others still pose.
        for(int i=live.Count-1;i>=0;i--){var p=live[i];if(!p){live.RemoveAt(i);continue;}try{p.ApplyNow();}catch(Exception e){EggNet.Log("POSE apply failed "+e.Message);p.applyNow=false;}}
    }
    /// <summary>
    /// Used by LedgerHands: the page sits LedgerFwd ahead of the egg and LedgerUp above the first
    /// seat's height, and LedgerSpread sets how far apart the hands are.
    /// </summary>
    public static float LedgerFwd=0.22f,LedgerUp=1.1f,LedgerSpread=0.14f;
    void LateUpdate(){
        // If the body, egg or session is gone, Finish restores the bones and destroys this
        // component.
        if(!body||!egg||s==null){Finish();return;}
        // Model swapped: put back what we touched and rebind the rig.
        var curModel=body.modelLocator?body.modelLocator.modelTransform:null;
        // Restore runs before rebinding because touched refers to bones of the old model.
        if(!rig.model || rig.model!=curModel){Restore();rig=EggRig.For(body);touched.Clear();}
        var d=body.GetComponent<EggDriver>();
        bool canceled=d&&d.cancelled;
        Vector3 seatNow=EggRig.SeatFor(egg.Def,s.seat,body);
        // Horizontal distance from feet to seat, ignoring height. Example: feet at (1,0,0) and
        // seat at (1.3,5,0.4) give 0.5. That is under 0.6, so the pose is active, but not under
        // 0.45, so it has not yet arrived.
        var at=new Vector2(body.footPosition.x-seatNow.x,body.footPosition.z-seatNow.z).magnitude;
        bool activeNow=!ending&&!canceled&&s!=null&&!s.ended&&at<0.6f&&body.healthComponent&&body.healthComponent.alive;
        if(arrivedT<0&&at<0.45f)arrivedT=Time.time;
        // The rate is 1/0.30 per second, so a full fade takes 0.3 s. At 60 fps that is about 0.056
        // per frame, or roughly 18 frames.
        float want=activeNow?1f:0f; w=Mathf.MoveTowards(w,want,Time.deltaTime/0.30f);
        // Stored for ApplyNow, which runs later in the same frame from Step.
        lastT=Time.time-startT;lastActive=activeNow;
        // At zero weight nothing is posed, but props still tick with w=0 and any leftover writes
        // are restored. The component is destroyed only once the session is over, so a body that
        // just steps off the seat fades back in when it returns.
        if(w<=0f){
            applyNow=false;
            EggProps.SessionTick(egg,s,body,rig,lastT,w,activeNow);
            Restore();
            if(ending||canceled||s.ended)Finish();
            return;
        }
        // Lets Step apply once. ApplyNow clears the flag, so each LateUpdate allows at most one
        // apply.
        applyNow=true;
    }
    float lastT; bool lastActive,applyNow;
    void ApplyNow(){
        if(!applyNow||!body||!rig.model)return;
        applyNow=false;
        // Aim, Turn and Move work on top of the current transform. Guard must run first so this
        // frame starts from the animated pose instead of stacking onto last frame's result.
        Guard();
        Apply(lastT);
        // (frameCount & 31) == 0 holds every 32nd frame.
        if((Time.frameCount&31)==0&&rig.upL&&rig.foreL&&rig.thighL&&rig.calfL)Dbg="upL->"+(rig.foreL.position-rig.upL.position).normalized.ToString("F2")+" thighL->"+(rig.calfL.position-rig.thighL.position).normalized.ToString("F2")+" frame="+Time.frameCount;
        EggProps.SessionTick(egg,s,body,rig,lastT,w,lastActive);
    }
    /// <summary>
    /// Destroy removes only this component; OnDisable then drops it from live.
    /// </summary>
    void Finish(){Restore();if(egg&&s!=null)EggProps.SessionEnd(egg,s,body);Destroy(this);}

    void Mark(Transform t,Quaternion baseR,Vector3 baseP){
        // If the bone was already marked this frame, the earliest baseline is kept. When StandTall
        // and a kind pose both aim a thigh, Restore then returns the pre-pose animated value
        // rather than the in-between one. The target stored is always the latest write.
        if(markFrame.TryGetValue(t,out var f)&&f==Time.frameCount&&touched.TryGetValue(t,out var pre)){baseR=pre.baseline;baseP=pre.bp;}
        touched[t]=(t.localRotation,baseR,t.localPosition,baseP);markFrame[t]=Time.frameCount;
    }
    readonly Dictionary<Transform,int> markFrame=new();
    /// <summary>
    /// Uses the same match-then-revert rule as Guard, then empties touched.
    /// </summary>
    void Restore(){foreach(var kv in touched){if(!kv.Key)continue;if(kv.Key.localRotation==kv.Value.target)kv.Key.localRotation=kv.Value.baseline;if((kv.Key.localPosition-kv.Value.pt).sqrMagnitude<1e-10f)kv.Key.localPosition=kv.Value.bp;}touched.Clear();}

    void Aim(Transform bone,Transform child,Vector3 dir,float k){ // tilt `bone` so `child` points along world dir
        if(!bone||!child||k<=0)return;
        var bl=bone.localRotation;var bp=bone.localPosition;
        Vector3 cur=child.position-bone.position;if(cur.sqrMagnitude<1e-6f)return;
        // The rotation takes the current bone-to-child direction onto dir. Slerping from identity
        // by k turns it only part of the way: a child pointing straight down with dir forward and
        // k=0.5 tilts 45°.
        var q=Quaternion.FromToRotation(cur.normalized,dir.normalized);
        // Multiplying on the left applies the turn in world space, about the bone's own pivot.
        bone.rotation=Quaternion.Slerp(Quaternion.identity,q,k)*bone.rotation;
        Mark(bone,bl,bp);
    }
    void Turn(Transform bone,Vector3 axis,float deg){   // twist bone about a world axis
        if(!bone||Mathf.Abs(deg)<0.01f)return;
        var bl=bone.localRotation;var bp=bone.localPosition;
        // Left-multiplying turns the bone about a world-space axis through its own pivot. Turns
        // under 0.01° are skipped.
        bone.rotation=Quaternion.AngleAxis(deg,axis)*bone.rotation;
        Mark(bone,bl,bp);
    }
    void Move(Transform bone,Vector3 delta){   // translate a bone
        if(!bone||delta.sqrMagnitude<1e-8f)return;
        var bl=bone.localRotation;var bp=bone.localPosition;
        // World-space shift. Shifts under 1e-4 units (squared 1e-8) are skipped.
        bone.position+=delta;
        Mark(bone,bl,bp);
    }
    Transform TorsoBone(){ // the head's ancestor just below the branch it shares with the legs
        if(!rig.head||!rig.thighL)return null;
        // Gathers the left thigh and all its ancestors. Climbing from the head then stops at the
        // first bone whose parent is on that chain. Example: with hips→spine→chest→neck→head and
        // hips→thighL, it returns spine. It returns null if the climb reaches the root or lands on
        // the model itself.
        var legChain=new HashSet<Transform>();
        for(var c=rig.thighL;c;c=c.parent)legChain.Add(c);
        var b=rig.head;
        while(b.parent&&!legChain.Contains(b.parent))b=b.parent;
        if(!b.parent||b==rig.model)return null;
        return b;
    }
    void Apply(float t){
        var def=egg.Def;
        // R = Cross(up, F) is the sideways axis to the right of F in Unity's left-handed frame.
        // Every pose builds its direction vectors from F, U and R.
        Vector3 F=def.Forward;Vector3 U=Vector3.up;Vector3 R=Vector3.Cross(U,F).normalized;
        // SmoothStep eases the linear weight, so fades start and end gently.
        float k=Mathf.SmoothStep(0,1,w);
        Vector3 seat=EggRig.SeatFor(def,s.seat,body);
        // Non-humanoid rigs get only the whole-body nod.
        if(rig.Kind==EggRig.RigKind.NonHumanoid){Nod(t,k,F,R);return;}
        bool neutral=EggCompat.IsNeutral(body);
        // Neutral bodies get a squared-up base pose first, using their own horizontal facing. The
        // kind pose below layers on top because every write composes with the current transform.
        if(neutral){
            Vector3 face=body.characterDirection?body.characterDirection.forward:F;face.y=0;
            face=face.sqrMagnitude>0.0001f?face.normalized:F;
            Dbg2="";
            NeutralBase(def.kind,k,face,Vector3.Cross(U,face).normalized);
        }
        bool humanoid=rig.Kind==EggRig.RigKind.Humanoid;
        // Seconds since arrival, or 0 before arrival. Kick, LiftMat and Tablet run on it, so their
        // timelines start when the body reaches the seat rather than when the session starts.
        float since=arrivedT>=0?Time.time-arrivedT:0;
        switch(def.kind){
            case EggKind.Ramen:
                Sit(seat,def.seatTop,k,F,R,9f);
                if(humanoid)EatArms(t,k,F,R);
                break;
            case EggKind.Chair:
                Sit(seat,def.seatTop,k,F,R,-4f);
                if(humanoid)RestArms(t,k,F,R,EggRig.IsHiruzen(body));
                break;
            case EggKind.Survey:
                StandTall(k,F,R,(Vector3.up-F*0.04f).normalized,5f+SurveyHeadDown(body));
                if(humanoid)BehindBack(k,F,R);
                break;
            case EggKind.Registry:
                // Tilts the torso about R, more for neutral bodies (22°) than others (14°).
                Turn(TorsoBone(),R,(neutral?22f:14f)*k);
                if(humanoid){WriteArms(t,k,F,R);if(neutral)LedgerHands(t,k,F,R);}
                break;
            case EggKind.Hat:
                if(humanoid)Reach(t,k,F,R);
                break;
            case EggKind.Paint:
                Kick(since,k,F,R);
                break;
            case EggKind.Madara:
                if(humanoid)Contemplate(t,k,F,R);
                else if(rig.head)Turn(rig.head,R,14f*k);
                break;
            case EggKind.Memorial:
                Bow(t,k,F,R);
                break;
            case EggKind.NakaMat:
                LiftMat(since,k,F,R);
                break;
            case EggKind.NakaTablet:
                Tablet(since,k,F,R);
                break;
        }
        // For neutral Registry poses the forearms are rolled after the arms are placed, so the
        // thumbs face outward and slightly forward.
        if(neutral&&humanoid&&def.kind==EggKind.Registry){
            ForearmThumb(rig.foreL,rig.handL,R+F*0.2f,k);
            ForearmThumb(rig.foreR,rig.handR,-R+F*0.2f,k);
        }
        // Runs last so it acts on the final finger rotations.
        if(humanoid&&EggCompat.IsRelaxHands(body))RelaxHands(k,def.kind==EggKind.Ramen?HandCurlKeepRamen:HandCurlKeep);
    }
    void ForearmThumb(Transform fore,Transform hand,Vector3 want,float k){
        if(!fore||!hand)return;
        Transform thumb=null;
        // The thumb is the first child of the hand whose lowercased name ends in "finger0" or
        // contains "thumb". Without one, no roll happens.
        for(int i=0;i<hand.childCount;i++){var c=hand.GetChild(i);var n=c.name.ToLowerInvariant();
            if(n.EndsWith("finger0")||n.Contains("thumb")){thumb=c;break;}}
        if(!thumb)return;
        var tip=thumb.childCount>0?thumb.GetChild(0):thumb;
        Vector3 axis=(hand.position-fore.position).normalized;
        // The current thumb direction and the wanted one are both flattened onto the plane across
        // the forearm, so only roll about the arm is measured.
        Vector3 cur=Vector3.ProjectOnPlane(tip.position-hand.position,axis);
        Vector3 tgt=Vector3.ProjectOnPlane(want,axis);
        if(cur.sqrMagnitude<1e-6f||tgt.sqrMagnitude<1e-6f)return;
        // Example: a signed angle of 100° with k=1 is clamped to 75°. The forearm then turns 52.5°
        // and the hand 22.5°.
        float deg=Mathf.Clamp(Vector3.SignedAngle(cur,tgt,axis),-ForearmRollMax,ForearmRollMax)*k;
        if(Mathf.Abs(deg)<0.2f)return;
        Turn(fore,axis,deg*0.7f);
        Turn(hand,axis,deg*0.3f);
    }
    void ThumbForward(Transform upper,Transform hand,Vector3 F,float k){ // roll the upper arm so the thumb-knuckle points forward
        if(!upper||!hand)return;
        Transform thumb=null;
        for(int i=0;i<hand.childCount;i++){var c=hand.GetChild(i);var n=c.name.ToLowerInvariant();
            if(n.EndsWith("finger0")||n.Contains("thumb")){thumb=c;break;}}
        if(!thumb)return;
        var knuckle=thumb.childCount>0?thumb.GetChild(0):thumb;
        // Unlike ForearmThumb, the axis runs from the shoulder bone to the hand and the whole roll
        // goes to the upper arm, clamped to RollMax.
        Vector3 axis=(hand.position-upper.position).normalized;
        Vector3 cur=Vector3.ProjectOnPlane(knuckle.position-hand.position,axis);
        Vector3 tgt=Vector3.ProjectOnPlane(F,axis);
        if(cur.sqrMagnitude<1e-6f||tgt.sqrMagnitude<1e-6f)return;
        float deg=Mathf.Clamp(Vector3.SignedAngle(cur,tgt,axis),-RollMax,RollMax)*k;
        if(Mathf.Abs(deg)<0.2f)return;
        var bl=upper.localRotation;var bp=upper.localPosition;var piv=upper.position;
        Quaternion r=Quaternion.AngleAxis(deg,axis);
        upper.rotation=r*upper.rotation;upper.position=piv;Mark(upper,bl,bp); // roll in place, no translation
    }

    // ---------- neutral base ----------

    /// Squares hips and chest, stands the body up and hangs the arms neutrally.
    void NeutralBase(EggKind kind,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        // Seated kinds skip standing and the arm hang because Sit and their arm routines set
        // those.
        bool seated=kind==EggKind.Ramen||kind==EggKind.Chair;
        SquareHips(k,F,R);
        // NakaMat, Survey and Memorial skip the straightening here. Survey and Memorial call
        // StandTall themselves with their own torso and head angles; NakaMat only has its torso
        // aimed upward on the next line.
        if(!seated&&kind!=EggKind.NakaMat&&kind!=EggKind.Survey&&kind!=EggKind.Memorial)StandTall(k,F,R,U,0);
        if(kind==EggKind.NakaMat){var cn=TorsoBone();if(cn&&rig.head)Aim(cn,rig.head,U,k);}
        SquareChest(k,F,R);
        if(rig.Kind!=EggRig.RigKind.Humanoid||seated)return;
        // Upper arms point down, spread by ArmOut and tipped forward by ArmFwd. The forearms get a
        // smaller spread and ElbowBend forward.
        Aim(rig.upL,rig.foreL,-U-R*ArmOut+F*ArmFwd,k);
        Aim(rig.upR,rig.foreR,-U+R*ArmOut+F*ArmFwd,k);
        Aim(rig.foreL,rig.handL,-U-R*0.03f+F*ElbowBend,k);
        Aim(rig.foreR,rig.handR,-U+R*0.03f+F*ElbowBend,k);
        ThumbForward(rig.upL,rig.handL,F,k);
        ThumbForward(rig.upR,rig.handR,F,k);
    }
    void SquareHips(float k,Vector3 F,Vector3 R){
        if(!rig.top||!rig.thighL||!rig.thighR)return;
        // The thigh-to-thigh line is flattened to the horizontal and its yaw against R is
        // measured.
        Vector3 d=rig.thighR.position-rig.thighL.position;d.y=0;
        if(d.sqrMagnitude<1e-4f)return;
        float deg=Vector3.SignedAngle(d,R,Vector3.up)*k;
        if(Mathf.Abs(deg)<0.2f)return;
        var bl=rig.top.localRotation;var bp=rig.top.localPosition;
        // The pivot is the midpoint between the thighs at the root's height, so the hips twist in
        // place instead of swinging round the root's own pivot. Example: a 20° misalignment with
        // k=0.5 turns the root 10°.
        Vector3 piv=(rig.thighL.position+rig.thighR.position)*0.5f;piv.y=rig.top.position.y;
        Quaternion r=Quaternion.AngleAxis(deg,Vector3.up);
        rig.top.position=piv+r*(rig.top.position-piv);
        rig.top.rotation=r*rig.top.rotation;
        Mark(rig.top,bl,bp);
        Dbg2="hips "+deg.ToString("0.0");
    }
    void SquareChest(float k,Vector3 F,Vector3 R){ // shoulder twist about the head→chest axis
        var cn=TorsoBone();if(!cn||!rig.upL||!rig.upR||!rig.head)return;
        // Twists the torso bone about its line to the head until the shoulder line, flattened onto
        // the plane across that line, matches R.
        Vector3 axis=(rig.head.position-cn.position).normalized;
        Vector3 d=Vector3.ProjectOnPlane(rig.upR.position-rig.upL.position,axis);
        Vector3 want=Vector3.ProjectOnPlane(R,axis);
        if(d.sqrMagnitude<1e-4f||want.sqrMagnitude<1e-4f)return;
        float deg=Vector3.SignedAngle(d,want,axis)*k;
        if(Mathf.Abs(deg)<0.2f)return;
        Turn(cn,axis,deg);
        Dbg2+=" chest "+deg.ToString("0.0");
    }
    /// Eases finger bones toward their rest pose, keeping `keep` of the current curl.
    void RelaxHands(float k,float keep){
        for(int i=0;i<rig.fingers.Count;i++){var f=rig.fingers[i];if(!f)continue;
            var q=f.localRotation;var pt=f.localPosition;
            // rest lies keep of the way from the rest pose to the current curl; with keep 0.15 it
            // is 15% toward the current curl. The finger is then blended toward it by k. fingers
            // and fingerRest must line up by index.
            var rest=Quaternion.Slerp(rig.fingerRest[i],q,keep);
            f.localRotation=Quaternion.Slerp(q,rest,k);
            Mark(f,q,pt);
        }
    }

    void LiftMat(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        // working rises over the first 0.4 s and falls between 1.05 s and 1.5 s. grab rises
        // between 0.45 s and 0.95 s. Example at t=0.7: working is 1, grab is SmoothStep(0.5)=0.5,
        // and pinch is -R*0.275.
        float working=Mathf.SmoothStep(0,1,Mathf.Clamp01(t/0.4f))*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((t-1.05f)/.45f)));
        float grab   =Mathf.SmoothStep(0,1,Mathf.Clamp01((t-.45f)/.50f));
        Turn(TorsoBone(),R,34f*working*k);
        if(rig.head)Turn(rig.head,R,10f*working*k);
        Aim(rig.thighL,rig.calfL,-U+F*0.42f*working-R*0.08f,k);
        Aim(rig.thighR,rig.calfR,-U+F*0.42f*working+R*0.08f,k);
        Aim(rig.calfL,rig.footL,-U-F*0.5f*working,k);
        Aim(rig.calfR,rig.footR,-U-F*0.5f*working,k);
        if(rig.Kind!=EggRig.RigKind.Humanoid)return;
        Vector3 pinch=-R*(0.55f*grab);
        // Arms slerp from hanging straight down toward the bent, pinched reach as working grows.
        Aim(rig.upL,rig.foreL,Vector3.Slerp(-U,F*0.7f-U*0.7f-R*0.15f+pinch*0.4f,working),k);
        Aim(rig.upR,rig.foreR,Vector3.Slerp(-U,F*0.7f-U*0.7f+R*0.15f+pinch*0.6f,working),k);
        Aim(rig.foreL,rig.handL,Vector3.Slerp(-U,F*0.55f-U*0.8f+pinch,working),k);
        Aim(rig.foreR,rig.handR,Vector3.Slerp(-U,F*0.55f-U*0.8f+pinch,working),k);
    }

    void Tablet(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;var rx=EggItachi.ReactionOf(body);
        // bask over the first three seconds; the reactions below take over later
        float bask=Mathf.SmoothStep(0,1,Mathf.Clamp01(t/0.5f))*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((t-3.0f)/0.5f)));
        // T is the character's own horizontal facing rather than the egg's forward, and Rd is its
        // sideways axis.
        Vector3 T=(body.characterDirection?body.characterDirection.forward:F);T.y=0;T.Normalize();
        Vector3 Rd=Vector3.Cross(U,T);
        Turn(TorsoBone(),Rd,7f*bask*k);
        if(rig.head)Turn(rig.head,Rd,-6f*bask*k);
        if(rig.Kind==EggRig.RigKind.Humanoid&&bask>0){
            Aim(rig.upR,rig.foreR,Vector3.Slerp(-U,T*0.75f-U*0.5f+Rd*0.2f,bask),k);
            Aim(rig.foreR,rig.handR,Vector3.Slerp(-U,T*0.8f+U*0.58f-Rd*0.05f,bask),k);
        }
        if(!EggItachi.Enabled)return;
        if(rx==EggItachi.Reaction.Sasuke&&t>7.55f){
            // et is local time after 7.55 s. fold eases out over 0.13 s: at et=0.065 it is
            // 1-(0.5)²=0.75. quiver adds up to about 22% overshoot that decays. pose fades the
            // whole reaction over 0.9 s, starting 0.6 s after the collapse time.
            float et=t-7.55f;
            float collapseStart=EggItachi.CollapseAt(rx)+0.6f-7.55f;
            float pose=1f-Mathf.SmoothStep(0,1,Mathf.Clamp01((et-collapseStart)/0.9f));
            float fold=Mathf.Clamp01(et/0.13f); fold=1-(1-fold)*(1-fold);
            float quiver=1f+0.22f*Mathf.Exp(-et*5f)*Mathf.Sin(Mathf.Clamp01(et/0.30f)*Mathf.PI);
            float m=fold*pose;
            // A fast jitter of ±0.02 at 34 rad/s. It ramps in over about 0.33 s from et=0.25 and
            // is scaled up fourfold in the hand directions.
            float canY=Mathf.Sin(et*34f)*0.02f*pose*Mathf.Clamp01((et-0.25f)*3f);
            Move(rig.top,(-T*0.52f*quiver-U*0.05f)*m*k);
            var cn=TorsoBone();if(cn&&rig.head)Aim(cn,rig.head,U*0.94f-T*(0.34f*quiver),m*k);
            if(rig.head)Turn(rig.head,Rd,-9f*m*k);
            Aim(rig.thighL,rig.calfL,-U*0.74f+T*0.66f-Rd*0.14f,m*k);
            Aim(rig.calfL,rig.footL,-U*0.80f+T*0.60f,m*k);
            Aim(rig.thighR,rig.calfR,-U*0.93f-T*0.05f+Rd*0.34f,m*k);
            Aim(rig.calfR,rig.footR,-U*0.78f-T*0.62f,m*k);
            if(rig.Kind==EggRig.RigKind.Humanoid){
                Aim(rig.upL,rig.foreL,T*0.62f-U*0.25f-Rd*0.42f,m*k);
                Aim(rig.foreL,rig.handL,U*0.9f+T*0.28f+Rd*(0.30f+canY*4f),m*k);
                Aim(rig.upR,rig.foreR,-U*0.48f-T*0.45f+Rd*0.75f,m*k);
                Aim(rig.foreR,rig.handR,-U*0.35f-T*0.1f+Rd*(0.92f+canY*4f),m*k);
            }
        } else if(rx==EggItachi.Reaction.Madara&&t>4.10f){
            // ashamed hide, then wake
            float shame=Mathf.SmoothStep(0,1,Mathf.Clamp01((t-EggItachi.TTurn-0.8f)/1.2f));
            // shame ramps over 1.2 s starting 0.8 s after TTurn, and wake ramps over 0.9 s
            // starting 0.5 s after TGaze. The head tilt 7·shame−9·wake reverses as wake grows.
            float wake =Mathf.SmoothStep(0,1,Mathf.Clamp01((t-EggItachi.TGaze-0.5f)/0.9f));
            if(rig.Kind==EggRig.RigKind.Humanoid){
                Aim(rig.upL,rig.foreL,-U*0.86f+T*0.42f-Rd*0.12f,shame*k);
                Aim(rig.foreL,rig.handL,Rd*0.95f+T*0.2f+U*0.14f,shame*k);
                Aim(rig.upR,rig.foreR,-U*0.88f+T*0.38f+Rd*0.12f,shame*k);
                Aim(rig.foreR,rig.handR,-Rd*0.95f+T*0.24f+U*0.02f,shame*k);
            }
            if(rig.head)Turn(rig.head,Rd,(7f*shame-9f*wake)*k);
        }
    }

    /// Lunge back (0.3s), then snap the right leg forward.
    void Kick(float t,float k,Vector3 F,Vector3 R){
        // lunge runs from 0 to 0.3 s and kick from 0.3 to 0.52 s. The thigh goes from straight
        // down to the lunge direction, then to the forward snap.
        Vector3 U=Vector3.up;
        float lunge=Mathf.SmoothStep(0,1,Mathf.Clamp01(t/0.3f));
        float kick =Mathf.SmoothStep(0,1,Mathf.Clamp01((t-0.3f)/0.22f));
        Vector3 lung=(-F*0.35f-U*0.94f).normalized;
        Vector3 snap=( F*0.85f-U*0.52f).normalized;
        Vector3 dir =Vector3.Slerp(Vector3.Slerp(-U,lung,lunge),snap,kick);
        Vector3 sh  =Vector3.Slerp((-F*0.75f-U*0.66f).normalized,( F*0.8f-U*0.6f).normalized,kick);
        // Before the kick starts, the shin also eases in from straight down, following lunge.
        if(kick<=0)sh=Vector3.Slerp(-U,sh,lunge);
        Aim(rig.thighR,rig.calfR,dir,k);
        Aim(rig.calfR,rig.footR,sh,k);
        Turn(TorsoBone(),R,-8f*kick*k);
        if(rig.Kind==EggRig.RigKind.Humanoid){
            // Both upper arms are aimed at 0.6 of the weight, so they only partly follow.
            Aim(rig.upL,rig.foreL,-U*0.8f+R*-0.45f+F*0.25f,0.6f*k);
            Aim(rig.upR,rig.foreR,-U*0.8f+R*0.45f-F*0.2f,0.6f*k);
        }
    }

    /// Bow forward (0.6-1.6s), hold, then straighten (4.0-4.9s).
    void Bow(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        float lean=Mathf.SmoothStep(0,1,Mathf.Clamp01((t-0.60f)/1.00f))
                  *(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((t-4.0f)/0.9f)));
        // The lean reaches 24° at its peak. The torso direction tips that far from up toward F,
        // and the head adds from 6° up to 24°.
        float ang=24f*Mathf.Deg2Rad*lean;
        StandTall(k,F,R,U*Mathf.Cos(ang)+F*Mathf.Sin(ang),6+18f*lean);
        if(rig.Kind==EggRig.RigKind.Humanoid){ // arms hang with the lean
            // Arms tip forward by 55% of the lean angle: about 13.2° at full lean.
            Vector3 arm=(-U*Mathf.Cos(ang*0.55f)+F*Mathf.Sin(ang*0.55f)).normalized;
            Aim(rig.upL,rig.foreL,arm-R*0.14f+F*0.05f,k);
            Aim(rig.foreL,rig.handL,arm-R*0.04f+F*0.12f,k);
            Aim(rig.upR,rig.foreR,arm+R*0.14f+F*0.05f,k);
            Aim(rig.foreR,rig.handR,arm+R*0.04f+F*0.12f,k);
        }
    }

    /// Arms folded, head slowly tipping down.
    void Contemplate(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        // This local w is a separate time ramp from 0.8 s to 2.4 s, not the blend weight field.
        // The head tip grows from 6° to 18°.
        float w=Mathf.SmoothStep(0,1,Mathf.Clamp01((t-0.80f)/1.6f));
        Aim(rig.upL,rig.foreL,-U*0.86f+F*0.42f-R*0.12f,k);
        Aim(rig.foreL,rig.handL,R*0.95f+F*0.20f+U*0.14f,k);
        Aim(rig.upR,rig.foreR,-U*0.88f+F*0.38f+R*0.12f,k);
        Aim(rig.foreR,rig.handR,-R*0.95f+F*0.24f+U*0.02f,k);
        if(rig.head)Turn(rig.head,R,(6f+12f*w)*k);                     // tip the head down over time
    }

    // ---------- standing ----------

    void StandTall(float k,Vector3 F,Vector3 R,Vector3 torsoDir,float headDeg){
        Vector3 U=Vector3.up;
        // Leg straightening needs all six leg bones and the root. The torso and head below still
        // apply without them.
        if(rig.thighL && rig.thighR && rig.calfL && rig.calfR && rig.footL && rig.footR && rig.top){
            // keep the feet grounded and the legs straight under the hips
            Vector3 fp=body.footPosition;
            // liftNow is the lower foot's height above footPosition, clamped to [0.03,
            // 0.2·legLen].
            float liftNow=Mathf.Clamp(Mathf.Min(rig.footL.position.y,rig.footR.position.y)-fp.y,
                                      0.03f,0.2f*rig.legLen);
            Vector3 hipsNow=(rig.thighL.position+rig.thighR.position)*0.5f;
            // Example: legLen 1 with feet 0.01 above footPosition gives liftNow 0.03 and a hip
            // target 1.015 above the foot point, moved back 0.02 along F.
            Vector3 hipsWant=new Vector3(fp.x,fp.y+liftNow+rig.legLen*0.985f,fp.z)-F*0.02f*rig.legLen;
            Move(rig.top,(hipsWant-hipsNow)*k);
            Aim(rig.thighL,rig.calfL,-U-R*0.07f,k);
            Aim(rig.thighR,rig.calfR,-U+R*0.07f,k);
            Aim(rig.calfL,rig.footL,-U-R*0.02f,k);
            Aim(rig.calfR,rig.footR,-U+R*0.02f,k);
        }
        var cn=TorsoBone();
        if(cn&&rig.head)Aim(cn,rig.head,torsoDir,k);
        if(rig.head)Turn(rig.head,Vector3.Cross(Vector3.up,F).normalized,headDeg*k);
    }

    static float SurveyHeadDown(CharacterBody b){
        // Only that body name gets an extra 28° head tip.
        return EggNet.BodyName(b)=="YoungSasukeBody"?28f:0;
    }

    void Nod(float t,float k,Vector3 F,Vector3 R){
        // For most kinds the nod swings 3±4° at 5.2 rad/s, a period of about 1.2 s; Survey gets
        // none. NakaTablet and NakaMat replace it with a single swell timed from arrival.
        float roll=egg.Def.kind==EggKind.Survey?0f:Mathf.Sin(t*5.2f)*4f+3f;
        float u=arrivedT>=0?Time.time-arrivedT:0;
        if(egg.Def.kind==EggKind.NakaTablet)roll=6f*Mathf.SmoothStep(0,1,Mathf.Clamp01(u/0.6f))*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((u-3f)/0.6f)));
        if(egg.Def.kind==EggKind.NakaMat)  roll=13f*Mathf.SmoothStep(0,1,Mathf.Clamp01(u/0.4f))*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((u-1f)/0.45f)));
        // Falls back to the model transform when the rig has no root bone.
        Turn(rig.top?rig.top:rig.model,R,roll*k);
    }

    // ---------- seated ----------

    void Sit(Vector3 seat,float seatTop,float k,Vector3 F,Vector3 R,float lean){
        Vector3 U=Vector3.up;
        Vector3 hips=(rig.thighL.position+rig.thighR.position)*0.5f;
        // Example: seatTop 0.45 and legLen 0.9 give a hip height of seat.y+0.45+0.054. The hips
        // also sit 0.054 back along F.
        float y=seat.y+Mathf.Min(seatTop,rig.legLen*1.05f)+0.06f*rig.legLen;
        Vector3 want=new Vector3(seat.x,y,seat.z)-F*0.06f*rig.legLen;
        Move(rig.top,(want-hips)*k);
        Turn(TorsoBone(),R,lean*k);
        float stance=0.10f;
        // Thighs point mostly forward, spread by stance; the shins hang nearly straight down.
        Aim(rig.thighL,rig.calfL,F*0.96f-U*0.22f-R*stance,k);
        Aim(rig.thighR,rig.calfR,F*0.96f-U*0.22f+R*stance,k);
        Aim(rig.calfL,rig.footL,-U*0.95f+F*0.22f,k);
        Aim(rig.calfR,rig.footR,-U*0.95f+F*0.22f,k);
    }
    void EatArms(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        // Eat rhythm: between 2.2s and 6s the right hand swings between bowl and mouth.
        float u=t-2.2f;float up=u>0&&u<3.8f?Mathf.Clamp01(0.5f+0.5f*Mathf.Sin(u*5.5f)):0f;
        Vector3 lap=F*0.55f-U*0.8f-R*0.1f;
        Aim(rig.upL,rig.foreL,lap,k);                 Aim(rig.foreL,rig.handL,F*0.95f-U*0.05f+R*0.25f,k);
        Aim(rig.upR,rig.foreR,F*0.5f-U*0.82f+R*0.12f, k);
        Vector3 table=F*0.9f-U*0.25f-R*0.2f;          // right hand down at the bowl, rhythmically
        Vector3 mouth=F*0.35f+U*0.9f-R*0.35f;         // then to the mouth
        Aim(rig.foreR,rig.handR,Vector3.Slerp(table.normalized,mouth.normalized,up),k);
        // Dip is 8°+6°·(1−up). Before 2.2 s it is scaled by 0.3, giving 4.2°; at the bowl it is
        // 14°.
        if(rig.head)Turn(rig.head,R,(8f+6f*(1-up))*k*(u>0?1f:0.3f)); // dip toward the bowl, less as the hand comes up
    }
    void RestArms(float t,float k,Vector3 F,Vector3 R,bool pipe){
        Vector3 U=Vector3.up;
        Aim(rig.upL,rig.foreL,F*0.35f-U*0.9f-R*0.25f,k);  Aim(rig.foreL,rig.handL,F*0.95f-U*0.1f+R*0.1f,k);
        Aim(rig.upR,rig.foreR,F*0.35f-U*0.9f+R*0.25f,k);
        // Hiruzen raises the pipe hand to his mouth now and then.
        float pipeUp=pipe?Mathf.Clamp01(Mathf.Sin((t-1.5f)*0.9f)*1.4f):0f;
        if(t<1.5f)pipeUp=0;
        Aim(rig.foreR,rig.handR,Vector3.Slerp((F*0.95f-U*0.1f-R*0.1f).normalized,(F*0.3f+U*0.92f-R*0.3f).normalized,pipeUp),k);
    }
    void BehindBack(float k,Vector3 F,Vector3 R){ // hands clasped behind the back
        if(DebugArmsUp){
            Aim(rig.upL,rig.foreL,Vector3.up,k);
            Aim(rig.upR,rig.foreR,Vector3.up,k);
            Aim(rig.foreL,rig.handL,Vector3.up,k);
            Aim(rig.foreR,rig.handR,Vector3.up,k);
            Aim(rig.thighL,rig.calfL,F,k);
            return;
        }
        Vector3 U=Vector3.up;
        Aim(rig.upL,rig.foreL,-F*0.4f-U*0.9f-R*0.12f,k);
        Aim(rig.upR,rig.foreR,-F*0.4f-U*0.9f+R*0.12f,k);
        Aim(rig.foreL,rig.handL,R*0.85f-F*0.35f+U*0.2f,k);
        Aim(rig.foreR,rig.handR,-R*0.85f-F*0.35f+U*0.2f,k);
    }
    void LedgerHands(float t,float k,Vector3 F,Vector3 R){ // both hands on the ledger, right hand scribbling
        var def=egg.Def;Vector3 U=Vector3.up;
        // The page's horizontal position comes from the egg and its height from the first seat, so
        // seats must not be empty.
        Vector3 page=new Vector3(def.pos.x,def.seats[0].y,def.pos.z)+F*LedgerFwd+U*LedgerUp;
        // The right hand wobbles ±0.05 along R at 9 rad/s.
        float scrib=Mathf.Sin(t*9f)*0.05f;
        ReachTo(rig.upL,rig.foreL,rig.handL,page-R*LedgerSpread,k);
        ReachTo(rig.upR,rig.foreR,rig.handR,page+R*(LedgerSpread*0.6f+scrib)-F*0.04f,k);
    }
    void ReachTo(Transform up,Transform fore,Transform hand,Vector3 target,float k){ // two-bone reach, elbow dropping as the target gets closer
        if(!up||!fore||!hand)return;
        Vector3 U=Vector3.up;
        Vector3 toTarget=target-up.position;
        float len=Vector3.Distance(up.position,fore.position)+Vector3.Distance(fore.position,hand.position);
        // slack is how much closer the target is than the arm's full length, from 0 to 1. Example:
        // length 0.6 and distance 0.45 give slack 0.25, so the elbow drops by 0.55. The 0.05 floor
        // keeps the division defined.
        float slack=Mathf.Clamp01(1-toTarget.magnitude/Mathf.Max(0.05f,len));
        Aim(up,fore,(toTarget.normalized-U*(0.25f+slack*1.2f)).normalized,k);
        // After the upper arm is placed, the forearm aims straight at the target.
        Aim(fore,hand,target-fore.position,k);
    }
    void WriteArms(float t,float k,Vector3 F,Vector3 R){
        Vector3 U=Vector3.up;
        // The right hand's sideways scribble is ±0.12 at 9 rad/s.
        float scrib=Mathf.Sin(t*9f)*0.12f;
        Aim(rig.upL,rig.foreL,F*0.45f-U*0.88f-R*0.15f,k);
        Aim(rig.foreL,rig.handL,F*0.9f-U*0.3f+R*0.3f,k);
        Aim(rig.upR,rig.foreR,F*0.6f-U*0.78f+R*0.1f,k);
        Aim(rig.foreR,rig.handR,F*0.8f-U*0.55f-R*(0.1f+scrib),k);
    }
    void Reach(float t,float k,Vector3 F,Vector3 R){ // right arm up and back down over the egg's duration
        Vector3 U=Vector3.up;
        // r follows a sine over the egg's duration, scaled by 1.3 and clamped. It holds at 1 from
        // about 28% to 72% of the duration, and reaches 0 once t passes the duration.
        float r=Mathf.Clamp01(Mathf.Sin(Mathf.Clamp01(t/egg.Def.duration)*Mathf.PI)*1.3f)*k;
        Aim(rig.upR,rig.foreR,U*0.75f+F*0.45f+R*0.3f,r);
        Aim(rig.foreR,rig.handR,U*0.85f-R*0.45f+F*0.1f,r);
    }
}
