/*
 * Builds WPF views from the Windsor kernel and binds each one to its view model through
 * DataContext. The view type is either named by the caller or found by convention from the view
 * model's type, and Release hands a view back to the kernel.
 */
using System;
using System.Windows;
using Castle.MicroKernel;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Presentation.Factories;

namespace PeltaNo.Sky.Factories
{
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

            // Resolves T directly and does not use the naming convention.
            T view = (T)this.kernel.Resolve(typeof(T));
            view.DataContext = viewModel;
            return view;
        }

        public T Create<T>() where T : FrameworkElement
        {
            return (T)this.kernel.Resolve(typeof(T));
        }

        public Window CreateWindow(ViewModelBase viewModel)
        {
            // A convention-matched view that is not a Window yields null here and is rejected.
            Window view = this.Create(viewModel) as Window;
            if (view == null)
            {
                throw new ArgumentException("parameter viewModel was expected to match a view implemented as a Window.", "viewModel");
            }

            return view;
        }

        public FrameworkElement Create(ViewModelBase viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            Type viewModelType = viewModel.GetType();

            // Every "ViewModel" in the full name is replaced, namespace included, so
            // PeltaNo.Sky.Presentation.ViewModels.ShellViewModel becomes
            // PeltaNo.Sky.Presentation.Views.ShellView.
            string viewType = viewModelType.FullName.Replace("ViewModel", "View");
            string viewAssemblyName = viewModelType.Assembly.GetName().Name;
            // The view is looked up in the view model's own assembly.
            Type type = Type.GetType(string.Format("{0}, {1}", viewType, viewAssemblyName));

            FrameworkElement view = (FrameworkElement)this.kernel.Resolve(type);
            view.DataContext = viewModel;

            return view;
        }

        public void Release(FrameworkElement view)
        {
            this.kernel.ReleaseComponent(view);
        }
    }
}
