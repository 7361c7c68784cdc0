namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// An item of a list (Container) was removed from Index.
    /// </summary>
    public class ViewModelRemoved
    {
        public object Container { get; set; }

        public object ViewModel { get; set; }

        public int Index { get; set; }
    }
}
