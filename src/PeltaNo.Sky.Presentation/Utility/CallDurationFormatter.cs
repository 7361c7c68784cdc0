namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using PeltaNo.Sky.Presentation.Localization;

    public static class CallDurationFormatter
    {
        public static string Format(TimeSpan duration)
        {
            string message = null;

            // A zero or negative duration returns null, not an empty string.
            if (duration > TimeSpan.Zero)
            {
                // If the duration is less than the least count of 1 second round up
                TimeSpan oneSecond = TimeSpan.FromSeconds(1);
                // Durations under one second are raised to one so a short call never shows "0
                // Seconds".
                if (duration < oneSecond)
                {
                    duration = oneSecond;
                }

                // Up to 1 minute and 30 seconds, round to seconds
                if (duration <= TimeSpan.FromSeconds(90))
                {
                    // Math.Round uses banker's rounding, so 2.5 seconds shows as 2 and 3.5 as 4.
                    int seconds = (int)Math.Round(duration.TotalSeconds);

                    string quantifier = seconds == 1 ? TextResolver.Get("Second") : TextResolver.Get("Seconds");

                    message = string.Format("{0} {1}", seconds, quantifier);
                }
                else if (duration <= TimeSpan.FromMinutes(90))
                {
                    // Up to 1 hour and 30 minutes, round to minutes
                    int minutes = (int)Math.Round(duration.TotalMinutes);

                    string quantifier = minutes == 1 ? TextResolver.Get("Minute") : TextResolver.Get("Minutes");

                    message = string.Format("{0} {1}", minutes, quantifier);
                }
                else if (duration.Minutes / 60.0 < .1)
                {
                    // Just past a whole hour, round to nearest
                    int hours = (int)Math.Round(duration.TotalHours);

                    string quantifier = hours == 1 ? TextResolver.Get("Hour") : TextResolver.Get("Hours");

                    message = string.Format("{0} {1}", hours, quantifier);
                }
                else
                {
                    // More than 90 minutes, return hours
                    message = string.Format("{0:.0} {1}", duration.TotalHours, TextResolver.Get("Hours"));
                }
            }

            return message;
        }
    }
}
