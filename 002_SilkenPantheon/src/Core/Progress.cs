/*
 * Keeps three per-slot maps in memory (best tier per boss, best time per boss and tier, last seen
 * starting hit points) and mirrors them to one JSON file per save slot. Every reader and writer
 * first calls EnsureLoaded, which reloads all three maps whenever the game's current profile
 * differs from the slot last read. Writers then call Save, which rewrites the whole file for that
 * same slot. EnsureLoaded must run before any Save, because Save targets whichever slot was last
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using SilkenPantheon.Data;
using SilkenPantheon.Testing;

namespace SilkenPantheon.Core
{
    /// The per-character record of what was beaten. Stored apart, under
    /// BepInEx/config, never in the game's save, so the game's own save keeps
    /// working untouched.
    /// One file per game slot, which is how the vanilla game stores characters.
    /// A genuinely new character starts empty.
    public static class Progress
    {
        /// <summary>
        /// Best tier per boss id; Record only ever raises an entry, it never lowers one.
        /// </summary>
        private static readonly Dictionary<string, Tier> Marks = new Dictionary<string, Tier>();
        /// <summary>
        /// Best seconds keyed by TimeKey, so each tier of a boss keeps its own record.
        /// </summary>
        private static readonly Dictionary<string, float> Times = new Dictionary<string, float>();
        /// <summary>
        /// Starting hit points last seen per boss id; unlike the other maps, any different value
        /// replaces the old one, higher or lower.
        /// </summary>
        private static readonly Dictionary<string, int> Hp = new Dictionary<string, int>();
        /// <summary>
        /// Slot whose file the maps currently hold; -1 matches no slot, so the next EnsureLoaded
        /// reads from disk.
        /// </summary>
        private static int loadedSlot = -1;

        /// <summary>
        /// Stamped into every saved file.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// Raised after a new best tier and after Reload, never after a time or hit-point update.
        /// </summary>
        public static event Action Changed;

        /// PlayerData slot indexes 0..3: GameManager.profileID. The slot is only
        /// known once a game is loaded, which is exactly when every reader runs.
        public static int Slot => GameManager.instance != null ? GameManager.instance.profileID : 0;

        /// The character's file, absolute so the game's working directory is
        /// beside the point.
        public static string FileFor(int slot)
        {
            // For example, slot 2 gives slot2.json inside Directory.
            return Path.Combine(Directory, $"slot{slot}.json");
        }

        public static Tier Best(string bossId)
        {
            EnsureLoaded();
            // A boss never beaten, or one dropped while loading, reads as Tier.None.
            return Marks.TryGetValue(bossId, out Tier t) ? t : Tier.None;
        }

        /// The lowest of a floor's bosses' best tiers: an act is finished once
        /// every one of its fights has been won at that difficulty.
        public static Tier FloorTier(int act)
        {
            List<BossEntry> floor = BossRegistry.ForAct(act).ToList();
            // A single boss still at Tier.None pulls the whole floor down to None; an act with no
            // registered bosses also gives None, rather than letting Min throw on an empty list.
            return floor.Count == 0 ? Tier.None : floor.Min(boss => Best(boss.id));
        }

        /// Returns true when this is a new record, so the caller knows to grant
        /// the emblem.
        public static bool Record(string bossId, Tier tier)
        {
            // Unknown boss ids are refused here so they never reach the file, which matches the
            // registry filter applied when loading.
            if (tier == Tier.None || BossRegistry.Get(bossId) == null)
            {
                return false;
            }
            EnsureLoaded();
            // Enum order decides: an equal or lower tier is not a record, so nothing is written
            // and no event fires.
            if (Best(bossId) >= tier)
            {
                return false;
            }
            Marks[bossId] = tier;
            Save();
            Changed?.Invoke();
            return true;
        }

        public static float? BestTime(string bossId, Tier tier)
        {
            EnsureLoaded();
            return Times.TryGetValue(TimeKey(bossId, tier), out float seconds) ? seconds : null;
        }

        /// True when this beats the best time for that boss at that tier.
        public static bool RecordTime(string bossId, Tier tier, float seconds)
        {
            // NaN is rejected explicitly because every comparison with it is false, so it would
            // otherwise pass the best-time check below and be stored.
            if (tier == Tier.None || seconds <= 0f || float.IsNaN(seconds) || BossRegistry.Get(bossId) == null)
            {
                return false;
            }
            EnsureLoaded();
            // A tie keeps the old record: with a best of 42.5 s, a time of 40 is stored and
            // returns true, while 42.5 returns false.
            if (BestTime(bossId, tier) is float best && best <= seconds)
            {
                return false;
            }
            Times[TimeKey(bossId, tier)] = seconds;
            Save();
            return true;
        }

        public static int SeenHp(string bossId)
        {
            EnsureLoaded();
            return Hp.TryGetValue(bossId, out int hp) ? hp : 0;
        }

        /// Remembers a boss's starting hit points, so a statue can carry them.
        public static void RecordHp(string bossId, int hp)
        {
            if (hp <= 0 || BossRegistry.Get(bossId) == null)
            {
                return;
            }
            EnsureLoaded();
            // Only a changed value is written, so recording the same hit points after every fight
            // costs no disk write.
            if (SeenHp(bossId) == hp)
            {
                return;
            }
            Hp[bossId] = hp;
            Save();
        }

        private static string TimeKey(string bossId, Tier tier)
        {
            // The key is the boss id, a colon, then the tier's enum name as ToString gives it;
            // renaming a Tier member would leave its stored times unreachable.
            return bossId + ":" + tier;
        }

        /// Forces a re-read on the next lookup, whichever slot that is.
        public static void Reload()
        {
            // EnsureLoaded otherwise rereads only when the slot number changes, so a file replaced
            // on disk for the same slot would go unseen without this.
            loadedSlot = -1;
            Changed?.Invoke();
        }

        /// <summary>
        /// Shares its name with System.IO.Directory and hides it inside this class, hence the fully
        /// qualified call in Save.
        /// </summary>
        private static string Directory
        {
            get
            {
                // Under the test harness, inside the sandbox's save folder.
                // Absent under normal play.
                return TestSandbox.Active && TestSandbox.SaveDir != null
                    ? System.IO.Path.Combine(TestSandbox.SaveDir, "silkenpantheon")
                    : System.IO.Path.Combine(Paths.ConfigPath, "silkenpantheon");
            }
        }

        private static void EnsureLoaded()
        {
            int slot = Slot;
            // The common path on every lookup: only a slot switch costs a file read.
            if (slot == loadedSlot)
            {
                return;
            }
            // Set before reading, so a missing or unreadable file is not retried on every call;
            // the maps simply stay empty for this slot.
            loadedSlot = slot;
            Marks.Clear();
            Times.Clear();
            Hp.Clear();

            string file = FileFor(slot);
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                ProgressFile data = JsonConvert.DeserializeObject<ProgressFile>(File.ReadAllText(file));
                // The parsed file and each of its maps may be null, so each falls back to an empty
                // dictionary.
                foreach (KeyValuePair<string, int> entry in data?.marks ?? new Dictionary<string, int>())
                {
                    // A boss id this version doesn't know is dropped, not
                    // crashed on: the registry can lose an entry between
                    // versions.
                    if (BossRegistry.Get(entry.Key) != null && entry.Value >= 1 && entry.Value <= 3)
                    {
                        Marks[entry.Key] = (Tier)entry.Value;
                    }
                }
                foreach (KeyValuePair<string, float> entry in data?.times ?? new Dictionary<string, float>())
                {
                    // Timers only run to a positive duration, so a record is
                    // always one.
                    if (entry.Value > 0f && !float.IsNaN(entry.Value))
                    {
                        Times[entry.Key] = entry.Value;
                    }
                }
                foreach (KeyValuePair<string, int> entry in data?.hp ?? new Dictionary<string, int>())
                {
                    if (entry.Value > 0)
                    {
                        Hp[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // A broken file must not take the mod down, and the old file
                // is kept rather than overwritten so the progression isn't lost
                // to a bad build.
                Log.Warn($"Progression illisible ({file}) : {ex.Message}. Copie gardée en .bad.");
                TryCopy(file, file + ".bad");
            }
        }

        private static void Save()
        {
            // Uses loadedSlot rather than Slot, so values go back to the file they were read from.
            string file = FileFor(loadedSlot);
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Keys sorted, so the file diffs cleanly between saves.
                string json = JsonConvert.SerializeObject(new ProgressFile
                {
                    version = FormatVersion,
                    marks = Marks.OrderBy(p => p.Key, StringComparer.Ordinal)
                        .ToDictionary(p => p.Key, p => (int)p.Value),
                    times = Times.OrderBy(p => p.Key, StringComparer.Ordinal)
                        .ToDictionary(p => p.Key, p => p.Value),
                    hp = Hp.OrderBy(p => p.Key, StringComparer.Ordinal)
                        .ToDictionary(p => p.Key, p => p.Value),
                }, Formatting.Indented);
                // The JSON is written to a temporary file first and then swapped in, so an
                // interrupted write leaves the previous file whole instead of a truncated one.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(file))
                {
                    // File.Replace needs an existing target, which is why the first save of a slot
                    // uses Move instead.
                    File.Replace(tmp, file, null);
                }
                else
                {
                    File.Move(tmp, file);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the in-memory maps keep the new values for the
                // rest of the session.
                Log.Error($"Progression non enregistrée ({file}) : {ex.Message}");
            }
        }

        private static void TryCopy(string from, string to)
        {
            try
            {
                // Overwrites any earlier .bad copy, so only the most recent unreadable file is
                // kept.
                File.Copy(from, to, true);
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        /// <summary>
        /// The shape of the file on disk: the lower-case field names are the JSON keys, so renaming
        /// one changes the format, and tiers are stored as their integer values.
        /// </summary>
        [Serializable]
        private sealed class ProgressFile
        {
            public int version;
            public Dictionary<string, int> marks = new Dictionary<string, int>();
            public Dictionary<string, float> times = new Dictionary<string, float>();
            public Dictionary<string, int> hp = new Dictionary<string, int>();
        }
    }

    /*
     * Two enums with fixed values: progress tiers from None to Radiant, and god-mode settings.
     */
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
