/* Stand-in for the game: PlayerData, SceneData and the persistent items, the journal and the tool
   inventory, as plain data the save file carries. */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>The player's state; a save file holds one. Flags are reached by name through reflection.</summary>
public class PlayerData
{
    public static PlayerData instance = new PlayerData();

    public int health = 5, maxHealth = 5, maxHealthBase = 5, geo;
    public int silk, silkMax = 9, silkRegenMax, silkSpoolParts, nailUpgrades, ToolPouchUpgrades, ToolKitUpgrades;
    public bool isInvincible, atBench;
    public bool hasDash, hasBrolly, hasWalljump, hasDoubleJump, hasHarpoonDash, hasSuperJump, hasChargeSlash, hasNeedolin;
    public bool defeatedMossMother, defeatedBellBeast, defeatedPhantom, defeatedConchflies, defeatedLace2,
        defeatedTormentedTrobbio, defeatedLostLace;
    public bool UnlockedExtraBlueSlot, UnlockedExtraYellowSlot, SeenToolGetPrompt, SeenToolWeaponGetPrompt;
    public string respawnScene = "", respawnMarkerName = "", tempRespawnScene = "", tempRespawnMarker = "";
    public string nonLethalRespawnScene = "", nonLethalRespawnMarker = "", HeroCorpseScene = "", currentArea = "";
    public int respawnType, tempRespawnType, nonLethalRespawnType;
    public GlobalEnums.MapZone mapZone, extraRestZone;
    public List<string> scenesEncounteredBench = new List<string>();
    /// <summary>Journal kills by record name: what EnemyJournalRecord.KillCount reads.</summary>
    public Dictionary<string, int> journalKills = new Dictionary<string, int>();
    /// <summary>Owned tools, and unlocked crests, by name.</summary>
    public List<string> Tools = new List<string>(), ToolEquips = new List<string>();

    [Newtonsoft.Json.JsonIgnore] public int CurrentMaxHealth => maxHealth;

    public bool GetBool(string boolName) => (bool)Field(boolName).GetValue(this);
    public void SetBool(string boolName, bool value) => Field(boolName).SetValue(this, value);

    public void AddToMaxHealth(int amount) { maxHealthBase += amount; maxHealth += amount; }
    public void MaxHealth() => health = CurrentMaxHealth;

    static FieldInfo Field(string name) => typeof(PlayerData).GetField(name, BindingFlags.Public | BindingFlags.Instance)
        ?? throw new KeyNotFoundException("PlayerData has no field " + name);
}

/// <summary>The state of objects saved per scene.</summary>
public class SceneData
{
    public static SceneData instance = new SceneData();
    public PersistentItemDataCollection<bool> PersistentBools = new PersistentItemDataCollection<bool>();
    public PersistentItemDataCollection<int> PersistentInts = new PersistentItemDataCollection<int>();
}

public class PersistentItemData<T>
{
    public string SceneName, ID;
    public T Value;
}

/// <summary>Saved item values keyed by scene and object id.</summary>
public class PersistentItemDataCollection<T> : List<PersistentItemData<T>>
{
    public void SetValue(PersistentItemData<T> item)
    {
        RemoveAll(i => i.SceneName == item.SceneName && i.ID == item.ID);
        Add(item);
    }

    public bool TryGetValue(string sceneName, string id, out T value)
    {
        var found = this.FirstOrDefault(i => i.SceneName == sceneName && i.ID == id);
        value = found != null ? found.Value : default;
        return found != null;
    }
}

/// <summary>An object whose bool state the scene data keeps (a broken wall, a lever...).</summary>
public class PersistentBoolItem : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryGetValue(out bool value) => SceneData.instance.PersistentBools.TryGetValue(gameObject.scene.name, name, out value);
}

public class PersistentIntItem : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryGetValue(out int value) => SceneData.instance.PersistentInts.TryGetValue(gameObject.scene.name, name, out value);
}

/// <summary>A journal entry; its kill count lives in PlayerData. The game's art is missing here: its picture is a blank placeholder.</summary>
public class EnemyJournalRecord
{
    public readonly string name;
    public Sprite EnemySprite, IconSprite;

    public EnemyJournalRecord(string name)
    {
        this.name = name;
        EnemySprite = ToolItemManager.Blank(name, new Vector2(0.5f, 0f));
    }

    public int KillCount => PlayerData.instance.journalKills.TryGetValue(name, out int n) ? n : 0;
}

public static class EnemyJournalManager
{
    static readonly Dictionary<string, EnemyJournalRecord> Records = new Dictionary<string, EnemyJournalRecord>();

    public static EnemyJournalRecord GetRecord(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!Records.TryGetValue(name, out var r)) Records[name] = r = new EnemyJournalRecord(name);
        return r;
    }

    public static void RecordKill(EnemyJournalRecord record, bool killedLethally = true)
    {
        var kills = PlayerData.instance.journalKills;
        kills[record.name] = record.KillCount + 1;
    }
}

/// <summary>A tool the player can own; owned tools are listed in PlayerData.</summary>
public class ToolItem
{
    public enum PopupFlags { None }
    public string name;
    private ToolItem getReplaces;
    public bool IsUnlocked => PlayerData.instance.Tools.Contains(name);
    public void Unlock(System.Action afterPrompt, PopupFlags popup) { if (!IsUnlocked) PlayerData.instance.Tools.Add(name); }
}

public class ToolCrest
{
    public string name;
    public bool IsHidden;
    public bool IsUnlocked => PlayerData.instance.ToolEquips.Contains(name);
    public void Unlock() { if (!IsUnlocked) PlayerData.instance.ToolEquips.Add(name); }
}

/// <summary>The game's tool and crest catalogue; the host or a test fills it.</summary>
public static class ToolItemManager
{
    public static readonly List<ToolItem> Tools = new List<ToolItem>();
    public static readonly List<ToolCrest> Crests = new List<ToolCrest>();
    public static IEnumerable<ToolItem> GetAllTools() => Tools;
    public static IEnumerable<ToolItem> GetUnlockedTools() => Tools.Where(t => t.IsUnlocked);
    public static IEnumerable<ToolCrest> GetAllCrests() => Crests;

    /// <summary>The crests' art, loaded with the game. The art is missing here: each is a blank placeholder under its name.</summary>
    internal static void LoadCrestArt() => Blank("Crest__0007_warrior", new Vector2(0.5f, 0.5f));

    internal static Sprite Blank(string name, Vector2 pivot)
    {
        var sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), pivot, 64f);
        sprite.name = name;
        return sprite;
    }
}

public static class CollectableItemManager
{
    static int version;
    public static void IncrementVersion() => version++;
}
