/*
 * Bridges a native JSON core and its listeners to .NET events. Native callbacks arrive in the
 * internal Raise methods, which copy UTF-8 strings or gather six per-stream statistics records and
 * then invoke the subscribed handlers. Native pointers for the handler, the core and the three
 * video listeners live in protected fields. lockObject serializes each teardown or rebuild of
 * these in Logout, RecreateVideoListeners and DestroyNativeObjects. Dispose(true) is the path that
 * finally destroys them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PeltaNo.Seldetix
{
	public partial class SeldetixAdapter : IDisposable
	{
		public delegate void CallbackEventHandler(string name, string data);

		public delegate void CallstatsEventHandler(CallStatistics stats);

		/// <summary>
		/// Backing delegates for the events; each raise copies one into a local before the null
		/// check, so a concurrent unsubscribe cannot null it between the check and the call.
		/// </summary>
		private CallbackEventHandler EventReceivedEvent;

		private CallbackEventHandler ResponseReceivedEvent;

		private CallstatsEventHandler CallStatsReceivedEvent;

		/// <summary>
		/// Monitor.Enter throws if this is still null when any locked method runs.
		/// </summary>
		protected object lockObject;

        unsafe
		protected ArcHandler* arcHandler;

		unsafe
		protected SeldetixCoreJSON* inner;

		unsafe
		protected JsonListener* jsonListener;

		unsafe
		protected CallStatsListener* callStatsListener;

		unsafe
		protected VideoListener* localVideoListener;

		unsafe
		protected VideoListener* remoteVideoListener;

		unsafe
		protected VideoListener* presentationVideoListener;

		public event CallbackEventHandler EventReceived
		{
			// Synchronized locks this instance, not lockObject, so subscription changes are
			// serialized with each other but not with teardown or rebuild.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				EventReceivedEvent = (CallbackEventHandler)Delegate.Combine(EventReceivedEvent, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				EventReceivedEvent = (CallbackEventHandler)Delegate.Remove(EventReceivedEvent, value);
			}
		}

		public event CallbackEventHandler ResponseReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				ResponseReceivedEvent = (CallbackEventHandler)Delegate.Combine(ResponseReceivedEvent, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				ResponseReceivedEvent = (CallbackEventHandler)Delegate.Remove(ResponseReceivedEvent, value);
			}
		}

		public event CallstatsEventHandler CallStatsReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				CallStatsReceivedEvent = (CallstatsEventHandler)Delegate.Combine(CallStatsReceivedEvent, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				CallStatsReceivedEvent = (CallstatsEventHandler)Delegate.Remove(CallStatsReceivedEvent, value);
			}
		}

		unsafe
		private void DestroyNativeObjects()
		{
			// Runs only from Dispose(true), and under lockObject so it cannot interleave with
			// Logout or RecreateVideoListeners. Listeners go first, then the core, then the
			// handler reference, which is cleared so a second Dispose releases nothing.
			Monitor.Enter(lockObject);
			try
			{
				DestroyVideoListeners();
				DestroyCore(false);
				NativeMethods.ReleaseReferencedObject((ReferencedObject*)arcHandler);
				arcHandler = null;
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		public void Logout()
		{
			// Rebuilds the core in place: listeners go first, the core is destroyed with true
			// rather than the false used by DestroyNativeObjects, then a new core is created and
			// started, all under one lock so no other locked method sees a half-built adapter.
			Monitor.Enter(lockObject);
			try
			{
				DestroyVideoListeners();
				DestroyCore(true);
				CreateCore();
				Start();
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		[SpecialName]
		protected void raise_EventReceived(string name, string data)
		{
			CallbackEventHandler eventReceivedEvent = this.EventReceivedEvent;
			if (eventReceivedEvent != null)
			{
				eventReceivedEvent(name, data);
			}
		}

		[SpecialName]
		protected void raise_ResponseReceived(string name, string data)
		{
			CallbackEventHandler responseReceivedEvent = this.ResponseReceivedEvent;
			if (responseReceivedEvent != null)
			{
				responseReceivedEvent(name, data);
			}
		}

		[SpecialName]
		protected void raise_CallStatsReceived(CallStatistics stats)
		{
			CallstatsEventHandler callStatsReceivedEvent = this.CallStatsReceivedEvent;
			if (callStatsReceivedEvent != null)
			{
				callStatsReceivedEvent(stats);
			}
		}

		public void RecreateVideoListeners()
		{
			Monitor.Enter(lockObject);
			try
			{
				DestroyVideoListeners();
				CreateVideoListeners();
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		internal void RaiseEventReceived(UniStrAbstract* name, UniStrAbstract* data)
		{
			// The string is read as a 32-bit pointer to UTF-8 bytes at offset 4 and a byte count
			// at offset 8. A count of 0 gives an empty string without touching the pointer. A
			// count of 5 decodes exactly five bytes, with no terminator needed.
			int dataLength = *(int*)((byte*)data + 8);
			string dataText = ((dataLength != 0) ? new string((sbyte*)*(int*)((byte*)data + 4), 0, dataLength, Encoding.UTF8) : "");
			int nameLength = *(int*)((byte*)name + 8);
			string nameText = ((nameLength != 0) ? new string((sbyte*)*(int*)((byte*)name + 4), 0, nameLength, Encoding.UTF8) : "");
			// Both strings are managed copies, so handlers may keep them after the native callback
			// returns.
			CallbackEventHandler eventReceivedEvent = this.EventReceivedEvent;
			if (eventReceivedEvent != null)
			{
				eventReceivedEvent(nameText, dataText);
			}
		}

		unsafe
		internal void RaiseResponseReceived(UniStrAbstract* name, UniStrAbstract* data)
		{
			// Decodes the same way as RaiseEventReceived, but delivers to ResponseReceived
			// subscribers.
			int dataLength = *(int*)((byte*)data + 8);
			string dataText = ((dataLength != 0) ? new string((sbyte*)*(int*)((byte*)data + 4), 0, dataLength, Encoding.UTF8) : "");
			int nameLength = *(int*)((byte*)name + 8);
			string nameText = ((nameLength != 0) ? new string((sbyte*)*(int*)((byte*)name + 4), 0, nameLength, Encoding.UTF8) : "");
			CallbackEventHandler responseReceivedEvent = this.ResponseReceivedEvent;
			if (responseReceivedEvent != null)
			{
				responseReceivedEvent(nameText, dataText);
			}
		}

		unsafe
		internal void RaiseCallStatsReceived(CallStats* stats)
		{
			// The second and third GetCallStatsData arguments pick the stream: 0, 1 and 2 give
			// audio, video and presentation, and 0 or 1 gives RX or TX; the object is built even
			// when nobody is subscribed.
			CallStatistics callStatistics = new CallStatistics();
			callStatistics.audioRX = convert(NativeMethods.GetCallStatsData(stats, 0, 0, 0));
			callStatistics.audioTX = convert(NativeMethods.GetCallStatsData(stats, 0, 1, 0));
			callStatistics.videoRX = convert(NativeMethods.GetCallStatsData(stats, 1, 0, 0));
			callStatistics.videoTX = convert(NativeMethods.GetCallStatsData(stats, 1, 1, 0));
			callStatistics.presentationRX = convert(NativeMethods.GetCallStatsData(stats, 2, 0, 0));
			callStatistics.presentationTX = convert(NativeMethods.GetCallStatsData(stats, 2, 1, 0));
			CallstatsEventHandler callStatsReceivedEvent = this.CallStatsReceivedEvent;
			if (callStatsReceivedEvent != null)
			{
				callStatsReceivedEvent(callStatistics);
			}
		}

		unsafe
		protected VideoListener* GetVideoListener(FrameSource source)
		{
			// Gives null for any other source value, and also when the matching listener pointer
			// is null.
			VideoListener* result = null;
			if (source == FrameSource.Local)
			{
				result = localVideoListener;
			}
			else if (source == FrameSource.Remote)
			{
				result = remoteVideoListener;
			}
			else if (source == FrameSource.Presentation)
			{
				result = presentationVideoListener;
			}
			return result;
		}

		unsafe
		protected string ToClrString(UniStrAbstract* @in)
		{
			// Same layout as the inline decoding in the Raise methods: a length at offset 8 and a
			// byte pointer at offset 4.
			int length = *(int*)((byte*)@in + 8);
			if (length == 0)
			{
				return "";
			}
			return new string((sbyte*)*(int*)((byte*)@in + 4), 0, length, Encoding.UTF8);
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Only a true disposing value destroys the native objects; with false, nothing is
			// released here.
			if (disposing)
			{
				unsafe
				{
					DestroyNativeObjects();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
