/*
 * Code-behind for the complete screen, whose view model lives in DataContext, plus a multi-value
 * converter that decides visibility.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Common.Installer.Core.Interfaces;

namespace Common.Installer.Core.Views
{
    public partial class CompleteView : UserControl, IInstallerView
    {
        public CompleteView()
        {
            InitializeComponent();
        }

        public IInstallViewModel ViewModel
        {
            // Gives null when DataContext holds anything that is not an IInstallViewModel.
            get => DataContext as IInstallViewModel;
            set => DataContext = value;
        }
    }

    /// <summary>
    /// Visible when any bound flag is false: the inverse the built-in converter lacks.
    /// </summary>
    public class AnyFalseToVisibleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only boxed false values match. So {true, false} gives Visible, while all true, an
            // empty array, or only non-bool values give Collapsed.
            return values.Contains(false) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
