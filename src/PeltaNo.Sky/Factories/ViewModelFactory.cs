namespace PeltaNo.Sky.Factories
{
    using Castle.MicroKernel;
    using GalaSoft.MvvmLight;
    using PeltaNo.Sky.Presentation.Factories;
    using PeltaNo.Sky.Presentation.Utility;
    using PeltaNo.Sky.Presentation.ViewModels;
    using System;
    using System.Collections;
    using System.Windows.Media;

    /// <summary>
    /// Resolves every view model from the Windsor kernel so that constructor dependencies are
    /// supplied by the container.
    /// </summary>
    public class ViewModelFactory : IViewModelFactory
    {
        /// <summary>
        /// The container used to resolve all view models.
        /// </summary>
        private readonly IKernel _kernel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelFactory"/> class using the given
        /// container to resolve the view models.
        /// </summary>
        /// <param name="kernel">The container used to resolve all view models.</param>
        public ViewModelFactory(IKernel kernel)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }
            _kernel = kernel;
        }

        #region IViewModelFactory Members

        /// <summary>
        /// Creates an instance of the given type view model.
        /// </summary>
        /// <typeparam name="T">The type of the desired view model.</typeparam>
        /// <returns>Returns an instance of the desired view model.</returns>
        public T Create<T>() where T : ViewModelBase
        {
            return _kernel.Resolve<T>();
        }

        /// <summary>
        /// Creates an instance of the given type view model using the given arguments.
        /// </summary>
        /// <typeparam name="T">The type of the desired view model.</typeparam>
        /// <param name="arguments">The arguments to use to construct the instance.</param>
        /// <returns>Returns an instance of the desired view model.</returns>
        public T Create<T>(IDictionary arguments) where T : ViewModelBase
        {
            // Windsor matches the dictionary keys to constructor parameter names. A key that
            // matches no parameter is not used.
            var namedArguments = new Arguments();
            foreach (DictionaryEntry entry in arguments)
            {
                namedArguments.AddNamed((string)entry.Key, entry.Value);
            }
            return _kernel.Resolve<T>(namedArguments);
        }

        /// <summary>
        /// Creates an instance of the given type view model using the given argument.
        /// </summary>
        /// <typeparam name="T">The type of the desired view model.</typeparam>
        /// <param name="arguments">The argument used to perform the construction.</param>
        /// <returns>Returns an instance of the desired view model.</returns>
        public T Create<T>(object arguments) where T : ViewModelBase
        {
            // Windsor reads the object's property names as constructor parameter names.
            return _kernel.Resolve<T>(Arguments.FromProperties(arguments));
        }

        /// <summary>
        /// The anonymous property names must stay equal to SkyMenuItemViewModel's constructor
        /// parameter names, because renaming either side breaks the match. The remaining
        /// dependencies still come from the kernel.
        /// </summary>
        public SkyMenuItemViewModel CreateSkyMenuItemViewModel(SkyMenuType type, string name, ImageSource imageSource, ImageSource selectedImageSource)
        {
            return Create<SkyMenuItemViewModel>(new
            {
                type = type,
                name = name,
                imageSource = imageSource,
                selectedImageSource = selectedImageSource
            });
        }

        /// <summary>
        /// Releases the given instance of a view model.
        /// </summary>
        /// <param name="viewModel">The view model to release.</param>
        public void Release(ViewModelBase viewModel)
        {
            // View models created here should be released here so that the kernel stops tracking
            // them.
            _kernel.ReleaseComponent(viewModel);
        }

        #endregion
    }
}
