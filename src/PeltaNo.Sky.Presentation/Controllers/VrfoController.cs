using System;
using System.Windows;
using System.Windows.Media;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.Views;

namespace PeltaNo.Sky.Presentation.Controllers
{
    /// <summary>
    /// Video remote format optimisation: during a call it asks the engine for the remote video in
    /// the size it is shown at (the remote video area in device pixels), a small size while only
    /// the mini call view shows it, and the smallest while nothing shows it.
    /// </summary>
    public class VrfoController : ControllerBase
    {
        private const int Fps = 30;
        private const int MiniWidth = 320;
        private const int MiniHeight = 180;
        private const int HiddenWidth = 160;
        private const int HiddenHeight = 90;

        private readonly IVideoService _videoService;
        private readonly FrameworkElement _remoteVideo;
        private readonly Matrix _matrix;
        private bool _connected;

        public VrfoController(Shell shell, IVideoService videoService, FrameworkElement remoteVideo, Matrix matrix)
        {
            if (shell == null)
            {
                throw new ArgumentNullException("shell");
            }
            if (videoService == null)
            {
                throw new ArgumentNullException("videoService");
            }
            if (remoteVideo == null)
            {
                throw new ArgumentNullException("remoteVideo");
            }
            _videoService = videoService;
            _remoteVideo = remoteVideo;
            _matrix = matrix;

            shell.WindowResized += ShellWindowResized;
            shell.ConnectedComplete += (s, e) => { _connected = true; RequestShownSize(); };
            shell.PresentationVideoResizeCompleted += (s, e) => RequestShownSize();
            shell.ChatSlideInOrOut += (s, e) => RequestShownSize();
            shell.MiniCallViewShown += (s, e) => Request(MiniWidth, MiniHeight);
            shell.MiniCallViewClose += ShellMiniCallViewClose;
            shell.WindowStateChanged += ShellWindowStateChanged;
            shell.WindowClosed += ShellWindowClosed;
        }

        private void ShellWindowResized(object sender, bool connected)
        {
            _connected = connected;
            RequestShownSize();
        }

        private void ShellMiniCallViewClose(object sender, VrfoMiniCallViewCloseEventArgs e)
        {
            if (e.MainWindowClosed || e.WindowState == WindowState.Minimized)
            {
                Request(HiddenWidth, HiddenHeight);
                return;
            }
            RequestShownSize();
        }

        private void ShellWindowStateChanged(object sender, VrfoStateChangeEventArgs e)
        {
            _connected = e.Connected;
            if (e.WindowState != WindowState.Minimized)
            {
                RequestShownSize();
            }
            else if (e.MiniCallViewShown)
            {
                Request(MiniWidth, MiniHeight);
            }
            else
            {
                Request(HiddenWidth, HiddenHeight);
            }
        }

        /// <summary>
        /// The window hides to the tray; the mini call view may show the call instead.
        /// </summary>
        private void ShellWindowClosed(object sender, VrfoWindowCloseEventArgs e)
        {
            _connected = e.Connected;
            if (e.MiniCallViewEnabled)
            {
                Request(MiniWidth, MiniHeight);
            }
            else
            {
                Request(HiddenWidth, HiddenHeight);
            }
        }

        private void RequestShownSize()
        {
            Request((int)(_remoteVideo.ActualWidth * _matrix.M11), (int)(_remoteVideo.ActualHeight * _matrix.M22));
        }

        /// <summary>
        /// Nothing is asked outside a call or for an area that is not laid out.
        /// </summary>
        private void Request(int width, int height)
        {
            if (!_connected || width <= 0 || height <= 0)
            {
                return;
            }
            _videoService.RequestVideoFormat(RemoteStream.People, width, height, Fps);
        }
    }
}
