/*
 * The installer events that AnalyticsHelper.SendEvent posts, sent by name.
 */
namespace Common.Installer.Core.Enums
{
    public enum AnalyticsEventsEnum
    {
        InstallerStarted,
        EmailEntered,
        InstalledAppLaunched,
        InstallerClosed
    }
}
