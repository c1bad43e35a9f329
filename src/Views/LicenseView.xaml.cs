/*
 * License window that builds its own LicenseViewModel and gives it this window.
 */
using System.Windows;
using Common.Installer.Core.ViewModels;

namespace Common.Installer.Core.Views
{
    public partial class LicenseView : Window
    {
        public LicenseView()
        {
            InitializeComponent();
            DataContext = new LicenseViewModel { View = this };
        }
    }
}
