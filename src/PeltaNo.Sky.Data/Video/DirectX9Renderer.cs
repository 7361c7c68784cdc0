/*
 * Copies video frames from unmanaged memory into a Direct3D 9 texture surface, whose native
 * pointer is handed out as the back buffer. GetBackBuffer must be called first with the frame
 * size. It rebuilds the texture and a matching offscreen plain surface only when the size or ARGB
 * mode changes. Render then locks the offscreen surface, copies the frame in as YV12 or 32-bit
 * rows, and StretchRects it into the texture surface. Dispose releases these surfaces but not the
 * device, which belongs to the context.
 */
using System;
using System.Runtime.InteropServices;
using PeltaNo.Sky.Domain.Services;
using NLog;
using SharpDX;
using SharpDX.Direct3D9;

namespace PeltaNo.Sky.Data.Video
{
    /// <summary>
    /// NoOp is true when the existing surfaces were kept. BackBuffer is the texture surface's
    /// native pointer, set only when new surfaces were created.
    /// </summary>
    public class DirectXBackBufferResult : DirectXResult
    {
        public bool NoOp;
        public IntPtr BackBuffer;
        public string ConsoleMessage;
    }

    public class DirectX9Renderer : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetLogger(typeof(DirectX9Renderer).Name);
        /// <summary>
        /// One shared instance is returned for every unchanged-size call, so its BackBuffer is
        /// IntPtr.Zero and callers must keep the pointer from the earlier creating call.
        /// </summary>
        private static readonly DirectXBackBufferResult _successNoOp = new DirectXBackBufferResult { Success = true, NoOp = true };

