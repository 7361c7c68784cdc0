namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// The images of this assembly (Resources/Images), loaded once and frozen so any thread may
    /// use them.
    /// </summary>
    public static class Images
    {
        public static readonly ImageSource AllMuted = Load("AllMuted.png");

        public static readonly ImageSource AllSomeMuted = Load("AllSomeMuted.png");

        public static readonly ImageSource AllUnmuted = Load("AllUnmuted.png");

        public static readonly ImageSource Chat = Load("Chat.png");

        public static readonly ImageSource ChatGray = Load("ChatGray.png");

        public static readonly ImageSource Directory = Load("Directory.png");

        public static readonly ImageSource DirectoryGray = Load("DirectoryGray.png");

        public static readonly ImageSource EnterFullScreen = Load("EnterFullScreen.png");

        public static readonly ImageSource ExitFullScreen = Load("ExitFullScreen.png");

        public static readonly ImageSource Favorites = Load("Favorites.png");

        public static readonly ImageSource FavoritesGray = Load("FavoritesGray.png");

        public static readonly ImageSource Invite = Load("Invite.png");

        public static readonly ImageSource InviteGray = Load("InviteGray.png");

        public static readonly ImageSource Meeting = Load("Meeting.png");

        public static readonly ImageSource Meeting0 = Load("Meeting0.png");

        public static readonly ImageSource Meeting1 = Load("Meeting1.png");

        public static readonly ImageSource Meeting2 = Load("Meeting2.png");

        public static readonly ImageSource Meeting3 = Load("Meeting3.png");

        public static readonly ImageSource Meeting4 = Load("Meeting4.png");

        public static readonly ImageSource Meeting5 = Load("Meeting5.png");

        public static readonly ImageSource MeetingGray = Load("MeetingGray.png");

        public static readonly ImageSource ModeratorMuted = Load("ModeratorMuted.png");

        public static readonly ImageSource ModeratorUnmuted = Load("ModeratorUnmuted.png");

        public static readonly ImageSource Recents = Load("Recents.png");

        public static readonly ImageSource RecentsGray = Load("RecentsGray.png");

        public static readonly ImageSource RecordingView = Load("RecordingView.png");

        public static readonly ImageSource RecordingViewGray = Load("RecordingViewGray.png");

        public static readonly ImageSource Room = Load("Room.png");

        public static readonly ImageSource Video = Load("Video.png");

        public static readonly ImageSource VideoBlack = Load("VideoBlack.png");

        public static readonly ImageSource Voice = Load("Voice.png");

        public static readonly ImageSource VoiceBlack = Load("VoiceBlack.png");

        public static readonly ImageSource Windows16x16 = Load("Windows16x16.png");

        public static readonly ImageSource XRed = Load("XRed.png");

        private static ImageSource Load(string fileName)
        {
            var image = new BitmapImage(new Uri("pack://application:,,,/PeltaNo.Sky.Presentation;component/Resources/Images/" + fileName));
            image.Freeze();
            return image;
        }
    }
}
