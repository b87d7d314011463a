/*
 * Captures the game's whole PlayerData and SceneData as JSON through the game's own save
 * serializer, and later writes that state back property by property. Take fixes the JSON once.
 * Restore can run any number of times, deserializing afresh on each call, and pushes every
 * readable, writable serialized property into the existing singletons rather than swapping them,
 * so anything else holding those instances sees the restored values.
 */
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SilkenPantheon.Core;

namespace SilkenPantheon.Combat
{
    /// A reversible picture of what the game is, taken before the mod stages a
    /// fight and put back when it ends. SerializeSaveData captures the whole
    /// state; restoring copies each serialized property of the read-back data
    /// into the live instances.
    internal sealed class GameSnapshot
    {
        /// <summary>
        /// Reached by reflection because Restore needs this serializer's contract resolver to list
        /// exactly the properties the save format covers.
        /// </summary>
        private static readonly FieldInfo SerializerField =
            AccessTools.Field(typeof(SaveDataUtility), "_serializer");

        private GameSnapshot(string json)
        {
            Json = json;
        }

        internal string Json { get; }

        internal static GameSnapshot Take()
        {
            return new GameSnapshot(Current());
        }

        /// The game's state as JSON, without taking anything -- the same
        /// serialization Take does. For tools that must not promise a restore.
        internal static string Current()
        {
            return SaveDataUtility.SerializeSaveData<SaveGameData>(
                new SaveGameData(PlayerData.instance, SceneData.instance), null);
        }

        internal int Restore()
        {
            SaveGameData loaded = SaveDataUtility.DeserializeSaveData<SaveGameData>(Json);
            IContractResolver resolver = Serializer().ContractResolver;
            // The total is the sum of both copies; for example, 300 player properties plus 12
            // scene properties logs and returns 312.
            int count = Copy(resolver, loaded.playerData, PlayerData.instance)
                        + Copy(resolver, loaded.sceneData, SceneData.instance);
            Log.Info($"Instantané restauré ({count} champs).");
            return count;
        }

        private static int Copy(IContractResolver resolver, object from, object to)
        {
            if (!(resolver.ResolveContract(from.GetType()) is JsonObjectContract contract))
            {
                throw new System.InvalidOperationException(
                    "contrat JSON introuvable pour " + from.GetType().Name);
            }
            int count = 0;
            foreach (JsonProperty property in contract.Properties)
            {
                // Skips properties the save format ignores or cannot both read and write, which
                // also keeps them out of the count.
                if (property.Ignored || !property.Readable || !property.Writable
                    || property.ValueProvider == null)
                {
                    continue;
                }
                property.ValueProvider.SetValue(to, property.ValueProvider.GetValue(from));
                count++;
            }
            return count;
        }

        private static JsonSerializer Serializer()
        {
            if (SerializerField.GetValue(null) is JsonSerializer serializer)
            {
                return serializer;
            }
            // A throwaway serialization has the side effect of building the
            // serializer (lazily, inside the game) if nothing has asked yet.
            SaveDataUtility.SerializeSaveData<SaveGameData>(new SaveGameData(), null);
            return (JsonSerializer)SerializerField.GetValue(null);
        }
    }
}
