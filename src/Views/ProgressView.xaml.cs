/*
 * Progress screen whose view model is held in DataContext; the getter gives null for any other
 * object there.
 */
using System.Windows.Controls;
using Common.Installer.Core.Interfaces;

namespace Common.Installer.Core.Views
{
    public partial class ProgressView : UserControl, IInstallerView
    {
        public ProgressView()
        {
            InitializeComponent();
        }

        public IInstallViewModel ViewModel
        {
            get => DataContext as IInstallViewModel;
            set => DataContext = value;
        }
    }
}
