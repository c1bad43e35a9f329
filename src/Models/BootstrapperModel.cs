/*
 * Drives a WiX Burn bootstrapper application as one shared instance. Init takes the bootstrapper
 * from the app-specific info and builds the BootstrapperDataModel from Burn variables and embedded
 * resources. It runs detection, then either plans and applies the command-line action or shows a
 * blocking dialog, and quits the engine. Burn events feed IsInstalled and IsCanceled through
 * handlers attached in the Bootstrapper setter. The dialog side calls the Plan methods, which
 * record LaunchAction and restore the install folder into a Burn string variable, and then
 * ApplyPlan. The registry, shortcut and plugin methods build the installed exe path from
 * FullDestinationPath.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;

using Common.Helpers;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.ViewModels;

using Microsoft.Win32;

using Common.Plugin;
using Common.Plugin.Interfaces;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

namespace Common.Installer.Core.Models
{
    public class BootstrapperModel
    {
        private BootstrapperApplication _bootstrapper;
        private LaunchAction _launchAction;
        private IPluginService _pluginService;

        public IPluginService PluginService => _pluginService;

        /// <summary>
        /// Swapping the bootstrapper detaches both handlers from the old instance before attaching
        /// them to the new one, so a repeated Init does not handle DetectBegin or Error twice;
        /// assigning null only detaches.
        /// </summary>
        private BootstrapperApplication Bootstrapper
        {
            get => _bootstrapper;
            set
            {
                if (_bootstrapper != null)
                {
                    _bootstrapper.DetectBegin -= OnDetectBegin;
                    _bootstrapper.Error -= OnBootstrapperError;
                }
                
                _bootstrapper = value;
                if (_bootstrapper == null)
                {
                    return;
                }
                
                _bootstrapper.DetectBegin += OnDetectBegin;
                _bootstrapper.Error += OnBootstrapperError;
            }
        }

        public BootstrapperDataModel BootstrapperDataModel { get; private set; }
        public bool ForUninstall { get; set; }
        public bool IsInstalled { get; private set; }
        public bool IsCanceled { get; set; }
        public bool IsNewerVersionInstalled { get; private set; }
        public bool IsPreviousVersionInstalled { get; private set; }
        /// <summary>
        /// Must be assigned before IsCheckVersionComplete is read, because that property invokes it
        /// on every read.
        /// </summary>
        public virtual Func<bool> LoadingInstallationInfoAction { get; set; }
        /// <summary>
        /// A public field, not an event; the LaunchAction setter raises it only when the value
        /// actually changes, so assigning the same action twice notifies once.
        /// </summary>
        public Action<LaunchAction> LaunchActionChanged;
        public LaunchAction LaunchAction
        {
            get => _launchAction;
            set
            {
                if (_launchAction != value)
                {
                    _launchAction = value;
                    LaunchActionChanged?.Invoke(_launchAction);
                }
            }
        }

        /// <summary>
        /// With a manufacturer folder of C:\Programs\Vendor and application name Editor this gives
        /// C:\Programs\Vendor\Editor; before the data model exists, the empty name leaves just the
        /// folder.
        /// </summary>
        public string FullDestinationPath => Path.Combine(ManufacturerFolderPath, BootstrapperDataModel?.ApplicationName ?? string.Empty);



        /// <summary>
        /// Backed by the Burn string variable BurnVariable, so it needs Init to have set the
        /// bootstrapper. Reads go through FormatString, which expands bracketed variable references
        /// inside the value. Writes ignore blank values and update the variable only when it
        /// already exists, never creating it.
        /// </summary>
        public string ManufacturerFolderPath
        {
            get => _bootstrapper.Engine.StringVariables.Contains("BurnVariable")? _bootstrapper.Engine.FormatString("[BurnVariable]"): string.Empty;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                if (_bootstrapper.Engine.StringVariables.Contains("BurnVariable"))
                {
                    _bootstrapper.Engine.StringVariables["BurnVariable"] = value;
                }
            }
        }

        private static BootstrapperModel _instance;

        /// <summary>
        /// Created on first access; the private constructor makes this the only way to get an
        /// instance, and NdaModel reads the data model through it.
        /// </summary>
        public static BootstrapperModel Instance =>  _instance ?? (_instance = new BootstrapperModel());

        private BootstrapperModel()
        {
        }

        /// <summary>
        /// Order matters: the data model must exist before Logger.Init and the plugin service use
        /// its names, and detection must run before ShowContent picks the first window from
        /// IsInstalled.
        /// </summary>
        public void Init( AppSpecificInfoDataModel appSpecificInfo)
        {
            // Requests elevation through ProcessHelper when not already running as administrator,
            // before the bootstrapper or registry is touched.
            if (!ProcessHelper.IsRunAsAdmin())
            {
                ProcessHelper.RunAsAdministrator();
            }

            Bootstrapper = appSpecificInfo.BootstrapperApplication;

            BootstrapperDataModel = GetBootstrapperDataModel(appSpecificInfo);
            Logger.Init(Bootstrapper.Engine, BootstrapperDataModel.ApplicationName);

            if (appSpecificInfo.InstallPlugin)
            {
                // Init runs on the singleton, so Instance is this object and these are the names
                // just read; without InstallPlugin the service stays null.
                _pluginService = new PluginService(Instance.BootstrapperDataModel.ManufacturerName, Instance.BootstrapperDataModel.ApplicationName);
            }

            // Detect raises DetectBegin, whose handler sets IsInstalled; DetectRelatedBundle then
            // sets IsInstalled again from the uninstall registry entry and compares the installed
            // and server versions.
            Bootstrapper.Engine.Detect();
            DetectRelatedBundle();
            TrySendStartupAnalyticsEvent();
            InitWindows();
            
            // With no UI or embedded UI, the command-line action is planned and applied directly.
            // Otherwise the dialog blocks until it closes. Quit follows in both cases, with 1602
            // (ERROR_INSTALL_USEREXIT) when an engine error, a failed step or the user's cancel
            // marked the run canceled, else 0.
            switch (Bootstrapper.Command.Display)
            {
                case Display.None:
                case Display.Embedded:
                    Bootstrapper.Engine.Plan(Bootstrapper.Command.Action);
                    Bootstrapper.Engine.Apply(IntPtr.Zero);
                    break;
                default:
                    ShowContent();
                    break;
            }

            Bootstrapper.Engine.Quit(IsCanceled ? 1602 : 0);
        }

        public void CloseRunningApp()
        {
            ProcessHelper.KillProcess(BootstrapperDataModel.ApplicationName);
        }

        public bool CheckIsApplicationStarted()
        {
            return ProcessHelper.CheckIsApplicationStarted(BootstrapperDataModel.ApplicationName);
        }

        private bool _isStartupAnalyticsEventSent;
        /// <summary>
        /// Fire-and-forget, so Init does not wait for it. The flag takes SendEvent's result: a send
        /// that returns false leaves it clear and a later call tries again, while after a true
        /// result further calls do nothing.
        /// </summary>
        public async void TrySendStartupAnalyticsEvent()
        {
            if (!_isStartupAnalyticsEventSent)
            {
                _isStartupAnalyticsEventSent = await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstallerStarted, "");
            }
        }

        /// <summary>
        /// ShowDialog blocks until the main view closes; any exception is logged and swallowed, so
        /// Init still reaches Quit.
        /// </summary>
        public void ShowMainView()
        {
            try
            {
                ViewHelper.Instance.MainView.ShowDialog();
            }
            catch (Exception e)
            {
                Logger.Error(e.ExceptionMessage());
            }
        }

        public bool IsCheckVersionComplete => LoadingInstallationInfoAction();

        public void ShowPreviewView()
        {
            ViewHelper.Instance.PreviewWindow.ShowDialog();
        }

        public void ShowInternetNotAvailableView()
        {
            ViewHelper.Instance.InternetNotAvailableView.ShowDialog();
        }

        /// <summary>
        /// ApplicationName and ManufacturerName come from Burn string variables. The Chinese build
        /// keeps its per-user data in a folder with a trailing " cn", e.g. "Editor cn", the same
        /// rule NdaModel.SaveModelToFile uses.
        /// </summary>
        private BootstrapperDataModel GetBootstrapperDataModel(AppSpecificInfoDataModel appSpecificInfo)
        {
            string appName = appSpecificInfo.BootstrapperApplication.Engine.StringVariables["ApplicationName"];
            string manufacturerName = appSpecificInfo.BootstrapperApplication.Engine.StringVariables["ManufacturerName"];
            string appDataFolderName = appSpecificInfo.IsChineseVersion ? $"{appName} cn" : appName;
            string clientId = GetClientId(appSpecificInfo.ClientIdResourceAssembly, appSpecificInfo.ClientIdResourceName, appDataFolderName);
            string versionUrl = GetEmbeddedResourceText(appSpecificInfo.VersionInfoUrlResourceAssembly, appSpecificInfo.VersionInfoUrlResourceName);

            return new BootstrapperDataModel
            {
                ApplicationName = appName,
                ManufacturerName = manufacturerName,
                BundleId = appSpecificInfo.BundleId,
                ClientId = clientId,
                VersionInfoUrl = versionUrl,
                Extensions = appSpecificInfo.Extensions,
                IsEmail = appSpecificInfo.IsEmail,
                InstallPlugin = appSpecificInfo.InstallPlugin,
                IsChineseVersion = appSpecificInfo.IsChineseVersion
            };
        }



        /// <summary>
        /// The client id is fixed on the first run: the embedded resource text is copied into
        /// id.dat under the app-data folder, and later runs read that file instead. A failed write
        /// still returns the resource text, a failed read returns empty, and directory creation is
        /// not guarded, so it can throw.
        /// </summary>
        private string GetClientId(Assembly resourceAssembly, string resourceName, string appDataFolderName)
        {
            string clientId = string.Empty;

            string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appDataFolderName);
            string clientIdFilePath = Path.Combine(appDataDirectory, "id.dat");

            if (!Directory.Exists(appDataDirectory))
            {
                Directory.CreateDirectory(appDataDirectory);
            }

            if (!File.Exists(clientIdFilePath))
            {
                clientId = GetEmbeddedResourceText(resourceAssembly, resourceName);

                try
                {
                    File.WriteAllText(clientIdFilePath, clientId);
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    clientId = File.ReadAllText(clientIdFilePath);
                }
                catch (Exception) { }
            }

            return clientId;
        }

        /// <summary>
        /// Returns empty, with an error logged, when the resource name is absent or its stream is
        /// null; otherwise it reads the whole stream as UTF-8, and StreamReader skips a byte-order
        /// mark.
        /// </summary>
        private string GetEmbeddedResourceText(Assembly resourceAssembly, string resourceName)
        {
            string resourceText = string.Empty;
            if (!resourceAssembly.GetManifestResourceNames().Contains(resourceName))
            {
                Logger.Error($"Can not read \"{resourceName}\" from assembly \"{resourceAssembly.GetName()}\"!");
                return resourceText;
            }

            using (Stream resourceStream = resourceAssembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    Logger.Error($"ResourceStream is null for \"{resourceName}\"");
                    return resourceText;
                }

                using (StreamReader resourceStreamReader = new StreamReader(resourceStream, Encoding.UTF8))
                {
                    resourceText = resourceStreamReader.ReadToEnd();
                }
            }

            return resourceText;
        }

#region Actions

        /// <summary>
        /// Must run before ShowContent: the main view starts on SelectViewModel and closes when the
        /// view model raises Cancel.
        /// </summary>
        private void InitWindows()
        {
            var mainViewModel = new MainViewModel { CurrentViewModel = SelectViewModel.Instance };
            mainViewModel.Cancel += ViewHelper.Instance.MainView.Close;
            ViewHelper.Instance.MainView.DataContext = mainViewModel;
        }

        private void ShowContent()
        {
            try
            {
                // The preview window appears only when one exists and the product is not already
                // installed; otherwise the main view opens.
                if (ViewHelper.Instance.PreviewWindow == null || IsInstalled)
                {
                    ShowMainView();
                }
                else
                {
                    ShowPreviewView();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ExceptionMessage());
            }
        }

        public BootstrapperApplication GetBootstrapper()
        {
            return _bootstrapper;
        }

        public void PlanInstall()
        {
            // Setting LaunchAction before Plan lets LaunchActionChanged listeners see the new
            // action first; install keeps whatever folder BurnVariable already holds.
            LaunchAction = LaunchAction.Install;
            _bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        public void PlanUpdate()
        {
            // Update, uninstall and repair first point BurnVariable at the existing install's
            // manufacturer folder, read from the registry, so FullDestinationPath matches where
            // the product already is.
            SetManufacturerFolderPathFromRegistry();

            LaunchAction = LaunchAction.UpdateReplace;
            _bootstrapper.Engine.Plan(LaunchAction.UpdateReplace);
        }

        public void PlanUnistall()
        {
            SetManufacturerFolderPathFromRegistry();

            // ForUninstall is set only here and is never cleared in this class.
            ForUninstall = true;
            LaunchAction = LaunchAction.Uninstall;
            _bootstrapper.Engine.Plan(LaunchAction.Uninstall);
        }

        public void PlanRepair()
        {
            SetManufacturerFolderPathFromRegistry();

            LaunchAction = LaunchAction.Repair;
            _bootstrapper.Engine.Plan(LaunchAction.Repair);
        }

        public void ApplyPlan()
        {
            // IntPtr.Zero gives the engine no parent window handle; the engine applies the plan
            // from the last Plan call.
            _bootstrapper.Engine.Apply(IntPtr.Zero);
        }

        private void SetManufacturerFolderPathFromRegistry()
        {
            try
            {

                string appPath = RegistryHelper.GetApplicationPath(BootstrapperDataModel.ManufacturerName, BootstrapperDataModel.ApplicationName);
                // With no stored path the Burn variable keeps its current value; a malformed path
                // throws from GetDirectoryName and is logged.
                if (string.IsNullOrEmpty(appPath))
                {
                    return;
                }
                // GetDirectoryName drops the exe, then the application's folder. For example,
                // "...\Vendor\Editor\Editor.exe" becomes "...\Vendor".
                string applicationFolderPath = Path.GetDirectoryName(appPath);
                ManufacturerFolderPath = Path.GetDirectoryName(applicationFolderPath);
            }
            catch (Exception e)
            {
                Logger.Error("ApplicationPath not set in registry or is incorrect! /n" + e.ExceptionMessage());
            }
        }
#endregion

#region Bootstrapper Events

        /// <summary>
        /// Any engine error sets IsCanceled, and nothing in this class resets it to false.
        /// </summary>
        private void OnBootstrapperError(object sender, ErrorEventArgs e)
        {
            IsCanceled = true;
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            IsInstalled = e.Installed;
        }

        /// <summary>
        /// With no matching uninstall entry the version flags are left as they were, and without
        /// DisplayVersion both stay false. Installed 2.1.0 against server 2.3.0 gives CompareTo
        /// &lt; 0, so IsPreviousVersionInstalled; equal versions leave both false. A DisplayVersion
        /// that Version cannot parse throws out of Init.
        /// </summary>
        private void DetectRelatedBundle()
        {
            RegistryKey installedApplicationKey = GetUninstall32Key();
            IsInstalled = installedApplicationKey != null;

            if (!IsInstalled)
            {
                return;
            }
            
            string installedVersion = installedApplicationKey?.GetValue("DisplayVersion")?.ToString();
            installedApplicationKey?.Close();
            if (installedVersion == null)
            {
                return ;
            }
            Version installedAppVersion = new Version(installedVersion);
            Version serverAppVersion = ProgressModel.Instance.GetServerVersion();
            IsNewerVersionInstalled = installedAppVersion.CompareTo(serverAppVersion) > 0;
            IsPreviousVersionInstalled = installedAppVersion.CompareTo(serverAppVersion) < 0;
        }

        /// <summary>
        /// Searches only the 32-bit view of the HKLM uninstall list and takes the first subkey
        /// whose Publisher and DisplayName exactly equal the manufacturer and application names
        /// (case-sensitive). The match is reopened with the requested write access. The caller owns
        /// the returned key and must close it; null means no entry.
        /// </summary>
        private RegistryKey GetUninstall32Key(bool isWritable = false)
        {
            string uninstallKeyName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallKeyName);
            if (uninstallKey == null)
            {
                return null;
            }

            foreach (string subKeyName in uninstallKey.GetSubKeyNames())
            {
                RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey != null)
                {
                    var publisher = subKey.GetValue("Publisher")?.ToString();
                    var displayName = subKey.GetValue("DisplayName")?.ToString();

                    if (!string.IsNullOrEmpty(publisher) && !string.IsNullOrEmpty(displayName) &&
                        publisher == BootstrapperDataModel.ManufacturerName &&
                        displayName == BootstrapperDataModel.ApplicationName)
                    {
                        subKey.Close();
                        subKey = uninstallKey.OpenSubKey(subKeyName, isWritable);
                        uninstallKey.Close();
                        return subKey;
                    }
                    subKey.Close();
                }
            }

            uninstallKey.Close();
            return null;
        }

#endregion  

#region Registry
        /// <summary>
        /// Any failure here, including a null PluginService when InstallPlugin was off, is logged
        /// rather than thrown.
        /// </summary>
        public void InstallPlugins()
        {
            try
            {
                string path = Path.Combine(FullDestinationPath, ProcessHelper.ToExeName(BootstrapperDataModel.ApplicationName));
                PluginService.InstallPlugins(path);
            }
            catch (Exception e)
            {
                Logger.Error("Plugin install error " + e.Message);
            }
        }

        /// <summary>
        /// Unlike InstallPlugins, exceptions here, including a null PluginService, reach the
        /// caller.
        /// </summary>
        public void UninstallPlugins()
        {
            string path = Path.Combine(FullDestinationPath, ProcessHelper.ToExeName(BootstrapperDataModel.ApplicationName));
            PluginService.UninstallPlugins(path);
        }

        /// <summary>
        /// Writes nothing, not even associations, unless the uninstall entry already exists,
        /// because the writable key comes from GetUninstall32Key(true).
        /// </summary>
        public void WriteInfoToRegistry(long sizeBytes)
        {
            RegistryKey uninstallKey = GetUninstall32Key(true);
            if (uninstallKey == null)
            {
                return ;
            }

            Version version = ProgressModel.Instance.GetServerVersion();
            // SetValue stores the Version object in its string form.
            uninstallKey.SetValue("DisplayVersion", version);
            // EstimatedSize is in kilobytes by integer division: 52,428,800 bytes gives 51,200.
            uninstallKey.SetValue("EstimatedSize", sizeBytes / 1024, RegistryValueKind.DWord);
            uninstallKey.SetValue("NoElevateOnModify", 0, RegistryValueKind.DWord);
            uninstallKey.SetValue("HelpLink", "https://www.vendor.example/");
            uninstallKey.SetValue("URLInfoAbout", "https://www.vendor.example/support");
            uninstallKey.SetValue("URLUpdateInfo", "https://www.vendor.example/");
            uninstallKey.Close();

            // SetManufacturerFolderPathFromRegistry turns a stored exe path of this shape back
            // into the manufacturer folder by dropping two levels.
            var path = Path.Combine(FullDestinationPath, ProcessHelper.ToExeName(BootstrapperDataModel.ApplicationName));
            RegistryHelper.SetAssociations(BootstrapperDataModel.ManufacturerName, BootstrapperDataModel.ApplicationName, path, BootstrapperDataModel.Extensions);
            RegistryHelper.SetApplicationPath(BootstrapperDataModel.ManufacturerName, BootstrapperDataModel.ApplicationName, path);
        }

        /// <summary>
        /// Undoes the associations and app path written by WriteInfoToRegistry; the uninstall
        /// entry's values are left alone.
        /// </summary>
        public void RemoveFromRegistry()
        {
            RegistryHelper.RemoveAssociations(BootstrapperDataModel.ManufacturerName, BootstrapperDataModel.ApplicationName, BootstrapperDataModel.Extensions);
            RegistryHelper.RemoveAppPath(BootstrapperDataModel.ManufacturerName, BootstrapperDataModel.ApplicationName);
        }

        /// <summary>
        /// Shortcuts are created and removed by application name, so RemoveShortcuts needs no path.
        /// </summary>
        public void CreateShortcuts()
        {
            string appPath = Path.Combine(FullDestinationPath, ProcessHelper.ToExeName(BootstrapperDataModel.ApplicationName));
            FileSystemHelper.CreateShortcuts(BootstrapperDataModel.ApplicationName, appPath);
        }

        public void RemoveShortcuts()
        {
            FileSystemHelper.RemoveShortcuts(BootstrapperDataModel.ApplicationName);
        }

#endregion
    }
}
