/*
 * Downloads text with InstallerWebClient and parses it as XML or JSON into a model; it also checks
 * email format. Failures to reach the network become InternerNotAvailableException, so callers can
 * tell them apart from server errors.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Common.Installer.Core.Exceptions;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.Helpers
{
    public static class WebHelper
    {
        public static T DownloadXmlModel<T>(string url)
        {
            using (var reader = new StringReader(DownloadString(url)))
            {
                // XmlSerializer follows the type's XmlRoot; for example, GeoVersionInfoModel reads
                // a <VersionInfo> document.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T DownloadJsonModel<T>(string url)
        {
            return SerializeHelper.DeserializeJson<T>(DownloadString(url));
        }

        public static bool IsEmailValid(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// A failure for want of a network (name resolution, connect, timeout) throws
        /// InternerNotAvailableException; any other WebException propagates as it is.
        /// </summary>
        private static string DownloadString(string url)
        {
            // Setting UTF8 decodes the downloaded bytes as UTF-8.
            using (var webClient = new InstallerWebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    return webClient.DownloadString(url);
                }
                catch (WebException e) when (e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.Timeout)
                {
                    throw new InternerNotAvailableException($"Internet is not available [{url}]", e);
                }
            }
        }
    }
}
