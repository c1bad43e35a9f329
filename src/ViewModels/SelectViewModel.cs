/*
 * Backs the first screen as a singleton. The constructor starts fetching the server version on the
 * thread pool and lets BootstrapperModel poll whether that fetch has finished. Each action command
 * passes the matching BootstrapperModel plan method to Start. Start offers to close a running copy
 * of the application, creates ProgressViewModel, plans, and then switches to the progress screen.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Interfaces;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.ViewModels
{
    /// <summary>
    /// First screen: offers the actions detection allows and plans the chosen one.
    /// </summary>
    public class SelectViewModel : ViewModelBase, IInstallViewModel
    {
        private static SelectViewModel _instance;
        private readonly Task _serverVersionTask;

        public static SelectViewModel Instance => _instance ?? (_instance = new SelectViewModel());

        public string InstallFolderText => "Install folder".Translate();

        public bool IsInstalled => BootstrapperModel.Instance.IsInstalled;

        /// <summary>
        /// CanInstall mirrors IsInstalled, while CanUpdate comes from the previous-version check,
        /// so an installed copy of the same version leaves both false.
        /// </summary>
        public bool CanInstall => !IsInstalled;

        public bool CanUpdate => BootstrapperModel.Instance.IsPreviousVersionInstalled;

        public string InstallFolder
        {
            get => BootstrapperModel.Instance.ManufacturerFolderPath;
            // The setter writes straight to BootstrapperModel and raises no property change.
            set => BootstrapperModel.Instance.ManufacturerFolderPath = value;
        }

        public ICommand InstallCommand { get; private set; }

        public ICommand UpdateCommand { get; private set; }

        public ICommand RepairCommand { get; private set; }

        public ICommand UninstallCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public IInstallerView View { get; }

        public event Action<IInstallViewModel> ViewModelChanged;

        public event Action Canceled;

        protected SelectViewModel()
        {
            // ProgressModel is created here, on the UI thread, not by the worker.
            var progressModel = ProgressModel.Instance;
            // Only the completion of this task is observed; its result and any exception are not
            // read here.
            _serverVersionTask = Task.Run(() => progressModel.GetServerVersion());
            // Read by the license window's Accept through IsCheckVersionComplete.
            BootstrapperModel.Instance.LoadingInstallationInfoAction = () => _serverVersionTask.IsCompleted;

            var model = BootstrapperModel.Instance;
            // The model is captured once here, and each command hands its plan method to Start.
            InstallCommand = new RelayCommand(() => Start(model.PlanInstall)) { Text = "Install".Translate() };
            UpdateCommand = new RelayCommand(() => Start(model.PlanUpdate)) { Text = "Update".Translate() };
            RepairCommand = new RelayCommand(() => Start(model.PlanRepair)) { Text = "Repair".Translate() };
            UninstallCommand = new RelayCommand(() => Start(model.PlanUnistall)) { Text = "Uninstall".Translate() };
            CancelCommand = new RelayCommand(CancelCommandExecute) { Text = "Cancel".Translate() };

            View = ViewHelper.Instance.ResolveView(ViewType.SelectView);
            View.ViewModel = this;
        }

        private void Start(Action plan)
        {
            var model = BootstrapperModel.Instance;
            // If the answer is anything but Yes, Start returns without closing the application or
            // planning.
            if (model.CheckIsApplicationStarted())
            {
                if (MessageBox.Show("Close <AppName> to continue?".Translate().ReplaceAppName(), model.BootstrapperDataModel.ApplicationName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }

                model.CloseRunningApp();
            }

            // It applies on PlanComplete, so it must exist before planning.
            var progressViewModel = ProgressViewModel.Instance;
            plan();
            // The switch comes after plan returns, so the progress screen appears only once
            // planning has been requested.
            ViewModelChanged?.Invoke(progressViewModel);
        }

        private void CancelCommandExecute()
        {
            // Canceled is raised only when the exit is confirmed.
            if (ProcessHelper.AskExitConfirmation())
            {
                Canceled?.Invoke();
            }
        }

        public void Showed()
        {
        }
    }
}
