// Stand-in for SharpDX.Direct3D9 (not served): a plain renderer with only the members that
// Video/DirectX9Context.cs and Video/DirectXGraphicsRenderer.cs call. It offers no display adapter, so
// DirectX9Context.CreateDevice reports "No adapters found" and VideoService renders in software.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct3D9
{
    /// <summary>
    /// The enums and parameter classes only carry values. Because the Direct3D adapter list is
    /// always empty, GetAdapterMonitor, GetDeviceCaps and GetAdapterDisplayMode always fail their
    /// index check and throw. Constructing a Device, Texture or Surface also always throws
    /// SharpDXException with the not-available result.
    /// </summary>
    public enum Format { Unknown = 0, X8R8G8B8 = 22 }

    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }

    public enum DeviceState { Ok = 0, PresentOccluded = 0x08760868 }

    [Flags]
    public enum Usage { None = 0, RenderTarget = 1 }

    public enum ResourceType { Surface = 1 }

    public enum Pool { Default = 0 }

    [Flags]
    public enum LockFlags { None = 0 }

    public enum TextureFilter { None = 0, Point = 1, Linear = 2 }

    public enum SwapEffect { Discard = 1 }

    [Flags]
    public enum CreateFlags { FpuPreserve = 0x2, Multithreaded = 0x4, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }

    [Flags]
    public enum DeviceCaps { HWTransformAndLight = 0x10000 }

    [Flags]
    public enum DeviceCaps2 { CanStretchRectFromTextures = 0x10 }

    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public Format BackBufferFormat { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public SwapEffect SwapEffect { get; set; }
    }

    public class Capabilities
    {
        public int MaxStreams { get; set; }
        public DeviceCaps DeviceCaps { get; set; }
        public DeviceCaps2 DeviceCaps2 { get; set; }
    }

    public class DisplayMode
    {
        public Format Format { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class AdapterDetails
    {
        public string Description { get; set; }
        public Version DriverVersion { get; set; }
        public Guid DeviceIdentifier { get; set; }
    }

    public class AdapterInformation
    {
        public AdapterDetails Details { get; set; }
    }

    public class Direct3D : IDisposable
    {
        // D3DERR_NOTAVAILABLE: this stand-in has no display adapter.
        internal static readonly Result NotAvailable = new Result(unchecked((int)0x8876086A));

        private readonly List<AdapterInformation> adapters = new List<AdapterInformation>();

        public IReadOnlyList<AdapterInformation> Adapters
        {
            get { return adapters; }
        }

        public int AdapterCount
        {
            get { return adapters.Count; }
        }

        public IntPtr GetAdapterMonitor(int adapter)
        {
            Adapter(adapter);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Real SharpDX asks the driver whether the adapter supports these formats. This stub
        /// returns false for every input and ignores all its arguments, and CheckDeviceFormat does
        /// the same.
        /// </summary>
        public bool CheckDeviceType(int adapter, DeviceType deviceType, Format adapterFormat, Format backBufferFormat, bool windowed, out Result result)
        {
            result = NotAvailable;
            return false;
        }

        public bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage, ResourceType resourceType, Format checkFormat, out Result result)
        {
            result = NotAvailable;
            return false;
        }

        public bool CheckDeviceFormatConversion(int adapter, DeviceType deviceType, Format sourceFormat, Format targetFormat)
        {
            return false;
        }

        public Capabilities GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            Adapter(adapter);
            return new Capabilities();
        }

        public DisplayMode GetAdapterDisplayMode(int adapter)
        {
            Adapter(adapter);
            return new DisplayMode();
        }

        private AdapterInformation Adapter(int ordinal)
        {
            if (ordinal < 0 || ordinal >= adapters.Count)
                throw new SharpDXException(NotAvailable, string.Format("No display adapter {0}", ordinal));
            return adapters[ordinal];
        }

        public void Dispose()
        {
        }
    }

    public class Direct3DEx : Direct3D
    {
    }

    public class Device : IDisposable
    {
        public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr hFocusWindow, CreateFlags behaviorFlags, PresentParameters[] presentationParameters)
        {
            throw new SharpDXException(Direct3D.NotAvailable, "No Direct3D 9 device available");
        }

        protected Device(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr hFocusWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters)
            : this(direct3D, adapter, deviceType, hFocusWindow, behaviorFlags, new[] { presentationParameters })
        {
        }

        /// <summary>
        /// Real SharpDX returns the device's current state here. This stub always returns the
        /// not-available result.
        /// </summary>
        public Result TestCooperativeLevel()
        {
            return Direct3D.NotAvailable;
        }

        public void StretchRectangle(Surface sourceSurface, Surface destSurface, TextureFilter filter)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }

        public void Dispose()
        {
        }
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr hFocusWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters)
            : base(direct3D, adapter, deviceType, hFocusWindow, behaviorFlags, presentationParameters)
        {
        }

        public DeviceState CheckDeviceState(IntPtr windowHandle)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }
    }

    public class Surface : IDisposable
    {
        private Surface()
        {
        }

        public IntPtr NativePointer { get; private set; }

        public static Surface CreateOffscreenPlain(Device device, int width, int height, Format format, Pool pool)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }

        public DataRectangle LockRectangle(LockFlags flags)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }

        public void UnlockRectangle()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Texture : IDisposable
    {
        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }

        public Surface GetSurfaceLevel(int level)
        {
            throw new SharpDXException(Direct3D.NotAvailable);
        }

        public void Dispose()
        {
        }
    }
}
