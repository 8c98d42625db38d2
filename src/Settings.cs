/*
 * Keeps settings in a process-wide dictionary with case-insensitive keys, filled lazily from
 * settings.ini on first access. Every Set changes the dictionary and then rewrites the whole file
 * from it, so the file holds one key=value line per entry, in dictionary order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TufFanControl
{
    /// Tiny key=value store in %APPDATA%\TufFanControl\settings.ini.
    public static class Settings
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TufFanControl"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "settings.ini"); }
        }

        private static void Load()
        {
            // Loads at most once per process, so edits made to the file afterwards are not seen. A
            // read that fails is tried again on the next access, and nothing is saved until one
            // succeeds, so the stored settings are not overwritten.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=', or with '=' as the first character, are skipped. Keys and
                    // values are trimmed, and a key seen twice keeps its last value, so " mode = 2
                    // " stores mode as "2".
                    if (eq > 0)
                        Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch
            {
                _loaded = false;
            }
        }

        public static string Get(string key, string fallback)
        {
            Load();
            string value;
            return Values.TryGetValue(key, out value) ? value : fallback;
        }

        public static bool GetBool(string key, bool fallback)
        {
            string value = Get(key, null);
            if (value == null) return fallback;
            // Only "1" or "true" in any case reads as true; any other stored text reads as false,
            // not as the fallback.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static int GetInt(string key, int fallback)
        {
            int parsed;
            string value = Get(key, null);
            // A missing key and text that does not parse as an invariant-culture integer both
            // yield the fallback.
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public static void Set(string key, string value)
        {
            Load();
            // A null value deletes the key instead of storing an empty one.
            if (value == null)
                Values.Remove(key);
            else
                Values[key] = value;
            Save();
        }

        public static void Set(string key, bool value)
        {
            Set(key, value ? "1" : "0");
        }

        public static void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Save()
        {
            if (!_loaded) return;
            try
            {
                Directory.CreateDirectory(Folder);
                var sb = new StringBuilder();
                foreach (var pair in Values)
                    sb.Append(pair.Key).Append('=').Append(pair.Value).AppendLine();
                // Write failures are ignored, and the in-memory value stays set for the rest of
                // the process.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch
            {
            }
        }
    }
}
