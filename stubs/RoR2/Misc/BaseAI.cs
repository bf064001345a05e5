// Stand-in for RoR2.CharacterAI's BaseAI (a monster master's current enemy target and attention) — not the game's code.
using UnityEngine;

namespace RoR2.CharacterAI
{
    // Holds the AI's targets; it does not steer the body (no AI simulation), it only keeps what was set and counts attention down.
    public partial class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public readonly BaseAI owner;
            public Target(BaseAI owner) { this.owner = owner; }
            public GameObject gameObject { get; set; }
            public HealthComponent healthComponent => gameObject ? gameObject.GetComponent<HealthComponent>() : null;
            public bool hasLoS;
            public void Reset() { gameObject = null; hasLoS = false; }
        }

        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public CharacterMaster master { get; protected set; }
        public CharacterBody body { get; protected set; }
        public Target currentEnemy { get; private set; }
        public Target customTarget { get; private set; }
        public Target buddy { get; private set; }

        public BaseAI() { currentEnemy = new Target(this); customTarget = new Target(this); buddy = new Target(this); }

        void Awake()
        {
            // Copies of a master prefab get their own targets.
            currentEnemy = new Target(this); customTarget = new Target(this); buddy = new Target(this);
            master = GetComponent<CharacterMaster>();
        }

        void FixedUpdate()
        {
            if (!master) master = GetComponent<CharacterMaster>();
            body = master ? master.GetBody() : null;
            if (enemyAttention > 0f) enemyAttention -= Time.fixedDeltaTime;
            if (currentEnemy.gameObject == null || !currentEnemy.gameObject) currentEnemy.Reset();
        }
    }
}
