using System.IO;
using Common.Installer.Core.Models;
using Newtonsoft.Json;

namespace Common.Installer.Core.DataModels
{
    public class CatalogFileItemDataModel
    {
        /// <summary>
        /// File name on the server, under the catalog's BaseUrl.
        /// </summary>
        public string Name { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// A zip archive, extracted into FullDestinationPath instead of copied.
        /// </summary>
        public bool IsArchive { get; set; }
        /// <summary>
        /// Relative folder inside the install folder; empty for its root.
        /// </summary>
        public string Folder { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsCopied { get; set; }
        public bool IsExtracted { get; set; }

        [JsonIgnore]
        public string FullTempPath => Path.Combine(Path.GetTempPath(), BootstrapperModel.Instance.BootstrapperDataModel.ManufacturerName,
            BootstrapperModel.Instance.BootstrapperDataModel.ApplicationName, Folder ?? string.Empty);

        [JsonIgnore]
        public string FullTempPathFileName => Path.Combine(FullTempPath, Name);

        [JsonIgnore]
        public string FullDestinationPath => Path.Combine(BootstrapperModel.Instance.FullDestinationPath, Folder ?? string.Empty);

        [JsonIgnore]
        public string DestinationFileName => Path.Combine(FullDestinationPath, Name);
    }
}
