using System.Xml.Serialization;

namespace Common.Installer.Core.DataModels
{
    /// <summary>
    /// The version info XML at VersionInfoUrl: &lt;VersionInfo&gt;&lt;Version/&gt;&lt;StructureUrl/&gt;&lt;/VersionInfo&gt;.
    /// </summary>
    [XmlRoot("VersionInfo")]
    public class GeoVersionInfoModel
    {
        public string Version { get; set; }
        public string StructureUrl { get; set; }
    }
}
