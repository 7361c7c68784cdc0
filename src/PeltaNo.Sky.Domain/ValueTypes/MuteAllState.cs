/*
 * Mute-all status by role: moderators see how many are muted, participants whether they may
 * toggle.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
    public enum MuteAllState
    {
        Moderator_AllMuted,
        Moderator_SomeMuted,
        Moderator_NoneMuted,
        Participant_CanToggleOff,
        Participant_CanToggleOn,
        Participant_CannotToggle,
    }
}
