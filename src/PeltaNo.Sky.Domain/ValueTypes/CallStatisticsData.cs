/*
 * Carries one stream's figures as plain settable properties with no checks or logic;
 * CallStatistics holds six of these, one per media kind and direction, beside its RX and TX
 * totals.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// One media stream's statistics in one direction, as the core reports them.
	/// </summary>
	public class CallStatisticsData
	{
		/// <summary>
		/// Codec is null until set, so display code must not assume text; every numeric property
		/// starts at 0 and every flag at false.
		/// </summary>
		public string Codec { get; set; }

		public int ClockRate { get; set; }

		public int MaxBitrate { get; set; }

		public int CurMaxBitrateOvh { get; set; }

		public int CurBitrate { get; set; }

		public int CurBitrateOvh { get; set; }

		public int CurFecBitrateOvh { get; set; }

		public int LastBitrateReq { get; set; }

		public int NumBitrateReq { get; set; }

		public int NumBitrateReqDelta { get; set; }

		public bool IsEncrypted { get; set; }

		public bool IsEncryptionKeySecure { get; set; }

		public bool IsEnabled_RTP_NACK_TX { get; set; }

		/// <summary>
		/// RtpIP and RtcpIP are held as int, not as text.
		/// </summary>
		public int RtpIP { get; set; }

		public int RtpPort { get; set; }

		public int RtcpIP { get; set; }

		public int RtcpPort { get; set; }

		public int RtpNumPackets { get; set; }

		public int RtpNumPacketsLost { get; set; }

		public int RtpNumPacketsDelta { get; set; }

		public int RtpNumPacketsLostDelta { get; set; }

		/// <summary>
		/// The four loss percentages are double, which keeps the fractions that the int packet
		/// counts beside them cannot hold.
		/// </summary>
		public double RtpLostPercentageCumulative { get; set; }

		public double RtpLostPercentageCumulativeNACK { get; set; }

		public double RtpLostPercentage { get; set; }

		public double RtpLostPercentageNACK { get; set; }

		public int RtpNumPacketsNACK { get; set; }

		public int RtpNumPacketsLostNACK { get; set; }

		public int RtpNumPacketsDeltaNACK { get; set; }

		public int RtpNumPacketsLostDeltaNACK { get; set; }

		public int FecNumPacketsRecovered { get; set; }

		public int FecNumPacketsRecoveredDelta { get; set; }

		public int RtpRoundtripMs { get; set; }

		public int RtpJitterMs { get; set; }

		public int CodecAnnexes { get; set; }

		public int VideoWidth { get; set; }

		public int VideoHeight { get; set; }

		/// <summary>
		/// VideoFps is also double, so a fractional frame rate is kept without rounding.
		/// </summary>
		public double VideoFps { get; set; }

		public int VideoCodecErrors { get; set; }

		public int VideoNumIntraFramesDelta { get; set; }

		public int VideoNumFastupdateReq { get; set; }

		public int VideoNumFastupdateReqDelta { get; set; }
	}
}
