// Stand-in for BepInEx 5 (BepInEx.dll): ConfigFile, a plugin's settings file (<GUID>.cfg under
// Paths.ConfigPath). It is read when created; Bind returns the stored value (parsed, clamped) or the
// default, and the file is saved after each Bind and each change while SaveOnConfigSet is on.
// Entries found in the file but not bound ("orphaned") are kept and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _ownerMetadata = ownerMetadata;
            if (configPath == null)
                throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values read from the file for keys nothing has bound yet.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Only Count, the indexers and ContainsKey are given here; BepInEx's ConfigFile implements
        /// IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt;, with Keys, Remove, Clear and
        /// enumeration as well.
        /// </summary>
        public int Count
        {
            get { lock (_ioLock) return Entries.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return Entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return Entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: String, Boolean, enums and numbers");

            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase rawEntry))
                    return (ConfigEntry<T>)rawEntry;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;

                if (OrphanedEntries.TryGetValue(configDefinition, out string homelessValue))
                {
                    entry.SetSerializedValue(homelessValue);
                    OrphanedEntries.Remove(configDefinition);
                }

                if (SaveOnConfigSet)
                    Save();

                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Reads the file again: known entries take their stored value, unknown ones are kept as
        /// orphaned. Raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2)
                        continue;
                    string currentKey = split[0].Trim();
                    string currentValue = split[1].Trim();
                    ConfigDefinition definition;
                    try
                    {
                        definition = new ConfigDefinition(currentSection, currentKey);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                        entry.SetSerializedValue(currentValue);
                    else
                        OrphanedEntries[definition] = currentValue;
                }
            }
            OnConfigReloaded();
        }

        /// <summary>
        /// Writes every entry, bound or orphaned, grouped by section (sections in ordinal order,
        /// entries in bind order, orphaned ones after).
        /// </summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directoryName = Path.GetDirectoryName(ConfigFilePath);
                if (directoryName != null)
                    Directory.CreateDirectory(directoryName);

                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }

                    var all = Entries.Select(x => new { x.Key, Entry = x.Value, Value = x.Value.GetSerializedValue() })
                        .Concat(OrphanedEntries.Select(x => new { x.Key, Entry = (ConfigEntryBase)null, x.Value }));

                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine($"[{section.Key}]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine($"{item.Key.Key} = {item.Value}");
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null)
                throw new ArgumentNullException(nameof(changedEntryBase));

            if (SaveOnConfigSet)
                Save();

            EventHandler<SettingChangedEventArgs> settingChanged = SettingChanged;
            if (settingChanged == null)
                return;
            var args = new SettingChangedEventArgs(changedEntryBase);
            foreach (EventHandler<SettingChangedEventArgs> callback in settingChanged.GetInvocationList())
            {
                try
                {
                    callback(sender, args);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e);
                }
            }
        }

        private void OnConfigReloaded()
        {
            EventHandler configReloaded = ConfigReloaded;
            if (configReloaded == null)
                return;
            foreach (EventHandler callback in configReloaded.GetInvocationList())
            {
                try
                {
                    callback(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e);
                }
            }
        }
    }
}
