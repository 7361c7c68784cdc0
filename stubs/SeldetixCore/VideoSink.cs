// Plain stand-in for the vendor's native Seldetix engine: a video listener that hands out blank
// I420 frames of the stream's requested size while the stream is on.
using System;

namespace PeltaNo.Seldetix
{
	internal sealed unsafe class VideoSink
	{
		private readonly Engine engine;
		private readonly FrameSource source;
		private UniImgBuffer* current;
		private uint frame, lastRead;

		internal VideoSink(Engine engine, FrameSource source)
		{
			this.engine = engine;
			this.source = source;
		}

		internal UniImgBuffer* GetFrame(bool* changed, uint* lastFrame, bool* listenerWaiting)
		{
			lock (this)
			{
				int width, height;
				bool on = engine.StreamSize(source, out width, out height);
				if (!on)
				{
					Release();
				}
				else if (current == null || current->width != width || current->height != height)
				{
					Release();
					current = Blank(width, height);
					frame++;
				}
				*changed = on && frame != lastRead;
				*lastFrame = lastRead = frame;
				*listenerWaiting = !on;
				if (current != null)
				{
					NativeMethods.InterlockedIncrement(&current->header.refCount);
				}
				return current;
			}
		}

		internal void Release()
		{
			lock (this)
			{
				if (current != null)
				{
					NativeMethods.ReleaseReferencedObject(&current->header);
					current = null;
				}
			}
		}

		private static UniImgBuffer* Blank(int width, int height)
		{
			int i420Size = width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2);
			byte* block = LowMemory.Alloc(64 + i420Size + 16 + (long)width * height * 4);
			var buffer = (UniImgBuffer*)block;
			buffer->header.kind = ReferencedObject.ImageKind;
			buffer->header.refCount = 1;
			buffer->width = width;
			buffer->height = height;
			buffer->i420 = (int)(block + 64);
			buffer->argb = (int)(block + 64 + (i420Size + 15) / 16 * 16);
			// Black: Y 16, U and V 128.
			new Span<byte>(block + 64, width * height).Fill(16);
			new Span<byte>(block + 64 + width * height, i420Size - width * height).Fill(128);
			return buffer;
		}
	}
}
