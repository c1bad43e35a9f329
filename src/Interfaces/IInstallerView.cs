/*
 * A page view tied to the view model it shows.
 */
namespace Common.Installer.Core.Interfaces
{
    public interface IInstallerView
    {
        IInstallViewModel ViewModel { get; set; }
    }
}
