using System.IO;

using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using GalaSoft.MvvmLight;

using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Installers
{
	/// <summary>
	/// Windsor Installer for View Models.
	/// </summary>
	public class ViewModelInstaller : IWindsorInstaller
	{
		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// Same folder that ExceptionHandlingService writes and rotates its log files in.
			string logFolder = Path.Combine(Product.AppDataRootFolder, "report");

			// Every view model gets the report folder as its logFolder argument, its settable
			// properties are left to the view model, and releasing it calls Cleanup.
			container.Register(
				Classes.FromAssemblyContaining<ShellViewModel>()
				       .InSameNamespaceAs<ShellViewModel>()
				       .LifestyleTransient()
				       .Configure(x => x.DependsOn(new { logFolder })
				                        .Properties(PropertyFilter.IgnoreAll)
				                        .OnDestroy(Cleanup)));
		}

		/// <summary>
		/// Dispose event handler.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		private static void Cleanup(object viewModel)
		{
			((ICleanup)viewModel).Cleanup();
		}
	}
}
