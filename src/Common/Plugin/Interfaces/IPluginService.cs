/*
 * Puts a plug-in's files into host applications, or takes them out, given the plug-in's exe path.
 */
namespace Common.Plugin.Interfaces
{
    public interface IPluginService
    {
        void InstallPlugins(string exePath);

        void UninstallPlugins(string exePath);
    }
}
