/*
 * Holds every user-facing string of the mod as a French and English pair and picks one of the two
 * on each call, based on the game's current language. Lookups never throw: an unknown key comes
 * back as the key in brackets, and a failure while reading the language falls back to English.
 */
using System.Collections.Generic;
using TeamCherry.Localization;

namespace SilkenPantheon.Core
{
    /// The mod's texts, bilingual by hand. A modded boss or a lift has no
    /// entry in the game's own localisation, so a lookup there would show an
    /// internal name, which is unreadable.
    public static class Texts
    {
        /// <summary>
        /// Keys are case-sensitive and must be unique: a repeated key makes this initializer throw
        /// when the class is first used, which breaks every lookup. Texts holding {0} are returned
        /// as they are, so the caller must format them, and the tier names read the same in both
        /// languages.
        /// </summary>
        private static readonly Dictionary<string, (string Fr, string En)> Entries = new Dictionary<string, (string Fr, string En)>
        {
            { "MOD_NAME", ("Panthéon de Soie", "Silken Pantheon") },
            { "MENU_SECTION_TEST", ("Test", "Testing") },
            { "MENU_UNLOCK_STATUES", ("Débloquer toutes les statues", "Unlock all statues") },
            { "MENU_UNLOCK_STATUES_DESC", ("Rend toutes les statues jouables. Ne modifie pas la sauvegarde.", "Makes every statue playable. Does not change your save.") },
            { "MENU_GOD_MODE", ("Mode dieu", "God mode") },
            { "MENU_GOD_MODE_DESC", ("Pour tester les combats. Aucune marque n'est gagnée en mode dieu.", "For testing fights. No mark is earned in god mode.") },
            { "GOD_MODE_OFF", ("Désactivé", "Off") },
            // Unlock this game's save.
            { "MENU_UNLOCK_GAME", ("Tout débloquer dans la partie", "Unlock everything in this game") },
            { "MENU_UNLOCK_GAME_DESC", ("Capacités, outils, compétences de soie, crêtes, masques, soie et aiguille au maximum. Copie de la save avant. Ni quêtes, ni cartes, ni acte.", "Abilities, tools, silk skills, crests, max masks, silk and needle. Your save is copied first. No quests, maps or act change.") },
            { "MENU_UNLOCK_GAME_CONFIRM", ("Confirmer : tout débloquer ?", "Confirm: unlock everything?") },
            { "MENU_UNLOCK_GAME_CONFIRM_DESC", ("Appuie encore pour confirmer. Ce changement sera enregistré dans ta partie.", "Press again to confirm. This change will be saved to your game.") },
            { "MENU_UNLOCK_GAME_NO_GAME", ("Charge d'abord une partie (menu pause).", "Load a game first (pause menu).") },
            { "MENU_UNLOCK_GAME_DONE", ("Tout est débloqué. Copie de la save : {0}", "Everything is unlocked. Save copy: {0}") },
            { "MENU_UNLOCK_GAME_FAILED", ("Échec : rien n'a été modifié (voir le journal).", "Failed: nothing was changed (see the log).") },
            { "MENU_UNLOCK_GAME_PARTIAL", ("Échec en cours de route (voir le journal). Copie de la save dans BepInEx/config/silkenpantheon/backups.", "Failed midway (see the log). Save copy in BepInEx/config/silkenpantheon/backups.") },
            { "GOD_MODE_IMMORTAL", ("Immortel", "Immortal") },
            { "GOD_MODE_INVINCIBLE", ("Invincible", "Invincible") },
            { "MENU_VERBOSE", ("Journal détaillé", "Verbose log") },
            { "MENU_VERBOSE_DESC", ("Écrit le détail des opérations dans le journal BepInEx.", "Writes detailed operations to the BepInEx log.") },
            // Display.
            { "MENU_SECTION_DISPLAY", ("Affichage", "Display") },
            { "MENU_TIMER", ("Chrono en combat", "Fight timer") },
            { "MENU_TIMER_DESC", ("Affiche le temps du combat dans un coin de l'écran, de l'apparition du boss au coup fatal.", "Shows the fight time in a corner of the screen, from the boss's entrance to the killing blow.") },
            // Boss sheet.
            { "BOSS_CARD", ("Fiche du boss", "Boss sheet") },
            { "CARD_TIER", ("Palier", "Tier") },
            { "CARD_HP", ("PV", "HP") },
            { "CARD_BEST", ("Record", "Best time") },
            { "CARD_UNKNOWN", ("—", "—") },
            { "TIMER_RECORD", ("Nouveau record", "New record") },
            // The lift.
            { "ELEVATOR_TITLE", ("Ascenseur", "Lift") },
            { "FLOOR_1", ("Acte I", "Act I") },
            { "FLOOR_2", ("Acte II", "Act II") },
            { "FLOOR_3", ("Acte III", "Act III") },
            { "FLOOR_4", ("Mer de Chagrin", "Sea of Sorrow") },
            { "FLOOR_HERE", ("ici", "here") },
            { "TIER_ATTUNED", ("Attuned", "Attuned") },
            { "TIER_ASCENDED", ("Ascended", "Ascended") },
            { "TIER_RADIANT", ("Radiant", "Radiant") },
            { "TIER_ATTUNED_DESC", ("Le combat d'origine", "The original fight") },
            { "TIER_ASCENDED_DESC", ("Dégâts doublés, boss renforcé", "Double damage, stronger boss") },
            { "TIER_RADIANT_DESC", ("Un seul coup suffit", "A single hit is fatal") },
            // Marks and emblems.
            { "MARK_BRONZE", ("Bronze obtenu", "Bronze earned") },
            { "MARK_SILVER", ("Argent obtenu", "Silver earned") },
            { "MARK_GOLD", ("Or obtenu", "Gold earned") },
            { "EMBLEM_BRONZE", ("Emblème de bronze", "Bronze emblem") },
            { "EMBLEM_SILVER", ("Emblème d'argent", "Silver emblem") },
            { "EMBLEM_GOLD", ("Emblème d'or", "Gold emblem") },
            // Boss variants.
            { "VARIANT_duo", ("En duo", "Duo") },
            { "VARIANT_2", ("Seconde rencontre", "Second encounter") },
            { "VARIANT_tower", ("Au sommet", "At the summit") },
            { "ON", ("Activé", "On") },
            { "OFF", ("Désactivé", "Off") },
        };

        public static bool IsFrench
        {
            get
            {
                try
                {
                    // Only FR selects French; every other game language, not just English, gets
                    // the English text.
                    return Language.CurrentLanguage() == LanguageCode.FR;
                }
                catch (System.Exception)
                {
                    // Any failure of the language lookup counts as not French, so the texts still
                    // show in English instead of the getter throwing into interface code.
                    return false;
                }
            }
        }

        /// <summary>
        /// For a defined key the result is never null, since every pair in the table holds two
        /// literal strings.
        /// </summary>
        public static string Get(string key)
        {
            if (!Entries.TryGetValue(key, out (string Fr, string En) text))
            {
                // Shows a missing entry instead of throwing: Get("FLOOR_5") returns "[FLOOR_5]".
                return "[" + key + "]";
            }
            // The language is read again on every call, so a language change in the options shows
            // on the next lookup without reloading anything.
            return IsFrench ? text.Fr : text.En;
        }

        /// Every key the mod defines, for the startup completeness check: a
        /// missing translation must be loud, not shown as "[KEY]" mid-game and
        /// missed in testing.
        public static IEnumerable<string> Keys => Entries.Keys;
    }
}
