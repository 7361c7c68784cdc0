using GalaSoft.MvvmLight;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// View model of the About dialog: the product name and version.
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        public string AppName
        {
            get { return TextResolver.AppName; }
        }

        public string Version
        {
            get { return AssemblyMetadata.Version; }
        }
    }
}
