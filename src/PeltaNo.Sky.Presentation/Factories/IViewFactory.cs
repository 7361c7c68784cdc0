using System.Windows;
using GalaSoft.MvvmLight;

namespace PeltaNo.Sky.Presentation.Factories
{
    /// <summary>
    /// Creates the view of a view model; views come back through Release.
    /// </summary>
    public interface IViewFactory
    {
        T Create<T>(ViewModelBase viewModel) where T : FrameworkElement;

        T Create<T>() where T : FrameworkElement;

        Window CreateWindow(ViewModelBase viewModel);

        FrameworkElement Create(ViewModelBase viewModel);

        void Release(FrameworkElement view);
    }
}
