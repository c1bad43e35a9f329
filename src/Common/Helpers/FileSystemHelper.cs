using System;
using System.IO;

namespace Common.Helpers
{
    /// <summary>
    /// Shortcuts are written as plain internet shortcut files ("{appName}.url" with a file:// URL),
    /// which the Windows shell opens like a .lnk and which need no COM to write.
    /// </summary>
    public static class FileSystemHelper
    {
        public static void CreateShortcuts(string appName, string exePath)
        {
            string content = $"[InternetShortcut]\r\nURL={new Uri(exePath).AbsoluteUri}\r\nIconFile={exePath}\r\nIconIndex=0\r\n";
            foreach (string shortcutPath in GetShortcutPaths(appName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
                File.WriteAllText(shortcutPath, content);
            }
        }

        public static void RemoveShortcuts(string appName)
        {
            foreach (string shortcutPath in GetShortcutPaths(appName))
            {
                File.Delete(shortcutPath);
            }
        }

        /// <summary>
        /// On the desktop and in the user's Start menu Programs folder, spelled out from AppData as
        /// Windows keeps it, since not every runtime resolves SpecialFolder.Programs.
        /// </summary>
        private static string[] GetShortcutPaths(string appName)
        {
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appName + ".url"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", appName + ".url")
            };
        }
    }
}
