namespace PeltaNo.Sky.Presentation.Utility.Interop
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Win32 MONITORINFO for GetMonitorInfo; a class, so it goes by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MONITORINFO
    {
        public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
