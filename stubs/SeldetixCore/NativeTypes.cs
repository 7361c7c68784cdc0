// Plain stand-in for the vendor's native Seldetix engine: its object layouts. Addresses are stored
// as 32-bit ints (see LowMemory), at the offsets the wrapper reads.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PeltaNo.Seldetix
{
	public enum FrameSource
	{
		Local,
		Remote,
		Presentation,
		LocalPeople = Local,
		RemotePeople = Remote,
		RemotePresentation = Presentation
	}

	public enum FrameType
	{
		Argb,
		Yuv
	}

	public unsafe delegate void JsonCallback(UniStrAbstract* name, UniStrAbstract* data);

	public unsafe delegate void CallStatsCallback(CallStats* stats);

	/// <summary>+0 kind, +4 UTF-8 bytes (32-bit address), +8 byte length.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 12)]
	public struct UniStrAbstract
	{
		[FieldOffset(0)] internal int kind;
		[FieldOffset(4)] internal int data;
		[FieldOffset(8)] internal int length;
	}

	/// <summary>+0 kind, +4 reference count.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 8)]
	public struct ReferencedObject
	{
		internal const int ArcKind = 1, ImageKind = 2;
		[FieldOffset(0)] internal int kind;
		[FieldOffset(4)] internal int refCount;
	}

	/// <summary>+12 I420 planes (32-bit address), +16 BGRA copy, +28 width, +32 height.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 36)]
	public struct UniImgBuffer
	{
		[FieldOffset(0)] internal ReferencedObject header;
		[FieldOffset(12)] internal int i420;
		[FieldOffset(16)] internal int argb;
		[FieldOffset(28)] internal int width;
		[FieldOffset(32)] internal int height;
	}

	/// <summary>A ReferencedObject holding the program's folder (a handle into the managed table).</summary>
	[StructLayout(LayoutKind.Explicit, Size = 12)]
	public struct ArcHandler
	{
		[FieldOffset(0)] internal ReferencedObject header;
		[FieldOffset(8)] internal int handle;
	}

	public struct SeldetixCoreJSON
	{
		internal int handle;

		/// <summary>Test only: a call from the network reaches the core signed in as toUser.</summary>
		public static void IncomingCall(string toUser, string callerName, string callerDialString)
		{
			foreach (Engine engine in Engine.SignedIn(toUser))
			{
				engine.Arrive(() => engine.Incoming(callerName, callerDialString));
			}
		}

		/// <summary>Test only: a chat message from the network reaches the core signed in as toUser.</summary>
		public static void InboundChatMessage(string toUser, string sourceUri, string text)
		{
			foreach (Engine engine in Engine.SignedIn(toUser))
			{
				engine.Arrive(() => engine.Inbound(sourceUri, text));
			}
		}

		/// <summary>Test only: the far end of toUser's call starts or stops presenting.</summary>
		public static void RemotePresentation(string toUser, bool presenting)
		{
			foreach (Engine engine in Engine.SignedIn(toUser))
			{
				engine.Arrive(() => engine.RemotePresenting(presenting));
			}
		}
	}

	public struct JsonListener
	{
		internal int handle;
	}

	public struct CallStatsListener
	{
		internal int handle;
	}

	public struct VideoListener
	{
		internal int handle;
	}

	/// <summary>Six CallStatsData (media 0..2 x direction RX, TX) follow the header.</summary>
	public struct CallStats
	{
		internal int count;
	}

	public unsafe struct CallStatsData
	{
		public UniStrAbstract* codec;
		public int clockRate, maxBitrate, curMaxBitrateOvh, curBitrate, curBitrateOvh, curFecBitrateOvh, lastBitrateReq, numBitrateReq, numBitrateReqDelta;
		public bool isEncrypted, isEncryptionKeySecure, isEnabled_RTP_NACK_TX;
		public int rtpIP, rtpPort, rtcpIP, rtcpPort, rtpNumPackets, rtpNumPacketsLost, rtpNumPacketsDelta, rtpNumPacketsLostDelta;
		public double rtpLostPercentageCumulative, rtpLostPercentageCumulativeNACK, rtpLostPercentage, rtpLostPercentageNACK;
		public int rtpNumPacketsNACK, rtpNumPacketsLostNACK, rtpNumPacketsDeltaNACK, rtpNumPacketsLostDeltaNACK, fecNumPacketsRecovered, fecNumPacketsRecoveredDelta;
		public int rtpRoundtripMs, rtpJitterMs, codecAnnexes, videoWidth, videoHeight;
		public double videoFps;
		public int videoCodecErrors, videoNumIntraFramesDelta, videoNumFastupdateReq, videoNumFastupdateReqDelta;
	}

	/// <summary>Managed objects behind the native handles.</summary>
	internal static class Handles
	{
		private static readonly Dictionary<int, object> objects = new Dictionary<int, object>();
		private static int next;

		internal static int Add(object value)
		{
			lock (objects)
			{
				objects[++next] = value;
				return next;
			}
		}

		internal static T Get<T>(int handle) where T : class
		{
			lock (objects)
			{
				object value;
				return objects.TryGetValue(handle, out value) ? value as T : null;
			}
		}

		internal static void Remove(int handle)
		{
			lock (objects)
			{
				objects.Remove(handle);
			}
		}
	}
}
