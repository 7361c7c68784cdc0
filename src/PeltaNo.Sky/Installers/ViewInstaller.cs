/*
 * Registers the shell window as one named component, then every other type in its namespace as
 * transient, with Shell excluded from that scan.
 */
using System;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Views;

namespace PeltaNo.Sky.Installers
{
	/// <summary>
	/// Installer for Views.
	/// </summary>
	public class ViewInstaller : IWindsorInstaller
	{
		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// Singleton by default, so all IShell and Shell requests share one window; the name
			// "shell" is what ViewService's mainWindow dependency refers to.
			container.Register(Component.For<IShell, Shell>().ImplementedBy<Shell>().Named("shell"));

			Type[] excluded = { typeof(Shell) };

			container.Register(
				Classes.FromAssemblyContaining<Shell>()
				       .InSameNamespaceAs<Shell>()
				       .Unless(x => Array.Exists(excluded, type => type == x))
				       .LifestyleTransient());
		}
	}
}
