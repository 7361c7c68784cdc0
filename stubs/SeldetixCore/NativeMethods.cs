// Plain stand-in for the vendor's native Seldetix engine: the functions the wrapper calls.
using System;
using System.Text;
using System.Threading;

namespace PeltaNo.Seldetix
{
	/// <summary>
	/// Each native object is a LowMemory block whose handle field indexes a managed object in
	/// Handles: the arc holds the folder string, the listeners hold their callbacks, and a core
	/// holds an Engine built from those three, so all three must be created before CreateCore. A
	/// UniStrAbstract keeps its UTF-8 bytes right after its header in the same block, so
	/// DestroyUniStr frees it all at once. An arc starts with one reference and is destroyed when
	/// ReleaseReferencedObject brings the count to zero. StartCore and ProcessCommand pass their
	/// work to Arrive, while Encrypt and Decrypt ignore the core.
	/// </summary>
	public static unsafe class NativeMethods
	{
		public static int InterlockedIncrement(int* value)
		{
			return Interlocked.Increment(ref *value);
		}

		public static int InterlockedDecrement(int* value)
		{
			return Interlocked.Decrement(ref *value);
		}

		public static void DestroyReferencedObject(ReferencedObject* obj)
		{
			if (obj->kind == ReferencedObject.ArcKind)
			{
				Handles.Remove(((ArcHandler*)obj)->handle);
			}
			LowMemory.Free(obj);
		}

		public static void ReleaseReferencedObject(ReferencedObject* obj)
		{
			if (obj != null && InterlockedDecrement(&obj->refCount) == 0)
			{
				DestroyReferencedObject(obj);
			}
		}

		public static UniStrAbstract* CreateUniStr(byte* utf8, int length)
		{
			var str = (UniStrAbstract*)LowMemory.Alloc(sizeof(UniStrAbstract) + length);
			str->data = (int)((byte*)str + sizeof(UniStrAbstract));
			str->length = length;
			Buffer.MemoryCopy(utf8, (byte*)str->data, length, length);
			return str;
		}

		internal static UniStrAbstract* CreateUniStr(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			fixed (byte* p = bytes)
			{
				return CreateUniStr(p, bytes.Length);
			}
		}

		internal static string ToString(UniStrAbstract* str)
		{
			return str == null || str->length == 0 ? "" : Encoding.UTF8.GetString((byte*)str->data, str->length);
		}

		public static void DestroyUniStr(UniStrAbstract* str)
		{
			LowMemory.Free(str);
		}

		public static ArcHandler* CreateArcHandler(UniStrAbstract* folder)
		{
			var arc = (ArcHandler*)LowMemory.Alloc(sizeof(ArcHandler));
			arc->header.kind = ReferencedObject.ArcKind;
			arc->header.refCount = 1;
			arc->handle = Handles.Add(ToString(folder));
			return arc;
		}

		public static JsonListener* CreateJsonListener(JsonCallback onEvent, JsonCallback onResponse)
		{
			var listener = (JsonListener*)LowMemory.Alloc(sizeof(JsonListener));
			listener->handle = Handles.Add(new JsonCallback[] { onEvent, onResponse });
			return listener;
		}

		public static void DestroyJsonListener(JsonListener* listener)
		{
			Handles.Remove(listener->handle);
			LowMemory.Free(listener);
		}

		public static CallStatsListener* CreateCallStatsListener(CallStatsCallback onStats)
		{
			var listener = (CallStatsListener*)LowMemory.Alloc(sizeof(CallStatsListener));
			listener->handle = Handles.Add(onStats);
			return listener;
		}

		public static void DestroyCallStatsListener(CallStatsListener* listener)
		{
			Handles.Remove(listener->handle);
			LowMemory.Free(listener);
		}

		public static SeldetixCoreJSON* CreateCore(ArcHandler* arc, JsonListener* jsonListener, CallStatsListener* statsListener)
		{
			var core = (SeldetixCoreJSON*)LowMemory.Alloc(sizeof(SeldetixCoreJSON));
			var callbacks = Handles.Get<JsonCallback[]>(jsonListener->handle);
			core->handle = Handles.Add(new Engine(Handles.Get<string>(arc->handle), callbacks[0], callbacks[1], Handles.Get<CallStatsCallback>(statsListener->handle)));
			return core;
		}

