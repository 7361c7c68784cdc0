using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using PeltaNo.Sky.Factories;

namespace PeltaNo.Sky.Installers
{
	/// <summary>
	/// Installer for View Factories.
	/// </summary>
	public class FactoryInstaller : IWindsorInstaller
	{
		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// Each class in the namespace of ViewFactory is exposed under all of its interfaces,
			// so IViewFactory and IViewModelFactory resolve to whichever classes there implement
			// them.
			container.Register(
				Classes.FromThisAssembly()
				       .InSameNamespaceAs<ViewFactory>()
				       .WithServiceAllInterfaces());
		}
	}
}
