/*
 * NDA window that builds its view model, fills NdaText from LicenseViewModel's text, and runs the
 * view model's load command once loaded.
 */
using System.Windows;
using Common.Installer.Core.ViewModels;

namespace Common.Installer.Core.Views
{
    public partial class NdaView : Window
    {
        public NdaView()
        {
            InitializeComponent();
            DataContext = new NdaViewModel { View = this };
            NdaText.Text = new LicenseViewModel(true).LicenseText;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ((NdaViewModel)DataContext).OnWindowLoadedCommand.Execute(null);
        }
    }
}
