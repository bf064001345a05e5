// Stand-in for RoR2's EntityStateMachine and SerializableEntityStateType (current state, next state, main state) — not the game's code.
using System;
using System.Linq;
using UnityEngine;
using EntityStates;

namespace RoR2
{
    public partial class EntityStateMachine : UnityEngine.Networking.NetworkBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Uninitialized));
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }

        /// <summary>
        /// States are built with a bare Activator.CreateInstance, so no configured values are
        /// applied to their fields, unlike the game, which makes them through its entity state
        /// catalog that fills those fields in.
        /// </summary>
        static EntityState Make(SerializableEntityStateType t)
        {
            var type = t.stateType;
            return type != null && typeof(EntityState).IsAssignableFrom(type) && !type.IsAbstract
                ? (EntityState)Activator.CreateInstance(type) : null;
        }

        void Awake()
        {
            if (state == null) { state = new Uninitialized(); state.outer = this; }
        }

        void Start()
        {
            if (nextState == null && state is Uninitialized)
            {
                var first = Make(initialStateType) ?? Make(mainStateType);
                if (first != null) SetState(first);
            }
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy() { state?.OnExit(); }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
            => gameObject ? gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.AssemblyQualifiedName; }
        public Type stateType
        {
            get => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
            set => typeName = value?.AssemblyQualifiedName;
        }
    }
}
