/*
 * Collects a name and email in the NDA window before installation continues, working through the
 * shared NdaModel. When the window loads it asks the model to check the statistics address. Accept
 * validates the input, saves it to a file and sends it. Navigation to the main view happens only
 * when the model reports the request complete, while a reported error disables Accept. Decline
 * ends the process at once.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.ViewModels
{
    public class NdaViewModel : ViewModelBase
    {
        private NdaModel _ndaModel;


        public bool IsAgree { get; set; }

        private bool _isActiveAcceptButton;
        public bool IsActiveAcceptButton
        {
            get => _isActiveAcceptButton;
            set
            {
                _isActiveAcceptButton = value;
                OnPropertyChanged(nameof(IsActiveAcceptButton));
            }
        }
        
        /// <summary>
        /// Auto-properties with no change notification; their values are read when Accept is
        /// pressed.
        /// </summary>
        public string NameText { get; set; }

        public string EmailText { get; set; }

        public Window View { get; set; }

        public ICommand AcceptCommand { get; private set; }

        public ICommand DeclineConnamd { get; private set; }

        public ICommand OnWindowLoadedCommand { get; private set; }

        public NdaViewModel()
        {
            Init();
        }

        private void Init()
        {
            _ndaModel = NdaModel.Instance;
            // Subscribed here and removed only on successful completion, so error reports keep
            // reaching this instance.
            _ndaModel.NdaRequestComplete += OnNdaRequestComplete;
            _ndaModel.NdaRequestError += OnNdaRequestError;
            IsActiveAcceptButton = true;
            AcceptCommand = new RelayCommand(AcceptCommandExecuteAsync) { Text = "Accept".Translate() };
            DeclineConnamd = new RelayCommand(DeclineConnamd_Execute) { Text = "Decline".Translate() };
            OnWindowLoadedCommand = new RelayCommand(OnWindowLoadedCommandExecute);
        }

        private void OnWindowLoadedCommandExecute()
        {
            _ndaModel.CheckStatisticUrlAvailable();
        }

        /// <summary>
        /// Logs the failure and disables Accept so the user cannot resubmit.
        /// </summary>
        private void OnNdaRequestError(Exception error)
        {
            Logger.Error(error.ExceptionMessage());
            IsActiveAcceptButton = false;
        }

        private void OnNdaRequestComplete(HttpResponseMessage response)
        {
            // Unsubscribes before navigating so later model events no longer reach this closed
            // window's view model.
            _ndaModel.NdaRequestComplete -= OnNdaRequestComplete;
            _ndaModel.NdaRequestError -= OnNdaRequestError;
            IsActiveAcceptButton = true;

            ViewHelper.Instance.PreviewWindow.Close();
            BootstrapperModel.Instance.ShowMainView();
            
        }

        private bool AcceptCommandCanExecute()
        {

            // Requires a non-empty name and an email that WebHelper accepts.
            return !string.IsNullOrEmpty(NameText) && WebHelper.IsEmailValid(EmailText);
        }

        private void AcceptCommandExecuteAsync()
        {
            // Invalid input is ignored silently, with no message to the user.
            if (!AcceptCommandCanExecute())
            {
                return;
            }


            // The data is saved locally before it is sent; moving on waits for NdaRequestComplete.
            _ndaModel.SaveModelToFile(new NdaDataModel { Name = NameText, Email = EmailText });
            _ndaModel.SendStatistic(EmailText, NameText);
        }

        private void DeclineConnamd_Execute()
        {
            // Terminates immediately, with no confirmation or analytics, unlike Decline in the
            // license window.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
