/*
 * Shows three video channels (local, remote and presentation) in WPF Image controls. It pulls a
 * frame for each started channel on every composition frame and draws it either through a DirectX
 * 9 context into a D3DImage or, when hardware rendering is not chosen, into a Bgr32 bitmap built
 * on the CPU. Initialize must run first: it registers the channels, creates one D3DImage per
 * channel and then the DirectX context and its renderers. StartRendering, StopRendering,
 * DisconnectVideo and ReconnectVideo change channel flags and then call EnsureRendering, which
 * hooks or unhooks CompositionTarget.Rendering so that OnRendering drives RenderFrame. Almost all
 * shared state (channel list, context, mode flags) is read and changed under _lockObject. A debug
 * console maps function keys to diagnostics, logging filters and forced software or ARGB paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using PeltaNo.Seldetix;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Video;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

using KeyEventArgs = System.Windows.Input.KeyEventArgs;

using NLog;

namespace PeltaNo.Sky.Data
{
    /// <summary>
    /// Owns one DirectX9Context that all channels share, plus each channel's D3DImage and renderer.
    /// It decides per frame whether a channel is drawn in hardware or software.
    /// </summary>
    public class VideoService : IVideoService, IDisposable
    {
        #region Construction
       
        /// <summary>
        /// Every dependency is required, and the null checks run before any field or event is
        /// touched. The service starts with normal console output, all sources in the logging
        /// filter, and no driver-upgrade hint until a device creation says otherwise.
        /// </summary>
        public VideoService(CloudService cloudService, DeviceRepository deviceRepository, IDomainEventManager domainEventManager, ITextResolverService textResolver)
        {
            // ReSharper disable once JoinNullCheckWithUsage
            if (cloudService == null)
            { throw new ArgumentNullException("cloudService"); }
            // ReSharper disable once JoinNullCheckWithUsage
            if (deviceRepository == null)
            { throw new ArgumentNullException("deviceRepository"); }
            // ReSharper disable once JoinNullCheckWithUsage
            if (domainEventManager == null)
            { throw new ArgumentNullException("domainEventManager"); }
            // ReSharper disable once JoinNullCheckWithUsage
            if (textResolver == null)
            { throw new ArgumentNullException("textResolver"); }

            _cloudService = cloudService;
            _deviceRepository = deviceRepository;
            _domainEventManager = domainEventManager;
            _textResolver = textResolver;

            _lockObject = new Object();
            _imageList = new List<ImageInfo>();
            _consoleOutput = ConsoleOutput.Normal;
            _consoleOutputSource = ConsoleOutputSources.All;
            _wddmDriverFound = true;
            // The helper is given this instance; InitializeDirectXContext asks it to capture video
            // adapter info before each device creation.
            _wmiHelper = new WmiHelper(this);

            // RenderCapability.TierChanged is a static event, so it keeps this instance reachable
            // until Dispose removes the handler.
            RenderCapability.TierChanged += RenderCapabilityTierChanged;
            _domainEventManager.EventPublished += OnDomainEventPublished;
        }
        
        #endregion Construction

        #region Events

        /// <summary>
        /// Raised after a fresh D3DImage has been assigned to every channel, that is at the end of
        /// Initialize and of every ResetD3DImageSources.
        /// </summary>
        public event EventHandler ImageSourcesCreated;

        #endregion // Events

        #region Public Properties

        /// <summary>
        /// Assigning a new context, or null, disposes the one it replaces, so callers never dispose
        /// the context themselves.
        /// </summary>
        public DirectX9Context Context
        {
            [DebuggerStepThrough]
            get
            {
                return _context;

            }
            set
            {
                // Assigning the same instance again must return here, otherwise the live context
                // would be disposed.
                if (_context == value)
                {
                    // nothing's changing, done here
                    return;
                }

                // copy the current value of _context
                // so we don't dispose it after we've already set it to the new value
                var oldValue = _context;

                // set the new value
                _context = value;
                
                // free the memory used by the old instance
                if (oldValue != null)
                {
                    oldValue.Dispose();
                }
            }
        }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Tears everything down under the lock: closes the console, disposes the WMI helper, stops
        /// frame callbacks, unsubscribes from both events, disposes the context and renderers, and
        /// detaches the D3DImages. If Initialize never ran, the channel list is empty and the
        /// removal step does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                if (_debugConsole != null)
                {
                    _debugConsole.Close();
                }

                if (_wmiHelper != null)
                {
                    _wmiHelper.Dispose();
                    _wmiHelper = null;
                }

                // Frame callbacks are unhooked before the context is disposed, so no frame tries
                // to draw with a released device.
                StopRendering();

                RenderCapability.TierChanged -= RenderCapabilityTierChanged;
                _domainEventManager.EventPublished -= OnDomainEventPublished;
                CleanupDirectXContext();
                // Runs after the channel list has been used to drop renderers, and before the list
                // is cleared, so each channel's D3DImage can still be unlocked and unhooked.
                RemoveD3DImageSources();
                _imageList.Clear();

                _initialized = false;
            }
        }

        /// <summary>
        /// Reacts only to authentication changes. Going offline after Initialize disconnects the
        /// video; any other event type or state is ignored.
        /// </summary>
        private void OnDomainEventPublished(object sender, DomainEventArgs e)
        {
            switch (e.Type)
            {
                case DomainEventType.AuthenticationStateChanged:
                    // The as-cast to a nullable gives null when Data holds some other type, so the
                    // comparison below is then false.
                    var newAuthenticationState = e.Data as AuthenticationState?;

                    // Checks the state, and takes appropriate actions.
                    if ((newAuthenticationState == AuthenticationState.Offline) && (Initialized == true))
                    {
                        DisconnectVideo();
                    }
                    break;
            }
        }

        /// <summary>
        /// Subscribers run synchronously on the calling thread. Every caller in this class holds
        /// _lockObject at that point.
        /// </summary>
        protected virtual void OnImageSourcesCreated(EventArgs e)
        {
            // ReSharper disable once UseNullPropagation
            if (ImageSourcesCreated != null)
            {
                ImageSourcesCreated(this, e);
            }
        }

        /// <summary>
        /// Initializes the video service.
        /// </summary>
        /// <param name="hWnd">Window handle for use by initializing DirectX environment.</param>
        /// <param name="localImage">Image control for local video.</param>
        /// <param name="remoteImage">Image control for remote video.</param>
        /// <param name="presentationImage">Image control for presentation/media video.</param>
        public void Initialize(IntPtr hWnd, Image localImage, Image remoteImage, Image presentationImage)
        {
            // A second call throws, because the channel list would otherwise get duplicate entries
            // for the same source.
            if (_initialized == true)
            {
                throw new InvalidOperationException();
            }

            // A zero handle is reported as a null argument, since the DirectX context is created
            // against this window.
            if (hWnd == IntPtr.Zero)
            {
                throw new ArgumentNullException("hWnd");
            }
            
            // ReSharper disable once JoinNullCheckWithUsage
            if (localImage == null)
            {
                throw new ArgumentNullException("localImage");
            }

            // ReSharper disable once JoinNullCheckWithUsage
            if (remoteImage == null)
            {
                throw new ArgumentNullException("remoteImage");
            }

            // ReSharper disable once JoinNullCheckWithUsage
            if (presentationImage == null)
            {
                throw new ArgumentNullException("presentationImage");
            }

            lock (_lockObject)
            {
                _hWnd = hWnd;
                // Channels are added in the order Local, Remote, Presentation, and the F12 handler
                // relies on index 0 being the local channel.
                _imageList.Add(new ImageInfo { Source = VideoSource.Local, Images = new List<Image> { localImage } });
                _imageList.Add(new ImageInfo { Source = VideoSource.Remote, Images = new List<Image> { remoteImage } });
                _imageList.Add(new ImageInfo { Source = VideoSource.Presentation, Images = new List<Image> { presentationImage } });

                // Each channel needs its D3DImage before InitializeDirectXContext runs, because
                // its final ResetRenderInSoftware step may point the Image controls at those
                // D3DImages.
                AddD3DImageSources();
                _initialized = true;
                // Creates one renderer per channel already in the list, so the three channels
                // above must be added first.
                InitializeDirectXContext();
            }
        }

        /// <summary>
        /// Add an image to a video channel
        /// </summary>
        /// <param name="newImage"></param>
        /// <param name="source"></param>
        public void AddImageToChannel(Image newImage, VideoSource source)
        {
            // First throws InvalidOperationException when no channel matches, for example before
            // Initialize has added any.
            _imageList.First(imgInfo => imgInfo.Source == source).Images.Add(newImage);
        }

        /// <summary>
        /// Remove an image from a video channel
        /// </summary>
        /// <param name="image"></param>
        /// <param name="source"></param>
        public void RemoveImageFromChannel(Image image, VideoSource source)
        {
            _imageList.First(imgInfo => imgInfo.Source == source).Images.Remove(image);
        }

        public bool Initialized { get { return _initialized; } }

        /// <summary>
        /// Marks a known channel as started and hooks frame callbacks if needed. A source with no
        /// channel is silently ignored.
        /// </summary>
        public void StartRendering(VideoSource source)
        {
            if (_initialized == false)
            {
                throw new InvalidOperationException();
            }

            lock (_lockObject)
            {
                ImageInfo info = _imageList.FirstOrDefault(x => x.Source == source);
                if (info != null)
                {
                    info.Started = true;
                    // In hardware mode the channel's D3DImage is put back by RenderFrame on the
                    // first frame whose size is not 32x32.
                    if (_renderInHardware == true)
                    {
                        // Reset image to 32x32 black bitmap so
                        // First chance exception is not thrown when trying to start
                        // rendering and image had previously been stopped.
                        info.SetImageSource(Black32X32Bitmap);
                    }
                    // Does not hook callbacks while disconnected; ReconnectVideo does that later.
                    EnsureRendering();
                }
            }
        }

        /// <summary>
        /// Clears the channel's picture at once. Frame callbacks are unhooked only when no channel
        /// remains started.
        /// </summary>
        public void StopRendering(VideoSource source)
        {
            if (_initialized == false)
            {
                throw new InvalidOperationException();
            }

            lock (_lockObject)
            {
                ImageInfo info = _imageList.FirstOrDefault(x => x.Source == source);
                if (info != null)
                {
                    info.Started = false;
                    info.SetImageSource(null);

                    EnsureRendering();
                }
            }
        }

        /// <summary>
        /// Detaches every Image control and sets the disconnected flag. It then rebuilds the
        /// context and gives each channel a new D3DImage, and stops frame callbacks because
        /// NeedToRender now returns false.
        /// </summary>
        public void DisconnectVideo()
        {
            if (_initialized == false)
            {
                throw new InvalidOperationException();
            }

            lock (_lockObject)
            {
                foreach (ImageInfo info in _imageList)
                {
                    info.SetImageSource(null);
                }
                // Must be set before the reset below, so that ResetRenderInSoftware inside it
                // leaves the image sources alone.
                _disconnected = true;
                ResetD3DImageSources();
                EnsureRendering();
            }
        }

        /// <summary>
        /// In hardware mode each Image control is pointed back at its channel's D3DImage. In
        /// software mode RenderFrame assigns fresh bitmaps on the next frames instead.
        /// </summary>
        public void ReconnectVideo()
        {
            if (_initialized == false)
            {
                throw new InvalidOperationException();
            }

            lock (_lockObject)
            {
                if (_renderInHardware == true)
                {
                    foreach (ImageInfo info in _imageList)
                    {
                        info.SetImageSource(info.Di);
                    }
                }
                _disconnected = false;
                // Hooks frame callbacks again only if at least one channel is still marked as
                // started.
                EnsureRendering();
            }
        }

        public void ShowDebugConsole()
        {
            // Only one console exists at a time. Its Closed handler clears the field, so a later
            // call opens a new one.
            if (_debugConsole == null)
            {
                _debugConsole = new DebugConsole(_domainEventManager, _deviceRepository);
                _debugConsole.KeyDown += DebugConsoleKeyDown;
                _debugConsole.Closed += DebugConsoleClosed;
                _debugConsole.Show();
            }
        }

        /// <summary>
        /// True only after a successful device creation that could not use the extended DirectX 9
        /// interfaces.
        /// </summary>
        public bool ShouldUpgradeVideoDriver
        {
            get
            {
                return _wddmDriverFound == false;
            }
        }

        /// <summary>
        /// Sends a format request for one remote stream. Any stream other than Presentation is sent
        /// as "people"; for example Presentation, 1280, 720, 30 produces stream="presentation",
        /// width=1280, height=720, fps=30.
        /// </summary>
        public void RequestVideoFormat(RemoteStream rs, int width, int height, int fps)
        {
            var command = new Command("requestVideoFormat");
            command.AddParameter("stream", rs == RemoteStream.Presentation ? "presentation" : "people");
            command.AddParameter("width", width);
            command.AddParameter("height", height);
            command.AddParameter("fps", fps);

            _cloudService.SendCommand(command);
        }

        #endregion // Public Methods

        #region Private Properties

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Single instance hardcoded data will not throw exception.")]
        private BitmapSource Black32X32Bitmap
        {
            [DebuggerStepThrough]
            get
            {
                return _black32X32Bitmap ?? (_black32X32Bitmap = GetBitmap(32, 32, new byte[4096]));
            }
        }

        #endregion // Private Properties
        #region Event Handlers

        /// <summary>
        /// Unhooks both handlers and drops the reference, so console logging stops and
        /// ShowDebugConsole can create a new window.
        /// </summary>
        private void DebugConsoleClosed(object sender, EventArgs e)
        {
            _debugConsole.Closed -= DebugConsoleClosed;
            _debugConsole.KeyDown -= DebugConsoleKeyDown;
            _debugConsole = null;
        }

        private void DebugConsoleKeyDown(object sender, KeyEventArgs e)
        {
            // Only F1 to F12 are handled, and F10 falls through to the default case. The range
            // test relies on these keys being consecutive in the Key enumeration.
            if (e.Key < Key.F1 || e.Key > Key.F12)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.F1:
                    // F1 and F2 set the verbosity that ShouldLog checks, which decides whether
                    // routine per-frame results are written.
                    _consoleOutput = ConsoleOutput.Normal;
                    break;

                case Key.F2:
                    _consoleOutput = ConsoleOutput.Verbose;
                    break;

                case Key.F3:
                    // F3 toggles forced software rendering, and ResetRenderInSoftware re-evaluates
                    // the mode at once.
                    _forceRenderInSoftware = !_forceRenderInSoftware;
                    ResetRenderInSoftware();
                    break;

                case Key.F4:
                    // F4 writes a status snapshot. The lock keeps the flags and context from
                    // changing while it is written.
                    lock (_lockObject)
                    {
                        _debugConsole.Add(string.Format("Video service --> Initialized={0}", _initialized));
                        _debugConsole.Add(string.Format("Video service --> DirectX context initialized={0}", _directXInitialized));
                        // The rendering tier sits in the high word, so shifting right by 16 gives
                        // 0, 1 or 2; for example 0x00020000 becomes 2.
                        _debugConsole.Add(string.Format("Video service --> RenderCapability.Tier={0} (hardware acceleration: 0=none, 1=partial, 2=full)", (RenderCapability.Tier >> 16)));
                        _debugConsole.Add(string.Format("Video service --> Rendering is using hardware acceleration={0}", _renderInHardware));
                        _debugConsole.Add(string.Format("Video service --> Force rendering in software={0}", _forceRenderInSoftware));
                        if (_directXInitialized == true)
                        {
                            _debugConsole.Add(string.Format("DirectX context --> {0}", Context.GetAdapterDescription(0)));
                            _debugConsole.Add(string.Format("DirectX context --> {0}", Context.GetDefaultAdapterDisplayModeDescription()));
                            _debugConsole.Add(string.Format("DirectX context --> YUV->ARGB conversion in GPU={0}", Context.YuvConversion));
                            int? adapterOrdinal = Context.GetAdapterForAppWindow();
                            _debugConsole.Add(string.Format("DirectX context --> Adapter ordinal for monitor for app window={0}", adapterOrdinal.HasValue ? adapterOrdinal.ToString() : "(Unknown)"));

                            // Extended devices report a device state, while older ones are checked
                            // with a cooperative-level test.
                            if (Context.Is9Ex == true)
                            {
                                _debugConsole.Add(string.Format("DirectX context --> Device state={0}", Context.GetDeviceState()));
                            }
                            else
                            {
                                _debugConsole.Add(string.Format("DirectX context --> Device cooperative level test={0}", Context.TestCooperativeLevel().Success));
                            }
                        }
                        _debugConsole.Add(string.Format("Video service --> Force YUV->ARGB conversion in CPU={0}", _forceFrameArgb));
                        foreach (ImageInfo info in _imageList)
                        {
                            _debugConsole.Add(string.Format("{0} --> Started={1}", info.Source, info.Started));
                        }
                        string deviceName = (_deviceRepository.VideoCaptureDevice == null) ? "(None)" : _deviceRepository.VideoCaptureDevice.DeviceName;
                        _debugConsole.Add(string.Format("Local --> Webcam is '{0}'", deviceName));
                    }
                    break;

                case Key.F5:
                    // F5 to F8 choose which channels the verbose logging and the F11 frame capture
                    // apply to.
                    _consoleOutputSource = ConsoleOutputSources.Local;
                    break;

                case Key.F6:
                    _consoleOutputSource = ConsoleOutputSources.Remote;
                    break;

                case Key.F7:
                    _consoleOutputSource = ConsoleOutputSources.Presentation;
                    break;

                case Key.F8:
                    _consoleOutputSource = ConsoleOutputSources.All;
                    break;

                case Key.F9:
                    // F9 makes RenderFrame request ARGB frames and ask the renderers for ARGB back
                    // buffers even when GPU conversion is available.
                    _forceFrameArgb = !_forceFrameArgb;
                    _debugConsole.Add(string.Format("Video service --> Force YUV->ARGB conversion in CPU={0}", _forceFrameArgb));
                    break;

                case Key.F11:
                    // Ctrl+F11 simulates the remote front buffer becoming available. Plain F11
                    // marks each started channel that passes the filter to save its next frame as
                    // a BMP.
                    bool leftCtrl = Keyboard.IsKeyDown(Key.LeftCtrl);
                    bool rightCtrl = Keyboard.IsKeyDown(Key.RightCtrl);
                    if (leftCtrl || rightCtrl)
                    {
                        EmulateRemoteFrontBufferAvailableChange(true);
                    }
                    else
                    {
                        lock (_lockObject)
                        {
                            foreach (ImageInfo info in _imageList)
                            {
                                if (info.Started == true && SourceMatchesFilter(info.Source))
                                {
                                    info.CaptureNextFrame = true;
                                }
                            }
                        }
                    }
                    break;

                case Key.F12:
                    // Ctrl+F12 simulates losing the remote front buffer. Plain F12 rebuilds the
                    // context and D3DImages, recreates the cloud video listeners and restarts the
                    // webcam if the local channel is started.
                    leftCtrl = Keyboard.IsKeyDown(Key.LeftCtrl);
                    rightCtrl = Keyboard.IsKeyDown(Key.RightCtrl);
                    if (leftCtrl || rightCtrl)
                    {
                        EmulateRemoteFrontBufferAvailableChange(false);
                    }
                    else
                    {
                        lock (_lockObject)
                        {
                            ResetD3DImageSources();
                            _cloudService.RecreateVideoListeners();

                            // Cycle webcam capture.
                            if (_imageList[0].Started)
                            {
                                Log("Local --> Stopping/restarting video capture", LogLevel.Info);
                                _deviceRepository.StopCapturingLocalVideo();
                                _deviceRepository.StartCapturingLocalVideo();
                            }
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Calls the availability handler directly with synthetic old and new values; the
        /// D3DImage's real property is not changed. It does nothing when there is no remote channel
        /// or it has no D3DImage yet.
        /// </summary>
        private void EmulateRemoteFrontBufferAvailableChange(bool available)
        {
            var info = _imageList.Find(i => i.Source == VideoSource.Remote);
            var d3dImage = info == null ? null : info.Di;
            if (d3dImage == null)
            {
                return;
            }

            // The assertion only fires in debug builds, and only when the simulated value equals
            // the image's current availability.
            Debug.Assert(available != (bool)d3dImage.GetValue(D3DImage.IsFrontBufferAvailableProperty), "Can't call OnIsFrontBufferAvailableChanged with same value that is already set");
            OnIsFrontBufferAvailableChanged(
                d3dImage,
                new DependencyPropertyChangedEventArgs(D3DImage.IsFrontBufferAvailableProperty, !available, available));
        }

        /// <summary>
        /// When a front buffer becomes available and no context exists, the context is rebuilt and
        /// frame callbacks resume. Because every channel's D3DImage raises this event, the first
        /// notification rebuilds and later ones are ignored. On loss, callbacks stop and the
        /// context is disposed.
        /// </summary>
        private void OnIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            lock (_lockObject)
            {
                if ((bool)e.NewValue == true)
                {
                    var info = LogFrontBufferAvailabilityChange((D3DImage)sender, true);
                    if (_directXInitialized == true)
                    {
                        if (info != null)
                        {
                            Log(string.Format("{0} --> IsFrontBufferAvailableChanged(): ignoring", info.Source), LogLevel.Info);
                        }
                        else
                        {
                            Debug.Assert(false, "Unexpected source of front buffer availability change");
                        }
                        return;
                    }
                    if (info != null)
                    {
                        Log(string.Format("{0} --> IsFrontBufferAvailableChanged(): initializing new DirectX context", info.Source), LogLevel.Info);
                    }
                    else
                    {
                        Debug.Assert(false, "Unexpected source of front buffer availability change");
                    }
                    // Recreates the context and renderers, then EnsureRendering re-hooks callbacks
                    // that were unhooked when the buffer was lost, provided a channel is started
                    // and the video is not disconnected.
                    InitializeDirectXContext();
                    EnsureRendering();
                }
                else
                {
                    // Callbacks are stopped before the context is disposed, so OnRendering cannot
                    // draw with it in between.
                    StopRendering();
                    CleanupDirectXContext();
                    LogFrontBufferAvailabilityChange((D3DImage)sender, false);
                }
            }
        }

        private ImageInfo LogFrontBufferAvailabilityChange(D3DImage d3DImage, bool value)
        {
            // Finds the channel that owns the image. It returns null for an image no channel
            // holds, such as one already replaced by a reset.
            ImageInfo info = _imageList.SingleOrDefault(x => Equals(x.Di, d3DImage));
            if (info != null)
            {
                Log(string.Format("{0} --> IsFrontBufferAvailableChanged(): {1}", info.Source, value), LogLevel.Info);
            }
            return info;
        }

        /// <summary>
        /// Renders every started channel once per composition frame. The rendering-time check skips
        /// repeated callbacks for the same frame, which CompositionTarget.Rendering can raise more
        /// than once.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            var renderingArgs = (RenderingEventArgs)e;
            if (renderingArgs.RenderingTime == _lastRender)
            {
                return;
            }
            _lastRender = renderingArgs.RenderingTime;

            bool reset = false;
            lock (_lockObject)
            {
                foreach (ImageInfo info in _imageList)
                {
                    if (info.Started == true)
                    {
                        if (_renderInHardware == true)
                        {
                            // In hardware mode a channel without a front buffer is skipped for
                            // this frame, while the other channels still render.
                            if (info.Di.IsFrontBufferAvailable == false)
                            {
                                // Front buffer can be unavailable when:
                                // - User has launched/resumed an exclusive fullscreen Direct3D application on the adapter; or
                                // - The OS is transitioning between User sessions.
                                // Front buffer will become available when:
                                // - Device gets reset; or
                                // - OS returns to window presentation.
                                continue;
                            }
                        }

                        RenderResult result = RenderFrame(info, _forceFrameArgb);
                        LogRenderResultToDebugConsole(info, result);
                        if (result.Action == RenderAction.ImageLockFailed)
                        {
                            // We failed to get exclusive access to image.  Need to reset etc.
                            reset = true;
                            // The first lock failure ends the loop, so the remaining channels wait
                            // until the next frame, after the reset below.
                            break;
                        }
                    }
                }
                if (reset == true)
                {
                    Log("OnRendering(): Resetting due to D3DImage.TryLock() failure", LogLevel.Warn);
                    // Replaces the context and every D3DImage, so the next frame locks new images.
                    ResetD3DImageSources();
                }
            }
        }

        /// <summary>
        /// Order matters: the new context and renderers come first, then the old images are
        /// unhooked and cleared, then new images are created and ImageSourcesCreated is raised.
        /// </summary>
        private void ResetD3DImageSources()
        {
            InitializeDirectXContext();
            RemoveD3DImageSources();
            AddD3DImageSources();
        }

        /// <summary>
        /// Disposes any current context, then creates a device against the stored window handle. On
        /// success it records whether extended interfaces are in use and gives every channel a new
        /// renderer; on failure it drops the context. It always ends by re-choosing hardware or
        /// software mode.
        /// </summary>
        private void InitializeDirectXContext()
        {
            // Acts only when a previous creation succeeded; after a failed one the context was
            // already set to null below.
            CleanupDirectXContext();
            _wmiHelper.CaptureWMIVideoAdapterInfo();
            // The property setter disposes any previous context.
            Context = new DirectX9Context(_hWnd);
            DirectXResult result = Context.CreateDevice();
            LogToDebugConsole(result.ConsoleMessages);

            if (result.Success == true)
            {
                _wddmDriverFound = Context.Is9Ex;
                if (_wddmDriverFound == true)
                {
                    Log("DirectX context --> Using extended DirectX9 interfaces", LogLevel.Info);
                }
                else
                {
                    Log("DirectX context --> Unable to use extended DirectX9 interfaces. For best peformance, user should upgrade graphics driver", LogLevel.Warn);
                }


                foreach (ImageInfo info in _imageList)
                {
                    // Renderers are bound to this context, so they are replaced each time the
                    // context is.
                    info.Renderer = new DirectX9Renderer(info.Source, Context);
                }
                _directXInitialized = true;
                Log("Video service --> InitializeDirectX(): succeeded", LogLevel.Info);
            }
            else
            {
                // Reset so that a failed creation does not report that the driver should be
                // upgraded.
                _wddmDriverFound = true;
                Context = null;
                Log(string.Format("Video service --> InitializeDirectX(): failed, error='{0}'", result.Error), LogLevel.Error);
            }
            // Reads _directXInitialized, so a failed creation switches rendering to software.
            ResetRenderInSoftware();
        }

        /// <summary>
        /// Drops every renderer before disposing the shared context, and does nothing when no
        /// context was initialized.
        /// </summary>
        private void CleanupDirectXContext()
        {
            if (_directXInitialized == true)
            {
                foreach (ImageInfo imageInfo in _imageList)
                {
                    imageInfo.Renderer = null;
                }
                Context = null;
                _directXInitialized = false;
            }
        }

        private void AddD3DImageSources()
        {
            foreach (ImageInfo imageInfo in _imageList)
            {
                AddD3DImageSource(imageInfo);
            }
            OnImageSourcesCreated(EventArgs.Empty);
        }

        /// <summary>
        /// Gives the channel a new D3DImage, shows it in the channel's Image controls and
        /// subscribes to its front-buffer availability.
        /// </summary>
        private void AddD3DImageSource(ImageInfo info)
        {
            var d3DImage = new D3DImage();
            info.Di = d3DImage;
            info.SetImageSource(d3DImage);
            d3DImage.IsFrontBufferAvailableChanged += OnIsFrontBufferAvailableChanged;
        }

        /// <summary>
        /// Clears the back buffer only if the image can be locked, because a D3DImage accepts a new
        /// back buffer only while locked. The handler is removed either way, so the old image can
        /// no longer trigger a context rebuild.
        /// </summary>
        private void RemoveD3DImageSource(ImageInfo imageInfo)
        {
            if (LockD3DImage(imageInfo.Di) == true)
            {
                imageInfo.Di.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                imageInfo.Di.Unlock();
            }
            imageInfo.Di.IsFrontBufferAvailableChanged -= OnIsFrontBufferAvailableChanged;
            imageInfo.SetImageSource(null);
        }

        private void RemoveD3DImageSources()
        {
            foreach (ImageInfo imageInfo in _imageList)
            {
                RemoveD3DImageSource(imageInfo);
            }
        }

        /// <summary>
        /// Writes the message to the debug console, if one is open, and to the class logger at the
        /// given level.
        /// </summary>
        internal void Log(string s, LogLevel level)
        {
            LogToDebugConsole(s);
            _logger.Log(level, s);
        }

        internal void LogToDebugConsole(string s)
        {
            if (_debugConsole != null)
            {
                _debugConsole.Add(s);
            }
        }

        /// <summary>
        /// Used for the batch of console messages that device creation returns.
        /// </summary>
        private void LogToDebugConsole(string[] sa)
        {
            if (_debugConsole != null)
            {
                foreach (string s in sa)
                {
                    _debugConsole.Add(s);
                }
            }
        }

        /// <summary>
        /// With the console open, captures and failures are always written. Rendered,
        /// FrameNotChanged, adapter-disposed and any other unlisted actions are written only in
        /// verbose mode for filtered channels. For example, a remote FrameNotChanged in verbose
        /// mode with every source selected gives "Remote --&gt; result=FrameNotChanged, last
        /// frame=…, waiting=…". Whatever is written also goes to the logger at Info level.
        /// </summary>
        private void LogRenderResultToDebugConsole(ImageInfo info, RenderResult result)
        {
            if (_debugConsole == null)
            {
                return;
            }

            string s = null;
            string start = string.Format("{0} --> Result={1}", info.Source, result.Action);
            switch (result.Action)
            {
                case RenderAction.NoFrameData:
                case RenderAction.ArgbConversionFailed:
                case RenderAction.ImageLockFailed:
                    // No more info.
                    s = start;
                    break;

                case RenderAction.Captured:
                    s = string.Format("{0}, frame={1}, path='{2}'", start, result.FrameCount, result.CapturePath);
                    break;

                case RenderAction.CaptureFailed:
                    s = string.Format("{0}, exception='{1}'", start, result.CaptureException);
                    break;

                case RenderAction.OtherException:
                    s = string.Format("{0}, exception='{1}'", start, result.OtherException.Message);
                    break;

                case RenderAction.CreateBackBufferFailed:
                case RenderAction.RendererFailed:
                    s = string.Format("{0}, renderer error='{1}'", start, result.RendererError);
                    break;

                case RenderAction.InvalidFrameSize:
                    s = string.Format("{0}, frame size={1}x{2}", start, result.Width, result.Height);
                    break;

                case RenderAction.Rendered:
                default:
                    break;
            }

            if (s == null && ShouldLog(info.Source))
            {
                if (result.Action == RenderAction.FrameNotChanged)
                {
                    s = string.Format("{0} --> result={1}, last frame={2}, waiting={3}", info.Source, result.Action, result.FrameCount, result.WaitingForNextFrame);
                }
                else
                {
                    s = string.Format("{0} --> result={1}, frame={2}", info.Source, result.Action, result.FrameCount);
                }
            }

            if (s != null)
            {
                _debugConsole.Add(s);
                _logger.Info(s);
            }
        }

        /// <summary>
        /// Routine per-frame results are logged only when F2 verbose mode is on and the channel
        /// passes the F5–F8 filter.
        /// </summary>
        private bool ShouldLog(VideoSource source)
        {
            if (_consoleOutput == ConsoleOutput.Verbose && SourceMatchesFilter(source) == true)
            {
                return true;
            }
            return false;
        }

        private bool SourceMatchesFilter(VideoSource source)
        {
            // Each channel is matched against its own flag in the selected filter value.
            if (((source == VideoSource.Local) && _consoleOutputSource.HasFlag(ConsoleOutputSources.Local))
                || ((source == VideoSource.Remote) && _consoleOutputSource.HasFlag(ConsoleOutputSources.Remote))
                || ((source == VideoSource.Presentation) && _consoleOutputSource.HasFlag(ConsoleOutputSources.Presentation)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches one frame for the channel, then checks in order: adapter gone, unchanged,
        /// invalid size, no data, missing ARGB. It then may capture the frame, and finally draws it
        /// as a black bitmap, through DirectX or in software. Any exception becomes OtherException.
        /// The frame is disposed on every path, and re-entering the lock from OnRendering is
        /// allowed because C# locks are reentrant.
        /// </summary>
        private RenderResult RenderFrame(ImageInfo info, bool forceArgb)
        {
            if (info == null)
            {
                Log("RenderFrame called with null info argument", LogLevel.Warn);
                throw new ArgumentNullException("info");
            }

            RenderResult result = new RenderResult();
            FrameData frameData = null;

            lock (_lockObject)
            {
                try
                {
                    FrameSource frameSource = GetFrameSource(info);
                    FrameType frameType = GetFrameType(info, forceArgb);
                    frameData = _cloudService.GetFrameData(frameSource, frameType);

                    if (frameData == null)
                    {
                        // Video adapter has been disposed.
                        return new RenderResult { Action = RenderAction.SeldetixAdapterDisposed };
                    }

                    int width = frameData.Width;
                    int height = frameData.Height;
                    result.FrameCount = frameData.LastFrame;
                    result.WaitingForNextFrame = frameData.ListenerWaiting;
                    result.Width = width;
                    result.Height = height;

                    // Returns before any drawing, so the Image controls keep showing the previous
                    // frame.
                    if (frameData.Changed == false)
                    {
                        result.Action = RenderAction.FrameNotChanged;
                        return result;
                    }

                    if (frameData.ValidSize == false)
                    {
                        result.Action = RenderAction.InvalidFrameSize;
                        return result;
                    }

                    if (frameData.HasData == false)
                    {
                        result.Action = RenderAction.NoFrameData;
                        return result;
                    }

                    // The ARGB pointer can be empty even when ARGB was requested, and both the
                    // capture and the software path need it.
                    if (frameType == FrameType.Argb && frameData.ArgbData == IntPtr.Zero)
                    {
                        result.Action = RenderAction.ArgbConversionFailed;
                        return result;
                    }
                    
                    // GetFrameType forces ARGB while a capture is pending, so the check above has
                    // made sure ARGB data exists. The frame is saved to the desktop as "<AppName>
                    // <Source>.bmp", replacing any earlier file.
                    if (info.CaptureNextFrame == true)
                    {
                        try
                        {
                            BitmapSource bmpSource = GetBitmapForArgbFrame(frameData.ArgbData, width, height);
                            string capturePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), string.Format("{0} {1}.bmp", _textResolver.AppName, info.Source));
                            using (var fileStream = new FileStream(capturePath, FileMode.Create))
                            {
                                var bmpEncoder = new BmpBitmapEncoder();
                                bmpEncoder.Frames.Add(BitmapFrame.Create(bmpSource));
                                bmpEncoder.Save(fileStream);
                                fileStream.Close();
                                result.Action = RenderAction.Captured;
                                result.CapturePath = capturePath;
                            }
                            // Cleared only on success; after a failure the flag stays set, the
                            // next frame tries again, and this frame is still drawn below.
                            info.CaptureNextFrame = false;
                            return result;
                        }
                        catch (Exception ex)
                        {
                            result.Action = RenderAction.CaptureFailed;
                            result.CaptureException = ex;
                            _logger.Warn(ex);
                        }
                    }

                    // A 32x32 frame is never sent to DirectX; the channel simply shows the cached
                    // black bitmap.
                    if (width == 32 && height == 32)
                    {
                        info.SetImageSource(Black32X32Bitmap);
                        result.Action = RenderAction.Rendered;
                    }
                    else if (_renderInHardware == true)
                    {
                        // The context can be null after a front-buffer loss, so it is recreated
                        // here before the renderer is used.
                        if (Context == null)
                        {
                            InitializeDirectXContext();
                        }
                        info.SetImageSource(info.Di);
                        // Asks the renderer for a surface of the frame's size. NoOp means the
                        // existing surface can be reused, so the back buffer is not set again.
                        DirectXBackBufferResult backBufferResult = info.Renderer.GetBackBuffer(width, height, forceArgb);
                        if (backBufferResult.Success == false)
                        {
                            result.Action = RenderAction.CreateBackBufferFailed;
                            result.RendererError = backBufferResult.Error;
                        }
                        else
                        {
                            // The renderer gets ARGB data, or raw I420 data for GPU conversion,
                            // depending on the frame type chosen earlier.
                            IntPtr frameDataPointer = (frameType == FrameType.Argb) ? frameData.ArgbData : frameData.i420Data;
                            D3DImage d3DImage = info.Di;
                            if (LockD3DImage(d3DImage) == true)
                            {
                                if (backBufferResult.NoOp == false)
                                {
                                    d3DImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBufferResult.BackBuffer);
                                }
                                // The GPU path is used only while the front buffer exists,
                                // callbacks are hooked and a context exists. Otherwise this frame
                                // falls back to a software bitmap.
                                if ((d3DImage.IsFrontBufferAvailable == true) && (_currentlyRendering == true) && (Context != null))
                                {
                                    DirectXResult renderResult = info.Renderer.Render(frameDataPointer, width, height);
                                    // The dirty rectangle covers the whole frame, so WPF
                                    // recomposes all of it, and it is added before the unlock.
                                    d3DImage.AddDirtyRect(new Int32Rect(0, 0, width, height));
                                    d3DImage.Unlock();
                                    if (renderResult.Success == false)
                                    {
                                        result.Action = RenderAction.RendererFailed;
                                        result.RendererError = renderResult.Error;
                                    }
                                    else
                                    {
                                        result.Action = RenderAction.Rendered;
                                    }
                                }
                                else
                                {
                                    d3DImage.Unlock();
                                    result.Action = RenderFrameInSoftware(info, frameData, width, height);
                                }
                            }
                            else
                            {
                                // Reported to OnRendering, which then rebuilds the D3DImages.
                                result.Action = RenderAction.ImageLockFailed;
                            }
                        }
                    }
                    else
                    {
                        result.Action = RenderFrameInSoftware(info, frameData, width, height);
                    }
                }
                catch (Exception ex)
                {
                    result.Action = RenderAction.OtherException;
                    result.OtherException = ex;
                    _logger.Warn(ex);
                }
                finally
                {
                    // Runs after the early returns too, so native frame buffers are released on
                    // every path.
                    if (frameData != null)
                    {
                        frameData.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shows the frame as a CPU-built bitmap. A frame requested as YUV carries no ARGB pointer
        /// here and reports NoFrameData.
        /// </summary>
        private static RenderAction RenderFrameInSoftware(ImageInfo info, FrameData frameData, int width, int height)
        {
            if (frameData.ArgbData == IntPtr.Zero)
            {
                return RenderAction.NoFrameData;
            }
            info.SetImageSource(GetBitmapForArgbFrame(frameData.ArgbData, width, height));
            return RenderAction.Rendered;
        }

        /// <summary>
        /// Chooses ARGB when a capture is pending, ARGB is forced or rendering is in software.
        /// Otherwise it chooses YUV only if the context converts YUV on the GPU; for example,
        /// hardware mode with GPU conversion and no pending capture gives Yuv.
        /// </summary>
        private FrameType GetFrameType(ImageInfo info, bool forceArgb)
        {
            if (info == null)
            {
                Log("GetFrameType called with null info argument", LogLevel.Warn);
                throw new ArgumentNullException("info");
            }

            FrameType frameType;
            if (info.CaptureNextFrame == true || forceArgb == true || _renderInHardware == false)
            {
                frameType = FrameType.Argb;
            }
            else
            {
                if (Context == null)
                {
                    Log("GetFrameType called with null Context", LogLevel.Warn);
                    return FrameType.Argb;
                }

                frameType = Context != null && Context.YuvConversion == true ? FrameType.Yuv : FrameType.Argb;
            }
            return frameType;
        }

        /// <summary>
        /// Maps a channel to the cloud frame stream, and any unexpected source falls back to the
        /// local people stream.
        /// </summary>
        private static FrameSource GetFrameSource(ImageInfo info)
        {
            FrameSource frameSource = FrameSource.LocalPeople;
            if (info.Source == VideoSource.Local)
            {
                frameSource = FrameSource.LocalPeople;
            }
            else if (info.Source == VideoSource.Remote)
            {
                frameSource = FrameSource.RemotePeople;
            }
            else if (info.Source == VideoSource.Presentation)
            {
                frameSource = FrameSource.RemotePresentation;
            }
            return frameSource;
        }

        /// <summary>
        /// Copies width × height × 4 bytes, assuming tightly packed 4-byte pixels with no row
        /// padding; for example 640x480 copies 1,228,800 bytes.
        /// </summary>
        private static BitmapSource GetBitmapForArgbFrame(IntPtr argbData, int width, int height)
        {
            int pixelByteCount = width * height * 4;
            byte[] bgra32Bytes = new byte[pixelByteCount];
            Marshal.Copy(argbData, bgra32Bytes, 0, pixelByteCount);

            return GetBitmap(width, height, bgra32Bytes);
        }

        /// <summary>
        /// Stride is (32 + 7) / 8 × width, that is 4 bytes per pixel, so a 32-pixel-wide image has
        /// 128-byte rows and needs 4096 bytes for 32 rows. The bitmap is 96 DPI Bgr32, which
        /// ignores the fourth byte.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Parameters are checed in calling context.")]
        private static BitmapSource GetBitmap(int width, int height, byte[] bytes)
        {
            // Calculate stride of source.
            int stride = (PixelFormats.Bgr32.BitsPerPixel + 7) / 8 * width;

            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null /* palette */, bytes, stride);
        }

        /// <summary>
        /// Re-evaluates hardware versus software rendering when the graphics tier changes.
        /// </summary>
        private void RenderCapabilityTierChanged(object sender, EventArgs e)
        {
            Log("Video service --> RenderCapabilityTierChanged event received", LogLevel.Info);
            ResetRenderInSoftware();
        }

        /// <summary>
        /// Starts from hardware and switches to software for the first matching reason, in this
        /// order: /sw argument, F3 flag, tier 0, no DirectX context, software-only process mode,
        /// remote session. In hardware mode, and when not disconnected, the Image controls are
        /// pointed back at the D3DImages; in software mode RenderFrame supplies bitmaps.
        /// </summary>
        private void ResetRenderInSoftware()
        {
            lock (_lockObject)
            {
                int tier = RenderCapability.Tier >> 16;
                Log(string.Format("Video service --> RenderCapability.Tier={0} (hardware acceleration: 0=none, 1=partial, 2=full)", tier), LogLevel.Info);

                _renderInHardware = true;

                string reason = null;
                // Needs an exact, case-sensitive "/sw" among the command-line arguments, which
                // also include the executable path.
                if (Environment.GetCommandLineArgs().Any(x => x == "/sw") == true)
                {
                    _renderInHardware = false;
                    reason = "/sw command line parameter";
                }
                else if (_forceRenderInSoftware == true)
                {
                    _renderInHardware = false;
                    reason = "forceRenderInSoftware flag has been set";
                }
                else if (tier == 0)
                {
                    // 0 No support for hardware acceleration or pixel shaders.
                    // All content is rendered in software mode by the CPU.
                    _renderInHardware = false;
                    reason = "RenderCapability.Tier=0";
                }
                else if (_directXInitialized == false)
                {
                    _renderInHardware = false;
                    reason = "DirectX not initialized";
                }
                else if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
                {
                    _renderInHardware = false;
                    reason = "RenderOptions.ProcessRenderMode=RenderMode.SoftwareOnly";
                }
                else if (SystemParameters.IsRemoteSession == true)
                {
                    _renderInHardware = false;
                    reason = "You are in remote desktop or other terminal session";
                }

                if (_renderInHardware == true)
                {
                    Log("Video service --> Rendering is using hardware acceleration", LogLevel.Info);
                    if (_disconnected == false)
                    {
                        foreach (ImageInfo info in _imageList)
                        {
                            info.SetImageSource(info.Di);
                        }
                    }
                }
                else
                {
                    Log(string.Format("Video service --> Rendering is NOT using hardware acceleration, reason='{0}'", reason), LogLevel.Warn);
                }
            }
        }

        /// <summary>
        /// Tries for 100 ms and, if that fails, unlocks and tries for another 100 ms, so one failed
        /// call can take about 200 ms.
        /// </summary>
        private bool LockD3DImage(D3DImage di)
        {
            var goodForAlittleASec = new Duration(TimeSpan.FromSeconds(0.1));
            if (di.TryLock(goodForAlittleASec) == true)
            {
                return true;
            }

            // It is expected that we will not be able to lock the D3DImage this first time around
            // because we notify it before we unlock it.
            di.Unlock();
            if (di.TryLock(goodForAlittleASec) == true)
            {
                return true;
            }

            Log("Video service --> LockD3DImage() failed", LogLevel.Warn);
            return false;
        }

        /// <summary>
        /// Ensure whether we are rendering will be property set based on our current status.
        /// </summary>
        private void EnsureRendering()
        {
            // Subscribes or unsubscribes only when the state actually changes, so OnRendering is
            // never attached twice, and _currentlyRendering always matches the subscription.
            if (_currentlyRendering == false && NeedToRender() == true)
            {
                CompositionTarget.Rendering += OnRendering;
                _currentlyRendering = true;
            }
            else if (_currentlyRendering == true && NeedToRender() == false)
            {
                CompositionTarget.Rendering -= OnRendering;
                _currentlyRendering = false;
            }
        }

        /// <summary>
        /// No rendering while disconnected; otherwise rendering is needed while at least one
        /// channel is started.
        /// </summary>
        private bool NeedToRender()
        {
            if (_disconnected == true)
            {
                return false;
            }
            return _imageList.Any(x => x.Started == true);
        }

        /// <summary>
        /// Unhooks frame callbacks without touching the channels' Started flags, so EnsureRendering
        /// can hook them again later.
        /// </summary>
        private void StopRendering()
        {
            if (_currentlyRendering == true)
            {
                CompositionTarget.Rendering -= OnRendering;
                _currentlyRendering = false;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Named after the class, not the full namespace path.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(typeof(VideoService).Name);

        private readonly CloudService _cloudService;
        private readonly IDomainEventManager _domainEventManager;
        private readonly DeviceRepository _deviceRepository;
        private readonly ITextResolverService _textResolver;
        private BitmapSource _black32X32Bitmap;
        private bool _initialized;
        private bool _directXInitialized;
        /// <summary>
        /// One entry per channel, in the order Local, Remote, Presentation. It is filled by
        /// Initialize and emptied by Dispose.
        /// </summary>
        private readonly List<ImageInfo> _imageList;
        private DirectX9Context _context;
        private IntPtr _hWnd;
        /// <summary>
        /// Guards the channel list, context and mode flags across the public calls, event handlers
        /// and frame callbacks.
        /// </summary>
        private readonly Object _lockObject;
        private DebugConsole _debugConsole;
        private ConsoleOutput _consoleOutput;
        private ConsoleOutputSources _consoleOutputSource;
        private bool _forceFrameArgb;
        /// <summary>
        /// Rendering time of the last handled frame, used to skip repeated callbacks for the same
        /// frame.
        /// </summary>
        private TimeSpan _lastRender;
        /// <summary>
        /// False only after a successful device creation without extended interfaces.
        /// </summary>
        private bool _wddmDriverFound;
        private WmiHelper _wmiHelper;
        /// <summary>
        /// The mode chosen by ResetRenderInSoftware; RenderFrame, GetFrameType and StartRendering
        /// branch on it.
        /// </summary>
        private bool _renderInHardware;
        private bool _forceRenderInSoftware;
        /// <summary>
        /// Mirrors whether OnRendering is attached to CompositionTarget.Rendering.
        /// </summary>
        private bool _currentlyRendering;
        /// <summary>
        /// Set by DisconnectVideo and cleared by ReconnectVideo. While set it blocks rendering and
        /// stops ResetRenderInSoftware from restoring D3DImages.
        /// </summary>
        private bool _disconnected;

        #endregion // Fields
    }
}
