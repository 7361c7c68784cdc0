/*
 * Owns the Direct3D 9 objects for one window. The constructor tries Direct3D 9Ex first and falls
 * back to plain Direct3D. CreateDevice then checks adapter 0 and creates a windowed hardware
 * device on it. Device is null until CreateDevice succeeds, so GetDeviceState,
 * TestCooperativeLevel and CheckDevice need it called first. Diagnostics go to NLog and into
 * DirectXResult.ConsoleMessages. The adapter identity saved at creation lets
 * IsCurrentDefaultAdapterDifferent notice when the default adapter changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NLog;
using SharpDX;
using SharpDX.Direct3D9;
using SharpDX.Multimedia;
using Device = SharpDX.Direct3D9.Device;

namespace PeltaNo.Sky.Data.Video
{
    public class DirectX9Context : IDisposable
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(DirectX9Context).Name);

        /// <summary>
        /// A FourCC built from four characters is reinterpreted as a Direct3D Format for planar
        /// YV12 surfaces.
        /// </summary>
        private static readonly Format yv12Format = (Format)(uint)new FourCC('Y', 'V', '1', '2');

        private readonly IntPtr hWnd;
        /// <summary>
        /// Set only by CreateDevice; it stays false until then.
        /// </summary>
        private bool yuvConversion;
        private Direct3D d3d;
        private Device device;
        /// <summary>
        /// Stays Guid.Empty until CreateDevice succeeds, and IsCurrentDefaultAdapterDifferent
        /// treats Empty as "no device yet".
        /// </summary>
        private Guid currentAdapterId;
        /// <summary>
        /// Fixed by the constructor; it decides which of GetDeviceState and TestCooperativeLevel
        /// may be called.
        /// </summary>
        private readonly bool is9Ex;
        
        

        public DirectX9Context(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                throw new ArgumentNullException("hWnd");

            this.hWnd = hWnd;

            currentAdapterId = Guid.Empty;
            is9Ex = false;
            // Creating Direct3DEx throws SharpDXException where 9Ex is unavailable; that case is
            // logged and the plain Direct3D object is used. Other exception types propagate.
            try
            {
                d3d = new Direct3DEx();
                is9Ex = true;
            }
            catch (SharpDXException ex)
            {
                logger.Info(string.Format("Unable to use extended DirectX9 interfaces. For best peformance, user should upgrade graphics driver. Exception='{0}'",
                                           ex.Message));
            }
            if (d3d == null)
            {
                d3d = new Direct3D();
            }
        }

        public static Format Yv12Format
        {
            get { return yv12Format; }
        }

        /// <summary>
        /// The device is released before the Direct3D object that created it. Nulling the fields
        /// makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (device != null)
            {
                device.Dispose();
                device = null;
            }

            if (d3d != null)
            {
                d3d.Dispose();
                d3d = null;
            }
        }

        /// <summary>
        /// Valid only on a 9Ex device; the non-extended case throws InvalidOperationException.
        /// CheckDevice chooses the right call by itself.
        /// </summary>
        public DeviceState GetDeviceState()
        {
            if (!is9Ex)
            {
                throw new InvalidOperationException("Not an extended device; call TestCooperativeLevel() instead.");
            }
            return ((DeviceEx)device).CheckDeviceState(hWnd);
        }

        public Result TestCooperativeLevel()
        {
            if (is9Ex)
            {
                throw new InvalidOperationException("Extended device, so TestCooperativeLevel() always returns true; call GetDeviceState() instead.");
            }
            return device.TestCooperativeLevel();
        }

        public bool CheckDevice()
        {
            if (is9Ex)
            {
                DeviceState state = ((DeviceEx)device).CheckDeviceState(hWnd);
                // PresentOccluded, meaning the window is covered, still counts as a usable device.
                return state == DeviceState.Ok || state == DeviceState.PresentOccluded;
            }
            return device.TestCooperativeLevel().Success;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);
        /// <summary>
        /// With the nearest-monitor flag, a window lying on no monitor still maps to a monitor
        /// handle.
        /// </summary>
        private const int MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Returns the ordinal of the adapter driving the window's monitor, or null if none
        /// matches. CreateDevice does not use it and always takes adapter 0.
        /// </summary>
        public int? GetAdapterForAppWindow()
        {
            IntPtr monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
            for (int i = 0; i < d3d.AdapterCount; i++)
            {
                if (d3d.GetAdapterMonitor(i) == monitor)
                {
                    return i;
                }
            }
            return null;
        }

        public DirectXResult CreateDevice()
        {
            var result = new DirectXResult();
            result.Success = false;

            List<string> msgs = new List<string>();
            try
            {
                // One adapter gives "adapter"; zero or several give "adapters".
                string cm = string.Format("Found {0} D3D9 display adapter{1}", d3d.Adapters.Count, d3d.Adapters.Count == 1 ? string.Empty : "s");
                logger.Info(cm);
                msgs.Add(string.Format("DirectX context --> {0}", cm));
                if (d3d.Adapters.Count == 0)
                {
                    result.Error = "No adapters found";
                    return result;
                }

                // Per-adapter descriptions are logged only when there is more than one adapter.
                if (d3d.AdapterCount > 1)
                {
                    for (int i = 0; i < d3d.AdapterCount; i++)
                    {
                        cm = GetAdapterDescription(i);
                        logger.Info(cm);
                        msgs.Add(string.Format("DirectX context --> Adapter ordinal {0} is {1}", i, cm));
                    }
                }

                cm = string.Format("Using default adapter {0}", GetAdapterDescription(0));
                logger.Info(cm);
                msgs.Add(string.Format("DirectX context --> {0}", cm));

                cm = GetDefaultAdapterDisplayModeDescription();
                logger.Info(cm);
                msgs.Add(string.Format("DirectX context --> {0}", cm));

                Result status;
                // Adapter 0 must support a hardware X8R8G8B8 windowed display and X8R8G8B8
                // render-target surfaces. Each failure reports the status with its native code.
                if (!d3d.CheckDeviceType(0, DeviceType.Hardware, Format.X8R8G8B8, Format.X8R8G8B8, true, out status))
                {
                    result.Error = string.Format("CheckDeviceType() failed, {0} ({1})", status, ResultDescriptor.Find(status).NativeApiCode);
                    return result;
                }
                if (!d3d.CheckDeviceFormat(0, DeviceType.Hardware, Format.X8R8G8B8, Usage.RenderTarget, ResourceType.Surface, Format.X8R8G8B8, out status))
                {
                    result.Error = string.Format("CheckDeviceFormat() failed, {0} ({1})", status, ResultDescriptor.Find(status).NativeApiCode);
                    return result;
                }

                // Records whether the GPU can convert YV12 to X8R8G8B8. A false result is not an
                // error; DirectX9Renderer then uses 32-bit offscreen surfaces.
                yuvConversion = d3d.CheckDeviceFormatConversion(0, DeviceType.Hardware, Yv12Format, Format.X8R8G8B8);
                cm = string.Format("YUV->ARGB conversion in GPU={0}", yuvConversion);
                logger.Info(cm);
                msgs.Add(string.Format("DirectX context --> {0}", cm));
                
                // Get capabilities
                Capabilities caps = d3d.GetDeviceCaps(0, DeviceType.Hardware);
                // A MaxStreams of zero is treated as a pre-Direct3D 9 driver.
                if (caps.MaxStreams == 0)
                {
                    result.Error = "This driver is not a Direct3D 9 driver";
                    return result;
                }
                // Missing StretchRect-from-textures support is fatal here.
                if (!caps.DeviceCaps2.HasFlag(DeviceCaps2.CanStretchRectFromTextures))
                {
                    result.Error = "This driver does not support D3DDEVCAPS2_CAN_STRETCHRECT_FROM_TEXTURES";
                    return result;
                }

                // The device's own back buffer is kept at 1x1, since the renderer draws into its
                // own texture surfaces. In windowed mode, Format.Unknown takes the current display
                // format.
                PresentParameters presentParameters = new PresentParameters();
                presentParameters.Windowed = true;
                presentParameters.DeviceWindowHandle = hWnd;
                presentParameters.BackBufferFormat = Format.Unknown;
                presentParameters.BackBufferWidth = 1;
                presentParameters.BackBufferHeight = 1;
                presentParameters.SwapEffect = SwapEffect.Discard;

                // FpuPreserve stops Direct3D from changing the process's FPU precision, and
                // Multithreaded makes the device serialise calls from several threads.
                CreateFlags flags = CreateFlags.FpuPreserve | CreateFlags.Multithreaded;
                // Hardware vertex processing is used when the card has hardware transform and
                // lighting, otherwise software.
                if (caps.DeviceCaps.HasFlag(DeviceCaps.HWTransformAndLight))
                {
                    flags |= CreateFlags.HardwareVertexProcessing;
                }
                else
                {
                    flags |= CreateFlags.SoftwareVertexProcessing;
                }
                Direct3DEx d3d9Ex = d3d as Direct3DEx;
                if (d3d9Ex != null)
                {
                    device = new DeviceEx(d3d9Ex, 0, DeviceType.Hardware, hWnd, flags, presentParameters);
                }
                else
                {
                    device = new Device(d3d, 0, DeviceType.Hardware, hWnd, flags, new[] { presentParameters });
                }
                // The adapter identity is saved only on success, and it is what
                // IsCurrentDefaultAdapterDifferent later compares against.
                currentAdapterId = d3d.Adapters[0].Details.DeviceIdentifier;
                result.Success = true;
            }
            catch (SharpDXException e)
            {
                logger.Error("Initialize() failed", e);
                result.Error = e.Message;
            }
            finally
            {
                // The finally block fills ConsoleMessages on every exit, including the early
                // returns and the caught exception.
                result.ConsoleMessages = msgs.ToArray();
            }
            return result;
        }

        public Device Device
        {
            get { return device; }
        }

        public bool Is9Ex
        {
            get { return is9Ex; }
        }

        public bool YuvConversion
        {
            get { return yuvConversion; }
        }

        public string GetAdapterDescription(
            int ordinal)
        {
            // A SharpDXException becomes a placeholder string, so the logging in CreateDevice can
            // carry on.
            try
            {
                AdapterDetails details = d3d.Adapters[ordinal].Details;
                return string.Format("'{0}', driver version='{1}'", details.Description.Trim(), details.DriverVersion);
            }
            catch (SharpDXException e)
            {
                logger.Error(string.Format("GetAdapterDescription() failed for ordinal {0}", ordinal), e);
                return "ERROR - see log for details";
            }
        }

        public string GetDefaultAdapterDisplayModeDescription()
        {
            try
            {
                if (d3d.Adapters.Count > 0)
                {
                    DisplayMode displayMode = d3d.GetAdapterDisplayMode(0);
                    return string.Format("Adapter display format is {0}, {1}x{2}", displayMode.Format, displayMode.Width, displayMode.Height);
                }
                return "(no adapters available)";
            }
            catch (SharpDXException e)
            {
                logger.Error("GetDefaultAdapterDisplayModeDescription() failed", e);
                return "ERROR - see log for details";
            }
        }

        /// <summary>
        /// If the current default adapter is different to the one we're using, the data presented will be all black.
        /// So we want to know when this happens.
        /// </summary>
        public bool? IsCurrentDefaultAdapterDifferent()
        {
            try
            {
                // Returns false before any device exists, true when adapter 0's identity has
                // changed since CreateDevice, and null if the query fails.
                return currentAdapterId != Guid.Empty && currentAdapterId != d3d.Adapters[0].Details.DeviceIdentifier;
            }
            catch (SharpDXException e)
            {
                logger.Error("IsCurrentDefaultAdapterDifferent() failed", e);
                return null;
            }
        }
    }
}
