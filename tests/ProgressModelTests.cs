/*
 * Runs each installer action end to end. Every test plans and applies through the
 * BootstrapperModel singleton, then calls ProgressModel's steps in a fixed order. It then checks
 * the files on disk, the saved catalog, the fixture server's request log, the registry and the
 * shortcuts. The constructor resets the shared fixture before every test. The "Installer"
 * collection keeps xUnit from running these tests in parallel with others that share that fixture
 * and these singletons. RunInstall holds the full install order, which the update, repair and
 * uninstall tests use as their starting state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Helpers;
using Common.Installer.Core.Models;
using Microsoft.Win32;
using Xunit;

namespace Common.Installer.Core.Tests
{
    /// <summary>
    /// Each action as the progress screen runs it: planned and applied through Burn, then
    /// ProgressModel's steps for the launch action.
    /// </summary>
    [Collection("Installer")]
    public class ProgressModelTests
    {
        private readonly InstallerFixture _fixture;
        private readonly ProgressModel _progress;

        public ProgressModelTests(InstallerFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new class instance for each test, so this Reset runs once before
            // every test.
            _fixture.Reset();
            _progress = ProgressModel.Instance;
        }

        private string ExePath => Path.Combine(_fixture.InstallPath, "TestApp.exe");
        private string ReadmePath => Path.Combine(_fixture.InstallPath, "data", "sub", "readme.txt");
        private string SavedCatalogPath => Path.Combine(InstallerFixture.TempPath, "structure.json");

        internal static RegistryKey OpenUninstallKey()
        {
            // The uninstall entry sits under the 32-bit registry view and is keyed by the bundle
            // id. OpenSubKey returns null when the key is absent, so a caller's GetValue would
            // then throw.
            return Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{InstallerFixture.BundleId}");
        }

        /// <summary>
        /// The order follows the progress screen: Install downloads, CopyFiles copies and extracts,
        /// and the registry, plugin and shortcut steps follow. RemoveTemp comes last because it
        /// deletes the temp folder that holds the saved catalog.
        /// </summary>
        internal static void RunInstall(ProgressModel progress)
        {
            BootstrapperModel.Instance.PlanInstall();
            BootstrapperModel.Instance.ApplyPlan();
            progress.Install();
            progress.CopyFiles();
            progress.WriteInfoToRegistry();
            progress.InstallPlugin();
            progress.CreateShortcuts();
            progress.RemoveTemp();
        }

        [Fact]
        public void Install_DownloadsCopiesExtractsAndRegistersTheProduct()
        {
            bool downloadedAll = false, copiedAll = false;
            // The callbacks only set flags, which shows that both completion events fired during
            // the two calls below.
            _progress.DownloadAllFilesComplete = catalog => downloadedAll = true;
            _progress.CopyAllFilesComplete = catalog => copiedAll = true;
            BootstrapperModel.Instance.PlanInstall();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Install();
            _progress.CopyFiles();

            Assert.True(downloadedAll);
            Assert.True(copiedAll);
            Assert.Equal("v1", File.ReadAllText(ExePath));
            Assert.Equal("v1", File.ReadAllText(ReadmePath));
            Assert.Equal(100, _progress.GetDownloadedPercentage());
            Assert.Equal(100, _progress.GetCopiedPercentage());
            Assert.Equal(100, _progress.GetCommonPercentage());
            // The saved catalog records the state of each entry. The Single calls also require
            // exactly one archive entry and exactly one plain entry.
            var saved = SerializeHelper.DeserializeJson<CatalogDataModel>(File.ReadAllText(SavedCatalogPath));
            Assert.True(saved.List.All(x => x.IsDownloaded));
            Assert.True(saved.List.Single(x => x.IsArchive).IsExtracted);
            Assert.True(saved.List.Single(x => !x.IsArchive).IsCopied);

            _progress.WriteInfoToRegistry();
            _progress.CreateShortcuts();
            _progress.RemoveTemp();

            Assert.False(Directory.Exists(InstallerFixture.TempPath));
            using (RegistryKey key = OpenUninstallKey())
            {
                Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                // EstimatedSize is in kilobytes, taken from the integer-divided byte total. For
                // example, entries of 2048 and 1000 bytes give 3048 / 1024 = 2.
                Assert.Equal((int)(saved.List.Sum(x => x.Size) / 1024), key.GetValue("EstimatedSize"));
            }
            Assert.Equal(ExePath, RegistryHelper.GetApplicationPath(InstallerFixture.ManufacturerName, InstallerFixture.ApplicationName));
            using (RegistryKey extensionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\.tstx"))
            using (RegistryKey commandKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\TestVendor.TestApp\shell\open\command"))
            {
                Assert.Equal("TestVendor.TestApp", extensionKey.GetValue(string.Empty));
                // Both the exe path and %1 are quoted, so paths with spaces arrive as single
                // arguments.
                Assert.Equal($"\"{ExePath}\" \"%1\"", commandKey.GetValue(string.Empty));
            }
            foreach (string shortcut in InstallerFixture.ShortcutPaths)
            {
                // Each shortcut is an internet-shortcut file whose URL line is the file URI of the
                // installed exe.
                Assert.Contains("URL=" + new Uri(ExePath).AbsoluteUri, File.ReadAllText(shortcut));
            }
        }

        [Fact]
        public void Install_InterruptedAfterTheDownload_ResumesFromTheSavedCatalog()
        {
            BootstrapperModel.Instance.PlanInstall();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Install();
            // The request count after the first run is the baseline. The second Install must add
            // no requests, because the saved catalog already marks every entry as downloaded.
            int requests = _fixture.Server.Requests.Count;

            _progress.Install();
            _progress.CopyFiles();

            Assert.Equal(requests, _fixture.Server.Requests.Count);
            Assert.Equal("v1", File.ReadAllText(ExePath));
        }

        [Fact]
        public void Install_WithAServedFileUnlikeTheCatalogsSize_CopiesWhatTheServerHolds()
        {
            // The served bytes differ in length from the size the catalog lists for this file.
            _fixture.Server.Files["/files/TestApp.exe"] = Encoding.UTF8.GetBytes("v1, rebuilt");
            BootstrapperModel.Instance.PlanInstall();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Install();

            // CopyFiles runs on a task with a 20-second limit, so a hang fails the test instead of
            // blocking the run.
            Assert.True(Task.Run(() => _progress.CopyFiles()).Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("v1, rebuilt", File.ReadAllText(ExePath));
        }

        [Fact]
        public void Update_RemovesTheOldFilesAndInstallsTheNewVersion()
        {
            RunInstall(_progress);
            File.WriteAllText(Path.Combine(_fixture.InstallPath, "old.txt"), "old");
            _fixture.PublishVersion("2.0.0", "v2");
            _fixture.Start();
            Assert.True(BootstrapperModel.Instance.IsPreviousVersionInstalled);
            _fixture.Engine.Variables["BurnVariable"] = Path.Combine(InstallerFixture.Root, "Elsewhere");

            BootstrapperModel.Instance.PlanUpdate();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Update();

            // TrimEnd drops a trailing slash that FullDestinationPath may carry.
            Assert.Equal(_fixture.InstallPath, BootstrapperModel.Instance.FullDestinationPath.TrimEnd('/'));
            Assert.Equal("v2", File.ReadAllText(ExePath));
            Assert.Equal("v2", File.ReadAllText(ReadmePath));
            Assert.False(File.Exists(Path.Combine(_fixture.InstallPath, "old.txt")));
            using (RegistryKey key = OpenUninstallKey())
            {
                Assert.Equal("2.0.0", key.GetValue("DisplayVersion"));
            }
        }

        [Fact]
        public void Repair_RestoresADeletedFile()
        {
            RunInstall(_progress);
            File.Delete(ExePath);
            // One file is deleted and the other is altered, so repair must restore both a missing
            // file and a changed one.
            File.WriteAllText(ReadmePath, "changed");

            BootstrapperModel.Instance.PlanRepair();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Repair();

            Assert.Equal("v1", File.ReadAllText(ExePath));
            Assert.Equal("v1", File.ReadAllText(ReadmePath));
        }

        [Fact]
        public void Uninstall_RemovesFilesRegistryAndShortcuts()
        {
            RunInstall(_progress);

            // The method name is used as spelled.
            BootstrapperModel.Instance.PlanUnistall();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Uninstall();

            Assert.False(Directory.Exists(_fixture.InstallPath));
            Assert.False(Directory.Exists(InstallerFixture.TempPath));
            Assert.Null(RegistryHelper.GetApplicationPath(InstallerFixture.ManufacturerName, InstallerFixture.ApplicationName));
            using (RegistryKey extensionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\.tstx"))
            {
                // The null-conditional covers the case where uninstall removed the whole key, not
                // just its default value.
                Assert.Null(extensionKey?.GetValue(string.Empty));
            }
            Assert.DoesNotContain(InstallerFixture.ShortcutPaths, File.Exists);
            // Start reads the installed state again, so IsInstalled reflects the uninstall.
            _fixture.Start();
            Assert.False(BootstrapperModel.Instance.IsInstalled);

            // An install folder named after the application: only the application's folder in it goes.
            string chosenFolder = Path.Combine(InstallerFixture.Root, InstallerFixture.ApplicationName);
            string usersFile = Path.Combine(chosenFolder, "notes.txt");
            // A file the user placed in the chosen folder must survive the uninstall.
            Directory.CreateDirectory(chosenFolder);
            File.WriteAllText(usersFile, "mine");
            _fixture.Engine.Variables["BurnVariable"] = chosenFolder;
            RunInstall(_progress);
            BootstrapperModel.Instance.PlanUnistall();
            BootstrapperModel.Instance.ApplyPlan();
            _progress.Uninstall();

            Assert.True(File.Exists(usersFile));
            // Only the application's own subfolder inside the chosen folder is removed.
            Assert.False(Directory.Exists(Path.Combine(chosenFolder, InstallerFixture.ApplicationName)));
        }

        [Fact]
        public void Install_FailsOnAnUnwritableDownloadAMissingRemoteFileADamagedSavedCatalogOrNoCatalog()
        {
            string blockedDownload = Path.Combine(InstallerFixture.TempPath, "TestApp.exe");
            // A directory at the download's file path makes writing the download fail.
            // Assert.Throws needs exactly Exception, not a subtype.
            Directory.CreateDirectory(blockedDownload);
            Assert.Throws<Exception>(() => _progress.Install());
            // Removing the blocker lets the next case get as far as the server.
            Directory.Delete(blockedDownload);

            _fixture.Server.Files.Remove("/files/data.zip");
            // The server no longer has the archive, so the download reports a missing remote
            // resource.
            Assert.Throws<RemoteResourceNotFoundException>(() => _progress.Install());

            // The truncated JSON cannot be parsed, and Install reports this as a mapping failure.
            File.WriteAllText(SavedCatalogPath, "{ \"List\": [");
            Assert.Throws<MappingCatalogException>(() => _progress.Install());

            // Passing true lets Activator use a non-public constructor. This gives an instance
            // apart from Instance that never ran Install, so CopyFiles finds no catalog.
            var notStarted = (ProgressModel)Activator.CreateInstance(typeof(ProgressModel), true);
            Assert.Throws<CatalogNotFoundException>(() => notStarted.CopyFiles());
        }
    }
}
