/*
 * Scene and gate names that link Bellhart's altar door to the hall's entry gate; AltarGate matches
 * the door object's name.
 */
namespace SilkenPantheon.Hall
{
    public static class HallRoute
    {
        public const string BellhartScene = "Belltown";
        public const string AltarGate = "door_silkenPantheon";
        public const string HallScene = "SilkenPantheon_Hall";
        public const string HallEntryGate = "door_entry";
    }
}
