/*
 * A WPF window that logs one line for each recognised domain event and briefly flashes a
 * function-key label when F1–F12 is pressed; F10 also clears the log. It subscribes to the event
 * manager on Loaded and unsubscribes on Closed, so lines appear only while the window is open.
 * Most messages read current device state from the repository when the event arrives, while the
 * two bool events read their payload.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Data.Video
{
    public partial class DebugConsole : Window
    {
        private readonly IDomainEventManager _domainEventManager;
        private readonly IDeviceRepository _deviceRepository;

        /// <summary>
        /// Both dependencies are checked before InitializeComponent, so a bad call fails before any
        /// UI is built.
        /// </summary>
        public DebugConsole(IDomainEventManager domainEventManager, IDeviceRepository deviceRepository)
        {
            if (domainEventManager == null)
                throw new ArgumentNullException("domainEventManager");
            if (deviceRepository == null)
                throw new ArgumentNullException("deviceRepository");

            InitializeComponent();

            _domainEventManager = domainEventManager;
            _deviceRepository = deviceRepository;
        }

        /// <summary>
        /// Event types not listed here leave msg null, as does a DeviceChanged event for any device
        /// type other than video capture, so nothing is logged for them.
        /// </summary>
        private void OnDomainEventManagerEventPublished(object sender, DomainEventArgs e)
        {
            string msg = null;
            switch (e.Type)
            {
                case DomainEventType.CameraAvailabilityChanged:
                    // The flag is negated, so 'True' means a camera is available.
                    msg = string.Format("Local --> Webcam availability changed to '{0}'", !_deviceRepository.NoCameraAvailable);
                    break;

                case DomainEventType.DeviceChanged:
                    // The 'as DeviceType?' cast gives null for any other payload, so the
                    // comparison is false rather than throwing.
                    if ((e.Data as DeviceType?) == DeviceType.VideoCapture)
                    {
                        Device device = _deviceRepository.VideoCaptureDevice;
                        msg = string.Format("Local --> Webcam changed to '{0}', format '{1}'", device == null ? "(None)" : device.DeviceName,
                                            _deviceRepository.VideoCaptureDeviceFormat);
                    }
                    break;

                case DomainEventType.LocalVideoCaptureFailedToStart:
                    msg = "Local --> Video capture failed to start";
                    break;

                case DomainEventType.LocalVideoCaptureStarted:
                    msg = "Local --> Video capture successfully started";
                    break;

                case DomainEventType.ReceivingRemoteVideo:
                    // ReceivingRemoteVideo and VideoMuted are expected to carry a bool; any other
                    // payload throws on the cast.
                    msg = (bool) e.Data ? "Remote --> Receiving video" : "Remote --> Stopped receiving video";
                    break;

                case DomainEventType.VideoMuted:
                    msg = (bool) e.Data ? "Local --> Video muted" : "Local --> Video unmuted";
                    break;
            }
            if (msg != null)
            {
                this.Add(msg);
            }
        }

        public void Add(string s)
        {
            itemsControl.Items.Add(s);
            // Scrolling after each add keeps the newest line visible.
            scroller.ScrollToBottom();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            
            string name = null;
            // WPF delivers F10 as a system key (Key.System with SystemKey F10), so it needs its
            // own branch.
            if (e.Key >= Key.F1 && e.Key <= Key.F12)
            {
                name = e.Key.ToString();
            }
            else if (e.SystemKey == Key.F10)
            {
                name = e.SystemKey.ToString();
            }
            
            if (name == null)
            {
                return;
            }

            // The key name, such as "F3", is used to find a TextBlock with that x:Name in the
            // XAML.
            var textBlock = (System.Windows.Controls.TextBlock) FindName(name);
            
            // Each half of the flash lasts 0.15 s; AutoReverse plays it back, so the whole flash
            // takes 0.3 s.
            Duration singleDuration = new Duration(TimeSpan.FromSeconds(0.15));
            var backgroundAnimation = new ColorAnimation(System.Windows.Media.Colors.MediumSeaGreen, singleDuration);
            Storyboard.SetTarget(backgroundAnimation, textBlock);
            // This path animates the Color of the brush held in the TextBlock's Background.
            Storyboard.SetTargetProperty(backgroundAnimation, new PropertyPath("(TextBlock.Background).Color"));

            var foregroundAnimation = new ColorAnimation(System.Windows.Media.Colors.Blue, singleDuration);
            Storyboard.SetTarget(foregroundAnimation, textBlock);
            Storyboard.SetTargetProperty(foregroundAnimation, new PropertyPath("(TextBlock.Foreground).Color"));

            var storyboard = new Storyboard();
            storyboard.Duration = singleDuration;
            storyboard.Children.Add(backgroundAnimation);
            storyboard.Children.Add(foregroundAnimation);
            storyboard.AutoReverse = true;
            
            // Marking F10 handled stops WPF's default system-key handling. The log is cleared only
            // after the flash completes.
            if (e.SystemKey == Key.F10)
            {
                e.Handled = true;
                storyboard.Completed += (s, a) =>
                    {
                       itemsControl.Items.Clear();
                    };
            }

            BeginStoryboard(storyboard);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Unsubscribing here keeps the event manager from holding a reference to the closed
            // window.
            _domainEventManager.EventPublished -= OnDomainEventManagerEventPublished;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _domainEventManager.EventPublished += OnDomainEventManagerEventPublished;
        }
    }
}
