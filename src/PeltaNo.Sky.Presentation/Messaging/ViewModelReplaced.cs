namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// An item of a list (Container) was replaced at Index.
    /// </summary>
    public class ViewModelReplaced
    {
        public object Container { get; set; }

        public object OldViewModel { get; set; }

        public object NewViewModel { get; set; }

        public int Index { get; set; }
    }
}
