/*
 * Stand-in for BepInEx.Configuration: a config file of [Section] / key = value lines. The file is
 * read when opened; Bind takes the stored value of its section and key when there is one (else
 * the default). Setting a ConfigEntry's Value raises its SettingChanged and, while
 * SaveOnConfigSet is on, writes the whole file back, values read but never bound included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly List<(string Section, string Key, string Value)> unbound = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) unbound.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntryBase known) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            int stored = unbound.FindIndex(u => u.Section == section && u.Key == key);
            if (stored >= 0)
            {
                entry.SetSerializedValue(unbound[stored].Value);
                unbound.RemoveAt(stored);
            }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), e.Description)).Concat(unbound.Select(u => (u.Section, u.Key, u.Value, Description: "")));
            foreach (var group in all.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    // Only the description is written above each key. BepInEx also writes the
                    // setting's type and its default value there.
                    if (!string.IsNullOrEmpty(e.Description)) text.Append("## ").AppendLine(e.Description.Replace("\n", "\n## "));
                    text.Append(e.Key).Append(" = ").AppendLine(e.Value).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override string GetSerializedValue() =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>A stored text that does not read as a T leaves the default in place.</summary>
        public override void SetSerializedValue(string text)
        {
            // A stored value that fails to parse is dropped here without a word; BepInEx logs a
            // warning naming the setting and the value. Here only these four exception types are
            // caught, and any other parse exception propagates.
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
        }
    }
}
