/*
 * Registers every type in ShellViewModel's namespace as a transient view model, gives each one the
 * report log folder, and cleans it up on release.
 */
using System.IO;
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Installers
{
    public class ViewModelInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            string logFolder = Path.Combine(Product.AppDataRootFolder, "report");

            container.Register(Classes.FromAssemblyContaining<ShellViewModel>()
                    .InSameNamespaceAs<ShellViewModel>()
                    .LifestyleTransient()
                    .Configure(x => x
                        .DependsOn(new { logFolder = logFolder })
                        .Properties(PropertyFilter.IgnoreAll)
                        .OnDestroy(Cleanup))
                    );
        }

        /// <summary>
        /// Assumes every registered view model implements ICleanup; if one does not, the cast
        /// throws.
        /// </summary>
        private static void Cleanup(object viewModel)
        {
            ((ICleanup)viewModel).Cleanup();
        }
    }
}
