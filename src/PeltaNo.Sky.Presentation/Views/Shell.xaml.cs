/*
 * Runs the main window of a calling client: it switches between a login overlay, the sky menu and
 * the in-call menus, lays out the local, remote and presentation video images, and reflects call
 * state in a tray icon. Callers drive it through the IShell methods, and it answers through its
 * events and through string messages on the MvvmLight default Messenger, which it also receives in
 * ProcessNotificationMessage. A window hook turns power, resize-end and display-change messages
 * into messages or events. While connected, a 250 ms timer opens a MiniCallView that mirrors the
 * remote video when another window takes the foreground.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using H.NotifyIcon.Core;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Controllers;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.Utility.Interop;
using NLog;

#endregion


namespace PeltaNo.Sky.Presentation.Views
{
   public partial class Shell : Window, IShell
   {
      /// <summary>
      /// Logs suspend and resume handling, unexpected camera states and failures while activating
      /// the window.
      /// </summary>
      private static readonly Logger logger = LogManager.GetLogger(typeof (Shell).Name);

      #region P/Invokes

      /// <summary>
      /// Subscribes this window to suspend and resume power notifications. The returned
      /// registration handle is kept in powerNotifyHandle and handed back to
      /// UnregisterSuspendResumeNotification in OnClosing.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "RegisterSuspendResumeNotification")]
      private static extern IntPtr RegisterSuspendResumeNotification(IntPtr handle, int flags);

      [DllImport("user32.dll", EntryPoint = "UnregisterSuspendResumeNotification")]
      private static extern bool UnregisterSuspendResumeNotification(IntPtr handle);

      /// <summary>
      /// Fills the monitor info with the monitor's full bounds (rcMonitor) and its work area
      /// (rcWork). OnInactiveTick compares the two to find the taskbar edge.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
      private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

      /// <summary>
      /// With MONITOR_DEFAULTTONEAREST this returns the monitor closest to the window even when the
      /// window lies off every screen, so the caller always gets a monitor.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
      private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

      /// <summary>
      /// Returns the window the user is currently working in. OnInactiveTick compares it from tick
      /// to tick to detect a switch between applications.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
      private static extern IntPtr GetForegroundWindow();

      [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
      private static extern bool EnumDisplayMonitors(
         IntPtr hdc, IntPtr lprcClip, EnumMonitorsDelegate lpfnEnum, IntPtr dwData
      );

      #endregion

      #region Constants and Defined Types

      /// <summary>
      /// Win32 message ids and codes that WndProc matches. The PBT_ values arrive in the wParam of
      /// WM_POWERBROADCAST and tell suspend apart from automatic resume.
      /// </summary>
      private const int WM_POWERBROADCAST = 0x0218;
      private const int PBT_APMSUSPEND = 0x0004;
      private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
      /// <summary>
      /// Flag values passed to MonitorFromWindow and RegisterSuspendResumeNotification.
      /// DEVICE_NOTIFY_WINDOW_HANDLE tells the latter that the handle it receives is an HWND.
      /// </summary>
      private const int MONITOR_DEFAULTTONEAREST = 0x00000002;
      private const int MONITORINFOF_PRIMARY = 1;
      private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
      private const int WM_SIZING = 0x0214;
      private const int WM_EXITSIZEMOVE = 0x0232;
      private const int WM_DISPLAYCHANGE = 0x007E;

      private delegate bool EnumMonitorsDelegate(
         IntPtr hMonitor, IntPtr hdcMonitor, ref Rect lprcMonitor, IntPtr dwData
      );

      /// <summary>
      /// Laid out like a Win32 RECT (left, top, right, bottom), in device pixels.
      /// </summary>
      private struct Rect
      {
         public int left;
         public int top;
         public int right;
         public int bottom;
      }

      #endregion

      #region Services, Controllers, and Controls

      /// <summary>
      /// Injected through the constructor and checked for null there, except in design mode, where
      /// the constructor returns before assigning them.
      /// </summary>
      private readonly IVideoService videoService;
      private readonly ICallManager callManager;
      private readonly ISettingsRepository settingsRepository;
      /// <summary>
      /// Created in ShellLoaded, so it exists only after the window has loaded. The
      /// "EnterFullScreen" and "ExitFullScreen" messages use it.
      /// </summary>
      private FullScreenHelper fullScreenHelper;

      #endregion

      #region Events

      /// <summary>
      /// Each event starts with an empty delegate so it can be raised directly, with no null check,
      /// even when nobody has subscribed.
      /// </summary>
      public event EventHandler<bool> WindowResized = delegate { };
      public event EventHandler ConnectedComplete = delegate { };
      public event EventHandler PresentationVideoResizeCompleted = delegate { };
      public event EventHandler ChatSlideInOrOut = delegate { };
      public event EventHandler<WindowState> MiniCallViewShown = delegate { };
      public event EventHandler<VrfoMiniCallViewCloseEventArgs> MiniCallViewClose = delegate { };
      public event EventHandler<VrfoStateChangeEventArgs> WindowStateChanged = delegate { };
      public event EventHandler<VrfoWindowCloseEventArgs> WindowClosed = delegate { };

      #endregion

      #region Fields

      /// <summary>
      /// True while the in-call menus (conference view and mini sky menu) are shown or sliding in.
      /// IsSkyMenuVisible returns its negation, and most show and hide paths check it first.
      /// </summary>
      private bool conferenceViewVisible;
      private bool connected;
      /// <summary>
      /// Set when the local video starts moving into the corner placer. ArrangeVideoImagesForCall
      /// and RestoreVideoImagesArrangement check it so that neither runs twice in a row.
      /// </summary>
      private bool videoImagesArrangedForCall;
      /// <summary>
      /// Last pointer position seen by WindowMouseMove, so a MouseMove event without real movement
      /// does not bring the menus back.
      /// </summary>
      private Point lastPosition;
      /// <summary>
      /// Width the docked presentation column returns to. It starts at 3* and is saved again each
      /// time the column is collapsed for a separate window or for stopping.
      /// </summary>
      private GridLength presentationVideoColGridLength;
      private bool remotePresenting;
      private bool localVideoUltraMinimized;
      /// <summary>
      /// Non-null only while the arrange animation is still running. RestoreVideoImagesArrangement
      /// uses it to tell an arrangement that never finished apart from one that did.
      /// </summary>
      private Storyboard localVideoMinimizeStoryboard;
      private bool isGuest;
      /// <summary>
      /// Set only by the "CloseShell" message. OnClosing then really closes the window instead of
      /// hiding it to the tray.
      /// </summary>
      private bool explicitClose;
      /// <summary>
      /// True during a real close, so a repeated "CloseShell" message does not call Close again
      /// while the window is already closing.
      /// </summary>
      private bool isClosing;
      /// <summary>
      /// Stays zero when registration was skipped because the entry point is missing. OnClosing
      /// unregisters only a nonzero handle.
      /// </summary>
      private IntPtr powerNotifyHandle;
      private LocalCameraState localCameraState;
      /// <summary>
      /// While its Visibility is Visible, the sky menu has been slid in over a call. Several
      /// methods read that Visibility as a state flag rather than keeping a separate bool.
      /// </summary>
      private readonly Button hideSkyMenuButton;
      private bool inCallChatExpanded;
      /// <summary>
      /// Set on the first WM_SIZING and cleared when WindowResized fires at WM_EXITSIZEMOVE. The
      /// event therefore fires once per drag, not once per sizing step, and a move without a resize
      /// raises nothing.
      /// </summary>
      private bool _windowResized;
      /// <summary>
      /// True after the window was hidden to the tray or really closed. IShell.Activate resets it,
      /// and MiniCallViewClosed reports it as MainWindowClosed.
      /// </summary>
      private bool _windowClosed;
      /// <summary>
      /// Transform to device pixels, taken in ShellLoaded. Dividing device pixels by M11 or M22
      /// gives WPF units: at 150% scaling M22 is 1.5, so a monitor bottom at 1080 pixels becomes
      /// 720 units.
      /// </summary>
      private Matrix matrix;
      /// <summary>
      /// Distance, in units, that the conference view is pushed down when hidden. It slides from
      /// this offset to 0 to show.
      /// </summary>
      private const int CallMenuButtonAreaHeight = 126;
      /// <summary>
      /// Start (0 s) and end (0.25 s) key times for the keyframe animations, matching the shared
      /// 0.25 s storyboard duration.
      /// </summary>
      private readonly KeyTime keyTimeFinish;
      private readonly KeyTime keyTimeZero;
      private readonly Duration duration;
      /// <summary>
      /// Null whenever no mini call view is open. MiniCallViewClosed sets it back to null.
      /// </summary>
      private MiniCallView miniCallView;
      private bool isMiniCallViewEnabled;
      private readonly DispatcherTimer windowInactiveTimer;
      /// <summary>
      /// Geometry and state of the last closed mini view, reused for the next one. Width and height
      /// start at 300 by 200 from the constructor.
      /// </summary>
      private double miniCallViewLeft;
      private double miniCallViewTop;
      private double miniCallViewWidth;
      private double miniCallViewHeight;
      private WindowState miniCallWindowState;
      /// <summary>
      /// Cleared by Connected, so the first mini view of each call is snapped to a monitor corner.
      /// Later views in the same call keep the saved geometry.
      /// </summary>
      private bool miniCallViewPositioned;
      /// <summary>
      /// Foreground window seen on the previous inactive tick. It is cleared while the shell is
      /// active, so the next switch away always counts as a change.
      /// </summary>
      private IntPtr otherWindowHandle;
      private bool endCallNotificationVisible;
      /// <summary>
      /// Non-null while the presentation is shown in its own window instead of the docked column.
      /// </summary>
      private Window remotePresentationWindow;
      /// <summary>
      /// Column widths saved before the centred presentation layout of non-video calls.
      /// StopRemotePresentation puts them back.
      /// </summary>
      private GridLength cachedPresentationVideoColWidth;
      private GridLength cachedRemoteVideoColWidth;
      private bool inCallChatMessagesShouldBeVisible;
      /// <summary>
      /// Chat column widths for the expanded (0.43*) and collapsed (0*) states, animated between in
      /// SlideIncallChatAreaInOrOut.
      /// </summary>
      private readonly GridLength inCallChatGridColWidth;
      private readonly GridLength inCallChatGridColZeroWidth;
      private VrfoController _vrfoController;
      /// <summary>
      /// Set by OnStateChanged for changes that neither enter nor leave Minimized. OnSizeChanged
      /// then raises WindowStateChanged once the new size has been applied.
      /// </summary>
      private bool _windowStateChanged;
      /// <summary>
      /// Window state after the previous StateChanged. OnStateChanged and OnActivated use it to
      /// spot a restore from Minimized.
      /// </summary>
      private WindowState _lastWindowState;

      #endregion

      #region Constructor

      /// <summary>
      /// In design mode the constructor stops right after InitializeComponent, leaving the services
      /// null and no handlers wired, so the designer can render the XAML. Otherwise it validates
      /// and stores the services, wires input, messaging, the timer and the menu button, and leaves
      /// all work that needs a PresentationSource to ShellLoaded.
      /// </summary>
      public Shell(IVideoService videoService, ICallManager callManager,
                   ISettingsRepository settingsRepository)
      {
         InitializeComponent();

         if (DesignerProperties.GetIsInDesignMode(this))
         {
            return;
         }

         if (videoService == null)
         {
            throw new ArgumentNullException("videoService");
         }
         if (callManager == null)
         {
            throw new ArgumentNullException("callManager");
         }
         if (settingsRepository == null)
         {
            throw new ArgumentNullException("settingsRepository");
         }
         this.videoService = videoService;
         this.callManager = callManager;
         this.settingsRepository = settingsRepository;
         TextBoxFocusHelper.Initialize();

         keyTimeZero = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0));
         keyTimeFinish = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.25));
         duration = new Duration(TimeSpan.FromSeconds(0.25));

         // Eagerly instantiate the HWND.
         new WindowInteropHelper(this).EnsureHandle();

         // Each video image takes its size from a placeholder rectangle in the layout, so the
         // image follows that rectangle when the window is resized.
         BindImageWidthHeightRect(localVideo, localVideoRect);
         BindImageWidthHeightRect(remoteVideo, remoteVideoRect);
         BindImageWidthHeightRect(presentationVideo, presentationVideoRect);

         // Starting width of the docked presentation column. It is 3* against whatever the remote
         // column holds.
         presentationVideoColGridLength = new GridLength(3, GridUnitType.Star);

         // Ctrl+F raises the Find command, and the binding below routes it to FindContact, which
         // focuses the sky menu search box.
         InputBindings.Add(
            new KeyBinding(
               ApplicationCommands.Find,
               Key.F,
               ModifierKeys.Control
            )
         );
         CommandBindings.Add(
            new CommandBinding(ApplicationCommands.Find, FindContact)
         );

         // All string messages on the default Messenger come to ProcessNotificationMessage.
         // Strings it does not know are ignored.
         Messenger.Default.Register<string>(this, ProcessNotificationMessage);

         // Fires every 250 ms on this window's dispatcher. It is created disabled: Connected
         // starts it and Disconnected stops it, so the mini call view logic runs only during a
         // call.
         windowInactiveTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(0.25),
            DispatcherPriority.Normal,
            OnInactiveTick,
            Dispatcher
         )
         {IsEnabled = false};

         miniCallViewWidth = 300.0;
         miniCallViewHeight = 200.0;

         // We access the underlying button control directly, and register a listener for its click event
         hideSkyMenuButton = skyMenu.hideButton;
         // Clicking the sky menu's own hide button slides it out and brings the in-call menus
         // back.
         hideSkyMenuButton.Click += SlideSkyMenuBackOutClick;

         inCallChatGridColWidth = new GridLength(0.43, GridUnitType.Star);
         inCallChatGridColZeroWidth = new GridLength(0, GridUnitType.Star);

         // Work that needs a PresentationSource (device transform, message hook) has to wait for
         // Loaded, because the source exists only once the window is in a visual tree.
         Loaded += ShellLoaded;
      }

      /// <summary>
      /// Takes the device transform, installs the message hook, registers for power notifications
      /// where supported, and creates the controller that receives the remote video rectangle and
      /// the transform.
      /// </summary>
      private void ShellLoaded(object sender, RoutedEventArgs e)
      {
         matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;

         // AddHook makes every window message pass through WndProc before WPF handles it.
         fullScreenHelper = new FullScreenHelper(this, FullScreenMode.LeaveTaskBarVisible);
         (PresentationSource.FromVisual(this) as HwndSource).AddHook(WndProc);

         // for Windows 8
         try
         {
            var helper = new WindowInteropHelper(this);
            // When user32 lacks this export, the call throws EntryPointNotFoundException and
            // powerNotifyHandle stays zero.
            powerNotifyHandle = RegisterSuspendResumeNotification(helper.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);
         }
         catch (EntryPointNotFoundException)
         {
            // for Windows 7
         }

         _vrfoController = new VrfoController(this, videoService, remoteVideoRect, matrix);
      }

      /// <summary>
      /// Never marks a message handled and always returns zero, so WPF still processes every
      /// message normally. Suspend and resume are forwarded as messages only while the local camera
      /// is on.
      /// </summary>
      private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
      {
         if (msg == WM_POWERBROADCAST)
         {
            var eventType = wParam.ToInt32();
            if (eventType == PBT_APMSUSPEND)
            {
               // system is suspending operation
               if (localCameraState == LocalCameraState.On)
               {
                  logger.Info("Received WM_POWERBROADCAST with PBT_APMSUSPEND");
                  Messenger.Default.Send("OsIsGoingToSleep");
               }
            }
            else if (eventType == PBT_APMRESUMEAUTOMATIC)
            {
               // system is resuming automatically from suspend
               if (localCameraState == LocalCameraState.On)
               {
                  logger.Info("Received WM_POWERBROADCAST with PBT_APMRESUMEAUTOMATIC");
                  Messenger.Default.Send("OsIsWakingUp");
               }
            }
         }

         // WM_SIZING arrives repeatedly during a drag resize. Only the first one matters here.
         if (msg == WM_SIZING)
         {
            if (!_windowResized)
            {
               _windowResized = true;
            }
         }
         if (msg == WM_EXITSIZEMOVE)
         {
            if (_windowResized)
            {
               // WindowResized carries whether a call is connected, so subscribers can react
               // differently in and out of a call.
               WindowResized(this, connected);
               _windowResized = false;
            }
         }
         // A changed display ends full screen (MainMenuViewModel).
         if (msg == WM_DISPLAYCHANGE)
         {
            Messenger.Default.Send("DisplayChanged");
         }
         return IntPtr.Zero;
      }

      /// <summary>
      /// Shift+F1 (either Shift key) opens the video service debug console. The base call comes
      /// first so other key handling still runs.
      /// </summary>
      protected override void OnKeyDown(KeyEventArgs e)
      {
         base.OnKeyDown(e);
         if (e.Key == Key.F1)
         {
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
               videoService.ShowDebugConsole();
            }
         }
      }

      /// <summary>
      /// Two paths. If the close was not requested through "CloseShell" and the settings ask for
      /// it, the window hides to the tray, the close is cancelled, the tray tip is shown only the
      /// first time (the setting is then cleared), and WindowClosed is raised. Otherwise a real
      /// close runs. In that case the mini view is disabled before it is closed, and it is closed
      /// with ClosedByUser false so that MiniCallViewClosed does not treat it as the user turning
      /// the feature off.
      /// </summary>
      protected override void OnClosing(CancelEventArgs e)
      {
         if (!explicitClose && settingsRepository.Settings.ClosingMinimizesInstead)
         {
            Hide();
            e.Cancel = true;
            Messenger.Default.Send("CloseToTray");

            if (settingsRepository.Settings.TooltipOnMinimizedInsteadOfClosed)
            {
               taskTrayIcon.ShowNotification(TextResolver.AppName,
                                           TextResolver.Get("ClosingMinimizesTrayIconTooltip"),
                                           NotificationIcon.Info);
               settingsRepository.Settings.TooltipOnMinimizedInsteadOfClosed = false;
            }

            WindowClosed(this, new VrfoWindowCloseEventArgs { Connected = connected, MiniCallViewEnabled = IsMiniCallViewEnabled });
            _windowClosed = true;

            return;
         }
         explicitClose = false;
         isClosing = true;
         // base.OnClosing raises the Closing event, whose handlers may cancel. In that case
         // isClosing is reset so a later "CloseShell" can try again.
         base.OnClosing(e);
         if (e.Cancel)
         {
            isClosing = false;
            return;
         }
         if (powerNotifyHandle != IntPtr.Zero)
         {
            UnregisterSuspendResumeNotification(powerNotifyHandle);
            powerNotifyHandle = IntPtr.Zero;
         }
         isMiniCallViewEnabled = false;
         if (miniCallView != null)
         {
            miniCallView.ClosedByUser = false;
            miniCallView.RequestClose();
         }

         // Sent only on a real close, after the power notification has been released and the mini
         // view closed.
         Messenger.Default.Send("DestroyCallFeedbackViewModel");

         _windowClosed = true;
      }

      private void FindContact(object sender, ExecutedRoutedEventArgs e)
      {
         skyMenu.FocusSearchBox();
      }

      /// <summary>
      /// When the pointer leaves the window, the in-call menus slide away, unless a conference view
      /// popup is open and would be cut off.
      /// </summary>
      private void OnMouseLeave(object sender, MouseEventArgs e)
      {
         if (conferenceViewVisible && !conferenceView.IsAnyPopupOpen)
         {
            HideConferenceViewWhileInCall();
         }
      }

      /// <summary>
      /// While the in-call menus are visible, any pointer movement renews the conference view's
      /// activity time.
      /// </summary>
      protected override void OnPreviewMouseMove(MouseEventArgs e)
      {
         if (conferenceViewVisible)
         {
            conferenceView.ResetActiveTime();
         }
      }

      /// <summary>
      /// Reacts only to clicks on the call screen itself: the video, the presentation splitter and
      /// toggles, or the window background. If the sky menu is slid in over the call, the click
      /// slides it back out, unless an adorner popup is open. If the presentation is docked, the
      /// splitter captures the mouse so that a drag anywhere on the screen resizes the columns.
      /// </summary>
      protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
      {
         var sourceIsCallScreen = e.Source == presentationVideo ||
                                  e.Source == presentationVideoRect ||
                                  e.Source == presentationVideoSplitter ||
                                  e.Source == scrubImage ||
                                  e.Source == presentationToggle ||
                                  e.Source == remoteVideoRect ||
                                  e.Source == remoteVideo ||
                                  e.Source == this;
         if (sourceIsCallScreen)
         {
            var skyMenuVisible = hideSkyMenuButton.Visibility == Visibility.Visible;
            if (skyMenuVisible)
            {
               if (!skyMenu.IsAnyAdornerPopupOpen)
               {
                  HideInCallSkyMenu();
               }
            }
            else if (remotePresenting && remotePresentationWindow == null)
            {
               presentationVideoSplitter.CaptureMouse();
            }
         }
      }

      private void SlideSkyMenuBackOutClick(object sender, RoutedEventArgs e)
      {
         HideInCallSkyMenu();
      }


      private void HideSkyMenu()
      {
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryBoardHideSkyMenu(storyboard);
         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Toggles the corner local video between full size (1.0) and 0.35 over 0.2 s. For example,
      /// from normal the target is 0.35, and a second click goes back to 1.0. Only clicks on an
      /// Image or a TextBlock count. Handled stops the click from reaching the window's own preview
      /// handler.
      /// </summary>
      private void PlacerGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         if (!(e.Source is Image || e.Source is TextBlock))
         {
            return;
         }
         var newScale = localVideoUltraMinimized ? 1.0 : 0.35;
         var duration = new Duration(TimeSpan.FromSeconds(0.2));
         var scaleAnimationX = new DoubleAnimation(newScale, duration);
         Storyboard.SetTarget(scaleAnimationX, placerGrid);
         Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("(FrameworkElement.LayoutTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
         var scaleAnimationY = new DoubleAnimation(newScale, duration);
         Storyboard.SetTarget(scaleAnimationY, placerGrid);
         Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("(FrameworkElement.LayoutTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         storyboard.Children.Add(scaleAnimationX);
         storyboard.Children.Add(scaleAnimationY);
         BeginStoryboard(storyboard);
         // The flag flips right after the animation starts, so a click during the 0.2 s animates
         // back toward the other scale from wherever it is.
         localVideoUltraMinimized = !localVideoUltraMinimized;
         e.Handled = true;
      }

      /// <summary>
      /// If the hide button is visible, the sky menu is already on screen over a call, so only the
      /// button is collapsed. Guests never get the sky menu.
      /// </summary>
      private void ShowSkyMenu()
      {
         if (hideSkyMenuButton.Visibility == Visibility.Visible)
         {
            hideSkyMenuButton.Visibility = Visibility.Collapsed;
            return;
         }
         if (isGuest)
         {
            return;
         }

         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardShowSkyMenu(storyboard);
         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Starts the call timer and attaches pointer tracking after a 250 ms one-shot delay.
      /// connected is checked again inside the tick because the call may end before the delay runs
      /// out.
      /// </summary>
      private void PrepareCallMenu()
      {
         conferenceView.StartCallTimer();

         // By delaying 250ms the mouse move event we are trying to reduce the chances that the
         // cursor stealing will cause the popup menu that window is about to show to close quickly
         var timer = new DispatcherTimer(
            TimeSpan.FromSeconds(0.25),
            DispatcherPriority.Normal,
            (sender, e) =>
            {
               ((DispatcherTimer)sender).Stop();
               if (connected)
               {
                  MouseMove += WindowMouseMove;
               }
            },
            Dispatcher
         );
         timer.Start();
      }

      /// <summary>
      /// Does nothing if the menus are already shown or the sky menu is slid in over the call.
      /// onCompleted runs after the 0.25 s slide, which is how ConfirmThenPresent shows its popup
      /// only once the menu is in place. The presentation resizer fades in only for a video call
      /// with a remote presentation.
      /// </summary>
      private void ShowInCallMenus(EventHandler onCompleted = null)
      {
         if (conferenceViewVisible || hideSkyMenuButton.Visibility == Visibility.Visible)
         {
            return;
         }
         conferenceViewVisible = true;

         conferenceView.HideStandaloneIndicators();
         conferenceView.ShowMainArea();
         conferenceView.Visibility = Visibility.Visible;

         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardShowCallMenu(storyboard);
         if (!isGuest)
         {
            miniSkyMenu.Visibility = Visibility.Visible;
            AddToStoryboardShowMiniSkyMenu(storyboard);
         }
         if (remotePresenting && callManager.CallType == CallType.Video)
         {
            AddToStoryboardShowPresentationResizer(storyboard);
         }
         if (onCompleted != null)
         {
            storyboard.Completed += onCompleted;
         }

         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Runs at the end of a call. It stops pointer tracking, ends the conference view call, and
      /// drops the running transform and opacity animations so the elements return to their base
      /// values before being hidden.
      /// </summary>
      private void HideInCallMenus()
      {
         MouseMove -= WindowMouseMove;
         conferenceViewVisible = false;

         conferenceView.EndCall();
         // Stop bad bindings from taking effect when the Y animation completes.
         ((TranslateTransform)((TransformGroup)conferenceView.RenderTransform).Children[3]).BeginAnimation(TranslateTransform.YProperty, null);

         // Clearing the opacity animations lets the resizer controls return to their base opacity
         // instead of holding the last animated value.
         scrubImage.BeginAnimation(OpacityProperty, null);
         presentationToggle.BeginAnimation(OpacityProperty, null);
         // Stop bad bindings from taking effect when the X animation completes.
         ((TranslateTransform)((TransformGroup)miniSkyMenu.SecondaryButtons.RenderTransform).Children[3]).BeginAnimation(TranslateTransform.XProperty, null);

         miniSkyMenu.Visibility = Visibility.Hidden;
         conferenceView.Visibility = Visibility.Hidden;
      }

      /// <summary>
      /// Slides the in-call menus away and shows the standalone indicators. The completion handler
      /// reads conferenceViewVisible again: if ShowInCallMenus ran during the 0.25 s slide, the
      /// main area stays visible.
      /// </summary>
      private void HideConferenceViewWhileInCall()
      {
         if (!conferenceViewVisible)
         {
            return;
         }
         conferenceViewVisible = false;
         conferenceView.HideAnyVisiblePopups();
         conferenceView.ShowStandaloneIndicators();

         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardHideCallMenu(storyboard);
         if (!isGuest)
         {
            AddToStoryboardHideMiniSkyMenu(storyboard);
         }
         if (callManager.CallType == CallType.Video)
         {
            AddToStoryboardHidePresentationResizer(storyboard);
         }
         storyboard.Completed += delegate
         {
            if (!conferenceViewVisible)
            {
               conferenceView.HideMainArea();
            }
         };

         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Handles the string messages this window acts on. Some of them also come from this window
      /// itself: a Ctrl+Q in the presentation window sends "CloseShell", which ends up here.
      /// </summary>
      private void ProcessNotificationMessage(string msg)
      {
         switch (msg)
         {
         case "ShowInCallMenus":
            ShowInCallMenus();
            break;

         case "ConferenceViewInactive":
            HideConferenceViewWhileInCall();
            break;

         case "ActivateMainWindow":
         {
            ((IShell)this).Activate();
            break;
         }

         // Marks the close as explicit so OnClosing skips hiding to the tray.
         case "CloseShell":
            if (!isClosing)
            {
               explicitClose = true;
               Close();
            }
            break;

         case "EnterFullScreen":
            fullScreenHelper.EnterFullScreen();
            break;

         case "ExitFullScreen":
            fullScreenHelper.ExitFullScreen();
            break;
         }
      }

      /// <summary>
      /// Attached only during a call, by PrepareCallMenu, and detached in HideInCallMenus. Any real
      /// pointer movement brings the in-call menus back. ShowInCallMenus returns early when they
      /// are already shown.
      /// </summary>
      private void WindowMouseMove(object sender, MouseEventArgs e)
      {
         var currentPosition = e.GetPosition(this);
         if (currentPosition == lastPosition)
         {
            return;
         }
         lastPosition = currentPosition;
         ShowInCallMenus();
      }

      /// <summary>
      /// Binds the image's Width and Height one way to the rectangle's actual size. Setting a new
      /// binding on the same property replaces the old one, which is how the local video switches
      /// between rectangles.
      /// </summary>
      private static void BindImageWidthHeightRect(Image image, FrameworkElement rect)
      {
         BindingOperations.SetBinding(
            image,
            WidthProperty,
            new Binding("ActualWidth")
            {
               Source = rect
            }
         );
         BindingOperations.SetBinding(
            image,
            HeightProperty,
            new Binding("ActualHeight")
            {
               Source = rect
            }
         );
      }

      /// <summary>
      /// One storyboard hides the call menu, the mini sky menu and, in video calls, the
      /// presentation resizer, and slides the sky menu in. The hide button becomes visible at once
      /// and so marks the state straight away. The mini sky menu is hidden only after the slide has
      /// finished.
      /// </summary>
      private void ShowSkyMenuWhileInCall()
      {
         conferenceViewVisible = false;
         conferenceView.HideAnyVisiblePopups();

         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardHideCallMenu(storyboard);
         AddToStoryboardHideMiniSkyMenu(storyboard);
         if (callManager.CallType == CallType.Video)
         {
            AddToStoryboardHidePresentationResizer(storyboard);
         }
         AddToStoryboardShowSkyMenu(storyboard);
         hideSkyMenuButton.Visibility = Visibility.Visible;
         storyboard.Completed += delegate
         {
            miniSkyMenu.Visibility = Visibility.Hidden;
         };
         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Reverse of ShowSkyMenuWhileInCall. The hide button is collapsed only when the storyboard
      /// completes, so during the 0.25 s the sky menu still counts as shown and ShowInCallMenus
      /// keeps returning early.
      /// </summary>
      private void HideInCallSkyMenu()
      {
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryBoardHideSkyMenu(storyboard);
         AddToStoryboardShowCallMenu(storyboard);
         miniSkyMenu.Visibility = Visibility.Visible;
         AddToStoryboardShowMiniSkyMenu(storyboard);
         storyboard.Completed += delegate { hideSkyMenuButton.Visibility = Visibility.Collapsed; };
         conferenceViewVisible = true;
         conferenceView.HideStandaloneIndicators();
         conferenceView.ResetActiveTime();
         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Decides on each tick whether a mini call view should appear. If the shell is active and
      /// not minimized, any mini view is closed and the remembered foreground window is cleared.
      /// Otherwise it waits while a details popup is open, while the feature is off, while there is
      /// no foreground window, or while the foreground window is our own presentation window. After
      /// that it acts only when the foreground window has changed or the view has not yet been
      /// positioned in this call.
      /// </summary>
      private void OnInactiveTick(object sender, EventArgs e)
      {
         if (IsActive && WindowState != WindowState.Minimized)
         {
            if (miniCallView != null)
            {
               miniCallView.ClosedByUser = false;
               miniCallView.RequestClose();
            }
            // Clearing this makes the next switch to another application count as a change, even
            // if it is the same window as before.
            otherWindowHandle = IntPtr.Zero;
            return;
         }
         if (IsDetailsPopupMenuVisible)
         {
            return;
         }
         if (!isMiniCallViewEnabled)
         {
            return;
         }
         var hwnd = GetForegroundWindow();
         if (hwnd == IntPtr.Zero)
         {
            return;
         }
         if (remotePresenting && remotePresentationWindow != null &&
             hwnd == new WindowInteropHelper(remotePresentationWindow).Handle)
         {
            return;
         }
         var foregroundWindowHandleChanged = false;
         if (otherWindowHandle != hwnd)
         {
            foregroundWindowHandleChanged = true;
            otherWindowHandle = hwnd;
         }
         // Creates the view when needed with the saved geometry. Its background is a VisualBrush
         // of the remote video grid, so it mirrors the live remote video without a second video
         // channel.
         if (foregroundWindowHandleChanged || !miniCallViewPositioned)
         {
            if (miniCallView == null)
            {
               miniCallView = new MiniCallView(this);
               var brush = new VisualBrush(remoteVideoGrid);
               miniCallView.DisplayArea.Background = brush;
               miniCallView.Closed += MiniCallViewClosed;
               miniCallView.Left = miniCallViewLeft;
               miniCallView.Top = miniCallViewTop;
               miniCallView.Width = miniCallViewWidth;
               miniCallView.Height = miniCallViewHeight;
               miniCallView.WindowState = miniCallWindowState;
            }
            // Finds the taskbar edge by comparing the work area with the monitor bounds. For
            // example, with a bounds bottom of 1080 and a work area bottom of 1040 the placement
            // is Bottom. The checks run bottom, right, top, left, so the first shrunken edge wins.
            if (!miniCallViewPositioned)
            {
               var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
               var monitorInfo = new MONITORINFO();
               GetMonitorInfo(monitor, monitorInfo);
               var monitorBounds = monitorInfo.rcMonitor;
               var monitorWorkArea = monitorInfo.rcWork;
               TaskBarPlacement placement;
               if (monitorWorkArea.bottom < monitorBounds.bottom)
               {
                  placement = TaskBarPlacement.Bottom;
               }
               else if (monitorWorkArea.right < monitorBounds.right)
               {
                  placement = TaskBarPlacement.Right;
               }
               else if (monitorWorkArea.top > monitorBounds.top)
               {
                  placement = TaskBarPlacement.Top;
               }
               else if (monitorWorkArea.left > monitorBounds.left)
               {
                  placement = TaskBarPlacement.Left;
               }
               else
               {
                  placement = TaskBarPlacement.None;
               }
               // None, Top or Right place the view at the bottom-left corner. Left or Bottom place
               // it at the top-right corner. Device pixels are divided by the DPI matrix to get
               // window units.
               switch (placement)
               {
               case TaskBarPlacement.None:
               case TaskBarPlacement.Top:
               case TaskBarPlacement.Right:
                  miniCallView.Left = 0.0;
                  // For example, a monitor bottom of 1080 with M22 at 1.0 and a height of 200
                  // gives Top = 880.
                  miniCallView.Top = ((double)monitorBounds.bottom / matrix.M22) - miniCallView.Height;
                  break;

               case TaskBarPlacement.Left:
               case TaskBarPlacement.Bottom:
                  miniCallView.Left = ((double)monitorBounds.right / matrix.M11) - miniCallView.Width;
                  miniCallView.Top = 0.0;
                  break;
               }
               miniCallViewPositioned = true;
            }
            // The event is raised before Show, carrying the shell's own window state at that
            // moment.
            MiniCallViewShown(this, WindowState);
            miniCallView.Show();
            // Keeps the remote video's proportions inside the view. For example, a 640 by 360
            // remote grid gives a ratio of about 1.78, so a 300-wide view gets a display area
            // 168.75 high.
            var aspectRatio = remoteVideoGrid.ActualWidth / remoteVideoGrid.ActualHeight;
            miniCallView.DisplayArea.Width = miniCallView.ActualWidth;
            miniCallView.DisplayArea.Height = miniCallView.ActualWidth / aspectRatio;
         }
      }

      /// <summary>
      /// A close by the user turns the feature off and broadcasts the change. A close from code
      /// sets ClosedByUser false beforehand, so the setting is left alone. Either way the view's
      /// position, size and state are saved so the next view reopens where this one was, and the
      /// brush is dropped so it no longer renders the remote grid.
      /// </summary>
      private void MiniCallViewClosed(object sender, EventArgs e)
      {
         if (miniCallView.ClosedByUser)
         {
            isMiniCallViewEnabled = false;
            Messenger.Default.Send("MiniCallViewEnabledChanged");
         }
         MiniCallViewClose(this, new VrfoMiniCallViewCloseEventArgs { WindowState = WindowState, MainWindowClosed = _windowClosed });

         miniCallView.DisplayArea.Background = null;
         miniCallViewLeft = miniCallView.Left;
         miniCallViewTop = miniCallView.Top;
         miniCallViewWidth = miniCallView.ActualWidth;
         miniCallViewHeight = miniCallView.ActualHeight;
         miniCallWindowState = miniCallView.WindowState;
         miniCallView = null;
      }

      #endregion

      #region IShell Members

      /// <summary>
      /// Hides both call dialogs and clears the sky menu. If the login is not yet visible, the
      /// login overlay appears only after the sky menu has slid out. If the login is already
      /// visible nothing animates, so repeated calls do not restart the transition.
      /// </summary>
      public void NotAuthenticated()
      {
         HideIncomingCallDialog();
         HideOutgoingCallDialog();
         skyMenu.ClearAll();
         if (login.Visibility != Visibility.Visible)
         {
            var storyboard = new Storyboard();
            storyboard.Duration = duration;
            AddToStoryBoardHideSkyMenu(storyboard);
            storyboard.Completed += delegate
            {
               notificationLayer.Visibility = Visibility.Visible;
               login.Visibility = Visibility.Visible;
               login.SetInitialFocus();
            };
            BeginStoryboard(storyboard);
         }
      }

      /// <summary>
      /// Optionally brings the window forward, reconnects video if RegisterVideoSources already
      /// initialized it, and hides the login overlay. Guests stop here without a sky menu. Everyone
      /// else gets the sky menu slid in, with the search box focused once the slide ends.
      /// </summary>
      public void Authenticated(bool guest, bool activate)
      {
         if (activate)
         {
            ((IShell)this).Activate();
         }
         if (videoService.Initialized)
         {
            videoService.ReconnectVideo();
         }
         isGuest = guest;
         SetOnline();
         login.Visibility = Visibility.Hidden;
         notificationLayer.Visibility = Visibility.Hidden;
         if (isGuest)
         {
            return;
         }
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardShowSkyMenu(storyboard);
         storyboard.Completed += delegate { skyMenu.FocusSearchBox(); };
         BeginStoryboard(storyboard);
      }

      public void CloseCallablePopupMenu()
      {
         skyMenu.CallPopupMenuManager.ClosePopupMenu();
      }

      /// <summary>
      /// The tray balloon and activation happen only when the window is minimized or inactive. The
      /// tray Tag is cleared so that a click on this balloon is not treated as a chat message in
      /// TrayBalloonTipClicked.
      /// </summary>
      public void ShowIncomingCallDialog(string balloonTipText)
      {
         skyMenu.CallPopupMenuManager.ClosePopupMenu();
         if (WindowState == WindowState.Minimized || !IsActive)
         {
            taskTrayIcon.Tag = null;
            taskTrayIcon.ShowNotification(TextResolver.Get("IncomingCall2"), balloonTipText, NotificationIcon.Info);
            ((IShell)this).Activate();
         }
         skyMenu.HidePopupMenus();
         HideOutgoingCallDialog();
         notificationLayer.Visibility = Visibility.Visible;
         incomingCallDialog.Visibility = Visibility.Visible;
         incomingCallDialog.FocusAnswerButton();
      }

      /// <summary>
      /// Moves focus to the first focusable element inside the outgoing call dialog.
      /// </summary>
      public void ShowOutgoingCallDialog()
      {
         notificationLayer.Visibility = Visibility.Visible;
         outgoingCallDialog.Visibility = Visibility.Visible;
         outgoingCallDialog.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
      }

      /// <summary>
      /// Ignores repeated calls. In order: dialogs are hidden, the sky menu slides away (not for
      /// guests), pointer tracking is scheduled, the in-call menus appear, the mini view is marked
      /// to be placed again, the inactive timer starts, and then ConnectedComplete is raised.
      /// </summary>
      public void Connected()
      {
         if (connected)
         {
            return;
         }
         connected = true;
         taskTrayIcon.ClearNotifications();
         HideIncomingCallDialog();
         HideOutgoingCallDialog();
         if (!isGuest)
         {
            HideSkyMenu();
         }
         PrepareCallMenu();
         ShowInCallMenus();
         miniCallViewPositioned = false;
         windowInactiveTimer.Start();

         ConnectedComplete(this, EventArgs.Empty);
      }

      /// <summary>
      /// Ignores calls when no call is connected. The timer is stopped before the mini view is
      /// closed, so OnInactiveTick cannot reopen it. The in-call menus are then removed and the sky
      /// menu shown.
      /// </summary>
      public void Disconnected()
      {
         if (!connected)
         {
            return;
         }
         connected = false;
         HideIncomingCallDialog();
         HideOutgoingCallDialog();
         windowInactiveTimer.Stop();
         if (miniCallView != null)
         {
            miniCallView.RequestClose();
         }
         HideInCallMenus();
         ShowSkyMenu();
      }

      /// <summary>
      /// Both dialogs share notificationLayer. The layer is hidden only when this dialog was
      /// actually visible, so calling this while the dialog is hidden changes nothing.
      /// </summary>
      public void HideIncomingCallDialog()
      {
         if (incomingCallDialog.Visibility == Visibility.Visible)
         {
            incomingCallDialog.Visibility = Visibility.Hidden;
            notificationLayer.Visibility = Visibility.Hidden;
         }
      }

      public void HideOutgoingCallDialog()
      {
         if (outgoingCallDialog.Visibility == Visibility.Visible)
         {
            outgoingCallDialog.Visibility = Visibility.Hidden;
            notificationLayer.Visibility = Visibility.Hidden;
         }
      }

      /// <summary>
      /// Passes straight through to the conference view's call timer.
      /// </summary>
      public void ResetCallStartTime()
      {
         conferenceView.ResetCallStartTime();
      }

      /// <summary>
      /// Initializes the video service only once, with the window handle and the three video
      /// images. A "/d" command-line argument opens the debug console first.
      /// </summary>
      public void RegisterVideoSources()
      {
         if (!videoService.Initialized)
         {
            if (Environment.GetCommandLineArgs().Contains("/d"))
            {
               videoService.ShowDebugConsole();
            }
            var handle = new WindowInteropHelper(this).Handle;
            videoService.Initialize(handle, localVideo, remoteVideo, presentationVideo);
         }
      }

      public void StartLocalVideo()
      {
         videoService.StartRendering(VideoSource.Local);
      }

      /// <summary>
      /// Throws if a presentation is already running. In a non-video call the presentation takes
      /// the middle area where remote video would be. In a video call it opens as a docked column
      /// whose width animates from 0 to presentationVideoColGridLength (3* at first), with the
      /// splitter and toggle shown.
      /// </summary>
      public void StartRemotePresentation()
      {
         if (remotePresenting)
         {
            throw new InvalidOperationException();
         }
         remotePresenting = true;
         if (callManager.CallType != CallType.Video)
         {
            // Our remote presentation appears in the middle like remote video
            // appears in point-to-point calls.
            //
            // Cache the current column widths.  Create the tiny
            // remote video column and black its background, so that the
            // remote video background looks the same as the other content
            // area backgounds.  Create an animation that will expand the
            // presentation video column.
            cachedPresentationVideoColWidth = presentationVideoCol.Width;
            cachedRemoteVideoColWidth = remoteVideoCol.Width;
            remoteVideoCol.Width = new GridLength(0.01, GridUnitType.Star);
            remoteVideoGrid.Background = Brushes.Black;
            var storyboard = new Storyboard();
            storyboard.Duration = duration;
            var gridLengthAnimation = new GridLengthAnimation();
            gridLengthAnimation.From = new GridLength(0, GridUnitType.Star);
            gridLengthAnimation.To = new GridLength(1, GridUnitType.Star);
            gridLengthAnimation.Duration = duration;
            Storyboard.SetTarget(gridLengthAnimation, presentationVideoCol);
            Storyboard.SetTargetProperty(
               gridLengthAnimation,
               new PropertyPath("Width")
            );
            storyboard.Children.Add(gridLengthAnimation);
            remoteVideoGrid.Visibility = Visibility.Visible;
            storyboard.Completed += delegate
            {
               // The animation is cleared first because a finished animation keeps holding the
               // value, which would hide the plain width set below. The final widths are 1* for
               // the presentation and 0* for the remote column.
               presentationVideoCol.BeginAnimation(
                  ColumnDefinition.WidthProperty, null
               );

               // Set the actual values.
               presentationVideoCol.Width = new GridLength(1, GridUnitType.Star);
               remoteVideoCol.Width = new GridLength(0, GridUnitType.Star);
               PresentationVideoResizeCompleted(this, EventArgs.Empty);
            };
            videoService.StartRendering(VideoSource.Presentation);
            BeginStoryboard(storyboard);
            return;
         }

         var dockedStoryboard = new Storyboard();
         dockedStoryboard.Duration = duration;
         var dockedAnimation = new GridLengthAnimation();
         dockedAnimation.From = new GridLength(0, GridUnitType.Star);
         dockedAnimation.To = presentationVideoColGridLength;
         dockedAnimation.Duration = duration;
         Storyboard.SetTarget(
            dockedAnimation, presentationVideoCol
         );
         Storyboard.SetTargetProperty(
            dockedAnimation,
            new PropertyPath("Width")
         );
         dockedStoryboard.Children.Add(dockedAnimation);
         dockedStoryboard.Completed += delegate
         {
            presentationVideoCol.BeginAnimation(ColumnDefinition.WidthProperty, null);

            // Set the actual value.
            presentationVideoCol.Width = presentationVideoColGridLength;
            PresentationVideoResizeCompleted(this, EventArgs.Empty);
         };
         // The resizer fades in only if the in-call menus are already showing. Otherwise
         // ShowInCallMenus fades it in later.
         presentationVideoSplitter.Visibility = Visibility.Visible;
         videoService.StartRendering(VideoSource.Presentation);
         if (conferenceViewVisible)
         {
            AddToStoryboardShowPresentationResizer(dockedStoryboard);
         }
         BeginStoryboard(dockedStoryboard);
         presentationToggle.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Throws if already presenting. Rendering starts first, then the window is built with its
      /// own Image on the presentation channel, placed at the given position, and shown.
      /// </summary>
      public void StartRemotePresentationInWindow(WindowPosition windowPosition)
      {
         if (windowPosition == null)
         {
            throw new ArgumentNullException("windowPosition");
         }
         if (remotePresenting)
         {
            throw new InvalidOperationException();
         }
         remotePresenting = true;
         videoService.StartRendering(VideoSource.Presentation);

         CreateRemotePresentationWindow();

         windowPosition.PositionWindow(remotePresentationWindow);
         remotePresentationWindow.Show();
         presentationToggle.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Ctrl+Q inside the presentation window closes the whole shell, going through the
      /// explicit-close path instead of hiding to the tray.
      /// </summary>
      private void RemotePresentationWindowKeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
         {
            Messenger.Default.Send("CloseShell");
         }
      }

      /// <summary>
      /// Needs a running presentation that is still docked, and throws otherwise. The current
      /// docked width is saved for RestoreRemotePresentation, the column is collapsed to 0*, and a
      /// remote column of exactly 0 is widened to 0.01*. TransitionPresentationState then fades the
      /// scrub image and keeps the toggle visible.
      /// </summary>
      public void MoveRemotePresentationToWindow(WindowPosition windowPosition)
      {
         if (windowPosition == null)
         {
            throw new ArgumentNullException("windowPosition");
         }
         if (!remotePresenting || remotePresentationWindow != null)
         {
            throw new InvalidOperationException();
         }

         CreateRemotePresentationWindow();

         windowPosition.PositionWindow(remotePresentationWindow);
         remotePresentationWindow.Show();

         presentationVideoSplitter.ReleaseMouseCapture();
         presentationVideoSplitter.Visibility = Visibility.Collapsed;

         presentationVideoColGridLength = presentationVideoCol.Width;
         presentationVideoCol.Width = new GridLength(0, GridUnitType.Star);
         if (remoteVideoCol.Width.Value == 0)
         {
            remoteVideoCol.Width = new GridLength(0.01, GridUnitType.Star);
         }

         TransitionPresentationState(Visibility.Visible);
      }

      /// <summary>
      /// Builds a black window holding one top-aligned Image in a Grid and adds that Image as an
      /// extra output of the presentation channel. RestoreRemotePresentation and
      /// StopRemotePresentation depend on the image being Children[0] of that Grid.
      /// </summary>
      private void CreateRemotePresentationWindow()
      {
         remotePresentationWindow = new Window();

         remotePresentationWindow.Background = Brushes.Black;
         remotePresentationWindow.Title = TextResolver.Get("Presentation");

         var image = new Image { VerticalAlignment = VerticalAlignment.Top };
         videoService.AddImageToChannel(image, VideoSource.Presentation);
         var grid = new Grid();
         grid.Children.Add(image);
         remotePresentationWindow.Content = grid;
         remotePresentationWindow.KeyDown += RemotePresentationWindowKeyDown;
         remotePresentationWindow.Closed += RemotePresentationWindowClosed;
         remotePresentationWindow.Activated += RemotePresentationWindowActivated;
      }

      /// <summary>
      /// Throws unless a presentation is running. With closeRemotePresentationWindow true, the
      /// window must exist. Its position is captured and returned, and its Closed handler is
      /// removed before Close so that no "RemotePresentationWindowClosed" message is sent. The
      /// docked column then animates from 0 back to the saved width. The return value is null when
      /// the window was not closed here.
      /// </summary>
      public WindowPosition RestoreRemotePresentation(bool closeRemotePresentationWindow)
      {
         if (!remotePresenting)
         {
            throw new InvalidOperationException();
         }
         WindowPosition windowPosition = null;
         if (closeRemotePresentationWindow)
         {
            if (remotePresentationWindow == null)
            {
               throw new InvalidOperationException();
            }
            windowPosition = new WindowPosition(remotePresentationWindow);
            remotePresentationWindow.Closed -= RemotePresentationWindowClosed;
            var gridContent = (Grid)remotePresentationWindow.Content;
            videoService.RemoveImageFromChannel((Image)gridContent.Children[0], VideoSource.Presentation);
            remotePresentationWindow.Close();
            remotePresentationWindow = null;
         }
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         var gridLengthAnimation = new GridLengthAnimation();
         gridLengthAnimation.From = new GridLength(0, GridUnitType.Star);
         gridLengthAnimation.To = presentationVideoColGridLength;
         gridLengthAnimation.Duration = duration;
         Storyboard.SetTarget(
            gridLengthAnimation,
            presentationVideoCol
         );
         Storyboard.SetTargetProperty(
            gridLengthAnimation,
            new PropertyPath("Width")
         );
         storyboard.Children.Add(gridLengthAnimation);
         storyboard.Completed += delegate
         {
            presentationVideoCol.BeginAnimation(ColumnDefinition.WidthProperty, null);

            // Set the actual value.
            presentationVideoCol.Width = presentationVideoColGridLength;
            PresentationVideoResizeCompleted(this, EventArgs.Empty);
         };
         presentationVideoSplitter.Visibility = Visibility.Visible;
         if (conferenceViewVisible)
         {
            AddToStoryboardShowPresentationResizer(storyboard);
         }
         BeginStoryboard(storyboard);
         return windowPosition;
      }

      /// <summary>
      /// Throws unless a presentation is running. In a non-video call, rendering stops and the
      /// cached column widths come back. In a video call, any separate window is closed without the
      /// closed message and its position is returned, rendering stops, the splitter releases
      /// capture, the docked column collapses, and the toggle is hidden.
      /// </summary>
      public WindowPosition StopRemotePresentation()
      {
         if (!remotePresenting)
         {
            throw new InvalidOperationException();
         }
         WindowPosition windowPosition = null;
         remotePresenting = false;

         if (callManager.CallType != CallType.Video)
         {
            videoService.StopRendering(VideoSource.Presentation);
            remoteVideoGrid.Background = Brushes.Transparent;

            // Clear the Width animation so that we can set the widths.
            presentationVideoCol.BeginAnimation(ColumnDefinition.WidthProperty, null);
            presentationVideoCol.Width = cachedPresentationVideoColWidth;
            remoteVideoCol.Width = cachedRemoteVideoColWidth;
         }
         else
         {
            if (remotePresentationWindow != null)
            {
               windowPosition = new WindowPosition(remotePresentationWindow);
               remotePresentationWindow.Closed -= RemotePresentationWindowClosed;
               var gridContent = (Grid)remotePresentationWindow.Content;
               videoService.RemoveImageFromChannel((Image)gridContent.Children[0], VideoSource.Presentation);
               remotePresentationWindow.Close();
               remotePresentationWindow = null;
            }

            videoService.StopRendering(VideoSource.Presentation);

            presentationVideoSplitter.ReleaseMouseCapture();

            // Only a visible splitter means the column is docked and its width is worth saving.
            // When the presentation was in a window, MoveRemotePresentationToWindow already saved
            // the width.
            if (presentationVideoSplitter.Visibility != Visibility.Collapsed)
            {
               presentationVideoSplitter.Visibility = Visibility.Collapsed;
               presentationVideoColGridLength = presentationVideoCol.Width;
               presentationVideoCol.Width = new GridLength(0, GridUnitType.Star);
            }
            if (remoteVideoCol.Width.Value == 0)
            {
               remoteVideoCol.Width = new GridLength(0.01, GridUnitType.Star);
            }
            TransitionPresentationState(Visibility.Hidden);
         }

         return windowPosition;
      }

      /// <summary>
      /// The local video starts moving to the corner before remote rendering begins, so both
      /// changes show together.
      /// </summary>
      public void StartRemoteVideo()
      {
         ArrangeVideoImagesForCall();
         videoService.StartRendering(VideoSource.Remote);
      }

      /// <summary>
      /// Stops rendering before moving the local video back to full size.
      /// </summary>
      public void StopRemoteVideo()
      {
         videoService.StopRendering(VideoSource.Remote);
         RestoreVideoImagesArrangement();
      }

      /// <summary>
      /// Each ShowSkyMenu method below selects a tab and then slides the sky menu over the call.
      /// Only ShowSkyMenuChat also works outside a call.
      /// </summary>
      public void ShowSkyMenuFavorites()
      {
         skyMenu.SelectFavorites();
         ShowSkyMenuWhileInCall();
      }

      public void ShowSkyMenuMeeting()
      {
         skyMenu.SelectMeeting();
         ShowSkyMenuWhileInCall();
      }

      public void ShowSkyMenuDirectory()
      {
         skyMenu.SelectDirectory();
         ShowSkyMenuWhileInCall();
      }

      public void ShowSkyMenuRecents()
      {
         skyMenu.SelectRecents();
         ShowSkyMenuWhileInCall();
      }

      /// <summary>
      /// Outside a call there are no in-call menus to hide, so the sky menu simply slides in.
      /// </summary>
      public void ShowSkyMenuChat()
      {
         skyMenu.SelectChat();
         if (connected)
         {
            ShowSkyMenuWhileInCall();
            return;
         }
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         AddToStoryboardShowSkyMenu(storyboard);
         BeginStoryboard(storyboard);
      }

      public void ShowSkyMenuViewRecordings()
      {
         skyMenu.SelectViewRecordings();
         ShowSkyMenuWhileInCall();
      }

      public void ShowSkyMenuInvite()
      {
         skyMenu.SelectInvite();
         ShowSkyMenuWhileInCall();
      }

      /// <summary>
      /// Setting the current value again does nothing. Each state sets the camera overlays, except
      /// TurnedOffByUser, which only shows its own grid and leaves the other overlays as the
      /// previous state left them. WndProc also reads this value and forwards power events only
      /// while it is On.
      /// </summary>
      public LocalCameraState LocalCameraState
      {
         get
         {
            return localCameraState;
         }
         set
         {
            if (localCameraState == value)
            {
               return;
            }
            localCameraState = value;
            switch (localCameraState)
            {
            case LocalCameraState.Undefined:
               logger.Warn("UpdateLocalCameraState() was passed LocalCameraState.Indeterminate");
               break;

            case LocalCameraState.UserNotLoggedin:
               userTurnedCamOffGrid.Visibility = Visibility.Hidden;
               cameraOffGrid.Background = Brushes.Black;
               cameraOffTextBlock.Text = null;
               voiceCallTextBlock.Text = null;
               localVideo.Visibility = Visibility.Hidden;
               cameraOffGrid.Visibility = Visibility.Visible;
               break;

            case LocalCameraState.TurnedOffByUser:
               userTurnedCamOffGrid.Visibility = Visibility.Visible;
               break;

            case LocalCameraState.NoCameraAvailable:
               userTurnedCamOffGrid.Visibility = Visibility.Hidden;
               cameraOffGrid.Background = Brushes.Black;
               cameraOffTextBlock.Text = TextResolver.Get("NoCameraAvailable");
               voiceCallTextBlock.Text = null;
               localVideo.Visibility = Visibility.Hidden;
               cameraOffGrid.Visibility = Visibility.Visible;
               break;

            case LocalCameraState.On:
               userTurnedCamOffGrid.Visibility = Visibility.Hidden;
               cameraOffGrid.Visibility = Visibility.Hidden;
               localVideo.Visibility = Visibility.Visible;
               break;

            case LocalCameraState.Off:
            // Off and OffVoiceCall share one layout. Only OffVoiceCall adds the voice call
            // caption.
            case LocalCameraState.OffVoiceCall:
               userTurnedCamOffGrid.Visibility = Visibility.Hidden;
               cameraOffGrid.Background = new SolidColorBrush(
                  Color.FromRgb(0x00, 0x00, 0x51)
               );
               cameraOffTextBlock.Text = TextResolver.Get("CameraOff");
               voiceCallTextBlock.Text =
                  localCameraState == LocalCameraState.OffVoiceCall
                     ? TextResolver.Get("VoiceCall")
                     : null;
               localVideo.Visibility = Visibility.Hidden;
               cameraOffGrid.Visibility = Visibility.Visible;
               break;
            }
         }
      }

      /// <summary>
      /// The message rides in the tray icon's Tag, so a click on the balloon can open it in
      /// TrayBalloonTipClicked.
      /// </summary>
      public void ShowChatMessageBalloon(InboundChatMessage message)
      {
         taskTrayIcon.Tag = message;
         taskTrayIcon.ShowNotification(message.Sender.Name, message.Text, NotificationIcon.Info);
      }

      /// <summary>
      /// True whenever the in-call menus are not shown, which includes the time outside a call.
      /// </summary>
      public bool IsSkyMenuVisible
      {
         get
         {
            return !conferenceViewVisible;
         }
      }

      /// <summary>
      /// Marks the sky menu offline and clears any tray balloon that is still showing.
      /// </summary>
      public void SetOffline()
      {
         skyMenu.SetOffline();
         HideBalloonTip();
      }

      private void SetOnline()
      {
         skyMenu.SetOnline();
      }

      /// <summary>
      /// If the in-call menus are visible, the confirmation popup opens at once. Otherwise the
      /// activity time is reset and the popup opens only after the menus finish sliding in, so it
      /// appears over a settled menu.
      /// </summary>
      public void ConfirmThenPresent()
      {
         if (conferenceViewVisible)
         {
            conferenceView.ShowPresentScreenConfirmationPopup();
         }
         else
         {
            conferenceView.ResetActiveTime();
            ShowInCallMenus(delegate { conferenceView.ShowPresentScreenConfirmationPopup(); });
         }
      }

      public void ScrollMeetingIntoView(object dataContext)
      {
         skyMenu.ScrollMeetingIntoView(dataContext);
      }

      public void ScrollContactIntoView(object dataContext)
      {
         skyMenu.ScrollContactIntoView(dataContext);
      }

      public bool IsDetailsPopupMenuVisible
      {
         get
         {
            return skyMenu.IsDetailsPopupMenuVisible;
         }
      }

      public void HidePopupMenus()
      {
         skyMenu.HidePopupMenus();
      }

      public void HideMeetingPopupMenu()
      {
         skyMenu.HideMeetingPopupMenu();
      }

      public void HideContactsPopupMenu()
      {
         skyMenu.HideContactsPopupMenu();
      }

      /// <summary>
      /// An explicit interface implementation; code in this class casts to IShell to reach it
      /// instead of Window.Activate. It makes a tray-hidden window visible, restores it from
      /// Minimized, and activates it. If activation throws, it tries Show and Activate once more
      /// and logs any failure. WindowStateChanged is raised and _windowClosed cleared in every
      /// case.
      /// </summary>
      void IShell.Activate()
      {
         Visibility = Visibility.Visible;
         if (WindowState == WindowState.Minimized)
         {
            WindowState = WindowState.Normal;
         }
         try
         {
            Activate();
         }
         catch (InvalidOperationException e)
         {
            // if the window has been closed by the user, Activate() will throw
            logger.Warn(e, "InvalidOperationException activating shell, trying Show()");
            try
            {
               Show();
               Activate();
            }
            catch (Exception ex)
            {
               logger.Error(ex, "Failed to recover from Activate exception");
            }
         }

         WindowStateChanged(this, new VrfoStateChangeEventArgs { WindowState = WindowState, Connected = connected, MiniCallViewEnabled = IsMiniCallViewEnabled, MiniCallViewShown = miniCallView != null });

         _windowClosed = false;
      }

      public void ShowMissedCallBalloon(string text)
      {
         taskTrayIcon.Tag = null;
         taskTrayIcon.ShowNotification(TextResolver.Get("MissedCall2"), text, NotificationIcon.Info);
      }

      /// <summary>
      /// For example, a count of 1 uses the "OneMissedCall" text, and a count of 3 uses
      /// "MissedCalls" formatted with 3. The tooltip is the app name, a colon, and that text.
      /// </summary>
      public void ShowMissedCallsInTray(int count)
      {
         var bitmap = new BitmapImage(new Uri("pack://application:,,,/PeltaNo.Sky.Presentation;component/Resources/Images/Tray icon missed.ico"));
         taskTrayIcon.IconSource = bitmap;
         var missedCallString = count == 1 ? TextResolver.Get("OneMissedCall") : TextResolver.Get("MissedCalls", count);
         taskTrayIcon.ToolTipText = string.Format("{0}: {1}", TextResolver.AppName, missedCallString);
      }

      /// <summary>
      /// Puts back the normal icon and the plain app-name tooltip. TrayBalloonTipClicked calls this
      /// on every balloon click.
      /// </summary>
      public void ResetTrayIcon()
      {
         var bitmap = new BitmapImage(new Uri("pack://application:,,,/PeltaNo.Sky.Presentation;component/Resources/Images/Tray icon.ico"));
         taskTrayIcon.IconSource = bitmap;
         taskTrayIcon.ToolTipText = TextResolver.AppName;
      }

      public void HideBalloonTip()
      {
         taskTrayIcon.ClearNotifications();
      }

      /// <summary>
      /// Turning the feature off closes an open view, which keeps its ClosedByUser value. Turning
      /// it on opens nothing by itself: the next inactive tick does.
      /// </summary>
      public bool IsMiniCallViewEnabled
      {
         get
         {
            return isMiniCallViewEnabled;
         }
         set
         {
            if (isMiniCallViewEnabled == value)
            {
               return;
            }
            isMiniCallViewEnabled = value;

            if (!isMiniCallViewEnabled && miniCallView != null)
            {
               miniCallView.RequestClose();
            }
         }
      }

      /// <summary>
      /// The notification slides in to X = 0, and HideEndCallNotification slides it back to 270.
      /// Each flag is set as soon as the slide starts, so repeated calls are ignored. The feedback
      /// view model is destroyed only after the slide-out has finished.
      /// </summary>
      public void ShowEndCallNotification()
      {
         if (endCallNotificationVisible)
         {
            return;
         }
         endCallNotificationView.StartTimer();
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         var doubleAnimation = new DoubleAnimation(0, duration);
         Storyboard.SetTarget(doubleAnimation, endCallNotificationView);
         Storyboard.SetTargetProperty(
            doubleAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(doubleAnimation);
         BeginStoryboard(storyboard);
         endCallNotificationVisible = true;
      }

      public void HideEndCallNotification()
      {
         if (!endCallNotificationVisible)
         {
            return;
         }
         endCallNotificationView.StopTimer();
         var storyboard = new Storyboard();
         storyboard.Duration = duration;
         var doubleAnimation = new DoubleAnimation(270, duration);
         Storyboard.SetTarget(doubleAnimation, endCallNotificationView);
         Storyboard.SetTargetProperty(
            doubleAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(doubleAnimation);
         storyboard.Completed += delegate
         {
            Messenger.Default.Send("DestroyCallFeedbackViewModel");
         };
         BeginStoryboard(storyboard);
         endCallNotificationVisible = false;
      }

      /// <summary>
      /// The result starts from the list that Utility.Screen.AllScreens returns, and the filtered
      /// input entries are appended to it. The shell window and the separate presentation window
      /// are skipped only for non-desktop entries, matched by handle. Any entry named "Program
      /// Manager" is skipped whatever its kind. An empty input returns the screen list unchanged.
      /// </summary>
      public List<PresentationEntry> GetAdjustedPresentationEntries(List<PresentationEntry> entries)
      {
         var adjustedEntries = (List<PresentationEntry>)Utility.Screen.AllScreens;
         var shellHandle = new WindowInteropHelper(this).Handle;
         IntPtr? remotePresentationHandle = null;
         if (remotePresenting && remotePresentationWindow != null)
         {
            remotePresentationHandle = new WindowInteropHelper(remotePresentationWindow).Handle;
         }
         foreach (var entry in entries)
         {
            if (!entry.IsDesktopWindow)
            {
               if (entry.Hwnd == shellHandle)
               {
                  continue;
               }
            }
            if (entry.Name == "Program Manager")
            {
               continue;
            }
            if (!entry.IsDesktopWindow)
            {
               if (remotePresentationHandle != null)
               {
                  if (entry.Hwnd == remotePresentationHandle.Value)
                  {
                     continue;
                  }
               }
            }
            adjustedEntries.Add(entry);
         }
         return adjustedEntries;
      }

      /// <summary>
      /// Showing only reveals the chat arrow. Hiding collapses the arrow and undoes its state: the
      /// pulse and rotation animations are dropped, the tooltip goes back to "ShowChat", the column
      /// width animation is cleared, and the area counts as collapsed again.
      /// </summary>
      public bool InCallChatMessagesShouldBeVisible
      {
         get
         {
            return inCallChatMessagesShouldBeVisible;
         }
         set
         {
            if (inCallChatMessagesShouldBeVisible == value)
            {
               return;
            }
            inCallChatMessagesShouldBeVisible = value;
            if (inCallChatMessagesShouldBeVisible)
            {
               chatArrowButton.Visibility = Visibility.Visible;
               return;
            }
            chatArrowButton.Visibility = Visibility.Collapsed;
            chatArrowButton.BeginAnimation(OpacityProperty, null);
            var rotateTransform = (RotateTransform)((TransformGroup)chatArrowButtonImage.RenderTransform).Children[2];
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            chatArrowButton.ToolTip = TextResolver.Get("ShowChat");
            chatMessagesColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            inCallChatExpanded = false;
         }
      }

      /// <summary>
      /// Derived from the arrow's visibility, not from inCallChatMessagesShouldBeVisible.
      /// </summary>
      public bool InCallChatMessagesAreVisible
      {
         get
         {
            return chatArrowButton.Visibility == Visibility.Visible;
         }
      }

      public void StretchSkyMenu()
      {
         skyMenu.HorizontalAlignment = HorizontalAlignment.Stretch;
      }

      public void StopStretchingSkyMenu()
      {
         skyMenu.HorizontalAlignment = HorizontalAlignment.Left;
      }

      public void ShowChatSelectList()
      {
         skyMenu.ShowChatSelectList();
      }

      public void HideChatSelectList()
      {
         skyMenu.HideChatSelectList();
      }

      /// <summary>
      /// Pulses the chat arrow's opacity from 1.0 to 0.35 and back every 1.2 s, forever, until
      /// expanding the chat or hiding the arrow clears the animation. Nothing happens while the
      /// chat is already expanded.
      /// </summary>
      public void NotifyInCallChatMessageReceived()
      {
         if (inCallChatExpanded)
         {
            return;
         }
         var storyboard = new Storyboard();
         storyboard.Duration = new Duration(TimeSpan.FromSeconds(1.2));
         storyboard.RepeatBehavior = RepeatBehavior.Forever;
         storyboard.AutoReverse = true;
         var opacityAnimation = new DoubleAnimation(1.0, 0.35, storyboard.Duration);
         Storyboard.SetTarget(opacityAnimation, chatArrowButton);
         Storyboard.SetTargetProperty(
            opacityAnimation, new PropertyPath("(UIElement.Opacity)"));
         storyboard.Children.Add(opacityAnimation);
         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Only expands. An already expanded area is left as it is, unlike the arrow button, which
      /// toggles.
      /// </summary>
      public void SlideIncallChatAreaIn()
      {
         if (inCallChatExpanded)
         {
            return;
         }
         SlideIncallChatAreaInOrOut();
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Animates the local video over 0.25 s from its canvas position to the placer grid's
      /// position and size, measured in layer0Grid. When it completes, the video and camera-off
      /// grid are moved into the placer, their size is bound to the minimized rectangle, the remote
      /// grid is shown, and clicking the placer starts toggling the scale. Begin with
      /// isControllable true lets RestoreVideoImagesArrangement stop the storyboard.
      /// </summary>
      private void ArrangeVideoImagesForCall()
      {
         if (videoImagesArrangedForCall)
         {
            return;
         }
         var point = placerGrid.TranslatePoint(new Point(0, 0), layer0Grid);
         var width = placerGrid.ActualWidth;
         var height = placerGrid.ActualHeight;
         var leftAnimation = new DoubleAnimation(point.X, duration);
         var topAnimation = new DoubleAnimation(point.Y, duration);
         var widthAnimation = new DoubleAnimation(width, duration);
         var heightAnimation = new DoubleAnimation(height, duration);
         Storyboard.SetTarget(leftAnimation, localVideo);
         Storyboard.SetTarget(topAnimation, localVideo);
         Storyboard.SetTarget(widthAnimation, localVideo);
         Storyboard.SetTarget(heightAnimation, localVideo);
         Storyboard.SetTargetProperty(leftAnimation, new PropertyPath("(Canvas.Left)"));
         Storyboard.SetTargetProperty(topAnimation, new PropertyPath("(Canvas.Top)"));
         Storyboard.SetTargetProperty(widthAnimation, new PropertyPath("Width"));
         Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("Height"));
         localVideoMinimizeStoryboard = new Storyboard();
         localVideoMinimizeStoryboard.Duration = duration;
         localVideoMinimizeStoryboard.Children.Add(leftAnimation);
         localVideoMinimizeStoryboard.Children.Add(topAnimation);
         localVideoMinimizeStoryboard.Children.Add(widthAnimation);
         localVideoMinimizeStoryboard.Children.Add(heightAnimation);
         localVideoMinimizeStoryboard.Completed += delegate
         {
            // Each element is removed from its old parent before being added to the new one,
            // because a WPF element can have only one parent.
            videoAnimationCanvas.Children.Remove(localVideo);
            layer0Grid.Children.Remove(cameraOffGrid);
            placerGrid.Children.Add(localVideo);
            placerGrid.Children.Add(cameraOffGrid);

            cameraOffGrid.VerticalAlignment = VerticalAlignment.Bottom;
            localVideo.VerticalAlignment = VerticalAlignment.Bottom;

            // Now bind the camera off grid's height to the local video's height,
            // so that when we scale it up or down they remain the same.
            var binding = new Binding("ActualHeight");
            binding.Source = localVideo;
            BindingOperations.SetBinding(cameraOffGrid, HeightProperty, binding);

            // Clear all the values set by the animations.
            localVideo.BeginAnimation(WidthProperty, null);
            localVideo.BeginAnimation(HeightProperty, null);
            localVideo.BeginAnimation(Canvas.LeftProperty, null);
            localVideo.BeginAnimation(Canvas.TopProperty, null);

            BindImageWidthHeightRect(localVideo, localVideoMinimizedRect);

            remoteVideoGrid.Visibility = Visibility.Visible;

            placerGrid.PreviewMouseLeftButtonDown += PlacerGridPreviewMouseLeftButtonDown;
            localVideoMinimizeStoryboard = null;
         };
         localVideoMinimizeStoryboard.Begin(this, true);
         videoImagesArrangedForCall = true;
      }

      /// <summary>
      /// If the arrange animation is still running, stopping it drops the animated values. Its
      /// Completed handler then never runs and nothing has been moved, so only the flag needs
      /// resetting. Otherwise the moves, alignments and bindings are undone, the click handler is
      /// removed, and the scale animations are cleared so the placer is back at full size.
      /// </summary>
      private void RestoreVideoImagesArrangement()
      {
         if (!videoImagesArrangedForCall)
         {
            return;
         }
         if (localVideoMinimizeStoryboard != null)
         {
            localVideoMinimizeStoryboard.Stop(this);
            localVideoMinimizeStoryboard = null;
            videoImagesArrangedForCall = false;
            return;
         }
         remoteVideoGrid.Visibility = Visibility.Hidden;
         placerGrid.Children.Remove(localVideo);
         placerGrid.Children.Remove(cameraOffGrid);
         videoAnimationCanvas.Children.Add(localVideo);
         layer0Grid.Children.Add(cameraOffGrid);

         cameraOffGrid.VerticalAlignment = VerticalAlignment.Stretch;
         localVideo.VerticalAlignment = VerticalAlignment.Top;

         // Now unbind the camera off grid's height from the local video's height,
         // so that when we scale it up or down they do not remain the same.
         BindingOperations.ClearBinding(cameraOffGrid, HeightProperty);

         BindImageWidthHeightRect(localVideo, localVideoRect);
         placerGrid.PreviewMouseLeftButtonDown -= PlacerGridPreviewMouseLeftButtonDown;
         localVideoUltraMinimized = false;
         var scaleTransform = (ScaleTransform)((TransformGroup)placerGrid.LayoutTransform).Children[0];
         scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
         scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
         videoImagesArrangedForCall = false;
      }

      /// <summary>
      /// Slides the conference view up from 126 units below its place to 0 over 0.25 s.
      /// AddToStoryboardHideCallMenu runs the same path in reverse.
      /// </summary>
      private void AddToStoryboardShowCallMenu(Storyboard storyboard)
      {
         var doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               CallMenuButtonAreaHeight,
               keyTimeZero
            )
         );
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            doubleAnimationUsingKeyFrames,
            conferenceView
         );
         Storyboard.SetTargetProperty(
            doubleAnimationUsingKeyFrames,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)")
         );
         storyboard.Children.Add(doubleAnimationUsingKeyFrames);
      }

      private void AddToStoryboardHideCallMenu(Storyboard storyboard)
      {
         var doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeZero
            )
         );
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               CallMenuButtonAreaHeight,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            doubleAnimationUsingKeyFrames, conferenceView);
         Storyboard.SetTargetProperty(
            doubleAnimationUsingKeyFrames,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)")
         );
         storyboard.Children.Add(doubleAnimationUsingKeyFrames);
      }

      /// <summary>
      /// Visibility becomes Visible at the start and X slides from its current value to 0. The hide
      /// variant sets Hidden only at 0.25 s, after sliding to minus the menu's current width, so
      /// the menu stays visible while it moves.
      /// </summary>
      private void AddToStoryboardShowSkyMenu(Storyboard storyboard)
      {
         var objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
         objectAnimationUsingKeyFrames.KeyFrames.Add(
            new DiscreteObjectKeyFrame(
               Visibility.Visible,
               keyTimeZero
            )
         );
         Storyboard.SetTarget(
            objectAnimationUsingKeyFrames,
            skyMenu
         );
         Storyboard.SetTargetProperty(
            objectAnimationUsingKeyFrames, new PropertyPath("Visibility"));
         storyboard.Children.Add(objectAnimationUsingKeyFrames);
         var doubleAnimation = new DoubleAnimation(0, duration);
         Storyboard.SetTarget(doubleAnimation, skyMenu);
         Storyboard.SetTargetProperty(
            doubleAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));
         storyboard.Children.Add(doubleAnimation);
      }

      private void AddToStoryBoardHideSkyMenu(Storyboard storyboard)
      {
         var objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
         objectAnimationUsingKeyFrames.KeyFrames.Add(
            new DiscreteObjectKeyFrame(
               Visibility.Hidden,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            objectAnimationUsingKeyFrames,
            skyMenu
         );
         Storyboard.SetTargetProperty(
            objectAnimationUsingKeyFrames, new PropertyPath("Visibility"));
         storyboard.Children.Add(objectAnimationUsingKeyFrames);
         var doubleAnimation = new DoubleAnimation(-skyMenu.ActualWidth, duration);
         Storyboard.SetTarget(doubleAnimation, skyMenu);
         Storyboard.SetTargetProperty(
            doubleAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(doubleAnimation);
      }

      /// <summary>
      /// The mini sky menu comes in from -50 and its secondary buttons from +50, both ending at 0,
      /// so they meet in place. The hide variant sends them to minus the menu's width and to +50.
      /// </summary>
      private void AddToStoryboardShowMiniSkyMenu(Storyboard storyboard)
      {
         var doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               -50,
               keyTimeZero
            )
         );
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            doubleAnimationUsingKeyFrames,
            miniSkyMenu
         );
         Storyboard.SetTargetProperty(
            doubleAnimationUsingKeyFrames,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(doubleAnimationUsingKeyFrames);
         var secondaryButtonsAnimation = new DoubleAnimationUsingKeyFrames();
         secondaryButtonsAnimation.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               50,
               keyTimeZero
            )
         );
         secondaryButtonsAnimation.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            secondaryButtonsAnimation, miniSkyMenu.SecondaryButtons);
         Storyboard.SetTargetProperty(
            secondaryButtonsAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));
         storyboard.Children.Add(secondaryButtonsAnimation);
      }

      private void AddToStoryboardHideMiniSkyMenu(Storyboard storyboard)
      {
         var doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeZero
            )
         );
         doubleAnimationUsingKeyFrames.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               -miniSkyMenu.ActualWidth,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            doubleAnimationUsingKeyFrames,
            miniSkyMenu
         );
         Storyboard.SetTargetProperty(
            doubleAnimationUsingKeyFrames,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(doubleAnimationUsingKeyFrames);
         var secondaryButtonsAnimation = new DoubleAnimationUsingKeyFrames();
         secondaryButtonsAnimation.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               0,
               keyTimeZero
            )
         );
         secondaryButtonsAnimation.KeyFrames.Add(
            new LinearDoubleKeyFrame(
               50,
               keyTimeFinish
            )
         );
         Storyboard.SetTarget(
            secondaryButtonsAnimation, miniSkyMenu.SecondaryButtons);
         Storyboard.SetTargetProperty(
            secondaryButtonsAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)")
         );
         storyboard.Children.Add(secondaryButtonsAnimation);
      }

      /// <summary>
      /// Fades both resizer controls to 0 over 0.25 s.
      /// </summary>
      private void AddToStoryboardHidePresentationResizer(Storyboard storyboard)
      {
         var scrubImageToggleAnimation = new DoubleAnimation(0, duration);
         Storyboard.SetTarget(scrubImageToggleAnimation, scrubImage);
         Storyboard.SetTargetProperty(scrubImageToggleAnimation, new PropertyPath("Opacity"));
         storyboard.Children.Add(scrubImageToggleAnimation);
         var presentToggleOpacityAnimation = new DoubleAnimation(0, duration);
         Storyboard.SetTarget(presentToggleOpacityAnimation, presentationToggle);
         Storyboard.SetTargetProperty(presentToggleOpacityAnimation, new PropertyPath("Opacity"));
         storyboard.Children.Add(presentToggleOpacityAnimation);
      }

      /// <summary>
      /// The scrub image fades in only while the presentation is docked. With a separate window
      /// only the toggle appears.
      /// </summary>
      private void AddToStoryboardShowPresentationResizer(Storyboard storyboard)
      {
         if (remotePresentationWindow == null)
         {
            var scrubImageToggleAnimation = new DoubleAnimation(1, duration);
            Storyboard.SetTarget(scrubImageToggleAnimation, scrubImage);
            Storyboard.SetTargetProperty(scrubImageToggleAnimation, new PropertyPath("Opacity"));
            storyboard.Children.Add(scrubImageToggleAnimation);
         }
         var presentationToggleOpacityAnimation = new DoubleAnimation(1, duration);
         Storyboard.SetTarget(presentationToggleOpacityAnimation, presentationToggle);
         Storyboard.SetTargetProperty(presentationToggleOpacityAnimation, new PropertyPath("Opacity"));
         storyboard.Children.Add(presentationToggleOpacityAnimation);
      }

      /// <summary>
      /// The Tag is read first so the balloon's chat message is known. Every click resets the tray
      /// icon and brings the window forward. A balloon with no chat message stops there. For a chat
      /// message, the chat tab is opened outside a call, and the message is broadcast either way.
      /// </summary>
      private void TrayBalloonTipClicked(object sender, RoutedEventArgs e)
      {
         var inboundChatMessage = taskTrayIcon.Tag as InboundChatMessage;
         ResetTrayIcon();
         if (WindowState == WindowState.Minimized)
         {
            WindowState = WindowState.Normal;
         }
         // The window may be hidden in the tray, which a plain Activate does not undo.
         ((IShell)this).Activate();
         if (inboundChatMessage == null)
         {
            return;
         }
         if (!connected)
         {
            ShowSkyMenuChat();
         }
         Messenger.Default.Send(new NotificationMessage<InboundChatMessage>(
            inboundChatMessage, "ChatMessageBalloonClicked"));
      }

      /// <summary>
      /// Runs only when the presentation window closes by some other route, because
      /// RestoreRemotePresentation and StopRemotePresentation remove this handler before they close
      /// it. The handlers are removed and the field cleared before the message is sent, so
      /// receivers already see the presentation as docked-less.
      /// </summary>
      private void RemotePresentationWindowClosed(object sender, EventArgs e)
      {
         remotePresentationWindow.Activated -= RemotePresentationWindowActivated;
         remotePresentationWindow.Closed -= RemotePresentationWindowClosed;
         remotePresentationWindow.KeyDown -= RemotePresentationWindowKeyDown;
         var windowPosition = new WindowPosition(remotePresentationWindow);
         remotePresentationWindow = null;
         Messenger.Default.Send(new NotificationMessage<WindowPosition>(
            windowPosition, "RemotePresentationWindowClosed"));
      }

      /// <summary>
      /// Bringing the presentation window forward closes any mini view without counting it as the
      /// user's choice.
      /// </summary>
      private void RemotePresentationWindowActivated(object sender, EventArgs e)
      {
         if (miniCallView != null)
         {
            miniCallView.ClosedByUser = false;
            miniCallView.RequestClose();
         }
      }

      private void ChatArrowButtonClick(object sender, RoutedEventArgs e)
      {
         SlideIncallChatAreaInOrOut();
      }

      /// <summary>
      /// Toggles the chat column between 0* and 0.43* over 0.4 s while the arrow turns between 0
      /// and -180 degrees. During the slide the chat grid gets a fixed width of 0.43 / 1.43, about
      /// 0.30 of layer0Grid. For example, with layer0Grid 1000 wide the grid is about 300.7 wide,
      /// so its content does not reflow while the column grows. The expanded flag flips only on
      /// completion, so a second click during the slide animates in the same direction again.
      /// </summary>
      private void SlideIncallChatAreaInOrOut()
      {
         GridLength fromGridLength;
         GridLength toGridLength;
         double fromAngle;
         double toAngle;
         string toolTip;

         // if inCallChatExpanded == false, expand it. if inCallChatExpanded == true, close it.
         if (!inCallChatExpanded)
         {
            fromGridLength = inCallChatGridColZeroWidth;
            toGridLength = inCallChatGridColWidth;
            fromAngle = 0.0;
            toAngle = -180.0;
            toolTip = TextResolver.Get("HideChat");
            // Expanding drops the new-message pulse, so the arrow returns to its base opacity.
            chatArrowButton.BeginAnimation(OpacityProperty, null);
         }
         else
         {
            fromGridLength = inCallChatGridColWidth;
            toGridLength = inCallChatGridColZeroWidth;
            fromAngle = -180.0;
            toAngle = 0.0;
            toolTip = TextResolver.Get("ShowChat");
         }

         var currentWidthRatio = inCallChatGridColWidth.Value / (1 + inCallChatGridColWidth.Value);

         chatMessagesGrid.Width = currentWidthRatio * layer0Grid.ActualWidth;

         var duration = new Duration(TimeSpan.FromSeconds(0.4));


         var storyboard = new Storyboard();
         storyboard.Duration = duration;

         var gridLengthAnimation = new GridLengthAnimation();
         gridLengthAnimation.From = fromGridLength;
         gridLengthAnimation.To = toGridLength;
         gridLengthAnimation.Duration = duration;
         Storyboard.SetTarget(
            gridLengthAnimation,
            chatMessagesColumn
         );
         Storyboard.SetTargetProperty(
            gridLengthAnimation,
            new PropertyPath("Width")
         );
         storyboard.Children.Add(gridLengthAnimation);

         var chatDoubleAnimation = new DoubleAnimation(fromAngle, toAngle, duration);
         Storyboard.SetTarget(chatDoubleAnimation, chatArrowButtonImage);
         Storyboard.SetTargetProperty(
            chatDoubleAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)"));
         storyboard.Children.Add(chatDoubleAnimation);

         storyboard.Completed += delegate
         {
            // NaN gives the grid back its automatic width once the column has settled.
            chatMessagesGrid.Width = double.NaN;
            chatArrowButton.ToolTip = toolTip;
            inCallChatExpanded = !inCallChatExpanded;
            if (inCallChatExpanded && newChatMessageTextBox.IsEnabled)
            {
               newChatMessageTextBox.Focus();
            }
            ChatSlideInOrOut(this, EventArgs.Empty);
         };

         BeginStoryboard(storyboard);
      }

      /// <summary>
      /// Runs the join button's command with no parameter, then focuses the message box.
      /// </summary>
      private void JoinChatClick(object sender, RoutedEventArgs e)
      {
         joinChatButton.Command.Execute(null);
         newChatMessageTextBox.Focus();
      }

      /// <summary>
      /// A finished splitter drag counts as a presentation resize, just like the end of the column
      /// animations.
      /// </summary>
      private void OnPresentationVideoSplitterDragCompleted(object sender, DragCompletedEventArgs e)
      {
         PresentationVideoResizeCompleted(this, EventArgs.Empty);
      }

      /// <summary>
      /// Raises WindowStateChanged when the window is active and Normal but the last recorded state
      /// is still Minimized, which is a restore that OnStateChanged has not yet recorded.
      /// </summary>
      private void OnActivated(object sender, EventArgs e)
      {
         if (WindowState == WindowState.Normal && _lastWindowState == WindowState.Minimized)
         {
            WindowStateChanged(this, new VrfoStateChangeEventArgs { WindowState = WindowState, Connected = connected, MiniCallViewEnabled = IsMiniCallViewEnabled, MiniCallViewShown = miniCallView != null });
         }
      }

      /// <summary>
      /// Entering Minimized, or leaving it for Normal or Maximized, raises WindowStateChanged at
      /// once. Other changes, such as Normal to Maximized, only set a flag, and OnSizeChanged
      /// raises the event after the new size has been applied. The state is recorded last in both
      /// cases.
      /// </summary>
      private void OnStateChanged(object sender, EventArgs e)
      {
         if (WindowState == WindowState.Minimized || ((WindowState == WindowState.Normal || WindowState == WindowState.Maximized) && _lastWindowState == WindowState.Minimized))
         {
            WindowStateChanged(this, new VrfoStateChangeEventArgs { WindowState = WindowState, Connected = connected, MiniCallViewEnabled = IsMiniCallViewEnabled, MiniCallViewShown = miniCallView != null });
         }
         else
         {
            _windowStateChanged = true;
         }
         _lastWindowState = WindowState;
      }

      /// <summary>
      /// Raises the event deferred by OnStateChanged once, then clears the flag. Plain resizes
      /// leave the flag false and raise nothing.
      /// </summary>
      private void OnSizeChanged(object sender, SizeChangedEventArgs e)
      {
         if (_windowStateChanged)
         {
            _windowStateChanged = false;
            WindowStateChanged(this, new VrfoStateChangeEventArgs { WindowState = WindowState, Connected = connected, MiniCallViewEnabled = IsMiniCallViewEnabled, MiniCallViewShown = miniCallView != null });
         }
      }

      /// <summary>
      /// Fades the scrub image from 1 to 0 over 0.25 s and sets the presentation toggle's
      /// visibility at once. PresentationVideoResizeCompleted is raised when the fade ends. Moving
      /// to a separate window passes Visible, and stopping passes Hidden.
      /// </summary>
      private void TransitionPresentationState(Visibility toggleVisibility)
      {
         var visibilityAnimation = new DoubleAnimation
         {
            From = 1,
            To = 0,
            Duration = duration
         };
         var opacityStoryboard = new Storyboard
         {
            Duration = duration
         };
         opacityStoryboard.Children.Add(visibilityAnimation);
         opacityStoryboard.Completed += delegate { PresentationVideoResizeCompleted(this, EventArgs.Empty); };
         Storyboard.SetTarget(visibilityAnimation, scrubImage);
         Storyboard.SetTargetProperty(visibilityAnimation, new PropertyPath("Opacity"));
         presentationToggle.Visibility = toggleVisibility;
         BeginStoryboard(opacityStoryboard);
      }

      #endregion
   }
}