		public static void DestroyCore(SeldetixCoreJSON* core)
		{
			Handles.Get<Engine>(core->handle)?.Destroy();
			Handles.Remove(core->handle);
			LowMemory.Free(core);
		}

		public static bool StartCore(SeldetixCoreJSON* core)
		{
			Engine engine = Handles.Get<Engine>(core->handle);
			engine.Arrive(engine.Start);
			return true;
		}

		public static bool ProcessCommand(SeldetixCoreJSON* core, UniStrAbstract* json)
		{
			Engine engine = Handles.Get<Engine>(core->handle);
			bool result = false;
			engine.Arrive(() => result = engine.Handle(ToString(json)));
			return result;
		}

		public static UniStrAbstract* Encrypt(SeldetixCoreJSON* core, UniStrAbstract* text)
		{
			return CreateUniStr(Engine.Encrypt(ToString(text)));
		}

		public static UniStrAbstract* Decrypt(SeldetixCoreJSON* core, UniStrAbstract* text)
		{
			return CreateUniStr(Engine.Decrypt(ToString(text)));
		}

		/// <summary>The stand-in has one camera; StartCapturerVideo turns it on.</summary>
		public static int GetVideoCaptureDeviceCount(SeldetixCoreJSON* core)
		{
			return 1;
		}

		/// <summary>The camera's name, which is also its id.</summary>
		public static UniStrAbstract* GetVideoCaptureDevice(SeldetixCoreJSON* core, int index)
		{
			if (index != 0)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			return CreateUniStr("Stand-in camera");
		}

		/// <summary>Empty: the stand-in camera reports no format.</summary>
		public static UniStrAbstract* GetCurrentVideoFormat(SeldetixCoreJSON* core)
		{
			return CreateUniStr("");
		}

		/// <summary>Empty: the stand-in knows of no newer version.</summary>
		public static UniStrAbstract* GetLatestVersion(SeldetixCoreJSON* core)
		{
			return CreateUniStr("");
		}

		public static VideoListener* CreateVideoListener(SeldetixCoreJSON* core, FrameSource source)
		{
			var listener = (VideoListener*)LowMemory.Alloc(sizeof(VideoListener));
			listener->handle = Handles.Add(new VideoSink(Handles.Get<Engine>(core->handle), source));
			return listener;
		}

		public static void DestroyVideoListener(VideoListener* listener)
		{
			Handles.Get<VideoSink>(listener->handle)?.Release();
			Handles.Remove(listener->handle);
			LowMemory.Free(listener);
		}

		/// <summary>The latest frame with one reference for the caller, or null while the stream is off.</summary>
		public static UniImgBuffer* GetFrame(VideoListener* listener, bool* changed, uint* lastFrame, bool* listenerWaiting)
		{
			return Handles.Get<VideoSink>(listener->handle).GetFrame(changed, lastFrame, listenerWaiting);
		}

		/// <summary>BGRA, 4 bytes a pixel, converted from the frame's I420 planes; owned by the frame.</summary>
		public static IntPtr GetArgbData(VideoListener* listener, UniImgBuffer* buffer)
		{
			int w = buffer->width, h = buffer->height;
			int cw = (w + 1) / 2;
			byte* y = (byte*)buffer->i420, u = y + w * h, v = u + cw * ((h + 1) / 2), argb = (byte*)buffer->argb;
			for (int row = 0; row < h; row++)
			{
				for (int col = 0; col < w; col++)
				{
					int c = 298 * (y[row * w + col] - 16), d = u[row / 2 * cw + col / 2] - 128, e = v[row / 2 * cw + col / 2] - 128;
					byte* px = argb + (row * w + col) * 4;
					px[0] = Clip((c + 516 * d + 128) >> 8);
					px[1] = Clip((c - 100 * d - 208 * e + 128) >> 8);
					px[2] = Clip((c + 409 * e + 128) >> 8);
					px[3] = 255;
				}
			}
			return (IntPtr)buffer->argb;
		}

		private static byte Clip(int value)
		{
			return (byte)Math.Clamp(value, 0, 255);
		}

		public static CallStatsData* GetCallStatsData(CallStats* stats, int media, int direction, int line)
		{
			return (CallStatsData*)((byte*)stats + 8) + media * 2 + direction;
		}
	}
}
