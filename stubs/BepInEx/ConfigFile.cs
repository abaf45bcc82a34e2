// Stand-in for BepInEx's ConfigFile: settings bound from, and saved to, a plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        // In bind order, which is the order the file lists them in.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Values read from the file that no entry has been bound to yet; saved back as they are.
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string Section, string Key), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> bound)) return bound;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            // A value the file already holds wins over the default.
            if (_orphans.TryGetValue((section, key), out var text))
            {
                _orphans.Remove((section, key));
                TrySet(entry, text);
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) as ConfigEntry<T>;
            return entry != null;
        }

        // Stand-in for a hand edit of the .cfg: sets the setting of that key, in whichever section,
        // from text. False when no such setting exists or the text is no value of its type.
        public bool SetSerialized(string key, string value)
        {
            var entry = _entries.FirstOrDefault(e => e.Definition.Key == key);
            return entry != null && TrySet(entry, value);
        }

        // Every setting under its [section]: description, type, default and range as comments, then "Key = value".
        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct();
            foreach (var section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    var description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                        foreach (var line in description.Split('\n')) text.AppendLine("## " + line.TrimEnd());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var equals = line.IndexOf('=');
                if (equals > 0) _orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // Text that is no value of the setting's type leaves the setting as it is.
        private static bool TrySet(ConfigEntryBase entry, string text)
        {
            try
            {
                entry.SetSerializedValue(text);
                return true;
            }
            catch (FormatException)
            {
                Console.WriteLine($"[Warning:BepInEx] {entry.Definition.Key}: \"{text}\" is no {entry.SettingType.Name}; keeping {entry.GetSerializedValue()}");
                return false;
            }
        }
    }
}
