/*
 * Backs the final installer page, reading install state from the shared BootstrapperModel
 * singleton and exposing translated texts, flags and commands to the view. Pressing Finish during
 * an install that collects an email first validates the address and sends it as an analytics
 * event. It then starts the installed application unless the run was canceled, is an uninstall or
 * is a plugin install. Finally it raises Canceled. The other commands relaunch the installer with
 * elevation or open a link.
 */
using Common.Installer.Core.Enums;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Interfaces;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Common.Installer.Core.ViewModels
{
    public class CompleteViewModel : ViewModelBase, IInstallViewModel
    {
        /// <summary>
        /// Backing field for the lazily created shared instance.
        /// </summary>
        private static CompleteViewModel _instance;

        /// <summary>
        /// The first read runs the constructor, which also resolves and binds the view; later reads
        /// return that same object.
        /// </summary>
        public static CompleteViewModel Instance => _instance ?? (_instance = new CompleteViewModel());

        /// <summary>
        /// The user's choice to start the application after finishing; it is only read by
        /// TryRunApplicationAsync and raises no change notification.
        /// </summary>
        public bool Run { get; set; }

        /// <summary>
        /// Gates the launch: false after an uninstall or once the run is canceled.
        /// </summary>
        public bool CanRun => !IsUninstall && !IsCanceled;

        public bool IsUninstall => BootstrapperModel.Instance.ForUninstall;

        /// <summary>
        /// In plugin mode the button reads "Finish" and no application is started.
        /// </summary>
        public bool IsInstallPlugin => BootstrapperModel.Instance.BootstrapperDataModel.InstallPlugin;

        public LaunchAction CurrentLaunchAction => BootstrapperModel.Instance.LaunchAction;

        private bool _isMailValidationEnabled;
        public bool IsMailValidationEnabled
        {
            get => _isMailValidationEnabled;
            set
            {
                _isMailValidationEnabled = value;
                OnPropertyChanged(nameof(IsMailValidationEnabled));
            }
        }

        public string SorrySeeYouGo => "Sorry to see you go. Seems like <AppName> isn't the application you were looking for. Check out Evderia.com – perhaps you'll find another photo editor that better meets your needs."
            .Translate().ReplaceAppName();

        public string SomethingIsntWork => "Something isn't working at the moment.".Translate();

        public string HasBeenUninstalled => "<AppName> has been uninstalled".Translate().ReplaceAppName();

        /// <summary>
        /// For example, with IsInstallPlugin true the button shows the translated "Finish";
        /// otherwise it shows the launch text with the app name filled in.
        /// </summary>
        public string LaunchAppButton => IsInstallPlugin ? "Finish".Translate() : "Launch <AppName>".Translate().ReplaceAppName();

        private bool _internetAvailable;
        public bool IsEmail => BootstrapperModel.Instance.BootstrapperDataModel.IsEmail;

        public bool InternetAvailable
        {
            get
            {
                return _internetAvailable;
            }
            set
            {
                _internetAvailable = value;
                OnPropertyChanged(nameof(InternetAvailable));
            }
        }

        private string _messageComplete;
        public string MessageComplete
        {
            get
            {
                return _messageComplete;
            }
            set
            {
                _messageComplete = value;
                OnPropertyChanged(nameof(MessageComplete));
            }
        }
        private string _email;
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }
        private bool _freeSpaceAvailable;
        public bool FreeSpaceAvailable
        {
            get
            {
                return _freeSpaceAvailable;
            }
            set
            {
                _freeSpaceAvailable = value;
                OnPropertyChanged(nameof(FreeSpaceAvailable));
            }
        }
        

        /// <summary>
        /// Cancellation state is kept in BootstrapperModel, so this only forwards it; the setter
        /// also notifies CanRun because CanRun is computed from it.
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                return BootstrapperModel.Instance.IsCanceled;
            }
            set
            {
                BootstrapperModel.Instance.IsCanceled = value;
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(IsCanceled));
            }
        }
        
        public IInstallerView View { get; }

        public event Action<IInstallViewModel> ViewModelChanged;

        /// <summary>
        /// Raised at the end of every Finish that passes email validation, whether or not the
        /// application was started.
        /// </summary>
        public event Action Canceled;

        protected CompleteViewModel()
        {
            FinishCommand = new RelayCommand(FinishCommandExecute);
            RunHyperlinkCommand = new RelayCommand(RunHyperlinkCommandExecute);
            TryAgainCommand = new RelayCommand(TryAgainCommandExecute);

            // Defaults: the launch option is on, and internet and free space count as available,
            // so no error state shows until something sets these to false.
            Run = true;
            _internetAvailable = true;
            _freeSpaceAvailable = true;

            // Set through the fields because the view is not bound yet, so no change notifications
            // are needed.
            _messageComplete = "Installation Complete".Translate();

            View = ViewHelper.Instance.ResolveView(ViewType.CompleteView);
            View.ViewModel = this;
            // Validation feedback stays hidden until the user first presses Finish.
            IsMailValidationEnabled = false;
        }

        private void TryAgainCommandExecute(object obj)
        {
            // Relaunches the installer from its source path; if no path is found, nothing happens.
            var dir = ProcessHelper.GetCurrentInstallerSourcePath();
            if (!string.IsNullOrEmpty(dir))
            {
                ProcessHelper.RunAsAdministrator(dir);
            }

        }

        private async void FinishCommandExecute()
        {
            if (IsEmail && CurrentLaunchAction == LaunchAction.Install)
            {
                // Validation is switched on before the check so the view can show the error, and
                // an invalid address returns early, leaving the user on this page without
                // launching or raising Canceled.
                IsMailValidationEnabled = true;
                if (!WebHelper.IsEmailValid(Email))
                {
                    
                    return;
                }

                // The email event is awaited before the application launch is attempted.
                await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.EmailEntered, Email);

            }

            if (!IsCanceled && !IsInstallPlugin)
            { 
                await TryRunApplicationAsync();
            }

            Canceled?.Invoke();
        }

        private void RunHyperlinkCommandExecute(object parameter)
        {
            

            // A non-string or empty parameter opens nothing.
            var parameterStr = parameter as string;

            if (!string.IsNullOrEmpty(parameterStr))
            {
                UrlManager.OpenUrl(parameterStr);
            }
        }

        private async Task TryRunApplicationAsync()
        {
            if (!CanRun)
            {
                return;
            }

            // Only runs when the user kept the launch option on, after CanRun has already excluded
            // uninstall and cancel.
            if (Run)
            {

                var applicationName = BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName;
                // The executable path is the manufacturer folder, then a folder named after the
                // application, then the application name passed through ToExeName.
                var path = Path.Combine(BootstrapperModel.Instance.ManufacturerFolderPath, applicationName, applicationName.ToExeName());

                ProcessHelper.RunProcess(path);

                // The launch event carries an empty payload and is sent after the process has been
                // started.
                await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstalledAppLaunched, "");
            }
        }

        public ICommand FinishCommand { get; private set; }

        public ICommand RunHyperlinkCommand { get; private set; }
        public ICommand TryAgainCommand { get; private set; }


        /// <summary>
        /// Nothing to do when this page is shown.
        /// </summary>
        public void Showed()
        {
        }
    }
}
