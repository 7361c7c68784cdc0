using System.Collections;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Factories
{
    /// <summary>
    /// Creates view models; argument names match constructor parameter names. View models come
    /// back through Release.
    /// </summary>
    public interface IViewModelFactory
    {
        T Create<T>() where T : ViewModelBase;

        T Create<T>(IDictionary arguments) where T : ViewModelBase;

        T Create<T>(object arguments) where T : ViewModelBase;

        SkyMenuItemViewModel CreateSkyMenuItemViewModel(SkyMenuType type, string name, ImageSource imageSource, ImageSource selectedImageSource);

        void Release(ViewModelBase viewModel);
    }
}
