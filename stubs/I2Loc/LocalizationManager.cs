// Stand-in for I2 Localization's LocalizationManager: the current language and the translation of
// terms, read through Resources from the plain terms file Assets/Resources/I2Languages.json
// ({"English": {"term": "text"}, "French": {...}}). The first language of the file is the
// default; a term or language that isn't there translates to null.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        static Dictionary<string, Dictionary<string, string>> _languages;
        static string _currentLanguage;

        static Dictionary<string, Dictionary<string, string>> Languages
        {
            get
            {
                if (_languages == null)
                {
                    string json = Resources.Load<TextAsset>("I2Languages")?.text;
                    _languages = json == null ? new Dictionary<string, Dictionary<string, string>>()
                        : JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                }
                return _languages;
            }
        }

        public static string CurrentLanguage
        {
            get => _currentLanguage ??= Languages.Keys.FirstOrDefault();
            set => _currentLanguage = value;
        }

        public static string GetTranslation(string Term)
        {
            if (CurrentLanguage != null && Languages.TryGetValue(CurrentLanguage, out var terms) && terms.TryGetValue(Term, out var text))
                return text;
            return null;
        }
    }
}
