namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Windows;
    using System.Windows.Interop;

    public enum FullScreenMode
    {
        LeaveTaskBarVisible,
        HideTaskBar
    }

    /// <summary>
    /// Puts a window in full screen (no frame, over its whole monitor, or its work area when the
    /// task bar stays visible) and back to what it was.
    /// </summary>
    public class FullScreenHelper
    {
        private readonly Window window;
        private readonly FullScreenMode mode;
        private WindowStyle windowStyle;
        private ResizeMode resizeMode;
        private WindowState windowState;
        private Rect bounds;

        public FullScreenHelper(Window window, FullScreenMode mode)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            this.window = window;
            this.mode = mode;
        }

        public bool IsFullScreen { get; private set; }

        public void EnterFullScreen()
        {
            if (IsFullScreen)
            {
                return;
            }
            IsFullScreen = true;
            windowStyle = window.WindowStyle;
            resizeMode = window.ResizeMode;
            windowState = window.WindowState;
            bounds = window.RestoreBounds;

            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            if (mode == FullScreenMode.HideTaskBar)
            {
                window.WindowState = WindowState.Normal;
                window.WindowState = WindowState.Maximized;
                return;
            }

            // The work area is in device pixels; the DPI scale turns it into WPF units.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
            var toDevice = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            window.WindowState = WindowState.Normal;
            window.Left = screen.WorkingArea.Left / toDevice.M11;
            window.Top = screen.WorkingArea.Top / toDevice.M22;
            window.Width = screen.WorkingArea.Width / toDevice.M11;
            window.Height = screen.WorkingArea.Height / toDevice.M22;
        }

        public void ExitFullScreen()
        {
            if (!IsFullScreen)
            {
                return;
            }
            IsFullScreen = false;
            window.WindowState = WindowState.Normal;
            window.WindowStyle = windowStyle;
            window.ResizeMode = resizeMode;
            window.Left = bounds.Left;
            window.Top = bounds.Top;
            window.Width = bounds.Width;
            window.Height = bounds.Height;
            window.WindowState = windowState;
        }
    }
}
