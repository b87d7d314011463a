/*
 * One test per job of the mod (M1-M12), each started from the plug-in that the game host creates
 * and driven as the player would: loading a save, using doors, altars, consoles and buttons.
 */
using System.IO;
using System.Linq;
using BepInEx;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using SilkenPantheon.UI;
using Silksong.ModMenu;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Screens;
using UnityEngine;
using Xunit;
using static SilkenPantheon.Hall.HallLayout;

namespace SilkenPantheon.Tests;

[Collection(GameCollection.Name)]
public class JobTests
{
    public JobTests() => World.Boot();

    static PantheonConfig Settings => SilkenPantheonPlugin.Instance.Settings;

    /// <summary>Options, then Mods, then the mod's own entry, as the player opens them.</summary>
    static SimpleMenuScreen OpenSettings()
    {
        MenuScreenNavigation.GoBackWhile(_ => true);
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
        var menu = typeof(ModMenuPlugin).GetField("instance", flags).GetValue(null);
        ((TextButton)typeof(ModMenuPlugin).GetField("modOptionsButton", flags).GetValue(menu)).OnSubmit();
        var mods = Assert.IsType<SimpleMenuScreen>(MenuScreenNavigation.Current);
        mods.Elements.OfType<TextButton>().Single(b => b.ButtonText.text == Texts.Get("MOD_NAME")).OnSubmit();
        return Assert.IsType<SimpleMenuScreen>(MenuScreenNavigation.Current);
    }

