namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// this class is used to derived the window handler for the various WPF Windows
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// EnsureHandle creates the Win32 window if it has not been shown yet, so the handle is
        /// valid even before Show is called.
        /// </summary>
        public static IntPtr GetHandleFromWindow(Window window)
        {
            WindowInteropHelper wih = new WindowInteropHelper(
                         window);
            wih.EnsureHandle();
            return wih.Handle;
        }
    }
}
