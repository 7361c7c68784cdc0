namespace PeltaNo.Sky.Presentation.Utility
{
    using System.Windows;
    using PeltaNo.Sky.Domain.ValueTypes;

    /// <summary>
    /// A window's bounds and state, taken from one window and given to another; Rect is the form
    /// kept in the settings.
    /// </summary>
    public class WindowPosition
    {
        private readonly WindowRect rect;
        private readonly WindowState windowState;

        public WindowPosition(Window window)
        {
            // RestoreBounds holds the normal bounds also while the window is maximized.
            Rect bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
            rect = new WindowRect { Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height };
            windowState = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        }

        public WindowPosition(WindowRect rect)
        {
            this.rect = rect;
            windowState = WindowState.Normal;
        }

        public WindowRect Rect
        {
            get { return rect; }
        }

        /// <summary>
        /// An empty rectangle leaves the window where Windows puts it.
        /// </summary>
        public void PositionWindow(Window window)
        {
            if (rect.Width > 0 && rect.Height > 0)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = rect.Left;
                window.Top = rect.Top;
                window.Width = rect.Width;
                window.Height = rect.Height;
            }
            window.WindowState = windowState;
        }
    }
}
