/*
 * Three EventArgs types that hold plain settable properties and contain no logic. Whoever raises
 * the event must fill in every value it needs. A property left unset keeps its default:
 * WindowState.Normal for the window state and false for each flag.
 */
namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Windows;

    /// <summary>
    /// The Shell's window state as the video format controller needs it.
    /// </summary>
    public class VrfoStateChangeEventArgs : EventArgs
    {
        public WindowState WindowState { get; set; }

        public bool Connected { get; set; }

        public bool MiniCallViewEnabled { get; set; }

        public bool MiniCallViewShown { get; set; }
    }

    public class VrfoWindowCloseEventArgs : EventArgs
    {
        public bool Connected { get; set; }

        public bool MiniCallViewEnabled { get; set; }
    }

    public class VrfoMiniCallViewCloseEventArgs : EventArgs
    {
        public WindowState WindowState { get; set; }

        public bool MainWindowClosed { get; set; }
    }
}
