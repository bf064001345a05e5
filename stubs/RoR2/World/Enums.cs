// Stand-in for RoR2's TeamIndex and HullClassification enums — not the game's code.
namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public enum HullClassification { Human = 0, Golem = 1, BeetleQueen = 2, Count = 3 }
}
