// Stand-in for the plug-in loader's config file: '[Section]' headers and 'Key = Value' lines. Bind
// reads what a user wrote there, then writes the file with every bound entry.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    written[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here; BepInEx instead
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (written.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    UnityEngine.Debug.LogWarning("Config value " + section + "." + key + " could not be read: " + text);
                }
            }
            entries.Add(entry);
            entry.SettingChanged += (_, _) => Save();
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in SortedEntries())
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append("[" + section + "]\n\n");
                }
                // Writes only the description line; BepInEx also writes the setting's type and
                // default value as comment lines.
                text.Append("## " + entry.Description + "\n");
                text.Append(entry.Key + " = " + entry.ValueText + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private List<ConfigEntryBase> SortedEntries()
        {
            var sorted = new List<ConfigEntryBase>(entries);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            return sorted;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                    return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string ValueText => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
