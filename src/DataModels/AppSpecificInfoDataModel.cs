/*
 * Carries product-specific settings from the bootstrapper application into BootstrapperModel.Init.
 * A flag left unset stays false, as in the example application, which sets none of them.
 */
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Common.Installer.Core.DataModels
{
    /// <summary>
    /// What the product's bootstrapper application hands to BootstrapperModel.Init.
    /// </summary>
    public class AppSpecificInfoDataModel
    {
        public BootstrapperApplication BootstrapperApplication { get; set; }
        public bool IsChineseVersion { get; set; }
        /// <summary>
        /// Each resource is found by assembly plus manifest name, for example
        /// "ExampleBootstrapper.Resources.clientid.txt" in the application's own assembly.
        /// </summary>
        public Assembly ClientIdResourceAssembly { get; set; }
        public string ClientIdResourceName { get; set; }
        public Assembly VersionInfoUrlResourceAssembly { get; set; }
        public string VersionInfoUrlResourceName { get; set; }
        public string BundleId { get; set; }
        public string[] Extensions { get; set; }
        public bool IsEmail { get; set; }
        public bool InstallPlugin { get; set; }
    }
}
