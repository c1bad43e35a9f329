using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Common.Installer.Core.Helpers
{
    /// <summary>
    /// Writes into Burn's log. Messages before Init have no engine to go to and are dropped.
    /// </summary>
    public static class Logger
    {
        private static Engine _engine;
        private static string _applicationName;

        public static void Init(Engine engine, string applicationName)
        {
            _engine = engine;
            _applicationName = applicationName;
        }

        public static void Error(string message)
        {
            _engine?.Log(LogLevel.Error, $"{_applicationName}: {message}");
        }
    }
}
