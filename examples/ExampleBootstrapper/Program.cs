/*
 * Sets up a BurnEngineStub with the bundle's variables, runs the example bootstrapper application
 * on it, and prints what BootstrapperModel ended up with. The variables are set before Start
 * because Run passes straight into BootstrapperModel.Init.
 */
using System;
using System.IO;
using Common.Installer.Core.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Stubs;

namespace ExampleBootstrapper
{
    /// <summary>
    /// Does Burn's part with the engine stand-in: the bundle's variables, the command (Install with
    /// the full UI), then the BA's Run. The first argument, if any, is the analytics address.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var application = new ExampleBootstrapperApplication();
            // The engine is made with the application, the launch action, the display mode and the
            // same BundleId that Run hands to the model.
            var engine = new BurnEngineStub(application, LaunchAction.Install, Display.Full, ExampleBootstrapperApplication.BundleId);
            engine.Variables["ApplicationName"] = "Example Editor";
            engine.Variables["ManufacturerName"] = "ExampleVendor";
            engine.Variables["BurnVariable"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ExampleVendor");
            engine.Variables["WixBundleVersion"] = "1.0.0.0";
            if (args.Length > 0)
            {
                // Without an argument, no AnalyticsUrl is set for AnalyticsHelper to post events
                // to.
                engine.Variables["AnalyticsUrl"] = args[0];
            }
            try
            {
                application.Start();
            }
            catch (TypeLoadException)
            {
                // A TypeLoadException from Start is caught here, so the summary below is still
                // printed from whatever Init filled in.
                Console.WriteLine("Detection done; WPF would open the installer's windows here, and it does not run on this machine.");
            }
            var model = BootstrapperModel.Instance;
            Console.WriteLine($"{model.BootstrapperDataModel.ApplicationName} by {model.BootstrapperDataModel.ManufacturerName}, client {model.BootstrapperDataModel.ClientId}");
            // ExitCode is nullable, so this prints "none" when it holds no value.
            Console.WriteLine($"Install folder: {model.FullDestinationPath}; installed: {model.IsInstalled}; engine exit code: {engine.ExitCode?.ToString() ?? "none"}");
            engine.LogLines.ForEach(Console.WriteLine);
        }
    }
}
