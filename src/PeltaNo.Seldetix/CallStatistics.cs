/*
 * Holds one statistics record for each media stream of a call: audio, video and presentation, each
 * split into a receive and a transmit direction.
 */
using System;

namespace PeltaNo.Seldetix
{
	public class CallStatistics : IDisposable
	{
		public CallStatisticsData audioRX;

		public CallStatisticsData audioTX;

		public CallStatisticsData videoRX;

		public CallStatisticsData videoTX;

		public CallStatisticsData presentationRX;

		public CallStatisticsData presentationTX;

		public CallStatistics()
		{
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
