/* Stand-in for the game: the enumerations the mod names (GlobalEnums and the game's global enums). */
namespace GlobalEnums
{
    public enum MapZone { NONE }
    public enum HazardType { NON_HAZARD, SPIKES }
    public enum CollisionSide { top, left }
    [System.Flags] public enum DamagePropertyFlags { None = 0 }
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, EXITING_LEVEL }
    public enum MainMenuState { INACTIVE, MAIN_MENU, OPTIONS_MENU }
}

public enum AttackTypes { Nail, Generic }
public enum SpecialTypes { None, Sharp }
public enum AutoSaveName { NONE }
/// <summary>How the hero dies: the second argument of HeroController.Die.</summary>
public enum HeroDeathType { Normal }
