/*
 * Shared environment for the tests in the Installer collection. Parallel runs are turned off
 * because every test uses the same registry keys, folders and singletons. LocalServer serves
 * version.xml, structure.json and the files, and it records posts. ResourceAssembly supplies the
 * client id and version-info address as manifest resources. Reset clears keys, shortcuts and
 * folders, publishes a version and calls Start, which attaches a new BurnEngineStub to the one
 * TestBootstrapperApplication, fills its variables and runs BootstrapperModel.Init.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Installer.Core.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 serving Files by path, answering every POST with PostStatus.
    /// </summary>
    public class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public List<string> Requests { get; } = new List<string>();
        public List<string> Posts { get; } = new List<string>();
        public HttpStatusCode PostStatus { get; set; } = HttpStatusCode.OK;
        public string Url { get; }

        public LocalServer()
        {
            // Binding port 0 lets the system pick a free port, and the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. Once Dispose closes the listener
                    // it throws, and the loop ends.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                // This is the lock tests take on Server, so Posts, Requests and PostStatus are
                // read consistently.
                lock (this)
                {
                    Requests.Add(path);
                    if (context.Request.HttpMethod == "POST")
                    {
                        // The body is kept as text so that tests can search it.
                        Posts.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                        context.Response.StatusCode = (int)PostStatus;
                    }
                    else if (Files.TryGetValue(path, out byte[] body))
                    {
                        // Paths must match exactly, for example "/version.xml", and anything not
                        // in Files gets 404.
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                }
                // Closing sends the response, including any status set above.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Holds the product's resources as a real BA assembly does, with a client id and the local
    /// server's version-info address.
    /// </summary>
    public class ResourceAssembly : Assembly
    {
        private readonly Dictionary<string, string> _resources;

        public ResourceAssembly(Dictionary<string, string> resources)
        {
            _resources = resources;
        }

        public override string[] GetManifestResourceNames() => new List<string>(_resources.Keys).ToArray();

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary instead of returning
        /// null.
        /// </summary>
        public override Stream GetManifestResourceStream(string name) => new MemoryStream(Encoding.UTF8.GetBytes(_resources[name]));

        public override AssemblyName GetName() => new AssemblyName("TestProduct");
    }

    public class TestBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// Empty, so no UI loop runs and the tests drive the models directly.
        /// </summary>
        protected override void Run()
        {
        }
    }

    /// <summary>
    /// One installer for every test: product TestApp of TestVendor, installed below Root, its
    /// version.xml and structure.json (TestApp.exe, and data.zip with sub/readme.txt extracted into
    /// "data") on the local server.
    /// </summary>
    public class InstallerFixture : IDisposable
    {
        public const string ApplicationName = "TestApp";
        public const string ManufacturerName = "TestVendor";
        public const string BundleId = "{5A1C0D7E-1F2B-4C3D-9E8F-0A1B2C3D4E5F}";
        public const string ClientId = "client-1";

        /// <summary>
        /// Root and TempPath lie under the user's temp folder, and Clean deletes both.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "installer-core-tests");
        public static readonly string TempPath = Path.Combine(Path.GetTempPath(), ManufacturerName, ApplicationName);
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// Clean deletes these desktop and Start menu .url files.
        /// </summary>
        public static readonly string[] ShortcutPaths =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ApplicationName + ".url"),
            Path.Combine(AppData, "Microsoft", "Windows", "Start Menu", "Programs", ApplicationName + ".url"),
        };

        /// <summary>
        /// Created once per fixture, so its port and Url stay the same across every Start.
        /// </summary>
        public LocalServer Server { get; } = new LocalServer();
        public TestBootstrapperApplication Application { get; } = new TestBootstrapperApplication();
        public BurnEngineStub Engine { get; private set; }
        public string InstallPath => Path.Combine(Root, ManufacturerName, ApplicationName);

        public InstallerFixture()
        {
            Reset();
        }

        /// <summary>
        /// Nothing installed, version 1.0.0 on the server, Init done.
        /// </summary>
        public void Reset()
        {
            // Cleaning first means Init detects nothing installed.
            Clean();
            PublishVersion("1.0.0", "v1");
            Start();
        }

        /// <summary>
        /// Puts a version on the server whose exe holds content, so versions tell their files apart.
        /// </summary>
        public void PublishVersion(string version, string content)
        {
            // version.xml points at structure.json on this same server.
            Server.Files["/version.xml"] = Encoding.UTF8.GetBytes($"<VersionInfo><Version>{version}</Version><StructureUrl>{Server.Url}structure.json</StructureUrl></VersionInfo>");
            var zip = new MemoryStream();
            // The archive is opened with leaveOpen, and the bytes are taken only after it is
            // disposed, when ZipArchive has written its central directory.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("sub/readme.txt").Open()))
            {
                writer.Write(content);
            }
            Server.Files["/files/TestApp.exe"] = Encoding.UTF8.GetBytes(content);
            Server.Files["/files/data.zip"] = zip.ToArray();
            var catalog = new CatalogDataModel { BaseUrl = Server.Url + "files" };
            // Size is the string length, which equals the byte count for ASCII content: "v1" gives
            // 2.
            catalog.List.Add(new CatalogFileItemDataModel { Name = "TestApp.exe", Size = content.Length });
            // zip.Length is read after disposal, so it is the finished archive's size.
            catalog.List.Add(new CatalogFileItemDataModel { Name = "data.zip", Size = zip.Length, IsArchive = true, Folder = "data" });
            Server.Files["/structure.json"] = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(catalog));
        }

        /// <summary>
        /// Burn's part and the product BA's: a new engine stand-in attached to the BA, then Init with
        /// the product's info. Init runs through detection and stops where WPF would open the windows
        /// (PresentationFramework does not load here).
        /// </summary>
        public void Start(bool isChineseVersion = false, bool installPlugin = false)
        {
            // Each Start attaches a new BurnEngineStub to the same application object, so
            // variables and log lines start empty.
            Engine = new BurnEngineStub(Application, LaunchAction.Install, Display.Full, BundleId);
            Engine.Variables["ApplicationName"] = ApplicationName;
            Engine.Variables["ManufacturerName"] = ManufacturerName;
            // Init builds the install path from this folder and the application name, which gives
            // InstallPath.
            Engine.Variables["BurnVariable"] = Path.Combine(Root, ManufacturerName);
            Engine.Variables["AnalyticsUrl"] = Server.Url + "analytics";
            Engine.Variables["WixBundleVersion"] = "1.0.0.0";
            var resources = new ResourceAssembly(new Dictionary<string, string>
            {
                { "TestProduct.clientid.txt", ClientId },
                { "TestProduct.versioninfo.txt", Server.Url + "version.xml" },
            });
            var info = new AppSpecificInfoDataModel
            {
                BootstrapperApplication = Application,
                IsChineseVersion = isChineseVersion,
                ClientIdResourceAssembly = resources,
                ClientIdResourceName = "TestProduct.clientid.txt",
                VersionInfoUrlResourceAssembly = resources,
                VersionInfoUrlResourceName = "TestProduct.versioninfo.txt",
                BundleId = BundleId,
                Extensions = new[] { ".tstx" },
                InstallPlugin = installPlugin,
            };
            // Only TypeLoadException is ignored; any other exception from Init fails the test that
            // called Start.
            try
            {
                BootstrapperModel.Instance.Init(info);
            }
            catch (TypeLoadException)
            {
            }
        }

        public static void Clean()
        {
            // false lets each delete pass when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\{ManufacturerName}", false);
            Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{BundleId}", false);
            Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\Classes\.tstx", false);
            foreach (string shortcut in ShortcutPaths)
            {
                File.Delete(shortcut);
            }
            // Also removes the AppData folders holding id.dat and nda.json, including the " cn"
            // one.
            foreach (string folder in new[] { Root, TempPath, Path.Combine(AppData, ApplicationName), Path.Combine(AppData, ApplicationName + " cn") })
            {
                // Directory.Delete throws for a missing folder, hence the check.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            Clean();
        }
    }

    /// <summary>
    /// xUnit makes one InstallerFixture for all classes marked [Collection("Installer")] and
    /// disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("Installer")]
    public class InstallerCollection : ICollectionFixture<InstallerFixture>
    {
    }
}
