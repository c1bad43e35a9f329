/*
 * Reads and writes per-machine registry entries for an installed application: its exe path and its
 * file associations. SetAssociations writes the ProgId's open command before pointing extensions
 * at it. RemoveAssociations clears only the extensions that still point at this ProgId, then
 * deletes the ProgId tree.
 */
using Microsoft.Win32;

namespace Common.Helpers
{
    /// <summary>
    /// The application path lives in the value ApplicationPath under HKLM\SOFTWARE\{manufacturer}\{application};
    /// file associations under HKLM\SOFTWARE\Classes, with the ProgId "{manufacturer}.{application}".
    /// </summary>
    public static class RegistryHelper
    {
        private const string ApplicationPathValueName = "ApplicationPath";
        private const string ClassesKeyName = @"SOFTWARE\Classes";

        public static string GetApplicationPath(string manufacturerName, string applicationName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetApplicationKeyName(manufacturerName, applicationName)))
            {
                // Gives null when either the key or the value is absent, so callers such as
                // PluginService must handle null.
                return key?.GetValue(ApplicationPathValueName)?.ToString();
            }
        }

        public static void SetApplicationPath(string manufacturerName, string applicationName, string path)
        {
            // CreateSubKey opens the key if it exists and otherwise creates every missing level of
            // the path.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GetApplicationKeyName(manufacturerName, applicationName)))
            {
                key.SetValue(ApplicationPathValueName, path);
            }
        }

        public static void RemoveAppPath(string manufacturerName, string applicationName)
        {
            // The key is opened writable because DeleteValue needs it. A missing key does nothing,
            // and passing false stops DeleteValue from throwing when the value is absent.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetApplicationKeyName(manufacturerName, applicationName), true))
            {
                key?.DeleteValue(ApplicationPathValueName, false);
            }
        }

        /// <summary>
        /// Each extension (".png") opens with exePath through the application's ProgId.
        /// </summary>
        public static void SetAssociations(string manufacturerName, string applicationName, string exePath, string[] extensions)
        {
            string progId = GetProgId(manufacturerName, applicationName);
            using (RegistryKey commandKey = Registry.LocalMachine.CreateSubKey($@"{ClassesKeyName}\{progId}\shell\open\command"))
            {
                // Sets the default value to the open command. For example, "C:\App\app.exe" gives
                // "\"C:\App\app.exe\" \"%1\"", where the shell puts the opened file at %1 and the
                // quotes keep paths with spaces whole.
                commandKey.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
            }
            // A null extensions array writes only the ProgId command.
            foreach (string extension in extensions ?? new string[0])
            {
                using (RegistryKey extensionKey = Registry.LocalMachine.CreateSubKey($@"{ClassesKeyName}\{extension}"))
                {
                    extensionKey.SetValue(string.Empty, progId);
                }
            }
        }

        /// <summary>
        /// Only extensions that still open with this application are taken away.
        /// </summary>
        public static void RemoveAssociations(string manufacturerName, string applicationName, string[] extensions)
        {
            string progId = GetProgId(manufacturerName, applicationName);
            foreach (string extension in extensions ?? new string[0])
            {
                string extensionKeyName = $@"{ClassesKeyName}\{extension}";
                using (RegistryKey extensionKey = Registry.LocalMachine.OpenSubKey(extensionKeyName, true))
                {
                    // An extension now owned by another ProgId keeps its association; only the
                    // default value is removed, and the extension key itself stays.
                    if (extensionKey?.GetValue(string.Empty)?.ToString() == progId)
                    {
                        extensionKey.DeleteValue(string.Empty);
                    }
                }
            }
            // Runs even when extensions is null. The false argument stops it from throwing when
            // the ProgId key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree($@"{ClassesKeyName}\{progId}", false);
        }

        private static string GetApplicationKeyName(string manufacturerName, string applicationName)
        {
            return $@"SOFTWARE\{manufacturerName}\{applicationName}";
        }

        /// <summary>
        /// For example, "ExampleVendor" and "Example Editor" give "ExampleVendor.Example Editor".
        /// </summary>
        private static string GetProgId(string manufacturerName, string applicationName)
        {
            return $"{manufacturerName}.{applicationName}";
        }
    }
}
