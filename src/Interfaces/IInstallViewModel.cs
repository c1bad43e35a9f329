/*
 * A page view model that raises page switches and cancels and is told when it is shown.
 */
using System;

namespace Common.Installer.Core.Interfaces
{
    public interface IInstallViewModel
    {
        IInstallerView View { get; }

        event Action<IInstallViewModel> ViewModelChanged;

        event Action Canceled;

        void Showed();
    }
}
