/*
 * Backs the license agreement window, loading its text from a resource embedded in the assembly
 * and chosen by the current culture, or the NDA text when requested. Accept moves on to the main
 * view only after the version check has finished, sending the startup analytics event first.
 * Decline and Exit share one handler that asks for confirmation before exiting with analytics.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Localizer;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.ViewModels
{
    public class LicenseViewModel: ViewModelBase
    {
        public string Title => "Install".Translate();

        /// <summary>
        /// A plain auto-property: later changes raise no notification to the view.
        /// </summary>
        public bool IsActiveAcceptButton { get; set; }

        public Window View { get; set; }

        public ICommand AcceptCommand { get; private set; }

        public ICommand DeclineConnamd { get; private set; }

        public ICommand ExitCommand { get; private set; }

        public bool IsNDA { get; private set; }

        public string LicenseText { get; private set; }

        public LicenseViewModel()
        {
            Init();
        }

        /// <summary>
        /// Passing true loads the NDA text instead of the culture-specific license.
        /// </summary>
        public LicenseViewModel(bool isnda)
        {
            IsNDA = isnda;
            Init();
        }

        private void Init()
        {
            IsActiveAcceptButton = true;
            AcceptCommand = new RelayCommand(AcceptCommandExecute) { Text = "Accept".Translate() };
            DeclineConnamd = new RelayCommand(DeclineConnamdExecute) { Text = "Decline".Translate() };
            // Closing the window goes through the same confirmed exit as Decline.
            ExitCommand = new RelayCommand(DeclineConnamdExecute);
            LoadLicenseText();
        }

        private void AcceptCommandExecute()
        {
            // Clicks made before the version check completes are dropped; the user has to click
            // again.
            if (!BootstrapperModel.Instance.IsCheckVersionComplete)
            {
                return;
            }
            BootstrapperModel.Instance.TrySendStartupAnalyticsEvent();

            // The preview window is closed before the main view is shown.
            ViewHelper.Instance.PreviewWindow.Close();
            BootstrapperModel.Instance.ShowMainView();
        }

        private void DeclineConnamdExecute()
        {
            if (ProcessHelper.AskExitConfirmation())
            {
				ProcessHelper.ExitWithAnalytics();
            }
        }
        

        private void LoadLicenseText()
        {
            // Text starts empty so every early return leaves an empty license rather than null.
            LicenseText = string.Empty;
            var assembly = Assembly.GetExecutingAssembly();
            var sourceResourcesList = assembly.GetManifestResourceNames();
            if (sourceResourcesList.Length == 0)
            {
                return;
            }

            const string prefix = "Common.Installer.Core.Resources.";
            const string suffix = "license_{0}.txt";
            const string ndaCultureName = "nda";
            var defaultCultureName = Translator.Instance.DefaultCulture.Name;
            var currentCultureName = Translator.Instance.GetCurrentCulture().Name;
            // For example, a current culture named "de-DE" gives
            // "Common.Installer.Core.Resources.license_de-DE.txt", and NDA mode gives
            // "...license_nda.txt".
            var filename = IsNDA ? ndaCultureName : currentCultureName;
            var resourceName = prefix + string.Format(suffix, filename);

            // A missing resource falls back to the default culture's license, which also applies
            // when the NDA text is absent.
            if (!sourceResourcesList.Contains(resourceName))
            {
                resourceName = prefix + string.Format(suffix, defaultCultureName);
                if (!sourceResourcesList.Contains(resourceName))
                {
                    // With neither resource present the text stays empty.
                    return;
                }
            }
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                LicenseText = reader.ReadToEnd();
            }
        }
    }
}
