/*
 * Wraps a Recent call record for display. Start time and duration are passed through unchanged,
 * and an icon and a localized call-type label are derived from the record.
 */
using System;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.Localization;
using System.Windows.Media;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    public class RecentViewModel : ViewModelBase
    {
        private readonly Recent recent;

        public RecentViewModel(Recent recent)
        {
            // The null check here lets every getter below dereference recent without further
            // checks.
            if (recent == null)
            {
                throw new ArgumentNullException("recent");
            }
            this.recent = recent;
        }

        public ImageSource Image
        {
            get
            {
                // Missed takes precedence, so a missed call from an outsider still shows XRed;
                // otherwise outsiders get the voice icon and everyone else the video icon.
                if (recent.IsMissed)
                {
                    return Images.XRed;
                }
                return recent.IsOutsiderCaller ? Images.VoiceBlack : Images.VideoBlack;
            }
        }

        public DateTime LastCallStart
        {
            get { return recent.LastCallStart; }
        }

        public TimeSpan LastCallDuration
        {
            get { return recent.LastCallDuration; }
        }

        public string Type
        {
            get
            {
                // The match is exact and case-sensitive, so null, "Incoming" or any other value
                // falls through to the Missed label.
                if (recent.CallType == "incoming")
                {
                    return TextResolver.Get("Incoming");
                }
                if (recent.CallType == "outgoing")
                {
                    return TextResolver.Get("Outgoing");
                }
                return TextResolver.Get("Missed");
            }
        }
    }
}
