namespace PeltaNo.Sky.Presentation.Utility
{
    /// <summary>
    /// The monitor edge the task bar sits on.
    /// </summary>
    public enum TaskBarPlacement
    {
        None,
        Top,
        Right,
        Left,
        Bottom
    }
}
