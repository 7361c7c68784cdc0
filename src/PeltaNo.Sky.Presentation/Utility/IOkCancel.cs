namespace PeltaNo.Sky.Presentation.Utility
{
    /// <summary>
    /// A dialog's view model that keeps or drops its changes when the dialog closes.
    /// </summary>
    public interface IOkCancel
    {
        void Ok();

        void Cancel();
    }
}
