namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// One statistics report: each media kind in each direction, and the bitrate totals.
	/// </summary>
	public class CallStatistics
	{
		public CallStatisticsData AudioRX { get; set; }

		public CallStatisticsData AudioTX { get; set; }

		public CallStatisticsData VideoRX { get; set; }

		public CallStatisticsData VideoTX { get; set; }

		public CallStatisticsData PresentationRX { get; set; }

		public CallStatisticsData PresentationTX { get; set; }

		public int RXTotal { get; set; }

		public int TXTotal { get; set; }
	}
}
