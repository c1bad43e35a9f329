/*
 * Base for view models: OnPropertyChanged raises PropertyChanged with the given property name for
 * bindings.
 */
using System.ComponentModel;


namespace Common.Installer.Core.ViewModels
{
    public class ViewModelBase:INotifyPropertyChanged
    {
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
