/*
 * Holds the current page's view model for the main window. Each switch moves the event handlers
 * from the old page to the new one, so a page's ViewModelChanged switches pages and its Canceled
 * is raised as Cancel.
 */
using System;
using Common.Installer.Core.Interfaces;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private IInstallViewModel _currentViewModel;

        public event Action Cancel;

        public string Title => BootstrapperModel.Instance.BootstrapperDataModel?.ApplicationName;

        public IInstallViewModel CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                // Unsubscribing first stops a replaced page from switching pages or cancelling
                // later.
                if (_currentViewModel != null)
                {
                    _currentViewModel.ViewModelChanged -= OnViewModelChanged;
                    _currentViewModel.Canceled -= OnCanceled;
                }

                _currentViewModel = value;
                if (_currentViewModel != null)
                {
                    _currentViewModel.ViewModelChanged += OnViewModelChanged;
                    _currentViewModel.Canceled += OnCanceled;
                }

                // The view is notified before Showed runs. Setting the same page again
                // re-subscribes it and calls Showed again, and setting null only raises the
                // notification.
                OnPropertyChanged(nameof(CurrentViewModel));
                _currentViewModel?.Showed();
            }
        }

        private void OnViewModelChanged(IInstallViewModel viewModel)
        {
            CurrentViewModel = viewModel;
        }

        /// <summary>
        /// Cancel is raised only if someone subscribes to it.
        /// </summary>
        private void OnCanceled()
        {
            Cancel?.Invoke();
        }
    }
}
