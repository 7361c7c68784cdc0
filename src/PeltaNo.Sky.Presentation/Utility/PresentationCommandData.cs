namespace PeltaNo.Sky.Presentation.Utility
{
    using System.Windows.Media;
    using PeltaNo.Sky.Presentation.ViewModels;

    /// <summary>
    /// A class that enables passing a PresentationEntryViewModel during commands
    /// </summary>
    public class PresentationCommandData
    {
        /// <summary>
        /// The matrix is kept so the receiver can divide device pixels by its M11 and M22 scale
        /// factors, as CreateTransparentDesktopWindow does.
        /// </summary>
        public PresentationCommandData(PresentationEntryViewModel vm, Matrix screenDPI)
        {
            this.ViewModel = vm;
            this.ScreenDPI = screenDPI;
        }

        public PresentationEntryViewModel ViewModel { get; private set; }

        public Matrix ScreenDPI { get; private set; }
    }
}
