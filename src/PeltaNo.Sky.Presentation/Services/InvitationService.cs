/*
 * Builds invitation text for three kinds of targets (the user's own guest link, a meeting, or a
 * conference-room contact), either as a mailto command for the default e-mail client or as an
 * iCalendar event. Each public entry point checks its arguments, resolves a join URL through
 * GetGuestInviteUrl, GetMeetingUrl or GetConferenceRoomUrl, and passes it to GenericInviteBody.
 * GenericInviteBody writes the video section, the conference-room line and, through
 * AppendAudioOnlyText, the phone dial-in section. E-mail output goes through CreateSafeMailToCmd,
 * which drops trailing lines until the escaped command fits the length limit. Calendar output
 * wraps the same body between StartIcs and EndIcs, with line breaks written as the two characters
 * backslash and n.
 */
namespace PeltaNo.Sky.Presentation.Services {
    using System;
    using System.Linq;
    using System.Text;

    using Domain.Entities;
    using Domain.ValueTypes;

    using PeltaNo.Sky.Presentation.Localization;

    /// <summary>
    /// A static class to help with the creation of the e-mail messages sent when the recpient of such a message clicks the e-mail invite in their 
    /// default e-mail client.
    /// </summary>
    public static class InvitationService {
        /// <summary>
        /// Holds an instance of the Logger which the class use later.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger(typeof(InvitationService).Name);

        /// <summary>
        /// Holds indent spacer for email content.
        /// </summary>
        private const string IndentSpacer = "\xA0\xA0\xA0";

        /// <summary>
        /// Resource prefix to be attached to country code of iuternational number to get country name.
        /// </summary>
        private const string CountryCodeResourcePrefix = "_country_code_";

        /// <summary>
        /// Creates the invitation email text.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="serverRequired">if set to <c>true</c> if guest where login in requires the server to be specified.</param>
        /// <param name="settings">login infomation to retrieve data if the user properties member is not set.</param>
        /// <returns>A string containing the mailto command necessary to invoke the user's default email client.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationEmailText(UserProperties userProperties, bool serverRequired, Settings settings)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                // Throws before any text is built. Settings is not checked here; GetGuestInviteUrl
                // reads it only when the user has no stored guest URL.
                throw new ArgumentNullException("userProperties");
            }

            // The URL may come back null or empty; the body is still built, and its URL line then
            // holds only the indent.
            string guestInviteUrl = GetGuestInviteUrl(userProperties, serverRequired, settings);
            string subject = GenericInviteSubject(userProperties.Name);
            // Passes false for useNewLine so the body gets real line breaks, which
            // CreateSafeMailToCmd needs in order to shorten it. A personal guest invite never
            // carries a passcode.
            string body = GenericInviteBody(guestInviteUrl, userProperties, userProperties.Name, userProperties.Extension, false, null, false);

