/*
 * Decides whether a boss statue can be played by reading the running game's save, not this mod's
 * own progress file: a config switch overrides everything, and otherwise the boss's save flag and
 * journal kill count must both pass.
 */
using SilkenPantheon.Data;

namespace SilkenPantheon.Core
{
    /// Which bosses have a playable statue.
    public static class StatueUnlocks
    {
        /// The config switch wins; otherwise the defeat must already exist in
        /// the player's save.
        public static bool IsUnlocked(BossEntry boss, PantheonConfig config)
        {
            return config.UnlockAllStatues.Value || IsDefeatedInSave(boss);
        }

        /// The save says the boss has been beaten: its
        /// boss-scene flag holds, and the journal's kill counter reached the
        /// bosses that take more than one kill.
        public static bool IsDefeatedInSave(BossEntry boss)
        {
            PlayerData data = PlayerData.instance;
            if (data == null)
            {
                return false;
            }
            // A boss with an empty flag is judged by its kill count alone.
            if (!string.IsNullOrEmpty(boss.flag) && !data.GetBool(boss.flag))
            {
                return false;
            }
            // With a required count of 0, even a boss never met passes, since a missing record
            // counts as 0.
            return KillCount(boss) >= boss.RequiredKills;
        }

        /// The save's own counter. Null-safe because the journal record is
        /// built lazily and may not exist yet for a boss that was never met, in
        /// which case the count is 0 and the answer is "no".
        public static int KillCount(BossEntry boss)
        {
            EnemyJournalRecord record = EnemyJournalManager.GetRecord(boss.journal);
            return record == null ? 0 : record.KillCount;
        }
    }
}
