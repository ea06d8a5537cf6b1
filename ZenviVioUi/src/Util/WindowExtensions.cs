using System.Windows;

namespace ZenviVioUi.Util
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Windows opened from the tray (true) show in the taskbar; dialogs (false) start topmost
        /// and stay out of it. Both open centred on the screen.
        /// </summary>
        public static void ConfigureWindow(this Window window, bool showInTaskbar)
        {
            window.ShowInTaskbar = showInTaskbar;
            window.Topmost = !showInTaskbar;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
