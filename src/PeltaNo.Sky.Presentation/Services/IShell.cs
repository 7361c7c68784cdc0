using System.Collections.Generic;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// The main window as the view models and the app drive it.
    /// </summary>
    public interface IShell
    {
        void Activate();

        void NotAuthenticated();

        void Authenticated(bool guest, bool activate);

        void CloseCallablePopupMenu();

        void ShowIncomingCallDialog(string balloonTipText);

        void ShowOutgoingCallDialog();

        void Connected();

        void Disconnected();

        void HideIncomingCallDialog();

        void HideOutgoingCallDialog();

        void ResetCallStartTime();

        void RegisterVideoSources();

        void StartLocalVideo();

        void StartRemotePresentation();

        void StartRemotePresentationInWindow(WindowPosition windowPosition);

        void MoveRemotePresentationToWindow(WindowPosition windowPosition);

        WindowPosition RestoreRemotePresentation(bool closeRemotePresentationWindow);

        WindowPosition StopRemotePresentation();

        void StartRemoteVideo();

        void StopRemoteVideo();

        void ShowSkyMenuFavorites();

        void ShowSkyMenuMeeting();

        void ShowSkyMenuDirectory();

        void ShowSkyMenuRecents();

        void ShowSkyMenuChat();

        void ShowSkyMenuViewRecordings();

        void ShowSkyMenuInvite();

        LocalCameraState LocalCameraState { get; set; }

        void ShowChatMessageBalloon(InboundChatMessage message);

        bool IsSkyMenuVisible { get; }

        void SetOffline();

        void ConfirmThenPresent();

        void ScrollMeetingIntoView(object dataContext);

        void ScrollContactIntoView(object dataContext);

        bool IsDetailsPopupMenuVisible { get; }

        void HidePopupMenus();

        void HideMeetingPopupMenu();

        void HideContactsPopupMenu();

        void ShowMissedCallBalloon(string text);

        void ShowMissedCallsInTray(int count);

        void ResetTrayIcon();

        void HideBalloonTip();

        bool IsMiniCallViewEnabled { get; set; }

        void ShowEndCallNotification();

        void HideEndCallNotification();

        List<PresentationEntry> GetAdjustedPresentationEntries(List<PresentationEntry> entries);

        bool InCallChatMessagesShouldBeVisible { get; set; }

        bool InCallChatMessagesAreVisible { get; }

        void StretchSkyMenu();

        void StopStretchingSkyMenu();

        void ShowChatSelectList();

        void HideChatSelectList();

        void NotifyInCallChatMessageReceived();

        void SlideIncallChatAreaIn();
    }
}
