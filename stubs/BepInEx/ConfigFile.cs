// Stand-in for BepInEx 5's configuration: entries bound to a .cfg file ([Section], "Key = Value", # comments), read when the file is there
// and, as BepInEx does, written back whole at each Bind and each set of an entry's Value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string m_configPath;
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_configPath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    m_values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>
        /// Unlike BepInEx, which hands back the existing entry when a section and key are bound
        /// again, each call here adds another entry, and Save writes it once more.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text;
            T value = defaultValue;
            try
            {
                if (m_values.TryGetValue(section + "\n" + key, out text))
                {
                    value = (T)Convert(text, typeof(T));
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                // As BepInEx does, a value that can't be read is ignored and the default kept.
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, configDescription.Description, value);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        // Each section once, in the order first bound; each entry's description as a # line above "Key = Value".
        internal void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Section))
            {
                file.Append("[").Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    // BepInEx writes a description after "## " and adds setting-type and
                    // default-value lines; this writes only "# " and the description.
                    file.Append("# ").Append(entry.Description).Append("\n").Append(entry.Key).Append(" = ").Append(Serialize(entry.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_configPath));
            File.WriteAllText(m_configPath, file.ToString());
        }

        private static string Serialize(object value)
        {
            if (value is KeyboardShortcut)
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, string description, T value)
            : base(configFile, section, key, description)
        {
            m_value = value;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                // BepInEx's setter also clamps to the entry's acceptable values and raises
                // SettingChanged; this one only stores the value and saves.
                m_value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
        }
    }

    public sealed class ConfigDescription
    {
        // The stand-in checks no ranges: the plug-in clamps what it reads.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class AcceptableValueBase
    {
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue; here both bounds are ignored.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return m_modifiers ?? new KeyCode[0]; }
        }

        // "PageUp" or "PageUp + LeftControl".
        public string Serialize()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