            // All three e-mail overloads pass the same limit of 2080 characters, measured on the
            // whole escaped mailto string.
            return CreateSafeMailToCmd(subject, body, 2080);
        }

        /// <summary>
        /// Creates the content of the invitation e-mail message.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="meeting">The meeting.</param>
        /// <param name="passcodeProtected">if set to <c>true</c> if the meeting requires a <paramref name="passcode" />.</param>
        /// <param name="passcode">The passcode.</param>
        /// <returns>A string containing the mailto command necessary to invoke the user's default email client.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationEmailText(UserProperties userProperties, Meeting meeting, bool passcodeProtected, string passcode)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }

            if (meeting == null)
            {
                throw new ArgumentNullException("meeting");
            }

            // Null when the meeting has no InviteUrl and the user's SipId does not split into
            // exactly two pieces.
            string meetingUrl = GetMeetingUrl(userProperties, meeting);
            string subject = GenericInviteSubject(meeting.Name);
            // The passcode is passed through as given and is printed in both the video section and
            // the phone section.
            string body = GenericInviteBody(meetingUrl, userProperties, meeting.Name, meeting.Extension, passcodeProtected, passcode, false);

            return CreateSafeMailToCmd(subject, body, 2080);
        }

        /// <summary>
        /// Creates the content of the invitation e-mail message.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="contact">The contact.</param>
        /// <returns>A string containing the mailto command necessary to invoke the user's default email client.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationEmailText(UserProperties userProperties, Contact contact)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }

            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            // A contact that is not a conference room is rejected with ArgumentException, not
            // ArgumentNullException.
            if (!contact.IsConferenceRoom)
            {
                throw new ArgumentException("contact");
            }

            // Only the contact's own InviteUrl is used, with no fallback, so this may be null.
            string conferenceRoomUrl = GetConferenceRoomUrl(contact);
            string subject = GenericInviteSubject(contact.DisplayName);
            string body = GenericInviteBody(conferenceRoomUrl, userProperties, contact.DisplayName, contact.Extension, false, null, false);

            return CreateSafeMailToCmd(subject, body, 2080);
        }

        /// <summary>
        /// Creates the invitation calendar entry.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="serverRequired">if set to <c>true</c> if guest where login in requires the server to be specified.</param>
        /// <param name="settings">login infomation to retrieve data if the user properties member is not set.</param>
        /// <returns>An iCalendar item containing the invitation.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationCalendarText(UserProperties userProperties, bool serverRequired, Settings settings)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }

            string guestInviteUrl = GetGuestInviteUrl(userProperties, serverRequired, settings);

            // Resolves the same guest URL as the e-mail overload; only the wrapping differs.
            return GenericInvitationCalendarEntry(guestInviteUrl, userProperties, userProperties.Name, userProperties.Extension, false, null);
        }

        /// <summary>
        /// Creates the invitation calendar entry.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="meeting">The meeting.</param>
        /// <param name="passcodeProtected">if set to <c>true</c> if the meeting requires a <paramref name="passcode" />.</param>
        /// <param name="passcode">The passcode.</param>
        /// <returns>An iCalendar item containing the invitation.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationCalendarText(UserProperties userProperties, Meeting meeting, bool passcodeProtected, string passcode)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }

            if (meeting == null)
            {
                throw new ArgumentNullException("meeting");
            }

            string meetingUrl = GetMeetingUrl(userProperties, meeting);

            // Same URL and passcode handling as the meeting e-mail overload, but the body goes
            // into an iCalendar DESCRIPTION.
            return GenericInvitationCalendarEntry(meetingUrl, userProperties, meeting.Name, meeting.Extension, passcodeProtected, passcode);
        }

        /// <summary>
        /// Creates the invitation calendar entry.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="contact">The contact.</param>
        /// <returns>An iCalendar item containing the invitation.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the user properties object instance is null or if the meeting object instance is null.</exception>
        public static string CreateInvitationCalendarText(UserProperties userProperties, Contact contact)
        {
            // Validate input parameters.
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }

            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            if (!contact.IsConferenceRoom)
            {
                throw new ArgumentException("contact");
            }

            string conferenceRoomUrl = GetConferenceRoomUrl(contact);

            return GenericInvitationCalendarEntry(conferenceRoomUrl, userProperties, contact.DisplayName, contact.Extension, false, null);
        }

        /// <summary>
        /// Gets the guest invite URL.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="serverRequired">if set to <c>true</c> [server required].</param>
        /// <param name="settings">The settings.</param>
        /// <returns>Guest Invite URL or empty.</returns>
        public static string GetGuestInviteUrl(UserProperties userProperties, bool serverRequired, Settings settings)
        {
            // Determine what to print as the URL for the dial options.
            string guestInviteUrl = userProperties.GuestInviteUrl;
            
            // If we're still empty - as might happen in early login when props aren't ready yet - then try to assemble one.
            if (string.IsNullOrEmpty(guestInviteUrl))
            {
                // Figure out the server address portion of the URL.
                string server = null;
                // The configured server is used only when the caller asks for it and it is set;
                // otherwise the host part of the SIP id is used.
                if (serverRequired && settings.Server != null)
                {
                    server = settings.Server;
                }
                else
                {
                    // For a SIP id of the form name@host this gives { "name", "host" }.
                    // RemoveEmptyEntries makes "name@" yield a single piece, and more than one '@'
                    // yields three or more, so in both cases no server is found.
                    string[] sipIdPieces = userProperties.SipId.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    if (sipIdPieces.Length == 2)
                    {
                        server = sipIdPieces[1];
                    }
                }

                if (server != null)
                {
                    guestInviteUrl = string.Format("http://{0}/{1}", server, settings.UserName);
                }
            }

            // Reached with an empty result only when the stored URL was empty and no server could
            // be found. The caller still gets the null or empty value.
            if (string.IsNullOrEmpty(guestInviteUrl))
            {
                Logger.Warn("guestInviteUrl is empty and app is unable to assemble a guest URL: serverRequired={0}, username={1}, server={2}, sip={3}", serverRequired, settings.UserName, settings.Server, userProperties.SipId);
            }

            return guestInviteUrl;
        }

        /// <summary>
        /// Gets the meeting URL.
        /// </summary>
        /// <param name="userProperties">Current user properties.</param>
        /// <param name="meeting">Target meeting.</param>
        /// <returns>Meeting invite URL or empty.</returns>
        public static string GetMeetingUrl(UserProperties userProperties, Meeting meeting)
        {
            string meetingUrl = null;
            // Any non-null InviteUrl wins, even an empty one; the SIP fallback runs only for null.
            if (meeting.InviteUrl != null)
            {
                meetingUrl = meeting.InviteUrl;
            }
            else
            {
                // The meeting is assumed to be an alias on the local server.
                string[] sipIdPieces = userProperties.SipId.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                if (sipIdPieces.Length == 2)
                {
                    meetingUrl = string.Format("http://{0}/{1}", sipIdPieces[1], meeting.Extension);
                }
            }

            // Null when neither source yields a URL.
            return meetingUrl;
        }

        /// <summary>
        /// Gets the conference room URL.
        /// </summary>
        /// <param name="contact">The contact.</param>
        /// <returns>Conference room invite URL or empty.</returns>
        public static string GetConferenceRoomUrl(Contact contact)
        {
            return contact.InviteUrl;
        }

        /// <summary>
        /// Gets the user's primary number by checking Custom inbound PRI first.
        /// </summary>
        /// <param name="userProperties">The user properties.</param>
        /// <returns>The user's primary number.</returns>
        public static string PrimaryNumber(UserProperties userProperties)
        {
            // Only the first custom inbound number decides. The ?. covers an empty collection,
            // where FirstOrDefault returns null.
            if (!string.IsNullOrWhiteSpace(userProperties.CustomInboundPhoneNumbers.FirstOrDefault()?.PhoneNumber))
            {
                return userProperties.CustomInboundPhoneNumbers.First().PhoneNumber;
            }

            // An empty PrimaryNumber becomes null, while a whitespace-only one is returned as it
            // is, because only IsNullOrEmpty is checked.
            return !string.IsNullOrEmpty(userProperties.PrimaryNumber) ? userProperties.PrimaryNumber : null;
        }

        /// <summary>
        /// Creates generic invite body.
        /// </summary>
        /// <param name="dialingOptionsUrl">The dialing options URL.</param>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="name">The name.</param>
        /// <param name="extension">The extension.</param>
        /// <param name="passcodeProtected">if set to <c>true</c> [passcode protected].</param>
        /// <param name="passcode">The passcode.</param>
        /// <param name="useNewLine">if set to <c>true</c> as new line represent with \n literal.</param>
        /// <returns>Invitation body.</returns>
        public static string GenericInviteBody(string dialingOptionsUrl, UserProperties userProperties, string name, string extension, bool passcodeProtected = false, string passcode = null, bool useNewLine = false)
        {
            // Sections are written in a fixed order: greeting, video header, optional passcode,
            // URL, conference-room line, phone section, slogan. The e-mail shortening later drops
            // lines from the end of this order first.
            StringBuilder contentBuilder = new StringBuilder();

            // Leave a blank line.
            contentBuilder.Append(
                TextResolver.Get("YouAreInvitedToCall", name.Trim()));
            // Name must be non-null because it is trimmed. Two breaks end the greeting line and
            // leave one blank line.
            AppendLines(contentBuilder, useNewLine, 2);

            // 1. Create the content in the exact same way for both URL-containing messages and plain old text only.
            contentBuilder.Append(
                TextResolver.Get("ConnectOverVideoHeader"));
            AppendLines(contentBuilder, useNewLine);

            // 2. Gather passcode if required
            if (passcodeProtected)
            {
                // The passcode text is appended right after the notice with no separator. A null
                // or empty passcode leaves only the notice.
                contentBuilder.Append($"{IndentSpacer}{TextResolver.Get("MeetingPasscodeProtected")}");
                if (!string.IsNullOrEmpty(passcode))
                {
                    contentBuilder.Append($"{TextResolver.Get("EnterPasscodeToJoin", passcode.Trim())}");
                }
                AppendLines(contentBuilder, useNewLine);
            }

            // 3. Create the URL-specific content based on the incoming dialing options URL.
            contentBuilder.Append($"{IndentSpacer}{dialingOptionsUrl}");
            AppendLines(contentBuilder, useNewLine, 2);

            // 4. Create the conference room specific portion of the content.
            contentBuilder.Append($"{IndentSpacer}{TextResolver.Get("ConnectingFromConferenceRoomSystem", extension.Trim())}");

            // 5. Create the audio-only specific content based on the incoming user properties and if the meeting requires a passcode or not.
            AppendAudioOnlyText(contentBuilder, useNewLine, userProperties, extension, passcodeProtected, passcode);

            // Leave four blank lines.
            AppendLines(contentBuilder, useNewLine, 4);

            // 6. Append the big friendly slogan at the end of the message.
            contentBuilder.Append(
                TextResolver.Get("PeltanoSlogan"));

            // Line breaks are AppendLine breaks when useNewLine is false, or the literal
            // backslash-n pair when it is true.
            return contentBuilder.ToString();
        }

        /// <summary>
        /// Creates invite subject.
        /// </summary>
        /// <param name="inviter">The inviter.</param>
        /// <returns>Invitation subject.</returns>
        private static string GenericInviteSubject(string inviter)
        {
            // Inviter must be non-null because it is trimmed; it is formatted into the localized
            // subject resource.
            return TextResolver.Get("InvitationSubject", inviter.Trim());
        }

        /// <summary>
        /// Appends the call-in by phone part of the invitation body.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="useNewLine">if set to <c>true</c> [use new line].</param>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="extension">The extension.</param>
        /// <param name="passcodeProtected">if set to <c>true</c> [passcode protected].</param>
        /// <param name="passcode">The passcode.</param>
        private static void AppendAudioOnlyText(StringBuilder sb, bool useNewLine, UserProperties userProperties, string extension, bool passcodeProtected, string passcode = null)
        {
            // True when either the plain primary number or the first custom inbound number is
            // non-blank.
            var hasPrimaryNumber =
                StringHasValue(userProperties.PrimaryNumber) || StringHasValue(userProperties.CustomInboundPhoneNumbers.FirstOrDefault()?.PhoneNumber);
            var hasInternationalNumber = StringHasValue(userProperties.InternationalUrl);
            // The phone section is printed only when a number and an extension are both present,
            // or when an international URL is present. In the second case it can appear with just
            // the header and the international lines.
            var hasExtension = StringHasValue(extension);

            // If there is a phone number with an extension or an international phone number, then we should print the audio-only options.
            if ((hasPrimaryNumber && hasExtension) || hasInternationalNumber)
            {
                // Leave a blank line.
                AppendLines(sb, useNewLine, 2);

                // If we have an extension and a phone number (or special GVC block!) then we can dial in using the audio-only method.
                sb.Append(
                    TextResolver.Get("CallInByPhoneHeader"));
                // The header line gets one break; the passcode and number lines follow it.
                AppendLines(sb, useNewLine);

                // Gather passcode if required
                if (passcodeProtected)
                {
                    // Same passcode text as in the video section, so a protected meeting states it
                    // in both places.
                    sb.Append($"{IndentSpacer}{TextResolver.Get("MeetingPasscodeProtected")}");
                    if (!string.IsNullOrEmpty(passcode))
                    {
                        sb.Append($"{TextResolver.Get("EnterPasscodeToJoin", passcode.Trim())}");
                    }
                    //Another New Line needed to produce the expected output
                    AppendLines(sb, useNewLine);
                }

                // Include the phone number and extension to dial-in.
                if (hasPrimaryNumber && hasExtension)
                {
                    // If the first custom number is non-blank, every custom number is listed, one
                    // per line, each with its country name and the same extension. Otherwise only
                    // the primary number is printed.
                    if (StringHasValue(userProperties.CustomInboundPhoneNumbers.FirstOrDefault()?.PhoneNumber))
                    {
                        userProperties.CustomInboundPhoneNumbers.ToList().ForEach(customNumber =>
                        {
                            // Produces lines of the form "<indent><country name>: <number>
                            // <Extension text> <extension>", with the country name resolved from
                            // the number's country code.
                            sb.Append($"{IndentSpacer}{CountryNameFromCountryCode(customNumber.CountryCode)}: {customNumber.PhoneNumber} " + $"{TextResolver.Get("Extension")} {extension.Trim()}");

                            AppendLines(sb, useNewLine);
                        });
                    }
                    else
                    {
                        // Reaching this branch means the first custom number is blank, so
                        // hasPrimaryNumber came from PrimaryNumber. PrimaryNumber is therefore
                        // non-null here and can be trimmed.
                        sb.Append($"{IndentSpacer}{TextResolver.Get("USExtension", userProperties.PrimaryNumber.Trim(), extension.Trim())}");
                        AppendLines(sb, useNewLine);
                    }
                    // This extra break leaves a blank line after the number lines, before the
                    // international part or the closing breaks.
                    AppendLines(sb, useNewLine);
                }
            }

            // Check the international phone number.
            if (StringHasValue(userProperties.InternationalUrl))
            {
                // Sits outside the block above, but hasInternationalNumber alone opens that block,
                // so the phone header is always printed before this line.
                sb.Append($"{IndentSpacer}{TextResolver.Get("AdditionalNumbers")}");
                // The international URL is the last thing written, with no break after it;
                // GenericInviteBody then adds four breaks.
                AppendLines(sb, useNewLine);

                // Append the international phone numbers and their associated extensions together, one on each line.
                sb.Append($"{IndentSpacer}{userProperties.InternationalUrl.Trim()}");
            }
        }

        /// <summary>
        /// Retrieve localized string representing a country name from its country code.
        /// If retrieval fails, return country code as best possible outcome.
        /// </summary>
        /// <param name="countryCode">Country code to be transformed into country name.</param>
        /// <returns>Localized representation of the country name or code as fall-back.</returns>
        private static string CountryNameFromCountryCode(string countryCode)
        {
            // The resource key is the fixed prefix followed by the country code exactly as stored
            // on the number.
            var key = CountryCodeResourcePrefix + countryCode;
            string localizedString = null;
            try
            {
                localizedString = TextResolver.Get(key);
            }
            catch (ArgumentException ae)
            {
                // A failed lookup that raises ArgumentException is logged, and the method goes on
                // to the fallback below.
                Logger.Error($"Country code {countryCode} not found in localized strings.", ae);
            }
            
            // Falls back to the raw country code when the lookup threw or returned null.
            return localizedString ?? countryCode;
        }

        /// <summary>
        /// String has value.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>True if string has non-whitespace value.</returns>
        private static bool StringHasValue(string arg)
        {
            // Treats null, empty and whitespace-only strings alike as having no value.
            return !string.IsNullOrWhiteSpace(arg);
        }

        /// <summary>
        /// Generic invite calendar item.
        /// </summary>
        /// <param name="dialingOptionsUrl">The dialing options URL.</param>
        /// <param name="userProperties">The user properties.</param>
        /// <param name="name">The name.</param>
        /// <param name="extension">The extension.</param>
        /// <param name="passcodeProtected">if set to <c>true</c> [passcode protected].</param>
        /// <param name="passcode">The passcode.</param>
        /// <returns>iCalendar item for insertion into Outlook.</returns>
        private static string GenericInvitationCalendarEntry(string dialingOptionsUrl, UserProperties userProperties, string name, string extension, bool passcodeProtected = false, string passcode = null)
        {
            // Start with building the beginning of the .ics
            var icsBuilder = StartIcs(TextResolver.Get("YouAreInvitedToCall", name));

            // Add body
            icsBuilder.Append("DESCRIPTION:");
            // Passes true for useNewLine, so every break in the body is written as backslash-n,
            // the iCalendar text escape for a line break. This keeps the whole body on the single
            // DESCRIPTION line.
            var body = GenericInviteBody(dialingOptionsUrl, userProperties, name, extension, passcodeProtected, passcode, true);
            icsBuilder.Append(body);
            // Ends the DESCRIPTION property line.
            icsBuilder.AppendLine();

            // Add Location
            icsBuilder.Append("LOCATION:");
            // The LOCATION line is left open; EndIcs starts with a line break that ends it.
            icsBuilder.Append(dialingOptionsUrl);

            // Finish and return the .ics
            return EndIcs(icsBuilder);
        }

        /// <summary>
        /// Starts the ics.
        /// </summary>
        /// <param name="summary">The summary.</param>
        /// <returns>Formatted portion of ICS including summary and start/end fields.</returns>
        private static StringBuilder StartIcs(string summary)
        {
            // Returned unfinished so the caller can add DESCRIPTION and LOCATION before EndIcs
            // closes the event and calendar.
            var sb = new StringBuilder();
            sb.Append($"BEGIN:VCALENDAR");
            sb.AppendLine();
            sb.Append($"VERSION:2.0");
            sb.AppendLine();
            sb.Append($"PRODID:-//PeltaNo//NONSGML Event Calendar//EN");
            sb.AppendLine();
            sb.Append($"BEGIN:VEVENT");
            sb.AppendLine();
            sb.Append($"SUMMARY:{summary}");
            sb.AppendLine();

            // Round up to next half hour
            var utcNow = DateTime.Now.ToUniversalTime();

            // Moves the time to the next :00 or :30 mark, always strictly ahead. For example 10:12
            // becomes 10:30, 10:45 becomes 11:00, 10:30 becomes 11:00, and 10:00 becomes 10:30.
            // Seconds are kept but never written.
            var remainingMinutes = utcNow.Minute < 30 ? 30 - utcNow.Minute : 60 - utcNow.Minute;
            var roundedUp = utcNow.AddMinutes(remainingMinutes);

            // UTC basic format yyyyMMddTHHmmssZ, with seconds fixed to 00. For example 2 March at
            // 11:00 UTC gives 20xx0302T110000Z, with zero-padded month and day.
            var start = $"DTSTART:{roundedUp.Year}{roundedUp.Month:00}{roundedUp.Day:00}T{roundedUp:HHmm}00Z";
            // Every event lasts exactly 30 minutes from the rounded start.
            roundedUp = roundedUp.AddMinutes(30);
            var end = $"DTEND:{roundedUp.Year}{roundedUp.Month:00}{roundedUp.Day:00}T{roundedUp:HHmm}00Z";

            sb.Append(start);
            sb.AppendLine();
            sb.Append(end);
            sb.AppendLine();

            return sb;
        }

        /// <summary>
        /// Ends the ics.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <returns>String representation of ICS.</returns>
        private static string EndIcs(StringBuilder sb)
        {
            // Add a reminder 15 min before
            sb.AppendLine();
            // The alarm sits inside VEVENT, so TRIGGER -PT15M is relative to DTSTART and shows a
            // reminder 15 minutes before the start.
            sb.Append($"BEGIN:VALARM");
            sb.AppendLine();
            sb.Append($"TRIGGER:-PT15M");
            sb.AppendLine();
            sb.Append($"ACTION:DISPLAY");
            sb.AppendLine();
            sb.Append($"END:VALARM");
            sb.AppendLine();
            // Done creating the event
            sb.Append($"END:VEVENT");
            sb.AppendLine();
            // Done creating the calendar
            sb.Append($"END:VCALENDAR");
            sb.AppendLine();
            // Ends with VCALENDAR followed by a line break.
            return sb.ToString();
        }

        /// <summary>
        /// Creates the email text.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <returns>A string containing the mailto command necessary to invoke the user's default email client.</returns>
        private static string CreateEmailText(string subject, string body)
        {
            // Escape the subject and body.
            subject = Uri.EscapeDataString(subject);
            body = Uri.EscapeDataString(body);

            // Arguments are subject and body.
            return string.Format("mailto:?subject={0}&body={1}", subject, body);
        }

        /// <summary>
        /// Append carriage return style new line for non-browser line break
        /// </summary>
        /// <param name="sb">Current string builder</param>
        /// <param name="count">Number of new lines to append</param>
        private static void AppendLines(StringBuilder sb, int count = 1)
        {
            AppendLines(sb, false, count);
        }

        /// <summary>
        /// Append new line(s) in the spot where body length will be judged and severed accordingly
        /// </summary>
        /// <param name="sb">Current string builder</param>
        /// <param name="useNewLine">if set to <c>true</c> a \n literal is appended instead of a line break.</param>
        /// <param name="count">Number of new lines to append</param>
        private static void AppendLines(StringBuilder sb, bool useNewLine, int count = 1)
        {
            // A count of zero appends nothing; the default of one appends a single break.
            for (int i = 0; i < count; i++)
            {
                if (useNewLine)
                {
                    // The verbatim string appends two characters, a backslash and an n, not a
                    // newline character.
                    sb.Append(@"\n");
                }
                else
                {
                    // Appends Environment.NewLine, whose CR or LF characters CreateSafeMailToCmd
                    // searches for when shortening.
                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Create suffix for mailto command
        /// </summary>
        /// <param name="subject">Subject of email</param>
        /// <param name="body">Body of email</param>
        /// <param name="limit">Max charactor count of end byte stream</param>
        /// <returns>MailTo command with limited length</returns>
        private static string CreateSafeMailToCmd(string subject, string body, int limit = 2080)
        {
            // The subject is escaped once and is never shortened; only the body is trimmed to meet
            // the limit.
            subject = Uri.EscapeDataString(subject);
            var encodedBody = Uri.EscapeDataString(body);

            var mailTo = $"mailto:?subject={subject}&body={encodedBody}";

            // The length is measured on the escaped text, so every escaped character counts as its
            // full percent-encoded length.
            while (mailTo.Length > limit)
            {
                // Cuts at the last carriage return, dropping the final line together with its
                // break. For example "A\r\nB\r\nC" becomes "A\r\nB", and then "A" on the next
                // pass.
                var newLinePosition = body.LastIndexOf('\r');

                if (newLinePosition < 0)
                {
                    // Line feeds are searched for only once no carriage return is left in the
                    // body.
                    newLinePosition = body.LastIndexOf('\n');
                }

                if (newLinePosition < 0)
                {
                    Logger.Error("EMail body is too long, no new line /carriage return sequence found to make it shorten: {0}", mailTo);
                    // With no break left, this returns a command whose body is the escaped
                    // subject. This result is not checked against the limit.
                    return $"mailto:?subject={subject}&body={subject}";
                }

                // The raw body is cut and then escaped again, because escaped lengths depend on
                // the characters that remain.
                body = body.Substring(0, newLinePosition);
                encodedBody = Uri.EscapeDataString(body);
                mailTo = $"mailto:?subject={subject}&body={encodedBody}";
            }

            return mailTo;
        }
    }
}
