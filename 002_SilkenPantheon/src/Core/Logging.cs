/*
 * Routes the mod's messages to a BepInEx log source and defines the mod's configuration entries.
 * Every Log call goes through a null-conditional, so Log stays silent until Init supplies the
 * source. Debug additionally needs the config and its VerboseLogging entry switched on.
 * PantheonConfig binds four entries in the config file passed to its constructor.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SilkenPantheon.Core
{
    public static class Log
    {
        private static ManualLogSource source;
        private static PantheonConfig config;

        internal static void Init(ManualLogSource logSource, PantheonConfig pantheonConfig)
        {
            source = logSource;
            config = pantheonConfig;
        }

        /// <summary>
        /// Before Init these calls do nothing.
        /// </summary>
        public static void Info(string message) => source?.LogInfo(message);
        public static void Warn(string message) => source?.LogWarning(message);
        public static void Error(string message) => source?.LogError(message);

        /// <summary>Verbose diagnostics, written only when the verbose logging option is
        /// on (off by default).</summary>
        public static void Debug(string message)
        {
            // Falls back to false when Init has not run. Output is written at info level with a
            // prefix.
            if (config?.VerboseLogging.Value ?? false) source?.LogInfo("[détail] " + message);
        }
    }

    /// <summary>
    /// The mod's BepInEx configuration options.
    /// </summary>
    public sealed class PantheonConfig
    {
        public ConfigEntry<bool> UnlockAllStatues { get; }
        public ConfigEntry<GodMode> GodMode { get; }
        public ConfigEntry<bool> ShowFightTimer { get; }
        public ConfigEntry<bool> VerboseLogging { get; }

        /// <summary>
        /// The section and key names are what the config file stores. Renaming one makes BepInEx
        /// treat it as a new entry with its default value.
        /// </summary>
        internal PantheonConfig(ConfigFile file)
        {
            UnlockAllStatues = file.Bind("Test", "DebloquerToutesLesStatues", false,
                "Rend toutes les statues jouables, même si le boss n'a pas été vaincu dans la partie. Ne modifie pas la sauvegarde.");
            GodMode = file.Bind("Test", "ModeDieu", SilkenPantheon.Core.GodMode.Off,
                "Off, Immortal (coups reçus, jamais sous 1 masque) ou Invincible. Une victoire en mode dieu ne donne aucune marque.");
            ShowFightTimer = file.Bind("Affichage", "ChronoEnCombat", false,
                "Affiche le temps du combat dans un coin de l'écran (de l'apparition du boss au coup fatal).");
            VerboseLogging = file.Bind("Diagnostic", "JournalDetaille", false,
                "Écrit le détail des opérations du mod dans BepInEx/LogOutput.log.");
        }
    }
}
