/*
 * Static lookup of translation tables keyed by language name; getLanguage returns the inner
 * key-to-text map, or null for an empty or unknown language.
 */
using System.Collections.Generic;

namespace DrameVia
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language)) return null;

            Dictionary<string, string> translation;
            if (translations.TryGetValue(language, out translation))
            {
                return translation;
            }
            return null;
        }
    }
}
