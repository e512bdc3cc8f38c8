// Plain stand-in for BepInEx.Configuration.ConfigFile: reads and writes the plugin's .cfg file,
// keeps the entries no Bind has claimed in OrphanedEntries. Only what the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Bound entries in bind order.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = Path.GetFullPath(configPath);
            if (File.Exists(_path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        // Read values that no Bind has taken yet; the plugin reaches it by reflection.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        // When true, every value change saves the file.
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // The bound entry at section and key, or null; for the host, as BepInEx's indexer.
        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries.Find(e => e.Definition.Equals(new ConfigDefinition(section, key))); }
        }

        /// <summary>
        /// Bind never writes the file in this stub, unlike BepInEx, which saves after each Bind
        /// when SaveOnConfigSet is true. Here a new .cfg appears only after Save or after a value
        /// changes.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = _entries.Find(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new InvalidOperationException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
            }
            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string stored))
            {
                OrphanedEntries.Remove(definition);
                try
                {
                    value = (T)TomlTypeConverter.ConvertToValue(stored, typeof(T));
                }
                catch (Exception)
                {
                    // A stored value that doesn't parse keeps the default.
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, value,
                configDescription ?? new ConfigDescription("", null));
            _entries.Add(entry);
            return entry;
        }

        // Writes the bound entries and the orphans still left, section by section (sorted by
        // name), creating the folder.
        public void Save()
        {
            // No header line naming the plugin and its version is written, unlike BepInEx's Save.
            List<string> sections = _entries.Select(e => e.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
            StringBuilder text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        if (line.Trim().Length > 0)
                        {
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.DescribeForFile(entry.SettingType)).Append('\n');
                    }
                    else if (entry.SettingType.IsEnum)
                    {
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    }
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // Every "Key = value" line goes into OrphanedEntries under its [Section]; '#' lines are
        // comments.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                OrphanedEntries[new ConfigDefinition(section, key)] = line.Substring(equals + 1).Trim();
            }
        }
    }
}
