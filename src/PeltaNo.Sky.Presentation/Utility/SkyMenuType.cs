namespace PeltaNo.Sky.Presentation.Utility
{
    /// <summary>
    /// The tabs of the side menu, one menu item each.
    /// </summary>
    public enum SkyMenuType
    {
        Favorites,
        Meetings,
        Directory,
        Recents,
        Chats,
        ViewRecordings,
        Invite
    }
}
