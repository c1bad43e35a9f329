/*
 * Loads one culture's translation table when the shared instance is first used, then maps source
 * texts through it. The culture is the UI culture in force at that moment, so later changes to it
 * are not picked up.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Common.Installer.Core.Helpers;

namespace Common.Installer.Core.Localizer
{
    /// <summary>
    /// Source texts are the default culture's. Another culture's texts are looked up in the
    /// embedded Resources/strings_{culture}.json (source text to translation), where shipped.
    /// </summary>
    public class Translator
    {
        private static Translator _instance;

        public static Translator Instance => _instance ?? (_instance = new Translator());

        public CultureInfo DefaultCulture { get; } = new CultureInfo("en-US");

        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        private Translator()
        {
            // Uses the full culture name with no fallback: "de-DE" looks only for
            // "Common.Installer.Core.Resources.strings_de-DE.json", not a "de" file.
            string resourceName = $"Common.Installer.Core.Resources.strings_{GetCurrentCulture().Name}.json";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // With no such resource, the dictionary stays empty and every text comes back
                // unchanged.
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        _texts = SerializeHelper.DeserializeJson<Dictionary<string, string>>(reader.ReadToEnd());
                    }
                }
            }
        }

        public CultureInfo GetCurrentCulture()
        {
            return CultureInfo.CurrentUICulture;
        }

        public string Translate(string text)
        {
            // A text without a translation is returned as it was given.
            return _texts.TryGetValue(text, out string translation) ? translation : text;
        }
    }
}
