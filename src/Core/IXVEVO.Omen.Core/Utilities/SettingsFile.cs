/*
 * Stores key-value settings as one JSON object in a file inside the data folder. Each Get or Set
 * reads the whole file again and Set rewrites all of it, under one lock, so calls from threads of
 * this process never interleave.
 */
namespace IXVEVO.Omen.Core.Utilities
{
    using System;
    using System.IO;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The data folder and its JSON settings file, which holds the values the product keeps in the registry.
    /// </summary>
    public static class SettingsFile
    {
        public const string DataFolderVariable = "OMEN_DATA_FOLDER";

        private static readonly object FileLock = new object();

        public static string DataFolder
        {
            get
            {
                // When set, the environment variable replaces the per-user local app-data default.
                var folder = Environment.GetEnvironmentVariable(DataFolderVariable)
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVEVO", "OMEN");
                // Created on every access, so callers can write into the folder right away; an
                // existing folder is left as it is.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string SettingsPath => Path.Combine(DataFolder, "settings.json");

        public static T Get<T>(string key, T defaultValue)
        {
            lock (FileLock)
            {
                var value = Read()[key];
                // A missing key and a JSON null both give the default; e.g. Get("X", true) with no
                // "X" stored yields true.
                return value == null || value.Type == JTokenType.Null ? defaultValue : value.ToObject<T>();
            }
        }

        public static void Set(string key, object value)
        {
            lock (FileLock)
            {
                var settings = Read();
                // Null is stored as an explicit JSON null, which Get then reads back as the
                // default.
                settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                File.WriteAllText(SettingsPath, settings.ToString());
            }
        }

        private static JObject Read()
        {
            return File.Exists(SettingsPath) ? JObject.Parse(File.ReadAllText(SettingsPath)) : new JObject();
        }
    }
}
