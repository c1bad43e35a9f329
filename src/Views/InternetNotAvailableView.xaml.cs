/*
 * Window whose try-again handler runs the complete screen's TryAgainCommand without a parameter
 * and then closes itself.
 */
using System.Windows;
using Common.Installer.Core.ViewModels;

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
            CompleteViewModel.Instance.TryAgainCommand.Execute(null);
            Close();
        }
    }
}
