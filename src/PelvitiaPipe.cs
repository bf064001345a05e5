/*
 * Hangs a small pipe prop with puffing smoke on the mouth bone of bodies that EggRig.IsHiruzen
 * accepts. Give adds the component at most once per body. Each LateUpdate checks that the model,
 * bone and prop still stand and rebuilds them at most once a second while that fails, and it emits
 * a few particles every 2.5 to 5.5 s. Drop destroys the prop with its materials and keeps the
 * static Carriers count that Attach raises. The prop goes when the body dies or the component is
 * destroyed, and Enabled only gates new gifts.
 */
using System;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorroRa
{
    // ======================================================================
    // Hiruzen's kiseru. It rides the model's mouth bone and comes off when
    // he dies; it is rebuilt when the model or its bone changes.
    // ======================================================================
    public sealed class PelvitiaPipe : MonoBehaviour
    {
        public static bool Enabled = true;
        /// <summary>
        /// Count of props built across all bodies. Attach adds one for each prop it builds, and
        /// Drop takes one off, never going below zero.
        /// </summary>
        public static int Carriers;

        CharacterBody body;
        Transform anchor;
        Transform model;
        GameObject prop;
        ParticleSystem smoke;
        /// <summary>
        /// A retryAt of zero lets a rebuild happen at once.
        /// </summary>
        float nextPuff, retryAt;

        public static void Give(CharacterBody b)
        {
            if (!Enabled || !b) return;
            if (!EggRig.IsHiruzen(b)) return;
            if (b.GetComponent<PelvitiaPipe>()) return;
            var p = b.gameObject.AddComponent<PelvitiaPipe>();
            p.body = b;
            EggNet.Log("PIPE given to " + EggNet.BodyName(b));
        }

        public static bool Has(CharacterBody b) => b && b.GetComponent<PelvitiaPipe>();

        void LateUpdate()
        {
            if (!body) { Destroy(this); return; }
            // Death drops the prop and removes the component, so the body needs Give again to get
            // a new pipe.
            if (!body.healthComponent || !body.healthComponent.alive) { Drop("died"); Destroy(this); return; }

            Transform m = body.modelLocator ? body.modelLocator.modelTransform : null;
            bool degraded = anchor && prop && !anchor.gameObject.activeInHierarchy;
            // A new model, a lost bone or prop, or a bone that is no longer active all call for a
            // rebuild.
            if (m != model || !anchor || !prop || degraded)
            {
                // rebuild on the current model's bone, at most once a second
                // while it keeps failing.
                if (Time.time >= retryAt)
                {
                    retryAt = Time.time + 1.0f;
                    // The old prop is dropped first so props, materials and the Carriers count do
                    // not pile up.
                    Drop(null);
                    model = m;
                    try { Attach(); }
                    catch (Exception e) { EggNet.Log("PIPE attach failed " + e.Message); }
                    // On success retryAt is reset so the next change rebuilds at once, and on
                    // failure the next try waits a second.
                    if (prop) retryAt = 0f;
                }
            }
            if (smoke && Time.time > nextPuff)
            {
                nextPuff = Time.time + UnityEngine.Random.Range(2.5f, 5.5f);
                // Emits 2 or 3 particles, since the integer Range excludes its upper bound.
                smoke.Emit(UnityEngine.Random.Range(2, 4));
            }
        }

        void OnDestroy() => Drop(null);

        void Drop(string why)
        {
            if (prop)
            {
                // The prop's own materials, built with it, go with it.
                foreach (var mat in prop.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).Distinct()) Destroy(mat);
                Destroy(prop);
                prop = null;
                smoke = null;
                // Carriers goes down only when a prop really existed.
                Carriers = Mathf.Max(0, Carriers - 1);
                if (why != null) EggNet.Log("PIPE removed (" + why + ")");
            }
            anchor = null;
        }

        // the mouth bone: the lip node when the rig has one, otherwise any
        // bone named mouth, otherwise the jaw.
        void Attach()
        {
            if (!model) return;
            // Only active transforms are searched, so a hidden bone is never chosen.
            var all = model.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.activeInHierarchy).ToArray();
            anchor = all.FirstOrDefault(t => t.name.EndsWith("lip_c00"))
                  ?? all.FirstOrDefault(t => t.name.ToLowerInvariant().Contains("mouth"))
                  ?? all.FirstOrDefault(t => t.name.EndsWith(" jaw"));
            if (!anchor)
            {
                EggNet.Log("PIPE no mouth bone on " + model.name);
                return;
            }

            // The prop is built to the rig's scale and parented without keeping world pose, then
            // posed in world space below.
            prop = Build(EggRig.For(body));
            prop.transform.SetParent(anchor, false);
            Carriers++;

            // held forward from the mouth, a little down and off to one side.
            Vector3 fwd = body.characterDirection ? body.characterDirection.forward
                                                  : body.gameObject.transform.forward;
            fwd.y = 0f; fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Facing +Z, right is +X and dir is (-0.38, -0.32, 0.86) normalised, so the pipe
            // points forward, down and to the left.
            Vector3 dir = (fwd * 0.86f - Vector3.up * 0.32f - right * 0.38f).normalized;

            prop.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            prop.transform.position = anchor.position + fwd * 0.005f;
            EggNet.Log("PIPE attached to " + anchor.name + " on " + model.name);
        }

        // one small prop built from primitives: a brass mouthpiece and bowl
        // on a dark wooden stem, with a wisp of smoke over the bowl. child of
        // the mouth bone, so only scale and angle matter.
        GameObject Build(EggRig rig)
        {
            Material Mat(Color c)
            {
                var mat = new Material(StageBuilder.HG) { color = c };
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
                return mat;
            }

            // Scale follows rig height over 1.6, clamped. Height 1.6 gives 1, height 1.0 gives
            // 0.625 raised to 0.75, and height 2.4 gives 1.5 cut to 1.4.
            float s = rig != null ? Mathf.Clamp(rig.height / 1.6f, 0.75f, 1.4f) : 1f;

            var holder = new GameObject("pelvitia_kiseru_mouth");

            void Segment(string label, float z, float len, float r, Material mat)
            {
                var seg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                seg.name = label;
                // Colliders are removed so the prop never touches physics.
                Destroy(seg.GetComponent<Collider>());
                seg.transform.SetParent(holder.transform, false);
                seg.transform.localPosition = new Vector3(0f, 0f, z);
                seg.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // The Unity cylinder is 2 units tall and 1 across, so these scales give length len
                // and radius r, and the 90 degree turn about X lays it along local Z.
                seg.transform.localScale = new Vector3(r * 2f, len * 0.5f, r * 2f);
                var mr = seg.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }

            var wood = Mat(new Color(0.18f, 0.1f, 0.06f));
            var brass = Mat(new Color(0.78f, 0.6f, 0.25f));
            // Along Z the mouthpiece spans 0 to 0.024, the stem 0.025 to 0.195 and the bowl sits
            // at 0.2.
            Segment("mouthpiece", 0.012f, 0.024f, 0.0042f, brass);
            Segment("stem", 0.11f, 0.17f, 0.0036f, wood);

            var bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bowl.name = "bowl";
            Destroy(bowl.GetComponent<Collider>());
            bowl.transform.SetParent(holder.transform, false);
            bowl.transform.localPosition = new Vector3(0f, 0.008f, 0.2f);
            bowl.transform.localScale = new Vector3(0.016f, 0.011f, 0.016f);
            var bowlRenderer = bowl.GetComponent<MeshRenderer>();
            bowlRenderer.sharedMaterial = brass;
            bowlRenderer.shadowCastingMode = ShadowCastingMode.Off;

            var fx = new GameObject("pipe_smoke");
            fx.transform.SetParent(holder.transform, false);
            fx.transform.localPosition = new Vector3(0f, 0.02f, 0.2f);
            smoke = fx.AddComponent<ParticleSystem>();
            // With no loop, no playOnAwake and a zero rate, particles appear only through Emit in
            // LateUpdate.
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = smoke.main;
            main.loop = false;
            main.startLifetime = 1.4f;
            main.startSpeed = 0.03f;
            main.startSize = 0.035f;
            main.startColor = new Color(0.82f, 0.84f, 0.88f, 0.22f);
            main.maxParticles = 12;
            // Particles are simulated in world space so puffs stay behind as the head moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var em = smoke.emission; em.rateOverTime = 0f;
            var shape = smoke.shape; shape.enabled = false;
            var vel = smoke.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(0.16f);
            vel.x = new ParticleSystem.MinMaxCurve(0.02f);
            var size = smoke.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.4f));
            var col = smoke.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first fifth of a particle's life and back out by its end,
            // and it multiplies the 0.22 start alpha.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = smoke.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = EggProps.PipeSmokeMaterial();
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.maxParticleSize = 0.05f;
            // Scale goes on the holder last, so every part keeps its layout and shrinks or grows
            // as one.
            holder.transform.localScale = Vector3.one * s;
            return holder;
        }
    }
}
