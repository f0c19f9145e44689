// A small working replacement for Jotunn's LocalizationManager (Jotunn.Managers), for this project's
// tests and example: once the game's prefabs exist, each loaded plug-in's Translations/<language>/*.json
// files go into the game's Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;

namespace Jotunn.Managers
{
    /// <summary>Loads the plug-ins' translation files into Localization.instance.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;

        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        internal void Init()
        {
            GameEvents.PrefabsLoaded += Load;
        }

        /// <summary>
        /// For each folder of a loaded plug-in: English first, then the selected language over it. A file
        /// is one flat JSON object of keys (without "$") and texts; one that does not read is skipped.
        /// </summary>
        internal void Load()
        {
            Localization localization = Localization.instance;
            string language = localization.GetSelectedLanguage();
            List<string> languages = new List<string> { "English" };
            if (language != "English")
            {
                languages.Add(language);
            }

            IEnumerable<string> folders = Chainloader.PluginInfos.Values
                .Where(info => !string.IsNullOrEmpty(info.Location))
                .Select(info => Path.GetDirectoryName(info.Location))
                .Distinct();
            foreach (string folder in folders)
            {
                foreach (string name in languages)
                {
                    string translations = Path.Combine(folder, "Translations", name);
                    if (!Directory.Exists(translations))
                    {
                        continue;
                    }

                    foreach (string file in Directory.GetFiles(translations, "*.json").OrderBy(f => f, System.StringComparer.Ordinal))
                    {
                        LoadFile(localization, file);
                    }
                }
            }
        }

        private void LoadFile(Localization localization, string file)
        {
            try
            {
                using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (JsonProperty word in json.RootElement.EnumerateObject())
                    {
                        if (word.Value.ValueKind == JsonValueKind.String)
                        {
                            localization.AddWord(word.Name, word.Value.GetString());
                        }
                    }
                }
            }
            catch (System.Exception e) when (e is JsonException || e is IOException || e is System.InvalidOperationException)
            {
                Main.Log.LogWarning("Translation file " + file + " not loaded: " + e.Message);
            }
        }
    }
}
