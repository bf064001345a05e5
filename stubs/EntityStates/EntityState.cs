// Stand-in for the game's EntityStates (EntityState base, character main/idle states) — not the game's code.
using UnityEngine;
using RoR2;

namespace EntityStates
{

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterDirection characterDirection => outer ? outer.GetComponent<CharacterDirection>() : null;
        public InputBank inputBank => outer ? outer.GetComponent<InputBank>() : null;
        public HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
    }

    public class Uninitialized : EntityState { }
    public class Idle : EntityState { }
    public class BaseState : EntityState { }

    // The body's main state: points the character direction along the move input, like the game's main state.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var ib = inputBank; var dir = characterDirection;
            if (ib && dir && ib.moveVector.sqrMagnitude > 0.0001f) dir.moveVector = ib.moveVector;
        }
    }

}
