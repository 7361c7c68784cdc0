/*
 * Turns a Callable into the text a WPF binding shows: a Recent entry gets its name plus a
 * localized guest tag and a repeat count, any other Callable shows its own DisplayName, and
 * anything else throws.
 */
using System;
using System.Linq;

using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.Localization;

namespace PeltaNo.Sky.Presentation.Converters
{
    internal class CallableToDisplayNameConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Callable)
            {
                // Recent entries reaching this branch are Callables that get a composed label
                // instead of their DisplayName.
                if (value is Recent)
                {
                    Recent recent = value as Recent;
                    string displayName = recent.Name;

                    string guest = TextResolver.Get("Guest");

                    // The tag is skipped when the name already equals the localized guest text, so
                    // such an entry shows that text once, not twice.
                    if (recent.IsGuest && recent.Name != guest)
                    {
                        displayName = string.Format("{0} (" + guest + ")", displayName);
                    }

                    // A guest named "Ann" with Count 3 becomes "Ann (Guest) (3)"; a count of 1 or
                    // less adds nothing.
                    if (recent.Count > 1)
                    {
                        displayName = string.Format("{0} ({1})", displayName, recent.Count);
                    }

                    return displayName;
                }
                else
                {
                    Callable callable = value as Callable;
                    return callable.DisplayName;
                }
            }
            
            // A null value fails both type checks and also ends here.
            throw new ArgumentException("Value must be a non-null Callable");
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the Callable-to-text direction is supported; converting back always throws.
            throw new System.NotImplementedException();
        }
    }
}
