using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Helpers;
using Common.Plugin.Interfaces;
using Microsoft.Win32;

namespace Common.Plugin
{
    /// <summary>
    /// Installs a plug-in product into its hosts: the manufacturer's other applications registered
    /// under HKLM\SOFTWARE\{manufacturer} with an ApplicationPath that exists on this machine. Each
    /// host's plug-in folder is "Plugins\{plug-in name}" beside the host's exe.
    /// </summary>
    public class PluginService : IPluginService
    {
        private readonly string _manufacturerName;
        private readonly string _applicationName;

        public PluginService(string manufacturerName, string applicationName)
        {
            _manufacturerName = manufacturerName;
            _applicationName = applicationName;
        }

        /// <summary>
        /// Copies every file of the plug-in's install folder (the folder of exePath) into each host.
        /// </summary>
        public void InstallPlugins(string exePath)
        {
            string sourceFolder = Path.GetDirectoryName(exePath);
            foreach (string pluginFolder in GetHostPluginFolders())
            {
                foreach (string sourceFile in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    string destinationFile = Path.Combine(pluginFolder, sourceFile.Substring(sourceFolder.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                    File.Copy(sourceFile, destinationFile, true);
                }
            }
        }

        public void UninstallPlugins(string exePath)
        {
            foreach (string pluginFolder in GetHostPluginFolders().Where(Directory.Exists))
            {
                Directory.Delete(pluginFolder, true);
            }
        }

        private IEnumerable<string> GetHostPluginFolders()
        {
            using (RegistryKey manufacturerKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{_manufacturerName}"))
            {
                foreach (string hostName in manufacturerKey?.GetSubKeyNames() ?? new string[0])
                {
                    string hostPath = hostName == _applicationName ? null : RegistryHelper.GetApplicationPath(_manufacturerName, hostName);
                    if (File.Exists(hostPath))
                    {
                        yield return Path.Combine(Path.GetDirectoryName(hostPath), "Plugins", _applicationName);
                    }
                }
            }
        }
    }
}
