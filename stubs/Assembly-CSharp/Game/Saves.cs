/* Stand-in for the game: save files (SaveGameData through SaveDataUtility's Newtonsoft serializer),
   the platform that says where they live, and the achievement calls. */
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>What a save slot holds.</summary>
public class SaveGameData
{
    public PlayerData playerData;
    public SceneData sceneData;
    public SaveGameData() : this(new PlayerData(), new SceneData()) { }
    public SaveGameData(PlayerData playerData, SceneData sceneData) { this.playerData = playerData; this.sceneData = sceneData; }
}

public static class SaveDataUtility
{
    private static JsonSerializer _serializer;

    static JsonSerializer Serializer => _serializer ??= JsonSerializer.Create(new JsonSerializerSettings
        { ObjectCreationHandling = ObjectCreationHandling.Replace });

    public static string SerializeSaveData<T>(T data, Formatting? formatting)
    {
        var text = new StringWriter();
        using (var writer = new JsonTextWriter(text) { Formatting = formatting ?? Formatting.None })
            Serializer.Serialize(writer, data);
        return text.ToString();
    }

    public static T DeserializeSaveData<T>(string json)
    {
        using (var reader = new JsonTextReader(new StringReader(json)))
            return Serializer.Deserialize<T>(reader);
    }
}

/// <summary>The platform the game runs on; it knows where the save slots are.</summary>
public abstract class Platform : MonoBehaviour
{
    public static Platform Current { get; protected set; }
    public abstract string SlotPath(int slot);
}

public class DesktopPlatform : Platform
{
    private string saveDirPath;
    private JsonSharedData roamingSharedData;
    private DesktopSaveRestoreHandler desktopSaveRestoreHandler;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Current = this;
        saveDirPath = Application.persistentDataPath;
        roamingSharedData = new JsonSharedData(saveDirPath, "shared.dat", true);
        desktopSaveRestoreHandler = new DesktopSaveRestoreHandler(saveDirPath);
    }

    public override string SlotPath(int slot) => Path.Combine(saveDirPath, slot == 0 ? "user.dat" : $"user{slot}.dat");
}

/// <summary>Settings shared by every slot, kept as a JSON file.</summary>
public class JsonSharedData
{
    private readonly string path;
    private readonly bool pretty;
    public JsonSharedData(string directory, string fileName, bool pretty) { path = Path.Combine(directory, fileName); this.pretty = pretty; }
}

/// <summary>Where the desktop build keeps its restore points.</summary>
public class DesktopSaveRestoreHandler
{
    private readonly string directory;
    public DesktopSaveRestoreHandler(string directory) { this.directory = directory; }
}

/// <summary>Achievements reach the platform's store only through these calls; there is no store here.</summary>
public class AchievementHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AwardAchievementToPlayer(string key) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementProgress(string key, int value, int max) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAchievement(string key) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAchievementProgress(string key, int value, int max) { }
}
