/*
 * Builds invitation view models and sends invitations in one of three ways. The clipboard gets a
 * link or a full text, the mail program a mail text, and the calendar program an .ics file. Each
 * sending method picks its content the same way. A Meeting gets meeting text, a Contact that is a
 * conference room gets room text, and anything else gets the user's own guest invitation. Opening
 * goes through the shell, and failures at any step are logged and shown through the view service
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.ViewModels;
using NLog;

namespace PeltaNo.Sky.Presentation.Controllers
{
    /// <summary>
    /// Holds the invitation target (kept between invitation views) and sends invitations through
    /// the clipboard, the e-mail client or a calendar entry. Targets are the user (a personal
    /// guest link), meetings and conference rooms.
    /// </summary>
    public class InvitationController : ControllerBase
    {
        private static readonly Logger _logger = LogManager.GetLogger(typeof(InvitationController).Name);

        private readonly ILogin _login;
        private readonly ISettingsRepository _settingsRepository;
        private readonly ICallableRepository _callableRepository;
        private readonly IViewService _viewService;
        /// <summary>
        /// A cache for Self, rebuilt whenever the repository's Self contact changes.
        /// </summary>
        private SimpleContactViewModel _self;

        public InvitationController(ILogin login, ISettingsRepository settingsRepository, ICallableRepository callableRepository, IViewService viewService)
        {
            if (login == null)
            {
                throw new ArgumentNullException("login");
            }
            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }
            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }
            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }
            _login = login;
            _settingsRepository = settingsRepository;
            _callableRepository = callableRepository;
            _viewService = viewService;
        }

        public SimpleContactViewModel SelectedItem { get; set; }

        /// <summary>
        /// The same instance as long as the repository's Self contact stays the same, so it can be
        /// compared with SelectedItem.
        /// </summary>
        public SimpleContactViewModel Self
        {
            get
            {
                Contact self = _callableRepository.Self;
                // The test is by reference. A new Self contact object, even with the same data,
                // builds a new view model, and the old one is dropped without Cleanup.
                if (_self == null || _self.Callable != self)
                {
                    var user = _login.CurrentUser;
                    _self = new SimpleContactViewModel(user.Name, self, GetGuestInviteUrl(user), true);
                }
                return _self;
            }
        }

        /// <summary>
        /// Self first, then the meetings, then the conference rooms.
        /// </summary>
        public IEnumerable<SimpleContactViewModel> GetInvitationContacts()
        {
            var user = _login.CurrentUser;
            // Self is read before taking the lock, so building it does not run under SyncRoot.
            var contacts = new List<SimpleContactViewModel> { Self };
            // The repository collections are enumerated under its SyncRoot. AddRange enumerates
            // the lazy Select immediately, so the enumeration stays inside the lock.
            lock (_callableRepository.SyncRoot)
            {
                contacts.AddRange(_callableRepository.GetMeetings().Select(m => new SimpleContactViewModel(m.DisplayName, m, InvitationService.GetMeetingUrl(user, m))));
                contacts.AddRange(_callableRepository.GetContacts().Where(c => c.IsConferenceRoom).Select(c => new SimpleContactViewModel(c.DisplayName, c, InvitationService.GetConferenceRoomUrl(c))));
            }
            return contacts;
        }

        /// <summary>
        /// Calls Cleanup on every item given, in order. Release is meant for the list that
        /// GetInvitationContacts returned.
        /// </summary>
        public void Release(IEnumerable<SimpleContactViewModel> contacts)
        {
            foreach (var contact in contacts)
            {
                contact.Cleanup();
            }
        }

        /// <summary>
        /// Copies the invitation link alone, or the whole invitation text.
        /// </summary>
        public void InviteClipboard(Callable callable, bool linkOnly)
        {
            var user = _login.CurrentUser;
            string text;
            var meeting = callable as Meeting;
            var room = callable as Contact;
            // Meeting is tested before Contact. A Contact that is not a conference room, a null
            // callable and any other Callable all fall through to the guest link.
            if (meeting != null)
            {
                string url = InvitationService.GetMeetingUrl(user, meeting);
                // The full text passes the meeting's own name and extension and its passcode flag.
                // For rooms and for the user, the overload without a passcode flag is used.
                text = linkOnly ? url : InvitationService.GenericInviteBody(url, user, meeting.Name, meeting.Extension, meeting.IsPasscodeProtected);
            }
            else if (room != null && room.IsConferenceRoom)
            {
                string url = InvitationService.GetConferenceRoomUrl(room);
                text = linkOnly ? url : InvitationService.GenericInviteBody(url, user, room.DisplayName, room.Extension);
            }
            else
            {
                string url = GetGuestInviteUrl(user);
                text = linkOnly ? url : InvitationService.GenericInviteBody(url, user, user.Name, user.Extension);
            }

            try
            {
                // A null text is replaced by an empty string before it reaches the clipboard.
                Clipboard.SetData(DataFormats.UnicodeText, text ?? string.Empty);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "InviteClipboard() failed");
                _viewService.Error(TextResolver.Get("ClipboardError"));
            }
        }

        public void InviteEmail(Callable callable)
        {
            var user = _login.CurrentUser;
            var meeting = callable as Meeting;
            var room = callable as Contact;
            string mailTo;
            if (meeting != null)
            {
                mailTo = InvitationService.CreateInvitationEmailText(user, meeting, meeting.IsPasscodeProtected, null);
            }
            else if (room != null && room.IsConferenceRoom)
            {
                mailTo = InvitationService.CreateInvitationEmailText(user, room);
            }
            else
            {
                mailTo = InvitationService.CreateInvitationEmailText(user, _login.ServerRequired, _settingsRepository.Settings);
            }
            // The text is started through the shell by Open, so the program registered for it
            // handles it.
            Open(mailTo);
        }

        /// <summary>
        /// Writes the calendar entry to a temporary .ics file and opens it in the calendar program.
        /// </summary>
        public void InviteCalendar(Callable callable)
        {
            var user = _login.CurrentUser;
            var meeting = callable as Meeting;
            var room = callable as Contact;
            string ics;
            if (meeting != null)
            {
                ics = InvitationService.CreateInvitationCalendarText(user, meeting, meeting.IsPasscodeProtected, null);
            }
            else if (room != null && room.IsConferenceRoom)
            {
                ics = InvitationService.CreateInvitationCalendarText(user, room);
            }
            else
            {
                ics = InvitationService.CreateInvitationCalendarText(user, _login.ServerRequired, _settingsRepository.Settings);
            }

            // The name in the temp folder is fixed, so each call overwrites the file from the
            // previous one.
            string fileName = Path.Combine(Path.GetTempPath(), "Invitation.ics");
            try
            {
                File.WriteAllText(fileName, ics, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "InviteCalendar() could not write {0}", fileName);
                _viewService.Error(exception.Message);
                // When writing fails, nothing is opened, which avoids starting an older file left
                // under the same name.
                return;
            }
            Open(fileName);
        }

        private string GetGuestInviteUrl(UserProperties user)
        {
            // The guest link depends on whether a server is required for login and on the current
            // settings.
            return InvitationService.GetGuestInviteUrl(user, _login.ServerRequired, _settingsRepository.Settings);
        }

        private void Open(string target)
        {
            try
            {
                // UseShellExecute lets Windows choose the program registered for the file type or
                // URI.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Open() failed");
                // The error shown to the user is the localized "UrlOpenError" text, a blank line,
                // then the exception message.
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(exception.Message);
                _viewService.Error(sb.ToString());
            }
        }
    }
}
