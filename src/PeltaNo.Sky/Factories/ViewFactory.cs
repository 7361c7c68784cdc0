/*
 * Builds WPF views through the Windsor kernel and gives each view its view model as its
 * DataContext. The view for a view model is found by renaming the view model's type. When the view
 * is a Window and the view model implements IRequestClose, the view model's close request closes
 * that window. Release hands views back to the kernel.
 */
namespace PeltaNo.Sky.Factories
{
    using Castle.MicroKernel;
    using GalaSoft.MvvmLight;
    using Presentation.Factories;
    using Presentation.Services;
    using System;
    using System.Windows;

    public class ViewFactory : IViewFactory
    {
        private readonly IKernel kernel;

        public ViewFactory(IKernel kernel)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }
            this.kernel = kernel;
        }

        public T Create<T>(ViewModelBase viewModel) where T : FrameworkElement
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }
            // The kernel builds the view, so the view's constructor dependencies are injected.
            T view = (T)kernel.Resolve(typeof(T));
            view.DataContext = viewModel;
            return view;
        }
        public T Create<T>() where T : FrameworkElement
        {
            return (T)kernel.Resolve(typeof(T));
        }

        public Window CreateWindow(ViewModelBase viewModel)
        {
            Window window = Create(viewModel) as Window;
            if (window == null)
            {
                throw new ArgumentException("parameter viewModel was expected to match a view implemented as a Window.", "viewModel");
            }
            return window;
        }

        public FrameworkElement Create(ViewModelBase viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }
            
            Type viewModelType = viewModel.GetType();
            // Replace changes every occurrence, so
            // "PeltaNo.Sky.Presentation.ViewModels.ShellViewModel" becomes
            // "PeltaNo.Sky.Presentation.Views.ShellView".
            string viewName = viewModelType.FullName.Replace("ViewModel", "View");

            string viewAssemblyName = viewModelType.Assembly.GetName().Name;

            // The view is looked up in the same assembly as its view model.
            Type type = Type.GetType($"{viewName}, {viewAssemblyName}");

            var view = (FrameworkElement)kernel.Resolve(type);

            view.DataContext = viewModel;

            // Links the view model's close request to the window's Close. Other view and view
            // model pairs get no such link.
            if (viewModel is IRequestClose && view is Window)
            {
                ((IRequestClose)viewModel).RequestClose += (s, e) => ((Window)view).Close();
            }

            return view;
        }

        public void Release(FrameworkElement view)
        {
            // Lets the kernel release the view and any dependencies it tracks for it.
            kernel.ReleaseComponent(view);
        }
    }
}
