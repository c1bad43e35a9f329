/*
 * Tests BootstrapperModel, AnalyticsHelper, WebHelper, Logger, the translator and NdaModel against
 * the shared InstallerFixture. xUnit builds a new instance for each test, so the constructor's
 * Reset gives every test nothing installed, version 1.0.0 published and a fresh Init. Posts
 * received by the local server are counted by substring under the server's lock.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Localizer.Helpers;
using Common.Installer.Core.Models;
using Xunit;

namespace Common.Installer.Core.Tests
{
    [Collection("Installer")]
    public class HelperTests
    {
        private readonly InstallerFixture _fixture;

        public HelperTests(InstallerFixture fixture)
        {
            _fixture = fixture;
            _fixture.Reset();
        }

        private int CountPosts(string text)
        {
            // Serve adds to Posts under this same lock on its own thread, so counting without the
            // lock could race with an arriving request.
            lock (_fixture.Server)
            {
                return _fixture.Server.Posts.Count(x => x.Contains(text));
            }
        }

        [Fact]
        public async Task SendEvent_PostsTheEventWithClientIdAndTellsWhetherTheServerAcceptedIt()
        {
            // Waits up to 50 × 100 ms, five seconds, for the startup event that the constructor's
            // Reset causes to be posted.
            for (int i = 0; i < 50 && CountPosts("event=InstallerStarted") == 0; i++)
            {
                await Task.Delay(100);
            }
            int startupEvents = CountPosts("event=InstallerStarted");
            _fixture.Start();
            BootstrapperModel.Instance.TrySendStartupAnalyticsEvent();
            await Task.Delay(200);
            Assert.NotEqual(0, startupEvents);
            // Another Init and an explicit TrySendStartupAnalyticsEvent must leave the count
            // unchanged: a startup event already sent is not sent again.
            Assert.Equal(startupEvents, CountPosts("event=InstallerStarted"));

            Assert.True(await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.EmailEntered, "user@example.com"));
            // The body is form-encoded, with '@' becoming %40, and carries client-1 and TestApp
            // from the fixture.
            Assert.Equal(1, CountPosts("event=EmailEntered&value=user%40example.com&clientId=client-1&application=TestApp"));
            Assert.True(await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstalledAppLaunched, ""));

            // A non-success status makes SendEvent return false. The finally block restores OK
            // because later tests share the server.
            _fixture.Server.PostStatus = HttpStatusCode.InternalServerError;
            try
            {
                Assert.False(await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstalledAppLaunched, ""));
            }
            finally
            {
                _fixture.Server.PostStatus = HttpStatusCode.OK;
            }
            // Points analytics at a loopback port with no server, so the connection fails and
            // SendEvent returns false. The next Reset creates a new engine, so this variable does
            // not carry over.
            _fixture.Engine.Variables["AnalyticsUrl"] = "http://127.0.0.1:9/analytics";
            Assert.False(await AnalyticsHelper.Instance.SendEvent(AnalyticsEventsEnum.InstalledAppLaunched, ""));
        }

        [Fact]
        public void WriteInfoToRegistry_WithoutBurnsEntry_WritesNothing()
        {
            // After Reset there is no uninstall entry for the bundle, because BurnEngineStub
            // writes one only in Apply, so nothing is written.
            BootstrapperModel.Instance.WriteInfoToRegistry(1024);

            Assert.Null(RegistryHelper.GetApplicationPath(InstallerFixture.ManufacturerName, InstallerFixture.ApplicationName));
            Assert.Null(ProgressModelTests.OpenUninstallKey());
        }

        [Fact]
        public void PluginProduct_IsInstalledIntoItsHostsAndRemovedAgain()
        {
            string hostExe = Path.Combine(InstallerFixture.Root, "HostApp", "HostApp.exe");
            string pluginExe = Path.Combine(InstallerFixture.Root, "HostApp", "Plugins", InstallerFixture.ApplicationName, "TestApp.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(hostExe));
            File.WriteAllText(hostExe, "host");
            // Registers a host application under the same vendor so that the plugin install finds
            // it and installs into its Plugins folder.
            RegistryHelper.SetApplicationPath(InstallerFixture.ManufacturerName, "HostApp", hostExe);
            try
            {
                _fixture.Start(installPlugin: true);
                ProgressModelTests.RunInstall(ProgressModel.Instance);
                Assert.Equal("v1", File.ReadAllText(pluginExe));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(pluginExe), "data", "sub", "readme.txt")));

                // Apply in BurnEngineStub removes the uninstall entry. Uninstall must then delete
                // the plugin folder and leave the host's exe in place.
                BootstrapperModel.Instance.PlanUnistall();
                BootstrapperModel.Instance.ApplyPlan();
                ProgressModel.Instance.Uninstall();
                Assert.False(Directory.Exists(Path.GetDirectoryName(pluginExe)));
                Assert.True(File.Exists(hostExe));
            }
            finally
            {
                _fixture.Start();
            }
        }

        [Fact]
        public void DownloadXmlModel_WithoutANetwork_ThrowsInternetNotAvailable()
        {
            Assert.Throws<InternerNotAvailableException>(() => WebHelper.DownloadXmlModel<GeoVersionInfoModel>("http://127.0.0.1:9/version.xml"));
        }

        [Fact]
        public void IsEmailValid_RefusesEmptyAndMalformedAddresses()
        {
            Assert.False(WebHelper.IsEmailValid(null));
            Assert.False(WebHelper.IsEmailValid(""));
            Assert.False(WebHelper.IsEmailValid("user@localhost"));
            Assert.True(WebHelper.IsEmailValid("user@example.com"));
        }

        [Fact]
        public void LoggerTranslatorAndNda_WriteToBurnsLogTranslateAndSave()
        {
            Logger.Error("disk full");
            // BurnEngineStub records "level: message", so Logger is expected to log at Error with
            // the application name before the text.
            Assert.Contains("Error: TestApp: disk full", _fixture.Engine.LogLines);

            Assert.Equal("Installation Complete", "Installation Complete".Translate());
            Assert.Equal("TestApp has been uninstalled", "<AppName> has been uninstalled".Translate().ReplaceAppName());

            NdaModel.Instance.SaveModelToFile(new NdaDataModel { Name = "Ann", Email = "ann@example.com" });
            // The NDA data is expected as JSON in nda.json under the application's AppData folder.
            var saved = SerializeHelper.DeserializeJson<NdaDataModel>(File.ReadAllText(Path.Combine(InstallerFixture.AppData, InstallerFixture.ApplicationName, "nda.json")));
            Assert.Equal("ann@example.com", saved.Email);
        }
    }
}