    static HallStatue Statue(string id) => Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None).Single(s => s.Boss.id == id);

    static string ConfigText => File.ReadAllText(Path.Combine(Paths.ConfigPath, SilkenPantheonPlugin.Guid + ".cfg"));

    static void WriteProgress(int slot, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Progress.FileFor(slot)));
        File.WriteAllText(Progress.FileFor(slot), json);
    }

    [Fact]
    public void M01_PluginStartsWithItsSettingsBossesAndModMenuEntry()
    {
        Assert.NotNull(SilkenPantheonPlugin.Instance);
        foreach (string key in new[] { "DebloquerToutesLesStatues", "ModeDieu", "ChronoEnCombat", "JournalDetaille" })
            Assert.Contains(key + " = ", ConfigText);
        var start = World.Log.TakeWhile(l => !l.Contains("Panthéon de Soie chargé : 7 boss.")).ToList();
        Assert.True(start.Count < World.Log.Count, "no ready line");
        Assert.DoesNotContain(start, l => l.StartsWith("Error"));
        Assert.Equal(Texts.Get("MOD_NAME"), OpenSettings().Title);
        MenuScreenNavigation.GoBackWhile(_ => true);
    }

    [Fact]
    public void M02_SettingsScreenWritesEachChoiceAndRunsTheUnlockOnTheSecondPress()
    {
        World.ToTitle();
        var screen = OpenSettings();
        var timer = screen.Elements.OfType<ChoiceElement<bool>>().Single(c => c.LabelText.text == Texts.Get("MENU_TIMER"));
        var god = screen.Elements.OfType<ChoiceElement<GodMode>>().Single();
        var unlock = screen.Elements.OfType<TextButton>().Single();
        try
        {
            timer.Value = true;
            god.Value = GodMode.Immortal;
            Assert.True(Settings.ShowFightTimer.Value);
            Assert.Contains("ChronoEnCombat = true", ConfigText);
            Assert.Contains("ModeDieu = Immortal", ConfigText);
        }
        finally { timer.Value = false; god.Value = GodMode.Off; }

        unlock.OnSubmit();
        Assert.Equal(Texts.Get("MENU_UNLOCK_GAME_NO_GAME"), unlock.DescriptionText.text);
        var pd = World.LoadSave(14);
        unlock.OnSubmit();
        Assert.Equal(Texts.Get("MENU_UNLOCK_GAME_CONFIRM"), unlock.ButtonText.text);
        Assert.False(pd.hasDash);
        unlock.OnSubmit();
        Assert.True(pd.hasDash);
        Assert.StartsWith(Texts.Get("MENU_UNLOCK_GAME_DONE").Split('{')[0], unlock.DescriptionText.text);
        MenuScreenNavigation.GoBackWhile(_ => true);
    }

    [Fact]
    public void M03_BelltownGetsTheAltarOnItsGroundWithADoorToTheHall()
    {
        World.ToTitle();
        World.LoadSave(15);
        var altar = UnityEngine.SceneManagement.SceneManager.GetSceneByName("Belltown").GetRootGameObjects()
            .Single(g => g.name == "SilkenPantheon Altar");
        Assert.Equal(new Vector3(34f, 4f, 0f), altar.transform.position);
        var door = altar.GetComponentInChildren<TransitionPoint>();
        Assert.Equal(("SilkenPantheon_Hall", "door_entry"), (door.targetScene, door.entryPoint));
    }

    [Fact]
    public void M04_HallIsBuiltThroughTheDoorCopiesTheSaveAndGivesBackRespawnOnLeaving()
    {
        var pd = World.LoadSave(16);
        byte[] save = File.ReadAllBytes(Platform.Current.SlotPath(16));
        World.EnterHall();
        Assert.Equal("SilkenPantheon_Hall", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(29.5f, HeroController.instance.transform.position.x, 1);
        string backups = Path.Combine(Paths.ConfigPath, "silkenpantheon", "backups");
        Assert.Contains(Directory.GetFiles(backups, "user16-*.dat"), f => File.ReadAllBytes(f).SequenceEqual(save));
        pd.respawnScene = pd.tempRespawnScene = "SilkenPantheon_Hall";
        World.LeaveHall();
        Assert.Equal(("Belltown", ""), (pd.respawnScene, pd.tempRespawnScene));
    }

    [Fact]
    public void M05_StatuesFollowTheSaveAndTheSettingAndTheShrineOpensTierMenuCardAndFight()
    {
        World.LoadSave(17, p => { p.defeatedMossMother = true; p.journalKills["Moss Mother"] = 1; });
        World.Arena("Tut_03", "right1", "Moss Mother", 180);
        World.EnterHall();
        Assert.True(Statue("moss_mother").Unlocked);
        Assert.False(Statue("phantom").Unlocked);
        Assert.Null(Statue("phantom").Shrine);
        Settings.UnlockAllStatues.Value = true;
        try { World.Frames(2); Assert.True(Statue("phantom").Unlocked); }
        finally { Settings.UnlockAllStatues.Value = false; }

        Statue("moss_mother").Shrine.Interact();
        Assert.Equal(4, PantheonMenu.Current.Options.Count);
        World.Press(a => a.Up);
        World.Press(a => a.MenuSubmit);
        World.Until(() => BossCard.Current != null, "boss card");
        Assert.Equal("756", BossCard.Current.Rows[1][1]);
        World.Press(a => a.MenuCancel);
        World.Until(() => PantheonMenu.Current != null, "tier menu again");
        World.Press(a => a.MenuSubmit);
        World.Until(() => PantheonFight.Active, "fight started");
        Assert.Equal((Tier.Attuned, "moss_mother"), (PantheonFight.Tier, PantheonFight.Boss.id));
        World.Until(() => World.Settled && World.Gm.sceneName == "Tut_03", "arena");
        World.Gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Belltown" });
        World.Until(() => !PantheonFight.Active, "fight left");
    }

    [Fact]
    public void M06_FightFromTheShrineScalesTheBossAndReturnsToTheHallWithTheWinRecorded()
    {
        var pd = World.LoadSave(18, p => { p.defeatedMossMother = true; p.journalKills["Moss Mother"] = 1; p.health = 3; });
        World.Arena("Tut_03", "right1", "Moss Mother", 180);
        World.EnterHall();
        Statue("moss_mother").Shrine.Interact();
        World.Press(a => a.MenuSubmit);
        World.Until(() => PantheonFight.Active && World.Gm.sceneName == "Tut_03" && World.Settled && PantheonFight.LastBossHp.after > 0, "fight under way");
        Assert.False(pd.defeatedMossMother);
        pd.health = 1;
        var boss = BossRegistry.Get("moss_mother");
        World.BossHealth(boss).Hit(new HitInstance { DamageDealt = 56 });
        World.Frames(120);
        Assert.Equal(700, World.BossHealth(boss).hp);
        World.BossHealth(boss).Hit(new HitInstance { DamageDealt = 700 });
        World.Until(() => !PantheonFight.Active && World.Settled, "back in the hall");
        World.Frames(2);

        Assert.Equal((180, 756), PantheonFight.LastBossHp);
        Assert.Equal(FightOutcome.Victory, PantheonFight.LastOutcome);
        Assert.Equal("SilkenPantheon_Hall", World.Gm.sceneName);
        Assert.Equal(Statue("moss_mother").Foot.x + 3.2f, HeroController.instance.transform.position.x, 1);
        Assert.True(pd.defeatedMossMother);
        Assert.Equal(3, pd.health);
        Assert.Equal(Tier.Attuned, Progress.Best("moss_mother"));
        Assert.InRange(PantheonFight.LastFightTime.Value, 2f, 2.1f);
        Assert.Equal(PantheonFight.LastFightTime, Progress.BestTime("moss_mother", Tier.Attuned));

        // Quitting to the title menu mid-fight puts back the flags the fight cleared.
        World.StartFight(boss, Tier.Ascended);
        Assert.False(pd.defeatedMossMother);
        World.ToTitle();
        Assert.False(PantheonFight.Active);
        Assert.True(pd.defeatedMossMother);
    }

    [Fact]
    public void M07_ConsoleRidesTheHeroToTheChosenFloorAndCallButtonsBringTheCabinAlone()
    {
        World.LoadSave(19);
        World.EnterHall();
        var lift = HallElevator.Instance;
        var hero = HeroController.instance.transform;
        float heroY = hero.position.y;
        lift.Console.Interact();
        Assert.False(PantheonMenu.Current.Options[0].Enabled);
        World.Press(a => a.MenuSubmit);
        World.Until(() => lift.Act == 2 && !lift.Moving, "ride to floor 2");
        Assert.Equal(heroY + FloorY(2) - FloorY(1), hero.position.y, 1);
        Assert.Null(hero.parent);
        Assert.True(HeroController.instance.acceptingInput);

        lift.GetComponentsInChildren<CallButton>().Single(c => c.Act == 1).Interact();
        World.Until(() => lift.Act == 1 && !lift.Moving, "cabin called to floor 1");
        Assert.Equal(heroY + FloorY(2) - FloorY(1), hero.position.y, 1);
    }

    [Fact]
    public void M08_HallBenchGivesBackTheRespawnItWrote()
    {
        var pd = World.LoadSave(20);
        World.EnterHall();
        var bench = Object.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None)
            .First(f => f.FsmName == "Bench Control" && f.gameObject.scene.name == "SilkenPantheon_Hall");
        pd.respawnScene = "SilkenPantheon_Hall";
        pd.respawnMarkerName = bench.name;
        bench.SendEvent("SIT");
        World.Frames(2);
        Assert.Equal(("Belltown", "Bench Marker"), (pd.respawnScene, pd.respawnMarkerName));
    }

    [Fact]
    public void M09_FloorEmblemsTakeTheTierEveryBossOfTheFloorReached()
    {
        WriteProgress(21, "{\"marks\":{\"moss_mother\":3,\"bell_beast\":2,\"phantom\":3}}");
        World.LoadSave(21);
        World.EnterHall();
        SpriteRenderer Emblem(int act) => Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Single(r => r.name == $"Emblème {act}");
        static (float, float, float) Tint(Color c) => (c.r, c.g, c.b);
        Assert.Equal(Tint(HallStatue.MarkColor(Tier.Ascended)), Tint(Emblem(1).color));
        Assert.NotEqual(Tint(HallStatue.MarkColor(Tier.Radiant)), Tint(Emblem(2).color));
        Assert.NotNull(Emblem(1).GetComponent<Bellhart.AltarGlow>());
        Assert.Null(Emblem(2).GetComponent<Bellhart.AltarGlow>());
    }

    [Fact]
    public void M10_TimerHudShowsTheRunningTimeThenTheFinalOneWhenTheSettingIsOn()
    {
        World.Arena("Tut_03", "right1", "Moss Mother", 180);
        World.LoadSave(22);
        World.EnterHall();
        var boss = BossRegistry.Get("moss_mother");
        World.StartFight(boss, Tier.Attuned);
        World.Frames(20);
        Assert.Equal("", FightTimerHud.Shown);
        Settings.ShowFightTimer.Value = true;
        try
        {
            World.BossHealth(boss).Hit(new HitInstance { DamageDealt = 10 });
            World.Frames(60);
            Assert.Contains(FightTimerHud.Shown, new[] { PantheonFight.TimerValue, PantheonFight.TimerValue - 1f / 60f }.Select(PantheonFight.FormatTime));
            World.BossHealth(boss).Hit(new HitInstance { DamageDealt = 100000 });
            World.Until(() => !PantheonFight.Active && World.Settled, "back in the hall");
            World.Frames(30);
            Assert.Equal(PantheonFight.FormatTime(PantheonFight.LastFightTime.Value), FightTimerHud.Shown);
            World.Frames(330);
            Assert.Equal("", FightTimerHud.Shown);
        }
        finally { Settings.ShowFightTimer.Value = false; }
    }

    [Fact]
    public void M11_EachSaveSlotShowsItsOwnProgressFile()
    {
        WriteProgress(23, "{\"marks\":{\"moss_mother\":1},\"times\":{\"moss_mother:Attuned\":75.456},\"hp\":{\"moss_mother\":200}}");
        World.LoadSave(23, p => { p.defeatedMossMother = true; p.journalKills["Moss Mother"] = 1; });
        World.EnterHall();
        Statue("moss_mother").Shrine.Interact();
        Assert.Equal("1:15.45", PantheonMenu.Current.Options[0].Note);
        Assert.Equal(1, PantheonMenu.Current.Index);
        World.Press(a => a.MenuCancel);
        World.Until(() => PantheonMenu.Current == null, "menu closed");
        Assert.Equal(840, BossCard.TierHp(BossRegistry.Get("moss_mother"), Tier.Attuned));

        World.LoadSave(24, p => { p.defeatedMossMother = true; p.journalKills["Moss Mother"] = 1; });
        World.EnterHall();
        Statue("moss_mother").Shrine.Interact();
        Assert.Null(PantheonMenu.Current.Options[0].Note);
        World.Press(a => a.MenuCancel);
        World.Until(() => PantheonMenu.Current == null, "menu closed");
    }

    [Fact]
    public void M12_AutoTestRunsTheHallScenarioWritesResultJsonAndQuitsButRefusesWithoutSaves()
    {
        string dir = Path.Combine(World.Root, "autotest");
        string saves = Directory.CreateDirectory(Path.Combine(dir, "saves")).FullName;
        var pd = new PlayerData { respawnScene = "Belltown", respawnMarkerName = "door_silkenPantheon" };
        File.WriteAllText(Path.Combine(saves, "user1.dat"), SaveDataUtility.SerializeSaveData(new SaveGameData(pd, new SceneData()), null));
        var (result, log) = World.AutoTest(dir, "hall", saves);
        Assert.True((bool)result["ok"], result + log);
        Assert.Contains("le jeu a quitté", log);

        var (none, refused) = World.AutoTest(Path.Combine(dir, "bare"), "hall", null);
        Assert.Null(none);
        Assert.Contains("--sp-saves", refused);
    }
}
