/*
 * The installer pages that ViewHelper.ResolveView builds; any unlisted value resolves to
 * CompleteView.
 */
namespace Common.Installer.Core.Enums
{
    public enum ViewType
    {
        SelectView,
        ProgressView,
        CompleteView
    }
}
