/*
 * Three ways a fight can end: a victory, a defeat or an abort.
 */
using SilkenPantheon.Core;

namespace SilkenPantheon.Combat
{
    public enum FightOutcome
    {
        Victory,
        Defeat,
        Aborted
    }
}
