/*
 * Drives the progress screen. The constructor hooks the bootstrapper so that PlanComplete applies
 * the plan and ApplyComplete starts Work on the thread pool. Work calls the ProgressModel steps
 * for the current launch action, keeps any exception, and posts Complete back to the dispatcher
 * captured at construction. ProgressModel's file events call Refresh, which updates Status and
 * Percentage on the UI thread. Complete fills in CompleteViewModel and raises ViewModelChanged to
 * switch screens.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Interfaces;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Common.Installer.Core.ViewModels
{
    /// <summary>
    /// Applies the plan, runs the ProgressModel work on a worker thread, then moves to the complete
    /// screen. Create it on the UI thread before planning.
    /// </summary>
    public class ProgressViewModel : ViewModelBase, IInstallViewModel
    {
        private static ProgressViewModel _instance;
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// The first access constructs the instance, which captures the calling thread's dispatcher
        /// and subscribes to the bootstrapper events, so it must happen on the UI thread before a
        /// plan completes.
        /// </summary>
        public static ProgressViewModel Instance => _instance ?? (_instance = new ProgressViewModel());

        private static bool IsUninstall => BootstrapperModel.Instance.LaunchAction == LaunchAction.Uninstall;

        /// <summary>
        /// The template is translated with its &lt;AppName&gt; placeholder still in it, and the
        /// name is substituted afterwards, so the translation key does not depend on the product.
        /// </summary>
        public string Title => (IsUninstall ? "Uninstalling <AppName>..." : "Installing <AppName>...").Translate().ReplaceAppName();

        public int Percentage { get; private set; }

        public string Status { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public IInstallerView View { get; }

        public event Action<IInstallViewModel> ViewModelChanged;

        /// <summary>
        /// Handlers given to this event are dropped and it is never raised; cancelling on this
        /// screen goes through CancelCommand.
        /// </summary>
        public event Action Canceled
        {
            add { }
            remove { }
        }

        protected ProgressViewModel()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            CancelCommand = new RelayCommand(CancelCommandExecute) { Text = "Cancel".Translate() };

            var bootstrapper = BootstrapperModel.Instance.GetBootstrapper();
            bootstrapper.PlanComplete += (sender, e) => BootstrapperModel.Instance.ApplyPlan();
            // Work runs off the callback thread, so the ApplyComplete handler returns at once
            // instead of waiting for downloads and copies.
            bootstrapper.ApplyComplete += (sender, e) => Task.Run(Work);

            // Added, never assigned: ProgressModel keeps its own handlers in these fields too.
            var progressModel = ProgressModel.Instance;
            // Download start passes the file's Name, while copy and extract start already pass a
            // string. Each complete event resends the current Status, so only the percentage
            // moves.
            progressModel.DownloadFileStart += file => Refresh(file.Name);
            progressModel.CopyFileStart += Refresh;
            progressModel.ExtractFileStart += Refresh;
            progressModel.DownloadFileComplete += file => Refresh(Status);
            progressModel.CopyFileComplete += file => Refresh(Status);
            progressModel.ExtractFileComplete += file => Refresh(Status);

            View = ViewHelper.Instance.ResolveView(ViewType.ProgressView);
            View.ViewModel = this;
        }

        private void Refresh(string status)
        {
            // The percentage is read on the raising thread and captured, then both properties are
            // set and announced together on the UI thread.
            var percentage = ProgressModel.Instance.GetCommonPercentage();
            _dispatcher.BeginInvoke(new Action(() =>
            {
                Status = status;
                Percentage = percentage;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(Percentage));
            }));
        }

        private void Work()
        {
            Exception error = null;
            try
            {
                var progressModel = ProgressModel.Instance;
                // Launch actions other than these four match no case and reach Complete as a
                // success with nothing done.
                switch (BootstrapperModel.Instance.LaunchAction)
                {
                    case LaunchAction.Install:
                        progressModel.Install();
                        // After a cancel, CopyFiles would download the missing files again.
                        if (!BootstrapperModel.Instance.IsCanceled)
                        {
                            progressModel.CopyFiles();
                            progressModel.WriteInfoToRegistry();
                            progressModel.InstallPlugin();
                            progressModel.CreateShortcuts();
                            progressModel.RemoveTemp();
                        }
                        break;
                    case LaunchAction.UpdateReplace:
                        progressModel.Update();
                        break;
                    case LaunchAction.Repair:
                        progressModel.Repair();
                        break;
                    case LaunchAction.Uninstall:
                        progressModel.Uninstall();
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ExceptionMessage());
                error = e;
            }

            // Posted whether or not an exception occurred, so Complete always runs on the UI
            // thread after Work.
            _dispatcher.BeginInvoke(new Action(() => Complete(error)));
        }

        /// <summary>
        /// A failed run is marked canceled, so the complete screen offers no launch.
        /// </summary>
        private void Complete(Exception error)
        {
            var complete = CompleteViewModel.Instance;
            // Each flag is false only for its own exception type. For example, an
            // InternerNotAvailableException gives InternetAvailable false and FreeSpaceAvailable
            // true, and a success leaves both true.
            complete.InternetAvailable = !(error is InternerNotAvailableException);
            complete.FreeSpaceAvailable = !(error is NotEnoughAvailableFreeSpaceException);
            if (error != null)
            {
                complete.IsCanceled = true;
                complete.MessageComplete = (IsUninstall ? "Uninstall failed" : "Installation failed").Translate();
            }
            else
            {
                complete.MessageComplete = IsUninstall ? complete.HasBeenUninstalled
                    : (complete.IsCanceled ? "Installation canceled" : "Installation Complete").Translate();
            }

            ViewModelChanged?.Invoke(complete);
            // The internet view opens after the screen change, and only when the run failed with
            // InternerNotAvailableException.
            if (!complete.InternetAvailable)
            {
                BootstrapperModel.Instance.ShowInternetNotAvailableView();
            }
        }

        private void CancelCommandExecute()
        {
            // IsCanceled is set first so that Complete picks the canceled message once Work ends.
            // CancelProgress asks ProgressModel to stop.
            CompleteViewModel.Instance.IsCanceled = true;
            ProgressModel.Instance.CancelProgress();
        }

        public void Showed()
        {
            // Title depends on the launch action that planning has just set.
            OnPropertyChanged(nameof(Title));
        }
    }
}
