/*
 * Process-level helpers for the installer: checking and gaining administrator rights, finding,
 * stopping and launching processes, and the modal prompts for exiting or losing the connection.
 * Several of them read the shared BootstrapperModel for the application name or the engine.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.Helpers
{
    public static class ProcessHelper
    {
        public static bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Restarts this installer elevated, with the same arguments, and leaves.
        /// </summary>
        public static void RunAsAdministrator()
        {
            // Skip(1) drops this exe's own path, and each remaining argument is quoted again. For
            // example, "/quiet" and "C:\My Dir" become "\"/quiet\" \"C:\My Dir\"".
            string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(x => $"\"{x}\""));
            // The "runas" verb needs UseShellExecute, and it makes Windows ask for elevation.
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, arguments) { UseShellExecute = true, Verb = "runas" });
            // Reached only once Process.Start has returned; a refused elevation prompt makes
            // Process.Start throw first.
            Environment.Exit(0);
        }

        public static void RunAsAdministrator(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
        }

        public static void KillProcess(string name)
        {
            // GetProcessesByName expects the name without ".exe", which is why ToExeName is kept
            // separate.
            foreach (Process process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }

        public static bool CheckIsApplicationStarted(string name)
        {
            return Process.GetProcessesByName(name).Any();
        }

        public static string ToExeName(this string name)
        {
            return name + ".exe";
        }

        /// <summary>
        /// The bundle's original source, as Burn keeps it in WixBundleOriginalSource.
        /// </summary>
        public static string GetCurrentInstallerSourcePath()
        {
            var engine = BootstrapperModel.Instance.GetBootstrapper()?.Engine;
            // Gives null when there is no engine or the variable is absent. Checking Contains
            // first avoids indexing a missing variable.
            return engine != null && engine.StringVariables.Contains("WixBundleOriginalSource") ? engine.StringVariables["WixBundleOriginalSource"] : null;
        }

        public static void RunProcess(string path)
        {
            Process.Start(path);
        }

        public static bool AskExitConfirmation()
        {
            return MessageBox.Show("Are you sure you want to exit?".Translate(), BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// As async void, this cannot be awaited by callers. SendEvent returns false instead of
        /// throwing, so Exit runs after the post either way.
        /// </summary>
        public static async void ExitWithAnalytics()
        {
            await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstallerClosed, "");
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns when the user chooses to try again; a refusal ends the download with
        /// InternerNotAvailableException.
        /// </summary>
        public static void AskTryAgainConfirmation()
        {
            // Any answer other than Yes throws, so a caller continues past this only when the user
            // chose to retry.
            if (MessageBox.Show("No internet connection. Try again?".Translate(), BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                throw new InternerNotAvailableException("Internet is not available");
            }
        }
    }
}
