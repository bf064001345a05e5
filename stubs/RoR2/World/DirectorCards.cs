// Stand-in for RoR2's DirectorCard, DirectorCardCategorySelection, DccsPool and ClassicStageInfo (stage credits and card pools) — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Serializable]
    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public int minimumStageCompletions;
        public bool preventOverhead;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
        /// <summary>
        /// Only the spawn card and minimumStageCompletions are checked here; the game's
        /// DirectorCard also checks its required and forbidden unlockables against the run.
        /// </summary>
        public bool IsAvailable() => spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = new Category[0];

        public int AddCategory(string name, float selectionWeight)
        {
            var l = new List<Category>(categories) { new Category { name = name, cards = new DirectorCard[0], selectionWeight = selectionWeight } };
            categories = l.ToArray();
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            var c = categories[categoryIndex];
            var l = new List<DirectorCard>(c.cards ?? new DirectorCard[0]) { card };
            c.cards = l.ToArray();
            categories[categoryIndex] = c;
            return c.cards.Length - 1;
        }

        public float SumAllWeightsInCategory(Category category)
        {
            float s = 0f;
            if (category.cards != null) foreach (var c in category.cards) if (c != null && c.IsAvailable()) s += c.selectionWeight;
            return s;
        }

        // Each available card weighs its category's weight times its share of the category.
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var sel = new WeightedSelection<DirectorCard>();
            foreach (var cat in categories)
            {
                float sum = SumAllWeightsInCategory(cat);
                if (sum <= 0f) continue;
                foreach (var card in cat.cards)
                    if (card != null && card.IsAvailable())
                        sel.AddChoice(card, cat.selectionWeight * card.selectionWeight / sum);
            }
            return sel;
        }
    }

    public partial class DccsPool : ScriptableObject
    {
        [Serializable]
        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight = 1f;
        }

        [Serializable]
        public class ConditionalPoolEntry : PoolEntry
        {
            public ExpansionDef[] requiredExpansions = new ExpansionDef[0];
        }

        [Serializable]
        public class Category
        {
            public string name;
            public float categoryWeight = 1f;
            public PoolEntry[] alwaysIncluded = new PoolEntry[0];
            public ConditionalPoolEntry[] includedIfConditionsMet = new ConditionalPoolEntry[0];
            public PoolEntry[] includedIfNoConditionsMet = new PoolEntry[0];
        }

        public Category[] poolCategories = new Category[0];

        public WeightedSelection<DirectorCardCategorySelection> GenerateWeightedSelection()
        {
            var sel = new WeightedSelection<DirectorCardCategorySelection>();
            foreach (var cat in poolCategories)
            {
                if (cat == null) continue;
                var entries = new List<PoolEntry>();
                if (cat.alwaysIncluded != null) entries.AddRange(cat.alwaysIncluded);
                bool anyConditional = false;
                if (cat.includedIfConditionsMet != null)
                    foreach (var e in cat.includedIfConditionsMet)
                        if (e != null && (e.requiredExpansions == null || e.requiredExpansions.Length == 0)) { entries.Add(e); anyConditional = true; }
                if (!anyConditional && cat.includedIfNoConditionsMet != null) entries.AddRange(cat.includedIfNoConditionsMet);
                float sum = 0f;
                foreach (var e in entries) if (e != null && e.dccs) sum += e.weight;
                if (sum <= 0f) continue;
                foreach (var e in entries)
                    if (e != null && e.dccs) sel.AddChoice(e.dccs, cat.categoryWeight * e.weight / sum);
            }
            return sel;
        }
    }

    public partial class ExpansionDef : ScriptableObject
    {
    }

    public partial class ClassicStageInfo : MonoBehaviour
    {
        [Serializable]
        public struct BonusInteractibleCreditObject
        {
            public GameObject objectThatGrantsPointsIfEnabled;
            public int points;
        }

        [Serializable]
        public struct MonsterFamily
        {
        }

        public static ClassicStageInfo instance { get; private set; }

        public DccsPool interactableDccsPool;
        public DccsPool monsterDccsPool;
        public DirectorCardCategorySelection interactableCategories;
        public DirectorCardCategorySelection monsterCategories;
        public int sceneDirectorInteractibleCredits = 200;
        public int sceneDirectorMonsterCredits = 20;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects = new BonusInteractibleCreditObject[0];
        public MonsterFamily[] possibleMonsterFamilies = new MonsterFamily[0];

        public WeightedSelection<DirectorCard> monsterSelection { get; private set; }

        private DccsPool rolledInteractablesFrom, rolledMonstersFrom;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        // Picks the stage's card selections from the pools (once per pool), with the stage's rng.
        public void RebuildCards()
        {
            // No monster family is rolled and possibleMonsterFamilies is never read, whereas the
            // game's RebuildCards can replace monsterCategories with a family's selection.
            var rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            if (interactableDccsPool && interactableDccsPool != rolledInteractablesFrom)
            {
                var sel = interactableDccsPool.GenerateWeightedSelection();
                var pick = sel.Evaluate(rng.nextNormalizedFloat);
                if (pick) interactableCategories = pick;
                rolledInteractablesFrom = interactableDccsPool;
            }
            if (monsterDccsPool && monsterDccsPool != rolledMonstersFrom)
            {
                var sel = monsterDccsPool.GenerateWeightedSelection();
                var pick = sel.Evaluate(rng.nextNormalizedFloat);
                if (pick) monsterCategories = pick;
                rolledMonstersFrom = monsterDccsPool;
            }
            monsterSelection = monsterCategories ? monsterCategories.GenerateDirectorCardWeightedSelection() : new WeightedSelection<DirectorCard>();
        }
    }
}
