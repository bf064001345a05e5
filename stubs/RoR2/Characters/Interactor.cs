// Stand-in for RoR2's Interactor, IInteractable, IDisplayNameProvider, Interactability, EntityLocator and Highlight — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public partial interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldShowOnScanner();
        int GetInteractablePriority(Interactor activator) => 0;
    }

    public partial interface IDisplayNameProvider
    {
    }

    // Finds IInteractable components in reach (through EntityLocator when a collider carries one) and interacts with them.
    public partial class Interactor : UnityEngine.Networking.NetworkBehaviour
    {
        public float maxInteractionDistance = 3f;
        public static event Action<Interactor, IInteractable, GameObject> onInteractionGlobal;
        public event Action<Interactor, IInteractable, GameObject> onInteractionBegin;

        // The interactable on an object (or on the entity its EntityLocator points at).
        public static IInteractable FindInteractable(GameObject go)
        {
            if (!go) return null;
            var loc = go.GetComponent<EntityLocator>();
            if (loc && loc.entity) go = loc.entity;
            return go.GetComponent<IInteractable>();
        }

        public static GameObject EntityOf(GameObject go)
        {
            if (!go) return null;
            var loc = go.GetComponent<EntityLocator>();
            return loc && loc.entity ? loc.entity : go;
        }

        public Vector3 interactionOrigin
        {
            get { var b = GetComponent<CharacterBody>(); return b ? b.corePosition : transform.position; }
        }

        // Distance from a point to an interactable entity: its nearest collider (own or via EntityLocators), else its transform.
        public static float DistanceTo(GameObject entity, Vector3 from)
        {
            float best = float.MaxValue;
            foreach (var c in CollidersOf(entity))
            {
                Vector3 p = c.ClosestPoint(from);
                best = Math.Min(best, (p - from).magnitude);
            }
            if (best == float.MaxValue) best = (entity.transform.position - from).magnitude;
            return best;
        }

        static IEnumerable<Collider> CollidersOf(GameObject entity)
        {
            foreach (var c in entity.GetComponentsInChildren<Collider>()) if (c.enabled) yield return c;
            foreach (var loc in UnityEngine.Object.FindObjectsOfType<EntityLocator>())
                if (loc.entity == entity && !loc.transform.IsChildOf(entity.transform))
                    foreach (var c in loc.GetComponents<Collider>()) if (c.enabled) yield return c;
        }

        // Every live interactable entity in the scene.
        public static List<GameObject> AllInteractableObjects()
        {
            var list = new List<GameObject>();
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if (mb is IInteractable && mb.isActiveAndEnabled && !list.Contains(mb.gameObject)) list.Add(mb.gameObject);
            return list;
        }

        public Interactability GetInteractability(GameObject interactableObject)
        {
            var i = FindInteractable(interactableObject);
            return i == null ? Interactability.Disabled : i.GetInteractability(this);
        }

        // Nearest entity in reach, preferring Available ones and higher priority.
        public GameObject FindBestInteractableObject(Vector3 overlapPosition, float overlapRadius)
        {
            GameObject best = null;
            int bestRank = int.MinValue;
            float bestDist = float.MaxValue;
            foreach (var go in AllInteractableObjects())
            {
                if (go == gameObject) continue;
                float d = DistanceTo(go, overlapPosition);
                if (d > overlapRadius) continue;
                var i = go.GetComponent<IInteractable>();
                var state = i.GetInteractability(this);
                if (state == Interactability.Disabled) continue;
                int rank = (state == Interactability.Available ? 1000 : 0) + i.GetInteractablePriority(this);
                if (rank > bestRank || (rank == bestRank && d < bestDist)) { best = go; bestRank = rank; bestDist = d; }
            }
            return best;
        }

        public GameObject FindBestInteractableObject() => FindBestInteractableObject(interactionOrigin, maxInteractionDistance);

        /// <summary>
        /// The game routes this through the server: a client sends a command and only the host
        /// performs the interaction. Here it acts at once on whichever side calls it, with no
        /// network check. It also writes a log line and returns whether the interaction ran.
        /// </summary>
        public bool AttemptInteraction(GameObject interactableObject)
        {
            var entity = EntityOf(interactableObject);
            var i = FindInteractable(entity);
            if (i == null) { Debug.Log("Interactor: " + (entity ? entity.name : "null") + " is not interactable"); return false; }
            var state = i.GetInteractability(this);
            if (state != Interactability.Available)
            {
                Debug.Log("Interactor: " + entity.name + " is " + state);
                return false;
            }
            Debug.Log("Interactor: " + name + " interacts with " + entity.name);
            i.OnInteractionBegin(this);
            onInteractionBegin?.Invoke(this, i, entity);
            onInteractionGlobal?.Invoke(this, i, entity);
            return true;
        }
    }

    public partial class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public partial class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public static readonly List<Highlight> highlightList = new List<Highlight>();
        public Renderer targetRenderer;
        public HighlightColor highlightColor;
        public Color CustomColor;
        public float strength = 1f;
        public bool isOn;

        public Color GetColor()
        {
            switch (highlightColor)
            {
                case HighlightColor.interactive: return new Color(1f, 0.92f, 0.5f, 1f);
                case HighlightColor.teleporter: return new Color(1f, 0.3f, 0.3f, 1f);
                case HighlightColor.pickup: return new Color(0.5f, 0.9f, 1f, 1f);
                case HighlightColor.unavailable: return new Color(0.5f, 0.5f, 0.5f, 1f);
                default: return CustomColor;
            }
        }

        void OnEnable() { if (!highlightList.Contains(this)) highlightList.Add(this); }
        void OnDisable() { highlightList.Remove(this); }
    }
}
