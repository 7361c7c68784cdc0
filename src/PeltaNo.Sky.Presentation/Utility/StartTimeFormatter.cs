namespace PeltaNo.Sky.Presentation.Utility
{
    using System;

    /// <summary>
    /// A simple class containing helper methods that convert DateTime instances to Strings containing
    /// the start time.  Currently the translation only handles the US date format.
    /// </summary>
    public static class StartTimeFormatter
    {
        /// <summary>
        /// Unlike ChatContactTimestampFormatter, the year is dropped only for dates in the current
        /// calendar year, not a rolling 365 days.
        /// </summary>
        public static string FormatBrief(DateTime date)
        {
            if (date.Date == DateTime.Today.Date)
            {
                // Time the same day
                return date.ToShortTimeString();
            }

            // Current week, show abbreviated day, e.g. Wed
            if (date.Date > DateTime.Today.Date - TimeSpan.FromDays(7))
            {                
                return string.Format("{0:ddd}", date);
            }

            if (date.Year == DateTime.Today.Year)
            {
                // Same year, so show abbreviated month and day without the year, e.g. Feb 8
                return string.Format("{0:MMM d}", date);
            }

            // Show the abbreviated month, day and year, e.g. Feb 8 2012
            return string.Format("{0:MMM d yyyy}", date);
        }

        public static string FormatDetailed(DateTime date)
        {
            if (date.Date == DateTime.Today.Date)
            {
                // Time the same day
                return date.ToShortTimeString();
            }

            // Current week, show abbreviated day and time, e.g. Wed 1:30 PM
            if (date.Date > DateTime.Today.Date - TimeSpan.FromDays(7))
            {
                // The same date is passed twice so one value can take both the weekday and the
                // short time format.
                return string.Format("{0:ddd} {1:t}", date, date);
            }

            if (date.Year == DateTime.Today.Year)
            {
                // Same year, so show abbreviated month and day without the year, e.g. Feb 8, 1:30 PM
                return string.Format("{0:MMM d}, {1:t}", date, date);
            }

            // Show the abbreviated month, day, year and time, e.g. Feb 8 2012, 1:30 PM
            return string.Format("{0:MMM d yyyy}, {1:t}", date, date);
        }
    }
}
