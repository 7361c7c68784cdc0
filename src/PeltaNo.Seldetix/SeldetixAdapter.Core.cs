using System;
using System.Text;
using System.Threading;

namespace PeltaNo.Seldetix
{
	/// <summary>
	/// The other half of the wrapper: building and tearing down the native core and its listeners,
	/// and the calls that pass strings and frames across. Each call that touches the core holds
	/// lockObject, as Logout and RecreateVideoListeners do.
	/// </summary>
	public partial class SeldetixAdapter
	{
		/// <summary>
		/// The directory is the program's folder, where the core finds its resources.
		/// </summary>
		unsafe
		public SeldetixAdapter(string directory)
		{
			lockObject = new object();
			UniStrAbstract* folder = ToUniStr(directory);
			arcHandler = NativeMethods.CreateArcHandler(folder);
			NativeMethods.DestroyUniStr(folder);
			CreateCore();
		}

		unsafe
		public void Start()
		{
			Monitor.Enter(lockObject);
			try
			{
				NativeMethods.StartCore(inner);
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Hands one JSON command to the core. Its responses and events come back through
		/// ResponseReceived and EventReceived.
		/// </summary>
		unsafe
		public bool ProcessCommand(string json)
		{
			Monitor.Enter(lockObject);
			try
			{
				UniStrAbstract* command = ToUniStr(json);
				try
				{
					return NativeMethods.ProcessCommand(inner, command);
				}
				finally
				{
					NativeMethods.DestroyUniStr(command);
				}
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		public string Encrypt(string text)
		{
			Monitor.Enter(lockObject);
			try
			{
				UniStrAbstract* @in = ToUniStr(text);
				UniStrAbstract* @out = NativeMethods.Encrypt(inner, @in);
				NativeMethods.DestroyUniStr(@in);
				return TakeClrString(@out);
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		public string Decrypt(string text)
		{
			Monitor.Enter(lockObject);
			try
			{
				UniStrAbstract* @in = ToUniStr(text);
				UniStrAbstract* @out = NativeMethods.Decrypt(inner, @in);
				NativeMethods.DestroyUniStr(@in);
				return TakeClrString(@out);
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// The latest frame of the source. With FrameType.Argb, ArgbData points at a BGRA copy that
		/// the native side owns. A source without a listener gives a FrameData with no buffer.
		/// </summary>
		unsafe
		public FrameData GetFrameData(FrameSource source, FrameType type)
		{
			Monitor.Enter(lockObject);
			try
			{
				VideoListener* listener = GetVideoListener(source);
				if (listener == null)
				{
					return new FrameData(null, false, 0u, false);
				}
				bool changed;
				uint lastFrame;
				bool listenerWaiting;
				UniImgBuffer* buffer = NativeMethods.GetFrame(listener, &changed, &lastFrame, &listenerWaiting);
				FrameData frameData = new FrameData(buffer, changed, lastFrame, listenerWaiting);
				if (buffer != null)
				{
					if (type == FrameType.Argb)
					{
						frameData.ArgbData = NativeMethods.GetArgbData(listener, buffer);
					}
					// FrameData took its own reference, so the one GetFrame handed over goes back.
					NativeMethods.ReleaseReferencedObject((ReferencedObject*)buffer);
				}
				return frameData;
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		public string[] GetVideoCaptureDevices()
		{
			Monitor.Enter(lockObject);
			try
			{
				string[] devices = new string[NativeMethods.GetVideoCaptureDeviceCount(inner)];
				for (int i = 0; i < devices.Length; i++)
				{
					devices[i] = TakeClrString(NativeMethods.GetVideoCaptureDevice(inner, i));
				}
				return devices;
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		public string GetCurrentVideoFormat()
		{
			Monitor.Enter(lockObject);
			try
			{
				return TakeClrString(NativeMethods.GetCurrentVideoFormat(inner));
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		unsafe
		public string GetLatestVersion()
		{
			Monitor.Enter(lockObject);
			try
			{
				return TakeClrString(NativeMethods.GetLatestVersion(inner));
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// The JSON and statistics listeners outlive a core that is rebuilt, so they are made only
		/// once; the video listeners belong to each core.
		/// </summary>
		unsafe
		protected void CreateCore()
		{
			if (jsonListener == null)
			{
				jsonListener = NativeMethods.CreateJsonListener(RaiseEventReceived, RaiseResponseReceived);
			}
			if (callStatsListener == null)
			{
				callStatsListener = NativeMethods.CreateCallStatsListener(RaiseCallStatsReceived);
			}
			inner = NativeMethods.CreateCore(arcHandler, jsonListener, callStatsListener);
			CreateVideoListeners();
		}

		/// <summary>
		/// With keepListeners (Logout, which builds a new core at once) the JSON and statistics
		/// listeners stay for the next core; otherwise they go too.
		/// </summary>
		unsafe
		protected void DestroyCore(bool keepListeners)
		{
			if (inner != null)
			{
				NativeMethods.DestroyCore(inner);
				inner = null;
			}
			if (!keepListeners)
			{
				if (jsonListener != null)
				{
					NativeMethods.DestroyJsonListener(jsonListener);
					jsonListener = null;
				}
				if (callStatsListener != null)
				{
					NativeMethods.DestroyCallStatsListener(callStatsListener);
					callStatsListener = null;
				}
			}
		}

		unsafe
		protected void CreateVideoListeners()
		{
			localVideoListener = NativeMethods.CreateVideoListener(inner, FrameSource.Local);
			remoteVideoListener = NativeMethods.CreateVideoListener(inner, FrameSource.Remote);
			presentationVideoListener = NativeMethods.CreateVideoListener(inner, FrameSource.Presentation);
		}

		unsafe
		protected void DestroyVideoListeners()
		{
			if (localVideoListener != null)
			{
				NativeMethods.DestroyVideoListener(localVideoListener);
				localVideoListener = null;
			}
			if (remoteVideoListener != null)
			{
				NativeMethods.DestroyVideoListener(remoteVideoListener);
				remoteVideoListener = null;
			}
			if (presentationVideoListener != null)
			{
				NativeMethods.DestroyVideoListener(presentationVideoListener);
				presentationVideoListener = null;
			}
		}

		unsafe
		protected CallStatisticsData convert(CallStatsData* data)
		{
			CallStatisticsData callStatisticsData = new CallStatisticsData();
			callStatisticsData.codec = ((data->codec != null) ? ToClrString(data->codec) : "");
			callStatisticsData.clockRate = data->clockRate;
			callStatisticsData.maxBitrate = data->maxBitrate;
			callStatisticsData.curMaxBitrateOvh = data->curMaxBitrateOvh;
			callStatisticsData.curBitrate = data->curBitrate;
			callStatisticsData.curBitrateOvh = data->curBitrateOvh;
			callStatisticsData.curFecBitrateOvh = data->curFecBitrateOvh;
			callStatisticsData.lastBitrateReq = data->lastBitrateReq;
			callStatisticsData.numBitrateReq = data->numBitrateReq;
			callStatisticsData.numBitrateReqDelta = data->numBitrateReqDelta;
			callStatisticsData.isEncrypted = data->isEncrypted;
			callStatisticsData.isEncryptionKeySecure = data->isEncryptionKeySecure;
			callStatisticsData.isEnabled_RTP_NACK_TX = data->isEnabled_RTP_NACK_TX;
			callStatisticsData.rtpIP = data->rtpIP;
			callStatisticsData.rtpPort = data->rtpPort;
			callStatisticsData.rtcpIP = data->rtcpIP;
			callStatisticsData.rtcpPort = data->rtcpPort;
			callStatisticsData.rtpNumPackets = data->rtpNumPackets;
			callStatisticsData.rtpNumPacketsLost = data->rtpNumPacketsLost;
			callStatisticsData.rtpNumPacketsDelta = data->rtpNumPacketsDelta;
			callStatisticsData.rtpNumPacketsLostDelta = data->rtpNumPacketsLostDelta;
			callStatisticsData.rtpLostPercentageCumulative = data->rtpLostPercentageCumulative;
			callStatisticsData.rtpLostPercentageCumulativeNACK = data->rtpLostPercentageCumulativeNACK;
			callStatisticsData.rtpLostPercentage = data->rtpLostPercentage;
			callStatisticsData.rtpLostPercentageNACK = data->rtpLostPercentageNACK;
			callStatisticsData.rtpNumPacketsNACK = data->rtpNumPacketsNACK;
			callStatisticsData.rtpNumPacketsLostNACK = data->rtpNumPacketsLostNACK;
			callStatisticsData.rtpNumPacketsDeltaNACK = data->rtpNumPacketsDeltaNACK;
			callStatisticsData.rtpNumPacketsLostDeltaNACK = data->rtpNumPacketsLostDeltaNACK;
			callStatisticsData.fecNumPacketsRecovered = data->fecNumPacketsRecovered;
			callStatisticsData.fecNumPacketsRecoveredDelta = data->fecNumPacketsRecoveredDelta;
			callStatisticsData.rtpRoundtripMs = data->rtpRoundtripMs;
			callStatisticsData.rtpJitterMs = data->rtpJitterMs;
			callStatisticsData.codecAnnexes = data->codecAnnexes;
			callStatisticsData.videoWidth = data->videoWidth;
			callStatisticsData.videoHeight = data->videoHeight;
			callStatisticsData.videoFps = data->videoFps;
			callStatisticsData.videoCodecErrors = data->videoCodecErrors;
			callStatisticsData.videoNumIntraFramesDelta = data->videoNumIntraFramesDelta;
			callStatisticsData.videoNumFastupdateReq = data->videoNumFastupdateReq;
			callStatisticsData.videoNumFastupdateReqDelta = data->videoNumFastupdateReqDelta;
			return callStatisticsData;
		}

		unsafe
		protected UniStrAbstract* ToUniStr(string @in)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(@in ?? "");
			fixed (byte* p = bytes)
			{
				return NativeMethods.CreateUniStr(p, bytes.Length);
			}
		}

		/// <summary>
		/// Reads a string the core handed over and gives it back.
		/// </summary>
		unsafe
		protected string TakeClrString(UniStrAbstract* @in)
		{
			string result = ToClrString(@in);
			NativeMethods.DestroyUniStr(@in);
			return result;
		}
	}
}
