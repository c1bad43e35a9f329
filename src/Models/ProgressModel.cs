/*
 * Drives the install, update, repair and uninstall flows from a JSON catalog of files, shared
 * through the Instance singleton. Each flow first loads the catalog from a file in the temp
 * folder. If no such file exists, it downloads a version-info XML and then the catalog that XML
 * points to. The catalog is saved back to that temp file after every per-file state change, so a
 * later run can resume where the last one stopped. Files are downloaded to temp paths, then copied
 * or, for archives, extracted to their destination, and the public Action fields report each step.
 * Registry, shortcut and plugin work is passed to BootstrapperModel.Instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Helpers;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Common.Installer.Core.Models
{
    public class ProgressModel
    {
        /// <summary>
        /// The catalog the current flow works on; it stays null until a flow loads it, and the
        /// percentage getters read it without a null check, so they need a flow to have run first.
        /// </summary>
        private CatalogDataModel _catalog;
        /// <summary>
        /// Filled by GetRemoteCatalog and GetServerVersion; its StructureUrl is where the remote
        /// catalog is downloaded from.
        /// </summary>
        private GeoVersionInfoModel _versionInfoModel;
        private static ProgressModel _instance;
        /// <summary>
        /// Set once in Init to
        /// &lt;temp&gt;\&lt;manufacturer&gt;\&lt;application&gt;\structure.json, inside the folder
        /// RemoveTemp deletes, so removing temp files also discards the saved progress.
        /// </summary>
        private string _localPathToCatalog;
        private string _catalogFileName => "structure.json";

        /// <summary>
        /// Init assigns DownloadFileComplete and ExtractFileComplete to private handlers that mark
        /// the item and save the catalog; a listener that assigns with = instead of += replaces
        /// that bookkeeping.
        /// </summary>
        public Action<CatalogFileItemDataModel> DownloadFileStart;
        public Action<CatalogFileItemDataModel> DownloadFileComplete;
        public Action<CatalogDataModel> DownloadAllFilesComplete;

        public Action<string> CopyFileStart;
        public Action<CatalogFileItemDataModel> CopyFileComplete;
        public Action<CatalogDataModel> CopyAllFilesComplete;

        public Action<string> ExtractFileStart;
        public Action<CatalogFileItemDataModel> ExtractFileComplete;
        public Action<CatalogDataModel> ExtractAllFilesComplete;

        public Action<CatalogDataModel> RemoveProgramFilesStart;
        public Action<CatalogDataModel> RemoveTempFilesStart;

        /// <summary>
        /// Created on first access, when Init fixes the catalog path from BootstrapperModel's
        /// manufacturer and application names, so those must already be set by then.
        /// </summary>
        public static ProgressModel Instance => _instance ?? (_instance = new ProgressModel());

        private ProgressModel()
        {
            Init();
        }

        public void Install()
        {
            // A leftover local catalog wins over the remote one, so an interrupted download
            // resumes and items already marked downloaded are skipped; this flow only downloads
            // and leaves copying to the caller.
            _catalog = GetLocalCatalog() ?? GetRemoteCatalog();
            _catalog.LaunchAction = LaunchAction.Install;
            FreeSpaceValidate();
            SaveCatalog();
            GetRemoteFiles();
        }

        public void Update()
        {
            _catalog = GetLocalCatalog() ?? GetRemoteCatalog();
            // A saved catalog marked UpdateReplace means an earlier update stopped during
            // downloading, so its progress is kept; anything else wipes temp and program files and
            // starts from a fresh remote catalog.
            if (_catalog.LaunchAction != LaunchAction.UpdateReplace)
            {
                RemoveTemp();
                RemoveProgrammFiles();
                _catalog = GetRemoteCatalog();
                _catalog.LaunchAction = LaunchAction.UpdateReplace;
            }
            FreeSpaceValidate();
            SaveCatalog();
            GetRemoteFiles();
            // Switching to Install before copying means an update interrupted from here on no
            // longer matches UpdateReplace, so the next Update wipes everything and downloads
            // again.
            _catalog.LaunchAction = LaunchAction.Install;
            SaveCatalog();
            CopyFiles();
            WriteInfoToRegistry();
            InstallPlugin();
            CreateShortcuts();
            RemoveTemp();
        }

        public void InstallPlugin()
        {
            if (BootstrapperModel.Instance.BootstrapperDataModel.InstallPlugin)
            {
                BootstrapperModel.Instance.InstallPlugins();
            }
        }

        private void UninstallPlugin()
        {
            if (BootstrapperModel.Instance.BootstrapperDataModel.InstallPlugin)
            {
                BootstrapperModel.Instance.UninstallPlugins();
            }
        }

        public void Repair()
        {
            // With a saved catalog nothing is downloaded up front; CopyFiles fetches again only
            // the items whose temp copy is missing or has the wrong size.
            _catalog = GetLocalCatalog();
            if (_catalog == null)
            {
                _catalog = GetRemoteCatalog();
                FreeSpaceValidate();
                _catalog.LaunchAction = LaunchAction.Repair;
                SaveCatalog();
                GetRemoteFiles();
            }
            _catalog.LaunchAction = LaunchAction.Repair;
            CopyFiles();
            WriteInfoToRegistry();
            InstallPlugin();
            CreateShortcuts();
            RemoveTemp();
        }

        public void Uninstall()
        {
            // Deletes temp data first, then the installed files, then the registry entries,
            // shortcuts and plugins; each helper handles its own failures.
            RemoveTemp();
            RemoveProgrammFiles();
            RemoveFromRegistry();
            RemoveShortcuts();
            UninstallPlugin();
        }

        public void CopyFiles()
        {
            if (_catalog == null)
            {
                throw new CatalogNotFoundException("Catalog not found");
            }
            foreach (var fileItem in _catalog.List)
            {
                // An item is downloaded again when it is not marked downloaded, its temp file is
                // missing, or the file length differs from the catalog Size. The size test is
                // skipped for an item named like structure.json, because that file is rewritten on
                // every save.
                if (!fileItem.IsDownloaded || !File.Exists(fileItem.FullTempPathFileName) || (new FileInfo(fileItem.FullTempPathFileName).Length != fileItem.Size && Path.GetFileName(fileItem.FullTempPathFileName) != Path.GetFileName(_localPathToCatalog)))
                {
                    DownloadFile(fileItem);
                }
                try
                {
                    // The destination folder is created before both the extract branch and the
                    // copy branch, since neither creates it itself.
                    Directory.CreateDirectory(fileItem.FullDestinationPath);
                }
                catch (Exception ex)
                {
                    throw new CreateDirectoryException($"Cannot create directory {fileItem.FullDestinationPath}", ex);
                }
                if (fileItem.IsArchive)
                {
                    ExtractFile(fileItem);
                }
                else
                {
                    try
                    {
                        CopyFileStart?.Invoke(Path.GetFileName(fileItem.Name));
                        // The existing file is overwritten, and IsCopied is saved at once, so a
                        // crash after this point keeps the record that the item was copied.
                        File.Copy(fileItem.FullTempPathFileName, fileItem.DestinationFileName, true);
                        fileItem.IsCopied = true;
                        SaveCatalog();
                        CopyFileCompleted(fileItem);
                    }
                    catch (Exception ex)
                    {
                        throw new CopyFileException($"Cannot copy file {fileItem.Name}", ex);
                    }
                }
            }
            // With zero archives both counts are 0, so ExtractAllFilesComplete is raised after
            // every run; with 3 archives it is raised only if all 3 are marked extracted.
            if (_catalog.List.Count(x => x.IsExtracted) == _catalog.List.Count(x => x.IsArchive))
            {
                ExtractAllFilesComplete?.Invoke(_catalog);
            }
            // Each item counts once, whether it was copied or extracted; the event fires only when
            // every item in the list has one of those flags.
            if (_catalog.List.Count(x => x.IsCopied || x.IsExtracted) == _catalog.List.Count)
            {
                CopyAllFilesComplete?.Invoke(_catalog);
            }
        }

        /// <summary>
        /// Write information about instalation programm to registry
        /// </summary>
        public void WriteInfoToRegistry()
        {
            BootstrapperModel.Instance.WriteInfoToRegistry(_catalog.SizeByteCopied);
        }

        /// <summary>
        /// Remove information about instalation programm from registry
        /// </summary>
        public void RemoveFromRegistry()
        {
            BootstrapperModel.Instance.RemoveFromRegistry();
        }

        /// <summary>
        /// Remove desktop and start menu shortcuts
        /// </summary>
        public void RemoveShortcuts()
        {
            BootstrapperModel.Instance.RemoveShortcuts();
        }

        public void SaveCatalog()
        {
            string catalogString;
            try
            {
                // The whole catalog, flags and byte counters included, is written over the
                // previous file on every call.
                catalogString = SerializeHelper.SerializeObject(_catalog);
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot serialize remote catalog", ex);
            }
            try
            {
                // The folder is created again on each save because RemoveTemp may have deleted it
                // since the last save.
                Directory.CreateDirectory(Path.GetDirectoryName(_localPathToCatalog) ?? string.Empty);
            }
            catch (Exception ex)
            {
                throw new CreateDirectoryException($"Cannot create temp directory {_localPathToCatalog}", ex);
            }
            try
            {
                using (StreamWriter sw = File.CreateText(_localPathToCatalog))
                {
                    sw.Write(catalogString);
                }
            }
            catch (Exception ex)
            {
                throw new SaveCatalogException($"Error save catalog", ex);
            }
        }

        public int GetCommonPercentage()
        {
            // Downloading counts twice as much as copying: downloaded 60 and copied 30 give (120 +
            // 30) / 3 = 50, and integer division truncates, so 61 and 30 also give 50.
            return (GetDownloadedPercentage() * 2 + GetCopiedPercentage()) / 3;
        }

        public int GetDownloadedPercentage()
        {
            return _catalog.DownloadedPercentage;
        }

        public int GetCopiedPercentage()
        {
            return _catalog.CopiedPercentage;
        }

        public Version GetServerVersion()
        {
            try
            {
                _versionInfoModel = WebHelper.DownloadXmlModel<GeoVersionInfoModel>(BootstrapperModel.Instance.BootstrapperDataModel.VersionInfoUrl);
                // A missing version string makes new Version(string.Empty) throw, and that error,
                // like any download error, is caught below, so 0.0 means the version is unknown.
                return new Version(_versionInfoModel?.Version ?? string.Empty);
            }
            catch (Exception)
            {
                return new Version();
            }
        }

        public void CancelProgress()
        {
            RemoveTemp();
        }

        public void RemoveTemp()
        {
            // Same folder Init used for the catalog path, so deleting it also deletes the saved
            // catalog.
            var tempPath = Path.Combine(Path.GetTempPath(), BootstrapperModel.Instance.BootstrapperDataModel.ManufacturerName, BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName);
            try
            {
                // Listeners are told before anything is deleted; errors are only logged, so cancel
                // and cleanup never throw from here.
                RemoveTempFilesStart?.Invoke(_catalog);
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
            }
            catch (Exception)
            {
                Logger.Error($"Cannot delete temp directory {tempPath}");
            }
        }

        private void RemoveProgrammFiles()
        {
            try
            {
                RemoveProgramFilesStart?.Invoke(_catalog);
                if (Directory.Exists(BootstrapperModel.Instance.FullDestinationPath))
                {
                    // Deletes the whole installation folder tree, including any files that did not
                    // come from the catalog.
                    Directory.Delete(BootstrapperModel.Instance.FullDestinationPath, true);
                }
            }
            catch (Exception)
            {
                Logger.Error($"Cannot delete programm files directory {BootstrapperModel.Instance.FullDestinationPath}");
            }
        }

        private void OnDownloadFileComplete(CatalogFileItemDataModel fileItem)
        {
            fileItem.IsDownloaded = true;
            SaveCatalog();
        }

        private void OnExtractFileComplete(CatalogFileItemDataModel fileItem)
        {
            fileItem.IsExtracted = true;
            SaveCatalog();
        }

        private void Init()
        {
            _localPathToCatalog = Path.Combine(Path.GetTempPath(), BootstrapperModel.Instance.BootstrapperDataModel.ManufacturerName, BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName, _catalogFileName);
            DownloadFileComplete = OnDownloadFileComplete;
            ExtractFileComplete = OnExtractFileComplete;
        }

        /// <summary>
        /// Check if have enough free space
        /// </summary>
        private void FreeSpaceValidate()
        {
            // The sum of all catalog item sizes plus the size of the running assembly is checked
            // separately against the temp drive and the destination drive. For example, 100 MB of
            // files and a 5 MB assembly need 105 MB free on each drive. When both paths share one
            // drive, each check compares against the same free space.
            long totalSizeToLoad = _catalog.List.Sum(x => x.Size) + new FileInfo(Assembly.GetExecutingAssembly().Location).Length;
            //Validate temp directory
            long availableTempSpace = GetFreeSpace(Path.GetPathRoot(Path.GetTempPath()));
            if (availableTempSpace < totalSizeToLoad)
            {
                throw new NotEnoughAvailableFreeSpaceException($"Insufficient disk space: {availableTempSpace} < {totalSizeToLoad}");
            }
            //Validate programm files directory
            long availableProgrammFilesSpace = GetFreeSpace(Path.GetPathRoot(BootstrapperModel.Instance.FullDestinationPath));
            if (availableProgrammFilesSpace < totalSizeToLoad)
            {
                throw new NotEnoughAvailableFreeSpaceException($"Insufficient disk space: {availableProgrammFilesSpace} < {totalSizeToLoad}");
            }
        }

        /// <summary>
        /// Get remote catalog model
        /// </summary>
        /// <returns>Remote catalog model</returns>
        private CatalogDataModel GetRemoteCatalog()
        {
            _versionInfoModel = WebHelper.DownloadXmlModel<GeoVersionInfoModel>(BootstrapperModel.Instance.BootstrapperDataModel.VersionInfoUrl);
            // Two requests: the version-info XML gives the URL of the JSON catalog.
            return WebHelper.DownloadJsonModel<CatalogDataModel>(_versionInfoModel.StructureUrl);
        }

        /// <summary>
        /// Get local catalog model
        /// </summary>
        /// <returns>Local catalog model</returns>
        private CatalogDataModel GetLocalCatalog()
        {
            CatalogDataModel res = null;
            //Open catalog file if exist
            if (File.Exists(_localPathToCatalog))
            {
                string catalogText = string.Empty;
                using (StreamReader sr = File.OpenText(_localPathToCatalog))
                {
                    catalogText = sr.ReadToEnd();
                }
                try
                {
                    res = SerializeHelper.DeserializeJson<CatalogDataModel>(catalogText);
                }
                catch (Exception e)
                {
                    Logger.Error(e.ExceptionMessage());
                    throw new MappingCatalogException("Cannot deserialize local catalog", e);
                }
            }
            return res;
        }

        private void GetRemoteFiles()
        {
            if (_catalog == null)
            {
                throw new CatalogNotFoundException("Catalog not found");
            }

            // Only items not yet marked are fetched, in list order.
            foreach (var catalogFileItem in _catalog.List)
            {
                if (catalogFileItem == null)
                {
                    throw new NullReferenceException("File item is null in catalog list");
                }
                //Validate download file
                if (!catalogFileItem.IsDownloaded)
                {
                    try
                    {
                        Directory.CreateDirectory(catalogFileItem.FullTempPath);
                    }
                    catch (Exception ex)
                    {
                        throw new CreateDirectoryException($"Cannot create temp directory {catalogFileItem.FullTempPath}", ex);
                    }
                    // Cancellation is checked before each download and returns without an error,
                    // leaving the remaining items unmarked for a later resume.
                    if (BootstrapperModel.Instance.IsCanceled)
                    {
                        return;
                    }
                    DownloadFile(catalogFileItem);
                }
            }
        }

        private void DownloadFile(CatalogFileItemDataModel catalogFileItem)
        {
            using (var webClient = new InstallerWebClient())
            {
                //Get full url path
                string urlPath = string.Empty;
                try
                {
                    DownloadFileStart?.Invoke(catalogFileItem);
                    // UrlEncode turns spaces into "+", which is swapped for "%20" so the name
                    // works as a URL path segment.
                    string name = WebUtility.UrlEncode(catalogFileItem.Name)?.Replace("+", "%20");
                    urlPath = Path.Combine(_catalog.BaseUrl, name ?? catalogFileItem.Name);
                    string localRemoteFilePath = Path.GetDirectoryName(catalogFileItem.FullTempPathFileName);
                    if (string.IsNullOrEmpty(localRemoteFilePath))
                    {
                        Logger.Error($"Local path {catalogFileItem.FullTempPathFileName} not found");
                        throw new RemoteResourceNotFoundException($"Local path [{catalogFileItem.FullTempPathFileName}] not found");
                    }
                    if (!string.IsNullOrEmpty(localRemoteFilePath) && !Directory.Exists(localRemoteFilePath))
                    {
                        Directory.CreateDirectory(localRemoteFilePath);
                    }
                    webClient.DownloadFile(urlPath, catalogFileItem.FullTempPathFileName);
                    // Only the first successful download of an item adds its Size to
                    // SizeByteDownloaded, so a download repeated from CopyFiles does not count the
                    // item twice.
                    if (!catalogFileItem.IsDownloaded)
                    {
                        DownloadFileCompleted(catalogFileItem);
                    }
                    // Once every item is marked, the catalog is saved with the Install action,
                    // which ends the resumable download phase of an update.
                    if (_catalog.List.Count(x => x.IsDownloaded) == _catalog.List.Count)
                    {
                        DownloadAllFilesCompleted();
                    }
                }
                catch (WebException webException)
                {
                    // A network error caused by cancellation is ignored and the item stays
                    // unmarked.
                    if (BootstrapperModel.Instance.IsCanceled)
                    {
                        return;
                    }
                    // Name-resolution, timeout and connection failures ask the user to try again,
                    // then retry the same item recursively until the download succeeds or a
                    // different outcome occurs.
                    if (webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.Timeout || webException.Status == WebExceptionStatus.ConnectFailure)
                    {
                        ProcessHelper.AskTryAgainConfirmation();
                        DownloadFile(catalogFileItem);
                        return;
                    }
                    // ProtocolError covers HTTP error responses, such as a missing file on the
                    // server, and is reported as RemoteResourceNotFoundException.
                    if (webException.Status == WebExceptionStatus.ProtocolError)
                    {
                        Logger.Error($"Remote resource {urlPath} not found");
                        throw new RemoteResourceNotFoundException($"Remote resource not found [{urlPath}]", webException);
                    }
                    Logger.Error($"WebException on {catalogFileItem.Name} : {webException.ExceptionMessage()}.");
                    throw new Exception($"Downloading error {catalogFileItem.Name}", webException);
                }
                catch (Exception exception)
                {
                    Logger.Error($"NotWebException on {catalogFileItem.Name} : {exception.ExceptionMessage()}.");
                    throw new Exception($"Downloading error {catalogFileItem.Name}", exception);
                }
            }
        }

        /// <summary>
        /// Create desktop and start menu shortcuts
        /// </summary>
        public void CreateShortcuts()
        {
            BootstrapperModel.Instance.CreateShortcuts();
        }

        private void DownloadAllFilesCompleted()
        {
            _catalog.LaunchAction = LaunchAction.Install;
            SaveCatalog();
            DownloadAllFilesComplete?.Invoke(_catalog);
        }

        private void DownloadFileCompleted(CatalogFileItemDataModel catalogFileItem)
        {
            _catalog.SizeByteDownloaded += catalogFileItem.Size;
            DownloadFileComplete?.Invoke(catalogFileItem);
        }

        private long GetFreeSpace(string root)
        {
            // Needs an exact match between the path root and a drive name; First throws
            // InvalidOperationException if no drive matches.
            return DriveInfo.GetDrives().First(x => x.Name == root).AvailableFreeSpace;
        }

        private void ExtractFile(CatalogFileItemDataModel file)
        {
            try
            {
                ExtractFileStart?.Invoke(file.Name);

                using (var archive = ZipFile.Open(file.FullTempPathFileName, ZipArchiveMode.Read))
                {
                    // Entries go straight into the item's destination folder, and the item is
                    // marked extracted only if the whole archive succeeds.
                    archive.ExtractToDirectory(file.FullDestinationPath, true);
                }
                ExtractFileCompleted(file);
            }
            catch (Exception e)
            {
                throw new ExtractArchiveException($"Cannot extract archive {file.Name}", e);
            }
        }

        private void ExtractFileCompleted(CatalogFileItemDataModel file)
        {
            // The archive's catalog Size is added, which is the downloaded file's length, not the
            // size of the extracted contents; this total is what WriteInfoToRegistry records.
            _catalog.SizeByteCopied += file.Size;
            ExtractFileComplete?.Invoke(file);
        }

        private void CopyFileCompleted(CatalogFileItemDataModel file)
        {
            // Adds the item's Size to the copied total that GetCopiedPercentage and the registry
            // write depend on.
            _catalog.SizeByteCopied += file.Size;
            CopyFileComplete?.Invoke(file);
        }
    }
}
