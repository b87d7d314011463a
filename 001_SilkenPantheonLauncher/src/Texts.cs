/*
 * Every text the launcher shows, as a French and English pair. French is picked when the user
 * interface culture is French, English otherwise. An unknown key comes back in brackets instead
 * of throwing, and Format fills the {0} slots of a text with its arguments.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SilkenPantheon.Launcher {
    internal static class Texts {
        /// <summary>
        /// Keys are case-sensitive and unique; a repeated key makes this initializer throw on the
        /// first lookup.
        /// </summary>
        private static readonly Dictionary<string, (string Fr, string En)> Entries = new Dictionary<string, (string Fr, string En)> {
            // Main window.
            { "app_title", ("Panthéon de Soie", "Silken Pantheon") },
            { "game_folder", ("Dossier du jeu", "Game folder") },
            { "no_game", ("Jeu introuvable : choisis son dossier.", "Game not found: choose its folder.") },
            { "choose", ("Choisir…", "Choose…") },
            { "choose_prompt", ("Le dossier qui contient Hollow Knight Silksong.exe", "The folder that holds Hollow Knight Silksong.exe") },
            { "state_NoGame", ("Aucun jeu", "No game") },
            { "state_NotInstalled", ("Mod non installé", "Mod not installed") },
            { "state_Installed", ("Mod installé, à jour", "Mod installed, up to date") },
            { "state_Outdated", ("Mod installé, mise à jour disponible", "Mod installed, update available") },
            { "install", ("Installer", "Install") },
            { "update", ("Mettre à jour", "Update") },
            { "reinstall", ("Réinstaller", "Reinstall") },
            { "uninstall", ("Désinstaller", "Uninstall") },
            { "duplicate", ("Dupliquer une sauvegarde", "Duplicate a save") },
            { "ok", ("OK", "OK") },
            { "cancel", ("Annuler", "Cancel") },
            { "remove", ("Supprimer", "Remove") },
            { "keep", ("Garder", "Keep") },
            { "ask_uninstall", ("Retirer Silken Pantheon du jeu ?", "Remove Silken Pantheon from the game?") },
            { "ask_loader", ("Retirer aussi BepInEx, installé par ce lanceur ?", "Also remove BepInEx, which this launcher installed?") },
            { "loader_kept", ("BepInEx reste en place : d'autres mods s'en servent ({0}).", "BepInEx stays: other mods use it ({0}).") },
            { "ask_progress", ("Effacer aussi ta progression dans le panthéon (marques et records) ?", "Also erase your pantheon progress (marks and best times)?") },
            // Installation.
            { "dep_present", ("{0} : déjà présent.", "{0}: already there.") },
            { "dep_download", ("Téléchargement de {0} {1}…", "Downloading {0} {1}…") },
            { "dep_install", ("Installation de {0}…", "Installing {0}…") },
            { "mod_install", ("Installation de Silken Pantheon…", "Installing Silken Pantheon…") },
            { "done_install", ("Silken Pantheon {0} est installé.", "Silken Pantheon {0} is installed.") },
            { "mod_removed", ("Silken Pantheon a été retiré.", "Silken Pantheon was removed.") },
            { "loader_removed", ("BepInEx a été retiré.", "BepInEx was removed.") },
            { "err_nogame", ("Ce dossier ne contient pas Hollow Knight Silksong.exe.", "This folder doesn't hold Hollow Knight Silksong.exe.") },
            { "err_running", ("Ferme d'abord le jeu.", "Close the game first.") },
            { "err_access", ("Impossible d'écrire dans le dossier du jeu. Lance le lanceur en administrateur.", "The game folder can't be written to. Run the launcher as administrator.") },
            { "err_download", ("Échec du téléchargement de {0} : {1}", "Could not download {0}: {1}") },
            { "err_hash", ("{0} : le fichier téléchargé est corrompu (empreinte incorrecte).", "{0}: the downloaded file is corrupt (wrong checksum).") },
            // Save duplication.
            { "dup_title", ("Dupliquer une sauvegarde", "Duplicate a save") },
            { "dup_intro", ("Copie un emplacement dans un autre du même compte, avec les réglages du mod de cet emplacement. Le jeu doit être fermé.", "Copies a slot into another one of the same account, with the mod's settings for that slot. The game must be closed.") },
            { "dup_from", ("Copier", "Copy") },
            { "dup_to", ("Vers", "Into") },
            { "dup_go", ("Dupliquer", "Duplicate") },
            { "account", ("Compte", "Account") },
            { "cloud_note", ("Avec Steam Cloud, vérifie la copie dans le jeu avant de jouer.", "With Steam Cloud on, check the copy in the game before playing.") },
            { "no_saves", ("Aucune sauvegarde trouvée.", "No save found.") },
            { "slot_used", ("Emplacement {0} · {1:g}", "Slot {0} · {1:g}") },
            { "slot_empty", ("Emplacement {0} · vide", "Slot {0} · empty") },
            { "ask_overwrite", ("L'emplacement {0} contient déjà une partie. La remplacer ? Elle sera archivée d'abord.", "Slot {0} already holds a game. Replace it? It will be archived first.") },
            { "done_dup", ("Emplacement {0} copié dans l'emplacement {1}.", "Slot {0} copied into slot {1}.") },
            { "done_dup_kept", ("Emplacement {0} copié dans l'emplacement {1}. L'ancienne partie est gardée sous {2}.", "Slot {0} copied into slot {1}. The former game is kept as {2}.") },
            { "err_slots", ("Choisis deux emplacements différents, de 1 à 4.", "Choose two different slots, from 1 to 4.") },
            { "err_empty_slot", ("L'emplacement {0} est vide.", "Slot {0} is empty.") },
        };

        /// <summary>
        /// Read again on every call, so a culture change shows on the next lookup.
        /// </summary>
        internal static bool IsFrench => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";

        /// <summary>
        /// Get("nope") returns "[nope]".
        /// </summary>
        internal static string Get(string key) {
            if (!Entries.TryGetValue(key, out (string Fr, string En) text)) return "[" + key + "]";
            return IsFrench ? text.Fr : text.En;
        }

        /// <summary>
        /// Formats with the current culture, so dates in a text read as the user expects.
        /// </summary>
        internal static string Format(string key, params object[] args) {
            return string.Format(CultureInfo.CurrentCulture, Get(key), args);
        }
    }
}
