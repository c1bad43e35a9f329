using System.Diagnostics;

namespace Common.Installer.Core.Helpers
{
    public static class UrlManager
    {
        /// <summary>
        /// Opens the link in the default browser.
        /// </summary>
        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
