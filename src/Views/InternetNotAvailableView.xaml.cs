using System.Windows;
using Common.Installer.Core.Helpers;

namespace Common.Installer.Core.Views
{
    public partial class InternetNotAvailableView : Window
    {
        public InternetNotAvailableView()
        {
            InitializeComponent();
        }

        private void OnTryAgain(object sender, RoutedEventArgs e)
        {
            var path = ProcessHelper.GetCurrentInstallerSourcePath();
            if (!string.IsNullOrEmpty(path))
            {
                ProcessHelper.RunAsAdministrator(path);
            }

            Close();
        }
    }
}
