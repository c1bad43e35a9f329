/*
 * Thin wrappers over Newtonsoft.Json that use its default settings and write indented JSON.
 */
using Newtonsoft.Json;

namespace Common.Installer.Core.Helpers
{
    public static class SerializeHelper
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
