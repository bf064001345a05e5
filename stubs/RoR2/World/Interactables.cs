// Stand-in for RoR2's interactables: PurchaseInteraction, ChestBehavior, BarrelInteraction, ChestRevealer, TeleporterInteraction, SceneExitController, InstanceTracker — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class InstanceTracker
    {
        private static readonly Dictionary<Type, List<MonoBehaviour>> lists = new Dictionary<Type, List<MonoBehaviour>>();

        static List<MonoBehaviour> ListFor(Type t)
        {
            if (!lists.TryGetValue(t, out var l)) lists[t] = l = new List<MonoBehaviour>();
            return l;
        }

        public static void Add<T>(T instance) where T : MonoBehaviour { var l = ListFor(typeof(T)); if (!l.Contains(instance)) l.Add(instance); }
        public static void Remove<T>(T instance) where T : MonoBehaviour => ListFor(typeof(T)).Remove(instance);

        public static IEnumerable<MonoBehaviour> FindInstancesEnumerable(Type t)
        {
            foreach (var m in ListFor(t).ToArray()) if (m) yield return m;
        }
    }

    public enum CostTypeIndex { None = 0, Money = 1, PercentHealth = 2, LunarCoin = 3, WhiteItem = 4 }

    public partial class PurchaseInteraction : MonoBehaviour, IInteractable, IDisplayNameProvider
    {
        /// <summary>
        /// A plain C# event stands in for the game's PurchaseEvent, which is a UnityEvent and so
        /// keeps listeners serialized on the prefab.
        /// </summary>
        [Serializable]
        public class PurchaseEvent
        {
            private event Action<Interactor> listeners;
            public void Invoke(Interactor i) => listeners?.Invoke(i);
            public PurchaseEvent Copy() => new PurchaseEvent { listeners = listeners };
        }

        public static event Action<PurchaseInteraction, Interactor> onPurchaseGlobal;

        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true;
        public bool automaticallyScaleCostWithDifficulty = true;
        public bool isShrine;
        public PurchaseEvent onPurchase = new PurchaseEvent();

        // Each instance gets its own event (an instantiated copy must not share the prefab's).
        void Awake() { onPurchase = onPurchase?.Copy() ?? new PurchaseEvent(); }
        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }

        void Start()
        {
            if (automaticallyScaleCostWithDifficulty && costType == CostTypeIndex.Money && Run.instance) cost = Run.instance.GetDifficultyScaledCost(cost);
        }

        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
        public bool ShouldShowOnScanner() => available;

        public void OnInteractionBegin(Interactor activator)
        {
            // Nothing is charged and affordability goes unchecked in this stub; the game's version
            // takes the cost from the interactor and refuses one who cannot pay.
            if (!available) return;
            foreach (var chest in GetComponents<ChestBehavior>()) { available = false; chest.Open(); }
            onPurchase.Invoke(activator);
            onPurchaseGlobal?.Invoke(this, activator);
        }
    }

    // A chest: its purchase opens it and throws out one item droplet.
    public partial class ChestBehavior : MonoBehaviour
    {
        public int dropTier = 1;
        public float dropUpVelocityStrength = 20f;
        public float dropForwardVelocityStrength = 2f;
        public Transform dropTransform;
        public bool isOpened { get; private set; }
        public PickupIndex dropPickup = PickupIndex.none;

        public void Open()
        {
            if (isOpened || !NetworkServer.active) return;
            isOpened = true;
            if (dropPickup == PickupIndex.none)
                dropPickup = PickupCatalog.RandomItem(Run.instance ? Run.instance.treasureRng : null, dropTier);
            var t = dropTransform ? dropTransform : transform;
            if (dropPickup != PickupIndex.none)
                PickupDropletController.CreatePickupDroplet(dropPickup, t.position + Vector3.up * 1.5f,
                    Vector3.up * dropUpVelocityStrength + t.forward * dropForwardVelocityStrength);
        }
    }

    public partial class BarrelInteraction : MonoBehaviour, IInteractable, IDisplayNameProvider
    {
        public int goldReward;
        public uint expReward;
        public bool opened { get; private set; }

        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }

        public Interactability GetInteractability(Interactor activator) => opened ? Interactability.Disabled : Interactability.Available;
        public bool ShouldShowOnScanner() => !opened;
        /// <summary>
        /// Only the flag is set here: the gold and experience rewards are never granted, unlike the
        /// game, which pays them to the interactor.
        /// </summary>
        public void OnInteractionBegin(Interactor activator) { opened = true; }
    }

    public partial class ChestRevealer : MonoBehaviour
    {
        public static IEnumerable<Type> TypesToCheck => new[] { typeof(PurchaseInteraction), typeof(BarrelInteraction), typeof(TeleporterInteraction) };

        // Marks an object as revealed for a while (the scanner's highlight).
        public class RevealedObject : MonoBehaviour
        {
            public static readonly List<RevealedObject> currentlyRevealed = new List<RevealedObject>();
            public float lifetime;

            public static void RevealObject(GameObject gameObject, float duration)
            {
                if (!gameObject) return;
                var r = gameObject.GetComponent<RevealedObject>() ?? gameObject.AddComponent<RevealedObject>();
                r.lifetime = Math.Max(r.lifetime, duration);
            }

            void OnEnable() { currentlyRevealed.Add(this); }
            void OnDisable() { currentlyRevealed.Remove(this); }
            void Update()
            {
                lifetime -= Time.deltaTime;
                if (lifetime <= 0f) UnityEngine.Object.Destroy(this);
            }
        }
    }

    public partial class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }

        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public ActivationState activationState = ActivationState.Idle;
        public float chargeDuration = 0f;
        public float chargeFraction { get; private set; }

        void OnEnable() { instance = this; InstanceTracker.Add(this); }
        void OnDisable() { if (instance == this) instance = null; InstanceTracker.Remove(this); }

        public Interactability GetInteractability(Interactor activator) =>
            activationState == ActivationState.Idle || activationState == ActivationState.Charged ? Interactability.Available : Interactability.ConditionsNotMet;
        public bool ShouldShowOnScanner() => true;

        // First use starts the charge (no boss here); once charged, use leaves the stage through the scene exit.
        public void OnInteractionBegin(Interactor activator)
        {
            if (activationState == ActivationState.Idle)
            {
                activationState = ActivationState.Charging;
                chargeFraction = 0f;
                onTeleporterBeginChargingGlobal?.Invoke(this);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PLAYER_ACTIVATED_TELEPORTER" });
            }
            else if (activationState == ActivationState.Charged)
            {
                activationState = ActivationState.Finished;
                var exit = GetComponent<SceneExitController>();
                if (!exit) { exit = gameObject.AddComponent<SceneExitController>(); exit.useRunNextStageScene = true; }
                exit.Begin();
            }
        }

        void FixedUpdate()
        {
            if (activationState != ActivationState.Charging) return;
            // Charge grows with time alone in this stub; in the game it grows only while living
            // players stand inside the teleporter's zone.
            chargeFraction = chargeDuration <= 0f ? 1f : Math.Min(1f, chargeFraction + Time.fixedDeltaTime / chargeDuration);
            if (chargeFraction >= 1f)
            {
                activationState = ActivationState.Charged;
                onTeleporterChargedGlobal?.Invoke(this);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "TELEPORTER_CHARGED" });
            }
        }
    }

    public partial class SceneExitController : MonoBehaviour
    {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }

        public static event Action<SceneExitController> onBeginExit;
        public static event Action<SceneExitController> onFinishExit;

        public bool useRunNextStageScene = true;
        public SceneDef destinationScene;
        public ExitState exitState { get; private set; }

        // Raises onBeginExit, then the run advances to the destination.
        public void Begin()
        {
            if (exitState != ExitState.Idle || !NetworkServer.active) return;
            // The exit jumps straight to its last state here; the game's controller first spends
            // time extracting experience and teleporting players out before it advances the stage.
            exitState = ExitState.TeleportOut;
            onBeginExit?.Invoke(this);
            var run = Run.instance;
            if (run)
            {
                if (useRunNextStageScene && !run.nextStageScene) run.PickNextStageSceneFromCurrentSceneDestinations();
                var dest = useRunNextStageScene ? run.nextStageScene : destinationScene;
                exitState = ExitState.Finished;
                onFinishExit?.Invoke(this);
                if (dest) run.AdvanceStage(dest);
            }
            else exitState = ExitState.Finished;
        }
    }
}
