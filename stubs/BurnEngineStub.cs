// Stand-in for the WiX Burn engine, the native Windows host that loads a managed bootstrapper
// application. It is not Burn: it keeps string variables, formats "[Name]", and raises the BA's
// Detect, Plan and Apply callbacks, registering or removing the bundle's uninstall entry on Apply
// as Burn does, so that the installer core runs on a machine without Burn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Stubs
{
    public class BurnEngineStub : IBootstrapperEngine
    {
        private const int ErrorMoreData = unchecked((int)0x800700EA);
        private const int ErrorNotFound = unchecked((int)0x80070490);
        private const string UninstallKeyName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly IBootstrapperApplication _application;
        private LaunchAction _plannedAction;

        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
        public List<string> LogLines { get; } = new List<string>();
        public int? ExitCode { get; private set; }
        public string BundleId { get; }

        /// <summary>
        /// Attaches itself to the BA as Burn's host does: an Engine around this object and the
        /// command (action, display) go into the BA's internal fields.
        /// </summary>
        public BurnEngineStub(BootstrapperApplication application, LaunchAction action, Display display, string bundleId)
        {
            _application = application;
            BundleId = bundleId;
            var engine = Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
            object command = new Command();
            typeof(Command).GetField("action", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, action);
            typeof(Command).GetField("display", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, display);
            typeof(BootstrapperApplication).GetField("engine", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(application, engine);
            typeof(BootstrapperApplication).GetField("command", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(application, command);
        }

        public int GetVariableString(string name, IntPtr value, ref int capacity)
        {
            if (!Variables.TryGetValue(name, out string text))
            {
                return ErrorNotFound;
            }
            if (capacity <= text.Length)
            {
                capacity = text.Length + 1;
                return ErrorMoreData;
            }
            Marshal.Copy((text + '\0').ToCharArray(), 0, value, text.Length + 1);
            return 0;
        }

        public void SetVariableString(string name, IntPtr value)
        {
            Variables[name] = Marshal.PtrToStringUni(value);
        }

        public int FormatString(string format, StringBuilder result, ref int capacity)
        {
            string text = Regex.Replace(format, @"\[(\w+)\]", m => Variables.TryGetValue(m.Groups[1].Value, out string v) ? v : string.Empty);
            if (capacity <= text.Length)
            {
                capacity = text.Length;
                return ErrorMoreData;
            }
            result.Append(text);
            return 0;
        }

        public void Detect(IntPtr hwndParent)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey($@"{UninstallKeyName}\{BundleId}"))
            {
                // Burn also raises detection callbacks for related bundles and packages; this stub
                // raises only these two.
                _application.OnDetectBegin(key != null, 0);
            }
            _application.OnDetectComplete(0);
        }

        public void Plan(LaunchAction action)
        {
            _plannedAction = action;
            // Burn plans each package with its own callbacks between these two; this stub raises
            // only the two.
            _application.OnPlanBegin(0);
            _application.OnPlanComplete(0);
        }

        /// <summary>
        /// Registers the bundle's uninstall entry (DisplayName, Publisher) for install, repair and
        /// update, and removes it for uninstall.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            // Burn runs the packages here with progress and per-package callbacks; this stub
            // raises only ApplyBegin and ApplyComplete around one registry change.
            _application.OnApplyBegin();
            string keyName = $@"{UninstallKeyName}\{BundleId}";
            if (_plannedAction == LaunchAction.Uninstall)
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
            }
            else
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    // Burn's registration writes more values, such as DisplayVersion; this stub
                    // writes only these two.
                    key.SetValue("DisplayName", Variables["ApplicationName"]);
                    key.SetValue("Publisher", Variables["ManufacturerName"]);
                }
            }
            _application.OnApplyComplete(0, ApplyRestart.None);
        }

        void IBootstrapperEngine.Log(LogLevel level, string message)
        {
            LogLines.Add($"{level}: {message}");
        }

        public void Quit(int exitCode)
        {
            // Burn shuts down after Quit; this stub only records the code.
            ExitCode = exitCode;
        }

        public void GetPackageCount(out int packageCount) => packageCount = 0;
        public int GetVariableNumeric(string name, out long value) => throw new NotSupportedException();
        public int GetVariableVersion(string name, out long value) => throw new NotSupportedException();
        public int EscapeString(string input, StringBuilder output, ref int capacity) => throw new NotSupportedException();
        public void EvaluateCondition(string condition, out bool value) => throw new NotSupportedException();
        public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) => throw new NotSupportedException();
        public void SendEmbeddedProgress(int progressPercentage, int overallPercentage, out int result) => throw new NotSupportedException();
        public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashSize) => throw new NotSupportedException();
        public void SetLocalSource(string packageOrContainerId, string payloadId, string path) => throw new NotSupportedException();
        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) => throw new NotSupportedException();
        public void SetVariableNumeric(string name, long value) => throw new NotSupportedException();
        public void SetVariableVersion(string name, long value) => throw new NotSupportedException();
        public void CloseSplashScreen() => throw new NotSupportedException();
        public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout) => throw new NotSupportedException();
    }
}
