// Stand-in for the BepInEx mod loader's API: a plain text settings file of [Section] headers and
// "Key = value" lines, each key's description as a comment above it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly string path;
        private readonly List<string> lines = new List<string>();

        /// <summary>Reads the file if it exists; a new one is saved at once when saveOnInit is set.</summary>
        public ConfigFile(string configPath, bool saveOnInit) {
            path = configPath;
            if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Returns the entry with the value the file holds for the key, else with the default, which
        /// is then written into the file under its section.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            string current = null;
            int end = -1; // the index after the section's last line, or -1 while the section is not found
            for (int i = 0; i < lines.Count; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current == section) end = i + 1;
                    continue;
                }
                if (current != section) continue;
                if (line.Length > 0) end = i + 1;
                var eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0 || line.Substring(0, eq).Trim() != key) continue;
                return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            var text = defaultValue is bool ? defaultValue.ToString().ToLowerInvariant() : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            var added = new List<string> { "", "# " + description, key + " = " + text };
            if (end < 0) {
                if (lines.Count == 0) added.RemoveAt(0);
                added.Insert(added.Count - 2, "[" + section + "]");
                lines.AddRange(added);
            } else {
                lines.InsertRange(end, added);
            }
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T> {
        public ConfigEntry(T value) { Value = value; }

        public T Value { get; private set; }
    }
}
