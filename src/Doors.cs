/*
 * Turns door locations into openings through loaded world geometry and into rooms behind them.
 * Load fills the shared List from door-kind locations. CutRender and CutHit then clip each mesh
 * triangle that reaches into a door's local box and keep only the pieces outside it, with a static
 * flag telling the shared clipping code which pass, render or collision, it is in. Build adds the
 * room meshes, colliders, an optional ramp, a light and navigation hints for each main door.
 * TickCamera swaps in a closer camera while the first local player's feet are inside a room, and
 * all of these read List, so Load comes first.
 */
using System;
using System.Collections.Generic;
using HG.BlendableTypes;
using R2API;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorroRa {
    /// <summary>Shared doors. Cuts each door opening out of world render and collision
    /// meshes, builds a small room behind it, and moves the camera in while the local
    /// player is indoors.</summary>
    public static class Doors {
        /// <summary>
        /// One door opening in its own frame: c is the bottom centre of the opening and w and h its
        /// size. The box to cut runs from -below to h vertically and from -cutIn, into the wall, to
        /// cutOut or renderOut, outwards along N. Curtain entries reuse this class with renderOnly
        /// set.
        /// </summary>
        public sealed class Door {
            public string id, name;
            public Vector3 c;
            public float yaw, w, h, depth, roomW;
            public float below = 0f;
            public float roomH = 4.2f, cutIn = 1.6f, cutOut = 0.9f, renderOut = 0.9f;
            public bool renderOnly, hitOnly, cutOnly;
            /// <summary>
            /// Outward direction on the ground plane; yaw 0 gives +Z and yaw 90 gives +X.
            /// </summary>
            public Vector3 N => new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0, Mathf.Cos(yaw * Mathf.Deg2Rad));
            /// <summary>
            /// Horizontal axis across the opening, N turned a quarter turn clockwise seen from
            /// above; with yaw 0 it is +X.
            /// </summary>
            public Vector3 R => new Vector3(N.z, 0, -N.x);
            /// <summary>
            /// World-space axis-aligned box around all eight corners of the cut region, padded by
            /// Expand(0.5f). It uses the larger outward reach so one box serves both passes, and
            /// Touches uses it as a cheap first filter.
            /// </summary>
            public Bounds CutBounds {
                get {
                    var b = new Bounds(c + Vector3.up * h * 0.5f, Vector3.zero);
                    foreach (var u in new[] { -w / 2, w / 2 })
                        foreach (var v in new[] { -below, h })
                            foreach (var i in new[] { -cutIn, Mathf.Max(cutOut, renderOut) })
                                b.Encapsulate(c + R * u + Vector3.up * v + N * i);
                    b.Expand(0.5f);
                    return b;
                }
            }
            /// <summary>
            /// Converts a world point to door coordinates: x across along R, y height above c, z
            /// distance out along N, negative behind the wall face. Example: yaw 0 and c at the
            /// origin map p=(1,2,-3) to (1,2,-3).
            /// </summary>
            public Vector3 Local(Vector3 p) { Vector3 d = p - c; return new Vector3(Vector3.Dot(d, R), d.y, Vector3.Dot(d, N)); }
        }
        /// <summary>
        /// Filled by Load with each main door, followed by any render-only curtain entries made
        /// from it.
        /// </summary>
        public static readonly List<Door> List = new List<Door>();
        public static bool Enabled = true, IndoorCamera = true;
        public static string CurMat;
        /// <summary>
        /// Running totals of cut triangles; CutHit moves its share from CutRenderTris into
        /// CutHitTris, and Load resets both.
        /// </summary>
        public static int CutRenderTris, CutHitTris;
        /// <summary>
        /// When set, Touches considers only entries with cutOnly.
        /// </summary>
        public static bool OnlyCutOnly;
        /// <summary>
        /// Set at the start of each Cut so Touches, Subtract and Overlaps pick the render or
        /// collision variant of the door box.
        /// </summary>
        private static bool renderPass;

        /// <summary>
        /// Rebuilds List from scratch, so calling it again replaces every door. Zero or negative
        /// location fields fall back to defaults, while renderOut accepts any nonzero value,
        /// negative included.
        /// </summary>
        public static void Load() {
            List.Clear();
            if (!Enabled) return;
            foreach (var l in Locations.Kind("door")) {
                Door door = new Door {
                    id = l.id, name = l.name, c = new Vector3(l.x, l.y, l.z),
                    yaw = l.r, w = l.tx, h = l.ty, depth = l.tz > 0 ? l.tz : 8f,
                    roomW = l.apex > 0 ? l.apex : l.tx + 6f, cutIn = l.d > 0 ? l.d : 1.6f,
                    roomH = Mathf.Max(4.2f, l.ty + 1.2f),
                    renderOut = l.o != 0 ? l.o : 0.9f, cutOut = l.oh > 0 ? l.oh : 0.9f,
                    below = l.b > 0 ? l.b : 0f};
                List.Add(door);
                // A positive cy adds two render-only curtain strips of height cy at the door's
                // position and yaw; with renderOnly set, the collision pass, TickCamera and Build
                // skip them.
                if (l.cy <= 0) continue;
                // Outer strip, 0.7 m wider than the door and reaching 1.8 m outwards; its negative
                // cutIn starts the cut 0.03 m in front of the door plane.
                List.Add(new Door { id = l.id + "_curtain", name = l.name, c = door.c, yaw = door.yaw, w = door.w + .7f, h = l.cy, depth = 0f,
                    roomW = 0f, cutIn = -.03f, renderOut = 1.8f, cutOut = 0f, below = .3f, renderOnly = true });
                // Inner strip, exactly the door width, spanning from 0.15 m behind the plane to
                // 0.05 m in front of it.
                List.Add(new Door { id = l.id + "_curtain2", name = l.name, c = door.c, yaw = door.yaw, w = door.w, h = l.cy, depth = 0f,
                    roomW = 0f, cutIn = .15f, renderOut = .05f, cutOut = 0f, below = .3f, renderOnly = true });
            }
            // Resetting here means later totals cover only meshes cut after this Load.
            Doors.CutRenderTris = Doors.CutHitTris = 0;
        }

        /// <summary>
        /// Collects doors whose CutBounds intersect the mesh bounds lo..hi, filtered by pass:
        /// hit-only entries are skipped while rendering, and render-only entries are skipped during
        /// collision and for any material whose name contains the listed substring. Returns false,
        /// with hits null, when none qualify.
        /// </summary>
        private static bool Touches(Vector3 lo,Vector3 hi,out List<Door>hits){
            hits=null;Bounds bb=new Bounds();bb.SetMinMax(lo,hi);
            foreach(Door d in List){if(OnlyCutOnly&&!d.cutOnly)continue;if(d.renderOnly&&(!renderPass||(CurMat!=null&&CurMat.Contains("zflo"))))continue;if(d.hitOnly&&renderPass)continue;if(bb.Intersects(d.CutBounds)){(hits??(hits=new List<Door>())).Add(d);}}
            return hits!=null;}
        /// <summary>
        /// Vertex carrying every attribute of the render pass, so clipping can interpolate them all
        /// together.
        /// </summary>
        private struct V{public Vector3 p,n;public Vector2 a,b;public Color c;}
        private static V Lerp(V x,V y,float t)=>new V{p=Vector3.Lerp(x.p,y.p,t),n=Vector3.Lerp(x.n,y.n,t),a=Vector2.Lerp(x.a,y.a,t),b=Vector2.Lerp(x.b,y.b,t),c=Color.Lerp(x.c,y.c,t)};
        /// <summary>
        /// Clips a convex polygon against the door-local plane where coordinate axis equals k,
        /// keeping points where s times (value minus k) is at most zero: s=1 keeps value&lt;=k,
        /// s=-1 keeps value&gt;=k. Points on the plane stay, and each edge that strictly crosses it
        /// gets a new vertex. Example: values 0 and 2 with k=1, s=1 give dx=-1, dy=1, t=0.5, the
        /// midpoint.
        /// </summary>
        private static List<V> Clip(List<V> poly,Door d,int axis,float k,float s){var o=new List<V>(poly.Count+2);int n=poly.Count;if(n==0)return o;
            for(int i=0;i<n;i++){V x=poly[i],y=poly[(i+1)%n];float dx=s*(d.Local(x.p)[axis]-k),dy=s*(d.Local(y.p)[axis]-k);if(dx<=0)o.Add(x);if((dx<0&&dy>0)||(dx>0&&dy<0))o.Add(Lerp(x,y,dx/(dx-dy)));}return o;}
        /// <summary>
        /// Removes the door box from a polygon by peeling it against the six box faces in turn: the
        /// part beyond each face is saved as a result piece and the inner part goes on to the next
        /// face. What remains after all six lies inside the box and is dropped; if the inner part
        /// empties early the loop stops, as the saved pieces already cover the polygon.
        /// </summary>
        private static List<List<V>> Subtract(List<V> tri,Door d){var o=new List<List<V>>();List<V>cur=tri;
            // Each entry is axis (0 across, 1 up, 2 outward), plane offset, and the sign that
            // keeps the inner side; the outward face uses renderOut on the render pass and cutOut
            // on the collision pass.
            var halves=new[]{(0,-d.w/2,-1f),(0,d.w/2,1f),(1,-d.below,-1f),(1,d.h,1f),(2,-d.cutIn,-1f),(2,(renderPass?d.renderOut:d.cutOut),1f)};
            foreach(var(axis,k,s)in halves){var keep=Clip(cur,d,axis,k,-s);if(keep.Count>=3)o.Add(keep);cur=Clip(cur,d,axis,k,s);if(cur.Count<3)break;}
            return o;}
        /// <summary>
        /// Compares the triangle's door-local bounding box with the door box on each axis. Touching
        /// a face does not count, so geometry flush with the box stays whole; the test is loose, so
        /// a triangle merely near a corner can reach Subtract and come back as pieces covering all
        /// of it.
        /// </summary>
        private static bool Overlaps(Vector3 a,Vector3 b,Vector3 c,Door d){Vector3 la=d.Local(a),lb=d.Local(b),lc=d.Local(c);
            for(int i=0;i<3;i++){float lo=Mathf.Min(la[i],Mathf.Min(lb[i],lc[i])),hi=Mathf.Max(la[i],Mathf.Max(lb[i],lc[i]));
                float d0=i==0?-d.w/2:i==1?-d.below:-d.cutIn,d1=i==0?d.w/2:i==1?d.h:(renderPass?d.renderOut:d.cutOut);
                if(hi<=d0||lo>=d1)return false;}return true;}

        public static bool CutRender(ref Vector3[]v,ref Vector3[]nr,ref Vector2[]u0,ref Vector2[]u1,ref Color32[]col,ref int[]idx,Vector3 lo,Vector3 hi){
            return Cut(ref v,ref nr,ref u0,ref u1,ref col,ref idx,lo,hi,true);}
        /// <summary>
        /// Shared by both passes. A triangle overlapping no nearby door keeps its indices; any
        /// other is dropped from the index list and replaced by the pieces left after subtracting
        /// each nearby door in turn, appended as new vertices and fanned back into triangles.
        /// Original vertices are kept, so existing indices stay valid, and the arrays are replaced
        /// only when at least one triangle was cut.
        /// </summary>
        private static bool Cut(ref Vector3[]v,ref Vector3[]nr,ref Vector2[]u0,ref Vector2[]u1,ref Color32[]col,ref int[]idx,Vector3 lo,Vector3 hi,bool render){
            // Touches narrows List once per mesh, so the per-triangle checks only look at doors
            // near it.
            renderPass=render;if(List.Count==0||!Touches(lo,hi,out List<Door>hits))return false;
            // Working copies, so the caller's arrays stay untouched when nothing is cut.
            var nv=new List<Vector3>(v);
            var nnr=new List<Vector3>(nr);
            var nu0=new List<Vector2>(u0);
            var nu1=new List<Vector2>(u1);
            var ncol=new List<Color32>(col);
            var ni=new List<int>(idx.Length);
            bool cut=false;
            // Reads indices as a triangle list; trailing indices that do not make a full triangle
            // are left out of the result.
            for(int t=0;t+2<idx.Length;t+=3){
                int i0=idx[t],i1=idx[t+1],i2=idx[t+2];Door hit=null;
                // Only decides whether the triangle needs work; the loop below still subtracts
                // every nearby door.
                foreach(Door d in hits){if(Overlaps(v[i0],v[i1],v[i2],d)){hit=d;break;}}
                if(hit==null){ni.Add(i0);ni.Add(i1);ni.Add(i2);continue;}
                cut=true;Doors.CutRenderTris++;
                var tri=new List<List<V>>{new List<V>{Rec(v,nr,u0,u1,col,i0),Rec(v,nr,u0,u1,col,i1),Rec(v,nr,u0,u1,col,i2)}};
                foreach(Door d in hits){var next=new List<List<V>>();
                    // A piece is tested by fanning it from its first vertex, since clipped pieces
                    // stay convex; pieces missing this door pass through unchanged.
                    foreach(var poly in tri){bool h0=false;for(int k=1;k+1<poly.Count&&!h0;k++)h0=Overlaps(poly[0].p,poly[k].p,poly[k+1].p,d);
                        if(h0)next.AddRange(Subtract(poly,d));else next.Add(poly);}tri=next;}
                // Pieces keep the source vertex order, so the fan (b, b+k, b+k+1) keeps the
                // original winding; a four-vertex piece adds four vertices and two triangles.
                foreach(var poly in tri){int b=nv.Count;foreach(var x in poly){nv.Add(x.p);nnr.Add(x.n);nu0.Add(x.a);nu1.Add(x.b);ncol.Add(x.c);}
                    for(int k=1;k+1<poly.Count;k++){ni.Add(b);ni.Add(b+k);ni.Add(b+k+1);}}
            }
            if(!cut)return false;v=nv.ToArray();nr=nnr.ToArray();u0=nu0.ToArray();u1=nu1.ToArray();col=ncol.ToArray();idx=ni.ToArray();return true;}
        private static V Rec(Vector3[]v,Vector3[]nr,Vector2[]u0,Vector2[]u1,Color32[]col,int i)=>new V{p=v[i],n=nr[i],a=u0[i],b=u1[i],c=col[i]};

        /// <summary>Cuts the door openings out of a collision mesh; the cut triangles are
        /// counted in CutHitTris.</summary>
        public static bool CutHit(ref Vector3[] v, ref int[] idx) {
            if (List.Count == 0) return false;
            // Bounds of the whole vertex set, started inverted so the first vertex sets both ends.
            Vector3 lo = new Vector3(float.MaxValue,float.MaxValue,float.MaxValue), hi=-lo;
            foreach(Vector3 p in v){ lo=Vector3.Min(lo,p); hi=Vector3.Max(hi,p);}
            // Collision meshes carry only positions, so zeroed normal, UV and colour arrays are
            // passed to satisfy Cut and are thrown away afterwards.
            Vector3[] n=new Vector3[v.Length];Vector2[] a=new Vector2[v.Length],b=a;Color32[] c=new Color32[v.Length];
            // Cut always counts into CutRenderTris; the difference is moved to CutHitTris and the
            // render total restored.
            int oldRender=CutRenderTris;
            bool ok=Cut(ref v,ref n,ref a,ref b,ref c,ref idx,lo,hi,false);
            CutHitTris += CutRenderTris-oldRender;CutRenderTris=oldRender;return ok;
        }

        /// <summary>
        /// Camera component that holds the current override, kept so the override can be removed
        /// from it if the player's body changes.
        /// </summary>
        private static CameraTargetParams camCtp;
        private static CameraTargetParams.CameraParamsOverrideHandle camHandle;
        /// <summary>
        /// Adds or removes a single camera override depending on whether the first local user's
        /// feet are inside any room, so it has to be called repeatedly for the camera to follow the
        /// player.
        /// </summary>
        public static void TickCamera() {
            if (!IndoorCamera || List.Count == 0) return;
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = lu?.cachedBody;
            CameraTargetParams ctp = body ? body.GetComponent<CameraTargetParams>() : null;
            // When the body or its camera component changes, the old override is blended out over
            // 0.3 s and the handle cleared before tracking the new one.
            if (camCtp && camCtp != ctp && camHandle.isValid) camHandle = camCtp.RemoveParamsOverride(camHandle, 0.3f);
            if (ctp != camCtp) { camCtp = ctp; camHandle = default; }
            if (!ctp) return;
            bool inside = false;
            Vector3 f = body.footPosition;
            foreach (Door d in List) {
                if (d.renderOnly || d.hitOnly || d.cutOnly) continue;
                Vector3 q = d.Local(f);
                // Room footprint in door space with a 0.5 m margin at the sides and back, 2 m out
                // in front of the door plane and 1.5 m below the floor. With defaults for a 2 m
                // door: x within ±4.5, z between -10.1 and 2.
                if (Mathf.Abs(q.x) < d.roomW / 2f + 0.5f && q.z < 2f && q.z > -(d.cutIn + d.depth) - 0.5f
                    && q.y > -1.5f && q.y < d.roomH) { inside = true; break; }
            }
            if (inside && !camHandle.isValid) {
                // Starts from the character's own camera data, or basic when it has none, and
                // changes only pivot height and offset, pulling the camera in to 6 m behind.
                CharacterCameraParamsData data = ctp.cameraParams ? ctp.cameraParams.data : CharacterCameraParamsData.basic;
                data.pivotVerticalOffset = 0.5f;
                data.idealLocalCameraPos = new Vector3(0f, 0f, -6f);
                // Priority 0.6, blended in over 0.35 s; leaving the room blends it out over 0.5 s.
                camHandle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest {
                    cameraParamsData = data, priority = 0.6f }, 0.35f);
            } else if (!inside && camHandle.isValid)
                camHandle = ctp.RemoveParamsOverride(camHandle, 0.5f);
        }

        /// <summary>
        /// Builds a room behind each main door under one holder below root. Geometry is laid out in
        /// door space through P, with the room's front wall at -cutIn and its back wall depth
        /// further in.
        /// </summary>
        public static void Build(Transform root, Material wall, Material floor, Material ceil) {
            if (List.Count == 0) return;
            Transform hold = new GameObject("Doors_reconstructed").transform;
            hold.SetParent(root, false);
            foreach (Door d in List) { if (d.renderOnly || d.hitOnly || d.cutOnly) continue;
                GameObject go = new GameObject(d.id + "_room_reconstructed") { layer = LayerIndex.world.intVal };
                go.transform.SetParent(hold, false);
                Vector3 N = d.N, R = d.R, U = Vector3.up, C = d.c;
                // Maps door-space offsets (across, up, outward) to world positions.
                Vector3 P(float o, float t, float nm) { return C + R * o + U * t + N * nm; }

                // Adds a quad as four unshared vertices with UVs scaled by edge length over tile,
                // so the texture repeats every tile metres; corner order decides which side faces
                // out, hence the reversed order on opposite walls.
                void Quad(List<Vector3> vv, List<Vector2> uu, List<int> tt,
                          Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float tile) {
                    int id = vv.Count;
                    vv.Add(p0); vv.Add(p1); vv.Add(p2); vv.Add(p3);
                    float u = Vector3.Distance(p0, p1) / tile, v = Vector3.Distance(p0, p3) / tile;
                    uu.Add(new Vector2(0, 0)); uu.Add(new Vector2(u, 0));
                    uu.Add(new Vector2(u, v)); uu.Add(new Vector2(0, v));
                    tt.Add(id); tt.Add(id + 2); tt.Add(id + 1); tt.Add(id);
                    tt.Add(id + 3); tt.Add(id + 2);
                }
                // room mesh
                float hw = d.roomW / 2f, RD = d.depth, RH = d.roomH, front = -d.cutIn;
                var wv = new List<Vector3>(); var wu = new List<Vector2>(); var wt = new List<int>();
                var fv = new List<Vector3>(); var fu = new List<Vector2>(); var ft = new List<int>();
                var cv = new List<Vector3>(); var cu = new List<Vector2>(); var ct = new List<int>();
                float bk = front - RD;
                Quad(fv, fu, ft, P(-hw, 0, bk), P(hw, 0, bk), P(hw, 0, front), P(-hw, 0, front), 2.5f);   // floor
                // Threshold strip from the room front out to 30% of cutOut, raised 0.01 so it does
                // not coincide with the floor.
                Quad(fv, fu, ft, P(-d.w / 2, 0.01f, front), P(d.w / 2, 0.01f, front), P(d.w / 2, 0.01f, d.cutOut * .3f), P(-d.w / 2, 0.01f, d.cutOut * .3f), 2.5f); // step
                Quad(cv, cu, ct, P(-hw, RH, front), P(hw, RH, front), P(hw, RH, bk), P(-hw, RH, bk), 3f);  // ceiling
                Quad(wv, wu, wt, P(hw, 0, bk), P(-hw, 0, bk), P(-hw, RH, bk), P(hw, RH, bk), 3f);          // back wall
                Quad(wv, wu, wt, P(-hw, 0, bk), P(-hw, 0, front), P(-hw, RH, front), P(-hw, RH, bk), 3f);  // left
                Quad(wv, wu, wt, P(hw, 0, front), P(hw, 0, bk), P(hw, RH, bk), P(hw, RH, front), 3f);      // right
                // Front wall pieces on either side of the opening.
                Quad(wv, wu, wt, P(-hw, 0, front), P(-d.w / 2, 0, front), P(-d.w / 2, RH, front), P(-hw, RH, front), 3f);
                Quad(wv, wu, wt, P(d.w / 2, 0, front), P(hw, 0, front), P(hw, RH, front), P(d.w / 2, RH, front), 3f);
                // Header above the opening; for doors from Load roomH is at least h + 1.2, so it
                // is always built.
                if (RH > d.h) Quad(wv, wu, wt, P(-d.w / 2, d.h, front), P(d.w / 2, d.h, front), P(d.w / 2, RH, front), P(-d.w / 2, RH, front), 3f);
                // Jamb and soffit faces line the cut through the wall, from the room front to 0.02
                // outside the door plane.
                Quad(wv, wu, wt, P(-d.w / 2, 0, front), P(-d.w / 2, 0, .02f), P(-d.w / 2, d.h, .02f), P(-d.w / 2, d.h, front), 3f);
                Quad(wv, wu, wt, P(d.w / 2, 0, .02f), P(d.w / 2, 0, front), P(d.w / 2, d.h, front), P(d.w / 2, d.h, .02f), 3f);
                Quad(wv, wu, wt, P(-d.w / 2, d.h, .02f), P(d.w / 2, d.h, .02f), P(d.w / 2, d.h, front), P(-d.w / 2, d.h, front), 3f);
                // Part skips any group whose material is missing.
                Part(go.transform, "walls", wv, wu, wt, wall);
                Part(go.transform, "floor", fv, fu, ft, floor);
                Part(go.transform, "ceiling", cv, cu, ct, ceil);

                // colliders
                float yaw = Quaternion.LookRotation(N).eulerAngles.y, zM = (front+bk)/2f;
                void Box(string n, float o, float h, float nm, float su, float sv, float sd) {
                    GameObject s = new GameObject(n) { layer = LayerIndex.world.intVal };
                    s.transform.SetParent(go.transform, false);
                    s.transform.position = P(o, h, nm);
                    s.transform.rotation = Quaternion.Euler(0, yaw, 0);
                    s.AddComponent<BoxCollider>().size = new Vector3(su, sv, sd);
                }
                // Floor slab 0.5 thick with its top at door level, from the back wall to the
                // threshold edge: RD + cutIn + 0.3·cutOut equals the distance from bk to
                // 0.3·cutOut.
                Box("floorC", 0f, -.25f, (bk + d.cutOut * .3f) / 2f, d.roomW, .5f, RD + d.cutIn + d.cutOut * .3f);
                Box("ceilC", 0f, RH + .25f, zM, d.roomW, .5f, RD);
                Box("backC", 0f, RH / 2, bk - .25f, d.roomW, RH, .5f);
                Box("leftC", -hw - .25f, RH / 2, zM, .5f, RH, RD);
                Box("rightC", hw + .25f, RH / 2, zM, .5f, RH, RD);
                float side = hw - d.w / 2;
                if (side > .05f) {
                    // Front wall blocks exist only when the room is more than 0.05 m wider than
                    // the door on each side.
                    Box("frontL", -(d.w / 2 + side / 2), RH / 2, front - .25f, side, RH, .5f);
                    Box("frontR", d.w / 2 + side / 2, RH / 2, front - .25f, side, RH, .5f);
                }
                // Jambs run from the room front to 0.3 m outside the door plane.
                Box("jambL", -d.w / 2 - .25f, d.h / 2, (front + .3f) / 2f, .5f, d.h, -front + .3f);
                Box("jambR", d.w / 2 + .25f, d.h / 2, (front + .3f) / 2f, .5f, d.h, -front + .3f);
                // Lintel fills from the top of the opening to 0.1 m above the ceiling, between 0.3
                // m behind and 0.05 m in front of the door plane.
                Box("lintelC", 0, (d.h + RH + .1f) / 2, -.125f, d.roomW, RH + .1f - d.h, .35f);
                Box("ceilRevealC", 0, RH + .05f, front / 2, d.roomW, .1f, -front + .1f);

                float midZ = 3.5f;
                Vector3 mid = P(0, 0, midZ);
                // Looks for ground 3.5 m in front of the door, casting down 6 m from 2.5 m above
                // door level. A drop between 0.2 and 3 m gets a sloped collider from that ground
                // point up to just past the threshold edge; with default cutOut, a 1 m drop covers
                // 3.21 m horizontally, so the ramp is about 3.36 m long.
                if (Physics.Raycast(mid + Vector3.up * 2.5f, Vector3.down, out RaycastHit rh, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                    float rise = d.c.y - rh.point.y;
                    if (rise > .2f && rise < 3f) {
                        Vector3 lo = new Vector3(mid.x, rh.point.y, mid.z);
                        Vector3 hiE = P(0, 0, d.cutOut * .3f + .02f);
                        Vector3 dl = hiE - lo;
                        float len = dl.magnitude;
                        GameObject ramp = new GameObject("rampC") { layer = LayerIndex.world.intVal };
                        ramp.transform.SetParent(go.transform, false);
                        Quaternion rt = Quaternion.LookRotation(dl.normalized, Vector3.up);
                        ramp.transform.rotation = rt;
                        // Lowered by half the 0.2 thickness along the ramp's own up, so its top
                        // surface lies on the line from lo to hiE.
                        ramp.transform.position = (lo + hiE) * .5f - rt * Vector3.up * .1f;
                        ramp.AddComponent<BoxCollider>().size = new Vector3(d.w, .2f, len);
                        // A visible ramp mesh is added only for doors with a positive below,
                        // lifted 0.03 above the collider surface.
                        if (d.below>0){
                            var bv=new List<Vector3>();var bu=new List<Vector2>();var bt=new List<int>();
                            Vector3 rs=Vector3.up*.03f;
                            Quad(bv,bu,bt,lo-R*(d.w/2)+rs,lo+R*(d.w/2)+rs,hiE+R*(d.w/2)+rs,hiE-R*(d.w/2)+rs,2.5f);
                            // Each side fill is a triangle between the ground point, the threshold
                            // edge and the point below it, made from a quad with a repeated corner
                            // so one of its two triangles is degenerate; corner order is swapped
                            // per side to face outwards.
                            foreach(float sgn in new[]{-1f,1f}){Vector3 c0=lo+R*(sgn*d.w/2),c1=hiE+R*(sgn*d.w/2);
                                Vector3 bf=new Vector3(c1.x,lo.y,c1.z);
                                if(sgn<0)Quad(bv,bu,bt,c0,bf,c1,c0,2.5f);else Quad(bv,bu,bt,bf,c0,c0,c1,2.5f);}
                            Part(go.transform,"ramp",bv,bu,bt,floor);
                        }
                        PelvitiaPlugin.Log("DOORS ramp " + d.id + " rise " + rise.ToString("0.00") + " m over " + len.ToString("0.0") + " m");
                    }
                }
                GameObject lg = new GameObject("light");
                lg.transform.SetParent(go.transform, false);
                lg.transform.position = P(0, RH - .6f, zM);
                Light li = lg.AddComponent<Light>();
                // Range scales with the larger room dimension: an 8 m deep, 8 m wide room gets
                // 10.4 m.
                li.type = LightType.Point; li.range = Mathf.Max(RD, d.roomW) * 1.3f;
                li.intensity = .85f; li.color = new Color(1f, .78f, .55f);

                // Points on the room centreline: 1.5 m outside the door, just inside the front
                // wall, the room middle and 1.5 m from the back wall; rooms wider than 6 m get two
                // more, 2 m from the side walls.
                Recon.NavHintsExact.Add(P(0, 0, 1.5f));
                Recon.NavHintsExact.Add(P(0, 0, front - .8f));
                Recon.NavHintsExact.Add(P(0, 0, zM));
                Recon.NavHintsExact.Add(P(0, 0, bk + 1.5f));
                if (d.roomW > 6f) { Recon.NavHintsExact.Add(P(-hw + 2, 0, zM)); Recon.NavHintsExact.Add(P(hw - 2, 0, zM)); }
                PelvitiaPlugin.Log("DOORS room " + d.id + " at " + d.c.ToString("F1") + " yaw " + d.yaw + " door " + d.w + "x" + d.h + " room " + d.roomW + "x" + RD + "x" + RH);
            }
            // built counts every List entry, curtain entries included.
            PelvitiaPlugin.Log("DOORS built=" + List.Count + " render triangles cut=" + CutRenderTris + " collision triangles cut=" + CutHitTris);
        }
        /// <summary>
        /// Makes one mesh child with recalculated normals and bounds and no shadows, adding its
        /// triangles and one draw to StageBuilder's totals. Empty groups and missing materials
        /// produce nothing, and since Quad shares no vertices, normals stay flat per quad.
        /// </summary>
        private static void Part(Transform p, string n, List<Vector3> v, List<Vector2> uv, List<int> t, Material m) {
            if (t.Count == 0 || !m) return;
            GameObject go = new GameObject(n) { layer = LayerIndex.world.intVal };
            go.transform.SetParent(p, false);
            Mesh me = new Mesh { name = "door_" + n };
            me.SetVertices(v); me.SetUVs(0, uv); me.SetTriangles(t, 0);
            me.RecalculateNormals(); me.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = me;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            StageBuilder.Tris += t.Count / 3; StageBuilder.Draws++;
        }
    }
}
