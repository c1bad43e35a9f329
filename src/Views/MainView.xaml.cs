/*
 * Main installer window; it only loads its markup.
 */
using System.Windows;

namespace Common.Installer.Core.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
