/*
 * Selection screen whose view model is kept in DataContext and read back through an
 * IInstallViewModel cast.
 */
using System.Windows.Controls;
using Common.Installer.Core.Interfaces;

namespace Common.Installer.Core.Views
{
    public partial class SelectView : UserControl, IInstallerView
    {
        public SelectView()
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
