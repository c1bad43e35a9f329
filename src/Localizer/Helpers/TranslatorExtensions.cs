/*
 * String shortcuts for translating through Translator.Instance and for putting the application
 * name into a text.
 */
using Common.Installer.Core.Models;

namespace Common.Installer.Core.Localizer.Helpers
{
    public static class TranslatorExtensions
    {
        public static string Translate(this string text)
        {
            return Translator.Instance.Translate(text);
        }

        /// <summary>
        /// Puts the application name in place of &lt;AppName&gt;.
        /// </summary>
        public static string ReplaceAppName(this string text)
        {
            // Before BootstrapperDataModel is set, the placeholder becomes empty. Otherwise
            // "<AppName> is installed" becomes "Example Editor is installed".
            return text.Replace("<AppName>", BootstrapperModel.Instance.BootstrapperDataModel?.ApplicationName ?? string.Empty);
        }
    }
}
