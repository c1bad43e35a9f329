/*
 * A catalog deserialized from JSON that lists the files with per-file step flags. It keeps running
 * byte counts for downloading and copying, and its two percentages are derived from these counts.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace Common.Installer.Core.DataModels
{
    /// <summary>
    /// structure.json: the files of the product under BaseUrl, with the state of each step.
    /// </summary>
    public class CatalogDataModel
    {
        public string BaseUrl { get; set; }
        public List<CatalogFileItemDataModel> List { get; set; } = new List<CatalogFileItemDataModel>();
        public LaunchAction LaunchAction { get; set; }
        public long SizeByteDownloaded { get; set; }
        public long SizeByteCopied { get; set; }

        /// <summary>
        /// JsonIgnore keeps the derived percentages out of the saved JSON.
        /// </summary>
        [JsonIgnore]
        public int DownloadedPercentage => GetPercentage(SizeByteDownloaded);

        [JsonIgnore]
        public int CopiedPercentage => GetPercentage(SizeByteCopied);

        private int GetPercentage(long sizeByte)
        {
            long totalSize = List.Sum(x => x.Size);
            // Multiplying before dividing keeps integer precision: 50 of 200 bytes gives 5000 /
            // 200 = 25. An empty list or all-zero sizes give 0 rather than dividing by zero.
            return totalSize == 0 ? 0 : (int)(sizeByte * 100 / totalSize);
        }
    }
}
