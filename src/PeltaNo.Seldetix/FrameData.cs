/*
 * Wraps a shared, reference-counted native image buffer and exposes its frame header to managed
 * code. The constructor adds a reference and Releaseuni gives it back, destroying the buffer when
 * the count reaches 0. The properties read fixed offsets of the buffer: the I420 data pointer at
 * 12, the width at 28 and the height at 32. Flags passed to the constructor are kept as given and
 * cleared on release. ArgbData is a pointer the caller sets; this object only stores it.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PeltaNo.Seldetix
{
	public class FrameData : IDisposable
	{
        /// <summary>
        /// Set only through ArgbData and reset to zero on release; this class never frees what it
        /// points to.
        /// </summary>
        private IntPtr m_argbData;

        /// <summary>
        /// Counted reference held from construction until Releaseuni; null if constructed with null
        /// or after release, and every property checks it first.
        /// </summary>
        private unsafe UniImgBuffer* uniImgBuffer;

        private bool changed;

        private uint lastFrame;

        private bool listenerWaiting;

		public bool HasData
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
                unsafe
                {
                    // True only when a buffer is held and the field at offset 12, the same one
                    // i420Data returns, is non-zero.
                    return uniImgBuffer != null && *(int*)((byte*)uniImgBuffer + 12) != 0;
                }
			}
		}

		public bool Changed
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return changed;
			}
		}

		public uint LastFrame
		{
			get
			{
				return lastFrame;
			}
		}

		public bool ListenerWaiting
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return listenerWaiting;
			}
		}

		public int Width
		{
			get
            {
                unsafe
                {
                    if (uniImgBuffer != null)
                    {
                        // With no buffer the width is 0, which ValidSize treats as invalid.
                        return *(int*)((byte*)uniImgBuffer + 28);
                    }
                    return 0;
                }
			}
		}

		public int Height
		{
			get
            {
                unsafe
                {
                    if (uniImgBuffer != null)
                    {
                        return *(int*)((byte*)uniImgBuffer + 32);
                    }
                    return 0;
                }
			}
		}

		public IntPtr i420Data
		{
			get
            {
                unsafe
                {
                    // Gives IntPtr.Zero both when no buffer is held and when the data field is 0,
                    // so callers cannot tell these cases apart here.
                    return ((uniImgBuffer != null && *(int*)((byte*)uniImgBuffer + 12) != 0) ? new IntPtr(*(int*)((byte*)uniImgBuffer + 12)) : IntPtr.Zero);
                }
			}
		}

		public IntPtr ArgbData
		{
			get
			{
				return m_argbData;
			}
			set
			{
				m_argbData = value;
			}
		}

		public bool ValidSize
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
                unsafe
                {
                    // Both sides must lie in 1..5000: for example, 1920x1080 passes, while 0x720
                    // or 6000x100 fail.
                    return uniImgBuffer != null && *(int*)((byte*)uniImgBuffer + 28) > 0 && *(int*)((byte*)uniImgBuffer + 28) <= 5000 && *(int*)((byte*)uniImgBuffer + 32) > 0 && *(int*)((byte*)uniImgBuffer + 32) <= 5000;
                }
			}
		}

		private unsafe void Releaseuni()
		{
			int remaining;
			ReferencedObject* referenced;
			UniImgBuffer* buffer = uniImgBuffer;
			if (buffer != null)
			{
				referenced = (ReferencedObject*)buffer;
				// Offset 4 holds the shared reference count; the interlocked decrement stops
				// concurrent holders from losing a count, and only the holder that takes it to 0
				// destroys the object.
				remaining = NativeMethods.InterlockedDecrement((int*)((byte*)referenced + 4));
				if (remaining == 0)
				{
					NativeMethods.DestroyReferencedObject(referenced);
				}
				// Clearing the pointer makes a second Dispose a no-op, so this instance never
				// gives back its reference twice.
				uniImgBuffer = null;
				changed = false;
				lastFrame = 0u;
				listenerWaiting = false;
				m_argbData = IntPtr.Zero;
			}
		}

		public unsafe FrameData(UniImgBuffer* uniImgBuffer, [MarshalAs(UnmanagedType.U1)] bool changed, uint lastFrame, [MarshalAs(UnmanagedType.U1)] bool listenerWaiting)
		{
			if (uniImgBuffer != null)
			{
				// Take a reference before storing the pointer, so the producer may drop its own
				// reference while this object still uses the buffer; the decrement in Releaseuni
				// balances it.
				NativeMethods.InterlockedIncrement((int*)((byte*)uniImgBuffer + 4));
				this.uniImgBuffer = uniImgBuffer;
			}
			this.changed = changed;
			this.lastFrame = lastFrame;
			this.listenerWaiting = listenerWaiting;
			m_argbData = IntPtr.Zero;
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			unsafe
			{
				Releaseuni();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
	
}
