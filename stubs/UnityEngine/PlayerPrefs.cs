// Stand-in for the host game engine's saved preferences: keys kept in a text file at FilePath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine {
    public static class PlayerPrefs {
        /// <summary>The file that keeps the preferences; relative paths are from the working directory.</summary>
        public static string FilePath = "playerprefs.txt";
        static Dictionary<string, string> _values;
        static string _loadedFrom;

        static Dictionary<string, string> Values {
            get {
                if (_values == null || _loadedFrom != FilePath) {
                    _values = new Dictionary<string, string>();
                    _loadedFrom = FilePath;
                    if (File.Exists(FilePath)) {
                        foreach (var line in File.ReadAllLines(FilePath)) {
                            var tab = line.IndexOf('\t');
                            if (tab > 0) _values[line.Substring(0, tab)] = line.Substring(tab + 1);
                        }
                    }
                }
                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;

        public static void SetInt(string key, int value) {
            Values[key] = value.ToString(CultureInfo.InvariantCulture);
            // Writes the file on every set. Unity's PlayerPrefs keeps changes in memory until Save
            // is called or the application quits.
            Save();
        }

        public static void DeleteAll() {
            Values.Clear();
            Save();
        }

        static void Save() {
            var lines = new List<string>();
            foreach (var pair in Values) lines.Add(pair.Key + "\t" + pair.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
