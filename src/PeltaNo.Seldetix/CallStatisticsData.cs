/*
 * One direction of one media stream, held as plain public fields. The fields cover the codec,
 * bitrates, encryption flags, RTP and RTCP endpoints, packet and loss counts with and without
 * NACK, jitter and round-trip time, and video frame metrics.
 * SeldetixAdapter.RaiseCallStatsReceived fills six of these, one per stream and direction, through
 * convert.
 */
using System;

namespace PeltaNo.Seldetix
{
	public class CallStatisticsData : IDisposable
	{
		/// <summary>
		/// The class computes nothing and checks no ranges, so each value here and below is exactly
		/// what the producer stored; codec may stay null.
		/// </summary>
		public string codec;

		public int clockRate;

		public int maxBitrate;

		public int curMaxBitrateOvh;

		public int curBitrate;

		public int curBitrateOvh;

		public int curFecBitrateOvh;

		public int lastBitrateReq;

		public int numBitrateReq;

		public int numBitrateReqDelta;

		public bool isEncrypted;

		public bool isEncryptionKeySecure;

		public bool isEnabled_RTP_NACK_TX;

		public int rtpIP;

		public int rtpPort;

		public int rtcpIP;

		public int rtcpPort;

		public int rtpNumPackets;

		public int rtpNumPacketsLost;

		public int rtpNumPacketsDelta;

		public int rtpNumPacketsLostDelta;

		public double rtpLostPercentageCumulative;

		public double rtpLostPercentageCumulativeNACK;

		public double rtpLostPercentage;

		public double rtpLostPercentageNACK;

		public int rtpNumPacketsNACK;

		public int rtpNumPacketsLostNACK;

		public int rtpNumPacketsDeltaNACK;

		public int rtpNumPacketsLostDeltaNACK;

		public int fecNumPacketsRecovered;

		public int fecNumPacketsRecoveredDelta;

		public int rtpRoundtripMs;

		public int rtpJitterMs;

		public int codecAnnexes;

		public int videoWidth;

		public int videoHeight;

		public double videoFps;

		public int videoCodecErrors;

		public int videoNumIntraFramesDelta;

		public int videoNumFastupdateReq;

		public int videoNumFastupdateReqDelta;

		public CallStatisticsData()
		{
		}

		private void DisposeManaged()
		{
		}

		/// <summary>
		/// Derived classes override this to release their own resources; managed cleanup runs only
		/// when disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeManaged();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
