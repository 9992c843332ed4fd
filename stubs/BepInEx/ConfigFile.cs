// Stand-in for the loader (BepInEx): settings bound by section and key, kept in a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue(id, out var text)) entry.SetSerializedValue(text);
            entries[id] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            // Only bound entries are written, so values read from the file whose keys are not yet
            // bound drop out of it; BepInEx keeps them as orphaned entries.
            var list = new List<ConfigEntryBase>(entries.Values);
            list.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            foreach (var e in list)
            {
                if (e.Section != section) { section = e.Section; sb.AppendLine().AppendLine("[" + section + "]"); }
                if (!string.IsNullOrEmpty(e.Description)) sb.AppendLine("## " + e.Description);
                // Only the description goes above each key here; BepInEx also writes the setting's
                // type and default value as comments.
                sb.AppendLine(e.Key + " = " + e.GetSerializedValue());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string text)
        {
            try
            {
                var t = BoxedValue?.GetType() ?? typeof(string);
                // Only a FormatException is swallowed here; BepInEx catches any parse failure and
                // logs a warning.
                BoxedValue = t.IsEnum ? Enum.Parse(t, text) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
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
                // No SettingChanged event is raised here, unlike BepInEx.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
