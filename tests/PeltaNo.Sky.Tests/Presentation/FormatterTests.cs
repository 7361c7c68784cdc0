/*
 * Pins the en-US output of the call-duration, start-time and chat-timestamp formatters. Every test
 * sets the current culture because the expected strings come from culture-dependent patterns.
 */
using System;
using System.Globalization;
using PeltaNo.Sky.Presentation.Utility;
using Xunit;

namespace PeltaNo.Sky.Tests.Presentation
{
	public class FormatterTests
	{
		[Theory]
		[InlineData(0.0, null)]
		[InlineData(0.4, "1 second")]
		[InlineData(2.5, "2 seconds")]
		[InlineData(90.0, "90 seconds")]
		[InlineData(91.0, "2 minutes")]
		[InlineData(3600.0, "60 minutes")]
		[InlineData(7500.0, "2 hours")]
		[InlineData(7560.0, "2.1 hours")]
		public void CallDurationIsRoundedToTheBestUnit(double seconds, string expected)
		{
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			// Zero gives null, and under a second rounds up to 1 second. Up to 90 seconds stays in
			// seconds, while 91 becomes 2 minutes and 3600 stays at 60 minutes. 7560 seconds shows
			// as 2.1 hours, while 7500 shows as a whole 2 hours.
			Assert.Equal(expected, CallDurationFormatter.Format(TimeSpan.FromSeconds(seconds)));
		}

		[Fact]
		public void StartTimesShortenWithAge()
		{
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			// Half past one keeps the test times clear of midnight, so adding days or years
			// changes only the date.
			DateTime today = DateTime.Today.AddHours(13.5);
			Assert.Equal(today.ToString("t"), StartTimeFormatter.FormatBrief(today));
			Assert.Equal(today.AddDays(-3).ToString("ddd"), StartTimeFormatter.FormatBrief(today.AddDays(-3)));
			// A time earlier than today shows the weekday and the time. Two years back, the date
			// gains its year and is followed by a comma.
			Assert.Equal(today.AddDays(-3).ToString("ddd") + " " + today.ToString("t"), StartTimeFormatter.FormatDetailed(today.AddDays(-3)));
			Assert.Equal(today.AddYears(-2).ToString("MMM d yyyy") + ", " + today.ToString("t"), StartTimeFormatter.FormatDetailed(today.AddYears(-2)));
		}

		[Fact]
		public void ChatTimestampsPutACommaOnlyAfterADate()
		{
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			DateTime today = DateTime.Today.AddHours(13.5);
			Assert.Equal(today.AddDays(-3).ToString("ddd") + " " + today.ToString("t"), ChatContactTimestampFormatter.FormatDetailed(today.AddDays(-3)));
			// The comma follows a month-and-day date but not a weekday. For 400 days back, the
			// brief form keeps only the date with its year.
			Assert.Equal(today.AddDays(-30).ToString("MMM d") + ", " + today.ToString("t"), ChatContactTimestampFormatter.FormatDetailed(today.AddDays(-30)));
			Assert.Equal(today.AddDays(-400).ToString("MMM d yyyy"), ChatContactTimestampFormatter.FormatBrief(today.AddDays(-400)));
		}
	}
}
