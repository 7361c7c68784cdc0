/*
 * Resolves view models from the Windsor kernel, optionally passing constructor arguments, and
 * releases them back to it.
 */
using System;
using System.Collections;
using Castle.MicroKernel;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Presentation.Factories;

namespace PeltaNo.Sky.Factories
{
    public class ViewModelFactory : IViewModelFactory
    {
        private readonly IKernel kernel;

        public ViewModelFactory(IKernel kernel)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }

            this.kernel = kernel;
        }

        public T Create<T>() where T : ViewModelBase
        {
            return this.kernel.Resolve<T>();
        }

        public T Create<T>(IDictionary arguments) where T : ViewModelBase
        {
            // Dictionary keys or anonymous-object property names are matched to constructor
            // parameter names.
            return this.kernel.Resolve<T>(arguments);
        }

        public T Create<T>(object arguments) where T : ViewModelBase
        {
            return this.kernel.Resolve<T>(arguments);
        }

        public void Release(ViewModelBase viewModel)
        {
            // Releasing lets the kernel run destruction handlers, such as the Cleanup that is
            // registered for view models.
            this.kernel.ReleaseComponent(viewModel);
        }
    }
}
