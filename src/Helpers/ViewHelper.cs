/*
 * One shared instance builds the installer's windows and pages. The main window is made once, the
 * preview window once or as a product sets it, and a fresh page on every request.
 */
using System.Windows;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Interfaces;
using Common.Installer.Core.Views;

namespace Common.Installer.Core.Helpers
{
    public class ViewHelper
    {
        private static ViewHelper _instance;
        private Window _mainView;
        private Window _previewWindow;
        private bool _isPreviewWindowSet;

        public static ViewHelper Instance => _instance ?? (_instance = new ViewHelper());

        public Window MainView => _mainView ?? (_mainView = new Views.MainView());

        /// <summary>
        /// The license window unless a product sets another (the NDA window) or null.
        /// </summary>
        public Window PreviewWindow
        {
            // The getter goes through the setter, so a LicenseView is made only on the first read
            // and is then kept. Setting null also counts as set, so the getter then returns null
            // instead of making a license window.
            get => _isPreviewWindowSet ? _previewWindow : (PreviewWindow = new LicenseView());
            set
            {
                _previewWindow = value;
                _isPreviewWindowSet = true;
            }
        }

        // New on each read: a closed window cannot be shown again.
        public Window InternetNotAvailableView => new Views.InternetNotAvailableView();

        /// <summary>
        /// Every call makes a new view, and the default branch covers CompleteView along with any
        /// unlisted value.
        /// </summary>
        public IInstallerView ResolveView(ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.SelectView:
                    return new SelectView();
                case ViewType.ProgressView:
                    return new ProgressView();
                default:
                    return new CompleteView();
            }
        }
    }
}