        private readonly VideoSource _source;
        private readonly DirectX9Context _context;
        private readonly Device _device;
        private Texture _texture;
        private Surface _textureSurface;
        private Surface _offscreenSurface;
        private int _backBufferWidth;
        private int _backBufferHeight;
        private bool _forceArgb;

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);

        public DirectX9Renderer(VideoSource source, DirectX9Context context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            _source = source;
            _context = context;
            // The device is read once here, so a device created on the context later is not seen
            // by this renderer.
            _device = context.Device;
        }

        public void Dispose()
        {
            DeleteSurfaces();
        }

        private void DeleteSurfaces()
        {
            if (_texture != null)
            {
                _texture.Dispose();
                _texture = null;
            }
            if (_textureSurface != null)
            {
                _textureSurface.Dispose();
                _textureSurface = null;
            }
            if (_offscreenSurface != null)
            {
                _offscreenSurface.Dispose();
                _offscreenSurface = null;
            }

            // A zero size marks "no surfaces", so the next GetBackBuffer with a real size rebuilds
            // them.
            _backBufferWidth = 0;
            _backBufferHeight = 0;
        }

        public DirectXBackBufferResult GetBackBuffer(int width, int height, bool forceArgb)
        {
            // Changing forceArgb zeroes the stored size, which forces the check below to fail and
            // the surfaces to be rebuilt in the other format.
            if (_forceArgb != forceArgb)
            {
                _forceArgb = forceArgb;
                _backBufferWidth = 0;
                _backBufferHeight = 0;
            }
            if (_backBufferWidth == width && _backBufferHeight == height)
            {
                // No change
                return _successNoOp;
            }
            return CreateNewSurfaces(width, height, forceArgb);
        }

        DirectXBackBufferResult CreateNewSurfaces(int width, int height, bool forceArgb)
        {
            string cm = string.Format("{0} --> Creating backbuffer for {1}x{2}", _source, width, height);
            var result = new DirectXBackBufferResult { NoOp = false, Success = false, ConsoleMessage = cm };
            _logger.Info(cm);
            // Old surfaces are freed before allocating. If allocation fails, anything half-created
            // is freed and the stored size stays 0.
            DeleteSurfaces();
            try
            {
                _texture = new Texture(_device, width, height, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
                _textureSurface = _texture.GetSurfaceLevel(0);
                
                // YV12 is used only when the GPU can convert it and ARGB is not forced; otherwise
                // the surface is 32-bit, matching the copy chosen in Render.
                Format offscreenFormat = (_context.YuvConversion && !forceArgb) ? DirectX9Context.Yv12Format : Format.X8R8G8B8;
                _offscreenSurface = Surface.CreateOffscreenPlain(_device, width, height, offscreenFormat, Pool.Default);

                _backBufferWidth = width;
                _backBufferHeight = height;

                result.Success = true;
                result.BackBuffer = _textureSurface.NativePointer;
            }
            catch (SharpDXException e)
            {
                DeleteSurfaces();
                _logger.Error(e, "GetBackBuffer() failed");
                result.Error = e.Message;
            }
            return result;
        }

        public DirectXResult Render(IntPtr pImageData, int width, int height)
        {
            var result = new DirectXResult();
            result.Success = false;
            // A frame must match the size stored by the last successful GetBackBuffer; otherwise
            // it is rejected without touching the surfaces.
            if (width != _backBufferWidth || height != _backBufferHeight)
            {
                string cm = string.Format("Render(): width and/or height parameters don't match current backbuffer, received {0}x{1}, expected {2}x{3}",
                                          width, height, _backBufferWidth, _backBufferHeight);
                _logger.Warn(cm);
                result.Error = cm;
                return result;
            }

            try
            {
                DataRectangle dataRect = _offscreenSurface.LockRectangle(LockFlags.None);

                if (_context.YuvConversion && !_forceArgb)
                {
                    CopyYuvDataToSurface(pImageData, width, height, dataRect);
                }
                else
                {
                    CopyArgbDataToSurface(pImageData, width, height, dataRect);
                }

                _offscreenSurface.UnlockRectangle();

                // Source and target are the same size, so the stretch mainly converts the
                // offscreen format into the X8R8G8B8 texture on the GPU.
                _device.StretchRectangle(_offscreenSurface, _textureSurface, TextureFilter.Linear);
                
                result.Success = true;
            }
            catch (SharpDXException e)
            {
                _logger.Error(e, "Render() failed");
                result.Error = e.Message;
            }
            return result;
        }

        /// <summary>
        /// The source holds a full plane of width*height bytes followed by two quarter-size planes.
        /// In the surface, full-plane rows are spaced by Pitch and the quarter-plane rows by
        /// Pitch/2, and the two small planes are written in swapped order. For example, a 640x480
        /// frame has a 307200-byte first plane and two 76800-byte planes of 240 rows of 320 bytes.
        /// </summary>
        private static unsafe void CopyYuvDataToSurface(IntPtr pImageData, int width, int height, DataRectangle dataRect)
        {
            byte* src0 = (byte*)pImageData.ToPointer();
            byte* src1 = (byte*)pImageData.ToPointer() + width * height;
            byte* src2 = src1 + (width * height / 4);
            byte* dest = (byte*)dataRect.DataPointer.ToPointer();

            // copy Y data
            for (int i = 0; i < height; i++)
            {
                memcpy(new IntPtr(dest), new IntPtr(src0), new UIntPtr((uint)width));
                dest += dataRect.Pitch;
                src0 += width;
            }

            // copy the third source plane first
            for (int i = 0; i < height / 2; i++)
            {
                memcpy(new IntPtr(dest), new IntPtr(src2), new UIntPtr((uint)(width / 2)));
                dest += dataRect.Pitch / 2;
                src2 += (width / 2);
            }

            // then the second source plane
            for (int i = 0; i < height / 2; i++)
            {
                memcpy(new IntPtr(dest), new IntPtr(src1), new UIntPtr((uint)(width / 2)));
                dest += dataRect.Pitch / 2;
                src1 += (width / 2);
            }
        }

        /// <summary>
        /// The source rows are tightly packed at 4 bytes per pixel, while destination rows advance
        /// by Pitch, which can be larger. A 640-wide frame copies 2560 bytes per row.
        /// </summary>
        private static unsafe void CopyArgbDataToSurface(IntPtr pImageData, int width, int height, DataRectangle dataRect)
        {
            byte* dest0 = (byte*)dataRect.DataPointer.ToPointer();
            byte* source0 = (byte*)pImageData.ToPointer();
            int rowSize = width * 32 / 8;
            for (int i = 0; i < height; ++i)
            {
                IntPtr pDestRow = new IntPtr(dest0 + i * dataRect.Pitch);
                byte* sourceRow = source0 + i * rowSize;
                memcpy(pDestRow, new IntPtr(sourceRow), new UIntPtr((uint)rowSize));
            }
        }
    }
}
