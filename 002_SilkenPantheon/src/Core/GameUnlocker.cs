/*
 * Unlocks everything in the loaded save in one call to Run. Run first checks CanRun and then
 * copies the save file through BackupSave. Only after the copy succeeds does it set the ability
 * flags, unlock tools and crests, and raise health, silk and upgrade counts to fixed targets. A
 * failed backup therefore throws before anything changes. The backup path is logged and returned
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using SilkenPantheon.Combat;

namespace SilkenPantheon.Core
{
    /// <summary>
    /// Unlocks the abilities, tools and crests of the loaded save and raises masks, silk and
    /// upgrades to fixed values. The save file is copied before anything is written.
    /// </summary>
    internal static class GameUnlocker
    {
        /// <summary>Values the unlock raises the player to; nothing is ever lowered.</summary>
        private const int MaxMasks = 10;
        private const int MaxSilk = 18;
        private const int MaxSilkHearts = 3;
        private const int MaxUpgrades = 4;

        /// <summary>The ability flags set on the player's data.</summary>
        internal static readonly string[] Abilities =
        {
            "hasDash", "hasBrolly", "hasWalljump", "hasDoubleJump", "hasHarpoonDash",
            "hasSuperJump", "hasChargeSlash", "hasNeedolin",
        };

        /// <summary>
        /// Only in a gameplay scene with a hero, outside scene transitions and pantheon fights;
        /// never on a title, menu or credits scene.
        /// </summary>
        internal static bool CanRun
        {
            get
            {
                GameManager gm = GameManager.instance;
                return gm != null && PlayerData.instance != null
                    && HeroController.instance != null && gm.IsGameplayScene()
                    && !gm.IsInSceneTransition && !PantheonFight.Active;
            }
        }

        internal static string Run()
        {
            // Checked here as well, so a caller that skips CanRun gets an exception instead of a
            // partial unlock.
            if (!CanRun) throw new InvalidOperationException("aucune partie en cours");
            // Runs before any write; if it throws, the player data is untouched.
            string backup = BackupSave();
            PlayerData data = PlayerData.instance;

            foreach (string ability in Abilities) data.SetBool(ability, true);

            int tools = UnlockTools();
            int crests = 0;
            // Hidden crests are skipped, and crests counts only those unlocked now.
            foreach (ToolCrest crest in ToolItemManager.GetAllCrests()
                .Where(c => c != null && !c.IsHidden && !c.IsUnlocked))
            {
                crest.Unlock();
                crests++;
            }

            data.UnlockedExtraBlueSlot = true;
            data.UnlockedExtraYellowSlot = true;

            // Never lower: values are only ever raised.
            if (data.maxHealthBase < MaxMasks) data.AddToMaxHealth(MaxMasks - data.maxHealthBase);
            // Health rises by the difference, so a base of 7 masks gets 3 more. Silk and upgrade
            // counts use Math.Max, while silkSpoolParts is set to 0 outright.
            data.silkMax = Math.Max(data.silkMax, MaxSilk);
            data.silkSpoolParts = 0;
            data.silkRegenMax = Math.Max(data.silkRegenMax, MaxSilkHearts);
            data.nailUpgrades = Math.Max(data.nailUpgrades, MaxUpgrades);
            data.ToolPouchUpgrades = Math.Max(data.ToolPouchUpgrades, MaxUpgrades);
            data.ToolKitUpgrades = Math.Max(data.ToolKitUpgrades, MaxUpgrades);
            data.MaxHealth();
            // Called after the maxima are raised, so the amount passed is the new silkMax.
            HeroController.instance.AddSilk(data.silkMax, false);
            PantheonFight.RefreshHud();

            CollectableItemManager.IncrementVersion();

            Log.Info(string.Format(
                "Tout débloqué : {0} capacités, {1} outils, {2} crêtes, masques {3}, soie {4} ; copie de la save : {5}",
                Abilities.Length, tools, crests, data.maxHealthBase, data.silkMax, backup));
            return backup;
        }

        /// <summary>
        /// Unlocks every tool except those that another tool replaces.
        /// </summary>
        private static int UnlockTools()
        {
            // The private field getReplaces is read through Harmony's Traverse. Every tool named
            // there by another tool stays locked, and null entries are dropped.
            var all = ToolItemManager.GetAllTools().Where(t => t != null).ToList();
            var replaced = new HashSet<ToolItem>(all
                .Select(t => Traverse.Create(t).Field("getReplaces").GetValue<ToolItem>())
                .Where(r => r != null));
            int count = 0;
            // count includes only tools unlocked now, not those already owned.
            foreach (ToolItem tool in all.Where(t => !replaced.Contains(t) && !t.IsUnlocked))
            {
                tool.Unlock(null, ToolItem.PopupFlags.None);
                count++;
            }
            // The get-prompts count as already seen.
            PlayerData.instance.SeenToolGetPrompt = true;
            PlayerData.instance.SeenToolWeaponGetPrompt = true;
            return count;
        }

        /// <summary>Copies the opened save file to config/silkenpantheon/backups before any write.</summary>
        private static string BackupSave()
        {
            // Profile 0 maps to user.dat, and profile n maps to user{n}.dat.
            int id = GameManager.instance.profileID;
            // The save folder comes from a private field of Platform.Current, read through
            // Traverse.
            string saveDir = Traverse.Create(Platform.Current).Field("saveDirPath").GetValue<string>();
            string file = id == 0 ? "user.dat" : $"user{id}.dat";
            string source = saveDir == null ? string.Empty : Path.Combine(saveDir, file);
            // A null save directory gives an empty path, which fails this check and throws.
            if (!File.Exists(source)) throw new IOException($"save introuvable : {source}");
            string dest = Path.Combine(Paths.ConfigPath, "silkenpantheon", "backups",
                $"{Path.GetFileNameWithoutExtension(file)}-{DateTime.Now:yyyyMMdd-HHmmss}.dat");
            // Backups go under the BepInEx config folder, named after the save file with a
            // timestamp to the second.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // With overwrite set to false, a second backup of the same profile within the same
            // second throws instead of replacing the first.
            File.Copy(source, dest, overwrite: false);
            // A size mismatch throws, so Run stops before writing anything.
            if (new FileInfo(dest).Length != new FileInfo(source).Length)
                throw new IOException("copie de la save incomplète");
            return dest;
        }
    }
}
