/*
 * Holds the boss list read from the embedded bosses.json resource. All loads it on first access,
 * deserialises it through BossFile, validates it and keeps it. ForAct and Get filter that stored
 * list. A failed load or validation throws and leaves nothing stored, so the next access tries
 * again and throws again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace SilkenPantheon.Data
{
    [Serializable]
    public sealed class BossEntry
    {
        public string id = "";
        public string journal = "";
        public string nameKey = "";
        public string variant = "";
        public string titleKey = "";
        /// <summary>
        /// Must be 1 to 4; Validate rejects any other value.
        /// </summary>
        public int act;
        public string flag = "";
        public string scene = "";
        public string gate = "";
        /// <summary>
        /// Arrays keep their empty default, not null, when the JSON omits them.
        /// </summary>
        public string[] firstFight = Array.Empty<string>();
        public int minKills;
        public string additive = "";
        public string boss = "";
        public string[] worldFlags = Array.Empty<string>();
        public string wakeFsm = "";
        public string wakeEvent = "";
        public string arrival = "";
        public int hp;
        /// <summary>The needle level the boss is tuned for; 0 falls back to the act's
        /// default.</summary>
        public int needle;
        public bool scripted;
        public bool activate;

        /// <summary>Kills required; at least one.</summary>
        public int RequiredKills => minKills > 0 ? minKills : 1;

        /// <summary>The additive scene when one is set, otherwise the main scene.</summary>
        public string BossScene => !string.IsNullOrEmpty(additive) ? additive : scene;
    }

    [Serializable]
    internal sealed class BossFile
    {
        public BossEntry[] bosses = Array.Empty<BossEntry>();
    }

    public static class BossRegistry
    {
        private static IReadOnlyList<BossEntry> all;

        public static IReadOnlyList<BossEntry> All => all ??= Load();

        /// <summary>
        /// Evaluated lazily over the list each time it is enumerated.
        /// </summary>
        public static IEnumerable<BossEntry> ForAct(int act) => All.Where(b => b.act == act);

        /// <summary>
        /// Returns null for an unknown id. Ids compare ordinally and case-sensitively.
        /// </summary>
        public static BossEntry Get(string id) => All.FirstOrDefault(b => b.id == id);

        private static List<BossEntry> Load()
        {
            Assembly asm = typeof(BossRegistry).Assembly;
            // Single throws unless exactly one embedded resource name ends with bosses.json.
            string resource = asm.GetManifestResourceNames()
                .Single(n => n.EndsWith("bosses.json", StringComparison.Ordinal));
            using Stream stream = asm.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // A null result, such as a JSON literal null, is rejected here. An empty bosses array
            // passes this check and is caught by Validate.
            List<BossEntry> list = (JsonConvert.DeserializeObject<BossFile>(reader.ReadToEnd())
                ?? throw new InvalidDataException("bosses.json : contenu vide.")).bosses.ToList();
            Validate(list);
            return list;
        }

        private static void Validate(List<BossEntry> list)
        {
            if (list.Count == 0) throw new InvalidDataException("bosses.json : aucune statue lue.");
            // Duplicates are checked before completeness, so two entries with empty ids are
            // reported as a duplicate.
            var duplicate = list.GroupBy(b => b.id).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null) throw new InvalidDataException($"bosses.json : identifiant en double « {duplicate.Key} ».");
            foreach (BossEntry b in list)
            {
                // id, journal, scene, gate and nameKey are required. Every other field may stay
                // empty or zero.
                if (string.IsNullOrEmpty(b.id) || string.IsNullOrEmpty(b.journal) || string.IsNullOrEmpty(b.scene)
                    || string.IsNullOrEmpty(b.gate) || string.IsNullOrEmpty(b.nameKey) || b.act is < 1 or > 4)
                    throw new InvalidDataException($"bosses.json : entrée incomplète « {b.id} ».");
            }
        }
    }
}
