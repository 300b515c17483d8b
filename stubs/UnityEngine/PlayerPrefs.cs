// Stand-in for the Unity engine (not the engine): PlayerPrefs, kept in a file in Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// As Unity: values live in memory, are read from disk on first use and written by Save()
    /// (and when the application quits). The file is "PlayerPrefs.txt" in persistentDataPath,
    /// one entry a line: type, key and value separated by tabs, with \\, \t, \n and \r escaped.
    /// </summary>
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.txt";

        static Dictionary<string, object> cache;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        static Dictionary<string, object> Cache
        {
            get
            {
                if (cache == null) Load();
                return cache;
            }
        }

        /// <summary>Drops the in-memory values; the next access reads the file again (EngineHost.Reset).</summary>
        internal static void ResetCache()
        {
            cache = null;
            loadedFrom = null;
        }

        public static void SetString(string key, string value) { Cache[key] = value ?? ""; }
        public static string GetString(string key, string defaultValue) =>
            Cache.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static string GetString(string key) => GetString(key, "");

        public static void SetInt(string key, int value) { Cache[key] = value; }
        public static int GetInt(string key, int defaultValue) =>
            Cache.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static int GetInt(string key) => GetInt(key, 0);

        public static void SetFloat(string key, float value) { Cache[key] = value; }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in Cache)
            {
                string type, text;
                if (kv.Value is int i) { type = "i"; text = i.ToString(CultureInfo.InvariantCulture); }
                else if (kv.Value is float f) { type = "f"; text = f.ToString("R", CultureInfo.InvariantCulture); }
                else { type = "s"; text = (string)kv.Value; }
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static void Load()
        {
            cache = new Dictionary<string, object>();
            loadedFrom = FilePath;
            // Unity writes the prefs when the player quits.
            Application.quitting -= SaveOnQuit;
            Application.quitting += SaveOnQuit;
            if (!File.Exists(loadedFrom)) return;
            foreach (string line in File.ReadAllLines(loadedFrom, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string key = Unescape(parts[1]), text = Unescape(parts[2]);
                switch (parts[0])
                {
                    case "i":
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) cache[key] = i;
                        break;
                    case "f":
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) cache[key] = f;
                        break;
                    default:
                        cache[key] = text;
                        break;
                }
            }
        }

        static void SaveOnQuit()
        {
            // Only the prefs read from this same folder are written back.
            if (cache != null && loadedFrom == FilePath) Save();
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char e = s[++i];
                sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e == 'r' ? '\r' : e);
            }
            return sb.ToString();
        }
    }
}
