namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using PeltaNo.Sky.Presentation.Localization;

    /// <summary>
    /// A simple class containing helper methods that convert DateTime instances to Strings containing
    /// the abbreviated day of the week, if the date occurred within the preceding week
    /// and the month and date, if the date occurred within the preceding year.
    /// </summary>
    public static class ChatContactTimestampFormatter
    {
        /// <summary>
        /// Returns only the short time for a date that falls today, otherwise the same day, month
        /// or year form that FormatDate gives.
        /// </summary>
        public static string FormatBrief(DateTime date)
        {
            if (date.Date == DateTime.Today.Date)
            {
                // Time the same day
                return date.ToShortTimeString();
            }

            return FormatDate(date);
        }

        public static string FormatDetailed(DateTime date)
        {
            if (date.Date == DateTime.Today.Date)
            {
                // Return the time only if it's the same day as today
                return date.ToShortTimeString();
            }

            // Get the month and day and use a comma to delineate the time
            string formattedDate = FormatDate(date);

            // The comma goes in only when the date part is longer than three characters, so a
            // weekday such as "Wed" gives "Wed 1:30 PM" while "Feb 8" gives "Feb 8, 1:30 PM".
            return string.Format("{0}{1} {2}", formattedDate, formattedDate.Length > 3 ? "," : "", date.ToShortTimeString());
        }

        private static string FormatDate(DateTime date)
        {
            if (date.Date == DateTime.Today.Date)
            {
                return string.Empty;
            }

            // Dates in the six days before today show the weekday; a date exactly seven days back
            // falls through to the month and day form.
            if (date.Date > DateTime.Today.Date - TimeSpan.FromDays(7))
            {
                // Short day abbreviation (e.g. Wed)
                return string.Format("{0:ddd}", date);
            }

            // This is a rolling window of 365 days, not the calendar year, so a date 400 days ago
            // shows its year even if it falls in the current year.
            if (date.Date > DateTime.Today.Date - TimeSpan.FromDays(365))
            {
                // Within the last year, so show abbreviated month and day without the year, e.g. Feb 8
                return string.Format("{0:MMM d}", date);
            }

            // Show the abbreviated month, day and year, e.g. Feb 8 2012
            return string.Format("{0:MMM d yyyy}", date);
        }
    }
}
