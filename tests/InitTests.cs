/*
 * Tests BootstrapperModel.Init: the names and paths taken from Burn variables, the client id taken
 * from the resource or the id file, and how a registered DisplayVersion compares with the server's
 * 1.0.0. The constructor does not Reset, so each test calls Start itself and undoes its own
 * registry and file changes.
 */
using System;
using System.IO;
using Common.Installer.Core.Models;
using Microsoft.Win32;
using Xunit;

namespace Common.Installer.Core.Tests
{
    [Collection("Installer")]
    public class InitTests
    {
        private readonly InstallerFixture _fixture;

        public InitTests(InstallerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Init_TakesNamesFromBurnAndClientIdFromResourceThenFromIdFile()
        {
            string idFile = Path.Combine(InstallerFixture.AppData, InstallerFixture.ApplicationName, "id.dat");
            string chineseIdFile = Path.Combine(InstallerFixture.AppData, InstallerFixture.ApplicationName + " cn", "id.dat");
            // With no id file there, the Chinese Init must take the resource's id and write it
            // into the " cn" folder.
            File.Delete(chineseIdFile);
            // For the normal version, an existing id file wins over the resource's client-1.
            File.WriteAllText(idFile, "client-from-file");
            try
            {
                _fixture.Start();
                var dataModel = BootstrapperModel.Instance.BootstrapperDataModel;
                Assert.Equal(InstallerFixture.ApplicationName, dataModel.ApplicationName);
                Assert.Equal(InstallerFixture.ManufacturerName, dataModel.ManufacturerName);
                Assert.Equal(_fixture.Server.Url + "version.xml", dataModel.VersionInfoUrl);
                // BurnVariable is Root\TestVendor, so the install path is that folder with TestApp
                // appended.
                Assert.Equal(_fixture.InstallPath, BootstrapperModel.Instance.FullDestinationPath);
                Assert.Equal("client-from-file", dataModel.ClientId);

                _fixture.Start(isChineseVersion: true);
                Assert.Equal(InstallerFixture.ClientId, BootstrapperModel.Instance.BootstrapperDataModel.ClientId);
                Assert.Equal(InstallerFixture.ClientId, File.ReadAllText(chineseIdFile));
            }
            finally
            {
                // Puts client-1 back into the id file, because later tests expect it in their
                // posts.
                File.WriteAllText(idFile, InstallerFixture.ClientId);
                _fixture.Start();
            }
        }

        /// <summary>
        /// Compared with server version 1.0.0: no entry means not installed, a lower version counts
        /// as previous, an equal one as neither, and a higher one as newer.
        /// </summary>
        [Theory]
        [InlineData(null, false, false, false)]
        [InlineData("0.9.0", true, false, true)]
        [InlineData("1.0.0", true, false, false)]
        [InlineData("1.1.0", true, true, false)]
        public void Init_ComparesTheRegisteredVersionWithTheServers(string displayVersion, bool installed, bool newer, bool previous)
        {
            string keyName = $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{InstallerFixture.BundleId}";
            try
            {
                if (displayVersion != null)
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                    {
                        key.SetValue("DisplayName", InstallerFixture.ApplicationName);
                        key.SetValue("Publisher", InstallerFixture.ManufacturerName);
                        key.SetValue("DisplayVersion", displayVersion);
                    }
                }
                _fixture.Start();
                Assert.Equal(installed, BootstrapperModel.Instance.IsInstalled);
                if (!installed)
                {
                    // Flags are only set for a registered version; another Init's stay.
                    return;
                }
                Assert.Equal(newer, BootstrapperModel.Instance.IsNewerVersionInstalled);
                Assert.Equal(previous, BootstrapperModel.Instance.IsPreviousVersionInstalled);
            }
            finally
            {
                // Removes the entry even when an assertion fails; false lets a missing key pass.
                Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
            }
        }
    }
}
