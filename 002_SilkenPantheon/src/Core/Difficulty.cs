/*
 * Turns a boss's expected needle level into a health multiplier: MaxNeedle divided by that level,
 * times 1.25 at the ascended tier or above. Hp applies the multiplier to a base value and never
 * returns less than the base.
 */
using UnityEngine;
using SilkenPantheon.Data;

namespace SilkenPantheon.Core
{
    /// <summary>
    /// Scales a boss by the gap between the needle level it is tuned for and the top needle
    /// level, with an extra bonus for the ascended tier.
    /// </summary>
    internal static class Difficulty
    {
        /// <summary>The top needle level every boss is scaled against.</summary>
        internal const int MaxNeedle = 21;

        /// <summary>Extra scaling for the ascended tier and above.</summary>
        internal const float AscendedBonus = 0.25f;

        /// <summary>The level a boss in this act is tuned for; an explicit `needle` in
        /// bosses.json wins.</summary>
        internal static int ExpectedNeedle(BossEntry boss)
        {
            // Example: needle 3 clamps to 5 and needle 30 clamps to 21. With no needle, act 1
            // gives 5, act 2 gives 9, act 3 gives 13 and any other act gives 21.
            if (boss.needle > 0) return Mathf.Clamp(boss.needle, 5, MaxNeedle);
            return boss.act switch { 1 => 5, 2 => 9, 3 => 13, _ => MaxNeedle };
        }

        /// <summary>The multiplier applied to a boss at the given tier.</summary>
        internal static float Factor(BossEntry boss, Tier tier)
        {
            // Example: act 1 gives 21/5 = 4.2, or 5.25 ascended, so a base of 100 hp becomes 420
            // or 525. Act 4 gives 1.0, or 1.25 ascended.
            float ratio = (float)MaxNeedle / ExpectedNeedle(boss);
            return tier >= Tier.Ascended ? ratio * (1f + AscendedBonus) : ratio;
        }

        /// <summary>
        /// A zero or negative base is returned unchanged, and the result is rounded to the nearest
        /// whole point.
        /// </summary>
        internal static int Hp(BossEntry boss, Tier tier, int baseHp)
            => baseHp <= 0 ? baseHp : Mathf.Max(baseHp, Mathf.RoundToInt(baseHp * Factor(boss, tier)));
    }
}
