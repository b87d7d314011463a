/*
 * Two enums with fixed values: progress tiers from None to Radiant, and god-mode settings.
 */
namespace SilkenPantheon.Core
{
    public enum Tier
    {
        None = 0,
        Attuned = 1,
        Ascended = 2,
        Radiant = 3
    }

    public enum GodMode
    {
        Off = 0,
        Immortal = 1,
        Invincible = 2
    }
}
