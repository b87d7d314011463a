/*
 * The rules the mod's jobs rest on, each through the mod's own code: progress records, difficulty
 * and the boss card's hit points, the boss list's validation, statue unlocks, the game snapshot,
 * the unlocker's save copy, the hall's save guard and a fight's outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlobalEnums;
using System.Reflection;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.UI;
using Xunit;

namespace SilkenPantheon.Tests;

[Collection(GameCollection.Name)]
public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, but Boot returns at once after its first run, so
    /// the game boots once for the whole run.
    /// </summary>
    public RuleTests() => World.Boot();

    static BossEntry Boss(string id) => BossRegistry.Get(id);

    [Fact]
    public void ProgressMarksOnlyRiseTimesKeepTiesAndEachSlotHasItsFile()
    {
        int kept = World.Gm.profileID;
        try
        {
            // Progress keeps a file per profile slot, and profileID chooses which one it reads and
            // writes.
            World.Gm.profileID = 5;
            // Record returns true only when the tier rises: Ascended first is true, a lower
            // Attuned is false and a repeated Ascended tie is false.
            Assert.True(Progress.Record("phantom", Tier.Ascended));
            Assert.False(Progress.Record("phantom", Tier.Attuned));
            Assert.False(Progress.Record("phantom", Tier.Ascended));
            Assert.Equal(Tier.Ascended, Progress.Best("phantom"));
            // RecordTime keeps the lower time: 42.5 first is true, the same 42.5 is false, 40 is
            // true and NaN is false.
            Assert.True(Progress.RecordTime("phantom", Tier.Ascended, 42.5f));
            Assert.False(Progress.RecordTime("phantom", Tier.Ascended, 42.5f));
            Assert.True(Progress.RecordTime("phantom", Tier.Ascended, 40f));
            Assert.False(Progress.RecordTime("phantom", Tier.Ascended, float.NaN));
            // An id outside the boss list is refused for both tiers and times, and it never
            // reaches slot 5's file.
            Assert.False(Progress.Record("nobody", Tier.Radiant));
            Assert.False(Progress.RecordTime("nobody", Tier.Radiant, 10f));
            Assert.DoesNotContain("nobody", File.ReadAllText(Progress.FileFor(5)));

            // Slot 6 has a file of its own, so slot 5's marks don't show here.
            World.Gm.profileID = 6;
            Assert.Equal(Tier.None, Progress.Best("phantom"));
            Assert.Null(Progress.BestTime("phantom", Tier.Ascended));
            World.Gm.profileID = 5;
            Assert.Equal(Tier.Ascended, Progress.Best("phantom"));
            Assert.Equal(40f, Progress.BestTime("phantom", Tier.Ascended));

            // A file that can't be parsed reads as no progress, and its text is copied to a ".bad"
            // file while the original stays in place.
            string broken = Progress.FileFor(7);
            File.WriteAllText(broken, "{ marks: [");
            World.Gm.profileID = 7;
            Assert.Equal(Tier.None, Progress.Best("phantom"));
            Assert.Equal("{ marks: [", File.ReadAllText(broken + ".bad"));
            Assert.Equal("{ marks: [", File.ReadAllText(broken));
        }
        finally { World.Gm.profileID = kept; }
    }

    [Fact]
    public void BossCardHpScalesTheListsHpByTheActsNeedle()
    {
        int kept = World.Gm.profileID;
        try
        {
            World.Gm.profileID = 8;
            var moss = Boss("moss_mother");
            // The expected values come from the boss list's hit points and the act's needle.
            Assert.Equal(945, BossCard.TierHp(moss, Tier.Ascended));
            Assert.Equal(1500, BossCard.TierHp(Boss("lost_lace"), Tier.Attuned));
            // With act 1, needle 30 and Attuned, a base of 100 comes back unchanged, and a zero
            // base stays zero even at Radiant.
            Assert.Equal(100, Difficulty.Hp(new BossEntry { act = 1, needle = 30 }, Tier.Attuned, 100));
            Assert.Equal(0, Difficulty.Hp(moss, Tier.Radiant, 0));
        }
        finally { World.Gm.profileID = kept; }
    }

    [Fact]
    public void BossListIsCheckedForDuplicatesAndMissingFields()
    {
        // Validate is private and static, so it is reached by reflection; Invoke wraps what it
        // throws in TargetInvocationException, and Refused unwraps it to check for
        // InvalidDataException.
        var validate = typeof(BossRegistry).GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static);
        BossEntry Good(string id) => new() { id = id, journal = "J", scene = "S", gate = "g", nameKey = "N", act = 2 };
        void Refused(params BossEntry[] list)
        {
            var e = Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, new object[] { list.ToList() }));
            Assert.IsType<InvalidDataException>(e.InnerException);
        }
        // Two complete entries with distinct ids pass, while an empty list, a repeated id and an
        // empty gate are each refused.
        validate.Invoke(null, new object[] { new List<BossEntry> { Good("a"), Good("b") } });
        Refused();
        Refused(Good("a"), Good("a"));
        var noGate = Good("b"); noGate.gate = "";
        Refused(Good("a"), noGate);
    }

    [Fact]
    public void StatueUnlocksNeedTheSaveFlagAndEnoughKills()
    {
        // Slot 9 starts with no kills and no defeat flag.
        var pd = World.LoadSave(9);
        var config = SilkenPantheonPlugin.Instance.Settings;
        var twice = new BossEntry { id = "x", flag = "defeatedPhantom", journal = "Phantom", minKills = 2 };
        var phantom = Boss("phantom");
        // The statue needs both the save flag and at least one journal kill: neither alone unlocks
        // it.
        Assert.False(StatueUnlocks.IsUnlocked(phantom, config));
        pd.journalKills["Phantom"] = 1;
        Assert.False(StatueUnlocks.IsUnlocked(phantom, config));
        pd.defeatedPhantom = true;
        Assert.True(StatueUnlocks.IsUnlocked(phantom, config));
        // With minKills 2, one kill is not enough until the journal shows two.
        Assert.False(StatueUnlocks.IsUnlocked(twice, config));
        pd.journalKills["Phantom"] = 2;
        Assert.True(StatueUnlocks.IsUnlocked(twice, config));
        // An entry naming only a journal is unlocked here, where that journal already has kills.
        Assert.True(StatueUnlocks.IsUnlocked(new BossEntry { journal = "Phantom" }, config));
    }

    [Fact]
    public void SnapshotRestoreWritesTheSavedStateBackIntoTheLiveData()
    {
        var pd = World.LoadSave(10, p => { p.health = 4; p.defeatedPhantom = true; });
        // The snapshot holds health 4 and defeatedPhantom true; the changes made after it,
        // including a new journal entry and a new scene bool, must be undone.
        var snapshot = GameSnapshot.Take();
        pd.health = 1;
        pd.defeatedPhantom = false;
        pd.journalKills["Phantom"] = 3;
        SceneData.instance.PersistentBools.SetValue(new PersistentItemData<bool> { SceneName = "Bone_05", ID = "Wall", Value = true });
        Assert.True(snapshot.Restore() > 0);
        // Restore writes into the same PlayerData object instead of replacing it.
        Assert.Same(pd, PlayerData.instance);
        Assert.Equal(4, pd.health);
        Assert.True(pd.defeatedPhantom);
        Assert.False(pd.journalKills.ContainsKey("Phantom"));
        Assert.False(SceneData.instance.PersistentBools.TryGetValue("Bone_05", "Wall", out _));
    }

    [Fact]
    public void UnlockerCopiesTheSaveBeforeChangingAnythingAndNeverLowers()
    {
        // At the title no save is loaded, so Run throws InvalidOperationException.
        World.ToTitle();
        Assert.Throws<InvalidOperationException>(() => GameUnlocker.Run());
        var pd = World.LoadSave(11, p => p.nailUpgrades = 6);
        string save = Platform.Current.SlotPath(11);
        byte[] before = File.ReadAllBytes(save);
        // With the save moved away the backup copy fails, and the player's data is left unchanged,
        // which shows the copy comes before any change.
        File.Move(save, save + ".away");
        Assert.Throws<IOException>(() => GameUnlocker.Run());
        Assert.False(pd.hasDash);
        Assert.Equal(5, pd.maxHealthBase);
        File.Move(save + ".away", save);
        // Run returns the backup's path, and the backup matches the save's bytes from before the
        // run.
        string copy = GameUnlocker.Run();
        Assert.Equal(before, File.ReadAllBytes(copy));
        Assert.StartsWith(Path.Combine(BepInEx.Paths.ConfigPath, "silkenpantheon", "backups"), copy);
        Assert.True(pd.hasDash && pd.hasNeedolin);
        // Health is raised to 10, while nailUpgrades stays at 6 instead of being lowered.
        Assert.Equal(10, pd.maxHealthBase);
        Assert.Equal(6, pd.nailUpgrades);
        Assert.Equal(pd.silkMax, pd.silk);
    }

    [Fact]
    public void SavesAreRefusedOnlyInTheHallOrDuringAFight()
    {
        World.LoadSave(12);
        string save = Platform.Current.SlotPath(12);
        bool? answer = null;
        // Outside the hall a save reports success and writes the file.
        File.Delete(save);
        World.Gm.SaveGame(ok => answer = ok);
        Assert.True(answer);
        Assert.True(File.Exists(save));

        World.EnterHall();
        File.Delete(save);
        answer = null;
        // Inside the hall the callback still reports success, yet neither the save file nor a
        // restore point is written.
        World.Gm.SaveGame(ok => answer = ok);
        World.Gm.CreateRestorePoint(12, AutoSaveName.NONE, null);
        Assert.True(answer);
        Assert.False(File.Exists(save));
        Assert.False(File.Exists(Path.ChangeExtension(save, ".restore")));

        // The arena is registered before the fight, so Tut_03 loads with its floor, its gate and a
        // boss with 180 hit points.
        World.Arena("Tut_03", "right1", "Moss Mother", 180);
        Assert.True(PantheonFight.Start(Boss("moss_mother"), Tier.Attuned));
        World.Until(() => World.Settled && World.Gm.sceneName == "Tut_03", "arena");
        World.Gm.SaveGame(ok => answer = ok);
        Assert.False(File.Exists(save));
        // Leaving the arena ends the fight, and once out of the hall the saves write again.
        World.Gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Belltown", EntryGateName = "Bench Marker" });
        World.Until(() => !PantheonFight.Active && World.Settled, "fight over");
        World.LeaveHall();
        World.Gm.SaveGame(ok => answer = ok);
        Assert.True(File.Exists(save));
    }

    [Fact]
    public void FightOutcomesGodModeWinIsNotRecordedDeathIsDefeatStrayExitIsAborted()
    {
        var moss = Boss("moss_mother");
        var outcomes = new List<FightOutcome>();
        Action<BossEntry, Tier, FightOutcome> seen = (_, _, o) => outcomes.Add(o);
        // Outcomes are gathered through Finished, and the handler is removed in finally.
        PantheonFight.Finished += seen;
        try
        {
            World.Arena("Tut_03", "right1", "Moss Mother", 180);
            var pd = World.LoadSave(13, p => { p.nonLethalRespawnScene = "Belltown"; p.nonLethalRespawnMarker = "Bench Marker"; });
            // The four respawn fields are kept so they can be compared after a death.
            var respawn = (pd.respawnScene, pd.respawnMarkerName, pd.nonLethalRespawnScene, pd.nonLethalRespawnMarker);
            World.EnterHall();
            // The win under Invincible is reported as Victory but is not recorded, and the setting
            // goes back to Off so the later fights use normal play.
            SilkenPantheonPlugin.Instance.Settings.GodMode.Value = GodMode.Invincible;
            try { World.WinFight(moss, Tier.Radiant); }
            finally { SilkenPantheonPlugin.Instance.Settings.GodMode.Value = GodMode.Off; }
            Assert.Equal(Tier.None, Progress.Best("moss_mother"));

            World.StartFight(moss, Tier.Radiant);
            // Damage of 99 kills the hero, which gives Defeat and a return to the hall instead of
            // the bench.
            HeroController.instance.TakeDamage(null, CollisionSide.left, 99, HazardType.NON_HAZARD);
            World.Until(() => outcomes.Count == 2, "death handled");
            Assert.Equal("SilkenPantheon_Hall", World.Gm.sceneName);
            World.Frames(2);
            World.LeaveHall();
            // After the death, the respawn fields still hold the values from before the fight.
            Assert.Equal(respawn, (pd.respawnScene, pd.respawnMarkerName, pd.nonLethalRespawnScene, pd.nonLethalRespawnMarker));
            World.EnterHall();

            World.StartFight(moss, Tier.Radiant);
            // Taking the arena's gate out to Bone_05 gives Aborted and a return to the hall.
            World.Gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Bone_05", EntryGateName = "left1" });
            World.Until(() => outcomes.Count == 3, "stray exit handled");
            Assert.Equal("SilkenPantheon_Hall", World.Gm.sceneName);
            Assert.Equal(new[] { FightOutcome.Victory, FightOutcome.Defeat, FightOutcome.Aborted }, outcomes);
            Assert.Equal(Tier.None, Progress.Best("moss_mother"));
        }
        finally { PantheonFight.Finished -= seen; }
    }

    [Fact]
    public void AutoTestWritesAFailedResultForAScenarioItDoesNotKnowAndQuits()
    {
        string dir = Path.Combine(World.Root, "unknown");
        // The game runs in a separate process. The scenario's quote and backslash must come back
        // unchanged through result.json.
        var (result, log) = World.AutoTest(dir, "no\"pe\\x", Directory.CreateDirectory(Path.Combine(dir, "saves")).FullName);
        Assert.Equal("no\"pe\\x", (string)result["scenario"]);
        Assert.False((bool)result["ok"]);
        // An unknown scenario gives ok false, a first failure naming it, and a log showing the
        // game quit.
        Assert.Equal("scénario inconnu : no\"pe\\x", (string)result["failures"][0]);
        Assert.Contains("le jeu a quitté", log);
    }
}
