using Common.Installer.Core.DataModels;
using Common.Installer.Core.Models;
using ExampleBootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(ExampleBootstrapperApplication))]

namespace ExampleBootstrapper
{
    /// <summary>
    /// The product's bootstrapper application, the class Burn creates and runs: it hands the core
    /// its own resources, bundle id and the file extensions the product opens.
    /// </summary>
    public class ExampleBootstrapperApplication : BootstrapperApplication
    {
        public const string BundleId = "{0E6A1B52-3C4D-4E5F-8A9B-1C2D3E4F5A6B}";

        protected override void Run()
        {
            BootstrapperModel.Instance.Init(new AppSpecificInfoDataModel
            {
                BootstrapperApplication = this,
                ClientIdResourceAssembly = GetType().Assembly,
                ClientIdResourceName = "ExampleBootstrapper.Resources.clientid.txt",
                VersionInfoUrlResourceAssembly = GetType().Assembly,
                VersionInfoUrlResourceName = "ExampleBootstrapper.Resources.versioninfo.txt",
                BundleId = BundleId,
                Extensions = new[] { ".exed" },
            });
        }

        public void Start()
        {
            Run();
        }
    }
}
