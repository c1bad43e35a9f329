/*
 * Holds the bundle's resolved settings, which the rest of the installer reads through
 * BootstrapperModel: names, ids, the version-info address, extensions and flags.
 */
namespace Common.Installer.Core.DataModels
{
    public class BootstrapperDataModel
    {
        public string ApplicationName { get; set; }
        public string ManufacturerName { get; set; }
        public string BundleId { get; set; }
        public string ClientId { get; set; }
        public string VersionInfoUrl { get; set; }
        public string[] Extensions { get; set; }
        public bool IsEmail { get; set; }
        public bool InstallPlugin { get; set; }
        public bool IsChineseVersion { get; set; }
    }
}
